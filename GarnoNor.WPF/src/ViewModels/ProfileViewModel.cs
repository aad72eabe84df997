/*
 * Holds two bindable password strings, empty at first, and a fixed title for the profile page.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarnoNor.WPF.ViewModels;

public partial class ProfileViewModel : PageViewModel
{
    [ObservableProperty] private string password = string.Empty;
    [ObservableProperty] private string passwordConfirmation = string.Empty;

    public override string Title => "پروفایل";
}
