/*
 * Caches int, long and string values in three per-type dictionaries in front of an optional
 * IGrundlagen backend. Reads that use the buffer try the matching dictionary first; on a miss they
 * read the backend and store the result, so later reads of that key return the cached value.
 * Writes always update the buffer first and then pass the value on to the backend if one exists,
 * so without a backend values live only in memory. Reads through the buffer, and every write,
 * reject any other type with NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalriTia.Database.Grundlagen;

public class GrundlagenBuffer : IGrundlagen, IAsyncGrundlagen
{
    /// <summary>
    /// Null when the parameterless constructor is used; every access to the backend checks for this
    /// first.
    /// </summary>
    private readonly IGrundlagen _grundlagen;

    /// <summary>
    /// One dictionary per supported type, chosen by T, so one key name can hold separate int, long
    /// and string values at once.
    /// </summary>
    private readonly Dictionary<GrundlagenKey, int> _bufferInt = new();
    private readonly Dictionary<GrundlagenKey, long> _bufferLong = new();
    private readonly Dictionary<GrundlagenKey, string> _bufferStr = new();

    public GrundlagenBuffer(IGrundlagen grundlagenInstance)
    {
        _grundlagen = grundlagenInstance;
    }

    /// <summary>
    /// Used for client only!
    /// All writes are saved in the buffer, however no writes to the database are done actually
    /// So this instance can only be used for writes only
    /// This is used for client side version only
    /// </summary>
    public GrundlagenBuffer()
    {
    }
    
    /// <summary>
    /// Read a key from the buffer or from the database
    /// </summary>
    public T Read<T>(GrundlagenKey key, bool useBufferIfPossible = true)
    {
        if (useBufferIfPossible)
        {
            return GetFromBufferOrGrundlagen<T>(key);
        }
            
        // This path reads the backend directly and does not store the result in the buffer.
        if (_grundlagen == null)
        {
            throw new NotImplementedException("Cannot read without buffer if not db backend is configured");
        }
            
        return _grundlagen.Read<T>(key);
    }
    
    public async Task<T> ReadAsync<T>(GrundlagenKey key, bool useBufferIfPossible = true)
    {
        if (useBufferIfPossible)
        {
            return await GetFromBufferOrGrundlagenAsync<T>(key);
        }
            
        if (_grundlagen == null)
        {
            throw new NotImplementedException("Cannot read without buffer if not db backend is configured");
        }

        return await _grundlagen.ReadAsync<T>(key);
    }
    
    /// <summary>
    /// Tries to read the key, if it is not available, it will return default 
    /// </summary>
    public T TryRead<T>(GrundlagenKey key, bool useBufferIfPossible = true)
    {
        // Only a missing key becomes default; an unsupported T still throws. Example: TryRead<int>
        // with no backend, for a key never written, returns 0.
        try
        {
            return Read<T>(key, useBufferIfPossible);
        }
        catch (KeyNotFoundException)
        {
            return default;
        }
    }
    
    /// <summary>
    /// Tries to read the key, if it is not available, it will return default
    /// </summary>
    public async Task<T> TryReadAsync<T>(GrundlagenKey key, bool useBufferIfPossible = true)
    {
        try
        {
            return await ReadAsync<T>(key, useBufferIfPossible);
        }
        catch (KeyNotFoundException)
        {
            return default;
        }
    }

    /// <summary>
    /// Writes the key into the database or the buffer
    /// </summary>
    public T Write<T>(GrundlagenKey Key, T Value)
    {
        WriteBufferAndGrundlagen(Key, Value);
        return Value;
    }
    
    /// <summary>
    /// Writes the key into the database or the buffer
    /// </summary>
    public async Task<T> WriteAsync<T>(GrundlagenKey Key, T Value)
    {
        await WriteBufferAndGrundlagenAsync(Key, Value);
        return Value;
    }

    private async Task<T> GetFromBufferOrGrundlagenAsync<T>(GrundlagenKey keyName)
    {
        try
        {
            // The dictionary indexer throws KeyNotFoundException on a miss, and that exception
            // drives the fallback to the backend.
            return GetFromBuffer<T>(keyName);
        }
        catch (KeyNotFoundException)
        {
            if (_grundlagen != null)
            {
                T val = await _grundlagen.ReadAsync<T>(keyName);
                // Caching the backend value means later buffered reads of this key never reach the
                // backend again.
                WriteBuffer(keyName, val);
                return val;
            }
            
            // With no backend the miss propagates, which TryRead turns into default.
            throw;
        }
    }
    
    private T GetFromBufferOrGrundlagen<T>(GrundlagenKey keyName)
    {
        try
        {
            // Same fallback as the async version, but using the synchronous backend read.
            return GetFromBuffer<T>(keyName);
        }
        catch (KeyNotFoundException)
        {
            if (_grundlagen != null)
            {
                T val = _grundlagen.Read<T>(keyName);
                WriteBuffer(keyName, val);
                return val;
            }
            
            throw;
        }
    }

    private T GetFromBuffer<T>(GrundlagenKey keyName)
    {
        // The type match is exact, so a type such as int? falls through to the exception;
        // ChangeType to the same type only boxes the value so it can be cast to T.
        if (typeof(T) == typeof(int))
        {
            return (T) Convert.ChangeType(_bufferInt[keyName], typeof(T));
        }
        
        if (typeof(T) == typeof(long))
        {
            return (T) Convert.ChangeType(_bufferLong[keyName], typeof(T));
        }
        
        if (typeof(T) == typeof(string))
        {
            return (T) Convert.ChangeType(_bufferStr[keyName], typeof(T));
        }
        
        throw new NotImplementedException($"Provided Type {typeof(T)} cannot be handled");
    }
    
    private void WriteBufferAndGrundlagen<T>(GrundlagenKey keyName, T value)
    {
        // The buffer is updated before the backend, so if the backend write throws, the buffer
        // already holds the new value.
        WriteBuffer(keyName, value);
        _grundlagen?.Write(keyName, value);
    }
    
    private async Task WriteBufferAndGrundlagenAsync<T>(GrundlagenKey keyName, T value)
    {
        WriteBuffer(keyName, value);
        
        if (_grundlagen is not null)
        {
            await _grundlagen.WriteAsync(keyName, value);
        }
    }

    private void WriteBuffer<T>(GrundlagenKey keyName, T value)
    {
        if (typeof(T) == typeof(int))
        {
            // ContainsKey and Add give the same overwrite-or-insert result as the indexer
            // assignments in the long and string branches.
            int convertedValue = (int) Convert.ChangeType(value, typeof(T));

            if (_bufferInt.ContainsKey(keyName))
            {
                _bufferInt[keyName] = convertedValue;
            }
            else
            {
                _bufferInt.Add(keyName, convertedValue);
            }
            
            return;
        }
        
        if (typeof(T) == typeof(long))
        {
            _bufferLong[keyName] = (long) Convert.ChangeType(value, typeof(T));
            return;
        }
        
        if (typeof(T) == typeof(string))
        {
            _bufferStr[keyName] = (string) Convert.ChangeType(value, typeof(T));
            return;
        }
        
        // Thrown before the backend is touched, so an unsupported type is never written anywhere.
        throw new NotImplementedException($"Provided Type {typeof(T)} cannot be handled");
    }
}
