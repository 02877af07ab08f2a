// Stand-in for the Unity engine (UnityEngine): the frame loop that the host drives (EngineHost), the object registry and lifecycle, Time, Debug, scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Stand-in API (not Unity's): the host drives frames with it.
    public static class EngineHost
    {
        /// <summary>
        /// Every frame lasts exactly this long, so deltaTime, fixedDeltaTime and each step of
        /// Time.time are all 0.02 s. In Unity, deltaTime varies with the real frame rate and
        /// fixedDeltaTime is a project setting that can be changed.
        /// </summary>
        public const float FrameTime = 0.02f;

        // Destroys every object at once, Time back to 0, Random reseeded, a new scene handle, GUI labels cleared.
        public static void Reset()
        {
            foreach (GameObject go in Engine.objects.ToArray())
                if (!go.isDestroyed && go.transform.parent == null) Engine.DestroyNow(go);
            Engine.objects.Clear();
            Engine.pendingDestroy.Clear();
            Coroutines.all.Clear();
            Physics.ignoredPairs.Clear();
            Engine.frame = 0;
            Random.Reseed();
            Engine.sceneHandle++;
            GUI.ClearLabels();
        }

        // One frame: gravity, FixedUpdate and the physics step, Start, Update, coroutines, LateUpdate, OnGUI, then pending destroys.
        public static void Step()
        {
            Engine.frame++;
            Engine.RunStarts();
            // Exactly one fixed step runs each frame. Unity instead runs as many FixedUpdate steps
            // per frame as the elapsed time calls for, which can be zero, one or several.
            Physics.ApplyGravity(Time.fixedDeltaTime);
            Engine.Broadcast("FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            Coroutines.ResumeFixed();
            Engine.RunStarts();
            Engine.Broadcast("Update");
            Coroutines.ResumeFrame();
            Engine.Broadcast("LateUpdate");
            GUI.BeginFrame();
            Engine.Broadcast("OnGUI");
            Engine.ProcessDestroys();
        }

        // A new active scene: objects not kept with DontDestroyOnLoad are destroyed, then SceneManager.sceneLoaded is raised.
        public static void LoadScene(string name)
        {
            foreach (GameObject go in Engine.objects.ToArray())
                if (!go.isDestroyed && go.transform.parent == null && !go.dontDestroyOnLoad) Engine.DestroyNow(go);
            Engine.sceneHandle++;
            SceneManagement.SceneManager.RaiseLoaded(SceneManagement.SceneManager.GetActiveScene(), SceneManagement.LoadSceneMode.Single);
        }
    }

    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object obj, int frame)> pendingDestroy = new List<(Object, int)>();
        internal static int frame;
        internal static int sceneHandle = 1;

        internal static void Register(GameObject go)
        {
            objects.Add(go);
        }

        // ---------- messages found by name on the runtime type and its base types ----------
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            if (methods.TryGetValue((type, name, argCount), out MethodInfo m)) return m;
            m = null;
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == argCount && !x.IsGenericMethodDefinition);
            methods[(type, name, argCount)] = m;
            return m;
        }

        internal static object CallMessage(Object target, string name, object arg = null)
        {
            MethodInfo m = FindMethod(target.GetType(), name, arg == null ? 0 : 1);
            if (m == null) return null;
            try { return m.Invoke(target, arg == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }

        // ---------- lifecycle ----------
        internal static void Wake(Component c)
        {
            if (c.isDestroyed || !c.go.activeInHierarchy) return;
            if (!c.awoken)
            {
                c.awoken = true;
                if (c is MonoBehaviour) CallMessage(c, "Awake");
            }
            if (c is Behaviour b && b.enabledFlag && !b.enableCalled && !c.isDestroyed && c.go.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.enableCalled) return;
            b.enableCalled = true;
            if (b is MonoBehaviour) CallMessage(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.enableCalled) return;
            b.enableCalled = false;
            if (b is MonoBehaviour) CallMessage(b, "OnDisable");
        }

        // The object became active in the hierarchy: Awake (first time) and OnEnable for each component, children after.
        internal static void Activate(GameObject go)
        {
            if (go.isDestroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray()) Wake(c);
            foreach (Transform child in go.transform.children.ToArray())
                if (child.go.activeFlag) Activate(child.go);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is Behaviour b) Disable(b);
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.go.activeFlag) Deactivate(child.go);
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
            {
                if (mb.started || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                if (CallMessage(mb, "Start") is IEnumerator e) mb.StartCoroutine(e);
            }
        }

        internal static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (mb.started && mb.isActiveAndEnabled) CallMessage(mb, message);
        }

        static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in objects)
                if (!go.isDestroyed && go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is MonoBehaviour mb && !mb.isDestroyed) list.Add(mb);
            return list;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            foreach (GameObject go in objects)
            {
                if (go.isDestroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) list.Add(go);
                foreach (Component c in go.components) if (!c.isDestroyed && type.IsInstanceOfType(c)) list.Add(c);
            }
            return list;
        }

        // ---------- destruction ----------
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            int frames = delay <= 0f ? frame : frame + (int)Math.Ceiling(delay / EngineHost.FrameTime - 1e-4);
            pendingDestroy.Add((obj, frames));
        }

        internal static void ProcessDestroys()
        {
            while (true)
            {
                var due = pendingDestroy.Where(p => p.frame <= frame).ToList();
                if (due.Count == 0) return;
                pendingDestroy.RemoveAll(p => p.frame <= frame);
                foreach (var p in due) if (Object.Alive(p.obj)) DestroyNow(p.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform t) Debug.Log("Can't destroy Transform component of '" + t.go.name + "'.");
            else if (obj is Component c) DestroyComponent(c);
            else obj.isDestroyed = true;
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.isDestroyed) return;
            if (go.activeInHierarchy) Deactivate(go);
            var all = new List<GameObject>();
            Gather(go, all);
            foreach (GameObject g in all)
                foreach (Component c in g.components.ToArray())
                    if (c.awoken && c is MonoBehaviour) CallMessage(c, "OnDestroy");
            go.transform.parentTransform?.children.Remove(go.transform);
            go.transform.parentTransform = null;
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components)
                {
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    c.isDestroyed = true;
                }
                g.isDestroyed = true;
                objects.Remove(g);
            }
        }

        static void Gather(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.transform.children) Gather(child.go, all);
        }

        static void DestroyComponent(Component c)
        {
            if (c.isDestroyed) return;
            if (c is Behaviour b) Disable(b);
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            if (c.awoken && c is MonoBehaviour) CallMessage(c, "OnDestroy");
            c.isDestroyed = true;
            c.go.components.Remove(c);
        }
    }

    public static class Time
    {
        public static float time => Engine.frame * EngineHost.FrameTime;
        public static float deltaTime => EngineHost.FrameTime;
        public static float fixedDeltaTime => EngineHost.FrameTime;
        /// <summary>
        /// Here realtimeSinceStartup follows the frame count, just like time. In Unity it is real
        /// clock time since startup, independent of frames and timeScale.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount => Engine.frame;
    }

    public static class Debug
    {
        /// <summary>
        /// Log only writes the message's text to standard output, with no log type or stack trace,
        /// unlike Unity's console log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        internal static void LogException(Exception exception) => Console.WriteLine(exception);
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists here; Unity also has Additive.
    /// </summary>
    public enum LoadSceneMode { Single = 0 }

    /// <summary>
    /// Here Scene carries only its handle. Unity's Scene also has members such as name, buildIndex
    /// and isLoaded.
    /// </summary>
    public struct Scene
    {
        readonly int sceneHandle;
        internal Scene(int handle) { sceneHandle = handle; }
        public int handle => sceneHandle;
    }

    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(Engine.sceneHandle);
        internal static void RaiseLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
    }
}
