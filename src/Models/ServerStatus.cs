/*
 * Server lifecycle states; Unknown is zero, and Starting is last at eight.
 */
namespace ValnoVik.Models;

public enum ServerStatus
{
    Unknown,
    Stopped,
    Installing,
    Updating,
    Running,
    Stopping,
    Crashed,
    Error,
    Starting
}
