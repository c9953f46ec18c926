// 代替品(stand-in):BepInEx 5 模组加载器的最小替身,不是加载器本身。
// 只含插件、示例宿主与测试调用的成员:插件特性与基类、配置文件、日志、路径、Chainloader,
// 以及 BepInEx 所带 HarmonyX 的两个调用(交给真正的 Lib.Harmony 完成)。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name;
        /// <summary>
        /// The version argument is dropped here; BepInEx keeps it on the attribute as Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine("BepInEx", "config");   // 宿主可改
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // 与加载器相同:在管理对象上为每个带 BepInPlugin 的插件类添加组件(随即运行 Awake)
        public static void Start(Assembly plugins)
        {
            // Plugin types are taken only from the assembly passed in. The real Chainloader.Start
            // takes no argument, loads assemblies from the plugins folder and orders plugins by
            // their declared dependencies.
            var manager = new GameObject("BepInEx_Manager");
            foreach (var t in plugins.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin), false))
                    manager.AddComponent(t);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string sourceName) { _name = sourceName; }
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogDebug(object data) => Log("Debug  ", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // 读 <配置目录>/<GUID>.cfg 的 [节] 与 "键 = 值" 行;文件里没有或读不懂的项保留默认值
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// This only reads the file and never creates or saves it. BepInEx's ConfigFile also writes
        /// the file, with defaults and descriptions, when settings are bound.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription.AcceptableValues) { Value = defaultValue };
            if (_values.TryGetValue(section + "\n" + key, out var text))
            {
                try { entry.Value = typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _acceptable;
        private T _value;
        internal ConfigEntry(AcceptableValueBase acceptable) { _acceptable = acceptable; }
        // 与加载器相同:超出可接受范围的值被夹回范围内
        public T Value { get => _value; set => _value = _acceptable != null ? (T)_acceptable.Clamp(value) : value; }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it for the written config
        /// file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value) => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? (object)_max : value;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;
        public AcceptableValueList(params T[] acceptableValues) { _values = acceptableValues; }
        public override object Clamp(object value) => Array.IndexOf(_values, (T)value) >= 0 ? value : _values[0];
    }

    // 配置文件里写作 "D + LeftAlt":主键在前
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = str.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX(随 BepInEx 提供)的两个调用,交给 Lib.Harmony
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
