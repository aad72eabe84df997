/*
 * Contract for this machine's identity, name, OS and app versions, and entropy bytes.
 */
using GarnoNor.Core.Models;

namespace GarnoNor.Core.Interfaces;

public interface IDeviceService
{
    DeviceIdentity GetIdentity();

    string GetDeviceId();

    string GetDeviceName();

    string GetOsVersion();

    string GetAppVersion();

    byte[] GetDeviceEntropy();
}
