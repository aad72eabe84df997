/*
 * Contract for the login session and the device secret. A session can be saved persistently or
 * kept in memory only, and the current mode is exposed. Clearing the memory copy is synchronous,
 * while a full clear is asynchronous.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface ISessionStore
{
    SessionStorageMode CurrentMode { get; }

    bool IsMemoryOnly { get; }

    Task<StoredSession?> GetAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(StoredSession session, CancellationToken cancellationToken = default);

    Task SaveMemoryOnlyAsync(StoredSession session, CancellationToken cancellationToken = default);

    void ClearMemorySession();

    Task ClearAsync(CancellationToken cancellationToken = default);

    Task<string?> GetDeviceSecretAsync(CancellationToken cancellationToken = default);

    Task SaveDeviceSecretAsync(string deviceSecret, CancellationToken cancellationToken = default);
}
