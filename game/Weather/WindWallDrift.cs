/*
 * Scrolls one texture map of this renderer's own material at a constant rate from its starting
 * offset, and frees that material when the object goes.
 */
using UnityEngine;

namespace Prinodex.Weather
{
    /// <summary>Slides a wind wall's texture along, so the wall looks to be blowing.</summary>
    public sealed class WindWallDrift : MonoBehaviour
    {
        [SerializeField] private Vector2 _drift = new Vector2(0.004f, 0.006f);
        private Material _material;
        private Vector2 _offset;
        private string _map;

        public void Configure(Vector2 drift) => _drift = drift;

        private void Start()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            // Renderer.material gives this renderer its own copy, which OnDestroy destroys.
            _material = GetComponent<Renderer>().material;
            // Uses the base colour map where the shader has one, otherwise the emissive map.
            _map = _material.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_EmissiveColorMap";
            _offset = _material.GetTextureOffset(_map);
        }

        private void Update()
        {
            // Derived from Time.time rather than added up each frame; Repeat keeps each offset
            // within 0..1.
            Vector2 offset = _offset + _drift * Time.time;
            _material.SetTextureOffset(_map, new Vector2(Mathf.Repeat(offset.x, 1f), Mathf.Repeat(offset.y, 1f)));
        }

        private void OnDestroy()
        {
            if (_material != null) Destroy(_material);
        }
    }
}
