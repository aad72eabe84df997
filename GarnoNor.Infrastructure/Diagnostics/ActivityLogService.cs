using System.Text.Json;
using GarnoNor.Core.Configuration;
using GarnoNor.Core.Diagnostics;
using GarnoNor.Core.Interfaces;

namespace GarnoNor.Infrastructure.Diagnostics;

/// <summary>
/// One JSON line per entry in activity.log under AppOptions.LogsPath.
/// </summary>
public sealed class ActivityLogService(AppOptions options) : IActivityLogService
{
    private readonly SemaphoreSlim gate = new(1, 1);

    public string LogFilePath { get; } = Path.Combine(JsonDefaults.ExpandPath(options.LogsPath), "activity.log");

    public async Task LogAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, object?>? context = null,
        CancellationToken cancellationToken = default)
    {
        var line = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["time"] = DateTimeOffset.Now.ToString("O"),
            ["session_id"] = DiagnosticContext.SessionId,
            ["operation_id"] = DiagnosticContext.CurrentOperationId,
            ["category"] = category,
            ["message"] = message,
            ["context"] = context
        }, JsonDefaults.Options);
        await EnsureFileAsync(cancellationToken);
        await gate.WaitAsync(cancellationToken);
        try
        {
            await File.AppendAllTextAsync(LogFilePath, line + Environment.NewLine, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public Task EnsureFileAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
        if (!File.Exists(LogFilePath)) File.AppendAllText(LogFilePath, string.Empty);
        return Task.CompletedTask;
    }
}
