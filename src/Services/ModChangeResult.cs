/*
 * Immutable outcome record holding a queued flag, an applied count and a message.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Discord;
using Discord.WebSocket;
using ValnoVik.Forms;

namespace ValnoVik.Services;

public sealed record ModChangeResult(bool Queued, int Applied, string Message);
