// Stand-in for FishNet: SyncDictionary<TKey, TValue>, raising OnChange(op, key, value, asServer) per change as
// described in SyncBase; a client starting late hears the entries as Adds.
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Serializing;

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// Complete is never raised in this stub, because no change passes it. FishNet raises Complete
    /// once the changes received together have all been applied.
    /// </summary>
    public enum SyncDictionaryOperation : byte { Add = 0, Clear = 1, Remove = 2, Set = 3, Complete = 4 }

    public partial class SyncDictionary<TKey, TValue> : SyncBase, IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        public delegate void SyncDictionaryChanged(SyncDictionaryOperation op, TKey key, TValue value, bool asServer);
        public event SyncDictionaryChanged OnChange;

        readonly Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();
        readonly List<(SyncDictionaryOperation op, TKey key, TValue value)> _serverPending = new List<(SyncDictionaryOperation, TKey, TValue)>();

        public int Count => _dictionary.Count;
        public bool IsReadOnly => false;
        public ICollection<TKey> Keys => _dictionary.Keys;
        public ICollection<TValue> Values => _dictionary.Values;
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => _dictionary.Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => _dictionary.Values;

        public TValue this[TKey key]
        {
            get => _dictionary[key];
            set
            {
                bool had = _dictionary.ContainsKey(key);
                _dictionary[key] = value;
                Changed(had ? SyncDictionaryOperation.Set : SyncDictionaryOperation.Add, key, value);
            }
        }

        public void Add(TKey key, TValue value)
        {
            _dictionary.Add(key, value);
            Changed(SyncDictionaryOperation.Add, key, value);
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            if (!_dictionary.Remove(key, out var value)) return false;
            Changed(SyncDictionaryOperation.Remove, key, value);
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) => Remove(item.Key);

        public void Clear()
        {
            _dictionary.Clear();
            Changed(SyncDictionaryOperation.Clear, default, default);
        }

        public bool ContainsKey(TKey key) => _dictionary.ContainsKey(key);
        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Contains(item);
        public bool TryGetValue(TKey key, out TValue value) => _dictionary.TryGetValue(key, out value);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).CopyTo(array, arrayIndex);
        public Dictionary<TKey, TValue>.Enumerator GetEnumerator() => _dictionary.GetEnumerator();
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => _dictionary.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _dictionary.GetEnumerator();

        void Changed(SyncDictionaryOperation op, TKey key, TValue value)
        {
            if (ServerHearsNow) Invoke(op, key, value, true);
            else if (ServerHearsLater) _serverPending.Add((op, key, value));
            if (ClientHearsNow) Invoke(op, key, value, false);
            Send(w =>
            {
                w.WriteUInt8Unpacked((byte)op);
                if (op == SyncDictionaryOperation.Clear) return;
                w.Write(key);
                if (op != SyncDictionaryOperation.Remove) w.Write(value);
            });
        }

        internal override void WriteState(Writer writer)
        {
            writer.WriteInt32(_dictionary.Count);
            foreach (var pair in _dictionary)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
        }

        internal override void ReadState(Reader reader)
        {
            _dictionary.Clear();
            for (int count = reader.ReadInt32(); count > 0; count--) _dictionary[reader.Read<TKey>()] = reader.Read<TValue>();
        }

        internal override void ReadChange(Reader reader)
        {
            var op = (SyncDictionaryOperation)reader.ReadUInt8Unpacked();
            if (op == SyncDictionaryOperation.Clear) Clear();
            else if (op == SyncDictionaryOperation.Remove) Remove(reader.Read<TKey>());
            else this[reader.Read<TKey>()] = reader.Read<TValue>();
        }

        internal override void OnStartCallback(bool asServer)
        {
            if (asServer)
            {
                var pending = _serverPending.ToArray();
                _serverPending.Clear();
                foreach (var c in pending) Invoke(c.op, c.key, c.value, true);
            }
            else
            {
                foreach (var pair in new List<KeyValuePair<TKey, TValue>>(_dictionary)) Invoke(SyncDictionaryOperation.Add, pair.Key, pair.Value, false);
            }
        }

        internal override void OnStopped() => _serverPending.Clear();

        void Invoke(SyncDictionaryOperation op, TKey key, TValue value, bool asServer)
        {
            var handlers = OnChange;
            if (handlers == null) return;
            foreach (SyncDictionaryChanged h in handlers.GetInvocationList()) Raise(() => h(op, key, value, asServer));
        }
    }
}
