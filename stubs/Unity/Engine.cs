// Stand-in for the Unity engine: objects, components, the frame loop, time and input, as the plugin
// and the game stand-in call them. One world per process; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;

    public virtual string name { get; set; }

    public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object target) => Alive(target);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();
    private static bool Alive(Object target) => (object)target != null && !target.destroyed;

    public static GameObject Instantiate(GameObject original, Transform parent)
    {
        var copy = Engine.Copy(original);
        copy.transform.SetParent(parent, false);
        Engine.Wake(copy);
        return copy;
    }

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var copy = Engine.Copy(original);
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        Engine.Wake(copy);
        return copy;
    }

    public static void Destroy(Object target, float t = 0f) => Engine.pending.Add((target, Time.time + t));
    public static void DestroyImmediate(Object target) => Engine.Kill(target);

    /// <summary>There is one scene, so every object is already kept.</summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        Engine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.Cast<Object>().Prepend(g)).OfType<T>().ToArray();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    public Transform transform { get; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public int layer;

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        Engine.objects.Add(this);
    }

    public void SetActive(bool value)
    {
        var wasActive = GetComponentsInChildren<MonoBehaviour>();
        activeSelf = value;
        // Activation sends only Awake, never OnEnable, and deactivation sends OnDisable even to
        // disabled behaviours; Unity sends OnEnable and gives OnDisable only to enabled ones.
        if (activeInHierarchy) Engine.Wake(this);
        else foreach (var behaviour in wasActive) if (behaviour.awake) Engine.Send(behaviour, "OnDisable");
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        // Wakes every behaviour not yet awake under this object, not only the new one, and sends
        // no OnEnable as Unity would.
        if (activeInHierarchy) Engine.Wake(this);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Collect(includeInactive).OfType<T>().ToArray();

    private IEnumerable<Component> Collect(bool includeInactive) =>
        !includeInactive && !activeInHierarchy ? Enumerable.Empty<Component>() : components.Concat(transform.children.SelectMany(t => t.gameObject.Collect(includeInactive)));
}

public class Component : Object
{
    internal bool awake;

    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // The yielded value is ignored, so every yield waits exactly one Step, unlike Unity, which
        // honours wait instructions and nested coroutines.
        if (routine.MoveNext()) Engine.routines.Add((this, routine));
        return new Coroutine();
    }
}

public sealed class Coroutine { }

/// <summary>World values are stored as set; only the hierarchy links are not copied with a clone.</summary>
public sealed class Transform : Component
{
    [NonSerialized] private Transform parentTransform;
    [NonSerialized] internal readonly List<Transform> children = new();
    /// <summary>
    /// Position, rotation and scale are world values kept per object, so moving a parent leaves its
    /// children where they are, unlike Unity.
    /// </summary>
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent => parentTransform;
    public int childCount => children.Count;
    public Vector3 forward => rotation * Vector3.forward;

    public Transform GetChild(int index) => children[index];
    /// <summary>
    /// Matches direct children by name only; Unity's Find also takes slash-separated paths.
    /// </summary>
    public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

    /// <summary>
    /// worldPositionStays is ignored; with false, Unity keeps the local values so the world
    /// position follows the new parent.
    /// </summary>
    public void SetParent(Transform value, bool worldPositionStays = true)
    {
        parentTransform?.children.Remove(this);
        parentTransform = value;
        value?.children.Add(this);
    }
}

public static class Time
{
    public static float time, deltaTime, timeScale = 1f, fixedDeltaTime = 0.02f;
}

/// <summary>
/// The numeric values differ from Unity's KeyCode, where Space is 32 and A is 97, so only the names
/// carry over.
/// </summary>
public enum KeyCode { None, Space, Return, Escape, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

public static class Input
{
    internal static HashSet<KeyCode> down = new();

    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
}

/// <summary>
/// The host's side of the engine: each Step is one frame, with the keys pressed on it.
/// </summary>
public static class Engine
{
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new();
    internal static readonly List<(Object target, float due)> pending = new();

    public static void Step(params KeyCode[] keys)
    {
        Input.down = new(keys);
        Time.deltaTime = Time.fixedDeltaTime * Time.timeScale;
        Time.time += Time.deltaTime;
        var live = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().Where(b => b.awake).ToArray();
        // Start and LateUpdate are never sent and each frame runs exactly one FixedUpdate, unlike
        // Unity.
        foreach (string message in new[] { "FixedUpdate", "Update" })
            foreach (var behaviour in live)
                if (behaviour.enabled && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy) Send(behaviour, message);
        foreach (var entry in routines.ToArray())
        {
            bool more = false;
            try { more = !entry.owner.destroyed && entry.owner.gameObject.activeInHierarchy && entry.routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine("[Error: Unity] " + e); }
            if (!more) routines.Remove(entry);
        }
        foreach (var entry in pending.Where(p => p.due <= Time.time).ToArray())
        {
            pending.Remove(entry);
            Kill(entry.target);
        }
        Input.down.Clear();
    }

    /// <summary>Destroys every object at once, so that a test starts from an empty world.</summary>
    public static void Reset()
    {
        foreach (var target in objects.ToArray()) Kill(target);
        routines.Clear();
        pending.Clear();
        Time.timeScale = 1f;
    }

    internal static void Send(Component target, string message)
    {
        var method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        try { method?.Invoke(target, null); }
        catch (TargetInvocationException e) { Console.WriteLine("[Error: Unity] " + e.InnerException); }
    }

    internal static void Wake(GameObject root)
    {
        foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>())
            if (!behaviour.awake)
            {
                behaviour.awake = true;
                Send(behaviour, "Awake");
            }
    }

    internal static void Kill(Object target)
    {
        if (target == null) return;
        if (target is GameObject root)
        {
            foreach (var component in root.GetComponentsInChildren<Component>(true)) End(component);
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.destroyed = true;
                objects.Remove(transform.gameObject);
            }
            root.transform.SetParent(null);
        }
        else if (target is Component component)
        {
            End(component);
            component.gameObject.components.Remove(component);
        }
        target.destroyed = true;
    }

    private static void End(Component component)
    {
        if (component.awake)
        {
            if (component.gameObject.activeInHierarchy) Send(component, "OnDisable");
            Send(component, "OnDestroy");
        }
        component.destroyed = true;
    }

    /// <summary>
    /// Copies a whole tree: every component field by field, but for [NonSerialized] ones, with
    /// references into the tree pointed at their copies.
    /// </summary>
    internal static GameObject Copy(GameObject original)
    {
        var map = new Dictionary<Object, Object>();
        var root = CopyTree(original, map);
        root.name = original.name + "(Clone)";
        foreach (var pair in map)
            if (pair.Key is Component source)
                for (var type = source.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsNotSerialized) field.SetValue(pair.Value, Map(field.GetValue(source), map));
        return root;
    }

    private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(original.name) { activeSelf = original.activeSelf, layer = original.layer };
        map[original] = copy;
        map[original.transform] = copy.transform;
        foreach (var component in original.components.Where(c => c is not Transform))
        {
            var created = (Component)Activator.CreateInstance(component.GetType(), true);
            created.gameObject = copy;
            copy.components.Add(created);
            map[component] = created;
        }
        foreach (var child in original.transform.children) CopyTree(child.gameObject, map).transform.SetParent(copy.transform);
        return copy;
    }

    private static object Map(object value, Dictionary<Object, Object> map)
    {
        if (value is Object target) return map.TryGetValue(target, out var copy) ? copy : target;
        if (value is not Object[] array) return value;
        var result = (Object[])array.Clone();
        for (int i = 0; i < result.Length; i++) result[i] = (Object)Map(result[i], map);
        return result;
    }
}
