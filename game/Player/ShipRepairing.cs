/*
 * Lets the owning player mend a ship while carrying a repair tool. Each frame Update clears the
 * prompt and bar, then Aim picks the ship under the crosshair and the damaged plank or part to
 * mend. Update turns that choice into a prompt and, while interact is held, sends a repair request
 * to the ShipHealth once a second. OnGUI reads the same ship and choice to draw a mark over every
 * damaged plank and part, framing the chosen one.
 */
using System.Linq;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player
{
    // Mending a ship with a repair tool: look at a damaged ship, and its damaged planks and parts are marked:
    // how whole they are, what they need, and a bar while you hold to fix one. The repair itself is asked of the server.
    public sealed class ShipRepairing : NetworkBehaviour
    {
        // How far the look reaches.
        const float MarkReach = 14;

        public string Prompt { get; private set; } = "";   // read by the prompt line
        public static float Progress { get; private set; } = -1;   // a bar over the hotbar while a repair holds

        PlayerInventory _inventory;
        ShipHealth _ship;
        /// <summary>
        /// -1 means nothing is chosen; _part says whether the index is into the ship's Parts (true)
        /// or Cells (false).
        /// </summary>
        int _index = -1;
        bool _part;
        /// <summary>
        /// _heldSince is -1 while interact isn't held; _beat is the time the next repair request
        /// goes out.
        /// </summary>
        float _heldSince = -1, _beat;
        /// <summary>
        /// One white pixel shared by all instances, stretched and tinted through GUI.color for
        /// every box, bar and frame.
        /// </summary>
        static Texture2D _white;

        public override void Awake()
        {
            base.Awake();
            _inventory = GetComponent<PlayerInventory>();
        }

        void Update()
        {
            // Only the owner's copy runs, so other players' copies never touch the static
            // Progress.
            if (!IsOwner) return;
            Prompt = "";
            Progress = -1;
            Aim();
            // Leaving early resets _heldSince, so the next hold starts a fresh beat.
            if (_ship == null || _index < 0 || LocalPlayer.InputLocked) { _heldSince = -1; return; }
            string name = _ship.NameOf(_part, _index);
            float whole = (_part ? _ship.Parts : _ship.Cells)[_index];
            string need = _ship.MendedWith(_part, _index);
            string kind = need == "any_metal" ? "metal" : Items.Name(need);
            if (_inventory.Count(need) < 1) { Prompt = $"The {name} is {whole * 100:F0}% whole: mending it takes {kind}, and you have none."; return; }
            Prompt = $"hold {Controls.Name(Act.Interact)}: mend the {name} ({whole * 100:F0}% whole, 1 {kind} a beat)";
            if (!Controls.Held(Act.Interact)) { _heldSince = -1; return; }
            // On the first frame of a hold, the first request is due one second later, not at
            // once.
            if (_heldSince < 0) { _heldSince = Time.time; _beat = Time.time + 1f; }
            // Example: a hold begun at t=10 sets _beat to 11, so the bar reads 0.25 at t=10.25. At
            // t=11 the request goes out and _beat moves to 12.
            Progress = Mathf.Clamp01(1 - (_beat - Time.time) / 1f);
            Prompt = $"Mending the {name}... {whole * 100:F0}% whole";
            if (Time.time >= _beat)   // one and then another, while you hold
            {
                _beat = Time.time + 1f;
                _ship.RequestRepair(_part, _index, null);
                GetComponentInChildren<PlayerFigure>()?.Trigger("Interact");
                Sound.Play("gather", _ship.transform.TransformPoint(_ship.LocalPoint(_part, _index)), 0.5f, 1.3f);
            }
        }

        // Picks the ship under the crosshair and the nearest damaged plank or part within reach.
        void Aim()
        {
            _ship = null;
            _index = -1;
            var cam = Camera.main;
            // Without a repair tool nothing is chosen, so neither the prompt nor the marks show.
            if (cam == null || _inventory == null || _inventory.Count("repair_tool") < 1) return;
            foreach (var hit in Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), MarkReach,
                Physics.AllLayers, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (hit.collider.GetComponentInParent<PlayerMover>() != null) continue;   // looks past players
                var ship = hit.collider.GetComponentInParent<ShipHealth>();
                // The first hit past any players decides: if it isn't a ship with a blueprint, the
                // look is blocked and nothing is picked.
                if (ship == null || ship.Blueprint == null) return;
                _ship = ship;
                float best = float.MaxValue;
                // The hit point is moved into the ship's frame, where LocalPoint places each plank
                // and part.
                var local = ship.transform.InverseTransformPoint(hit.point);
                foreach (bool part in new[] { true, false })
                {
                    var whole = part ? ship.Parts : ship.Cells;
                    for (int i = 0; i < whole.Count; i++)
                    {
                        if (whole[i] >= 1) continue;
                        Vector3 at = ship.LocalPoint(part, i);
                        // Parts score 1.5 closer than they are, so a part 3 away (score 1.5) beats
                        // a plank 2 away. On a tie the first one found stays, and parts are
                        // checked first.
                        float distance = Vector3.Distance(local, at) - (part ? 1.5f : 0);
                        // Only planks and parts within 5 of the player's own position can be
                        // chosen, however close the hit is.
                        if (distance < best && Vector3.Distance(transform.position, ship.transform.TransformPoint(at)) <= 5)
                            (best, _part, _index) = (distance, part, i);
                    }
                }
                if (best > 4) _index = -1;   // not on anything you can reach: the ship is there, the plank isn't named
                return;
            }
        }

        void OnGUI()
        {
            if (!IsOwner || _ship == null || ScreenshotMode.HideOverlays || LocalPlayer.InputLocked) return;
            var cam = Camera.main;
            if (cam == null) return;
            if (_white == null) { _white = new(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); }
            // The font scales with screen height: 13 at 1080 rows, 26 at 2160.
            var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(13 * Screen.height / 1080f), fontStyle = FontStyle.Bold };
            foreach (bool part in new[] { false, true })   // holes first, so parts are drawn above
            {
                var whole = part ? _ship.Parts : _ship.Cells;
                for (int i = 0; i < whole.Count; i++)
                {
                    if (whole[i] >= 1) continue;
                    Vector3 at = _ship.transform.TransformPoint(_ship.LocalPoint(part, i) + (part ? Vector3.up * 0.6f : Vector3.up * 0.3f));
                    Vector3 screen = cam.WorldToScreenPoint(at);
                    // Skips marks behind the camera and marks more than 21 from it.
                    if (screen.z <= 0 || Vector3.Distance(cam.transform.position, at) > MarkReach + 7) continue;
                    // Colour bands by wholeness: none left is red, under 0.35 orange, under 0.5
                    // yellow, otherwise green.
                    Color colour = whole[i] <= 0 ? new(0.9f, 0.2f, 0.15f) : whole[i] < 0.35f ? new(1, 0.45f, 0.2f) :
                        whole[i] < 0.5f ? new(1, 0.8f, 0.3f) : new(0.75f, 0.95f, 0.6f);
                    bool you = _ship != null && part == _part && i == _index;
                    // A 68 by 22 box is centred on the point. Y is flipped because screen points
                    // count up from the bottom and GUI rects count down from the top.
                    var rect = new Rect(screen.x - 34, Screen.height - screen.y - 11, 68, 22);
                    GUI.color = new(0, 0, 0, you ? 0.75f : 0.5f);
                    GUI.DrawTexture(rect, _white);
                    GUI.color = colour;
                    // The bar at the box's foot is sized by wholeness but never narrower than 4%,
                    // so a broken plank or part still shows a sliver.
                    GUI.DrawTexture(new Rect(rect.x, rect.yMax - 3, rect.width * Mathf.Max(0.04f, whole[i]), 3), _white);
                    if (you)   // the one you're aiming at gets a frame
                    {
                        GUI.DrawTexture(new Rect(rect.x - 2, rect.y - 2, rect.width + 4, 2), _white);
                        GUI.DrawTexture(new Rect(rect.x - 2, rect.yMax, rect.width + 4, 2), _white);
                    }
                    GUI.Label(rect, whole[i] <= 0 ? (part ? "broken" : "holed") : $"{whole[i] * 100:F0}%", style);
                    // Resets the tint so later GUI drawing isn't coloured.
                    GUI.color = Color.white;
                }
            }
        }
    }
}
