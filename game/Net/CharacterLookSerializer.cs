/*
 * FishNet extension methods that turn a CharacterLook into bytes and back. The reader must take
 * the fields in exactly the order the writer puts them: version byte, one flags byte, five
 * single-byte indices, then the name.
 */
using FishNet.Serializing;
using Prinodex.Core;

namespace Prinodex.Net
{
    /// <summary>
    /// CharacterLook on the wire: one byte of version, one byte of flags, five index bytes, then the
    /// name as a FishNet string.
    /// </summary>
    public static class CharacterLookSerializer
    {
        public static void WriteCharacterLook(this Writer writer, CharacterLook value)
        {
            writer.WriteUInt8Unpacked(value.Version);
            // Packs the three booleans into bits 1, 2 and 4. For example, female with a hood and
            // no beard gives 1|4 = 5.
            var flags = (byte)((value.Female ? 1 : 0) | (value.Beard ? 2 : 0) | (value.Hood ? 4 : 0));
            writer.WriteUInt8Unpacked(flags);
            writer.WriteUInt8Unpacked(value.Skin);
            writer.WriteUInt8Unpacked(value.HairStyle);
            writer.WriteUInt8Unpacked(value.HairColour);
            writer.WriteUInt8Unpacked(value.Outfit);
            writer.WriteUInt8Unpacked(value.Colourway);
            // A null name goes out as an empty string, so it is never sent as null.
            writer.WriteString(value.Name ?? "");
        }

        public static CharacterLook ReadCharacterLook(this Reader reader)
        {
            var look = new CharacterLook { Version = reader.ReadUInt8Unpacked() };
            var flags = reader.ReadUInt8Unpacked();
            // Reading masks the same three bits the writer set, and ignores any other bits.
            look.Female = (flags & 1) != 0;
            look.Beard = (flags & 2) != 0;
            look.Hood = (flags & 4) != 0;
            look.Skin = reader.ReadUInt8Unpacked();
            look.HairStyle = reader.ReadUInt8Unpacked();
            look.HairColour = reader.ReadUInt8Unpacked();
            look.Outfit = reader.ReadUInt8Unpacked();
            look.Colourway = reader.ReadUInt8Unpacked();
            look.Name = reader.ReadStringAllocated();
            return look;
        }
    }
}
