using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Player;

namespace Prinodex.Player
{
    /// <summary>A single player's combat skills. Synchronised to that player only.</summary>
    public sealed class PlayerSkills : NetworkBehaviour, IPractice
    {
        // Practice per skill, in Skills.All order. Practice (not levels) is synchronized —
        // the server grants it on hits/kills; the client derives levels.
        public readonly SyncList<int> _practice = new SyncList<int>();

        public int PracticeIn(string skill)
        {
            int i = System.Array.IndexOf(Skills.All, skill);
            // An unknown skill, or a list not yet synced to this client, reads as zero practice.
            return i < 0 || i >= _practice.Count ? 0 : _practice[i];
        }

        /// <summary>Level (1-10) of a skill on this connection.</summary>
        public int SkillLevel(string skill)
        {
            return Skills.LevelOf(PracticeIn(skill));
        }

        // ------------------------------------------------------------------ static helper

        public static PlayerSkills Mine { get; private set; }

        /// <summary>Convenience: level of a skill for the local player (1 when there is none yet).</summary>
        public static int Local(string skill)
        {
            // With no owned player yet, this answers level 1 without asking Skills.
            return Mine == null ? 1 : Mine.SkillLevel(skill);
        }

        // ------------------------------------------------------------------ server

        public override void OnStartServer()
        {
            base.OnStartServer();
            // One entry is added per skill in Skills.All order. The index into _practice must
            // match Skills.All everywhere.
            CharacterState saved = CharacterService.SavedState(CharacterService.KeyOf(Owner));
            foreach (string skill in Skills.All)
            {
                int practice = 0;
                // A saved character gets back the practice it had.
                if (saved != null && saved.Saved && saved.Skills != null)
                {
                    foreach (SavedSkill s in saved.Skills)
                    {
                        // A saved name that matches no skill is ignored. For a repeated name the
                        // last one wins. Negative practice becomes 0.
                        if (s.Skill == skill) practice = Mathf.Max(0, s.Practice);
                    }
                }
                _practice.Add(practice);
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (IsOwner) Mine = this;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Mine is only cleared if it still points here, so a newer owner is not unset.
            if (Mine == this) Mine = null;
        }

        /// <summary>Server-side: grants practice in a skill (from hits/kills). Levels up automatically.</summary>
        public void Practise(string skill, int amount)
        {
            // Only the server writes the synced list. Calls on clients do nothing.
            if (!IsServerStarted) return;
            int i = System.Array.IndexOf(Skills.All, skill);
            if (i < 0 || i >= _practice.Count || amount <= 0) return;
            // The level before and after is compared to detect a level-up. A jump over several
            // levels gives one message, with the final level.
            int before = Skills.LevelOf(_practice[i]);
            _practice[i] += amount;
            int now = Skills.LevelOf(_practice[i]);

            // On level up: notify
            if (now > before)
            {
                PlayerInventory inv = GetComponent<PlayerInventory>();
                inv?.ServerSay($"{Skills.Name(skill)} is now level {now}.");
                Debug.Log($"[Prinodex] Player {OwnerId}'s {skill} reached level {now}.");
            }
        }

        /// <summary>Admin: sets a skill to an exact level (1–10) by writing its practice — so the character then gains
        /// from that level like any other. Server-side.</summary>
        public void ServerSetLevel(string skill, int level)
        {
            int i = System.Array.IndexOf(Skills.All, skill);
            if (i < 0 || i >= _practice.Count) return;
            // This overwrites practice, so it can lower a level as well. It never sends the
            // level-up message.
            _practice[i] = Skills.PracticeFor(Mathf.Clamp(level, 1, 10));
        }

        /// <summary>Erases everything this character has learned — all skill practice back to zero — for starting a character over.</summary>
        public void ServerStartAgain()
        {
            // Entries are zeroed, not removed, so indexes stay aligned with Skills.All.
            for (int i = 0; i < _practice.Count; i++) _practice[i] = 0;
        }

        /// <summary>Exports skills for saving (practice, so a character re-levels as it was).</summary>
        public List<SavedSkill> ToSave()
        {
            List<SavedSkill> list = new List<SavedSkill>();
            for (int i = 0; i < _practice.Count && i < Skills.All.Length; i++)
            {
                // Zero-practice skills are left out. OnStartServer restores any missing skill as
                // 0.
                if (_practice[i] > 0) list.Add(new SavedSkill { Skill = Skills.All[i], Practice = _practice[i] });
            }
            return list;
        }
    }
}
