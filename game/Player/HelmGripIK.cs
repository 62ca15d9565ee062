using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// Humanoid IK for crewing a ship: both hands on a helm wheel's rim, or on a
    /// pair of grips with the legs braced straight and the head turned toward
    /// LookPoint. Out of those poses it can aim a pistol with the right hand and
    /// bring the left in as support.
    /// </summary>
    [RequireComponent(typeof(Animator))]
    public sealed class HelmGripIK : MonoBehaviour
    {
        public Transform Wheel;

        public Transform GripLeft;
        public Transform GripRight;
        public UnityEngine.Vector3 LookPoint;
        public bool Support;       // one hand at the sight
        private float _support;
        public bool Holding;       // a pistol in the right hand
        private float _holding;
        // How far the hands run from the open grip toward the tucked-in pose.
        public float Tuck;
        private const float Rim = 0.42f;   // where the thumbs wrap on the wheel
        private const float Ease = 6f;
        private Animator _animator;
        private float _weight;
        private Transform _held;       // the Wheel while mounted
        // Derived in Update() for the next OnAnimatorIK pass.
        private Transform _heldLeft;
        private Transform _heldRight;
        private bool _onGrips;
        // Where the face points, in head-local space, with nothing taking the pose.
        private UnityEngine.Vector3 _faceLocal;
        private bool _faceKnown;
        private const float SightReach = 0.5f;   // held out ahead of the eye
        private const float GripDrop = 0.1f;
        private Transform _muzzle;
        // The muzzle is looked for again at most once a second until it is found.
        private float _nextMuzzleLook;
        // The eye's and the gun's body-local places, read from the pose.
        private Vector3 _eyeLocal;
        private Vector3 _gunLocal;
        private bool _eyeKnown;
        private bool _offsetKnown;
        private bool _aimed;
        // The right hand goal's rotation with nothing taking it, the rotation last
        // set on it, and the offset from that goal to the hand bone.
        private Quaternion _animGoal = Quaternion.identity;
        private Quaternion _goalSet = Quaternion.identity;
        private Quaternion _goalToBone = Quaternion.identity;

        private void Awake()
        {
            _animator = GetComponent<Animator>();
        }

        /// <summary>
        /// Runs after the animator's pose: learns the face direction while the
        /// body is upright and unmounted, curls the fingers round the pistol,
        /// flattens the hands on the grips and turns neck and head toward LookPoint.
        /// </summary>
        private void LateUpdate()
        {
            if (_animator == null) return;

            Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
            Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);

            // The face is learned only while unmounted and upright, within about 18° of world up.
            // The slerp at 0.05 per frame smooths out animation noise.
            if (head != null && _weight < 0.01f
                && Vector3.Dot(transform.up, Vector3.up) > 0.95f)
            {
                Vector3 face = Quaternion.Inverse(head.rotation) * transform.forward;
                _faceLocal = _faceKnown
                    ? Vector3.Slerp(_faceLocal, face, 0.05f).normalized
                    : face;
                _faceKnown = true;
            }

            // LearnPistol reads the hand from the IK-adjusted pose before the fingers are curled.
            if (_holding > 0.01f) { LearnPistol(); }
            if (_holding > 0.01f) { PistolGrip(_holding); }

            if (_onGrips && _weight > 0.01f)
            {
                // Flat hands fade out as Tuck rises and disappear at Tuck 1.
                float flat = _weight * (1f - Mathf.SmoothStep(0f, 1f, Tuck));
                FlatHand(-1f, flat);
                FlatHand(1f, flat);
            }

            if (!_onGrips || _weight < 0.01f || !_faceKnown) return;

            Vector3 toLook = LookPoint - (head != null ? head.position : Vector3.zero);
            if (neck == null || head == null || toLook.sqrMagnitude < 0.01f) return;

            Quaternion.FromToRotation(head.rotation * _faceLocal, toLook.normalized)
                .ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis gives 0..360. This maps the angle to -180..180 so the clamp limits both
            // directions.
            if (angle > 180f) angle -= 360f;
            angle = Mathf.Clamp(angle, -85f, 85f) * _weight;
            // The neck takes 40% and the head 60%, applied after the neck has turned, so together
            // they cover the whole angle. For example, 50° gives 20° and 30°.
            neck.rotation = Quaternion.AngleAxis(angle * 0.4f, axis) * neck.rotation;
            head.rotation = Quaternion.AngleAxis(angle * 0.6f, axis) * head.rotation;
        }

        private void Update()
        {
            bool hasGrips = GripLeft != null && GripRight != null;
            // _held, _heldLeft and _heldRight are never cleared when their source goes null, so
            // the weight can ease down to 0 against the last targets. The wheel takes precedence
            // when both are set.
            if (Wheel != null) { _held = Wheel; _onGrips = false; }
            else if (hasGrips) { _heldLeft = GripLeft; _heldRight = GripRight; _onGrips = true; }
            // The step is 6 per second, so mounting or dismounting takes about 0.17 s. Support and
            // holding step 8 per second, about 0.125 s, and only rise while neither wheel nor
            // grips are set.
            _weight = Mathf.MoveTowards(_weight,
                Wheel != null || hasGrips ? 1f : 0f,
                Ease * Time.deltaTime);
            _support = Mathf.MoveTowards(_support,
                Support && Wheel == null && !hasGrips ? 1f : 0f, 8f * Time.deltaTime);
            _holding = Mathf.MoveTowards(_holding,
                Holding && Wheel == null && !hasGrips ? 1f : 0f, 8f * Time.deltaTime);
        }

        private void OnAnimatorIK(int layer)
        {
            if (_animator == null) return;

            if (_holding > 0.01f)
            {
                // This must be read before AimHand calls SetIKRotation in this pass, so _animGoal
                // stays the animation's own rotation.
                _animGoal = _animator.GetIKRotation(AvatarIKGoal.RightHand);
            }

            // Reset every pass. It is set only when AimHand actually drives the rotation, and
            // LearnPistol uses it to pick which rotation the bone offset is measured against.
            _aimed = false;
            if (_support > 0.01f)
            {
                Vector3 right = AimHand();
                SupportHand(right);
            }

            // During a blend the support goals may already be set, but the mounted goals set below
            // are written later and take effect.
            if (_weight < 0.01f) return;

            if (_onGrips)
            {
                if (_heldLeft != null && _heldRight != null)
                {
                    Arm(AvatarIKGoal.LeftHand, AvatarIKHint.LeftElbow, -1f);
                    Arm(AvatarIKGoal.RightHand, AvatarIKHint.RightElbow, 1f);
                    Straight(AvatarIKGoal.LeftFoot, AvatarIKHint.LeftKnee, -1f);
                    Straight(AvatarIKGoal.RightFoot, AvatarIKHint.RightKnee, 1f);
                }
                return;
            }

            if (_held == null) return;

            // The hands go at mirrored angles either side of the wheel's local y axis. At 30° the
            // rim point is (0.364, 0.21, -0.05) in wheel space.
            Grip(AvatarIKGoal.LeftHand, AvatarIKHint.LeftElbow, 150f, -1f);
            Grip(AvatarIKGoal.RightHand, AvatarIKHint.RightElbow, 30f, 1f);
        }

        /// <summary>
        /// Reaches one arm out to the side, easing toward a hand tucked down
        /// along the body as Tuck rises.
        /// </summary>
        private void Arm(AvatarIKGoal goal, AvatarIKHint hint, float side)
        {
            Transform root = transform;

            Transform upper = _animator.GetBoneTransform(side < 0 ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm);
            Transform lower = _animator.GetBoneTransform(side < 0 ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            Transform hand = _animator.GetBoneTransform(side < 0 ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            Transform hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
            Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
            if (upper == null || lower == null || hand == null || hips == null || neck == null)
                return;

            float full = Vector3.Distance(upper.position, lower.position)
                       + Vector3.Distance(lower.position, hand.position);

            Vector3 outward = root.right * side;
            Vector3 hang = (hips.position - neck.position).normalized;

            // The hand stops at 98% of arm length, just short of full reach, and the tucked pose
            // at 97%.
            Vector3 open = upper.position + outward * (full * 0.98f);
            Vector3 tucked = upper.position + hang * (full * 0.97f) + outward * 0.03f + root.forward * 0.06f;

            float tuck = Mathf.SmoothStep(0f, 1f, Tuck);
            Vector3 target = Vector3.Lerp(open, tucked, tuck);

            _animator.SetIKPositionWeight(goal, _weight);
            _animator.SetIKPosition(goal, target);
            _animator.SetIKHintPositionWeight(hint, _weight);
            // The hint sits 0.25 behind the shoulder-to-hand midpoint so the elbow bends backward.
            _animator.SetIKHintPosition(hint, Vector3.Lerp(upper.position, target, 0.5f) - root.forward * 0.25f);
        }

        /// <summary>
        /// Turns the hand so its palm lies flat along the forearm, facing the body's forward.
        /// </summary>
        private void FlatHand(float side, float amount)
        {
            if (amount < 0.01f) return;

            bool left = side < 0f;
            Transform hand = _animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand);
            Transform index = _animator.GetBoneTransform(left ? HumanBodyBones.LeftIndexProximal : HumanBodyBones.RightIndexProximal);
            Transform little = _animator.GetBoneTransform(left ? HumanBodyBones.LeftLittleProximal : HumanBodyBones.RightLittleProximal);
            Transform lower = _animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm);
            if (hand == null || index == null || little == null || lower == null) return;

            Transform root = transform;
            // along runs from the wrist to the mid-knuckles and across from little to index.
            // Together they give the hand's current frame, which is rotated onto the wanted frame
            // by the given fraction.
            Vector3 along = (index.position + little.position) * 0.5f - hand.position;
            Vector3 across = index.position - little.position;
            if (along.sqrMagnitude < 1e-6f || across.sqrMagnitude < 1e-6f) return;

            Vector3 forearm = hand.position - lower.position;
            Vector3 flat = Vector3.ProjectOnPlane(
                forearm.sqrMagnitude > 1e-6f ? forearm : root.right * side, root.forward).normalized;

            Quaternion current = Quaternion.LookRotation(along, across);
            Quaternion wanted = Quaternion.LookRotation(flat, root.up);
            hand.rotation = Quaternion.Slerp(Quaternion.identity, wanted * Quaternion.Inverse(current), amount) * hand.rotation;
        }

        /// <summary>
        /// Holds the right hand out ahead of the eye toward LookPoint and, once the
        /// gun's direction is known, turns the hand so the muzzle points there.
        /// Returns where the right hand was placed.
        /// </summary>
        private Vector3 AimHand()
        {
            Transform root = transform;
            Transform hand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            // A LookPoint of exactly zero counts as unset.
            if (hand == null || !_eyeKnown || LookPoint == Vector3.zero)
            {
                return hand != null ? hand.position : root.position;
            }

            Vector3 eye = root.TransformPoint(_eyeLocal);
            Vector3 dir = (LookPoint - eye).normalized;
            // The drop runs along the part of world up that is perpendicular to the aim, so the
            // hand sits below the sight line. If the aim is vertical, that part is zero and there
            // is no drop.
            Vector3 target = eye + dir * SightReach
                - Vector3.ProjectOnPlane(Vector3.up, dir).normalized * GripDrop
                + root.right * 0.02f;

            _animator.SetIKPositionWeight(AvatarIKGoal.RightHand, _support);
            _animator.SetIKPosition(AvatarIKGoal.RightHand, target);
            _animator.SetIKHintPositionWeight(AvatarIKHint.RightElbow, _support);
            _animator.SetIKHintPosition(AvatarIKHint.RightElbow,
                target - dir * 0.35f + Vector3.down * 0.3f + root.right * 0.25f);

            if (_gunLocal != Vector3.zero && _offsetKnown)
            {
                // _animGoal * _goalToBone * _gunLocal is where the gun would point with the goal
                // left as animated. FromToRotation turns that onto the line to LookPoint and is
                // applied on top, so the result depends on the offset learned in LateUpdate.
                Quaternion goal = Quaternion.FromToRotation(_animGoal * _goalToBone * _gunLocal, LookPoint - target) * _animGoal;
                _animator.SetIKRotationWeight(AvatarIKGoal.RightHand, _support);
                _animator.SetIKRotation(AvatarIKGoal.RightHand, goal);
                _goalSet = goal;
                _aimed = true;
            }
            return target;
        }

        /// <summary>
        /// Reads the eye's place, the gun's direction in the hand and the offset
        /// between the right hand goal and the bone from the current pose.
        /// </summary>
        private void LearnPistol()
        {
            Transform hand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            Transform head = _animator.GetBoneTransform(HumanBodyBones.Head);
            if (hand == null) return;

            Transform root = transform;
            if (head != null)
            {
                // The eye is taken as 0.08 above and 0.09 ahead of the head bone, stored in body
                // space so it follows the root.
                _eyeLocal = root.InverseTransformPoint(head.position + root.up * 0.08f + root.forward * 0.09f);
                _eyeKnown = true;
            }

            if (_muzzle == null && Time.time >= _nextMuzzleLook)
            {
                _nextMuzzleLook = Time.time + 1f;
                // If several children are named "Muzzle", the last one found wins.
                foreach (Transform child in hand.GetComponentsInChildren<Transform>(true))
                {
                    if (child.name == "Muzzle") _muzzle = child;
                }
            }

            if (_muzzle != null)
            {
                // A unit direction in hand space, so it stays valid however the hand turns.
                _gunLocal = Quaternion.Inverse(hand.rotation) * (_muzzle.position - hand.position).normalized;
            }

            // The offset is learned against the set goal only at full support: at partial weight
            // the bone blends the animation with the goal, so neither rotation alone accounts for
            // it. At partial support the earlier offset is kept.
            if (_aimed && _support > 0.99f)
            {
                _goalToBone = Quaternion.Inverse(_goalSet) * hand.rotation;
                _offsetKnown = true;
                return;
            }
            if (!_aimed)
            {
                _goalToBone = Quaternion.Inverse(_animGoal) * hand.rotation;
                _offsetKnown = true;
            }
        }

        /// <summary>
        /// Curls the right index finger round the trigger and, while supported,
        /// the thumb round the grip.
        /// </summary>
        private void PistolGrip(float amount)
        {
            Transform hand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            Transform index = _animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            Transform middle = _animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            Transform little = _animator.GetBoneTransform(HumanBodyBones.RightLittleProximal);
            if (hand == null || index == null || middle == null || little == null) return;

            Vector3 along = middle.position - hand.position;
            Vector3 across = index.position - little.position;
            Vector3 palm = Vector3.Cross(along, across);
            // Index and little in line with the middle finger give no palm normal, so nothing is
            // bent.
            if (palm.sqrMagnitude < 1e-8f) return;
            palm.Normalize();

            Bend(along, palm, amount,
                (HumanBodyBones.RightIndexProximal, 50f),
                (HumanBodyBones.RightIndexIntermediate, 55f),
                (HumanBodyBones.RightIndexDistal, 30f));

            Transform thumb = _animator.GetBoneTransform(HumanBodyBones.RightThumbProximal);
            // The thumb curls only while supported, scaled by the support weight.
            if (thumb != null && _support > 0.01f)
            {
                Bend(thumb.position - hand.position, palm, amount * _support,
                    (HumanBodyBones.RightThumbProximal, 25f),
                    (HumanBodyBones.RightThumbIntermediate, 40f),
                    (HumanBodyBones.RightThumbDistal, 35f));
            }
        }

        /// <summary>
        /// Bends each bone of a finger chain toward the palm until it reaches its curl angle.
        /// </summary>
        private void Bend(Vector3 before, Vector3 palm, float amount, params (HumanBodyBones bone, float curl)[] chain)
        {
            for (int i = 0; i < chain.Length; i++)
            {
                Transform bone = _animator.GetBoneTransform(chain[i].bone);
                // A missing bone ends the chain, leaving the rest of the finger as animated.
                if (bone == null) return;

                Transform next = i + 1 < chain.Length
                    ? _animator.GetBoneTransform(chain[i + 1].bone)
                    : bone.childCount > 0 ? bone.GetChild(0) : null;
                Vector3 dir = next != null ? next.position - bone.position : before;
                if (dir.sqrMagnitude < 1e-8f) dir = before;

                Vector3 axis = Vector3.Cross(before, palm);
                if (axis.sqrMagnitude < 1e-8f) return;
                axis.Normalize();

                float current = Vector3.SignedAngle(before, dir, axis);
                // Bends only by the shortfall and never straightens. For example, curl 50°,
                // current 20° and amount 0.5 give a 15° turn.
                float turn = Mathf.Max(0f, chain[i].curl - current) * amount;
                if (turn > 0f)
                {
                    bone.rotation = Quaternion.AngleAxis(turn, axis) * bone.rotation;
                }
                // Rotating this bone has moved the next one, so the next bone measures against its
                // new direction.
                before = next != null ? next.position - bone.position : Quaternion.AngleAxis(turn, axis) * dir;
            }
        }

        /// <summary>
        /// Brings the left hand in just beside and below the aiming right hand.
        /// </summary>
        private void SupportHand(Vector3 right)
        {
            Transform upper = _animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            if (upper == null) return;

            Transform root = transform;
            // The left hand sits 4.5 cm left of, 3.5 cm below and 2 cm behind the right hand.
            Vector3 target = right - root.right * 0.045f + Vector3.down * 0.035f - root.forward * 0.02f;
            _animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, _support);
            _animator.SetIKPosition(AvatarIKGoal.LeftHand, target);
            _animator.SetIKHintPositionWeight(AvatarIKHint.LeftElbow, _support);
            _animator.SetIKHintPosition(AvatarIKHint.LeftElbow,
                Vector3.Lerp(upper.position, target, 0.5f) + Vector3.down * 0.25f - root.right * 0.2f);
        }

        /// <summary>
        /// Stretches one leg straight down along the body.
        /// </summary>
        private void Straight(AvatarIKGoal foot, AvatarIKHint knee, float side)
        {
            Transform root = transform;
            Transform hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
            Transform neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
            Transform thigh = _animator.GetBoneTransform(side < 0f ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg);
            Transform shin = _animator.GetBoneTransform(side < 0f ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg);
            Transform ankle = _animator.GetBoneTransform(side < 0f ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot);

            Vector3 target;
            if (hips != null && neck != null && thigh != null && shin != null && ankle != null)
            {
                Vector3 down = (hips.position - neck.position).normalized;
                float length = Vector3.Distance(thigh.position, shin.position)
                             + Vector3.Distance(shin.position, ankle.position);
                // The foot is placed at 99.5% of leg length so the leg is straight but not at its
                // limit.
                target = thigh.position + down * length * 0.995f + root.right * (0.02f * side);
            }
            else
            {
                // This fallback is used when any leg bone is missing, so the goal still has a
                // target.
                target = root.position + root.right * (GripDrop * side) + root.up * GripDrop;
            }

            _animator.SetIKPositionWeight(foot, _weight);
            _animator.SetIKPosition(foot, target);
            _animator.SetIKHintPositionWeight(knee, _weight);
            _animator.SetIKHintPosition(knee,
                Vector3.Lerp(thigh != null ? thigh.position : root.position, target, 0.5f) + root.forward * 0.3f);
        }

        /// <summary>
        /// Puts one hand on the wheel's rim at the given angle, in degrees.
        /// </summary>
        private void Grip(AvatarIKGoal hand, AvatarIKHint elbow, float angle, float side)
        {
            float rad = angle * Mathf.Deg2Rad;
            Vector3 point = _held.TransformPoint(new Vector3(Mathf.Cos(rad) * Rim, Mathf.Sin(rad) * Rim, -0.05f));
            Transform root = transform;
            Vector3 hint = Vector3.Lerp(root.position + Vector3.up * 1.3f, point, 0.5f)
                + root.right * (0.25f * side) + Vector3.down * 0.25f;

            _animator.SetIKPositionWeight(hand, _weight);
            _animator.SetIKPosition(hand, point);
            _animator.SetIKHintPositionWeight(elbow, _weight);
            _animator.SetIKHintPosition(elbow, hint);
        }
    }
}
