// Stand-in for Unity's engine (UnityEngine): Object — names, instance ids, Unity's null comparison for
// destroyed objects, Instantiate (tree cloning lives in Core/Cloner.cs), Destroy and the Find*ByType queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        static int s_nextId;
        /// <summary>
        /// Ids count up from 1 in creation order and are always positive here, while Unity gives
        /// negative instance ids to objects made at runtime.
        /// </summary>
        internal int _id = NextId();
        string _name;
        internal bool _destroyed;

        public string name
        {
            get => this is Component c && c.gameObject is { } go && !ReferenceEquals(go, this) ? go.name : _name ?? "";
            set { if (this is Component c && c.gameObject is { } go) go.name = value; else _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        internal static int NextId() => System.Threading.Interlocked.Increment(ref s_nextId);
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static T Instantiate<T>(T original) where T : Object => (T)StandIn.Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)StandIn.Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)StandIn.Cloner.Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)StandIn.Cloner.Clone(original, parent, true, (position, rotation));

        public static void Destroy(Object obj) => StandIn.Runtime.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => StandIn.Runtime.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => StandIn.Runtime.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => StandIn.Runtime.DontDestroy(target);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = StandIn.Runtime.Find<T>(findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.GetInstanceID());
            return found.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object => StandIn.Runtime.Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => StandIn.Runtime.Find<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
    }
}
