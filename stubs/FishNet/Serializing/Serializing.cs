// Stand-in for FishNet: Writer and Reader (a little-endian binary buffer with the calls FishNet's generated
// serializers make), the GenericWriter/GenericReader registries those serializers fill (FishNet's own types,
// enums, arrays and NetworkBehaviours are built in), and PublicPropertyComparer. The bytes go to clients and
// servers of other processes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Serializing
{
    public partial class Writer
    {
        public const int UNSET_COLLECTION_SIZE_VALUE = -1;
        readonly MemoryStream _stream = new MemoryStream();
        readonly BinaryWriter _out;

        public Writer() => _out = new BinaryWriter(_stream, Encoding.UTF8, true);

        public byte[] ToArray() => _stream.ToArray();

        public void WriteBoolean(bool value) => _out.Write(value);
        public void WriteUInt8Unpacked(byte value) => _out.Write(value);
        public void WriteUInt16(ushort value) => _out.Write(value);
        public void WriteUInt32(uint value) => _out.Write(value);
        public void WriteInt32(int value) => _out.Write(value);
        public void WriteUInt64(ulong value) => _out.Write(value);
        public void WriteInt64(long value) => _out.Write(value);
        public void WriteSingle(float value) => _out.Write(value);
        public void WriteDouble(double value) => _out.Write(value);

        public void WriteString(string value)
        {
            if (value == null) { WriteInt32(UNSET_COLLECTION_SIZE_VALUE); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteInt32(bytes.Length);
            _out.Write(bytes);
        }

        public void WriteVector2(Vector2 value) { WriteSingle(value.x); WriteSingle(value.y); }
        public void WriteVector3(Vector3 value) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); }
        public void WriteQuaternion(Quaternion value) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); WriteSingle(value.w); }

        public void WriteNetworkObject(NetworkObject nob) => WriteInt32(nob != null && nob.IsSpawned ? nob.ObjectId : -1);

        public void WriteNetworkBehaviour(NetworkBehaviour nb)
        {
            var nob = nb != null ? nb.NetworkObject : null;
            WriteNetworkObject(nob);
            if (nob != null && nob.IsSpawned) WriteUInt8Unpacked((byte)Array.IndexOf(nob.NetworkBehaviours, nb));
        }

        public void WriteArray<T>(T[] value)
        {
            if (value == null) { WriteInt32(UNSET_COLLECTION_SIZE_VALUE); return; }
            WriteInt32(value.Length);
            foreach (var item in value) Write(item);
        }

        public void Write<T>(T value)
        {
            var write = GenericWriter<T>.Write;
            if (write == null) throw new InvalidOperationException($"No writer for {typeof(T)}.");
            write(this, value);
        }
    }

    public partial class Reader
    {
        readonly BinaryReader _in;

        public Reader(ArraySegment<byte> segment)
            => _in = new BinaryReader(new MemoryStream(segment.Array ?? Array.Empty<byte>(), segment.Offset, segment.Count, false), Encoding.UTF8);

        public bool ReadBoolean() => _in.ReadBoolean();
        public byte ReadUInt8Unpacked() => _in.ReadByte();
        public ushort ReadUInt16() => _in.ReadUInt16();
        public uint ReadUInt32() => _in.ReadUInt32();
        public int ReadInt32() => _in.ReadInt32();
        public ulong ReadUInt64() => _in.ReadUInt64();
        public long ReadInt64() => _in.ReadInt64();
        public float ReadSingle() => _in.ReadSingle();
        public double ReadDouble() => _in.ReadDouble();

        public string ReadStringAllocated()
        {
            int length = ReadInt32();
            if (length == Writer.UNSET_COLLECTION_SIZE_VALUE) return null;
            return Encoding.UTF8.GetString(_in.ReadBytes(length));
        }

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        // The spawned object with that id: the server's, or on a client of another process its copy.
        public NetworkObject ReadNetworkObject()
        {
            int id = ReadInt32();
            var manager = InstanceFinder.NetworkManager;
            if (id < 0 || manager == null) return null;
            var spawned = manager.IsServerStarted ? manager.ServerManager.Spawned : manager.ClientManager.Spawned;
            return spawned.TryGetValue(id, out var nob) ? nob : null;
        }

        // A connection, by its client id.
        public NetworkConnection ReadNetworkConnection()
        {
            int id = ReadInt32();
            var manager = InstanceFinder.NetworkManager;
            if (id < 0 || manager == null) return NetworkConnection.Empty;
            if (!manager.IsServerStarted) return manager.ClientManager.ConnectionOf(id);
            return manager.ServerManager.Clients.TryGetValue(id, out var connection) ? connection : NetworkConnection.Empty;
        }

        public NetworkBehaviour ReadNetworkBehaviour()
        {
            var nob = ReadNetworkObject();
            if (nob == null) return null;
            int index = ReadUInt8Unpacked();
            return index < nob.NetworkBehaviours.Length ? nob.NetworkBehaviours[index] : null;
        }

        public T[] ReadArrayAllocated<T>()
        {
            int count = ReadInt32();
            if (count == Writer.UNSET_COLLECTION_SIZE_VALUE) return null;
            var array = new T[count];
            for (int i = 0; i < count; i++) array[i] = Read<T>();
            return array;
        }

        public T Read<T>()
        {
            var read = GenericReader<T>.Read;
            if (read == null) throw new InvalidOperationException($"No reader for {typeof(T)}.");
            return read(this);
        }
    }

    public static partial class GenericWriter<T>
    {
        public static Action<Writer, T> Write { get; private set; } = (Action<Writer, T>)BuiltInSerializers.Writer(typeof(T));
        public static void SetWrite(Action<Writer, T> value) => Write = value;
    }

    public static partial class GenericReader<T>
    {
        public static Func<Reader, T> Read { get; private set; } = (Func<Reader, T>)BuiltInSerializers.Reader(typeof(T));
        public static void SetRead(Func<Reader, T> value) => Read = value;
    }

    // The types FishNet writes itself, and enums as their underlying value.
    static partial class BuiltInSerializers
    {
        /// <summary>
        /// FishNet has built-in serializers for more Unity types, such as Color and Vector4. Here a
        /// type that is not in this table and is not an enum, an array or a NetworkBehaviour has no
        /// serializer until SetWrite or SetRead registers one. Until then, Writer.Write and
        /// Reader.Read throw InvalidOperationException for it.
        /// </summary>
        static readonly Dictionary<Type, (Delegate write, Delegate read)> Known = new Dictionary<Type, (Delegate, Delegate)>
        {
            [typeof(bool)] = ((Action<Writer, bool>)((w, v) => w.WriteBoolean(v)), (Func<Reader, bool>)(r => r.ReadBoolean())),
            [typeof(byte)] = ((Action<Writer, byte>)((w, v) => w.WriteUInt8Unpacked(v)), (Func<Reader, byte>)(r => r.ReadUInt8Unpacked())),
            [typeof(ushort)] = ((Action<Writer, ushort>)((w, v) => w.WriteUInt16(v)), (Func<Reader, ushort>)(r => r.ReadUInt16())),
            [typeof(uint)] = ((Action<Writer, uint>)((w, v) => w.WriteUInt32(v)), (Func<Reader, uint>)(r => r.ReadUInt32())),
            [typeof(int)] = ((Action<Writer, int>)((w, v) => w.WriteInt32(v)), (Func<Reader, int>)(r => r.ReadInt32())),
            [typeof(ulong)] = ((Action<Writer, ulong>)((w, v) => w.WriteUInt64(v)), (Func<Reader, ulong>)(r => r.ReadUInt64())),
            [typeof(long)] = ((Action<Writer, long>)((w, v) => w.WriteInt64(v)), (Func<Reader, long>)(r => r.ReadInt64())),
            [typeof(float)] = ((Action<Writer, float>)((w, v) => w.WriteSingle(v)), (Func<Reader, float>)(r => r.ReadSingle())),
            [typeof(double)] = ((Action<Writer, double>)((w, v) => w.WriteDouble(v)), (Func<Reader, double>)(r => r.ReadDouble())),
            [typeof(string)] = ((Action<Writer, string>)((w, v) => w.WriteString(v)), (Func<Reader, string>)(r => r.ReadStringAllocated())),
            [typeof(Vector2)] = ((Action<Writer, Vector2>)((w, v) => w.WriteVector2(v)), (Func<Reader, Vector2>)(r => r.ReadVector2())),
            [typeof(Vector3)] = ((Action<Writer, Vector3>)((w, v) => w.WriteVector3(v)), (Func<Reader, Vector3>)(r => r.ReadVector3())),
            [typeof(Quaternion)] = ((Action<Writer, Quaternion>)((w, v) => w.WriteQuaternion(v)), (Func<Reader, Quaternion>)(r => r.ReadQuaternion())),
            [typeof(NetworkObject)] = ((Action<Writer, NetworkObject>)((w, v) => w.WriteNetworkObject(v)), (Func<Reader, NetworkObject>)(r => r.ReadNetworkObject())),
            [typeof(NetworkConnection)] = ((Action<Writer, NetworkConnection>)((w, v) => w.WriteInt32(v?.ClientId ?? NetworkConnection.UNSET_CLIENTID_VALUE)), (Func<Reader, NetworkConnection>)(r => r.ReadNetworkConnection())),
        };

        internal static Delegate Writer(Type type)
        {
            if (Known.TryGetValue(type, out var pair)) return pair.write;
            if (type.IsEnum) return Made(nameof(EnumWriter), type);
            if (type.IsArray) return Made(nameof(ArrayWriter), type.GetElementType());
            if (typeof(NetworkBehaviour).IsAssignableFrom(type)) return Made(nameof(BehaviourWriter), type);
            return null;
        }

        internal static Delegate Reader(Type type)
        {
            if (Known.TryGetValue(type, out var pair)) return pair.read;
            if (type.IsEnum) return Made(nameof(EnumReader), type);
            if (type.IsArray) return Made(nameof(ArrayReader), type.GetElementType());
            if (typeof(NetworkBehaviour).IsAssignableFrom(type)) return Made(nameof(BehaviourReader), type);
            return null;
        }

        static Delegate Made(string name, Type type)
            => (Delegate)typeof(BuiltInSerializers).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).MakeGenericMethod(type).Invoke(null, null);

        /// <summary>
        /// FishNet writes an enum as its underlying integer type, so a byte enum takes one byte.
        /// This stub always writes eight bytes through Convert.ToInt64, whatever the underlying
        /// type, and EnumReader reads those eight bytes back with Enum.ToObject. Both ends must
        /// therefore use this code.
        /// </summary>
        static Action<Writer, E> EnumWriter<E>() where E : struct, Enum => (w, v) => w.WriteInt64(Convert.ToInt64(v));
        static Func<Reader, E> EnumReader<E>() where E : struct, Enum => r => (E)Enum.ToObject(typeof(E), r.ReadInt64());
        static Action<Writer, T[]> ArrayWriter<T>() => (w, v) => w.WriteArray(v);
        static Func<Reader, T[]> ArrayReader<T>() => r => r.ReadArrayAllocated<T>();
        static Action<Writer, B> BehaviourWriter<B>() where B : NetworkBehaviour => (w, v) => w.WriteNetworkBehaviour(v);
        static Func<Reader, B> BehaviourReader<B>() where B : NetworkBehaviour => r => r.ReadNetworkBehaviour() as B;
    }

    // A value of a type known only at run time (an RPC's arguments, a broadcast), through the registries.
    internal static class Boxed
    {
        static readonly Dictionary<Type, (Action<Writer, object> write, Func<Reader, object> read)> Made = new Dictionary<Type, (Action<Writer, object>, Func<Reader, object>)>();

        internal static Action<Writer, object> Writer(Type type) => Of(type).write;
        internal static Func<Reader, object> Reader(Type type) => Of(type).read;

        static (Action<Writer, object> write, Func<Reader, object> read) Of(Type type)
        {
            lock (Made)
            {
                if (!Made.TryGetValue(type, out var pair))
                    Made[type] = pair = ((ValueTuple<Action<Writer, object>, Func<Reader, object>>)typeof(Boxed)
                        .GetMethod(nameof(For), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).MakeGenericMethod(type).Invoke(null, null));
                return pair;
            }
        }

        static (Action<Writer, object>, Func<Reader, object>) For<T>() => ((w, v) => w.Write((T)v), r => r.Read<T>());
    }
}

namespace FishNet.Serializing.Helping
{
    public static partial class PublicPropertyComparer<T>
    {
        public static Func<T, T, bool> Compare { get; set; }
        public static Func<T, bool> IsDefault { get; set; }
    }
}
