/*
 * Kinds of workshop install rule: copy, link, write an ID file, or ensure a launch argument.
 */
namespace ValnoVik.Models;

public enum WorkshopModInstallRuleType
{
    CopyWorkshopItemFolder,
    CopyWorkshopItemContents,
    WriteEnabledModIdsFile,
    EnsureLaunchArgument,
    LinkWorkshopItemFolder
}
