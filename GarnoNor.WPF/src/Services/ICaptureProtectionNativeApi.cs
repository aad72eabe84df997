/*
 * Native window operations for capture protection: enumerating windows, reading a window's process
 * and visibility, and setting display affinity.
 */
namespace GarnoNor.WPF.Services;

internal interface ICaptureProtectionNativeApi
{
    bool IsSupported { get; }
    bool EnumWindows(Func<IntPtr, bool> callback);
    uint GetWindowProcessId(IntPtr windowHandle);
    bool IsWindowVisible(IntPtr windowHandle);
    bool IsWindow(IntPtr windowHandle);
    bool SetWindowDisplayAffinity(IntPtr windowHandle, uint affinity);
}
