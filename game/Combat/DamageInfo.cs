using UnityEngine;

namespace Prinodex.Combat
{
    /// <summary>A hit: how much, its push, where it landed, and who dealt it from where; an attacker id below 0 means it wasn't a player.</summary>
    public struct DamageInfo
    {
        public float Amount;
        public Vector3 Impulse;
        public Vector3 Point;
        public int AttackerId;
        public Vector3 AttackerPosition;

        /// <summary>
        /// AttackerId 0 counts as a player, so a hit from anything else must carry a negative id.
        /// </summary>
        public bool FromPlayer => AttackerId >= 0;
    }
}
