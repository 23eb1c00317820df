/*
 * Starts a separate app instance with an internal broadcast key, and with its peer list pointed at
 * the fixture's stub server. A SignalR client follows a tournament on that instance. The test then
 * checks two paths: a match start through the API reaches the follower and is posted to the peer
 * with the key, and a keyed call to /internal/live-refresh drops the cached tournament view and
 * pushes the change to followers. Loopback makes every request look as if it came from the local
 * machine.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ALDENO.Tests.Tournaments;

[Collection("api")]
public class TournamentLiveTests(ApiFixture shared)
{
    /// <summary>
    /// The same value is set in the app configuration, asserted on the calls to the peer and sent
    /// in the X-Internal-Key header.
    /// </summary>
    private const string Key = "test-internal-key";

    [Fact]
    public async Task FollowersGetTheChangeAndPeersTheRefresh()
    {
        var p = await TournamentSeed.Players(1000, 1000, 1000);
        var started = await TournamentSeed.Tournament(shared, p[0], p[1..], "RoundRobin");
        int id = (int)started["id"]!;
        await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            foreach (var (k, v) in new Dictionary<string, string>
                     {
                         ["ASPNETCORE_ENVIRONMENT"] = "Test", ["ConnectionStrings:Default"] = ApiFixture.ConnectionString,
                         ["ALDENO:Testing:TestAuth:IncludePlayerId"] = "true", ["Telegram:BotToken"] = "42:TEST", ["Telegram:BaseUrl"] = ApiFixture.StubUrl,
                         ["ALDENO:InternalBroadcastKey"] = Key, ["ALDENO:PeerInstances:0"] = ApiFixture.StubUrl,
                     })
                b.UseSetting(k, v);
            b.UseEnvironment("Test");
            // TestServer gives no remote address; the peer calls come from loopback.
            b.ConfigureServices(s => s.AddSingleton<Microsoft.AspNetCore.Hosting.IStartupFilter, Loopback>());
        });
        var server = factory.Server;
        // The hub connection runs through the test server's in-memory handler and not over a real
        // socket.
        var hub = new HubConnectionBuilder().WithUrl(new Uri(server.BaseAddress, "hubs/tournament"), o =>
        {
            o.HttpMessageHandlerFactory = _ => server.CreateHandler();
            // Long polling works over plain HTTP requests, which is what the in-memory handler
            // carries.
            o.Transports = HttpTransportType.LongPolling;
        }).Build();
        // Running continuations asynchronously keeps the hub callback from resuming the test
        // inline. TrySetResult ignores any further events once the first one has arrived.
        var received = new TaskCompletionSource<(string, long)>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<string, long>("TournamentChanged", (change, version) => received.TrySetResult((change, version)));
        await hub.StartAsync();
        // The client joins the tournament before any change is made, so the first broadcast is not
        // missed.
        await hub.InvokeAsync("JoinTournament", id);

        // A change through the API reaches the follower and is fanned out to the peer with the key.
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Add("Authorization", $"Test {p[0]}");
        var match = (await client.GetFromJsonAsync<JsonArray>($"/tournaments/{id}/matches"))!.First(m => (string)m!["status"]! == "Called")!;
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/tournaments/{id}/matches/{match["id"]}/start", null)).StatusCode);
        // The version received here is checked against the body of the call sent to the peer.
        var (change, version) = await received.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("Matches", change);
        // The stub records the requests it received. The host=peer filter keeps only those sent to
        // the configured peer.
        var peers = (await new HttpClient().GetFromJsonAsync<JsonArray>($"{ApiFixture.StubUrl}/sent?host=peer"))!;
        Assert.Contains(peers, c => (int)c!["body"]!["tournamentId"]! == id && (long)c["body"]!["version"]! == version && (string)c["token"]! == Key);

        // A peer's refresh needs the key; with it, the cached view is dropped and the change is pushed here.
        await client.GetFromJsonAsync<JsonObject>($"/tournaments/{id}"); // cached here
        // The description is changed in the database, past the API, so the cached view goes stale
        // and only a dropped cache can show the new value.
        await using (var db = ApiFixture.Db())
            await db.Set<ALDENO.DataProviders.Models.TournamentModel>().Where(t => t.Id == id)
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.Description, "changed elsewhere"));
        var refresh = new { tournamentId = id, change = "GameInfo", version = version + 1 };
        // Without the key header the refresh is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/internal/live-refresh", refresh)).StatusCode);
        // A new source is needed because the first one is already completed and would not take the
        // refresh event.
        received = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var keyed = new HttpRequestMessage(HttpMethod.Post, "/internal/live-refresh") { Content = JsonContent.Create(refresh) };
        keyed.Headers.Add("X-Internal-Key", Key);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(keyed)).StatusCode);
        Assert.Equal(("GameInfo", version + 1), await received.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        // The new description shows that the cached view was dropped by the refresh.
        Assert.Equal("changed elsewhere", (string)(await client.GetFromJsonAsync<JsonObject>($"/tournaments/{id}"))!["description"]!);
        await hub.DisposeAsync();
    }

    private sealed class Loopback : Microsoft.AspNetCore.Hosting.IStartupFilter
    {
        /// <summary>
        /// Use adds the address-setting middleware before next(app) builds the rest of the
        /// pipeline, so every later middleware sees the loopback address.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                context.Connection.RemoteIpAddress = IPAddress.Loopback;
                return nextMiddleware();
            });
            next(app);
        };
    }
}
