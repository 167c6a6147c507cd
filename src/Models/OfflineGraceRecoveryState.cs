/*
 * States reported while recovering from an offline grace period.
 */
namespace ValnoVik.Models;

public enum OfflineGraceRecoveryState
{
    NotActive,
    StillOffline,
    RestoredOnline,
    SignInRequired,
    AccessDenied,
    Expired
}
