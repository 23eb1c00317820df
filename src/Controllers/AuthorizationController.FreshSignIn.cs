using OpenIddict.Abstractions;

namespace ALDENO.API.Controllers;

public partial class AuthorizationController
{
  /// <summary>
  /// Whether the client asked for a new sign-in rather than any open session: <c>prompt</c> <c>login</c> /
  /// <c>select_account</c>, or a <c>max_age</c>.
  /// </summary>
  private static bool DemandsFreshSignIn(OpenIddictRequest request) =>
    request.HasPromptValue(OpenIddictConstants.PromptValues.Login) ||
    request.HasPromptValue(OpenIddictConstants.PromptValues.SelectAccount) ||
    request.MaxAge is not null;
}
