/*
 * Samples machine-wide CPU, RAM and network throughput for display. GetSnapshot reads memory, then
 * CPU, then network, and copies the private per-part results into one public SystemUsageSnapshot.
 * CPU and network are rates built from cumulative counters, so the monitor keeps the previous
 * readings in instance fields and reports the change since its last call; the first call on an
 * instance only stores a baseline and reports zero. Memory has no history and is read fresh each
 * time. SystemNetworkMonitor repeats the network logic with its own baseline, so the two classes'
 * readings do not affect each other.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace ValnoVik.Services;

/// <summary>
/// Point-in-time machine CPU/RAM/network figures for the dashboard. Every field degrades to zero
/// rather than throwing when the underlying counter is unavailable.
/// </summary>
public sealed class SystemUsageSnapshot
{
    public double CpuPercent { get; set; }
    public long TotalRamMb { get; set; }
    public long UsedRamMb { get; set; }
    public long AvailableRamMb { get; set; }
    public double RamPercent { get; set; }
    public double DownloadMbps { get; set; }
    public double UploadMbps { get; set; }

    /// <summary>
    /// One decimal place, so 37.26 renders as "37.3%".
    /// </summary>
    public string CpuText => $"{CpuPercent:0.0}%";
    public string RamText => $"{UsedRamMb:N0} MB / {TotalRamMb:N0} MB ({RamPercent:0.0}%)";
    public string NetworkText => $"{DownloadMbps:0.00} Mbps down / {UploadMbps:0.00} Mbps up";
}

/// <summary>
/// Samples machine-wide CPU, RAM and network throughput. CPU and network are delta-based, so the
/// first sample establishes a baseline and reports zero; callers are expected to sample on a timer.
/// </summary>
public sealed class SystemUsageMonitor
{
    /// <summary>
    /// Previous GetSystemTimes readings, kept as 64-bit counts of 100-nanosecond ticks. They are
    /// meaningful only once _hasCpuSample is true.
    /// </summary>
    private ulong _previousIdleTime;
    private ulong _previousKernelTime;
    private ulong _previousUserTime;
    private bool _hasCpuSample;

    private long _lastReceivedBytes;
    private long _lastSentBytes;
    /// <summary>
    /// The constructor-time value is never used for a rate, because the first network sample
    /// overwrites it before any delta is taken.
    /// </summary>
    private DateTime _lastNetworkSampleTime = DateTime.UtcNow;
    private bool _hasNetworkSample;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(
        out FILETIME lpIdleTime,
        out FILETIME lpKernelTime,
        out FILETIME lpUserTime);

    public SystemUsageSnapshot GetSnapshot()
    {
        var memory = GetMemorySnapshot();
        var cpu = GetCpuSnapshot();
        var network = GetNetworkSnapshot();

        return new SystemUsageSnapshot
        {
            CpuPercent = cpu.CpuPercent,
            TotalRamMb = memory.TotalRamMb,
            UsedRamMb = memory.UsedRamMb,
            AvailableRamMb = memory.AvailableRamMb,
            RamPercent = memory.RamPercent,
            DownloadMbps = network.DownloadMbps,
            UploadMbps = network.UploadMbps
        };
    }

    /// <summary>
    /// Non-Windows platforms and a failed native call both yield 0% without touching the stored
    /// baseline, so the next successful call still compares against the last good reading.
    /// </summary>
    private CpuSnapshot GetCpuSnapshot()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new CpuSnapshot();
        }

        if (!GetSystemTimes(out var idleTime, out var kernelTime, out var userTime))
        {
            return new CpuSnapshot();
        }

        var currentIdle = ToUInt64(idleTime);
        var currentKernel = ToUInt64(kernelTime);
        var currentUser = ToUInt64(userTime);

        // The first successful read has nothing to compare against, so it only records the
        // baseline.
        if (!_hasCpuSample)
        {
            _previousIdleTime = currentIdle;
            _previousKernelTime = currentKernel;
            _previousUserTime = currentUser;
            _hasCpuSample = true;
            return new CpuSnapshot { CpuPercent = 0 };
        }

        // Kernel time returned by GetSystemTimes already includes idle time, so total time is
        // kernel plus user, and busy time is total minus idle.
        var idleDelta = currentIdle - _previousIdleTime;
        var kernelDelta = currentKernel - _previousKernelTime;
        var userDelta = currentUser - _previousUserTime;
        var totalDelta = kernelDelta + userDelta;

        _previousIdleTime = currentIdle;
        _previousKernelTime = currentKernel;
        _previousUserTime = currentUser;

        // Two calls with no elapsed CPU time would otherwise divide by zero.
        if (totalDelta == 0)
        {
            return new CpuSnapshot { CpuPercent = 0 };
        }

        // Example: idle delta 600, kernel delta 800, user delta 200 gives a total of 1000 and busy
        // time of 400, which is 40%.
        var cpuPercent = (totalDelta - idleDelta) * 100.0 / totalDelta;
        return new CpuSnapshot
        {
            CpuPercent = Math.Clamp(cpuPercent, 0, 100)
        };
    }

    private static MemorySnapshot GetMemorySnapshot()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new MemorySnapshot();
        }

        // GlobalMemoryStatusEx requires dwLength to hold the structure size before the call.
        var memStatus = new MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>()
        };

        if (!GlobalMemoryStatusEx(ref memStatus))
        {
            return new MemorySnapshot();
        }

        // Dividing by 1024 twice truncates to whole mebibytes, e.g. 17,179,869,184 bytes becomes
        // 16,384 MB.
        var totalRamMb = (long)(memStatus.ullTotalPhys / 1024 / 1024);
        var availableRamMb = (long)(memStatus.ullAvailPhys / 1024 / 1024);
        // Floors used memory at zero if available memory ever reads above total.
        var usedRamMb = Math.Max(0, totalRamMb - availableRamMb);
        // A total of zero reports 0% instead of dividing by zero.
        var ramPercent = totalRamMb <= 0 ? 0 : usedRamMb * 100.0 / totalRamMb;

        return new MemorySnapshot
        {
            TotalRamMb = totalRamMb,
            AvailableRamMb = availableRamMb,
            UsedRamMb = usedRamMb,
            RamPercent = Math.Clamp(ramPercent, 0, 100)
        };
    }

    /// <summary>
    /// Sums the cumulative IPv4 byte counters of interfaces that are up and not loopback, then
    /// turns the change since the last call into megabits per second.
    /// </summary>
    private NetworkSnapshot GetNetworkSnapshot()
    {
        long bytesReceived = 0;
        long bytesSent = 0;

        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var netInterface in interfaces)
        {
            if (netInterface.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            try
            {
                var stats = netInterface.GetIPv4Statistics();
                bytesReceived += stats.BytesReceived;
                bytesSent += stats.BytesSent;
            }
            catch
            {
                // Some interfaces do not expose byte counters; skip them and keep sampling the rest.
            }
        }

        var now = DateTime.UtcNow;

        if (!_hasNetworkSample)
        {
            _lastReceivedBytes = bytesReceived;
            _lastSentBytes = bytesSent;
            _lastNetworkSampleTime = now;
            _hasNetworkSample = true;

            return new NetworkSnapshot { DownloadMbps = 0, UploadMbps = 0 };
        }

        // Elapsed time is floored at one second, so calls made closer together are divided by 1
        // and read lower than the true rate.
        var elapsedSeconds = Math.Max(1, (now - _lastNetworkSampleTime).TotalSeconds);

        // The summed counters can drop when an interface leaves the set, so a negative change is
        // reported as zero.
        var receivedDelta = Math.Max(0, bytesReceived - _lastReceivedBytes);
        var sentDelta = Math.Max(0, bytesSent - _lastSentBytes);

        _lastReceivedBytes = bytesReceived;
        _lastSentBytes = bytesSent;
        _lastNetworkSampleTime = now;

        // Bytes are multiplied by 8 and divided by 10^6, giving decimal megabits per second.
        // Example: 2,500,000 bytes over 2 s is 2,500,000 × 8 / 2 / 1,000,000 = 10 Mbps.
        return new NetworkSnapshot
        {
            DownloadMbps = receivedDelta * 8.0 / elapsedSeconds / 1_000_000.0,
            UploadMbps = sentDelta * 8.0 / elapsedSeconds / 1_000_000.0
        };
    }

    private static ulong ToUInt64(FILETIME time)
    {
        // Joins the two 32-bit halves into one tick count, with the high word shifted into the
        // upper 32 bits.
        return ((ulong)time.dwHighDateTime << 32) | time.dwLowDateTime;
    }

    /// <summary>
    /// Field order mirrors the native FILETIME layout, low word first, because the struct is filled
    /// directly by the native call.
    /// </summary>
    private struct FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    /// <summary>
    /// Passed by reference to native code, so the field order and types must match the native
    /// memory-status layout exactly.
    /// </summary>
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Private carriers for one part of a sample each, merged into SystemUsageSnapshot by
    /// GetSnapshot.
    /// </summary>
    private sealed class CpuSnapshot
    {
        public double CpuPercent { get; set; }
    }

    private sealed class MemorySnapshot
    {
        public long TotalRamMb { get; set; }
        public long UsedRamMb { get; set; }
        public long AvailableRamMb { get; set; }
        public double RamPercent { get; set; }
    }

    private sealed class NetworkSnapshot
    {
        public double DownloadMbps { get; set; }
        public double UploadMbps { get; set; }
    }
}

/// <summary>
/// Tracks aggregate network throughput of the up, non-loopback interfaces between samples.
/// </summary>
public sealed class SystemNetworkMonitor
{
    /// <summary>
    /// This baseline is separate from SystemUsageMonitor's, so calling either class does not shift
    /// the other's deltas.
    /// </summary>
    private long _lastReceivedBytes;
    private long _lastSentBytes;
    private DateTime _lastSampleTime = DateTime.UtcNow;
    private bool _hasSample;

    public NetworkUsageSnapshot GetUsage()
    {
        long bytesReceived = 0;
        long bytesSent = 0;

        foreach (var netInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (netInterface.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            try
            {
                var stats = netInterface.GetIPv4Statistics();
                bytesReceived += stats.BytesReceived;
                bytesSent += stats.BytesSent;
            }
            catch
            {
                // Some interfaces do not expose byte counters; skip them.
            }
        }

        var now = DateTime.UtcNow;

        // As in SystemUsageMonitor, the first call only records counters and reports zero rates.
        if (!_hasSample)
        {
            _lastReceivedBytes = bytesReceived;
            _lastSentBytes = bytesSent;
            _lastSampleTime = now;
            _hasSample = true;

            return new NetworkUsageSnapshot
            {
                DownloadMbps = 0,
                UploadMbps = 0
            };
        }

        // The same one-second floor applies here, and the same formula is used to convert bytes to
        // megabits per second.
        var elapsedSeconds = Math.Max(1, (now - _lastSampleTime).TotalSeconds);

        var receivedDelta = Math.Max(0, bytesReceived - _lastReceivedBytes);
        var sentDelta = Math.Max(0, bytesSent - _lastSentBytes);

        _lastReceivedBytes = bytesReceived;
        _lastSentBytes = bytesSent;
        _lastSampleTime = now;

        return new NetworkUsageSnapshot
        {
            DownloadMbps = receivedDelta * 8.0 / elapsedSeconds / 1_000_000.0,
            UploadMbps = sentDelta * 8.0 / elapsedSeconds / 1_000_000.0
        };
    }
}

public sealed class NetworkUsageSnapshot
{
    public double DownloadMbps { get; set; }
    public double UploadMbps { get; set; }
    /// <summary>
    /// Shows one decimal place, e.g. 10 and 2.5 render as "10.0↓ / 2.5↑ Mbps".
    /// </summary>
    public string DisplayText => $"{DownloadMbps:0.0}↓ / {UploadMbps:0.0}↑ Mbps";
}
