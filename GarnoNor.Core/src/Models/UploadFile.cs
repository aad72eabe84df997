namespace GarnoNor.Core.Models;

/// <summary>
/// The file part of a multipart request.
/// </summary>
public sealed record UploadFile(string FileName, string ContentType, byte[] Content);
