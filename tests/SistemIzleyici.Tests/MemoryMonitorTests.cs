/*
 * Starts two sleep processes so that one process name occurs at least twice. It then checks that
 * TopProcesses groups processes by name, orders the groups by working set from largest down and
 * returns no more groups than asked for. The child processes are killed afterwards whether the
 * checks pass or not.
 */
using System.Diagnostics;
using SistemIzleyici.Services;
using Xunit;

namespace SistemIzleyici.Tests;

public class MemoryMonitorTests
{
    [Fact]
    public void TopProcesses_groups_by_name_largest_first_and_limits_count()
    {
        var children = new[] { Process.Start("sleep", "30"), Process.Start("sleep", "30") };
        try
        {
            var all = MemoryMonitor.TopProcesses(int.MaxValue);

            Assert.True(all.Single(g => g.Name == "sleep").Count >= 2);
            Assert.Equal(all.OrderByDescending(g => g.WorkingSetBytes).Select(g => g.Name), all.Select(g => g.Name));
            Assert.Equal(2, MemoryMonitor.TopProcesses(2).Count);
        }
        finally
        {
            foreach (var c in children) { c.Kill(); c.Dispose(); }
        }
    }
}
