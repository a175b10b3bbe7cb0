using System;
using System.Collections.Generic;
using System.Linq;

namespace SistemIzleyici.Services;

/// <summary>
/// Anakart anlık bilgisi — SMBIOS yapılarından (Tip 0/1/2/4/9) okunur.
/// </summary>
/// <param name="BoardManufacturer">Tip 2 alan 4: anakart üreticisi — Gigabyte, MSI, ASUS, ASRock…</param>
/// <param name="BoardProduct">Tip 2 alan 5: anakart modeli — "B650 AORUS ELITE AX", "PRO Z790-P"…</param>
/// <param name="BoardVersion">Tip 2 alan 6: PCB revizyonu — "x.x", "1.0"… (bilinmese null)</param>
/// <param name="BoardSerial">Tip 2 alan 7: anakart seri no (bilinmese null)</param>
/// <param name="BiosVendor">Tip 0 alan 4: BIOS üreticisi — American Megatrends, Insyde…</param>
/// <param name="BiosVersion">Tip 0 alan 5: BIOS sürümü</param>
/// <param name="BiosDate">Tip 0 alan 8: BIOS tarihi — MM/DD/YYYY biçiminden GG.AA.YYYY'ye çevrilmiş</param>
/// <param name="BiosRelease">Tip 0 baytı 20-21: SMBIOS'un kendi BIOS revizyonu — "5.27"… (byte 0xFF'se null)</param>
/// <param name="SystemManufacturer">Tip 1 alan 4: sistem üreticisi — toplama bilgisayarlarda çoğu zaman doldurulmaz ("To be filled by O.E.M.")</param>
/// <param name="SystemProduct">Tip 1 alan 5: sistem ürünü (markalı bilgisayarlarda seri/model kodu)</param>
/// <param name="SystemFamily">Tip 1 alan 26: sistem ailesi — markalı bilgisayarlarda model adı</param>
/// <param name="SystemSku">Tip 1 alan 25: sistem SKU'su</param>
/// <param name="CpuSocket">Tip 4 alan 4: soket etiketi — "AM5", "LGA1700"… (bilinmese null)</param>
/// <param name="CpuName">Tip 4 alan 16: CPU markası — "AMD Ryzen 9 7950X"… (bilinmese null)</param>
/// <param name="CpuExternalClockMhz">Tip 4 baytı 18-19: taban saat (BCLK), MHz (bilinmese null)</param>
/// <param name="Slots">Tip 9 — her genişleme yuvası (yuva başına bir kayıt)</param>
public sealed record MotherboardInfo(
    string? BoardManufacturer,
    string? BoardProduct,
    string? BoardVersion,
    string? BoardSerial,
    string? BiosVendor,
    string? BiosVersion,
    string? BiosDate,
    string? BiosRelease,
    string? SystemManufacturer,
    string? SystemProduct,
    string? SystemFamily,
    string? SystemSku,
    string? CpuSocket,
    string? CpuName,
    int? CpuExternalClockMhz,
    IReadOnlyList<ExpansionSlot> Slots)
{
    public static MotherboardInfo Read()
    {
        var structures = Smbios.Read();
        // Only the first structure of each type is used. If a type is missing, every field read
        // from it is null.
        var type0 = structures.FirstOrDefault(s => s.Type == 0);
        var type1 = structures.FirstOrDefault(s => s.Type == 1);
        var type2 = structures.FirstOrDefault(s => s.Type == 2);
        var type4 = structures.FirstOrDefault(s => s.Type == 4);

        // BiosRelease baytları 0xFF'se "bilinmiyor" — sahte "0.255" olarak gösterilmemeli.
        string? biosRelease = type0 is { Length: >= 22 } t0 && t0.Byte(20) is { } major && major != 0xFF
            ? $"{major}.{t0.Byte(21)}"
            : null;

        // SMBIOS Tip 9 — her yuva kaydı, takılı aygıtın PCI veri yolu/aygıt numarasını taşır;
        // bu adresle aygıtlar ayrıca sorgulanır (yuva boş da olabilir).
        var type9 = structures.Where(s => s.Type == 9 && s.Length >= 8).ToList();
        Dictionary<(int Bus, int Device), IReadOnlyList<string>> devices;
        // Only a missing native library or entry point is tolerated here. Any other exception
        // reaches the caller.
        try
        {
            devices = PciDevices.Describe(type9.Select(s =>
            {
                var bus = s.Byte(15); var device = s.Byte(16);
                // A missing byte (the structure is only required to be 8 bytes long) or 0xFF means
                // the slot has no device address, so it is left out of the query.
                return bus is not null && device is not null && bus.Value != 0xFF && device.Value != 0xFF
                    ? ((int)bus.Value, (int)device.Value) : ((int, int)?)null;
            }).OfType<(int, int)>());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Aygıt ağacı okunamıyorsa yalnızca yuvalara takılı aygıt adları boş kalır;
            // anakart ve yuva bilgisi olduğu gibi gösterilir.
            devices = new Dictionary<(int, int), IReadOnlyList<string>>();
        }

        var slots = type9.Select(s =>
        {
            // Falls back to "Yuva" when the slot designation string is absent.
            var name = s.String(4) ?? "Yuva";
            // A missing type or width byte becomes 0, which both lookup tables map to null.
            byte typeCode = s.Byte(5) ?? 0;
            byte widthCode = s.Byte(6) ?? 0;
            // In the Tip 9 usage byte, 0x03 means available and 0x04 means in use. Every other
            // code, such as unknown or unavailable, becomes null.
            var usage = s.Byte(7) switch { 0x03 => (bool?)false, 0x04 => true, _ => null };

            IReadOnlyList<string> connected = [];
            // Uses the same null and 0xFF filter as the query above, so every lookup key has the
            // form of the dictionary's keys. If the device tree could not be read, the dictionary
            // is empty and the slot keeps an empty device list.
            if (s.Byte(15) is { } bus && s.Byte(16) is { } device
                && bus != 0xFF && device != 0xFF
                && devices.TryGetValue(((int)bus, (int)device), out var found))
            {
                connected = found;
            }
            return new ExpansionSlot(name, SlotType(typeCode), SlotWidth(widthCode), usage, connected);
        }).ToList();

        var date = type0?.String(8);
        // An external clock of 0 is treated as unknown, so it is reported as null. A value of 100
        // is reported as 100 MHz.
        var ext = type4?.Word(18);
        return new MotherboardInfo(
            type2?.String(4), type2?.String(5), type2?.String(6), type2?.String(7),
            type0?.String(4), type0?.String(5), FormatDate(date), biosRelease,
            type1?.String(4), type1?.String(5), type1?.String(26), type1?.String(25),
            type4?.String(4), type4?.String(16),
            ext > 0 ? ext : null,
            slots);
    }

    // SMBIOS'taki tarih MM/DD/YYYY biçiminde gelir; ekranda GG.AA.YYYY.
    private static string? FormatDate(string? date)
    {
        var parts = date?.Split('/');
        // For example, "03/14/2024" becomes "14.03.2024". A value that does not split into three
        // all-digit parts is returned unchanged, and null stays null.
        return parts is { Length: 3 } && parts.All(p => p.All(char.IsAsciiDigit))
            ? $"{parts[1]}.{parts[0]}.{parts[2]}" : date;
    }

    private static string? SlotType(byte type) => type switch
    {
        0x06 => "PCI",
        0x0F or 0x10 or 0x11 or 0x13 => "AGP",
        0x12 => "PCI-X",
        >= 0xA5 and <= 0xAA => "PCIe",
        >= 0xAB and <= 0xB0 => "PCIe 2.0",
        >= 0xB1 and <= 0xB6 => "PCIe 3.0",
        >= 0xB8 and <= 0xBD => "PCIe 4.0",
        >= 0xBE and <= 0xC3 => "PCIe 5.0",
        0xC4 => "PCIe 6.0",
        0x14 => "M.2 (A anahtarlı)",
        0x15 => "M.2 (E anahtarlı)",
        0x16 => "M.2 (B anahtarlı)",
        0x17 => "M.2 (M anahtarlı)",
        0x1F or 0x20 or 0x24 or 0x25 => "U.2",
        _ => null,   // "Bilinmeyen": ham kodu (0xA6…) yazmak bilgi vermiyor, gürültü yaratıyor
    };

    // Yuvanın veri yolu genişliği (Tip 9 baytı 6).
    private static string? SlotWidth(byte width) => width switch
    {
        0x08 => "x1",
        0x09 => "x2",
        0x0A => "x4",
        0x0B => "x8",
        0x0C => "x12",
        0x0D => "x16",
        0x0E => "x32",
        _ => null,
    };
}
