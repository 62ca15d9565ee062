using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// Poses the creatures side by side in screenshot mode: the deer and fox models, and a gale-ray
    /// built from its look.
    /// </summary>
    public sealed class CreatureDisplay : MonoBehaviour
    {
        [SerializeField] private CreatureLook _look;
        [SerializeField] private GameObject _deer;
        [SerializeField] private GameObject _fox;

        private void Start()
        {
            // Outside screenshot mode, or without a look, nothing is posed, not even the models.
            if (!ScreenshotMode.Active || _look == null) return;
            Model(_deer, Vector3.zero, "Idle");
            Model(_fox, new Vector3(2.2f, 0f, 0.6f), "Idle_2");
            // The gale-ray has no model: its body is built in code from its look.
            Show("gale-ray", new Vector3(-0.5f, 2.9f, 3f), GaleRay.BuildRealBody);
        }

        /// <summary>A finished animated model, posed three-quarters like the others.</summary>
        private void Model(GameObject model, Vector3 offset, string state)
        {
            if (model == null) return;
            // Parenting without keeping world position makes the offset local to this display.
            GameObject body = Instantiate(model, transform, false);
            body.transform.localPosition = offset;
            body.transform.localRotation = Quaternion.Euler(0f, -60f, 0f);
            // A model without an Animator stays in its rest pose; the state name must exist in
            // that model's controller.
            body.GetComponentInChildren<Animator>()?.Play(state);
        }

        private void Show(string species, Vector3 offset, System.Action<Transform, CreatureLook.Species, Material> build)
        {
            CreatureLook.Species look = _look.For(species);
            // A species absent from the look is skipped without any message.
            if (look == null) return;
            Transform post = new GameObject("Display " + species).transform;
            post.SetParent(transform, false);
            post.localPosition = offset;
            // Every built body gets the same shared eye material.
            build(post, look, _look.Eye);
        }
    }
}
