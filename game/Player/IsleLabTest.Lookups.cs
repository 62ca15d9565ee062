/*
 * Static lookups that query shared game state: placed items, chat lines and ship design presets.
 */
using System;
using System.Linq;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using Prinodex.Combat;
using static Prinodex.Combat.Knowledge;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        /// <summary>
        /// Counts entries in Placed.All whose Item exactly equals crew_chest, case-sensitively;
        /// returns zero when none match.
        /// </summary>
        internal static int ChestsPlaced()
            => Placed.All.Count(p => p.Item == "crew_chest");

        /// <summary>
        /// True if any chat line on the given channel contains part, compared ordinally and
        /// case-sensitively.
        /// </summary>
        internal static bool Said(PlayerChat.Channel channel, string part)
            => PlayerChat.Lines.Any(l => l.Channel == channel && l.Text.Contains(part));

        /// Names aren't unique; this takes the first design with the name.
        internal static int DesignIndex(string name)
            => Array.FindIndex(ShipPresets.Designs, d => d.Name == name);
    }
}
