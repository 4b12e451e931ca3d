using UnityEngine;

namespace Chassis.Interior;

/// <summary>Procedural mesh builder for the bespoke kit pieces (seat, dash, gauges, controls).
/// Submesh 0 is the body, submesh 1 the accent material (belts, switches, gauge faces).</summary>
internal sealed class KitMesh
{
    /// <summary>
    /// Every shape appends its own vertices, and none are shared between faces, so
    /// RecalculateNormals gives each face flat shading with hard edges.
    /// </summary>
    private readonly System.Collections.Generic.List<Vector3> _v = new();
    private readonly System.Collections.Generic.List<int> _t = new();
    /// <summary>
    /// Indices for the accent submesh. They point into the same vertex list as _t, so both
    /// submeshes share one vertex buffer.
    /// </summary>
    private readonly System.Collections.Generic.List<int> _accent = new();
    /// <summary>
    /// This flag stays set until it is changed again. Every shape added after Accent(true) goes to
    /// submesh 1, which is why Gauges turns it off before drawing the ticks.
    /// </summary>
    private bool _toAccent;

    /// <summary>Route the following shapes into the accent submesh.</summary>
    internal KitMesh Accent(bool on = true) { _toAccent = on; return this; }

    /// <summary>
    /// Quad(a,b,c,d) emits the triangles (a,c,b) and (a,d,c). The winding is reversed so the face
    /// is visible under Unity's clockwise-front rule from the side these corners are listed
    /// anticlockwise.
    /// </summary>
    private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int s = _v.Count;
        _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
        var idx = _toAccent ? _accent : _t;
        // The order is s, s+2, s+1. Swapping the last two would flip the face, so it would be
        // culled from the intended side.
        idx.Add(s); idx.Add(s + 2); idx.Add(s + 1);
        idx.Add(s); idx.Add(s + 3); idx.Add(s + 2);
    }

    private void Tri(Vector3 a, Vector3 b, Vector3 c)
    {
        int s = _v.Count;
        _v.Add(a); _v.Add(b); _v.Add(c);
        var idx = _toAccent ? _accent : _t;
        // This uses the same reversed winding as Quad.
        idx.Add(s); idx.Add(s + 2); idx.Add(s + 1);
    }

    /// <summary>A flat round element in the XY plane at <paramref name="z"/>. Buttons, knobs and
    /// the wheel centre boss.</summary>
    internal KitMesh Disc(float x, float y, float z, float radius, int sides = 12, bool facesForward = false)
    {
        var c = new Vector3(x, y, z);
        for (int i = 0; i < sides; i++)
        {
            float a0 = i * Mathf.PI * 2f / sides;
            float a1 = (i + 1) * Mathf.PI * 2f / sides;
            var p0 = c + new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f) * radius;
            var p1 = c + new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f) * radius;
            // Swapping p0 and p1 flips the winding, so the disc faces the opposite way along Z.
            if (facesForward) Tri(c, p1, p0); else Tri(c, p0, p1);
        }
        return this;
    }

    /// <summary>An oriented box (a card, a strut, a bolster, a switch, a gauge post).</summary>
    internal KitMesh Box(Vector3 centre, Vector3 size, Quaternion rot, Vector3 pivot)
    {
        Vector3 h = size * 0.5f;
        // Each corner is first placed around centre, then rotated about pivot rather than about
        // centre. With an identity rotation, pivot has no effect.
        Vector3 P(float x, float y, float z) => pivot + rot * (centre + new Vector3(x * h.x, y * h.y, z * h.z) - pivot);
        var (a, b, c, d) = (P(-1, -1, -1), P(1, -1, -1), P(-1, 1, -1), P(1, 1, -1));
        var (e, f, g, k) = (P(-1, -1, 1), P(1, -1, 1), P(-1, 1, 1), P(1, 1, 1));
        // The six faces' corner orders are chosen so every face points outward under the
        // reversed winding in Quad.
        Quad(e, g, k, f); Quad(b, d, c, a); Quad(c, d, k, g);
        Quad(a, e, f, b); Quad(f, k, d, b); Quad(a, c, g, e);
        return this;
    }

    /// <summary>An axis-aligned box, unrotated — the common case for everything but the seatback.</summary>
    internal KitMesh Box(Vector3 centre, Vector3 size) => Box(centre, size, Quaternion.identity, Vector3.zero);

    /// <summary>A torus of <paramref name="segments"/> x <paramref name="sides"/> quads in the XY plane,
    /// the steering wheel's rim. <paramref name="radius"/> is to the tube's middle.</summary>
    internal KitMesh Ring(float radius, float tube, int segments = 18, int sides = 6)
    {
        // Here a is the angle around the wheel and i is the angle around the tube. For example,
        // i=0 gives the outer edge at radius+tube.
        Vector3 point(float a, float i) => new(
            (radius + tube * Mathf.Cos(i)) * Mathf.Cos(a),
            (radius + tube * Mathf.Cos(i)) * Mathf.Sin(a),
            tube * Mathf.Sin(i));
        for (int s = 0; s < segments; s++)
        {
            float a0 = s * Mathf.PI * 2f / segments, a1 = (s + 1) * Mathf.PI * 2f / segments;
            for (int k = 0; k < sides; k++)
            {
                float i0 = k * Mathf.PI * 2f / sides, i1 = (k + 1) * Mathf.PI * 2f / sides;
                // Each quad gets its own four vertices. As the wheel calls it this is 24*6 quads,
                // or 576 vertices, for the rim.
                Quad(point(a0, i0), point(a0, i1), point(a1, i1), point(a1, i0));
            }
        }
        return this;
    }

    /// <summary>A round tube along +Z from <paramref name="z0"/> to <paramref name="z1"/>.</summary>
    internal KitMesh Column(float radius, float z0, float z1, int sides = 6)
    {
        for (int i = 0; i < sides; i++)
        {
            float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
            var p0 = new Vector3(Mathf.Cos(a0) * radius, Mathf.Sin(a0) * radius, 0f);
            var p1 = new Vector3(Mathf.Cos(a1) * radius, Mathf.Sin(a1) * radius, 0f);
            // Only the side wall is built here. Both ends stay open, so callers cap them with Disc
            // where needed.
            Quad(p1 + Vector3.forward * z0, p0 + Vector3.forward * z0,
                 p0 + Vector3.forward * z1, p1 + Vector3.forward * z1);
        }
        return this;
    }

    internal Mesh Build(string name)
    {
        var m = new Mesh { name = name };
        m.vertices = _v.ToArray();
        // A mesh with no accent shapes keeps a single submesh. Renderers given two materials will
        // have nothing to draw with the second one.
        if (_accent.Count == 0)
            m.triangles = _t.ToArray();
        else
        {
            // subMeshCount must be set before SetTriangles is called for index 1.
            m.subMeshCount = 2;
            m.SetTriangles(_t.ToArray(), 0);
            m.SetTriangles(_accent.ToArray(), 1);
        }
        m.RecalculateNormals();
        m.RecalculateBounds();
        // The cabin scene changes, and this mesh must survive that change.
        m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return m;
    }

    /// <summary>The seat: a low bucket — squab, raked back, and side bolsters with headrests — on a
    /// pan that reaches down toward the floor when <paramref name="floorDrop"/> exceeds the cushion.</summary>
    internal static Mesh Seat(Vector3 size, float floorDrop, string name, float cushion = 0.12f)
    {
        float w = size.x, h = size.y, d = size.z;
        var m = new KitMesh();
        // The squab: a slab the rider sits on, its top at the floor datum.
        m.Box(new Vector3(0, -cushion * 0.5f, 0), new Vector3(w, cushion, d));
        // The pan bolts flat to the floor below the cushion.
        if (floorDrop > cushion + 0.02f)
            m.Box(new Vector3(0, -cushion - (floorDrop - cushion) * 0.5f, 0.02f),
                  new Vector3(w * 0.8f, floorDrop - cushion, d * 0.75f));
        // The back, raked back so it wraps the shoulders rather than standing upright in them.
        var pivot = new Vector3(0, 0, -d * 0.5f);
        // The back is pitched 14 degrees about the rear edge of the squab, so its foot stays put
        // while its top leans away.
        var rot = Quaternion.Euler(-14f, 0, 0);
        m.Box(new Vector3(0, h * 0.5f, -d * 0.5f + 0.06f), new Vector3(w, h, 0.12f), rot, pivot);
        // Side bolsters, raked with the back. One pair per half metre of width, at least one.
        int pairs = Mathf.Max(1, Mathf.RoundToInt(w / 0.5f));
        for (int i = 0; i < pairs; i++)
        {
            // The seat's width is split into equal bays, and each item is placed at the middle of
            // its bay.
            float x = (i + 0.5f) * w / pairs - w * 0.5f;
            m.Box(new Vector3(x, h + 0.14f, -d * 0.5f + 0.05f),
                  new Vector3(Mathf.Min(0.26f, w / pairs * 0.6f), 0.18f, 0.10f), rot, pivot);
            // The headrest post, so the back reads as chair rather than carton.
            m.Box(new Vector3(x, h + 0.03f, -d * 0.5f + 0.05f),
                  new Vector3(0.05f, 0.06f, 0.04f), rot, pivot);
        }
        return m.Build(name);
    }

    /// <summary>The bespoke dash: a tilted top slab over the main body, a centre console column and
    /// a centre stack, with accent trim panels on the face. The gauge cluster and the switches are
    /// separate pieces; see <see cref="Gauges"/>.</summary>
    internal static Mesh Dash(Vector3 size, string name)
    {
        float w = size.x, h = size.y, d = size.z;
        var m = new KitMesh();
        // The top slab, pitched about its leading edge.
        var pivot = new Vector3(0, 0, -d);
        // The slab is tilted 4 degrees about its leading edge at z = -d.
        m.Box(new Vector3(0, -0.035f, -d * 0.5f), new Vector3(w, 0.07f, d), Quaternion.Euler(-4f, 0, 0), pivot);
        // The main body below it.
        m.Box(new Vector3(0, -h * 0.5f, -d * 0.5f), new Vector3(w * 0.98f, h - 0.04f, d));
        // The centre console column.
        float colH = Mathf.Max(0.12f, h - 0.08f);
        m.Box(new Vector3(0, -0.08f - colH * 0.5f, -d - 0.04f), new Vector3(0.26f, colH, 0.08f));
        // The centre stack, low and reaching back toward the rider.
        m.Box(new Vector3(0, -h + 0.10f, -d - 0.30f), new Vector3(0.22f, 0.20f, 0.45f));
        // The trim panels, in the accent material: one in each outer bay and a pair in between.
        m.Accent(true);
        // These sit just proud of the dash face, at -d - 0.004, so they do not z-fight with the
        // body.
        foreach (float x in new[] { -w * 0.36f, w * 0.36f })
            m.Box(new Vector3(x, -0.10f, -d - 0.004f), new Vector3(0.15f, 0.05f, 0.01f));
        foreach (float x in new[] { -0.065f, 0.065f })
            m.Box(new Vector3(x, -0.120f, -d - 0.084f), new Vector3(0.09f, 0.045f, 0.01f));
        // A further panel on the console when it is tall enough, and a strip on the stack.
        if (colH > 0.20f)
            m.Box(new Vector3(0, -0.21f, -d - 0.084f), new Vector3(0.18f, 0.05f, 0.01f));
        // This is a small strip on top of the stack. Its y value, -h + 0.205, sits just above the
        // stack's top at -h + 0.20.
        m.Box(new Vector3(0, -h + 0.205f, -d - 0.20f), new Vector3(0.05f, 0.010f, 0.08f));
        return m.Build(name);
    }

    /// <summary>The gauge cluster: a shroud plate, two side walls and a backing slab, with two round
    /// dial faces in the accent material and tick marks round each.</summary>
    internal static Mesh Gauges(Vector3 size, string name)
    {
        float w = size.x, h = size.y, d = size.z;
        var m = new KitMesh();
        m.Box(new Vector3(0, -0.012f, -d * 0.5f), new Vector3(w, 0.024f, d));          // shroud plate

        // The side walls.
        m.Box(new Vector3(-w * 0.5f + 0.01f, -h * 0.5f, -d * 0.5f), new Vector3(0.02f, h, d));
        m.Box(new Vector3(w * 0.5f - 0.01f, -h * 0.5f, -d * 0.5f), new Vector3(0.02f, h, d));
        // The backing slab.
        m.Box(new Vector3(0, -h * 0.5f, -0.005f), new Vector3(w, h, 0.01f));

        // The dial faces.
        m.Accent(true);
        // The dial radius is limited by both height and width. This keeps the two faces, at
        // ±0.22w, from overlapping.
        float dialRadius = Mathf.Min(h * 0.36f, w * 0.18f);
        foreach (float cx in new[] { -w * 0.22f, w * 0.22f })
            m.Disc(cx, -h * 0.55f, -0.012f, dialRadius, 12);
        // Accent is turned off before the ticks, so they are drawn in the body material on top of
        // the accent faces.
        m.Accent(false);
        // Tick marks every 45 degrees over a 270-degree sweep, near each face's edge.
        foreach (float cx in new[] { -w * 0.22f, w * 0.22f })
        {
            var c = new Vector3(cx, -h * 0.55f, -0.013f);
            // This gives seven ticks, at -135, -90, -45, 0, 45, 90 and 135 degrees.
            for (int deg = -135; deg <= 135; deg += 45)
                m.Box(c + new Vector3(0, dialRadius * 0.82f, 0), new Vector3(0.0018f, dialRadius * 0.24f, 0.001f), Quaternion.Euler(0, 0, -deg), c);
        }
        return m.Build(name);
    }

    /// <summary>A gauge needle: a shaft from the pivot along +Y with a short counterweight behind it.</summary>
    internal static Mesh Needle(Vector3 size, string name)
    {
        // The thickness is held to at least 0.001, so a zero depth does not produce a degenerate
        // box.
        float w = size.x, len = size.y, td = Mathf.Max(size.z, 0.001f);
        var m = new KitMesh();
        // The shaft is 1.2·len centred at 0.4·len, so it runs from -0.2·len to 1.0·len. The short
        // tail past the pivot acts as the counterweight.
        m.Box(new Vector3(0, len * 0.4f, 0), new Vector3(w, len * 1.2f, td));
        m.Box(new Vector3(0, 0, -td), new Vector3(w * 2.2f, w * 2.2f, td));
        return m.Build(name);
    }

    /// <summary>The console's small rocker switches.</summary>
    internal static Mesh Rocker(Vector3 size, string name)
    {
        var m = new KitMesh();
        m.Box(Vector3.zero, size);
        m.Accent(true);
        // The accent bar sits half a millimetre in front of the -Z face, so it draws over the
        // switch body without z-fighting.
        m.Box(new Vector3(0, size.y * 0.25f, -size.z * 0.5f - 0.0005f), new Vector3(size.x * 0.5f, size.y * 0.12f, 0.001f));
        return m.Build(name);
    }

    /// <summary>A pushbutton: a round barrel along +Z with a flat face on it. <paramref name="size"/>'s
    /// X is its radius and Z its travel. The front cap is in the accent material.</summary>
    internal static Mesh Button(Vector3 size, string name)
    {
        // Travel is held to at least 0.004, so the barrel always has some depth.
        float radius = size.x, travel = Mathf.Max(size.z, 0.004f);
        var m = new KitMesh();
        m.Column(radius, -travel, 0f, 12);
        // This cap is at the back end (z = 0) and is flipped to face +Z, away from the front cap
        // at -travel.
        m.Disc(0f, 0f, 0f, radius, 12, facesForward: true);
        m.Accent(true);
        m.Disc(0f, 0f, -travel, radius, 12);
        return m.Build(name);
    }

    /// <summary>A stalk: a square bar from the pivot back along -X, with an accent clamp at its tip.</summary>
    internal static Mesh Stalk(Vector3 size, string name)
    {
        // The bar thickness is held to at least 0.006.
        float len = size.x, rd = Mathf.Max(size.y, 0.006f);
        var m = new KitMesh();
        m.Box(new Vector3(-len * 0.5f, 0, 0), new Vector3(len, rd, rd));
        m.Accent(true);
        // The clamp's centre is placed 0.01 past the bar's end, so the 0.02-wide clamp spans from
        // -len to -len-0.02.
        m.Box(new Vector3(-len - 0.01f, 0, 0), new Vector3(0.02f, rd * 1.3f, rd * 1.3f));
        return m.Build(name);
    }

    /// <summary>The steering wheel: a rim, a hub, three spokes and a column of length
    /// <paramref name="column"/> ending in a boss. The centre cap is in the accent material.</summary>
    internal static Mesh Wheel(float radius, float column, string name)
    {
        var m = new KitMesh();
        // The rim and the hub.
        m.Ring(radius, 0.024f, 24, 6);
        m.Column(0.06f, -0.005f, 0.045f, 10);
        // Three spokes from the hub to the rim: two slightly drooped to the sides and one straight down.
        float spoke = radius - 0.06f;
        m.Box(new Vector3(-(0.06f + radius) * 0.5f, -0.012f, 0.02f), new Vector3(spoke, 0.045f, 0.016f),
              Quaternion.Euler(0, 0, 8f), new Vector3(-0.06f, 0, 0));
        m.Box(new Vector3((0.06f + radius) * 0.5f, -0.012f, 0.02f), new Vector3(spoke, 0.045f, 0.016f),
              Quaternion.Euler(0, 0, -8f), new Vector3(0.06f, 0, 0));
        m.Box(new Vector3(0, -(0.06f + radius) * 0.5f, 0.02f), new Vector3(0.05f, spoke, 0.016f));
        // The column, back to its boss.
        m.Column(0.025f, 0.045f, column);
        // The boss is 0.14 deep and centred 0.06 before the column's end, so it overhangs that end
        // by 0.01.
        m.Box(new Vector3(0, 0, column - 0.06f), new Vector3(0.09f, 0.09f, 0.14f));
        // The hub's face, and the centre cap on it.
        m.Disc(0f, 0f, -0.005f, 0.06f, 10);
        m.Accent(true);
        // The cap is 0.003 in front of the hub face, so the two do not z-fight.
        m.Disc(0f, 0f, -0.008f, 0.042f, 10);
        return m.Build(name);
    }
}
