// Stand-in for the Unity engine (UnityEngine): Object with Unity's null, Instantiate (deep clone with references remapped), Destroy, Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextInstanceId;
        internal readonly int instanceId = ++nextInstanceId;
        internal bool isDestroyed;
        string objectName = "";

        public string name
        {
            get => this is Component c && (object)c.go != null ? c.go.objectName : objectName;
            set { if (this is Component c && (object)c.go != null) c.go.objectName = value; else objectName = value; }
        }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && !Alive(this));
        public override int GetHashCode() => instanceId;

        internal static bool Alive(Object o) => (object)o != null && !o.isDestroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), ba = Alive(b);
            if (!aa || !ba) return aa == ba;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // ---------- Instantiate ----------
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation);

        static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject source = original is GameObject g ? g : ((Component)original).go;
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                var pairs = new List<KeyValuePair<Component, Component>>();
                GameObject root = CloneTree(source, map, pairs);
                root.objectName = source.objectName + "(Clone)";
                foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
                Transform t = root.transform;
                t.position = source.transform.position;
                t.rotation = source.transform.rotation;
                if (position.HasValue) t.position = position.Value;
                if (rotation.HasValue) t.rotation = rotation.Value;
                Engine.Activate(root);
                return (Object)map[original];
            }
            Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            copy.objectName = original.objectName + "(Clone)";
            return copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(source.objectName, source.activeSelf, source.transform);
            go.layer = source.layer;
            go.tag = source.tag;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.components.ToArray())
            {
                if (c is Transform || c.isDestroyed) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = go;
                if (c is Behaviour b) ((Behaviour)copy).enabledFlag = b.enabledFlag;
                go.components.Add(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in source.transform.children.ToArray())
            {
                if (child.go.isDestroyed) continue;
                GameObject cc = CloneTree(child.go, map, pairs);
                cc.transform.SetParentSilently(go.transform, false);
            }
            return go;
        }

        static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        // Every instance field of the runtime type and its base types, the engine's own bookkeeping excepted.
        static List<FieldInfo> FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    list.Add(f);
            fieldCache[type] = list;
            return list;
        }

        static readonly object Keep = new object();

        static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            // Every declared field is copied, private ones included, while Unity's Instantiate
            // copies only what its serializer handles, such as public fields and those marked
            // SerializeField, leaving the rest at the clone's constructor values.
            foreach (FieldInfo f in FieldsOf(source.GetType()))
            {
                object v = CopyValue(f.GetValue(source), map);
                if (v != Keep) f.SetValue(target, v);
            }
        }

        // Unity objects inside the cloned hierarchy map to their clones, others stay shared; lists, arrays and
        // [Serializable] classes are copied; delegates, system collections and other classes keep the clone's own value.
        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out object m) ? m : uo;
            Type type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || type.IsValueType || type.IsPointer) return v;
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Delegate) return Keep;
            if (v is Events.UnityEventBase ue)
            {
                var copy = (Events.UnityEventBase)Activator.CreateInstance(type, true);
                map[v] = copy;
                copy.CopyListenersFrom(ue, map);
                return copy;
            }
            if (v is Array arr)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) { object e = CopyValue(arr.GetValue(i), map); copy.SetValue(e == Keep ? arr.GetValue(i) : e, i); }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var copy = (IList)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (object e in src) { object c = CopyValue(e, map); copy.Add(c == Keep ? e : c); }
                return copy;
            }
            if (IsSystemType(type) || !type.IsSerializable) return Keep;
            object clone = RuntimeCloneHelper.MemberwiseCopy(v);
            map[v] = clone;
            CopyFields(v, clone, map);
            return clone;
        }

        static bool IsSystemType(Type t)
        {
            string ns = t.Namespace ?? "";
            return t.Assembly == typeof(object).Assembly || ns == "System" || ns.StartsWith("System.") || ns.StartsWith("Microsoft.");
        }

        // ---------- Destroy ----------
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // allowDestroyingAssets is ignored here; Unity refuses to destroy an asset unless it
            // is true.
            if (!Alive(obj)) return;
            Engine.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.go;
            if (!Alive(go)) return;
            go.transform.root.go.dontDestroyOnLoad = true;
        }

        // ---------- Find ----------
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Engine.FindAll(typeof(T), includeInactive)) result.Add((T)o);
            return result.ToArray();
        }
    }

    static class RuntimeCloneHelper
    {
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        public static object MemberwiseCopy(object o) => memberwise.Invoke(o, null);
    }
}
