/*
 * Whether imported workshop mods merge with or replace existing ones.
 */
namespace ValnoVik.Models;

public enum WorkshopModImportMode
{
    Merge,
    Replace
}
