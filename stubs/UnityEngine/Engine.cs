// Stand-in for Unity's player loop and Time (the engine is not available here): object registry, frame stepping, scenes, messages; Engine itself is host-side, not Unity API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class Engine
{
    // Live objects by instance id, so finds come back in creation order.
    static readonly SortedDictionary<int, Object> live = new();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    internal static int Suspend;

    public static event Action Updated, LateUpdated;
    public static event Action<int, string> SceneLoaded, SceneUnloaded;
    public static string ActiveSceneName { get; private set; }
    public static int ActiveSceneIndex { get; private set; } = -1;

    internal static void Track(Object o) { lock (live) live[o.GetInstanceID()] = o; }
    internal static void Untrack(Object o) { lock (live) live.Remove(o.GetInstanceID()); }

    internal static Object ById(int id) { lock (live) return live.TryGetValue(id, out var o) ? o : null; }

    static List<Object> Snapshot() { lock (live) return live.Values.ToList(); }

    internal static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
    {
        foreach (var o in Snapshot())
        {
            if (o is not T t || o.destroyed) continue;
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (o is Component && go == null) continue;
            if (go != null && !includeInactive && !go.activeInHierarchy) continue;
            yield return t;
        }
    }

    /// One frame: time, Start, FixedUpdate steps, Update, Updated, LateUpdate, LateUpdated, end of the input frame.
    public static void Step(float dt = 1f / 60f)
    {
        Time.BeginFrame(dt);
        foreach (var b in Behaviours()) if (!b.started && b.isActiveAndEnabled && !b.destroyed) { b.started = true; Send(b, "Start"); }
        // Unity's catch-up: one physics step per fixed interval of game time, the first at time 0.
        while (Time.nextFixed <= Time.time + 1e-5f)
        {
            Time.BeginFixed();
            foreach (var b in Behaviours()) if (b.isActiveAndEnabled && !b.destroyed) Send(b, "FixedUpdate");
            Physics.Step(Time.fixedDeltaTime);
            Time.EndFixed();
        }
        foreach (var b in Behaviours()) if (b.started && b.isActiveAndEnabled && !b.destroyed) Send(b, "Update");
        Updated?.Invoke();
        foreach (var b in Behaviours()) if (b.started && b.isActiveAndEnabled && !b.destroyed) Send(b, "LateUpdate");
        LateUpdated?.Invoke();
        Input.EndFrame();
    }

    static List<MonoBehaviour> Behaviours() => Snapshot().OfType<MonoBehaviour>().Where(b => b.awoken).ToList();

    public static void LoadScene(string name, int buildIndex = 1)
    {
        foreach (var go in Snapshot().OfType<GameObject>())
            if (!go.destroyed && go.transform != null && go.transform.parent == null && !go.dontDestroyOnLoad) Object.Destroy(go);
        if (ActiveSceneName != null) SceneUnloaded?.Invoke(ActiveSceneIndex, ActiveSceneName);
        ActiveSceneName = name;
        ActiveSceneIndex = buildIndex;
        SceneLoaded?.Invoke(buildIndex, name);
    }

    /// Destroys everything and clears time, input and scene, for a fresh world.
    public static void Reset()
    {
        foreach (var go in Snapshot().OfType<GameObject>())
            if (!go.destroyed && go.transform != null && go.transform.parent == null) Object.Destroy(go);
        foreach (var o in Snapshot()) o.MarkDestroyed();
        lock (live) live.Clear();
        ActiveSceneName = null;
        ActiveSceneIndex = -1;
        Time.Reset();
        Input.Reset();
        Cursor.lockState = CursorLockMode.None;
        Physics.Reset();
        RenderSettings.Reset();
    }

    // Awake once the object is active, then OnEnable if enabled.
    internal static void Activate(Component c)
    {
        if (c is AudioSource a) a.Awakened();
        if (c is not MonoBehaviour mb) { c.awoken = true; return; }
        if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
        if (mb.enabled && !mb.destroyed && mb.gameObject != null && mb.gameObject.activeInHierarchy) Send(mb, "OnEnable");
    }

    internal static void Deactivate(Component c, bool destroying)
    {
        if (c is not MonoBehaviour mb || !mb.awoken || mb.destroyed) return;
        if (mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy) Send(mb, "OnDisable");
        if (destroying) Send(mb, "OnDestroy");
    }

    /// Sends Awake/OnEnable/OnDisable to the objects under `go` whose active-in-hierarchy state changed.
    internal static void RefreshActivation(GameObject go, bool force = false)
    {
        if (Suspend > 0 && !force) return;
        if (go == null || go.destroyed || go.transform == null) return;
        bool now = go.activeInHierarchy;
        if (now != go.activeCached)
        {
            go.activeCached = now;
            foreach (var c in go.components.ToList())
            {
                if (c.destroyed) continue;
                if (now) Activate(c);
                else if (c is MonoBehaviour mb && mb.awoken && mb.enabled) Send(mb, "OnDisable");
            }
        }
        foreach (var child in go.transform.Children.ToList()) RefreshActivation(child.gameObject, force);
    }

    /// Calls a Unity message by name, any visibility, as Unity does; an exception is logged and the frame goes on.
    internal static void Send(MonoBehaviour b, string message)
    {
        var t = b.GetType();
        MethodInfo m;
        lock (messages)
        {
            if (!messages.TryGetValue((t, message), out m))
            {
                for (var x = t; x != null && x != typeof(MonoBehaviour) && m == null; x = x.BaseType)
                    m = x.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, message)] = m;
            }
        }
        if (m == null) return;
        try { m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
        catch (Exception e) { Console.Error.WriteLine($"[Engine] {t.Name}.{message}: {e}"); }
    }
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static int frameCount { get; private set; }
    static float frameDelta;

    internal static void BeginFrame(float dt)
    {
        frameCount++;
        unscaledTime += dt;
        deltaTime = frameDelta = dt;
        time += deltaTime;
    }
    // Inside FixedUpdate, Unity reports the fixed step as deltaTime and the fixed clock as time.
    static float frameTime;
    internal static float nextFixed;
    internal static void BeginFixed() { frameTime = time; time = nextFixed; deltaTime = fixedDeltaTime; }
    internal static void EndFixed() { nextFixed += fixedDeltaTime; time = frameTime; deltaTime = frameDelta; }
    internal static void Reset()
    {
        time = deltaTime = unscaledTime = nextFixed = 0f;
        fixedDeltaTime = 0.02f; frameCount = 0;
    }
}
