/*
 * Fills Computer.Attached with five storage entries and checks how DiskMonitor.Read turns each
 * into a DiskInfo, in the same order. Read trims text, chooses the disk kind, reads SMART raw
 * bytes and turns zero or missing values into null. An entry with no storage data and one whose
 * Update throws both still appear, under their name with nothing read.
 */
using DiskInfoToolkit;
using DiskInfoToolkit.Enums.Interop;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Storage;
using SistemIzleyici.Services;
using Xunit;

namespace SistemIzleyici.Tests;

/// <summary>
/// Tests in the Computer collection share the static Computer.Attached list, and xUnit runs the
/// tests of one collection one after another.
/// </summary>
[Collection("Computer")]
public sealed class DiskMonitorTests
{
    /// <summary>A disk whose update fails.</summary>
    private sealed class FailingDisk : IHardware
    {
        public string Name => "Bozuk disk";
        public HardwareType HardwareType => HardwareType.Storage;
        public ISensor[] Sensors => [];
        public IHardware[] SubHardware => [];
        public void Update() => throw new IOException();
    }

    [Fact]
    public void Read_MapsStandInDisks()
    {
        Computer.Attached.Clear();
        Computer.Attached.AddRange(
        [
            new StorageDevice("nvme0", new Storage
            {
                IsNVMe = true, IsSSD = true, BusType = StorageBusType.NVMe, Model = " Samsung 990 PRO ", TotalSize = 2_000_398_934_016,
                Smart = new SmartInfo
                {
                    Life = 97, Temperature = 0, DetectedPowerOnHours = 0,
                    SmartAttributes =
                    [
                        new("Critical Warning", [0x04, 0, 0, 0, 0, 0, 0xFF]),
                        new("Available Spare", [0x10, 0x27, 0, 0, 0, 0, 0xFF]),
                        new("Available Spare Threshold", [0x0A]),
                        new("Reallocated Sector Count", [0x05]),
                    ],
                },
            }),
            new StorageDevice("sda", new Storage
            {
                BusType = StorageBusType.SATA, SerialNumber = " WD-123 ",
                Smart = new SmartInfo { Temperature = 38, DetectedPowerOnHours = 1200, SmartAttributes = [new("Reallocated Sectors Count", [0x08, 0x01, 0, 0, 0, 0])] },
            }),
            new StorageDevice("usb", new Storage { IsSSD = true, BusType = StorageBusType.USB, Model = "Portable SSD" }),
            new StorageDevice("Boş aygıt", null),
            new FailingDisk(),
        ]);
        using var monitor = new DiskMonitor();

        var d = monitor.Read();

        Assert.Equal(5, d.Count);
        Assert.Equal(("Samsung 990 PRO", DiskKind.NVMe, 2_000_398_934_016UL, 97), (d[0].Model, d[0].Kind, d[0].CapacityBytes, d[0].LifePercent));
        // Raw bytes are read little-endian: 0x10, 0x27 gives 16 + 39 × 256 = 10000. The trailing
        // 0xFF in the critical warning doesn't reach the value 4.
        Assert.Equal((4UL, 10000UL, 10UL), (d[0].CriticalWarning, d[0].AvailableSpare, d[0].AvailableSpareThreshold));
        // A Temperature and power-on hours of 0 come out null, as does the Reallocated Sector
        // Count entry on this NVMe disk.
        Assert.True(d[0] is { ReallocatedSectors: null, Temperature: null, PowerOnHours: null, IsUsb: false });

        // With no Model the device name is used, and a SATA disk not marked as SSD is an Hdd.
        Assert.Equal(("sda", DiskKind.Hdd, false, "WD-123"), (d[1].Model, d[1].Kind, d[1].IsUsb, d[1].SerialNumber));
        // The bytes 0x08, 0x01 give 8 + 256 = 264.
        Assert.Equal((264UL, 38, 1200UL), (d[1].ReallocatedSectors, d[1].Temperature, d[1].PowerOnHours));
        // A TotalSize of 0 and a missing Life give null capacity and life.
        Assert.True(d[1] is { CriticalWarning: null, AvailableSpare: null, CapacityBytes: null, LifePercent: null });

        // A USB SSD is Flash, the same kind as Ssd.
        Assert.Equal(("Portable SSD", DiskKind.Ssd, true), (d[2].Model, d[2].Kind, d[2].IsUsb));

        // No storage data, or an update that throws: a named entry with nothing read.
        foreach (var (disk, name) in d.Skip(3).Zip(["Boş aygıt", "Bozuk disk"]))
        {
            Assert.Equal(new DiskInfo(name, DiskKind.Unknown, false, null, null, null, null, null, null, null, null, null, null), disk);
        }
    }
}
