/*
 * Pairs a message with one of three states: Valid, Invalid or Unavailable. Results are built
 * through the matching factory methods and tested through the matching Is flags. Only Valid has a
 * default message, which is empty.
 */
namespace ValnoVik.Models;

public sealed record CloudValidationResult(
    CloudValidationState State,
    string Message = "")
{
    public bool IsValid => State == CloudValidationState.Valid;
    public bool IsInvalid => State == CloudValidationState.Invalid;
    public bool IsUnavailable => State == CloudValidationState.Unavailable;

    public static CloudValidationResult Valid(string message = "") =>
        new(CloudValidationState.Valid, message);

    public static CloudValidationResult Invalid(string message) =>
        new(CloudValidationState.Invalid, message);

    public static CloudValidationResult Unavailable(string message) =>
        new(CloudValidationState.Unavailable, message);
}
