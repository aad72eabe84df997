/*
 * Lifecycle states of the capture guard, from disabled through monitoring and blocking to
 * disposed.
 */
namespace GarnoNor.WPF.ViewModels;

public enum CaptureGuardState
{
    Disabled,
    Monitoring,
    Blocked,
    Rechecking,
    Disposed
}
