using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace DravoVo.Utils
{
    /// <summary>
    /// Used to be able to manipulate an observable collection in a multithreaded environment.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable]
    public class ConcurrentObservableCollection<T> : ConcurrentObservableBase<T>, IList<T>, ICollection<T>, IList
    {
        public ConcurrentObservableCollection() { }

        public ConcurrentObservableCollection(IEnumerable<T> enumerable) : base(enumerable) { }

        /// <summary>
        /// Return the index of the supplied item
        /// </summary>
        public int IndexOf(T item) => DoBaseRead(() => this.ReadCollection.IndexOf(item));

        /// <summary>
        /// Insert an item at the specified index into the collection
        /// </summary>
        /// <param name="index">The zero based index</param>
        /// <param name="item">The item to insert</param>
        public void Insert(int index, T item)
        {
            DoBaseWrite(() => WriteCollection.Insert(index, item));
        }

        /// <summary>
        /// Remove an item at the specified index from the collection
        /// </summary>
        /// <param name="index"></param>
        public void RemoveAt(int index)
        {
            DoBaseWrite(() => WriteCollection.RemoveAt(index));
        }

        /// <summary>
        /// Returns the item on the specified index 
        /// </summary>
        public T this[int index]
        {
            get => DoBaseRead(() => ReadCollection[index]);
            set => DoBaseWrite(() => WriteCollection[index] = value);
        }

        /// <summary>
        /// Adds an item at the end of the collection
        /// </summary>
        /// <param name="item"></param>
        public void Add(T item)
        {
            DoBaseWrite(() => WriteCollection.Add(item));
        }

        /// <summary>
        /// Adds all items from an IEnumarable into the collections
        /// </summary>
        /// <param name="items"></param>
        public void AddRange(IEnumerable<T> items)
        {
            // A null sequence is ignored and no write is taken. Otherwise all items are added
            // inside one write.
            if (items == null) return;
            DoBaseWrite(() =>
            {
                foreach (var x in items)
                    WriteCollection.Add(x);
            });
        }

        /// <summary>
        /// Add new item or update an existing one in the collection
        /// </summary>
        /// <param name="item"></param>
        public void AddOrUpdate(T item)
        {
            // Remove then Add moves an existing equal item to the end. An item not yet present is
            // simply appended.
            DoBaseWrite(() =>
            {
                this.WriteCollection.Remove(item);
                this.WriteCollection.Add(item);
            });
        }

        /// <summary>
        /// Update the collection with a new one, use this instead of doing Clear & AddRange. Depending on the mode,
        /// items missing from the new collection are removed, matching items are updated and new items are added.
        /// Returns true if anything changed.
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="findFunction"></param>
        public bool UpdateWithRange(IEnumerable<T> collection, Func<T, T, bool> findFunction = null, UpdateRangeMode mode = UpdateRangeMode.All)
        {
            bool returnValue = false;
            // A null collection empties the list and reports a change only if it held items.
            if (collection == null)
            {
                returnValue = this.Count > 0;
                this.Clear();
            }
            else
            {
                // The default match is object.Equals. The find function is always called with the
                // current item first and the new item second.
                if (findFunction == null) findFunction = (x, y) => object.Equals(x, y);
                // The passes run in the order Delete, Update, Insert, all inside one write. Items
                // dropped first are not updated, and items appended last are not compared against
                // themselves in the update pass.
                DoBaseWrite(() =>
                {
                    // The mode is a set of flags, so any combination of the three passes can run.
                    if ((mode & UpdateRangeMode.Delete) != 0)
                    {
                        // Walks backwards so that removing an item does not shift the items still
                        // to be visited.
                        for (int i = this.WriteCollection.Count - 1; i >= 0; i--)
                        {
                            var currentItem = this.WriteCollection[i];
                            if (!collection.Where(newItem => findFunction(currentItem, newItem)).Any())
                            {
                                if (this.WriteCollection.Remove(currentItem))
                                    returnValue = true;
                            }
                        }
                    }

                    if ((mode & UpdateRangeMode.Update) != 0)
                    {
                        for (int i = 0; i <= this.WriteCollection.Count - 1; i++)
                        {
                            var currentItem = this.WriteCollection[i];
                            var item = collection.FirstOrDefault(newItem => findFunction(currentItem, newItem));
                            // Only matched items are passed to CopyPropertiesFrom, and its result
                            // decides whether this counts as a change.
                            if (item != null)
                            {
                                if (currentItem.CopyPropertiesFrom(item)) returnValue = true;
                            }
                        }
                    }

                    if ((mode & UpdateRangeMode.Insert) != 0)
                    {
                        // The incoming collection is enumerated again for Count and for every
                        // ElementAt, so it should give the same items each time.
                        for (int i = 0; i <= collection.Count() - 1; i++)
                        {
                            var newItem = collection.ElementAt(i);
                            // The check includes items appended earlier in this loop, so an
                            // incoming item matching one already appended is not added twice.
                            if (!WriteCollection.Where(currentItem => findFunction(currentItem, newItem)).Any())
                            {
                                WriteCollection.Add(newItem);
                                returnValue = true;
                            }
                        }
                    }
                });
            }
            return returnValue;
        }

        /// <summary>
        /// Clear the collection
        /// </summary>
        public void Clear()
        {
            // The clearing itself happens in the base class, so no extra action is passed.
            DoBaseClear(() => { });
        }

        /// <summary>
        /// Search the read collection is it contains the item
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Contains(T item) => DoBaseRead(() => ReadCollection.Contains(item));

        /// <summary>
        /// Copies the read collection into the array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            DoBaseRead(() =>
            {
                if (array.Count() < ReadCollection.Count)
                {
                    Console.Out.WriteLine("ConcurrentObservableCollection attempting to copy into wrong sized array (array.Count < ReadCollection.Count)");
                    return;
                }
                ReadCollection.CopyTo(array, arrayIndex);
            });
        }

        /// <summary>
        /// Returns the current count of the read collection
        /// </summary>
        public int Count => DoBaseRead(() => ReadCollection.Count);

        /// <summary>
        /// Returns True if the collection is readonly
        /// </summary>
        public bool IsReadOnly => DoBaseRead(() => ((ICollection<T>)ReadCollection).IsReadOnly);

        /// <summary>
        /// Remove an item from the collection
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Remove(T item) => DoBaseWrite(() => WriteCollection.Remove(item));

        void ICollection.CopyTo(Array array, int index)
        {
            DoBaseRead(() => (((ICollection)ReadCollection)).CopyTo(array, index));
        }

        bool ICollection.IsSynchronized => DoBaseRead(() => (((ICollection)ReadCollection)).IsSynchronized);

        object ICollection.SyncRoot => DoBaseRead(() => (((ICollection)ReadCollection)).SyncRoot);

        int IList.Add(object value)
        {
            return DoBaseWrite(() => ((IList)WriteCollection).Add(value));
        }

        bool IList.Contains(object value)
        {
            return DoBaseRead(() => ((IList)ReadCollection).Contains(value));
        }

        int IList.IndexOf(object value)
        {
            return DoBaseRead(() => ((IList)ReadCollection).IndexOf(value));
        }

        void IList.Insert(int index, object value)
        {
            DoBaseWrite(() => (((IList)WriteCollection)).Insert(index, value));
        }

        bool IList.IsFixedSize => DoBaseRead(() => (((IList)ReadCollection)).IsFixedSize);

        bool IList.IsReadOnly => DoBaseRead(() => (((IList)ReadCollection)).IsReadOnly);

        void IList.Remove(object value)
        {
            DoBaseWrite(() => (((IList)WriteCollection)).Remove(value));
        }

        void IList.RemoveAt(int index)
        {
            DoBaseWrite(() => (((IList)WriteCollection)).RemoveAt(index));
        }

        object IList.this[int index]
        {
            get => DoBaseRead(() => (((IList)ReadCollection)[index]));
            set => DoBaseWrite(() => ((IList)WriteCollection)[index] = value);
        }




        public void Sort<CKey>(Func<T, CKey> keySelector, ListSortDirection direction)
        {
            DoBaseWrite(() =>
            {

                List<T> sortedItems;

                switch (direction)
                {
                    case ListSortDirection.Ascending:
                        sortedItems = this.WriteCollection.OrderBy(keySelector).ToList();
                        break;

                    // Any direction other than Ascending sorts descending.
                    default:
                        sortedItems = this.WriteCollection.OrderByDescending(keySelector).ToList();
                        break;
                }

                ApplySort(sortedItems);

            });
        }

        /// <summary>
        /// Sorts ascending by key using the supplied comparer, then applies the same in-place moves
        /// as the other overload.
        /// </summary>
        public void Sort<TKey>(Func<T, TKey> keySelector, IComparer<TKey> comparer)
        {
            DoBaseWrite(() =>
            {

                List<T> sortedItems = this.WriteCollection.OrderBy(keySelector, comparer).ToList();

                ApplySort(sortedItems);

            });
        }

        /// <summary>
        /// Moves each item to its sorted position in target order, so after item k is placed,
        /// positions 0 to k already match the sorted list. Example: [c,a,b] sorted to [a,b,c]: a
        /// moves from 1 to 0 giving [a,c,b], b moves from 2 to 1 giving [a,b,c], and c is already
        /// at 2.
        /// </summary>
        private void ApplySort(List<T> sortedItems)
        {
            for (int newIndex = 0; newIndex < sortedItems.Count; newIndex++)
            {
                T item = sortedItems[newIndex];
                int oldIndex = -1;
                for (int j = newIndex; j < this.WriteCollection.Count; j++)
                {
                    if (EqualityComparer<T>.Default.Equals(this.WriteCollection[j], item))
                    {
                        oldIndex = j;
                        break;
                    }
                }
                if (oldIndex != newIndex)
                {
                    // A move is done as a RemoveAt followed by an Insert at the target index.
                    if (oldIndex >= 0)
                    {
                        this.WriteCollection.RemoveAt(oldIndex);
                    }
                    this.WriteCollection.Insert(newIndex, item);
                }
            }
        }
    }
}
