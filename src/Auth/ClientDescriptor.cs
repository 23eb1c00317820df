using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Auth;

/// <summary>
/// What a sign-in arrived from: which app, which version of it, and what it says about the
/// device it runs on. Captured once per sign-in — on an API request or at the start of an
/// external-provider round trip — and carried into the session that outlives the request.
/// </summary>
public sealed record ClientDescriptor
{
    /// <summary>The app identifier header the native clients send on every API request.</summary>
    public const string AppHeader = "X-Client-App";

    /// <summary>The app version header the native clients send on every API request.</summary>
    public const string VersionHeader = "X-Client-Version";

    private static readonly JsonSerializerOptions DeviceJsonOptions = new()
    {
        // Keep non-ASCII and HTML-sensitive characters as they are instead of escaping them.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Upper bound in characters for free-text fields (user agent, device data); longer values are
    /// cut, not rejected.
    /// </summary>
    internal const int MaxTextLength = 512;
    /// <summary>
    /// A parsed version whose canonical text exceeds this is dropped, so stored versions stay
    /// short.
    /// </summary>
    internal const int MaxVersionLength = 20;

    private const string AppItem = "aldeno.client_app";
    private const string VersionItem = "aldeno.client_version";
    private const string DeviceItem = "aldeno.client_info";
    private const string LegacyWebPrefix = "ALDENO Web/";

    /// <summary>Which ALDENO client app, e.g. Android or iOS. Null when the client was too old to say.</summary>
    public ClientApp? App { get; init; }

    /// <summary>The app's version, requests' x.y.z form. Null unless we recognise it.</summary>
    public string? AppVersion { get; init; }

    /// <summary>What the app says about the device it's running on, usually JSON.</summary>
    public string? Device { get; init; }

    /// <summary>The User-Agent header at sign-in time.</summary>
    public string? UserAgent { get; init; }

    /// <summary>The client's IP address at sign-in time.</summary>
    public string? IpAddress { get; init; }

    /// <summary>
    /// Read from an API request. An explicitly passed <paramref name="clientApp"/> or
    /// <paramref name="clientVersion"/> wins, then the <see cref="AppHeader"/> and
    /// <see cref="VersionHeader"/> headers, then what <paramref name="clientInfo"/> says; the
    /// device data comes from <paramref name="clientInfo"/>. Fields that can't be parsed are
    /// left empty rather than failing the request.
    /// </summary>
    public static ClientDescriptor FromRequest(HttpRequest request, string? ipAddress, string? clientInfo = null, string? clientApp = null, string? clientVersion = null)
    {
        // An absent or empty User-Agent becomes null through Truncate rather than an empty string.
        var userAgent = Truncate(request.Headers.UserAgent.ToString());
        var info = ParseClientInfo(clientInfo, userAgent);
        return new ClientDescriptor
        {
            App = ParseApp(clientApp) ?? ParseApp(request.Headers[AppHeader]) ?? info.app,
            AppVersion = ParseVersion(clientVersion) ?? ParseVersion(request.Headers[VersionHeader]) ?? info.appVersion,
            Device = info.device,
            UserAgent = userAgent,
            IpAddress = ipAddress,
        };
    }

    /// <summary>Read back off the properties set by <see cref="StashInto"/> once the IdP has round-tripped.</summary>
    public static ClientDescriptor? FromExternalSignIn(AuthenticationProperties? properties, HttpRequest request, string? ipAddress) => new()
    {
        App = ParseApp(properties?.GetString(AppItem)),
        AppVersion = properties?.GetString(VersionItem),
        Device = properties?.GetString(DeviceItem),
        UserAgent = Truncate(request.Headers.UserAgent.ToString()),
        IpAddress = ipAddress,
    };

    /// <summary>
    /// Carried across the external IdP round trip on the authentication properties; the requests
    /// arriving back are top-level browser navigations and carry none of the API headers.
    /// </summary>
    public void StashInto(AuthenticationProperties properties)
    {
        // Stored as the enum name so ParseApp can read it back; a null App is stored as null.
        properties.SetString(AppItem, App?.ToString());
        properties.SetString(VersionItem, AppVersion);
        properties.SetString(DeviceItem, Device);
    }

    /// <summary>
    /// For a rotation: what the request says about its own client stands, and what the session
    /// being replaced knew stays for anything the request doesn't speak to — a request that
    /// doesn't say which app it comes from cannot make a previously known platform unknown again.
    /// </summary>
    public static ClientDescriptor ForRotation(ClientDescriptor? current, PlayerSessionModel previous) => new()
    {
        App = current?.App ?? previous.ClientApp,
        AppVersion = current?.AppVersion ?? previous.AppVersion,
        Device = current?.Device ?? previous.ClientInfo,
        UserAgent = current?.UserAgent ?? previous.UserAgent,
        IpAddress = current?.IpAddress ?? previous.IpAddress,
    };

    /// <summary>Matches <see cref="ClientApp"/>'s names case-insensitively — platform identifiers travel as free text.</summary>
    internal static ClientApp? ParseApp(string? value)
    {
        // Whitespace around the header value is ignored; an unknown or null value yields null
        // because FirstOrDefault over nullable enums returns null.
        value = value?.Trim();
        return Enum.GetValues<ClientApp>()
            .Cast<ClientApp?>()
            .FirstOrDefault(app => string.Equals(app.ToString(), value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the canonical form from System.Version, so " 1.02.3 " becomes "1.2.3"; a single
    /// number with no dot fails to parse and gives null.
    /// </summary>
    internal static string? ParseVersion(string? value) =>
        Version.TryParse(value?.Trim(), out var version) && version.ToString() is { Length: <= MaxVersionLength } text
            ? text
            : null;

    /// <summary>
    /// The three formats client info arrives in: legacy web (prefix followed by the version),
    /// the native clients' JSON, and anything else — stored as received, truncated.
    /// </summary>
    private static (ClientApp? app, string? appVersion, string? device) ParseClientInfo(string? clientInfo, string? userAgent)
    {
        if (string.IsNullOrWhiteSpace(clientInfo))
        {
            // All three parts come back null, so FromRequest falls through to whatever the headers
            // said.
            return default;
        }
        if (clientInfo.StartsWith(LegacyWebPrefix, StringComparison.Ordinal))
        {
            // The legacy prefix does not name the platform, so it is guessed from the User-Agent:
            // browsers start with "Mozilla/", Android's HTTP stack with "Dalvik/".
            ClientApp? app = userAgent is not null
                ? userAgent.StartsWith("Mozilla/", StringComparison.Ordinal) ? ClientApp.Browser
                : userAgent.StartsWith("Dalvik/", StringComparison.Ordinal) ? ClientApp.Android
                : null
                : null;
            // The text after the prefix is the version, e.g. "ALDENO Web/2.4.1" gives "2.4.1";
            // no device data is kept for this format.
            return (app, ParseVersion(clientInfo[LegacyWebPrefix.Length..]), null);
        }
        if (ParseDeviceJson(clientInfo) is { } device)
        {
            // Only these exact, case-sensitive platform names are recognised; any other or
            // non-string Platform leaves the app unknown.
            ClientApp? app = device["Platform"] is JsonValue platform && platform.TryGetValue(out string? name)
                ? name switch
                {
                    "Android" => ClientApp.Android,
                    "iOS" => ClientApp.iOS,
                    "WinUI" => ClientApp.Windows,
                    _ => null,
                }
                : null;
            // Re-serialised after the device name has been removed, so the stored device data
            // never holds "Name".
            return (app, null, Truncate(device.ToJsonString(DeviceJsonOptions)));
        }
        // Neither legacy nor a JSON object: kept verbatim, only cut to MaxTextLength.
        return (null, null, Truncate(clientInfo));
    }

    /// <summary>
    /// The device info with its "Name" property removed; anything that isn't a JSON object
    /// comes back unchanged.
    /// </summary>
    public static string? WithoutDeviceName(string? deviceInfo)
    {
        if (deviceInfo is null || ParseDeviceJson(deviceInfo) is not { } device)
        {
            return deviceInfo;
        }
        // Re-serialised, so even an object without "Name" can differ in whitespace from the input.
        return device.ToJsonString(DeviceJsonOptions);
    }

    private static JsonObject? ParseDeviceJson(string value)
    {
        try
        {
            // A payload with duplicate keys is not treated as JSON.
            if (JsonNode.Parse(value, null, new JsonDocumentOptions { AllowDuplicateProperties = false }) is not JsonObject device)
            {
                // Valid JSON that is an array or scalar counts as not device JSON.
                return null;
            }
            // Removed here so every caller gets the object without the name.
            device.Remove("Name");
            return device;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null and empty both give null; e.g. a 600-character value keeps its first 512 characters.
    /// </summary>
    private static string? Truncate(string? value) => string.IsNullOrEmpty(value) ? null : value[..Math.Min(value.Length, MaxTextLength)];
}
