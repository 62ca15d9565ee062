using UnityEngine;
using Prinodex.World;

namespace Prinodex.Ship
{
    /// <summary>
    /// Dresses the berthing cradle under a slipway. Bearers run under both keel lines, and
    /// keel blocks carry angled bolsters and braced stilts on either side. At the tail end
    /// stands a post with a spar and an iron shoe. The cradle is built once in the slipway's
    /// local frame and rebuilt when the slip changes size. Each frame it is raised so that
    /// the berthed hull's bottom meets its top. It has its own collider on the ship layer.
    /// </summary>
    public sealed class SlipwayLook : MonoBehaviour
    {
        // Depth of the cradle top below the slipway origin, in metres.
        public const float CradleTop = 2.3f;
        public const float StiltReach = 11f; // stilts reach this far down

        [SerializeField] private Material _wood;
        [SerializeField] private Material _woodDark;
        [SerializeField] private Material _metal;

        private ShipyardSlip _slip;
        private Transform _cradle;
        private float _rise; // how far the cradle is currently raised

        private const float BeamX = 1.3f; // ± the keel lines' offset from the centre line

        private void Awake()
        {
            _slip = GetComponent<ShipyardSlip>();
            // The disc is rebuilt whenever the slip changes size. OnDestroy removes this handler,
            // so the slip keeps no link to a destroyed component.
            if (_slip != null) _slip.LargeChanged += Build;
            Build();
        }

        private void OnDestroy()
        {
            if (_slip != null) _slip.LargeChanged -= Build;
        }

        private void Build()
        {
            // Destroy is deferred to the end of the frame, so the old cradle still exists beside
            // the new one until then.
            if (_cradle != null) Destroy(_cradle.gameObject);

            // Slot 3 is a tinted copy of the wood, used by the iron shoe. It stays null when no
            // wood is assigned.
            Material[] mats =
            {
                _wood, _woodDark, _metal,
                _wood != null ? ShipParts.Tinted(_wood, new Color(1.15f, 1.5f, 2.4f)) : null,
            };
            var mesh = new LowPolyMesh(mats.Length);
            // The collider mesh, built with a single material.
            var solid = new LowPolyMesh(1);
            const int Wood = 0, Dark = 1, Metal = 2;

            // Timbers go into both the drawn mesh and the collider mesh. Bands, braces, spar, shoe
            // and marker are only drawn and do not collide.
            void Timber(Vector3 centre, Vector3 size, int material)
            {
                PartMeshes.Box(mesh, centre, size, material);
                PartMeshes.Box(solid, centre, size, Wood);
            }

            var slip = _slip;
            bool large = slip != null && slip.Large;
            // Without a slip, the default build area is used and the ends fall back to -10 and 10.
            var area = slip != null ? slip.Area : BlueprintEdits.BuildArea;
            // Ends of the build area along local Z.
            float withTail = slip != null ? slip.GridToLocal(0, area.yMin).z : -10f;
            float withHead = slip != null ? slip.GridToLocal(0, area.yMax).z : 10f;
            const float BL = -CradleTop; // cradle top, local y
            float bolsterX = large ? 4.2f : 3f;     // angled bolster offset from the centre line
            float stiltX = large ? 4.9f : 3.55f;   // stilt offset from the centre line
            float deckLen = large ? 10.3f : 7.6f;

            // Bearers under each keel line, end to end.
            foreach (float x in new[] { -BeamX, BeamX })
            {
                // Each bearer's top lies at BL, and it overhangs each end of the build area by
                // half a metre.
                Timber(new Vector3(x, BL - 0.25f, (withTail + withHead) * 0.5f),
                    new Vector3(0.45f, 0.5f, withHead - withTail + 1f), Wood);
            }
            // Keel blocks, each with an angled bolster and a braced stilt on either side.
            int posts = large ? 7 : 5;
            for (int i = 0; i < posts; i++)
            {
                // Blocks run from 1 m inside each end. With ends at -10 and 10 and five blocks,
                // they sit at -9, -4.5, 0, 4.5 and 9. There are at least five blocks, so posts - 1
                // is never zero.
                float center = Mathf.Lerp(withTail + 1f, withHead - 1f, i / (float)(posts - 1));
                Timber(new Vector3(0f, BL - 0.7f, center), new Vector3(deckLen, 0.45f, 0.5f), Dark);
                foreach (float x in new[] { -1f, 1f })
                {
                    // Bolsters are added directly rather than through Timber because they are
                    // rotated. The angle is mirrored by side.
                    PartMeshes.Box(mesh, new Vector3(bolsterX * x, BL + 0.05f, center),
                        new Vector3(0.9f, 0.7f, 0.45f), Wood, Quaternion.Euler(0f, 0f, 28f * -x));
                    PartMeshes.Box(solid, new Vector3(bolsterX * x, BL + 0.05f, center),
                        new Vector3(0.9f, 0.7f, 0.45f), Wood, Quaternion.Euler(0f, 0f, 28f * -x));
                    Vector3 bottom = new Vector3(stiltX * x, 0f, center);
                    // Runs from -StiltReach up to BL - 0.9. With BL at -2.3, that is -11 to -3.2,
                    // 7.8 m long.
                    Timber(new Vector3(bottom.x, (BL - 0.9f - StiltReach) * 0.5f, center),
                        new Vector3(0.38f, StiltReach + BL - 0.9f, 0.38f), Dark); // long stilt
                    PartMeshes.Box(mesh, new Vector3(bottom.x, BL - 1.15f, center), new Vector3(0.46f, 0.12f, 0.46f), Metal); // iron bands
                    PartMeshes.Box(mesh, new Vector3(bottom.x, BL - 3.2f, center), new Vector3(0.44f, 0.1f, 0.44f), Metal);
                    // Braces join each block to the next one, so the last block has none.
                    if (i + 1 < posts)
                    {
                        float next = Mathf.Lerp(withTail + 1f, withHead - 1f, (i + 1) / (float)(posts - 1));
                        PartMeshes.Prism(mesh, new Vector3(bottom.x, BL - 1.2f, center),
                            new Vector3(bottom.x, BL - 4.4f, next), 0.09f, 0.09f, 6, Wood, true); // diagonal brace
                    }
                }
            }
            // Post past the tail end, with a cap, a spar, an iron shoe and a marker.
            float nose = withTail - 1.6f;
            // Runs from -StiltReach up to BL + 1.4, so the cap above it sits on its top. With BL
            // at -2.3, the post is 10.1 m tall.
            Timber(new Vector3(0f, (BL + 1.4f - StiltReach) * 0.5f, nose),
                new Vector3(0.6f, StiltReach + BL + 1.4f, 0.6f), Dark);
            PartMeshes.Box(mesh, new Vector3(0f, BL + 1.5f, nose), new Vector3(0.75f, 0.2f, 0.75f), Metal);
            PartMeshes.Prism(mesh, new Vector3(-0.8f, BL + 0.6f, nose), new Vector3(0.8f, BL + 0.6f, nose), 0.16f, 0.16f, 8, Dark, true); // spar
            PartMeshes.Prism(mesh, new Vector3(-0.5f, BL + 0.6f, nose), new Vector3(0.5f, BL + 0.6f, nose), 0.3f, 0.3f, 10, 3, true); // iron shoe
            PartMeshes.Box(mesh, new Vector3(0.85f, BL + 0.45f, nose), new Vector3(0.08f, 0.35f, 0.1f), Metal); // keel marker

            var go = new GameObject("Slipway Cradle");
            go.transform.SetParent(transform, false);
            // Starts at the current rise so that a rebuild does not make the cradle jump.
            go.transform.localPosition = new Vector3(0f, _rise, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh("Slipway Cradle");
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            go.AddComponent<MeshCollider>().sharedMesh = solid.ToMesh("Slipway Cradle Solid");
            go.layer = 10; // ship layer
            _cradle = go.transform;
        }

        private void LateUpdate()
        {
            var hull = _slip != null ? _slip.Berthed : null;
            var blueprint = hull != null ? hull.GetComponent<ShipBuilder>().Blueprint : null;
            // With nothing berthed, or an empty blueprint, the cradle stays where it last was.
            if (blueprint == null || blueprint.Cells.Count == 0) return;
            // Raise the cradle so its top meets the berthed hull's bottom; eased rather than snapped.
            float want = transform.InverseTransformPoint(hull.transform.position).y
                - HullMesher.BottomDepthAt(blueprint, BeamX) + CradleTop;
            // Unraised, the top rests at -CradleTop. A hull origin at 0.5 with a bottom depth of
            // 2.0 gives 0.5 - 2.0 + 2.3 = 0.8, putting the top at -1.5. At 1.5 m a second, a 3 m
            // change takes two seconds.
            _rise = Mathf.MoveTowards(_rise, want, Time.deltaTime * 1.5f);
            _cradle.localPosition = new Vector3(0f, _rise, 0f);
        }
    }
}
