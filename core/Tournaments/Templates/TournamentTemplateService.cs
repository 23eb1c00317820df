/*
 * Stores, lists and edits saved tournament templates through EF Core. Access is decided per
 * template: a personal one belongs only to its author, and a club one to the venue's owner and its
 * representatives. Listing applies that rule inside the query. Update, delete and use all go
 * through KeptAsync, which loads the tracked template and returns NotFound or Forbidden before
 * anything changes. Each method writes its change with one SaveChangesAsync at its end, and every
 * timestamp comes from the injected TimeProvider in UTC.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tournaments.Templates;

/// <summary>Saved tournament plans: a player's own, and those of the clubs he keeps.</summary>
public interface ITournamentTemplateService
{
    /// <summary>Own templates and those of the clubs the player keeps, the last used first; with Author and Venue.</summary>
    Task<IEnumerable<TournamentTemplateModel>> GetVisibleTemplatesAsync(int playerId, CancellationToken cancellationToken);

    /// <summary>
    /// On success this returns the saved template reloaded with Author and Venue. On failure it
    /// returns the first error found, checked in this order: name, venue, right to the club,
    /// template limit.
    /// </summary>
    Task<(TournamentTemplateModel?, TournamentTemplateError?)> CreateTemplateAsync(int authorId, string name, TournamentTemplateScope scope, int? venueId,
        TournamentTemplateKind kind, TournamentTemplateData data, CancellationToken cancellationToken);

    /// <summary>Null keeps a field; Data is replaced whole; scope and venue stay.</summary>
    Task<(TournamentTemplateModel?, TournamentTemplateError?)> UpdateTemplateAsync(int playerId, int templateId, string? name, TournamentTemplateKind? kind,
        TournamentTemplateData? data, CancellationToken cancellationToken);

    /// <summary>
    /// Fails with NotFound or Forbidden exactly as the other keeper checks do; otherwise removes
    /// the template.
    /// </summary>
    Task<TournamentTemplateError?> DeleteTemplateAsync(int playerId, int templateId, CancellationToken cancellationToken);

    /// <summary>Counts a use and makes the template the last used.</summary>
    Task<TournamentTemplateError?> UseTemplateAsync(int playerId, int templateId, CancellationToken cancellationToken);
}

/// <summary>
/// A club's templates are kept by the venue's owner and representatives; a personal one by its author, and it is not found
/// for anyone else.
/// </summary>
public class TournamentTemplateService(AldenoDbContext db, TimeProvider time) : ITournamentTemplateService
{
    /// <summary>
    /// Counts every template the author created, personal and club alike, so a club template uses
    /// up its creator's allowance.
    /// </summary>
    public const int MaxTemplatesPerAuthor = 50;

    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Representatives are included because Keeps reads them on the loaded venue.
    /// </summary>
    private IQueryable<TournamentTemplateModel> Templates => db.Set<TournamentTemplateModel>().Include(t => t.Author).Include(t => t.Venue!.Representatives);

    /// <summary>
    /// A zero player id never keeps a venue.
    /// </summary>
    private static bool Keeps(VenueModel? venue, int playerId) => venue is not null && playerId != 0
        && (venue.OwnerUserId == playerId || venue.Representatives.Any(r => r.PlayerId == playerId));

    /// <summary>
    /// Trims before checking the length, so "  ab  " is saved as "ab", while " a " fails because
    /// one character is left; null fails.
    /// </summary>
    private static string? ValidName(string? name) => name?.Trim() is { Length: >= 2 and <= 100 } trimmed ? trimmed : null;

    public async Task<IEnumerable<TournamentTemplateModel>> GetVisibleTemplatesAsync(int playerId, CancellationToken cancellationToken) =>
        await Templates.AsNoTracking()
            .Where(t => t.Scope == TournamentTemplateScope.Personal ? t.AuthorId == playerId : t.Venue != null && (t.Venue.OwnerUserId == playerId || t.Venue.Representatives.Any(r => r.PlayerId == playerId)))
            .OrderByDescending(t => t.LastUsedAt ?? t.UpdatedAt).ThenByDescending(t => t.Id).ToListAsync(cancellationToken);

    public async Task<(TournamentTemplateModel?, TournamentTemplateError?)> CreateTemplateAsync(int authorId, string name, TournamentTemplateScope scope,
        int? venueId, TournamentTemplateKind kind, TournamentTemplateData data, CancellationToken cancellationToken)
    {
        if (ValidName(name) is not { } valid) return (null, TournamentTemplateError.InvalidName);
        // A club template needs an existing venue that the author keeps. A missing venueId gives
        // VenueNotFound.
        if (scope == TournamentTemplateScope.Club)
        {
            var venue = venueId is int id ? await db.Set<VenueModel>().Include(v => v.Representatives).FirstOrDefaultAsync(v => v.Id == id, cancellationToken) : null;
            if (venue is null) return (null, TournamentTemplateError.VenueNotFound);
            if (!Keeps(venue, authorId)) return (null, TournamentTemplateError.Forbidden);
        }
        else venueId = null;
        // Runs after validation: an author with 50 templates gets LimitReached for the next one.
        if (await db.Set<TournamentTemplateModel>().CountAsync(t => t.AuthorId == authorId, cancellationToken) >= MaxTemplatesPerAuthor)
            return (null, TournamentTemplateError.LimitReached);
        var template = new TournamentTemplateModel
        {
            Name = valid, Scope = scope, VenueId = venueId, AuthorId = authorId, Kind = kind, Data = data, CreatedAt = Now, UpdatedAt = Now,
        };
        db.Add(template);
        await db.SaveChangesAsync(cancellationToken);
        // Reloaded without tracking so that Author and Venue come back filled.
        return (await Templates.AsNoTracking().FirstAsync(t => t.Id == template.Id, cancellationToken), null);
    }

    public async Task<(TournamentTemplateModel?, TournamentTemplateError?)> UpdateTemplateAsync(int playerId, int templateId, string? name,
        TournamentTemplateKind? kind, TournamentTemplateData? data, CancellationToken cancellationToken)
    {
        var (template, error) = await KeptAsync(playerId, templateId, cancellationToken);
        if (error is not null) return (null, error);
        if (name is not null)
        {
            if (ValidName(name) is not { } valid) return (null, TournamentTemplateError.InvalidName);
            template!.Name = valid;
        }
        template!.Kind = kind ?? template.Kind;
        template.Data = data ?? template.Data;
        // Set even when no field is given. For a template never used, this moves it up in the
        // visible order.
        template.UpdatedAt = Now;
        await db.SaveChangesAsync(cancellationToken);
        // Returns the tracked entity from KeptAsync, with its Author and Venue already loaded.
        return (template, null);
    }

    public async Task<TournamentTemplateError?> DeleteTemplateAsync(int playerId, int templateId, CancellationToken cancellationToken)
    {
        var (template, error) = await KeptAsync(playerId, templateId, cancellationToken);
        if (error is not null) return error;
        db.Remove(template!);
        await db.SaveChangesAsync(cancellationToken);
        return null;
    }

    public async Task<TournamentTemplateError?> UseTemplateAsync(int playerId, int templateId, CancellationToken cancellationToken)
    {
        var (template, error) = await KeptAsync(playerId, templateId, cancellationToken);
        if (error is not null) return error;
        template!.Uses++;
        // Makes the template sort first in GetVisibleTemplatesAsync.
        template.LastUsedAt = Now;
        await db.SaveChangesAsync(cancellationToken);
        return null;
    }

    /// <summary>The template, tracked, when the player keeps it: a personal one of another author is not found, a club's one is forbidden.</summary>
    private async Task<(TournamentTemplateModel?, TournamentTemplateError?)> KeptAsync(int playerId, int templateId, CancellationToken ct)
    {
        var template = await Templates.FirstOrDefaultAsync(t => t.Id == templateId, ct);
        // Another author's personal template gets the same NotFound as a missing id.
        if (template is null || template.Scope == TournamentTemplateScope.Personal && template.AuthorId != playerId)
            return (null, TournamentTemplateError.NotFound);
        // A club template whose venue did not load fails Keeps, so it is Forbidden.
        if (template.Scope == TournamentTemplateScope.Club && !Keeps(template.Venue, playerId)) return (null, TournamentTemplateError.Forbidden);
        return (template, null);
    }
}
