/*
 * Records where a managed mod came from and what kind of content it is.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Models;

public enum ManagedModSource
{
    Modrinth,
    CurseForge,
    Manual,
    Url,
    Modpack
}

public enum ManagedModKind
{
    Mod,
    Plugin,
    Datapack,
    Other
}
