using Chassis.Interior;
using Il2CppScheduleOne.Vehicles;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Chassis.Tune
{
    // A height map of the vehicle's underside in vehicle space, one value per 2.5 cm cell.
    //
    // It is built from the vehicle's own mesh renderers at rest. Renderers under a wheel or under a
    // piece this mod spawned are skipped, and where the vehicle has a LODGroup only its LOD0
    // renderers count. A mesh whose triangles cannot be read is skipped and reported. Triangles lying
    // wholly above the body's centre are ignored. Every cell keeps the lowest height written to it.
    internal sealed class UnderMap
    {
        private const float Cell = 0.025f;          // cell size in metres
        private const float WallUp = 0.30f;         // a polygon whose normal is at least this vertical counts as floor
        private readonly float _x0, _z0;
        private readonly int _nx, _nz;
        private readonly float[] _low;              // lowest floor height per cell (NaN = unknown)

        private UnderMap(Bounds area)
        {
            _x0 = area.min.x;
            _z0 = area.min.z;
            // At least one cell per axis, so a flat or zero-width body still gets a map. A 2.0 m
            // wide body plus 20 cm margin gives ceil(2.2 / 0.025) = 88 columns.
            _nx = Mathf.Max(1, Mathf.CeilToInt(area.size.x / Cell));
            _nz = Mathf.Max(1, Mathf.CeilToInt(area.size.z / Cell));
            _low = new float[_nx * _nz];
            // NaN marks a cell nothing was written to, so Put can tell "unknown" from any real
            // height, zero included.
            for (int i = 0; i < _low.Length; i++) _low[i] = float.NaN;
        }

        // `body` is the vehicle's body bounds at rest. The map covers it plus 10 cm on either side.
        // `report` always says what the walk did. The result is null when no cell was filled.
        internal static UnderMap Of(LandVehicle v, Bounds body, out string report)
        {
            Bounds area = body;
            // Only x and z are widened; height is not part of the grid.
            area.Expand(new Vector3(0.2f, 0f, 0.2f));
            var map = new UnderMap(area);
            // The body's centre height is the cut-off between underside and everything above it.
            float cutOff = body.center.y;
            Transform t = v.transform;

            // The wheels move on their own, so nothing parented under them belongs to the map.
            var wheels = new List<Transform>();
            if (v.wheels != null)
                foreach (var w in v.wheels)
                    if (w != null) wheels.Add(w.transform);

            // When the vehicle has a LODGroup, only its LOD0 renderers are drawn up close.
            HashSet<int> lod0 = BaseInterior.Lod0(v.GetComponentInChildren<LODGroup>(true));
            var unreadable = new List<string>();
            int meshes = 0, triangles = 0;
            foreach (var r in v.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || !r.enabled) continue;
                // A null set means no LODGroup, and then every renderer counts.
                if (lod0 != null && !lod0.Contains(r.GetInstanceID())) continue;

                bool dynamicPiece = false;
                // The walk stops at the vehicle root, so a "Chassis_" name above the vehicle does
                // not skip its renderers.
                for (Transform p = r.transform; p != null && p != t; p = p.parent)
                    if (p.name.StartsWith("Chassis_", StringComparison.Ordinal))
                    { dynamicPiece = true; break; }
                foreach (Transform w in wheels)
                    if (r.transform.IsChildOf(w)) { dynamicPiece = true; break; }
                if (dynamicPiece) continue;

                var mf = r.GetComponent<MeshFilter>();
                Mesh raw = mf != null ? mf.sharedMesh : null;
                if (raw == null) continue;
                // The uncut mesh is preferred when one exists; otherwise the shared mesh is read
                // as is.
                Mesh mesh = Body.Uncut(mf) ?? raw;
                // Maps mesh space into vehicle space, so all heights and cells share one frame
                // whatever the vehicle's pose.
                Matrix4x4 vehicleFromMesh = t.worldToLocalMatrix * r.transform.localToWorldMatrix;
                List<Vector3> tris = ShellCut.Triangles(mesh, vehicleFromMesh, null, null, out string reason);
                if (tris == null)
                {
                    unreadable.Add(mesh.name + " (" + reason + ")");
                    continue;
                }
                meshes++;
                // The bound i + 2 < Count drops a trailing partial triangle instead of reading
                // past the list.
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    Vector3 a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    // A polygon lying wholly above the body's centre is not part of the underside.
                    if (a.y > cutOff && b.y > cutOff && c.y > cutOff) continue;
                    map.Add(a, b, c);
                    triangles++;
                }
            }
            if (unreadable.Count > 0)
                Core.Log.Warning("[Tuning] " + Vehicles.Registry.Name(v) + ": the underside map skips "
                                 + string.Join(", ", unreadable) + ".");

            int cells = 0;
            foreach (float h in map._low) if (!float.IsNaN(h)) cells++;
            report = $"{meshes} mesh(es), {triangles} triangle(s), {cells} of {map._low.Length} cell(s)";
            // A map with no filled cell is returned as null, but report is still set.
            return cells > 0 ? map : null;
        }

        private void Add(Vector3 a, Vector3 b, Vector3 c)
        {
            // The cross product's length is twice the triangle's area; its y part over that length
            // is the cosine of the normal's tilt from vertical.
            Vector3 n = Vector3.Cross(b - a, c - a);
            float area2 = n.magnitude;
            // Degenerate triangles have no usable normal and would make d zero below.
            if (area2 < 1e-9f) return;
            // Sign is ignored, so downward and upward facing polygons both count. WallUp 0.30
            // means tilted up to about 72.5 degrees from horizontal.
            bool floor = Mathf.Abs(n.y) >= WallUp * area2;
            float bottom = Mathf.Min(a.y, Mathf.Min(b.y, c.y));

            if (floor)
            {
                int ix0 = Ix(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), ix1 = Ix(Mathf.Max(a.x, Mathf.Max(b.x, c.x)));
                int iz0 = Iz(Mathf.Min(a.z, Mathf.Min(b.z, c.z))), iz1 = Iz(Mathf.Max(a.z, Mathf.Max(b.z, c.z)));
                // d is twice the signed area projected onto x-z; it is non-zero here because a
                // floor polygon cannot be edge-on from above.
                float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                for (int iz = iz0; iz <= iz1; iz++)
                    for (int ix = ix0; ix <= ix1; ix++)
                    {
                        // Each cell is sampled at its centre, so a thin triangle that misses every
                        // centre is left to the edge tracing.
                        float x = _x0 + (ix + 0.5f) * Cell, z = _z0 + (iz + 0.5f) * Cell;
                        float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d;
                        float w = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
                        // u and w are barycentric weights; outside the triangle one of u, w, 1-u-w
                        // is negative.
                        if (u < 0f || w < 0f || u + w > 1f) continue;
                        Put(ix, iz, u * a.y + w * b.y + (1f - u - w) * c.y);
                    }
            }
            // The edges are traced too: a floor's at their own height, a wall's at the wall's lowest point.
            Edge(a, b, floor ? float.NaN : bottom);
            Edge(b, c, floor ? float.NaN : bottom);
            Edge(c, a, floor ? float.NaN : bottom);
        }

        private void Edge(Vector3 a, Vector3 b, float y)
        {
            float len = new Vector2(b.x - a.x, b.z - a.z).magnitude;
            // Steps of half a cell keep consecutive samples from skipping a cell. A 10 cm edge
            // gives 8 steps and 9 samples.
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / (Cell * 0.5f)));
            for (int s = 0; s <= steps; s++)
            {
                Vector3 p = Vector3.Lerp(a, b, (float)s / steps);
                Put(Ix(p.x), Iz(p.z), float.IsNaN(y) ? p.y : y);
            }
        }

        private void Put(int ix, int iz, float y)
        {
            // Ix and Iz already clamp, so this guard only matters for callers passing raw indices.
            if (ix < 0 || iz < 0 || ix >= _nx || iz >= _nz) return;
            int i = iz * _nx + ix;
            // Lowest wins, so the order in which meshes and triangles are added does not change
            // the map.
            if (float.IsNaN(_low[i]) || y < _low[i]) _low[i] = y;
        }

        private int Ix(float x) => Mathf.Clamp(Mathf.FloorToInt((x - _x0) / Cell), 0, _nx - 1);
        private int Iz(float z) => Mathf.Clamp(Mathf.FloorToInt((z - _z0) / Cell), 0, _nz - 1);

        /// <summary>The lowest ground under a rectangle, NaN if nothing in it was ever floor.</summary>
        internal float Lowest(float x0, float x1, float z0, float z1)
        {
            float lo = float.NaN;
            // Bounds are swapped into order and clamped, so a rectangle partly or wholly outside
            // the map reads its nearest edge cells.
            for (int iz = Iz(Mathf.Min(z0, z1)); iz <= Iz(Mathf.Max(z0, z1)); iz++)
                for (int ix = Ix(Mathf.Min(x0, x1)); ix <= Ix(Mathf.Max(x0, x1)); ix++)
                {
                    float y = _low[iz * _nx + ix];
                    if (!float.IsNaN(y) && (float.IsNaN(lo) || y < lo)) lo = y;
                }
            return lo;
        }

        /// <summary>The outer x of the first mapped cell in the row at <paramref name="z"/>, seen from
        /// the right or the left side. NaN if nothing in that row is mapped.</summary>
        internal float EdgeX(float z, bool right)
        {
            int iz = Iz(z);
            for (int k = 0; k < _nx; k++)
            {
                int ix = right ? _nx - 1 - k : k;
                if (!float.IsNaN(_low[iz * _nx + ix]))
                    return _x0 + (right ? ix + 1 : ix) * Cell;
            }
            return float.NaN;
        }

        /// <summary>
        /// Front-or-back counterpart of EdgeX: the outer z of the first mapped cell in the column
        /// at x, NaN if none.
        /// </summary>
        internal float EdgeZ(float x, bool front)
        {
            int ix = Ix(x);
            for (int k = 0; k < _nz; k++)
            {
                int iz = front ? _nz - 1 - k : k;
                if (!float.IsNaN(_low[iz * _nx + ix]))
                    return _z0 + (front ? iz + 1 : iz) * Cell;
            }
            return float.NaN;
        }
    }
}
