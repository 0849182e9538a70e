/*
 * Asynchronous contract for the keyed value store: a write, a read that throws
 * KeyNotFoundException on a missing key, a try-read, and a default-implemented read that creates
 * missing entries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalriTia.Database.Grundlagen
{
    public interface IAsyncGrundlagen
    {
    
        Task<T> WriteAsync<T>(GrundlagenKey Key, T Value);

        Task<T?> TryReadAsync<T>(GrundlagenKey key, bool useBufferIfPossible = true);
        Task<T>  ReadAsync<T>(GrundlagenKey key, bool useBufferIfPossible = true);

        /// <summary>
        /// Only KeyNotFoundException triggers writing the default; other exceptions propagate
        /// unchanged.
        /// </summary>
        async Task<T> ReadAsync<T>(GrundlagenKey key, T defaultIfNotExists, bool useBufferIfPossible = true)
        {
            try
            {
                return await ReadAsync<T>(key, useBufferIfPossible);
            }
            catch (KeyNotFoundException)
            {

                await WriteAsync<T>(key, defaultIfNotExists);
                return defaultIfNotExists;
            }
        }
    }
}
