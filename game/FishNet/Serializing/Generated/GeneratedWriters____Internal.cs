/*
 * Mirrors the generated readers by registering a write delegate for each broadcast and helper type
 * with FishNet's GenericWriter at load. The write methods are extension methods on Writer, and
 * each one emits its struct's fields in a fixed order that the matching read method expects.
 * Nested values call other writers, so a character list writes its summary array and each summary
 * writes its look through CharacterLookSerializer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace FishNet.Serializing.Generated
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public static partial class GeneratedWriters___Internal
    {
        /// <summary>
        /// Runs on load so that sending any of these types finds a registered writer.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void InitializeBroadcasts()
        {
            // CharacterLook is written by its hand-written serializer, and the reader side
            // registers the matching read method.
            GenericWriter<global::Prinodex.Core.CharacterLook>.SetWrite(new System.Action<Writer, global::Prinodex.Core.CharacterLook>(global::Prinodex.Net.CharacterLookSerializer.WriteCharacterLook));
            GenericWriter<global::Prinodex.Net.HelloBroadcast>.SetWrite(new System.Action<Writer, global::Prinodex.Net.HelloBroadcast>(WriteHelloBroadcast));
            GenericWriter<global::Prinodex.Net.CreateCharacterBroadcast>.SetWrite(new System.Action<Writer, global::Prinodex.Net.CreateCharacterBroadcast>(WriteCreateCharacterBroadcast));
            GenericWriter<global::Prinodex.Net.DeleteCharacterBroadcast>.SetWrite(new System.Action<Writer, global::Prinodex.Net.DeleteCharacterBroadcast>(WriteDeleteCharacterBroadcast));
            GenericWriter<global::Prinodex.Net.PlayCharacterBroadcast>.SetWrite(new System.Action<Writer, global::Prinodex.Net.PlayCharacterBroadcast>(WritePlayCharacterBroadcast));
            GenericWriter<global::Prinodex.Net.CharacterListBroadcast>.SetWrite(new System.Action<Writer, global::Prinodex.Net.CharacterListBroadcast>(WriteCharacterListBroadcast));
            GenericWriter<global::Prinodex.Net.CharacterSummary>.SetWrite(new System.Action<Writer, global::Prinodex.Net.CharacterSummary>(WriteCharacterSummary));
            // The array registrations use the writer's generic array method rather than writing
            // elements one by one here.
            GenericWriter<global::Prinodex.Net.CharacterSummary[]>.SetWrite(new System.Action<Writer, global::Prinodex.Net.CharacterSummary[]>(WriteCharacterSummaryArray));
            GenericWriter<string[]>.SetWrite(new System.Action<Writer, string[]>(WriteStringArray));
            GenericWriter<byte[]>.SetWrite(new System.Action<Writer, byte[]>(WriteByteArray));
        }

        public static void WriteHelloBroadcast(this Writer writer, global::Prinodex.Net.HelloBroadcast value)
        {
            // Key then Version; ReadHelloBroadcast depends on this order.
            writer.WriteString(value.Key);
            writer.WriteString(value.Version);
        }

        public static void WriteCreateCharacterBroadcast(this Writer writer, global::Prinodex.Net.CreateCharacterBroadcast value)
        {
            writer.WriteString(value.Name);
            // The name goes first and the look second, as ReadCreateCharacterBroadcast expects.
            global::Prinodex.Net.CharacterLookSerializer.WriteCharacterLook(writer, value.Look);
        }

        public static void WriteDeleteCharacterBroadcast(this Writer writer, global::Prinodex.Net.DeleteCharacterBroadcast value)
        {
            writer.WriteInt32(value.Id);
        }

        public static void WritePlayCharacterBroadcast(this Writer writer, global::Prinodex.Net.PlayCharacterBroadcast value)
        {
            writer.WriteInt32(value.Id);
        }

        public static void WriteCharacterListBroadcast(this Writer writer, global::Prinodex.Net.CharacterListBroadcast value)
        {
            // The summary array comes first and Refused last; any reordering must also be made in
            // ReadCharacterListBroadcast.
            WriteCharacterSummaryArray(writer, value.Characters);
            writer.WriteInt32(value.Max);
            writer.WriteString(value.ServerName);
            writer.WriteString(value.Error);
            writer.WriteInt32(value.Created);
            writer.WriteBoolean(value.Refused);
        }

        public static void WriteCharacterSummary(this Writer writer, global::Prinodex.Net.CharacterSummary value)
        {
            writer.WriteInt32(value.Id);
            writer.WriteString(value.Name);
            global::Prinodex.Net.CharacterLookSerializer.WriteCharacterLook(writer, value.Look);
            // Place is written even when HasPlace is false, which keeps the summary's length the
            // same in both cases.
            writer.WriteBoolean(value.HasPlace);
            writer.WriteVector3(value.Place);
        }

        public static void WriteCharacterSummaryArray(this Writer writer, global::Prinodex.Net.CharacterSummary[] value)
        {
            // Delegates to the writer's generic array method, which the reader's array method
            // undoes.
            writer.WriteArray<global::Prinodex.Net.CharacterSummary>(value);
        }

        public static void WriteStringArray(this Writer writer, string[] value)
        {
            writer.WriteArray<string>(value);
        }

        public static void WriteByteArray(this Writer writer, byte[] value)
        {
            writer.WriteArray<byte>(value);
        }
    }
}
