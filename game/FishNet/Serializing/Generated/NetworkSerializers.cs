/*
 * Registers equality comparers, writers and readers for the game's network value types in
 * FishNet's static per-type tables when Unity loads, and also exposes the same logic as static
 * methods. Each writer emits a type's fields in a fixed order, and the matching reader consumes
 * them in exactly that order, so together the two halves define the byte layout. Any change to one
 * side must be mirrored on the other. Where a type is handled both by a registered lambda and by a
 * named method, the change must be made in both places. Enums travel as a byte cast;
 * NetworkBehaviour and NetworkObject values travel as references rather than as their fields.
 */
namespace FishNet.Serializing.Generated
{
	public static partial class GeneratedComparers___Internal
	{
		
		/// <summary>
		/// Unity invokes this attributed method itself after load, so no code here calls it. It
		/// fills the static Compare slot of PublicPropertyComparer&lt;T&gt; for each listed type,
		/// and that slot is shared by every user of that T in the process.
		/// </summary>
		[UnityEngine.RuntimeInitializeOnLoadMethodAttribute]
		private static void InitializeOnce()
		{
			// IsDefault works by comparing against default(MoveInput): zero Move, Aim and
			// HookPoint, Yaw 0, HookShip 0 and every flag false. A single differing field, such as
			// Sprint true, makes the value non-default.
			FishNet.Serializing.Helping.PublicPropertyComparer<Prinodex.Player.PlayerMover.MoveInput>.IsDefault = (Prinodex.Player.PlayerMover.MoveInput value) => Compare(value, default(Prinodex.Player.PlayerMover.MoveInput));
			// The method group binds to the MoveInput overload below through the delegate's
			// parameter type; the following lines pick each primitive overload the same way.
			FishNet.Serializing.Helping.PublicPropertyComparer<Prinodex.Player.PlayerMover.MoveInput>.Compare = Compare;
			FishNet.Serializing.Helping.PublicPropertyComparer<System.Int32>.Compare = Compare;
			FishNet.Serializing.Helping.PublicPropertyComparer<UnityEngine.Vector3>.Compare = Compare;
			FishNet.Serializing.Helping.PublicPropertyComparer<System.Boolean>.Compare = Compare;
			FishNet.Serializing.Helping.PublicPropertyComparer<System.Single>.Compare = Compare;
			FishNet.Serializing.Helping.PublicPropertyComparer<UnityEngine.Vector2>.Compare = Compare;
		}


		/// <summary>
		/// Equality holds only when all thirteen fields match. Yaw uses exact float ==, so 1f and
		/// 1.0001f differ, and a NaN Yaw makes a value unequal even to itself. Move, Aim and
		/// HookPoint use Unity's vector ==, which is approximate, so nearly identical vectors count
		/// as equal.
		/// </summary>
		public static bool Compare(Prinodex.Player.PlayerMover.MoveInput value0, Prinodex.Player.PlayerMover.MoveInput value1)
		{
			// && stops at the first mismatching field, so the field order here changes only how
			// much work is done, never the result.
			if (
				value0.Move == value1.Move &&
				value0.Yaw == value1.Yaw &&
				value0.Sprint == value1.Sprint &&
				value0.Walk == value1.Walk &&
				value0.Crouch == value1.Crouch &&
				value0.JumpPressed == value1.JumpPressed &&
				value0.JumpHeld == value1.JumpHeld &&
				value0.GrappleFire == value1.GrappleFire &&
				value0.GrappleLetGo == value1.GrappleLetGo &&
				value0.GrappleAiming == value1.GrappleAiming &&
				value0.Aim == value1.Aim &&
				value0.HookShip == value1.HookShip &&
				value0.HookPoint == value1.HookPoint
			)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Exact float comparison: NaN never equals NaN, while 0f and -0f compare equal.
		/// </summary>
		public static bool Compare(System.Single value0, System.Single value1)
		{
			return (value0 == value1);
		}

		public static bool Compare(System.Boolean value0, System.Boolean value1)
		{
			return (value0 == value1);
		}

		public static bool Compare(System.Int32 value0, System.Int32 value1)
		{
			return (value0 == value1);
		}

		/// <summary>
		/// Unity's Vector3 == checks whether the two vectors are within a small tolerance of each
		/// other rather than bit-identical, so tiny drift compares as equal here.
		/// </summary>
		public static bool Compare(UnityEngine.Vector3 value0, UnityEngine.Vector3 value1)
		{
			return (value0 == value1);
		}

		/// <summary>
		/// Same approximate rule as the Vector3 overload, applied to two components.
		/// </summary>
		public static bool Compare(UnityEngine.Vector2 value0, UnityEngine.Vector2 value1)
		{
			return (value0 == value1);
		}
	}
}
namespace FishNet.Serializing.Generated
{
	public static partial class GeneratedWriters___Internal
	{
		
		/// <summary>
		/// Registers one write delegate per type in GenericWriter&lt;T&gt;. Each lambda repeats the
		/// body of the named writer for the same type below, so a layout change made in only one of
		/// them would make the registered path and the direct call produce different bytes.
		/// </summary>
		[UnityEngine.RuntimeInitializeOnLoadMethodAttribute]
		private static void InitializeOnce()
		{
			// A NetworkBehaviour goes out as a reference through WriteNetworkBehaviour, not field
			// by field; the reader side casts the resolved behaviour back to AdminPanel.
			GenericWriter<Prinodex.Player.AdminPanel>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.AdminPanel value) => { writer.WriteNetworkBehaviour(value); });
			// Worn is handed to the Wear writer, so the enum keeps the same byte encoding whether
			// it is written alone or inside a stack.
			GenericWriter<Prinodex.Combat.BagStack>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Combat.BagStack value) => { writer.WriteInt32(value.Uid);writer.WriteString(value.Item);writer.WriteInt32(value.Amount);writer.WriteInt32(value.X);writer.WriteInt32(value.Y);writer.WriteBoolean(value.Turned);Write___Prinodex_002ECombat_002EItems_002EWearFishNet_002ESerializing_002EGenerated(writer, value.Worn); });
			// The (byte) cast keeps only the low 8 bits of the enum's value. Values from 0 to 255
			// round-trip unchanged; if the underlying value were 256, it would arrive as 0.
			GenericWriter<Prinodex.Combat.Items.Wear>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Combat.Items.Wear value) => { writer.WriteUInt8Unpacked((byte)value); });
			GenericWriter<Prinodex.Player.MachineItem>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.MachineItem value) => { writer.WriteString(value.Machine);writer.WriteBoolean(value.Done);writer.WriteString(value.Item);writer.WriteInt32(value.Amount); });
			GenericWriter<Prinodex.Player.MachineJob>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.MachineJob value) => { writer.WriteString(value.Machine);writer.WriteString(value.Recipe);writer.WriteUInt32(value.StartTick);writer.WriteUInt32(value.DoneTick); });
			// WriteArray<T> writes each element with T's writer, so the Vector3[] and MoveInput[]
			// entries rely on the element writers for those types.
			GenericWriter<System.Int32[]>.SetWrite((FishNet.Serializing.Writer writer, System.Int32[] value) => { writer.WriteArray<System.Int32>(value); });
			GenericWriter<UnityEngine.Vector3[]>.SetWrite((FishNet.Serializing.Writer writer, UnityEngine.Vector3[] value) => { writer.WriteArray<UnityEngine.Vector3>(value); });
			// Channel gets the same byte cast as Wear, with the same 0–255 range for a faithful
			// round trip.
			GenericWriter<Prinodex.Player.PlayerChat.Channel>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.PlayerChat.Channel value) => { writer.WriteUInt8Unpacked((byte)value); });
			GenericWriter<Prinodex.Player.CraftOrder>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.CraftOrder value) => { writer.WriteString(value.Recipe);writer.WriteInt32(value.Count); });
			GenericWriter<Prinodex.Ship.ShipController>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Ship.ShipController value) => { writer.WriteNetworkBehaviour(value); });
			GenericWriter<Prinodex.Player.ItemContainer>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.ItemContainer value) => { writer.WriteNetworkBehaviour(value); });
			// HookShip is written as a plain Int32, not as a network object reference, unlike the
			// ship fields of MoveState and Spot.
			GenericWriter<Prinodex.Player.PlayerMover.MoveInput>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.PlayerMover.MoveInput value) => { writer.WriteVector2(value.Move);writer.WriteSingle(value.Yaw);writer.WriteBoolean(value.Sprint);writer.WriteBoolean(value.Walk);writer.WriteBoolean(value.Crouch);writer.WriteBoolean(value.JumpPressed);writer.WriteBoolean(value.JumpHeld);writer.WriteBoolean(value.GrappleFire);writer.WriteBoolean(value.GrappleLetGo);writer.WriteBoolean(value.GrappleAiming);writer.WriteVector3(value.Aim);writer.WriteInt32(value.HookShip);writer.WriteVector3(value.HookPoint); });
			GenericWriter<Prinodex.Player.PlayerMover.MoveInput[]>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.PlayerMover.MoveInput[] value) => { writer.WriteArray<Prinodex.Player.PlayerMover.MoveInput>(value); });
			// Ship, AnchorShip and AnchorField are written as network object references; all other
			// MoveState fields are written as values.
			GenericWriter<Prinodex.Player.PlayerMover.MoveState>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.PlayerMover.MoveState value) => { writer.WriteNetworkObject(value.Ship);writer.WriteVector3(value.Position);writer.WriteVector3(value.Velocity);writer.WriteBoolean(value.Grounded);writer.WriteBoolean(value.Wedged);writer.WriteBoolean(value.Sliding);writer.WriteBoolean(value.Braced);writer.WriteUInt16(value.Settling);writer.WriteBoolean(value.Crouched);writer.WriteUInt8Unpacked(value.JumpBuffer);writer.WriteUInt8Unpacked(value.Coyote);writer.WriteSingle(value.SprintAcceleration);writer.WriteBoolean(value.Grappling);writer.WriteNetworkObject(value.AnchorShip);writer.WriteNetworkObject(value.AnchorField);writer.WriteVector3(value.Anchor);writer.WriteSingle(value.RopeLength);writer.WriteUInt8Unpacked(value.Reel);writer.WriteSingle(value.GrappleCooldown);writer.WriteSingle(value.BoostCharge);writer.WriteSingle(value.BoostArmed);writer.WriteSingle(value.BoostLeft);writer.WriteVector3(value.BoostDirection);writer.WriteSingle(value.AirBonus);writer.WriteBoolean(value.Gliding);writer.WriteSingle(value.GlidePitch);writer.WriteSingle(value.GlideHeading);writer.WriteSingle(value.GlideBank);writer.WriteSingle(value.GlideFlare);writer.WriteSingle(value.GlideOpen);writer.WriteVector3(value.Bend0);writer.WriteVector3(value.Bend1);writer.WriteVector3(value.Bend2);writer.WriteVector3(value.Bend3);writer.WriteUInt8Unpacked(value.BendCount);writer.WriteSingle(value.RopeHealth);writer.WriteSingle(value.Knockdown);writer.WriteBoolean(value.Rappelling);writer.WriteVector3(value.WallNormal); });
			// Buff is routed through its own byte writer ahead of Level and Ends.
			GenericWriter<Prinodex.Player.BuffState>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.BuffState value) => { Write___Prinodex_002ECombat_002EMeals_002EBuffFishNet_002ESerializing_002EGenerated(writer, value.Buff);writer.WriteInt32(value.Level);writer.WriteSingle(value.Ends); });
			GenericWriter<Prinodex.Combat.Meals.Buff>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Combat.Meals.Buff value) => { writer.WriteUInt8Unpacked((byte)value); });
			// Spot starts with a NetworkObject reference, followed by integer cell coordinates and
			// then float offsets and yaw.
			GenericWriter<Prinodex.Player.ShipCargo.Spot>.SetWrite((FishNet.Serializing.Writer writer, Prinodex.Player.ShipCargo.Spot value) => { writer.WriteNetworkObject(value.Ship);writer.WriteInt32(value.X);writer.WriteInt32(value.Y);writer.WriteInt32(value.Z);writer.WriteSingle(value.OffsetX);writer.WriteSingle(value.OffsetZ);writer.WriteSingle(value.Yaw); });
		}


		/// <summary>
		/// Extension form of the AdminPanel entry registered above, performing the same single
		/// reference write.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EAdminPanelFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.AdminPanel value)
		{
			writer.WriteNetworkBehaviour(value);
		}

		/// <summary>
		/// Writes the seven fields in the order Uid, Item, Amount, X, Y, Turned, Worn; the BagStack
		/// reader builds the struct from exactly this sequence.
		/// </summary>
		public static void Write___Prinodex_002ECombat_002EBagStackFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Combat.BagStack value)
		{
			writer.WriteInt32(value.Uid);
			writer.WriteString(value.Item);
			writer.WriteInt32(value.Amount);
			writer.WriteInt32(value.X);
			writer.WriteInt32(value.Y);
			writer.WriteBoolean(value.Turned);
			// Calling the Wear writer keeps one encoding for that enum; inlining a different cast
			// here would desync the BagStack and Wear readers.
			Write___Prinodex_002ECombat_002EItems_002EWearFishNet_002ESerializing_002EGenerated(writer, value.Worn);
		}

		/// <summary>
		/// Extension form of the Wear registration; a value above 255 wraps as described there.
		/// </summary>
		public static void Write___Prinodex_002ECombat_002EItems_002EWearFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Combat.Items.Wear value)
		{
			writer.WriteUInt8Unpacked((byte)value);
		}

		/// <summary>
		/// The two strings sit on either side of the Done flag. A reader that swapped Machine and
		/// Item would still parse without error but would exchange their contents, because both are
		/// strings.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EMachineItemFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.MachineItem value)
		{
			writer.WriteString(value.Machine);
			writer.WriteBoolean(value.Done);
			writer.WriteString(value.Item);
			writer.WriteInt32(value.Amount);
		}

		/// <summary>
		/// Machine and Recipe are both strings, so swapping their order would not fail, only swap
		/// contents. The two ticks go out as UInt32, matching their uint fields.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EMachineJobFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.MachineJob value)
		{
			writer.WriteString(value.Machine);
			writer.WriteString(value.Recipe);
			writer.WriteUInt32(value.StartTick);
			writer.WriteUInt32(value.DoneTick);
		}

		/// <summary>
		/// Ten fields, mostly byte-sized, with Version first and Name, the only variable-length
		/// field, last. The CharacterLook reader reads the same ten fields in the same order.
		/// </summary>
		public static void Write___Prinodex_002ECore_002ECharacterLookFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Core.CharacterLook value)
		{
			writer.WriteUInt8Unpacked(value.Version);
			writer.WriteBoolean(value.Female);
			writer.WriteUInt8Unpacked(value.Skin);
			writer.WriteUInt8Unpacked(value.HairStyle);
			writer.WriteUInt8Unpacked(value.HairColour);
			writer.WriteUInt8Unpacked(value.Outfit);
			writer.WriteUInt8Unpacked(value.Colourway);
			writer.WriteBoolean(value.Beard);
			writer.WriteBoolean(value.Hood);
			writer.WriteString(value.Name);
		}

		/// <summary>
		/// Element encoding is left to WriteArray&lt;int&gt;.
		/// </summary>
		public static void Write_System_002EInt32_005B_005DFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, System.Int32[] value)
		{
			writer.WriteArray<System.Int32>(value);
		}

		/// <summary>
		/// Byte arrays use the same WriteArray path as the other array writers.
		/// </summary>
		public static void Write_System_002EByte_005B_005DFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, System.Byte[] value)
		{
			writer.WriteArray<System.Byte>(value);
		}

		public static void Write_UnityEngine_002EVector3_005B_005DFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, UnityEngine.Vector3[] value)
		{
			writer.WriteArray<UnityEngine.Vector3>(value);
		}

		/// <summary>
		/// Extension form of the Channel registration, with the same byte cast.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EPlayerChat_002EChannelFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.PlayerChat.Channel value)
		{
			writer.WriteUInt8Unpacked((byte)value);
		}

		/// <summary>
		/// Recipe precedes Count; the CraftOrder reader must keep that order.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002ECraftOrderFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.CraftOrder value)
		{
			writer.WriteString(value.Recipe);
			writer.WriteInt32(value.Count);
		}

		/// <summary>
		/// Sent as a behaviour reference, like AdminPanel.
		/// </summary>
		public static void Write___Prinodex_002EShip_002EShipControllerFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Ship.ShipController value)
		{
			writer.WriteNetworkBehaviour(value);
		}

		/// <summary>
		/// Sent as a behaviour reference; the container's contents are not written here.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EItemContainerFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.ItemContainer value)
		{
			writer.WriteNetworkBehaviour(value);
		}

		/// <summary>
		/// Layout: Move, Yaw, eight bools from Sprint through GrappleAiming, Aim, HookShip,
		/// HookPoint. Adding a field to MoveInput also needs a matching line in the Compare
		/// overload above, or two inputs that differ only in that field would compare equal.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EPlayerMover_002EMoveInputFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.PlayerMover.MoveInput value)
		{
			writer.WriteVector2(value.Move);
			writer.WriteSingle(value.Yaw);
			writer.WriteBoolean(value.Sprint);
			writer.WriteBoolean(value.Walk);
			writer.WriteBoolean(value.Crouch);
			writer.WriteBoolean(value.JumpPressed);
			writer.WriteBoolean(value.JumpHeld);
			writer.WriteBoolean(value.GrappleFire);
			writer.WriteBoolean(value.GrappleLetGo);
			writer.WriteBoolean(value.GrappleAiming);
			writer.WriteVector3(value.Aim);
			writer.WriteInt32(value.HookShip);
			writer.WriteVector3(value.HookPoint);
		}

		/// <summary>
		/// Element writes go through the MoveInput writer registered above.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EPlayerMover_002EMoveInput_005B_005DFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.PlayerMover.MoveInput[] value)
		{
			writer.WriteArray<Prinodex.Player.PlayerMover.MoveInput>(value);
		}

		/// <summary>
		/// Writes all 39 MoveState fields with no conditional skipping, so every field is sent even
		/// when Grappling or Gliding is false. Settling is written as UInt16, and JumpBuffer,
		/// Coyote, Reel and BendCount as one byte each.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EPlayerMover_002EMoveStateFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.PlayerMover.MoveState value)
		{
			writer.WriteNetworkObject(value.Ship);
			writer.WriteVector3(value.Position);
			writer.WriteVector3(value.Velocity);
			writer.WriteBoolean(value.Grounded);
			writer.WriteBoolean(value.Wedged);
			writer.WriteBoolean(value.Sliding);
			writer.WriteBoolean(value.Braced);
			writer.WriteUInt16(value.Settling);
			writer.WriteBoolean(value.Crouched);
			writer.WriteUInt8Unpacked(value.JumpBuffer);
			writer.WriteUInt8Unpacked(value.Coyote);
			writer.WriteSingle(value.SprintAcceleration);
			writer.WriteBoolean(value.Grappling);
			writer.WriteNetworkObject(value.AnchorShip);
			writer.WriteNetworkObject(value.AnchorField);
			writer.WriteVector3(value.Anchor);
			writer.WriteSingle(value.RopeLength);
			writer.WriteUInt8Unpacked(value.Reel);
			writer.WriteSingle(value.GrappleCooldown);
			writer.WriteSingle(value.BoostCharge);
			writer.WriteSingle(value.BoostArmed);
			writer.WriteSingle(value.BoostLeft);
			writer.WriteVector3(value.BoostDirection);
			writer.WriteSingle(value.AirBonus);
			writer.WriteBoolean(value.Gliding);
			writer.WriteSingle(value.GlidePitch);
			writer.WriteSingle(value.GlideHeading);
			writer.WriteSingle(value.GlideBank);
			writer.WriteSingle(value.GlideFlare);
			writer.WriteSingle(value.GlideOpen);
			// All four bend slots are always written, whatever BendCount holds, and BendCount
			// comes after them rather than before.
			writer.WriteVector3(value.Bend0);
			writer.WriteVector3(value.Bend1);
			writer.WriteVector3(value.Bend2);
			writer.WriteVector3(value.Bend3);
			writer.WriteUInt8Unpacked(value.BendCount);
			writer.WriteSingle(value.RopeHealth);
			writer.WriteSingle(value.Knockdown);
			writer.WriteBoolean(value.Rappelling);
			writer.WriteVector3(value.WallNormal);
		}

		/// <summary>
		/// Buff first through its byte writer, then Level and Ends.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EBuffStateFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.BuffState value)
		{
			Write___Prinodex_002ECombat_002EMeals_002EBuffFishNet_002ESerializing_002EGenerated(writer, value.Buff);
			writer.WriteInt32(value.Level);
			writer.WriteSingle(value.Ends);
		}

		/// <summary>
		/// Byte cast; Buff values round-trip only within 0–255.
		/// </summary>
		public static void Write___Prinodex_002ECombat_002EMeals_002EBuffFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Combat.Meals.Buff value)
		{
			writer.WriteUInt8Unpacked((byte)value);
		}

		/// <summary>
		/// Ship reference, then integer X, Y, Z and float OffsetX, OffsetZ, Yaw. There is no
		/// OffsetY.
		/// </summary>
		public static void Write___Prinodex_002EPlayer_002EShipCargo_002ESpotFishNet_002ESerializing_002EGenerated(this FishNet.Serializing.Writer writer, Prinodex.Player.ShipCargo.Spot value)
		{
			writer.WriteNetworkObject(value.Ship);
			writer.WriteInt32(value.X);
			writer.WriteInt32(value.Y);
			writer.WriteInt32(value.Z);
			writer.WriteSingle(value.OffsetX);
			writer.WriteSingle(value.OffsetZ);
			writer.WriteSingle(value.Yaw);
		}
	}
}
namespace FishNet.Serializing.Generated
{
	public static partial class GeneratedReaders___Internal
	{
		
		/// <summary>
		/// Registers one read delegate per type in GenericReader&lt;T&gt;, covering the same
		/// seventeen types as the writer registrations. As with the writers, each lambda duplicates
		/// the named reader for the same type below.
		/// </summary>
		[UnityEngine.RuntimeInitializeOnLoadMethodAttribute]
		private static void InitializeOnce()
		{
			// The explicit cast throws InvalidCastException if the behaviour read is of some other
			// type; a null result casts to null.
			GenericReader<Prinodex.Player.AdminPanel>.SetRead((FishNet.Serializing.Reader reader) => { return (Prinodex.Player.AdminPanel)reader.ReadNetworkBehaviour(); });
			// C# runs object-initializer assignments top to bottom, so the listed order is the
			// read order and must match the BagStack writer field for field.
			GenericReader<Prinodex.Combat.BagStack>.SetRead((FishNet.Serializing.Reader reader) => { return new Prinodex.Combat.BagStack()
			{
				Uid = reader.ReadInt32(),
				Item = reader.ReadStringAllocated(),
				Amount = reader.ReadInt32(),
				X = reader.ReadInt32(),
				Y = reader.ReadInt32(),
				Turned = reader.ReadBoolean(),
				Worn = Read___Prinodex_002ECombat_002EItems_002EWearFishNet_002ESerializing_002EGenerated(reader),
			}; });
			// Any byte becomes a Wear value; nothing checks that it names a defined member.
			GenericReader<Prinodex.Combat.Items.Wear>.SetRead((FishNet.Serializing.Reader reader) => { return (Prinodex.Combat.Items.Wear)reader.ReadUInt8Unpacked(); });
			// Machine, Done, Item, Amount: the same order as the MachineItem writer.
			GenericReader<Prinodex.Player.MachineItem>.SetRead((FishNet.Serializing.Reader reader) => { return new Prinodex.Player.MachineItem()
			{
				Machine = reader.ReadStringAllocated(),
				Done = reader.ReadBoolean(),
				Item = reader.ReadStringAllocated(),
				Amount = reader.ReadInt32(),
			}; });
			// Both ticks are read as UInt32, mirroring the writer.
			GenericReader<Prinodex.Player.MachineJob>.SetRead((FishNet.Serializing.Reader reader) => { return new Prinodex.Player.MachineJob()
			{
				Machine = reader.ReadStringAllocated(),
				Recipe = reader.ReadStringAllocated(),
				StartTick = reader.ReadUInt32(),
				DoneTick = reader.ReadUInt32(),
			}; });
			// Each call builds a fresh array through ReadArrayAllocated.
			GenericReader<System.Int32[]>.SetRead((FishNet.Serializing.Reader reader) => { return reader.ReadArrayAllocated<System.Int32>(); });
			GenericReader<UnityEngine.Vector3[]>.SetRead((FishNet.Serializing.Reader reader) => { return reader.ReadArrayAllocated<UnityEngine.Vector3>(); });
			// Same unchecked byte-to-enum cast as Wear.
			GenericReader<Prinodex.Player.PlayerChat.Channel>.SetRead((FishNet.Serializing.Reader reader) => { return (Prinodex.Player.PlayerChat.Channel)reader.ReadUInt8Unpacked(); });
			// Recipe, then Count, matching the writer.
			GenericReader<Prinodex.Player.CraftOrder>.SetRead((FishNet.Serializing.Reader reader) => { return new Prinodex.Player.CraftOrder()
			{
				Recipe = reader.ReadStringAllocated(),
				Count = reader.ReadInt32(),
			}; });
			// The cast fails with InvalidCastException if the behaviour is not a ShipController.
			GenericReader<Prinodex.Ship.ShipController>.SetRead((FishNet.Serializing.Reader reader) => { return (Prinodex.Ship.ShipController)reader.ReadNetworkBehaviour(); });
			// The cast fails with InvalidCastException if the behaviour is not an ItemContainer.
			GenericReader<Prinodex.Player.ItemContainer>.SetRead((FishNet.Serializing.Reader reader) => { return (Prinodex.Player.ItemContainer)reader.ReadNetworkBehaviour(); });
			// The initializer order is the wire order; inserting a field in the middle here
			// without doing the same in the writer shifts every later field.
			GenericReader<Prinodex.Player.PlayerMover.MoveInput>.SetRead((FishNet.Serializing.Reader reader) => { return new Prinodex.Player.PlayerMover.MoveInput()
			{
				Move = reader.ReadVector2(),
				Yaw = reader.ReadSingle(),
				Sprint = reader.ReadBoolean(),
				Walk = reader.ReadBoolean(),
				Crouch = reader.ReadBoolean(),
				JumpPressed = reader.ReadBoolean(),
				JumpHeld = reader.ReadBoolean(),
				GrappleFire = reader.ReadBoolean(),
				GrappleLetGo = reader.ReadBoolean(),
				GrappleAiming = reader.ReadBoolean(),
				Aim = reader.ReadVector3(),
				HookShip = reader.ReadInt32(),
				HookPoint = reader.ReadVector3(),
			}; });
			// Elements are read with the MoveInput reader registered above.
			GenericReader<Prinodex.Player.PlayerMover.MoveInput[]>.SetRead((FishNet.Serializing.Reader reader) => { return reader.ReadArrayAllocated<Prinodex.Player.PlayerMover.MoveInput>(); });
			// Reads the 39 fields in writer order; a mismatch anywhere misreads every field after
			// it.
			GenericReader<Prinodex.Player.PlayerMover.MoveState>.SetRead((FishNet.Serializing.Reader reader) => { return new Prinodex.Player.PlayerMover.MoveState()
			{
				Ship = reader.ReadNetworkObject(),
				Position = reader.ReadVector3(),
				Velocity = reader.ReadVector3(),
				Grounded = reader.ReadBoolean(),
				Wedged = reader.ReadBoolean(),
				Sliding = reader.ReadBoolean(),
				Braced = reader.ReadBoolean(),
				Settling = reader.ReadUInt16(),
				Crouched = reader.ReadBoolean(),
				JumpBuffer = reader.ReadUInt8Unpacked(),
				Coyote = reader.ReadUInt8Unpacked(),
				SprintAcceleration = reader.ReadSingle(),
				Grappling = reader.ReadBoolean(),
				AnchorShip = reader.ReadNetworkObject(),
				AnchorField = reader.ReadNetworkObject(),
				Anchor = reader.ReadVector3(),
				RopeLength = reader.ReadSingle(),
				Reel = reader.ReadUInt8Unpacked(),
				GrappleCooldown = reader.ReadSingle(),
				BoostCharge = reader.ReadSingle(),
				BoostArmed = reader.ReadSingle(),
				BoostLeft = reader.ReadSingle(),
				BoostDirection = reader.ReadVector3(),
				AirBonus = reader.ReadSingle(),
				Gliding = reader.ReadBoolean(),
				GlidePitch = reader.ReadSingle(),
				GlideHeading = reader.ReadSingle(),
				GlideBank = reader.ReadSingle(),
				GlideFlare = reader.ReadSingle(),
				GlideOpen = reader.ReadSingle(),
				Bend0 = reader.ReadVector3(),
				Bend1 = reader.ReadVector3(),
				Bend2 = reader.ReadVector3(),
				Bend3 = reader.ReadVector3(),
				BendCount = reader.ReadUInt8Unpacked(),
				RopeHealth = reader.ReadSingle(),
				Knockdown = reader.ReadSingle(),
				Rappelling = reader.ReadBoolean(),
				WallNormal = reader.ReadVector3(),
			}; });
			// Buff comes first through its byte reader, then Level and Ends.
			GenericReader<Prinodex.Player.BuffState>.SetRead((FishNet.Serializing.Reader reader) => { return new Prinodex.Player.BuffState()
			{
				Buff = Read___Prinodex_002ECombat_002EMeals_002EBuffFishNet_002ESerializing_002EGenerated(reader),
				Level = reader.ReadInt32(),
				Ends = reader.ReadSingle(),
			}; });
			// Unchecked byte-to-enum cast, as for Wear.
			GenericReader<Prinodex.Combat.Meals.Buff>.SetRead((FishNet.Serializing.Reader reader) => { return (Prinodex.Combat.Meals.Buff)reader.ReadUInt8Unpacked(); });
			// Ship reference first, then X, Y, Z and the three floats, in writer order.
			GenericReader<Prinodex.Player.ShipCargo.Spot>.SetRead((FishNet.Serializing.Reader reader) => { return new Prinodex.Player.ShipCargo.Spot()
			{
				Ship = reader.ReadNetworkObject(),
				X = reader.ReadInt32(),
				Y = reader.ReadInt32(),
				Z = reader.ReadInt32(),
				OffsetX = reader.ReadSingle(),
				OffsetZ = reader.ReadSingle(),
				Yaw = reader.ReadSingle(),
			}; });
		}

		/// <summary>
		/// Unlike the writers, the readers take Reader as a plain parameter, so they are called as
		/// static methods rather than as extensions.
		/// </summary>
		public static Prinodex.Player.AdminPanel Read___Prinodex_002EPlayer_002EAdminPanelFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return (Prinodex.Player.AdminPanel)reader.ReadNetworkBehaviour();
		}

		/// <summary>
		/// Named twin of the BagStack lambda; any layout change must be made in both.
		/// </summary>
		public static Prinodex.Combat.BagStack Read___Prinodex_002ECombat_002EBagStackFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return new Prinodex.Combat.BagStack()
			{
				Uid = reader.ReadInt32(),
				Item = reader.ReadStringAllocated(),
				Amount = reader.ReadInt32(),
				X = reader.ReadInt32(),
				Y = reader.ReadInt32(),
				Turned = reader.ReadBoolean(),
				Worn = Read___Prinodex_002ECombat_002EItems_002EWearFishNet_002ESerializing_002EGenerated(reader),
			};
		}

		/// <summary>
		/// Returns whatever byte arrives as a Wear, with no range check.
		/// </summary>
		public static Prinodex.Combat.Items.Wear Read___Prinodex_002ECombat_002EItems_002EWearFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return (Prinodex.Combat.Items.Wear)reader.ReadUInt8Unpacked();
		}

		/// <summary>
		/// Field order matches the MachineItem writer.
		/// </summary>
		public static Prinodex.Player.MachineItem Read___Prinodex_002EPlayer_002EMachineItemFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return new Prinodex.Player.MachineItem()
			{
				Machine = reader.ReadStringAllocated(),
				Done = reader.ReadBoolean(),
				Item = reader.ReadStringAllocated(),
				Amount = reader.ReadInt32(),
			};
		}

		/// <summary>
		/// Field order matches the MachineJob writer.
		/// </summary>
		public static Prinodex.Player.MachineJob Read___Prinodex_002EPlayer_002EMachineJobFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return new Prinodex.Player.MachineJob()
			{
				Machine = reader.ReadStringAllocated(),
				Recipe = reader.ReadStringAllocated(),
				StartTick = reader.ReadUInt32(),
				DoneTick = reader.ReadUInt32(),
			};
		}

		/// <summary>
		/// Reads the ten fields in the CharacterLook writer's order, ending with Name.
		/// </summary>
		public static Prinodex.Core.CharacterLook Read___Prinodex_002ECore_002ECharacterLookFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return new Prinodex.Core.CharacterLook()
			{
				Version = reader.ReadUInt8Unpacked(),
				Female = reader.ReadBoolean(),
				Skin = reader.ReadUInt8Unpacked(),
				HairStyle = reader.ReadUInt8Unpacked(),
				HairColour = reader.ReadUInt8Unpacked(),
				Outfit = reader.ReadUInt8Unpacked(),
				Colourway = reader.ReadUInt8Unpacked(),
				Beard = reader.ReadBoolean(),
				Hood = reader.ReadBoolean(),
				Name = reader.ReadStringAllocated(),
			};
		}

		/// <summary>
		/// Returns a newly allocated int array.
		/// </summary>
		public static System.Int32[] Read_System_002EInt32_005B_005DFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return reader.ReadArrayAllocated<System.Int32>();
		}

		/// <summary>
		/// Returns a newly allocated Vector3 array.
		/// </summary>
		public static UnityEngine.Vector3[] Read_UnityEngine_002EVector3_005B_005DFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return reader.ReadArrayAllocated<UnityEngine.Vector3>();
		}

		/// <summary>
		/// Unchecked cast from the received byte to Channel.
		/// </summary>
		public static Prinodex.Player.PlayerChat.Channel Read___Prinodex_002EPlayer_002EPlayerChat_002EChannelFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return (Prinodex.Player.PlayerChat.Channel)reader.ReadUInt8Unpacked();
		}

		/// <summary>
		/// Recipe then Count, as written.
		/// </summary>
		public static Prinodex.Player.CraftOrder Read___Prinodex_002EPlayer_002ECraftOrderFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return new Prinodex.Player.CraftOrder()
			{
				Recipe = reader.ReadStringAllocated(),
				Count = reader.ReadInt32(),
			};
		}

		/// <summary>
		/// Casts the resolved behaviour; a wrong type throws.
		/// </summary>
		public static Prinodex.Ship.ShipController Read___Prinodex_002EShip_002EShipControllerFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return (Prinodex.Ship.ShipController)reader.ReadNetworkBehaviour();
		}

		/// <summary>
		/// Casts the resolved behaviour; a wrong type throws.
		/// </summary>
		public static Prinodex.Player.ItemContainer Read___Prinodex_002EPlayer_002EItemContainerFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return (Prinodex.Player.ItemContainer)reader.ReadNetworkBehaviour();
		}

		/// <summary>
		/// Twin of the MoveInput lambda above; keep the two in step.
		/// </summary>
		public static Prinodex.Player.PlayerMover.MoveInput Read___Prinodex_002EPlayer_002EPlayerMover_002EMoveInputFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return new Prinodex.Player.PlayerMover.MoveInput()
			{
				Move = reader.ReadVector2(),
				Yaw = reader.ReadSingle(),
				Sprint = reader.ReadBoolean(),
				Walk = reader.ReadBoolean(),
				Crouch = reader.ReadBoolean(),
				JumpPressed = reader.ReadBoolean(),
				JumpHeld = reader.ReadBoolean(),
				GrappleFire = reader.ReadBoolean(),
				GrappleLetGo = reader.ReadBoolean(),
				GrappleAiming = reader.ReadBoolean(),
				Aim = reader.ReadVector3(),
				HookShip = reader.ReadInt32(),
				HookPoint = reader.ReadVector3(),
			};
		}

		/// <summary>
		/// Uses the MoveInput reader for each element.
		/// </summary>
		public static Prinodex.Player.PlayerMover.MoveInput[] Read___Prinodex_002EPlayer_002EPlayerMover_002EMoveInput_005B_005DFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return reader.ReadArrayAllocated<Prinodex.Player.PlayerMover.MoveInput>();
		}

		/// <summary>
		/// Twin of the MoveState lambda; both must follow the MoveState writer order.
		/// </summary>
		public static Prinodex.Player.PlayerMover.MoveState Read___Prinodex_002EPlayer_002EPlayerMover_002EMoveStateFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return new Prinodex.Player.PlayerMover.MoveState()
			{
				Ship = reader.ReadNetworkObject(),
				Position = reader.ReadVector3(),
				Velocity = reader.ReadVector3(),
				Grounded = reader.ReadBoolean(),
				Wedged = reader.ReadBoolean(),
				Sliding = reader.ReadBoolean(),
				Braced = reader.ReadBoolean(),
				Settling = reader.ReadUInt16(),
				Crouched = reader.ReadBoolean(),
				JumpBuffer = reader.ReadUInt8Unpacked(),
				Coyote = reader.ReadUInt8Unpacked(),
				SprintAcceleration = reader.ReadSingle(),
				Grappling = reader.ReadBoolean(),
				AnchorShip = reader.ReadNetworkObject(),
				AnchorField = reader.ReadNetworkObject(),
				Anchor = reader.ReadVector3(),
				RopeLength = reader.ReadSingle(),
				Reel = reader.ReadUInt8Unpacked(),
				GrappleCooldown = reader.ReadSingle(),
				BoostCharge = reader.ReadSingle(),
				BoostArmed = reader.ReadSingle(),
				BoostLeft = reader.ReadSingle(),
				BoostDirection = reader.ReadVector3(),
				AirBonus = reader.ReadSingle(),
				Gliding = reader.ReadBoolean(),
				GlidePitch = reader.ReadSingle(),
				GlideHeading = reader.ReadSingle(),
				GlideBank = reader.ReadSingle(),
				GlideFlare = reader.ReadSingle(),
				GlideOpen = reader.ReadSingle(),
				Bend0 = reader.ReadVector3(),
				Bend1 = reader.ReadVector3(),
				Bend2 = reader.ReadVector3(),
				Bend3 = reader.ReadVector3(),
				BendCount = reader.ReadUInt8Unpacked(),
				RopeHealth = reader.ReadSingle(),
				Knockdown = reader.ReadSingle(),
				Rappelling = reader.ReadBoolean(),
				WallNormal = reader.ReadVector3(),
			};
		}

		/// <summary>
		/// Reads Buff, Level and Ends in that order.
		/// </summary>
		public static Prinodex.Player.BuffState Read___Prinodex_002EPlayer_002EBuffStateFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return new Prinodex.Player.BuffState()
			{
				Buff = Read___Prinodex_002ECombat_002EMeals_002EBuffFishNet_002ESerializing_002EGenerated(reader),
				Level = reader.ReadInt32(),
				Ends = reader.ReadSingle(),
			};
		}

		/// <summary>
		/// Unchecked cast from the received byte to Buff.
		/// </summary>
		public static Prinodex.Combat.Meals.Buff Read___Prinodex_002ECombat_002EMeals_002EBuffFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return (Prinodex.Combat.Meals.Buff)reader.ReadUInt8Unpacked();
		}

		/// <summary>
		/// Reads Ship, X, Y, Z, OffsetX, OffsetZ and Yaw in writer order.
		/// </summary>
		public static Prinodex.Player.ShipCargo.Spot Read___Prinodex_002EPlayer_002EShipCargo_002ESpotFishNet_002ESerializing_002EGenerated(FishNet.Serializing.Reader reader)
		{
			return new Prinodex.Player.ShipCargo.Spot()
			{
				Ship = reader.ReadNetworkObject(),
				X = reader.ReadInt32(),
				Y = reader.ReadInt32(),
				Z = reader.ReadInt32(),
				OffsetX = reader.ReadSingle(),
				OffsetZ = reader.ReadSingle(),
				Yaw = reader.ReadSingle(),
			};
		}
	}
}
