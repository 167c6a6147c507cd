/*
 * Plain data shapes for performance history: timed sample points carrying averages and maxima,
 * summary statistics with uptime and peaks, and timestamped markers with a kind and a message. The
 * nullable fields let any metric be absent from a sample or a summary, while the sample time and
 * the uptime figure are always present.
 */
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class PerformancePoint
{
    public DateTimeOffset T { get; set; }
    public double Up { get; set; }
    public double? CpuAvg { get; set; }
    public double? CpuMax { get; set; }
    public double? RamAvg { get; set; }
    public double? RamMax { get; set; }
    public double? PlayersAvg { get; set; }
    public double? PlayersMax { get; set; }
    public int? MaxPlayers { get; set; }
}

public sealed class PerformanceStats
{
    public int Points { get; set; }
    public double UptimePercent { get; set; }
    public double? CpuAvg { get; set; }
    public double? CpuPeak { get; set; }
    public double? RamAvg { get; set; }
    public double? RamPeak { get; set; }
    public double? PlayersAvg { get; set; }
    public double? PlayersPeak { get; set; }
}

public sealed class PerformanceMarker
{
    public DateTimeOffset T { get; set; }
    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
}
