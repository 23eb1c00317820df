using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ALDENO.PushNotifications;

public enum PushType
{
    General = 0,
    Game = 1,
    Message = 2,
    Tournament = 3,
}

public interface IFcmNotificationService
{
    /// <summary>Sends a notification to one device and returns the id that Firebase gives the message.</summary>
    Task<string> SendNotificationAsync(string token, string title, string body, PushType pushType);
}

/// <summary>Sends Firebase Cloud Messaging v1 messages to the endpoint of the "Firebase" settings.</summary>
public class FcmNotificationService(HttpClient http, IConfiguration configuration) : IFcmNotificationService
{
    public async Task<string> SendNotificationAsync(string token, string title, string body, PushType pushType)
    {
        var section = configuration.GetSection("Firebase");
        var url = $"{section["BaseUrl"]?.TrimEnd('/')}/v1/projects/{section["ProjectId"]}/messages:send";
        var message = new
        {
            message = new
            {
                token,
                notification = new { title, body },
                data = new Dictionary<string, string> { ["pushType"] = pushType.ToString() },
            }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(message) };
        if (section["AccessToken"] is { Length: > 0 } accessToken)
        {
            request.Headers.Authorization = new("Bearer", accessToken);
        }

        using var response = await http.SendAsync(request);
        var answer = await response.Content.ReadFromJsonAsync<JsonObject>();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"FCM refused the message: {answer?["error"]?["message"]}", null, response.StatusCode);
        }
        return (string)answer!["name"]!;
    }
}

public static class FirebaseExtensions
{
    public static IServiceCollection ConfigureFirebaseSdk(this IServiceCollection services)
    {
        services.AddHttpClient<IFcmNotificationService, FcmNotificationService>();
        return services;
    }
}
