// Stand-in for the Unity engine (UnityEngine): GameObject, Component, Behaviour, MonoBehaviour and the component look-ups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Cylinder, Plane and Quad; the three shown keep Unity's numeric values.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cube = 3 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeFlag = true;
        internal bool dontDestroyOnLoad;
        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            Engine.Register(this);
        }
        // Clone shell: no lifecycle until Instantiate has copied every field.
        internal GameObject(string name, bool active, Transform source) : this(name)
        {
            activeFlag = active;
            transform.CopyLocal(source);
        }

        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => !isDestroyed && activeFlag && (transform.parent == null || transform.parent.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (isDestroyed || activeFlag == value) return;
            bool was = activeInHierarchy;
            activeFlag = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.Activate(this);
            else if (was && !now) Engine.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.isDestroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => Collect(typeof(T), false, false, true).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Collect(type, true, false, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect(typeof(T), true, false, includeInactive).Cast<T>().ToArray();

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);
        internal Component GetComponentInParent(Type type, bool includeInactive) => Collect(type, false, true, includeInactive).FirstOrDefault();

        // Self first, then children depth first (or parents upward); inactive objects only when asked.
        IEnumerable<Component> Collect(Type type, bool children, bool parents, bool includeInactive)
        {
            var result = new List<Component>();
            if (isDestroyed) return result;
            if (children) CollectDown(this, type, includeInactive, result);
            else if (parents)
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (includeInactive || t.go.activeInHierarchy)
                        foreach (Component c in t.go.components) if (!c.isDestroyed && type.IsInstanceOfType(c)) result.Add(c);
            }
            else foreach (Component c in components) if (!c.isDestroyed && type.IsInstanceOfType(c)) result.Add(c);
            return result;
        }

        static void CollectDown(GameObject go, Type type, bool includeInactive, List<Component> result)
        {
            if (go.isDestroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (Component c in go.components) if (!c.isDestroyed && type.IsInstanceOfType(c)) result.Add(c);
            foreach (Transform child in go.transform.children) CollectDown(child.go, type, includeInactive, result);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Unity also adds a MeshFilter holding the primitive's mesh; this stub adds only the
            // renderer and the collider.
            go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        internal bool enableCalled;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (!isDestroyed && awoken && go.activeInHierarchy)
                {
                    if (value) Engine.Enable(this);
                    else Engine.Disable(this);
                }
            }
        }
        public bool isActiveAndEnabled => !isDestroyed && enabledFlag && go.activeInHierarchy && enableCalled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }
}
