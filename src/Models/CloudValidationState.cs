/*
 * Outcome of a cloud validation: valid, invalid, or unavailable.
 */
namespace ValnoVik.Models;

public enum CloudValidationState
{
    Valid,
    Invalid,
    Unavailable
}
