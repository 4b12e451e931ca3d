// Stand-in for UnityEngine's physics types (the engine is not available here): bodies and colliders hold their settings; queries test collider boxes.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum RigidbodyInterpolation { None }
public enum QueryTriggerInteraction { Ignore = 1 }

public class Rigidbody : Component
{
    public float mass { get; set; } = 1f;
    public float drag { get; set; }
    public float angularDrag { get; set; } = 0.05f;
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
    public Vector3 centerOfMass { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    // The body's pose is its transform's (no separate physics scene here).
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    // No solver: a free body just carries its velocity along on each physics step.
    internal void Integrate(float dt)
    {
        if (isKinematic) return;
        var t = transform;
        // Only velocity moves the body, and gravity, drag, mass and contacts play no part. This
        // differs from Unity, where a non-kinematic body also falls under gravity by default and
        // is slowed by drag.
        t.position += velocity * dt;
        var w = angularVelocity;
        if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * t.rotation;
    }
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody
    {
        get { for (var t = transform; t != null; t = t.parent) { var rb = t.GetComponent<Rigidbody>(); if (rb != null) return rb; } return null; }
    }
    internal abstract Bounds LocalBox { get; }
    /// World-space box around the collider's shape.
    public Bounds bounds
    {
        get
        {
            var lb = LocalBox; var m = transform.localToWorldMatrix; var e = lb.extents;
            var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    internal override Bounds LocalBox => new(center, size);
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    internal override Bounds LocalBox
    {
        get { var s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return new Bounds(center, s); }
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    internal override Bounds LocalBox => sharedMesh?.bounds ?? new Bounds();
}

public class CharacterController : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    internal override Bounds LocalBox => new(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
}

public struct JointSpring
{
    public float spring;
    public float damper;
    public float targetPosition;
}

public struct WheelFrictionCurve
{
    public float stiffness { get; set; }
}

public class WheelCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float mass { get; set; } = 20f;
    public float suspensionDistance { get; set; } = 0.3f;
    public float forceAppPointDistance { get; set; }
    public JointSpring suspensionSpring { get; set; } = new() { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
    public WheelFrictionCurve forwardFriction { get; set; } = new() { stiffness = 1f };
    public WheelFrictionCurve sidewaysFriction { get; set; } = new() { stiffness = 1f };
    internal override Bounds LocalBox => new(center, Vector3.one * radius * 2f);
}

public struct RaycastHit
{
    internal int colliderId;
    public Vector3 point { get; set; }
    public float distance { get; set; }
    // Unity keeps the collider as an instance id, which keeps the struct blittable.
    public Collider collider => Engine.ById(colliderId) as Collider;
}

public static class Physics
{
    static readonly HashSet<(int, int)> ignored = new();

    static (int, int) Key(Collider a, Collider b)
    {
        int x = a.GetInstanceID(), y = b.GetInstanceID();
        return x < y ? (x, y) : (y, x);
    }
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (collider1 == null || collider2 == null) return;
        if (ignore) ignored.Add(Key(collider1, collider2)); else ignored.Remove(Key(collider1, collider2));
    }
    // Host-side (tests): whether a pair is set to ignore each other.
    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains(Key(collider1, collider2));

    // Transforms are read live here, so there is nothing to push to a physics scene.
    public static void SyncTransforms() { }

    /// Every enabled collider box (on an active object, in the layer mask) the ray crosses within maxDistance.
    public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var dir = direction.normalized;
        // UseGlobal follows the project default, which hits triggers.
        bool triggers = queryTriggerInteraction != QueryTriggerInteraction.Ignore;
        var hits = new List<RaycastHit>();
        if (dir.sqrMagnitude == 0f) return hits.ToArray();
        foreach (var c in Engine.Live<Collider>(false))
        {
            if (!c.enabled || c is WheelCollider || (c.isTrigger && !triggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
            // Each collider is hit as its world bounding box, so a ray can hit capsules, meshes
            // and rotated boxes where Unity, which tests the real shape, would miss. A ray that
            // starts inside a box reports it at distance 0, whereas Unity does not detect
            // colliders that contain the ray's origin.
            if (RayBox(origin, dir, c.bounds, out float d) && d <= maxDistance)
                hits.Add(new RaycastHit { colliderId = c.GetInstanceID(), distance = d, point = origin + dir * d });
        }
        return hits.ToArray();
    }

    // Slab test; a ray starting inside the box hits at distance 0.
    static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float dist)
    {
        float tmin = 0f, tmax = float.PositiveInfinity;
        var mn = b.min; var mx = b.max;
        for (int i = 0; i < 3; i++)
        {
            if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < mn[i] || o[i] > mx[i]) { dist = 0; return false; } continue; }
            float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tmin) tmin = t1;
            tmax = Math.Min(tmax, t2);
            if (tmin > tmax) { dist = 0; return false; }
        }
        dist = tmin;
        return true;
    }

    internal static void Step(float dt)
    {
        foreach (var rb in Engine.Live<Rigidbody>(false)) rb.Integrate(dt);
    }

    internal static void Reset() => ignored.Clear();
}

public struct LayerMask
{
    // Unity's built-in layers; the game's own are named by the host.
    static readonly string[] names = new string[32];
    static LayerMask()
    {
        names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
    }
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
}
