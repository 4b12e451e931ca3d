using System;
using System.Linq;
using Chassis.Api;
using Chassis.Interior;
using Chassis.Seating;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using HudSingleton = Il2CppScheduleOne.UI.HUD;

namespace Chassis.Instruments
{
    /// Point at a control and it lights up.
    /// <summary>
    /// Aiming at a switch lights its outline, a dot at the centre marks what you're aiming at, and
    /// clicking (or turning the scroll on an aimed knob) uses it through <see cref="Controls.Click"/>
    /// and <see cref="Controls.Scroll"/>. The outline is a separate shell and changes nothing about
    /// the control.
    /// </summary>
    internal static class Cockpit
    {
        const float OutlineWidth = 0.003f;
        const float BackGap = 0.001f;

        static Controls.Bound _hover;
        static int _aimFrame = -10;
        static GameObject _canvas, _dot;
        static TextMeshProUGUI _label;

        /// The colour of the line round a hovered control: a scaled copy of the mesh drawn with
        /// Cull Front, so only the silhouette shows.
        static readonly Color OutlineColor = new Color(1f, 0.93f, 0.55f);
        internal static Controls.Bound Hovered => _hover;
        static Material _outline;
        static bool _gateLogged;

        /// The aim. `view` is the direction the player is looking. The nearest control within reach
        /// that the ray hits becomes the hovered one.
        internal static void Aim(SeatRig rig, LandVehicle lv, Transform view)
        {
            _aimFrame = Time.frameCount;
            var origin = view.position;
            var dir = view.forward;

            Controls.Bound best = null;
            // Starts at the reach, so anything farther is never picked and each closer hit narrows
            // the search. A tie keeps the earlier control.
            var bestD = Controls.Reach;
            foreach (var b in Controls.Of(lv))
            {
                var d = Controls.Hit(b, origin, dir);
                // A negative distance is taken as a miss.
                if (d >= 0f && d <= bestD)
                {
                    bestD = d;
                    best = b;
                }
            }
            // The dot hides when the ray passes through the windscreen, unless a control is hit.
            var dot = best != null || !ThroughWindscreen(rig, lv, origin, dir);
            Hover(best, dot);

            if (best != null) Fit(best, dir);
            if (ShowZones)
            {
                Zones(lv);
                Reach(rig);
            }
        }

        /// Once per frame: clicks and the scroll wheel on the hovered control.
        internal static void Tick()
        {
            // Only while seated in first person and aimed this frame or the last.
            var r = FirstPersonView.Active ? Occupants.Of(Player.Local) : null;
            var lv = r != null && r.Vehicle != null ? r.Vehicle.GetComponent<LandVehicle>() : null;
            // Aim stamps _aimFrame; a gap of more than one frame means the aim stopped running, so
            // hover and rings are dropped rather than left stale.
            if (lv == null || Time.frameCount - _aimFrame > 1)
            {
                Hover(null, false);
                Reach(null);
                return;
            }

            var h = _hover;
            if (h == null) return;
            // Don't switch anything while something has the cursor.
            if (GameInput.IsTyping || Cursor.lockState != CursorLockMode.Locked)
            {
                // Logged once per stretch of blocked input; cleared below as soon as input is free
                // again, so the next block logs again.
                if (!_gateLogged) Core.Log.Msg("[Cockpit] a switch is in view but the cursor is free or a text field has focus - clicks wait.");
                _gateLogged = true;
                return;
            }
            _gateLogged = false;

            if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) Controls.Click(h);

            // The scroll wheel on a knob you're aiming at, one notch at a time.
            var scroll = GameInput.MouseScrollDelta;
            if (h.Kind == "knob" && Mathf.Abs(scroll) > 0.01f)
                Controls.Scroll(h, scroll > 0f ? 1 : -1);
        }

        /// Console: press the control in view.
        internal static string ClickHovered()
        {
            if (_hover == null) return "no switch in view";
            Controls.Click(_hover);
            return "clicked '" + _hover.P.Name + "'";
        }

        /// Console stand-in for the scroll wheel.
        internal static string ScrollHovered(int notches)
        {
            if (_hover == null) return "no switch in view";
            if (_hover.Kind != "knob") return "'" + _hover.P.Name + "' is a " + _hover.Kind + ", not a knob";
            Controls.Scroll(_hover, notches);
            return "turned '" + _hover.P.Name + "' by " + notches;
        }

        /// The outline, the dot, and the name under it. Leaving a control hides its outline.
        static void Hover(Controls.Bound b, bool dot = true)
        {
            Dot(dot);
            // The dot is set even when the hover is unchanged, since its visibility can change
            // without a new control.
            if (b == _hover) return;

            if (_hover != null)
                foreach (var o in _hover.Outline)
                    if (o != null) o.SetActive(false);
            _hover = b;
            if (b != null)
            {
                // Built on the first aim at this control and cached until OutlineMade is cleared.
                if (!b.OutlineMade) MakeOutline(b);
                foreach (var o in b.Outline)
                    if (o != null) o.SetActive(true);
            }
            ShowLabel(b);
        }

        /// The switch's name under the dot, so you can see what you're about to click.
        static void ShowLabel(Controls.Bound b)
        {
            if (_label == null) return;
            var text = b != null ? LabelOf(b.P) : string.Empty;
            // An empty label keeps its old text and is only hidden.
            if (text.Length > 0) _label.text = text;
            _label.gameObject.SetActive(text.Length > 0);
        }

        /// What a cockpit control is called: the authored `Label`, or else its snake_case `Name`
        /// as a sentence — `signal_switch` reads "Signal switch".
        internal static string LabelOf(ControlProfile c)
        {
            if (!string.IsNullOrEmpty(c.Label)) return c.Label;
            var s = (c.Name ?? string.Empty).Replace('_', ' ').Trim();
            // An empty or all-underscore name gives an empty label, and the label then hides.
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        // ---------------------------------------------------------------------- Aiming

        /// Whether the ray goes through the windscreen above the kit's dash rather than at the dash.
        static bool ThroughWindscreen(SeatRig rig, LandVehicle lv, Vector3 origin, Vector3 dir)
        {
            // With no seat frame there is nothing to fit against: the dot hides.
            if (rig.Frame == null) return true;
            // Everything is worked in the seat frame, so the dash's Position and Size are in the
            // same space.
            var o = rig.Frame.InverseTransformPoint(origin);
            var d = rig.Frame.InverseTransformDirection(dir);
            if (d.z < 0.2f) return false;                   // not looking forward
            var glass = Dash(lv);
            // Asin of -d.y is the pitch below the horizon. Looking less than DashFallbackPitch
            // down counts as the windscreen.
            if (glass == null) return Mathf.Asin(Mathf.Clamp(-d.y, -1f, 1f)) * Mathf.Rad2Deg < DashFallbackPitch; // no kit dash at all
            // The ray parameter at which it reaches the dash's z plane; d.z ≥ 0.2 here, so there
            // is no divide by zero.
            var t = (glass.Position.z - o.z) / d.z;
            if (t <= 0f) return false;                      // the dash is behind the eye
            var hit = o + d * t;
            // Above the dash and within its width, with 5 cm of slack, is the windscreen.
            return hit.y > glass.Position.y && Mathf.Abs(hit.x - glass.Position.x) < glass.Size.x * 0.5f + 0.05f;
        }

        /// The first interior part of kind "dash" in the vehicle's profile, cached per profile.
        static KitPart Dash(LandVehicle lv)
        {
            var p = ChassisApi.For(lv);
            // Compared by reference, so the search and its log line run once each time the profile
            // changes, not every frame.
            if (ReferenceEquals(p, _dashOf)) return _dash;
            _dashOf = p; _dash = null;
            if (p?.Interior?.Parts != null)
                foreach (var q in p.Interior.Parts)
                    if (q != null && string.Equals(q.Kind, "dash", StringComparison.OrdinalIgnoreCase))
                    { _dash = q; break; }
            Core.Log.Msg("[Cockpit] " + (p != null ? p.Code : "no profile") + ": " + (_dash != null
                ? "the dot hides above the kit dash at " + ProfileJson.F(_dash.Position)
                : "no kit dash, the dot hides when the view is less than " + DashFallbackPitch + " degrees down") + ".");
            return _dash;
        }

        /// The pitch, in degrees down, below which the dot hides when the profile has no dash.
        const float DashFallbackPitch = 12f;

        /// The profile the cached dash was resolved from, and that dash.
        static ChassisProfile _dashOf; static KitPart _dash;

        // ---------------------------------------------------------------------- Dot + label + name

        static void MakeOutline(Controls.Bound b)
        {
            // Set before the work, so a mesh that throws is not retried on every aim; the control
            // then shows only the dot.
            b.OutlineMade = true;
            try
            {
                var mat = OutlineMaterial();
                // Every mesh under the control, except the outline and zone shells themselves.
                var meshes = b.T.GetComponentsInChildren<MeshFilter>(true);
                foreach (var mf in meshes)
                {
                    // The control's own shells are skipped, or later passes would outline the
                    // outlines and the zone boxes.
                    if (mf == null || mf.sharedMesh == null || mf.name.StartsWith("Chassis_Outline", StringComparison.Ordinal)
                        || mf.name.StartsWith("Chassis_Zone", StringComparison.Ordinal)) continue;
                    var bm = mf.sharedMesh.bounds;
                    var ls = mf.transform.lossyScale;
                    var q = new Vector3(Grow(bm.size.x, ls.x), Grow(bm.size.y, ls.y), Grow(bm.size.z, ls.z));
                    var shell = new GameObject("Chassis_Outline");
                    shell.transform.SetParent(mf.transform, false);
                    shell.transform.localScale = q;
                    // Rescales about the bounds centre rather than the mesh origin, so the shell
                    // grows evenly round the mesh: the centre maps to bm.center and a point at
                    // bm.center + e maps to bm.center + q·e.
                    shell.transform.localPosition = bm.center - Vector3.Scale(bm.center, q);
                    // OutlineBounds and Outline are appended together, so index gi in Fit pairs
                    // each shell with the bounds of the mesh it copies.
                    b.OutlineBounds.Add(bm);
                    shell.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    var r = shell.AddComponent<MeshRenderer>();
                    // One outline material per submesh, at least one, so every part of a
                    // multi-material mesh draws in the outline colour.
                    var mats = new Material[Mathf.Max(1, mf.sharedMesh.subMeshCount)];
                    for (var i = 0; i < mats.Length; i++) mats[i] = mat;
                    r.sharedMaterials = mats;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    shell.SetActive(false);
                    b.Outline.Add(shell);
                }
                if (b.Outline.Count == 0)
                    Core.Log.Msg("[Cockpit] switch '" + b.P.Name + "' has no mesh to outline - only the dot shows it.");
            }
            catch (Exception e) { Core.Log.Error("[Cockpit] the outline of switch '" + b.P.Name + "' could not be made, only the dot shows it: " + e); }
        }

        /// Every shell refitted to the current view: on the axis nearest the ray the shell stands
        /// the outline width proud of the facing side and sits a small gap inside the far side;
        /// every other axis grows by the outline width on both sides.
        static void Fit(Controls.Bound b, Vector3 dir)
        {
            // The shell follows the switch when it has moved from its rest pose.
            var frameOff = b.T != null && b.T.parent != null
                ? b.T.parent.TransformVector(b.T.localPosition - b.RestPos) : Vector3.zero;
            for (var gi = 0; gi < b.Outline.Count && gi < b.OutlineBounds.Count; gi++)
            {
                var s = b.Outline[gi];
                if (s == null || s.transform.parent == null) continue;
                var parent = s.transform.parent;
                var bm = b.OutlineBounds[gi];
                var ps = parent.lossyScale;
                var axis = Quaternion.Inverse(parent.rotation) * dir;
                // The axis nearest the ray.
                var r = Mathf.Abs(axis.x) >= Mathf.Abs(axis.y) && Mathf.Abs(axis.x) >= Mathf.Abs(axis.z) ? 0 : Mathf.Abs(axis.y) >= Mathf.Abs(axis.z) ? 1 : 2;
                var sc = Vector3.one; var lp = Vector3.zero;
                for (var a = 0; a < 3; a++)
                {
                    var size = bm.size[a]; var center = bm.center[a];
                    // A flat axis has no depth to fit and would divide by zero, so it falls to the
                    // even growth below.
                    if (a == r && size >= 1e-6f)
                    {
                        // Clamped away from zero so a collapsed parent scale cannot blow up the
                        // offsets.
                        var scale = Mathf.Max(Mathf.Abs(ps[a]), 1e-4f);
                        var outRay = axis[a] >= 0f ? -1f : 1f;
                        // The facing side is pushed out by the outline width and the far side
                        // pulled in by the gap, both turned into local units through the parent's
                        // scale. Example: size 0.02, scale 1, ray along +a gives shell = center -
                        // 0.013 and face = center + 0.009.
                        var shell = center + outRay * (size * 0.5f + OutlineWidth / scale);
                        var face  = center - outRay * Mathf.Max(0f, size * 0.5f - BackGap / scale);
                        // The scale that spans shell to face; with the example numbers, 0.022 /
                        // 0.02 = 1.1.
                        sc[a] = Mathf.Abs(shell - face) / size;
                        // Places the midpoint of shell and face where the scaled mesh centre
                        // lands, so the shell leans toward the viewer instead of growing evenly.
                        lp[a] = (shell + face) * 0.5f - sc[a] * center;
                    }
                    else
                    {
                        sc[a] = Grow(size, ps[a]);
                        lp[a] = center - sc[a] * center;
                    }
                }
                s.transform.localScale = sc;
                // The frame offset is taken back off in the parent's space so the shell lines up
                // with the control's moved pose.
                s.transform.localPosition = lp - parent.InverseTransformVector(frameOff);
            }
        }

        static float Grow(float size, float scale)
        {
            var outer = Mathf.Abs(size * scale);
            // The factor that adds the outline width to each side of the world-space size.
            // Example: 0.02 m wide at scale 1 gives (0.02 + 0.006) / 0.02 = 1.3. Below 0.1 mm it
            // stays 1 so a flat mesh is not scaled without limit.
            return outer > 1e-4f ? (outer + 2f * OutlineWidth) / outer : 1f;
        }

        /// The outline material, built once: unlit, front faces culled.
        static Material OutlineMaterial()
        {
            if (_outline != null) return _outline;
            _outline = Unlit("Chassis_Outline", OutlineColor);
            // _Cull 1 culls front faces, so the enlarged copy shows only as a rim round the
            // control.
            _outline.SetFloat("_Cull", 1f);
            return _outline;
        }

        /// A flat-coloured URP material, falling back to URP/Lit when Unlit is missing.
        static Material Unlit(string name, Color c)
        {
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Core.Log.Error("[Cockpit] URP/Unlit shader not found - " + name + " uses URP/Lit.");
                shader = Shader.Find("Universal Render Pipeline/Lit");
            }
            var m = new Material(shader);
            m.name = name;
            // Kept from unused-asset unloads, since this static material outlives scene loads.
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            m.SetColor("_BaseColor", c);
            return m;
        }

        static GameObject _reach;

        /// Shows or hides the centre dot, making it the first time it is shown.
        static void Dot(bool on)
        {
            if (on && _dot == null) MakeDot();
            if (_dot != null) _dot.SetActive(on);
        }

        static void MakeDot()
        {
            try
            {
                _canvas = new GameObject("Chassis_CockpitDot");
                UnityEngine.Object.DontDestroyOnLoad(_canvas);
                var c = _canvas.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // The dot's canvas is sorted at 500 so it draws over the HUD.
                c.sortingOrder = 500;                       // over the HUD

                _dot = new GameObject("Dot");
                _dot.transform.SetParent(_canvas.transform, false);
                var rt = _dot.AddComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(7f, 7f);
                var img = _dot.AddComponent<Image>();
                img.sprite = Circle();
                img.color = new Color(1f, 1f, 1f, 0.92f);
                img.raycastTarget = false;
                Core.Log.Msg("[Cockpit] centre dot made.");
            }
            catch (Exception e)
            {
                Core.Log.Error("[Cockpit] the centre dot could not be made, switches show only their outline: " + e);
                // A half-made canvas is removed so the next show tries again from scratch.
                if (_canvas != null) UnityEngine.Object.Destroy(_canvas);
                _canvas = null; _dot = null;
                return;
            }

            try { MakeLabel(); }
            catch (Exception e) { Core.Log.Error("[Cockpit] the switch name under the dot could not be made, the dot shows alone: " + e); _label = null; }
        }

        /// The name under the dot, in the hotbar's own font. Its own try: a dot without its name is
        /// still a dot.
        static void MakeLabel()
        {
            var t = new GameObject("Label");
            // Needs _canvas, so this only runs after the dot succeeded.
            t.transform.SetParent(_canvas.transform, false);
            var rt = t.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Pivot at the top and 12 px down, so the text hangs just below the 7 px dot.
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -12f);
            rt.sizeDelta = new Vector2(480f, 40f);
            var l = t.AddComponent<TextMeshProUGUI>();

            TextMeshProUGUI hud = null;
            try { if (HudSingleton.InstanceExists) hud = HudSingleton.Instance.selectedItemLabel; }
            catch (Exception e) { Core.Log.Warning("[Cockpit] could not read the hotbar label for its font: " + e.Message); }
            if (hud != null && hud.font != null)
            {
                l.font = hud.font;                          // the game's own font
                l.fontSharedMaterial = hud.fontSharedMaterial;
            }
            else
            {
                // No hotbar label yet: fall back to the gauges' font.
                var fallback = Gauges.Font();
                if (fallback != null) l.font = fallback;
                Core.Log.Warning("[Cockpit] no hotbar label yet - the switch name uses " + (fallback != null ? "'" + fallback.name + "'" : "the default font") + ".");
            }

            l.fontSize = 20f;
            l.alignment = TextAlignmentOptions.Top;
            l.color = new Color(1f, 1f, 1f, 0.92f);
            l.raycastTarget = false;
            t.SetActive(false);
            _label = l;
            Core.Log.Msg("[Cockpit] switch name under the dot made" + (hud != null ? " in the hotbar font '" + (hud.font != null ? hud.font.name : "?") + "'" : "") + ".");
        }

        /// A white, soft-edged disc, drawn procedurally.
        static Sprite Circle()
        {
            const int N = 32;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.name = "Chassis_Dot";
            tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            // The pixel centre of an even-sized grid sits between pixels: 15.5 for N = 32.
            var c = (N - 1) * 0.5f;
            var r = N * 0.5f - 1f;
            for (var y = 0; y < N; y++)
                for (var x = 0; x < N; x++)
                {
                    var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    // Alpha fades over one pixel at the radius, giving a smooth edge.
                    var a = Mathf.Clamp01(r - d);
                    // 0 inside r - 5 and 1 from r - 3 outward, shading the rim to dark grey.
                    var core = Mathf.Clamp01((d - (r - 5f)) / 2f);   // solid middle, soft rim
                    var v = Mathf.Lerp(1f, 0.15f, core);
                    tex.SetPixel(x, y, new Color(v, v, v, a));
                }
            tex.Apply();
            var s = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        // ---------------------------------------------------------------------- Zones + reach (V)
        //
        // For seeing why a control does or doesn't pick: each control's hit box and rings round the
        // eyes showing the reach.

        /// The hit zones and the reach rings. Off by default.
        internal static bool ShowZones;
        static Material _zoneMat, _reachMat;

        /// A green wireframe box for every control's box, built lazily the first time it is shown.
        static void Zones(LandVehicle lv)
        {
            foreach (var b in Controls.Of(lv))
            {
                // A zone that already exists is only shown again; it is built once per control.
                if (b.Zone != null) { if (!b.Zone.activeSelf) b.Zone.SetActive(true); continue; }
                if (b.T == null) continue;
                try
                {
                    var k = new KitMesh();
                    var h = b.BoxSize * 0.5f; var cen = b.BoxCenter;
                    // 1.5 mm square sticks along the box's twelve edges, in the box's own frame.
                    var s = 0.0015f / Mathf.Max(Mathf.Abs(b.T.lossyScale.x), 1e-4f);
                    for (var axis = 0; axis < 3; axis++)
                        for (var q = 0; q < 4; q++)
                        {
                            var c = cen; var sz = new Vector3(s, s, s);
                            var u = (axis + 1) % 3; var v = (axis + 2) % 3;
                            // The bits of q pick one of the four edges parallel to axis, in the
                            // two other axes.
                            c[u] += (q & 1) == 0 ? -h[u] : h[u];
                            c[v] += (q & 2) == 0 ? -h[v] : h[v];
                            // The extra s makes the sticks overlap at the corners.
                            sz[axis] = b.BoxSize[axis] + s;
                            k.Box(c, sz);
                        }
                    var shell = new GameObject("Chassis_Zone");
                    shell.transform.SetParent(b.T, false);
                    shell.AddComponent<MeshFilter>().sharedMesh = k.Build("Chassis_Zone");
                    var r = shell.AddComponent<MeshRenderer>();
                    if (_zoneMat == null) { _zoneMat = Unlit("Chassis_Zone", new Color(0.2f, 1f, 0.35f)); }
                    r.sharedMaterial = _zoneMat;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    b.Zone = shell;
                }
                catch (Exception e) { Core.Log.Error("[Cockpit] the hit zone of '" + b.P.Name + "' could not be drawn: " + e.Message); b.Zone = new GameObject("Chassis_Zone_Failed"); b.Zone.transform.SetParent(b.T, false); }
            }
        }

        /// Three yellow rings, one per axis, round where the eyes are and parented to the seat's
        /// frame: where the search will reach.
        static void Reach(SeatRig rig)
        {
            if (rig == null || !ShowZones || rig.Frame == null || rig.Profile == null)
            {
                if (_reach != null && _reach.activeSelf) _reach.SetActive(false);
                return;
            }
            try
            {
                if (_reach == null)
                {
                    _reach = new GameObject("Chassis_Reach");
                    // The ring radius matches the 0.9 m reach in Aim.
                    var ring = new KitMesh().Ring(Controls.Reach, 0.002f, 48, 4).Build("Chassis_Reach");
                    foreach (var q in new[] { Quaternion.identity, Quaternion.Euler(90f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f) })
                    {
                        var child = new GameObject("Ring");
                        child.transform.SetParent(_reach.transform, false);
                        child.transform.localRotation = q;
                        child.AddComponent<MeshFilter>().sharedMesh = ring;
                        var r = child.AddComponent<MeshRenderer>();
                        if (_reachMat == null) { _reachMat = Unlit("Chassis_Reach", new Color(1f, 0.85f, 0.2f)); }
                        r.sharedMaterial = _reachMat;
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                }
                // Parent and pose are set again each call, so the rings follow a change of seat.
                if (_reach.transform.parent != rig.Frame) _reach.transform.SetParent(rig.Frame, false);
                _reach.transform.localPosition = rig.Profile.Eyes;
                _reach.transform.localRotation = Quaternion.identity;
                _reach.transform.localScale = Vector3.one;
                if (!_reach.activeSelf) _reach.SetActive(true);
            }
            catch (Exception e) { Core.Log.Error("[Cockpit] the reach rings could not be drawn: " + e.Message); ShowZones = false; }
        }

        /// Console: show or hide the zones and rings.
        internal static string SetZones(bool on)
        {
            ShowZones = on;
            var n = 0;
            foreach (var b in Controls.AllBound())
                if (b.Zone != null) { b.Zone.SetActive(on); n++; }
            if (!on && _reach != null) _reach.SetActive(false);
            Core.Log.Msg("[Cockpit] hit zones " + (on ? "shown" : "hidden") + ".");
            return on
                ? "hit zones on: green boxes are what the view must hit, the yellow rings are the reach (" + Controls.Reach.ToString("0.0") + " m from the eyes). Sit in a car and press V."
                : "hit zones off";
        }

        /// Clears the aim and hides the dot, the name and the reach rings.
        internal static void Reset()
        {
            if (_hover != null)
                foreach (var o in _hover.Outline)
                    if (o != null) o.SetActive(false);
            _hover = null; _aimFrame = -10; _dashOf = null; _dash = null;
            if (_dot != null) _dot.SetActive(false);
            if (_label != null) _label.gameObject.SetActive(false);
            // Destroyed rather than hidden, so the next show builds the rings again under the
            // current seat.
            if (_reach != null) UnityEngine.Object.Destroy(_reach);
            _reach = null;
            _gateLogged = false;
        }
    }
}
