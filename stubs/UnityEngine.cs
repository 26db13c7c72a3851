// Stand-in for UnityEngine's object model, engine loop, time, input and IMGUI; not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>Base of every engine object. Destroyed objects compare equal to null and test false, as in Unity.</summary>
public class Object
{
    internal static readonly List<Object> Live = new();
    internal bool Dead;
    public string name { get; set; } = "";
    public Object() => Live.Add(this);
    public static implicit operator bool(Object o) => o is not null && !o.Dead;
    public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => base.GetHashCode();
    /// <summary>Immediate: the object tests null at once, OnDestroy runs, a GameObject takes its components and children along.</summary>
    public static void Destroy(Object obj) { if (!obj) return; obj.Dead = true; Live.Remove(obj); obj.Destroyed(); }
    internal virtual void Destroyed() { }
    /// <summary>Live objects of type T; as in Unity, components of inactive objects (e.g. prefabs) are left out.</summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
        Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
}

public enum FindObjectsSortMode { None }

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    bool _active = true;
    public Transform transform { get; private set; }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Attach(transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value)
    {
        if (_active == value) return;
        bool was = activeInHierarchy; _active = value;
        if (!was && activeInHierarchy) Wake(); else if (was && !value) Sleep();
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        // UI components need a RectTransform; the plain Transform is swapped as Unity does.
        if ((typeof(UI.Graphic).IsAssignableFrom(type) || type == typeof(RectTransform)) && transform is not RectTransform)
        {
            var old = transform; var r = new RectTransform(); Attach(r); r.Adopt(old); transform = r;
            Components.Remove(old); old.Dead = true; Live.Remove(old);
            if (type == typeof(RectTransform)) return r;
        }
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (activeInHierarchy) c.Wake();
        return c;
    }
    void Attach(Component c) { c.gameObject = this; Components.Add(c); }
    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).OfType<T>().FirstOrDefault();
    internal IEnumerable<Component> Tree(bool inactive)
    {
        if (!inactive && !activeInHierarchy) yield break;
        foreach (var c in Components.ToArray()) yield return c;
        foreach (var child in transform.Children.ToArray()) foreach (var c in child.gameObject.Tree(inactive)) yield return c;
    }
    internal void Wake() { foreach (var c in Tree(false)) if (c && c.gameObject.activeInHierarchy) c.Wake(); }
    void Sleep() { foreach (var c in Tree(true)) c.Sleep(); }
    internal override void Destroyed()
    {
        foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
        foreach (var c in Components.ToArray()) Destroy(c);
        transform.parent?.Children.Remove(transform);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>() => gameObject.Tree(false).OfType<T>().ToArray();
    internal virtual void Wake() { }
    internal virtual void Sleep() { }
    internal override void Destroyed() { Sleep(); gameObject?.Components.Remove(this); }
}

public class Behaviour : Component
{
    bool _enabled = true;
    public bool enabled
    {
        get => _enabled;
        set { if (_enabled == value) return; _enabled = value; if (!value) Sleep(); else if (gameObject.activeInHierarchy) Wake(); }
    }
}

/// <summary>Unity messages (Awake, OnEnable, OnDisable, Update, OnGUI, OnDestroy) are found by name, any visibility.</summary>
public class MonoBehaviour : Behaviour
{
    static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
    bool _awake, _on;
    internal override void Wake()
    {
        if (!_awake) { _awake = true; Send("Awake"); }
        if (this && enabled && !_on && gameObject.activeInHierarchy) { _on = true; Send("OnEnable"); }
    }
    internal override void Sleep() { if (_on) { _on = false; Send("OnDisable"); } }
    internal override void Destroyed() { base.Destroyed(); if (_awake) Send("OnDestroy"); }
    /// <summary>Exceptions are logged and swallowed, as the engine does, so one behaviour can't stop the frame.</summary>
    internal void Send(string message)
    {
        var key = (GetType(), message);
        if (!Messages.TryGetValue(key, out var m))
        {
            for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[key] = m;
        }
        try { m?.Invoke(this, null); }
        catch (TargetInvocationException e) { Console.WriteLine($"[Error  :Unity] {GetType().Name}.{message}: {e.InnerException}"); }
    }
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    Vector3 _local;
    public Transform parent { get; private set; }
    /// <summary>
    /// World position is the parent's position plus the local offset, so rotation and scale are
    /// ignored, unlike Unity's Transform, which applies both.
    /// </summary>
    public Vector3 position { get => parent is null ? _local : parent.position + _local; set => _local = parent is null ? value : value - parent.position; }
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        var world = position; bool was = gameObject.activeInHierarchy;
        this.parent?.Children.Remove(this); this.parent = parent; parent?.Children.Add(this);
        if (worldPositionStays) position = world;
        // Only the waking side is handled: moving an active object under an inactive parent sends
        // no OnDisable here, whereas Unity disables it.
        if (!was && gameObject.activeInHierarchy) gameObject.Wake();
    }
    public void SetAsLastSibling() { if (parent is null) return; parent.Children.Remove(this); parent.Children.Add(this); }
    /// <summary>
    /// Only adds the offset; Unity's TransformPoint also applies rotation and scale.
    /// </summary>
    public Vector3 TransformPoint(Vector3 position) => this.position + position;
    internal void Adopt(Transform old)
    {
        _local = old._local; parent = old.parent;
        if (parent is not null) parent.Children[parent.Children.IndexOf(old)] = this;
        foreach (var c in old.Children) { c.parent = this; Children.Add(c); }
    }
}

public class RectTransform : Transform
{
    /// <summary>
    /// Anchors start at (0,0) here, while a new RectTransform in Unity starts with both at
    /// (0.5,0.5).
    /// </summary>
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 offsetMin { get; set; }
    public Vector2 offsetMax { get; set; }
    public Vector2 pivot { get; set; } = new(.5f, .5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100, 100);
    /// <summary>
    /// Built from sizeDelta and pivot alone, which matches Unity only when anchorMin equals
    /// anchorMax; Unity also adds the anchor span of the parent's rect.
    /// </summary>
    public Rect rect => new(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
}

public class Renderer : Component
{
    /// <summary>
    /// A fixed unit box at the position, unlike Unity, which derives bounds from the rendered
    /// geometry.
    /// </summary>
    public Bounds bounds => new(transform.position, Vector3.one);
    public Material sharedMaterial { get; set; }
}

public class LineRenderer : Renderer
{
    public bool useWorldSpace { get; set; }
    public bool loop { get; set; }
    public int positionCount { get; set; }
    public float widthMultiplier { get; set; } = 1;
    public Color startColor { get; set; }
    public Color endColor { get; set; }
    /// <summary>
    /// The position itself is discarded; Unity's LineRenderer stores it for drawing.
    /// </summary>
    public void SetPosition(int index, Vector3 position) { if (index < 0 || index >= positionCount) throw new ArgumentOutOfRangeException(nameof(index)); }
}

public enum LightType { Spot, Directional, Point }
public enum LightShadows { None, Hard, Soft }

public class Light : Behaviour
{
    public LightType type { get; set; }
    public Color color { get; set; }
    public float range { get; set; } = 10;
    public LightShadows shadows { get; set; }
    public float intensity { get; set; } = 1;
}

/// <summary>
/// The shader argument is ignored; a Unity material takes it as its shader.
/// </summary>
public class Material : Object { public Material(Shader shader) { } }

public class Shader : Object
{
    /// <summary>Every shader name resolves: the stand-in renders nothing, so any shader will do.</summary>
    public static Shader Find(string name) => new() { name = name };
}

public class Sprite : Object { }
public class ScriptableObject : Object { }

public class Animator : Behaviour
{
    readonly Dictionary<string, bool> _bools = new();
    /// <summary>
    /// Any name can be set and read back without a controller; in Unity, parameters come from the
    /// AnimatorController, and an undefined one is not stored and reads false.
    /// </summary>
    public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
    public void SetBool(string name, bool value) => _bools[name] = value;
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color red => new(1, 0, 0);
    public static Color white => new(1, 1, 1);
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public Vector2 center => new(x + width / 2, y + height / 2);
}

public struct Bounds
{
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 extents => size * .5f;
    public void Encapsulate(Bounds b)
    {
        Vector3 lo = center - extents, hi = center + extents, blo = b.center - b.extents, bhi = b.center + b.extents;
        lo = new(Math.Min(lo.x, blo.x), Math.Min(lo.y, blo.y), Math.Min(lo.z, blo.z));
        hi = new(Math.Max(hi.x, bhi.x), Math.Max(hi.y, bhi.y), Math.Max(hi.z, bhi.z));
        size = hi - lo; center = lo + size * .5f;
    }
}

public struct RaycastHit { public float distance; }

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
}

/// <summary>
/// Fixed fields a host may overwrite, unlike Unity's read-only properties, which report the real
/// window size.
/// </summary>
public static class Screen { public static int width = 1920, height = 1080; }

public static class Time
{
    public static int frameCount { get; internal set; }
    public static double realtimeSinceStartupAsDouble { get; internal set; }
    public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
    public static float unscaledTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
}

public enum KeyCode
{
    None, Backspace, Tab, Return, Escape, Space, Delete, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, UpArrow, DownArrow, RightArrow, LeftArrow,
    RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0, Mouse1, Mouse2
}

/// <summary>Input state a host sets. Held keys stay until released; Press and Type last for the next frame only.</summary>
public static class Input
{
    static readonly HashSet<KeyCode> Held = new(), Down = new();
    static readonly HashSet<int> Mouse = new();
    public static string inputString { get; private set; } = "";
    public static void SetKey(KeyCode key, bool held) { if (held) Held.Add(key); else Held.Remove(key); }
    public static void Press(KeyCode key) => Down.Add(key);
    public static void SetMouseButton(int button, bool held) { if (held) Mouse.Add(button); else Mouse.Remove(button); }
    public static void Type(string text) => inputString += text;
    public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    public static bool GetMouseButton(int button) => Mouse.Contains(button);
    /// <summary>Clears this frame's presses and typed text; keys set with SetKey stay held.</summary>
    public static void ResetInputAxes() { Down.Clear(); inputString = ""; }
}

/// <summary>The engine's frame: advances Time, then Update and OnGUI on every live, enabled behaviour of an active object.</summary>
public static class EngineLoop
{
    public static void Step(float deltaSeconds)
    {
        Time.frameCount++; Time.unscaledDeltaTime = deltaSeconds;
        Time.realtimeSinceStartupAsDouble += deltaSeconds; Time.unscaledTime = Time.realtimeSinceStartup;
        GUI.Drawn.Clear();
        // OnGUI is sent once per frame after all Updates, and Start and LateUpdate are never sent;
        // Unity sends OnGUI once per GUI event, such as Layout and Repaint, and calls Start before
        // the first Update.
        foreach (var message in new[] { "Update", "OnGUI" })
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (b && b.enabled && b.gameObject.activeInHierarchy) b.Send(message);
        Input.ResetInputAxes();
    }
}

public class GUIStyle
{
    public int fontSize { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; } = true;
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; }
}

public class GUISkin { public GUIStyle box { get; set; } = new(); public GUIStyle label { get; set; } = new(); }
public sealed class GUILayoutOption { }

/// <summary>Records the text drawn this frame in Drawn instead of rendering it.</summary>
public static class GUI
{
    public static readonly List<string> Drawn = new();
    public static Color contentColor { get; set; } = Color.white;
    public static GUISkin skin { get; } = new();
    public static void Box(Rect position, string text) => Drawn.Add(text);
    public static void Label(Rect position, string text) => Drawn.Add(text);
}

public static class GUILayout
{
    public static void BeginArea(Rect screenRect, GUIStyle style) { }
    public static void EndArea() { }
    public static void Label(string text, params GUILayoutOption[] options) => GUI.Drawn.Add(text);
    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Drawn.Add(text);
}
