using System;
using System.Collections.Generic;
using Chassis.Api;
using Chassis.Vehicles;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using static Chassis.Core;
using UnityObject = UnityEngine.Object;

namespace Chassis.Tune;

internal static class Glow
{
    /// <summary> How far in from the body's edges the straight strip runs. </summary>
    private const float SillTuck = 0.20f;

    /// <summary> The gap between the lowest of the body and the highest of the tyre it has to clear. </summary>
    private const float ArchGap = 0.06f;

    /// <summary> How far in from a wheel's edges the underside stops reading as arch rather than tyre. </summary>
    private const float TyreClear = 0.22f;

    /// <summary> Spacing between the lights that make up the neon line. </summary>
    private const float LightEvery = 0.60f;

    /// <summary> How far below the underside each light hangs, clear of the body. </summary>
    private const float LightDrop = 0.08f;

    /// <summary> Intensity of a neon light. High enough to read against lit headlights, not blow out the bloom. </summary>
    private const float LightIntensity = 2.2f;

    /// <summary> How far in from the body's side the strip runs when fitted across. </summary>
    private const float EdgeTuck = 0.10f;

    /// <summary> How far in from the body's edge the underside is read for its lowest point. </summary>
    private const float EdgeBand = 0.15f;

    /// <summary> How far along the car each reading of the underside is taken, metres. </summary>
    private const float Step = 0.10f;

    /// <summary> A step this much higher or lower than the one before it is off the rim. </summary>
    private const float Jump = 0.08f;

    /// <summary> A step that swings sideways more than this is off the rim; also half the length of body read at each step. </summary>
    private const float Bend = 0.05f;

    internal static void Xenon(Apply.Car c, string value)
    {
        var key = value ?? "";
        // A null value keys as empty, so turning off twice, or turning off a car never tinted, is
        // a no-op.
        if (key == c.XenonKey) return;
        c.XenonKey = key;
        var lights = c.V.lights;
        if (lights == null)
        {
            // Only a colour being set is worth a warning; clearing on a car without lights is
            // silent.
            if (value != null)
                Log.Warning("[Tuning] " + Registry.Name(c.V) + " has no vehicle lights - xenon ignored.");
            return;
        }
        // Stock is read once, before anything is written, so taking the colour back is putting
        // the stock material back.
        if (c.XenonStock == null)
            c.XenonStock = lights.headlightMat_On;

        // A value that does not parse as a colour puts the stock headlights back, the same as no value.
        if (value != null && !Values.Rgb(value, out _)) value = null;
        Material surface;
        if (value == null)
        {
            surface = c.XenonStock;
            // Beams get their stock colours back and the list is cleared, so the next tint reads
            // them afresh.
            foreach (var src in c.XenonLights)
                if (src.Key != null) src.Key.color = src.Value;
            c.XenonLights.Clear();
        }
        else
        {
            Color colour;
            Values.Rgb(value, out colour);
            // Cloned from the stock material, never from an earlier tint, so changing colour twice
            // does not stack.
            var mat = new Material(c.XenonStock);
            mat.name = "Chassis_Xenon";
            surface = mat;
            // The stock surface is cloned, its emission is recoloured, and the lamps take the
            // cloned surface the way the stock one arrives. Keeping the stock emission's
            // strength keeps the bloom the game has tuned for this lamp.
            var stock = mat.HasProperty("_EmissionColor") ? mat.GetColor("_EmissionColor") : Color.white;
            // Stock emission at least 1: an emission of (0.5, 0.5, 2) gives strength 2, so red
            // becomes (2, 0, 0); a dim or missing emission still gives the plain colour.
            var strength = Mathf.Max(1f, stock.maxColorComponent);
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", colour * strength);
            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", Color.Lerp(Color.white, colour, 0.6f));
            // Tints the game's own beams in place. The sources are found once, then their stock
            // colours kept for taking this back.
            if (c.XenonLights.Count == 0 && lights.headLightSources != null)
                foreach (var src in lights.headLightSources)
                {
                    var ls = src != null ? src._Light : null;
                    if (ls != null) c.XenonLights.Add(new KeyValuePair<Light, Color>(ls, ls.color));
                }
            foreach (var src in c.XenonLights)
                if (src.Key != null) src.Key.color = colour;
        }
        // An earlier tint's clone is this car's own, so it goes when another surface takes its place.
        if (lights.headlightMat_On != null && lights.headlightMat_On != surface && lights.headlightMat_On.name == "Chassis_Xenon")
            UnityEngine.Object.Destroy(lights.headlightMat_On);
        // The "on" material is swapped so the game uses it next time it switches the lamps on; lit
        // meshes are updated now because they would keep the old one until then.
        lights.headlightMat_On = surface;
        if (lights.HeadlightsOn && lights.headLightMeshes != null)
            foreach (var mesh in lights.headLightMeshes)
                if (mesh != null) mesh.material = surface;
        Log.Msg("[Tuning] " + Registry.Name(c.V) + ": headlights " + (value ?? "stock")
            + ", " + c.XenonLights.Count + " light source(s).");
    }

    /// <summary>
    /// The wheels, measured in the body's own space, so a car whose asset is scaled measures the
    /// same as one that is not. The radius is the largest any wheel collider reports, with a
    /// default when none reports one.
    /// </summary>
    private static bool Wheels(LandVehicle v, out float left, out float right, out float front, out float rear, out float radius)
    {
        left = float.MinValue; right = float.MaxValue;
        front = float.MinValue; rear = float.MaxValue;
        radius = 0f;
        if (v.wheels == null) return false;
        // Floored at 0.01 so a collapsed scale cannot divide by zero.
        var scale = Mathf.Max(0.01f, v.transform.lossyScale.y);
        foreach (var w in v.wheels)
        {
            if (w == null) continue;
            var p = v.transform.InverseTransformPoint(w.transform.position);
            // Inner edges: left is the wheel nearest the centre line on the negative side, right
            // the nearest on the positive side; with wheels at x = -0.8 and 0.8, left = -0.8,
            // right = 0.8.
            if (p.x < 0f) left = Mathf.Max(left, p.x); else right = Mathf.Min(right, p.x);
            front = Mathf.Max(front, p.z);
            rear = Mathf.Min(rear, p.z);
            if (w.wheelCollider != null)
                radius = Mathf.Max(radius, w.wheelCollider.radius * w.wheelCollider.transform.lossyScale.y / scale);
        }
        // 0.33 m is used when no collider gives a radius, so the arch clearances still have a
        // size.
        if (radius <= 0f) radius = 0.33f;
        // False when wheels sit only on one side or share one axle position, since there is then
        // no span between arches.
        return left > float.MinValue && right < float.MaxValue && front > rear;
    }

    internal static void Neon(Apply.Car c, string value)
    {
        var key = value ?? "";
        if (key == c.NeonKey) return;
        c.NeonKey = key;
        if (c.Neon != null)
        {
            // Unparented first because Destroy runs at frame end, and the old lights would
            // otherwise still sit under the car alongside the new ones.
            c.Neon.transform.SetParent(null, false);
            UnityObject.Destroy(c.Neon);
            c.Neon = null;
        }
        if (value == null)
        {
            Log.Msg("[Tuning] " + Registry.Name(c.V) + ": neon off.");
            return;
        }
        Color colour;
        string sides;
        Values.Neon(value, out colour, out sides);
        Bounds bounds;
        if (!Body.Measure(c.V, out bounds))
        {
            Log.Warning("[Tuning] " + Registry.Name(c.V) + ": no body mesh to measure - neon not fitted.");
            return;
        }
        var hasWheels = Wheels(c.V, out var left, out var right, out var front, out var rear, out var radius);
        if (!hasWheels)
            Log.Warning("[Tuning] " + Registry.Name(c.V) + ": no wheels to measure - neon runs the body's length.");

        // One map of the whole body, read once and kept - every strip walks it rather than
        // raycasting again. A body that cannot be read keeps the simple strip.
        var map = Map(c.V, bounds);
        var lines = new List<KeyValuePair<char, List<Vector3>>>();
        // Fixed order left, right, front, back, whatever order the value lists them in, so the
        // lights and log read the same each time.
        foreach (var side in "lrfb")
            if (sides.IndexOf(side) >= 0)
            {
                var line = map != null ? Fitted(map, side, bounds, hasWheels, left, right, front, rear, radius) : null;
                // A fitted line of one point has no length to space lights along.
                if (line == null || line.Count < 2)
                {
                    if (map != null)
                        Log.Warning("[Tuning] " + Registry.Name(c.V) + ": no body rim found for the '" + side + "' neon - it runs straight.");
                    line = Straight(side, bounds, hasWheels, left, right, front, rear, radius);
                }
                lines.Add(new KeyValuePair<char, List<Vector3>>(side, line));
            }
        var root = new GameObject("Chassis_Tune_neon");
        root.transform.SetParent(c.V.transform, false);
        var all = new List<Vector3>();
        // Light spacing is by distance along the body, not by index: the strips are body lines of
        // very different lengths (a side is as long as the car, underbody as wide as her), and a
        // fixed index gave every side the same number of lights over more or less space.
        var rows = new List<string>();
        foreach (var line in lines)
            rows.Add(line.Key + " " + Apply.F(Row(line.Value, all)) + " m");
        // The range is sized to reach from the underside down to the ground under the wheels,
        // shared by every light of the car.
        var ground = hasWheels ? LowestWheel(c.V, radius) : bounds.min.y - 0.3f;
        // Four times the gap to the ground plus 1.2 m, kept between 1.8 and 3: a 0.3 m gap gives
        // 2.4 m.
        var range = Mathf.Clamp(Mathf.Max(0.1f, bounds.min.y - ground) * 4f + 1.2f, 1.8f, 3f);
        for (var i = 0; i < all.Count; i++)
        {
            var child = new GameObject("Chassis_Tune_neon_light_" + i);
            child.transform.SetParent(root.transform, false);
            child.transform.localPosition = all[i];
            // Point, not spot: a point light needs no facing, so it lights whatever is around it
            // however the car is turned.
            var light = child.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.range = range;
            light.intensity = LightIntensity;
            light.shadows = LightShadows.None;
            // Per pixel, so the glow falls evenly on the underside and the road.
            light.renderMode = LightRenderMode.ForcePixel;
        }
        c.Neon = root;
        Log.Msg("[Tuning] " + Registry.Name(c.V) + ": neon " + Values.Hex(colour) + " on " + sides
            + (map != null ? ", fitted to the underside" : ", straight") + " ("
            + string.Join(", ", rows) + "), " + all.Count + " light(s) of " + Apply.F(range) + " m.");
    }

    /// <summary>
    /// One map of the body, kept for the car - built once and read by every strip, including
    /// ones built again by a rebuild. A body that cannot be read yields nothing and every strip
    /// keeps the simple straight line.
    /// </summary>
    private static readonly Dictionary<int, UnderMap> _maps = new();

    private static UnderMap Map(LandVehicle v, Bounds b)
    {
        var key = v.GetInstanceID();
        // A map already stored, even a null one, is reused, so a body that failed to read is not
        // raycast again.
        if (_maps.TryGetValue(key, out var map)) return map;
        try
        {
            map = UnderMap.Of(v, b, out var how);
            if (map == null) Log.Warning("[Tuning] " + Registry.Name(v)
                + ": underside not readable (" + how + ") - neon runs straight.");
            else Log.Msg("[Tuning] " + Registry.Name(v) + ": underside mapped from " + how + ".");
        }
        catch (Exception e)
        {
            Log.Error("[Tuning] mapping the underside of " + Registry.Name(v) + " failed - neon runs straight: " + e);
            map = null;
        }
        // The whole cache is dropped once past 64 cars rather than tracking which are gone.
        if (_maps.Count > 64) _maps.Clear();
        _maps[key] = map;
        return map;
    }

    /// <summary>
    /// The line hung under the body's own rim, read off the underside map. Walking from the middle
    /// outward means a body with a step in it gives the line up to that step and stops; a strip
    /// with no rim found yields nothing, and the straight line is used instead.
    /// </summary>
    private static List<Vector3> Fitted(UnderMap map, char side, Bounds b, bool wheels,
        float left, float right, float front, float rear, float radius)
    {
        // Along the vehicle (l/r) the run is between the wheel arches; across (f/b) it is the
        // body's width.
        var along = side == 'l' || side == 'r';
        float lo, hi;
        if (along)
        {
            // Between arches: axle plus radius plus ArchGap; rear at -1.3, radius 0.33 gives lo =
            // -0.91.
            lo = wheels ? rear + radius + ArchGap : b.min.z + 0.10f;
            hi = wheels ? front - radius - ArchGap : b.max.z - 0.10f;
        }
        else
        {
            lo = b.min.x + 0.10f;
            hi = b.max.x - 0.10f;
        }
        // Under 10 cm of run there is no room for a line.
        if (hi - lo < 0.1f) return null;
        var mid = (lo + hi) * 0.5f;
        // The middle of the run is tried first, then further out both ways until one position
        // reads, and the line is walked out both ways from there.
        Vector3? seed = null;
        var seedS = mid;
        // Up to six steps each way, 0.6 m from the middle at most.
        for (var n = 0; n <= 6 && seed == null; n++)
        {
            foreach (var s in new[] { mid + n * Step, mid - n * Step })
            {
                if (s < lo || s > hi) continue;
                seed = At(s);
                if (seed != null) { seedS = s; break; }
            }
        }
        if (seed == null) return null;
        var ahead = new List<Vector3>();
        var behind = new List<Vector3>();
        Walk(s => At(s), seedS, hi, Step, along, seed.Value, ahead);
        // Stepping backward fills this list far to near, so it is reversed before the seed and the
        // forward list join it.
        Walk(s => At(s), seedS, lo, -Step, along, seed.Value, behind);
        behind.Reverse();
        behind.Add(seed.Value);
        behind.AddRange(ahead);
        return behind;

        // The underside at one position along the run: the body's edge on this side, tucked
        // in, at the lowest of the body just inside that edge. Nothing where the edge or the
        // underside cannot be read.
        Vector3? At(float s)
        {
            if (along)
            {
                var rightSide = side == 'r';
                var edgeX = map.EdgeX(s, rightSide);
                if (float.IsNaN(edgeX)) return null;
                // Tucked in from the edge toward the centre: the right edge is pulled toward
                // negative x, the left toward positive.
                var x = rightSide ? edgeX - EdgeTuck : edgeX + EdgeTuck;
                var under = map.Lowest(edgeX, rightSide ? edgeX - EdgeBand : edgeX + EdgeBand, s - Bend, s + Bend);
                return float.IsNaN(under) ? (Vector3?)null : new Vector3(x, under, s);
            }
            var frontSide = side == 'f';
            var edgeZ = map.EdgeZ(s, frontSide);
            if (float.IsNaN(edgeZ)) return null;
            var z = frontSide ? edgeZ - EdgeTuck : edgeZ + EdgeTuck;
            // Across the ends, a position over a wheel's tyre and within reach of its arch is
            // skipped.
            if (wheels)
            {
                var axle = frontSide ? front : rear;
                var overTyre = s < left + TyreClear || s > right - TyreClear;
                // Ends of the car over a tyre within reach of its arch are left out so no light
                // sits in the wheel well.
                if (overTyre && Mathf.Abs(z - axle) < radius + ArchGap) return null;
            }
            var y = map.Lowest(s - Bend, s + Bend, edgeZ, frontSide ? edgeZ - EdgeBand : edgeZ + EdgeBand);
            return float.IsNaN(y) ? (Vector3?)null : new Vector3(s, y, z);
        }
    }

    /// <summary>
    /// Steps outward along <paramref name="at"/> from <paramref name="from"/> until a step stops
    /// standing, rises or drops too far, or swings sideways too far from the one before it, and
    /// every position that did stand is added to <paramref name="into"/> in order.
    /// </summary>
    private static void Walk(Func<float, Vector3?> at, float from, float to, float step,
        bool along, Vector3 first, List<Vector3> into)
    {
        var last = first;
        // The 1e-4 tolerance keeps float drift from losing the last step, and the clamp below
        // keeps it from overshooting the end.
        for (var s = from + step; step > 0f ? s <= to + 1e-4f : s >= to - 1e-4f; s += step)
        {
            var p = at(step > 0f ? Mathf.Min(s, to) : Mathf.Max(s, to));
            // A step that drops or rises too far, or swings sideways too far, is off the rim.
            if (p == null || Mathf.Abs(p.Value.y - last.y) > Jump
                || Mathf.Abs(along ? p.Value.x - last.x : p.Value.z - last.z) > Bend) break;
            into.Add(p.Value);
            last = p.Value;
        }
    }

    /// <summary>
    /// The straight fallback: the lower edge of the body, wheel arch to wheel arch, hung
    /// just under. Used when nothing better can be read off the body.
    /// </summary>
    private static List<Vector3> Straight(char side, Bounds b, bool wheels, float left, float right, float front, float rear, float radius)
    {
        var y = b.min.y;
        var xl = b.min.x + SillTuck;
        var xr = b.max.x - SillTuck;
        var zb = b.min.z + SillTuck;
        var zf = b.max.z - SillTuck;
        var fleft = xl;
        var fright = xr;
        var fzf = b.max.z - SillTuck;
        var fzb = b.min.z + SillTuck;
        if (wheels)
        {
            zb = rear + radius + ArchGap;
            zf = front - radius - ArchGap;
            fleft = Mathf.Max(fleft, left + TyreClear);
            fright = Mathf.Min(fright, right - TyreClear);
        }
        // Wheelbases too short for a 0.3 m run get a 0.3 m strip centred between the arches
        // instead.
        if (zf - zb < 0.3f) { var m = (zb + zf) * .5f; zb = m - EdgeBand; zf = m + EdgeBand; }
        if (fright - fleft < 0.3f) { fleft = b.center.x - EdgeBand; fright = b.center.x + EdgeBand; }
        switch (side)
        {
            case 'l': return new List<Vector3> { new(xl, y, zb), new(xl, y, zf) };
            case 'r': return new List<Vector3> { new(xr, y, zb), new(xr, y, zf) };
            case 'f': return new List<Vector3> { new(fleft, y, fzf), new(fright, y, fzf) };
            default: return new List<Vector3> { new(fleft, y, fzb), new(fright, y, fzb) };
        }
    }

    /// <summary>
    /// Lights along a body line at even intervals by distance - each centred in its equal share of
    /// the line - each hanging a little below its point so the line reads as lit underside rather
    /// than a bar floating on it. Returns the line's length.
    /// </summary>
    private static float Row(List<Vector3> line, List<Vector3> lights)
    {
        var length = 0f;
        for (var i = 0; i + 1 < line.Count; i++) length += Vector3.Distance(line[i], line[i + 1]);
        // At least one light; a 2.1 m line gives round(3.5) = 4 lights, centred at 0.26, 0.79,
        // 1.31 and 1.84 m.
        var n = Mathf.Max(1, Mathf.RoundToInt(length / LightEvery));
        for (var i = 0; i < n; i++) lights.Add(Along(line, length * (i + 0.5f) / n) + Vector3.down * LightDrop);
        return length;
    }

    /// <summary>The point a distance along a body line, following its bends.</summary>
    private static Vector3 Along(List<Vector3> line, float at)
    {
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var d = Vector3.Distance(line[i], line[i + 1]);
            // The last segment takes any remainder, clamped to its end, so rounding past the
            // length stays on the line.
            if (at <= d || i + 2 == line.Count)
                return d < 1e-4f ? line[i] : Vector3.Lerp(line[i], line[i + 1], Mathf.Clamp01(at / d));
            at -= d;
        }
        // Reached only by a line of one point.
        return line[0];
    }

    /// <summary>
    /// The height of the ground under the wheels, as the lowest of the wheel centres less their
    /// radius, one level every strip can share.
    /// </summary>
    private static float LowestWheel(LandVehicle v, float radius)
    {
        var lowest = float.MaxValue;
        foreach (var w in v.wheels)
            if (w != null) lowest = Mathf.Min(lowest, v.transform.InverseTransformPoint(w.transform.position).y);
        // No wheel gives 0, the vehicle's origin height.
        return lowest == float.MaxValue ? 0f : lowest - radius;
    }

    /// <summary>
    /// The body's bounds in the vehicle's own space, read off the painted body meshes' assets.
    /// A car with none falls back to every enabled mesh of the car, leaving out Chassis' own
    /// objects and the wheels.
    /// </summary>
    internal static bool Underbody(LandVehicle v, out Bounds b)
    {
        b = new Bounds();
        var any = false;
        // Every slot of the body counts - see Paint.TargetsOf - so a car whose body is a second
        // mesh still measures its own body rather than falling through to the fallback.
        foreach (var t in Paint.TargetsOf(v, out _))
        {
            var mf = t.Renderer.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            Add(v, t.Renderer.transform, mf.sharedMesh.bounds, ref b, ref any);
        }
        if (any) return true;
        // A body with no painted mesh to measure falls back to whatever else is in the car's own
        // space - but none of Chassis' own objects and no wheel.
        Log.Warning("[Tuning] " + Registry.Name(v) + " has no painted body mesh to measure - measuring every mesh of the car.");
        var driveline = new List<Transform>();
        if (v.wheels != null)
            foreach (var w in v.wheels) if (w != null) driveline.Add(w.transform);
        foreach (var r in v.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (r == null || !r.enabled) continue;
            var ours = false;
            for (var p = r.transform; p != null && p != v.transform; p = p.parent)
                if (p.name.StartsWith("Chassis_", StringComparison.Ordinal)) { ours = true; break; }
            // Wheel meshes are left out so tyres do not pull the bounds down to the ground.
            if (!ours) foreach (var wheel in driveline)
                if (r.transform.IsChildOf(wheel)) { ours = true; break; }
            if (ours) continue;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            Add(v, r.transform, mf.sharedMesh.bounds, ref b, ref any);
        }
        return any;
    }

    private static void Add(LandVehicle v, Transform t, Bounds mb, ref Bounds b, ref bool any)
    {
        var lo = mb.min; var hi = mb.max;
        // All eight corners are carried across, since a rotated mesh's box is not its transformed
        // min and max.
        for (var i = 0; i < 8; i++)
        {
            var local = new Vector3(
                (i & 1) == 0 ? lo.x : hi.x,
                (i & 2) == 0 ? lo.y : hi.y,
                (i & 4) == 0 ? lo.z : hi.z);
            var p = v.transform.InverseTransformPoint(t.TransformPoint(local));
            if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
            else b.Encapsulate(p);
        }
    }

    /// <summary>
    /// The drift smoke's colour, as its own key beside the body paint and the lights: each wheel's
    /// drift particles get their start colour swapped. The stock colours are captured once; no
    /// value puts them back.
    /// </summary>
    internal static void Smoke(Apply.Car c, string value)
    {
        var key = value ?? "";
        if (key == c.SmokeKey) return;
        c.SmokeKey = key;
        // Stock colours are captured once, before any tint is written, so putting them back
        // restores the game's own.
        if (c.Smoke.Count == 0 && c.V.wheels != null)
            foreach (var w in c.V.wheels)
            {
                var ps = w != null ? w.DriftParticles : null;
                if (ps == null) continue;
                c.Smoke.Add(new KeyValuePair<ParticleSystem, Color>(ps, ps.main.startColor.color));
            }
        if (c.Smoke.Count == 0)
        {
            if (value != null) Log.Warning("[Tuning] " + Registry.Name(c.V) + " has no drift smoke - tyre smoke ignored.");
            return;
        }
        var colour = Color.white;
        // A value that does not parse as a colour puts the stock smoke back, the same as no value.
        var tinted = value != null && Values.Rgb(value, out colour);
        foreach (var src in c.Smoke)
            if (src.Key != null)
            {
                var main = src.Key.main;
                main.startColor = new ParticleSystem.MinMaxGradient(tinted ? colour : src.Value);
            }
        Log.Msg("[Tuning] " + Registry.Name(c.V) + ": tyre smoke " + (tinted ? value : "stock")
            + " on " + c.Smoke.Count + " wheel(s).");
    }

    /// <summary>World sessions come and go; drop everything that was read off them.</summary>
    internal static void Reset()
    {
        // Instance ids from a past session may be reused by new cars, which would otherwise
        // inherit a stale map.
        _maps.Clear();
    }
}
