/*
 * Contract for fetching screen-capture guard settings and then scanning under them for recorders,
 * returning those detected.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IRecorderDetectionService
{
    Task<ScreenCaptureGuardSettings> GetSettingsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DetectedRecorder>> ScanAsync(
        ScreenCaptureGuardSettings settings,
        CancellationToken cancellationToken = default);
}
