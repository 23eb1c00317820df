using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tests.Accounts;

/// <summary>
/// The program in the Development environment (real bearer tokens, Google through the stand-in, the OpenID server with one
/// public client and a login page), reached over https so that the secure cookies of the sign-in flows come back.
/// </summary>
public sealed class AccountsFixture : IDisposable
{
    public const long SuperAdminTelegramId = 990_000_777;
    public const string ClientId = "test-spa";
    public const string ClientRedirect = "https://app.test/cb";
    public const string LoginPage = "https://login.test/login";

    public string ImagesPath { get; } = Path.Combine(Path.GetTempPath(), "aldeno-images-" + Guid.NewGuid().ToString("N"));

    public ApiFixture Api { get; }

    public AccountsFixture()
    {
        Api = new ApiFixture(new()
        {
            ["Authentication:Google:AuthorizationEndpoint"] = ApiFixture.StubUrl + "/google/authorize",
            ["Authentication:Google:TokenEndpoint"] = ApiFixture.StubUrl + "/google/token",
            ["Authentication:Google:UserInformationEndpoint"] = ApiFixture.StubUrl + "/google/userinfo",
            ["OpenIddict:WebLoginUrl"] = LoginPage,
            ["OpenIddict:Clients:0:ClientId"] = ClientId,
            ["OpenIddict:Clients:0:RedirectUris:0"] = ClientRedirect,
            ["ALDENO:SuperAdmin"] = SuperAdminTelegramId.ToString(),
            ["Images:Folder"] = ImagesPath,
        }, "Development", builder => builder.ConfigureServices(services =>
            services.AddControllers().AddApplicationPart(typeof(RoleProbeController).Assembly)));
        // Starts the program, which makes the tables, before the tests seed them.
        _ = Api.Services;
    }

    /// <summary>A browser-like client: https, cookies kept, redirects not followed.</summary>
    public HttpClient Client(string? bearer = null)
    {
        var client = Api.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        if (bearer != null)
        {
            client.DefaultRequestHeaders.Authorization = new("Bearer", bearer);
        }
        return client;
    }

    /// <summary>A player with a unique e-mail address and the given password.</summary>
    public static async Task<PlayerModel> SeedPlayerAsync(string password = "pa55word", long? telegramUserId = null, params Role[] roles)
    {
        var player = new PlayerModel
        {
            Name = "Player " + Guid.NewGuid().ToString("N")[..6], Email = $"{Guid.NewGuid():N}@example.com", IsEmailVerified = true,
            TelegramUserId = telegramUserId,
        };
        player.PasswordHash = new PasswordHasher<PlayerModel>().HashPassword(player, password);
        foreach (var role in roles)
        {
            player.Roles.Add(new PlayerRoleModel { Role = role });
        }
        await using var db = ApiFixture.Db();
        db.Players.Add(player);
        await db.SaveChangesAsync();
        return player;
    }

    public async Task<JsonObject> SignInAsync(PlayerModel player, string password = "pa55word")
    {
        var response = await Client().PostAsJsonAsync("/Account/authenticate", new { email = player.Email, password });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    public void Dispose()
    {
        Api.Dispose();
        if (Directory.Exists(ImagesPath))
        {
            Directory.Delete(ImagesPath, true);
        }
    }
}

[CollectionDefinition("accounts")]
public class AccountsCollection : ICollectionFixture<AccountsFixture>
{
}

/// <summary>A route that only admins may call, as the admin controllers are.</summary>
[ApiController]
[Route("role-probe")]
public class RoleProbeController : ControllerBase
{
    [HttpGet, Authorize(Roles = "Admin")]
    public string Get() => "admin";
}
