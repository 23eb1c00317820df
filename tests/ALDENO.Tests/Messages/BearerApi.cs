using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace ALDENO.Tests.Messages;

/// <summary>
/// The program in the Development environment, signed in with real bearer tokens (the Test environment builds no
/// AccountService, which MessagesController and MeController need); hub clients send the token in the query string.
/// </summary>
public sealed class BearerApi : IDisposable
{
    private readonly ApiFixture _api = new(null, "Development");

    /// <summary>Where the program writes its mails.</summary>
    public string MailDirectory => _api.MailDirectory;

    private static string Token(int playerId, params string[] roles) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("ALDENO.API", "ALDENO.Clients",
        [new Claim("PlayerId", playerId.ToString()), .. roles.Select(r => new Claim(ClaimTypes.Role, r))], expires: DateTime.UtcNow.AddMinutes(10),
        signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes("change-this-secret-key-of-at-least-32-bytes")), SecurityAlgorithms.HmacSha256)));

    /// <summary>A client signed in as the player; with no player, anonymous.</summary>
    public HttpClient Client(int? playerId = null, params string[] roles)
    {
        var client = _api.Client();
        if (playerId is int id)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(id, roles));
        }
        return client;
    }

    /// <summary>A started chat hub connection of the player (long polling through the test server).</summary>
    public async Task<HubConnection> Connect(int playerId)
    {
        var server = (TestServer)_api.Services.GetRequiredService<IServer>();
        var hub = new HubConnectionBuilder().WithUrl($"http://localhost/hubs/chat?access_token={Token(playerId)}", o =>
        {
            o.HttpMessageHandlerFactory = _ => server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
        }).Build();
        await hub.StartAsync();
        return hub;
    }

    public void Dispose() => _api.Dispose();
}

[CollectionDefinition("bearer")]
public class BearerCollection : ICollectionFixture<BearerApi>
{
}
