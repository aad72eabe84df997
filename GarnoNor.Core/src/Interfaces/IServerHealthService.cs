/*
 * Contract for asking whether the server is available, with cancellation.
 */
namespace GarnoNor.Core.Interfaces;

public interface IServerHealthService
{
    Task<bool> IsServerAvailableAsync(CancellationToken cancellationToken = default);
}
