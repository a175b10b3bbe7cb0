/*
 * Maps PCI slot addresses, such as those read from SMBIOS, to the names of the devices plugged
 * into each slot, using the Configuration Manager device tree. Describe walks the whole tree from
 * its root with an explicit stack. For each PCI node it turns the bus and address properties into
 * the same key the caller uses. When the key is wanted, the node's children become the result,
 * with bridges replaced by the devices beneath them. Property, Number and Text wrap the two-call
 * registry property read that every lookup goes through.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SistemIzleyici.Services;

/// <summary>
/// SMBIOS Tip 9'un PCI adresindeki aygıt yuvanın portudur; yuvaya takılı olanlar aygıt ağacında
/// onun çocuklarıdır (CfgMgr32). Kendi PCIe anahtarı olan kartlarda çocuk bir PCI-PCI köprüsüdür; o zaman
/// köprünün altındakiler listelenir.
/// </summary>
public static class PciDevices
{
    /// <summary>
    /// Property codes passed to CM_Get_DevNode_Registry_PropertyW.
    /// </summary>
    private const uint DeviceDesc = 0x01, CompatibleIds = 0x03, FriendlyName = 0x0D, BusNumber = 0x16, EnumeratorName = 0x17, Address = 0x1D;

    /// <param name="addresses">Veri yolu ve Tip 9'un aygıt/işlev baytı (aygıt 7–3. bitler, işlev 2–0.)</param>
    public static Dictionary<(int Bus, int Device), IReadOnlyList<string>> Describe(IEnumerable<(int Bus, int Device)> addresses)
    {
        // Duplicate addresses collapse here, so each slot is answered at most once.
        var wanted = addresses.ToHashSet();
        var result = new Dictionary<(int Bus, int Device), IReadOnlyList<string>>();
        // If the root node can't be located, the empty dictionary is returned.
        if (CM_Locate_DevNodeW(out var root, null, 0) != 0) return result;

        // Ağacın tamamı gezilir; PCI aygıtının adresi (aygıt << 16 | işlev) Tip 9'un baytına çevrilip eşlenir.
        var stack = new Stack<uint>([root]);
        while (stack.Count > 0)
        {
            var dev = stack.Pop();
            var children = Children(dev);
            // The child list is read once and used twice: pushed for the walk, and passed to Below
            // if this node matches.
            children.ForEach(stack.Push);
            if (Text(dev, EnumeratorName) == "PCI" && Number(dev, BusNumber) is { } bus && Number(dev, Address) is { } address)
            {
                // Worked example: an address of 0x00030001 (device 3, function 1) gives (3 << 3) |
                // 1 = 25, which matches a Type 9 byte of 0x19.
                var key = ((int)bus, (int)((address >> 16) << 3 | address & 7));
                if (wanted.Contains(key))
                    result[key] = Below(children).Select(c => Text(c, FriendlyName) ?? Text(c, DeviceDesc)).OfType<string>().ToList();
            }
        }
        return result;
    }

    /// <summary>Aygıtlar; PCI-PCI köprüsü (sınıf 06-04) olanın yerine altındakiler.</summary>
    private static IEnumerable<uint> Below(IEnumerable<uint> devices) => devices.SelectMany(d =>
        Text(d, CompatibleIds)?.Split('\0').Contains(@"PCI\CC_0604") == true ? Below(Children(d)) : [d]);

    private static List<uint> Children(uint dev)
    {
        var list = new List<uint>();
        // Enumeration starts with CM_Get_Child and follows CM_Get_Sibling until a call returns
        // nonzero, so a leaf gives an empty list.
        for (var r = CM_Get_Child(out var child, dev, 0); r == 0; r = CM_Get_Sibling(out child, child, 0)) list.Add(child);
        return list;
    }

    private static byte[]? Property(uint dev, uint property)
    {
        uint length = 0;
        // The first call passes no buffer and only fills in the needed length; its return code is
        // ignored.
        CM_Get_DevNode_Registry_PropertyW(dev, property, out _, null, ref length, 0);
        // A length of zero means the property is absent.
        if (length == 0) return null;
        var buffer = new byte[length];
        return CM_Get_DevNode_Registry_PropertyW(dev, property, out _, buffer, ref length, 0) == 0 ? buffer : null;
    }

    /// <summary>
    /// Only the first four bytes are read, as a little-endian UInt32; a shorter buffer gives null.
    /// </summary>
    private static uint? Number(uint dev, uint property) =>
        Property(dev, property) is { Length: >= 4 } b ? BitConverter.ToUInt32(b) : null;

    /// <summary>
    /// Trailing NULs are trimmed, but inner NULs of a multi-string such as CompatibleIds stay, and
    /// Below splits on them.
    /// </summary>
    private static string? Text(uint dev, uint property) =>
        Property(dev, property) is { } b ? Encoding.Unicode.GetString(b).TrimEnd('\0') : null;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string? deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Child(out uint child, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Sibling(out uint sibling, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Registry_PropertyW(
        uint devInst, uint property, out uint type, byte[]? buffer, ref uint length, uint flags);
}
