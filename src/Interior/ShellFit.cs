using Chassis.Tune;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Interior;

///<summary>The vehicle's body meshes, wheels and the mod's own parts left out, as triangles in the vehicle's root frame, against which points are tested for lying inside the shell.</summary>
internal sealed class ShellFit
{
    private readonly float[] _t;
    private readonly float[] _o;

    private ShellFit(System.Collections.Generic.List<Vector3> tris, Vector3 centre)
    {
        _t = new float[tris.Count * 3];
        for (int i = 0; i < tris.Count; i++) { _t[i * 3] = tris[i].x; _t[i * 3 + 1] = tris[i].y; _t[i * 3 + 2] = tris[i].z; }
        _o = new[] { centre.x, centre.y, centre.z };
    }

    internal Vector3 Centre => new(_o[0], _o[1], _o[2]);

    ///<summary>Collects the shell from the body meshes of <paramref name="lv"/>, limited to <paramref name="lod0"/> when given. Null when no body mesh could be read; <paramref name="report"/> says what was used.</summary>
    internal static ShellFit? Of(LandVehicle lv, System.Collections.Generic.HashSet<int>? lod0, Vector3 centre, Bounds? lidBand, System.Func<Material, bool> isWindow, out string report)
    {
        var root = lv.transform;
        var wheels = new System.Collections.Generic.List<Transform>();
        if (lv.wheels != null)
            foreach (var wh in lv.wheels) if (wh != null) wheels.Add(wh.transform);
        var tris = new System.Collections.Generic.List<Vector3>();
        var skipped = new System.Collections.Generic.List<string>();
        int meshes = 0;
        foreach (var mr in lv.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Skips the mod's own parts, which would otherwise become part of the shell the
            // interior is tested against.
            if (mr == null || mr.gameObject.name.StartsWith("Chassis_")) continue;
            if (lod0 != null && !lod0.Contains(mr.GetInstanceID())) continue;
            bool onWheel = false;
            foreach (var w in wheels) if (mr.transform.IsChildOf(w)) { onWheel = true; break; }
            if (onWheel) continue;
            var mf = mr.GetComponent<MeshFilter>();
            var mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null) continue;
            var mats = mr.sharedMaterials;
            bool[] window = new bool[mats.Length];
            for (int si = 0; si < mats.Length; si++) window[si] = isWindow(mats[si]);
            Mesh uncut = Body.Uncut(mf) ?? mesh;
            // Maps mesh-local points into the vehicle root's frame, so the shell stays valid
            // wherever the vehicle stands in the world.
            var toRoot = root.worldToLocalMatrix * mr.transform.localToWorldMatrix;
            var mine = ShellCut.Triangles(uncut, toRoot, lidBand, window, out string why);
            if (mine == null) { skipped.Add(uncut.name + " (" + why + ")"); continue; }
            tris.AddRange(mine);
            meshes++;
        }
        if (skipped.Count > 0)
            Core.Log.Warning("[Interior] the shell test skips " + string.Join(", ", skipped) + ".");
        // With no triangles every point would give zero hits and count as inside, so the caller
        // gets null instead.
        if (tris.Count == 0) { report = "no readable body mesh"; return null; }
        report = meshes + " mesh(es), " + (tris.Count / 3) + " triangle(s)";
        return new ShellFit(tris, centre);
    }
    internal int Outside(Mesh mesh, Vector3 at, Quaternion rot)
        => OutsidePoints(mesh, Matrix4x4.TRS(at, rot, Vector3.one), null);

    ///<summary>Counts the distinct vertices of <paramref name="mesh"/> that lie outside the shell once mapped by <paramref name="toRoot"/>. <paramref name="found"/>, when given, takes each of them in the shell's frame.</summary>
    internal int OutsidePoints(Mesh mesh, Matrix4x4 toRoot, System.Collections.Generic.List<Vector3>? found)
    {
        var seen = new System.Collections.Generic.HashSet<Vector3>();
        int outside = 0;
        foreach (var v in mesh.vertices)
        {
            // Vertices repeated across split normals or UV seams are tested once, so the count
            // reflects distinct positions, not the mesh's vertex array length.
            if (!seen.Add(v)) continue;
            var r = toRoot.MultiplyPoint3x4(v);
            if (!IsOutside(r.x, r.y, r.z)) continue;
            outside++;
            found?.Add(r);
        }
        return outside;
    }

    ///<summary>Signed crossings of the shell along the segment from the centre to the point, by the side each triangle faces; more crossings one way than the other puts the point outside.</summary>
    private bool IsOutside(float px, float py, float pz)
    {
        float ox = _o[0], oy = _o[1], oz = _o[2];
        float rx = px - ox, ry = py - oy, rz = pz - oz;
        // Cramer's rule per triangle, in raw floats: this runs for every test vertex in every mesh of
        // every vehicle, and an intersect over Il2CppStructArray marshals a Vector3 per triangle.
        var t = _t;
        int hits = 0;
        // Each triangle takes nine floats, three vertices of x, y, z; a trailing partial triple
        // would be skipped, though the constructor always writes whole vertices.
        for (int i = 0; i + 8 < t.Length; i += 9)
        {
            float pax = t[i], pay = t[i + 1], paz = t[i + 2];
            float e1x = t[i + 3] - pax, e1y = t[i + 4] - pay, e1z = t[i + 5] - paz;
            float e2x = t[i + 6] - pax, e2y = t[i + 7] - pay, e2z = t[i + 8] - paz;
            float hx = ry * e2z - rz * e2y, hy = rz * e2x - rx * e2z, hz = rx * e2y - ry * e2x;
            float det = e1x * hx + e1y * hy + e1z * hz;
            // A segment parallel to the triangle's plane gives a near-zero determinant and cannot
            // cross it, so the triangle is skipped before dividing by it.
            if (det > -1e-9f && det < 1e-9f) continue;
            float inv = 1 / det;
            float sx = ox - pax, sy = oy - pay, sz = oz - paz;
            float u = inv * (sx * hx + sy * hy + sz * hz);
            if (u < 0 || u > 1) continue;
            float qx = sy * e1z - sz * e1y, qy = sz * e1x - sx * e1z, qz = sx * e1y - sy * e1x;
            float v = inv * (rx * qx + ry * qy + rz * qz);
            if (v < 0 || u + v > 1) continue;
            float k = inv * (e2x * qx + e2y * qy + e2z * qz);
            // Only hits strictly between the centre and the point count; k at 0 or 1 puts the hit
            // on an end, so a vertex lying exactly on the shell is not counted as outside.
            if (k <= 0 || k >= 1) continue;
            // The sign of the triangle normal against the segment decides the step: leaving
            // through a face pointing away from the centre adds one, re-entering through one
            // pointing back subtracts one, so a concave fold crossed twice cancels out.
            hits += (e1y * e2z - e1z * e2y) * rx + (e1z * e2x - e1x * e2z) * ry + (e1x * e2y - e1y * e2x) * rz > 0 ? 1 : -1;
        }
        return hits > 0;
    }
}
