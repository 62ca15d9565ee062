/*
 * Runs an owner-only IMGUI panel over the player's knowledge trees. Update opens and closes it
 * with the Knowledge control, and Show and Hide flip the static IsOpen, the shared
 * LocalPlayer.InputLocked flag and the cursor together. Each frame OnGUI draws a rail of trees,
 * four tier columns for the selected tree and a detail strip for the chosen node. It reads points,
 * ownership and missing requirements from PlayerKnowledge, and learning goes through RequestBuy.
 * _tree and _chosen keep the selection between frames, and LabShow can set both directly.
 */
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>The knowledge trees: read what you know, choose a node and learn it with knowledge.</summary>
    public sealed class KnowledgePanel : NetworkBehaviour
    {
        /// <summary>
        /// Node tints: Known for owned, Open when Missing returns null so it can be learned now,
        /// and Shut for blocked, which is white at 0.38 alpha.
        /// </summary>
        static readonly Color Known = new Color(0.6f, 0.95f, 0.65f);
        static readonly Color Open = new(1f, 0.97f, 0.9f);
        static readonly Color Shut = new(1f, 1f, 1f, 0.38f);
        PlayerKnowledge _knowledge;
        /// <summary>
        /// OnGUI looks this id up with Knowledge.TreeOf every frame, so the first opening shows
        /// this tree.
        /// </summary>
        string _tree = "hulls";
        /// <summary>
        /// Null means no node is picked, and the detail strip then shows only a prompt.
        /// </summary>
        string _chosen;
        /// <summary>
        /// Static, so every instance sees one flag, but only the owner's Show and Hide change it.
        /// </summary>
        public static bool IsOpen { get; private set; }

        public override void Awake()
        {
            base.Awake();
            // OnGUI draws nothing while this is null.
            _knowledge = GetComponent<PlayerKnowledge>();
        }

        void Update()
        {
            // Only the owning client's copy reacts, so other players' copies never touch the
            // shared static flag or the cursor.
            if (!IsOwner) return;
            if (!IsOpen)
            {
                // Opening is refused while another screen holds InputLocked. Once open, this panel
                // holds the lock itself, so the close check below doesn't test it.
                if (Controls.Pressed(Act.Knowledge) && !LocalPlayer.InputLocked)
                    Show();
                return;
            }
            if (Controls.EscapePressed || Controls.Pressed(Act.Knowledge)) Hide();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Hide(false) releases the input lock but leaves the cursor unlocked.
            if (IsOwner && IsOpen) Hide(false);
        }

        void Show()
        {
            IsOpen = true;
            // With input locked, the game's other input is held while the free, visible cursor
            // clicks the panel.
            LocalPlayer.InputLocked = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>Labs only: open straight on a tree (and node), or close with tree null.</summary>
        public void LabShow(string tree, string node = null)
        {
            // A null tree closes the panel through the normal Hide, which locks the cursor back.
            if (tree == null) { Hide(); return; }
            _tree = tree;
            _chosen = node;
            // If the panel is already open, this only switches the view and skips Show.
            if (!IsOpen) Show();
        }

        void Hide(bool toGame = true)
        {
            IsOpen = false;
            LocalPlayer.InputLocked = false;
            // toGame is false only on client stop, where the cursor is left free.
            if (toGame) Cursor.lockState = CursorLockMode.Locked;
        }

        void OnGUI()
        {
            // Every frame needs the owner, an open panel, overlays not hidden for screenshots, and
            // the knowledge component.
            if (!IsOwner || !IsOpen || ScreenshotMode.HideOverlays || _knowledge == null) return;
            // A lower GUI.depth draws over GUI scripts with a higher depth.
            GUI.depth = -50;
            float s = MenuStyle.S;
            // A 1320 by 720 base is scaled by MenuStyle.S and centred. For example, S=1 on a
            // 1920x1080 screen puts the panel at x=300, y=180.
            float width = 1320f * s, height = 720f * s;
            var panel = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            MenuStyle.Fill(panel, new Color(MenuStyle.Ink.r, MenuStyle.Ink.g, MenuStyle.Ink.b, 0.88f));
            MenuStyle.Fill(new Rect(panel.x, panel.y, panel.width, 2f * s), new Color(MenuStyle.Accent.r, MenuStyle.Accent.g, MenuStyle.Accent.b, 0.7f));
            float x = panel.x + 30 * s, y = panel.y + 20 * s;
            MenuStyle.Shadowed(new Rect(x, y, 700 * s, 54 * s), "Knowledge", MenuStyle.Heading, 2f * s);
            MenuStyle.Shadowed(new Rect(panel.xMax - 330 * s, y + 14 * s, 300 * s, 30 * s), Controls.Name(Act.Knowledge) + " or Esc to close", new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleRight }, 1f * s, MenuStyle.Dim);
            float rail = x;
            y += 76 * s;
            float top = y;
            // The trees down the left.
            foreach (var tree in Knowledge.Trees)
            {
                var tab = new Rect(rail, y, 290 * s, 40 * s);
                // here marks the selected tree, which gets a brighter fill and an accent bar.
                // Hovered tabs get a fainter fill.
                bool here = tree.Id == _tree;
                if (here || tab.Contains(Event.current.mousePosition))
                    MenuStyle.Fill(tab, new Color(1, 1, 1, here ? 0.12f : 0.06f));
                if (here) MenuStyle.Fill(new Rect(tab.x, tab.y, 4 * s, tab.height), MenuStyle.Accent);
                int spent = _knowledge.Points(tree.Id);
                // Both counts scan Knowledge.All on every frame for each tree. The label "3/8  5"
                // means 3 of 8 nodes known and 5 points in that tree.
                int known = System.Linq.Enumerable.Count(Knowledge.All, n => n.Tree == tree.Id && _knowledge.Owns(n.Id));
                int nodes = System.Linq.Enumerable.Count(Knowledge.All, n => n.Tree == tree.Id);
                Color accent = here ? MenuStyle.Accent : MenuStyle.Warm;
                MenuStyle.Shadowed(new Rect(tab.x + 16 * s, tab.y, tab.width, tab.height), tree.Name, new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleLeft }, 1f * s, accent);
                MenuStyle.Shadowed(new Rect(tab.x, tab.y, tab.width - 10 * s, tab.height), $"{known}/{nodes}  {spent}", new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleRight }, 1f * s, spent > 0 ? MenuStyle.Accent : MenuStyle.Dim);
                // The invisible button covers the whole tab. Switching tree clears _chosen so that
                // a node from the previous tree doesn't stay in the details.
                if (GUI.Button(tab, GUIContent.none, GUIStyle.none)) { _tree = tree.Id; _chosen = null; }
                y += 44 * s;
            }
            MenuStyle.Shadowed(new Rect(rail, y + 6 * s, 290 * s, 60 * s),
                "Known of all · knowledge to spend.\nRead disks from chests (right-click in the bag).",
                new GUIStyle(MenuStyle.Small) { wordWrap = true, fontSize = Mathf.RoundToInt(MenuStyle.Small.fontSize * 0.85f) }, 1f * s, MenuStyle.Dim);
            // The tiers, one column apiece.
            float left = rail + 320 * s;
            // A thin vertical divider runs between the rail and the tier columns, down to 30*s
            // above the panel's bottom.
            MenuStyle.Fill(new Rect(left - 15 * s, top, 1f * s, panel.yMax - top - 30 * s), new Color(1, 1, 1, 0.12f));
            var shownTree = Knowledge.TreeOf(_tree);
            MenuStyle.Shadowed(new Rect(left, top - 4 * s, 900 * s, 30 * s),
                $"{shownTree.Name}: {shownTree.About}  You have {_knowledge.Points(_tree)} knowledge here.",
                MenuStyle.Small, 1f * s, new Color(1f, 1f, 1f, 0.7f));
            const float columnGap = 10f;
            float colW = 232f * s;
            // Only tiers 1 to 4 get a column, so nodes with any other tier are not drawn.
            for (int tier = 1; tier <= 4; tier++)
            {
                // Column x steps by width plus gap. For example, tier 3 at S=1 sits at left +
                // 2*(232+10) = left+484.
                float cx = left + (tier - 1) * (colW + columnGap * s);
                float cy = top + 32 * s;
                MenuStyle.Shadowed(new Rect(cx, cy, colW, 26 * s), $"Tier {tier} · disks worth {Knowledge.DiskValue(tier)}", MenuStyle.Small, 1f * s, MenuStyle.Accent);
                cy += 30 * s;
                // Nodes are filtered from Knowledge.All by the current tree and tier and stacked
                // 48*s apart.
                foreach (var node in System.Linq.Enumerable.Where(Knowledge.All, n => n.Tree == _tree && n.Tier == tier))
                {
                    var cell = new Rect(cx, cy, colW, 44 * s);
                    bool owned = _knowledge.Owns(node.Id);
                    // Missing is asked only for nodes not owned, and a null result means the node
                    // can be learned now.
                    string miss = owned ? null : _knowledge.Missing(node);
                    Color state = owned ? Known : miss == null ? Open : Shut;
                    bool chosen = node.Id == _chosen;
                    MenuStyle.Fill(cell, new Color(1, 1, 1, chosen ? 0.16f : cell.Contains(Event.current.mousePosition) ? 0.09f : 0.04f));
                    MenuStyle.Fill(new Rect(cell.x, cell.y, 3 * s, cell.height), new Color(state.r, state.g, state.b, owned ? 0.9f : 0.5f));
                    string name = node.Name + (node.Capstone ? " ★" : "");
                    MenuStyle.Shadowed(new Rect(cell.x + 10 * s, cell.y + 2 * s, cell.width - 14 * s, 22 * s), name, new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip }, 1f * s, state);
                    string sub = owned ? "known" : $"{KindName(node.Kind)} · {Knowledge.Cost(node)}";
                    // A node with no Built text is marked as planned in both the cell and the
                    // details.
                    if (node.Built == null) sub += " · planned";
                    MenuStyle.Shadowed(new Rect(cell.x + 10 * s, cell.y + 22 * s, cell.width - 14 * s, 20 * s), sub, new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleLeft, fontSize = Mathf.RoundToInt(MenuStyle.Small.fontSize * 0.8f) }, 1f * s, MenuStyle.Dim);
                    // Clicking a cell only selects it; learning happens from the detail strip.
                    if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) _chosen = node.Id;
                    cy += 48 * s;
                }
            }
            // How the chosen node reads, and the buy button.
            var pick = Knowledge.Get(_chosen);
            // The detail strip starts at a fixed 150*s above the panel's bottom edge.
            float detailsTop = panel.yMax - 150 * s;
            MenuStyle.Fill(new Rect(left, detailsTop - 12 * s, panel.xMax - left - 30 * s, 1f * s), new Color(1, 1, 1, 0.12f));
            if (pick == null)
            {
                MenuStyle.Shadowed(new Rect(left, detailsTop, 900 * s, 30 * s), "Choose a node to see what it gives.", MenuStyle.Small, 1f * s, MenuStyle.Dim);
                // With nothing chosen, nothing more is drawn this frame.
                return;
            }
            bool has = _knowledge.Owns(pick.Id);
            string missing = has ? null : _knowledge.Missing(pick);
            MenuStyle.Shadowed(new Rect(left, detailsTop, 700 * s, 34 * s), pick.Name + (pick.Capstone ? " ★" : ""), MenuStyle.Label, 1f * s, MenuStyle.Warm);
            MenuStyle.Shadowed(new Rect(left, detailsTop + 34 * s, 700 * s, 30 * s), KindName(pick.Kind) + ": " + pick.Gives + ".", MenuStyle.Small, 1f * s, new Color(1, 1, 1, 0.75f));
            MenuStyle.Shadowed(new Rect(left, detailsTop + 62 * s, 700 * s, 30 * s), pick.Built != null ? "In the game now: " + pick.Built + "." : "Not in the game yet: learning it now does nothing until it's built.", MenuStyle.Small, 1f * s, pick.Built != null ? Known : new Color(1f, 0.8f, 0.5f));
            // This text only describes the requirement; whether the node can be learned comes from
            // Missing. For a non-root tier-1 node, Enumerable.First throws if the tree has no root
            // node.
            string need = pick.Tier == 1
                ? (pick.Root ? "the tree's root" : "needs " + System.Linq.Enumerable.First(Knowledge.All, n => n.Tree == pick.Tree && n.Root).Name)
                : $"needs 2 tier {pick.Tier - 1} nodes";
            // A cross-tree link adds its tree and tier to the requirement text.
            if (pick.LinkTree != null)
                need += $" and a tier {pick.LinkTier} {Knowledge.TreeOf(pick.LinkTree).Name} node";
            MenuStyle.Shadowed(new Rect(left, detailsTop + 90 * s, 700 * s, 30 * s),
                $"Costs {Knowledge.Cost(pick)} knowledge ({Knowledge.DisksFor(pick)} tier {pick.Tier} disks) · {need}",
                MenuStyle.Small, 1f * s, MenuStyle.Dim);
            float buyX = panel.xMax - 250 * s;
            // Owned nodes show a "Known" label in place of the Learn button.
            if (has)
            {
                MenuStyle.Shadowed(new Rect(buyX, detailsTop + 20 * s, 220 * s, 44 * s), "Known", new GUIStyle(MenuStyle.Label) { alignment = TextAnchor.MiddleCenter }, 1f * s, Known);
                return;
            }
            // Learn is enabled only when Missing returned null. The panel changes no state itself,
            // and the next frame re-reads Owns.
            if (MenuStyle.MenuButton(new Rect(buyX, detailsTop + 20 * s, 220 * s, 48 * s), "Learn", missing == null, MenuStyle.Label))
                _knowledge.RequestBuy(pick.Id);
            // The reason it can't be learned yet is shown under the button.
            if (missing != null)
                MenuStyle.Shadowed(new Rect(buyX - 160 * s, detailsTop + 74 * s, 380 * s, 30 * s), missing, new GUIStyle(MenuStyle.Small) { alignment = TextAnchor.MiddleRight, wordWrap = true }, 1f * s, new Color(1f, 0.62f, 0.5f));
        }

        /// <summary>
        /// Any kind not listed here reads as "fitting".
        /// </summary>
        static string KindName(Knowledge.Kind kind) => kind switch
        {
            Knowledge.Kind.Recipe => "recipe",
            Knowledge.Kind.Upgrade => "upgrade",
            Knowledge.Kind.Size => "size",
            Knowledge.Kind.Working => "working",
            Knowledge.Kind.Design => "design",
            _ => "fitting",
        };
    }
}
