/*
 * Contract for encrypted lesson files and their keys. Content is encrypted in one pass, or
 * appended in chunks to a container from an expected plaintext offset with a callback per chunk. A
 * container can be inspected, optionally repaired, and marked complete with its total plaintext
 * length. A key and IV pair is saved and loaded with device entropy, and a key array can be wiped.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IEncryptionService
{
    Task EncryptStreamAsync(
        Stream input,
        Stream output,
        byte[] key,
        byte[] iv,
        CancellationToken cancellationToken = default);

    Task<Stream> CreateDecryptingReadStreamAsync(
        string encryptedFilePath,
        byte[] key,
        byte[] iv,
        CancellationToken cancellationToken = default);

    Task<long> AppendEncryptedChunksAsync(
        Stream input,
        string encryptedFilePath,
        byte[] key,
        byte[] initialIv,
        long expectedPlaintextOffset,
        Func<int, Task>? chunkWritten = null,
        CancellationToken cancellationToken = default);

    EncryptedContainerInfo InspectContainer(string encryptedFilePath, bool repair = false);

    void MarkContainerComplete(string encryptedFilePath, long totalPlaintextLength);

    void SaveKeySecurely(string keyFilePath, byte[] key, byte[] iv, byte[] deviceEntropy);

    (byte[] Key, byte[] Iv) LoadKeySecurely(string keyFilePath, byte[] deviceEntropy);

    void WipeKeyFromMemory(byte[] key);
}
