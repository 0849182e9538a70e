/*
 * Extension methods on IAsyncGrundlagen that store richer types through the two supported column
 * kinds by turning them into int or string. Booleans become 1/0, dates become round-trip "o"
 * strings, pairs become "a/b", GUIDs and TimeSpans use ToString, and objects become JSON. Reads
 * that take a default go through the ReadAsync overload that writes the default on a missing key,
 * so the first read stores it. The Try variants return null instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TalriTia.Database.Grundlagen;

public static class GrundlagenTypesExtensions
{
    public static async Task WriteDateTimeAsync(this IAsyncGrundlagen grundlagen, GrundlagenKey key, DateTime? value)
    {
        // A null date is stored as an empty string, which TryReadDateTimeAsync fails to parse and
        // returns as null.
        await grundlagen.WriteAsync(key, value?.ToString("o") ?? "");
    }
    public static async Task WriteAsync<T1, T2>(this IAsyncGrundlagen grundlagen, GrundlagenKey key, (T1 T1, T2 T2)? value)
    {
        // For example (3, "x") is stored as "3/x" and null as "".
        await grundlagen.WriteAsync(key, (!value.HasValue)?"":$"{value.Value.T1}/{value.Value.T2}");
    }
    
    public static async Task WriteAsync(this IAsyncGrundlagen grundlagen, GrundlagenKey key, bool value)
    {
        await grundlagen.WriteAsync(key, value?1:0);
    }
    
    public static async Task<bool> ReadBoolAsync(this IAsyncGrundlagen grundlagen, GrundlagenKey key, bool defaultIfNotExists)
    {
        // Any nonzero stored int reads as true; a missing key stores 1 or 0 from the default.
        return await grundlagen.ReadAsync(key, defaultIfNotExists?1:0) != 0;
    }
    
    public static Task WriteBoolAsync(this IAsyncGrundlagen grundlagen, GrundlagenKey key, bool value) => grundlagen.WriteAsync(key, value?1:0);
    
    public static async Task WriteGuidAsync(this IAsyncGrundlagen grundlagen, GrundlagenKey key, Guid value)
    {
        await grundlagen.WriteAsync(key, value.ToString());
    }
    
    public static async Task<Guid> ReadGuidAsync(this IAsyncGrundlagen grundlagen, GrundlagenKey key, Guid defaultIfNotExists)
    {
        // Unparseable stored text yields Guid.Empty, not the given default.
        return Guid.TryParse(await grundlagen.ReadAsync(key, defaultIfNotExists.ToString()), out var guid) ? guid : Guid.Empty;
    }

    public static async Task<DateTime?> TryReadDateTimeAsync(this IAsyncGrundlagen grundlagen, GrundlagenKey key)
    {
        return DateTime.TryParse(await grundlagen.TryReadAsync<string>(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var resDateTime) ? resDateTime : null;
    }
    public static async Task<(T1 T1, T2 T2)?> TryReadAsync<T1, T2>(this IAsyncGrundlagen grundlagen, GrundlagenKey key)
    {
        var str = await grundlagen.TryReadAsync<string>(key);
        // Null when the key is missing or SQLite reported an error.
        if (str == null) return null;
        var parts = str.Split("/");
        // For example "3/x" with T1 int gives (3, "x"). A component containing "/" produces more
        // than two parts and returns null; a failed conversion throws.
        return parts.Length != 2 ? null : new ValueTuple<T1, T2>((T1)Convert.ChangeType(parts[0],typeof(T1)), (T2)Convert.ChangeType(parts[1],typeof(T2)));
    }
    public static async Task<T?> TryReadObjectAsync<T>(this IAsyncGrundlagen grundlagen, GrundlagenKey key)
    {
        return JsonConvert.DeserializeObject<T?>((await grundlagen.TryReadAsync<string>(key))??"");
    }
    public static async Task<T> ReadObjectAsync<T>(this IAsyncGrundlagen grundlagen, GrundlagenKey key, T defaultIfNotExists)
    {
        var txt = await grundlagen.ReadAsync(key, JsonConvert.SerializeObject(defaultIfNotExists));
        // Stored text "null" or empty text deserializes to null and is rejected here.
        return JsonConvert.DeserializeObject<T>(txt??"") 
               ?? throw new InvalidDataException("seems this Key already contained some information that is not valid: " + txt);
    }

    public static Task WriteObjectAsync<T>(this IAsyncGrundlagen grundlagen, GrundlagenKey key, T obj)
    {
        var json = JsonConvert.SerializeObject(obj, Formatting.None);
        return grundlagen.WriteAsync(key, json);
    }

    public static async Task<TimeSpan> ReadTimeSpanAsync(this IAsyncGrundlagen grundlagen, GrundlagenKey key, TimeSpan defaultIfNotExists) 
        => TimeSpan.Parse(await grundlagen.ReadAsync(key, defaultIfNotExists.ToString()), DateTimeFormatInfo.CurrentInfo);

    public static Task WriteTimeSpanAsync(this IAsyncGrundlagen grundlagen, GrundlagenKey key, TimeSpan value)
        => grundlagen.WriteAsync(key, value.ToString());
}
