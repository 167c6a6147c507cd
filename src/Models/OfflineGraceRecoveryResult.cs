/*
 * Pairs a recovery state and message with an optional grace expiry.
 */
using System;

namespace ValnoVik.Models;

public sealed record OfflineGraceRecoveryResult(
    OfflineGraceRecoveryState State,
    string Message,
    DateTimeOffset? GraceExpiresUtc = null);
