using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using GarnoNor.Core.Configuration;
using GarnoNor.Core.Interfaces;
using GarnoNor.Core.Models;

namespace GarnoNor.Infrastructure;

/// <summary>
/// A stable device id kept in device.id beside the database; the entropy that seals lesson keys is
/// derived from it and the machine and user names.
/// </summary>
public sealed class DeviceService(AppOptions options) : IDeviceService
{
    private readonly Lazy<string> deviceId = new(() => LoadOrCreateId(Path.Combine(Path.GetDirectoryName(JsonDefaults.ExpandPath(options.DatabasePath))!, "device.id")));

    public DeviceIdentity GetIdentity() => new(
        GetDeviceId(),
        GetDeviceName(),
        GetOsVersion(),
        GetAppVersion(),
        Convert.ToHexString(SHA256.HashData(GetDeviceEntropy())).ToLowerInvariant(),
        $"GarnoNor-Windows/{GetAppVersion()} ({GetOsVersion()})",
        new Dictionary<string, object?> { ["architecture"] = RuntimeInformation.OSArchitecture.ToString() });

    public string GetDeviceId() => deviceId.Value;

    public string GetDeviceName() => Environment.MachineName;

    public string GetOsVersion() => RuntimeInformation.OSDescription;

    public string GetAppVersion() => (Assembly.GetEntryAssembly() ?? typeof(DeviceService).Assembly).GetName().Version?.ToString(3) ?? "1.0.0";

    public byte[] GetDeviceEntropy() => SHA256.HashData(Encoding.UTF8.GetBytes($"{GetDeviceId()}|{Environment.MachineName}|{Environment.UserName}"));

    private static string LoadOrCreateId(string path)
    {
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } existing) return existing;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var id = Guid.NewGuid().ToString();
        File.WriteAllText(path, id);
        return id;
    }
}
