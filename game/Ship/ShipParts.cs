using System.Collections.Generic;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// Models low-poly ship parts.<br/>
    /// <see cref="Build"/> assembles one part into a generated hull.
    /// </summary>
    public static class ShipParts
    {
        /// <summary>Shared material set for ship parts.</summary>
        public struct Materials
        {
            /// <summary>Planking.</summary>
            public Material Wood;

            /// <summary>Dark timber and panel lines.</summary>
            public Material WoodDark;

            /// <summary>Iron, bolts, and pulley metal.</summary>
            public Material Metal;

            /// <summary>Emissive lift crystal.</summary>
            public Material Core;

            /// <summary>Propeller tips, signal lamps, and buttons.</summary>
            public Material Accent;
        }

        /// <summary>Mass, thrust and lift a part contributes to its ship.</summary>
        public readonly struct PartStats
        {
            /// <summary>Part mass in tonnes.</summary>
            public readonly float Mass;

            /// <summary>Forward thrust in kilonewtons.</summary>
            public readonly float Thrust;

            /// <summary>Upward lift.</summary>
            public readonly float Lift;

            /// <summary>Creates the stats for a ship part.</summary>
            public PartStats(float mass, float thrust = 0f, float lift = 0f)
            {
                Mass = mass;
                Thrust = thrust;
                Lift = lift;
            }
        }

        /// <summary>Stable saved id for the cannon part.</summary>
        public const string Cannon = "cannon";

        /// <summary>Stable saved id for the swivel gun part.</summary>
        public const string Swivel = "swivel";

        /// <summary>Stable saved ids for the helm, engine, lift core and cabin parts.</summary>
        public const string Helm = "helm", Engine = "engine", LiftCore = "lift_core", Cabin = "cabin";

        // Tints of the wood material used for painted and stone-like surfaces.
        public static Material Painted(Materials m) => Tinted(m.Wood, new Color(0.3f, 0.5f, 0.92f));
        /// <summary>
        /// Tints multiply the wood colour, so channels above 1 brighten it: Stone lifts blue by
        /// 1.72.
        /// </summary>
        public static Material Copper(Materials m) => Tinted(m.Wood, new Color(1.02f, 0.62f, 0.34f));
        public static Material Stone(Materials m) => Tinted(m.Wood, new Color(0.98f, 1.22f, 1.72f));
        public static Material Slate(Materials m) => Tinted(m.Wood, new Color(0.34f, 0.46f, 0.72f));
        public static Material Plaster(Materials m) => Tinted(m.Wood, new Color(1.06f, 1.2f, 1.48f));

        /// <summary>
        /// Returns the mass, thrust and lift of a known ship part.<br/>
        /// Unknown ids return zeroed stats.
        /// </summary>
        public static PartStats Stats(string type) => type switch
        {
            Helm => new PartStats(0.1f),
            Engine => new PartStats(1.5f, 40f),
            LiftCore => new PartStats(1f, 0f, 16f),
            Cabin => new PartStats(1.2f),
            Reviver => new PartStats(0.15f),
            Stairs => new PartStats(0.35f),
            WideStairs => new PartStats(0.9f),
            Ladder => new PartStats(0.15f),
            Bunk => new PartStats(0.15f),
            Table => new PartStats(0.12f),
            Stove => new PartStats(0.3f),
            Lamp => new PartStats(0.03f),
            Cannon => new PartStats(0.7f),
            Swivel => new PartStats(0.3f),
            _ => default,
        };

        /// <summary>Builds one placed part and returns its object.</summary>
        public static GameObject Build(ShipBlueprint blueprint, PartPlacement part, Transform parent, Materials m, out Transform interactPoint)
        {
            // Cleared first because an out parameter must be assigned, and only the helm hands a
            // point back.
            interactPoint = null;
            var root = new GameObject("Part " + part.Type);
            root.transform.SetParent(parent, false);
            // The cell fixes the height; the offsets shift the part only in x and z within its
            // cell.
            root.transform.localPosition = HullMesher.CellCentre(blueprint, part.X, part.Y, part.Z)
                + new Vector3(part.OffsetX, 0f, part.OffsetZ);
            // Facing counts quarter turns about y: 0, 1, 2, 3 give 0, 90, 180 and 270 degrees.
            root.transform.localRotation = Quaternion.Euler(0f, part.Facing * 90f, 0f);
            // A type with no case here, Cargo among them, returns the named root with nothing
            // built under it.
            switch (part.Type)
            {
                case Helm:
                    BuildHelm(root, m, out interactPoint);
                    break;
                case Engine:
                    // The fine builder needs the blueprint and placement to find the hull side it
                    // hangs from.
                    if (blueprint.Fine) BuildFineEngine(root, m, blueprint, part);
                    else BuildEngine(root, m);
                    break;
                case LiftCore:
                    if (blueprint.Fine) BuildFineLiftCore(root, m, blueprint, part);
                    else BuildLiftCore(root, m, blueprint.HullDepth);
                    break;
                case Cannon:
                    BuildCannon(root, m);
                    break;
                case Swivel:
                    BuildSwivel(root, m);
                    break;
                case Cabin:
                    BuildCabin(root, m);
                    break;
                case Stairs:
                case Ladder:
                case WideStairs:
                    BuildStairs(root, m, part.Type);
                    break;
                case Reviver:
                    BuildReviver(root, m);
                    // Reviver and Bunk both carry ShipReviver, matching IsReviver.
                    root.AddComponent<ShipReviver>().Part = part;
                    break;
                case Bunk:
                    BuildBunk(root, m);
                    root.AddComponent<ShipReviver>().Part = part;
                    break;
                case Table:
                    BuildTable(root, m);
                    root.AddComponent<ShipFurniture>().Part = part;
                    break;
                case Stove:
                    // The chimney climbs to the ceiling, or on through the deck above when the cell is roofed.
                    BuildStove(root, m, ChimneyHeight(blueprint, part));
                    root.AddComponent<ShipFurniture>().Part = part;
                    break;
                case Lamp:
                    BuildLamp(root, m);
                    root.AddComponent<ShipFurniture>().Part = part;
                    break;
            }
            return root;
        }

        /// <summary>Chimney top above the stove's floor: through the roof plus 0.6 when roofed, a 2.6 stub when open to the sky.</summary>
        private static float ChimneyHeight(ShipBlueprint blueprint, PartPlacement part)
        {
            // Measured from the floor of the stove's own level, so every result is a height above
            // the stove's root.
            var ceiling = blueprint.CeilingOf(part.X, part.Y, part.Z) - ShipBlueprint.FloorY(part.Y);
            // Below level 0 neither the through-roof nor the stub case applies. Such a chimney
            // always stops at its ceiling.
            if (part.Y >= 0 && blueprint.IsRoofed(part.X, part.Y, part.Z)) return ceiling + ShipBlueprint.MaxRidge + 0.6f;
            // Open sky above: a 2.6 stub. 2.6 is under the 3.2 that BuildStove needs for a lip, so
            // a stub never gets one.
            if (part.Y >= 0 && !blueprint.HasCell(part.X, part.Y + 1, part.Z)) return 2.6f;
            return ceiling;
        }

        // ----- Guns -----

        /// <summary>An empty child transform at a local position.</summary>
        private static Transform Pivot(Transform parent, string name, Vector3 at)
        {
            // An empty transform: turning it carries every child with it, so each gun is a chain
            // of turn, barrel and muzzle pivots.
            var pivot = new GameObject(name).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = at;
            return pivot;
        }

        private static void BuildCannon(GameObject root, Materials m)
        {
            var mats = new[] { m.WoodDark, m.Metal };
            // The carriage and its collider hang under this pivot, so the whole gun yaws together.
            var turn = Pivot(root.transform, "Gun Turn", Vector3.zero);
            var carriage = new LowPolyMesh(2);
            PartMeshes.Box(carriage, new Vector3(0f, 0.34f, -0.25f), new Vector3(0.7f, 0.32f, 1.2f));
            PartMeshes.Box(carriage, new Vector3(0f, 0.72f, -0.05f), new Vector3(0.6f, 0.5f, 0.8f));
            foreach (float x in new[] { -0.4f, 0.4f })
                foreach (float z in new[] { -0.7f, 0.2f })
                    PartMeshes.Prism(carriage, new Vector3(x - 0.05f, 0.2f, z), new Vector3(x + 0.05f, 0.2f, z), 0.2f, 0.2f, 8, 1); // wheels
            var col = MeshPart(turn.gameObject, "Cannon", carriage, mats, Vector3.zero).AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.55f, -0.2f);
            col.size = new Vector3(0.9f, 1.1f, 1.5f);

            // Trunnion height. The tube below is built from a breech 0.75 behind this pivot, so
            // pitching swings it about a point along the barrel.
            var barrel = Pivot(turn, "Gun Barrel", new Vector3(0f, 1.04f, 0.2f));
            var tube = new LowPolyMesh(2);
            var breech = new Vector3(0f, 0f, -0.75f);
            var along = Vector3.forward;
            PartMeshes.Prism(tube, breech, breech + along * 1.3f, 0.2f, 0.15f, 10, 1);
            PartMeshes.Prism(tube, breech + along * 1.3f, breech + along * 2.05f, 0.14f, 0.13f, 10, 1);
            PartMeshes.Prism(tube, breech + along * 1.95f, breech + along * 2.1f, 0.17f, 0.17f, 10, 1); // muzzle ring
            PartMeshes.Prism(tube, breech + along * 0.7f, breech + along * 0.8f, 0.215f, 0.215f, 10, 1); // reinforcing band
            PartMeshes.Prism(tube, breech - along * 0.12f, breech, 0.07f, 0.2f, 10, 1); // cascabel
            MeshPart(barrel.gameObject, "Cannon Barrel", tube, mats, Vector3.zero);
            // The tube ends at -0.75 + 2.1 = 1.35, so the muzzle point sits 0.05 beyond the muzzle
            // ring.
            Pivot(barrel, "Muzzle", new Vector3(0f, 0f, 1.4f));
            // A positive x angle tips the forward axis down, so the rest pitch is negated to raise
            // the barrel by RestPitch.
            barrel.localRotation = Quaternion.Euler(-ShipGuns.Of(Cannon).RestPitch, 0f, 0f);
            Pivot(root.transform, "Gun Seat", new Vector3(0f, 1f, -1.45f));
        }

        private static void BuildSwivel(GameObject root, Materials m)
        {
            var mats = new[] { m.WoodDark, m.Metal, Painted(m) };
            // Submesh 0 dark wood, 1 metal, 2 painted, in the order of mats.
            var mesh = new LowPolyMesh(3);
            PartMeshes.Prism(mesh, Vector3.zero, new Vector3(0f, 0.14f, 0f), 0.62f, 0.56f, 12, 1); // base plate
            PartMeshes.Prism(mesh, new Vector3(0f, 0.14f, 0f), new Vector3(0f, 0.95f, 0f), 0.24f, 0.17f, 8, 2); // post
            PartMeshes.Prism(mesh, new Vector3(0f, 0.9f, 0f), new Vector3(0f, 1.02f, 0f), 0.26f, 0.26f, 10, 1); // bearing
            var col = MeshPart(root, "Swivel", mesh, mats, Vector3.zero).AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.7f, 0f);
            col.size = new Vector3(1.1f, 1.4f, 1.1f);

            var turn = Pivot(root.transform, "Gun Turn", new Vector3(0f, 1.02f, 0f));
            var yoke = new LowPolyMesh(3);
            foreach (float x in new[] { -0.2f, 0.2f })
                PartMeshes.Box(yoke, new Vector3(x, 0.18f, 0f), new Vector3(0.07f, 0.4f, 0.26f), 1);
            for (var i = -1; i <= 1; i++) // three-panel shield
            {
                var angle = Quaternion.Euler(0f, i * 24f, 0f);
                // The centre panel stands flat at z 0.2. The two side panels are turned 24 degrees
                // and set back 0.09 so the shield wraps round the gun.
                PartMeshes.Box(yoke, new Vector3(i * 0.42f, 0.26f, 0.2f - Mathf.Abs(i) * 0.09f), new Vector3(0.46f, 0.72f, 0.05f), 2, angle);
            }
            MeshPart(turn.gameObject, "Swivel Yoke", yoke, mats, Vector3.zero);

            var barrel = Pivot(turn, "Gun Barrel", new Vector3(0f, 0.24f, 0f));
            var tube = new LowPolyMesh(3);
            var breech = new Vector3(0f, 0f, -0.5f);
            var along = Vector3.forward;
            PartMeshes.Prism(tube, breech, breech + along * 1f, 0.12f, 0.085f, 10, 1);
            PartMeshes.Prism(tube, breech + along * 1f, breech + along * 1.75f, 0.075f, 0.07f, 10, 1);
            PartMeshes.Prism(tube, breech + along * 1.7f, breech + along * 1.82f, 0.1f, 0.1f, 10, 1); // muzzle ring
            PartMeshes.Prism(tube, new Vector3(-0.2f, -0.06f, -0.65f), new Vector3(0.2f, -0.06f, -0.65f), 0.03f, 0.03f, 5, 0); // grips
            PartMeshes.Prism(tube, new Vector3(0f, -0.04f, -0.5f), new Vector3(0f, -0.06f, -0.65f), 0.025f, 0.025f, 5, 0);
            MeshPart(barrel.gameObject, "Swivel Barrel", tube, mats, Vector3.zero);
            // The tube ends at -0.5 + 1.82 = 1.32, so the muzzle point sits 0.04 past it.
            Pivot(barrel, "Muzzle", new Vector3(0f, 0f, 1.36f));
            barrel.localRotation = Quaternion.Euler(-ShipGuns.Of(Swivel).RestPitch, 0f, 0f);
            Pivot(root.transform, "Gun Seat", new Vector3(0f, 1f, -1.2f));
        }

        // ----- Helm and controls -----

        // Submesh slots of the console material set.
        private const int ConsoleWood = 0, ConsoleDark = 1, ConsoleBronze = 2, ConsoleCream = 3, ConsoleRed = 4,
            ConsoleInk = 5, ConsoleSky = 6, ConsoleCore = 7, ConsoleEarth = 8;

        // Cached seven-segment digit meshes, 0-9; every readout is a non-negative integer.
        private static readonly Mesh[] DigitMeshes = new Mesh[10];

        // All console pieces stand on a common slanted board plane, centred BoardHeight above the reference point.
        private const float BoardHeight = 1.14f;

        /// <summary>Peak degrees of helm swing to each side (negative east, positive west). Shared with the flight helm so the visual and the turn rate agree.</summary>
        public const float WheelSwingDegrees = 40f;

        /// <summary>
        /// Array order is the submesh index used in every console builder and must match the
        /// Console* constants. Tinted caches by source and tint, so repeated helms share these
        /// copies.
        /// </summary>
        private static Material[] ConsoleMaterials(Materials m) => new[]
        {
            m.Wood,                                                                      // 0
            m.WoodDark,                                                                  // 1
            m.Metal,                                                                     // 2
            Tinted(m.Wood, new Color(1.5f, 1.55f, 1.6f)),                                // 3 whitish etching
            Tinted(m.Wood, new Color(1.3f, 0.32f, 0.22f)),                               // 4 red needles/index marks
            Tinted(m.WoodDark, new Color(0.3f, 0.3f, 0.32f)),                            // 5 ink
            Tinted(m.Wood, new Color(0.5f, 0.95f, 2.0f)),                                // 6 sky
            m.Core,                                                                      // 7 glowing core material
            Tinted(m.Wood, new Color(0.85f, 0.65f, 0.4f)),                                // 8 earth
        };

        /// <summary>
        /// Builds one dial on a slanted-board plane: a brass rim ridge and an inset face with ink ticks,
        /// spread evenly around the face or over the given sweep.
        /// </summary>
        private static GameObject Dial(GameObject root, string name, Vector3 centre, Vector3 into, Vector3 up,
            float radius, Material[] mats, int ticks, float sweep, System.Action<LowPolyMesh> extra = null)
        {
            // One submesh per material, so any Console* index is valid on this mesh.
            var mesh = new LowPolyMesh(mats.Length);
            // After the LookRotation below, local +z points into the board and -z out of it.
            // Layers stack outward in this order: face (-0.016), ticks (-0.018), counters (-0.02),
            // needle (-0.024). Each shows in front of the one before.
            PartMeshes.Prism(mesh, new Vector3(0f, 0f, 0.020f), new Vector3(0f, 0f, -0.012f), radius + 0.022f, radius + 0.018f, 18, 2, caps: true); // brass rim ridge
            PartMeshes.Prism(mesh, new Vector3(0f, 0f, -0.012f), new Vector3(0f, 0f, -0.016f), radius, radius, 18, 3, caps: true);               // face
            for (var i = 0; i < ticks; i++)
            {
                // With a partial sweep, ticks run from -sweep/2 to +sweep/2 with both ends marked.
                // A full circle spaces them 360/ticks so the last does not land on the first.
                // Climb: 9 ticks over 240 is every 30 degrees. Speed: 13 over 270 is every 22.5
                // degrees. Height: 20 round the full face is every 18 degrees. Zero ticks draws
                // none.
                var a = (ticks > 1 && sweep < 360f ? -sweep * 0.5f + sweep * i / (ticks - 1) : 360f * i / ticks) * Mathf.Deg2Rad;
                // Angles run clockwise from twelve o'clock: sine gives x, cosine gives y.
                var dir = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
                // Even ticks are major. With an odd count over a sweep, both end ticks are major.
                var major = i % 2 == 0;
                // Major ticks start further in (0.82 r) and run longer. Turning by -a lays each
                // tick's long axis along dir.
                PartMeshes.Box(mesh, dir * (radius * (major ? 0.82f : 0.86f)) + Vector3.back * 0.018f,
                    new Vector3(major ? 0.011f : 0.006f, radius * (major ? 0.26f : 0.18f), 0.003f), 5,
                    Quaternion.Euler(0f, 0f, -a * Mathf.Rad2Deg));
            }
            // Extras go into the same mesh before it is baked, so they share the dial's materials
            // and its rotation.
            extra?.Invoke(mesh);
            var go = MeshPart(root, name, mesh, mats, centre);
            // Set after MeshPart has placed the dial at its centre.
            go.transform.localRotation = Quaternion.LookRotation(into, up);
            return go;
        }

        /// <summary>One needle on a brass hub, ink by default, seated on the dial plane; returns the transform to rotate.</summary>
        private static Transform Needle(GameObject dial, string name, float length, Material[] mats, int submesh = 5)
        {
            var mesh = new LowPolyMesh(mats.Length);
            // The bar is centred at 0.42 of its length, so it spans -0.08 L to 0.92 L: a short
            // tail behind the hub. For 0.115 that is about -0.009 to 0.106.
            PartMeshes.Box(mesh, new Vector3(0f, length * 0.42f, 0f), new Vector3(0.012f, length, 0.004f), submesh);
            PartMeshes.Prism(mesh, new Vector3(0f, 0f, 0.003f), new Vector3(0f, 0f, -0.006f), 0.016f, 0.016f, 8, 2, caps: true);
            var go = MeshPart(dial, name, mesh, mats, new Vector3(0f, 0f, -0.024f));
            // Turning this transform about its local z sweeps the needle round the hub at its
            // origin.
            return go.transform;
        }

        /// <summary>A windowed counter: an ink window in a brass frame, over a row of digits drawn from one cached mesh per digit (0-9).</summary>
        private static MeshFilter[] Counter(GameObject dial, string name, int count, Vector3 at, Material[] mats)
        {
            var bezel = new LowPolyMesh(mats.Length);
            // 0.04 per digit plus a 0.015 margin: 4 digits give 0.175, and the frame 0.012 more.
            var width = count * 0.040f + 0.015f;
            PartMeshes.Box(bezel, Vector3.zero, new Vector3(width + 0.012f, 0.07f, 0.005f), 2);  // brass frame
            PartMeshes.Box(bezel, Vector3.back * 0.003f, new Vector3(width, 0.058f, 0.004f), 5); // ink window, inset
            var frame = MeshPart(dial, name, bezel, mats, at + Vector3.back * 0.02f);
            var digits = new MeshFilter[count];
            for (var i = 0; i < count; i++)
            {
                var child = new GameObject($"Digit {i}");
                child.transform.SetParent(frame.transform, false);
                // Centred on the frame: 4 digits sit at -0.06, -0.02, 0.02 and 0.06.
                child.transform.localPosition = new Vector3((i - (count - 1) * 0.5f) * 0.040f, 0f, -0.006f);
                digits[i] = child.AddComponent<MeshFilter>();
                // Digit meshes are shared by every counter, so a readout changes by swapping
                // sharedMesh, never by editing a mesh.
                digits[i].sharedMesh = DigitMesh(0);
                // Slot 3 is the whitish etching tint in ConsoleMaterials.
                child.AddComponent<MeshRenderer>().sharedMaterial = mats[3]; // whitish numerals
            }
            return digits;
        }

        /// <summary>Lazily builds (and caches) one seven-segment digit's mesh.</summary>
        public static Mesh DigitMesh(int digit)
        {
            // Out-of-range input draws the nearest end (-3 draws 0, 12 draws 9). Callers must pass
            // single digits.
            digit = Mathf.Clamp(digit, 0, 9);
            // The cache is static. A mesh Unity has destroyed compares equal to null here and is
            // rebuilt.
            if (DigitMeshes[digit] != null) return DigitMeshes[digit];
            // Seven-segment layout: a top, b upper-right, c lower-right, d bottom, e lower-left, f upper-left, g middle.
            var segments = new[]
            {
                "abcdef", "bc", "abged", "abgcd", "fgbc", "afgcd",
                "afgedc", "abc", "abcdefg", "abcdfg",
            };
            // One submesh, matching the single material each digit's renderer gets.
            var mesh = new LowPolyMesh(1);
            foreach (var segment in segments[digit])
            {
                switch (segment)
                {
                    case 'a': PartMeshes.Box(mesh, new Vector3(0f, 0.021f, 0f), new Vector3(0.024f, 0.0055f, 0.001f)); break;
                    case 'g': PartMeshes.Box(mesh, Vector3.zero, new Vector3(0.024f, 0.0055f, 0.001f)); break;
                    case 'd': PartMeshes.Box(mesh, new Vector3(0f, -0.021f, 0f), new Vector3(0.024f, 0.0055f, 0.001f)); break;
                    case 'b': PartMeshes.Box(mesh, new Vector3(0.012f, 0.0105f, 0f), new Vector3(0.0055f, 0.021f, 0.001f)); break;
                    case 'c': PartMeshes.Box(mesh, new Vector3(0.012f, -0.0105f, 0f), new Vector3(0.0055f, 0.021f, 0.001f)); break;
                    case 'e': PartMeshes.Box(mesh, new Vector3(-0.012f, -0.0105f, 0f), new Vector3(0.0055f, 0.021f, 0.001f)); break;
                    case 'f': PartMeshes.Box(mesh, new Vector3(-0.012f, 0.0105f, 0f), new Vector3(0.0055f, 0.021f, 0.001f)); break;
                }
            }
            return DigitMeshes[digit] = mesh.ToMesh($"Digit {digit}");
        }

        /// <summary>A lever on a notched side plate; the plate goes into the body mesh and the lever is its own object. Returns the lever's pivot transform.</summary>
        private static Transform Quadrant(GameObject root, LowPolyMesh body, string name, Vector3 pivot, int notches, Material[] mats, int grip, float side)
        {
            // Body: a brass side plate carrying the notches, the middle notch longer and red.
            PartMeshes.Box(body, pivot + new Vector3(side * 0.05f, 0.02f, 0f), new Vector3(0.05f, 0.34f, 0.54f), 2);
            for (var i = 0; i < notches; i++)
            {
                // Notches fan over ±40 degrees from straight up in the plate's y-z plane, 0.34 out
                // from the pivot. Seven notches sit 13.3 degrees apart; three sit at -40, 0 and
                // 40; one sits at 0.
                var a = (notches > 1 ? -40f + 80f * i / (notches - 1) : 0f) * Mathf.Deg2Rad;
                var at = pivot + new Vector3(side * 0.018f, Mathf.Cos(a) * 0.34f, Mathf.Sin(a) * 0.34f);
                // Integer division: 7 notches mark index 3 and 3 mark index 1. An even count marks
                // the lower of the two middle notches.
                var mid = i == (notches - 1) / 2;
                PartMeshes.Box(body, at, new Vector3(0.012f, 0.022f, mid ? 0.075f : 0.042f), mid ? 4 : 3);
            }
            var mesh = new LowPolyMesh(mats.Length);
            // The shaft starts at the origin, so turning the returned transform swings the lever
            // about its pivot.
            PartMeshes.Prism(mesh, Vector3.zero, new Vector3(0f, 0.42f, 0f), 0.024f, 0.020f, 6, 2); // shaft (pivot at origin)
            PartMeshes.Prism(mesh, new Vector3(0f, 0.40f, 0f), new Vector3(0f, 0.53f, 0f), 0.048f, 0.052f, 8, grip); // tapered button-grip cap
            PartMeshes.Prism(mesh, new Vector3(0f, -0.03f, -0f), new Vector3(0f, 0.030f, 0f), 0.050f, 0.050f, 8, 2); // brass bulge at the pivot
            // The lever is its own object so it can move while its plate stays baked into the
            // console body.
            return MeshPart(root, name, mesh, mats, pivot).transform;
        }

        private static void BuildHelm(GameObject root, Materials m, out Transform interactPoint)
        {
            var mats = ConsoleMaterials(m);
            // Both instrument boards lean back 35 degrees. boardUp and into are that board's up
            // and into-board directions, used by every dial and by On.
            var slant = Quaternion.Euler(35f, 0f, 0f);
            var boardUp = slant * Vector3.up;
            var into = slant * Vector3.forward;

            // Helm console: a pedestal and cabinet with brass posts, two slanted instrument boards,
            // the wheel mast, and the throttle and lift levers at either end.
            var mesh = new LowPolyMesh(mats.Length);
            PartMeshes.Box(mesh, new Vector3(0, 0.04f, 0.2f), new Vector3(2.3f, .08f, .62f), submesh: 2); // pedestal base, brass kicker
            PartMeshes.Box(mesh, new Vector3(0, 0.48f, 0.2f), new Vector3(2.2f, 0.82f, 0.52f), 1);
            foreach (float x in new[] { -1.10f, -0.42f, 0.42f, 1.10f }) // brass vertical posts
                PartMeshes.Box(mesh, new Vector3(x, 0.48f, -0.06f), new Vector3(0.10f, 0.82f, 0.05f), 2);
            foreach (float x in new[] { -0.76f, 0.76f }) // backing panel behind each instrument cluster
                PartMeshes.Box(mesh, new Vector3(x, 0.48f, -0.065f), new Vector3(0.58f, 0.7f, 0.03f), 0);
            const float boardHeight = BoardHeight; // every piece on the board stands a common distance above the base point
            foreach (float x in new[] { -0.76f, 0.76f }) // slanted board per cluster: brass frame, dark inset, and a shelf beneath
            {
                var at = new Vector3(x, boardHeight, 0.2f);
                PartMeshes.Box(mesh, at + into * 0.020f, new Vector3(0.74f, 0.52f, 0.07f), 2, slant);
                PartMeshes.Box(mesh, at - into * 0.020f, new Vector3(0.68f, 0.46f, 0.03f), 1, slant);
                PartMeshes.Box(mesh, new Vector3(x, 0.93f, 0.32f), new Vector3(0.74f, 0.10f, 0.40f), 1);
            }
            PartMeshes.Prism(mesh, new Vector3(0, 0f, 0f), new Vector3(0, .80f, 0f), 0.26f, 0.17f, 8, 1); // mast
            PartMeshes.Prism(mesh, new Vector3(0, 0f, 0f), new Vector3(0, .10f, 0f), 0.32f, 0.30f, 8, 2); // brass base ferrule
            PartMeshes.Box(mesh, new Vector3(0, .98f, 0f), new Vector3(0.28f, 0.34f, 0.36f), 1);
            PartMeshes.Prism(mesh, new Vector3(0, .98f, 0f), new Vector3(0, .98f, -0.30f), 0.06f, 0.06f, 6, 2); // wheel axle
            PartMeshes.Prism(mesh, new Vector3(0, .90f, .30f), new Vector3(0, 1.22f, .30f), 0.13f, 0.085f, 8, 1);
            PartMeshes.Prism(mesh, new Vector3(0, boardHeight, .30f), new Vector3(0, 1.22f, .30f), 0.10f, 0.20f, 12, 2); // brass stand under the compass
            var instruments = root.AddComponent<ShipInstruments>();
            // Quadrant writes its plate into mesh, so both levers and the housings below must be
            // added before mesh is handed to MeshPart.
            instruments.Throttle = Quadrant(root, mesh, "Throttle Lever", new Vector3(1.24f, .78f, .1f), 7, mats, grip: 4, side: -1f);
            instruments.Lift = Quadrant(root, mesh, "Lift Lever", new Vector3(-1.24f, .78f, .1f), 3, mats, grip: 7, side: 1f);
            foreach (float x in new[] { -1.22f, 1.22f }) // lever housings
                PartMeshes.Box(mesh, new Vector3(x, .38f, .12f), new Vector3(0.20f, 0.76f, 0.30f), 1);

            // One box collider covers the whole console.
            var helmCollider = MeshPart(root, "Helm", mesh, mats, Vector3.zero).AddComponent<BoxCollider>();
            helmCollider.center = new Vector3(0f, 0.65f, 0.15f);
            helmCollider.size = new Vector3(2.8f, 1.3f, 0.75f);

            // --- The instruments ---
            // The compass stands above the mast with a rotating card; the four board dials are height,
            // climb, speed and the horizon.
            var compass = Dial(root, "Compass", new Vector3(0f, 1.44f, .3f), Quaternion.Euler(40f, 0, 0) * Vector3.forward,
                Quaternion.Euler(40f, 0, 0) * Vector3.up, 0.24f, mats, ticks: 0, sweep: 360f,
                extra: mesh => PartMeshes.Box(mesh, new Vector3(0f, 0.24f, -0.03f), new Vector3(0.024f, 0.07f, 0.01f), 4)); // top index
            var card = new LowPolyMesh(mats.Length);
            void Stroke(float ax, float ay, float bx, float by, int submesh)
                => PartMeshes.Prism(card, new Vector3(ax, ay, 0f), new Vector3(bx, by, 0f), 0.0085f, 0.0085f, 4, submesh);
            // A point on a cluster's board: across runs along x, up along boardUp, and 0.04
            // outward (-into) so a dial sits clear of the inset board.
            Vector3 On(float clusterX, float across, float up) => new Vector3(clusterX, boardHeight, .2f) + new Vector3(across, 0f, 0f) + boardUp * up - into * 0.040f;
            // 36 ticks every 10 degrees; i % 9 makes 0, 90, 180 and 270 degrees major.
            for (var i = 0; i < 36; i++)
            {
                var a = i * 10f * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
                var major = i % 9 == 0; // longer ticks every 90 degrees
                PartMeshes.Box(card, dir * (major ? 0.195f : 0.208f), new Vector3(major ? 0.012f : 0.005f, major ? 0.050f : 0.022f, 0.002f), 5, Quaternion.Euler(0f, 0f, -i * 10f));
            }
            // Cardinal letters drawn from strokes: N in red, then E, S and W.
            Stroke(-0.022f, 0.09f, -0.022f, 0.15f, 4); Stroke(0.022f, 0.09f, 0.022f, 0.15f, 4); Stroke(-0.022f, 0.15f, 0.022f, 0.09f, 4); // N
            Stroke(0.12f, -0.03f, 0.12f, 0.03f, 5); Stroke(0.12f, 0.03f, 0.16f, 0.03f, 5); Stroke(0.12f, 0f, 0.15f, 0f, 5); Stroke(0.12f, -0.03f, 0.16f, -0.03f, 5); // E
            Stroke(-0.02f, -0.09f, 0.02f, -0.09f, 5); Stroke(-0.02f, -0.09f, -0.02f, -0.12f, 5); Stroke(-0.02f, -0.12f, 0.02f, -0.12f, 5); Stroke(0.02f, -0.12f, 0.02f, -0.15f, 5); Stroke(-0.02f, -0.15f, 0.02f, -0.15f, 5); // S
            Stroke(-0.17f, 0.03f, -0.155f, -0.03f, 5); Stroke(-0.155f, -0.03f, -0.14f, 0.005f, 5); Stroke(-0.14f, 0.005f, -0.125f, -0.03f, 5); Stroke(-0.125f, -0.03f, -0.11f, 0.03f, 5); // W
            PartMeshes.Prism(card, new Vector3(0, 0f, 0.002f), new Vector3(0, 0f, -0.006f), 0.024f, 0.018f, 8, 2, caps: true);
            // The card is its own child so it can turn while the top index on the dial stays
            // fixed.
            instruments.Compass = MeshPart(compass, "Compass Card", card, mats, new Vector3(0f, 0f, -0.024f)).transform;

            // Height: 20 ticks round the full face, with a 4-digit counter 0.185 below the centre,
            // outside the 0.14 face.
            var height = Dial(root, "Height Dial", On(-0.76f, -0.17f, 0.06f), into, boardUp, 0.14f, mats, ticks: 20, sweep: 360f);
            instruments.HeightNeedle = Needle(height, "Height Needle", 0.115f, mats);
            instruments.HeightDigits = Counter(height, "Height Digits", 4, new Vector3(0f, -0.185f, 0f), mats);

            // Climb: 9 ticks 30 degrees apart over ±120, with the level-flight index at twelve
            // o'clock.
            var climb = Dial(root, "Climb Dial", On(-0.76f, 0.17f, 0.06f), into, boardUp, 0.14f, mats, ticks: 9, sweep: 240f,
                extra: mesh => PartMeshes.Box(mesh, new Vector3(0f, 0.115f, -0.018f), new Vector3(0.018f, 0.040f, 0.003f), 4)); // level-flight index
            instruments.ClimbNeedle = Needle(climb, "Climb Needle", 0.115f, mats, submesh: 4);

            // Speed: 13 ticks 22.5 degrees apart over ±135, with a 3-digit counter below.
            var speed = Dial(root, "Speed Dial", On(0.76f, -0.17f, 0.06f), into, boardUp, 0.14f, mats, ticks: 13, sweep: 270f);
            instruments.SpeedNeedle = Needle(speed, "Speed Needle", 0.115f, mats, submesh: 4);
            instruments.SpeedDigits = Counter(speed, "Speed Digits", 3, new Vector3(0f, -0.185f, 0f), mats);

            // The horizon: a card with a sky half over an earth half and a horizon line, turned by the
            // instruments, under a fixed red index mark.
            var horizon = Dial(root, "Horizon Dial", On(0.76f, 0.17f, 0.06f), into, boardUp, 0.14f, mats, ticks: 0, sweep: 360f);
            var plate = new LowPolyMesh(mats.Length);
            const int Seg = 16;
            // Each half is a fan of 16 triangles over 180 degrees. The upper half (positive sine)
            // is sky, slot 6; the lower half is earth, slot 8.
            for (var i = 0; i < Seg; i++) // the two halves
            {
                var a0 = i * Mathf.PI / Seg;
                var a1 = (i + 1) * Mathf.PI / Seg;
                plate.Triangle(Vector3.zero, new Vector3(Mathf.Cos(a0), Mathf.Sin(a0)) * 0.115f, new Vector3(Mathf.Cos(a1), Mathf.Sin(a1)) * 0.115f, 6, Vector3.back);
                plate.Triangle(Vector3.zero, new Vector3(Mathf.Cos(a0), -Mathf.Sin(a0)) * 0.115f, new Vector3(Mathf.Cos(a1), -Mathf.Sin(a1)) * 0.115f, 8, Vector3.back);
            }
            PartMeshes.Box(plate, Vector3.back * 0.002f, new Vector3(0.23f, 0.006f, 0.002f), 3); // horizon line
            // The card sits at -0.020 and the fixed mark at -0.027, so the mark always shows over
            // the turning card.
            instruments.Horizon = MeshPart(horizon, "Horizon Card", plate, mats, new Vector3(0f, 0f, -0.020f)).transform;

            // The index mark: two bars either side of a centre dot.
            var index = new LowPolyMesh(mats.Length);
            PartMeshes.Box(index, new Vector3(-0.055f, 0, 0), new Vector3(0.060f, 0.011f, 0.003f), 4);
            PartMeshes.Box(index, new Vector3(0.055f, 0, 0), new Vector3(0.060f, 0.011f, 0.003f), 4);
            PartMeshes.Box(index, Vector3.zero, new Vector3(0.016f, 0.016f, 0.003f), 4);
            MeshPart(horizon, "Horizon Mark", index, mats, new Vector3(0f, 0f, -0.027f));

            // Parented to the compass dial, not the card, so the heading digits stay upright while
            // the card turns.
            instruments.HeadingDigits = Counter(compass, "Heading Digits", 3, new Vector3(0f, 0f, -0.02f), mats);

            var wheel = new LowPolyMesh(mats.Length); // the steering wheel: rim, hub, spokes and handles
            PartMeshes.Ring(wheel, Vector3.zero, Vector3.forward, 0.360f, 0.055f, 14, submesh: 0);
            PartMeshes.Prism(wheel, new Vector3(0f, 0f, 0.05f), new Vector3(0f, 0f, -0.08f), 0.09f, 0.09f, 8, 2);
            // Eight spokes every 45 degrees run out to the 0.36 rim. A handle on each carries on
            // out to 0.46.
            for (var i = 0; i < 8; i++)
            {
                var a = i * Mathf.PI / 4f;
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                PartMeshes.Prism(wheel, dir * 0.080f, dir * 0.360f, 0.022f, 0.019f, 5, 1);
                PartMeshes.Prism(wheel, dir * 0.360f, dir * 0.460f, 0.027f, 0.033f, 6, 1);
            }
            // Named "Wheel": ShipPartMotion finds it by this name and turns it about its local z.
            MeshPart(root, "Wheel", wheel, mats, new Vector3(0f, 0.98f, -0.34f));

            // Player stands behind the wheel.
            interactPoint = new GameObject("Helm Point").transform;
            interactPoint.SetParent(root.transform, false);
            // One up and one back from the root, behind the wheel at z -0.34.
            interactPoint.localPosition = new Vector3(0f, 1f, -1f);
        }

        // ----- Furniture -----

        /// <summary>Stable ids for the inventory-crafted furniture pieces; reviver and bunk both carry ShipReviver.</summary>
        public const string Reviver = "reviver", Bunk = "bunk", Table = "table", Stove = "stove", Lamp = "lamp";
        /// <summary>Stable id for the cargo part.</summary>
        public const string Cargo = "cargo";

        // Reviver parts respawn players; inventory parts are crafted from a player's inventory rather than placed by the blueprint.
        public static bool IsReviver(string type) => type == Reviver || type == Bunk;
        /// <summary>
        /// The reviver types plus table, stove and lamp.
        /// </summary>
        public static bool IsFromInventory(string type) => type == Reviver || type == Bunk || type == Table || type == Stove || type == Lamp;

        // Half-extents of the space a piece occupies around its own position.
        public static Vector3 FootprintHalf(string type) => type switch
        {
            Bunk => new Vector3(1.05f, 0.85f, 0.5f),
            Table => new Vector3(0.95f, 0.4f, 0.95f),
            Stove => new Vector3(0.4f, 0.45f, 0.35f),
            Lamp => new Vector3(0.22f, 0.7f, 0.22f),
            _ => new Vector3(0.4f, 0.3f, 0.4f),
        };

        // ----- Stairs and flight -----

        /// <summary>Stable ids for the flight pieces; ladder and wide stairs behave the same but look and span differently.</summary>
        public const string Stairs = "stairs", Ladder = "ladder", WideStairs = "wide_stairs";

        /// <summary>How wide a flight is across its own ascent (its width along the local x axis).</summary>
        public static float StairWidth(string type) => type == Ladder ? 0.8f : type == WideStairs ? 3.8f : 1.2f;

        /// <summary>How far a flight runs along its climb.</summary>
        public static float StairRun(string type) => type == Ladder ? 2f + 1.1f : 2f + 1.5f;

        /// <summary>Whether a type is a flight piece.</summary>
        public static bool IsStairs(string type) => type == Stairs || type == Ladder || type == WideStairs;

        /// <summary>Where a flight piece cuts its hole in the deck above, as a normalized rect over the cell's floor area. Facing 0 climbs to +z, as PartPlacement.Facing everywhere else.</summary>
        public static UnityEngine.Rect StairHole(PartPlacement part)
        {
            // Half a cell. The flight's foot starts at local z -2, the same value as deckSurface
            // in BuildStairs.
            var half = 2f;
            var w = StairWidth(part.Type) + 0.3f; // a little wider than the flight itself
            var run = StairRun(part.Type);
            // The hole starts 5 percent of the run in from the foot and ends at the top. Stairs
            // (run 3.5) give z from -1.825 to 1.5, 1.5 wide.
            var local0 = new Vector2(-w * 0.5f, -half + run * 0.05f);
            var local1 = new Vector2(w * 0.5f, -half + run);
            // Both corners are turned by facing before min and max are taken, so a 90 or 270
            // degree turn, which swaps and flips axes, still yields an ordered rect.
            var rotation = Quaternion.Euler(0, part.Facing * 90f, 0);
            var w0 = rotation * new Vector3(local0.x, 0, local0.y);
            var w1 = rotation * new Vector3(local1.x, 0, local1.y);
            var offset = new Vector2(part.OffsetX, part.OffsetZ);
            var min = Vector2.Min(new Vector2(w0.x, w0.z), new Vector2(w1.x, w1.z)) + offset;
            var max = Vector2.Max(new Vector2(w0.x, w0.z), new Vector2(w1.x, w1.z)) + offset;
            var deckSize = ShipBlueprint.CellSize;
            // Shifting by half moves the cell's edge to 0 before dividing by CellSize. Clamp01
            // trims any hole that would spill past the cell, such as wide stairs at 3.8 + 0.3 =
            // 4.1 wide.
            return Rect.MinMaxRect(Mathf.Clamp01((min.x + half) / deckSize), Mathf.Clamp01((min.y + half) / deckSize), Mathf.Clamp01((max.x + half) / deckSize), Mathf.Clamp01((max.y + half) / deckSize));
        }

        // Every part id this class knows how to build.
        private static readonly HashSet<string> Known = new HashSet<string>
        {
            Helm, Engine, LiftCore, Cabin, Reviver, Stairs, Ladder, WideStairs,
            Bunk, Table, Stove, Lamp, Cannon, Swivel, Cargo,
        };

        /// <summary>Whether a type id is one of the known ship parts.</summary>
        public static bool IsKnown(string type) => type != null && Known.Contains(type);

        public static void BuildTable(GameObject root, Materials m)
        {
            var mats = new[] { m.Wood, m.WoodDark };
            var mesh = new LowPolyMesh(2);
            PartMeshes.Box(mesh, new Vector3(0f, 0.78f, 0f), new Vector3(1.8f, 0.07f, 0.85f)); // top
            foreach (float x in new[] { -0.75f, 0.75f })
                foreach (float z in new[] { -0.32f, 0.32f })
                    PartMeshes.Box(mesh, new Vector3(x, 0.38f, z), new Vector3(0.08f, 0.76f, 0.08f), 1); // legs
            PartMeshes.Box(mesh, new Vector3(0f, 0.25f, 0f), new Vector3(1.5f, 0.06f, 0.06f), 1); // low cross brace

            // Two benches, one along each long side.
            void Bench(float sideZ)
            {
                PartMeshes.Box(mesh, new Vector3(0f, 0.45f, sideZ), new Vector3(1.6f, 0.06f, 0.32f), 0);
                foreach (float x in new[] { -0.65f, 0.65f })
                    PartMeshes.Box(mesh, new Vector3(x, 0.22f, sideZ), new Vector3(0.07f, 0.44f, 0.26f), 1);
            }
            Bench(-0.72f);
            Bench(0.72f);

            // One collider for the table and one for each bench.
            var table = MeshPart(root, "Table", mesh, mats, Vector3.zero);
            // All three colliders go on the one Table object.
            void Collide(Vector3 centre, Vector3 size)
            {
                var c = table.AddComponent<BoxCollider>();
                c.center = centre;
                c.size = size;
            }
            Collide(new Vector3(0f, 0.41f, 0f), new Vector3(1.8f, 0.82f, 0.85f));
            Collide(new Vector3(0f, 0.24f, -0.72f), new Vector3(1.6f, 0.48f, 0.32f));
            Collide(new Vector3(0f, 0.24f, 0.72f), new Vector3(1.6f, 0.48f, 0.32f));
        }

        public static void BuildStove(GameObject root, Materials m, float chimney)
        {
            // Slot 0 dark iron, 1 metal, 2 the warm firebox tint, brightened by channels above 1.
            var mats = new[] { Tinted(m.Metal, new Color(0.35f, 0.33f, 0.32f)), m.Metal, Tinted(m.Wood, new Color(1.9f, 1.2f, 0.55f)) };
            var mesh = new LowPolyMesh(3);
            foreach (float x in new[] { -0.28f, 0.28f })
                foreach (float z in new[] { -0.22f, 0.22f })
                    PartMeshes.Box(mesh, new Vector3(x, 0.08f, z), new Vector3(0.08f, 0.16f, 0.08f), submesh: 0); // low feet
            PartMeshes.Box(mesh, new Vector3(0f, 0.5f, 0f), new Vector3(0.72f, 0.68f, 0.56f), 0);
            PartMeshes.Box(mesh, new Vector3(0f, 0.86f, 0f), new Vector3(0.78f, 0.05f, 0.62f), 1); // hotplate
            PartMeshes.Box(mesh, new Vector3(0f, 0.46f, 0.285f), new Vector3(0.36f, 0.28f, 0.02f), 2); // firebox
            PartMeshes.Box(mesh, new Vector3(0f, 0.62f, 0.30f), new Vector3(0.44f, 0.04f, 0.03f), 1); // grate slit
            PartMeshes.Prism(mesh, new Vector3(0.15f, 0.89f, 0.05f), new Vector3(0.15f, 1.07f, 0.05f), 0.12f, 0.09f, 8, 1); // pot on the hotplate
            // The chimney pipe, rising to the given height; a tall one gets a flared lip at the top.
            PartMeshes.Prism(mesh, new Vector3(-0.2f, 0.88f, -0.12f), new Vector3(-0.2f, chimney, -0.12f), 0.08f, 0.08f, 8, 0);
            // Only chimneys taller than 3.2 get the lip, so the 2.6 open-sky stub never has one.
            if (chimney > 3.2f) PartMeshes.Prism(mesh, new Vector3(-0.2f, chimney, -0.12f), new Vector3(-0.2f, chimney + 0.15f, -0.12f), 0.15f, 0.12f, 8, 0); // flared lip at the top
            var go = MeshPart(root, "Stove", mesh, mats, Vector3.zero);
            go.AddComponent<BoxCollider>().center = new Vector3(0f, 0.45f, 0f);
            // GetComponent finds the collider just added, the only one on go.
            go.GetComponent<BoxCollider>().size = new Vector3(0.72f, 0.9f, 0.56f);
            var glowGo = new GameObject("Stove Glow");
            glowGo.transform.SetParent(root.transform, false);
            // z 0.5 puts the light in front of the firebox face at 0.285.
            glowGo.transform.localPosition = new Vector3(0f, 0.45f, 0.5f);
            var glow = glowGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.55f, 0.25f);
            glow.range = 3.5f;
            glow.intensity = 150f;
            glow.shadows = LightShadows.None;
        }

        public static void BuildLamp(GameObject root, Materials m)
        {
            var mats = new[] { m.WoodDark, m.Metal, Tinted(m.Wood, new Color(1.6f, 1.35f, 0.8f)) };
            var mesh = new LowPolyMesh(3);
            PartMeshes.Prism(mesh, new Vector3(0, 0f, 0f), new Vector3(0, .08f, 0f), 0.25f, 0.20f, 8, 1); // base
            PartMeshes.Prism(mesh, new Vector3(0f, 0.08f, 0f), new Vector3(0f, 1.35f, 0f), 0.05f, 0.04f, 6, 0); // post
            PartMeshes.Prism(mesh, new Vector3(0, 1.35f, 0f), new Vector3(0, 1.39f, 0f), 0.15f, 0.15f, 6, 1); // brass collar at the bell's opening
            PartMeshes.Prism(mesh, new Vector3(0, 1.39f, 0f), new Vector3(0, 1.67f, 0f), 0.11f, 0.11f, 6, 2); // glowing bell
            PartMeshes.Prism(mesh, new Vector3(0, 1.67f, 0f), new Vector3(0, 1.77f, 0f), 0.16f, 0.05f, 6, 1); // brass crown closing the bell's top
            var go = MeshPart(root, "Lamp", mesh, mats, Vector3.zero);
            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.9f, 0f);
            col.size = new Vector3(0.3f, 1.8f, 0.3f);
            var lightGo = new GameObject("Lamp Light");
            lightGo.transform.SetParent(root.transform, false);
            lightGo.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.78f, 0.5f);
            light.range = 7f;
            light.intensity = 400f;
            light.shadows = LightShadows.None;
        }

        // ----- Builders -----

        private static void BuildEngine(GameObject root, Materials m)
        {
            var mats = new[] { m.Wood, m.WoodDark, m.Metal, m.Accent };
            var mesh = new LowPolyMesh(4);
            var at = new Vector3(0, -0.95f, -1.30f); // pushes the engine into the keel: mounted, not floating
            PartMeshes.Prism(mesh, new Vector3(0f, 0.05f, -0.2f), at + new Vector3(0f, 0.3f, 0.6f), 0.13f, 0.11f, 6, 1);
            PartMeshes.Prism(mesh, new Vector3(0f, 0.05f, -0.2f), at + new Vector3(0f, 0.3f, -0.5f), 0.11f, 0.10f, 6, 1);
            PartMeshes.Prism(mesh, at + new Vector3(0f, 0f, 0.9f), at + new Vector3(0f, 0f, -0.9f), 0.55f, 0.50f, 10, 0);
            PartMeshes.Prism(mesh, at + new Vector3(0f, 0f, 0.9f), at + new Vector3(0f, 0f, 1.35f), 0.55f, 0.18f, 10, 2);
            PartMeshes.Prism(mesh, at + new Vector3(0f, 0f, -0.9f), at + new Vector3(0f, 0f, -1.15f), 0.50f, 0.22f, 10, 2);
            foreach (float z in new[] { .55f, -.55f })
                PartMeshes.Prism(mesh, at + new Vector3(0, 0f, z + .08f), at + new Vector3(0f, 0f, z - .08f), 0.59f, 0.59f, 10, 2); // flared waist bands (two)
            PartMeshes.Prism(mesh, at + new Vector3(0, 0f, .15f), at + new Vector3(0f, 0f, -.15f), 0.57f, 0.57f, 10, 3); // accent coil
            PartMeshes.Prism(mesh, at + new Vector3(.25f, .45f, -.3f), at + new Vector3(.3f, .95f, -.45f), 0.10f, 0.13f, 6, 2); // exhaust stack

            var go = MeshPart(root, "Engine Pod", mesh, mats, Vector3.zero);
            var col = go.AddComponent<BoxCollider>();
            col.center = at;
            col.size = new Vector3(1.1f, 1.1f, 2.4f);

            var propMesh = new LowPolyMesh(4);
            PartMeshes.Prism(propMesh, new Vector3(0, 0f, .1f), new Vector3(0, 0f, -.25f), 0.16f, 0.04f, 8, 2); // hub
            for (var i = 0; i < 3; i++)
            {
                // Three blades every 120 degrees. Each is twisted 25 degrees about its own long
                // axis to give it pitch.
                var a = Quaternion.Euler(0f, 0f, i * 120f);
                PartMeshes.Box(propMesh, a * new Vector3(0, .48f, 0f), new Vector3(0.20f, 0.80f, 0.04f), 0,
                               a * Quaternion.Euler(0f, 25f, 0f));
            }
            // Named "Propeller" for ShipPartMotion, which spins it about its local z. It sits at z
            // -2.52, just behind the tail cone.
            MeshPart(root, "Propeller", propMesh, mats, at + new Vector3(0f, 0f, -1.22f));
        }

        /// <summary>A fine-hull engine: a nacelle slung outboard of the hull side on two struts, with a ringed four-blade propeller.</summary>
        private static void BuildFineEngine(GameObject root, Materials m, ShipBlueprint blueprint, PartPlacement part)
        {
            var mats = new[] { Painted(m), m.WoodDark, m.Metal, Stone(m) };
            // The side of the centreline the part is on; x exactly 0 counts as the positive side.
            var side = root.transform.localPosition.x >= 0f ? 1f : -1f;
            // Distance from the part out to the deck corner on its side, plus 2.1, so the nacelle
            // hangs 2.1 beyond that corner.
            var reach = Mathf.Abs(HullMesher.DeckCorner(blueprint, part.X + (side > 0f ? 1 : 0), part.Z).x) - Mathf.Abs(root.transform.localPosition.x) + 2.1f;
            // The nacelle drops 0.5, and a further 0.9 on odd Z rows so neighbouring engines
            // stagger: Z 2 gives -0.5, Z 3 gives -1.4.
            var at = new Vector3(side * reach, -0.5f - Mathf.Abs(part.Z) % 2 * 0.9f, -0.6f);
            var mesh = new LowPolyMesh(4);
            // The strut root is reach - 2.4 out, which is 0.3 inboard of the deck corner, so the
            // strut starts under the hull.
            var strut = new Vector3(side * (reach - 2.4f), -0.25f, 0.5f);
            PartMeshes.Prism(mesh, strut, at + new Vector3(0f, 0.1f, 0.1f), 0.2f, 0.13f, 6, 3); // main strut
            PartMeshes.Prism(mesh, strut + new Vector3(0f, -0.7f, -0.2f), at + new Vector3(0f, -0.1f, -0.3f), 0.08f, 0.07f, 6, 2); // brace
            PartMeshes.Prism(mesh, at + new Vector3(0f, 0f, 1f), at + new Vector3(0f, 0f, -1f), 0.46f, 0.42f, 12, 0);
            PartMeshes.Prism(mesh, at + new Vector3(0f, 0f, 1f), at + new Vector3(0f, 0f, 1.7f), 0.46f, 0.08f, 12, 2);
            PartMeshes.Prism(mesh, at + new Vector3(0f, 0f, -1f), at + new Vector3(0f, 0f, -1.25f), 0.42f, 0.2f, 12, 2);
            PartMeshes.Prism(mesh, at + new Vector3(0f, 0f, 0.3f), at + new Vector3(0f, 0f, 0.14f), 0.49f, 0.49f, 12, 2); // band
            // The hub lies behind the tail cone, which ends at -1.25. The guard ring and propeller
            // centre on it.
            var hub = at + new Vector3(0f, 0f, -1.42f);
            PartMeshes.Ring(mesh, hub, Vector3.forward, 0.85f, 0.09f, 18, 2); // propeller guard ring
            for (var i = 0; i < 3; i++) // guard stays
            {
                var a = (i * 120f + 90f) * Mathf.Deg2Rad;
                // Stays run from the nacelle body out to radius 0.82, just inside the 0.85 ring.
                PartMeshes.Prism(mesh, at + new Vector3(Mathf.Cos(a) * 0.3f, Mathf.Sin(a) * 0.3f, -0.9f), hub + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.82f, 0.03f, 0.03f, 5, 1);
            }
            var col = MeshPart(root, "Engine Pod", mesh, mats, Vector3.zero).AddComponent<BoxCollider>();
            col.center = at;
            col.size = new Vector3(1f, 1f, 2.4f);

            var propMesh = new LowPolyMesh(4);
            PartMeshes.Prism(propMesh, new Vector3(0f, 0f, 0.1f), new Vector3(0f, 0f, -0.2f), 0.14f, 0.04f, 8, 2); // hub
            for (var i = 0; i < 4; i++)
            {
                var a = Quaternion.Euler(0f, 0f, i * 90f);
                PartMeshes.Box(propMesh, a * new Vector3(0f, 0.42f, 0f), new Vector3(0.17f, 0.72f, 0.03f), 2,
                               a * Quaternion.Euler(0f, 25f, 0f));
            }
            // Named "Propeller" so ShipPartMotion spins it.
            MeshPart(root, "Propeller", propMesh, mats, hub);
        }

        private static void BuildLiftCore(GameObject root, Materials m, float depth)
        {
            var mats = new[] { m.WoodDark, m.Metal, m.Core };
            var mesh = new LowPolyMesh(3);
            // Measured down from the keel at -depth: the cage spans 0.35 to 1.75 below it.
            var top = -depth - 0.35f;
            var bottom = -depth - 1.75f;
            // Cradle: two braces reaching down from inside the keel, two collars, radial wires.
            foreach (float x in new[] { -0.35f, 0.35f })
                PartMeshes.Prism(mesh, new Vector3(x, -depth + .4f, 0f), new Vector3(x * 0.6f, top, 0f), 0.06f, 0.06f, 6, 0);
            PartMeshes.Prism(mesh, new Vector3(0, top + .12f, 0f), new Vector3(0, top - .10f, 0f), 0.35f, 0.65f, 8, 1);
            PartMeshes.Prism(mesh, new Vector3(0, bottom + .10f, 0f), new Vector3(0, bottom - .15f, 0f), 0.65f, 0.25f, 8, 1);
            for (var i = 0; i < 6; i++)
            {
                var a = i * Mathf.PI / 3f;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.6f;
                // Each wire bows out to 1.08 times its collar radius at mid-height, between the
                // two collars.
                PartMeshes.Prism(mesh, dir + Vector3.up * (top - .08f), dir * 1.08f + Vector3.up * ((top + bottom) * .5f), 0.045f, 0.045f, 5, 1);
                PartMeshes.Prism(mesh, dir * 1.08f + Vector3.up * ((top + bottom) * .5f), dir + Vector3.up * (bottom + .08f), 0.045f, 0.045f, 5, 1);
            }
            MeshPart(root, "Core Cage", mesh, mats, Vector3.zero);

            // Crystal hangs just below the keel.
            var core = new LowPolyMesh(3);
            PartMeshes.Gem(core, Vector3.zero, Vector3.up, 1.10f, 0.38f, 6, 2);
            // The crystal centres halfway between the collars, 1.05 below the keel.
            MeshPart(root, "Core Crystal", core, mats, new Vector3(0f, (top + bottom) * 0.5f, 0f));
        }

        /// <summary>A fine-hull lift core: a horizontal cage hung below the keel on a post, holding the crystal.</summary>
        private static void BuildFineLiftCore(GameObject root, Materials m, ShipBlueprint blueprint, PartPlacement part)
        {
            var mats = new[] { Painted(m), m.Metal, m.Core };
            var mesh = new LowPolyMesh(3);
            // Chooses which of the cell's two edge columns to read the keel from, by the side of
            // the hull the root is on.
            var column = root.transform.localPosition.x >= 0f ? part.X : part.X + 1;
            // The keel midpoint between rows Z and Z+1, moved into the root's frame by subtracting
            // its position.
            var keel = (HullMesher.KeelAt(blueprint, column, part.Z) + HullMesher.KeelAt(blueprint, column, part.Z + 1)) * 0.5f - root.transform.localPosition;
            // The cage centre hangs 0.55 below that keel point.
            var centre = new Vector3(0f, keel.y - 0.55f, 0f);
            PartMeshes.Prism(mesh, centre + Vector3.up * 0.45f, keel + Vector3.up * 0.7f, 0.11f, 0.15f, 6, 1); // hanger post
            PartMeshes.Prism(mesh, centre + new Vector3(0f, 0f, 0.55f), centre + new Vector3(0f, 0f, 1.45f), 0.55f, 0.07f, 10, 0); // end cones
            PartMeshes.Prism(mesh, centre + new Vector3(0f, 0f, -0.55f), centre + new Vector3(0f, 0f, -1.25f), 0.55f, 0.07f, 10, 0);
            foreach (float z in new[] { 0.55f, -0.55f })
                PartMeshes.Prism(mesh, centre + new Vector3(0f, 0f, z - 0.05f), centre + new Vector3(0f, 0f, z + 0.05f), 0.6f, 0.6f, 10, 1); // collars
            for (var i = 0; i < 6; i++) // cage bars
            {
                // Bars every 60 degrees starting at 30, so one runs along the top and one along
                // the bottom.
                var a = (i + 0.5f) * Mathf.PI / 3f;
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.56f;
                PartMeshes.Prism(mesh, centre + dir + Vector3.forward * 0.55f, centre + dir + Vector3.back * 0.55f, 0.035f, 0.035f, 5, 1);
            }
            MeshPart(root, "Core Cage", mesh, mats, Vector3.zero);

            var core = new LowPolyMesh(3);
            PartMeshes.Gem(core, Vector3.zero, Vector3.up, 0.92f, 0.34f, 6, 2);
            MeshPart(root, "Core Crystal", core, mats, centre);
        }

        // ----- Furniture builders -----

        /// <summary>
        /// A two-tier bunk: four posts, two frames each with a mattress, a turned-down blanket, a pillow
        /// and a footboard, a headboard, and brass fittings on the open side. One collider covers it all.
        /// </summary>
        public static void BuildBunk(GameObject root, Materials m)
        {
            var mats = new[] { m.Wood, m.WoodDark, Tinted(m.Wood, new Color(1.25f, 1.22f, 1.15f)), m.Accent };
            const float w = 2.1f, d = 1.0f;
            var mesh = new LowPolyMesh(mats.Length);
            // Posts sit at the bunk's ends in x, inset 0.025 in z.
            foreach (float x in new[] { -w * 0.5f, w * 0.5f })
                foreach (float z in new[] { -d * 0.5f + 0.025f, d * 0.5f - 0.025f })
                    PartMeshes.Box(mesh, new Vector3(x, 0.875f, z), new Vector3(0.12f, 1.75f, 0.12f), 1); // posts
            // Two tiers, at 0.32 and 1.2, each with a full set of bedding.
            foreach (float y in new[] { 0.32f, 1.2f })
            {
                PartMeshes.Box(mesh, new Vector3(0f, y, 0f), new Vector3(w, 0.1f, d - 0.05f), 0); // frame
                PartMeshes.Box(mesh, new Vector3(0f, y + 0.12f, 0f), new Vector3(w - 0.1f, 0.14f, d - 0.13f), 2); // mattress
                PartMeshes.Box(mesh, new Vector3(0.25f, y + 0.2f, 0f), new Vector3(w * 0.6f, 0.05f, d - 0.11f), 3); // turned-down blanket
                PartMeshes.Box(mesh, new Vector3(-w / 2 + 0.3f, y + 0.24f, 0f), new Vector3(0.35f, 0.1f, d - 0.25f), 2); // pillow
                PartMeshes.Box(mesh, new Vector3(0f, y + 0.22f, -d / 2 + 0.025f), new Vector3(w, 0.18f, 0.05f), 1); // footboard
            }
            PartMeshes.Box(mesh, new Vector3(0f, 1.42f, d / 2 - 0.025f), new Vector3(w, 0.1f, 0.05f), 1); // headboard
            // The ladder stands just outside the open +z side, 0.035 beyond the frame.
            foreach (float x in new[] { w / 2 - 0.5f, w / 2 - 0.15f }) // two uprights on the open side
                PartMeshes.Box(mesh, new Vector3(x, 0.85f, d / 2 + 0.035f), new Vector3(0.05f, 1.1f, 0.05f), 1);
            foreach (float y in new[] { 0.55f, 0.8f, 1.05f }) // three rungs between them
                PartMeshes.Box(mesh, new Vector3(w / 2 - 0.33f, y, d / 2 + 0.035f), new Vector3(0.36f, 0.04f, 0.04f), 0);
            var go = MeshPart(root, "Bunk", mesh, mats, Vector3.zero);
            go.AddComponent<BoxCollider>().center = new Vector3(0f, 0.875f, 0f);
            // Height 1.75, the height of the posts.
            go.GetComponent<BoxCollider>().size = new Vector3(w, 1.75f, d - 0.05f);
        }

        private static void BuildStairs(GameObject root, Materials m, string type)
        {
            var mats = new[] { m.Wood, m.WoodDark, m.Metal };
            var mesh = new LowPolyMesh(3);
            var width = StairWidth(type);
            var run = StairRun(type);
            // A flight climbs exactly one level.
            const float rise = ShipBlueprint.LevelHeight;
            const float deckSurface = -2f;
            var bottom = new Vector3(0f, 0f, deckSurface);
            var top = new Vector3(0f, rise, deckSurface + run);
            var ladder = type == Ladder;
            // Ladders get 10 rungs and stairs 12 treads.
            int treads = ladder ? 10 : 12;

            // Two stringers along the sides; all but wide stairs also get a railing with a post at each end.
            foreach (float side in new[] { -1f, 1f })
            {
                var x = side * (width * 0.5f - 0.05f);
                PartMeshes.Prism(mesh, bottom + new Vector3(x, -0.05f, 0f), top + new Vector3(x, -0.05f, 0f), 0.08f, 0.08f, 6, 1); // stringer
                if (type != WideStairs)
                {
                    PartMeshes.Prism(mesh, bottom + new Vector3(x, .95f, .1f), top + new Vector3(x, .95f, -.1f), .04f, .04f, 6, ladder ? 2 : 1); // railing
                    PartMeshes.Prism(mesh, bottom + new Vector3(x, 0, .1f), bottom + new Vector3(x, .95f, .1f), .05f, .05f, 6, 1); // posts
                    PartMeshes.Prism(mesh, top + new Vector3(x, 0, -.1f), top + new Vector3(x, .95f, -.1f), .05f, .05f, 6, 1);
                }
            }

            for (var i = 1; i <= treads; i++)
            {
                // Each tread sits at the centre of its slice: with 12, the first is at t = 1/24.
                var t = (i - 0.5f) / treads;
                var at = Vector3.Lerp(bottom, top, t);
                if (ladder) // slim full-width rungs
                    PartMeshes.Prism(mesh, at + new Vector3(-width * .5f + .08f, 0, 0), at + new Vector3(width * .5f - .08f, 0, 0), .05f, .05f, 6, 0);
                else // plank treads
                    PartMeshes.Box(mesh, at + new Vector3(0, -.03f, 0f), new Vector3(width - .12f, .06f, run / treads + .06f));
            }
            var go = MeshPart(root, ladder ? "Ladder" : "Stairs", mesh, mats, Vector3.zero);

            // A smooth ramp collider along the slope.
            var slope = new GameObject("Stair Slope");
            slope.transform.SetParent(go.transform, false);
            var angle = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
            var hypotenuse = Mathf.Sqrt(rise * rise + run * run);
            // A positive x angle tips forward down, so -angle tilts the ramp up toward the top of
            // the flight.
            var rotation = Quaternion.Euler(-angle, 0, 0);
            slope.transform.localRotation = rotation;
            // Centred on the flight, then lowered 0.05 along its own normal so the top face of the
            // 0.1-thick box lies on the bottom-to-top line.
            slope.transform.localPosition = (bottom + top) * 0.5f + rotation * new Vector3(0, -.05f, 0);
            var collider = slope.AddComponent<BoxCollider>();
            // Walkable width 0.1 narrower than the flight, so the ramp stays inside the stringers.
            collider.size = new Vector3(width - 0.1f, 0.1f, hypotenuse);
        }

        private static void BuildCabin(GameObject root, Materials m)
        {
            var mats = new[] { m.Wood, m.WoodDark, m.Metal, m.Accent };
            var mesh = new LowPolyMesh(4);
            const float w = 3.2f, h = 2.3f, dMax = 2.8f;

            PartMeshes.Box(mesh, new Vector3(0, h / 2, 0), new Vector3(w, h, dMax)); // walls
            foreach (float x in new[] { -w / 2, w / 2 })
                foreach (float z in new[] { -dMax / 2, dMax / 2 })
                    PartMeshes.Box(mesh, new Vector3(x, (h + 0.1f) / 2, z), new Vector3(.28f, h + 0.1f, .28f), 1); // corner posts
            PartMeshes.Box(mesh, new Vector3(0, h + 0.06f, 0), new Vector3(w + 0.3f, 0.14f, dMax + 0.3f), 3); // roof plate

            // Gable roof: the ridge runs across the cabin, with overhanging eaves and closed gable ends.
            float eaveY = h + 0.13f, peakY = eaveY + 1.05f, eaveHalf = w / 2 + .35f, eaveZ = dMax / 2 + .35f;
            mesh.Quad(new Vector3(-eaveHalf, eaveY, eaveZ), new Vector3(eaveHalf, eaveY, eaveZ), new Vector3(eaveHalf, peakY, 0), new Vector3(-eaveHalf, peakY, 0), 1, new Vector3(0, 1, 1));
            mesh.Quad(new Vector3(-eaveHalf, eaveY, -eaveZ), new Vector3(eaveHalf, eaveY, -eaveZ), new Vector3(eaveHalf, peakY, 0), new Vector3(-eaveHalf, peakY, 0), 1, new Vector3(0, 1, -1));
            // The gable ends close only the walls' depth (±1.4) at x ±1.6, inside the overhanging
            // eaves.
            mesh.Triangle(new Vector3(-w / 2, eaveY, dMax / 2), new Vector3(-w / 2, eaveY, -dMax / 2), new Vector3(-w / 2, peakY, 0), 0, Vector3.left);
            mesh.Triangle(new Vector3(w / 2, eaveY, dMax / 2), new Vector3(w / 2, eaveY, -dMax / 2), new Vector3(w / 2, peakY, 0), 0, Vector3.right);
            PartMeshes.Box(mesh, new Vector3(0, peakY + .05f, 0f), new Vector3(w + 0.8f, 0.14f, 0.18f), 1); // ridge beam
            PartMeshes.Box(mesh, new Vector3(0, 0.95f, dMax / 2 + 0.04f), new Vector3(0.95f, 1.85f, 0.08f), 1); // door
            PartMeshes.Box(mesh, new Vector3(0.32f, 0.95f, dMax / 2 + 0.1f), new Vector3(0.08f, 0.08f, 0.06f), 2); // door handle
            // A brass-ringed porthole in each side wall.
            foreach (float x in new[] { -1f, 1f })
            {
                // 0.03 outside each side wall so ring and glass stand proud of it.
                var at = new Vector3(x * (w / 2 + 0.03f), 1.45f, 0f);
                PartMeshes.Ring(mesh, at, Vector3.right, 0.30f, 0.09f, 12, submesh: 2); // brass ring
                PartMeshes.Disc(mesh, at, Vector3.right, 0.27f, 12, submesh: 1);
            }
            PartMeshes.Prism(mesh, new Vector3(0.8f, eaveY + 0.3f, -0.45f), new Vector3(0.8f, peakY + 0.6f, -0.45f), .16f, .16f, 8, 2); // stack
            PartMeshes.Prism(mesh, new Vector3(0.8f, peakY + 0.6f, -0.45f), new Vector3(0.8f, peakY + 0.75f, -0.45f), .22f, .20f, 8, 1); // chimney cap

            var go = MeshPart(root, "Cabin", mesh, mats, Vector3.zero);
            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0, h / 2, 0);
            col.size = new Vector3(w, h, dMax);
        }

        public static void BuildReviver(GameObject root, Materials m)
        {
            var mats = new[] { m.Wood, m.WoodDark, m.Metal, m.Core };
            var mesh = new LowPolyMesh(4);
            PartMeshes.Prism(mesh, Vector3.zero, Vector3.up * .12f, 0.5f, 0.48f, 8, 2);
            PartMeshes.Prism(mesh, Vector3.up * .12f, Vector3.up * .42f, 0.4f, 0.3f, 8, 1);
            PartMeshes.Prism(mesh, Vector3.up * .42f, Vector3.up * .5f, 0.34f, 0.34f, 8, 0);
            for (var i = 0; i < 4; i++)
            {
                // Four brass studs at 45, 135, 225 and 315 degrees round the base.
                var a = Quaternion.Euler(0f, 45f + i * 90f, 0f) * Vector3.forward;
                PartMeshes.Box(mesh, a * .44f + Vector3.up * .13f, new Vector3(0.07f, 0.03f, 0.07f), 2);
            }
            // Three prongs every 120 degrees lean in from 0.25 to 0.13 to cradle the gem centred
            // at 0.72.
            foreach (float angle in new[] { 0f, 120f, 240f })
            {
                var d = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                PartMeshes.Prism(mesh, Vector3.up * .48f + d * .25f, Vector3.up * .8f + d * .13f, 0.04f, 0.025f, 5, 2);
            }
            PartMeshes.Gem(mesh, Vector3.up * .72f, Vector3.up, 0.34f, 0.120f, 6, 3);

            var go = MeshPart(root, "Reviver", mesh, mats, Vector3.zero);
            var col = go.AddComponent<BoxCollider>();
            col.center = new Vector3(0, 0.4f, 0);
            col.size = new Vector3(0.8f, 0.8f, 0.8f);

            var lightGo = new GameObject("Reviver Light");
            lightGo.transform.SetParent(root.transform, false);
            lightGo.transform.localPosition = Vector3.up * .75f;
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.55f, 0.85f, 1f);
            light.range = 4f;
            light.intensity = 250f;
            light.shadows = LightShadows.None;
        }

        // ----- MeshParts and Materials -----

        private static GameObject MeshPart(GameObject root, string name, LowPolyMesh mesh, Material[] materials, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = localPosition;
            // Each call bakes its own mesh. Submesh i is drawn with materials[i].
            go.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh(name);
            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return go;
        }

        // Tinted copies of source materials, one per source and tint.
        private static readonly Dictionary<(Material source, Color tint), Material> TintCache = new();

        public static Material Tinted(Material source, Color tint)
        {
            if (source == null) return null;
            // The key needs the same material and exactly equal colour values. A cached tint that
            // Unity has destroyed compares equal to null and is replaced.
            if (TintCache.TryGetValue((source, tint), out var cached) && cached != null) return cached;
            // A copy, so tinting never changes the source material.
            var fresh = new Material(source) { name = source.name + " tint" };
            // Tint "_BaseColor" where the shader has it, otherwise the plain material colour.
            if (fresh.HasProperty("_BaseColor")) fresh.SetColor("_BaseColor", source.GetColor("_BaseColor") * tint);
            else fresh.color = source.color * tint;
            TintCache[(source, tint)] = fresh;
            return fresh;
        }

        // ----- Primitive helpers -----

        private static GameObject Box(GameObject parent, string name, Material material, Vector3 position, Vector3 size, bool collider = true)
            => Shape(parent, name, material, PrimitiveType.Cube, position, size, collider);

        private static GameObject Shape(GameObject parent, string name, Material material, PrimitiveType type, Vector3 position, Vector3 size, bool collider = true)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = position;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = material;
            // CreatePrimitive adds a collider. DestroyImmediate removes it at once rather than at
            // the end of the frame.
            if (!collider) Object.DestroyImmediate(go.GetComponent<Collider>());
            return go;
        }
    }
}
