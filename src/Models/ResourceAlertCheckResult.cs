namespace ValnoVik.Models;

/// <summary>
/// One metric checked on one server. AlertTriggered is true only when an alert was sent for it.
/// </summary>
public sealed class ResourceAlertCheckResult
{
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public ResourceAlertMetricType MetricType { get; set; }
    public bool ThresholdExceeded { get; set; }
    public bool AlertTriggered { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}
