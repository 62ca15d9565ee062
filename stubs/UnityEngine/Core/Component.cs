// Stand-in for Unity's engine (UnityEngine): Component, Behaviour, MonoBehaviour (coroutines, Invoke),
// ScriptableObject and TextAsset. The messages themselves are found and sent by StandIn.Runtime.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [ThreadStatic] internal static GameObject s_attaching;
        internal GameObject _gameObject;
        internal StandIn.Runtime.Messages _m;

        // Components get their GameObject before their constructor body runs, as in Unity.
        public Component() { _gameObject = s_attaching; }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        /// <summary>
        /// Any string is just compared here, so a tag that is not defined gives false, whereas
        /// Unity logs an error for a tag missing from its tag list.
        /// </summary>
        public bool CompareTag(string tag) => _gameObject.tag == tag;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);

        public void SendMessage(string methodName) => _gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => _gameObject.SendMessage(methodName, value);
    }

    public partial class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set { if (_enabled != value) { _enabled = value; StandIn.Runtime.EnabledChanged(this); } }
        }

        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy && !_destroyed;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.Runtime.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => StandIn.Runtime.StopCoroutine(this, routine);

        public void Invoke(string methodName, float time) => StandIn.Runtime.Invoke(this, methodName, time, -1f);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.Runtime.AwakeScriptable(so);
            return so;
        }
    }

    public partial class TextAsset : Object
    {
        readonly string _text;

        public TextAsset() : this("") { }
        public TextAsset(string text) { _text = text ?? ""; }
        public string text => _text;
        public override string ToString() => _text;
    }
}
