using System.Text.Json.Serialization;
using ALDENO.Types;
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests;

public class EmailPreferencesRequest
{
    /// <summary>
    /// The per-topic delta, as the page sends it.
    /// </summary>
    internal IReadOnlyDictionary<NotificationTopic, bool> ToChanges()
    {
        // Only the listed topics appear, so omitted topics are left out of the change set. If a
        // topic is repeated, the last entry wins.
        var dict = new Dictionary<NotificationTopic, bool>();
        foreach (var t in Topics)
            dict[t.Topic] = t.Enabled;

        return dict;
    }

    [Required]
    public List<EmailTopicToggle> Topics { get; set; } = [];
}

/// <summary>
/// The same delta body, with a token instead of a signed-in caller.
/// </summary>
public class EmailPreferencesByTokenRequest : EmailPreferencesRequest
{
    /// <summary>
    /// Inherits Topics and ToChanges, so the token path applies the same delta.
    /// </summary>
    [Required]
    public string Token { get; set; } = string.Empty;
}

public class EmailTopicToggle
{
    /// <summary>
    /// JsonRequired makes a missing field fail deserialization instead of silently becoming the
    /// enum's default.
    /// </summary>
    [Required]
    [JsonRequired]
    public NotificationTopic Topic { get; set; }

    /// <summary>
    /// Without JsonRequired, an omitted Enabled would read as false and switch the topic off.
    /// </summary>
    [Required]
    [JsonRequired]
    public bool Enabled { get; set; }
}
