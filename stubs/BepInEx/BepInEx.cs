// Stand-in for BepInEx, the loader that hosts the plug-ins inside the game: the plug-in base
// class, its attributes, the log, and a chainloader that the host calls to load plug-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
        }

        /// <summary>
        /// Every dependency the plug-ins here name is hard, so the stand-in treats each as hard.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    /// <summary>
    /// A plug-in is a behaviour on the chainloader's manager object, with a log named after it.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// The plug-in opens this namespace but takes nothing from it; the type only makes the
    /// namespace exist.
    /// </summary>
    internal static class ConfigurationNamespace
    {
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Prints each line to the console with its level and source, as BepInEx's console does.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName.PadLeft(20) + "] " + data);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>
        /// The one object that carries every loaded plug-in.
        /// </summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Adds the plug-in types to the manager object, each after the plug-ins it depends on. A
        /// plug-in whose hard dependency is not loaded is skipped.
        /// </summary>
        public static void Load(params Type[] pluginTypes)
        {
            if (ManagerObject == null)
                ManagerObject = new GameObject("BepInEx_Manager");

            var loaded = new HashSet<string>();
            var pending = pluginTypes.ToList();
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (Type type in pending.ToArray())
                {
                    if (!type.GetCustomAttributes<BepInDependency>().All(d => loaded.Contains(d.DependencyGUID)))
                        continue;

                    ManagerObject.AddComponent(type);
                    loaded.Add(Guid(type));
                    pending.Remove(type);
                    progress = true;
                    log.LogInfo("已加载插件: " + Guid(type));
                }
            }

            foreach (Type type in pending)
                log.LogError("跳过插件 " + Guid(type) + "：缺少硬依赖。");
        }

        private static string Guid(Type type)
        {
            return type.GetCustomAttribute<BepInPlugin>().GUID;
        }
    }
}
