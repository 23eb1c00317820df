/*
 * Maps a tournament participant and its loaded player to the API shape, deciding per caller which
 * private details appear. RTTF identity fields show only for confirmed participants when the
 * caller asks for them, and born year is further filtered by RttfPrivacy. The contact phone shows
 * only when requested or when the caller is the participant, and ResolveContactPhone then picks
 * between the registration phone and the profile phone. The tournament overload keeps every
 * optional argument at its default, so its list never carries RTTF details or phones.
 */
using System.Text.Json.Serialization;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class ParticipantResponse
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public int PlayerId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public HandType HandType { get; set; }
    public int? SeedNumber { get; set; }
    public int? SeedRating { get; set; }
    public bool Confirmed { get; set; }
    public bool Paid { get; set; }
    public DateTime RegisteredAt { get; set; }
    public bool IsActive { get; set; }
    public DateTime? DeclinedAt { get; set; }
    public DateTime? LeftAt { get; set; }
    public DateTime? RemovedAt { get; set; }
    public int? RatingDelta { get; set; }
    public int? Placement { get; set; }
    public string? AvatarPath { get; set; }
    /// <summary>
    /// The player's hand record for the registered HandType, or null when there is no such hand or
    /// no player.
    /// </summary>
    public Hand? PlayerHand { get; set; }

    /// <summary>
    /// Serialized as the enum name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HandSide? MainHand { get; set; }

    public bool IsTournamentGuest { get; set; }
    /// <summary>
    /// True whenever the player has an RttfUserId, even when the RTTF fields below are withheld.
    /// </summary>
    public bool HasRttfLink { get; set; }
    public int? RttfUserId { get; set; }
    public string? RttfUsername { get; set; }
    public string? RttfCity { get; set; }
    public int? RttfBornYear { get; set; }
    public bool IsRttfProfileConfirmed { get; set; }
    public string? ContactPhone { get; set; }
    public LinkedFromResponse? LinkedFrom { get; set; }

    /// <summary>
    /// The optional arguments only narrow or widen visibility; with all defaults the result has no
    /// RTTF details and no phone.
    /// </summary>
    public static ParticipantResponse From(
        TournamentParticipantModel m,
        bool includeRttfPii = false,
        int? currentYear = null,
        int callerId = 0,
        bool isAdmin = false,
        bool includeContactPhone = false)
    {
        var player = m.Player;
        // Takes the first hand matching the participant's HandType; a missing player leaves this
        // null.
        var hand = player?.Hands.FirstOrDefault(h => h.HandType == m.HandType);
        // Both conditions are needed: an unconfirmed participant never exposes RTTF data, even
        // when includeRttfPii is true.
        var showRttf = m.Confirmed && includeRttfPii;
        // With no currentYear this stays false, so the born year shows whenever showRttf does. An
        // admin or the participant themselves is passed as the privileged viewer.
        var hideBornYear = currentYear is { } year
            && RttfPrivacy.ShouldHideBornYear(player?.RttfBornYear, year, isAdmin || m.PlayerId == callerId);

        // PlayerName falls back from CustomName to Name to TelegramUsername, then to empty. A
        // callerId of 0 never counts as the participant, so an anonymous caller gets a phone only
        // through includeContactPhone.
        return new ParticipantResponse
        {
            Id = m.Id,
            TournamentId = m.TournamentId,
            PlayerId = m.PlayerId,
            PlayerName = player?.CustomName ?? player?.Name ?? player?.TelegramUsername ?? string.Empty,
            HandType = m.HandType,
            SeedNumber = m.SeedNumber,
            SeedRating = m.SeedRating,
            Confirmed = m.Confirmed,
            Paid = m.Paid,
            RatingDelta = m.RatingDelta,
            Placement = m.Placement,
            AvatarPath = PlayerResponse.GetAvatarPath(player?.Images ?? new List<ImageModel>()),
            RegisteredAt = m.RegisteredAt,
            IsActive = m.IsActive,
            DeclinedAt = m.DeclinedAt,
            LeftAt = m.LeftAt,
            RemovedAt = m.RemovedAt,
            PlayerHand = hand != null ? new Hand(hand) : null,
            MainHand = player == null || player.IsTournamentGuest ? null : player.MainHand,
            IsTournamentGuest = player?.IsTournamentGuest ?? false,
            HasRttfLink = player?.RttfUserId != null,
            RttfUserId = showRttf ? player?.RttfUserId : null,
            RttfUsername = showRttf ? player?.RttfUsername : null,
            RttfCity = showRttf ? player?.RttfCity : null,
            RttfBornYear = showRttf && !hideBornYear ? player?.RttfBornYear : null,
            IsRttfProfileConfirmed = player?.IsRttfProfileConfirmed ?? false,
            ContactPhone = includeContactPhone || (callerId != 0 && m.PlayerId == callerId)
                ? ResolveContactPhone(m)
                : null,
            LinkedFrom = LinkedFromResponse.From(m),
        };
    }

    /// <summary>
    /// The registered (not declined) participants of a tournament, without RTTF details or phones; empty for no tournament.
    /// </summary>
    public static List<ParticipantResponse> From(TournamentModel? tournament) =>
        tournament?.Participants.Where(p => p.DeclinedAt is null).Select(p => From(p)).ToList() ?? [];

    /// <summary>
    /// Self-registrations only: the phone given at registration, else the player's
    /// profile phone when the player shares it.
    /// </summary>
    private static string? ResolveContactPhone(TournamentParticipantModel m)
    {
        // Participants added by someone else never get a phone here, even when the caller asked
        // for phones.
        if (!m.IsSelfRegistered)
            return null;

        // A phone given at registration wins, whatever the profile's sharing flags say.
        if (m.ContactPhone != null)
            return m.ContactPhone;

        var player = m.Player;
        // Either sharing flag is enough to fall back to the profile phone.
        if (player == null || (!player.ShowPhoneToOrganizers && !player.ShowPhoneToPlayers))
            return null;

        return player.ContactPhone;
    }
}
