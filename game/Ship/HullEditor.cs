/*
 * Runs a client-side editor at a shipyard slipway. When a crew member of the slip stands within
 * reach and presses the editor control, it locks player input, frees the cursor, draws a cell grid
 * at the edited level and takes over the main camera. Update reads keys for tool mode, level,
 * facing and view, then gives the mouse to the ship pointer, to the design picker or to neither,
 * and OnGUI draws the matching panel. Shape, design, berth and launch changes go to ShipyardSlip
 * as requests, and the panels read back its Working blueprint. Open must run before the picker,
 * since it builds the design list the picker reads.
 */
using System;
using FishNet;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using Prinodex.Combat;
using Prinodex.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Ship
{
    /// <summary>
    /// The editor at a slipway: lay frame cells, place parts, set walls and materials level by level,
    /// shape the hull, choose a starting design and launch it into the berth.
    /// </summary>
    [DefaultExecutionOrder(5000)]
    [RequireComponent(typeof(ShipyardSlip))]
    public sealed partial class HullEditor : MonoBehaviour
    {
        /// <summary>
        /// Shared material for every grid bar that BuildGrid creates.
        /// </summary>
        [SerializeField] private Material _gridMaterial;
        /// <summary>
        /// Material for the hover cube created in Open.
        /// </summary>
        [SerializeField] private Material _hoverMaterial;
        /// <summary>
        /// Farthest distance, in world units from the slip's origin, at which the local player can
        /// open the editor or see its prompt.
        /// </summary>
        [SerializeField] private float _openDistance = 14f;

        private ShipyardSlip _slip;
        private bool _open;

        /// <summary>
        /// The order must match ModeLabels, because OnGUI casts the selected grid index straight to
        /// Mode.
        /// </summary>
        private enum Mode { Frame, Helm, Engine, LiftCore, Stairs, Ladder, Walls, Roof, WideStairs, Paint, Cannon, Swivel }
        private Mode _mode;
        /// <summary>
        /// Kept within ShipBlueprint.MinLevel..MaxLevel by SetLevel, which also passes it to the
        /// slip's preview.
        /// </summary>
        private int _level;

        // The material the materials tool builds with, an index into HullMaterials.All.
        private int _paint;

        /// <summary>
        /// Entries line up with Mode by position, so this array and the enum must keep the same
        /// order and length. The leading characters name the keys that Update maps to each mode.
        /// </summary>
        private static readonly string[] ModeLabels =
            { "1 Frame", "2 Helm", "3 Engine", "4 Lift core", "5 Stairs", "6 Ladder", "7 Walls", "8 Roof", "9 Wide stairs", "0 Materials", "- Cannon", "= Swivel gun" };

        /// <summary>
        /// Built in the same order as HullMaterials.All, so one _paint index selects both the label
        /// and the material.
        /// </summary>
        private static readonly string[] MaterialLabels =
            Array.ConvertAll(HullMaterials.All, m => Items.Name(m));

        // A description of the pointed place, if there is one.
        private string _hoverInfo;
        /// <summary>
        /// Ranges over 0..3 and indexes FacingNames. Pressing R at 3 gives (3 + 1) % 4 = 0, which
        /// is "bow".
        /// </summary>
        private byte _facing;

        /// <summary>
        /// Read with _level + 2, so level 0 reads "main deck", -1 reads "hold" and 2 reads "top
        /// deck".
        /// </summary>
        private static readonly string[] LevelNames = { "lower hold", "hold", "main deck", "upper deck", "top deck" };
        private static readonly string[] FacingNames = { "bow", "starboard", "stern", "port" };

        /// <summary>
        /// Created in BuildGrid and destroyed in Close, so each opening gets a fresh grid.
        /// </summary>
        private GameObject _grid;
        private Transform _hover;
        /// <summary>
        /// The same rectangle holds both the editor panel and the picker panel.
        /// </summary>
        private readonly Rect _panel = new Rect(10f, 10f, 340f, 680f);

        /// <summary>
        /// Yaw in degrees, changed by Q/E. The distance is clamped to 12..48 by the wheel and
        /// raised by ShowPicker.
        /// </summary>
        private float _cameraYaw = 35f;
        private float _cameraDistance = 28f;

        private void Awake()
        {
            // RequireComponent guarantees that this component is present.
            _slip = GetComponent<ShipyardSlip>();
        }

        private void OnEnable()
        {
            // Feedback is static, so the handler must be removed in OnDisable or a disabled editor
            // would keep receiving messages.
            ShipyardSlip.Feedback += OnFeedback;
        }

        private void OnDisable()
        {
            ShipyardSlip.Feedback -= OnFeedback;
            // Disabling while open still releases the input lock and destroys the grid. Passing
            // false leaves the cursor lock as it already is.
            if (_open)
            {
                Close(false);
            }
        }

        private string _message;
        private float _messageUntil;

        private void OnFeedback(string message)
        {
            _message = message;
            // Shown for six seconds of unscaled time, so a paused or slowed game does not stretch
            // or freeze the message.
            _messageUntil = Time.unscaledTime + 6f;
        }

        private bool PlayerNearby
        {
            get
            {
                // Fails unless the local player exists, the client has a connection and that
                // connection's client id is crew of this slip.
                if (LocalPlayer.Transform == null || _slip.ClientManager == null
                    || _slip.ClientManager.Connection == null
                    || !_slip.IsCrew(_slip.ClientManager.Connection.ClientId))
                {
                    return false;
                }

                // Measured from the slip's transform origin. A player exactly 14 units away still
                // counts as nearby.
                return Vector3.Distance(LocalPlayer.Transform.position, transform.position) <= _openDistance;
            }
        }

        private void Update()
        {
            // Headless instances, and instances where this slip's client has not started, take no
            // input.
            if (Application.isBatchMode || !_slip.IsClientStarted)
            {
                return;
            }

            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            if (keyboard == null || mouse == null)
            {
                return;
            }

            if (!_open)
            {
                // The InputLocked check stops the editor from opening while other UI holds the
                // input.
                if (PlayerNearby && Controls.Pressed(Act.HullEditor) && !LocalPlayer.InputLocked)
                {
                    Open();
                }

                return;
            }

            // The same control closes the editor, and Escape does too. If the local player is
            // gone, the editor closes without locking the cursor.
            if (Controls.Pressed(Act.HullEditor) || keyboard.escapeKey.wasPressedThisFrame
                || LocalPlayer.Transform == null)
            {
                Close(LocalPlayer.Transform != null);
                return;
            }

            // When several keys go down in one frame, the later check wins. For example, 7
            // together with 9 gives Walls, because digit 7 is tested after digit 9.
            if (keyboard.digit1Key.wasPressedThisFrame) _mode = Mode.Frame;
            if (keyboard.digit2Key.wasPressedThisFrame) _mode = Mode.Helm;
            if (keyboard.digit3Key.wasPressedThisFrame) _mode = Mode.Engine;
            if (keyboard.digit4Key.wasPressedThisFrame) _mode = Mode.LiftCore;
            if (keyboard.digit5Key.wasPressedThisFrame) _mode = Mode.Stairs;
            if (keyboard.digit6Key.wasPressedThisFrame) _mode = Mode.Ladder;
            if (keyboard.digit9Key.wasPressedThisFrame) _mode = Mode.WideStairs;
            if (keyboard.digit7Key.wasPressedThisFrame) _mode = Mode.Walls;
            if (keyboard.digit8Key.wasPressedThisFrame) _mode = Mode.Roof;
            if (keyboard.digit0Key.wasPressedThisFrame) _mode = Mode.Paint;
            if (keyboard.minusKey.wasPressedThisFrame) _mode = Mode.Cannon;
            if (keyboard.equalsKey.wasPressedThisFrame) _mode = Mode.Swivel;
            // Level keys are ignored while picking, because Choose and ClosePicker reset the level
            // to 0.
            if (!_picking && keyboard.pageUpKey.wasPressedThisFrame) SetLevel(_level + 1);
            if (!_picking && keyboard.pageDownKey.wasPressedThisFrame) SetLevel(_level - 1);
            if (keyboard.rKey.wasPressedThisFrame) _facing = (byte)((_facing + 1) % 4);

            // Rotates at 70 degrees per second of unscaled time, so the view turns even when game
            // time is stopped.
            if (keyboard.qKey.isPressed) _cameraYaw -= 70f * Time.unscaledDeltaTime;
            if (keyboard.eKey.isPressed) _cameraYaw += 70f * Time.unscaledDeltaTime;
            // A scroll reading of 100 moves the camera 2 units closer (28 becomes 26), and the
            // result stays within 12..48.
            _cameraDistance = Mathf.Clamp(_cameraDistance - mouse.scroll.ReadValue().y * 0.02f, 12f, 48f);

            // A slipway with no cells in its working blueprint counts as empty.
            bool empty = _slip.Working.Cells.Count == 0;

            if (_picking)
            {
                // A picker that opened on its own closes once cells appear, for example after the
                // server answers a design load.
                if (_pickingBecauseEmpty && !empty)
                {
                    ClosePicker();
                }

                // While choosing, the panel owns the mouse: a click over a button is not a click on
                // the ship, and no pointer is shown below it.
                return;
            }

            // _pickWait keeps the picker from reopening at once. After a confirm, the server has
            // two seconds to fill the slipway first.
            if (empty && Time.unscaledTime >= _pickWait)
            {
                // An empty slipway is offered a design.
                ShowPicker(becauseEmpty: true);
                return;
            }

            if (!empty)
            {
                // The pointer runs only when there is a ship to point at.
                UpdatePointer(mouse);
            }

            // Reached only when not picking, so shape syncing pauses while the picker is up.
            UpdateShape();
        }

        /// <summary>
        /// Height of the edited floor in slip-local space: the hold lift of the shown blueprint
        /// plus that level's floor height. The grid and the camera both use it.
        /// </summary>
        private float LevelHeight => ShipyardSlip.HoldLift(_slip.Shown) + ShipBlueprint.FloorY(_level);

        private void SetLevel(int level)
        {
            // Pressing Up at MaxLevel leaves the level unchanged. PreviewLevel tells the slip
            // which level to show.
            _level = Mathf.Clamp(level, ShipBlueprint.MinLevel, ShipBlueprint.MaxLevel);
            _slip.PreviewLevel = _level;
            if (_grid != null)
            {
                // Moves the existing grid to the new floor height; LateUpdate moves the camera
                // with it through LevelHeight.
                _grid.transform.localPosition = Vector3.up * LevelHeight;
            }
        }

        /// <summary>What a face's kind means, in words for someone choosing it.</summary>
        private static string Describe(FaceKind kind, FaceSpot spot) => kind switch
        {
            FaceKind.Open => spot == FaceSpot.Rail ? "gap in the railing" : spot == FaceSpot.Hull
                ? "the hull (click: a window, then a gunport)" : "open",
            FaceKind.Door => "doorway",
            FaceKind.Rail => "railing",
            _ => kind.ToString().ToLowerInvariant(),
        };

        /// <summary>The ship side nearest a horizontal offset from the ship's centre.</summary>
        private static HullSide NearestSide(Vector2 offset)
        {
            // x runs across the beam and y along the length. Ties go to the y axis: for the offset
            // (2, -2) the two sizes are equal, so the result is Stern.
            return Mathf.Abs(offset.x) > Mathf.Abs(offset.y)
                ? offset.x < 0f ? HullSide.Port : HullSide.Starboard
                : offset.y < 0f ? HullSide.Stern : HullSide.Bow;
        }

        /// <summary>The part type placed in a mode.</summary>
        private static string PartType(Mode mode) => mode switch
        {
            Mode.Helm => "helm",
            Mode.Engine => "engine",
            Mode.LiftCore => "lift_core",
            Mode.Stairs => "stairs",
            Mode.WideStairs => "wide_stairs",
            Mode.Cannon => "cannon",
            Mode.Swivel => "swivel",
            _ => "ladder",
        };

        /// <summary>
        /// Set by Slider and cleared once UpdateShape sends the values.
        /// </summary>
        private bool _shapeDirty;
        /// <summary>
        /// Earliest unscaled time at which the next shape request may go out.
        /// </summary>
        private float _nextShapeSend;
        /// <summary>
        /// Time of the last slider move, used to hold off resyncing from the blueprint.
        /// </summary>
        private float _lastShapeEdit;

        /// <summary>While true, the editor shows the offered designs instead of the current ship.</summary>
        private bool _picking;

        /// <summary>It was opened on an empty slipway (so it closes once the slipway is no longer empty).</summary>
        private bool _pickingBecauseEmpty;

        /// <summary>The design the picker points at (-1: none).</summary>
        private int _pick;

        /// <summary>
        /// Parallel arrays indexed by preset number. An entry is null where MakeDesign returned
        /// null, and the picker skips it.
        /// </summary>
        private ShipBlueprint[] _designs;
        private string[] _designStats;

        /// <summary>
        /// The empty-slipway picker is not shown again before this time.
        /// </summary>
        private float _pickWait;

        /// <summary>
        /// Sends a shape change to the server at most five times a second while sliders move.
        /// </summary>
        private void UpdateShape()
        {
            // Read every frame, so the resync follows the latest blueprint held by the slip.
            var working = _slip.Working;

            if (_shapeDirty && Time.unscaledTime >= _nextShapeSend)
            {
                // All six values are sent together, so a change to one slider also resends the
                // current values of the others.
                _slip.RequestShape(_depth, _bow, _stern, _inset, _sheer, _rocker, null);
                _shapeDirty = false;
                // For edits at t = 10.0 and t = 10.05, the first goes out at once and the second
                // waits until 10.2.
                _nextShapeSend = Time.unscaledTime + 0.2f;
            }
            else if (!_shapeDirty && Time.unscaledTime - _lastShapeEdit > 1f)
            {
                // No edit for a second: follow the ship.
                CopyShape(working);
            }
        }

        /// <summary>
        /// Loads the six slider values from a blueprint. Open calls it, and UpdateShape calls it
        /// after a quiet second.
        /// </summary>
        private void CopyShape(ShipBlueprint blueprint)
        {
            _depth = blueprint.Depth;
            _bow = blueprint.BowTaper;
            _stern = blueprint.SternTaper;
            _inset = blueprint.KeelInset;
            _sheer = blueprint.Sheer;
            _rocker = blueprint.Rocker;
        }

        /// <summary>
        /// Local slider values. They match the blueprint only after CopyShape.
        /// </summary>
        private float _depth, _bow, _stern, _inset, _sheer, _rocker;

        /// <summary>The camera looks at the level being edited, from above and behind.</summary>
        private void LateUpdate()
        {
            // Without a main camera there is nothing to steer.
            if (!_open || Camera.main == null)
            {
                return;
            }

            // The view tilts 55 degrees down at the current yaw. The camera sits _cameraDistance
            // back along its view direction, so the target stays at the centre of the screen.
            var rotation = Quaternion.Euler(55f, _cameraYaw, 0f);
            // The target is the slip's origin raised to the edited floor, in world space.
            var target = transform.TransformPoint(Vector3.up * LevelHeight);
            Camera.main.transform.SetPositionAndRotation(
                target - rotation * Vector3.forward * _cameraDistance, rotation);
        }

        private void Open()
        {
            _open = true;
            LocalPlayer.InputLocked = true;
            Cursor.lockState = CursorLockMode.None;
            // The sliders start from the ship as it stands.
            CopyShape(_slip.Working);
            BuildGrid();
            // Called after BuildGrid so the new grid is lifted to the remembered level and the
            // preview shows that level.
            SetLevel(_level);
            _slip.PreviewVisible = true;

            var hoverObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hoverObject.name = "Hull Editor Hover";
            // The collider is removed so the hover cube neither collides nor blocks physics
            // raycasts.
            Destroy(hoverObject.GetComponent<Collider>());
            hoverObject.GetComponent<Renderer>().sharedMaterial = _hoverMaterial;
            hoverObject.transform.SetParent(transform, false);
            _hover = hoverObject.transform;
            // The cube stays hidden until something else turns it on.
            _hover.gameObject.SetActive(false);

            // Runs last in Open. ShowPicker and DrawPicker index _designs, so no picker can appear
            // before this.
            BuildDesignList();
        }

        /// <summary>The offered designs and what each looks like, built once per opening.</summary>
        private void BuildDesignList()
        {
            // One entry per preset, so picker indices equal preset indices.
            int count = ShipPresets.Designs.Length;
            _designs = new ShipBlueprint[count];
            _designStats = new string[count];
            for (int i = 0; i < count; i++)
            {
                var blueprint = _designs[i] = _slip.MakeDesign(i);
                if (blueprint != null)
                {
                    var stats = ShipStats.Compute(blueprint, null);
                    // For example, below = 1 adds ", 1 level below" and below = 2 adds ", 2 levels
                    // below"; 0 adds nothing.
                    int below = blueprint.HoldLevels;
                    _designStats[i] = $"{blueprint.Cells.FindAll(c => c.Y == 0).Count} deck cells"
                        + (below > 0 ? $", {below} level{(below > 1 ? "s" : "")} below" : "")
                        + $"\n{stats.Mass:F0} t, {stats.Lift:F0} t of lift, {stats.Thrust:F0} kN of thrust";
                }
            }
        }

        /// <summary>
        /// Show the offered designs, with the grid and the pointer hidden while it is up.
        /// </summary>
        private void ShowPicker(bool becauseEmpty)
        {
            _picking = true;
            _pickingBecauseEmpty = becauseEmpty;
            if (_grid != null)
            {
                _grid.SetActive(false);
            }
            if (_hover != null)
            {
                _hover.gameObject.SetActive(false);
            }
            // Only ever widens the view. On a large slipway a distance of 28 becomes 40, while 45
            // stays 45.
            _cameraDistance = Mathf.Max(_cameraDistance, _slip.Large ? 40f : 28f);
            _pick = -1;
            // Example: if designs 0 and 2 fit and 1 does not, the loop takes 0 first and then 2.
            // If none fit, the choice stays at 0.
            for (int i = 0; i < _designs.Length; i++)
            {
                // The last design that fits, or the first one if none does.
                if (_designs[i] != null && (_pick < 0 || _slip.DesignFits(_designs[i])))
                {
                    _pick = i;
                }
            }
            // The choice stays -1 only when every design is null, and then no candidate is shown.
            Choose(_pick);
        }

        /// <summary>Point the preview at another design (-1: nothing).</summary>
        private void Choose(int index)
        {
            _pick = index;
            // A null candidate clears the preview, and the slip shows its working blueprint again.
            _slip.ShowCandidate(index >= 0 ? _designs[index] : null);
            SetLevel(0);
        }

        private void ClosePicker()
        {
            // The hover cube stays hidden here; only the grid comes back.
            _picking = false;
            _slip.ShowCandidate(null);
            if (_grid != null)
            {
                _grid.SetActive(true);
            }
            SetLevel(0);
        }

        private void ConfirmPick()
        {
            // The confirm is sent as a request; the slipway changes only when the server answers.
            _slip.RequestLoadDesign(_pick, null);
            // The server answers with the new blueprint; shapes resync then. Meanwhile keep the
            // picker closed so the old shape is not shown as though it were the choice.
            _pickWait = Time.unscaledTime + 2f;
            ClosePicker();
        }

        /// <param name="toGame">false when quitting back to the main menu (keep whatever cursor state is already set)</param>
        private void Close(bool toGame = true)
        {
            // Leaving the picker first clears the candidate preview before the slip preview is
            // hidden.
            if (_picking)
            {
                ClosePicker();
            }

            _open = false;
            LocalPlayer.InputLocked = false;
            // Restores the full display of every level for players outside the editor.
            _slip.PreviewLevel = ShipyardSlip.AllLevels;
            _slip.PreviewVisible = false;
            if (toGame) Cursor.lockState = CursorLockMode.Locked;
            // Both objects are destroyed, and Open creates new ones on the next opening.
            if (_grid != null) Destroy(_grid);
            if (_hover != null) Destroy(_hover.gameObject);
        }

        private void BuildGrid()
        {
            _grid = new GameObject("Hull Editor Grid");
            _grid.transform.SetParent(transform, false);

            // Area is in grid cells: width runs across the beam (x) and height along the length
            // (y).
            var area = _slip.Area;
            float lengthExtent = area.height * ShipBlueprint.CellSize;
            float beamExtent = area.width * ShipBlueprint.CellSize;

            // Each line is a collider-less cube scaled into a thin bar and raised 0.04 above the
            // floor so it shows on top.
            void Line(Vector3 localPosition, Vector3 size)
            {
                var line = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(line.GetComponent<Collider>());
                line.GetComponent<Renderer>().sharedMaterial = _gridMaterial;
                line.transform.SetParent(_grid.transform, false);
                line.transform.localPosition = localPosition + Vector3.up * 0.04f;
                line.transform.localScale = size;
            }

            // The bounds are inclusive, so both outer edges get a line.
            for (int ix = area.xMin; ix <= area.xMax; ix++)
            {
                // Each bar sits at the area's midpoint along the length and spans the full length.
                Line(_slip.GridToLocal(ix, area.yMin + area.height * 0.5f), new Vector3(0.06f, 0.02f, lengthExtent));
            }

            for (int iz = area.yMin; iz <= area.yMax; iz++)
            {
                Line(_slip.GridToLocal(area.xMin + area.width * 0.5f, iz), new Vector3(beamExtent, 0.02f, 0.06f));
            }
        }

        private void OnGUI()
        {
            // Screenshot mode hides both the prompt and the panels.
            if (ScreenshotMode.Active || !_slip.IsClientStarted)
            {
                return;
            }

            if (!_open)
            {
                // The prompt appears under the same conditions that let Update open the editor.
                if (PlayerNearby && !LocalPlayer.InputLocked)
                {
                    GUI.Label(new Rect(Screen.width / 2f - 120f, Screen.height - 110f, 300f, 24f),
                        $"{Controls.Name(Act.HullEditor)}: open the hull editor");
                }
                return;
            }

            if (_picking)
            {
                DrawPicker();
                return;
            }

            var blueprint = _slip.Working;

            GUILayout.BeginArea(_panel, GUI.skin.box);
            // Only level 0 cells count against MaxCells in the header.
            int baseCells = blueprint.Cells.FindAll(c => c.Y == 0).Count;
            GUILayout.Label($"<b>Hull editor</b>   {baseCells}/{_slip.MaxCells} main deck cells ({blueprint.Cells.Count} in all), {blueprint.Parts.Count} parts",
                new GUIStyle(GUI.skin.label) { richText = true });

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Down (PgDn)")) SetLevel(_level - 1);
            GUILayout.Label($"Level {_level}: {LevelNames[_level + 2]}", GUILayout.Width(140f));
            if (GUILayout.Button("Up (PgUp)")) SetLevel(_level + 1);
            GUILayout.EndHorizontal();

            // SelectionGrid returns the clicked index, which is cast to Mode through the shared
            // order of ModeLabels.
            int chosen = GUILayout.SelectionGrid((int)_mode, ModeLabels, 2);
            if (chosen != (int)_mode) _mode = (Mode)chosen;
            // Facing matters only when placing parts; for stairs, ladders and wide stairs it gives
            // the direction of climb.
            if (_mode != Mode.Frame && _mode != Mode.Walls && _mode != Mode.Roof && _mode != Mode.Paint)
            {
                GUILayout.Label($"Facing: {FacingNames[_facing]} (R to turn)"
                    + (_mode == Mode.Stairs || _mode == Mode.Ladder || _mode == Mode.WideStairs ? ", the way up" : ""));
            }

            if (_mode == Mode.Walls)
            {
                GUILayout.Label(_hoverInfo ?? "Point at a cell's side. Left click: the next kind. Right click: back to the default.");
            }

            if (_mode == Mode.Paint)
            {
                // The returned index also selects the material that the pointer builds with.
                _paint = GUILayout.SelectionGrid(_paint, MaterialLabels, 3);
                string material = HullMaterials.All[_paint];
                GUILayout.Label($"{Items.Name(material)}: {HullMaterials.Weight(material):0.##}x the weight, {HullMaterials.Toughness(material):0.##}x as tough. {Materials.Of(material)?.Good}.");
                GUILayout.Label(_hoverInfo ?? "Left click: build a cell of it (Shift: its whole deck). Right click: pick up a cell's.");
            }
            else
            {
                // The ranges here bound what can be requested. Slider marks the shape dirty when a
                // value moves.
                Slider("Hull depth (below the lowest floor)", ref _depth, 0.8f, 4f, " m");
                Slider("Bow taper", ref _bow, 0f, 0.9f, "");
                Slider("Stern taper", ref _stern, 0f, 0.9f, "");
                Slider("Keel inset", ref _inset, 0f, 0.6f, "");
                Slider("Sheer (rails climbing to the ends)", ref _sheer, 0f, 2f, " m");
                Slider("Rocker (keel rising to the ends)", ref _rocker, 0f, 3f, " m");
            }

            if (blueprint.Cells.Count > 0)
            {
                // Recomputed from the working blueprint on every GUI call.
                var stats = ShipStats.Compute(blueprint, null);
                var centre = stats.CentreOfMass;
                var lean = stats.Trim;
                string figures = $"Mass {stats.Mass:F1} t   Lift {stats.Lift:F0} t ({stats.LiftRatio:P0})"
                    + $"\nThrust {stats.Thrust:F0} kN   Top speed ~{stats.TopSpeed(ShipController.Tuning.DragCoefficient, ShipController.Tuning.DragPower):F0} m/s"
                    + $"\nBalance {Side(centre.x, "starboard", "port")}, {Side(centre.z, "bow", "stern")}";

                // Example: a lean of (0.3, 0.3) sums to 0.6, so the line appears; y is reported as
                // roll and x as pitch.
                if (Mathf.Abs(lean.x) + Mathf.Abs(lean.y) > 0.5f)
                {
                    figures += $"\nLeans {Mathf.Abs(lean.y):F0}° roll, {Mathf.Abs(lean.x):F0}° pitch";
                }

                // What launching it would cost, and what it would give back.
                var (cost, refund) = _slip.LaunchBill();
                figures += $"\nCosts {HullMaterials.Describe(cost)}"
                    + (refund.Count > 0 ? $", gives back {HullMaterials.Describe(refund)}" : "");

                GUILayout.Label(figures);
            }

            // The same list gates the launch button below.
            var problems = BlueprintEdits.LaunchProblems(blueprint);
            GUILayout.Label(blueprint.Cells.Count == 0
                ? "Setting up the ship..."
                : problems.Count == 0 ? "Ready to launch." : string.Join("\n", problems));

            var berthed = _slip.Berthed;
            if (berthed != null && GUILayout.Button("Edit the berthed ship"))
            {
                _slip.RequestLoadBerthed(null);
            }

            if (GUILayout.Button("Choose another ship"))
            {
                ShowPicker(becauseEmpty: false);
            }

            // This gates only the launch button and is reset straight after, so Close stays
            // clickable.
            GUI.enabled = problems.Count == 0 && blueprint.Cells.Count > 0;
            if (GUILayout.Button(berthed != null ? "Rebuild the berthed ship" : "Launch into the berth"))
            {
                _slip.RequestLaunch(null);
            }
            GUI.enabled = true;
            if (GUILayout.Button($"Close ({Controls.Name(Act.HullEditor)})")) Close();
            if (!string.IsNullOrEmpty(_message) && Time.unscaledTime < _messageUntil)
            {
                GUILayout.Label(_message);
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label("Left click: add / place.  Right click: remove.\nPgUp/PgDn: level.  Q/E turn the view, wheel zooms.");
            GUILayout.EndArea();
        }

        private void DrawPicker()
        {
            var bold = new GUIStyle(GUI.skin.label) { richText = true };

            GUILayout.BeginArea(_panel, GUI.skin.box);
            GUILayout.Label("<b>Choose a ship</b>", bold);
            GUILayout.Label("Every ship starts from one of these. Build it as it is, or change whatever you like.");
            GUILayout.Space(6f);

            for (int i = 0; i < _designs.Length; i++)
            {
                if (_designs[i] == null)
                {
                    continue;
                }

                // The toggle reads true for the current pick as well, so Choose runs only for a
                // different design. Otherwise every GUI call would reset the level.
                if (GUILayout.Toggle(_pick == i, _pick == i ? "> " + ShipPresets.Designs[i].Name + " <" : ShipPresets.Designs[i].Name,
                    GUI.skin.button) && _pick != i)
                {
                    Choose(i);
                }
                GUILayout.Label(ShipPresets.Designs[i].Blurb);
                GUILayout.Label(_designStats[i]);
                GUILayout.Space(6f);
            }

            // With no pick, fits is false and the Build button is disabled.
            bool fits = _pick >= 0 && _slip.DesignFits(_designs[_pick]);
            if (_pick >= 0 && !fits)
            {
                GUILayout.Label("<b>This slipway is too small for the " + ShipPresets.Designs[_pick].Name.ToLowerInvariant() + ": it needs a large slipway.</b>", bold);
            }

            bool hasWork = _slip.Working.Cells.Count > 0;
            var berthed = _slip.Berthed;
            if (hasWork)
            {
                GUILayout.Label("Building this replaces what's on the slipway now.");
            }
            else if (berthed != null)
            {
                GUILayout.Label("Launching it will rebuild the berthed ship as this design.");
            }

            GUI.enabled = fits;
            if (GUILayout.Button(_pick >= 0 ? "Build the " + ShipPresets.Designs[_pick].Name.ToLowerInvariant() : "Build"))
            {
                ConfirmPick();
            }
            GUI.enabled = true;

            // Only one alternative is offered: keep the current work, or load the berthed ship
            // when the slipway is empty.
            if (hasWork && GUILayout.Button("Keep what I was building"))
            {
                ClosePicker();
            }
            else if (!hasWork && berthed != null && GUILayout.Button("Edit the berthed ship instead"))
            {
                _slip.RequestLoadBerthed(null);
                // Same wait as after a confirm, so the empty-slipway picker does not reopen before
                // the berthed ship arrives.
                _pickWait = Time.unscaledTime + 2f;
                ClosePicker();
            }
            if (GUILayout.Button($"Close ({Controls.Name(Act.HullEditor)})")) Close();
            if (!string.IsNullOrEmpty(_message) && Time.unscaledTime < _messageUntil)
            {
                GUILayout.Label(_message);
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label("Q/E turn the view, wheel zooms.");
            GUILayout.EndArea();
        }

        // Lets a script drive the editor and its picker the same way the buttons do.
        public bool LabPicking => _picking;
        /// <summary>
        /// These call the same private methods the buttons use. LabClose locks the cursor as a
        /// normal close does.
        /// </summary>
        public void LabChoose(int index) => Choose(index);
        public void LabConfirm() => ConfirmPick();
        public void LabOpen() => Open();
        public void LabClose() => Close(toGame: true);

        private static string Side(float metres, string positive, string negative)
        {
            // Under 0.15 m reads "centred". For example, -0.4 with "starboard"/"port" reads "0.4 m
            // port".
            return Mathf.Abs(metres) < 0.15f
                ? "centred"
                : $"{Mathf.Abs(metres):F1} m {(metres > 0 ? positive : negative)}";
        }

        private void Slider(string label, ref float value, float min, float max, string unit)
        {
            GUILayout.Label($"{label}: {value:F2}{unit}");
            float read = GUILayout.HorizontalSlider(value, min, max);
            // The small threshold keeps float noise from marking the shape dirty. Each real change
            // restarts the one-second wait before resyncing.
            if (Mathf.Abs(read - value) > 0.0001f)
            {
                value = read;
                _shapeDirty = true;
                _lastShapeEdit = Time.unscaledTime;
            }
        }

    }
}
