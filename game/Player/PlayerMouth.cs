using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>A player's mouth opens as they talk, so chat isn't a row of closed lips.
    /// Driven by voice level, or by the phonemes of the line (PhonemeLipSync) when those are set.</summary>
    [RequireComponent(typeof(Animator))]
    public sealed class PlayerMouth : MonoBehaviour
    {
        private const float MaxOpen   = 14f;   // degrees of jaw bone rotation at full open
        private const float OpenRate  = 30f;   // how fast it opens
        private const float CloseRate = 18f;   // and settles shut

        /// <summary>Mic amplitude drives it (local or remote).</summary>
        public float Level { get; set; }

        /// <summary>When non-negative, PhonemeLipSync owns the opening: phoneme, not volume.</summary>
        public float Hold { get; set; } = -1f;

        private Transform _jaw;
        private Quaternion _rest;
        private float _open;

        private void Awake()
        {
            _jaw = GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Jaw);
            if (_jaw != null) _rest = _jaw.localRotation;
        }

        private void LateUpdate()   // after the body animates, so our jaw offset doesn't fight it
        {
            if (_jaw == null) return;
            // A non-negative Hold overrides the voice level entirely; either is clamped to 0..1.
            float target = Mathf.Clamp01(Hold >= 0f ? Hold : Level);
            float rate   = target > _open ? OpenRate : CloseRate;
            // Frame-rate independent easing: at OpenRate 30 and 60 fps, each frame closes 1 -
            // e^-0.5, about 39% of the gap.
            _open = Mathf.Lerp(_open, target, 1f - Mathf.Exp(-rate * Time.deltaTime));

            // Rotate from the jaw's rest pose, about world-right, so "open" reads as chin-down
            // no matter how the mandible's local axes happen to be aligned.
            _jaw.localRotation = _rest;
            if (_open > 0.001f)
                _jaw.rotation = Quaternion.AngleAxis(_open * MaxOpen, transform.right) * _jaw.rotation;
        }
    }
}
