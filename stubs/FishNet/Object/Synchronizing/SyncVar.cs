// Stand-in for FishNet: SyncVar<T>. Holds its value; OnChange(prev, next, asServer) as described in SyncBase.
using System;
using System.Collections.Generic;
using FishNet.Serializing;

namespace FishNet.Object.Synchronizing
{
    public partial class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);
        public event OnChanged OnChange;

        T _value;
        T _initial;
        bool _serverPending;
        T _serverPrevious;

        public SyncVar() : this(default(T), default(SyncTypeSettings)) { }
        public SyncVar(T initialValue) : this(initialValue, default(SyncTypeSettings)) { }

        /// <summary>
        /// The settings argument is ignored here. In FishNet, SyncTypeSettings sets the SyncVar's
        /// send rate, its read and write permissions and its channel.
        /// </summary>
        public SyncVar(T initialValue, SyncTypeSettings settings)
        {
            _value = initialValue;
            _initial = initialValue;
        }

        public T Value
        {
            get => _value;
            set => SetValue(value);
        }

        void SetValue(T next)
        {
            if (EqualityComparer<T>.Default.Equals(_value, next)) return;
            T prev = _value;
            _value = next;
            if (ServerHearsNow) Invoke(prev, next, true);
            else if (ServerHearsLater && !_serverPending)
            {
                _serverPending = true;
                _serverPrevious = prev;
            }
            if (ClientHearsNow) Invoke(prev, next, false);
            Send(w => w.Write(next));
        }

        internal override void WriteState(Writer writer) => writer.Write(_value);
        internal override void ReadState(Reader reader) => _value = reader.Read<T>();
        internal override void ReadChange(Reader reader) => SetValue(reader.Read<T>());

        internal override void OnStartCallback(bool asServer)
        {
            if (asServer)
            {
                if (!_serverPending) return;
                _serverPending = false;
                if (!EqualityComparer<T>.Default.Equals(_serverPrevious, _value)) Invoke(_serverPrevious, _value, true);
            }
            else if (!EqualityComparer<T>.Default.Equals(_initial, _value)) Invoke(_initial, _value, false);
        }

        internal override void OnStopped() => _serverPending = false;

        void Invoke(T prev, T next, bool asServer)
        {
            var handlers = OnChange;
            if (handlers == null) return;
            foreach (OnChanged h in handlers.GetInvocationList()) Raise(() => h(prev, next, asServer));
        }

        public override string ToString() => _value?.ToString() ?? "";
    }
}
