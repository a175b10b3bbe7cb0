// Stand-in for DiskInfoToolkit (namespaces DiskInfoToolkit and DiskInfoToolkit.Enums.Interop).
// It reads no device: a test or an example fills these objects with a disk's data. A Windows
// build takes the real package in its place.
using DiskInfoToolkit.Enums.Interop;

namespace DiskInfoToolkit.Enums.Interop
{
    public enum StorageBusType
    {
        Unknown,
        ATA,
        SATA,
        USB,
        NVMe,
    }
}

namespace DiskInfoToolkit
{
    public sealed class Storage
    {
        public SmartInfo? Smart { get; set; }
        public bool IsNVMe { get; set; }
        public bool IsSSD { get; set; }
        public StorageBusType BusType { get; set; }
        public string? Model { get; set; }
        public ulong TotalSize { get; set; }
        public string? SerialNumber { get; set; }
    }

    public sealed class SmartInfo
    {
        public List<SmartAttribute> SmartAttributes { get; set; } = [];
        public int? Life { get; set; }
        public int? Temperature { get; set; }
        public ulong? DetectedPowerOnHours { get; set; }
        public ulong? HostReads { get; set; }
        public ulong? HostWrites { get; set; }
    }

    public sealed class SmartAttribute(string? name, byte[]? rawValue)
    {
        public SmartAttributeInfo? Info { get; } = name is null ? null : new SmartAttributeInfo(name);
        public SmartAttributeValue Attribute { get; } = new(rawValue);
    }

    public sealed class SmartAttributeInfo(string name)
    {
        public string Name { get; } = name;
    }

    public sealed class SmartAttributeValue(byte[]? rawValue)
    {
        public byte[]? RawValue { get; } = rawValue;
    }
}
