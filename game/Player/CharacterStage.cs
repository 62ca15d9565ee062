using System;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The character screen's body — the outfit you've got on, turning where you're looking.
    /// </summary>
    /// <remarks>
    /// Shown only while the front end has a stage look and there's no local player body yet. The look is FrontEnd.StageLook rather than the local player's,
    /// which is null until the server has answered. The figure turns with the drag, and the main camera frames it, closing in with the zoom.
    /// </remarks>
    public sealed class CharacterStage : MonoBehaviour
    {
        [SerializeField] private GameObject _shown;
        [SerializeField] private Transform _figure;
        [SerializeField] private PlayerLook _look;

        public void Configure(GameObject shown, Transform figure, PlayerLook look) { _shown = shown; _figure = figure; _look = look; }
        private Quaternion _facing;
        private CharacterLook _wearing;
        private float _turn, _zoom;

        private Animator _animator;

        void Awake()
        {
            // The starting rotation is captured once, so every drag turn is measured from this
            // facing.
            if (_figure != null) _facing = _figure.rotation;
            if (_look != null)
            {
                _animator = _look.GetComponent<Animator>();

                // The pistol and its holstered twin stay hidden on the stage.
                foreach (var t in _look.GetComponentsInChildren<Transform>(true))
                    if (t.name is "Pistol" or "PistolHolstered")
                        t.gameObject.SetActive(false);
            }
            // Hidden until the first LateUpdate decides whether the stage should show.
            if (_shown != null) _shown.SetActive(false);
        }

        void LateUpdate()
        {
            var look = FrontEnd.StageLook;
            // A second body only where there isn't already one of your own.
            var shown = look != null && LocalPlayer.Transform == null && _shown != null;
            if (_shown != null && _shown.activeSelf != shown) _shown.SetActive(shown);
            if (!shown) return;

            // The outfit is reapplied only when the stage look changes. _wearing starts at the
            // default value, so the first differing look is applied.
            if (!_wearing.Equals(look.Value) && _look != null)
            {
                _wearing = look.Value;
                _look.Apply(_wearing);
            }
            // Set every frame so the stage figure always plays its grounded state.
            if (_animator != null) _animator.SetBool(GroundedId, true);

            // Unscaled, so the stage keeps easing toward the drag and zoom while game time is paused.
            var damping = 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime);
            _turn = Mathf.Lerp(_turn, FrontEnd.StageTurn, damping);
            // Zoom eases at half the turn's rate and is clamped to 0..1, because every framing
            // lerp below takes it as its t.
            _zoom = Mathf.Lerp(_zoom, Mathf.Clamp01(FrontEnd.StageZoom), 1f - Mathf.Exp(-5f * Time.unscaledDeltaTime));
            _figure.rotation = _facing * Quaternion.Euler(0f, _turn, 0f);

            // The main camera frames the figure from in front, closer and lower as it zooms.
            var camera = Camera.main;
            if (camera == null) return;
            var forward = _facing * Vector3.forward;
            // Points sideways from the figure's facing, so the shoulder offset moves the aim point
            // to one side.
            var right = Vector3.Cross(Vector3.up, forward);
            var height = _look != null && _look.Look.Female ? 1.92f : 2.05f;
            // With height 2.05, the focus rises from 1.13 at zoom 0 to 1.74 at full zoom.
            var focus = _figure.position + Vector3.up * Mathf.Lerp(height * .55f, height * .85f, _zoom);
            var back = Mathf.Lerp(4.3f, 1.75f, _zoom);
            var shoulder = Mathf.Lerp(1.05f, .42f, _zoom);
            var position = focus + forward * back + Vector3.up * Mathf.Lerp(.15f, .05f, _zoom);
            // The camera aims at a point beside the focus, so the figure sits off-centre in the
            // frame.
            var target = focus + right * shoulder;
            camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position));
        }

        private static readonly int GroundedId = Animator.StringToHash("Grounded");
    }
}
