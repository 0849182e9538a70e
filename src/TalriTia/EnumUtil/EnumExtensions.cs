/*
 * Tests whether a struct value equals any of the listed values.
 */
using System.Linq;

namespace TalriTia.EnumUtil;

public static class EnumExtensions
{
    public static bool In<T>(this T val, params T[] values) where T : struct
    {
        return values.Contains(val);
    }
}
