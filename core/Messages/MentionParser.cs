using System.Text.RegularExpressions;

namespace ALDENO.Messages;

/// <summary>Reads the @[id:Name] mention tokens of a chat message.</summary>
public static partial class MentionParser
{
    [GeneratedRegex(@"@\[(\d+):[^\]]*\]")]
    private static partial Regex Token();

    /// <summary>The player ids of the tokens, in their order in the content.</summary>
    public static IEnumerable<int> Parse(string content) =>
        Token().Matches(content).Select(m => int.TryParse(m.Groups[1].Value, out var id) ? id : 0).Where(id => id > 0);
}
