/*
 * Where a session is kept: nowhere, persistently or only in memory.
 */
namespace GarnoNor.Core.Models;

public enum SessionStorageMode
{
    None,
    Persistent,
    MemoryOnly
}
