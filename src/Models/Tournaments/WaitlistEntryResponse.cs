using System.Text.Json.Serialization;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>A waitlist entry for the organizer: who, with which hand, since when, and what they play with; Position — the 1-based place in the actual waitlist
/// order (in-queue first, then deferred, each by joined time — <see cref="TournamentWaitlistOrder" />).</summary>
public class WaitlistEntryResponse
{
    /// <summary>
    /// 1-based, in the order of TournamentWaitlistOrder.InQueueOrder, not in JoinedAt order alone.
    /// </summary>
    public int Position { get; set; }
    public int PlayerId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public HandType HandType { get; set; }
    public DateTime JoinedAt { get; set; }
    public string? AvatarPath { get; set; }

    /// <summary>The player's set in the ranking for the hand they registered with (null — the hand is no longer in their set).</summary>
    public Hand? PlayerHand { get; set; }

    /// <summary>The main hand — to show Left/Right in the racket chip.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public HandSide? MainHand { get; set; }

    /// <summary>Contact phone: the player's own registration phone, else his profile phone if he opted in to showing it.
    /// Only the organizer (or the player for his own entry) gets it.</summary>
    public string? ContactPhone { get; set; }

    /// <summary>The entry is among the first seats a played pair needs. Stamped by <see cref="ListFrom" />.</summary>
    public bool Pair { get; set; }

    /// <summary>Response: entries in waitlist order (in-queue first, deferred after, each interval by JoinedAt — <see cref="TournamentWaitlistOrder" />),
    /// with positions 1..N. <paramref name="pairSeats" /> = seats a played pair needs — those first positions get
    /// <see cref="Pair" /> = true.</summary>
    public static List<WaitlistEntryResponse> ListFrom(IEnumerable<TournamentWaitlistEntryModel> waitlist, int callerId, bool includeContactPhone, int? pairSeats = null) =>
        TournamentWaitlistOrder.InQueueOrder(waitlist).Select((w, i) =>
        {
            // Index i is 0-based, so the first entry gets position 1.
            var e = From(w, i + 1, callerId, includeContactPhone);
            // A null pairSeats makes the comparison false, so no entry is marked; with pairSeats =
            // 2, positions 1 and 2 get Pair = true.
            e.Pair = i < pairSeats;
            return e;
        }).ToList();

    /// <summary>Response: one entry at the given position; the contact phone only for the organizer or the player himself.</summary>
    public static WaitlistEntryResponse From(TournamentWaitlistEntryModel w, int position, int callerId, bool includeContactPhone)
    {
        // Null when the player was not loaded or no longer has a hand of the registered type.
        var hand = w.Player?.Hands.FirstOrDefault(h => h.HandType == w.HandType);
        return new WaitlistEntryResponse
        {
            Position = position, PlayerId = w.PlayerId,
            PlayerName = w.Player?.CustomName ?? w.Player?.Name ?? w.Player?.TelegramUsername ?? string.Empty,
            HandType = w.HandType, JoinedAt = w.JoinedAt, AvatarPath = PlayerResponse.GetAvatarPath(w.Player?.Images ?? []),
            PlayerHand = hand is null ? null : new Hand(hand),
            MainHand = w.Player?.MainHand,
            // The phone is the player's personal data: a waitlist entry shows the registration phone to the organizer or to its own player,
            // with the profile phone as a default if he opted in to showing it.
            ContactPhone = includeContactPhone || callerId != 0 && w.PlayerId == callerId
                ? w.ContactPhone ?? (w.Player is { ShowPhoneToOrganizers: true } or { ShowPhoneToPlayers: true } ? w.Player.ContactPhone : null)
                : null,
        };
    }
}
