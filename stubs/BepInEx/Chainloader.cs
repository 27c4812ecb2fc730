// Stand-in for BepInEx.Bootstrap.Chainloader, the part of BepInEx that loads plug-ins into the running game.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object all plug-ins live on; kept across scene loads.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>The config folder of the plug-in being created (read by BaseUnityPlugin's constructor).</summary>
        internal static string ConfigDirectoryForLoad { get; private set; }

        /// <summary>
        /// Finds the [BepInPlugin] type in <paramref name="assembly"/> and adds it to ManagerObject (its Awake runs then),
        /// with its config file in <paramref name="configDir"/>. A plug-in whose instance is still alive is not loaded twice.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Assembly assembly, string configDir)
        {
            Type pluginType = null;
            BepInPlugin metadata = null;
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata != null)
                {
                    pluginType = type;
                    break;
                }
            }
            if (pluginType == null)
                throw new InvalidOperationException($"No [BepInPlugin] class in assembly '{assembly.GetName().Name}'.");

            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded) && loaded.Instance != null)
                return loaded.Instance;

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            Log.LogInfo($"Loading [{info}]");
            ConfigDirectoryForLoad = configDir;
            try
            {
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            }
            finally
            {
                ConfigDirectoryForLoad = null;
            }
            return info.Instance;
        }
    }
}
