// Stand-in for Discord.Net: talks to no Discord server. Only the members that ValnoVik calls.
using System;

namespace Discord;

public enum TokenType
{
    Bot = 2
}

[Flags]
public enum GatewayIntents
{
    Guilds = 1
}

public enum LogSeverity
{
    Critical = 0,
    Error = 1,
    Warning = 2,
    Info = 3
}

public enum ConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2
}

public enum ApplicationCommandOptionType
{
    String = 3
}

public enum ButtonStyle
{
    Secondary = 2,
    Danger = 4
}

[Flags]
public enum AllowedMentionTypes
{
    None = 0
}
