// Stand-in for Unity's engine (UnityEngine): Animator, avatars, humanoid bones and Cloth as data holders.
// Nothing is animated or simulated. An Animator remembers its parameters, the state last played on each layer,
// layer weights, IK goals and body pose; a humanoid avatar built by AvatarBuilder maps human bones to the rig's
// transforms by name, which GetBoneTransform finds. Runtime state is per instance (a copy starts fresh, as in Unity).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone,
    }

    public enum AvatarIKGoal
    {
        LeftFoot = 0,
        RightFoot = 1,
        LeftHand = 2,
        RightHand = 3,
    }

    public enum AvatarIKHint
    {
        LeftKnee = 0,
        RightKnee = 1,
        LeftElbow = 2,
        RightElbow = 3,
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public partial struct AnimatorStateInfo
    {
        internal int hash;

        public bool IsName(string name) => hash != 0 && Animator.StringToHash(name) == hash;
    }

    public partial class RuntimeAnimatorController : Object
    {
    }

    public partial class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> Bones = new Dictionary<HumanBodyBones, string>();

        public bool isHuman { get; internal set; }
    }

    public partial struct HumanLimit
    {
        public bool useDefaultValues { get; set; }
    }

    public partial struct HumanBone
    {
        public string humanName { get; set; }
        public string boneName { get; set; }
        public HumanLimit limit;
    }

    public partial struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public partial struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist;
        public float lowerArmTwist;
        public float upperLegTwist;
        public float lowerLegTwist;
        public float armStretch;
        public float legStretch;
        public float feetSpacing;
        public bool hasTranslationDoF;
    }

    public static partial class AvatarBuilder
    {
        // Human names are matched to HumanBodyBones ignoring spaces ("Left Thumb Proximal" -> LeftThumbProximal).
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            // The skeleton poses, twist, stretch and limit settings are ignored here. Any bone
            // listed is accepted. Unity's builder checks the description and can return an avatar
            // whose isValid is false.
            var avatar = new Avatar { isHuman = true };
            foreach (var bone in humanDescription.human ?? System.Array.Empty<HumanBone>())
                if (bone.humanName != null && System.Enum.TryParse(bone.humanName.Replace(" ", ""), out HumanBodyBones id) && id != HumanBodyBones.LastBone)
                    avatar.Bones[id] = bone.boneName;
            return avatar;
        }
    }

    public partial class Animator : Behaviour
    {
        private sealed class Parameter
        {
            public AnimatorControllerParameterType Type;
            public float Value;
        }

        private sealed class State
        {
            public readonly Dictionary<int, Parameter> Parameters = new Dictionary<int, Parameter>();
            public readonly Dictionary<int, int> Playing = new Dictionary<int, int>();
            public readonly Dictionary<int, float> LayerWeights = new Dictionary<int, float>();
            public readonly Dictionary<AvatarIKGoal, (Vector3 Position, Quaternion Rotation, float PositionWeight, float RotationWeight)> Goals = new();
            public readonly Dictionary<AvatarIKHint, (Vector3 Position, float Weight)> Hints = new();
            public readonly Dictionary<HumanBodyBones, Transform> Bones = new Dictionary<HumanBodyBones, Transform>();
            public Avatar BonesFor;
            public Vector3? BodyPosition;
            public Quaternion? BodyRotation;
            public Vector3 LookAt;
            public float LookAtWeight;
        }

        private static readonly ConditionalWeakTable<Animator, State> States = new ConditionalWeakTable<Animator, State>();
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

        private State S => States.GetValue(this, _ => new State());

        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                int hash = (int)h;
                lock (Names) Names[hash] = name;
                return hash;
            }
        }

        // The parameters set so far (no controller asset is read here), by name and the type they were set as.
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                foreach (var pair in S.Parameters)
                    list.Add(new AnimatorControllerParameter { name = Names.TryGetValue(pair.Key, out var n) ? n : pair.Key.ToString(), type = pair.Value.Type });
                return list.ToArray();
            }
        }

        private void Set(int id, AnimatorControllerParameterType type, float value)
        {
            if (!S.Parameters.TryGetValue(id, out var p)) S.Parameters[id] = p = new Parameter();
            p.Type = type;
            p.Value = value;
        }

        private float Get(int id) => S.Parameters.TryGetValue(id, out var p) ? p.Value : 0f;

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);

        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float now = Get(id);
            Set(id, AnimatorControllerParameterType.Float, dampTime <= 0f ? value : now + (value - now) * System.Math.Min(1f, deltaTime / dampTime));
        }

        public float GetFloat(int id) => Get(id);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Get(id) != 0f;
        public void SetInteger(int id, int value) => Set(id, AnimatorControllerParameterType.Int, value);
        public int GetInteger(int id) => (int)Get(id);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// The trigger stays set, while Unity's clears a trigger once a transition uses it.
        /// </summary>
        public void SetTrigger(int id) => Set(id, AnimatorControllerParameterType.Trigger, 1f);

        /// <summary>
        /// normalizedTime is ignored and layer -1 means layer 0. In Unity, -1 plays the first state
        /// with that name on any layer, and the change shows only after the next update.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) =>
            S.Playing[System.Math.Max(0, layer)] = StringToHash(stateName);

        /// <summary>
        /// There is no fade: the state switches at once, as in Play.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1) =>
            Play(stateName, layer);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { hash = S.Playing.TryGetValue(layerIndex, out int hash) ? hash : 0 };

        // No transitions run here, so there is never a next state.
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public void SetLayerWeight(int layerIndex, float weight) => S.LayerWeights[layerIndex] = weight;

        // Back to the defaults: parameters, states and the bone lookup are cleared.
        public void Rebind() => States.AddOrUpdate(this, new State());

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            var state = S;
            if (state.BonesFor != avatar)
            {
                state.Bones.Clear();
                state.BonesFor = avatar;
            }
            if (state.Bones.TryGetValue(humanBoneId, out var found) && found != null) return found;
            if (!avatar.Bones.TryGetValue(humanBoneId, out string boneName)) return null;
            found = Find(transform, boneName);
            if (found != null) state.Bones[humanBoneId] = found;
            return found;
        }

        private static Transform Find(Transform under, string name)
        {
            if (under.name == name) return under;
            for (int i = 0; i < under.childCount; i++)
            {
                var hit = Find(under.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }

        public Vector3 bodyPosition
        {
            // Until it is set, this gives the object's position, where Unity gives the body's
            // centre of mass.
            get => S.BodyPosition ?? transform.position;
            set => S.BodyPosition = value;
        }

        public Quaternion bodyRotation
        {
            get => S.BodyRotation ?? transform.rotation;
            set => S.BodyRotation = value;
        }

        private (Vector3 Position, Quaternion Rotation, float PositionWeight, float RotationWeight) Goal(AvatarIKGoal goal)
        {
            if (S.Goals.TryGetValue(goal, out var held)) return held;
            var bone = GetBoneTransform(goal switch
            {
                AvatarIKGoal.LeftFoot => HumanBodyBones.LeftFoot,
                AvatarIKGoal.RightFoot => HumanBodyBones.RightFoot,
                AvatarIKGoal.LeftHand => HumanBodyBones.LeftHand,
                _ => HumanBodyBones.RightHand,
            });
            return bone != null ? (bone.position, bone.rotation, 0f, 0f) : (transform.position, transform.rotation, 0f, 0f);
        }

        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { var g = Goal(goal); g.Position = goalPosition; S.Goals[goal] = g; }
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { var g = Goal(goal); g.Rotation = goalRotation; S.Goals[goal] = g; }
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { var g = Goal(goal); g.PositionWeight = value; S.Goals[goal] = g; }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { var g = Goal(goal); g.RotationWeight = value; S.Goals[goal] = g; }
        public Vector3 GetIKPosition(AvatarIKGoal goal) => Goal(goal).Position;
        public Quaternion GetIKRotation(AvatarIKGoal goal) => Goal(goal).Rotation;

        public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) =>
            S.Hints[hint] = (hintPosition, S.Hints.TryGetValue(hint, out var h) ? h.Weight : 0f);

        public void SetIKHintPositionWeight(AvatarIKHint hint, float value) =>
            S.Hints[hint] = (S.Hints.TryGetValue(hint, out var h) ? h.Position : Vector3.zero, value);

        public void SetLookAtPosition(Vector3 lookAtPosition) => S.LookAt = lookAtPosition;

        /// <summary>
        /// Only the overall weight is kept. The body, head, eyes and clamp weights are ignored,
        /// unlike Unity, where they shape the look-at.
        /// </summary>
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) =>
            S.LookAtWeight = weight;
    }

    public partial class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 externalAcceleration { get; set; }
        public Vector3 randomAcceleration { get; set; }
    }
}
