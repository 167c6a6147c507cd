namespace ValnoVik.Services;

/// <summary>
/// The issues found in one game profile; an empty list means the profile passed every check.
/// </summary>
public sealed class GameProfileValidationResult
{
    public string GameId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public List<GameProfileValidationIssue> Issues { get; set; } = [];
}

public sealed class GameProfileValidationIssue
{
    public GameProfileValidationSeverity Severity { get; set; }
    public string Message { get; set; } = string.Empty;
}
