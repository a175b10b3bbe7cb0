/*
 * Lists installed drivers for a fixed set of device classes by querying WMI's
 * Win32_PnPSignedDriver, and drops drivers whose provider is Microsoft. Each driver gets a
 * download page: display adapters get one chosen from the device and manufacturer name, and every
 * other class shares one chosen from the board maker in the given MotherboardInfo. Results keep
 * the class order of Classes, and equal records collapse into one.
 */
using System.Management;

namespace SistemIzleyici.Services;

/// <summary>Kurulu bir sürücü; Url daha yenisinin bulunacağı sayfa (üretici bilinmiyorsa null).</summary>
public sealed record DriverEntry(string Category, string Device, string? Version, DateTime? Date, string? Url);

/// <summary>
/// Ekran kartı, ağ, ses, yonga seti ve depolama denetleyicisi sürücüleri (WMI Win32_PnPSignedDriver).
/// Microsoft'un Windows'la gelen sürücüleri Windows Update'le güncellendiği için listelenmez.
/// </summary>
public static class DriverInfo
{
    /// <summary>
    /// Array position is the sort key for the output, so display drivers come first and storage
    /// last. HDC and SCSIADAPTER both map to the same category label.
    /// </summary>
    private static readonly (string Class, string Category)[] Classes =
    [
        ("DISPLAY", "Ekran kartı"), ("NET", "Ağ"), ("MEDIA", "Ses"),
        ("SYSTEM", "Yonga seti"), ("HDC", "Depolama"), ("SCSIADAPTER", "Depolama"),
    ];

    public static IReadOnlyList<DriverEntry> Read(MotherboardInfo? info)
    {
        // Builds one WHERE clause from every class, e.g. "DeviceClass = 'DISPLAY' OR DeviceClass =
        // 'NET' OR ...", so a single query covers all six.
        var query = "SELECT DeviceClass, DeviceName, DriverVersion, DriverDate, Manufacturer, DriverProviderName FROM Win32_PnPSignedDriver WHERE "
                  + string.Join(" OR ", Classes.Select(c => $"DeviceClass = '{c.Class}'"));
        var boardUrl = BoardUrl(info?.BoardManufacturer);
        var entries = new List<(int Order, DriverEntry Entry)>();
        using var searcher = new ManagementObjectSearcher(query);
        using var results = searcher.Get();
        foreach (ManagementBaseObject o in results)
            using (o)
            {
                if (o["DeviceName"] is not string device || o["DriverProviderName"] as string == "Microsoft") continue;
                // The comparison ignores case. A row whose class matches no entry gives -1 from
                // FindIndex and is skipped.
                var order = Array.FindIndex(Classes, c => c.Class.Equals(o["DeviceClass"] as string, StringComparison.OrdinalIgnoreCase));
                if (order < 0) continue;
                var url = Classes[order].Class == "DISPLAY" ? GpuUrl(device + " " + o["Manufacturer"]) : boardUrl;
                entries.Add((order, new DriverEntry(Classes[order].Category, device, o["DriverVersion"] as string,
                    o["DriverDate"] is string d ? ManagementDateTimeConverter.ToDateTime(d) : null, url)));
            }
        // Aynı sürücüyle birden çok aynı aygıt (ör. PCIe kök portları) tek satır olur.
        return entries.OrderBy(e => e.Order).Select(e => e.Entry).Distinct().ToList();
    }

    /// <summary>
    /// Checks run in order and the first match wins. A name containing none of the listed words
    /// gives null, so that entry has no link.
    /// </summary>
    private static string? GpuUrl(string maker) =>
        Has(maker, "NVIDIA") ? "https://www.nvidia.com/Download/index.aspx"
        : Has(maker, "AMD") || Has(maker, "Advanced Micro Devices") || Has(maker, "Radeon") ? "https://www.amd.com/en/support/download/drivers.html"
        : Has(maker, "Intel") ? "https://www.intel.com/content/www/us/en/support/detect.html"
        : null;

    private static string? BoardUrl(string? maker) =>
        maker is null ? null
        : Has(maker, "ASUS") ? "https://www.asus.com/support/"
        : Has(maker, "Gigabyte") ? "https://www.gigabyte.com/Support"
        : Has(maker, "Micro-Star") || Has(maker, "MSI") ? "https://www.msi.com/support"
        : Has(maker, "ASRock") ? "https://www.asrock.com/support/index.asp"
        : Has(maker, "Dell") ? "https://www.dell.com/support/home"
        : Has(maker, "Lenovo") ? "https://pcsupport.lenovo.com"
        : maker.StartsWith("HP", StringComparison.OrdinalIgnoreCase) || Has(maker, "Hewlett") ? "https://support.hp.com/drivers"
        : null;

    private static bool Has(string text, string word) => text.Contains(word, StringComparison.OrdinalIgnoreCase);
}
