/*
 * Adds LINQ-style helpers for any sequence: running an action on each element, cutting a sequence
 * into fixed-size lazy chunks, and keeping the first element seen for each key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SOLRITRA.Core.Extensions
{
    public static class IEnumerableExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T element in source)
                action(element);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<IEnumerable<T>> Chunk<T>(this IEnumerable<T> source, int chunksize)
        {
            // Each pass yields a Take over what remains, then advances the source with Skip, so 5
            // items with size 2 give chunks of 2, 2 and 1.
            while (source.Any())
            {
                yield return source.Take(chunksize);
                source = source.Skip(chunksize);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector,
            IEqualityComparer<TKey> comparer = null)
        {
            // A null comparer means the default equality for the key type is used.
            HashSet<TKey> knownKeys = comparer == null ? new HashSet<TKey>() : new HashSet<TKey>(comparer);
            foreach (T element in source)
            {
                if (knownKeys.Add(keySelector(element)))
                    yield return element;
            }
        }
    }
}
