// 替身：BepInEx 5 的外掛基底、記錄與設定，只有 OagScore 用到的成員；記錄印到主控台
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger => new ManualLogSource(GetType().Name);
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogError(object data) => Console.Error.WriteLine("[Error:" + source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    // 同一段落與鍵只綁一次，再綁取回同一項
    public class ConfigFile
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// <summary>
        /// Entries live only in memory and the description argument is ignored, whereas BepInEx's
        /// ConfigFile also saves bound values to a config file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue(section + "." + key, out var e))
                entries[section + "." + key] = e = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)e;
        }
    }

    public class ConfigEntry<T> { public T Value; }
}
