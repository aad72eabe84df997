/*
 * States secure storage can be in; Unknown is the enum's default value.
 */
namespace GarnoNor.Core.Models;

public enum SecureStorageAvailability
{
    Unknown,
    Available,
    DelegationUnavailable,
    Unavailable
}
