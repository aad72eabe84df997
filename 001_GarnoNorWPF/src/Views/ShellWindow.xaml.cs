namespace GarnoNor.WPF.Views;

/// <summary>
/// Choice made when the shell window closes: cancel, hide to tray, or exit.
/// </summary>
public enum CloseDecision
{
    Cancel,
    MinimizeToTray,
    Exit
}
