/*
 * Metric a resource alert watches: CPU, RAM, free disk, process presence.
 */
namespace ValnoVik.Models;

public enum ResourceAlertMetricType
{
    CpuPercent,
    RamMb,
    DiskFreeGb,
    MissingProcess
}
