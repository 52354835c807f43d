/*
 * Implements a hash dictionary with open addressing and linear probing, in which Add, Set and
 * Remove hold every lock in _bucketLocks while TryGetValue and the enumerator read the volatile
 * _buckets array without taking locks. Each slot is an Entry whose State is Empty, Occupied or
 * Removed, and removed keys leave a tombstone so that later probes keep walking past them. When an
 * insert finds no usable slot, the table doubles and every Occupied entry is rehashed into the new
 * array, which then replaces _buckets in a single assignment. Set first tries to update an
 * existing key in place and, failing that, releases the locks and calls Add.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Concurrency
{
internal class ThreadSafeDictionary<TKey,TValue> : IEnumerable<KeyValuePair<TKey,TValue>>, IEnumerable {
    private static readonly EqualityComparer<TKey> ObjectEqualityComparer;
    /// <summary>
    /// Shared tombstone that Remove copies into a slot, so lookups keep probing past a deleted key
    /// instead of stopping there.
    /// </summary>
    private static readonly Entry RemovedEntry;
    private volatile Entry[] _buckets;
    private SyncLock _bucketLocks;
    public ThreadSafeDictionary(int concurrencyLevel) {
        if (concurrencyLevel < 1) {
            throw new ArgumentOutOfRangeException("concurrencyLevel", "concurrencyLevel must be positive.");
        }
        // A new array holds default(Entry) values, and since Empty is 0 every slot starts out
        // Empty.
        this._buckets=new Entry[concurrencyLevel];
    }
    static ThreadSafeDictionary() {
        ObjectEqualityComparer=EqualityComparer<TKey>.Default;
        RemovedEntry=new Entry{
            Key=default(TKey),
            Value=default(TValue),
            State=EntryState.Removed,
        };
    }
    public void Add(TKey key,TValue value) {
        try {
            this._bucketLocks.AcquireAllLocks();
            // A false result means the probe went all the way around the table, so the table is
            // doubled once and the insert is repeated on the new array.
            if (!TryAddInternal(this._buckets,key,value)) {
                this.GrowTable();
                TryAddInternal(this._buckets,key,value);
            }
        } finally {
            this._bucketLocks.ReleaseAllLocks();
        }
    }
    private void GrowTable() {
        // Only Occupied entries are reinserted, so tombstones are dropped. For example, 4 slots
        // become 8 and each key lands at its hash modulo 8.
        Entry[] array=new Entry[this._buckets.Length * 2];
        for (int i=0; i < this._buckets.Length; i++) {
            Entry bucket=this._buckets[i];
            if (bucket.State==EntryState.Occupied) {
                TryAddInternal(array,bucket.Key,bucket.Value);
            }
        }
        // The replacement is published only after it is fully filled, so a lock-free reader sees
        // either the old array or the complete new one.
        this._buckets=array;
    }
    private static bool TryAddInternal(Entry[] buckets,TKey key,TValue value) {
        // Masking with int.MaxValue clears the sign bit so the modulo is never negative. For
        // example, a hash of -5 becomes 2147483643, which gives slot 3 in an 8-slot table.
        int start=(key.GetHashCode()&int.MaxValue)%buckets.Length;
        int index=start;
        int removed=-1;
        bool added=false;
        do {
            Entry bucket=buckets[index];
            // Records the first tombstone on the probe path so the key can go there if the key
            // turns out to be absent.
            if (bucket.State==EntryState.Removed && removed<0) {
                removed=index;
            } else if (bucket.State==EntryState.Empty || (bucket.State==EntryState.Occupied && ObjectEqualityComparer.Equals(key,bucket.Key))) {
                // Reaching Empty proves the key is not further along the run, so the earlier
                // tombstone is reused and the run stays short.
                if (bucket.State==EntryState.Empty && removed>=0) {
                    index=removed;
                }
                buckets[index]=new Entry{
                    Key=key,
                    Value=value,
                    State=EntryState.Occupied,
                };
                added=true;
                break;
            }
            index=(index+1)%buckets.Length;
        } while (index!=start);
        // This is false only when a full cycle finds neither an Empty slot nor a matching key,
        // even if a Removed slot was seen.
        return added;
    }
    /// <summary>
    /// Sets the value that is associated with the specified key, or adds the key if it is not present.
    /// </summary>
    /// <param name="key">The key that identifies the value to be set.</param>
    /// <param name="value">The value to set.</param>
    public void Set(TKey key,TValue value) {
        Entry[] buckets;
        bool found=false;
        try {
            this._bucketLocks.AcquireAllLocks();
            // The scan repeats whenever _buckets was replaced while it ran, so the key is looked
            // up in the current array.
            do {
                buckets=this._buckets;
                int start=(key.GetHashCode()&int.MaxValue)%buckets.Length;
                int index=start;
                do {
                    Entry bucket=buckets[index];
                    if (bucket.State==EntryState.Occupied && ObjectEqualityComparer.Equals(key,bucket.Key)) {
                        buckets[index]=new Entry{
                            Key=key,
                            Value=value,
                            State=EntryState.Occupied,
                        };
                        found=true;
                        break;
                    }
                    index=(index+1)%buckets.Length;
                } while (index!=start);
            } while (buckets!=this._buckets);
        } finally {
            this._bucketLocks.ReleaseAllLocks();
        }
        // Runs after the locks are released, and Add acquires them again for the insert.
        if (!found) {
            this.Add(key,value);
        }
    }
    private bool TryGetEntry(TKey key,out Entry entry) {
        entry=default(Entry);
        Entry[] buckets=this._buckets;
        int start=(key.GetHashCode()&int.MaxValue)%buckets.Length;
        int index=start;
        do {
            Entry bucket=buckets[index];
            // An Empty slot ends the search, because inserts never place a key past an Empty slot
            // on its probe path.
            if (bucket.State==EntryState.Empty) {
                return false;
            }
            // Tombstones and other keys are skipped. With no Empty slot, the loop stops after
            // visiting every slot once.
            if (bucket.State==EntryState.Removed || !ObjectEqualityComparer.Equals(key,bucket.Key)) {
                index=(index+1)%buckets.Length;
            } else {
                entry=bucket;
                return true;
            }
        } while (index!=start);
        return false;
    }
    public bool TryGetValue(TKey key,out TValue value) {
        Entry entry;
        if (this.TryGetEntry(key,out entry)) {
            value=entry.Value;
            return true;
        }
        value=default(TValue);
        return false;
    }
    /// <summary>
    /// Removes the specified key from the dictionary.
    /// </summary>
    /// <param name="key">The key of the element to remove.</param>
    public void Remove(TKey key) {
        try {
            this._bucketLocks.AcquireAllLocks();
            Entry[] buckets=this._buckets;
            int start=(key.GetHashCode()&int.MaxValue)%buckets.Length;
            int index=start;
            do {
                Entry bucket=buckets[index];
                if (bucket.State==EntryState.Empty) {
                    return;
                }
                if (bucket.State==EntryState.Removed || !ObjectEqualityComparer.Equals(key,bucket.Key)) {
                    index=(index+1)%buckets.Length;
                } else {
                    // After the tombstone is written, the loop reads the same slot again, sees
                    // Removed and moves on, so probing goes on until it reaches an Empty slot or
                    // completes a full cycle.
                    buckets[index]=RemovedEntry;
                }
            } while (index!=start);
        } finally {
            this._bucketLocks.ReleaseAllLocks();
        }
    }
    // Returns an enumerator that iterates through the dictionary.
    // Never throws System.InvalidOperationException if elements are added, replaced or removed in the collection.
    /// <returns> A System.Collections.IEnumerator for the dictionary. </returns>
    IEnumerator IEnumerable.GetEnumerator() {
        return new Enumerator(this);
    }
    // Returns an enumerator that iterates through the bucket array.
    // Never throws System.InvalidOperationException if elements are added, replaced or removed in the collection.
    /// <returns> A System.Collections.Generic.IEnumerator`1 for the dictionary. </returns>
    IEnumerator<KeyValuePair<TKey,TValue>> IEnumerable<KeyValuePair<TKey,TValue>>.GetEnumerator() {
        return new Enumerator(this);
    }
    public Enumerator GetPairs() {
        return new Enumerator(this);
    }
    /// <summary>
    /// Holds no version number and reads _buckets again on each MoveNext, so changes made during
    /// enumeration never stop it. If the table grows, the same index continues in the new array.
    /// </summary>
    public struct Enumerator : IEnumerator<KeyValuePair<TKey,TValue>>, IEnumerator, IDisposable {
        private readonly ThreadSafeDictionary<TKey,TValue> _dictionary;
        private int _index;
        private KeyValuePair<TKey,TValue> _current;
        public Enumerator(ThreadSafeDictionary<TKey,TValue> dictionary) {
            this._dictionary=dictionary;
            // Starts at -1 so the first MoveNext moves to slot 0.
            this._index=-1;
            this._current=default(KeyValuePair<TKey,TValue>);
        }
        object IEnumerator.Current {
            get {
                return this._current;
            }
        }
        public KeyValuePair<TKey,TValue> Current {
            get {
                return this._current;
            }
        }
        public void Dispose() {
        }
        public bool MoveNext() {
            Entry bucket;
            do {
                this._index++;
                if (this._dictionary._buckets.Length <= this._index) {
                    return false;
                }
                bucket=this._dictionary._buckets[this._index];
            } while (bucket.State!=EntryState.Occupied);
            this._current=new KeyValuePair<TKey,TValue>(bucket.Key,bucket.Value);
            return true;
        }
        public void Reset() {
            this._index=-1;
        }
    }
    private struct Entry {
        public TKey Key;
        public TValue Value;
        public EntryState State;
    }
    private enum EntryState {
        Empty=0,
        Occupied=1,
        Removed=2,
    }
}
}
