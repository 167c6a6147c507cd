/*
 * Queued change to a mod: install, remove, enable or disable.
 */
namespace ValnoVik.Models;

public enum PendingModAction
{
    Install,
    Remove,
    Enable,
    Disable
}
