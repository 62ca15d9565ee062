/*
 * Keeps a share of health between 0 and 1 for every hull cell and every part of a ship, in two
 * synced lists that the server resets, damages and mends and clients draw. Crashes, gun hits,
 * lightning and sandblast spread damage over every cell and damageable part by distance from a
 * ship-local point, divide it by that piece's most health and pass the share to Hurt. Every list
 * change bumps Version, and LateUpdate on clients redraws darkened parts and hull scars only when
 * Version differs from the one last shown. Players mend one piece at a time through RequestRepair,
 * which checks presence, pace, reach, tool and material in that order.
 */
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Combat;
using Prinodex.Weather;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>How much is left of a ship: for every hull cell its own share between 0 and 1, and for
    /// every part the same. The server deals the shares and mends them; clients darken damaged parts
    /// and scar damaged cells.</summary>
    public sealed class ShipHealth : NetworkBehaviour
    {
        /// <summary>
        /// Supplies the blueprint, the built part objects, the root and the materials; fetched in
        /// Awake.
        /// </summary>
        private ShipBuilder _builder;
        /// <summary>
        /// After Whole, index i here matches blueprint.Cells[i], and _parts likewise matches
        /// blueprint.Parts.
        /// </summary>
        public readonly SyncList<float> _cells = new();
        public readonly SyncList<float> _parts = new();
        /// <summary>
        /// Time.time before which further crash impacts are ignored; each accepted impact pushes it
        /// 0.4 s ahead.
        /// </summary>
        private float _nextImpact;
        /// <summary>
        /// Per client id, the Time.time of that client's last successful repair beat.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, float> _lastBeat = new();
        private GameObject _scorch; 
        /// <summary>
        /// Version starts at 0 and only grows, so -1 makes the next LateUpdate redraw.
        /// </summary>
        private int _shownVersion = -1;  
        public System.Collections.Generic.IReadOnlyList<float> Cells => _cells;
        
        public System.Collections.Generic.IReadOnlyList<float> Parts => _parts;
        
        public int Version { get; private set; }
        
        /// <summary>
        /// Set where RequestRepair runs, on the server; emptied after a beat that succeeds.
        /// </summary>
        public string LastRefusal { get; private set; } = "";

        public ShipBlueprint Blueprint => _builder != null ? _builder.Blueprint : null;
        

        /// <summary>
        /// True as soon as any cell or part is below 1.
        /// </summary>
        public bool Damaged
        {
            get
            {
                for (var i = 0; i < _cells.Count; i++)
                    if (_cells[i] < 1f) return true;
                for (var i = 0; i < _parts.Count; i++)
                    if (_parts[i] < 1f) return true;
                return false;
            }
        }

        
        /// <summary>
        /// The first part typed "helm" gives its share through ShipDamage.Working; with no
        /// blueprint or no helm the result is 1.
        /// </summary>
        public float HelmShare
        {
            get
            {
                var blueprint = Blueprint;
                if (blueprint == null) return 1f;
                // Bounded by both counts, since the list and the blueprint can differ in length
                // before Whole runs.
                for (var i = 0; i < blueprint.Parts.Count && i < _parts.Count; i++)
                    if (blueprint.Parts[i].Type == "helm") return ShipDamage.Working(_parts[i]);
                return 1f;
            }
        }

        
        public override void Awake()
        {
            base.Awake();
            _builder = GetComponent<ShipBuilder>();
            // A rebuild can change the blueprint, so the server refills both lists to match it,
            // and every side forces a redraw.
            _builder.Rebuilt += () =>
            {
                if (IsServerInitialized) Whole();
                _shownVersion = -1;
            };
            // The change details are ignored: any add, set or clear counts, so one Whole bumps
            // Version once per entry plus the clears.
            _cells.OnChange += (_, _, _, _, _) => Version++;
            _parts.OnChange += (_, _, _, _, _) => Version++;
        }

        
        public override void OnStartServer()
        {
            base.OnStartServer();
            Whole();
        }

        
        /// <summary>
        /// With no blueprint both lists stay empty, which makes Update return early.
        /// </summary>
        private void Whole()
        {
            var blueprint = Blueprint;
            _cells.Clear();
            _parts.Clear();
            if (blueprint == null) return;
            for (var i = 0; i < blueprint.Cells.Count; i++) _cells.Add(1f);
            for (var i = 0; i < blueprint.Parts.Count; i++) _parts.Add(1f);
        }

        
        /// <summary>
        /// Returns a ship-local centre; a part sits 0.8 above its cell's centre, shifted by its own
        /// offsets. The blueprint must exist and the index must be in range.
        /// </summary>
        public Vector3 LocalPoint(bool part, int index)
        {
            var blueprint = Blueprint;
            if (part)
            {
                var p = blueprint.Parts[index];
                return HullMesher.CellCentre(blueprint, p.X, p.Y, p.Z)
                       + new Vector3(p.OffsetX, 0.8f, p.OffsetZ);
            }
            
            var c = blueprint.Cells[index];
            return HullMesher.CellCentre(blueprint, c.X, c.Y, c.Z);
        }

        
        public string NameOf(bool part, int index) =>
            part ? Blueprint.Parts[index].Type.Replace('_', ' ')
                : Items.Name(HullMaterials.Of(Blueprint.Cells[index])) + " hull";

        
        public bool NeedsMetal(bool part, int index) =>
            part ? ShipDamage.MetalPart(Blueprint.Parts[index].Type)
                : HullMaterials.IsMetal(HullMaterials.Of(Blueprint.Cells[index]));

        
        /// <summary>
        /// Parts take "any_metal", the string RequestRepair tests to word its refusal.
        /// </summary>
        public string MendedWith(bool part, int index) =>
            part ? "any_metal" : HullMaterials.Of(Blueprint.Cells[index]);

        
        /// <summary>
        /// The divisor that turns absolute damage into a share: 50 damage on a cell with most
        /// health 200 removes 0.25.
        /// </summary>
        public float MostHealth(bool part, int index)
        {
            var blueprint = Blueprint;
            return part
                ? ShipDamage.PartHealth(blueprint.Parts[index].Type)
                : HullMaterials.CellHealth(blueprint.Cells[index]);
        }

        
        /// <summary>
        /// Nothing happens for a speed that gives no damage, and impacts closer than 0.4 s apart
        /// after an accepted one are dropped.
        /// </summary>
        public void ServerImpact(Vector3 worldPoint, float speed)
        {
            var maximum = ShipDamage.ImpactDamage(speed);
            var blueprint = Blueprint;
            if (maximum <= 0f || blueprint == null || Time.time < _nextImpact) return;
            _nextImpact = Time.time + 0.4f;
            var point = transform.InverseTransformPoint(worldPoint);
            var hurt = 0;
            // Each cell's damage falls off with its distance from the impact point, taken in ship
            // space.
            for (var i = 0; i < _cells.Count; i++)
                
                hurt += Hurt(false, i, maximum
                    * ShipDamage.Falloff(Vector3.Distance(point, LocalPoint(false, i)))
                    / MostHealth(false, i)) ? 1 : 0;
            for (var i = 0; i < _parts.Count && i < blueprint.Parts.Count; i++)
            {
                // Parts that ShipDamage.Damageable rejects keep their share.
                if (!ShipDamage.Damageable(blueprint.Parts[i].Type)) continue;
                hurt += Hurt(true, i, maximum
                    * ShipDamage.Falloff(Vector3.Distance(point, LocalPoint(true, i)))
                    / ShipDamage.PartHealth(blueprint.Parts[i].Type)) ? 1 : 0;
            }
            
            Debug.Log($"[Prinodex] Ship '{blueprint.Name}' crashed at {speed:F1} m/s: {maximum:F0} damage where it hit, {hurt} cells and parts hurt.");
        }
        
        
        /// <summary>
        /// Returns how many cells and parts lost health. The part at partHit also takes
        /// spec.PartDamage on top of the spread, so -1 adds it to none.
        /// </summary>
        public int ServerHit(Vector3 worldPoint, ShipGuns.Spec spec, int partHit)
        {
            var blueprint = Blueprint;
            if (blueprint == null) return 0;
            var point = transform.InverseTransformPoint(worldPoint);
            var hurt = 0;
            for (var i = 0; i < _cells.Count; i++)
                hurt += Hurt(false, i, spec.HullDamage
                    * ShipGuns.HullShare(spec, Vector3.Distance(point, LocalPoint(false, i)))
                    / MostHealth(false, i)) ? 1 : 0;
            for (var i = 0; i < _parts.Count && i < blueprint.Parts.Count; i++)
            {
                if (!ShipDamage.Damageable(blueprint.Parts[i].Type)) continue;
                var blow = spec.HullDamage
                           * ShipGuns.HullShare(spec, Vector3.Distance(point, LocalPoint(true, i)))
                           + (i == partHit ? spec.PartDamage : 0f);
                hurt += Hurt(true, i, blow / ShipDamage.PartHealth(blueprint.Parts[i].Type)) ? 1 : 0;
            }
            return hurt;
        }

        
        /// <summary>
        /// Walks up from a hit transform towards the ship's own transform and returns the index of
        /// the first built part it meets, or -1 if it reaches the ship or the top of the hierarchy.
        /// </summary>
        public int PartOf(Transform piece)
        {
            var parts = _builder.Parts;
            while (piece != null && piece != transform)
            {
                for (var i = 0; i < parts.Length; i++)
                    if (parts[i] != null && parts[i].transform == piece) return i;
                piece = piece.parent;
            }
            return -1;
        }

        
        /// <summary>
        /// Returns true only when something was taken; a zero share, or a piece already at 0,
        /// counts as no hurt. Shares floor at 0: 0.3 taken from 0.2 leaves 0, which is logged as
        /// broken or holed.
        /// </summary>
        private bool Hurt(bool part, int index, float share)
        {
            SyncList<float> list = part ? _parts : _cells;
            if (share <= 0f || list[index] <= 0f) return false;
            list[index] = Mathf.Max(0f, list[index] - share);
            if (list[index] <= 0f)
                Debug.Log($"[Prinodex] Ship '{Blueprint.Name}': its {NameOf(part, index)} {(part ? "is broken" : $"cell {index} is holed")}.");
            return true;
        }

        
        /// <summary>
        /// Caps rather than subtracts: with share 0.5, a cell at 0.9 drops to 0.5 and one at 0.3
        /// stays at 0.3.
        /// </summary>
        public void ServerDamageAll(float share)
        {
            var blueprint = Blueprint;
            for (var i = 0; i < _cells.Count; i++) _cells[i] = Mathf.Min(_cells[i], share);
            for (var i = 0; i < _parts.Count && blueprint != null && i < blueprint.Parts.Count; i++)
                if (ShipDamage.Damageable(blueprint.Parts[i].Type)) _parts[i] = Mathf.Min(_parts[i], share);
        }
        
        
        /// <summary>
        /// Out-of-range indexes are ignored and the share is clamped, so 1.4 is stored as 1.
        /// </summary>
        public void ServerSet(bool part, int index, float share)
        {
            SyncList<float> list = part ? _parts : _cells;
            if (index >= 0 && index < list.Count) list[index] = Mathf.Clamp01(share);
        }

        
        /// <summary>
        /// Only entries below 1 are written; whole ones are left untouched.
        /// </summary>
        public void ServerRepairAll()
        {
            for (var i = 0; i < _cells.Count; i++)
                if (_cells[i] < 1f) _cells[i] = 1f;
            for (var i = 0; i < _parts.Count; i++)
                if (_parts[i] < 1f) _parts[i] = 1f;
        }

        

        /// <summary>
        /// Any client may call this; the server fills caller, and its first object stands for the
        /// player's body.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void RequestRepair(bool part, int index, NetworkConnection caller = null)
        {
            var list = part ? _parts : _cells;
            var body = caller?.FirstObject;
            if (body == null || index < 0 || index >= list.Count || list[index] >= 1f)
            {
                LastRefusal = "no player, or nothing to mend there";
                return;
            }
            // Each client may strike at most once every 0.8 s; only successful beats set the
            // clock, so refusals do not delay the next try.
            if (_lastBeat.TryGetValue(caller.ClientId, out var last) && Time.time - last < 0.8f)
            {
                LastRefusal = "too soon after the last beat";
                return;
            }
            // Distance from the body to the piece's world position; more than 6.5 m is refused.
            var reach = Vector3.Distance(body.transform.position, transform.TransformPoint(LocalPoint(part, index)));
            if (reach > 6.5f)
            {
                LastRefusal = $"out of reach ({reach:F1} m)";
                return;
            }
            var inventory = body.GetComponent<IInventory>();
            // The repair tool is only counted, never taken.
            if (inventory == null || inventory.Count("repair_tool") < 1)
            {
                LastRefusal = "no repair tool";
                return;
            }
            var needsMetal = NeedsMetal(part, index);
            
            var bundles = new System.Collections.Generic.List<(string Item, int Amount)>();
            var material = MendedWith(part, index);
            // Takes one unit of the mending material; on failure the refusal names it, "metal"
            // standing for "any_metal".
            if (!inventory.Take(material, 1, bundles))
            {
                LastRefusal = "no " + (material == "any_metal" ? "metal" : Items.Name(material));
                return;
            }
            LastRefusal = "";
            _lastBeat[caller.ClientId] = Time.time;
            // Each beat restores 25 health: a part of most health 100 goes from 0.5 to 0.75,
            // capped at 1.
            list[index] = Mathf.Min(1f, list[index] + 25f / MostHealth(part, index));
            // The taken items set the skill level, and half of its practice goes to metalwork or
            // carpentry.
            var skill = Skills.WorkLevel(bundles.ConvertAll(t => t.Item));
            body.GetComponent<IPractice>()?.Practise(needsMetal ? "metalwork" : "carpentry", Skills.Practice(skill) / 2);
        }

        
        public int Strikes { get; private set; }
        public int Scours { get; private set; }

        /// <summary>
        /// Runs only on the server, and only once the ship has a blueprint and cells.
        /// </summary>
        private void Update()
        {
            if (!IsServerInitialized || Blueprint == null || _cells.Count == 0) return;
            WeatherWall.HazardsAt(transform.position, out var storm, out var sandblast);
            var dt = Time.deltaTime;
            
            // Per frame the chance is storm / 60 × dt, so storm 1 gives about one strike a minute
            // on average.
            if (storm > 0f && Random.value < storm / 60f * dt)
                ServerStrike();
            // Sandblast builds up as owed scours and one scour is paid per whole unit: sandblast
            // 0.5 gives one every 2 s. Leaving the sand forgets what was owed.
            _scourOwed = sandblast > 0f ? _scourOwed + sandblast * dt : 0f;
            while (_scourOwed >= 1f)
            {
                ServerScour();
                _scourOwed -= 1f;
            }
        }

        
        /// <summary>
        /// Picks evenly across cells and parts together: with 10 cells and 4 parts, pick 12 lands
        /// on part 2. Non-damageable parts can be picked as the centre even though HurtAround
        /// spares them.
        /// </summary>
        public void ServerStrike()
        {
            var blueprint = Blueprint;
            var total = _cells.Count + _parts.Count;
            var pick = Random.Range(0, total);
            var hitPart = pick >= _cells.Count;
            var local = LocalPoint(hitPart, hitPart ? pick - _cells.Count : pick);
            var hurt = HurtAround(local, 45f, 3.5f);
            Strikes++;
            Debug.Log($"[Prinodex] Ship '{blueprint.Name}' struck by lightning: {hurt} cells and parts hurt.");
            ShowStrike(transform.TransformPoint(local));
        }
        
        
        /// <summary>
        /// A weaker strike centred on a random cell.
        /// </summary>
        public void ServerScour()
        {
            HurtAround(LocalPoint(false, Random.Range(0, _cells.Count)), 6f, 2.5f);
            Scours++;
        }

        
        /// <summary>
        /// Like the impact and gun loops but spread by ShipDamage.Spread over the given reach;
        /// returns the number of pieces hurt.
        /// </summary>
        private int HurtAround(Vector3 local, float damage, float reach)
        {
            var blueprint = Blueprint;
            var hurt = 0;
            for (var i = 0; i < _cells.Count; i++)
                
                hurt += Hurt(false, i, damage * ShipDamage.Spread(Vector3.Distance(local, LocalPoint(false, i)), reach)
                                       / MostHealth(false, i)) ? 1 : 0;
            for (var i = 0; i < _parts.Count && i < blueprint.Parts.Count; i++)
            {
                if (!ShipDamage.Damageable(blueprint.Parts[i].Type)) continue;
                hurt += Hurt(true, i, damage * ShipDamage.Spread(Vector3.Distance(local, LocalPoint(true, i)), reach)
                                      / ShipDamage.PartHealth(blueprint.Parts[i].Type)) ? 1 : 0;
            }
            return hurt;
        }

        
        /// <summary>
        /// Plays the lightning effect on every observer at the world point.
        /// </summary>
        [ObserversRpc]
        private void ShowStrike(Vector3 at) => Lightning.Show(at);

        
        private float _scourOwed;

        
        /// <summary>
        /// Clients redraw only after a list change, and only once the built root exists.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsClientInitialized || _builder == null || _builder.Root == null || Version == _shownVersion) return;
            _shownVersion = Version;
            ShowParts();
            ShowCells();
        }

        
        private MaterialPropertyBlock _block;
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        
        private void ShowParts()
        {
            // One property block is reused for every renderer and slot, cleared before each use.
            _block ??= new MaterialPropertyBlock();
            var parts = _builder.Parts;
            for (var i = 0; i < parts.Length && i < _parts.Count; i++)
            {
                if (parts[i] == null) continue;
                var share = _parts[i];
                // Broken parts fall to 0.12 brightness; otherwise share 0.5 gives 0.3 + 0.35 =
                // 0.65.
                var brightness = share <= 0f ? 0.12f : 0.3f + 0.7f * share;
                foreach (var renderer in parts[i].GetComponentsInChildren<Renderer>())
                {
                    var materials = renderer.sharedMaterials;
                    for (var s = 0; s < materials.Length; s++)
                    {
                        // Whole parts, and slots without a base colour, drop any earlier
                        // darkening.
                        if (share >= 1f || materials[s] == null || !materials[s].HasProperty(BaseColor))
                            renderer.SetPropertyBlock(null, s);
                        else
                        {
                            var colour = materials[s].GetColor(BaseColor);
                            _block.Clear();
                            // Alpha is kept so only the colour darkens.
                            _block.SetColor(BaseColor, new Color(colour.r * brightness, colour.g * brightness, colour.b * brightness, colour.a));
                            renderer.SetPropertyBlock(_block, s);
                        }
                    }
                }
            }
        }

        
        /// <summary>
        /// Throws away every scar and rebuilds them from the current shares each time.
        /// </summary>
        private void ShowCells()
        {
            if (_scorch != null) Destroy(_scorch);
            _scorch = null;
            var blueprint = Blueprint;
            if (blueprint == null) return;
            var materials = _builder.Materials;
            // Static, so the two scar materials are made once from the first ship's dark wood and
            // shared by all ships.
            _scorchMaterial ??= ShipParts.Tinted(materials.WoodDark, new Color(0.45f, 0.38f, 0.34f));
            _holeMaterial ??= ShipParts.Tinted(materials.WoodDark, new Color(0.08f, 0.07f, 0.07f));
            for (var i = 0; i < _cells.Count && i < blueprint.Cells.Count; i++)
            {
                var share = _cells[i];
                // Only cells below 0.35 get marks; cells at 0 get four larger hole marks instead
                // of three scorches.
                if (share >= 0.35f) continue;
                if (_scorch == null)
                {
                    _scorch = new GameObject("Damage");
                    _scorch.transform.SetParent(_builder.Root.transform, false);
                }
                var hole = share <= 0f;
                var size = ShipBlueprint.CellSize * (hole ? 0.62f : 0.48f);
                // Seeded by cell index, so a cell's marks land in the same places on every
                // rebuild.
                var random = new System.Random(i * 7919 + 13);
                
                for (var j = 0; j < (hole ? 4 : 3); j++)
                {
                    var scar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    // Scars have no collider, so they cannot block or catch hits.
                    Destroy(scar.GetComponent<Collider>());
                    scar.name = hole ? "Hole" : "Scorch";
                    scar.transform.SetParent(_scorch.transform, false);
                    var offset = new Vector3((float)random.NextDouble() - 0.5f, 0f, (float)random.NextDouble() - 0.5f) * size * 0.35f;
                    // Each layer sits slightly higher than the last so stacked marks do not
                    // flicker against each other.
                    scar.transform.localPosition = LocalPoint(false, i) + offset + Vector3.up * (0.03f + j * 0.004f);
                    scar.transform.localRotation = Quaternion.Euler(0f, (float)random.NextDouble() * 90f, 0f);
                    var across = size * (0.55f + 0.3f * (float)random.NextDouble());
                    scar.transform.localScale = new Vector3(across, 0.02f, across * (0.6f + 0.4f * (float)random.NextDouble()));
                    var surface = scar.GetComponent<MeshRenderer>();
                    surface.sharedMaterial = hole ? _holeMaterial : _scorchMaterial;
                    surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
        }

        
        private static Material _scorchMaterial, _holeMaterial;
    }
}
