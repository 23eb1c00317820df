namespace ALDENO.API.Configuration;

/// <summary>Test-only identity asserted by the non-production test authentication handler. The integration-test setup sets <c>ALDENO:Testing:TestAuth:IncludePlayerId = true</c>; bearer-identity tests set it false to send a playerId-less principal.</summary>
public sealed class TestAuthOptions
{
    /// <summary>When true the test principal carries profile_id (caller-identity tests); when false it carries no profile_id and so models a client that never sent a playerId.</summary>
    public bool IncludePlayerId { get; set; }
}
