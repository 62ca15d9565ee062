using Prinodex.Combat;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// The ram: lowland, big-horned -- the stag's body with the heavier hit. Chosen
    /// on the owner's authored art, the way the deer and the fox stand (2026-10-13/14).
    /// </summary>
    public sealed class Ram : Stag
    {
        /// <summary>
        /// Only these values differ from Stag; every behaviour comes from the base class.
        /// </summary>
        protected override float WalkSpeed => 1.1f;

        protected override float FleeSpeed => 5.5f;

        /// <summary>One step, then the horns down: a measurable step up from the stag.</summary>
        protected override float ChargeSpeed => 6.5f;

        protected override float StartleDistance => 9f;

        protected override float Damage => 14f;

        public override string Species => "ram";

        /// <summary>
        /// Without this override the ram would report Stag's carcass kind.
        /// </summary>
        protected override byte CarcassKind => Carcass.RamKind;
    }
}
