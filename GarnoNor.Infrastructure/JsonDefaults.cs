using System.Text.Json;
using System.Text.Json.Nodes;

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

public static class DownloadedLessonExtensions
{
    /// <summary>
    /// A copy of the record with the named fields changed, e.g. new { status = "paused" }.
    /// </summary>
    public static GarnoNor.Core.Models.DownloadedLesson With(this GarnoNor.Core.Models.DownloadedLesson lesson, object changes)
    {
        var node = JsonSerializer.SerializeToNode(lesson, JsonDefaults.Options)!.AsObject();
        foreach (var (name, value) in JsonSerializer.SerializeToNode(changes, JsonDefaults.Options)!.AsObject())
        {
            node[name] = value?.DeepClone();
        }

        return node.Deserialize<GarnoNor.Core.Models.DownloadedLesson>(JsonDefaults.Options)!;
    }
}
