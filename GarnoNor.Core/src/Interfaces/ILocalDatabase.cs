/*
 * Contract for preparing the local database before use, with cancellation.
 */
namespace GarnoNor.Core.Interfaces;

public interface ILocalDatabase
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
}
