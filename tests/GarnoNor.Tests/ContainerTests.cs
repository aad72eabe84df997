/*
 * Exercises the chunked encrypted container written by EncryptionService, each test on its own
 * temp file. The plaintext is random and three full chunks plus 1234 bytes long, under a random
 * 32-byte key and 16-byte IV. Appends take a slice of the plaintext and the plaintext offset the
 * caller believes is already stored. InspectContainer reports the stored length and completeness,
 * and MarkContainerComplete seals the file.
 */
using System.Security.Cryptography;
using GarnoNor.Infrastructure.Media;

namespace GarnoNor.Tests;

public class ContainerTests : IDisposable
{
    private readonly string path = Path.Combine(Path.GetTempPath(), "garnonor-container-" + Guid.NewGuid().ToString("N") + ".gnv");
    private readonly EncryptionService encryption = new();
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    private readonly byte[] iv = RandomNumberGenerator.GetBytes(16);
    private readonly byte[] plain = RandomNumberGenerator.GetBytes(EncryptionService.ChunkSize * 3 + 1234);

    public void Dispose() => File.Delete(path);

    /// <summary>
    /// Returns the new total plaintext length, which the callers pass on to MarkContainerComplete.
    /// </summary>
    private Task<long> AppendAsync(int from, int count, long offset) =>
        encryption.AppendEncryptedChunksAsync(new MemoryStream(plain, from, count), path, key, iv, offset);

    [Fact]
    public async Task AppendChecksTheResumeOffset()
    {
        await AppendAsync(0, EncryptionService.ChunkSize, 0);
        // One chunk is stored, so resuming at offset 5 disagrees with the file and throws
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => AppendAsync(EncryptionService.ChunkSize, 10, 5));
    }

    [Fact]
    public async Task TornLastChunkIsRepairedOnlyWhenAskedAndTheAppendResumes()
    {
        await AppendAsync(0, EncryptionService.ChunkSize * 2, 0);
        // Adds 700 zero bytes after two whole chunks, a partial chunk at the end of the file.
        await using (var file = new FileStream(path, FileMode.Append)) file.Write(new byte[700]);
        var length = new FileInfo(path).Length;

        // Without repair, inspection counts only the two whole chunks and leaves the file length
        // as it was.
        Assert.Equal(EncryptionService.ChunkSize * 2, encryption.InspectContainer(path).PlaintextLength);
        Assert.Equal(length, new FileInfo(path).Length);
        // With repair: true the 700 trailing bytes are cut off, and the container stays incomplete
        // until it is marked complete.
        var repaired = encryption.InspectContainer(path, repair: true);
        Assert.Equal((EncryptionService.ChunkSize * 2L, false), (repaired.PlaintextLength, repaired.IsComplete));
        Assert.Equal(length - 700, new FileInfo(path).Length);

        var total = await AppendAsync(EncryptionService.ChunkSize * 2, plain.Length - EncryptionService.ChunkSize * 2, repaired.PlaintextLength);
        encryption.MarkContainerComplete(path, total);
        Assert.True(encryption.InspectContainer(path).IsComplete);
    }

    [Fact]
    public async Task DecryptingStreamSeeks()
    {
        encryption.MarkContainerComplete(path, await AppendAsync(0, plain.Length, 0));
        await using var stream = await encryption.CreateDecryptingReadStreamAsync(path, key, iv);
        Assert.Equal(plain.Length, stream.Length);
        // This offset is 100 bytes before the end of the second chunk, so the 300-byte read
        // crosses into the third chunk after the seek.
        var offset = EncryptionService.ChunkSize * 2 - 100;
        stream.Seek(offset, SeekOrigin.Begin);
        var buffer = new byte[300];
        await stream.ReadExactlyAsync(buffer);
        Assert.Equal(plain.AsSpan(offset, 300).ToArray(), buffer);
    }
}
