/*
 * Immutable record bundling a device's identifiers, display details and metadata, whose values may
 * be null.
 */
namespace GarnoNor.Core.Models;

public sealed record DeviceIdentity(
    string DeviceUuid,
    string DeviceName,
    string Os,
    string AppVersion,
    string FingerprintHash,
    string UserAgent,
    IReadOnlyDictionary<string, object?> Metadata);
