using Prinodex.World;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The glider on the body: a flat pack on the back, two wings hinged out of
    /// it, each with a grip for the hands, and a tail fan. Opening is one motion:
    /// the wings swing out 70° and fan up 30° from folded while they scale up,
    /// and the tail fan unfurls along the back; a dive's tuck folds them back.
    /// The pose rides whichever body carries the player, applied in LateUpdate
    /// and oriented from the body's own chest-to-neck line.
    /// </summary>
    public sealed class GliderView : MonoBehaviour
    {
        private Transform _root;
        private Transform _wingLeft;
        private Transform _wingRight;
        private Transform _tail;
        private Transform _chest;
        private Transform _neck;
        private Transform _body;
        private bool _owned;
        private float _open;
        private float _tuck;
        public float Tuck => _tuck;

        // The pack on the back, placed off the body's chest bone, flat across the back.
        private const float PackY = 0.27f;       // up from the chest rig
        private const float PackZ = -0.17f;      // back from the chest rig
        private const float HingeX = 0.08f;       // the hinges, left and right

        /// <summary>The grips the hands hold, left and right.</summary>
        public UnityEngine.Transform GripLeft { get; private set; }
        public UnityEngine.Transform GripRight { get; private set; }

        public void Configure(Transform body, Transform chest, Transform neck,
            Material wood, Material woodDark, Material metal)
        {
            _body = body;
            _chest = chest;
            _neck = neck;
            // Sailcloth: the wood tinted up, so every glider reads as what it is.
            Material cloth = wood != null ? Ship.ShipParts.Tinted(wood, new Color(1.15f, 1.5f, 2.4f)) : null;
            var mats = new[] { wood, woodDark, metal, cloth };
            _root = new GameObject("Glider").transform;
            _root.SetParent(transform, false);

            // The pack rides off the chest rig's own center, so its back face meets
            // the back for any body, with no scene tuning. It's one box with a
            // plate across its back face.
            var packMesh = new LowPolyMesh(4);
            // The pack's depth is HingeX, so moving the hinges also changes how thick the pack is.
            Ship.PartMeshes.Box(packMesh, new Vector3(0f, PackY, PackZ), new Vector3(0.22f, 0.24f, HingeX), 1);
            Ship.PartMeshes.Box(packMesh, new Vector3(0f, PackY, -0.128f), new Vector3(0.24f, 0.26f, 0.01f), 2);
            // a strap across the top of the pack
            Ship.PartMeshes.Prism(packMesh,
                new Vector3(-0.10f, 0.405f, PackZ), new Vector3(0.10f, 0.405f, PackZ),
                0.032f, 0.032f, 8, 3);
            // seam ribs where the wings emerge
            foreach (float x in new[] { -HingeX, HingeX })
                Ship.PartMeshes.Disc(packMesh, new Vector3(x, 0.32f, -0.219f), Vector3.back, 0.028f, 8, 2);
            Piece("Glider Pack", packMesh, mats, _root, Vector3.zero);

            // The wings, right and left, each handing back its grip.
            _wingRight = Wing("Wing Right", 1f, mats, out Transform gripR);
            _wingLeft = Wing("Wing Left", -1f, mats, out Transform gripL);
            GripRight = gripR;
            GripLeft = gripL;

            _tail = new GameObject("Tail Fan").transform;
            _tail.SetParent(_root, false);
            _tail.localPosition = new Vector3(0f, PackY - 0.11f, -0.2f);
            var tailMesh = new LowPolyMesh(4);
            // Three ribs fanned down the back, with cloth between them.
            var ribs = new[] { new Vector3(-0.35f, -0.45f, 0f), new Vector3(0f, -0.55f, 0f), new Vector3(0.35f, -0.45f, 0f) };
            foreach (var tip in ribs)
                Ship.PartMeshes.Prism(tailMesh, Vector3.zero, tip, 0.018f, 0.014f, 5, 1);
            for (int i = 0; i + 1 < ribs.Length; i++) Sail(tailMesh, Vector3.zero, ribs[i], ribs[i + 1], 3);
            Piece("Tail Fan Mesh", tailMesh, mats, _tail, Vector3.zero);

            // Puts the glider in its closed pose at once. With _open still 0, the wings and tail
            // start hidden.
            Apply();
        }

        private Transform Wing(string name, float side, Material[] mats, out Transform grip)
        {
            var wing = new GameObject(name).transform;
            wing.SetParent(_root, false);
            // The hinge, on the pack's back face.
            wing.localPosition = new Vector3(HingeX * side, 0.32f, -0.220f);
            var mesh = new LowPolyMesh(4);
            // Three ribs fanned from the hinge out to the side, each with a knob at
            // its tip, and cloth between them.
            var ribs = new[]
            {
                (new Vector3(side, 0.35f, 0f)).normalized * 1.45f,
                (new Vector3(side, -0.05f, 0f)).normalized * 1.55f,
                (new Vector3(side, -0.45f, 0f)).normalized * 1.25f,
            };
            foreach (var tip in ribs)
            {
                Ship.PartMeshes.Prism(mesh, Vector3.zero, tip, 0.030f, 0.020f, 6, 1);
                // A fixed seed, so every wing gets the same knobs.
                mesh.Blob(tip, Vector3.one * 0.03f, new System.Random(0), 0.0f, 2);
            }
            for (int i = 0; i + 1 < ribs.Length; i++) Sail(mesh, Vector3.zero, ribs[i], ribs[i + 1], 3);
            mesh.Blob(Vector3.zero, Vector3.one * 0.07f, new System.Random(0), 0.0f, 2);

            // The grip, over the middle of the wing, where the hands hold it.
            Vector3 gripAt = ribs[0] * 0.45f + new Vector3(0f, 0f, 0.12f);
            Piece(name + " Mesh", mesh, mats, wing, Vector3.zero);
            // Parented to the wing, so the grip follows its swing and scale.
            grip = new GameObject("Grip " + (side > 0f ? "Right" : "Left")).transform;
            grip.SetParent(wing, false);
            grip.localPosition = gripAt;
            return wing;
        }

        /// <summary>
        /// A double-sided cloth panel: the triangle drawn both ways, each facing
        /// its own side.
        /// </summary>
        private static void Sail(LowPolyMesh mesh, Vector3 a, Vector3 b, Vector3 c, int submesh)
        {
            // The normal follows the winding. The second triangle is wound the other way with the
            // flipped normal, so the cloth shows from both sides.
            Vector3 back = Vector3.Cross(b - a, c - a).normalized;
            mesh.Triangle(a, b, c, submesh, back);
            mesh.Triangle(a, c, b, submesh, -back);
        }

        private static void Piece(string name, LowPolyMesh mesh, Material[] mats,
            Transform parent, Vector3 at)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = at;
            part.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh(name);
            part.AddComponent<MeshRenderer>().sharedMaterials = mats;
        }

        /// <summary>
        /// Every frame, from the mover: whether the glider is worn, how far it's
        /// open, and how far the wings are tucked for a dive.
        /// </summary>
        public void Set(bool owned, float open, float tuck = 0f)
        {
            // All inputs are clamped to 0..1. Apply's angles assume that range.
            _tuck = Mathf.Clamp01(tuck);
            _owned = owned;
            _open = Mathf.Clamp01(open);
        }

        private void LateUpdate()
        {
            if (_root == null) return;
            // The whole glider is hidden while not worn. The pose below is only worked out while
            // it is worn.
            _root.gameObject.SetActive(_owned);
            if (!_owned || _chest == null || _body == null) return;
            // the pack leans with the body: the chest-to-neck line is the
            // body's own up.
            Vector3 up = _neck != null ? _neck.position - _chest.position : Vector3.zero;
            // With no neck, or with neck and chest on top of each other, the pack simply takes the
            // body's rotation.
            Quaternion lean = up.sqrMagnitude > 1e-4f
                ? Quaternion.FromToRotation(_body.up, up) : Quaternion.identity;
            // The body's rotation, tilted so the body's up lies along chest-to-neck.
            _root.SetPositionAndRotation(_chest.position, lean * _body.rotation);
            Apply();
        }

        /// <summary>True while the wings are out.</summary>
        public bool WingsShown => _wingRight != null && _wingRight.gameObject.activeSelf;

        /// <summary>Folded into the pack, or laid open.</summary>
        private void Apply()
        {
            float t = _open;
            // Below 1% open, the wings and tail are switched off entirely. WingsShown reads this
            // state.
            bool catching = t > 0.01f;
            foreach (var p in new[] { _wingRight, _wingLeft, _tail })
                if (p.gameObject.activeSelf != catching) p.gameObject.SetActive(catching);
            // The wings swing out from the folded pose and fan up while they scale
            // up, as one motion; the tail unfurls with them. A dive's tuck folds
            // the wings back toward the body.
            float deployed = Mathf.Lerp(0.12f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.6f)));
            // A full tuck adds 90° of swing and 24° of gull. Fully open and fully tucked gives 90°
            // and 24°.
            float swingOut = Mathf.Lerp(70f, 0f, t) + _tuck * 90f; // off the folded 70°
            float gull = Mathf.Lerp(30f, 0f, t) + _tuck * 24f;  // up, off the folded 30°
            // The left wing takes the mirrored signs.
            _wingRight.localRotation = Quaternion.Euler(0, -gull, -swingOut);
            _wingLeft.localRotation = Quaternion.Euler(0, gull, swingOut);
            _wingRight.localScale = _wingLeft.localScale = Vector3.one * deployed;
            // The tail grows linearly with t, slower than the wings.
            _tail.localScale = Vector3.one * Mathf.Lerp(0.12f, 1f, t);
        }
    }
}
