/*
 * Synchronous counterpart of the async store contract, together with the type-to-column mapping
 * that implementations use to pick IntValue or TxtValue.
 */
using System;
using System.Collections.Generic;
#pragma warning disable CS1998

namespace TalriTia.Database.Grundlagen
{
    public interface IGrundlagen:IAsyncGrundlagen
    {
        T Write<T>(GrundlagenKey Key, T Value);

        T? TryRead<T>(GrundlagenKey key, bool useBufferIfPossible = true);
        T  Read<T>(GrundlagenKey key, bool useBufferIfPossible = true);

        /// <summary>
        /// Any type other than int, long, bool or string throws, which is why the extension methods
        /// turn GUIDs, dates and objects into strings first.
        /// </summary>
        protected static string GetGrundlagenType(Type T)
        {
            if(T == typeof(int) || T == typeof(long) || T == typeof(bool))return "IntValue";
            if(T == typeof(string))return "TxtValue";
            throw new NotImplementedException($"Provided Type {T} cannot be handled");
        }
        /// <summary>
        /// Blocking version of the read-or-initialise overload: on a missing key it writes the
        /// default and returns it.
        /// </summary>
        public T Read<T>(GrundlagenKey key, T defaultIfNotExists, bool useBufferIfPossible = true)
        {
            try
            {
                return Read<T>( key, useBufferIfPossible); 
            }
            catch (KeyNotFoundException)
            {
                Write(key, defaultIfNotExists);
                return defaultIfNotExists;
            }
        }
    }
}
