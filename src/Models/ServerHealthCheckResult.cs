/*
 * One health check outcome for a server, with a status, a score out of 100, the reasons found, and
 * display strings built from them.
 */
namespace ValnoVik.Models;

public sealed class ServerHealthCheckResult
{
	public string ServerId { get; set; } = string.Empty;

	public string ServerName { get; set; } = string.Empty;

	public ServerHealthStatus Status { get; set; }

	public int Score { get; set; }

	public List<string> Reasons { get; set; } = new List<string>();

	public DateTimeOffset CheckedUtc { get; set; } = DateTimeOffset.UtcNow;

	public string DisplayText
	{
		get
		{
			// Example: Warning with Score 62 gives "Warning (62/100)". Statuses not listed show
			// "Unknown".
			return Status switch
			{
				ServerHealthStatus.Healthy => $"Healthy ({Score}/100)",
				ServerHealthStatus.Warning => $"Warning ({Score}/100)",
				ServerHealthStatus.Critical => $"Critical ({Score}/100)",
				ServerHealthStatus.Offline => $"Offline ({Score}/100)",
				_ => $"Unknown ({Score}/100)",
			};
		}
	}

	public string ReasonSummary
	{
		get
		{
			// An empty reason list gives "No issues detected.". Otherwise the reasons are joined
			// with "; ".
			if (Reasons.Count == 0)
			{
				return "No issues detected.";
			}
			return string.Join("; ", Reasons);
		}
	}
}
