// Stand-in for the maker's string extensions (Gemstone.StringExtensions), which no registry serves.

namespace Gemstone.StringExtensions;

/// <summary>
/// String helpers.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// Parses <c>key=value; key=value</c> into a dictionary whose keys ignore case; each part is split on
    /// its first '=', empty parts are skipped and the last duplicate wins. A value in braces, such as
    /// <c>key={a=1; b=2}</c>, may hold delimiters and is given without its outer braces.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValuePairs(this string value, char parameterDelimiter = ';')
    {
        Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);
        int depth = 0, start = 0;

        for (int i = 0; i <= value.Length; i++)
        {
            char c = i < value.Length ? value[i] : parameterDelimiter;

            if (c == '{')
                depth++;
            else if (c == '}')
                depth--;
            else if (c == parameterDelimiter && depth == 0)
            {
                string part = value[start..i];
                int index = part.IndexOf('=');
                start = i + 1;

                if (index <= 0)
                    continue;

                string pairValue = part[(index + 1)..].Trim();

                if (pairValue.StartsWith('{') && pairValue.EndsWith('}'))
                    pairValue = pairValue[1..^1];

                pairs[part[..index].Trim()] = pairValue;
            }
        }

        return pairs;
    }

    /// <summary>
    /// Joins the pairs back into <c>key=value; key=value</c>.
    /// </summary>
    public static string JoinKeyValuePairs(this IDictionary<string, string> pairs) =>
        string.Join("; ", pairs.Select(pair => $"{pair.Key}={pair.Value}"));

    /// <summary>
    /// Gives the index of the first character at or after <paramref name="startIndex"/> that is not one
    /// of <paramref name="characters"/>; -1 when there is none, also when the start is at or past the end.
    /// </summary>
    public static int IndexOfNot(this string value, char[] characters, int startIndex)
    {
        if (startIndex >= value.Length)
            return -1;

        return value.AsSpan(startIndex).IndexOfAnyExcept(characters) is var index and >= 0 ? startIndex + index : -1;
    }

    /// <summary>
    /// Gives the string ending with <paramref name="endChar"/>, appending it when missing.
    /// </summary>
    public static string EnsureEnd(this string value, char endChar) =>
        value.EndsWith(endChar) ? value : value + endChar;
}
