/*
 * Carries out tournament commands: creating a tournament, editing its settings and recap, managing
 * co-organizers, and checking that the bot can post into an announcement topic. Each command loads
 * the tracked tournament through LoadAsync and validates the request. A refused request returns an
 * error value rather than throwing. Otherwise the command changes the entity and calls SaveAsync,
 * which bumps the version, saves, drops the cached views and then broadcasts to local clients and
 * to peers. Commands whose changes add rows read the tournament again through ReloadAsync, which
 * clears the change tracker first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types.Enums;
using ALDENO.Cache;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.RatingSystems;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// The tournament commands. Every change is saved with the tournament's version bumped, then the cached views are dropped
/// and the change is pushed live to this instance's clients and to the peer instances.
/// </summary>
public partial class TournamentService(AldenoDbContext db, ITournamentReadCache cache, ITournamentLiveBroadcaster live,
    HttpTournamentLiveBroadcaster peers, IRatingCalculator ratings, ITelegramBotClient bot, TimeProvider time,
    ILogger<TournamentService> logger) : ITournamentService
{
    /// <summary>How long the opponent has to confirm a submitted score.</summary>
    public static TimeSpan ScoreConfirmationTimeout { get; } = TimeSpan.FromMinutes(10);

    /// <summary>How long after the results were published a rated game may still be annulled.</summary>
    public static TimeSpan CorrectionWindow { get; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Create checks this cap after removing duplicate player ids, update checks it on the list as
    /// given, and add checks it only for a new player.
    /// </summary>
    public const int MaxCoOrganizers = 5;

    /// <summary>Seats a played pair needs on the waitlist of an even-only ladder.</summary>
    public static int? LadderPairSeats(TournamentModel t) => t.TournamentType == TournamentType.Ladder && t.LadderEvenOnly ? 2 : null;

    /// <summary>
    /// Every timestamp and the past-start-date check take UTC from the injected TimeProvider.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Settings can be edited only in these two states; any other state makes UpdateTournamentAsync
    /// return NotEditable.
    /// </summary>
    private static bool BeforeStart(TournamentModel t) => t.Status is TournamentStatus.Draft or TournamentStatus.Ready;

    /// <summary>
    /// Finished and Cancelled block co-organizer changes, both in UpdateTournamentAsync and in
    /// ChangeCoOrganizersAsync.
    /// </summary>
    private static bool IsOver(TournamentModel t) => t.Status is TournamentStatus.Finished or TournamentStatus.Cancelled;

    /// <summary>The tournament, tracked, with everything the commands and the responses need.</summary>
    private Task<TournamentModel?> LoadAsync(int tournamentId, CancellationToken ct) =>
        DataProviders.TournamentRepository.WithDetails(db.Set<TournamentModel>(), true, true).FirstOrDefaultAsync(t => t.Id == tournamentId, ct);

    /// <summary>Saves the change with a new version, drops the cached views and pushes the change live.</summary>
    private async Task SaveAsync(TournamentModel t, TournamentChange change, CancellationToken ct)
    {
        // The version rises before the save, so the stored row and both broadcasts carry the same
        // number.
        t.Version++;
        t.UpdatedAt = Now;
        await db.SaveChangesAsync(ct);
        // The cache is dropped only after SaveChangesAsync succeeds; if the save throws, neither
        // the cache nor the broadcasts are touched.
        cache.Invalidate(t.Id);
        await live.BroadcastAsync(t.Id, change, t.Version, ct);
        // Peers are told after local clients, so an exception from the local broadcast means the
        // peers are not told.
        await peers.BroadcastAsync(t.Id, change, t.Version, ct);
    }

    /// <summary>
    /// Checks run in order and the first failure is returned; on success the tournament and its
    /// co-organizers are inserted by a single save.
    /// </summary>
    public async Task<(TournamentModel? Created, TournamentServiceError? Error)> CreateTournamentAsync(TournamentModel tournament,
        IReadOnlyList<CoOrganizerInput>? coOrganizers, CancellationToken cancellationToken)
    {
        bool ladder = tournament.TournamentType == TournamentType.Ladder;
        // Results entered by players are allowed only for ladders.
        if (!ladder && tournament.ResultInputMode == ResultInputMode.Players) return (null, TournamentServiceError.LadderOnly);
        // A ladder needs 1 to 5 sets in a match, so SetsInMatch 6 returns InvalidLadderSetsCount.
        if (ladder && tournament.SetsInMatch is < 1 or > 5) return (null, TournamentServiceError.InvalidLadderSetsCount);
        // Auto-confirm days must be unset, 1 or 3, whatever the type; 2 is refused.
        if (tournament.LadderAutoConfirmDays is not (null or 1 or 3)) return (null, TournamentServiceError.InvalidLadderAutoConfirmDays);
        // Zero or negative ids count as unset, so the announce check below runs only for positive
        // ids.
        if (tournament.ChatId <= 0) tournament.ChatId = null;
        if (tournament.AnnounceTopicId <= 0) tournament.AnnounceTopicId = null;
        // When a chat is set, its row must exist; a topic is checked only when one is given, by a
        // live Telegram probe.
        if (tournament.ChatId is int chatId && (await db.Set<ChatModel>().FindAsync([chatId], cancellationToken) is null
                                               || tournament.AnnounceTopicId is int topic && !await CanPostToAnnounceTopicAsync(chatId, topic, cancellationToken)))
            return (null, TournamentServiceError.AnnounceTopicInvalid);
        // Duplicates by player id are dropped, keeping the first entry, so the cap and the count
        // query see distinct ids.
        var inputs = (coOrganizers ?? []).DistinctBy(c => c.PlayerId).ToList();
        if (inputs.Count > MaxCoOrganizers) return (null, TournamentServiceError.TooManyCoOrganizers);
        var ids = inputs.Select(c => c.PlayerId).ToList();
        // Counts players that exist, are not guests and are not the organizer; 3 ids with 2 valid
        // refuses the whole list, while an empty list gives 0 == 0 and passes.
        int valid = await db.Set<PlayerModel>().CountAsync(p => ids.Contains(p.Id) && !p.IsTournamentGuest && p.Id != tournament.OrganizerId, cancellationToken);
        if (valid != ids.Count) return (null, TournamentServiceError.InvalidCoOrganizer);

        tournament.CoOrganizers = inputs.Select(c => new TournamentCoOrganizerModel { PlayerId = c.PlayerId, CanFinish = c.CanFinish }).ToList();
        tournament.CreatedAt = Now;
        db.Add(tournament);
        await SaveAsync(tournament, TournamentChange.Settings, cancellationToken);
        // The tournament is read back so the response gets the related data that LoadAsync
        // includes.
        return (await LoadAsync(tournament.Id, cancellationToken), null);
    }

    public async Task<(TournamentModel Tournament, TournamentServiceError? Error, IReadOnlyList<string>? InvalidFields)> UpdateTournamentAsync(int tournamentId,
        int requesterId, bool canManage, bool isAdmin, TournamentUpdate update, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null!, TournamentServiceError.NotFound, null);
        // Permission comes entirely from the caller through canManage and isAdmin.
        if (!canManage && !isAdmin) return (t, TournamentServiceError.Forbidden, null);
        // Checked before the broader NotEditable, so co-organizer changes on an ended tournament
        // keep their own error.
        if (update.CoOrganizers is not null && IsOver(t)) return (t, TournamentServiceError.Finished, null);
        if (!BeforeStart(t)) return (t, TournamentServiceError.NotEditable, null);
        // A null StartDate compares as false, so leaving the date out never trips this check.
        if (update.StartDate < Now) return (t, TournamentServiceError.StartDateInPast, null);
        // A tournament cannot go back to Draft once any active participant has confirmed.
        if (update.Status == TournamentStatus.Draft && t.Status != TournamentStatus.Draft && t.Participants.Any(p => p.IsActive && p.Confirmed))
            return (t, TournamentServiceError.CannotRevertToDraft, null);
        var type = t.TournamentType;
        // This method never changes the type, so ladder settings or player-entered results need
        // the stored type to be Ladder.
        if ((update.Ladder is not null || update.ResultInputMode == ResultInputMode.Players) && type != TournamentType.Ladder)
            return (t, TournamentServiceError.LadderRequired, null);

        if (update.CoOrganizers is { } inputs)
        {
            // Unlike creation, duplicates are refused rather than dropped, and the organizer gets
            // its own error.
            if (inputs.Select(c => c.PlayerId).Distinct().Count() != inputs.Count) return (t, TournamentServiceError.CoOrganizerDuplicate, null);
            if (inputs.Any(c => c.PlayerId == t.OrganizerId)) return (t, TournamentServiceError.CoOrganizerIsOrganizer, null);
            if (inputs.Count > MaxCoOrganizers) return (t, TournamentServiceError.ValidationFailed, ["coOrganizers"]);
            var ids = inputs.Select(c => c.PlayerId).ToList();
            // The organizer need not be excluded from this count, because the previous check
            // already refused it.
            if (await db.Set<PlayerModel>().CountAsync(p => ids.Contains(p.Id) && !p.IsTournamentGuest, cancellationToken) != ids.Count)
                return (t, TournamentServiceError.CoOrganizerNotFound, null);
        }
        // A missing value keeps the stored id, zero or negative clears it, and a positive value
        // sets it; ChatId 0 with a stored chat 12 gives null.
        int? chatId = update.ChatId is int requestedChatId ? (requestedChatId > 0 ? requestedChatId : null) : t.ChatId;
        int? topicId = update.AnnounceTopicId is int requestedTopicId ? (requestedTopicId > 0 ? requestedTopicId : null) : t.AnnounceTopicId;
        // Only a changed chat or topic is checked, so an unchanged pair makes no Telegram call;
        // clearing the chat skips the check.
        if ((chatId != t.ChatId || topicId != t.AnnounceTopicId) && chatId is int chat
            && (await db.Set<ChatModel>().FindAsync([chat], cancellationToken) is null
                || topicId is int topic && !await CanPostToAnnounceTopicAsync(chat, topic, cancellationToken)))
            return (t, TournamentServiceError.AnnounceTopicInvalid, null);

        var status = update.Status ?? t.Status;
        // Update can only leave the tournament in Draft or Ready; any other requested status fails
        // on "status".
        if (status is not (TournamentStatus.Draft or TournamentStatus.Ready)) return (t, TournamentServiceError.ValidationFailed, ["status"]);
        if (status == TournamentStatus.Ready)
        {
            // Every check below uses the merged new and stored values, and failures are reported
            // by request field name.
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(update.Name ?? t.Name)) missing.Add("name");
            if ((update.StartDate ?? t.StartDate) is null) missing.Add("startDate");
            if (type is null) missing.Add("tournamentType");
            // A lifted comparison with null is false, so a missing bound never fails; min 8 with
            // max 4 flags maxParticipants.
            if ((update.MinParticipants ?? t.MinParticipants) > (update.MaxParticipants ?? t.MaxParticipants)) missing.Add("maxParticipants");
            if ((update.MinRating ?? t.MinRating) > (update.MaxRating ?? t.MaxRating)) missing.Add("maxRating");
            if (missing.Count > 0) return (t, TournamentServiceError.ValidationFailed, missing);
        }

        t.Status = status;
        t.Name = update.Name ?? t.Name;
        t.Description = update.Description ?? t.Description;
        t.Access = update.Access ?? t.Access;
        t.SetsInMatch = update.SetsInMatch ?? t.SetsInMatch;
        // The offset is taken together with the date even when it is null, so a new date sent
        // without an offset clears the stored one.
        if (update.StartDate is not null) (t.StartDate, t.StartDateUtcOffsetMinutes) = (update.StartDate, update.StartDateUtcOffsetMinutes);
        t.RegistrationDeadline = update.RegistrationDeadline ?? t.RegistrationDeadline;
        t.Place = update.PlaceAddress ?? t.Place;
        t.VenueId = update.VenueId ?? t.VenueId;
        t.MinRating = update.MinRating ?? t.MinRating;
        t.MaxRating = update.MaxRating ?? t.MaxRating;
        t.OnlyRated = update.OnlyRated ?? t.OnlyRated;
        t.OnlyChatMembers = update.OnlyChatMembers ?? t.OnlyChatMembers;
        t.MinParticipants = update.MinParticipants ?? t.MinParticipants;
        t.MaxParticipants = update.MaxParticipants ?? t.MaxParticipants;
        t.EntryFeeNote = update.EntryFeeNote ?? t.EntryFeeNote;
        t.ResultInputMode = update.ResultInputMode ?? t.ResultInputMode;
        t.WalkoverScore = update.WalkoverScore ?? t.WalkoverScore;
        t.AutoCallEnabled = update.AutoCallEnabled ?? t.AutoCallEnabled;
        (t.ChatId, t.AnnounceTopicId) = (chatId, topicId);
        // 0 turns a repost rule off.
        if (update.AnnounceRepostAfterMessages is short messages) t.AnnounceRepostAfterMessages = messages == 0 ? null : messages;
        if (update.AnnounceRepostAfterHours is byte hours) t.AnnounceRepostAfterHours = hours == 0 ? null : hours;
        t.Plan = update.Plan ?? t.Plan;
        if (update.Ladder is { } ladder)
        {
            (t.LadderBalance, t.LadderTiebreak, t.LadderEvenOnly) = (ladder.Balance, ladder.Tiebreak, ladder.EvenOnly);
            // Unlike the two fields after it, a null here clears auto-confirm instead of keeping
            // the stored value.
            t.LadderAutoConfirmDays = ladder.AutoConfirmDays;
            t.LadderAutoStart = ladder.AutoStart ?? t.LadderAutoStart;
            t.LadderSeating = ladder.Seating ?? t.LadderSeating;
        }
        if (update.CoOrganizers is { } list)
        {
            // The list is synced in place: players not listed are removed, and listed ones either
            // get CanFinish updated or are added, so existing rows are kept.
            t.CoOrganizers.RemoveAll(co => list.All(c => c.PlayerId != co.PlayerId));
            foreach (var input in list)
            {
                if (t.CoOrganizers.FirstOrDefault(co => co.PlayerId == input.PlayerId) is { } existing) existing.CanFinish = input.CanFinish;
                else t.CoOrganizers.Add(new TournamentCoOrganizerModel { PlayerId = input.PlayerId, CanFinish = input.CanFinish });
            }
        }
        await SaveAsync(t, TournamentChange.Settings, cancellationToken);
        return (await ReloadAsync(t, cancellationToken), null, null);
    }

    /// <summary>The tournament read again after a save, so that new rows come with their players.</summary>
    private async Task<TournamentModel> ReloadAsync(TournamentModel t, CancellationToken ct)
    {
        // Clearing the tracker makes the query build fresh instances instead of returning tracked
        // ones; every other entity tracked by this context is detached as well.
        db.ChangeTracker.Clear();
        return (await LoadAsync(t.Id, ct))!;
    }

    public async Task<(TournamentModel?, TournamentServiceError?)> SetRecapAsync(int tournamentId, int requesterId, bool isOrganizer, string? text,
        CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.NotFound);
        if (!isOrganizer) return (null, TournamentServiceError.ForbiddenNotOrganizer);
        if (t.Status != TournamentStatus.Finished) return (null, TournamentServiceError.TournamentAlreadyStarted);
        // Blank or whitespace text clears the recap.
        t.Recap = string.IsNullOrWhiteSpace(text) ? null : text;
        await SaveAsync(t, TournamentChange.Settings, cancellationToken);
        return (t, null);
    }

    /// <summary>Only the organizer (creator) or an admin manages the co-organizers, until the tournament is over.</summary>
    private async Task<(TournamentModel?, TournamentServiceError?)> ChangeCoOrganizersAsync(int tournamentId, int requesterId, bool isAdmin,
        Func<TournamentModel, Task<TournamentServiceError?>> change, CancellationToken ct)
    {
        var t = await LoadAsync(tournamentId, ct);
        if (t is null) return (null, TournamentServiceError.NotFound);
        // Only the creator's id or an admin passes, so co-organizers cannot manage each other.
        if (t.OrganizerId != requesterId && !isAdmin) return (null, TournamentServiceError.ForbiddenNotOrganizer);
        if (IsOver(t)) return (null, TournamentServiceError.TournamentAlreadyStarted);
        // The callback changes the tracked list and returns an error to stop before any save.
        if (await change(t) is { } error) return (null, error);
        await SaveAsync(t, TournamentChange.Settings, ct);
        return (await ReloadAsync(t, ct), null);
    }

    public Task<(TournamentModel?, TournamentServiceError?)> AddCoOrganizerAsync(int tournamentId, int requesterId, bool isAdmin, int playerId, bool canFinish,
        CancellationToken cancellationToken) => ChangeCoOrganizersAsync(tournamentId, requesterId, isAdmin, async t =>
    {
        // A player who is already listed only gets the finish right updated, and the limit is
        // skipped, so this succeeds even when the list is full.
        if (t.CoOrganizers.FirstOrDefault(c => c.PlayerId == playerId) is { } existing)
        {
            existing.CanFinish = canFinish;
            return null;
        }
        // A missing player gives null, which fails the property pattern just as a guest does.
        if (playerId == t.OrganizerId || await db.Set<PlayerModel>().FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken) is not { IsTournamentGuest: false })
            return TournamentServiceError.CoOrganizerInvalidPlayer;
        // With 5 already listed, a sixth player is refused.
        if (t.CoOrganizers.Count >= MaxCoOrganizers) return TournamentServiceError.CoOrganizerLimitReached;
        t.CoOrganizers.Add(new TournamentCoOrganizerModel { PlayerId = playerId, CanFinish = canFinish });
        return null;
    }, cancellationToken);

    public Task<(TournamentModel?, TournamentServiceError?)> SetCoOrganizerCanFinishAsync(int tournamentId, int requesterId, bool isAdmin, int playerId,
        bool canFinish, CancellationToken cancellationToken) => ChangeCoOrganizersAsync(tournamentId, requesterId, isAdmin, t =>
    {
        if (t.CoOrganizers.FirstOrDefault(c => c.PlayerId == playerId) is not { } co) return Task.FromResult<TournamentServiceError?>(TournamentServiceError.CoOrganizerNotFound);
        co.CanFinish = canFinish;
        return Task.FromResult<TournamentServiceError?>(null);
    }, cancellationToken);

    /// <summary>
    /// A player who is not listed removes 0 rows and gets CoOrganizerNotFound, so nothing is saved.
    /// </summary>
    public Task<(TournamentModel?, TournamentServiceError?)> RemoveCoOrganizerAsync(int tournamentId, int requesterId, bool isAdmin, int playerId,
        CancellationToken cancellationToken) => ChangeCoOrganizersAsync(tournamentId, requesterId, isAdmin, t =>
        Task.FromResult<TournamentServiceError?>(t.CoOrganizers.RemoveAll(c => c.PlayerId == playerId) == 0 ? TournamentServiceError.CoOrganizerNotFound : null),
        cancellationToken);

    /// <summary>The bot is a member allowed to write in the chat, and a chat action into the topic is accepted.</summary>
    public async Task<bool> CanPostToAnnounceTopicAsync(int chatId, int topicId, CancellationToken cancellationToken)
    {
        // The read is untracked so the check leaves the command's tracked entities alone.
        var chat = await db.Set<ChatModel>().AsNoTracking().FirstOrDefaultAsync(c => c.Id == chatId, cancellationToken);
        // A missing chat, or one whose TelegramChatId is 0, fails without calling Telegram.
        if (chat is null || chat.TelegramChatId == 0) return false;
        try
        {
            var member = await bot.GetChatMember(chat.TelegramChatId, bot.BotId, cancellationToken);
            // Left, kicked, or restricted without the right to send messages fails; any other
            // member status goes on to the probe.
            if (member.Status is ChatMemberStatus.Left or ChatMemberStatus.Kicked
                || member is Telegram.Bot.Types.ChatMemberRestricted { CanSendMessages: false }) return false;
            // A typing action tests the topic without posting a message; if Telegram refuses it,
            // an ApiRequestException is thrown.
            await bot.SendChatAction(chat.TelegramChatId, ChatAction.Typing, topicId, cancellationToken: cancellationToken);
            return true;
        }
        catch (ApiRequestException ex)
        {
            // Telegram refusals are logged and reported as false; other exceptions, such as
            // network failures or cancellation, propagate.
            logger.LogInformation("The bot cannot post into topic {Topic} of chat {Chat}: {Reason}", topicId, chatId, ex.Message);
            return false;
        }
    }
}
