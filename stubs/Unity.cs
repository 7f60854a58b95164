// Stand-in for the Unity engine's core: objects, components and their messages, the frame loop (Engine.Frame),
// the maths (handed to System.Numerics), JsonUtility, Physics walls, Animator parameters and the cursor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using N = System.Numerics;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }
public enum FindObjectsInactive { Exclude, Include }
public enum CursorLockMode { None, Locked, Confined }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public class Object
{
    public virtual string name { get; set; }
    public HideFlags hideFlags;
    public static void DontDestroyOnLoad(Object target) { }
    public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
        GameObject.Live.Where(g => findObjectsInactive == FindObjectsInactive.Include || g.activeInHierarchy)
            .SelectMany(g => g.components).OfType<T>().FirstOrDefault();
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> Live = new();
    internal readonly List<Component> components = new();
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Live.Add(this);
        transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        foreach (var t in components.Where(t => t != typeof(RectTransform))) AddComponent(t);
    }

    public void SetActive(bool value) => activeSelf = value;

    public Component AddComponent(Type componentType)
    {
        var c = (Component)Activator.CreateInstance(componentType, true);
        c.gameObject = this;
        components.Add(c);
        // Awake is sent as soon as the component is added, even on an inactive object, whereas
        // Unity holds it back until the object becomes active.
        Engine.Send(c, "Awake");
        return c;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => !includeInactive && !activeInHierarchy ? Array.Empty<T>()
        : components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

/// <summary>
/// Behaviours have no enabled flag here, so every component on an active object receives Update and
/// LateUpdate; Unity skips disabled ones.
/// </summary>
public class Behaviour : Component { }
public class MonoBehaviour : Behaviour { }

// Each transform keeps its own position and rotation: a parent doesn't move its children.
public class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 position { get; set; }
    public Quaternion rotation { get; set; } = Quaternion.identity;
    public Vector3 localPosition { get => position; set => position = value; }
    public Quaternion localRotation { get => rotation; set => rotation = value; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 localEulerAngles { get => eulerAngles; set => eulerAngles = value; }
    public Vector3 forward => rotation * Vector3.forward;

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
    }
}

public class RectTransform : Transform
{
    public Vector2 sizeDelta, anchoredPosition;
}

// The host's loop: one call is one frame.
public static class Engine
{
    public static void Frame(float deltaTime = 1 / 60f)
    {
        Time.deltaTime = deltaTime;
        // Only Update and LateUpdate are sent each frame. Unity also sends Start, OnEnable and
        // OnDisable, including from SetActive, and none of these are sent here.
        foreach (var message in new[] { "Update", "LateUpdate" })
            foreach (var c in GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).ToList())
                Send(c, message);
        InputSystem.Mouse.current?.delta.Set(Vector2.zero);
    }

    internal static void Send(Component c, string message)
    {
        MethodInfo m = null;
        for (var t = c.GetType(); t != null && m == null; t = t.BaseType)
            m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        m?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

public static class Time { public static float deltaTime; }
public static class Cursor { public static CursorLockMode lockState; }
public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine(message);
}

public static class JsonUtility
{
    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
}

public static class Mathf
{
    public const float PI = MathF.PI, Deg2Rad = PI / 180, Rad2Deg = 180 / PI;
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Clamp01(float value) => Math.Clamp(value, 0, 1);
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0, length);
    public static float MoveTowards(float current, float target, float maxDelta) =>
        Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default;
    public static Vector2 one => new(1, 1);
    public float sqrMagnitude => x * x + y * y;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    public static Vector2 ClampMagnitude(Vector2 v, float maxLength) => v.magnitude > maxLength ? v * (maxLength / v.magnitude) : v;
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    Quaternion(N.Quaternion q) : this(q.X, q.Y, q.Z, q.W) { }
    N.Quaternion Numerics => new(x, y, z, w);
    public static Quaternion identity => new(0, 0, 0, 1);

    // Unity's order: Z, then X, then Y.
    public static Quaternion Euler(float x, float y, float z) => new(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new(N.Quaternion.Slerp(a.Numerics, b.Numerics, Mathf.Clamp01(t)));
    public static float Angle(Quaternion a, Quaternion b) => 2 * MathF.Acos(Mathf.Min(Math.Abs(N.Quaternion.Dot(a.Numerics, b.Numerics)), 1)) * Mathf.Rad2Deg;

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var r = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), q.Numerics);
        return new Vector3(r.X, r.Y, r.Z);
    }

    public Vector3 eulerAngles => new(
        Mathf.Repeat(MathF.Asin(Mathf.Clamp(2 * (w * x - y * z), -1, 1)) * Mathf.Rad2Deg, 360),
        Mathf.Repeat(Mathf.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y)) * Mathf.Rad2Deg, 360),
        Mathf.Repeat(Mathf.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z)) * Mathf.Rad2Deg, 360));
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    /// <summary>
    /// Each channel is truncated, so 0.5 gives 127, while Unity rounds it to 128.
    /// </summary>
    public static implicit operator Color32(Color c) =>
        new((byte)(Mathf.Clamp01(c.r) * 255), (byte)(Mathf.Clamp01(c.g) * 255), (byte)(Mathf.Clamp01(c.b) * 255), (byte)(Mathf.Clamp01(c.a) * 255));
}

public record struct Color32(byte r, byte g, byte b, byte a);

public class Renderer : Component { public bool enabled = true; }
public class SkinnedMeshRenderer : Renderer { public Transform[] bones; }

public class Animator : Behaviour
{
    readonly Dictionary<int, bool> bools = new();
    readonly Dictionary<int, float> floats = new();
    /// <summary>
    /// string.GetHashCode is randomised per process on .NET, so ids agree only within one run,
    /// unlike Unity's fixed hash.
    /// </summary>
    public static int StringToHash(string name) => name.GetHashCode();
    public bool GetBool(int id) => bools.GetValueOrDefault(id);
    public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
    public float GetFloat(int id) => floats.GetValueOrDefault(id);
    public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
}

public struct LayerMask
{
    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new() { value = intVal };
}

public struct RaycastHit { public float distance; }

// The world is the walls that the host places: a point on each and the way it faces.
public static class Physics
{
    public const int DefaultRaycastLayers = ~4;
    public static readonly List<(Vector3 point, Vector3 normal)> Walls = new();

    /// <summary>
    /// Walls are endless planes, and the layer mask and trigger option are ignored, unlike Unity's
    /// colliders. A cast from z = 0 with radius 0.2 heading (0, 0, -1) at a wall on z = -1 facing
    /// +z gets closing 1 and gap 0.8, so a distance of 0.8.
    /// </summary>
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = new RaycastHit { distance = float.MaxValue };
        foreach (var (point, normal) in Walls)
        {
            float closing = -Vector3.Dot(direction, normal), gap = Vector3.Dot(origin - point, normal) - radius;
            if (closing > 0 && gap >= 0 && gap / closing < hitInfo.distance) hitInfo.distance = gap / closing;
        }
        return hitInfo.distance <= maxDistance;
    }
}
