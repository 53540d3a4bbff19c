// Stand-in for the BepInEx mod loader, which can't be had here.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string Name;

        /// <summary>
        /// Only the name is kept here, while BepInEx's attribute also keeps the GUID and the parsed
        /// version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogWarning(object data) => Console.WriteLine($"[Warning: {sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error: {sourceName}] {data}");
    }
}
