using System.Globalization;
using System.Xml.Linq;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments.Rttf;

/// <summary>The data of a tournament cannot form an RTTF report.</summary>
public class RttfExportException(string message) : Exception(message);

public interface IRttfExportService
{
    /// <summary>The RTTF tournament report (XML) of an ended tournament: its players and its played games.</summary>
    string Export(TournamentModel tournament);
}

public class RttfExportService : IRttfExportService
{
    public string Export(TournamentModel tournament)
    {
        // A played game is a completed match that is not a walkover and has both participants.
        var games = tournament.Matches.Where(m => m.Status == TournamentMatchStatus.Completed && !m.IsWalkover
                                                  && m.Participant1 is not null && m.Participant2 is not null).ToList();
        // An export with no games is refused rather than written empty.
        if (games.Count == 0) throw new RttfExportException("The tournament has no played games to export.");
        // Only players who played appear, each once, seeded ones by seed number and unseeded ones
        // last.
        var players = games.SelectMany(m => new[] { m.Participant1!, m.Participant2! }).DistinctBy(p => p.Id).OrderBy(p => p.SeedNumber ?? int.MaxValue).ToList();
        // Scores are cut toward zero and null counts as 0: 2.9 is written as "2".
        string Num(decimal? d) => ((int)(d ?? 0)).ToString(CultureInfo.InvariantCulture);
        // Null attributes are left out of the XML, so rttfId and place appear only when known.
        var report = new XElement("tournament",
            new XAttribute("name", tournament.Name),
            new XAttribute("date", (tournament.StartedAt ?? tournament.StartDate ?? tournament.CreatedAt).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            new XAttribute("place", tournament.Venue?.Name ?? tournament.Place ?? string.Empty),
            new XElement("players", players.Select(p => new XElement("player",
                new XAttribute("id", p.Id),
                new XAttribute("name", p.Player?.CustomName ?? p.Player?.Name ?? string.Empty),
                p.Player?.RttfUserId is int rttf ? new XAttribute("rttfId", rttf) : null,
                p.Placement is int place ? new XAttribute("place", place) : null))),
            new XElement("games", TournamentScheduleOrder.OrderForSchedule(games).Select(m => new XElement("game",
                new XAttribute("player1", m.Participant1Id!), new XAttribute("player2", m.Participant2Id!),
                new XAttribute("score", $"{Num(m.Score1)}:{Num(m.Score2)}"),
                new XAttribute("stage", SchemaCalculator.StageOf(m.Bracket))))));
        // XElement's text carries no XML declaration, so it is prepended here.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine + report;
    }
}
