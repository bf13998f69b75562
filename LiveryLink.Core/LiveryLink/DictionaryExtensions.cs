using System.Collections;

namespace LiveryLink;

public static class DictionaryExtensions
{
    /// <summary>
    /// Adds the value unless the key is already there, and returns what is stored under the key.
    /// </summary>
    public static object? GetOrAdd(this IDictionary dictionary, object key, object? value)
    {
        if (!dictionary.Contains(key))
        {
            dictionary.Add(key, value);
        }

        return dictionary[key];
    }
}
