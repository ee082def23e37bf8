// Stand-in for the maker's string extensions (Gemstone.StringExtensions), which no registry serves.

namespace Gemstone.StringExtensions;

/// <summary>
/// String helpers.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Parses <c>key=value; key=value</c> into a dictionary whose keys ignore case; each part is split on
    /// its first '=', empty parts are skipped and the last duplicate wins.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValuePairs(this string value, char parameterDelimiter = ';')
    {
        Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);

        foreach (string part in value.Split(parameterDelimiter))
        {
            int index = part.IndexOf('=');

            if (index > 0)
                pairs[part[..index].Trim()] = part[(index + 1)..].Trim();
        }

        return pairs;
    }

    /// <summary>
    /// Joins the pairs back into <c>key=value; key=value</c>.
    /// </summary>
    public static string JoinKeyValuePairs(this IDictionary<string, string> pairs) =>
        string.Join("; ", pairs.Select(pair => $"{pair.Key}={pair.Value}"));
}
