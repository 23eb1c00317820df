/*
 * Checks live delivery on the SignalR chat hub of the bearer-token host. Players open hub
 * connections and register handlers through On, another player triggers messages through HTTP, and
 * the test awaits each handler's result with a timeout. A negotiation without a token is refused
 * with 401.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace ALDENO.Tests.Messages;

[Collection("bearer")]
public class ChatHubTests(BearerApi api)
{
    /// <summary>
    /// Continuations run asynchronously so the test does not resume inside the hub's receive
    /// callback; TrySetResult keeps the first message and drops later ones.
    /// </summary>
    private static TaskCompletionSource<JsonElement> On(HubConnection hub, string method)
    {
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<JsonElement>(method, m => received.TrySetResult(m));
        return received;
    }

    [Fact]
    public async Task RecipientGetsPrivateMessagesAndNearbyGeoChatMessagesLive()
    {
        var spot = MessageSeed.Spot();
        var author = await MessageSeed.Player(spot);
        // near sits 0.02 degrees east of the spot and far 3 degrees east.
        var near = await MessageSeed.Player((spot.Lon + 0.02, spot.Lat));
        var far = await MessageSeed.Player((spot.Lon + 3, spot.Lat));
        await using var nearHub = await api.Connect(near.Id);
        await using var farHub = await api.Connect(far.Id);
        var privateMessage = On(nearHub, "PrivateMessage");
        var nearGeo = On(nearHub, "GeoChatMessage");
        var farGeo = On(farHub, "GeoChatMessage");

        await api.Client(author.Id).PostAsJsonAsync($"/Messages/private/{near.Id}", new { content = "psst" });
        var pm = await privateMessage.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("psst", author.Id), (pm.GetProperty("content").GetString(), pm.GetProperty("senderId").GetInt32()));

        // Both hubs join the geo chat, so only distance can keep the message from far.
        await nearHub.InvokeAsync("JoinGeoChat");
        await farHub.InvokeAsync("JoinGeoChat");
        var sent = await api.Client(author.Id).PostAsJsonAsync("/Chat/geo", new { content = "rally?", geoPoint = new { longitude = spot.Lon, latitude = spot.Lat } });
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        var geo = await nearGeo.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("rally?", false), (geo.GetProperty("content").GetString(), geo.GetProperty("isOwn").GetBoolean()));
        // One second gives far's hub time to get a message before asserting it got none.
        await Task.Delay(1000);
        Assert.False(farGeo.Task.IsCompleted);
    }

    [Fact]
    public async Task HubRefusesAConnectionWithoutAToken()
    {
        var response = await api.Client().PostAsync("/hubs/chat/negotiate?negotiateVersion=1", null);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
