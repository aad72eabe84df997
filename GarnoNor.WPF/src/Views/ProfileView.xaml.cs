/*
 * Copies each PasswordBox change into ProfileViewModel, because PasswordBox.Password cannot be
 * data-bound. Nothing is copied while the DataContext is some other type.
 */
using System.Windows.Controls;
using GarnoNor.WPF.ViewModels;

namespace GarnoNor.WPF.Views;

public partial class ProfileView : UserControl
{
    public ProfileView()
    {
        InitializeComponent();
    }

    private void PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ProfileViewModel viewModel) viewModel.Password = PasswordInput.Password;
    }

    private void PasswordConfirmationChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is ProfileViewModel viewModel) viewModel.PasswordConfirmation = PasswordConfirmInput.Password;
    }
}
