/*
 * Declares records for a router port-mapping request and its outcome, and for a reachability
 * report pairing a public IP with text lines.
 */
using System.Net.Http;
using System.Net.Sockets;
using QRCoder;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed record PortMappingRequest(string Name, int Port, string Protocol);
public sealed record PortMappingResult(PortMappingRequest Request, bool Success, string Method, string Message);
public sealed record ReachabilityResult(string PublicIp, IReadOnlyList<string> Lines);
