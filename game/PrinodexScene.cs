/*
 * Builds the whole scene in code from one Awake: a camera and sun, a world kit whose generated
 * plan places the first island, the world's components on an inactive object that is then
 * activated, and a spawn moved onto the woken island's landing. A second inactive object takes the
 * NetworkManager and the game services, which are handed prefab templates made here; each template
 * is registered with the manager and given an observer range. Private fields the editor would
 * serialize are filled by reflection through Set before their object is activated, so each
 * component already has them when it wakes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet.Component.Transforming;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Observing;
using Prinodex.Combat;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Net;
using Prinodex.Player;
using Prinodex.Ship;
using Prinodex.Weather;
using Prinodex.World;
using Prinodex.World.Isle;
using Prinodex.World.Plan;
using UnityEngine;
using UnityEngine.Rendering;
using Templates = UnityEngine.StandIn.Player;

namespace Prinodex
{
    /// <summary>
    /// The scene, built in code: the world (its plan, the island players come in on, the walls, sky
    /// and weather), the network object with its services and spawners, the scene's own network
    /// objects, and the prefabs the server spawns. What the editor would set on a scene is set here,
    /// before each object wakes.
    /// </summary>
    public sealed class PrinodexScene : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake before any template is built, because Prefab registers every template with
        /// this manager's SpawnablePrefabs; a Prefab call made earlier would throw a
        /// NullReferenceException.
        /// </summary>
        private NetworkManager _manager;
        /// <summary>
        /// One HDRP Lit material shared by every material slot the scene fills: the biome grounds,
        /// the wall faces and insides, the lightning, and the sky components' sun, moon, star and
        /// rain slots.
        /// </summary>
        private Material _blank;

        private void Awake()
        {
            _blank = new Material(Shader.Find("HDRP/Lit")) { name = "Blank" };
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>();
            RenderSettings.sun = new GameObject("Sun").AddComponent<Light>();
            RenderSettings.sun.type = LightType.Directional;

            // The world wakes the island players come in on as it wakes itself.
            var kit = Kit();
            // Kept inactive so that none of the components added below wakes until
            // world.SetActive(true), by which time each has been configured or had its fields set.
            var world = Inactive("World");
            var spawn = new GameObject("Spawn").transform;
            // The plan is read back from the kit's JSON, and Islands[0] assumes it holds at least
            // one island. This first position is only provisional: it is replaced once the island
            // has woken and its ground can be measured.
            var first = JsonUtility.FromJson<WorldPlanData>(kit.Plan.text).Islands[0];
            spawn.position = new Vector3(first.X, first.Y, first.Z);
            var waker = world.AddComponent<WorldWaker>();
            // Configured while the object is inactive, so the waker holds the kit and spawn before
            // its own Awake runs.
            waker.Configure(kit, spawn);
            // Set walks the component's type chain for the field and throws MissingFieldException
            // if no type declares _kit.
            Set(world.AddComponent<WorldWalls>(), "_kit", kit);
            Blank(world.AddComponent<DayNight>(), "_sunMaterial", "_moonMaterial", "_smallMoonMaterial", "_starMaterial");
            Blank(world.AddComponent<WeatherSky>(), "_rainMaterial");
            world.AddComponent<WindGlobals>();
            world.AddComponent<WeatherAtmosphere>();
            // Activating here wakes the world. The Entries read just below depends on this line
            // coming first.
            world.SetActive(true);
            new GameObject("Meadow Pollen").AddComponent<MeadowPollen>();

            // Players come in on its landing, at the temple; the spawn keeps its ground warm.
            var isle = waker.Entries.First(e => e.Isle != null).Isle;
            // Layout.Spawn is local to the isle, so it is turned into world space first.
            var landing = isle.transform.TransformPoint(isle.Layout.Spawn);
            // The height comes from the isle's ground under the landing rather than from the point
            // itself. For example, ground at 10 puts the spawn at y = 11.2.
            spawn.position = new Vector3(landing.x, isle.GroundHeight(landing) + 1.2f, landing.z);
            // The camera starts 2 units above the spawn and 4 units back along -z.
            camera.transform.position = spawn.position + new Vector3(0f, 2f, -4f);
            var temple = new GameObject("Home Temple").AddComponent<HomeTemple>();
            temple.transform.position = spawn.position;
            temple.Configure(new[] { spawn }, null, null);

            // The network object, configured before it wakes; the server starts on the first frame.
            var network = Inactive("Network");
            _manager = network.AddComponent<NetworkManager>();
            network.AddComponent<NetBootstrap>();
            network.AddComponent<FrontEndMenu>();
            network.AddComponent<NetDebugOverlay>();
            network.AddComponent<Sound>();
            network.AddComponent<LabSwitch>();
            network.AddComponent<LagCompensation>();

            var sloop = Sloop();
            var ship = Prefab("Ship", typeof(ShipBuilder), typeof(ShipController), typeof(ShipHealth), typeof(ShipGuns),
                typeof(ShipAudio), typeof(NetworkTransform));
            // Prefab has already given the ship a near range with admins excluded; this second
            // Sight call replaces that condition list with a far range that admins can also see.
            Sight(ship, WithinSight.Far, true);
            var slipway = Prefab("Slipway", typeof(ShipyardSlip), typeof(ShipyardField), typeof(HullEditor), typeof(SlipwayLook));
            // Set returns the component it was given, so the calls can be chained: both
            // _shipPrefab and _preset end up on the same ShipyardSlip.
            Set(Set(slipway.GetComponent<ShipyardSlip>(), "_shipPrefab", ship), "_preset", sloop);
            var carcass = Prefab("Carcass", typeof(Carcass));
            var cache = Chest("Cache", Loot.Chest.Cache, 6, 5);
            var oldChest = Chest("Old Chest", Loot.Chest.OldChest, 6, 5);

            // The character service gets the same spawn transform that was moved onto the landing
            // above, so players appear there.
            network.AddComponent<CharacterService>().Configure(PlayerPrefab(), new[] { spawn });
            Set(Set(network.AddComponent<ShipSpawner>(), "_shipPrefab", ship), "_preset", sloop);
            Set(network.AddComponent<SlipwaySpawner>(), "_slipwayPrefab", slipway);
            Set(network.AddComponent<CampfireSpawner>(), "_campfirePrefab", Prefab("Campfire", typeof(Campfire)));
            Set(network.AddComponent<MooringPostSpawner>(), "_postPrefab", Prefab("Mooring Post", typeof(MooringPost)));
            // Each entry pairs an item id with the prefab placed for it. Crate and Piece record
            // the same id in the prefab's Placed component.
            Set(network.AddComponent<PlacedWorld>(), "_entries", new[]
            {
                Entry(Items.Crate, Crate("Storage Crate", StationLooks.Kind.Crate, "Crate", 6, 5)),
                Entry(Items.Locker, Crate("Locker", StationLooks.Kind.Locker, "Locker", 4, 6)),
                Entry(Items.CrewChest, Crate("Crew Chest", StationLooks.Kind.Crate, "Crew chest", 8, 6, typeof(CrewChest))),
                Entry(Items.PartCrafter, Piece("Part Crafter", Items.PartCrafter, typeof(PartCrafterStation), typeof(ShipCargo))),
                Entry(Items.Furnace, Piece("Furnace", Items.Furnace, typeof(FurnaceStation))),
            });
            var contents = network.AddComponent<WorldContents>();
            Set(Set(contents, "_waker", waker), "_carcassPrefab", carcass);
            Set(Set(contents, "_oldChestPrefab", oldChest), "_cachePrefab", cache);
            // The two numbers are the radius and height each creature's LagTarget is configured
            // with. For example, Deer gets radius 0.4 and height 1.5, with the centre raised by
            // 0.75.
            Set(contents, "_creaturePrefabs", new[]
            {
                Creature<Deer>(0.4f, 1.5f), Creature<Fox>(0.3f, 0.7f), Creature<Stag>(0.5f, 1.9f), Creature<Ram>(0.5f, 1.3f),
                Creature<Thornjaw>(0.5f, 1.2f), Creature<Hound>(0.35f, 0.9f), Creature<AshStrider>(0.5f, 2.2f), Creature<GaleRay>(1.5f, 1f),
            });
            // Unlike the other templates, stations are plain GameObjects: they get no
            // NetworkObject and are not added to the manager's spawnable prefabs.
            Set(contents, "_stationInRock", Station("Recycling Station (in rock)"));
            Set(contents, "_stationAlone", Station("Recycling Station"));

            SceneObject<Crews>();
            // The pack's grid is sized from Bag.Width and Bag.Height rather than from fixed
            // numbers like the other chests.
            var pack = Chest("Pack", Loot.Chest.Pack, Bag.Width, Bag.Height);
            Set(Set(SceneObject<MachineWorld>(), "_cachePrefab", cache), "_packPrefab", pack);
            SceneObject<TreeFelling>();
            SceneObject<WorldClock>();
            // Activated last, so the NetworkManager and every service wake with all templates
            // registered and all fields set.
            network.SetActive(true);
        }

        /// <summary>The world's kit: the plan, a plain kit and ground for each biome, a look for each wall.</summary>
        private WorldKit Kit()
        {
            var kit = ScriptableObject.CreateInstance<WorldKit>();
            // A fresh plan is generated on each run and serialized into a TextAsset. Awake parses
            // that same text back to find the first island, so both see one plan.
            kit.Plan = new TextAsset(JsonUtility.ToJson(WorldPlan.Generate())) { name = "World Plan" };
            // One biome entry per name in WorldPlan.Biomes, each with an empty IsleKit and the
            // blank ground material.
            kit.Biomes = WorldPlan.Biomes.Select(b => new WorldKit.Biome { Name = b, Kit = new IsleKit(), Ground = _blank }).ToArray();
            // Three wall kinds share the same fog density and colour, but each gets its own new
            // VolumeProfile.
            kit.Walls = new[] { "Wind", "Storm", "Sand" }.Select(k => new WorldKit.WallLook
            {
                Kind = k, Face = _blank, Inner = _blank, Fog = ScriptableObject.CreateInstance<VolumeProfile>(),
                FogDensity = 0.035f, FogColour = new Color(0.66f, 0.72f, 0.78f),
            }).ToArray();
            kit.Lightning = _blank;
            return kit;
        }

        /// <summary>The Sloop's saved design, shipped in the game's assembly.</summary>
        private static TextAsset Sloop()
        {
            // GetManifestResourceStream returns null when no resource has exactly the name
            // Sloop.json, and the StreamReader constructor then throws ArgumentNullException.
            using var reader = new StreamReader(typeof(PrinodexScene).Assembly.GetManifestResourceStream("Sloop.json"));
            return new TextAsset(reader.ReadToEnd()) { name = "Sloop" };
        }

        /// <summary>The player, with its body: a figure whose limbs are swung by hand, dressed by its look.</summary>
        private NetworkObject PlayerPrefab()
        {
            var player = Prefab("Player", typeof(CharacterController), typeof(PlayerMover), typeof(PlayerInventory), typeof(PlayerVitals),
                typeof(PlayerHud), typeof(PlayerSaving), typeof(PlayerLogout), typeof(PlayerCrafting), typeof(CraftingPanel),
                typeof(InventoryPanel), typeof(MachinePanel), typeof(KnowledgePanel), typeof(PlayerKnowledge), typeof(PlayerSkills),
                typeof(PlayerChat), typeof(AdminPanel), typeof(EscapeMenu), typeof(PlayerPlacing), typeof(PlayerUse), typeof(PlayerWeapon),
                typeof(PlayerChart), typeof(PlayerAppearance), typeof(PlayerShimmer), typeof(LagTarget), typeof(ShipRepairing));
            player.gameObject.layer = Layers.Player;
            // The player keeps the near range but, unlike most templates, is also shown to admins.
            Sight(player, WithinSight.Near, true);
            var controller = player.GetComponent<CharacterController>();
            controller.height = 2.1f;
            controller.radius = 0.4f;
            // The player's LagTarget gets no offset, whereas Creature raises the offset by half
            // the height.
            player.GetComponent<LagTarget>().Configure(0.45f, 2.1f, Vector3.zero);

            // The Graphics child, at the root's origin, is both the mover's _graphics and the
            // parent of every body part below.
            var body = Child(player.transform, "Graphics", Vector3.zero);
            Set(player.GetComponent<PlayerMover>(), "_graphics", body);
            body.gameObject.AddComponent<PlayerFigure>().Configure(Child(body, "Hips", new Vector3(0f, -0.1f, 0f)),
                Child(body, "Leg Left", new Vector3(-0.12f, -0.15f, 0f)), Child(body, "Leg Right", new Vector3(0.12f, -0.15f, 0f)),
                Child(body, "Arm Left", new Vector3(-0.3f, 0.45f, 0f)), Child(body, "Arm Right", new Vector3(0.3f, 0.45f, 0f)),
                Child(body, "Head", new Vector3(0f, 0.75f, 0f)), Child(body, "Scarf Tail", new Vector3(0f, 0.5f, -0.15f)));
            // One empty array is passed for all five material arguments of the look.
            var none = new Material[0];
            body.gameObject.AddComponent<PlayerLook>().Configure(Body(body, "Male"), Body(body, "Female"),
                Child(body, "Beard", new Vector3(0f, 0.7f, 0.1f)).gameObject, new Transform[0], none, none, none, none, none);
            body.gameObject.AddComponent<PlayerBodyShape>();
            body.gameObject.AddComponent<PlayerBlink>();
            body.gameObject.AddComponent<PlayerMouth>();
            return player;
        }

        private NetworkObject Creature<T>(float radius, float height) where T : Creature
        {
            // Each creature template is named after its type and carries a NetworkTransform so its
            // motion is replicated.
            var creature = Prefab(typeof(T).Name, typeof(T), typeof(LagTarget), typeof(NetworkTransform));
            creature.GetComponent<LagTarget>().Configure(radius, height, Vector3.up * (height * 0.5f));
            return creature;
        }

        private NetworkObject Chest(string name, Loot.Chest kind, int width, int height)
        {
            var chest = Prefab(name, typeof(LootChest));
            Set(chest.GetComponent<LootChest>(), "_kind", kind);
            // Chests are always made public (open is true); crates, set up through Crate, are
            // always private.
            Container(chest, name, width, height, true);
            return chest;
        }

        private NetworkObject Crate(string name, StationLooks.Kind look, string title, int width, int height, params Type[] more)
        {
            // The item id is inferred from the arguments: the Locker look gives Locker, any extra
            // component gives CrewChest, and anything else gives Crate. So "Crew Chest", which
            // passes typeof(CrewChest), becomes Items.CrewChest.
            var item = look == StationLooks.Kind.Locker ? Items.Locker : more.Length > 0 ? Items.CrewChest : Items.Crate;
            var crate = Piece(name, item, new[] { typeof(ItemContainer), typeof(CrateLook), typeof(ShipCargo) }.Concat(more).ToArray());
            Set(crate.GetComponent<CrateLook>(), "_kind", look);
            Container(crate, title, width, height, false);
            return crate;
        }

        /// <summary>A thing placed from an item, that is picked up as that item again.</summary>
        private NetworkObject Piece(string name, string item, params Type[] components)
        {
            // Placed and BoxCollider come first, so every piece has both no matter which
            // components the caller passes.
            var piece = Prefab(name, new[] { typeof(Placed), typeof(BoxCollider) }.Concat(components).ToArray());
            Set(piece.GetComponent<Placed>(), "_item", item);
            // The collider's centre is raised half a unit, so a default unit box sits on the
            // object's origin instead of straddling it.
            piece.GetComponent<BoxCollider>().center = Vector3.up * 0.5f;
            return piece;
        }

        private static PlacedWorld.Entry Entry(string item, NetworkObject prefab) => new PlacedWorld.Entry { Item = item, Prefab = prefab };

        private static void Container(NetworkObject holder, string title, int width, int height, bool open)
        {
            // Four chained Set calls on the same ItemContainer, so a missing component or field
            // throws at the first Set that fails.
            Set(Set(Set(Set(holder.GetComponent<ItemContainer>(), "_title", title), "_width", width), "_height", height), "_public", open);
        }

        private static GameObject Station(string name)
        {
            var station = Templates.Prefab(name);
            station.AddComponent<RecyclingStation>();
            return station;
        }

        /// <summary>An inactive template with a NetworkObject and these components, spawnable by the manager.</summary>
        private NetworkObject Prefab(string name, params Type[] components)
        {
            var go = Templates.Prefab(name);
            var nob = go.AddComponent<NetworkObject>();
            foreach (var type in components) go.AddComponent(type);
            // Each template built here is registered once. A template made outside this method is
            // not spawnable by the manager.
            _manager.SpawnablePrefabs.AddObject(nob);
            // Every template starts near and hidden from admins; Sight can be called again
            // afterwards to replace this.
            Sight(nob, WithinSight.Near, false);
            return nob;
        }

        /// <summary>Shown to a client while one of its objects is within range, or, if allowed, to admins.</summary>
        private static void Sight(NetworkObject prefab, float range, bool admins)
        {
            var sight = ScriptableObject.CreateInstance<WithinSight>();
            sight.Configure(range, admins);
            var observer = prefab.GetComponent<NetworkObserver>();
            // Reuses an existing observer, since NetworkObserver is DisallowMultipleComponent and
            // a second one could not be added.
            if (observer == null) observer = prefab.gameObject.AddComponent<NetworkObserver>();
            // The new list replaces any conditions already there, which is why a later Sight call
            // overrides an earlier one.
            Set(observer, "_observerConditions", new List<ObserverCondition> { sight });
        }

        /// <summary>A network object of the scene, spawned when the server starts.</summary>
        private static T SceneObject<T>() where T : NetworkBehaviour
        {
            var go = new GameObject(typeof(T).Name);
            go.AddComponent<NetworkObject>();
            // The object is active at creation, so its NetworkObject and T wake immediately,
            // before the network object is activated.
            return go.AddComponent<T>();
        }

        private static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>One sex's body on the figure, which the look shows or hides: its outfits and hair styles to switch between.</summary>
        private static PlayerLook.Body Body(Transform figure, string name)
        {
            // The root is the part the look shows or hides. Under it sits one child per outfit
            // name at the root, and one per hair style 0.85 up.
            var root = Child(figure, name, Vector3.zero);
            return new PlayerLook.Body
            {
                Root = root.gameObject,
                Outfits = CharacterLook.OutfitNames.Select(o => Child(root, o, Vector3.zero).gameObject).ToArray(),
                Hair = CharacterLook.HairStyleNames.Select(h => Child(root, h, new Vector3(0f, 0.85f, 0f)).gameObject).ToArray(),
            };
        }

        private static Transform Child(Transform parent, string name, Vector3 at)
        {
            var child = new GameObject(name).transform;
            // Passing false keeps local values unchanged, so localPosition is relative to the
            // parent.
            child.SetParent(parent, false);
            child.localPosition = at;
            return child;
        }

        /// <summary>Blank placeholders in a component's material slots.</summary>
        private void Blank(Component component, params string[] fields)
        {
            foreach (var field in fields) Set(component, field, _blank);
        }

        /// <summary>Sets a serialized field by name, as Unity's scene loading does.</summary>
        private static T Set<T>(T component, string field, object value) where T : Component
        {
            // Walks up the base types because, with DeclaredOnly, GetField sees only the fields a
            // type declares itself, and a private field of a base class is found only on that
            // class. The most-derived declaration of a name is the one set.
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var info = type.GetField(field, declared);
                if (info == null) continue;
                // SetValue throws ArgumentException if the value cannot be assigned to the field's
                // type.
                info.SetValue(component, value);
                return component;
            }
            throw new MissingFieldException(component.GetType().Name, field);
        }
    }
}
