/*
 * Reads all storage devices through one shared LibreHardwareMonitor Computer, which is opened on
 * the first Read and closed on Dispose. The lock serialises reads against closing. When Dispose
 * cannot get the lock within 500 ms, it only sets the flag, and the running Read closes the
 * Computer in its finally block.
 */
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Storage;
using System.Security.Principal;

namespace SistemIzleyici.Services;

/// <summary>
/// SMART/NVMe okuyabildiği için yönetici iznine ihtiyaç duyar (ham disk aygıtına açılır).
/// Açılış ilk okumaya kadar ertelenir.
/// </summary>
public sealed class DiskMonitor : IDisposable
{
    private readonly Computer _computer = new() { IsStorageEnabled = true };
    private readonly object _lock = new();
    private bool _opened;
    private volatile bool _disposed;

    /// <summary>
    /// Reports whether the current Windows identity is in the built-in Administrator role.
    /// </summary>
    public static bool IsElevated()
    {
        using WindowsIdentity id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public IReadOnlyList<DiskInfo> Read()
    {
        lock (_lock)
        {
            // Checked inside the lock and before the try, so a Read after Dispose throws without
            // touching the Computer.
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                if (!_opened)
                {
                    _computer.Open();
                    _opened = true;
                }

                List<DiskInfo> disks = [];
                foreach (IHardware hw in _computer.Hardware.Where(h => h.HardwareType == HardwareType.Storage))
                {
                    // A disk that throws during update or conversion is listed as unreadable, so
                    // one failing drive does not hide the others.
                    try
                    {
                        hw.Update();
                        disks.Add(DiskInfoAdapter.From(hw));
                    }
                    catch (Exception)
                    {
                        disks.Add(DiskInfoAdapter.Unreadable(hw.Name));
                    }
                }
                return disks;
            }
            finally
            {
                // Dispose kilidi alamadıysa kapatma burada yapılır
                if (_disposed)
                {
                    CloseLocked();
                }
            }
        }
    }

    /// <summary>
    /// Must be called with the lock held. Resetting _opened makes repeated calls harmless, for
    /// example when both Dispose and a finishing Read reach it.
    /// </summary>
    private void CloseLocked()
    {
        if (_opened)
        {
            _computer.Close();
        }
        _opened = false;
    }

    public void Dispose()
    {
        // Set before trying the lock, and volatile, so a Read running on another thread sees it in
        // its finally block.
        _disposed = true;
        if (!Monitor.TryEnter(_lock, TimeSpan.FromMilliseconds(500)))
        {
            // Okuma sürüyor; Read bitince kapatmayı kendisi yapar.
            return;
        }
        try
        {
            CloseLocked();
        }
        finally
        {
            Monitor.Exit(_lock);
        }
    }
}
