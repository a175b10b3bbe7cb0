/*
 * Converts one LibreHardwareMonitor storage device into a DiskInfo record. It classifies the drive
 * type, filters SMART summary values to plausible ranges and decodes individual SMART attributes
 * by name. Hardware that is not a readable storage device becomes a record with only the name set;
 * DiskMonitor uses the same Unreadable record for disks that throw while updating.
 */
using DiskInfoToolkit;
using DiskInfoToolkit.Enums.Interop;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Storage;

namespace SistemIzleyici.Services;

/// <summary>LibreHardwareMonitor disk aygıtını DiskInfo'ya çevirir; okunamayan disk ayrı bir kayıt olur.</summary>
internal static class DiskInfoAdapter
{
    public static DiskInfo Unreadable(string name) => new(name, Kind: DiskKind.Unknown, false,
        CapacityBytes: null, Temperature: null, LifePercent: null, CriticalWarning: null,
        AvailableSpare: null, AvailableSpareThreshold: null, ReallocatedSectors: null,
        HostReadsGb: null, HostWritesGb: null, PowerOnHours: null);

    public static DiskInfo From(IHardware hw)
    {
        // Hardware that is not a StorageDevice, or has no Storage object, is reported by name only
        // instead of failing.
        if (hw is not StorageDevice { Storage: { } s })
        {
            return Unreadable(hw.Name);
        }

        DiskInfoToolkit.SmartInfo? smart = s.Smart;
        List<DiskInfoToolkit.SmartAttribute> attributes = smart?.SmartAttributes ?? [];
        // Returns the decoded raw value of the first attribute whose name matches. It returns null
        // when the disk has no SMART data or no such attribute.
        ulong? Raw(Func<string, bool> nameMatches) =>
            attributes.FirstOrDefault(x => x.Info?.Name is { } n && nameMatches(n)) is { } hit
                ? RawValue(hit.Attribute.RawValue)
                : null;

        bool isNvme = s.IsNVMe;
        // NVMe is checked first, then any non-SSD is treated as HDD. Remaining SSDs on ATA or SATA
        // become SataSsd, and all others become Flash, which is the same value as Ssd.
        DiskKind kind = isNvme ? DiskKind.NVMe :
            !s.IsSSD ? DiskKind.Hdd :
            (s.BusType is StorageBusType.ATA or StorageBusType.SATA) ? DiskKind.SataSsd : DiskKind.Flash;

        // Out-of-range readings become null instead of being shown: life must be 0–100,
        // temperature 1–149 °C, and power-on hours above zero.
        int? life = smart is { Life: >= 0 and <= 100 } ? smart.Life : null;
        int? temperature = smart is { Temperature: > 0 and < 150 } ? smart.Temperature : null;
        ulong? powerOn = smart is { DetectedPowerOnHours: > 0 } ? smart.DetectedPowerOnHours : null;

        // NVMe-only health fields are looked up by exact name, ignoring case. Reallocated sectors
        // are matched by substring and only for non-NVMe disks. A size that is not positive gives
        // a null capacity, and a blank model falls back to the hardware name.
        return new DiskInfo(
            Model: string.IsNullOrWhiteSpace(s.Model) ? hw.Name : s.Model.Trim(),
            Kind: kind,
            IsUsb: s.BusType == StorageBusType.USB,
            CapacityBytes: s.TotalSize > 0 ? s.TotalSize : null,
            Temperature: temperature, LifePercent: life,
            CriticalWarning: isNvme ? Raw(n => n.Equals("Critical Warning", StringComparison.OrdinalIgnoreCase)) : null,
            AvailableSpare: isNvme ? Raw(n => n.Equals("Available Spare", StringComparison.OrdinalIgnoreCase)) : null,
            AvailableSpareThreshold: isNvme ? Raw(n => n.Equals("Available Spare Threshold", StringComparison.OrdinalIgnoreCase)) : null,
            ReallocatedSectors: isNvme ? null : Raw(n => n.Contains("Reallocated Sector", StringComparison.OrdinalIgnoreCase)),
            HostReadsGb: smart?.HostReads, HostWritesGb: smart?.HostWrites, PowerOnHours: powerOn,
            SerialNumber: s.SerialNumber?.Trim());
    }

    /// <summary>Ham değerin ilk 6 baytı, küçük uçtan okunmuş 48 bitlik işaretsiz sayı</summary>
    private static ulong? RawValue(byte[]? raw)
    {
        if (raw is not { Length: > 0 })
        {
            return null;
        }
        ulong value = 0;
        // Bytes are read from the highest used index down, so the first byte ends up lowest. For
        // example, {0x34, 0x12} gives 0x1234 = 4660, and bytes past the sixth are ignored.
        for (int i = Math.Min(raw.Length, 6) - 1; i >= 0; i--)
        {
            value = (value << 8) | raw[i];
        }
        return value;
    }
}
