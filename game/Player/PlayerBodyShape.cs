using System.Collections.Generic;
using System.Linq;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// Bakes a <see cref="CharacterShape"/> onto a generated body.
    /// The shape's sculpt targets are applied over the original bind-pose
    /// vertices as per-vertex offsets, so none compound. The bones follow the
    /// mean offset of their joint vertices, and the limbs are straightened.
    /// The humanoid avatar is then rebuilt from the shaped skeleton.
    /// The Animator is disabled while this rewrites the rig.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class PlayerBodyShape : MonoBehaviour
    {
        public CharacterShape Shape { get; private set; } = CharacterShape.Default;

        [SerializeField] private BodyShapeData _data;
        [SerializeField] private SkinnedMeshRenderer _body;
        [SerializeField] private SkinnedMeshRenderer _drape;

        private Vector3[] _bodyBase, _drapeBase;
        private Mesh _bodyMesh, _drapeMesh;
        private Transform[] _bones;
        private int[] _byDepth;
        private (Transform t, Vector3 p, Quaternion r, Vector3 s)[] _rest;
        private bool _ready;

        /// <summary>
        /// Wires the shape data and the meshes to shape.
        /// </summary>
        public void Configure(BodyShapeData data, SkinnedMeshRenderer body, SkinnedMeshRenderer drape)
        { _data = data; _body = body; _drape = drape; }

        private void Awake() => EnsureReady();

        private void EnsureReady()
        {
            // Needs the shape data and the body; the drape is optional.
            if (_ready || _data == null || _body == null) return;
            _ready = true;
            _bodyMesh = Instantiate(_body.sharedMesh);
            // Every Apply starts from these vertices, captured once, so shapes never accumulate.
            _bodyBase = _bodyMesh.vertices;
            _body.sharedMesh = _bodyMesh;   // instance, so shaping never edits the asset
            if (_drape != null)
            {
                _drapeMesh = Instantiate(_drape.sharedMesh);
                _drapeBase = _drapeMesh.vertices;
                _drape.sharedMesh = _drapeMesh;
            }
            // The drape gets the same bind matrices, so its bone list must match the body's, index
            // for index.
            _bones = _body.bones;
            // Parents before children - the skeleton relaxation reads parent
            // results while writing children's.
            int Depth(Transform t) { int d = 0; for (; t != null && t != transform; t = t.parent) d++; return d; }
            // Parents move their children, so bones are placed parents first. Ties keep index
            // order because OrderBy is stable.
            _byDepth = System.Linq.Enumerable.Range(0, _bones.Length).OrderBy(i => Depth(_bones[i])).ToArray();
            // The root is excluded; the pose is restored from this list before each shaping.
            _rest = GetComponentsInChildren<Transform>(true).Where(t => t != transform)
                .Select(t => (t, t.localPosition, t.localRotation, t.localScale)).ToArray();
        }

        public void Apply(CharacterShape shape)
        {
            EnsureReady();
            if (!_ready) return;   // nothing to shape yet - the builder calls again once it exists
            Shape = shape;
            var baseShape = CharacterShape.Default;

            // 1. Sculpt offsets - the difference from the default shape, so any
            //    combination of targets adds cleanly over the original mesh.
            //    Every body vertex reads up to three weighted sources.
            var offsets = new Vector3[_data.SourceCount];
            foreach (var target in _data.Targets)
            {
                // Weights are relative to the default shape, so Default gives zero offset
                // everywhere.
                float w = shape.TargetWeight(target.Name) - baseShape.TargetWeight(target.Name);
                if (Mathf.Abs(w) < 1e-4f) continue;
                // With no index list, entry i addresses source i directly.
                bool dense = target.Indices == null || target.Indices.Length == 0;
                // Offsets are half-float triples, one per entry.
                int n = target.Offsets.Length / 3;
                for (int i = 0; i < n; i++)
                {
                    int s = dense ? i : target.Indices[i];
                    offsets[s] += w * new Vector3(
                        Mathf.HalfToFloat(target.Offsets[3 * i]),
                        Mathf.HalfToFloat(target.Offsets[3 * i + 1]),
                        Mathf.HalfToFloat(target.Offsets[3 * i + 2]));
                }
            }
            var bodyVerts = new Vector3[_bodyBase.Length];
            float floor = float.MaxValue;
            for (int v = 0; v < bodyVerts.Length; v++)
            {
                Vector3 p = _bodyBase[v];
                for (int k = 0; k < 3; k++)
                {
                    int r = _data.BodyRefs[3 * v + k];
                    // A negative ref marks an unused slot of the three.
                    if (r >= 0) p += offsets[r] * _data.BodyWeights[3 * v + k];
                }
                bodyVerts[v] = p;
                floor = Mathf.Min(floor, p.y);
            }
            // The feet stay planted by lifting the shaped body so its lowest
            // point rests on the bind pose's floor.
            float restFloor = _bodyBase.Min(v => v.y);
            // If shaping lowers the lowest vertex by 0.02 m, the lift is +0.02 m.
            var lift = new Vector3(0, restFloor - floor, 0);
            for (int v = 0; v < bodyVerts.Length; v++) bodyVerts[v] += lift;

            var animator = GetComponent<Animator>();
            bool wasEnabled = animator.enabled;
            // Without this the Animator would overwrite the bones mid-rewrite.
            animator.enabled = false;   // we own the pose until we hand the rig back

            // 2. Bones move from their rest position by the mean offset of
            //    their joint vertices, plus the same lift as the skin.
            foreach (var (t, p, r, s) in _rest) t.SetLocalPositionAndRotation(p, r);
            // Captured before any bone moves, since moving a parent moves its children's world
            // positions.
            var restBone = _bones.Select(b => b.position).ToArray();
            foreach (int b in _byDepth)
            {
                int a = _data.JointStart[b], z = _data.JointStart[b + 1];
                var c = Vector3.zero;
                for (int i = a; i < z; i++) c += offsets[_data.JointVerts[i]];
                // A bone with no joint vertices gets only the lift.
                if (z > a) c /= z - a;
                // The offsets are in the root's space, so the move is done there and turned back
                // to world.
                _bones[b].position = transform.TransformPoint(
                    transform.InverseTransformPoint(restBone[b]) + c + lift);
            }
            StraightenLimbs();

            // 3. Write the shaped surfaces, skinned with the new skeleton's own
            //    bind matrices.
            var binds = _bones.Select(b => b.worldToLocalMatrix * transform.localToWorldMatrix).ToArray();
            _bodyMesh.vertices = bodyVerts;
            _bodyMesh.bindposes = binds;
            _bodyMesh.RecalculateNormals();
            _bodyMesh.RecalculateBounds();
            if (_drapeMesh != null)
            {
                // The drape moves with the sculpt offset of the source it is
                // tied to - translation only.
                var drapeVerts = new Vector3[_drapeBase.Length];
                for (int v = 0; v < drapeVerts.Length; v++)
                    drapeVerts[v] = _drapeBase[v] + (_data.DrapeRefs[v] >= 0 ? offsets[_data.DrapeRefs[v]] : Vector3.zero) + lift;
                _drapeMesh.vertices = drapeVerts;
                _drapeMesh.bindposes = binds;
                _drapeMesh.RecalculateNormals();
                _drapeMesh.RecalculateBounds();
                // Restart the cloth so it settles onto the body as it stands now.
                var cloth = _drape.GetComponent<Cloth>();
                // The toggle restarts the simulation from the new mesh.
                if (cloth != null && cloth.enabled) { cloth.enabled = false; cloth.enabled = true; }
            }

            // 4. Rebuild the avatar from the shaped skeleton. Rebind resets the
            //    controller's parameters, so their values are carried across.
            var saved = animator.runtimeAnimatorController != null
                ? animator.parameters.Where(p => p.type != AnimatorControllerParameterType.Trigger)
                    .Select(p => (p, f: p.type == AnimatorControllerParameterType.Float ? animator.GetFloat(p.nameHash) : 0f,
                        b: p.type == AnimatorControllerParameterType.Bool && animator.GetBool(p.nameHash),
                        i: p.type == AnimatorControllerParameterType.Int ? animator.GetInteger(p.nameHash) : 0)).ToArray()
                : System.Array.Empty<(AnimatorControllerParameter p, float f, bool b, int i)>();
            // Built from the shaped, straightened pose as it stands now.
            animator.avatar = BuildAvatar();
            animator.Rebind();
            foreach (var (p, f, b, i) in saved)
            {
                if (p.type == AnimatorControllerParameterType.Float) animator.SetFloat(p.nameHash, f);
                else if (p.type == AnimatorControllerParameterType.Bool) animator.SetBool(p.nameHash, b);
                else if (p.type == AnimatorControllerParameterType.Int) animator.SetInteger(p.nameHash, i);
            }

            // The previous state comes back, so a disabled Animator stays disabled.
            animator.enabled = wasEnabled;
        }

        /// <summary>
        /// Rests the legs straight down and the arms, wrists included, straight
        /// out to their own side.
        /// </summary>
        private void StraightenLimbs()
        {
            var byName = new Dictionary<string, Transform>();
            void Aim(string bone, string towards, Vector3 direction)
            {
                // If either bone is missing, that segment is left as is.
                if (!byName.TryGetValue(bone, out var b) || !byName.TryGetValue(towards, out var end)) return;
                var span = end.position - b.position;
                if (span.sqrMagnitude > 1e-8f)
                    b.rotation = Quaternion.FromToRotation(span.normalized, transform.TransformDirection(direction)) * b.rotation;
            }
            foreach (var b in _bones) byName[b.name] = b;
            foreach (var s in new[] { "L", "R" })
            {
                // Without its upper arm, a side is skipped entirely, legs included.
                if (!byName.TryGetValue("upperarm01." + s, out var upperArm)) continue;
                // The arm points out along root x on whichever side its upper arm sits.
                var side = new Vector3(Mathf.Sign(transform.InverseTransformPoint(upperArm.position).x), 0, 0);
                // Upper segments first, since turning one moves the next segment's end.
                Aim("upperleg01." + s, "lowerleg01." + s, Vector3.down);
                Aim("lowerleg01." + s, "foot." + s, Vector3.down);
                Aim("upperarm01." + s, "lowerarm01." + s, side);
                Aim("lowerarm01." + s, "wrist." + s, side);
                Aim("wrist." + s, "finger3-1." + s, side);
            }
        }

        /// <summary>
        /// Humanoid over the generated skeleton, mapping each human bone name
        /// to its bone by role. The skeleton is read from the current pose,
        /// with the root at identity.
        /// </summary>
        private Avatar BuildAvatar()
        {
            var desc = new HumanDescription
            {
                human = _data.HumanNames.Select((n, i) => new HumanBone { humanName = n, boneName = _data.HumanBones[i], limit = new HumanLimit { useDefaultValues = true } }).ToArray(),
                skeleton = GetComponentsInChildren<Transform>(true).Select(t => t == transform
                    ? new SkeletonBone { name = t.name, position = Vector3.zero, rotation = Quaternion.identity, scale = Vector3.one }
                    : new SkeletonBone { name = t.name, position = t.localPosition, rotation = t.localRotation, scale = t.localScale }).ToArray(),
                upperArmTwist = 0.5f, lowerArmTwist = 0.5f, upperLegTwist = 0.5f, lowerLegTwist = 0.5f,
                armStretch = 0.05f, legStretch = 0.05f, feetSpacing = 0f, hasTranslationDoF = false,
            };
            var avatar = AvatarBuilder.BuildHumanAvatar(gameObject, desc);
            avatar.name = "Shaped Avatar";
            return avatar;
        }
    }
}
