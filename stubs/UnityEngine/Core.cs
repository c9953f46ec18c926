// 代替品(stand-in):Unity 引擎 UnityEngine.dll 的最小替身,不是引擎本身。
// 只含插件、示例宿主与测试调用的成员:对象生命周期、数学类型、按键、时间与面板(IMGUI)调用。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public string name;

        // 与 Unity 相同:已销毁的对象与 null 相等
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a._destroyed, bn = (object)b == null || b._destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        // 立即销毁(Unity 推迟到帧末);组件先收到 OnDestroy
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go) { foreach (var c in go.components.ToArray()) Destroy(c); GameObject.live.Remove(go); }
            if (o is Component comp) { Call(comp, "OnDestroy"); comp.gameObject.components.Remove(comp); }
            o._destroyed = true;
        }
        /// <summary>
        /// This is only a shallow field copy: a copied GameObject shares its component list and is
        /// not registered as live. Unity clones the whole object with its components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();
        /// <summary>
        /// Does nothing here; Unity marks the object to survive scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.live.SelectMany(g => g.components.Cast<Object>().Concat(new[] { g })).OfType<T>().ToArray();

        // Unity 的消息调用:按名字调用(私有)方法;异常像 Unity 一样只打印
        internal static void Call(object target, string method)
        {
            try { target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; live.Add(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Call(c, "Awake");
            return c;
        }
        public void SendMessage(string methodName) { foreach (var c in components.ToArray()) if (c != null) Call(c, methodName); }
    }

    public class Component : Object { public GameObject gameObject; }
    public class MonoBehaviour : Component { }

    // 替身自带的帧循环:宿主(示例与测试)每帧调用一次
    public static class Application
    {
        public static void RunFrame(Action render)
        {
            // Time advances a fixed 1/60 s per frame, unlike Unity, where it follows the real
            // clock.
            Time.time += 1f / 60f;
            Graphics.drawn.Clear();
            GUI.shown.Clear();
            foreach (var go in Object.FindObjectsOfType<GameObject>()) go.SendMessage("Update");
            foreach (var go in Object.FindObjectsOfType<GameObject>()) go.SendMessage("OnGUI");
            render();
            Input.keysDown.Clear();
        }
        // 游戏退出:销毁所有对象
        public static void Quit() { foreach (var go in Object.FindObjectsOfType<GameObject>()) Object.Destroy(go); }
    }

    public static class Time { public static float time; }

    public enum KeyCode { None = 0, D = 100, RightAlt = 307, LeftAlt = 308 }

    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();   // 宿主:本帧按下的键
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        /// <summary>
        /// GetKey is true only in the frame a key is pressed, unlike Unity, where it stays true
        /// while the key is held. A shortcut's modifiers must therefore be pressed in the same
        /// frame as its main key.
        /// </summary>
        public static bool GetKey(KeyCode key) => keysDown.Contains(key);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Abs(float f) => Math.Abs(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public Vector3 normalized { get { float m = (float)Math.Sqrt(x * x + y * y + z * z); return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }

    // 替身只记下缩放(宿主据此认出层的半径)
    public struct Matrix4x4
    {
        public Vector3 lossyScale;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { lossyScale = s };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        /// <summary>
        /// t is not clamped here, while Unity's Color.Lerp clamps it to 0..1.
        /// </summary>
        public static Color Lerp(Color p, Color q, float t)
            => new Color(p.r + (q.r - p.r) * t, p.g + (q.g - p.g) * t, p.b + (q.b - p.b) * t, p.a + (q.a - p.a) * t);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        private static byte B(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    // IMGUI:每个控件在本帧的"屏幕"上记一行文字(宿主打印);宿主的点击与输入交给同名控件
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static readonly List<string> shown = new List<string>();
        public static string click, typed;
        /// <summary>
        /// A button fires when its label equals the host's click text, and the first such control
        /// uses up the click. Unity takes clicks from mouse events over the control instead.
        /// </summary>
        internal static bool Clicked(string label) { if (click != label) return false; click = null; return true; }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
            => shown.Add($"[预览 {position.width:0}x{position.height:0} · 贴图 {image.width}x{image.height} · uv {texCoords.x:0.00},{texCoords.y:0.00} {texCoords.width:0.00}x{texCoords.height:0.00}]");
        /// <summary>
        /// Does nothing, so the panel can't be moved; in Unity this lets the window be dragged.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            GUI.shown.Add("== " + text + " ==");
            func(id);
            return screenRect;
        }
        public static void Label(string text) => GUI.shown.Add(text);
        public static bool Button(string text) { GUI.shown.Add("[" + text + "]"); return GUI.Clicked(text); }
        public static string TextField(string text)
        {
            if (GUI.typed != null) { text = GUI.typed; GUI.typed = null; }
            GUI.shown.Add("路径: " + text);
            return text;
        }
        public static int Toolbar(int selected, string[] texts)
        {
            GUI.shown.Add(string.Join(" | ", texts.Select((t, i) => i == selected ? "<" + t + ">" : t)));
            for (int i = 0; i < texts.Length; i++) if (GUI.Clicked(texts[i])) return i;
            return selected;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0, 0, width, height);
    }
}
