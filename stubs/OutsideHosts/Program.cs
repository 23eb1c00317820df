// Stand-in for the Telegram Bot API, Firebase Cloud Messaging, Google sign-in (Google.cs), the RTTF site (Rttf.cs), the map services' short links (Places.cs) and a peer API instance's live-refresh, used in development and tests; not a real implementation.
// Every call received is kept in memory and can be read back with GET /sent (?host=telegram|fcm|peer|...) and cleared with DELETE /sent.
using System.Text.Json;
using System.Text.Json.Nodes;

// Besides the call log, the Telegram and FCM handlers keep only counters and build each reply from
// the request itself, so unknown chats, users and messages are accepted where the real services
// would answer an error.
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5081");
var app = builder.Build();
var log = new CallLog();
Telegram.DataDir = app.Environment.ContentRootPath;

// ---- recorded calls ----
app.MapGet("/sent", (string? host) => Results.Json(log.All(host)));
app.MapDelete("/sent", () => { log.Clear(); return Results.NoContent(); });

// ---- Telegram Bot API: {baseUrl}/bot{token}/{method} ----
app.MapMethods("/{botToken:regex(^bot.*$)}/{method}", ["GET", "POST"], async (HttpRequest req, string botToken, string method) =>
{
    var token = botToken[3..];
    var body = await Body.Read(req);
    log.Add("telegram", method, token, body);
    // Any non-empty token is accepted, unlike Telegram, which answers 401 Unauthorized for a token
    // it did not issue.
    if (token.Length == 0) return Telegram.Error(401, "Unauthorized");
    return Telegram.Handle(method, token, body);
});

// ---- map services' short links: the place page each leads to (Places.cs, places.json) ----
app.MapGet("/places/{host}/{**path}", (HttpRequest req, string host, string? path) =>
{
    log.Add("places", "open", $"{host}/{path}", new JsonObject { ["accept_language"] = req.Headers.AcceptLanguage.ToString() });
    return Places.Page(req, host, path, app.Environment.ContentRootPath);
});

// ---- Firebase Cloud Messaging HTTP v1: /v1/projects/{project}/messages:send ----
var fcmCounter = 0L;
app.MapPost("/v1/projects/{project}/{action}", async (HttpRequest req, string project, string action) =>
{
    if (action != "messages:send") return Results.NotFound();
    var body = await Body.Read(req);
    // No Authorization header is checked, while FCM's v1 API refuses a send without a valid OAuth
    // 2.0 access token.
    log.Add("fcm", "send", project, body);
    var msg = body["message"] as JsonObject;
    // A device token and a notification title are required here, whereas FCM also accepts a topic
    // or condition as target and data-only messages.
    var error = msg is null ? "Invalid JSON payload received. Missing \"message\"."
        : string.IsNullOrEmpty(Body.Str(msg, "token")) ? "Recipient of the message is not set."
        : msg["notification"] is JsonObject n && !string.IsNullOrEmpty(Body.Str(n, "title")) ? null
        : "Notification title is missing.";
    if (error is not null)
        return Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = error, ["status"] = "INVALID_ARGUMENT" } }, statusCode: 400);
    return Results.Json(new JsonObject { ["name"] = $"projects/{project}/messages/{Interlocked.Increment(ref fcmCounter)}" });
});

// ---- Google OAuth sign-in: /google/authorize, /google/token, /google/userinfo (Google.cs) ----
Google.Map(app, log);

// ---- RTTF ratings site: /player/{id} (Rttf.cs) ----
app.MapGet("/player/{id:int}", (int id) => { log.Add("rttf", "player", id.ToString(), null); return Rttf.Profile(id); });

// ---- a peer API instance: POST /internal/live-refresh (the tournament live fan-out) ----
app.MapPost("/internal/live-refresh", async (HttpRequest req) =>
{
    log.Add("peer", "live-refresh", req.Headers["X-Internal-Key"].ToString(), await Body.Read(req));
    return Results.Ok();
});

app.Run();

record Call(string Host, string Method, string Token, JsonNode? Body, DateTime At);

class CallLog
{
    readonly List<Call> calls = [];
    public void Add(string host, string method, string token, JsonNode? body) { lock (calls) calls.Add(new(host, method, token, body?.DeepClone(), DateTime.UtcNow)); }
    public Call[] All(string? host) { lock (calls) return calls.Where(c => host is null || c.Host == host).ToArray(); }
    public void Clear() { lock (calls) calls.Clear(); }
}

static class Body
{
    // JSON body, form/multipart fields, or query string, all turned into one JSON object.
    public static async Task<JsonObject> Read(HttpRequest req)
    {
        var obj = new JsonObject();
        foreach (var (k, v) in req.Query) obj[k] = v.ToString();
        if (req.HasFormContentType)
        {
            var form = await req.ReadFormAsync();
            foreach (var (k, v) in form) obj[k] = v.ToString();
            foreach (var f in form.Files)
                obj[f.Name] = new JsonObject { ["file_name"] = f.FileName, ["content_type"] = f.ContentType, ["length"] = f.Length };
            foreach (var (k, v) in form) // Telegram.Bot sends "photo":"attach://0" plus a file part named "0"
                if (v.ToString() is var s && s.StartsWith("attach://") && obj[s[9..]] is JsonObject file) obj[k] = file.DeepClone();
            return obj;
        }
        var text = await new StreamReader(req.Body).ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return obj;
        try
        {
            if (JsonNode.Parse(text) is not JsonObject json) return obj;
            foreach (var (k, v) in obj) json[k] ??= v?.DeepClone();
            return json;
        }
        catch (JsonException) { obj["_raw"] = text; return obj; }
    }

    public static string? Str(JsonObject o, string key) => o[key] switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonNode n => n.ToJsonString(),
        null => null,
    };
}

static class Telegram
{
    static long messageId;
    public static string DataDir = ".";

    // The forum topics of each chat, from forum-topics.json beside the program.
    static bool HasTopic(string chatId, long topic) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, "forum-topics.json")))?[chatId] is JsonArray topics
        && topics.Any(t => (long?)t == topic);
    public static IResult Error(int code, string description) =>
        Results.Json(new JsonObject { ["ok"] = false, ["error_code"] = code, ["description"] = description }, statusCode: code);
    static IResult Ok(JsonNode? result) => Results.Json(new JsonObject { ["ok"] = true, ["result"] = result });

    static long BotId(string token) => long.TryParse(token.Split(':')[0], out var id) ? id : 1;
    static JsonObject BotUser(string token) => new() { ["id"] = BotId(token), ["is_bot"] = true, ["first_name"] = "Bot", ["username"] = "stand_in_bot" };
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string ChatType(long id) => id < 0 ? "supergroup" : "private";

    // chat_id is a number, or "@username" (mapped to a stable negative id).
    static JsonObject Chat(string chatId)
    {
        if (long.TryParse(chatId, out var id)) return new() { ["id"] = id, ["type"] = ChatType(id) };
        var name = chatId.TrimStart('@');
        var hash = name.Aggregate(17L, (h, c) => (h * 31 + c) % 1_000_000_000_000);
        return new() { ["id"] = -hash, ["type"] = ChatType(-hash), ["username"] = name };
    }

    static JsonObject Message(string token, JsonObject body, long id)
    {
        var m = new JsonObject
        {
            ["message_id"] = id, ["date"] = Now, ["chat"] = Chat(Body.Str(body, "chat_id") ?? "0"),
            ["from"] = new JsonObject { ["id"] = BotId(token), ["is_bot"] = true, ["first_name"] = "Bot" },
        };
        if (Body.Str(body, "text") is { } text) m["text"] = text;
        if (Body.Str(body, "caption") is { } caption) m["caption"] = caption;
        if (body["reply_markup"] is JsonObject markup) m["reply_markup"] = markup.DeepClone();
        return m;
    }

    static string FileId() => Guid.NewGuid().ToString("N");

    public static IResult Handle(string method, string token, JsonObject body)
    {
        string? Get(string k) => Body.Str(body, k);
        long Num(string k) => long.TryParse(Get(k), out var n) ? n : 0;
        switch (method)
        {
            case "getMe": return Ok(BotUser(token));
            case "sendMessage":
                if (string.IsNullOrEmpty(Get("chat_id")) || string.IsNullOrEmpty(Get("text"))) return Error(400, "Bad Request: chat_id/text is empty");
                return Ok(Message(token, body, Interlocked.Increment(ref messageId)));
            case "sendPhoto" or "sendDocument":
                // These succeed without any photo or document field, where Telegram answers 400;
                // the single photo size is fixed at 800x600.
                if (string.IsNullOrEmpty(Get("chat_id"))) return Error(400, "Bad Request: chat_id is empty");
                var m = Message(token, body, Interlocked.Increment(ref messageId));
                if (method == "sendPhoto") m["photo"] = new JsonArray(new JsonObject { ["file_id"] = FileId(), ["file_unique_id"] = FileId()[..16], ["width"] = 800, ["height"] = 600 });
                else m["document"] = new JsonObject { ["file_id"] = FileId(), ["file_unique_id"] = FileId()[..16], ["file_name"] = (body["document"] as JsonObject)?["file_name"]?.GetValue<string>() };
                return Ok(m);
            case "editMessageText":
                if (string.IsNullOrEmpty(Get("text"))) return Error(400, "Bad Request: text is empty");
                if (Get("inline_message_id") is not null) return Ok(true);
                // Any message_id is echoed back without a lookup, while Telegram answers 400 for a
                // message that does not exist.
                return Ok(Message(token, body, Num("message_id")));
            case "getChat":
                var chat = Chat(Get("chat_id") ?? "0");
                chat["title"] = $"Chat {chat["id"]}";
                return Ok(chat);
            case "getChatMember":
                return Ok(new JsonObject { ["status"] = "member", ["user"] = new JsonObject { ["id"] = Num("user_id"), ["is_bot"] = false, ["first_name"] = $"User {Num("user_id")}" } });
            case "createChatInviteLink" or "exportChatInviteLink":
                var link = $"https://t.me/+{Convert.ToBase64String(Guid.NewGuid().ToByteArray())[..16].Replace('/', '_').Replace('+', '-')}";
                if (method == "exportChatInviteLink") return Ok(link);
                var invite = new JsonObject { ["invite_link"] = link, ["creator"] = BotUser(token), ["creates_join_request"] = false, ["is_primary"] = false, ["is_revoked"] = false };
                foreach (var k in new[] { "name", "expire_date", "member_limit" }) if (body[k] is { } v) invite[k] = v.DeepClone();
                return Ok(invite);
            case "sendChatAction":
                if (string.IsNullOrEmpty(Get("chat_id")) || string.IsNullOrEmpty(Get("action"))) return Error(400, "Bad Request: chat_id/action is empty");
                if (Get("message_thread_id") is { } thread && !HasTopic(Get("chat_id")!, Num("message_thread_id"))) return Error(400, "Bad Request: message thread not found");
                return Ok(true);
            // Any other method, even an unknown one, answers ok true, while Telegram answers 404
            // Not Found for a method it lacks.
            default: return Ok(true);
        }
    }
}
