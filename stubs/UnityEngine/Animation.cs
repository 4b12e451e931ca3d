// Stand-in for UnityEngine's AnimationCurve and Keyframe (the engine is not available here): the keys are held in time order.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public enum WrapMode { Default = 0, ClampForever = 8 }

public struct Keyframe
{
    public float time { get; set; }
    public float value { get; set; }
    public float inTangent { get; set; }
    public float outTangent { get; set; }
    public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
    public Keyframe(float time, float value, float inTangent, float outTangent)
    { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}

/// <summary>
/// This stub only stores the keys and wrap modes and has no Evaluate, unlike Unity's
/// AnimationCurve, so nothing here interpolates between keys.
/// </summary>
public class AnimationCurve : Il2CppSystem.Object, Cloner.ICloneOnInstantiate
{
    readonly List<Keyframe> list = new();
    public AnimationCurve() { }
    public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

    public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
    public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

    public Il2CppStructArray<Keyframe> keys
    {
        get => list.ToArray();
        set { list.Clear(); if (value != null) list.AddRange(((Keyframe[])value).OrderBy(k => k.time)); }
    }

    /// Inserts in time order; a key at an existing time is refused (-1), as Unity does.
    public int AddKey(Keyframe key)
    {
        if (list.Any(k => k.time == key.time)) return -1;
        int i = list.FindIndex(k => k.time > key.time);
        if (i < 0) i = list.Count;
        list.Insert(i, key);
        return i;
    }
    public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

    object Cloner.ICloneOnInstantiate.CloneForInstantiate(Func<object, object> map)
        => new AnimationCurve(list.ToArray()) { preWrapMode = preWrapMode, postWrapMode = postWrapMode };
}
