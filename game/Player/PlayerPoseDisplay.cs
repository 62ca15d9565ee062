/*
 * In screenshot mode, lays out copies of the player body in two rows and places named, unparented
 * viewpoint objects aimed at them. A row of posed bodies stands along local x at z 0. A row of
 * body shapes stands behind it at z -4, turned to face the other way. Each pose is an action
 * applied to a body's Animator after the shared setup. The viewpoints are placed last and use the
 * same spacing formulas as the rows, so the spacing and pose order must stay in step with them.
 */
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// In screenshot mode, lays out copies of the player body in a row of poses and a row of
    /// body shapes, with a named viewpoint object for each shot.
    /// </summary>
    public sealed class PlayerPoseDisplay : MonoBehaviour
    {
        [SerializeField] private GameObject _body;
        [SerializeField] private RuntimeAnimatorController _controller;
        [SerializeField] private Material _coat;

        private void Start()
        {
            // Nothing is built outside screenshot mode, or when the body or controller is
            // unassigned. A missing coat only skips the material swap.
            if (ScreenshotMode.Active == false || _body == null || _controller == null)
                return;

            // A copy is made so that tinting it leaves the coat asset untouched. The tint is 15%
            // of the way from cream to blue, about (0.845, 0.855, 0.840).
            var follower = _coat != null ? new Material(_coat) : null;
            if (follower != null)
                follower.color = Color.Lerp(new Color(0.95f, 0.9f, 0.82f), new Color(0.25f, 0.6f, 0.95f), 0.15f);

            // The order matters. Face viewpoints use indices 0 to 2 for Idle, Talk and Blink, and
            // the run side view is computed for the last slot, where Run sits.
            var poses = new (string Name, System.Action<Animator> Pose)[]
            {
                ("Idle", a => { }),
                ("Talk", a => { }),
                ("Blink", a => { }),
                ("Crouch", a => a.SetBool("Crouched", true)),
                ("Aim", a => a.SetBool("Pistol", true)),
                ("Aim Up", a => { a.SetBool("Pistol", true); a.SetFloat("AimPitch", 1f); }),
                ("Air", a => { a.SetBool("Grounded", false); a.SetFloat("VerticalSpeed", -3f); }),
                ("Reload", a => { a.SetBool("Pistol", true); a.SetBool("Reloading", true); }),
                ("Dead", a => a.SetBool("Dead", true)),
                ("Bind", a => a.enabled = false),
                ("No Upper Layer", a => a.SetLayerWeight(1, 0f)),
                ("Run", a => a.SetFloat("Speed", 6f)),
            };

            // A viewpoint just in front of one pose's face.
            void Face(string name, int pose)
            {
                // The x position uses the same centring formula as the body placement below. With
                // 12 poses, index 0 is at x -7.15 and index 11 at 7.15.
                var head = transform.TransformPoint(new Vector3((pose - (poses.Length - 1) * 0.5f) * 1.3f, 1.66f, 0f));
                var eye = head + transform.TransformDirection(new Vector3(0.12f, 0.02f, 0.55f));
                // The eye sits 0.55 in front of the head, 0.12 to the side and 0.02 up, and turns
                // back to look at the head.
                new GameObject(name).transform.SetPositionAndRotation(eye, Quaternion.LookRotation(head - eye));
            }

            for (int i = 0; i < poses.Length; i++)
            {
                var body = Instantiate(_body, transform);
                body.name = "Pose " + poses[i].Name;
                // With 12 poses the offset is 5.5, so bodies run from -7.15 to 7.15 in steps of
                // 1.3, centred on this object.
                body.transform.localPosition = new Vector3((i - (poses.Length - 1) * 0.5f) * 1.3f, 0f, 0f);
                body.transform.localRotation = Quaternion.identity;

                var animator = body.GetComponent<Animator>();
                animator.runtimeAnimatorController = _controller;
                // Grounded is set before the pose action, so the Air pose can switch it back off.
                animator.SetBool("Grounded", true);
                poses[i].Pose(animator);

                var mouth = body.GetComponent<PlayerMouth>();
                // Only the Talk body gets a held mouth value.
                if (mouth != null && poses[i].Name == "Talk")
                    mouth.Hold = 0.65f;

                var blink = body.GetComponent<PlayerBlink>();
                // Dead and Blink get a Hold of 1 and every other pose gets 0.
                if (blink != null)
                    blink.Hold = poses[i].Name is "Dead" or "Blink" ? 1f : 0f;

                if (poses[i].Name == "Run")
                    body.AddComponent<PlayerBodyIK>().Speed = 6f;

                // This checks the parameter after the pose has run, so Aim, Aim Up and Reload show
                // the pistol. Inactive children are included because the pistol object may start
                // hidden.
                if (animator.GetBool("Pistol"))
                    foreach (var t in body.GetComponentsInChildren<Transform>(true))
                        if (t.name == "Pistol") t.gameObject.SetActive(true);

                if (follower != null)
                    foreach (var r in body.GetComponentsInChildren<Renderer>())
                    {
                        // sharedMaterials gives back an array that must be assigned again for the
                        // swap to take effect. Only slots that hold the coat are replaced.
                        var mats = r.sharedMaterials;
                        for (int m = 0; m < mats.Length; m++)
                            if (mats[m] == _coat) mats[m] = follower;
                        r.sharedMaterials = mats;
                    }
            }

            // Several body builds side by side, placed behind the pose row so the two are
            // not in one another's shots.
            var shapes = new (string Name, CharacterShape Shape)[]
            {
                ("Thin", MakeShape(weight: 0.05f, muscle: 0.3f)),
                ("Heavy", MakeShape(weight: 0.95f, muscle: 0.55f)),
                ("Strong", MakeShape(muscle: 1f, weight: 0.6f)),
                ("Woman", MakeShape(gender: 0f)),
                ("Heavy Woman", MakeShape(gender: 0f, weight: 0.9f)),
                ("Tall", MakeShape(height: 1f)),
                ("Short", MakeShape(height: 0f)),
                ("Old", MakeShape(age: 1f)),
            };
            for (int i = 0; i < shapes.Length; i++)
            {
                var body = Instantiate(_body, transform);
                body.name = "Shape " + shapes[i].Name;
                // With 8 shapes the offset is 3.5, so these run from -3.85 to 3.85 in steps of
                // 1.1, four units behind the pose row.
                body.transform.localPosition = new Vector3((i - (shapes.Length - 1) * 0.5f) * 1.1f, 0f, -4f);
                // Turned 180 degrees to face the shape viewpoint at z -10.5.
                body.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

                body.GetComponent<Animator>().runtimeAnimatorController = _controller;
                body.GetComponent<Animator>().SetBool("Grounded", true);
                var shape = body.GetComponent<PlayerBodyShape>();
                // Bodies without a shape component keep their prefab build.
                if (shape != null) shape.Apply(shapes[i].Shape);
                var blink = body.GetComponent<PlayerBlink>();
                if (blink != null) blink.Hold = 0f;

                if (follower != null)
                    foreach (var r in body.GetComponentsInChildren<Renderer>())
                    {
                        var mats = r.sharedMaterials;
                        for (int m = 0; m < mats.Length; m++)
                            if (mats[m] == _coat) mats[m] = follower;
                        r.sharedMaterials = mats;
                    }
            }

            // The shapes face away from the pose row, so they are seen from further back.
            var shapeEye = transform.TransformPoint(new Vector3(0f, 1.5f, -10.5f));
            // The camera stands 6.5 behind the shape row and looks at about hip height, 0.95, on
            // its centre.
            new GameObject("Viewpoint 31 Shapes").transform.SetPositionAndRotation(shapeEye,
                Quaternion.LookRotation(transform.TransformPoint(new Vector3(0f, 0.95f, -4f)) - shapeEye));

            // One per pose, from the front and a little to the side.
            for (int i = 0; i < poses.Length; i++)
            {
                // Each target is the pose's own x at height 0.9, so the shot tracks the row
                // spacing.
                var target = transform.TransformPoint(new Vector3((i - (poses.Length - 1) * 0.5f) * 1.3f, 0.9f, 0f));
                var eye = target + transform.TransformDirection(new Vector3(0.9f, 0.35f, 2.4f));
                new GameObject("Viewpoint 27 Pose " + (i + 1) + " " + poses[i].Name)
                    .transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye));
            }

            // The whole row at once, from the front.
            new GameObject("Viewpoint 25 Poses").transform.SetPositionAndRotation(
                transform.TransformPoint(new Vector3(0f, 1.4f, 6.5f)),
                Quaternion.LookRotation(transform.TransformDirection(new Vector3(0f, -0.1f, -1f))));

            // Expression has to be seen on a face, so these stand in front of it.
            Face("Viewpoint 26 Face", 0);               // idle
            // Index 1 must stay the Talk pose for this shot to show the open mouth.
            Face("Viewpoint 28 Face Talking", 1);       // the same face, mouth open
            // Index 2 must stay the Blink pose.
            Face("Viewpoint 30 Face Blink", 2);         // the same face, blinking

            // The run, seen from the side.
            var runEye = transform.TransformPoint(new Vector3((poses.Length - 1) * 0.65f, 0.9f, 0f));
            // The look point is at x 11 × 0.65 = 7.15, the same x as the last pose, (11 − 5.5) ×
            // 1.3. The camera sits 2.6 to its side and looks across at it.
            var runSide = runEye + transform.TransformDirection(new Vector3(2.6f, 0.2f, 0f));
            new GameObject("Viewpoint 29 Run Side").transform.SetPositionAndRotation(runSide,
                Quaternion.LookRotation(runEye - runSide));
        }

        /// <summary>
        /// Starts from the default shape and overwrites all five of these fields. Anything else in
        /// the default is kept. "Woman", for example, becomes gender 0 with age 0 and muscle,
        /// weight and height at 0.5.
        /// </summary>
        internal static CharacterShape MakeShape(float gender = 1f, float age = 0f, float muscle = .5f,
            float weight = .5f, float height = .5f)
        {
            var shape = CharacterShape.Default;
            shape.Gender = gender;
            shape.Age = age;
            shape.Muscle = muscle;
            shape.Weight = weight;
            shape.Height = height;
            return shape;
        }
    }
}
