// Stand-in for the maker's collection extensions (Gemstone.Collections.CollectionExtensions), which
// no registry serves.

namespace Gemstone.Collections.CollectionExtensions;

/// <summary>
/// Collection helpers.
/// </summary>
public static class CollectionExtensions
{
    /// <summary>
    /// Gives the value under the key, adding the one made by <paramref name="valueFactory"/> when there is none.
    /// </summary>
    public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
    {
        if (!dictionary.TryGetValue(key, out TValue? value))
            dictionary.Add(key, value = valueFactory(key));

        return value;
    }
}
