// Stand-in for LibreHardwareMonitorLib (namespaces LibreHardwareMonitor.Hardware and
// LibreHardwareMonitor.Hardware.Storage). It reads no device: Computer.Open lists the hardware
// handed to Computer.Attached beforehand, and none where nothing was handed. A Windows build
// takes the real package in its place.
using LibreHardwareMonitor.Hardware;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Motherboard,
        SuperIO,
        Cpu,
        Memory,
        GpuNvidia,
        GpuAmd,
        GpuIntel,
        Storage,
    }

    public enum SensorType
    {
        Voltage,
        Clock,
        Temperature,
        Load,
        Fan,
        Control,
        Power,
        Data,
        SmallData,
    }

    public interface ISensor
    {
        SensorType SensorType { get; }
        string Name { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    /// <summary>A reading handed to the stand-in.</summary>
    public sealed class Sensor(SensorType type, string name, float? value) : ISensor
    {
        public SensorType SensorType { get; } = type;
        public string Name { get; } = name;
        public float? Value { get; } = value;
    }

    /// <summary>A device handed to the stand-in, with its readings; Update changes nothing.</summary>
    public class Hardware(HardwareType type, string name, ISensor[]? sensors = null, IHardware[]? subHardware = null) : IHardware
    {
        public string Name { get; } = name;
        public HardwareType HardwareType { get; } = type;
        public ISensor[] Sensors { get; } = sensors ?? [];
        public IHardware[] SubHardware { get; } = subHardware ?? [];
        public void Update() { }
    }

    public sealed class Computer
    {
        /// <summary>The devices that Open lists; a test or an example fills it beforehand.</summary>
        public static List<IHardware> Attached { get; } = [];

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        public IList<IHardware> Hardware { get; private set; } = [];

        /// <summary>Lists the attached devices of the groups that are switched on.</summary>
        public void Open() => Hardware = Attached.Where(h => h.HardwareType switch
        {
            HardwareType.Cpu => IsCpuEnabled,
            HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => IsGpuEnabled,
            HardwareType.Memory => IsMemoryEnabled,
            HardwareType.Motherboard or HardwareType.SuperIO => IsMotherboardEnabled,
            HardwareType.Storage => IsStorageEnabled,
            _ => false,
        }).ToList();

        public void Close() => Hardware = [];
    }
}

namespace LibreHardwareMonitor.Hardware.Storage
{
    /// <summary>A disk handed to the stand-in; Storage is null where it has no storage data.</summary>
    public sealed class StorageDevice(string name, DiskInfoToolkit.Storage? storage)
        : Hardware(HardwareType.Storage, name)
    {
        public DiskInfoToolkit.Storage? Storage { get; } = storage;
    }
}
