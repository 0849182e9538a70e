/*
 * Helpers over string-keyed object dictionaries: a copy with uppercased keys, a shallow copy, and
 * a hash built from the values alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriTia.Dictionary;

public static class DictionaryExtensions
{
    public static Dictionary<string, object> GetUppercaseKeysDict(this IDictionary<string, object> entity)
    {
        var toUpperKeyDictionary = new Dictionary<string, object>(entity.Count);

        foreach (var (key, val) in entity)
        {
            // Keys that differ only by case collapse into one entry, and the one enumerated last
            // wins.
            toUpperKeyDictionary[key.ToUpper()] = val;
        }

        return toUpperKeyDictionary;
    }
    
    public static IDictionary<string, object> CloneShallowCopy(this IDictionary<string, object> original)
    {
        var ret = new Dictionary<string, object>();
        foreach (KeyValuePair<string, object> entry in original)
        {
            ret.Add(entry.Key, entry.Value);
        }
        return ret;
    }

    /// <summary>
    /// Keys are ignored and values are hashed in enumeration order, so {a:1, b:2} and {x:1, y:2}
    /// hash equally.
    /// </summary>
    public static int GetHashCodeForValues(this IDictionary<string, object> entity)
    {
        object[] values = entity.Values.ToArray();

        HashCode hash = new();

        for (int i = 0; i < values.Length; i++)
            hash.Add(values[i]);

        return hash.ToHashCode();
    }
}
