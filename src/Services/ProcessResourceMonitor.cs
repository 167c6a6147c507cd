/*
 * Turns the shared sampler's reading for a process into a display snapshot, with CPU shown to one
 * decimal and memory in whole megabytes, or in gigabytes from 1024 MB up.
 */
using System.Diagnostics;

namespace ValnoVik.Services;

public sealed class ProcessResourceSnapshot
{
    public static ProcessResourceSnapshot Empty { get; } = new();
    public double CpuPercent { get; set; }
    public long RamMb { get; set; }
    public string CpuText => $"{CpuPercent:0.0}%";
    /// <summary>
    /// 1536 MB shows as '1.5 GB', and 800 MB as '800 MB'.
    /// </summary>
    public string RamText => RamMb < 1024 ? $"{RamMb:N0} MB" : $"{RamMb / 1024d:0.0} GB";
}

public sealed class ProcessResourceMonitor
{
    public ProcessResourceSnapshot GetUsage(Process process)
    {
        var sample = ProcessMetricsSampler.Shared.Sample(process);
        if (!sample.IsRunning) return ProcessResourceSnapshot.Empty;
        return new ProcessResourceSnapshot
        {
            CpuPercent = sample.CpuPercent,
            RamMb = (long)sample.RamMb
        };
    }
}
