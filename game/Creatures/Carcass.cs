/*
 * Turns a dead creature into a harvestable body that rots away. Before spawning, the server calls
 * SetKind. OnStartServer then copies that kind into the synced _kind, applies it locally and
 * schedules a despawn for RotSeconds later, checked on every network tick. Clients apply the kind
 * from OnStartClient and from _kind's change callback. Apply looks up the loot and label in
 * KindOf, configures the Harvestable, and then builds either the animated model or a coloured
 * lump.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using Prinodex.Combat;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// The dead, harvestable remains of a creature: kind set before spawn, configured on every peer from
    /// that one SyncVar, rotting away after two minutes.
    /// </summary>
    [RequireComponent(typeof(Harvestable))]
    public sealed class Carcass : NetworkBehaviour
    {
        /// <summary>
        /// Zero is left out on purpose, because Apply treats 0 as unset. Each kind k picks its
        /// model from _models[k - 1], so StriderKind 8 uses slot 7.
        /// </summary>
        public const byte DeerKind = 1, FoxKind = 2, GaleRayKind = 3, StagKind = 4, ThornjawKind = 5,
            HoundKind = 6, RamKind = 7, StriderKind = 8;
        private const float RotSeconds = 120f;

        /// <summary>
        /// This is read only in OnStartServer, so SetKind has no effect once the carcass is
        /// spawned.
        /// </summary>
        private byte _pendingKind;
        /// <summary>
        /// This starts at 0, so a client that receives it before the server sets it builds nothing
        /// yet.
        /// </summary>
        public readonly SyncVar<byte> _kind = new();
        /// <summary>
        /// This is only set and read on the server.
        /// </summary>
        private float _rotAt;
        /// <summary>
        /// Apply can run more than once on one peer (from OnStartServer, OnStartClient and the
        /// change callback on a host), and this guard stops a second body from being built.
        /// </summary>
        private GameObject _visual;

        /// <param name="kind">Set before the carcass is spawned, so OnStartServer picks it up.</param>
        public void SetKind(byte kind) => _pendingKind = kind;

        /// <summary>The body's label, the loot of this kind, and its made-out shape.</summary>
        private readonly struct Kind
        {
            public readonly string Label, Item, Item2, Item3;
            public readonly int Amount, Amount2, Amount3;
            public readonly Color Colour;
            public readonly Vector3 Size;

            /// <summary>
            /// The third item is optional, and only RamKind passes one.
            /// </summary>
            public Kind(string label, string item, int amount, string item2, int amount2,
                Color colour, Vector3 size, string item3 = null, int amount3 = 0)
            {
                Label = label; Item = item; Amount = amount; Item2 = item2; Amount2 = amount2;
                Item3 = item3; Amount3 = amount3; Colour = colour; Size = size;
            }
        }

        private static Kind KindOf(byte kind)
        {
            switch (kind)
            {
                case DeerKind:
                    return new Kind("deer carcass", "raw_meat", 3, "hide", 2, new Color(0.52f, 0.35f, 0.24f),
                        new Vector3(1.2f, 0.6f, 1.6f));
                case FoxKind:
                    return new Kind("fox carcass", "raw_meat", 1, "hide", 1, new Color(0.65f, 0.4f, 0.23f),
                        new Vector3(0.4f, 0.25f, 0.7f));
                case GaleRayKind:
                    return new Kind("gale-ray carcass", "hide", 2, "bone", 1, new Color(0.52f, 0.72f, 0.80f),
                        new Vector3(2.6f, 0.35f, 1.8f));
                case StagKind:
                    return new Kind("stag carcass", "venison", 4, "antler", 2, new Color(0.48f, 0.32f, 0.20f),
                        new Vector3(1.4f, 0.7f, 1.9f));
                case ThornjawKind:
                    return new Kind("thornjaw carcass", "hide", 2, "bone", 2, new Color(0.30f, 0.27f, 0.26f),
                        new Vector3(0.8f, 0.45f, 1.3f));
                case HoundKind:
                    return new Kind("hound carcass", "raw_meat", 1, "hide", 1, new Color(0.60f, 0.55f, 0.48f),
                        new Vector3(0.7f, 0.4f, 1.1f));
                case RamKind:
                    return new Kind("ram carcass", "mutton", 3, "wool", 3, new Color(0.85f, 0.80f, 0.70f),
                        new Vector3(1.1f, 0.6f, 1.4f), "horn", 1);
                case StriderKind:
                    return new Kind("strider carcass", "strider_meat", 4, "ash_hide", 2,
                        new Color(0.30f, 0.28f, 0.28f), new Vector3(1.2f, 0.7f, 1.8f));
                default:
                    // Any unrecognised kind gets a small grey lump with one raw_meat and no second
                    // item.
                    return new Kind("carcass", "raw_meat", 1, null, 0, Color.grey, Vector3.one * 0.6f);
            }
        }

        public override void Awake()
        {
            base.Awake();
            // The server skips its own change because OnStartServer already called Apply.
            _kind.OnChange += (_, kind, asServer) => { if (!asServer) Apply(kind); };
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Setting the SyncVar sends the kind to clients, while the direct Apply configures the
            // server's own Harvestable.
            _kind.Value = _pendingKind;
            Apply(_pendingKind);
            // The carcass despawns at the first tick at least 120 seconds after it starts on the
            // server.
            _rotAt = Time.time + RotSeconds;
            TimeManager.OnTick += ServerTick;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            // The check guards against TimeManager already being gone during shutdown.
            if (TimeManager != null) TimeManager.OnTick -= ServerTick;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            Apply(_kind.Value);
        }

        private void ServerTick()
        {
            // IsSpawned keeps a tick that arrives after despawning from despawning the carcass
            // again.
            if (Time.time >= _rotAt && IsSpawned) Despawn();
        }

        /// <summary>The animated model by carcass kind (1 deer, 2 fox, ...); empty slots get a lump.</summary>
        [SerializeField, Tooltip("The animated models by carcass kind (1 deer, 2 fox, ...); empty slots get a lump.")]
        private GameObject[] _models = new GameObject[0];

        private void Apply(byte kind)
        {
            if (kind == 0) return; // not initialised yet
            Kind slaughter = KindOf(kind);
            GetComponent<Harvestable>().Configure(slaughter.Item, slaughter.Amount, slaughter.Item2,
                slaughter.Amount2, 0f, slaughter.Label, slaughter.Item3, slaughter.Amount3);
            // Loot is configured even on a headless build, but no visual is made there.
            if (Application.isBatchMode || _visual != null) return;
            // Shorter arrays fall back to the lump. For example, kind 5 with three models gives 4
            // < 3, which is false, so the result is null.
            GameObject model = kind - 1 < _models.Length ? _models[kind - 1] : null;
            if (model != null)
            {
                _visual = Instantiate(model, transform, false);
                Animator animator = _visual.GetComponentInChildren<Animator>();
                if (animator != null) animator.Play("Death", 0, 0f); // it lies where it fell — do not freeze a run cycle
            }
            else
            {
                // Old-style body: a lump in the species' own colours, tipped onto its side.
                _visual = CreatureBodies.Blob(transform, "Carcass", Vector3.up * (slaughter.Size.y * 0.4f),
                    slaughter.Size, slaughter.Colour, kind * 31, 0.15f).gameObject;
                // The lump is raised by 0.4 of its height (0.28 for a strider), and seeding it
                // with kind * 31 gives every peer the same shape for that kind.
                _visual.transform.localRotation = Quaternion.Euler(0f, 0f, 12f);
            }
        }
    }
}
