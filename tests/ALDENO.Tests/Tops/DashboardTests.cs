/*
 * Checks the dashboard of one hand in two ways. Through IDashboardService taken from a DI scope,
 * each aggregate is matched against hand-traced numbers. Over HTTP, the nearest tournament, the
 * owner-only rule and the unknown-player case are checked. Games are seeded with TopSeed at fixed
 * day offsets from noon today, so the period, streak and weekday figures come out the same on
 * every run.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Tests.Tops;

[Collection("api")]
public class DashboardTests(ApiFixture api)
{
    /// <summary>
    /// Asks the service for the Left hand of the given player in its own scope, so the service and
    /// its dependencies live only for this call.
    /// </summary>
    private async Task<DashboardData?> Dashboard(int playerId)
    {
        using var scope = api.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IDashboardService>().GetDashboardAsync(playerId, HandType.Left, true);
    }

    [Fact]
    public async Task DashboardSumsUpTheHandsConfirmedGames()
    {
        var me = await TopSeed.Hand(1350);
        var (favorite, nemesis, once) = (await TopSeed.Hand(1000), await TopSeed.Hand(1000), await TopSeed.Hand(1000));
        // Noon keeps each offset day on its own UTC date.
        var today = DateTime.UtcNow.Date.AddHours(12);
        // Oldest first, the hand's rating after each game: 1310, 1320, 1310, 1300, 1290, 1285, 1350.
        await TopSeed.Game(me, favorite, 3, 1, 10, today.AddDays(-40), start1: 1300);
        await TopSeed.Game(favorite, me, 1, 3, -10, today.AddDays(-35), start2: 1310);
        await TopSeed.Game(me, nemesis, 0, 3, -10, today.AddDays(-20), start1: 1320);
        await TopSeed.Game(nemesis, me, 3, 1, 10, today.AddDays(-6), start2: 1310);
        await TopSeed.Game(me, nemesis, 2, 3, -10, today.AddDays(-5), start1: 1300);
        await TopSeed.Game(me, favorite, 2, 3, -5, today.AddDays(-2), start1: 1290);
        await TopSeed.Game(me, once, 3, 0, 65, today, start1: 1285);

        var data = (await Dashboard(me.PlayerId))!;
        Assert.Equal((Rank.Advanced, 1300, Rank.Expert), (data.CurrentRank.Rank, data.CurrentRank.Rating, data.NextRank!.Rank));
        // The highest rating after any game is the final 1350, reached today.
        Assert.Equal((1350, today), (data.Record, data.RecordDate));
        // The wins are the 3–1, 3–1 and 3–0 games, and the other four are losses; 3 of 7 is 42.9%,
        // given as 43. The last game is a win, so the streak is 1, and the first two wins make the
        // best streak 2.
        Assert.Equal((7, 3, 4, 0, 43, 1, 2), (data.Stats.Games, data.Stats.Wins, data.Stats.Losses, data.Stats.Draws, data.Stats.Winrate,
            data.Stats.Streak, data.Stats.BestStreak));
        // Against favorite the hand has two wins and the −5 loss; against nemesis, three losses.
        Assert.Equal((favorite.PlayerId, 2, 1), (data.Favorite!.Opponent.PlayerId, data.Favorite.Wins, data.Favorite.Losses));
        Assert.Equal((nemesis.PlayerId, 0, 3), (data.Nemesis!.Opponent.PlayerId, data.Nemesis.Wins, data.Nemesis.Losses));
        // The three most recent games, newest first, each with this hand's rating change.
        Assert.Equal(new[] { (once.PlayerId, DashboardResult.Win, 65), (favorite.PlayerId, DashboardResult.Loss, -5), (nemesis.PlayerId, DashboardResult.Loss, -10) },
            data.Recent.Select(r => (r.Opponent.PlayerId, r.Result, r.MyDelta)));
        var week = data.Periods[DashboardPeriodKind.Week];
        // The week holds the games of 6, 5 and 2 days ago and of today: 4 games, and 1350 − 1310 =
        // 40.
        Assert.Equal((40, 4), (week.Delta, week.Games));
        // 1310 before the week, then 1300, 1290, 1285 and 1350: from 0 at the start to 1 at the end.
        Assert.Equal(new[] { 0, -0.25, -0.5, -0.625, 1 }, week.Series.Select(s => Math.Round(s, 3)));
        // The 49 day cells end with today's single game.
        Assert.Equal((7, 3, 49, 1), (data.Activity.Total, data.Activity.ActiveWeeks, data.Activity.DayGames.Count, data.Activity.DayGames[^1]));
        // Three weekdays have two games each (35 and 14 days apart); the earliest of them in the week wins.
        var tied = new[] { today, today.AddDays(-5), today.AddDays(-6) }.MinBy(x => ((int)x.DayOfWeek + 6) % 7).DayOfWeek;
        Assert.Equal(tied, data.Quips.MostActiveWeekday);
    }

    [Fact]
    public async Task DashboardIsTheOwnersWithTheNearestTournamentAndUnknownPlayersAreNotFound()
    {
        var me = await TopSeed.Hand(900, rated: false, games: 0);
        // A Ready tournament three days ahead, organized by this player, who is also its Left
        // participant.
        var tournament = new DataProviders.Models.TournamentModel
        {
            Name = "Next cup", OrganizerId = me.PlayerId, Status = TournamentStatus.Ready, StartDate = DateTime.UtcNow.AddDays(3),
            Participants = { new DataProviders.Models.TournamentParticipantModel { PlayerId = me.PlayerId, HandType = HandType.Left } },
        };
        await using (var db = ApiFixture.Db())
        {
            db.Add(tournament);
            await db.SaveChangesAsync();
        }

        var data = (await api.Client(me.PlayerId).GetFromJsonAsync<JsonObject>($"/Dashboard/{me.PlayerId}?handType=Left"))!;
        Assert.Equal(tournament.Id, (int)data["tournament"]!["id"]!);
        Assert.Equal(0, (int)data["stats"]!["games"]!);
        // Another player's dashboard is refused with 403; an Admin asking for int.MaxValue, an id
        // no player has, gets 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(me.PlayerId + 1).GetAsync($"/Dashboard/{me.PlayerId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client(me.PlayerId, "Admin").GetAsync($"/Dashboard/{int.MaxValue}")).StatusCode);
    }
}
