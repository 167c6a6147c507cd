/*
 * Migration operation kind, which System.Text.Json writes as its name string.
 */
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ServerMigrationOperation
{
    Move,
    Clone,
    Export,
    Import
}
