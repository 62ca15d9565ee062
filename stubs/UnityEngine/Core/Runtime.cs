// Stand-in for Unity's engine (UnityEngine): the object runtime behind GameObject/Component — the live objects,
// the MonoBehaviour messages (found by reflection, run in DefaultExecutionOrder), activation, Destroy at the end
// of the frame, coroutines and Invoke. StandIn.Player calls the phases in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static partial class Runtime
    {
        // Message methods a component type declares (searched from the most derived class up).
        sealed class MessageSet
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
            public bool StartIsCoroutine, Any, Ticks;
            public int Order;
        }

        internal sealed class Messages
        {
            public Component Owner;
            public long Seq;
            public int Order;
            public bool Awoken, Enabled, Started;
            public Action Awake, OnEnable, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
            public Func<IEnumerator> StartCoroutine;
            public Action Start;
        }

        sealed class Invocation
        {
            public MonoBehaviour Owner;
            public string Name;
            public MethodInfo Method;
            public double At;
            public float Repeat;
        }

        static readonly Dictionary<Type, MessageSet> s_sets = new Dictionary<Type, MessageSet>();
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Messages> s_ticking = new List<Messages>();
        static Messages[] s_tickSnapshot;
        static readonly List<Messages> s_pendingStart = new List<Messages>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();
        static readonly List<Object> s_pendingDestroy = new List<Object>();
        static readonly List<(double at, Object obj)> s_delayedDestroy = new List<(double, Object)>();
        static readonly HashSet<Object> s_dontDestroy = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static long s_seq;
        static int s_destroyedSinceCompact;


        // ---------- objects ----------

        internal static void AddRoot(GameObject go) => s_objects.Add(go);

        // The scene's roots; DontDestroyOnLoad ones live in a scene of their own, as in Unity.
        internal static IEnumerable<GameObject> Roots(bool withDontDestroy = false)
            => s_objects.Where(go => !go._destroyed && go.transform.parent == null && !go._isPrefab
                && (withDontDestroy || !s_dontDestroy.Contains(go)));

        static bool InPrefab(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent) if (t.gameObject._isPrefab) return true;
            return false;
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            bool wantsGameObjects = typeof(T) == typeof(GameObject);
            for (int i = 0; i < s_objects.Count; i++)
            {
                var go = s_objects[i];
                if (go._destroyed || (!includeInactive && !go._activeInHierarchy) || InPrefab(go)) continue;
                if (wantsGameObjects) { yield return (T)(Object)go; continue; }
                for (int j = 0; j < go._components.Count; j++) if (!go._components[j]._destroyed && go._components[j] is T t) yield return t;
            }
        }

        internal static void DontDestroy(Object target)
        {
            if (target is Component c) target = c.gameObject;
            // A GameObject that is not a root puts its whole root hierarchy into the kept set
            // here, while Unity's DontDestroyOnLoad only works for root GameObjects or for
            // components on root GameObjects.
            if (target is GameObject go) s_dontDestroy.Add(go.transform.root.gameObject);
        }

        internal static Component Attach(GameObject go, Type type)
        {
            var previous = Component.s_attaching;
            Component.s_attaching = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Component.s_attaching = previous; }
            c._gameObject = go;
            go._components.Add(c);
            Register(c);
            return c;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var required in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (required != null && !required.IsAbstract && required != type && go.GetComponent(required) == null)
                        AddComponent(go, required);
            var c = Attach(go, type);
            if (go._activeInHierarchy) Activate(c);
            return c;
        }

        internal static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            AddPrimitiveParts(go, type);
            return go;
        }

        static partial void AddPrimitiveParts(GameObject go, PrimitiveType type);

        // ---------- messages ----------

        static MessageSet SetFor(Type type)
        {
            if (s_sets.TryGetValue(type, out var set)) return set;
            set = new MessageSet();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(flags))
                {
                    if (m.GetParameters().Length != 0 || m.IsGenericMethodDefinition) continue;
                    bool isVoid = m.ReturnType == typeof(void);
                    switch (m.Name)
                    {
                        case "Awake": if (isVoid) set.Awake ??= m; break;
                        case "OnEnable": if (isVoid) set.OnEnable ??= m; break;
                        case "Start":
                            if (set.Start == null && (isVoid || m.ReturnType == typeof(IEnumerator)))
                            { set.Start = m; set.StartIsCoroutine = !isVoid; }
                            break;
                        case "FixedUpdate": if (isVoid) set.FixedUpdate ??= m; break;
                        case "Update": if (isVoid) set.Update ??= m; break;
                        case "LateUpdate": if (isVoid) set.LateUpdate ??= m; break;
                        case "OnGUI": if (isVoid) set.OnGUI ??= m; break;
                        case "OnDisable": if (isVoid) set.OnDisable ??= m; break;
                        case "OnDestroy": if (isVoid) set.OnDestroy ??= m; break;
                        case "OnApplicationQuit": if (isVoid) set.OnApplicationQuit ??= m; break;
                    }
                }
            }
            set.Ticks = set.FixedUpdate != null || set.Update != null || set.LateUpdate != null || set.OnGUI != null;
            set.Any = set.Ticks || set.Awake != null || set.OnEnable != null || set.Start != null || set.OnDisable != null
                || set.OnDestroy != null || set.OnApplicationQuit != null;
            set.Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            s_sets[type] = set;
            return set;
        }

        static Action Bind(MethodInfo m, object target) => m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), target, m);

        static void Register(Component c)
        {
            var set = SetFor(c.GetType());
            var m = new Messages { Owner = c, Seq = ++s_seq, Order = set.Order };
            c._m = m;
            if (!set.Any) return;
            m.Awake = Bind(set.Awake, c);
            m.OnEnable = Bind(set.OnEnable, c);
            if (set.StartIsCoroutine) m.StartCoroutine = (Func<IEnumerator>)Delegate.CreateDelegate(typeof(Func<IEnumerator>), c, set.Start);
            else m.Start = Bind(set.Start, c);
            m.FixedUpdate = Bind(set.FixedUpdate, c);
            m.Update = Bind(set.Update, c);
            m.LateUpdate = Bind(set.LateUpdate, c);
            m.OnGUI = Bind(set.OnGUI, c);
            m.OnDisable = Bind(set.OnDisable, c);
            m.OnDestroy = Bind(set.OnDestroy, c);
            m.OnApplicationQuit = Bind(set.OnApplicationQuit, c);
            if (set.Ticks)
            {
                int at = s_ticking.Count;
                while (at > 0 && s_ticking[at - 1].Order > m.Order) at--;
                s_ticking.Insert(at, m);
                s_tickSnapshot = null;
            }
        }

        internal static void Call(Action message)
        {
            if (message == null) return;
            try { message(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static bool Live(Messages m) => !m.Owner._destroyed && m.Owner._gameObject._activeInHierarchy
            && (!(m.Owner is Behaviour b) || b._enabled);

        internal static void Activate(Component c)
        {
            var m = c._m;
            if (!m.Awoken) { m.Awoken = true; Call(m.Awake); }
            if (c._destroyed || !c._gameObject._activeInHierarchy || (c is Behaviour b && !b._enabled) || m.Enabled) return;
            m.Enabled = true;
            Call(m.OnEnable);
            if (!m.Started && (m.Start != null || m.StartCoroutine != null || m.Update != null || m.FixedUpdate != null || m.LateUpdate != null || m.OnGUI != null))
                s_pendingStart.Add(m);
        }

        static void Deactivate(Component c)
        {
            var m = c._m;
            if (!m.Enabled) return;
            m.Enabled = false;
            Call(m.OnDisable);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b._destroyed || b._m == null || !b._gameObject._activeInHierarchy) return;
            if (b._enabled) Activate(b); else Deactivate(b);
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go._activeSelf == value || go._destroyed) return;
            go._activeSelf = value;
            var parent = go.transform.parent;
            Propagate(go, parent == null || parent.gameObject._activeInHierarchy);
        }

        internal static void ParentChanged(GameObject go)
        {
            var parent = go.transform.parent;
            Propagate(go, parent == null || parent.gameObject._activeInHierarchy);
        }

        static void Propagate(GameObject go, bool parentActive)
        {
            bool now = parentActive && go._activeSelf && !go._destroyed;
            if (now == go._activeInHierarchy) return;
            go._activeInHierarchy = now;
            foreach (var c in go._components.ToArray())
            {
                if (c._destroyed) continue;
                if (go._activeInHierarchy != now) break;
                if (now) Activate(c); else Deactivate(c);
            }
            if (!now) StopCoroutinesOn(go);
            foreach (var child in go.transform._children.ToArray()) Propagate(child.gameObject, go._activeInHierarchy);
        }

        internal static void AwakeScriptable(ScriptableObject so)
        {
            var set = SetFor(so.GetType());
            Call(Bind(set.Awake, so));
            Call(Bind(set.OnEnable, so));
        }

        // ---------- frame phases ----------

        static Messages[] Ticking => s_tickSnapshot ??= s_ticking.ToArray();

        internal static void RunStarts()
        {
            while (s_pendingStart.Count > 0)
            {
                var batch = s_pendingStart.OrderBy(m => m.Order).ThenBy(m => m.Seq).ToArray();
                s_pendingStart.Clear();
                foreach (var m in batch)
                {
                    if (m.Started || m.Owner._destroyed) continue;
                    if (!Live(m)) { if (!m.Owner._destroyed) s_pendingStart.Add(m); continue; }
                    m.Started = true;
                    if (m.StartCoroutine != null)
                    {
                        IEnumerator routine = null;
                        try { routine = m.StartCoroutine(); }
                        catch (Exception e) { Debug.LogException(e); }
                        if (routine != null) StartCoroutine((MonoBehaviour)m.Owner, routine);
                    }
                    else Call(m.Start);
                }
                if (s_pendingStart.All(m => !Live(m))) break;
            }
        }

        internal static void RunFixedUpdate()
        {
            RunStarts();
            foreach (var m in Ticking) if (m.FixedUpdate != null && m.Started && Live(m)) Call(m.FixedUpdate);
            ResumeCoroutines(c => c._fixed, c => c._fixed = false);
        }

        internal static void RunUpdate()
        {
            RunStarts();
            foreach (var m in Ticking) if (m.Update != null && m.Started && Live(m)) Call(m.Update);
        }

        internal static void RunDelayed()
        {
            RunInvokes();
            int frame = Time.frameCount;
            double now = Time.timeAsDouble;
            ResumeCoroutines(c => !c._fixed && !c._endOfFrame && c._frame < frame && (!(c._waiting is Coroutine w) || w._done) && now >= c._resumeAt,
                c => { c._waiting = null; c._resumeAt = 0; });
        }

        internal static void RunLateUpdate()
        {
            foreach (var m in Ticking) if (m.LateUpdate != null && m.Started && Live(m)) Call(m.LateUpdate);
        }

        internal static void RunOnGUI()
        {
            // OnGUI is called once a frame here, for the single Event.current. Unity calls OnGUI
            // once for each GUI event, which means at least a Layout pass and a Repaint pass every
            // frame.
            foreach (var m in Ticking) if (m.OnGUI != null && m.Started && Live(m)) Call(m.OnGUI);
        }

        internal static void RunEndOfFrame() => ResumeCoroutines(c => c._endOfFrame, c => c._endOfFrame = false);

        internal static void RunApplicationQuit()
        {
            foreach (var go in s_objects.ToArray())
                foreach (var c in go._components.ToArray())
                    if (!c._destroyed && c._m?.OnApplicationQuit != null && c._m.Awoken) Call(c._m.OnApplicationQuit);
        }

        // ---------- destroy ----------

        internal static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            if (t > 0f) s_delayedDestroy.Add((Time.timeAsDouble + t, obj));
            else s_pendingDestroy.Add(obj);
        }

        internal static void ProcessDestroys()
        {
            double now = Time.timeAsDouble;
            for (int i = s_delayedDestroy.Count - 1; i >= 0; i--)
                if (s_delayedDestroy[i].at <= now) { s_pendingDestroy.Add(s_delayedDestroy[i].obj); s_delayedDestroy.RemoveAt(i); }
            while (s_pendingDestroy.Count > 0)
            {
                var batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
            if (s_destroyedSinceCompact > 256) Compact();
        }

        static void Compact()
        {
            s_objects.RemoveAll(go => go._destroyed);
            if (s_ticking.RemoveAll(m => m.Owner._destroyed) > 0) s_tickSnapshot = null;
            s_dontDestroy.RemoveWhere(o => o._destroyed);
            s_destroyedSinceCompact = 0;
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DeactivateTree(go);
                    DestroyTree(go);
                    go.transform.parent?._children.Remove(go.transform);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c._gameObject._activeInHierarchy) Deactivate(c);
                    DestroyComponent(c);
                    c._gameObject._components.Remove(c);
                    break;
                case ScriptableObject so:
                    var set = SetFor(so.GetType());
                    Call(Bind(set.OnDisable, so));
                    Call(Bind(set.OnDestroy, so));
                    so._destroyed = true;
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        static void DeactivateTree(GameObject go)
        {
            if (go._activeInHierarchy)
            {
                go._activeInHierarchy = false;
                foreach (var c in go._components.ToArray()) if (!c._destroyed) Deactivate(c);
            }
            foreach (var child in go.transform._children.ToArray()) DeactivateTree(child.gameObject);
        }

        static void DestroyTree(GameObject go)
        {
            if (go._destroyed) return;
            foreach (var child in go.transform._children.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in go._components.ToArray()) DestroyComponent(c);
            go._destroyed = true;
            StopCoroutinesOn(go);
            s_destroyedSinceCompact++;
        }

        static void DestroyComponent(Component c)
        {
            if (c._destroyed) return;
            if (c._m.Awoken) Call(c._m.OnDestroy);
            c._destroyed = true;
            if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
        }

        // ---------- coroutines ----------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (owner._destroyed || !owner._gameObject._activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { _owner = owner };
            co._stack.Push(routine);
            s_coroutines.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            while (!co._done)
            {
                var top = co._stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (!more)
                {
                    co._stack.Pop();
                    if (co._stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                co._frame = Time.frameCount;
                switch (top.Current)
                {
                    case null: return;
                    case WaitForSeconds w: co._resumeAt = Time.timeAsDouble + w._seconds; return;
                    case WaitForFixedUpdate _: co._fixed = true; return;
                    case WaitForEndOfFrame _: co._endOfFrame = true; return;
                    case Coroutine other: if (!other._done) { co._waiting = other; return; } continue;
                    case AsyncOperation op: if (!op.isDone) return; continue;
                    case IEnumerator nested: co._stack.Push(nested); continue;
                    default: return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co._done = true;
            co._stack.Clear();
        }

        static void ResumeCoroutines(Func<Coroutine, bool> ready, Action<Coroutine> clear)
        {
            if (s_coroutines.Count == 0) return;
            foreach (var co in s_coroutines.ToArray())
            {
                if (co._done) continue;
                if (co._owner._destroyed || !co._owner._gameObject._activeInHierarchy) { Finish(co); continue; }
                if (!ready(co)) continue;
                clear(co);
                Step(co);
            }
            s_coroutines.RemoveAll(c => c._done);
        }

        static void StopCoroutinesOn(GameObject go)
        {
            foreach (var co in s_coroutines) if (ReferenceEquals(co._owner._gameObject, go)) Finish(co);
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine)
        {
            if (!ReferenceEquals(routine, null) && ReferenceEquals(routine._owner, owner)) Finish(routine);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in s_coroutines) if (ReferenceEquals(co._owner, owner)) Finish(co);
        }

        // ---------- Invoke ----------

        internal static void Invoke(MonoBehaviour owner, string name, float time, float repeat)
        {
            MethodInfo method = null;
            for (Type t = owner.GetType(); t != null && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (method == null)
            {
                Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + name + " couldn't be called.");
                return;
            }
            s_invokes.Add(new Invocation { Owner = owner, Name = name, Method = method, At = Time.timeAsDouble + time, Repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string name)
            => s_invokes.RemoveAll(i => ReferenceEquals(i.Owner, owner) && (name == null || i.Name == name));

        static void RunInvokes()
        {
            if (s_invokes.Count == 0) return;
            double now = Time.timeAsDouble;
            foreach (var inv in s_invokes.OrderBy(i => i.At).ToArray())
            {
                if (inv.At > now || !s_invokes.Contains(inv)) continue;
                if (inv.Owner._destroyed) { s_invokes.Remove(inv); continue; }
                if (inv.Repeat > 0f) inv.At += inv.Repeat; else s_invokes.Remove(inv);
                try { inv.Method.Invoke(inv.Owner, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        // ---------- reset (tests) ----------

        internal static void DestroyEverything()
        {
            foreach (var go in s_objects.ToArray())
                if (!go._destroyed && go.transform.parent == null) DestroyNow(go);
            s_objects.Clear();
            s_ticking.Clear();
            s_tickSnapshot = null;
            s_pendingStart.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
            s_pendingDestroy.Clear();
            s_delayedDestroy.Clear();
            s_dontDestroy.Clear();
        }
    }
}
