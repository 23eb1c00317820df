using System.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using ALDENO.DataProviders.Database;

namespace ALDENO.Tests;

/// <summary>
/// The program on the test database (ALDENO_TEST_DB, default database aldeno_test on the local MariaDB) in the "Test"
/// environment, with the stand-in host (ALDENO_STUB_URL, default http://127.0.0.1:5081) for the outside servers.
/// </summary>
public sealed class ApiFixture : IDisposable
{
    public static readonly string ConnectionString = Environment.GetEnvironmentVariable("ALDENO_TEST_DB")
        ?? "Server=127.0.0.1;Port=3306;Database=aldeno_test;User=aldeno;Password=aldeno";

    public static readonly string StubUrl = Environment.GetEnvironmentVariable("ALDENO_STUB_URL") ?? "http://127.0.0.1:5081";

    public string MailDirectory { get; } = Path.Combine(Path.GetTempPath(), "aldeno-mail-" + Guid.NewGuid().ToString("N"));

    /// <summary>Hosts start one at a time, since each makes the missing tables and seeds the OpenIddict data at start.</summary>
    private static readonly object StartLock = new();

    private readonly WebApplicationFactory<Program> _factory;

    public ApiFixture() : this(null)
    {
    }

    internal ApiFixture(Dictionary<string, string?>? settings, string environment = "Test", Action<IWebHostBuilder>? configure = null)
    {
        var all = new Dictionary<string, string?>
        {
            ["ASPNETCORE_ENVIRONMENT"] = environment,
            ["ConnectionStrings:Default"] = ConnectionString,
            ["ALDENO:Testing:TestAuth:IncludePlayerId"] = "true",
            ["Telegram:BotToken"] = "42:TEST",
            ["Telegram:BaseUrl"] = StubUrl,
            ["Firebase:BaseUrl"] = StubUrl,
            ["Firebase:ProjectId"] = "aldeno-test",
            ["Rttf:BaseUrl"] = StubUrl,
            ["Images:Folder"] = Path.Combine(MailDirectory, "images"),
            ["Smtp:PickupDirectory"] = MailDirectory,
            ["Places:BaseUrl"] = StubUrl,
        };
        foreach (var (key, value) in settings ?? new())
        {
            all[key] = value;
        }

        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseEnvironment(environment);
            foreach (var (key, value) in all)
            {
                builder.UseSetting(key, value);
            }
            configure?.Invoke(builder);
        });
        // Starting the host creates the tables before a test seeds them.
        lock (StartLock)
        {
            _ = _factory.Server;
        }
    }

    public IServiceProvider Services => _factory.Services;

    /// <summary>A client that is signed in as the player, with the given roles.</summary>
    public HttpClient Client(int? playerId = null, params string[] roles)
    {
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        if (playerId != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Test", playerId.ToString());
            client.DefaultRequestHeaders.Add("X-Test-Roles", string.Join(',', roles));
        }
        return client;
    }

    /// <summary>A client of the program with the given options (e.g. an https address, so secure cookies come back).</summary>
    public HttpClient CreateClient(WebApplicationFactoryClientOptions options) => _factory.CreateClient(options);

    /// <summary>A context on the test database, for seeding and checking data.</summary>
    public static AldenoDbContext Db() => AldenoDbContext.Create(ConnectionString);

    public void Dispose()
    {
        _factory.Dispose();
        if (Directory.Exists(MailDirectory))
        {
            Directory.Delete(MailDirectory, true);
        }
    }
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture>
{
}
