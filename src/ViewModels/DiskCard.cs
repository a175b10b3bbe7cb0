using System.Windows.Media;
using SistemIzleyici.Services;

namespace SistemIzleyici.ViewModels;

/// <summary>SMART kutucuğunda gösterilen bir sürücü.</summary>
public sealed record DiskCard(
    string Model,
    string Kind,
    string Capacity,
    string Temperature,
    string Health,
    Brush HealthBrush,
    string Life,
    string Written,
    string Read,
    string PowerOnHours,
    PinSlot TempPin,
    PinSlot LifePin,
    PinSlot WrittenPin,
    PinSlot ReadPin,
    PinSlot HoursPin);
