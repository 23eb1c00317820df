/*
 * Each test builds its own ApiFixture with configuration overrides, disposed at the end, instead
 * of using a shared collection. One limits language requests to a single permit and checks the 429
 * answer; the other shortens idempotency retention and cleanup to one second and polls the
 * database until the stored key is gone.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;

namespace ALDENO.Tests.Platform;

public class PlatformSettingsTests
{
    [Fact]
    public async Task RequestsPastTheBudgetGet429WithAnErrorBody()
    {
        // One permit and a burst of one within a 600-second window, so the second request is
        // rejected.
        using var api = new ApiFixture(new()
        {
            ["RateLimit:LanguageRequests:AnonymousPermitsPerWindow"] = "1",
            ["RateLimit:LanguageRequests:AuthenticatedPermitsPerWindow"] = "1",
            ["RateLimit:LanguageRequests:BurstSize"] = "1",
            ["RateLimit:LanguageRequests:WindowSeconds"] = "600",
        });
        var client = api.Client(31);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/languages/requests", new { language = "Latin" })).StatusCode);
        var rejected = await client.PostAsJsonAsync("/languages/requests", new { language = "Latin" });
        var error = await rejected.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(HttpStatusCode.TooManyRequests, rejected.StatusCode);
        Assert.True(rejected.Headers.Contains("Retry-After"));
        Assert.Equal("Too Many Requests", (string)error!["Title"]!);
    }

    [Fact]
    public async Task CleanupDeletesExpiredIdempotencyKeys()
    {
        using var api = new ApiFixture(new()
        {
            ["Idempotency:Retention"] = "00:00:01",
            ["Idempotency:CleanupInterval"] = "00:00:01",
        });
        var request = new HttpRequestMessage(HttpMethod.Post, "/languages/requests") { Content = JsonContent.Create(new { language = "Gothic" }) };
        request.Headers.Add("Idempotency-Key", Guid.NewGuid().ToString("N"));
        Assert.Equal(HttpStatusCode.NoContent, (await api.Client(9902).SendAsync(request)).StatusCode);

        await using var db = ApiFixture.Db();
        // Polls up to 50 times every 200 ms, about ten seconds in all, stopping early once the key
        // is gone.
        for (var i = 0; i < 50 && await db.IdempotencyKeys.AnyAsync(k => k.PlayerId == 9902); i++)
        {
            await Task.Delay(200);
        }
        Assert.False(await db.IdempotencyKeys.AnyAsync(k => k.PlayerId == 9902));
    }
}
