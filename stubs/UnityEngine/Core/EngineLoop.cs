// Stand-in for the engine's player loop and UnityEngine.Time: the frame driver the start program calls,
// script lifecycle messages found by name, activation and end-of-frame destruction.
// Not Unity API: EngineLoop is the stand-in's own entry point (nothing is rendered).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Step drives one frame through the static state kept here: it advances Time, gives the
    /// scripts that Lifecycle finds Start, FixedUpdate, Update and LateUpdate in execution order
    /// from s_Updatables, resumes coroutines between phases and tears down objects queued by
    /// QueueDestroy last; RefreshSubtree and RefreshComponent send Awake, OnEnable and OnDisable as
    /// objects change state.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>Set by Application.Quit; the start program polls it.</summary>
        public static bool QuitRequested { get; internal set; }
        public static int QuitExitCode { get; internal set; }

        /// <summary>Folder returned by Application.persistentDataPath.</summary>
        public static string PersistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "PersistentData");

        /// <summary>Called when SceneManager.LoadScene makes a new scene (already active for Single loads),
        /// before activeSceneChanged/sceneLoaded fire: the stand-in game builds the scene's objects here.</summary>
        public static Action<SceneManagement.Scene> BuildScene;

        internal static bool s_CreatingPrefab;
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<Component> s_Updatables = new List<Component>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly HashSet<Object> s_PendingSet = new HashSet<Object>();
        static readonly List<KeyValuePair<Object, float>> s_DelayedDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Type, RequireComponent[]> s_Requirements = new Dictionary<Type, RequireComponent[]>();
        static readonly Dictionary<Type, int> s_ExecutionOrder = new Dictionary<Type, int>();
        static float s_FixedAccumulator;

        /// <summary>Runs one frame: pending scene load, Start for new scripts, FixedUpdate steps, Update,
        /// coroutines, LateUpdate, end-of-frame coroutines, then end-of-frame destruction.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            SceneManagement.SceneManager.ProcessPendingLoad();
            RunStarts();

            s_FixedAccumulator = Math.Min(s_FixedAccumulator + Time.deltaTime, Time.maximumDeltaTime);
            while (Time.fixedDeltaTime > 0f && s_FixedAccumulator >= Time.fixedDeltaTime)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                // Time.deltaTime and Time.time keep the frame's values during these FixedUpdate
                // calls, unlike Unity, where inside FixedUpdate they return Time.fixedDeltaTime
                // and Time.fixedTime.
                RunPhase(Lifecycle.Msg.FixedUpdate);
            }

            RunPhase(Lifecycle.Msg.Update);
            Coroutines.RunFrame();
            RunPhase(Lifecycle.Msg.LateUpdate);
            Coroutines.RunEndOfFrame();
            // Objects destroyed during Update or LateUpdate still exist when WaitForEndOfFrame
            // coroutines resume, because destruction runs only here. In Unity, destruction happens
            // after the Update loop and before rendering, so before those coroutines run.
            ProcessDestroys();
        }

        /// <summary>Creates a prefab asset root: in no scene, found only by Resources queries, and no
        /// lifecycle runs on it or on what is added under it. Instantiate gives live scene copies.
        /// Parent children to it before adding their components.</summary>
        public static GameObject CreatePrefab(string name)
        {
            s_CreatingPrefab = true;
            try { return new GameObject(name); }
            finally { s_CreatingPrefab = false; }
        }

        /// <summary>Makes an asset loadable with Resources.Load(path) / LoadAll(folder).</summary>
        public static void RegisterResource(string path, Object asset) => Resources.Register(path, asset);

        /// <summary>Holds or releases a key for the legacy Input API (down in the next frame).</summary>
        public static void SetKey(KeyCode key, bool held) => Input.SetKey(key, held);

        // ---- registry ----

        internal static void RegisterGameObject(GameObject go) => s_GameObjects.Add(go);

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            for (int i = 0; i < s_GameObjects.Count; i++)
                if (!s_GameObjects[i].m_Destroyed) yield return s_GameObjects[i];
        }

        internal static RequireComponent[] GetRequirements(Type t)
        {
            if (!s_Requirements.TryGetValue(t, out var r))
                s_Requirements[t] = r = (RequireComponent[])t.GetCustomAttributes(typeof(RequireComponent), true);
            return r;
        }

        static int ExecutionOrder(Type t)
        {
            if (!s_ExecutionOrder.TryGetValue(t, out int o))
            {
                var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
                s_ExecutionOrder[t] = o = a?.order ?? 0;
            }
            return o;
        }

        static void AddUpdatable(Component c)
        {
            int order = ExecutionOrder(c.GetType());
            int i = s_Updatables.Count;
            while (i > 0 && ExecutionOrder(s_Updatables[i - 1].GetType()) > order) i--;
            s_Updatables.Insert(i, c);
        }

        // ---- activation ----

        internal static void RefreshSubtree(GameObject go)
        {
            if (go is null || go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray()) RefreshComponent(c, go.IsLive);
            foreach (var child in go.m_Transform.m_Children.ToArray()) RefreshSubtree(child.gameObject);
        }

        // Brings one component in line with its object's state: Awake once when first live, OnEnable /
        // OnDisable as live-and-enabled changes; leaving the active hierarchy stops its coroutines.
        internal static void RefreshComponent(Component c, bool live)
        {
            if (c.m_Destroyed) return;
            if (live)
            {
                if (!c.m_Awoken)
                {
                    c.m_Awoken = true;
                    if (Lifecycle.HasFrameMethods(c.GetType())) AddUpdatable(c);
                    Lifecycle.Call(c, Lifecycle.Msg.Awake);
                    if (c.m_Destroyed || !c.m_GameObject.IsLive) return;
                }
                if (!c.m_Running && c.LifecycleEnabled)
                {
                    c.m_Running = true;
                    Lifecycle.Call(c, Lifecycle.Msg.OnEnable);
                }
                else if (c.m_Running && !c.LifecycleEnabled)
                {
                    c.m_Running = false;
                    Lifecycle.Call(c, Lifecycle.Msg.OnDisable);
                }
            }
            else
            {
                if (c.m_Running)
                {
                    c.m_Running = false;
                    Lifecycle.Call(c, Lifecycle.Msg.OnDisable);
                }
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
        }

        // ---- frame phases ----

        static void RunStarts()
        {
            foreach (var c in s_Updatables.ToArray())
            {
                if (c.m_Destroyed || !c.m_Running || c.m_Started) continue;
                c.m_Started = true;
                if (Lifecycle.Call(c, Lifecycle.Msg.Start) is IEnumerator routine && c is MonoBehaviour mb && !c.m_Destroyed)
                    mb.StartCoroutine(routine);
            }
        }

        static void RunPhase(Lifecycle.Msg msg)
        {
            foreach (var c in s_Updatables.ToArray())
                if (!c.m_Destroyed && c.m_Running && c.m_Started) Lifecycle.Call(c, msg);
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay > 0f) s_DelayedDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
            else if (s_PendingSet.Add(obj)) s_PendingDestroy.Add(obj);
        }

        static void ProcessDestroys()
        {
            for (int i = s_DelayedDestroy.Count - 1; i >= 0; i--)
            {
                if (Time.time < s_DelayedDestroy[i].Value) continue;
                QueueDestroy(s_DelayedDestroy[i].Key, 0f);
                s_DelayedDestroy.RemoveAt(i);
            }
            while (s_PendingDestroy.Count > 0)
            {
                var batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                s_PendingSet.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Updatables.RemoveAll(c => c.m_Destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DisableForDestroy(c);
                    if (c.m_Awoken) Lifecycle.Call(c, Lifecycle.Msg.OnDestroy);
                    c.m_GameObject?.m_Components.Remove(c);
                    c.m_Destroyed = true;
                    break;
                case ScriptableObject so:
                    Lifecycle.Call(so, Lifecycle.Msg.OnDisable);
                    Lifecycle.Call(so, Lifecycle.Msg.OnDestroy);
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DisableForDestroy(Component c)
        {
            if (c.m_Running)
            {
                c.m_Running = false;
                Lifecycle.Call(c, Lifecycle.Msg.OnDisable);
            }
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
        }

        static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            CollectSubtree(go, all);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray()) DisableForDestroy(c);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c.m_Awoken && !c.m_Destroyed) Lifecycle.Call(c, Lifecycle.Msg.OnDestroy);
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components) c.m_Destroyed = true;
                g.m_Destroyed = true;
            }
        }

        static void CollectSubtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.m_Transform.m_Children) CollectSubtree(child.gameObject, into);
        }
    }

    // Script messages looked up by name (public or not) on the most derived declaring type, cached per type.
    internal static class Lifecycle
    {
        internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }

        static readonly string[] s_Names = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, MethodInfo[]> s_Cache = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo[] For(Type type)
        {
            if (s_Cache.TryGetValue(type, out var methods)) return methods;
            methods = new MethodInfo[s_Names.Length];
            for (int i = 0; i < s_Names.Length; i++)
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                     && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    var m = t.GetMethod(s_Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (m == null) continue;
                    methods[i] = m;
                    break;
                }
            }
            s_Cache[type] = methods;
            return methods;
        }

        internal static bool HasFrameMethods(Type t)
        {
            var m = For(t);
            return m[(int)Msg.Start] != null || m[(int)Msg.Update] != null || m[(int)Msg.LateUpdate] != null || m[(int)Msg.FixedUpdate] != null;
        }

        // Invokes the message if the type declares it; exceptions are logged like the engine does.
        internal static object Call(Object target, Msg msg)
        {
            MethodInfo m = For(target.GetType())[(int)msg];
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
                return null;
            }
        }
    }

    public class Time
    {
        static double s_Realtime;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        // Simulated wall clock: advances with each frame's unscaled delta, so runs are deterministic.
        public static float realtimeSinceStartup => (float)s_Realtime;

        internal static void Advance(float dt)
        {
            if (dt < 0f) dt = 0f;
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            s_Realtime += dt;
            deltaTime = Math.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
            timeSinceLevelLoad += deltaTime;
        }
    }
}
