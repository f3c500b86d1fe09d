// Stand-in for the Unity engine: the few types the plug-in and the game's classes use, with a plain scene
// (objects, components, transforms), box raycasts and the frame loop that the host drives through Application.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using N = System.Numerics;

namespace UnityEngine;

public struct Vector3 : IFormattable
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 one => new Vector3(1, 1, 1);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 down => new Vector3(0, -1, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);

    public float this[int i]
    {
        // Any index other than 0 or 1 reads or writes z, whereas Unity throws
        // IndexOutOfRangeException for an index outside 0 to 2.
        get => i == 0 ? x : i == 1 ? y : z;
        set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public override string ToString() => ToString(null, null);
    public string ToString(string format) => ToString(format, null);
    public string ToString(string format, IFormatProvider formatProvider)
    {
        var c = CultureInfo.InvariantCulture;
        format ??= "F2";
        return $"({x.ToString(format, c)}, {y.ToString(format, c)}, {z.ToString(format, c)})";
    }

    internal N.Vector3 ToNumerics() => new N.Vector3(x, y, z);
    internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
}

public struct Quaternion
{
    public float x, y, z, w;

    public static Quaternion identity => From(N.Quaternion.Identity);

    // System.Numerics applies roll (z), pitch (x), then yaw (y): the order of Unity's Euler.
    public static Quaternion Euler(float x, float y, float z) =>
        From(N.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180f, x * MathF.PI / 180f, z * MathF.PI / 180f));

    public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.ToNumerics() * b.ToNumerics());
    public static Vector3 operator *(Quaternion q, Vector3 v) =>
        Vector3.From(N.Vector3.Transform(v.ToNumerics(), q.ToNumerics()));
    public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.ToNumerics()));

    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        var z = forward.normalized;
        var x = Vector3.Cross(up, z);
        // Looking along up itself: any right axis will do.
        if (x.sqrMagnitude < 1e-6f)
            x = Vector3.Cross(Math.Abs(z.y) < 0.9f ? Vector3.up : Vector3.forward, z);
        x = x.normalized;
        var y = Vector3.Cross(z, x);
        return From(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
            x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1)));
    }

    private N.Quaternion ToNumerics() => new N.Quaternion(x, y, z, w);
    private static Quaternion From(N.Quaternion q) => new Quaternion { x = q.X, y = q.Y, z = q.Z, w = q.W };
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
}

/// <summary>
/// Only these keys exist, numbered from zero in this order rather than with Unity's KeyCode values.
/// </summary>
public enum KeyCode { None, Mouse0, Mouse1, Mouse2, LeftShift, LeftControl, LeftAlt }

public enum PrimitiveType { Sphere, Cube }

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct LayerMask
{
    public int value;

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new LayerMask { value = value };
}

public class Object
{
    public string name;
    internal bool destroyed;

    // As in Unity, a destroyed object compares equal to null.
    public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

    /// <summary>
    /// Unlike Unity, this sends no Awake to the copied behaviours, so a copy only ever receives
    /// Update; its fields come from CopyFields.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var copies = new Dictionary<object, object>();
        var clone = CloneObjects(original, copies);
        foreach (var pair in copies.Where(p => p.Key is Component && !(p.Key is Transform)))
            CopyFields((Component)pair.Key, (Component)pair.Value, copies);
        clone.name = original.name + "(Clone)";
        clone.transform.position = position;
        clone.transform.rotation = rotation;
        // Prefabs are stored inactive here; a copy comes out active, as a copy of a prefab asset does.
        clone.SetActive(true);
        return clone;
    }

    private static GameObject CloneObjects(GameObject original, Dictionary<object, object> copies)
    {
        var clone = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
        var t = clone.transform;
        t.localPosition = original.transform.localPosition;
        t.localRotation = original.transform.localRotation;
        t.localScale = original.transform.localScale;
        copies[original] = clone;
        copies[original.transform] = t;
        foreach (var component in original.components.Where(c => !(c is Transform)))
        {
            var copy = (Component)Activator.CreateInstance(component.GetType(), true);
            copy.gameObject = clone;
            clone.components.Add(copy);
            copies[component] = copy;
        }
        foreach (var child in original.transform.children)
        {
            var childClone = CloneObjects(child.gameObject, copies);
            childClone.transform.SetParentLocal(t);
        }
        return clone;
    }

    /// <summary>
    /// Every instance field is copied, private and unserialised ones included, and reference values
    /// such as lists are shared with the original rather than duplicated. Unity copies only
    /// serialised fields and gives the copy its own lists.
    /// </summary>
    private static void CopyFields(Component from, Component to, Dictionary<object, object> copies)
    {
        for (var type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var value = field.GetValue(from);
                // References into the copied hierarchy point at the copies.
                field.SetValue(to, value != null && copies.TryGetValue(value, out var copy) ? copy : value);
            }
        }
    }

    /// <summary>
    /// Destruction happens at once: OnDestroy runs and the object compares equal to null straight
    /// away, whereas Unity waits until the end of the frame.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj == null)
            return;
        if (obj is GameObject go)
        {
            foreach (var behaviour in go.components.OfType<MonoBehaviour>().ToList())
                Send(behaviour, "OnDestroy");
            foreach (var child in go.transform.children.ToList())
                Destroy(child.gameObject);
            go.transform.SetParentLocal(null);
            go.components.ForEach(c => c.destroyed = true);
            GameObject.all.Remove(go);
        }
        else if (obj is Component component)
        {
            if (component is MonoBehaviour behaviour)
                Send(behaviour, "OnDestroy");
            component.gameObject.components.Remove(component);
        }
        obj.destroyed = true;
    }

    public static void DestroyImmediate(Object obj) => Destroy(obj);

    // There are no scene loads here.
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.all.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().ToArray();

    // Awake, Update and OnDestroy are private methods of the behaviours: found by name, as the engine does.
    internal static void Send(MonoBehaviour behaviour, string message) =>
        behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(behaviour, null);
}

public class GameObject : Object
{
    internal static readonly List<GameObject> all = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
        components.Add(new Transform { gameObject = this });
        all.Add(this);
    }

    public Transform transform => (Transform)components[0];
    public int layer;
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only the flag changes: unlike Unity, no OnEnable, OnDisable or first Awake is sent.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        if (component is MonoBehaviour behaviour && activeInHierarchy)
            Send(behaviour, "Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy)
            return new T[0];
        return components.OfType<T>()
            .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
            .ToArray();
    }

    /// <summary>
    /// Unlike Unity, no MeshFilter is added, and Physics.Raycast here never finds a sphere's
    /// SphereCollider.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshRenderer>();
        if (type == PrimitiveType.Sphere)
            go.AddComponent<SphereCollider>();
        else
            go.AddComponent<BoxCollider>();
        return go;
    }
}

public class Component : Object
{
    public GameObject gameObject;

    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
}

public class MonoBehaviour : Component { }

public class Transform : Component
{
    private Transform _parent;
    internal readonly List<Transform> children = new List<Transform>();

    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    // World space follows the parent chain; scale is left out.
    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
        set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    // Setting the parent keeps the world position and rotation.
    public Transform parent
    {
        get => _parent;
        set
        {
            var p = position;
            var r = rotation;
            SetParentLocal(value);
            position = p;
            rotation = r;
        }
    }

    internal void SetParentLocal(Transform value)
    {
        _parent?.children.Remove(this);
        _parent = value;
        _parent?.children.Add(this);
    }
}

public class Renderer : Component
{
    private Material _material;

    public bool enabled = true;

    public Material material
    {
        get => _material ??= new Material(Shader.Find("Standard"));
        set => _material = value;
    }
}

public class MeshRenderer : Renderer { }

public class LineRenderer : Renderer
{
    private readonly List<Vector3> _positions = new List<Vector3>();

    public float startWidth, endWidth;
    public bool useWorldSpace = true;
    public Color startColor = new Color(1f, 1f, 1f), endColor = new Color(1f, 1f, 1f);
    public int numCapVertices, numCornerVertices;

    public int positionCount
    {
        get => _positions.Count;
        set
        {
            while (_positions.Count < value) _positions.Add(Vector3.zero);
            _positions.RemoveRange(value, _positions.Count - value);
        }
    }

    public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    public Vector3 GetPosition(int index) => _positions[index];
}

public class Material
{
    private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
    private readonly HashSet<string> _keywords = new HashSet<string>();

    public Material(Shader shader) { this.shader = shader; }

    public Shader shader;
    public Color color = new Color(1f, 1f, 1f);
    public int renderQueue = 2000;

    public void SetFloat(string name, float value) => _floats[name] = value;
    public void EnableKeyword(string keyword) => _keywords.Add(keyword);
}

public class Shader
{
    private static readonly string[] BuiltIn = { "Standard", "Sprites/Default", "Unlit/Color", "Hidden/Internal-Colored" };

    public string name;

    /// <summary>
    /// Only these four names resolve; Unity also finds any other shader included in the build.
    /// </summary>
    public static Shader Find(string name) => BuiltIn.Contains(name) ? new Shader { name = name } : null;
}

public class Collider : Component
{
    public bool enabled = true;
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
}

public class SphereCollider : Collider { }

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
}

public static class Physics
{
    // Each enabled box on an active object of a masked layer is an axis-aligned box; the nearest face in range wins.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        // The box's rotation is ignored, only its own localScale sizes it, and
        // queryTriggerInteraction is unused. Unlike Unity, sphere colliders are never hit.
        hitInfo = default;
        var found = false;
        var dir = direction.normalized;
        foreach (var box in Object.FindObjectsOfType<BoxCollider>())
        {
            if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0)
                continue;
            var t = box.transform;
            var center = t.position + box.center;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            var axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float half = box.size[i] * t.localScale[i] / 2f, offset = origin[i] - center[i];
                if (dir[i] == 0f)
                {
                    if (Math.Abs(offset) > half)
                        far = float.NegativeInfinity;
                    continue;
                }
                float t1 = (-half - offset) / dir[i], t2 = (half - offset) / dir[i];
                if (t1 > t2)
                    (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                far = Math.Min(far, t2);
            }
            if (near < 0f || near > far || near > maxDistance || (found && near >= hitInfo.distance))
                continue;
            var normal = Vector3.zero;
            normal[axis] = -Math.Sign(dir[axis]);
            hitInfo = new RaycastHit { point = origin + dir * near, normal = normal, distance = near };
            found = true;
        }
        return found;
    }
}

public class Camera : Component
{
    /// <summary>
    /// This returns the first camera on any active object, tagged or not, whereas Unity's
    /// Camera.main is the first enabled camera tagged MainCamera.
    /// </summary>
    public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
}

public static class Time
{
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
}

// The device: the host sets which keys are held.
public static class Input
{
    public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();

    public static bool GetKey(KeyCode key) => HeldKeys.Contains(key);
}

// The engine's own loop, called by the host only.
public static class Application
{
    /// <summary>
    /// Only Update is sent, to every behaviour on an active object; Start, OnEnable and the other
    /// messages Unity sends are never called.
    /// </summary>
    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                Object.Send(behaviour, "Update");
        }
    }

    /// <summary>
    /// Unlike Unity, which ends the player, this destroys every object (sending OnDestroy) and
    /// resets the clock so that another session can begin.
    /// </summary>
    public static void Quit()
    {
        // Newest first, as a teardown unwinds.
        while (GameObject.all.Count > 0)
            Object.Destroy(GameObject.all[GameObject.all.Count - 1]);
        Time.time = 0f;
        Time.deltaTime = 0f;
    }
}
