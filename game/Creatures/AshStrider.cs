using FishNet.Component.Transforming;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using Prinodex.Combat;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// The ash strider: a long-legged, deer-like beast that walks slowly, flees fast and is startled
    /// from further off, and leaves a strider carcass.
    /// </summary>
    public sealed class AshStrider : Deer
    {
        /// <summary>
        /// These four tune the inherited deer behaviour; together with the species name and carcass
        /// kind they are all that sets the strider apart.
        /// </summary>
        protected override float WalkSpeed => 1.4f;
        protected override float FleeSpeed => 7.5f;
        protected override float StartleDistance => 12f;
        protected override float FleeSeconds => 6f;

        public override string Species => "ash strider";
        protected override byte CarcassKind => Carcass.StriderKind;
    }
}
