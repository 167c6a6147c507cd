namespace ValnoVik.Models;

/// <summary>
/// Raised from the maintenance run, off the UI thread. Percent is 0 to 100.
/// </summary>
public sealed class MaintenanceProgressEventArgs : EventArgs
{
    public string PlanId { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
    public string Stage { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int Percent { get; set; }
}
