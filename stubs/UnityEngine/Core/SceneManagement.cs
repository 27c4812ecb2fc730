// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode). Scenes hold no
// assets: a load destroys the scene objects (DontDestroyOnLoad ones stay) and lets the stand-in game
// build the new scene through EngineLoop.BuildScene.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public string name => SceneManager.Data(m_Handle)?.Name;
        /// <summary>
        /// The path is always built from the scene's name under Assets/Scenes in this stub, whereas
        /// Unity returns the scene asset's actual project path, wherever that asset lives.
        /// </summary>
        public string path => SceneManager.Data(m_Handle) is SceneManager.SceneData d ? "Assets/Scenes/" + d.Name + ".unity" : null;
        public bool isLoaded => SceneManager.Data(m_Handle)?.Loaded ?? false;
        public bool IsValid() => SceneManager.Data(m_Handle) != null;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            // An unloaded or invalid scene gives an empty array here, while Unity throws an
            // ArgumentException saying the scene is not loaded.
            if (!isLoaded) return list.ToArray();
            foreach (var go in EngineLoop.AllGameObjects())
                if (go.transform.parent == null && !go.m_IsAsset && go.m_SceneHandle == m_Handle) list.Add(go);
            return list.ToArray();
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public bool Loaded;
        }

        static readonly List<SceneData> s_Scenes = new List<SceneData>();
        static int s_NextHandle;
        static readonly Queue<KeyValuePair<string, LoadSceneMode>> s_PendingLoads = new Queue<KeyValuePair<string, LoadSceneMode>>();

        internal static int ActiveHandle;
        internal static readonly int DontDestroyOnLoadHandle;

        static SceneManager()
        {
            ActiveHandle = NewScene("Init").Handle;
            DontDestroyOnLoadHandle = NewScene("DontDestroyOnLoad").Handle;
        }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        // Like the engine, the load completes at the start of the next frame (EngineLoop.Step).
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Any name is queued here and later becomes a new scene. Unity instead logs an error
            // and loads nothing when the scene is not in the build settings.
            s_PendingLoads.Enqueue(new KeyValuePair<string, LoadSceneMode>(sceneName, mode));
        }

        // Each handler runs on its own; an exception is logged like the engine does and the rest still run.
        static void Raise<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (T h in handlers.GetInvocationList())
            {
                try { call(h); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static SceneData Data(int handle)
        {
            foreach (var s in s_Scenes)
                if (s.Handle == handle) return s;
            return null;
        }

        static SceneData NewScene(string name)
        {
            var d = new SceneData { Handle = ++s_NextHandle, Name = name, Loaded = true };
            s_Scenes.Add(d);
            return d;
        }

        internal static void ProcessPendingLoad()
        {
            while (s_PendingLoads.Count > 0)
            {
                var load = s_PendingLoads.Dequeue();
                Scene old = GetActiveScene();
                if (load.Value == LoadSceneMode.Single)
                {
                    foreach (var s in s_Scenes.ToArray())
                    {
                        if (!s.Loaded || s.Handle == DontDestroyOnLoadHandle) continue;
                        foreach (var root in new Scene(s.Handle).GetRootGameObjects()) EngineLoop.DestroyNow(root);
                        s.Loaded = false;
                        Raise(sceneUnloaded, h => h(new Scene(s.Handle)));
                    }
                }
                var scene = new Scene(NewScene(load.Key).Handle);
                int previous = ActiveHandle;
                ActiveHandle = scene.handle;
                Time.timeSinceLevelLoad = 0f;
                try { EngineLoop.BuildScene?.Invoke(scene); }
                catch (Exception e) { Debug.LogException(e); }
                if (load.Value == LoadSceneMode.Single) Raise(activeSceneChanged, h => h(old, scene));
                else ActiveHandle = previous;
                Raise(sceneLoaded, h => h(scene, load.Value));
            }
        }
    }
}
