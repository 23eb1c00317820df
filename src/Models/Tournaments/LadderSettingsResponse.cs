/*
 * Exposes a tournament's ladder configuration, and returns null for any tournament type other than
 * Ladder.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class LadderSettingsResponse
{
    public bool Balance { get; set; }
    public bool Tiebreak { get; set; }
    public bool EvenOnly { get; set; }
    public int? AutoConfirmDays { get; set; }

    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public DateTime? AutoConfirmAt { get; set; }

    /// <summary>Только для завершённого ладдера.</summary>
    public LadderRegMode? RegMode { get; set; }

    public bool AutoStart { get; set; }
    public int[]? Draw { get; set; }
    public LadderSeatingMode Seating { get; set; }

    /// <summary>
    /// FinishedAt, RegMode and AutoConfirmAt are filled only once the tournament is Finished, and
    /// FinishedAt reuses ResultsPublishedAt. AutoConfirmAt adds the auto-confirm days to that time,
    /// so results published at noon with 3 days give noon three days later. It stays null when
    /// either value is missing.
    /// </summary>
    public static LadderSettingsResponse? From(TournamentModel m)
        => m.TournamentType == TournamentType.Ladder
            ? new LadderSettingsResponse
            {
                Balance = m.LadderBalance,
                Tiebreak = m.LadderTiebreak,
                EvenOnly = m.LadderEvenOnly,
                AutoConfirmDays = m.LadderAutoConfirmDays,
                StartedAt = m.StartedAt,
                FinishedAt = m.Status == TournamentStatus.Finished ? m.ResultsPublishedAt : null,
                AutoConfirmAt = m.Status == TournamentStatus.Finished && m.ResultsPublishedAt is { } at
                                && m.LadderAutoConfirmDays is { } days
                    ? at.AddDays(days)
                    : null,
                RegMode = m.Status == TournamentStatus.Finished ? m.LadderRegMode : null,
                AutoStart = m.LadderAutoStart,
                Draw = m.LadderDraw,
                Seating = m.LadderSeating,
            }
            : null;
}
