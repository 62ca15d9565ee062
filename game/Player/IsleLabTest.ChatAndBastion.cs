/*
 * Runs scripted checks on an isle as coroutines and reports each result through Report. The chat
 * scenario drives PlayerChat's server methods and checks the static Lines list, the notes sent
 * back, and the mutes.json and chat.log files in the data folder. The companions scenario spawns
 * two on one spot and measures how they part and keep apart while following. The camera helpers
 * share state: TrackCamera samples the boom reach each frame into fields that ResetReach clears
 * and NoteCameraRun logs, while TurnAround and WalkMeasured reset them and steer through scripted
 * controls. The bastion helpers convert between its cell grid, its local space and world space.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Prinodex.Core;
using Prinodex.Net;
using Prinodex.Ship;
using Prinodex.World.Isle;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        // Near and crew chat, the length cap, the rate limit, muting, the chat log and the chat box.
        private IEnumerator Chat(Isle isle)
        {
            // Both components are fetched first, so a missing one gives a single failed report and
            // ends the scenario.
            var chat = _mover.GetComponent<PlayerChat>();
            var crews = Crews.Instance;
            int me = _mover.OwnerId;
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);
            if (chat == null || crews == null)
            {
                Report(
                    $"chat: on the player ({chat != null}), crews ({crews != null})",
                    false);
                yield break;
            }

            // Lines is cleared so that LastOrDefault below reads the line from this say and not
            // one left by an earlier scenario.
            PlayerChat.Lines.Clear();
            // The padded text must come back trimmed to "Hello, anyone near?". The returned count
            // includes the speaker, so at least one listener is expected.
            int heard = chat.ServerSay(PlayerChat.Channel.Near, "  Hello, anyone near?  ");
            yield return new WaitForSeconds(0.5f);
            var line = PlayerChat.Lines.LastOrDefault();
            Report(
                $"chat: near reaches the speaker ({heard} heard), as \"{line.Name}: {line.Text}\"",
                heard >= 1
                && line.Channel == PlayerChat.Channel.Near
                && line.Text == "Hello, anyone near?"
                && !string.IsNullOrEmpty(line.Name));
            // No crew has been made yet, so this say must reach nobody and leave a Note explaining
            // why.
            heard = chat.ServerSay(PlayerChat.Channel.Crew, "Crew, where are you?");
            yield return new WaitForSeconds(0.5f);
            Report(
                $"chat: crew chat without a crew is refused ({heard} heard), with a note why ({Said(PlayerChat.Channel.Note, "not in a crew")})",
                heard == 0 && Said(PlayerChat.Channel.Note, "not in a crew"));
            // The short wait lets the new crew take effect before the same crew line is tried
            // again.
            crews.ServerCreate(me);
            yield return new WaitForSeconds(0.3f);
            heard = chat.ServerSay(PlayerChat.Channel.Crew, "Crew, where are you?");
            yield return new WaitForSeconds(0.5f);
            Report(
                $"chat: in a crew, crew chat goes ({heard} heard)",
                heard >= 1 && Said(PlayerChat.Channel.Crew, "where are you"));

            // 400 characters is more than the cap, so the stored line must be exactly MaxLength
            // long.
            heard = chat.ServerSay(PlayerChat.Channel.Near, new string('a', 400));
            yield return new WaitForSeconds(0.5f);
            Report(
                $"chat: a long message is cut to {PlayerChat.MaxLength} ({PlayerChat.Lines.LastOrDefault().Text?.Length})",
                heard >= 1 && PlayerChat.Lines.LastOrDefault().Text?.Length == PlayerChat.MaxLength);

            // The greeting, the accepted crew line and the long line have already gone through, so
            // with four and five the test expects five within ten seconds; six must then be
            // refused with a "Slow down" note.
            int spoke = chat.ServerSay(PlayerChat.Channel.Near, "four")
                      + chat.ServerSay(PlayerChat.Channel.Near, "five");
            heard = chat.ServerSay(PlayerChat.Channel.Near, "six");
            yield return new WaitForSeconds(0.5f);
            Report(
                $"chat: five in ten seconds go ({spoke > 1}), a sixth doesn't ({heard} heard, \"Slow down\" {Said(PlayerChat.Channel.Note, "Slow down")})",
                spoke >= 2 && heard == 0 && Said(PlayerChat.Channel.Note, "Slow down"));
            // Waiting past the ten-second window keeps the rate limit from refusing the mute
            // checks below.
            yield return new WaitForSeconds(10.5f);

            chat.ServerSetMuted(true);
            yield return new WaitForSeconds(0.5f);
            // Persistence is checked by looking for the owner's string anywhere in mutes.json.
            string mutes = Path.Combine(CharacterService.DataFolder(), "mutes.json");
            string owner = CharacterService.OwnerOf(_mover.Owner);
            bool kept = File.Exists(mutes) && File.ReadAllText(mutes).Contains(owner);
            // While muted, a say must reach nobody and bring back a Note mentioning "muted".
            heard = chat.ServerSay(PlayerChat.Channel.Near, "Can you hear me?");
            yield return new WaitForSeconds(0.5f);
            Report(
                $"chat: a muted player isn't heard ({heard}), is told so ({Said(PlayerChat.Channel.Note, "muted")}), kept in mutes.json ({kept})",
                chat.Muted && heard == 0 && Said(PlayerChat.Channel.Note, "muted") && kept);
            chat.ServerSetMuted(false);
            yield return new WaitForSeconds(0.5f);
            heard = chat.ServerSay(PlayerChat.Channel.Near, "Back again.");
            yield return new WaitForSeconds(0.5f);
            Report(
                $"chat: unmuted, heard again ({heard})",
                !chat.Muted && heard >= 1 && Said(PlayerChat.Channel.Near, "Back again."));

            // The log is read after the refused muted line, so that line must be absent while the
            // greeting and a crew line are present.
            string log = Path.Combine(CharacterService.DataFolder(), "chat.log");
            string said = File.Exists(log) ? File.ReadAllText(log) : "";
            Report(
                $"chat: chat.log has the near and crew lines ({said.Contains("[near]") && said.Contains("Hello, anyone near?")}, {said.Contains("[crew]") && said.Contains("where are you")}), not the refused one ({!said.Contains("Can you hear me?")})",
                said.Contains("Hello, anyone near?") && said.Contains("[crew]")
                && !said.Contains("Can you hear me?"));

            // A crew line is put on screen before the box opens, so the picture shows both
            // received and typed text.
            chat.ServerSay(PlayerChat.Channel.Crew, "Meet at the slipway.");
            yield return new WaitForSeconds(0.5f);
            chat.Open();
            chat.LabType(PlayerChat.Channel.Crew, "On my way");
            yield return Picture("chat");
            chat.Close();
            Report(
                $"chat: the box opens and closes ({!PlayerChat.IsOpen}, keys free again {!Controls.Typing})",
                !PlayerChat.IsOpen && !Controls.Typing);
            // Leaving the crew keeps later scenarios from starting with one.
            crews.ServerLeave(me);
        }

        // Two companions start on one spot, part, and stay apart while following the player.
        private IEnumerator Companions(Isle isle)
        {
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

            // Both spawn at the same point 2.3 m behind the player, so they must start under 0.2 m
            // apart.
            var a = Spawn(_mover.transform.position - _mover.Graphics.forward * 2.3f);
            var b = Spawn(_mover.transform.position - _mover.Graphics.forward * 2.3f);
            Report($"companions: two start on one spot ({Separation(a, b):F2} m apart)", Separation(a, b) < 0.2f);
            // After three seconds they must be at least 1.2 m apart and still within 4 m of the
            // player.
            yield return new WaitForSeconds(3f);
            Report(
                $"companions: and part ({Separation(a, b):F2} m apart, {Vector3.Distance(a.transform.position, _mover.transform.position):F1} and {Vector3.Distance(b.transform.position, _mover.transform.position):F1} m from you)",
                Separation(a, b) >= 1.2f
                    && Vector3.Distance(a.transform.position, _mover.transform.position) < 4f
                    && Vector3.Distance(b.transform.position, _mover.transform.position) < 4f);
            yield return PictureFrom(
                _mover.transform.position - _mover.Graphics.forward * 7f + _mover.Graphics.right * 2f + Vector3.up * 3f,
                _mover.transform.position - _mover.Graphics.forward * 1.5f,
                "companions");

            // The target is 18 m along the facing, lifted 1.6 m above the ground there, so the
            // companions have to run to catch up.
            Vector3 ahead = _mover.transform.position + _mover.Graphics.forward * 18f;
            ahead.y = isle.GroundHeight(ahead) + 1.6f;
            yield return Settle(ahead);
            // Sampling every 0.1 s for 3 s gives about 30 readings. The smallest separation must
            // stay at or above 0.9 m.
            float closest = float.MaxValue, elapsed = 0f;
            while (elapsed < 3f)
            {
                closest = Mathf.Min(closest, Separation(a, b));
                yield return new WaitForSeconds(0.1f);
                elapsed += 0.1f;
            }

            // An extra 1.5 s lets them come to rest before the final distances are checked.
            yield return new WaitForSeconds(1.5f);
            Report(
                $"companions: running after you they stay apart (never under {closest:F2} m), and settle {Separation(a, b):F2} m apart, {Vector3.Distance(a.transform.position, _mover.transform.position):F1} m from you",
                closest >= 0.9f && Separation(a, b) >= 1.2f
                    && Vector3.Distance(a.transform.position, _mover.transform.position) < 4f);
            a.Despawn();
            b.Despawn();
        }

        // Tracks the camera reach every frame while measuring: its range, and how often and how far it jumps in.
        internal IEnumerator TrackCamera()
        {
            // Only drops in reach count as jumps in. For example, 3.0 m falling to 2.6 m is a 0.4
            // m jump, above 0.25, while a growing reach gives a negative value that is never
            // counted.
            while (measuring)
            {
                float reach = _mover.CameraReachNow;
                // The measured guard skips the first frame after ResetReach, because reachWas
                // still holds the last value of the previous run.
                if (measured > 0 && reachWas > 0f)
                {
                    biggestJump = Mathf.Max(biggestJump, reachWas - reach);
                    if (reachWas - reach > 0.25f)
                    {
                        jumps++;
                    }
                }

                reachMin = Mathf.Min(reachMin, reach);
                reachMax = Mathf.Max(reachMax, reach);
                reachWas = reach;
                measured++;
                yield return null;
            }
        }

        internal void ResetReach()
        {
            // Starting the minimum at float.MaxValue lets the first sample replace it.
            reachMin = float.MaxValue;
            reachMax = 0f;
            biggestJump = 0f;
            jumps = 0;
            measured = 0;
        }

        internal void NoteCameraRun(string route)
        {
            Debug.Log(string.Format(
                "[Prinodex] ISLE camera {0}: boom {1:F2} to {2:F2} m, {3} jumps in, the biggest {4:F2} m, over {5} frames",
                route, reachMin, reachMax, jumps, biggestJump, measured));
        }

        // Turns the view a full circle over the given seconds.
        internal IEnumerator TurnAround(Vector3 at, float seconds)
        {
            yield return Settle(at);
            // The view first faces the ship's heading and is given 1.5 s to settle, so the turn
            // starts from a steady camera.
            _mover.LookTowards(ship.transform.eulerAngles.y);
            yield return new WaitForSeconds(1.5f);
            ResetReach();
            float startYaw = ship.transform.eulerAngles.y;
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                // The yaw grows in proportion to the time used. With 8 s and 2 s gone, (end - now)
                // / seconds is 0.75, so the yaw is start + 90°. The final frame may stop just
                // short of 360°.
                float yaw = startYaw + 360f * (1f - (end - Time.time) / seconds);
                _mover.LookTowards(yaw);
                _mover.Scripted = new PlayerMover.ScriptedControls { Yaw = yaw };
                yield return null;
            }

            // Clearing the scripted controls hands movement back once the turn ends.
            _mover.Scripted = default(PlayerMover.ScriptedControls);
        }

        // Walks forward, facing the given yaw off the ship's heading, for the given seconds.
        internal IEnumerator WalkMeasured(Vector3 from, float yaw, float seconds)
        {
            yield return Settle(from);
            _mover.LookTowards(ship.transform.eulerAngles.y + yaw);
            yield return new WaitForSeconds(1.5f);
            ResetReach();
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                // The facing is worked out again every frame from the ship's current heading, so
                // the walk keeps the same angle to the ship even if the ship turns.
                _mover.LookTowards(ship.transform.eulerAngles.y + yaw);
                _mover.Scripted = new PlayerMover.ScriptedControls
                {
                    Move = Vector2.up,
                    Yaw = ship.transform.eulerAngles.y + yaw,
                };
                yield return null;
            }

            _mover.Scripted = default(PlayerMover.ScriptedControls);
        }

        internal Vector3 BastionPoint(int x, int y, int z, float offsetX, float offsetZ)
        {
            // The grid cell is offset by gunX and gunZ and raised 1.2 m above its centre, then
            // mapped from the bastion's local space to world space.
            return bastion.transform.TransformPoint(
                HullMesher.CellCentre(gunship, gunX + x, y, gunZ + z) + new Vector3(offsetX, 1.2f, offsetZ));
        }

        internal Vector3 BastionLocal()
        {
            return bastion.transform.InverseTransformPoint(_mover.transform.position);
        }

        internal float BastionFeet()
        {
            // Subtracting 1.05 from the local height of the player's position gives the height of
            // the feet in bastion space.
            return BastionLocal().y - 1.05f;
        }

        // Walks forward on the bastion at a yaw off its heading, then lets go and waits a moment.
        internal IEnumerator WalkBastion(Vector3 from, float localYaw, float seconds)
        {
            yield return Settle(from);
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                _mover.Scripted = new PlayerMover.ScriptedControls
                {
                    Move = Vector2.up,
                    Yaw = bastion.transform.eulerAngles.y + localYaw,
                };
                yield return null;
            }

            _mover.Scripted = default(PlayerMover.ScriptedControls);
            // The 0.6 s pause lets the player come to rest before callers read the position.
            yield return new WaitForSeconds(0.6f);
        }

        internal bool OnBastion(ShipCargo cargo)
        {
            // This is a reference comparison, so it is true only when the cargo's ship is this
            // exact bastion object.
            return cargo.Ship == bastion;
        }
    }
}
