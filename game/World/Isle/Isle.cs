using System.Collections;
using System.Collections.Generic;
using Prinodex.World.Terrain;
using UnityEngine;
using UnityEngine.Rendering;

namespace Prinodex.World.Isle
{
    /// <summary>
    /// One island in the world: its layout and its shape, its terrain streamed from the shape in
    /// chunks under it (<see cref="ChunkStreamer"/>), and what it is dressed with from its kit: the
    /// trees, ore veins and food plants (<see cref="IsleTree"/>), the pieces its theme builds on its
    /// sites (<see cref="VillagePlan"/>, <see cref="ThemePlan"/>) and its signature's water
    /// (<see cref="Waterfall"/>). <see cref="WorldWaker"/> wakes it from the world plan and
    /// destroys it again when it sleeps, its chunks with it.
    /// </summary>
    public sealed class Isle : MonoBehaviour
    {
        /// <summary>A full grove (<see cref="IsleKit.TreeDensity"/> 1) has a tree to every this many square metres.</summary>
        private const float TreeArea = 2500f;
        /// <summary>
        /// Like TreeArea, but the veins and plants have floors of 4 and 6 however small the island.
        /// </summary>
        private const float VeinArea = 30000f;
        private const float PlantArea = 12000f;

        /// <summary>What a tree gives when it is felled.</summary>
        private const int TreeYield = 8;

        /// <summary>How many props are placed a frame while the island is dressed.</summary>
        private const int PropsPerFrame = 64;

        [Tooltip("The island's shape, for one built into the scene; a woken one takes its plan's.")]
        [SerializeField]
        private IsleSettings _settings = IsleSettings.Default;

        [SerializeField]
        private IsleKit _kit;

        [SerializeField]
        private Material _ground;

        [Tooltip("Where players come in on it; their ground is built first.")]
        [SerializeField]
        private Transform[] _spawns = new Transform[0];

        private ChunkStreamer _streamer;
        private Transform _props;
        private bool _headless;
        private int _nextTree;

        /// <summary>
        /// The checksum covers these and hashes them in this order.
        /// </summary>
        private readonly List<Transform> _solid = new List<Transform>();
        private readonly List<Transform> _ruinPieces = new List<Transform>();
        private readonly List<Transform> _inCaves = new List<Transform>();
        /// <summary>
        /// This only grows. A clearing once added holds for every later cave vein.
        /// </summary>
        private readonly List<Vector4> _clear = new List<Vector4>();

        public IsleLayout Layout { get; private set; }
        public IsleShape Shape { get; private set; }
        public Transform[] Spawns => _spawns;

        /// <summary>Whether it is drawn; an island far from the camera is woken hidden.</summary>
        public bool Drawn { get; private set; } = true;

        /// <summary>Whether it is dressed: every prop of its plan placed.</summary>
        public bool PropsDone { get; private set; }

        /// <summary>The pieces its sites were built of.</summary>
        public List<Transform> RuinPieces => _ruinPieces;

        /// <summary>
        /// Wakes an island at its place on the plan. Its layout and shape are made from the
        /// settings where none were prepared for it.
        /// </summary>
        public static Isle WakeFromPlan(Transform parent, Vector3 position, IsleSettings settings, IsleKit kit, Material ground,
            Transform[] spawns, string name, IsleLayout layout, IsleShape shape)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            var isle = go.AddComponent<Isle>();
            isle._settings = settings;
            isle._kit = kit;
            isle._ground = ground;
            // A woken island with no spawns gets an empty list, so Build's loop needs no null
            // test.
            isle._spawns = spawns ?? new Transform[0];
            isle.Build(layout, shape);
            return isle;
        }

        /// <summary>Another island beside this one, of its own settings, dressed from this one's kit.</summary>
        public Isle Wake(Vector3 at, IsleSettings settings)
        {
            // The null layout and shape make Build derive both from the settings.
            return WakeFromPlan(transform.parent, at, settings, _kit, _ground, null, $"Isle {settings.Seed}", null, null);
        }

        // One built into the scene shapes itself from its own settings.
        private void Start()
        {
            // A woken island was built in WakeFromPlan, before its Start, so it is not built
            // twice.
            if (Layout == null) Build(null, null);
        }

        private void Build(IsleLayout layout, IsleShape shape)
        {
            // With no graphics device no meshes or renderers are made, but colliders still are, so
            // a headless host gets the same solid props and checksum.
            _headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            Layout = layout ?? new IsleLayout(_settings);
            Shape = shape ?? new IsleShape(Layout);

            // Only the columns the island reaches into get cells.
            var reach = Layout.Reach;
            _streamer = new ChunkStreamer(Shape, Shape.Bounds, transform, new[] { _ground }, ChunkStreamer.Options.Default,
                corner => corner.magnitude < reach);
            // Spawns are warmed first, so their ground is built before the rest.
            foreach (var spawn in _spawns) _streamer.AddWarm(spawn);

            _props = new GameObject("Props").transform;
            _props.SetParent(transform, false);
            StartCoroutine(Dress());
        }

        private void Update()
        {
            _streamer.Update();
        }

        private void OnDestroy()
        {
            // A scene island destroyed before its Start has no streamer.
            _streamer?.Dispose();
        }

        public void SetDrawn(bool drawn)
        {
            Drawn = drawn;
            _streamer.Hidden = !drawn;
            // This includes inactive children. Props placed later read Drawn when they are made.
            foreach (var r in _props.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = !drawn;
        }

        /// <summary>The height of the ground under a point, in world space: the top, or the hollow's
        /// floor over its opening.</summary>
        public float GroundHeight(Vector3 at)
        {
            var p = transform.InverseTransformPoint(at);
            return transform.TransformPoint(new Vector3(p.x, Shape.SurfaceHeight(p.x, p.z), p.z)).y;
        }

        /// <summary>
        /// Keeps what stands in the caves out of these spheres (centre in the island's space, radius
        /// in w), where its stations and chests go: what is there now, and what is still to come.
        /// </summary>
        public void KeepClearInCaves(List<Vector4> clearings)
        {
            // The clearings are kept, so cave veins placed after this call are tested against them
            // too.
            _clear.AddRange(clearings);
            // This walks backwards because RemoveAt shifts the later entries. Destroyed veins
            // leave _solid too, so they drop out of the checksum.
            for (var i = _inCaves.Count - 1; i >= 0; i--)
            {
                // Props sit under _props, which lies at the island's origin, so their local
                // position is in the island's space.
                if (!InClearing(_inCaves[i].localPosition)) continue;
                _solid.Remove(_inCaves[i]);
                Destroy(_inCaves[i].gameObject);
                _inCaves.RemoveAt(i);
            }
        }

        private bool InClearing(Vector3 local)
        {
            foreach (var c in _clear)
                if (Vector3.Distance(local, new Vector3(c.x, c.y, c.z)) < c.w) return true;
            return false;
        }

        /// <summary>A fingerprint of the solid props where they stand, the same each time the island
        /// wakes; null until it is dressed.</summary>
        public string Checksum
        {
            get
            {
                if (!PropsDone) return null;
                unchecked
                {
                    // FNV-1a over 32 bits. It walks _solid in insertion order, so the same props
                    // added in another order give another hash.
                    var hash = 2166136261u;
                    void Mix(int v) { hash = (hash ^ (uint)v) * 16777619u; }
                    foreach (var t in _solid)
                    {
                        // Each UTF-16 character is mixed whole, not by bytes.
                        foreach (var ch in t.name) Mix(ch);
                        var p = transform.InverseTransformPoint(t.position);
                        // Positions are rounded to centimetres, so float noise below that leaves
                        // the hash unchanged.
                        Mix(Mathf.RoundToInt(p.x * 100f));
                        Mix(Mathf.RoundToInt(p.y * 100f));
                        Mix(Mathf.RoundToInt(p.z * 100f));
                    }
                    return hash.ToString("x8");
                }
            }
        }

        // ---- Dressing ---------------------------------------------------------------------------

        /// <summary>
        /// The sites first, then the trees, the ore veins and the food plants on the open ground
        /// round them, the veins in the caves, and the signature's water; a few props a frame.
        /// Everything is drawn from the island's seed, so the host and every client, and the
        /// island each time it wakes, place the same things with the same tree ids.
        /// </summary>
        private IEnumerator Dress()
        {
            var s = Layout.Settings;
            // For example, radius 100 gives about 31416 m². At tree density 1 that is 13 trees,
            // max(4, 1) = 4 veins and max(6, 3) = 6 plants.
            var area = Mathf.PI * s.Radius * s.Radius;
            foreach (var site in Layout.Sites)
            {
                Site(site);
                // One yield per site, however many pieces it has.
                yield return null;
            }

            // Every pass below draws from this one generator in turn. Changing the order of the
            // passes, or of the draws inside a pass, moves every later prop and tree id, so the
            // host and clients must run the same code.
            var random = new System.Random(s.Seed * 53 + 200);
            var placed = 0;

            var trees = Mathf.RoundToInt(area / TreeArea * _kit.TreeDensity);
            // Tries are capped at four per wanted tree, so crowded ground ends with fewer trees.
            for (int tries = 0, planted = 0; tries < trees * 4 && planted < trees; tries++)
            {
                var p = Spot(random);
                var look = Pick(random, _kit.Trees);
                var turn = Quaternion.Euler(0f, Range(random, 0f, 360f), 0f);
                var scale = Range(random, 0.8f, 1.25f);
                if (!Open(p, 3f, out var y)) continue;
                // The peaks are bare rock; their shelves are wooded.
                var shelf = Layout.OnShelf(p.x, p.y);
                if (!shelf && Layout.MountainsAt(p.x, p.y, out _) > 1.5f) continue;

                // Sunk 0.3 m so the trunk's foot sits below uneven ground.
                var tree = Prop(shelf ? "Shelf Tree" : "Meadow Tree", _props, new Vector3(p.x, y - 0.3f, p.y), turn, scale, look);
                var trunk = tree.AddComponent<CapsuleCollider>();
                trunk.radius = 0.45f;
                trunk.height = 7f;
                trunk.center = new Vector3(0f, 3.3f, 0f);
                var wood = Combat.Materials.WoodFor(s.Biome, look?.Name);
                tree.AddComponent<IsleTree>().Configure(NextTree(), wood, TreeYield, $"{Combat.Materials.Of(wood).Name} tree");
                _solid.Add(tree.transform);
                planted++;
                // The count is shared across the passes, so a yield comes after every 64 props in
                // all.
                if (++placed % PropsPerFrame == 0) yield return null;
            }

            // The ores of its tier, in its rock.
            var ores = Combat.Materials.OresIn(Mathf.Max(1, s.Tier));
            var veins = Mathf.Max(4, Mathf.RoundToInt(area / VeinArea));
            for (int tries = 0, mined = 0; tries < veins * 8 && mined < veins; tries++)
            {
                var p = Spot(random);
                if (!Open(p, 2f, out var y)) continue;
                Vein(random, ores, new Vector3(p.x, y, p.y));
                mined++;
                if (++placed % PropsPerFrame == 0) yield return null;
            }

            // What grows here to eat.
            var foods = Combat.Foods.In(s.Biome);
            var plants = Mathf.Max(6, Mathf.RoundToInt(area / PlantArea));
            for (int tries = 0, grown = 0; tries < plants * 8 && grown < plants; tries++)
            {
                var p = Spot(random);
                var turn = Quaternion.Euler(0f, Range(random, 0f, 360f), 0f);
                if (!Open(p, 1.5f, out var y)) continue;
                // The biome must have at least one food. Plants cycle through the foods in order,
                // so each food gets about an equal share.
                Plant(random, foods[grown % foods.Length], new Vector3(p.x, y, p.y), turn);
                grown++;
                if (++placed % PropsPerFrame == 0) yield return null;
            }

            // A vein either side of each cavern's floor, clear of what its station and chest need.
            foreach (var cave in Layout.Caves)
            {
                var floor = cave.Cavern + Vector3.down * (cave.CavernSize.y * 0.6f);
                // Inward turned a quarter round in the ground plane, across the cave.
                var side = new Vector3(-cave.Inward.y, 0f, cave.Inward.x);
                foreach (var sign in new[] { -1f, 1f })
                {
                    var at = floor + side * (sign * cave.CavernSize.x * 0.55f);
                    // The vein is made even where a clearing will take it, so its draws and its
                    // tree id are used up either way. Later ids then do not depend on the
                    // clearings.
                    var vein = Vein(random, ores, at);
                    if (InClearing(at))
                    {
                        _solid.Remove(vein.transform);
                        Destroy(vein);
                    }
                    else _inCaves.Add(vein.transform);
                }
            }

            Water();
            PropsDone = true;
        }

        private int NextTree()
        {
            var s = Layout.Settings;
            // The id is the tree space (or the seed where the space is 0) shifted up 16 bits, ORed
            // with a running count. Only the low 16 bits of the space survive the shift, and the
            // count must stay under 65536 or it runs into them. For example, seed 3 gives (3 <<
            // 16) | 4 = 196612 for its fifth id.
            return ((s.TreeSpace != 0 ? s.TreeSpace : s.Seed) << 16) | _nextTree++;
        }

        private GameObject Vein(System.Random random, (string ore, float weight)[] ores, Vector3 at)
        {
            var look = Pick(random, _kit.Rocks);
            var turn = Quaternion.Euler(0f, Range(random, 0f, 360f), 0f);
            var ore = Weighted(random, ores);
            // Next's upper bound is exclusive, so this is 6 to 10.
            var amount = random.Next(6, 11);
            var vein = Prop("Ore Vein", _props, at, turn, 1f, look);
            Solid(vein, look != null ? look.Mesh : null, new Vector3(1.6f, 1.2f, 1.6f));
            vein.AddComponent<IsleTree>().Configure(NextTree(), ore, amount, $"{Combat.Materials.Of(ore).Name} vein", IsleTree.Kind.Vein);
            _solid.Add(vein.transform);
            return vein;
        }

        /// <summary>A food plant. Its look hangs under its fruit, so a picked one is gone until it
        /// grows back.</summary>
        private void Plant(System.Random random, Combat.Foods.Food food, Vector3 at, Quaternion turn)
        {
            var look = Pick(random, food.Plant == Combat.Foods.Plant.Tree ? _kit.Trees
                : food.Plant == Combat.Foods.Plant.Bush ? _kit.Bushes : _kit.GroundPlants);
            var plant = Prop("Food Plant", _props, at, turn, 1f, null);
            // The look goes on a child named FruitName, not on the plant itself.
            Prop(IsleTree.FruitName, plant.transform, Vector3.zero, Quaternion.identity, 1f, look);
            var size = food.Plant == Combat.Foods.Plant.Tree ? new Vector3(1f, 6f, 1f)
                : food.Plant == Combat.Foods.Plant.Bush ? new Vector3(1.4f, 1.2f, 1.4f) : new Vector3(0.8f, 0.5f, 0.8f);
            Solid(plant, null, size);
            plant.AddComponent<IsleTree>().Configure(NextTree(), food.Id, food.Amount, food.PlantName, IsleTree.Kind.Plant);
            _solid.Add(plant.transform);
        }

        /// <summary>The pieces a themed site is built of, where its plan puts them round the site's
        /// middle and turned to its facing.</summary>
        private void Site(IsleLayout.RuinSite site)
        {
            // A site has a generator of its own, so its pieces take no numbers from the island's
            // and changing a site leaves the trees where they are.
            var random = new System.Random(site.Seed);
            var decay = Layout.Settings.Decay;
            List<PlacedPiece> pieces;
            switch (site.Kind)
            {
                case IsleLayout.RuinKind.Village:
                    pieces = VillagePlan.Village(random, decay);
                    break;
                case IsleLayout.RuinKind.FallenKeep:
                    // The compound's square stands inside the site's circle, the yard round its citadel.
                    pieces = ThemePlan.KeepWalls(random, ThemePlan.KeepRadius * 0.6f);
                    pieces.AddRange(ThemePlan.KeepYard(random));
                    break;
                case IsleLayout.RuinKind.Yard:
                    pieces = ThemePlan.SkyYard(random, decay, SizeOf);
                    break;
                case IsleLayout.RuinKind.Wreck:
                    pieces = ThemePlan.Wreck(random, SizeOf);
                    break;
                default:
                    return;
            }

            var root = new GameObject($"{site.Kind} Site").transform;
            root.SetParent(_props, false);
            root.localPosition = site.Centre;
            root.localRotation = Quaternion.Euler(0f, site.Facing, 0f);
            foreach (var piece in pieces) Piece(root, piece);
        }

        /// <summary>One piece of the structure kit; one the kit hasn't is left out.</summary>
        private void Piece(Transform site, PlacedPiece piece)
        {
            var look = Structure(piece.Name);
            if (look == null) return;
            var go = Prop(piece.Name, site, piece.Position, piece.Rotation, 1f, look);
            // Replaces the uniform 1 given to Prop with the piece's own scale.
            go.transform.localScale = piece.Scale;
            if (piece.Grounded)
            {
                // Taken down to the ground where it falls away under the plan.
                var at = transform.InverseTransformPoint(go.transform.position);
                var ground = Shape.TopHeight(at.x, at.z);
                // Pieces are only lowered, never raised. The drop runs along the island's up, so
                // it holds on a tilted island.
                if (ground < at.y) go.transform.position -= transform.up * (at.y - ground);
            }
            switch (piece.Hit)
            {
                case PieceHit.Box:
                    // Structure only returns looks with a mesh, so the box always takes the mesh's
                    // bounds and the size given here is unused.
                    Solid(go, look.Mesh, Vector3.one);
                    break;
                case PieceHit.Mesh:
                case PieceHit.Doorway:
                    // Its own mesh: a doorway's opening stays open.
                    go.AddComponent<MeshCollider>().sharedMesh = look.Mesh;
                    break;
            }
            // Pieces without a hit still count as site pieces but stay out of the checksum.
            if (piece.Hit != PieceHit.None) _solid.Add(go.transform);
            _ruinPieces.Add(go.transform);
        }

        private IslePlant Structure(string name)
        {
            foreach (var plant in _kit.Structures)
                if (plant.Name == name && plant.Mesh != null) return plant;
            return null;
        }

        /// <summary>A piece's size as modelled; a hull's half where the kit hasn't it.</summary>
        private Vector3 SizeOf(string name)
        {
            var look = Structure(name);
            // This size is used only when the kit has no such piece.
            return look != null ? look.Mesh.bounds.size : new Vector3(6f, 6f, 14f);
        }

        /// <summary>The signature's falls and pool, and a hollow's falls into its lake.</summary>
        private void Water()
        {
            var scale = Layout.SignatureScale;
            // A stream needs at least two points to run between.
            if (Layout.Stream.Length > 1)
            {
                var stream = new Vector3[Layout.Stream.Length];
                for (var i = 0; i < stream.Length; i++)
                {
                    var p = Layout.Stream[i];
                    stream[i] = new Vector3(p.x, Shape.TopHeight(p.x, p.y) + 0.15f, p.y);
                }
                Falls("Signature Waterfall", stream, Layout.FallDrop, scale);
                Lake("Signature Lake", new Vector3(Layout.LakeCentre.x, Layout.LakeLevel, Layout.LakeCentre.y), Layout.LakeRadius);
            }

            var hollow = Layout.Hollow;
            if (hollow != null)
            {
                // The stream comes over the rim from outside the opening and drops to the floor.
                var back = hollow.FallTop - new Vector3(hollow.Centre.x, hollow.FallTop.y, hollow.Centre.y);
                // The spring is 12 m further out than the falls' top, on the ground there.
                var spring = hollow.FallTop + back.normalized * 12f;
                spring.y = Shape.TopHeight(spring.x, spring.z) + 0.15f;
                Falls("Hollow Waterfall", new[] { spring, hollow.FallTop + Vector3.up * 0.15f },
                    hollow.FallTop.y - hollow.FallBottom.y, 1.5f);
                // The lake sits 0.3 m under the hollow's floor.
                Lake("Hollow Lake", new Vector3(hollow.LakeCentre.x, hollow.FloorY - 0.3f, hollow.LakeCentre.y), hollow.LakeRadius);
            }
        }

        private void Falls(string name, Vector3[] stream, float drop, float scale)
        {
            var falls = new GameObject(name) { layer = gameObject.layer };
            falls.transform.SetParent(_props, false);
            var waterfall = falls.AddComponent<Waterfall>();
            waterfall.Configure(stream, _kit.Stream, _kit.Fall, drop, 1.4f * scale,
                new Vector2(2f, 5.5f) * scale, 4f * scale);
            // It was enabled before it had its stream.
            if (!_headless) waterfall.Generate();
            // Falls made after a SetDrawn take its current state.
            foreach (var r in falls.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = !Drawn;
        }

        private void Lake(string name, Vector3 at, float radius)
        {
            var lake = new GameObject(name) { layer = gameObject.layer };
            lake.transform.SetParent(_props, false);
            lake.transform.localPosition = at;
            // Headless, the lake is only an empty object at its place.
            if (_headless) return;
            lake.AddComponent<MeshFilter>().sharedMesh = Disc(radius);
            var renderer = lake.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _kit.Water;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.forceRenderingOff = !Drawn;
        }

        private static Mesh Disc(float radius)
        {
            const int sides = 32;
            var vertices = new Vector3[sides + 1];
            var triangles = new int[sides * 3];
            for (var i = 0; i < sides; i++)
            {
                var a = i * Mathf.PI * 2f / sides;
                vertices[i + 1] = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                triangles[i * 3] = 0;
                // Each triangle goes centre, next rim point, then this one. This order winds the
                // disc to face up.
                triangles[i * 3 + 1] = (i + 1) % sides + 1;
                triangles[i * 3 + 2] = i + 1;
            }
            var mesh = new Mesh { name = "Lake", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- Places and props -------------------------------------------------------------------

        private Vector2 Spot(System.Random random)
        {
            // The square reaches past the rim. Spots outside it are thrown out by Open's edge
            // test.
            var reach = Layout.Settings.Radius * 1.3f;
            return new Vector2(Range(random, -reach, reach), Range(random, -reach, reach));
        }

        /// <summary>Open ground to put a prop on, and its height: inside the rim, off the roads, the
        /// signature's ground, the sites, the cave pads, the landing and the chasm, and level enough.</summary>
        private bool Open(Vector2 p, float margin, out float y)
        {
            y = 0f;
            if (Layout.TooNearEdge(p.x, p.y, 4f + margin) || Layout.NearRoad(p, margin) || Layout.InSignature(p, margin)
                || Shape.OverOpening(p.x, p.y)) return false;
            foreach (var site in Layout.Sites)
                if (Vector2.Distance(p, new Vector2(site.Centre.x, site.Centre.z)) < site.Radius + margin) return false;
            foreach (var cave in Layout.Caves)
                if (Vector2.Distance(p, new Vector2(cave.Pad.x, cave.Pad.z)) < cave.PadRadius + margin) return false;
            var colossus = Layout.Colossus;
            if (colossus != null && Vector2.Distance(p, new Vector2(colossus.Centre.x, colossus.Centre.z)) < colossus.Radius + margin)
                return false;
            if (Layout.LandingRadius > 0f && Vector2.Distance(p, new Vector2(Layout.Landing.x, Layout.Landing.z)) < Layout.LandingRadius + margin)
                return false;
            y = Shape.SurfaceHeight(p.x, p.y);
            // The slope is tested over 1.5 m along x and z. A rise of 1.2 m or more either way is
            // too steep.
            return Mathf.Abs(Shape.SurfaceHeight(p.x + 1.5f, p.y) - y) < 1.2f
                && Mathf.Abs(Shape.SurfaceHeight(p.x, p.y + 1.5f) - y) < 1.2f;
        }

        /// <summary>A prop in the island's space, drawn with its look where anything is drawn.</summary>
        private GameObject Prop(string name, Transform parent, Vector3 at, Quaternion turn, float scale, IslePlant look)
        {
            var go = new GameObject(name) { layer = gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = turn;
            go.transform.localScale = Vector3.one * scale;
            // Headless, or with no usable look, the prop is a bare object; callers still give it
            // colliders.
            if (_headless || look == null || !look.Valid) return go;
            go.AddComponent<MeshFilter>().sharedMesh = look.Mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = look.Materials;
            renderer.forceRenderingOff = !Drawn;
            return go;
        }

        /// <summary>A box round a mesh as modelled, or of a size standing on the prop's foot.</summary>
        private static void Solid(GameObject go, Mesh mesh, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            // Without a mesh, the box is raised by half its height so it stands on the prop's
            // foot.
            box.center = mesh != null ? mesh.bounds.center : Vector3.up * (size.y * 0.5f);
            box.size = mesh != null ? mesh.bounds.size : size;
        }

        private static float Range(System.Random random, float a, float b)
        {
            return a + (float)random.NextDouble() * (b - a);
        }

        private static IslePlant Pick(System.Random random, IslePlant[] from)
        {
            return from.Length > 0 ? from[random.Next(from.Length)] : null;
        }

        private static string Weighted(System.Random random, (string ore, float weight)[] ores)
        {
            var total = 0f;
            foreach (var (_, weight) in ores) total += weight;
            // The roll is in [0, total). With weights 1 and 3 and a roll of 2.5, it is 1.5 after
            // the first and -1.5 after the second, which is picked.
            var roll = (float)random.NextDouble() * total;
            foreach (var (ore, weight) in ores)
            {
                roll -= weight;
                if (roll <= 0f) return ore;
            }
            // Reached only when float rounding leaves the roll just above zero after the last
            // weight.
            return ores[ores.Length - 1].ore;
        }
    }
}
