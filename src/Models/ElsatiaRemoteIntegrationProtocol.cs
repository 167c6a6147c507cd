/*
 * Shared constants for an integration channel: a pipe name, a 32,768-character message limit, and
 * lowercase command type strings. As C# consts, the values are copied into every assembly that
 * references them.
 */
namespace ValnoVik.Models;

public static class ElsatiaRemoteIntegrationProtocol
{
    public const string PipeName = "Ixtalio.ElsatiaRemote.StorePreview.Integration.v1";
    public const int MaximumMessageCharacters = 32_768;
}
public static class ElsatiaRemoteCommandTypes
{
    public const string Activate = "activate"; public const string Connect = "connect"; public const string Share = "share";
    public const string CreateConnectionTicket = "create_connection_ticket"; public const string Disconnect = "disconnect";
    public const string Status = "status";
}
