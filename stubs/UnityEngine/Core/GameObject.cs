// Stand-in for Unity's engine (UnityEngine): GameObject — components, activation (Awake/OnEnable/OnDisable
// through StandIn.Runtime), layer, tag, scene, SendMessage, Find and CreatePrimitive.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _activeInHierarchy;
        internal bool _isPrefab;
        readonly Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = (Transform)StandIn.Runtime.Attach(this, typeof(Transform));
            StandIn.Runtime.AddRoot(this);
            _activeInHierarchy = true;
            if (components != null) foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub; Unity throws when the tag is not defined
        /// in its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeInHierarchy && !_destroyed;
        /// <summary>
        /// Every object reports the active scene here, whereas Unity gives the scene the object
        /// actually belongs to.
        /// </summary>
        public Scene scene => SceneManager.GetActiveScene();
        public bool isStatic { get; set; }

        public void SetActive(bool value) => StandIn.Runtime.SetActive(this, value);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => StandIn.Runtime.AddComponent(this, componentType);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in _components) if (!c._destroyed && c.GetType().Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components) if (!c._destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in _components) if (!c._destroyed && c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in _transform._children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in _components) if (!c._destroyed && c is T t) results.Add(t);
            foreach (Transform child in _transform._children) child.gameObject.GetComponentsInChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = _transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (var c in _components.ToArray())
            {
                if (c._destroyed || !(c is MonoBehaviour)) continue;
                for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    var m = Array.Find(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly),
                        x => x.Name == methodName && x.GetParameters().Length <= 1);
                    if (m == null) continue;
                    received = true;
                    try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { value }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    break;
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject Find(string name)
        {
            // A name containing '/' is compared whole against each object's name here, whereas
            // Unity's GameObject.Find treats it as a path through the hierarchy.
            foreach (var go in StandIn.Runtime.Find<GameObject>(false)) if (go.name == name) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => StandIn.Runtime.CreatePrimitive(type);
    }
}
