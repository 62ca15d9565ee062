/*
 * Assembles a ship's object tree from a blueprint. Build asks HullMesher for the hull meshes,
 * keeping levels up to cut, and gives each hull mesh its own child object and material list. It
 * then adds doors and lanterns, then rails: mesh rails for fine blueprints and cube primitives for
 * the rest. Next come the parts from ShipParts, and deck spawn points on cells not taken by rails,
 * cabins or stairs. Colliders are made along the way; when colliders is false every one under the
 * root is destroyed at the end, otherwise trigger bumpers are added. One glass material is cached
 * in a static field and reused by later builds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Prinodex.Combat;
using Prinodex.Weather;
using Prinodex.World;

namespace Prinodex.Ship
{
    /// <summary>
    /// Builds a ship's visible hull, fittings, rails, parts and deck spawns from a
    /// blueprint, with colliders optional.
    /// </summary>
    public static class ShipGeometry
    {
        /// <summary>
        /// Colour multipliers passed to ShipParts.Tinted to make warm and pale variants; channels
        /// above 1 brighten the base.
        /// </summary>
        static readonly Color Warm = new Color(1.02f, 0.88f, 0.76f);
        static readonly Color Pale = new Color(1.12f, 1.1f, 1.02f);

        /// <summary>
        /// Handles to what Build made, returned to the caller.
        /// </summary>
        public sealed class Built
        {
            public GameObject Root;
            public Transform Helm;
            /// <summary>
            /// Main-deck spawns come first, then the spawns on every other level.
            /// </summary>
            public Transform[] DeckSpawns;
            /// <summary>
            /// Stays empty when Build runs without colliders.
            /// </summary>
            public BoxCollider[] Bumpers = new BoxCollider[0];
            /// <summary>Built part objects, indexed like the blueprint's parts; null where a part lies above the cut.</summary>
            public GameObject[] Parts = new GameObject[0];
        }

        /// <summary>
        /// cut is the highest level Y kept; parts and cells above it are skipped, and it is also
        /// passed to HullMesher.Build. The default int.MaxValue keeps every level.
        /// </summary>
        public static Built Build(ShipBlueprint blueprint, Transform parent, ShipParts.Materials materials, float railHeight, bool colliders, int cut = int.MaxValue)
        {
            var built = new Built { Root = new GameObject("Built") };
            built.Root.transform.SetParent(parent, false);
            var hull = HullMesher.Build(blueprint, cut);
            var hullObj = new GameObject("Hull");
            hullObj.transform.SetParent(built.Root.transform, false);
            hullObj.AddComponent<MeshFilter>().sharedMesh = hull.Mesh;
            // Unity gives sharedMaterials to submeshes by index, so each entry's position decides
            // which submesh it paints. These eleven fixed slots come first; the loop below appends
            // three per hull material id.
            var hullMaterials = new List<Material> { materials.Wood, materials.Wood, materials.Metal, materials.WoodDark,
                ShipParts.Tinted(materials.Wood, Warm), ShipParts.Tinted(materials.Wood, Pale), ShipParts.Painted(materials), ShipParts.Copper(materials), ShipParts.Stone(materials), ShipParts.Slate(materials), ShipParts.Plaster(materials) };
            // Each id adds a plain, a warm and a pale material, so id number k takes slots 11+3k
            // to 13+3k.
            foreach (var id in hull.Materials)
            {
                var metal = HullMaterials.IsMetal(id);
                var baseMaterial = metal ? materials.Metal : materials.Wood;
                var tint = HullMaterials.Colour(id);
                var basis = HullMaterials.Colour(metal ? "metal" : "wood");
                // Dividing the id's colour by the base material's colour, per channel, gives the
                // multiplier that turns the base into that colour. For example, a tint red of 0.6
                // over a basis red of 0.8 gives 0.75. The 0.05 floor prevents division by zero: a
                // basis red of 0 gives 0.6 / 0.05 = 12.
                var multiplier = new Color(tint.r / Mathf.Max(0.05f, basis.r), tint.g / Mathf.Max(0.05f, basis.g), tint.b / Mathf.Max(0.05f, basis.b));
                hullMaterials.Add(ShipParts.Tinted(baseMaterial, multiplier));
                hullMaterials.Add(ShipParts.Tinted(baseMaterial, multiplier * Warm));
                hullMaterials.Add(ShipParts.Tinted(baseMaterial, multiplier * Pale));
            }
            hullObj.AddComponent<MeshRenderer>().sharedMaterials = hullMaterials.ToArray();
            if (colliders)
            {
                // The collider uses the same mesh as the visible hull.
                hullObj.AddComponent<MeshCollider>().sharedMesh = hull.Mesh;
                // An extra invisible collider for the hull's blocker mesh.
                if (hull.Blockers.vertexCount > 0)
                {
                    var blocker = new GameObject("Hull Blockers");
                    blocker.transform.SetParent(hullObj.transform, false);
                    blocker.AddComponent<MeshCollider>().sharedMesh = hull.Blockers;
                }
            }
            // Detail, frame and glass are children of the hull object, so they share its
            // transform. Detail and glass cast no shadows.
            var detailObj = new GameObject("Hull Detail");
            detailObj.transform.SetParent(hullObj.transform, false);
            detailObj.AddComponent<MeshFilter>().sharedMesh = hull.Detail;
            var detailRenderer = detailObj.AddComponent<MeshRenderer>();
            detailRenderer.sharedMaterials = new[] { materials.WoodDark, materials.Accent };
            detailRenderer.shadowCastingMode = ShadowCastingMode.Off;
            var frameObj = new GameObject("Hull Frame");
            frameObj.transform.SetParent(hullObj.transform, false);
            frameObj.AddComponent<MeshFilter>().sharedMesh = hull.Frame;
            frameObj.AddComponent<MeshRenderer>().sharedMaterials = new[] { materials.WoodDark, materials.Metal, materials.Accent, ShipParts.Stone(materials) };
            // The glass object is made only when the hull has glass geometry.
            if (hull.Glass.vertexCount > 0)
            {
                var glassObj = new GameObject("Hull Glass");
                glassObj.transform.SetParent(hullObj.transform, false);
                glassObj.AddComponent<MeshFilter>().sharedMesh = hull.Glass;
                var glass = glassObj.AddComponent<MeshRenderer>();
                glass.sharedMaterial = GlassMaterial(materials);
                glass.shadowCastingMode = ShadowCastingMode.Off;
            }
            // Doors and lanterns hang from the built root, not from the hull object.
            BuildDoors(hull, built.Root.transform, materials);
            BuildLanterns(hull, built.Root.transform, materials);

            // Fine hulls get part-resolution rails; others get primitive rails.
            if (blueprint.Fine) BuildFineRails(blueprint, hull, built.Root.transform, materials, railHeight);
            else BuildRails(blueprint, hull, built.Root.transform, materials, railHeight);

            // Cells beside open rail faces and under cabins or stairs get no deck spawn.
            var partDecks = new HashSet<(int x, int y, int z)>();
            // An open face at a rail spot blocks spawns in its own cell and in the cell beyond
            // that side. For example, a face at (2,0,3) whose side steps (1,0) blocks (2,0,3) and
            // (3,0,3).
            foreach (var face in blueprint.Faces)
                if (face.Kind == FaceKind.Open && blueprint.SpotOf(face.X, face.Y, face.Z, face.Side) == FaceSpot.Rail)
                { var (sx, sz) = face.Side.Step(); partDecks.Add((face.X, face.Y, face.Z)); partDecks.Add((face.X + sx, face.Y, face.Z + sz)); }
            // Sized to the blueprint's parts so indices match; parts above cut leave null entries.
            built.Parts = new GameObject[blueprint.Parts.Count];
            for (int i = 0; i < blueprint.Parts.Count; i++)
            {
                var p = blueprint.Parts[i];
                if (p.Y > cut) continue;
                // Parts are built after the rails and before the spawns, so their cells can be
                // added to partDecks before spawns are placed.
                built.Parts[i] = ShipParts.Build(blueprint, p, built.Root.transform, materials, out var helm);
                // When several helm parts return a helm transform, the last one wins.
                if (helm != null && p.Type == "helm") built.Helm = helm;
                if (p.Type == "cabin" || ShipParts.IsStairs(p.Type))
                {
                    partDecks.Add((p.X, p.Y, p.Z));
                    // Stairs also block the cell one level above their base.
                    if (ShipParts.IsStairs(p.Type)) partDecks.Add((p.X, p.Y + 1, p.Z));
                }
            }

            var spawns = new List<Transform>();
            // Lowest-level cells first, then the upper levels.
            foreach (bool mainDeck in new[] { true, false })
                foreach (var cell in blueprint.Cells)
                {
                    // The first pass takes only Y == 0 cells and the second takes all others. This
                    // skips blocked cells and cells above cut.
                    if ((cell.Y == 0) != mainDeck || cell.Y > cut || partDecks.Contains((cell.X, cell.Y, cell.Z))) continue;
                    var spawn = new GameObject($"Deck Spawn {cell.X},{cell.Y},{cell.Z}").transform;
                    spawn.SetParent(built.Root.transform, false);
                    // CellCentres is keyed by x and z only, so every level shares a horizontal
                    // centre. The spawn is lifted 1.2 above that level's floor.
                    spawn.localPosition = hull.CellCentres[(cell.X, cell.Z)] + Vector3.up * (ShipBlueprint.FloorY(cell.Y) + 1.2f);
                    spawns.Add(spawn);
                }
            built.DeckSpawns = spawns.ToArray();
            // Runs after parts and rails exist, so their colliders are removed too.
            // DestroyImmediate removes them before Build returns.
            if (!colliders)
                foreach (var c in built.Root.GetComponentsInChildren<Collider>())
                    Object.DestroyImmediate(c);
            else built.Bumpers = BuildBumpers(blueprint, hull, built.Root.transform);
            // Part motion and the mooring line attach to the built root.
            built.Root.AddComponent<ShipPartMotion>();
            // Both behaviours are added in every build, with or without colliders.
            built.Root.AddComponent<ShipMooringLine>();
            return built;
        }

        /// <summary>
        /// Makes one trigger box on layer 9 per main-deck cell, reaching from the hull bottom to
        /// the highest floor or roof above it. The array order follows the order of Y == 0 cells in
        /// blueprint.Cells.
        /// </summary>
        static BoxCollider[] BuildBumpers(ShipBlueprint blueprint, HullMesher.Result hull, Transform parent)
        {
            var root = new GameObject("Bumpers");
            root.transform.SetParent(parent, false);
            const float size = ShipBlueprint.CellSize;
            var cells = blueprint.Cells.FindAll(c => c.Y == 0);
            var bumpers = new BoxCollider[cells.Count];
            for (int i = 0; i < cells.Count; i++)
            {
                var c = cells[i];
                float taper = 0f;
                // Where both ends are exposed, the larger taper wins. Taper narrows only standard
                // bumpers: width is CellSize × (1 − 0.5 × taper) − 0.1, so a taper of 0.4 gives
                // 0.8 × CellSize − 0.1.
                if (blueprint.IsExposed(c.X, c.Z, HullSide.Bow)) taper = Mathf.Max(taper, blueprint.BowTaper);
                if (blueprint.IsExposed(c.X, c.Z, HullSide.Stern)) taper = Mathf.Max(taper, blueprint.SternTaper);
                var centre = hull.CellCentres[(c.X, c.Z)];
                // A fine cell's station shrinks down the run, so each bumper keeps
                // its own patch's footprint; standard cells stay one pitch square.
                var footprint = Vector2.zero;
                if (blueprint.Fine)
                {
                    var n0 = HullMesher.DeckCorner(blueprint, c.X, c.Z);
                    var n1 = HullMesher.DeckCorner(blueprint, c.X + 1, c.Z);
                    var s0 = HullMesher.DeckCorner(blueprint, c.X, c.Z + 1);
                    var s1 = HullMesher.DeckCorner(blueprint, c.X + 1, c.Z + 1);
                    // Width is the mean x length of the north and south edges, and depth is the z
                    // span less 0.1, each at least 0.5. For example, n0.x 0, n1.x 2, s0.x 0.2 and
                    // s1.x 1.8 give a width of (2 + 1.6) / 2 = 1.8.
                    footprint = new Vector2(Mathf.Max(0.5f, ((n1.x - n0.x) + (s1.x - s0.x)) * 0.5f), Mathf.Max(0.5f, s0.z - n0.z - 0.1f));
                }
                // The top is the highest floor above the patch, raised to the roof
                // where that level is roofed.
                var topY = 0f;
                // Levels are checked upward, so the higher existing level wins; with neither
                // present, topY stays 0.
                for (int level = 1; level <= 2; level++)
                    if (blueprint.HasCell(c.X, level, c.Z)) topY = ShipBlueprint.FloorY(level);
                // The level is recovered from topY by dividing by LevelHeight and rounding; a topY
                // of 0 gives level 0.
                int topLevel = Mathf.RoundToInt(topY / ShipBlueprint.LevelHeight);
                // A roofed top level raises the box to the ceiling, plus MaxRidge when the roof is
                // pitched.
                if (blueprint.IsRoofed(c.X, topLevel, c.Z)) topY = blueprint.CeilingOf(c.X, topLevel, c.Z) + (blueprint.IsPitched(c.X, topLevel, c.Z) ? ShipBlueprint.MaxRidge : 0f);
                float bottom = -blueprint.HullDepth;
                var go = new GameObject($"Bumper {c.X},{c.Z}") { layer = 9 };
                go.transform.SetParent(root.transform, false);
                // The centre sits midway between -HullDepth and topY, and the size below spans
                // topY − bottom, so the box fills that whole range.
                go.transform.localPosition = new Vector3(centre.x, (topY + bottom) * 0.5f, centre.z);
                var bumper = go.AddComponent<BoxCollider>();
                bumper.isTrigger = true;
                bumper.size = blueprint.Fine ? new Vector3(footprint.x, topY - bottom, footprint.y) : new Vector3(size * (1f - 0.5f * taper) - 0.1f, topY - bottom, size - 0.1f);
                bumpers[i] = bumper;
            }
            return bumpers;
        }

        /// <summary>
        /// A dark tint for hull glass, made once and shared.
        /// </summary>
        static Material _glass;
        /// <summary>
        /// The first call fixes the tint from that call's Accent material; later calls return the
        /// cached one and ignore their argument.
        /// </summary>
        static Material GlassMaterial(ShipParts.Materials materials)
        {
            return _glass != null ? _glass : _glass = ShipParts.Tinted(materials.Accent, new Color(0.18f, 0.22f, 0.26f));
        }

        /// <summary>
        /// Door leaves, one mesh per rounded size, each with a solid collider and door behaviour.
        /// </summary>
        static void BuildDoors(HullMesher.Result hull, Transform root, ShipParts.Materials materials)
        {
            // Returns before building any meshes when the hull has no doors.
            if (hull.Doors.Count == 0) return;
            var materialsList = new[] { materials.WoodDark, materials.Wood, materials.Metal };
            var meshes = new Dictionary<(float, float), Mesh>();
            for (int i = 0; i < hull.Doors.Count; i++)
            {
                var (local, across, normal, width, height) = hull.Doors[i];
                // Width and height are rounded to hundredths so nearly equal doors share one mesh;
                // 0.904 and 0.896 both key to 0.9.
                var key = (Mathf.Round(width * 100f) / 100f, Mathf.Round(height * 100f) / 100f);
                if (!meshes.TryGetValue(key, out var mesh))
                {
                    // The last Box argument picks the submesh: 0 for the leaf, 1 for the battens,
                    // 2 for the handles. These match WoodDark, Wood and Metal in materialsList.
                    var mb = new LowPolyMesh(3);
                    float leaf = width - 0.12f;
                    // The leaf spans x from 0 to width, so the object's origin lies on one
                    // vertical edge.
                    PartMeshes.Box(mb, new Vector3(width * 0.5f, height * 0.5f, 0f), new Vector3(leaf, height - 0.04f, 0.07f), 0);
                    // Three battens: one 0.35 above the bottom, one at mid-height and one 0.35
                    // below the top.
                    foreach (float b in new[] { 0.35f, height * 0.5f, height - 0.35f })
                        PartMeshes.Box(mb, new Vector3(width * 0.5f, b, 0f), new Vector3(leaf - 0.06f, 0.14f, 0.11f), 1);
                    // A handle on each face at z ±0.07, 0.22 in from the far edge and 1.05 up.
                    foreach (float z in new[] { -1f, 1f })
                        PartMeshes.Box(mb, new Vector3(width - 0.22f, 1.05f, z * 0.07f), new Vector3(0.07f, 0.16f, 0.05f), 2);
                    meshes[key] = mesh = mb.ToMesh("Door Leaf");
                }
                var go = new GameObject("Door");
                go.transform.SetParent(root, false);
                go.transform.localPosition = local;
                // With forward set to across × up, the local x axis lines up with the level part
                // of across, so the leaf's width runs along the opening.
                go.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(across, Vector3.up), Vector3.up);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = materialsList;
                // The solid box matches the leaf's size and offset, not the battens.
                var solid = go.AddComponent<BoxCollider>();
                solid.center = new Vector3(width * 0.5f, height * 0.5f, 0f);
                solid.size = new Vector3(width - 0.12f, height - 0.04f, 0.1f);
                // The door gets its index in hull.Doors together with its opening direction and
                // width.
                go.AddComponent<ShipDoor>().Configure(i, across, normal, width);
            }
        }

        /// <summary>
        /// Hanging lanterns at the hull's lantern points, each with a warm point light.
        /// All lanterns share one mesh and one material set.
        /// </summary>
        static void BuildLanterns(HullMesher.Result hull, Transform root, ShipParts.Materials materials)
        {
            // With no lantern points, no mesh is built.
            if (hull.Lanterns.Count == 0) return;
            var mb = new LowPolyMesh(2);
            // A thin hook from the origin down to −0.15, on submesh 0 (metal).
            PartMeshes.Prism(mb, new Vector3(0f, 0f, 0f), new Vector3(0f, -0.15f, 0f), 0.02f, 0.020f, 4, 0, caps: true);
            PartMeshes.Prism(mb, new Vector3(0f, -0.15f, 0f), new Vector3(0f, -0.25f, 0f), 0.060f, 0.16f, 6, 0, caps: true); // collar
            // Submesh 1 takes the bright tinted wood, whose channels above 1 make the glass look
            // lit.
            PartMeshes.Prism(mb, new Vector3(0f, -0.25f, 0f), new Vector3(0f, -0.55f, 0f), 0.11f, 0.110f, 6, 1, caps: true); // wick glass
            // Rings at the top and bottom of the glass, at −0.25 and −0.55.
            foreach (float y in new[] { -0.25f, -0.55f })
                PartMeshes.Prism(mb, new Vector3(0f, y + 0.02f, 0f), new Vector3(0f, y - 0.02f, 0f), 0.15f, 0.15f, 6, 0, caps: true);
            var mesh = mb.ToMesh("Lantern");
            var materialsArray = new[] { materials.Metal, ShipParts.Tinted(materials.Wood, new Color(1.6f, 1.35f, 0.8f)) };
            foreach (var local in hull.Lanterns)
            {
                var lantern = new GameObject("Lantern");
                lantern.transform.SetParent(root, false);
                // Each lantern hangs 0.1 below its point.
                lantern.transform.localPosition = local + Vector3.down * 0.1f;
                lantern.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = lantern.AddComponent<MeshRenderer>();
                r.sharedMaterials = materialsArray;
                r.shadowCastingMode = ShadowCastingMode.Off;
                var lightChild = new GameObject("Lantern Light").AddComponent<Light>();
                lightChild.transform.SetParent(lantern.transform, false);
                // At −0.4 the light sits inside the glass, which spans −0.25 to −0.55.
                lightChild.transform.localPosition = new Vector3(0f, -0.4f, 0f);
                lightChild.type = LightType.Point;
                lightChild.color = new Color(1f, 0.78f, 0.5f);
                lightChild.range = 7f;
                lightChild.intensity = 450f;
                lightChild.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Part-resolution rails: bulwark panels along level deck edges, posts with
        /// a top rail and a middle rail on every edge, and a box collider per edge.
        /// </summary>
        static void BuildFineRails(ShipBlueprint blueprint, HullMesher.Result hull, Transform parent, ShipParts.Materials materials, float railHeight)
        {
            // Every edge is added to one mesh builder, so all fine rails render as a single
            // object, and each edge also gets its own collider.
            var root = new GameObject("Rails");
            root.transform.SetParent(parent, false);
            const float postHeight = 0.5f;
            var mb = new LowPolyMesh(3);
            foreach (var (a, b, cell, side) in hull.Edges)
            {
                // Only edges starting at deck height on the main deck count as level. These get
                // sheer and a bulwark; other edges start their posts at the deck.
                bool level = Mathf.Abs(a.y) < 0.01f && cell.Y == 0;
                float ha = level ? HullMesher.SheerAt(blueprint, a.z) : 0f;
                float hb = level ? HullMesher.SheerAt(blueprint, b.z) : 0f;
                var (sx, sz) = side.Step();
                var outward = new Vector3(sx, 0f, sz);
                var along = (b - a).normalized;
                var cross = Vector3.Cross(Vector3.up, along);
                // Turns cross to point out of the hull, so the offsets below move inward and the
                // outer face moves outward.
                if (Vector3.Dot(cross, outward) < 0f) cross = -cross;
                var p0 = a - cross * 0.02f;
                var p1 = b - cross * 0.02f;
                // On level edges the posts start on top of the 0.5 bulwark plus sheer.
                float s0 = level ? postHeight : 0f;
                var bottom0 = p0 + Vector3.up * (s0 + ha);
                var bottom1 = p1 + Vector3.up * (s0 + hb);
                if (level)
                {
                    // The inner face uses submesh 0 (painted). The outer face is 0.1 further out
                    // on submesh 1 and faces outward.
                    mb.Quad(p0, p1, bottom1, bottom0, 0, cross);
                    var outBottom0 = bottom0 - cross * 0.1f;
                    var outBottom1 = bottom1 - cross * 0.1f;
                    mb.Quad(p0 - cross * 0.1f, p1 - cross * 0.1f, outBottom1, outBottom0, 1, -cross);
                    // A cap strip along the top of the bulwark.
                    PartMeshes.Box(mb, (bottom0 + bottom1) * 0.5f - cross * 0.04f,
                        new Vector3(0.2f, 0.07f, Vector3.Distance(bottom0, bottom1) + 0.06f), 1,
                        Quaternion.LookRotation(bottom1 - bottom0, Vector3.up));
                }
                const float ironBottom = 0.15f;
                // The post top always ends railHeight + 0.15 above the deck plus sheer. With
                // railHeight 1.0 on a level edge, stanchion is 0.65, so the posts run from 0.5 to
                // 1.15 above the sheered deck.
                float stanchion = railHeight + ironBottom - (level ? postHeight : 0f);
                var postA = bottom0 + Vector3.up * stanchion;
                var postB = bottom1 + Vector3.up * stanchion;
                PartMeshes.Prism(mb, bottom0, postA, 0.04f, 0.035f, 6, 2, caps: true);           // post at
                PartMeshes.Prism(mb, bottom1, postB, 0.04f, 0.035f, 6, 2, caps: true);           // post to
                PartMeshes.Prism(mb, postA, postB, 0.035f, 0.035f, 6, 2, caps: true);            // top rail
                // The knuckle rail runs midway up the posts.
                PartMeshes.Prism(mb, Vector3.Lerp(bottom0, postA, 0.5f), Vector3.Lerp(bottom1, postB, 0.5f), 0.022f, 0.022f, 5, 2, caps: true); // knuckle rail
                // The collision box for the same edge, from the deck up to the top rail.
                var staff = new GameObject("Rail").AddComponent<BoxCollider>();
                staff.transform.SetParent(root.transform, false);
                var deckMid = (p0 + p1) * 0.5f;
                var railMid = (postA + postB) * 0.5f;
                // The box is centred between the deck and top-rail midpoints, 0.1 inward, and
                // turned along the edge. It is 0.5 thick and 0.2 longer than the edge, reaching
                // 0.1 past the rail.
                staff.transform.SetLocalPositionAndRotation((deckMid + railMid) * 0.5f - cross * 0.1f, Quaternion.LookRotation(b - a, Vector3.up));
                staff.size = new Vector3(0.5f, railMid.y - deckMid.y + 0.1f, Vector3.Distance(a, b) + 0.2f);
            }
            // One renderer with three materials, for the painted, wood and metal submeshes.
            var look = new GameObject("Rail Look");
            look.transform.SetParent(root.transform, false);
            look.AddComponent<MeshFilter>().sharedMesh = mb.ToMesh("Yacht Rails");
            look.AddComponent<MeshRenderer>().sharedMaterials = new[] { ShipParts.Painted(materials), ShipParts.Tinted(materials.Wood, new Color(0.82f, 0.68f, 0.52f)), materials.Metal };
        }

        /// <summary>
        /// Builds rails from cube primitives for each edge: a rail with the only collider, a
        /// bulwark, a cap and two posts. Sheered bulwarks are gathered into one shared mesh
        /// instead.
        /// </summary>
        static void BuildRails(ShipBlueprint blueprint, HullMesher.Result hull, Transform parent, ShipParts.Materials materials, float railHeight)
        {
            var woodDark = materials.WoodDark;
            var root = new GameObject("Rails");
            root.transform.SetParent(parent, false);
            var slope = new LowPolyMesh(1);
            bool sloped = false;
            foreach (var (a, b, cell, side) in hull.Edges)
            {
                float span = Vector3.Distance(a, b);
                // Level here tests only whether the edge starts at deck height, not the cell's
                // level.
                bool level = Mathf.Abs(a.y) < 0.01f;
                float ha = level ? HullMesher.SheerAt(blueprint, a.z) : 0f;
                float hb = level ? HullMesher.SheerAt(blueprint, b.z) : 0f;
                var (sx, sz) = side.Step();
                // Moves the rail pieces 0.06 inward from the edge.
                var dir = -new Vector3(sx, 0f, sz) * 0.06f;
                var mid = (a + b) * 0.5f + dir;
                var c0 = a + dir;
                var c1 = b + dir;
                var yawLook = Quaternion.LookRotation(b - a, Vector3.up);
                var sheer = Vector3.up * (hb - ha);
                // Points along the edge raised by the sheer difference, so the rail and cap follow
                // the sheer.
                var slopeLook = Quaternion.LookRotation(b + sheer - a, Vector3.up);
                float slopeSpan = (b + sheer - a).magnitude;
                var rail = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rail.name = "Rail";
                rail.transform.SetParent(root.transform, false);
                // The rail sits railHeight above the mean sheer at the edge's midpoint.
                rail.transform.SetLocalPositionAndRotation(mid + Vector3.up * (((ha + hb) * 0.5f) + railHeight), slopeLook);
                rail.transform.localScale = new Vector3(0.24f, 0.13f, slopeSpan + 0.24f);
                rail.GetComponent<Renderer>().sharedMaterial = woodDark;
                var railBox = (BoxCollider)rail.GetComponent<Collider>();
                float railTop = railHeight + Mathf.Max(ha, hb);
                // The collider is in the cube's scaled local space. Dividing y by 0.13 makes the
                // box railTop + 0.1 tall in the world, and 2.5000002 × 0.24 gives about 0.6
                // across. With railTop 1.0, size y is 8.46 local (1.1 world) and the centre is
                // −3.85 local (−0.5 world), so the box reaches from the rail down toward the deck.
                railBox.size = new Vector3(2.5000002f, (railTop + 0.1f) / 0.13f, 1f);
                railBox.center = new Vector3(0f, -railTop * 0.5f / 0.13f, 0f);
                // Edges with sheer get a two-sided bulwark 0.45 tall plus that end's sheer in the
                // shared slope mesh; flat edges get a cube.
                if (ha > 0.001f || hb > 0.001f)
                {
                    sloped = true;
                    var outward = new Vector3(sx, 0f, sz);
                    foreach (var n in new[] { outward, -outward })
                    {
                        var inset = n * 0.05f;
                        slope.Quad(c0 + inset, c1 + inset, c1 + inset + Vector3.up * (0.45f + hb), c0 + inset + Vector3.up * (0.45f + ha), 0, n);
                    }
                }
                else
                {
                    var bulwark = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    bulwark.name = "Bulwark";
                    // Bulwark, cap and post cubes lose their colliders, leaving the rail box as
                    // the edge's only collider.
                    Object.DestroyImmediate(bulwark.GetComponent<Collider>());
                    bulwark.transform.SetParent(root.transform, false);
                    bulwark.transform.SetLocalPositionAndRotation(mid + Vector3.up * 0.225f, yawLook);
                    bulwark.transform.localScale = new Vector3(0.1f, 0.45f, span);
                    bulwark.GetComponent<Renderer>().sharedMaterial = materials.Wood;
                }
                var bulwarkCap = GameObject.CreatePrimitive(PrimitiveType.Cube);
                bulwarkCap.name = "Bulwark Cap";
                Object.DestroyImmediate(bulwarkCap.GetComponent<Collider>());
                bulwarkCap.transform.SetParent(root.transform, false);
                // The cap sits at bulwark height, 0.45 above the mean sheer, and tilts with the
                // rail.
                bulwarkCap.transform.SetLocalPositionAndRotation(mid + Vector3.up * (((ha + hb) * 0.5f) + 0.45f), slopeLook);
                bulwarkCap.transform.localScale = new Vector3(0.16f, 0.07f, slopeSpan + 0.1f);
                bulwarkCap.GetComponent<Renderer>().sharedMaterial = woodDark;
                // One post at each end, each as tall as railHeight plus that end's sheer.
                for (int k = 0; k < 2; k++)
                {
                    var post = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    post.name = "Post";
                    Object.DestroyImmediate(post.GetComponent<Collider>());
                    post.transform.SetParent(root.transform, false);
                    var corner = Vector3.Lerp(c0, c1, k / 1f);
                    float overall = railHeight + (k == 0 ? ha : hb);
                    post.transform.SetLocalPositionAndRotation(corner + Vector3.up * (overall * 0.5f), yawLook);
                    post.transform.localScale = new Vector3(0.26f, overall, 0.26f);
                    post.GetComponent<Renderer>().sharedMaterial = woodDark;
                }
            }
            // The slope mesh object is made only if at least one edge had sheer.
            if (sloped)
            {
                var hullSlopes = new GameObject("Sheered Bulwarks");
                hullSlopes.transform.SetParent(root.transform, false);
                hullSlopes.AddComponent<MeshFilter>().sharedMesh = slope.ToMesh("Sheered Bulwarks");
                hullSlopes.AddComponent<MeshRenderer>().sharedMaterial = materials.Wood;
            }
        }
    }
}
