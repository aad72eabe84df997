using System.Diagnostics;
using System.Windows;
using GarnoNor.Core.Diagnostics;
using GarnoNor.Infrastructure.Network;

namespace GarnoNor.WPF.Services;

/// <summary>
/// Asks the user to sign in through Bale when a page needs an account, opens the approval page in
/// the browser and waits for it.
/// </summary>
public sealed class AuthenticationService(BaleSignInService signIn, AppSessionContext session, AccountSessionService account, GarnoNor.Core.Interfaces.INotificationService notifications, GarnoNor.Core.Interfaces.IOfflineRecoveryService recovery)
{
    public async Task<bool> EnsureAuthenticatedAsync(string reason)
    {
        if (session.User is not null) return true;
        if (MessageBox.Show(reason + "\n\nورود با حساب بله انجام شود؟", "GARNONOR", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return false;
        }

        var stored = await signIn.SignInAsync(
            url =>
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return Task.CompletedTask;
            },
            TimeSpan.FromSeconds(2));
        if (stored is null) return false;
        session.User = stored.User;
        account.PublishProfile(stored.User);
        await notifications.RefreshAsync();
        // Downloads whose recovery backup failed get it now that the hub knows the account.
        recovery.EnrollExistingDownloadsAsync().Observe();
        return true;
    }
}
