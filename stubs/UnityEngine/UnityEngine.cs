// A stand-in for the Unity engine, with only what src/ and example/ call.
using System.Collections;
using static System.Reflection.BindingFlags;
using N = System.Numerics;

namespace UnityEngine;

public class HeaderAttribute(string header) : Attribute { }

public class SerializeFieldAttribute : Attribute { }

/// <summary>
/// This attribute does nothing in this stub, whereas Unity adds the required component when a
/// script that carries it is added.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class RequireComponentAttribute(Type type) : Attribute { }

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;

    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 left => new(-1, 0, 0);
    public static Vector3 right => new(1, 0, 0);

    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

    /// <summary>
    /// Any index other than 0 or 1 reads or writes z in this stub, whereas Unity throws for an
    /// index outside 0 to 2.
    /// </summary>
    public float this[int i]
    {
        get => i == 0 ? x : i == 1 ? y : z;
        set
        {
            if (i == 0) x = value;
            else if (i == 1) y = value;
            else z = value;
        }
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    // In degrees.
    public static float Angle(Vector3 a, Vector3 b) =>
        MathF.Acos(Math.Clamp((a.x * b.x + a.y * b.y + a.z * b.z) / (a.magnitude * b.magnitude), -1, 1)) / Quaternion.Deg;

    public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
}

public struct Quaternion
{
    internal const float Deg = MathF.PI / 180;

    private N.Quaternion q;

    // In degrees, turned about z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) =>
        new() { q = N.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg) };

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
        new() { q = N.Quaternion.Slerp(a.q, b.q, Math.Clamp(t, 0, 1)) };

    // Turns (0, 0, 1) toward forward.
    public static Quaternion LookRotation(Vector3 forward) =>
        Euler(-MathF.Asin(forward.y / forward.magnitude) / Deg, MathF.Atan2(forward.x, forward.z) / Deg, 0);

    public static Vector3 operator *(Quaternion r, Vector3 v)
    {
        var p = N.Vector3.Transform(new(v.x, v.y, v.z), r.q);
        return new(p.X, p.Y, p.Z);
    }
}

public static class Mathf
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0, 1);
    public static float Abs(float f) => Math.Abs(f);
}

public static class Time
{
    public static float time, deltaTime;
}

public enum KeyCode { A, D, R, Space, Mouse0 }

public static class Input
{
    // Held now, as the host sets it, and in the frame before.
    public static HashSet<KeyCode> held = new(), last = new();

    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !last.Contains(key);
}

public class Object
{
    // Copies it with its children; fields that point into the original point into the copy.
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
    {
        var copies = new Dictionary<Object, Object>();
        var copy = Copy(original, parent, copies);
        foreach (var c in copies.Values.OfType<Component>())
        {
            foreach (var f in c.GetType().GetFields(Instance | Public | NonPublic))
            {
                if (f.GetValue(c) is Object o && copies.TryGetValue(o, out var n))
                {
                    f.SetValue(c, n);
                }
            }
        }
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        return copy;
    }

    private static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> copies)
    {
        var copy = new GameObject { layer = original.layer };
        copies[original] = copy;
        copies[original.transform] = copy.transform;
        copy.transform.parent = parent;
        copy.transform.localPosition = original.transform.localPosition;
        copy.transform.rotation = original.transform.rotation;
        foreach (var c in original.components.Skip(1))
        {
            copy.components.Add((Component)(copies[c] = (Component)c.MemberwiseClone()));
        }
        foreach (var child in original.transform.children)
        {
            Copy(child.gameObject, copy.transform, copies);
        }
        return copy;
    }

    // The object leaves the scene with its children t seconds later.
    public static void Destroy(GameObject obj, float t = 0) => Engine.destroys.Add((obj, Time.time + t));
}

public class GameObject : Object
{
    public int layer;
    public Transform transform;
    public List<Component> components = new();

    public GameObject()
    {
        transform = AddComponent<Transform>();
        Engine.objects.Add(this);
    }

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        components.Add(c);
        Engine.Call(c, "Awake");
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject;

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>() where T : class =>
        GetComponent<T>() ?? transform.children.Select(c => c.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
}

// Follows its parent's position and keeps its own when the parent is set; rotation is its own.
public class Transform : Component
{
    private Transform p;
    public List<Transform> children = new();
    public Vector3 localPosition;
    public Quaternion rotation = Quaternion.Euler(0, 0, 0);

    public Vector3 position
    {
        get => p == null ? localPosition : p.position + localPosition;
        set => localPosition = p == null ? value : value + p.position * -1;
    }

    public Transform parent
    {
        get => p;
        set
        {
            var world = position;
            p?.children.Remove(this);
            p = value;
            p?.children.Add(this);
            position = world;
        }
    }

    public Vector3 forward => rotation * new Vector3(0, 0, 1);
}

public class MonoBehaviour : Component
{
    public void StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
}

public class WaitForSeconds(float seconds)
{
    public float seconds = seconds;
}

public struct LayerMask
{
    public int value;

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new() { value = value };
}

public struct RaycastHit
{
    public Vector3 point, normal;
}

public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
        Raycast(origin, direction, out _, maxDistance, layerMask);

    // The nearest box in the mask that the ray enters within maxDistance.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        hitInfo = default;
        var d = direction * (1 / direction.magnitude);
        foreach (var box in Engine.All<BoxCollider>().Where(b => (layerMask >> b.gameObject.layer & 1) == 1))
        {
            float near = 0, far = maxDistance;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                // Where the ray enters and leaves the box's slab on this axis.
                float t1 = (box.min[i] - origin[i]) / d[i], t2 = (box.max[i] - origin[i]) / d[i];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                far = Math.Min(far, t2);
            }
            if (axis >= 0 && near <= far)
            {
                maxDistance = near;
                hitInfo.point = origin + d * near;
                hitInfo.normal = Vector3.zero;
                hitInfo.normal[axis] = -Math.Sign(d[axis]);
            }
        }
        return hitInfo.normal.magnitude > 0;
    }
}

// A box aligned with the world axes around position + center.
public class BoxCollider : Component
{
    public Vector3 size, center;

    internal Vector3 min => transform.position + center + size * -0.5f;
    internal Vector3 max => transform.position + center + size * 0.5f;
}

public class Rigidbody : Component
{
    public Vector3 velocity;

    // Falls, moves, and is pushed out of each box along the shallower of x and y.
    internal void Move()
    {
        velocity.y -= 9.81f * Time.deltaTime;
        transform.position += velocity * Time.deltaTime;
        var own = GetComponent<BoxCollider>();
        foreach (var other in Engine.All<BoxCollider>().Where(b => b != own))
        {
            var depth = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                depth[i] = Math.Min(own.max[i], other.max[i]) - Math.Max(own.min[i], other.min[i]);
            }
            if (depth.x > 0 && depth.y > 0 && depth.z > 0)
            {
                int i = depth.x < depth.y ? 0 : 1;
                var p = transform.position;
                p[i] += own.min[i] + own.max[i] < other.min[i] + other.max[i] ? -depth[i] : depth[i];
                transform.position = p;
                velocity[i] = 0;
            }
        }
    }
}

public class Animator : Component
{
    public Dictionary<int, object> values = new();

    /// <summary>
    /// Ids come from string.GetHashCode, which .NET may vary from one process to the next, so they
    /// hold only within one run, unlike Unity's, which stay the same.
    /// </summary>
    public static int StringToHash(string name) => name.GetHashCode();

    public void SetFloat(int id, float value) => values[id] = value;
    public void SetBool(int id, bool value) => values[id] = value;
    /// <summary>
    /// The trigger stays true until it is set otherwise, whereas Unity resets a trigger once a
    /// transition uses it.
    /// </summary>
    public void SetTrigger(int id) => values[id] = true;
}

public class ParticleSystem : Component
{
    public bool isPlaying { get; private set; }

    /// <summary>
    /// Once played, the system reports that it is playing for good in this stub, whereas Unity's
    /// isPlaying turns false when a system that does not loop has finished.
    /// </summary>
    public void Play() => isPlaying = true;
}

public static class Engine
{
    public static List<GameObject> objects = new();
    internal static List<(GameObject obj, float time)> destroys = new();
    private static Dictionary<IEnumerator, (MonoBehaviour owner, float wake)> routines = new();

    // An empty scene at time 0 with no key held.
    public static void Clear()
    {
        objects.Clear();
        destroys.Clear();
        routines.Clear();
        Input.held.Clear();
        Input.last.Clear();
        Time.time = 0;
    }

    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        All<Rigidbody>().ForEach(rb => rb.Move());
        // Coroutines started from here on first resume in the next frame.
        var started = routines.Keys.ToList();
        All<MonoBehaviour>().ForEach(script => Call(script, "Update"));
        started.Where(e => routines[e].wake <= Time.time).ToList().ForEach(Resume);
        foreach (var d in destroys.Where(d => d.time <= Time.time).ToList())
        {
            destroys.Remove(d);
            d.obj.transform.parent = null;
            Remove(d.obj);
        }
        Input.last = new(Input.held);
    }

    internal static List<T> All<T>() => objects.SelectMany(o => o.components.OfType<T>()).ToList();

    /// <summary>
    /// Only non-public instance methods are found, so a public Awake or Update is never called
    /// here, unlike Unity, which calls them whatever their access.
    /// </summary>
    internal static void Call(object o, string method) => o.GetType().GetMethod(method, Instance | NonPublic)?.Invoke(o, null);

    internal static void Start(MonoBehaviour owner, IEnumerator e)
    {
        routines[e] = (owner, 0);
        Resume(e);
    }

    // A coroutine ends at its end or with its game object.
    private static void Resume(IEnumerator e)
    {
        var owner = routines[e].owner;
        if (!objects.Contains(owner.gameObject) || !e.MoveNext())
        {
            routines.Remove(e);
        }
        else
        {
            routines[e] = (owner, e.Current is WaitForSeconds w ? Time.time + w.seconds : 0);
        }
    }

    private static void Remove(GameObject obj)
    {
        objects.Remove(obj);
        obj.transform.children.ForEach(c => Remove(c.gameObject));
    }
}
