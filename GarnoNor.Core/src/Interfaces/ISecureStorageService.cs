/*
 * Contract for probing secure storage, plus a Current probe result.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface ISecureStorageService
{
    SecureStorageProbeResult Current { get; }

    SecureStorageProbeResult Probe();
}
