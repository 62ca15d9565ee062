/*
 * Lays out one copy of the body per clip name in a line under this object, each with its Animator
 * set to play that one clip from the start, then labels them on screen. Start fills _figures,
 * which OnGUI reads each frame to draw a shadowed number and clip name 2.35 m above every figure
 * that is in front of the main camera and within _labelRange of it.
 */
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// A row of the player body, one per animation clip, each playing its
    /// clip with the clip's name over it - run the scene and read every move
    /// at a glance.
    /// </summary>
    public sealed class PlayerClipRow : MonoBehaviour
    {
        [SerializeField] GameObject _body;
        [SerializeField] RuntimeAnimatorController _controller;
        [SerializeField] string[] _clips;
        [SerializeField] float _spacing = 2.4f;
        [Tooltip("Which way the figures face, degrees about up from the "
            + "row's forward (the row runs along its forward).")]
        [SerializeField] float _facing = 90f;
        [Tooltip("How near the camera must be for a figure's label to show (m).")]
        [SerializeField] float _labelRange = 30f;

        Transform[] _figures;

        void Start()
        {
            // With any of these unset, _figures stays null and OnGUI draws nothing.
            if (_body == null || _controller == null || _clips == null) return;
            _figures = new Transform[_clips.Length];
            for (int i = 0; i < _clips.Length; i++)
            {
                var go = Instantiate(_body, transform);
                go.name = $"Clip {i + 1:00} {_clips[i]}";
                // Figures run along the row's local forward: the fourth (i = 3) sits at 3 × 2.4 =
                // 7.2 m with the default spacing.
                go.transform.localPosition = new Vector3(0f, 0f, i * _spacing);
                go.transform.localRotation = Quaternion.Euler(0f, _facing, 0f);
                go.transform.localScale = Vector3.one * 1.0677084f;
                var animator = go.GetComponent<Animator>();
                animator.runtimeAnimatorController = _controller;
                // Root motion off keeps each figure on its spot while its clip plays.
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Plays the state of that name on layer 0 from its start, so each name must match
                // a state in the controller.
                animator.Play(_clips[i], 0, 0f);
                _figures[i] = go.transform;
            }
        }

        GUIStyle _style;

        void OnGUI()
        {
            var camera = Camera.main;
            if (_figures == null || camera == null) return;
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                    normal = { textColor = Color.white },
                };
            for (int i = 0; i < _figures.Length; i++)
            {
                var world = _figures[i].position + Vector3.up * 2.35f;
                if (Vector3.Distance(camera.transform.position, world) > _labelRange)
                    continue;
                var p = camera.WorldToScreenPoint(world);
                // A depth of zero or less puts the point behind the camera, so no label is drawn.
                if (p.z <= 0f) continue;
                // Screen y counts up from the bottom and GUI y down from the top, hence the flip;
                // the 220 by 24 box is centred on the point.
                var rect = new Rect(p.x - 110f, Screen.height - p.y - 12f,
                    220f, 24f);
                var text = $"{i + 1}. {_clips[i]}";
                // A hairline shadow behind the label.
                var shadow = new Rect(rect.x + 1.5f, rect.y + 1.5f,
                    rect.width, rect.height);
                var was = _style.normal.textColor;
                _style.normal.textColor = Color.black;
                GUI.Label(shadow, text, _style);
                _style.normal.textColor = was;
                GUI.Label(rect, text, _style);
            }
        }
    }
}
