using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// Points the casting (right) arm at the aim point while aiming, and past the
    /// anchor along the rope once hooked (at the anchor itself while abseiling),
    /// solved off the body's own armature in world space, so it holds a true line
    /// for any body and pose. The hand is held just short of the arm's length,
    /// the elbow is hinted out and down, and the weight eases in with how far
    /// forward the line points, so the arm lets go of lines behind the body.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class GrappleArmIK : MonoBehaviour
    {
        /// <summary>The cast is being aimed (held): the hand follows the look point.</summary>
        public bool Aiming;

        /// <summary>The rope is hooked: the hand reaches past the anchor along the rope.</summary>
        public bool Hooked;
        /// <summary>Abseiling down the rope: the hand points at the anchor.</summary>
        public bool Abseiling;

        /// <summary>The look point, while aiming.</summary>
        public Vector3 AimPoint;

        /// <summary>The anchor, once hooked.</summary>
        public Vector3 Anchor;

        private Animator _animator;
        private Transform _shoulder;
        private Transform _hand;

        // world-space length of the arm, measured once from the upper arm
        private float _armLength;

        /// <summary>The IK's weight, eased toward the target weight.</summary>
        private float _weight;

        private Vector3 _target;

        private const float PastTheRope = 5f;
        private const float AimRate = 12f;
        private const float RopeRate = 4f;
        private const float AbseilRate = 2f;

        private void Awake()
        {
            Remeasure();
        }

        /// <summary>Re-read the avatar and its bone distances — for when the mover
        /// wears a different mesh than the one it measured at its own Awake
        /// (the armature, the offsets and the reach all belong to the live bones).</summary>
        public void Remeasure()
        {
            // The arm length stays 0 while the avatar isn't humanoid or any of the three bones is
            // missing. That keeps OnAnimatorIK idle.
            _animator = GetComponent<Animator>();
            if (_animator != null && _animator.isHuman)
            {
                _shoulder = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                _hand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
                var elbow = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                if (_shoulder != null && elbow != null && _hand != null)
                    _armLength = Vector3.Distance(_shoulder.position, elbow.position)
                        + Vector3.Distance(elbow.position, _hand.position);
            }
        }

        private void Update()
        {
            if (_shoulder == null) return;
            Vector3 shoulder = _shoulder.position;
            // When neither aiming nor hooked, the arm eases out at 4 per second.
            float rate = Hooked ? (Abseiling ? AbseilRate : RopeRate) : (Aiming ? AimRate : 4f);
            Vector3 target = AimPoint;
            if (Hooked)
            {
                // Past the anchor along the rope, PastTheRope metres further on;
                // at the anchor itself while abseiling.
                Vector3 span = Anchor - shoulder;
                // Reaching 5 m past the anchor keeps the arm along the rope's line. It falls back
                // to the anchor when the anchor sits on the shoulder, where there is no direction.
                target = Abseiling || span.sqrMagnitude < 1e-4f ? Anchor : Anchor + span.normalized * PastTheRope;
            }
            // With the weight low the target jumps straight there; once the arm
            // is in use it eases between aim point and anchor.
            if (_weight < 0.06f) _target = target;
            else _target = Vector3.Lerp(_target, target, 1f - Mathf.Exp(-rate * Time.deltaTime));
            Vector3 toT = _target - shoulder;
            // A target within 0.1 m of the shoulder keeps the previous direction, rather than
            // normalising a near-zero vector.
            if (toT.sqrMagnitude > 0.01f) _direction = toT.normalized;
            // Full effort for anything from sideways to forward, none at 60° or more behind. A dot
            // of -0.25 gives 0.5.
            float effort = Mathf.Clamp01((Vector3.Dot(_direction, transform.forward) + 0.5f) / 0.5f);
            var target01 = (Aiming || Hooked ? 1f : 0f) * effort;
            _weight = Mathf.Lerp(_weight, target01, 1f - Mathf.Exp(-rate * Time.deltaTime));
            // Snapping to zero ends the exponential tail, so the 0.01 cutoff below turns the IK
            // off cleanly.
            if (target01 <= 0f && _weight < 0.06f) _weight = 0f; // fully released
        }

        private void OnAnimatorIK(int layer)
        {
            if (_animator == null || _shoulder == null || _armLength <= 0f || _weight < 0.01f) return;

            Vector3 shoulder = _shoulder.position;
            // just short of full reach, along the line
            Vector3 target = shoulder + _direction * (_armLength * 0.97f);

            // The elbow hint sits at mid-arm and about 0.3 m off the line, toward the body's right
            // and down, each taken square to the line.
            Vector3 hint = shoulder
                + _direction * (_armLength * 0.5f)
                + (Vector3.ProjectOnPlane(transform.right, _direction).normalized * 0.7f
                 + Vector3.ProjectOnPlane(-transform.up, _direction).normalized * 0.7f) * 0.30f;

            _animator.SetIKPositionWeight(AvatarIKGoal.RightHand, _weight);
            _animator.SetIKPosition(AvatarIKGoal.RightHand, target);
            _animator.SetIKHintPositionWeight(AvatarIKHint.RightElbow, _weight);
            _animator.SetIKHintPosition(AvatarIKHint.RightElbow, hint);
        }

        /// <summary>
        /// Forward until a target has been far enough from the shoulder to give a direction.
        /// </summary>
        private Vector3 _direction = Vector3.forward;
    }
}
