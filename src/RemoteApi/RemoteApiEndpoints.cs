/*
 * Remote API constants: a public base URL and local port 5055.
 */
namespace ValnoVik.RemoteApi;

public static class RemoteApiEndpoints
{
    public const string PublicBaseUrl = "https://api.example";
    public const int LocalPort = 5055;
}
