/*
 * Builds device identification and hardware summary strings from Unity SystemInfo, the machine
 * name and the MAC address of the first network interface that is up.
 */
using System.Net.NetworkInformation;
using UnityEngine;

public static class SystemInfoHelper
{
    /// <summary>
    /// Joins three hyphen-separated parts; the machine name or MAC part becomes "unknown" when
    /// reading it throws.
    /// </summary>
    public static string GetDeviceUniqueID()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(SystemInfo.deviceUniqueIdentifier);
        // Добавляем информацию о машине (например)
        sb.Append("-");
        sb.Append(GetMachineName());
        // Добавляем любую дополнительную информацию
        sb.Append("-");
        sb.Append(GetMacAddress());
        return sb.ToString();
    }

    public static string GetMachineName()
    {
        try
        {
            return System.Environment.MachineName;
        }
        catch
        {
            return "unknown";
        }
    }

    public static string GetMacAddress()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Enumeration order decides which adapter wins; one with no hardware address gives
                // an empty string.
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    return nic.GetPhysicalAddress().ToString();
                }
            }
        }
        catch { }
        return "unknown";
    }

    public static string GetSystemSummary()
    {
        // RAM is reported in megabytes from systemMemorySize.
        return $"OS: {SystemInfo.operatingSystem} | CPU: {SystemInfo.processorType} | GPU: {SystemInfo.graphicsDeviceName} | RAM: {SystemInfo.systemMemorySize}MB";
    }
}
