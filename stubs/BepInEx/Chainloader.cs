// Stand-in for BepInEx's chain loader (BepInEx.Bootstrap): the plug-in registry, and a load call for the host.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host call: what the loader does for one plug-in type. Its GameObject lives across scene loads, and Awake runs in AddComponent.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            GameObject holder = new GameObject(metadata.Name);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return (BaseUnityPlugin)holder.AddComponent(pluginType);
        }

        // Host call: forget every loaded plug-in.
        public static void Reset() => PluginInfos.Clear();
    }
}
