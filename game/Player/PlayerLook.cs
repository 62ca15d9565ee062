using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// Dresses the player's avatar as the character they made (Core.CharacterLook): their outfit,
    /// hair, skin tone, and beard. Components call <see cref="Apply"/> whenever that changes, and the
    /// body's own mesh is swapped for the one made for the outfit.
    ///
    /// There are two bodies, one per sex, under one rig, and two clothing sets to match. The body
    /// shown is whichever matches the look's sex, and the other one is switched off, not destroyed,
    /// so changing sex is showing a set rather than building one. Each body can have its own bone
    /// offset baked against the same rig.
    ///
    /// Skin, lids and hair are recoloured on copies of their materials; outfit parts are swapped
    /// for whole palettes.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class PlayerLook : MonoBehaviour
    {
        /// <summary>What one body needs to be dressed as: the mesh to put on for each outfit, the
        /// renderer that is skin, a set of complete outfits to switch between, a hood for when it is
        /// up, the hair variants to switch between, and how to get from its rest pose to the rig the
        /// animations use.</summary>
        [System.Serializable]
        public sealed class Body
        {
            /// <summary>
            /// Left null, this body's own renderers are never switched off when the other body is
            /// worn.
            /// </summary>
            public GameObject Root;
            public SkinnedMeshRenderer Skin;
            /// <summary>
            /// Indexed by outfit; a short array or a null entry leaves the skin mesh as it was for
            /// that outfit.
            /// </summary>
            public Mesh[]              Covered;
            public GameObject[]        Outfits;
            public GameObject          Hood;
            public GameObject[]        Hair;
            public GameObject          Lids;
            public Avatar              Avatar;       // left as is when null
            /// <summary>
            /// Rotations is read at the same indices, so it needs at least as many entries as
            /// Positions.
            /// </summary>
            public Vector3[]           Positions;    // used only when there is one per bone
            public Quaternion[]        Rotations;
        }

        [SerializeField] private Body _male   = new Body();
        [SerializeField] private Body _female = new Body();
        [SerializeField] private GameObject _beard;
        [SerializeField] private Transform[] _bones;

        /// <summary>Shade the lids take over the skin tone.</summary>
        public static readonly Color LidShade = new Color(0.72f, 0.66f, 0.62f, 1f);

        // Which materials are skin, so the tone reaches the hands and head as well as the clothes,
        // and which set is hair. Listed by hand, because nothing else says.
        [SerializeField] private Material[] _skinMaterials;
        [SerializeField] private Material[] _hairMaterials;
        [SerializeField] private Material[] _lidMaterials;

        // The outfit's parts aren't tinted: each is swapped for a whole palette instead. The palettes
        // are kept in pairs, one per colourway, in the same order as the outfit slots.
        [SerializeField] private Material[] _outfitMaterials;

        /// <summary>Which of the outfit's materials are swapped for a palette; slot i takes its
        /// palette from the pair at 2i.</summary>
        [SerializeField] private Material[] _outfitSlots;

        /// <summary>
        /// One copy per source material, reused by every later Apply and by every renderer sharing
        /// that source; destroyed in OnDestroy.
        /// </summary>
        private readonly Dictionary<Material, Material> _tinted = new Dictionary<Material, Material>();
        private Animator _animator;
        /// <summary>
        /// Renderers under the avatar after Awake are not in this list and are never recoloured.
        /// </summary>
        private (Renderer renderer, Material[] original)[] _renderers;
        private bool _wornFemale;
        private bool _started;

        public Core.CharacterLook Look { get; private set; }

        /// <summary>Set by the spawner, before anything else asks for a look.</summary>
        public void Configure(Body male, Body female, GameObject beard, Transform[] bones,
                              Material[] skin, Material[] lids, Material[] hair,
                              Material[] outfits, Material[] outfitSlots)
        {
            _male = male; _female = female; _beard = beard; _bones = bones;
            _skinMaterials = skin; _lidMaterials = lids; _hairMaterials = hair;
            _outfitMaterials = outfits; _outfitSlots = outfitSlots;
        }

        private void Awake()
        {
            _animator = GetComponent<Animator>();
            // Remember what each renderer is meant to be made of, so putting one on again doesn't
            // build another set of copies of itself.
            var list = new List<(Renderer, Material[])>();
            // Inactive children are included so the hidden body's renderers are captured too.
            foreach (var rend in GetComponentsInChildren<Renderer>(true))
                list.Add((rend, rend.sharedMaterials));
            _renderers = list.ToArray();
        }

        /// <summary>Dress (or undress) the avatar as this look.</summary>
        public void Apply(Core.CharacterLook look)
        {
            // Apply can arrive before Awake has run, and the animator and renderer list are needed
            // below.
            if (_animator == null) Awake();
            // The tone and colour indices below are read with no further range check.
            look = look.Clamped();
            Look = look;

            var worn   = look.Female ? _female : _male;
            var other  = look.Female ? _male   : _female;

            // Set the pose and the rig only when the body changes. The offsets are absolute, and the
            // avatar is only written when it isn't already that avatar.
            if (!_started || look.Female != _wornFemale)
            {
                _started = true;
                _wornFemale = look.Female;

                // Rotation too, because a fitted mesh's bone has to turn as well as move to stay
                // with the vertices it carries.
                if (_bones != null && worn.Positions != null && worn.Positions.Length == _bones.Length)
                    for (var i = 0; i < _bones.Length; i++)
                        if (_bones[i] != null)
                            _bones[i].SetLocalPositionAndRotation(worn.Positions[i], worn.Rotations[i]);

                if (worn.Avatar != null && _animator.avatar != worn.Avatar)
                    _animator.avatar = worn.Avatar;

                // A change of body moves the rig the arm was measured against, so re-measure it.
                foreach (var ik in GetComponentsInChildren<GrappleArmIK>(true))
                    ik.Remeasure();
            }

            // An outfit of -1 turns off the root, lids, every outfit, the hood and all hair of the
            // unworn body.
            Show(other, -1, false, -1);

            // The hood is only worn with the first outfit, and takes the place of the hair while up.
            bool hood = look.Hood && look.Outfit == 0 && worn.Hood != null;
            // A hair index of -1 matches no variant, so every hair object is off while the hood is
            // up.
            Show(worn, look.Outfit, hood, hood ? -1 : look.HairStyle);

            // Swap in the body mesh made for this outfit, where there is one.
            if (worn.Skin != null && worn.Covered != null
                && look.Outfit < worn.Covered.Length && worn.Covered[look.Outfit] != null)
                worn.Skin.sharedMesh = worn.Covered[look.Outfit];

            // The beard is never shown on the female body, whatever the look asks.
            if (_beard != null) _beard.SetActive(look.Beard && !look.Female);

            // Clone and recolour rather than writing to the shared material, which every avatar
            // in the world would then inherit.
            Color skin = Core.CharacterLook.SkinTones[look.Skin];
            Color hair = Core.CharacterLook.HairColours[look.HairColour];

            // Each pass starts from the Awake snapshot. Tints don't compound, and the lookups
            // below match the original materials, which a renderer already holding copies
            // wouldn't.
            foreach (var (rend, original) in _renderers)
            {
                if (rend == null) continue;
                Material[] materials = (Material[])original.Clone();
                bool dirty = false;
                for (int m = 0; m < materials.Length; m++)
                {
                    var mat = materials[m];
                    if (mat == null) continue;
                    // _skinMaterials and _hairMaterials must be non-null: Array.IndexOf throws on
                    // a null array, and only the lid and outfit lists are guarded. The lists are
                    // tried in order, so a material in more than one takes the first match.
                    if (System.Array.IndexOf(_skinMaterials, mat) >= 0)
                    { materials[m] = Tinted(mat, skin); dirty = true; continue; }
                    // The lids take the skin tone, shaded.
                    if (_lidMaterials != null && System.Array.IndexOf(_lidMaterials, mat) >= 0)
                    { materials[m] = Tinted(mat, skin * LidShade); dirty = true; continue; }
                    if (System.Array.IndexOf(_hairMaterials, mat) >= 0)
                    { materials[m] = Tinted(mat, hair); dirty = true; continue; }
                    if (_outfitMaterials != null && _outfitMaterials.Length > 0)
                    {
                        // With any palettes present, _outfitSlots must also be non-null.
                        int slot = System.Array.IndexOf(_outfitSlots, mat);
                        if (slot >= 0)
                        {
                            // Slot 2 in colourway 1 reads palette 5; with six palettes, slot 3 in
                            // colourway 1 would ask for 7 and gets the last, 5.
                            materials[m] = _outfitMaterials[Mathf.Min(slot * 2 + look.Colourway,
                                _outfitMaterials.Length - 1)];
                            dirty = true;
                        }
                    }
                }
                // Renderers with nothing matched keep their shared materials untouched.
                if (dirty) rend.sharedMaterials = materials;
            }
        }

        /// <summary>Switch off one body entirely, or put one set of outfit and hair on. A sex that
        /// isn't worn is turned off outright rather than being dressed down, which is what stops
        /// the one on the other side from poking through.</summary>
        private static void Show(Body body, int outfit, bool hood, int hair)
        {
            // A non-negative outfit means this body is shown.
            if (body.Root  != null) body.Root.SetActive(outfit >= 0);
            if (body.Lids  != null) body.Lids.SetActive(outfit >= 0);
            for (int o = 0; o < (body.Outfits?.Length ?? 0); o++)
                if (body.Outfits[o] != null) body.Outfits[o].SetActive(o == outfit);
            if (body.Hood != null) body.Hood.SetActive(hood);
            for (int h = 0; h < (body.Hair?.Length ?? 0); h++)
                if (body.Hair[h] != null) body.Hair[h].SetActive(h == hair);
        }

        private Material Tinted(Material source, Color colour)
        {
            if (!_tinted.TryGetValue(source, out var m))
            {
                m = new Material(source) { name = source.name + " (look)" };
                _tinted[source] = m;
            }
            // URP's colour property.
            m.SetColor("_BaseColor", colour);
            return m;
        }

        private void OnDestroy()
        {
            // The copies belong to this component alone.
            foreach (var m in _tinted.Values) Destroy(m);
        }
    }
}
