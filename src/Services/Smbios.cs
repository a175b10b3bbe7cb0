using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace SistemIzleyici.Services;

/// <summary>Ham SMBIOS tablosu (GetSystemFirmwareTable 'RSMB'), yapılarına bölünmüş.</summary>
public static class Smbios
{
    private const uint Rsmb = 0x52534D42; // 'RSMB'

    public static IReadOnlyList<SmbiosStructure> Read()
    {
        var size = GetSystemFirmwareTable(Rsmb, 0, null, 0);
        if (size == 0) throw new Win32Exception();
        var raw = new byte[size];
        if (GetSystemFirmwareTable(Rsmb, 0, raw, size) != size) throw new Win32Exception();

        // RawSMBIOSData: 8 baytlık başlık (sürüm, tablo uzunluğu) ve ardından tablo.
        var end = 8 + (int)Math.Min(BitConverter.ToUInt32(raw, 4), size - 8);
        var list = new List<SmbiosStructure>();
        for (var i = 8; i + 4 <= end;)
        {
            int length = raw[i + 1];
            if (length < 4 || i + length > end) break;
            // Biçimli kısmın ardından sıfırla biten dizeler gelir; bir sıfır daha kümeyi kapatır
            // (hiç dize yoksa iki sıfır).
            var strings = new List<string>();
            var p = i + length;
            while (p < end && raw[p] != 0)
            {
                var zero = Array.IndexOf(raw, (byte)0, p, end - p);
                if (zero < 0) zero = end;
                strings.Add(Encoding.Latin1.GetString(raw, p, zero - p));
                p = zero + 1;
            }
            list.Add(new SmbiosStructure(raw[i..(i + length)], strings));
            if (raw[i] == 127) break; // tablo sonu
            i = p + (strings.Count == 0 ? 2 : 1);
        }
        return list;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);
}

/// <summary>Bir SMBIOS yapısı; uzaklıklar yapının başından (tür baytı 0'dır).</summary>
public sealed class SmbiosStructure(byte[] formatted, IReadOnlyList<string> strings)
{
    public int Type => formatted[0];
    /// <summary>Biçimli kısmın uzunluğu; ötesi okunmaz.</summary>
    public int Length => formatted.Length;

    public byte? Byte(int offset) => offset < formatted.Length ? formatted[offset] : null;

    public ushort? Word(int offset) =>
        offset + 2 <= formatted.Length ? BitConverter.ToUInt16(formatted, offset) : null;

    /// <summary>Bu uzaklıktaki 1 tabanlı numaranın gösterdiği dize; 0 ya da boşsa null.</summary>
    public string? String(int offset) =>
        Byte(offset) is { } n && n > 0 && n <= strings.Count && !string.IsNullOrWhiteSpace(strings[n - 1])
            ? strings[n - 1].Trim() : null;
}
