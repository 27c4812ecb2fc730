// Stand-in for UnityEngine.AssetBundle and UnityEngine.AI.NavMeshAgent (engine types the stand-in game
// refers to; no bundles are read from disk and no navigation is simulated).
using System.Collections.Generic;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        internal readonly Dictionary<string, Object> m_Assets = new Dictionary<string, Object>(System.StringComparer.OrdinalIgnoreCase);

        public Object LoadAsset(string name) => LoadAsset<Object>(name);

        public T LoadAsset<T>(string name) where T : Object =>
            m_Assets.TryGetValue(name ?? "", out var o) && o is T t && t != null ? t : null;
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
    }
}
