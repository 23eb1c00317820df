namespace ALDENO.Configuration;

/// <summary>The RTTF ratings site, bound from the "Rttf" configuration section.</summary>
public class RttfConfiguration
{
    /// <summary>The path of profile pages (<c>/player/{id}</c>); also the key of the shared request throttle.</summary>
    public static string Route => "player";

    public string BaseUrl { get; set; } = "https://rttf.ru";
}
