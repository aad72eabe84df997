/*
 * Possible outcomes when checking whether a lesson can be used offline.
 */
namespace GarnoNor.Core.Models;

public enum OfflineAccessResult
{
    Allowed,
    RequiresInternetConnection,
    AccessRevoked,
    SecureStorageUnavailable,
    RecoveryRequired
}
