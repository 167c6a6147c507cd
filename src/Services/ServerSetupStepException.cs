namespace ValnoVik.Services;

/// <summary>A setup wizard step that failed; the original error is the inner exception.</summary>
public sealed class ServerSetupStepException : Exception
{
    public ServerSetupStepException(ServerSetupStep step, Exception innerException)
        : base(step.Title + " failed: " + innerException.Message, innerException)
    {
        Step = step;
    }

    public ServerSetupStep Step { get; }
}
