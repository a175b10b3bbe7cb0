namespace SistemIzleyici.Services;

/// <summary>Diskin kendisi: modeli, türü, kapasitesi ve SMART parçalarından çıkarılan sağlık.</summary>
public sealed record DiskInfo(
    string Model,
    DiskKind Kind,
    bool IsUsb,

    ulong? CapacityBytes,                   // diskin toplam boyutu

    // Sağlık
    int? Temperature,                       // °C
    int? LifePercent,                       // kalan ömür, 100 yeni
    ulong? CriticalWarning,                 // 0 iyi, başka değer ciddi uyarı
    ulong? AvailableSpare, ulong? AvailableSpareThreshold,
    ulong? ReallocatedSectors,              // HDD'de yedek alana aktarılan bozuk sektör

    // İstatistikler
    ulong? HostReadsGb, ulong? HostWritesGb,
    ulong? PowerOnHours,

    string? SerialNumber = null);

/// <summary>ATA/SATA dışındaki SSD (Flash) gösterimde SSD ile aynı türdür.</summary>
public enum DiskKind { Unknown, Hdd, SataSsd, Ssd, NVMe, Flash = Ssd }
