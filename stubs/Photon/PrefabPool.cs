// Stand-in for Photon.Pun.IPunPrefabPool and DefaultPool: the prefab source of PhotonNetwork's instantiation.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public interface IPunPrefabPool
    {
        /// <summary>Returns an inactive instance; PhotonNetwork sets up its views and activates it.</summary>
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);

        void Destroy(GameObject gameObject);
    }

    /// <summary>Loads prefabs by path with Resources.Load, caching them in ResourceCache (which callers may fill themselves).</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject res) || res == null)
            {
                res = Resources.Load<GameObject>(prefabId);
                if (res == null)
                {
                    Debug.LogError($"DefaultPool failed to load \"{prefabId}\". Make sure it's in a \"Resources\" folder. Or use a custom IPunPrefabPool.");
                    return null;
                }
                ResourceCache[prefabId] = res;
            }

            bool wasActive = res.activeSelf;
            if (wasActive) res.SetActive(false);
            GameObject instance = Object.Instantiate(res, position, rotation);
            if (wasActive) res.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject)
        {
            Object.Destroy(gameObject);
        }
    }
}
