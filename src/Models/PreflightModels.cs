/*
 * Builds pre-start check reports at three levels. PreflightCheckItem carries a pass, warning or
 * fail status. PreflightCheckResult groups items under a name and severity. PreflightReport
 * collects results. A result's CanStart looks only at its items, while the report's CanStart looks
 * only at each result's Severity. So a result holding a failing item still counts as non-blocking
 * in the report unless its own Severity is Error.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValnoVik.Models;

public sealed class PreflightCheckItem
{
    public string Name { get; set; } = "";

    public string Message { get; set; } = "";

    public PreflightCheckStatus Status { get; set; }

    /// <summary>
    /// Only Fail blocks; a Warning item still lets a start proceed.
    /// </summary>
    public bool IsBlocking
    {
        get { return Status == PreflightCheckStatus.Fail; }
    }

    public string DisplayStatus
    {
        get
        {
            switch (Status)
            {
                case PreflightCheckStatus.Pass: return "PASS";
                case PreflightCheckStatus.Warning: return "WARN";
                case PreflightCheckStatus.Fail: return "FAIL";
                // Reached for any status value outside the three named cases.
                default: return "UNKNOWN";
            }
        }
    }

    public static PreflightCheckItem Pass(string name, string message)
    {
        return new PreflightCheckItem { Name = name, Message = message, Status = PreflightCheckStatus.Pass };
    }

    public static PreflightCheckItem Warning(string name, string message)
    {
        return new PreflightCheckItem { Name = name, Message = message, Status = PreflightCheckStatus.Warning };
    }

    public static PreflightCheckItem Fail(string name, string message)
    {
        return new PreflightCheckItem { Name = name, Message = message, Status = PreflightCheckStatus.Fail };
    }
}

public sealed class PreflightCheckResult
{
    public string Name { get; set; } = "";

    public string Message { get; set; } = "";

    public string ServerName { get; set; } = "";

    public PreflightSeverity Severity { get; set; }

    public string Summary { get; set; } = "";

    public List<PreflightCheckItem> Items { get; } = new();

    public bool CanStart
    {
        get
        {
            // All returns true on an empty list, so a result with no items reports CanStart as
            // true.
            return Items.All(item => !item.IsBlocking);
        }
    }

    public int ErrorCount
    {
        // Counts the same Fail items that CanStart rejects, so CanStart is true exactly when this
        // is zero.
        get { return Items.Count(item => item.IsBlocking); }
    }

    public int WarningCount
    {
        get { return Items.Count(item => item.Status == PreflightCheckStatus.Warning); }
    }

    public int PassCount
    {
        get { return Items.Count(item => item.Status == PreflightCheckStatus.Pass); }
    }

    public bool IsBlocking
    {
        get { return Severity == PreflightSeverity.Error; }
    }

    public static PreflightCheckResult Pass(string name, string message)
    {
        // The Pass factory maps to Info severity, which is why the report counts these results
        // under InfoCount.
        return new PreflightCheckResult { Name = name, Message = message, Severity = PreflightSeverity.Info };
    }

    public static PreflightCheckResult Warning(string name, string message)
    {
        return new PreflightCheckResult { Name = name, Message = message, Severity = PreflightSeverity.Warning };
    }

    public static PreflightCheckResult Fail(string name, string message)
    {
        return new PreflightCheckResult { Name = name, Message = message, Severity = PreflightSeverity.Error };
    }
}

public sealed class PreflightReport
{
    public List<PreflightCheckResult> Results { get; } = new();

    public bool CanStart
    {
        // An empty report can start. ErrorCount is zero exactly when this is true, since both test
        // for Error severity.
        get { return Results.All(x => !x.IsBlocking); }
    }

    public int ErrorCount
    {
        get { return Results.Count(x => x.Severity == PreflightSeverity.Error); }
    }

    public int WarningCount
    {
        get { return Results.Count(x => x.Severity == PreflightSeverity.Warning); }
    }

    public int InfoCount
    {
        get { return Results.Count(x => x.Severity == PreflightSeverity.Info); }
    }

    public void Add(PreflightCheckResult result)
    {
        Results.Add(result);
    }
}
