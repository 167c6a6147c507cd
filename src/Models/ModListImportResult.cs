namespace ValnoVik.Models;

/// <summary>
/// Counts of what a mod-list import did, with one message per managed mod handled.
/// </summary>
public sealed class ModListImportResult
{
    public int WorkshopImported { get; set; }
    public int WorkshopUpdated { get; set; }
    public int ManagedInstalled { get; set; }
    public int ManagedSkipped { get; set; }
    public int ManagedFailed { get; set; }
    public List<string> Messages { get; set; } = [];
}
