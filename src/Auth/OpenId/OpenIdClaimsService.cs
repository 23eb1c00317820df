using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using ALDENO.API.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;

namespace ALDENO.API.Auth.OpenId;

/// <summary>
/// Builds the OpenID Connect identity claims, gated by the granted scopes.
/// The <c>sub</c> claim carries the player id; each claim is tagged with the
/// tokens it belongs to (<c>id_token</c>, <c>access_token</c>).
/// </summary>
public sealed class OpenIdClaimsService : IOpenIdClaimsService
{
    // Rating is a JSON blob for the access token: camelCase, not indented.
    private static readonly JsonSerializerOptions _ratingJson = new(JsonSerializerDefaults.Web);

    private readonly OpenIddictOptions _options;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// The roles come from the scoped IRoleResolver, reached through a scope of its own since this is a singleton.
    /// </summary>
    public OpenIdClaimsService(OpenIddictOptions _options, IServiceScopeFactory _scopeFactory)
    {
        this._options = _options;
        this._scopeFactory = _scopeFactory;
    }

    public List<Claim> BuildClaims(PlayerModel player, IEnumerable<string> grantedScopes)
    {
        // Duplicate scopes collapse here, and each scope check below becomes a set lookup.
        HashSet<string> granted = [.. grantedScopes];
        List<Claim> claims = [];

        // The subject is always emitted, whatever the scopes, so every token names the player even
        // when only a bare scope was granted.
        Add(claims, "sub", player.Id.ToString(), "id_token", "access_token");

        if (granted.Contains("profile"))
        {
            AddIfValue(claims, "name", player.GetDisplayName(), "id_token", "access_token");
            // The leading '@' is stripped, so "@alice" becomes "alice"; a username that is all '@'
            // becomes empty and is then skipped.
            AddIfValue(claims, "preferred_username", player.TelegramUsername?.TrimStart('@'), "id_token");
            AddIfValue(claims, "picture", AvatarUrlBuilder.Build(player, _options.Issuer), "id_token");
            AddIfValue(claims, "locale", player.LanguageCode, "id_token");
        }

        // Email is released only when it is present and verified; an unverified address never
        // reaches either token, even with the email scope.
        if (granted.Contains("email") && !string.IsNullOrEmpty(player.Email) && player.IsEmailVerified)
        {
            Add(claims, "email", player.Email!, "id_token", "access_token");
            // The literal "true" is sent because the value is unreachable unless IsEmailVerified
            // holds.
            Add(claims, "email_verified", "true", "id_token", "access_token");
        }

        // Roles are not gated by a scope: the API's role checks read them from the access token.
        using (var scope = _scopeFactory.CreateScope())
        {
            foreach (var role in scope.ServiceProvider.GetRequiredService<IRoleResolver>().GetRoles(player))
            {
                Add(claims, "role", role.ToString(), "id_token", "access_token");
            }
        }

        // A null or empty hand list emits no rating claim at all rather than an empty JSON array.
        if (granted.Contains(AldenoScopes.Rating) && player.Hands is { Count: > 0 })
        {
            List<RatingHand> hands = [.. player.Hands.Select(h => new RatingHand(
                h.HandType.ToString(), h.Rating, h.Games, h.QualificationPoints, h.IsRated))];

            // Goes to the access token only, so the serialized per-hand array never enlarges the
            // id token.
            Add(claims, AldenoClaims.Rating, JsonSerializer.Serialize(hands, _ratingJson), "access_token");
        }

        return claims;
    }

    private static void Add(List<Claim> claims, string type, string value, params string[] destinations)
    {
        Claim claim = new(type, value);
        // Claims without destinations are left out of the issued tokens, so every claim must be
        // tagged here.
        claim.SetDestinations(destinations);
        claims.Add(claim);
    }

    private static void AddIfValue(List<Claim> claims, string type, string? value, params string[] destinations)
    {
        // Null and empty values are both dropped, so optional profile fields never show up as
        // blank claims.
        if (!string.IsNullOrEmpty(value))
        {
            Add(claims, type, value, destinations);
        }
    }

    /// <summary>One per-hand entry of the rating-hands claim.</summary>
    private sealed record RatingHand(
        [property: JsonPropertyName("handType")] string HandType,
        [property: JsonPropertyName("rating")] int Rating,
        [property: JsonPropertyName("games")] int Games,
        [property: JsonPropertyName("qualificationPoints")] int QualificationPoints,
        [property: JsonPropertyName("isRated")] bool IsRated);
}
