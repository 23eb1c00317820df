using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Messages;

/// <summary>A chat ban in force, as the feed, the status and the hub show it.</summary>
public record PlayerBan(BanScope Scope, ReportReason Reason, string? Comment, DateTime? Until)
{
    public static PlayerBan From(PlayerBanModel model) => new(model.Scope, model.Reason, model.Comment, model.Until);

    /// <summary>Whether a ban of scope held takes in the scope wanted (Both takes in each).</summary>
    public static bool Covers(BanScope held, BanScope wanted) => held == BanScope.Both || held == wanted;

    /// <summary>Of the bans in force, the one that lasts longest among those covering the scope (any scope when null); null when none does.</summary>
    public static PlayerBanModel? Widest(IEnumerable<PlayerBanModel> bans, BanScope? scope) => bans.Where(b => scope is not { } s || Covers(b.Scope, s))
        .OrderBy(b => b.Until == null ? 0 : 1).ThenByDescending(b => b.Until).ThenBy(b => b.Scope).FirstOrDefault();
}

/// <summary>The moderation state of a reader's own message: open reports, whether it is hidden by them, the author's ban.</summary>
public record GeoChatModerationMark(int OpenReports, bool AutoHidden, PlayerBan? AuthorBan);
