using System.Windows;
using System.Windows.Controls;
using GarnoNor.WPF.ViewModels;

namespace GarnoNor.WPF.Views;

/// <summary>
/// LibVLC draws into the WinForms panel; its window handle goes to the view model once loaded.
/// </summary>
public partial class VideoPlayerView : UserControl
{
    public VideoPlayerView()
    {
        InitializeComponent();
        Loaded += (_, _) => (DataContext as VideoPlayerViewModel)?.AttachSurface(VideoSurface.Handle);
        DataContextChanged += (_, _) => { if (IsLoaded) (DataContext as VideoPlayerViewModel)?.AttachSurface(VideoSurface.Handle); };
    }
}
