/*
 * Wraps a caller's array as a fixed-size, read-only list that is reachable only through IList<T>,
 * IReadOnlyList<T> and the non-generic IList, because every member is implemented explicitly.
 * Reads, searches, enumeration and copying are forwarded to the array, and every mutating member,
 * including both indexer setters, throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace rallezo.Services;

// Adapter over an array of items that can be used to initialize
// a List<> without "hiding the internal array" paper cut scenarios
// exposed via the publicly visible IList<> and IReadOnlyList<>
internal sealed class ReadOnlyArrayAdapter<T>(T[] items) : IList<T>, IReadOnlyList<T>, IList
{
    /// <summary>
    /// The array is stored as given, not copied, so later writes to it by whoever owns it show
    /// through every interface view.
    /// </summary>
    readonly T[] _items = items;

    #region IEnumerable implementations

    IEnumerator IEnumerable.GetEnumerator()
    {
        return _items.GetEnumerator();
    }

    #endregion

    #region ICollection implementations

    /// <summary>
    /// All three Count properties report the array length, so the count is fixed for the adapter's
    /// lifetime.
    /// </summary>
    int ICollection.Count
    {
        get { return _items.Length; }
    }

    bool ICollection.IsSynchronized
    {
        get { return false; }
    }

    /// <summary>
    /// IsSynchronized reports false, and locking on SyncRoot locks on the adapter instance itself.
    /// </summary>
    object ICollection.SyncRoot
    {
        get { return this; }
    }

    /// <summary>
    /// Copying is forwarded to the array, so its own implementation enforces the index bounds and
    /// element type checks against the target array.
    /// </summary>
    void ICollection.CopyTo(Array array, int index)
    {
        ((ICollection)_items).CopyTo(array, index);
    }

    #endregion

    #region IList implementations

    object IList.this[int index]
    {
        get { return _items[index]; }
        // Writes throw even though the array would accept them, which keeps this view read-only
        // while IsReadOnly and IsFixedSize both report true.
        set { throw new NotSupportedException(); }
    }

    bool IList.IsFixedSize
    {
        get { return true; }
    }

    bool IList.IsReadOnly
    {
        get { return true; }
    }

    int IList.Add(object value)
    {
        throw new NotSupportedException();
    }

    void IList.Clear()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Searches use the array's IList implementation, which compares with Equals; a missing value
    /// gives false from Contains and -1 from IndexOf.
    /// </summary>
    bool IList.Contains(object value)
    {
        return ((IList)_items).Contains(value);
    }

    int IList.IndexOf(object value)
    {
        return ((IList)_items).IndexOf(value);
    }

    void IList.Insert(int index, object value)
    {
        throw new NotSupportedException();
    }

    void IList.Remove(object value)
    {
        throw new NotSupportedException();
    }

    void IList.RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    #endregion

    #region IEnumerable<T> implementations

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        return ((IEnumerable<T>)_items).GetEnumerator();
    }

    #endregion

    #region IReadOnlyCollection<T> implementations

    int IReadOnlyCollection<T>.Count
    {
        get { return _items.Length; }
    }

    #endregion

    #region IReadOnlyList<T> implementations

    T IReadOnlyList<T>.this[int index]
    {
        get { return _items[index]; }
    }

    #endregion

    #region ICollection<T> implementations

    int ICollection<T>.Count
    {
        get { return _items.Length; }
    }

    /// <summary>
    /// Reports true so generic callers that check IsReadOnly can avoid Add, Clear and Remove, all
    /// of which throw.
    /// </summary>
    bool ICollection<T>.IsReadOnly
    {
        get { return true; }
    }

    void ICollection<T>.Add(T item)
    {
        throw new NotSupportedException();
    }

    void ICollection<T>.Clear()
    {
        throw new NotSupportedException();
    }

    bool ICollection<T>.Contains(T item)
    {
        return ((ICollection<T>)_items).Contains(item);
    }

    void ICollection<T>.CopyTo(T[] array, int arrayIndex)
    {
        ((ICollection<T>)_items).CopyTo(array, arrayIndex);
    }

    bool ICollection<T>.Remove(T item)
    {
        throw new NotSupportedException();
    }

    #endregion

    #region IList<T> implementations

    T IList<T>.this[int index]
    {
        get { return _items[index]; }
        set { throw new NotSupportedException(); }
    }

    int IList<T>.IndexOf(T item)
    {
        return ((IList<T>)_items).IndexOf(item);
    }

    void IList<T>.Insert(int index, T item)
    {
        throw new NotSupportedException();
    }

    void IList<T>.RemoveAt(int index)
    {
        throw new NotSupportedException();
    }

    #endregion
}
