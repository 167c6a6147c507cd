namespace ValnoVik.Models;

/// <summary>
/// A repair offered for a server. Actions ask for confirmation unless they say otherwise.
/// </summary>
public sealed class ServerRepairAction
{
    public ServerRepairActionType Type { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsRecommended { get; set; }
    public bool RequiresConfirmation { get; set; } = true;
}

public sealed class ServerRepairResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<string> Details { get; set; } = [];
}
