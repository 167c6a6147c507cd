/*
 * Immutable record holding pack name, version id, Minecraft version and loader, plus server-file
 * and skipped-client-file counts.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Discord;
using Discord.WebSocket;
using Microsoft.Win32;
using ValnoVik.Forms;
using QRCoder;
using System.Security.Cryptography;

namespace ValnoVik.Services;

/// <summary>
/// Record equality compares all six fields by value, including both counts.
/// </summary>
public sealed record MrpackInfo(
string Name,
string VersionId,
string MinecraftVersion,
string Loader,
int ServerFileCount,
int SkippedClientFiles);
