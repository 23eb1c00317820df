using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tests.Venues;

/// <summary>The program with a super administrator, whose Telegram chat gets the venue notices.</summary>
public sealed class VenueFixture : IDisposable
{
    public const long AdminChat = 990014;

    public ApiFixture Api { get; } = new(new() { ["ALDENO:SuperAdmin"] = AdminChat.ToString() });

    /// <summary>Starts the program, which makes the tables.</summary>
    public VenueFixture() => _ = Api.Services;

    public void Dispose() => Api.Dispose();

    /// <summary>A player with a Telegram chat that allows private messages.</summary>
    public static async Task<(int Id, long Chat)> NewPlayerAsync(string name = "Player")
    {
        await using var db = ApiFixture.Db();
        var player = new PlayerModel { Name = $"{name} {Guid.NewGuid():N}"[..20], TelegramUserId = Random.Shared.NextInt64(1L << 40, 1L << 50), IsPMAllowed = true };
        db.Players.Add(player);
        await db.SaveChangesAsync();
        return (player.Id, player.TelegramUserId!.Value);
    }

    /// <summary>The texts the Telegram stand-in was asked to send to the chat.</summary>
    public static async Task<List<string>> SentToAsync(long chat)
    {
        var sent = await new HttpClient().GetFromJsonAsync<JsonArray>($"{ApiFixture.StubUrl}/sent?host=telegram");
        return sent!.Where(s => s!["body"]?["chat_id"]?.ToString() == chat.ToString()).Select(s => (string)s!["body"]!["text"]!).ToList();
    }

    public static string Unique(string prefix) => $"{prefix} {Guid.NewGuid():N}"[..(prefix.Length + 9)];

    /// <summary>Registers a venue through the API and returns its id.</summary>
    public static async Task<int> CreateAsync(HttpClient client, string name, double longitude, double latitude, object? extra = null)
    {
        var body = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(extra ?? new { }))!.AsObject();
        body["name"] = name;
        body["longitude"] = longitude;
        body["latitude"] = latitude;
        body["tablesCount"] ??= 4;
        var response = await client.PostAsJsonAsync("/venues", body);
        response.EnsureSuccessStatusCode();
        return (int)(await response.Content.ReadFromJsonAsync<JsonObject>())!["id"]!;
    }
}

[CollectionDefinition("venues")]
public class VenueCollection : ICollectionFixture<VenueFixture>
{
}
