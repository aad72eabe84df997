using System.Text.Json;

namespace GarnoNor.Infrastructure;

/// <summary>
/// The hub's JSON: snake_case both ways, names matched without case.
/// </summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// The configured paths keep %AppData% and the like unexpanded.
    /// </summary>
    public static string ExpandPath(string path) => Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
}
