using System.Collections.Generic;
using UnityEngine;
using Prinodex.World.Plan;

namespace Prinodex.World.Isle
{
    /// <summary>The art an island is dressed with: ruin pieces, water, plants, rocks, cave pieces and the structure kit.</summary>
    [System.Serializable]
    public sealed class IsleKit
    {
        [Header("Ruins (metres as modelled)")]
        public Mesh Column;
        public Mesh ColumnBroken, Drum;
        public Mesh Block, Arch, Stairs;
        public Mesh Plinth, Obelisk, Slab;
        public Mesh[] Rubble = new Mesh[0];
        public Mesh[] Statues = new Mesh[0];

        public Material Stone, StoneDark, CrystalGlow;

        [Header("Water (a waterfall signature, a woken hollow)")]
        public Material Stream, Fall, Water;

        [Header("Plants and rocks (Quaternius Stylized Nature MegaKit, CC0)")]
        public IslePlant[] Trees = new IslePlant[0];
        public IslePlant[] GiantTrees = new IslePlant[0];
        public IslePlant[] DeadTrees = new IslePlant[0];
        public IslePlant[] Bushes = new IslePlant[0];
        public IslePlant[] Rocks = new IslePlant[0];
        public IslePlant[] Pebbles = new IslePlant[0];

        [Header("Ground cover (drawn instanced near the camera, no colliders)")]
        public IslePlant[] Grass = new IslePlant[0];
        public IslePlant[] Flowers = new IslePlant[0];
        public IslePlant[] GroundPlants = new IslePlant[0];

        [Header("Caves")]
        public IslePlant[] Fungus = new IslePlant[0];
        public Mesh[] Crystals = new Mesh[0];
        public Mesh[] Spikes = new Mesh[0];
        public Material CaveRock;

        [Tooltip("Inside the caves: the sky's indirect light nearly off, so the fungus and crystals light them.")]
        public UnityEngine.Rendering.VolumeProfile CaveDark;

        [Header("Biomes and themes (design/island-variety.md)")]
        [Tooltip("How many trees, as a share of a full grove-covered island.")]
        public float TreeDensity = 1f;
        [Tooltip("The structure kit's pieces, by name (VillagePlan).")]
        public IslePlant[] Structures = new IslePlant[0];

        /// <summary>
        /// The copy is shallow: the arrays are shared, so editing an element changes both kits.
        /// Assigning a new array does not.
        /// </summary>
        public IsleKit Clone() => (IsleKit)MemberwiseClone();
    }

    /// <summary>One plant or rock: its mesh and the materials its submeshes take.</summary>
    [System.Serializable]
    public sealed class IslePlant
    {
        public string Name;
        public Mesh Mesh;
        public Material[] Materials = new Material[0];

        /// <summary>
        /// Needs exactly one material per submesh.
        /// </summary>
        public bool Valid => Mesh != null && Materials.Length == Mesh.subMeshCount;
    }

    /// <summary>What a shape holds, beyond its rock: the chests, the seats of crafting stations, and the wildlife by species to seed.</summary>
    public sealed class IsleContents
    {
        private const float CacheSpacing = 30f;
        private const float HerdSpacing = 60f;

        public readonly List<ChestSpot> Chests = new List<ChestSpot>();
        public readonly List<Station> Stations = new List<Station>();
        public readonly List<Group> Wildlife = new List<Group>();
        /// <summary>
        /// xyz is a clearing's centre and w its radius.
        /// </summary>
        public readonly List<Vector4> CaveClearings = new List<Vector4>();

        /// <summary>One chest's place. OldChest ones wait in ruins and caves; fresh ones on open ground and the shelves.</summary>
        public struct ChestSpot { public Vector3 Local; public float Yaw; public bool OldChest; }

        /// <summary>A herd's: which species, how many, where, how wide they wander, and how soon one comes back.</summary>
        public struct Group
        {
            public string Species;
            public int Count;
            public Vector3 Local;
            public float Radius;
            public bool Flying;
            public float RespawnSeconds;
        }

        /// <summary>A crafting station's seat: on open ground, by a hollow's lake, or inside a cave.</summary>
        public struct Station { public Vector3 Local; public float Yaw; public bool InRock; }

        /// <summary>One cave's station: along the cavern floor inwards until the rock, a metre short of it.</summary>
        public static Station InCave(IsleLayout.Cave cave, IsleShape shape)
        {
            Vector3 v = new Vector3(cave.Inward.x, 0, cave.Inward.y).normalized;
            // The floor is taken as 0.6 of the cavern's height below its centre.
            Vector3 floor = cave.Cavern + Vector3.down * cave.CavernSize.y * 0.6f;
            float t = 0;
            // Steps inward 0.25 m at a time, sampling 1.2 m above the floor, for at most 24 m. If
            // there is rock at the first sample, t stays 0 and the seat lands a metre outward of
            // the floor point.
            for (; t < 24 && shape.CaveAir(floor.x + v.x * t, floor.y + 1.2f, floor.z + v.z * t) > 0; t += 0.25f) { }
            // t - 1 keeps the seat a metre short of the rock. The yaw uses the negated Inward, so
            // the station faces back out of the cave.
            return new Station { Local = floor + v * (t - 1), Yaw = Mathf.Atan2(-cave.Inward.x, -cave.Inward.y) * Mathf.Rad2Deg, InRock = true };
        }

        /// <summary>From a plan, the layout and the shape: the stations, chests and wildlife, seeded by the plan.</summary>
        public static IsleContents For(IslandPlan plan, IsleLayout layout, IsleShape shape)
        {
            var contents = new IsleContents();
            // One generator is shared by chests and wildlife, so the order of the two calls below
            // matters. Any change in how many draws PlaceChests makes shifts every herd's species,
            // size and the GaleRay bearing.
            var random = new System.Random(plan.Seed * 13 + 5);

            contents.PlaceStations(plan, layout, shape);
            contents.PlaceChests(plan, layout, shape, random);
            contents.PlaceWildlife(plan, layout, shape, random);

            return contents;
        }

        // A cave station on all but the smallest islands, one beside a hollow's lake, and one at the first ruin of a sky yard.
        private void PlaceStations(IslandPlan plan, IsleLayout layout, IsleShape shape)
        {
            // Sizes are compared as strings, so spelling must match the plan's.
            if (plan.Size != "Islet" && plan.Size != "Small" && layout.Caves.Count > 0)
            {
                var forge = InCave(layout.Caves[0], shape);
                Stations.Add(forge);
                // The clearing is centred 1.5 m in front of the station, with a radius of 7.
                Vector3 front = forge.Local + Quaternion.Euler(0, forge.Yaw, 0) * Vector3.forward * 1.5f;
                CaveClearings.Add(new Vector4(front.x, front.y, front.z, 7f));
            }

            if (layout.Hollow != null)
            {
                var hollow = layout.Hollow;
                // Falls back to +x when the lake sits within a metre of the hollow's centre, where
                // the direction would be unusable.
                Vector2 away = (hollow.Centre - hollow.LakeCentre).sqrMagnitude > 1 ? (hollow.Centre - hollow.LakeCentre).normalized : Vector2.right;
                // Seat is 12 m beyond the lake's shore, on the side away from the hollow's centre,
                // facing the lake.
                Vector2 seat = hollow.LakeCentre + away * (hollow.LakeRadius + 12);
                Stations.Add(new Station { Local = new Vector3(seat.x, hollow.FloorY, seat.y), Yaw = Mathf.Atan2(-away.x, -away.y) * Mathf.Rad2Deg });
            }

            if (plan.Theme == "SkyYard" && layout.Sites.Count > 0)
            {
                var site = layout.Sites[0];
                float facing = site.Facing * Mathf.Deg2Rad;
                // Facing is in degrees, with sin and cos giving the x and z heading. The seat sits
                // at 0.85 of the ruin's radius in that direction, and the yaw + 180 turns it back
                // toward the centre.
                Vector2 seat = new Vector2(site.Centre.x, site.Centre.z) + new Vector2(Mathf.Sin(facing), Mathf.Cos(facing)) * site.Radius * 0.85f;
                Stations.Add(new Station { Local = new Vector3(seat.x, shape.TopHeight(seat.x, seat.y), seat.y), Yaw = site.Facing + 180 });
            }
        }

        // Old chests wait in the ruins and on the cave floors; fresh ones on open ground, more on bigger plans, and one per mountain on the shelves.
        private void PlaceChests(IslandPlan plan, IsleLayout layout, IsleShape shape, System.Random random)
        {
            float Next(float a, float b) => a + (float)random.NextDouble() * (b - a);
            // Returns before any draw, so a chestless plan also leaves the wildlife rolls
            // unshifted.
            if (plan.Chests == 0) return;

            foreach (var site in layout.Sites)
                for (int i = 0; i < 2; i++)
                {
                    float angle = Next(0, Mathf.PI * 2);
                    // Both draws happen before the edge test, so a rejected spot still consumes
                    // them. Only the yaw draw depends on the spot being kept.
                    var point = new Vector2(site.Centre.x, site.Centre.z) + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * site.Radius * Next(0.35f, 0.6f);
                    if (layout.TooNearEdge(point.x, point.y, 3)) continue;
                    float y = shape.TopHeight(point.x, point.y);
                    Chests.Add(new ChestSpot { Local = new Vector3(point.x, y, point.y), Yaw = Next(0, 360), OldChest = true });
                }

            foreach (var cave in layout.Caves)
            {
                // On the cavern floor, where the dig comes down.
                Vector3 floor = cave.Cavern + Vector3.down * cave.CavernSize.y * 0.6f + new Vector3(cave.CavernSize.x * 0.4f, 0, 0);
                Chests.Add(new ChestSpot { Local = floor, Yaw = Next(0, 360), OldChest = true });
                CaveClearings.Add(new Vector4(floor.x, floor.y, floor.z, 1.8f));
            }

            // At least four fresh chests: Chests = 1 asks for 4, Chests = 3 asks for 6. Fewer may
            // be found.
            foreach (var local in OpenGround(layout, shape, Mathf.Max(4, plan.Chests * 2), CacheSpacing, plan.Seed * 7 + 3, 6))
                Chests.Add(new ChestSpot { Local = local, Yaw = Next(0, 360), OldChest = false });

            // Asks for one per mountain, with its own seed, so these spots don't depend on the
            // shared generator.
            foreach (var ground in ShelfGround(layout, shape, layout.Mountains.Count, CacheSpacing, plan.Seed * 7 + 9))
                Chests.Add(new ChestSpot { Local = ground, Yaw = Next(0, 360), OldChest = false });
        }

        /// <summary>Gentle ground on the mountains' shelves, taken from each mountain in turn, clear of the cave pads and at least `spacing` apart.</summary>
        public static List<Vector3> ShelfGround(IsleLayout layout, IsleShape shape, int count, float spacing, int seed)
        {
            var random = new System.Random(seed);
            var found = new List<Vector3>();
            if (layout.Mountains.Count == 0) return found;
            // Gives up after count × 600 tries, so the list can be shorter than count. A count of
            // 0 returns empty.
            for (int tries = 0; tries < count * 600 && found.Count < count; tries++)
            {
                // The mountain is picked by how many spots are already found. If one mountain has
                // no usable shelf, the search stays on it until the tries run out, and the rest
                // get nothing.
                var mountain = layout.Mountains[found.Count % layout.Mountains.Count];
                var point = mountain.Centre + new Vector2((float)random.NextDouble() * 2 - 1, (float)random.NextDouble() * 2 - 1) * mountain.Radius;
                if (!layout.OnShelf(point.x, point.y) || layout.TooNearEdge(point.x, point.y, 12)) continue;
                bool clear = true;
                foreach (var cave in layout.Caves) clear &= Vector2.Distance(point, new Vector2(cave.Pad.x, cave.Pad.z)) > cave.PadRadius + 8;
                foreach (var placed in found) clear &= Vector2.Distance(point, new Vector2(placed.x, placed.z)) > spacing;
                if (!clear) continue;
                float h = shape.TopHeight(point.x, point.y);
                // Rejects a rise steeper than 0.3 per metre over a 3 m step in x or z. For
                // example, a 0.9 m rise passes and a 1.0 m rise fails.
                if (Mathf.Max(Mathf.Abs(shape.TopHeight(point.x + 3f, point.y) - h), Mathf.Abs(shape.TopHeight(point.x, point.y + 3f) - h)) / 3f > 0.3f) continue;
                found.Add(new Vector3(point.x, h, point.y));
            }
            return found;
        }

        // Each tier's residents: species, the smallest and largest herd, how far they wander, and their respawn time in seconds.
        private static (string species, int minimum, int maximum, float radius, float respawnSeconds)[] AnimalsOf(int tier)
        {
            switch (tier)
            {
                case 1: return new[] { ("Deer", 3, 5, 7f, 90f), ("Fox", 1, 2, 3f, 120f) };
                case 2: return new[] { ("Deer", 2, 4, 7f, 90f), ("Stag", 2, 2, 6f, 180f), ("Fox", 1, 2, 3f, 120f) };
                case 3: return new[] { ("Ram", 3, 5, 7f, 150f), ("Stag", 2, 3, 6f, 180f), ("Thornjaw", 2, 3, 4f, 240f), ("Hound", 1, 2, 3f, 300f) };
                default: return new[] { ("AshStrider", 2, 4, 8f, 180f), ("Thornjaw", 3, 4, 4f, 240f), ("Hound", 2, 3, 3f, 300f) };
            }
        }

        private void PlaceWildlife(IslandPlan plan, IsleLayout layout, IsleShape shape, System.Random random)
        {
            // Unlisted sizes, Anchor among them, get 4 groups. Wild adds one to every size but
            // Islet.
            int groups = plan.Size switch { "Islet" => 0, "Small" => 1, "Medium" => 2, "Large" => 3, _ => 4 };
            if (plan.Theme == "Wild" && plan.Size != "Islet") groups++;

            var animals = AnimalsOf(plan.Tier);
            // A herd is made only for each spot found, which can be fewer than groups.
            var spots = OpenGround(layout, shape, groups, HerdSpacing, plan.Seed * 11 + 7, 12);
            for (int i = 0; i < spots.Count; i++)
            {
                var animal = animals[(i + random.Next(animals.Length)) % animals.Length];
                // The upper bound of Next is exclusive, hence maximum + 1: a 3 to 5 herd rolls 3,
                // 4 or 5.
                Wildlife.Add(new Group { Species = animal.species, Count = random.Next(animal.minimum, animal.maximum + 1), Local = spots[i], Radius = animal.radius, RespawnSeconds = animal.respawnSeconds });
            }

            if (plan.Size == "Large" || plan.Size == "Anchor")
            {
                float bearing = (float)random.NextDouble() * Mathf.PI * 2;
                var direction = new Vector3(Mathf.Sin(bearing), 0, Mathf.Cos(bearing));
                // Placed 120 m past half the plan's Across and 40 m up, so off the island's rim
                // and in the air. Radius is left at 0.
                Wildlife.Add(new Group { Species = "GaleRay", Count = 2, Local = direction * (plan.Across * 0.5f + 120) + Vector3.up * 40, Flying = true, RespawnSeconds = 90 });
            }
        }

        /// <summary>Open gentle ground: clear of the edge, the mountains, openings, the landing, the ruins, the cave pads and the colossus, and at least `spacing` from the rest.</summary>
        public static List<Vector3> OpenGround(IsleLayout layout, IsleShape shape, int count, float spacing, int seed, float edge)
        {
            var random = new System.Random(seed);
            var found = new List<Vector3>();
            float radius = layout.Settings.Radius;
            // Samples the square of side 2 × radius around the origin, giving up after count × 400
            // tries.
            for (int tries = 0; tries < count * 400 && found.Count < count; tries++)
            {
                var point = new Vector2(((float)random.NextDouble() * 2 - 1) * radius, ((float)random.NextDouble() * 2 - 1) * radius);
                if (layout.TooNearEdge(point.x, point.y, edge) || layout.MountainsAt(point.x, point.y, out _) > 1.5f) continue;
                if (shape.OverOpening(point.x, point.y)) continue;
                // A LandingRadius of 0 or less means the landing is not checked.
                bool clear = layout.LandingRadius <= 0 || Vector2.Distance(point, new Vector2(layout.Landing.x, layout.Landing.z)) > layout.LandingRadius + 8;
                foreach (var site in layout.Sites) clear &= Vector2.Distance(point, new Vector2(site.Centre.x, site.Centre.z)) > site.Radius + 6;
                foreach (var cave in layout.Caves) clear &= Vector2.Distance(point, new Vector2(cave.Pad.x, cave.Pad.z)) > cave.PadRadius + 8;
                if (layout.Colossus != null) clear &= Vector2.Distance(point, new Vector2(layout.Colossus.Centre.x, layout.Colossus.Centre.z)) > layout.Colossus.Radius + 10;
                foreach (var placed in found) clear &= Vector2.Distance(point, new Vector2(placed.x, placed.z)) > spacing;
                if (!clear) continue;
                float ground = shape.TopHeight(point.x, point.y);
                // Allows slightly steeper ground than the shelves: 0.35 per metre against 0.3.
                if (Mathf.Max(Mathf.Abs(shape.TopHeight(point.x + 3, point.y) - ground), Mathf.Abs(shape.TopHeight(point.x, point.y + 3) - ground)) / 3 > 0.35f) continue;
                found.Add(new Vector3(point.x, ground, point.y));
            }
            return found;
        }
    }
}
