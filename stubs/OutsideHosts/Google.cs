// Stand-in for Google's OAuth 2.0 sign-in servers (authorization, token and user-information endpoints), used in
// development and tests; not a real implementation. Users come from google-users.json beside this file; a login_hint
// that is no user there but an e-mail address signs in as a new user of that address. Photos are served from google-photo.png.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static class Google
{
    record Grant(JsonObject User, string RedirectUri, string? Challenge);

    static readonly ConcurrentDictionary<string, Grant> Codes = new();
    static readonly ConcurrentDictionary<string, JsonObject> AccessTokens = new();

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    static string Sha256Url(string text) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(text))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static JsonObject? FindUser(string dataFile, string? hint)
    {
        var users = JsonNode.Parse(File.ReadAllText(dataFile))!.AsArray().OfType<JsonObject>().ToList();
        if (string.IsNullOrEmpty(hint)) return users.FirstOrDefault()?.DeepClone().AsObject();
        if (users.FirstOrDefault(u => string.Equals((string?)u["email"], hint, StringComparison.OrdinalIgnoreCase)) is { } known)
            return known.DeepClone().AsObject();
        if (!hint.Contains('@')) return null;
        var id = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(hint.ToLowerInvariant()))) % 1_000_000_000_000_000;
        return new JsonObject { ["id"] = id.ToString(), ["email"] = hint, ["name"] = hint.Split('@')[0], ["picture"] = "/google/photo/default.png" };
    }

    public static void Map(WebApplication app, CallLog log)
    {
        var dataFile = Path.Combine(app.Environment.ContentRootPath, "google-users.json");
        var photoFile = Path.Combine(app.Environment.ContentRootPath, "google-photo.png");

        // The account chooser: the user is the one named by login_hint (else the first of the data file).
        app.MapGet("/google/authorize", (HttpRequest req, string client_id, string redirect_uri, string? state, string? login_hint,
            string? code_challenge) =>
        {
            log.Add("google", "authorize", client_id, new JsonObject { ["redirect_uri"] = redirect_uri, ["login_hint"] = login_hint });
            if (FindUser(dataFile, login_hint) is not { } user) return Results.BadRequest("No such Google account.");
            var code = NewToken();
            Codes[code] = new Grant(user, redirect_uri, code_challenge);
            var back = redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + $"code={code}&state={Uri.EscapeDataString(state ?? "")}";
            return Results.Redirect(back);
        });

        app.MapPost("/google/token", async (HttpRequest req) =>
        {
            var body = await Body.Read(req);
            log.Add("google", "token", Body.Str(body, "client_id") ?? "", body);
            var code = Body.Str(body, "code") ?? "";
            // The client_id and client_secret are not checked, unlike Google, which refuses an
            // unknown client or a wrong secret with invalid_client.
            if (!Codes.TryRemove(code, out var grant) || grant.RedirectUri != Body.Str(body, "redirect_uri")
                || (grant.Challenge is not null && Sha256Url(Body.Str(body, "code_verifier") ?? "") != grant.Challenge))
                return Results.Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Bad Request" }, statusCode: 400);
            var accessToken = NewToken();
            // Access tokens live until the process ends, although the reply says expires_in 3599;
            // Google's expire after that time.
            AccessTokens[accessToken] = grant.User;
            return Results.Json(new JsonObject
            {
                ["access_token"] = accessToken, ["token_type"] = "Bearer", ["expires_in"] = 3599, ["scope"] = "openid profile email",
            });
        });

        app.MapGet("/google/userinfo", (HttpRequest req) =>
        {
            var token = req.Headers.Authorization.ToString().Replace("Bearer ", "");
            log.Add("google", "userinfo", token, null);
            if (!AccessTokens.TryGetValue(token, out var user))
                return Results.Json(new JsonObject { ["error"] = "invalid_token" }, statusCode: 401);
            var info = user.DeepClone().AsObject();
            info["sub"] = (string?)info["id"];
            info["verified_email"] = true;
            if ((string?)info["picture"] is { } picture && picture.StartsWith('/')) info["picture"] = $"{req.Scheme}://{req.Host}{picture}";
            return Results.Json(info);
        });

        app.MapGet("/google/photo/{name}", (string name) => Results.File(File.ReadAllBytes(photoFile), "image/png"));
    }
}
