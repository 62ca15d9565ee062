// Stand-in for FishNet: SyncList<T>, a list raising OnChange(op, index, oldItem, newItem, asServer) per change
// as described in SyncBase; a client starting late hears the items as Adds.
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Serializing;

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// Complete is never raised in this stub: Changed never passes it, and ReadChange skips it.
    /// FishNet raises Complete once the changes received together have all been applied.
    /// </summary>
    public enum SyncListOperation : byte { Add = 0, Insert = 1, Set = 2, RemoveAt = 3, Clear = 4, Complete = 5 }

    public partial class SyncList<T> : SyncBase, IList<T>, IReadOnlyList<T>
    {
        public delegate void SyncListChanged(SyncListOperation op, int index, T oldItem, T newItem, bool asServer);
        public event SyncListChanged OnChange;

        readonly List<T> _list = new List<T>();
        readonly List<(SyncListOperation op, int index, T oldItem, T newItem)> _serverPending = new List<(SyncListOperation, int, T, T)>();

        public int Count => _list.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => _list[index];
            set => Set(index, value);
        }

        public void Add(T item)
        {
            _list.Add(item);
            Changed(SyncListOperation.Add, _list.Count - 1, default, item);
        }

        public void Insert(int index, T item)
        {
            _list.Insert(index, item);
            Changed(SyncListOperation.Insert, index, default, item);
        }

        public void Set(int index, T value, bool force = true)
        {
            T old = _list[index];
            if (!force && EqualityComparer<T>.Default.Equals(old, value)) return;
            _list[index] = value;
            Changed(SyncListOperation.Set, index, old, value);
        }

        public void RemoveAt(int index)
        {
            T old = _list[index];
            _list.RemoveAt(index);
            Changed(SyncListOperation.RemoveAt, index, old, default);
        }

        public bool Remove(T item)
        {
            int index = _list.IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void Clear()
        {
            _list.Clear();
            Changed(SyncListOperation.Clear, -1, default, default);
        }

        public bool Contains(T item) => _list.Contains(item);
        public int IndexOf(T item) => _list.IndexOf(item);
        public void CopyTo(T[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);
        public List<T>.Enumerator GetEnumerator() => _list.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();

        void Changed(SyncListOperation op, int index, T oldItem, T newItem)
        {
            if (ServerHearsNow) Invoke(op, index, oldItem, newItem, true);
            else if (ServerHearsLater) _serverPending.Add((op, index, oldItem, newItem));
            if (ClientHearsNow) Invoke(op, index, oldItem, newItem, false);
            Send(w =>
            {
                w.WriteUInt8Unpacked((byte)op);
                w.WriteInt32(index);
                if (op is SyncListOperation.Add or SyncListOperation.Insert or SyncListOperation.Set) w.Write(newItem);
            });
        }

        internal override void WriteState(Writer writer)
        {
            writer.WriteInt32(_list.Count);
            foreach (var item in _list) writer.Write(item);
        }

        internal override void ReadState(Reader reader)
        {
            _list.Clear();
            for (int count = reader.ReadInt32(); count > 0; count--) _list.Add(reader.Read<T>());
        }

        internal override void ReadChange(Reader reader)
        {
            var op = (SyncListOperation)reader.ReadUInt8Unpacked();
            int index = reader.ReadInt32();
            switch (op)
            {
                case SyncListOperation.Add: Add(reader.Read<T>()); break;
                case SyncListOperation.Insert: Insert(index, reader.Read<T>()); break;
                case SyncListOperation.Set: Set(index, reader.Read<T>()); break;
                case SyncListOperation.RemoveAt: RemoveAt(index); break;
                case SyncListOperation.Clear: Clear(); break;
            }
        }

        internal override void OnStartCallback(bool asServer)
        {
            if (asServer)
            {
                var pending = _serverPending.ToArray();
                _serverPending.Clear();
                foreach (var c in pending) Invoke(c.op, c.index, c.oldItem, c.newItem, true);
            }
            else
            {
                for (int i = 0; i < _list.Count; i++) Invoke(SyncListOperation.Add, i, default, _list[i], false);
            }
        }

        internal override void OnStopped() => _serverPending.Clear();

        void Invoke(SyncListOperation op, int index, T oldItem, T newItem, bool asServer)
        {
            var handlers = OnChange;
            if (handlers == null) return;
            foreach (SyncListChanged h in handlers.GetInvocationList()) Raise(() => h(op, index, oldItem, newItem, asServer));
        }
    }
}
