/*
 * Exception carrying a numeric status code, which defaults to zero, and an optional string error
 * code.
 */
namespace GarnoNor.Core.Exceptions;

public sealed class ApiException : Exception
{
    public ApiException(string message, int statusCode = 0, string? code = null) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }
    public string? Code { get; }
}
