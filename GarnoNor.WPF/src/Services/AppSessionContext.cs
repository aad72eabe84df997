using GarnoNor.Core.Models;

namespace GarnoNor.WPF.Services;

/// <summary>
/// The signed-in user for this run of the program; null until sign-in.
/// </summary>
public sealed class AppSessionContext
{
    public UserProfile? User { get; set; }
}

/// <summary>
/// Tells the shell and other listeners that the signed-in profile changed.
/// </summary>
public sealed class AccountSessionService
{
    public event EventHandler<UserProfile?>? ProfileChanged;

    public void PublishProfile(UserProfile? profile) => ProfileChanged?.Invoke(this, profile);
}
