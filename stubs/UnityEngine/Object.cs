// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject (the engine is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's object model: each Object gets a rising id and is registered with Engine, and
/// == counts a destroyed object as null. Destroy acts at once, tearing down a whole hierarchy for a
/// GameObject or detaching a single Component. GameObject's transform property reads the first
/// entry of its component list. Cloner implements Instantiate in two passes while Engine callbacks
/// are suspended: CloneGo shallow-copies every GameObject and component of the source tree and
/// records source-to-copy pairs. Remap then rewrites each cloned component's fields through Copy,
/// so references into the source point at the copies and containers are duplicated. Only after that
/// is the copy placed and activated.
/// </summary>
[Flags]
public enum HideFlags
{
    None = 0, DontUnloadUnusedAsset = 32
}

public class Object : Il2CppSystem.Object
{
    static int nextId;
    int id;
    string objName = "";
    internal bool destroyed;

    public Object() { id = ++nextId; Engine.Track(this); }

    public virtual string name { get => objName; set => objName = value ?? ""; }
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => id;

    static bool IsNull(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool an = IsNull(a), bn = IsNull(b);
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
    public override int GetHashCode() => id;
    public override string ToString() => $"{name} ({GetType().FullName})";

    // Unity defers Destroy to the end of the frame; here it takes effect at once (the mod detaches first anyway).
    public static void Destroy(Object obj) => DestroyImmediate(obj);
    public static void DestroyImmediate(Object obj)
    {
        if (IsNull(obj)) return;
        switch (obj)
        {
            case GameObject go: go.DestroyHierarchy(); break;
            case Transform: break; // Unity refuses to destroy a Transform on its own.
            case Component c: c.gameObject?.RemoveComponent(c); c.MarkDestroyed(); break;
            default: obj.MarkDestroyed(); break;
        }
    }

    // A copy made by Instantiate takes its own containers.
    internal virtual void AfterCopy() { }

    internal virtual void MarkDestroyed() { destroyed = true; Engine.Untrack(this); }

    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
    }

    public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false, null);
    public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        => Cloner.Clone(original, parent, instantiateInWorldSpace, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        => Cloner.Clone(original, null, true, (position, rotation));

    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
        => Engine.Live<T>(includeInactive).ToArray().Wrap();
    public static T FindObjectOfType<T>() where T : Object => Engine.Live<T>(false).FirstOrDefault();

    // Unity makes a shallow copy of the native object; the engine clone needs it too.
    internal Object ShallowCopy()
    {
        var c = (Object)MemberwiseClone();
        c.id = ++nextId;
        c.destroyed = false;
        c.Register();
        Engine.Track(c);
        return c;
    }
}

internal static class ArrayWrap
{
    sealed class Arr<T> : Il2CppArrayBase<T> { public Arr(T[] a) : base(a) { } }
    internal static Il2CppArrayBase<T> Wrap<T>(this T[] a) => new Arr<T>(a);
}

public enum PrimitiveType { Cube = 3 }

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool activeSelfFlag = true;
    internal bool activeCached;
    internal bool dontDestroyOnLoad;

    public GameObject(string name)
    {
        this.name = name;
        AttachNew(typeof(Transform));
        activeCached = true;
    }
    internal GameObject(string name, bool bare) { this.name = name; }

    public Transform transform => components.Count > 0 ? (Transform)components[0] : null;
    public GameObject gameObject => this;
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => activeSelfFlag;
    public bool activeInHierarchy
    {
        get { for (var t = transform; t != null; t = t.parent) if (!t.gameObject.activeSelfFlag) return false; return !destroyed; }
    }

    public void SetActive(bool value)
    {
        // A destroyed GameObject ignores SetActive here, while Unity throws a
        // MissingReferenceException when a destroyed object is used.
        if (activeSelfFlag == value || destroyed) return;
        activeSelfFlag = value;
        Engine.RefreshActivation(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        // This returns null for a destroyed GameObject, where Unity throws a
        // MissingReferenceException.
        if (destroyed) return null;
        // A RectTransform replaces the plain Transform, as in Unity; UI components bring one.
        if (type == typeof(RectTransform) || typeof(UI.Graphic).IsAssignableFrom(type) || type == typeof(Canvas))
        {
            if (!(transform is RectTransform)) ((Transform)components[0]).ReplaceWith(new RectTransform());
            if (type == typeof(RectTransform)) return transform;
        }
        var c = AttachNew(type);
        if (activeInHierarchy) Engine.Activate(c);
        return c;
    }

    Component AttachNew(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this;
        components.Add(c);
        return c;
    }
    internal void AttachClone(Component c) { c.go = this; components.Add(c); }
    internal void RemoveComponent(Component c) { Engine.Deactivate(c, true); components.Remove(c); }

    public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
    public T GetComponentInChildren<T>(bool includeInactive) => transform.Walk(includeInactive).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        => transform.Walk(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray().Wrap();
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
        return default;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>().sharedMesh = Primitives.Make(type);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
        else go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
        return go;
    }

    internal void DestroyHierarchy()
    {
        var t = transform;
        var all = t.Walk(true).Reverse().ToList();
        // OnDisable/OnDestroy see the hierarchy as it was.
        foreach (var g in all) foreach (var c in g.components.ToList()) Engine.Deactivate(c, true);
        t.DetachFromParent();
        foreach (var g in all)
        {
            foreach (var c in g.components) c.MarkDestroyed();
            g.MarkDestroyed();
        }
    }
}

public class Component : Object
{
    internal GameObject go;
    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    public override string name { get => go?.name ?? ""; set { if (go != null) go.name = value; } }
    public string tag { get => go.tag; set => go.tag = value; }
    public T GetComponent<T>() => go.GetComponent<T>();
    public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

    // Engine lifecycle flags (Awake called, Start called).
    internal bool awoken, started;
}

public class Behaviour : Component
{
    bool enabledFlag = true;
    public bool enabled
    {
        get => enabledFlag;
        set
        {
            if (enabledFlag == value) return;
            enabledFlag = value;
            if (this is MonoBehaviour mb && awoken && go != null && go.activeInHierarchy)
                Engine.Send(mb, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
}

public class ScriptableObject : Object
{
    public ScriptableObject() { }
    /// <summary>
    /// Both overloads only construct the instance, while Unity's CreateInstance also calls Awake
    /// and OnEnable on the new ScriptableObject.
    /// </summary>
    public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => (ScriptableObject)Activator.CreateInstance(type.ManagedType, true);
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public sealed class WaitForSeconds
{
    // Read by the coroutine runner of the loader stand-in.
    internal readonly float Seconds;
    public WaitForSeconds(float seconds) { Seconds = seconds; }
}

/// Unity's Instantiate: clones a GameObject hierarchy and remaps references into it.
internal static class Cloner
{
    internal interface ICloneOnInstantiate { object CloneForInstantiate(Func<object, object> copy); }

    internal static T Clone<T>(T original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? at) where T : Object
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        var srcGo = original as GameObject ?? (original as Component)?.gameObject;
        if (srcGo == null)
        {
            var copy = original.ShallowCopy();
            copy.AfterCopy();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        GameObject root;
        // No Awake/OnEnable until the whole copy is wired up.
        Engine.Suspend++;
        try
        {
            root = CloneGo(srcGo, map);
            foreach (var obj in map.Values.ToList()) if (obj is Component c) Remap(c, map);
            root.name = srcGo.name + "(Clone)";
            var rt = root.transform;
            if (at.HasValue) { rt.SetParent(parent, false); rt.SetPositionAndRotation(at.Value.p, at.Value.r); }
            else if (parent != null)
            {
                rt.SetParent(parent, false);
                if (worldStays) rt.SetPositionAndRotation(srcGo.transform.position, srcGo.transform.rotation);
            }
            else rt.SetPositionAndRotation(srcGo.transform.position, srcGo.transform.rotation);
        }
        finally { Engine.Suspend--; }
        Engine.RefreshActivation(root, true);
        return (T)(original is GameObject ? root : map[original]);
    }

    static GameObject CloneGo(GameObject src, Dictionary<object, object> map)
    {
        var g = new GameObject(src.name, bare: true) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
        map[src] = g;
        g.activeSelfFlag = src.activeSelf;
        foreach (var c in src.components)
        {
            var k = (Component)c.ShallowCopy();
            k.awoken = k.started = false;
            if (k is Transform t) t.ResetHierarchy();
            g.AttachClone(k);
            map[c] = k;
        }
        foreach (Transform child in src.transform.Children)
            CloneGo(child.gameObject, map).transform.SetParent(g.transform, false);
        return g;
    }

    static readonly Dictionary<Type, System.Reflection.FieldInfo[]> fieldCache = new();

    static System.Reflection.FieldInfo[] FieldsOf(Type t)
    {
        if (fieldCache.TryGetValue(t, out var f)) return f;
        var list = new List<System.Reflection.FieldInfo>();
        for (var x = t; x != null && x != typeof(Object); x = x.BaseType)
            foreach (var fi in x.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                if (fi.DeclaringType != typeof(Component) && fi.DeclaringType != typeof(Transform)) list.Add(fi);
        return fieldCache[t] = list.ToArray();
    }

    static void Remap(Component c, Dictionary<object, object> map)
    {
        foreach (var f in FieldsOf(c.GetType()))
        {
            var v = f.GetValue(c);
            if (v == null) continue;
            if (v is Delegate) { f.SetValue(c, null); continue; } // not serialized: the clone starts without listeners
            var nv = Copy(v, map);
            if (!ReferenceEquals(nv, v)) f.SetValue(c, nv);
        }
    }

    static object Map(object v, Dictionary<object, object> map) => v != null && map.TryGetValue(v, out var m) ? m : v;

    // Serialized containers are copied per clone (as Unity's serializer does); references into the source hierarchy are remapped.
    static object Copy(object v, Dictionary<object, object> map)
    {
        switch (v)
        {
            case null: return null;
            case Object: return Map(v, map);
            case string: return v;
            case ICloneOnInstantiate ci: return ci.CloneForInstantiate(x => Copy(x, map));
            case Array a:
            {
                var n = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < n.Length; i++) n.SetValue(Copy(n.GetValue(i), map), i);
                return n;
            }
        }
        var t = v.GetType();
        if (!t.IsGenericType) return v;
        var def = t.GetGenericTypeDefinition();
        if (def == typeof(List<>) || def == typeof(HashSet<>))
        {
            var n = Activator.CreateInstance(t);
            var add = t.GetMethod("Add");
            foreach (var e in (IEnumerable)v) add.Invoke(n, new[] { Map(e, map) });
            return n;
        }
        if (def == typeof(Dictionary<,>))
            return t.GetConstructor(new[] { typeof(IDictionary<,>).MakeGenericType(t.GetGenericArguments()) }).Invoke(new[] { v });
        if (def == typeof(Il2CppSystem.Collections.Generic.List<>))
        {
            var n = Activator.CreateInstance(t);
            var add = t.GetMethod("Add");
            foreach (var e in (IEnumerable)v) add.Invoke(n, new[] { Map(e, map) });
            return n;
        }
        if (def == typeof(Il2CppReferenceArray<>) || def == typeof(Il2CppStructArray<>))
        {
            var items = (Array)Copy(((Il2CppInterop.Runtime.InteropTypes.Arrays.IManagedArray)v).ManagedArray, map);
            return Activator.CreateInstance(t, items);
        }
        return v;
    }
}

public static class Resources
{
    /// Every live object of the type, inactive and assets included.
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => Engine.Live<T>(true).ToArray().Wrap();
}
