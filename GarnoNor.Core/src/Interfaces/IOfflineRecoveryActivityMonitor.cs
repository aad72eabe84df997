/*
 * Callers flag downloads and video playback as active, and IsBusy reports the resulting state.
 */
namespace GarnoNor.Core.Interfaces;

public interface IOfflineRecoveryActivityMonitor
{
    bool IsBusy { get; }

    void SetDownloadActive(bool active);

    void SetVideoPlaybackActive(bool active);
}
