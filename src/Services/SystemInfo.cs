using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SistemIzleyici.Services;

/// <summary>İşlemci ve ekran kartı sürücüsü için bir kez okunan sistem bilgileri.</summary>
public static class SystemInfo
{
    // Görüntü bağdaştırıcıları sınıfı; SystemReport sürücü tarihini de buradan okur.
    private const string DisplayClass =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>DriverDesc'i bu ada eşit ilk görüntü bağdaştırıcısının DriverVersion'ı; yoksa null.</summary>
    public static string? GpuDriverVersion(string? name)
    {
        using var root = Registry.LocalMachine.OpenSubKey(DisplayClass);
        foreach (var sub in root?.GetSubKeyNames() ?? [])
        {
            try
            {
                using var key = root!.OpenSubKey(sub);
                if (key?.GetValue("DriverDesc") is string desc && desc == name)
                    return key.GetValue("DriverVersion") as string;
            }
            // "Properties" gibi okunamayan altanahtarlar atlanır.
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>Fiziksel çekirdek sayısı (RelationProcessorCore kayıtları); okunamazsa null.</summary>
    public static int? PhysicalCoreCount()
    {
        uint length = 0;
        GetLogicalProcessorInformationEx(RelationProcessorCore, null, ref length);
        if (length == 0) return null;
        var buffer = new byte[length];
        if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length)) return null;
        // Kayıtlar art arda durur; her birinin 5. baytından başlayan DWORD kendi boyutudur.
        var count = 0;
        for (var offset = 0; offset + 8 <= length; offset += (int)BitConverter.ToUInt32(buffer, offset + 4)) count++;
        return count;
    }

    /// <summary>Tüm işlemci gruplarındaki mantıksal işlemci sayısı.</summary>
    public static int ThreadCount() => (int)GetActiveProcessorCount(AllProcessorGroups);

    /// <summary>İşlemcinin kayıt defterindeki "~MHz" değeri; yoksa null.</summary>
    public static int? BaseClockMhz()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        return key?.GetValue("~MHz") as int?;
    }

    private const int RelationProcessorCore = 0;
    private const ushort AllProcessorGroups = 0xFFFF;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, byte[]? buffer, ref uint length);

    [DllImport("kernel32.dll")]
    private static extern uint GetActiveProcessorCount(ushort groupNumber);
}
