using System;
using System.Collections.Generic;
using Prinodex.Core;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// The title screen's living backdrop (the owner's prototype feedback, 2026-11-05):
    /// gale-rays glide about the Godray Atoll, restless deer and a lazy fox walk about
    /// the islet, over a camera that keeps to the paths -- only ever overlooking the
    /// water, the isles and the sky.
    ///
    /// Nothing here is networked and nothing is a creature in the world: it is the
    /// castaway's own front end. The deer and the fox are the same authored creature
    /// bodies (walking the same clips in their passives -- Eating, Idle_Headlow, Idle_2)
    /// carrying no hunt logic; the rays are menu-built real bodies.
    /// </summary>
    public sealed class MenuScenery : MonoBehaviour
    {
        [SerializeField] private GameObject _deer;
        [SerializeField] private GameObject _fox;
        [SerializeField] private CreatureLook _look;
        [SerializeField] private Vector3 _rayCentre;

        [SerializeField] private Vector3[] _eyes = Array.Empty<Vector3>();
        [SerializeField] private Vector3[] _looks = Array.Empty<Vector3>();
        [SerializeField] private float _loopSeconds = 110f;

        [Tooltip("The temple's glowing stone, turning and bobbing.")]
        [SerializeField] private Transform _glow;
        [Tooltip("Ground points the deer wander between (baked on the ground).")]
        [SerializeField] private Vector3[] _graze = Array.Empty<Vector3>();
        [SerializeField] private int _deerCount = 5;
        [Tooltip("The fox's den mouth, then ground points it trots out to.")]
        [SerializeField] private Vector3[] _foxPoints = Array.Empty<Vector3>();
        [SerializeField] private float _rayRadius = 35f;

        [Tooltip("The menu set itself (islet, temple, plants): there only behind the front " +
                 "end. Nobody sees it or goes to it from the world (the owner, 2026-11-04).")]
        [SerializeField] private GameObject _set;
        
        private readonly List<Walker> _walkers = new();
        private readonly List<Transform> _rays = new();
        private Walker _foxWalker;
        private Camera _camera;
        private float _start;
        private float _glowHeight;

        private void Awake()
        {
            // The first pose is cut here only when the title opens with this scene. Later showings
            // come through OnTitle.
            if (FrontEnd.OpensHere) FirstShot();
            FrontEnd.TitleRequested += OnTitle;
        }

        /// <summary>
        /// Dropping the handler here keeps the event from calling into a destroyed scene.
        /// </summary>
        private void OnDestroy() => FrontEnd.TitleRequested -= OnTitle;

        /// <summary>
        /// The title's own first shot, cut the very frame the title shows -- never
        /// left to the next Update(), whose camera write Unity's own script order can
        /// slip past the title's first rendered frame (a flash of the camera's
        /// scene-built pose otherwise).
        /// </summary>
        private void FirstShot()
        {
            // This needs at least one eye key, one look key and a main camera. Without them the
            // camera keeps whatever pose it has.
            if (_eyes.Length == 0 || _looks.Length == 0 || Camera.main == null) return;

            Camera.main.transform.SetPositionAndRotation(_eyes[0],
                Quaternion.LookRotation(_looks[0] - _eyes[0]));
        }

        /// <summary>
        /// The title's own re-show cut: the whole set home, the camera clock, and the
        /// same figures as a fresh appearance — the scene either way opens at its
        /// first shot.
        /// </summary>
        private void OnTitle()
        {
            // Update switches this object off while the front end is hidden, and it stays off
            // until this re-show turns it back on.
            gameObject.SetActive(true);

            if (_set != null) _set.SetActive(true);

            // With the clock at zero, the glide's first frame lands exactly on key 0 with no sway
            // or roll, which is the same pose FirstShot sets.
            _start = Time.unscaledTime;
            FirstShot();
        }

        private void Start()
        {
            // The server's headless build renders nothing (nor should it). Every
            // object goes: nothing else on the network side reaches for it.
            if (Application.isBatchMode)
            {
                if (_set != null) Destroy(_set);
                Destroy(gameObject);
                return;
            }

            // The figures build with the scene, whether or not it is shown yet: the
            // front end re-shows it later on the same figures, settings reset only.
            _camera = Camera.main;
            _start = Time.unscaledTime;
            if (_glow != null) _glowHeight = _glow.localPosition.y;

            // A fixed seed keeps the starting headings and first waits the same every run. Later
            // choices of where to go use UnityEngine.Random instead.
            System.Random random = new(5);

            // At least two points are needed so a deer has somewhere other than its own spot to
            // go.
            if (_deer != null && _graze.Length > 1)
            {
                for (int i = 0; i < _deerCount; i++)
                {
                    // Stepping by three spreads the herd: 5 deer on 8 points start at 0, 3, 6, 1,
                    // 4. With more deer than points, some share spots.
                    Walker deer = Spawn(_deer, _graze[i * 3 % _graze.Length], random);
                    deer.Speed = 0.9f;
                    deer.Idle = i % 2 == 0 ? "Eating" : "Idle_Headlow";
                    // Random first waits of 0 to 6 s stagger the first departures.
                    deer.Wait = (float)random.NextDouble() * 6f;
                    _walkers.Add(deer);
                }
            }

            if (_fox != null && _foxPoints.Length > 1)
            {
                // The fox starts at the den mouth, point 0, and Wander's home mode sends it out
                // from there.
                _foxWalker = Spawn(_fox, _foxPoints[0], random);
                _foxWalker.Speed = 1.1f;
                _foxWalker.Idle = "Idle_2";
                _foxWalker.Wait = 3f;
            }

            if (_look != null)
            {
                CreatureLook.Species ray = _look.For("gale-ray");

                // If the look has no gale-ray species, no rays are built.
                if (ray != null)
                {
                    for (int i = 0; i < 2; i++)
                    {
                        Transform holder = new GameObject($"Menu Gale-ray {i + 1}").transform;
                        holder.SetParent(transform, false);
                        GaleRay.BuildRealBody(holder, ray, _look.Eye);
                        _rays.Add(holder);
                    }
                }
            }
        }

        private Walker Spawn(GameObject model, Vector3 at, System.Random random)
        {
            // The figure is made a child of this object so that hiding or destroying the scene
            // takes it along. The position set next is in world space.
            Transform body = Instantiate(model, transform, false).transform;
            body.position = at;
            body.rotation = Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);

            // T = 1 marks the walker as already arrived, so the first Update plays the idle and
            // counts down Wait before any leg.
            return new Walker
            {
                Body = body,
                Animator = body.GetComponentInChildren<Animator>(),
                From = at, To = at, T = 1f,
            };
        }

        private void Update()
        {
            // The scene lives exactly while the front end is up: never behind a live
            // world, never showing between titles.
            if (!FrontEnd.Showing)
            {
                if (_set != null) _set.SetActive(false);
                // Once this object is off, Update stops running, so only OnTitle brings the scene
                // back.
                gameObject.SetActive(false);

                return;
            }

            float elapsed = Time.unscaledTime - _start;

            // The glide is the title's stage only: a preview staging the camera, or the
            // castaway newly in the world, keeps whatever pose it was set.
            bool idle = LocalPlayer.Transform == null && FrontEnd.StageLook == null;

            // Catmull-Rom reads one key on either side of each span, so it needs four keys. Equal
            // lengths keep eye and look on the same u.
            if (idle && _camera != null && _eyes.Length >= 4 && _looks.Length == _eyes.Length)
            {
                // Keys cycle seamlessly: u runs 0..count round the loop.
                float u = elapsed / _loopSeconds * _eyes.Length;
                // This adds a slow hand-held sway of up to 0.4 m sideways and 0.25 m vertically,
                // and the rotation below adds a roll of up to 0.8 degrees.
                Vector3 eye = Loop(_eyes, u) + new Vector3(Mathf.Sin(elapsed * 0.21f) * 0.4f,
                                                           Mathf.Sin(elapsed * 0.33f) * 0.25f, 0f);
                Vector3 point = Loop(_looks, u);
                _camera.transform.SetPositionAndRotation(eye,
                    Quaternion.LookRotation(point - eye) * Quaternion.Euler(0f, 0f, Mathf.Sin(elapsed * 0.17f) * 0.8f));
            }

            // Unscaled time keeps the backdrop moving even with the time scale at zero.
            float dt = Time.unscaledDeltaTime;

            if (_glow != null)
            {
                // The stone spins 25 degrees a second on a fixed tilt and bobs 0.12 m around the
                // height read in Start.
                _glow.localRotation = Quaternion.Euler(18f, elapsed * 25f, 12f);
                _glow.localPosition = new Vector3(_glow.localPosition.x,
                    _glowHeight + Mathf.Sin(elapsed * 1.3f) * 0.12f, _glow.localPosition.z);
            }

            // A real pause between legs (the owner, 2026-11-04 playtest: things were
            // running into each other and it read as teleporting): each figure settles
            // for a while, plays its passive clip, and only chooses where it means to
            // go after that. Points within half a metre of where it stands, and points
            // two of them share, are never eligible.
            foreach (Walker deer in _walkers) Wander(deer, _graze, dt, 5f, 12f);
            if (_foxWalker != null) Wander(_foxWalker, _foxPoints, dt, 4f, 9f, home: true);

            for (int i = 0; i < _rays.Count; i++)
            {
                // At 0.11 rad/s an orbit takes about 57 s. The PI offset keeps the two rays on
                // opposite sides.
                float orbit = elapsed * 0.11f + i * Mathf.PI;
                // Ray 0 rides at _rayRadius and ray 1 a quarter further out (35 m and 43.75 m by
                // default), 6 m higher.
                float ride = _rayRadius * (1f + 0.25f * i);
                Vector3 at = _rayCentre + new Vector3(Mathf.Cos(orbit) * ride,
                    Mathf.Sin(elapsed * 0.3f + i) * 3f + i * 6f, Mathf.Sin(orbit) * ride);
                // This is the tangent of the circle, so each ray faces along its path, with a 22
                // degree roll.
                Vector3 heading = new(-Mathf.Sin(orbit), 0f, Mathf.Cos(orbit));
                _rays[i].SetPositionAndRotation(at, Quaternion.LookRotation(heading, Vector3.up) *
                                                    Quaternion.Euler(0f, 0f, 22f));
            }
        }

        private void Wander(Walker w, Vector3[] points, float dt, float minWait, float maxWait,
                            bool home = false)
        {
            if (w.T < 1f)
            {
                // Progress is scaled by leg length so the figure walks at Speed metres per second:
                // a 9 m leg at the deer's 0.9 takes 10 s. The 0.01 floor guards against a zero
                // length.
                w.T = Mathf.Min(1f, w.T + w.Speed * dt / Mathf.Max(0.01f, w.Length));
                w.Body.position = Vector3.Lerp(w.From, w.To, w.T);

                Vector3 to = w.To - w.From;
                // The direction is flattened so the figure only turns about the vertical.
                to.y = 0f;

                // A near-zero direction is skipped because LookRotation of a zero vector has no
                // heading.
                if (to.sqrMagnitude > 0.01f)
                    w.Body.rotation = Quaternion.Slerp(w.Body.rotation, Quaternion.LookRotation(to),
                                                       1f - Mathf.Exp(-4f * dt));

                Play(w, "Walk");
                return;
            }

            Play(w, w.Idle);
            // Wait is set when a leg starts but only runs down here, after arrival, so the pause
            // comes at the end of the leg.
            w.Wait -= dt;

            if (w.Wait > 0f) return;

            // A homing walker alternates. Away from the den it goes back to point 0; at the den it
            // picks one of points 1 to Length-1, since Range's upper bound is exclusive. Other
            // walkers pick through Free.
            int pick = home && w.Target != 0 ? 0
                     : home ? 1 + UnityEngine.Random.Range(0, points.Length - 1)
                            : Free(points, w);

            w.Target = pick;
            w.From = w.Body.position;
            w.To = points[pick];
            w.Length = Vector3.Distance(w.From, w.To);
            // Legs under 0.3 m count as arrived at once, so the figure goes straight back to
            // idling.
            w.T = w.Length < 0.3f ? 1f : 0f;
            w.Wait = UnityEngine.Random.Range(minWait, maxWait);
        }

        /// <summary>
        /// The nearest such point when one is within nine metres, else any well
        /// clear of the other figures' own standing and destinations: a living patch
        /// ambles about its own circuit rather than crossing the atoll every leg.
        /// </summary>
        private int Free(Vector3[] points, Walker me)
        {
            List<int> near = new();
            List<int> any = new();

            for (int i = 0; i < points.Length; i++)
            {
                if (Vector3.Distance(points[i], me.Body.position) < 0.5f) continue;

                bool taken = false;

                foreach (Walker other in _walkers)
                {
                    if (other == me) continue;

                    // Only the figures in _walkers are checked, and the fox is not among them.
                    if (Vector3.Distance(points[i], other.Body.position) < 2.5f ||
                        Vector3.Distance(points[i], other.To) < 2.5f) taken = true;
                }

                if (taken) continue;

                any.Add(i);

                if (Vector3.Distance(points[i], me.Body.position) < 9f) near.Add(i);
            }

            // Near points win. The whole list is used only when nothing free lies within 9 m.
            List<int> from = near.Count > 0 ? near : any;

            // With nothing free, the walker falls back to its last target, which is index 0 if it
            // has never picked one.
            return from.Count > 0 ? from[UnityEngine.Random.Range(0, from.Count)] : me.Target;
        }

        private static void Play(Walker w, string state)
        {
            // Skipping a repeated state keeps the 0.3 s crossfade from restarting every frame.
            if (w.Animator == null || w.Playing == state) return;

            w.Playing = state;
            w.Animator.CrossFadeInFixedTime(state, 0.3f);
        }

        /// <summary>Catmull-Rom through a ring of keys, u in [0, n).</summary>
        private static Vector3 Loop(Vector3[] p, float u)
        {
            int n = p.Length;
            // The double modulo also wraps negative indices: with n = 8, index -1 reads key 7.
            Vector3 g(int i) => p[((i % n) + n) % n];

            int i1 = Mathf.FloorToInt(u);
            float t = u - i1;

            Vector3 p0 = g(i1 - 1), p1 = g(i1), p2 = g(i1 + 1), p3 = g(i1 + 2);

            // At t = 0 this returns p1 and at t = 1 it returns p2, so consecutive spans join at
            // the keys.
            return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (t * t) +
                           (3f * p1 - p0 - 3f * p2 + p3) * (t * t * t));
        }

        /// <summary>
        /// T runs from 0 to 1 along From to To, where 1 means arrived. Target is an index into the
        /// walker's point array.
        /// </summary>
        private sealed class Walker
        {
            public Transform Body;
            public Animator Animator;
            public Vector3 From, To;
            public float T, Length, Speed, Wait;
            public string Playing, Idle;
            public int Target;
        }
    }
}
