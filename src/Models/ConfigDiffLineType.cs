/*
 * Marks each compared configuration line as unchanged, added or removed.
 */
namespace ValnoVik.Models;

public enum ConfigDiffLineType
{
    Unchanged,
    Added,
    Removed
}
