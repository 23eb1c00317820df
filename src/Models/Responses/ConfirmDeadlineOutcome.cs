/*
 * Two possible outcomes of a confirm deadline: expiry or automatic confirmation.
 */
namespace ALDENO.API.Models.Responses;

public enum ConfirmDeadlineOutcome
{
    Expire,
    AutoConfirm
}
