/*
 * Registers a read delegate for each broadcast and helper type with FishNet's GenericReader when
 * the game loads, then supplies those readers. Each read method starts from a default struct and
 * fills its fields one at a time, in the same order the matching writer in
 * GeneratedWriters___Internal puts them on the wire. Nested values reuse other readers: a
 * character list reads its summary array first, and each summary reads its look through
 * CharacterLookSerializer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace FishNet.Serializing.Generated
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static partial class GeneratedReaders___Internal
    {
        /// <summary>
        /// Unity calls this on load, so the delegates are in place before any of these types is
        /// read from the network.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeBroadcasts()
        {
            // CharacterLook has no generated reader here; its layout belongs to
            // CharacterLookSerializer, so a change there changes every message that carries a
            // look.
            GenericReader<global::Prinodex.Core.CharacterLook>.SetRead(new System.Func<Reader, global::Prinodex.Core.CharacterLook>(global::Prinodex.Net.CharacterLookSerializer.ReadCharacterLook));
            GenericReader<global::Prinodex.Net.HelloBroadcast>.SetRead(new System.Func<Reader, global::Prinodex.Net.HelloBroadcast>(ReadHelloBroadcast));
            GenericReader<global::Prinodex.Net.CreateCharacterBroadcast>.SetRead(new System.Func<Reader, global::Prinodex.Net.CreateCharacterBroadcast>(ReadCreateCharacterBroadcast));
            GenericReader<global::Prinodex.Net.DeleteCharacterBroadcast>.SetRead(new System.Func<Reader, global::Prinodex.Net.DeleteCharacterBroadcast>(ReadDeleteCharacterBroadcast));
            GenericReader<global::Prinodex.Net.PlayCharacterBroadcast>.SetRead(new System.Func<Reader, global::Prinodex.Net.PlayCharacterBroadcast>(ReadPlayCharacterBroadcast));
            GenericReader<global::Prinodex.Net.CharacterListBroadcast>.SetRead(new System.Func<Reader, global::Prinodex.Net.CharacterListBroadcast>(ReadCharacterListBroadcast));
            GenericReader<global::Prinodex.Net.CharacterSummary>.SetRead(new System.Func<Reader, global::Prinodex.Net.CharacterSummary>(ReadCharacterSummary));
            // Array types get their own registrations, and each one reads through the reader's
            // generic array method.
            GenericReader<global::Prinodex.Net.CharacterSummary[]>.SetRead(new System.Func<Reader, global::Prinodex.Net.CharacterSummary[]>(ReadCharacterSummaryArray));
            GenericReader<string[]>.SetRead(new System.Func<Reader, string[]>(ReadStringArray));
            GenericReader<byte[]>.SetRead(new System.Func<Reader, byte[]>(ReadByteArray));
        }

        public static global::Prinodex.Net.HelloBroadcast ReadHelloBroadcast(Reader reader)
        {
            global::Prinodex.Net.HelloBroadcast value = default;
            // Key comes before Version because WriteHelloBroadcast writes them in that order;
            // swapping either side would put each value in the other's field.
            value.Key = reader.ReadStringAllocated();
            value.Version = reader.ReadStringAllocated();
            return value;
        }

        public static global::Prinodex.Net.CreateCharacterBroadcast ReadCreateCharacterBroadcast(Reader reader)
        {
            global::Prinodex.Net.CreateCharacterBroadcast value = default;
            value.Name = reader.ReadStringAllocated();
            // The look follows the name, matching WriteCreateCharacterBroadcast.
            value.Look = global::Prinodex.Net.CharacterLookSerializer.ReadCharacterLook(reader);
            return value;
        }

        public static global::Prinodex.Net.DeleteCharacterBroadcast ReadDeleteCharacterBroadcast(Reader reader)
        {
            global::Prinodex.Net.DeleteCharacterBroadcast value = default;
            // Delete and Play have the same single-int layout, so the bytes alone don't tell them
            // apart; only the registered type does.
            value.Id = reader.ReadInt32();
            return value;
        }

        public static global::Prinodex.Net.PlayCharacterBroadcast ReadPlayCharacterBroadcast(Reader reader)
        {
            global::Prinodex.Net.PlayCharacterBroadcast value = default;
            value.Id = reader.ReadInt32();
            return value;
        }

        public static global::Prinodex.Net.CharacterListBroadcast ReadCharacterListBroadcast(Reader reader)
        {
            global::Prinodex.Net.CharacterListBroadcast value = default;
            // Fields read as array, Max, ServerName, Error, Created, Refused, the writer's order;
            // moving one shifts every field after it.
            value.Characters = ReadCharacterSummaryArray(reader);
            value.Max = reader.ReadInt32();
            value.ServerName = reader.ReadStringAllocated();
            value.Error = reader.ReadStringAllocated();
            value.Created = reader.ReadInt32();
            value.Refused = reader.ReadBoolean();
            return value;
        }

        public static global::Prinodex.Net.CharacterSummary ReadCharacterSummary(Reader reader)
        {
            global::Prinodex.Net.CharacterSummary value = default;
            value.Id = reader.ReadInt32();
            value.Name = reader.ReadStringAllocated();
            value.Look = global::Prinodex.Net.CharacterLookSerializer.ReadCharacterLook(reader);
            // Place is read whatever HasPlace holds, because the writer always writes it.
            value.HasPlace = reader.ReadBoolean();
            value.Place = reader.ReadVector3();
            return value;
        }

        public static global::Prinodex.Net.CharacterSummary[] ReadCharacterSummaryArray(Reader reader)
        {
            // Returns a newly allocated array built from the stream.
            return reader.ReadArrayAllocated<global::Prinodex.Net.CharacterSummary>();
        }

        public static string[] ReadStringArray(Reader reader)
        {
            return reader.ReadArrayAllocated<string>();
        }

        public static byte[] ReadByteArray(Reader reader)
        {
            return reader.ReadArrayAllocated<byte>();
        }
    }
}
