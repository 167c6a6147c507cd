/*
 * Builds a feedback email from a category, an optional name and reply address, a message and
 * optional machine diagnostics, then hands it to the operating system as a mailto URI. The user's
 * default mail client opens with the draft prefilled, and the user sends it from there.
 */
using System;
using System.Text;
using ValnoVik.Services;

namespace ValnoVik.Services;

public static class FeedbackService
{
    public const string FeedbackEmail = "feedback@support.example";

    /// <summary>
    /// The message must not be null, since it is trimmed without a check; the category is appended
    /// exactly as given.
    /// </summary>
    public static void OpenFeedbackEmail(string category, string userName, string userEmail, string message, bool includeDiagnostics)
    {
        var subject = "ValnoVik Feedback - " + category;

        var body = new StringBuilder();

        body.AppendLine("Hello Ixtalio,");
        body.AppendLine();
        body.AppendLine("I have feedback for ValnoVik.");
        body.AppendLine();

        body.AppendLine("Feedback Category:");
        body.AppendLine(category);
        body.AppendLine();

        // The name and reply email sections are left out entirely when blank or whitespace, so the
        // body only carries fields the user filled in.
        if (!string.IsNullOrWhiteSpace(userName))
        {
            body.AppendLine("Name:");
            body.AppendLine(userName.Trim());
            body.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(userEmail))
        {
            body.AppendLine("Reply Email:");
            body.AppendLine(userEmail.Trim());
            body.AppendLine();
        }

        body.AppendLine("Feedback:");
        body.AppendLine(message.Trim());
        body.AppendLine();

        // These values are read from the running process and machine at the moment of the call.
        if (includeDiagnostics)
        {
            body.AppendLine("Basic Diagnostics:");
            body.AppendLine("----------------------------------------");
            body.AppendLine("App Folder: " + AppContext.BaseDirectory);
            body.AppendLine("Machine Name: " + Environment.MachineName);
            body.AppendLine("OS Version: " + Environment.OSVersion);
            body.AppendLine(".NET Version: " + Environment.Version);
            body.AppendLine("64-bit OS: " + Environment.Is64BitOperatingSystem);
            body.AppendLine("64-bit Process: " + Environment.Is64BitProcess);
            body.AppendLine("Processor Count: " + Environment.ProcessorCount);
            body.AppendLine();
        }

        body.AppendLine("Thank you.");

        // EscapeDataString percent-encodes the subject and body, so a space becomes %20 and each
        // line break added by AppendLine is escaped as well, keeping the whole draft inside one
        // URI.
        var mailto =
            $"mailto:{FeedbackEmail}" +
            $"?subject={Uri.EscapeDataString(subject)}" +
            $"&body={Uri.EscapeDataString(body.ToString())}";

        // UseShellExecute must be true so the shell resolves the mailto URI to the registered mail
        // handler; without it, Process.Start would try to run the URI as an executable and fail.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = mailto,
            UseShellExecute = true
        });
    }
}
