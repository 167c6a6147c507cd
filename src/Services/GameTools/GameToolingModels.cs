/*
 * Remote console transport choices and Rust wipe cadence options, defaulting to Auto and Off.
 */
namespace ValnoVik.Services.GameTools;

public enum RconTransport
{
    Auto,
    SourceRcon,
    RustWebRcon,
    Telnet,
    PalworldRest,
    SatisfactoryApi
}

public enum RustWipeCadence
{
    Off,
    ForcedMonthly,
    Weekly,
    Biweekly
}
