/*
 * Counts errors per IP address in the process-wide memory cache, keyed by the formatted address;
 * an address is blocked once its count passes 10, entries expire 15 minutes after the last
 * increment, and clearing drops the count at once.
 */
using System;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using SOLRITRA.Core.Common;

namespace SOLRITRA.Core.Http
{
    public class IPBlocker
    {
        #region Functions

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasExceededErrors(string ipAddress)
        {
            string cacheKey = String.Format("BLOCK-IP[{0}]", ipAddress);
            // The test is more than 10, so the 11th recorded error is the first that blocks.
            return Converter.ToInteger(MemoryCache.Default.Get(cacheKey), 0) > 10;
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.Synchronized)]
        public static int IncreaseErrors(string ipAddress)
        {
            string cacheKey = String.Format("BLOCK-IP[{0}]", ipAddress);
            int getNumber = Converter.ToInteger(MemoryCache.Default.Get(cacheKey), 0);
            getNumber++;

            // Removing before adding restarts the 15-minute window, since Add leaves an existing
            // entry in place.
            MemoryCache.Default.Remove(cacheKey);
            MemoryCache.Default.Add(new CacheItem(cacheKey, getNumber), new CacheItemPolicy()
            {
                Priority = CacheItemPriority.NotRemovable,
                AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(15)
            });

            return getNumber;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearErrors(string ipAddress)
        {
            string cacheKey = String.Format("BLOCK-IP[{0}]", ipAddress);
            MemoryCache.Default.Remove(cacheKey);
        }

        #endregion
    }
}
