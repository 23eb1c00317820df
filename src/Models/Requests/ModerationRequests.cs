/*
 * Request bodies for moderation: a player report, a moderator decision and the moderator's own
 * settings. A report's context and reason travel as enum names in JSON. A decision's optional term
 * is a string such as 7d: an attribute checks its format, and TryGetTerm turns it into a TimeSpan.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ALDENO.Types;

namespace ALDENO.API.Models.Requests;

public class ReportRequest
{
    [Required] public int TargetPlayerId { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public ReportContext Context { get; set; }
    public int? MessageId { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public ReportReason Reason { get; set; }
    [MaxLength(1000)] public string? Comment { get; set; }
    public bool AlsoBlock { get; set; }
}

public class ModerationDecisionRequest
{
    [Required] public int TargetPlayerId { get; set; }
    [Required] public ModerationAction Action { get; set; }
    public ReportReason? Reason { get; set; }
    [MaxLength(1000)] public string? Comment { get; set; }
    /// <summary>A term in days, e.g. 7d.</summary>
    [RegularExpression(@"^\d{1,3}d$")] public string? Term { get; set; }
    public ModerationPurge? Purge { get; set; }
    public int? MessageId { get; set; }
    public DecisionSource Source { get; set; }

    /// <summary>
    /// An absent or empty Term counts as success with a null term. A value that doesn't match gives
    /// false. Otherwise the digits become days, so "7d" gives seven days and "120d" gives 120 days.
    /// </summary>
    public bool TryGetTerm(out TimeSpan? term)
    {
        term = null;
        if (string.IsNullOrEmpty(Term)) return true;
        var m = System.Text.RegularExpressions.Regex.Match(Term, @"^(\d{1,3})d$");
        if (!m.Success) return false;
        term = TimeSpan.FromDays(int.Parse(m.Groups[1].Value));
        return true;
    }
}

public class ModerationSettingsRequest
{
    public bool TelegramNotify { get; set; }
}
