using System;
using System.Collections.Generic;
using Chassis.Compat;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Rendering;

namespace Chassis.Vehicles
{
    /// <summary>
    /// Gives every vanilla vehicle its own left and right turn signal lamps, so the indicators
    /// show on a car that owns none.
    /// </summary>
    /// <remarks>
    /// The lamps are copies of the indicator material sections of the vehicle's own renderers,
    /// lifted a little along their normals and split into a left and a right half by the centroid
    /// of each triangle. Where no indicator section lights the rear, the brake lamps are copied
    /// instead, minus whatever sits under a reverse light. The copies are shared by vehicle code
    /// and section, so a second unit of a model costs nothing.
    /// </remarks>
    internal static class VanillaLamps
    {
        static readonly Color Amber = new Color(1f, 0.42f, 0f);
        static readonly Color Red = new Color(1f, 0.04f, 0.02f);

        // Pushed outwards along the normal, so it sits proud of the glass it copies.
        const float Lift = 0.004f;

        // A triangle closer to the centre line than this belongs to neither side.
        const float CentreGap = 0.05f;

        // Face groups this close to the outermost one count as the same edge.
        const float SameEdge = 0.03f;

        sealed class Set
        {
            public LandVehicle V;
            public bool Lit;
            public int Shown;   // The side the lamps are lit for
            public readonly List<GameObject> Left = new List<GameObject>();
            public readonly List<GameObject> Right = new List<GameObject>();
        }

        static readonly Dictionary<int, Set> _sets = new Dictionary<int, Set>();
        static readonly Dictionary<string, Half> _meshes = new Dictionary<string, Half>();

        // One lit section to copy. `End` keeps it to one end of the vehicle.
        sealed class Source
        {
            public MeshRenderer R;
            public int Sub;   // The submesh the indicator occupies, -1 for a whole unit
            public int End;
            public bool Brake;
            public List<Bounds> Skip; // A part centred under a reverse light is not a blinker
            public string What;
        }
        static void Show(List<GameObject> lamps, bool on)
        {
            foreach (var o in lamps)
                if (o != null && o.activeSelf != on)
                    o.SetActive(on);
        }
        internal static void Ensure(LandVehicle lv)
        {
            if (lv == null) return;
            int id = lv.GetInstanceID();
            if (_sets.ContainsKey(id)) return;

            var set = new Set { V = lv };
            // The set is stored before Build, so a throw still leaves an entry and Ensure returns
            // early on every later call.
            _sets[id] = set;   // Recorded first, so a failure is not retried every poll
            try { Build(set); }
            catch (Exception ex) { Core.Log.Error($"[Indicators] {Registry.Name(lv)}: building the turn signal lamps failed, the signal stays dark outside: {ex}"); }
        }

        /// <summary>Lights the lamps of every car that has them, on the shared flash phase.</summary>
        internal static void Paint(bool phase)
        {
            // Collect what has gone away instead of editing _sets while iterating it.
            List<int> gone = null;

            foreach (var kv in _sets)
            {
                var set = kv.Value;
                // A destroyed vehicle compares equal to null, so its entry is queued for removal
                // after the loop.
                if (set.V == null) { (gone ?? (gone = new List<int>())).Add(kv.Key); continue; }

                int side = Indicators.SideOf(set.V);
                bool lit = side != 0 && phase;
                // Lamps are toggled only when the lit state or the side changes, so an unchanged
                // frame makes no SetActive calls.
                if (lit == set.Lit && side == set.Shown) continue;
                set.Lit = lit; set.Shown = side;

                // Side 2 lights both halves; any negative side lights the left, but only exactly 1
                // lights the right.
                Show(set.Left,  lit && (side < 0 || side == Indicators.Hazard));
                Show(set.Right, lit && (side == 1 || side == Indicators.Hazard));
            }

            // Removal waits until the loop ends, because changing a dictionary while iterating it
            // throws.
            if (gone != null) foreach (var id in gone) _sets.Remove(id);
        }

        static void Build(Set set)
        {
            var lv = set.V;

            // Renderers that only show at a distance; copying them would put a second set of
            // lamps on the vehicle.
            var higher = HigherLods(lv);

            // Every renderer with an indicator section. `Source.What` stays what a person can read.
            var sources = new List<Source>();

            foreach (var r in lv.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Lamps already built sit under the vehicle's renderers with this prefix, so they
                // are skipped rather than copied again.
                if (r.name.StartsWith("Chassis_", StringComparison.Ordinal)) continue;   // Our own lamps
                if (higher.Contains(r.GetInstanceID())) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || !IsIndicator(mats[i].name)) continue;
                    // A renderer with one material is copied whole, marked by -1; otherwise only
                    // the indicator's submesh is copied.
                    sources.Add(new Source { R = r, Sub = mats.Length == 1 ? -1 : i,
                                             What = "indicator " + r.name });
                }
            }

            int nl = 0, nr = 0;
            bool front = false, rear = false;

            var used = new List<string>();
            AddLamps(set, sources, used, ref nl, ref nr, ref front, ref rear);

            // No indicator section lit the rear: the brake lamps stand in, their rear faces only,
            // and nothing that sits under a reverse light.
            var vl = lv.GetComponent<VehicleLights>();
            // Brake lamps are used only when no indicator section lit the rear.
            if (!rear && vl != null)
            {
                var brake = new List<Source>();
                // End -1 keeps only faces at the rear; reverse light boxes are passed in so faces
                // lying inside them are dropped.
                AddLights(brake, vl.brakeLightMeshes, -1, "brake light",
                          Boxes(vl.reverseLightMeshes, lv.transform));
                AddLamps(set, brake, used, ref nl, ref nr, ref front, ref rear);
            }

            if (!front)
                Core.Log.Msg($"[Indicators] {Registry.Name(lv)} has no indicator lamp at the front - the front stays dark.");

            if (nl + nr == 0)
            {
                Core.Log.Warning($"[Indicators] {Registry.Name(lv)} has no lamp a turn signal could light - it flashes on the dashboard only.");
                return;
            }
            Core.Log.Msg($"[Indicators] {Registry.Name(lv)}: {nl} left and {nr} right lamp(s) from {string.Join(", ", used)}.");
        }

        /// <summary>Copies each source into a lamp mesh per side and parents the two.</summary>
        static void AddLamps(Set set, List<Source> sources, List<string> used,
                             ref int left, ref int right, ref bool front, ref bool rear)
        {
            var lv = set.V;
            var root = lv.transform;

            foreach (var s in sources)
            {
                var srcMF = s.R.GetComponent<MeshFilter>();
                if (srcMF == null || srcMF.sharedMesh == null)
                {
                    Core.Log.Warning($"[Indicators] {Registry.Name(lv)}: {s.What} has no mesh, skipped.");
                    continue;
                }

                Matrix4x4 toRoot = root.worldToLocalMatrix * s.R.transform.localToWorldMatrix;
                var halves = Halves(srcMF.sharedMesh, s, toRoot, lv.vehicleCode, out var report);
                if (halves == null)
                {
                    Core.Log.Warning($"[Indicators] {Registry.Name(lv)}: {s.What} could not be copied ({report}), skipped.");
                    continue;
                }

                // One GameObject per side that has a half.
                if (halves.Left != null)  { set.Left.Add (Lamp(s.R.transform, halves.Left,  "Chassis_Indicator_L", s.Brake)); left++; }
                if (halves.Right != null) { set.Right.Add(Lamp(s.R.transform, halves.Right, "Chassis_Indicator_R", s.Brake)); right++; }
                front |= halves.Front; rear |= halves.Rear;

                used.Add($"{s.What} ({report})");
            }
        }

        /// <summary>True for a material that draws some part of a vehicle's signalling.</summary>
        static bool IsIndicator(string material)
            => material.IndexOf("indicator", StringComparison.OrdinalIgnoreCase) >= 0
            || material.IndexOf("blinker",   StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Adds the given renderers as sources.</summary>
        /// <param name="end">
        /// 0 any face, 1 only those on the root's positive Z side, -1 only those on the
        /// negative side.
        /// </param>
        static void AddLights(List<Source> into, MeshRenderer[] lights, int end, string what, List<Bounds> skip)
        {
            if (lights == null) return;
            foreach (var r in lights)
                if (r != null)
                    into.Add(new Source { R = r, Sub = -1, End = end, Brake = true, Skip = skip,
                                          What = what + " " + r.name });
        }

        /// <summary>
        /// Where this vehicle's reverse lights are, as boxes in <paramref name="root"/>'s own
        /// space.
        /// </summary>
        static List<Bounds> Boxes(MeshRenderer[] lights, Transform root)
        {
            var boxes = new List<Bounds>();
            if (lights == null) return boxes;
            foreach (var r in lights)
            {
                var mf = r != null ? r.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null) continue;
                // All eight corners are transformed, because a rotated box's center and extents
                // alone would not bound it in the root's space.
                var b = mf.sharedMesh.bounds;  // Eight corners, so a rotated box is covered whole
                Matrix4x4 toRoot = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                var box = new Bounds(toRoot.MultiplyPoint3x4(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    box.Encapsulate(toRoot.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                // Each box grows by 0.02 on every side, so a face lying flush on a reverse light's
                // edge still counts as under it.
                box.Expand(0.02f);
                boxes.Add(box);
            }
            return boxes;
        }

        /// <summary>
        /// The renderers a vehicle shows only at a distance, gathered from every LOD level above
        /// the first.
        /// </summary>
        static HashSet<int> HigherLods(LandVehicle lv)
        {
            var ids = new HashSet<int>();
            var group = lv.GetComponentInChildren<LODGroup>(true);
            if (group == null) return ids;
            try
            {
                var lods = group.GetLODs();
                // LOD 0 is skipped here; every later level is collected, then anything shared with
                // LOD 0 is taken back out.
                for (int i = 1; i < lods.Length; i++)
                    foreach (var r in lods[i].renderers)
                        if (r != null) ids.Add(r.GetInstanceID());

                // A renderer shared down to LOD 0 shows near, so it stays a source.
                if (lods.Length > 0)
                    foreach (var r in lods[0].renderers)
                        if (r != null) ids.Remove(r.GetInstanceID());
            }
            catch (Exception ex)
            {
                Core.Log.Warning($"[Indicators] reading the LOD group of {Registry.Name(lv)} failed - " +
                                 "lower LODs may get lamps too: " + ex.Message);
            }
            return ids;
        }

        /// <summary>One side's lamp, built dark; <see cref="Paint"/> switches it.</summary>
        static GameObject Lamp(Transform parent, Mesh mesh, string name, bool red)
        {
            var go = new GameObject(name);
            // With worldPositionStays false, the lamp takes the renderer's transform, so mesh data
            // in the renderer's local space lines up.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Own materials, so the game's shared lamp materials are never recoloured.
            mr.sharedMaterial = red ? Glow(ref _red, "Chassis_IndicatorRed", Red, 2f)
                                    : Glow(ref _amber, "Chassis_IndicatorGlow", Amber, 4f);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Lamps start inactive; Paint activates them when the signal and phase call for it.
            go.SetActive(false);
            return go;
        }

        static Material _amber, _red;
        static Material Glow(ref Material cached, string name, Color colour, float glow)
        {
            if (cached != null) return cached;
            // If the URP Lit shader is missing, Standard is tried; the base colour and emission
            // properties set below are URP names.
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null)
            {
                Core.Log.Warning("[Indicators] the URP Lit shader was not found - the lamps use the default shader.");
                sh = Shader.Find("Standard");
            }
            // One material per colour is created once and reused by every lamp of that colour.
            cached = new Material(sh) { name = name };
            // Kept loaded while unused assets are unloaded, so the lamps never lose it.
            cached.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            cached.SetColor("_BaseColor", colour);
            cached.EnableKeyword("_EMISSION");
            cached.SetColor("_EmissionColor", colour * glow);
            cached.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return cached;
        }

        /// One section copied, both sides. Either side is null where the vehicle has none.
        sealed class Half
        {
            public Mesh Left, Right;
            public bool Front, Rear;
        }

        /// <summary>
        /// Copies a source mesh's lamp triangles into one mesh per side, by their centroid.
        /// Cached by vehicle code, mesh, section and transform.
        /// </summary>
        static Half Halves(Mesh src, Source s, Matrix4x4 toRoot, string code, out string report)
        {
            // The key includes the transform to the root, rounded to three places, so the same
            // mesh mounted on another side or at another angle is copied separately.
            string key = $"{code}|{src.GetInstanceID()}|{s.Sub}|{s.End}|{s.Brake}|{toRoot.ToString("F3")}";
            if (_meshes.TryGetValue(key, out var cached)) { report = "copy reused"; return cached; }

            Half made = null;
            try { made = Split(src, s, toRoot, out report); }
            catch (Exception ex) { report = "read-back threw: " + ex.Message; }

            // A null result is stored as well; the next lookup then returns the cached null, so
            // the same mesh is not read back from the GPU again.
            _meshes[key] = made;   // A failure is cached too, so it is not retried every poll
            return made;
        }

        static Half Split(Mesh src, Source s, Matrix4x4 toRoot, out string report)
        {
            int vc = src.vertexCount;
            if (vc <= 0) { report = "empty mesh"; return null; }
            // Only a single interleaved stream can be read this way; a mesh whose attributes live
            // in separate buffers is reported and left uncopied.
            if (src.vertexBufferCount != 1) { report = src.vertexBufferCount + " vertex streams"; return null; }
            if (src.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32)
            { report = "positions are not Float32"; return null; }

            int stride = src.GetVertexBufferStride(0);
            // A stride that is not a multiple of four would split a float across vertices, so such
            // a layout is refused rather than misread.
            if (stride <= 0 || stride % 4 != 0) { report = "vertex stride " + stride; return null; }

            GraphicsBuffer vb = src.GetVertexBuffer(0);
            if (vb == null) { report = "no GPU vertex buffer"; return null; }
            float[] v;
            // The buffer holds vertexCount times stride bytes, read here as floats; the stride was
            // checked to be a whole number of floats, so stride / 4 is exact.
            try   { v = Interop.ReadFloats(vb, vc * (stride / 4)); }
            finally { vb.Release(); }
            int step = stride / 4;

            GraphicsBuffer ib = src.GetIndexBuffer();
            if (ib == null) { report = "no GPU index buffer"; return null; }
            int[] idx;
            try   { idx = Interop.ReadIndices(ib, ib.count, src.indexFormat == IndexFormat.UInt32); }
            finally { ib.Release(); }

            int nAt = src.HasVertexAttribute(VertexAttribute.Normal)
                   && src.GetVertexAttributeFormat(VertexAttribute.Normal) == VertexAttributeFormat.Float32
                   ? src.GetVertexAttributeOffset(VertexAttribute.Normal) / 4 : -1;

            var pos = new Vector3[vc];
            for (int i = 0; i < vc; i++)
            {
                // Positions are read by element offset into the interleaved floats, so vertex i
                // starts at i times the stride in floats, plus the position's own offset.
                int b = i * step + src.GetVertexAttributeOffset(VertexAttribute.Position) / 4;
                pos[i] = new Vector3(v[b], v[b + 1], v[b + 2]);
            }

            // Each triangle goes to the side its centroid lies on, measured off the root's own
            // centre line; what lies within `CentreGap` of it goes to neither.
            bool front = false, rear = false;
            int skipped = 0;

            var toL = new List<int>();
            var toR = new List<int>();
            // Sub -1 walks every submesh of a single-material renderer; otherwise only the
            // indicator's own submesh is copied.
            int firstSub = s.Sub < 0 ? 0 : s.Sub;
            int lastSub = s.Sub < 0 ? src.subMeshCount - 1 : s.Sub;
            for (int sub = firstSub; sub <= lastSub; sub++)
            {
                var d = src.GetSubMesh(sub);
                if (d.topology != MeshTopology.Triangles) continue;
                // The bound stops short of a trailing partial triangle, so an index count that is
                // not a multiple of three never reads past the section.
                for (int i = d.indexStart; i + 2 < d.indexStart + d.indexCount; i += 3)
                {
                    // Index values are relative to the submesh's base vertex, so it is added
                    // before they look up a position.
                    int a = idx[i] + d.baseVertex, b = idx[i + 1] + d.baseVertex, c = idx[i + 2] + d.baseVertex;
                    Vector3 t = toRoot.MultiplyPoint3x4((pos[a] + pos[b] + pos[c]) / 3f);
                    // End 1 keeps faces at positive Z in the root's space and -1 those at negative
                    // Z; 0 keeps both.
                    if (s.End > 0 && t.z < 0) continue;
                    if (s.End < 0 && t.z > 0) continue;
                    // A part that sits under a reverse light is never a blinker.
                    if (s.Skip != null && Inside(s.Skip, t)) { skipped++; continue; }
                    // With CentreGap at 0.05, a centroid at x = -0.03 goes to neither side, while
                    // one at x = -0.06 goes left.
                    if (t.x < -CentreGap) { toL.Add(a); toL.Add(b); toL.Add(c); }
                    else if (t.x > CentreGap) { toR.Add(a); toR.Add(b); toR.Add(c); }
                    else continue;
                    // A kept face sets Front or Rear by the sign of Z, and Build uses Rear to
                    // decide whether the brake lamps must stand in.
                    if (t.z > 0) front = true; else rear = true;
                }
            }

            if (toL.Count + toR.Count == 0)
            {
                report = skipped > 0 ? "every triangle under a reverse light" : "no triangles off the centre line";
                return null;
            }

            // A brake lamp keeps only its outermost face group per side, before the counts below.
            string parts = "";
            if (s.Brake)
                parts = $", parts {Outermost(toL, pos, toRoot)}+{Outermost(toR, pos, toRoot)}, {skipped} under a reverse light";

            report = (toL.Count / 3) + "+" + (toR.Count / 3) + " triangles" + parts;

            return new Half
            {
                Left  = Copy(src.name, "L", pos, v, step, nAt, toL),
                Right = Copy(src.name, "R", pos, v, step, nAt, toR),
                Front = front, Rear = rear,
            };
        }

        static bool Inside(List<Bounds> boxes, Vector3 p)
        {
            foreach (var b in boxes) if (b.Contains(p)) return true;
            return false;
        }

        /// <summary>
        /// Keeps only the connected face group of <paramref name="tris"/> that lies farthest off
        /// the centre line (the highest of those within <see cref="SameEdge"/> of the farthest),
        /// and describes the choice as "kept/groups".
        /// </summary>
        static string Outermost(List<int> tris, Vector3[] pos, Matrix4x4 toRoot)
        {
            int count = tris.Count / 3;
            if (count == 0) return "0/0";

            // Corners of one triangle, and vertices at the same position to the millimetre, join.
            var first = new Dictionary<Vector3Int, int>();
            var parent = new int[tris.Count];
            int Find(int x)
            {
                // Path halving points each visited node at its grandparent, keeping later lookups
                // short.
                for (; parent[x] != x; x = parent[x]) parent[x] = parent[parent[x]];
                return x;
            }
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            for (int i = 0; i < tris.Count; i++)
            {
                // Positions are scaled by 1000 and rounded, so vertices within about half a
                // millimetre share a key; split normals or UV seams then no longer break a face
                // group apart.
                Vector3 q = pos[tris[i]] * 1000f;
                var key = new Vector3Int(Mathf.RoundToInt(q.x), Mathf.RoundToInt(q.y), Mathf.RoundToInt(q.z));
                if (first.TryGetValue(key, out int other)) parent[Find(i)] = Find(other);
                else first[key] = i;
                // The second and third corners are joined to the corner before them, so the three
                // corners of a triangle always end up in one group.
                if (i % 3 != 0) parent[Find(i)] = Find(i - 1);
            }

            // Area-weighted distance off the centre line and height, per group.
            var sumX = new Dictionary<int, float>();
            var sumY = new Dictionary<int, float>();
            var area = new Dictionary<int, float>();
            for (int t = 0; t < count; t++)
            {
                Vector3 a = toRoot.MultiplyPoint3x4(pos[tris[t * 3]]);
                Vector3 b = toRoot.MultiplyPoint3x4(pos[tris[t * 3 + 1]]);
                Vector3 c = toRoot.MultiplyPoint3x4(pos[tris[t * 3 + 2]]);
                // The cross product's length is twice the triangle's area; the factor cancels in
                // the weighted means, and the tiny constant keeps a degenerate triangle from
                // giving a group zero weight.
                float w = Vector3.Cross(b - a, c - a).magnitude + 1e-9f;
                int g = Find(t * 3);
                sumX.TryGetValue(g, out float x);
                sumY.TryGetValue(g, out float y);
                area.TryGetValue(g, out float ar);
                // The distance off the centre line is taken as an absolute value, so the left
                // half, with negative X, ranks the same way as the right.
                sumX[g] = x + Mathf.Abs((a.x + b.x + c.x) / 3f) * w;
                sumY[g] = y + (a.y + b.y + c.y) / 3f * w;
                area[g] = ar + w;
            }

            // Outer starts at zero, so a side whose groups all lie on the centre line still
            // compares against zero.
            float outer = 0f;
            foreach (var kv in sumX) outer = Mathf.Max(outer, kv.Value / area[kv.Key]);

            int best = -1;
            float top = float.MinValue;
            foreach (var kv in sumX)
            {
                // Among groups within SameEdge of the farthest, the highest wins. With the
                // farthest at 0.80 and SameEdge 0.03, a group at 0.78 still competes on height,
                // but one at 0.76 drops out.
                if (kv.Value / area[kv.Key] >= outer - SameEdge && sumY[kv.Key] / area[kv.Key] > top)
                {
                    top = sumY[kv.Key] / area[kv.Key];
                    best = kv.Key;
                }
            }

            var kept = new List<int>(tris.Count);
            for (int t = 0; t < count; t++)
            {
                if (Find(t * 3) != best) continue;
                kept.Add(tris[t * 3]); kept.Add(tris[t * 3 + 1]); kept.Add(tris[t * 3 + 2]);
            }
            // The caller's list is replaced in place, so the later triangle count and the copy
            // both see only the kept group.
            tris.Clear();
            tris.AddRange(kept);
            // Exactly one group is kept, so the report reads as "1/" followed by the number of
            // groups found.
            return "1/" + sumX.Count;
        }

        static Mesh Copy(string name, string side, Vector3[] pos, float[] v, int step, int nAt,
                         List<int> tris)
        {
            if (tris.Count == 0) return null;

            var map = new Dictionary<int, int>();
            var verts = new List<Vector3>();
            var remap = new int[tris.Count];

            // Pushed along the normal rather than up, so they lift for every mounting angle.
            var normals = new List<Vector3>();

            for (int i = 0; i < tris.Count; i++)
            {
                int vi = tris[i];
                int nv;
                if (!map.TryGetValue(vi, out nv))
                {
                    nv = verts.Count;
                    map[vi] = nv;
                    Vector3 n = nAt >= 0 ? new Vector3(v[vi * step + nAt], v[vi * step + nAt + 1], v[vi * step + nAt + 2]) : Vector3.zero;
                    // A normal of zero has a zero normalized value, so without normals the vertex
                    // stays where it was.
                    verts.Add(pos[vi] + n.normalized * Lift);
                    normals.Add(n);
                }
                remap[i] = nv;
            }

            var m = new Mesh();
            m.name = name + "_Chassis_Indicator_" + side;
            // Past 65535 vertices, 16-bit indices would wrap, so the copy switches to 32-bit
            // indices.
            if (verts.Count > 65535) m.indexFormat = IndexFormat.UInt32;
            m.vertices = verts.ToArray();
            m.SetTriangles(remap, 0);
            if (nAt >= 0) m.normals = normals.ToArray();
            else m.RecalculateNormals();
            m.RecalculateBounds();
            // Marking the mesh no longer readable frees its CPU copy; it is never edited again
            // after this.
            m.UploadMeshData(true);
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        internal static IEnumerable<string> Describe(LandVehicle lv)
        {
            if (lv == null || !_sets.TryGetValue(lv.GetInstanceID(), out var set))
            { yield return "  turn signal lamps: not built (no signal yet)"; yield break; }
            foreach (var o in set.Left)
                if (o != null) yield return "  lamp L under " + o.transform.parent.name + " active=" + o.activeSelf;
            foreach (var o in set.Right)
                if (o != null) yield return "  lamp R under " + o.transform.parent.name + " active=" + o.activeSelf;
        }

        /// <summary>Forgets every vehicle's lamps.</summary>
        internal static void Reset()
        {
            // Only the per-vehicle sets are forgotten; cached meshes and materials stay, so
            // rebuilding the same model reuses its copies.
            _sets.Clear();
        }
    }
}
