/*
 * Extension helpers that give any IDictionary the GetOrAdd, TryRemove and AddOrUpdate operations
 * known from ConcurrentDictionary. Each is built from a separate lookup followed by a mutation,
 * with no locking between the steps. The file also provides a read-only wrapper, a remove on
 * ConcurrentDictionary that needs both key and value to match, and a RemoveAll that works on any
 * ICollection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SOLRITRA.Core.Extensions
{
    public static class CollectionExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue value)
        {
            // Wrapping the ready value in a lambda reuses the factory overload, so the value is
            // stored only when the key is missing.
            return dict.GetOrAdd(key, () => value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TValue> addFunc)
        {
            // An existing entry wins and addFunc is never called, so a factory with side effects
            // runs only on a miss.
            if (dict.TryGetValue(key, out TValue value)) return value;

            value = addFunc();
            // Add is used rather than the indexer, so if addFunc itself inserted the same key, Add
            // throws instead of silently overwriting.
            dict.Add(key, value);
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryRemove<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, out TValue value)
        {
            // A missing key yields default(TValue) and false and leaves the dictionary unchanged;
            // a present key is read and then removed in two further steps.
            if (!dict.ContainsKey(key))
            {
                value = default(TValue);
                return false;
            }

            value = dict[key];
            dict.Remove(key);
            return true;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TValue AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, Func<TKey, TValue> addFunc, Func<TKey, TValue, TValue> updateFunc)
        {
            // On a hit, the old entry is removed before updateFunc runs and the new value is added
            // after it. For example, with {a:1} and (k,v)=>v+1 the call returns 2 and leaves
            // {a:2}.
            if (dict.TryGetValue(key, out var oldValue))
            {
                dict.Remove(key);
                var updateRet = updateFunc(key, oldValue);
                dict.Add(key, updateRet);
                return updateRet;
            }

            // The add factory receives the key, so it can derive the initial value from it.
            var addRet = addFunc(key);
            dict.Add(key, addRet);
            return addRet;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TValue AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue addValue, Func<TKey, TValue, TValue> updateFunc)
        {
            if (dict.TryGetValue(key, out var oldValue))
            {
                dict.Remove(key);
                var updateRet = updateFunc(key, oldValue);
                dict.Add(key, updateRet);
                return updateRet;
            }

            // On a miss, addValue is stored as given and updateFunc is not invoked.
            dict.Add(key, addValue);
            return addValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ReadOnlyDictionary<TKey, TValue> AsReadOnlyDictionary<TKey, TValue>(this IDictionary<TKey, TValue> dict)
        {
            // ReadOnlyDictionary wraps rather than copies, so later changes to dict show through
            // the returned view.
            return new ReadOnlyDictionary<TKey, TValue>(dict);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryRemoveConditionally<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException(nameof(dictionary));
            }

            // Through ICollection<KeyValuePair>.Remove the entry is removed only when the key
            // exists and its current value equals value under the default equality comparer;
            // otherwise the call returns false.
            var item = new KeyValuePair<TKey, TValue>(key, value);
            return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
        }

        /// <summary>
        /// Remove items from the collection were the collection implements ICollection<T>
        /// </summary>
        /// <typeparam name="T">The type of items in the collection</typeparam>
        /// <param name="collection">This ICollection<T></param>
        /// <param name="predicate">The predicate used to select the items to remove</param>
        /// <returns>The count of items removed</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int RemoveAll<T>(this ICollection<T> collection, Func<T, bool> predicate)
        {
            //if its a list we can use its batch RemoveAll
            if (collection is List<T> list)
            {
                // The lambda adapts Func<T,bool> to the Predicate<T> that List.RemoveAll expects.
                return list.RemoveAll(x => predicate(x));
            }

            //otherwise do a manual select and remove
            int count = 0;
            // ToList snapshots the matches first, so removing items does not modify the sequence
            // being enumerated. The count grows once per snapshot match, whatever Remove returns.
            foreach (var item in collection.Where(predicate).ToList())
            {
                collection.Remove(item);
                count++;
            }
            return count;
        }
    }
}
