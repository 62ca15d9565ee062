// Stand-in for Unity's engine (UnityEngine): what Object.Instantiate does. A GameObject (or a component's
// GameObject) is cloned with its whole tree: every component, its fields copied, references to objects inside
// the tree pointed at the copies (in lists and arrays too); lists, arrays and [Serializable] objects are copied,
// other class instances the fresh component made for itself are kept. A component that has woken gives only its
// serialized fields, as in Unity (the engine's own stand-in components give all theirs). Other objects (meshes, materials ...) are copied field by field.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        sealed class Session
        {
            public readonly Dictionary<object, object> Map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        }

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? pose)
        {
            if (ReferenceEquals(original, null) || original._destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null) return CloneAsset(original);

            var session = new Session();
            var root = new GameObject(srcRoot.name + "(Clone)");
            root._activeSelf = false;
            root._activeInHierarchy = false;
            var pairs = new List<(GameObject src, GameObject dst)>();
            BuildTree(srcRoot, root, session, pairs);
            foreach (var (src, dst) in pairs)
                for (int i = 0; i < src._components.Count; i++)
                {
                    var sc = src._components[i];
                    if (sc._destroyed || sc is Transform) continue;
                    session.Map[sc] = Runtime.Attach(dst, sc.GetType());
                }
            foreach (var (src, dst) in pairs)
                foreach (var sc in src._components)
                {
                    if (sc._destroyed || sc is Transform) continue;
                    var dc = (Component)session.Map[sc];
                    if (sc is Behaviour sb) ((Behaviour)dc)._enabled = sb._enabled;
                    CopyFields(sc, dc, sc.GetType(), session, sc._m.Awoken);
                }

            Transform st = srcRoot.transform, rt = root.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (pose.HasValue) { rt.SetPositionAndRotation(pose.Value.position, pose.Value.rotation); rt.localScale = st.localScale; }
            else if (parent == null || worldPositionStays) { rt.SetPositionAndRotation(st.position, st.rotation); rt.localScale = st.localScale; }
            else { rt.SetLocalPositionAndRotation(st.localPosition, st.localRotation); rt.localScale = st.localScale; }

            // When _isPrefab is set the clone is made active even if the source root's activeSelf
            // is false, whereas Unity gives an instance of an inactive prefab that same inactive
            // state.
            Runtime.SetActive(root, srcRoot._activeSelf || srcRoot._isPrefab);
            return (Object)session.Map[original];
        }

        static void BuildTree(GameObject src, GameObject dst, Session session, List<(GameObject, GameObject)> pairs)
        {
            session.Map[src] = dst;
            session.Map[src.transform] = dst.transform;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.hideFlags = src.hideFlags;
            dst.isStatic = src.isStatic;
            pairs.Add((src, dst));
            foreach (var sChild in src.transform._children)
            {
                if (sChild.gameObject._destroyed) continue;
                var dChild = new GameObject(sChild.name);
                dChild.transform.SetParent(dst.transform, false);
                dChild._activeSelf = sChild.gameObject._activeSelf;
                dChild.transform.SetLocalPositionAndRotation(sChild.localPosition, sChild.localRotation);
                dChild.transform.localScale = sChild.localScale;
                BuildTree(sChild.gameObject, dChild, session, pairs);
            }
        }

        static bool IsEngineBase(Type t)
            => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(object);

        // A template that never woke is copied whole (what its builder set is kept); a live object gives only
        // what Unity serializes (public or [SerializeField]), so its run-time state is not carried over.
        static void CopyFields(object src, object dst, Type type, Session session, bool serializedOnly = false)
        {
            for (Type t = type; t != null && !IsEngineBase(t); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral) continue;
                    if (serializedOnly && t.Assembly != typeof(Object).Assembly && (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), f.GetValue(dst), session));
                }
        }

        static object CopyValue(object value, object fresh, Session session)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return session.Map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Delegate _: return fresh;
            }
            Type t = value.GetType();
            if (t.IsValueType) return value;
            // An object already copied in this call is handed back, so two fields that point at
            // one [Serializable] object still share one copy in the clone; Unity's serialization
            // without SerializeReference gives each field its own separate copy.
            if (session.Map.TryGetValue(value, out var done)) return done;
            if (value is Array array && t.GetArrayRank() == 1)
            {
                var copy = Array.CreateInstance(t.GetElementType(), array.Length);
                session.Map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), null, session), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                session.Map[value] = list;
                foreach (var item in (IList)value) list.Add(CopyValue(item, null, session));
                return list;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && !(t.Namespace ?? "").StartsWith("System"))
            {
                object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                session.Map[value] = copy;
                CopyFields(value, copy, t, session);
                return copy;
            }
            // A field the fresh component left null gets the original's own instance, so the clone
            // and the original share it; Unity copies no unserialized field, which would stay null
            // in the clone.
            return fresh ?? value;
        }

        static Object CloneAsset(Object original)
        {
            var clone = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
            clone._id = Object.NextId();
            clone._destroyed = false;
            var session = new Session();
            for (Type t = original.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    object v = f.GetValue(original);
                    // Only arrays and List<T> fields get new copies here, and every other
                    // reference field, [Serializable] objects included, stays shared with the
                    // original; Unity's copy of an asset gives the clone its own copies of
                    // serialized nested objects.
                    if (v is Array || (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)))
                        f.SetValue(clone, CopyValue(v, null, session));
                }
            clone.name = original.name + "(Clone)";
            return clone;
        }
    }
}
