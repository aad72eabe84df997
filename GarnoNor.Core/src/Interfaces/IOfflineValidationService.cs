/*
 * Contract for checking offline access to one lesson and rechecking every download.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IOfflineValidationService
{
    Task<OfflineAccessResult> ValidateAsync(long lessonId, CancellationToken cancellationToken = default);
    Task RevalidateAllDownloadsAsync(CancellationToken cancellationToken = default);
}
