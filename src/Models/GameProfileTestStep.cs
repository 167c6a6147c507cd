namespace ValnoVik.Models;

public sealed class GameProfileTestStep
{
    public string Name { get; set; } = string.Empty;
    public GameProfileTestStatus Status { get; set; } = GameProfileTestStatus.NotRun;
    public TimeSpan Duration { get; set; }
    public string Details { get; set; } = string.Empty;
}
