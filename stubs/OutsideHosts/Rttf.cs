// Stand-in for the RTTF ratings site (rttf.ru): serves the profile page /player/{id} built from rttf-profiles.json beside
// this file. A profile with a "status" answers that HTTP status instead (429 with its "retryAfter" seconds); an unknown id
// answers 404.
using System.Net;
using System.Text.Json.Nodes;

static class Rttf
{
    public static IResult Profile(int id)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rttf-profiles.json")))!;
        var profile = data["profiles"]!.AsArray().OfType<JsonObject>().FirstOrDefault(p => (int?)p["id"] == id);
        if (profile is null) return Results.Content("<html><body><h1>404 Not Found</h1></body></html>", "text/html", statusCode: 404);
        if ((int?)profile["status"] is { } status)
        {
            return new StatusWithRetry(status, (int?)profile["retryAfter"]);
        }

        string Text(string key) => WebUtility.HtmlEncode(profile[key]?.ToString() ?? "");
        var ratings = (profile["ratings"] as JsonObject ?? [])
            .Select(r => $"<tr><th>{WebUtility.HtmlEncode(r.Key)}</th><td data-hand=\"{WebUtility.HtmlEncode(r.Key)}\">{r.Value}</td></tr>");
        var html = $"""
            <!DOCTYPE html><html><head><title>{Text("name")}</title></head><body>
            <div class="player-card">
            {(profile["name"] is null ? "" : $"<h1 class=\"player-name\">{Text("name")}</h1>")}
            {(profile["city"] is null ? "" : $"<span class=\"player-city\">{Text("city")}</span>")}
            {(profile["born"] is null ? "" : $"<span class=\"player-born\">{Text("born")}</span>")}
            <table class="ratings">{string.Concat(ratings)}</table>
            </div></body></html>
            """;
        return Results.Content(html, "text/html");
    }

    sealed class StatusWithRetry(int status, int? retryAfter) : IResult
    {
        public Task ExecuteAsync(HttpContext context)
        {
            context.Response.StatusCode = status;
            if (retryAfter is { } seconds) context.Response.Headers.RetryAfter = seconds.ToString();
            return Task.CompletedTask;
        }
    }
}
