namespace ValnoVik.Models;

public sealed class ModSearchHit
{
    public ManagedModSource Source { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public long Downloads { get; set; }
    public string ProjectType { get; set; } = string.Empty;
    public string WebUrl { get; set; } = string.Empty;
}

/// <summary>
/// Body is the long description as plain text; it is empty when the provider gave none.
/// </summary>
public sealed class ModProjectDetails
{
    public ManagedModSource Source { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string ProjectType { get; set; } = string.Empty;
    public long Downloads { get; set; }
    public string WebUrl { get; set; } = string.Empty;
}
