using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DALRIRIO.Licensing;

/// <summary>A stable id for this computer, from its name and hardware serials.</summary>
public static class MachineFingerprint
{
    /// <summary>32 upper-case hex digits; compare without case.</summary>
    public static string ComputeMachineId()
    {
        var (processorId, boardSerial, biosSerial) = MachineHardwareProfile.Serials.Value;
        return FromSerials(processorId, boardSerial, biosSerial);
    }

    internal static string FromSerials(string processorId, string boardSerial, string biosSerial)
    {
        var source = string.Join('|', Environment.MachineName, processorId, boardSerial, biosSerial);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source.ToUpperInvariant()));
        return Convert.ToHexString(hash, 0, 16);
    }
}

/// <summary>The hardware details that a request code carries.</summary>
public sealed class MachineHardwareProfile
{
    public string MachineId { get; init; } = string.Empty;
    public string ComputerName { get; init; } = string.Empty;
    public string Processor { get; init; } = string.Empty;
    public string ProcessorId { get; init; } = string.Empty;
    public string BoardSerial { get; init; } = string.Empty;
    public string BiosSerial { get; init; } = string.Empty;
    public string OperatingSystem { get; init; } = string.Empty;

    /// <summary>The serials behind the machine id, read from WMI once a run: both the id and the profile use them.</summary>
    internal static readonly Lazy<(string ProcessorId, string BoardSerial, string BiosSerial)> Serials = new(() =>
        (ReadWmi("Win32_Processor", "ProcessorId"), ReadWmi("Win32_BaseBoard", "SerialNumber"), ReadWmi("Win32_BIOS", "SerialNumber")));

    public static MachineHardwareProfile Collect()
    {
        var (processorId, boardSerial, biosSerial) = Serials.Value;
        return new MachineHardwareProfile
        {
            MachineId = MachineFingerprint.FromSerials(processorId, boardSerial, biosSerial),
            ComputerName = Environment.MachineName,
            Processor = ReadWmi("Win32_Processor", "Name"),
            ProcessorId = processorId,
            BoardSerial = boardSerial,
            BiosSerial = biosSerial,
            OperatingSystem = ReadWmi("Win32_OperatingSystem", "Caption")
        };
    }

    /// <summary>The first non-empty value of a WMI property; empty when WMI can't be read, as off Windows.</summary>
    private static string ReadWmi(string className, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
            using var found = searcher.Get();
            foreach (ManagementObject row in found)
            {
                using (row)
                {
                    var value = row[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }
}
