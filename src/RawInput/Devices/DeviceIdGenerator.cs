using System.Security.Cryptography;
using System.Text;

namespace KeyBindings.RawInput.Devices;

internal static class DeviceIdGenerator
{
    /// <summary>
    /// A hash of the device path, so the same path gives the same id on every run.
    /// </summary>
    public static Guid GenerateDeviceId(string devicePath)
    {
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(devicePath)));
    }
}
