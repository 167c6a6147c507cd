/*
 * Kinds of mod source, from workshop items to manual zip files.
 */
namespace ValnoVik.Models;

public enum ModSourceType
{
    SteamWorkshop,
    CurseForgeManualZip,
    ManualZip,
    ArkAscendedProjectId
}
