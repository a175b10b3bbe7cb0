/*
 * Checks ProcessMonitor against real processes. Read must list this test process with live
 * figures, KillBlockReason must refuse only this process's own pid, and Kill must act only when
 * the given start ticks match.
 */
using System.Diagnostics;
using SistemIzleyici.Services;
using Xunit;

namespace SistemIzleyici.Tests;

public class ProcessMonitorTests
{
    [Fact]
    public void Read_lists_this_process()
    {
        var self = new ProcessMonitor().Read().Single(s => s.Pid == Environment.ProcessId);

        Assert.NotEqual(0, self.StartTicks);
        Assert.True(self.MemoryBytes > 0);
        Assert.True(self.Threads > 0);
    }

    [Fact]
    public void KillBlockReason_refuses_this_program_only()
    {
        Assert.NotNull(ProcessMonitor.KillBlockReason(Environment.ProcessId, "testhost"));
        Assert.Null(ProcessMonitor.KillBlockReason(Environment.ProcessId + 1, "notepad"));
    }

    [Fact]
    public void Kill_ends_a_child_only_while_its_start_time_matches()
    {
        using var child = Process.Start("sleep", "30");
        try
        {
            long ticks = new ProcessMonitor().Read().Single(s => s.Pid == child.Id).StartTicks;

            // One tick off, the start time names a different process instance, so Kill returns a
            // reason and the child keeps running.
            Assert.NotNull(ProcessMonitor.Kill(child.Id, ticks + 1));
            Assert.False(child.HasExited);

            Assert.Null(ProcessMonitor.Kill(child.Id, ticks));
            Assert.True(child.WaitForExit(5000));
        }
        finally
        {
            // Keeps a failed assertion from leaving the 30 second sleep running.
            if (!child.HasExited) child.Kill();
        }
    }
}
