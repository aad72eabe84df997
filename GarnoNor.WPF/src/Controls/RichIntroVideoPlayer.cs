/*
 * Builds a self-contained video view: a black Grid layers the MediaElement, an optional poster
 * image over it and an optional play/pause button on top. Nothing plays until a caller invokes
 * StartAt, which also records the requested state that the button flips; Dispose stops and closes
 * the media.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GarnoNor.WPF.Controls;

/// <summary>
/// Plays a cached intro video in a MediaElement; the poster covers it until the video opens.
/// </summary>
public sealed class RichIntroVideoPlayer : UserControl, IDisposable
{
    private readonly MediaElement media;
    /// <summary>
    /// The last state asked of StartAt, not a state read back from the media.
    /// </summary>
    private bool playing;

    public RichIntroVideoPlayer(Uri source, Uri? poster, bool showControls)
    {
        // With Manual behaviours, loading or unloading the control neither starts nor stops the
        // video; only StartAt and Dispose do.
        media = new MediaElement { Source = source, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Stretch = Stretch.Uniform };
        var layers = new Grid { Background = Brushes.Black };
        layers.Children.Add(media);
        if (poster is not null)
        {
            var cover = new Image { Source = new BitmapImage(poster), Stretch = Stretch.Uniform };
            // If the media never opens, the poster stays visible.
            media.MediaOpened += (_, _) => cover.Visibility = Visibility.Collapsed;
            layers.Children.Add(cover);
        }

        if (showControls)
        {
            var toggle = new Button { Content = "پخش / توقف", Margin = new Thickness(12), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
            toggle.Click += (_, _) => StartAt(media.Position, !playing);
            layers.Children.Add(toggle);
        }

        Content = layers;
    }

    public void StartAt(TimeSpan position, bool play)
    {
        media.Position = position;
        if (play) media.Play();
        else media.Pause();
        playing = play;
    }

    public void Dispose()
    {
        media.Stop();
        media.Close();
    }
}
