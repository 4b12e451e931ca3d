// Stand-in for UnityEngine's Transform (the engine is not available here): a real hierarchy, no rendering.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    Transform parentT;
    List<Transform> children = new();
    Vector3 lp, ls = Vector3.one;
    Quaternion lr = Quaternion.identity;

    internal List<Transform> Children => children;
    internal void ResetHierarchy() { parentT = null; children = new List<Transform>(); }

    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    /// <summary>
    /// A root transform always reports 0 here, unlike Unity, where it gives the object's index
    /// among the scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
    public IEnumerator GetEnumerator() => new List<Transform>(children).GetEnumerator();

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == this || (p != null && p.IsChildOf(this))) return;
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        parentT?.children.Remove(this);
        parentT = p;
        p?.children.Add(this);
        if (worldPositionStays)
        {
            lr = p == null ? wr : Quaternion.Inverse(p.rotation) * wr;
            lp = p == null ? wp : p.InverseTransformPoint(wp);
            var ps = p == null ? Vector3.one : p.lossyScale;
            ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
        }
        if (go != null && !go.destroyed) Engine.RefreshActivation(go);
    }
    static float Div(float a, float b) => b == 0 ? a : a / b;
    internal void DetachFromParent() { parentT?.children.Remove(this); parentT = null; }

    // Unity swaps the Transform for a RectTransform in place.
    internal RectTransform ReplaceWith(RectTransform rt)
    {
        rt.go = go; rt.parentT = parentT; rt.children = children; rt.lp = lp; rt.lr = lr; rt.ls = ls;
        if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = rt;
        foreach (var c in children) c.parentT = rt;
        go.components[0] = rt;
        MarkDestroyed();
        return rt;
    }

    public bool IsChildOf(Transform p)
    {
        for (var t = this; t != null; t = t.parentT) if (t == p) return true;
        return false;
    }

    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            Transform hit = null;
            foreach (var c in t.children) if (c.name == part) { hit = c; break; }
            if (hit == null) return null;
            t = hit;
        }
        return t;
    }

    // Depth-first walk of the GameObjects under (and including) this one.
    internal IEnumerable<GameObject> Walk(bool includeInactive)
    {
        if (!includeInactive && !go.activeInHierarchy) yield break;
        yield return go;
        foreach (var c in children.ToArray())
            foreach (var g in c.Walk(includeInactive)) yield return g;
    }

    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value.normalized; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

    public Vector3 position
    {
        get => parentT == null ? lp : parentT.TransformPoint(lp);
        set => lp = parentT == null ? value : parentT.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentT == null ? lr : (parentT.rotation * lr).normalized;
        set => lr = (parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value).normalized;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var m = Matrix4x4.TRS(lp, lr, ls);
            return parentT == null ? m : parentT.localToWorldMatrix * m;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
    public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

    public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { rotation = rot; position = pos; }
}

public class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
}
