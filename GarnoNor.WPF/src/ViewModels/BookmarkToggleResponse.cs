/*
 * Carries one bookmarked flag, which can be set only during object initialization and is read-only
 * afterwards.
 */
namespace GarnoNor.WPF.ViewModels;

public sealed class BookmarkToggleResponse
{
    public bool Bookmarked { get; init; }
}
