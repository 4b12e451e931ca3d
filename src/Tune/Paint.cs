using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using Chassis.Api;
using Chassis.Compat;
using Chassis.Vehicles;
using UnityEngine;

namespace Chassis.Tune
{
    /// <summary>Paint: a vehicle's custom colour on its body. By default this is its BodyMeshes; a mod can
    /// name other areas per vehicle or per code. The first paint recolours the target slots with a private
    /// copy of each material. The second paint fills its own slots, so both show at the same time.
    /// Removing the first paint puts the vehicle's owned vanilla colour back.
    /// </summary>
    internal static class Paint
    {
        // One private copy per (renderer, material slot) that the custom colour painted; the body's
        // own material is never touched. Kept beside the Slot so Release can restore that exact slot.
        internal sealed class Slot
        {
            internal Renderer R;
            internal int Index;
            internal Material Original, Mine;
        }

        private static readonly Dictionary<long, Slot> _slots = new Dictionary<long, Slot>();

        private static long KeyOf(Renderer r, int index)
        {
            // The instance ID fills the upper bits and the slot index the low 8, so one renderer's
            // slots 0..255 get distinct keys. An index of 256 or more overlaps the next bits and
            // can share a key with another renderer's slot.
            return ((long)r.GetInstanceID() << 8) ^ index;
        }

        private sealed class Targets
        {
            internal LandVehicle V;
            internal List<PaintTarget> List;
        }

        // A mod points one vehicle at its own paintable areas; dropped once that vehicle is gone.
        private static readonly Dictionary<int, Targets> _byVehicle = new Dictionary<int, Targets>();
        // Or every vehicle carrying the code.
        private static readonly Dictionary<string, Func<LandVehicle, IEnumerable<PaintTarget>>> _byCode =
            new Dictionary<string, Func<LandVehicle, IEnumerable<PaintTarget>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts with a control character, so no paint value can equal it. A car set to this key
        /// never matches its current value and the next Apply or Apply2 repaints it on the new
        /// targets.
        /// </summary>
        private const string Retargeted = "\u0001retarget";

        internal static void SetTargets(LandVehicle v, IEnumerable<PaintTarget> targets)
        {
            if (v == null) { Core.Log.Warning("[Tuning] SetPaintTargets: no vehicle - ignored."); return; }
            int id = v.GetInstanceID();
            if (targets == null) _byVehicle.Remove(id);
            else _byVehicle[id] = new Targets { V = v, List = Clean(targets) };
            Core.Log.Msg("[Tuning] " + Registry.Name(v) + ": paint targets " + (targets == null
                ? "back to the body meshes." : "set, " + _byVehicle[id].List.Count + " slot(s)."));
            Retarget(Chassis.Tune.Apply.Find(v));
        }

        internal static void SetTargets(string code, Func<LandVehicle, IEnumerable<PaintTarget>> targets)
        {
            if (string.IsNullOrEmpty(code)) { Core.Log.Warning("[Tuning] SetPaintTargets: no vehicle code - ignored."); return; }
            if (targets == null) _byCode.Remove(code);
            else _byCode[code] = targets;
            Core.Log.Msg("[Tuning] paint targets for code '" + code + "' " + (targets == null ? "removed." : "set."));
            foreach (Apply.Car c in Chassis.Tune.Apply.Cars)
                if (c.V != null && string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)) Retarget(c);
        }

        // The next paint pass repaints on the new slot set - the stale ones go back first (the same
        // hand-back Restore uses), the same for the send state and the shown value.
        internal static void Retarget(Apply.Car c)
        {
            if (c == null) return;
            foreach (Slot x in c.PaintSlots) Release(x);
            c.PaintSlots.Clear();
            c.PaintKey = Retargeted;
            foreach (Slot x in c.Paint2Slots) Release(x);
            c.Paint2Slots.Clear();
            c.Paint2Key = Retargeted;
            c.Seen = -1;
        }

        // What counts as paintable for v (a copy): the caller's list - per vehicle or per code, each
        // used as given - else the vanilla ones, the body's BodyMeshes. own tells which one.
        internal static List<PaintTarget> TargetsOf(LandVehicle v, out bool own)
        {
            own = true;
            if (v == null) return new List<PaintTarget>();
            foreach (int id in new List<int>(_byVehicle.Keys))
                if (_byVehicle[id].V == null) _byVehicle.Remove(id);
            Targets byV;
            if (_byVehicle.TryGetValue(v.GetInstanceID(), out byV)) return Clean(byV.List);
            string code = ChassisApi.CodeOf(v);
            Func<LandVehicle, IEnumerable<PaintTarget>> byCode;
            if (code != null && _byCode.TryGetValue(code, out byCode))
                try { return Clean(byCode(v)); }
                catch (Exception ex) { Core.Log.Error("[Tuning] the paint targets of code '" + code
                    + "' failed - the body meshes are painted: " + ex.Message); }
            own = false;
            List<PaintTarget> l = new List<PaintTarget>();
            VehicleColor vc = v.Color;
            if (vc != null && vc.BodyMeshes != null)
                foreach (VehicleColor.BodyMesh b in vc.BodyMeshes)
                    if (b != null && b.Renderer != null) l.Add(new PaintTarget(b.Renderer, b.MaterialIndex));
            return l;
        }

        private static List<PaintTarget> Clean(IEnumerable<PaintTarget> targets)
        {
            List<PaintTarget> l = new List<PaintTarget>();
            if (targets != null)
                foreach (PaintTarget t in targets) if (t.Renderer != null) l.Add(t);
            return l;
        }

        // Never touches a shared material: each painted slot gets its own copy.
        // flat: the copy drops its base texture, so the colour shows plain.
        private static Slot Take(Renderer r, int index, bool flat, string owner)
        {
            long key = KeyOf(r, index);
            Slot s;
            // A slot already taken is handed back as it is, so a second paint on the same renderer
            // and index reuses that copy. A slot whose renderer has been destroyed is taken again
            // and its entry overwritten.
            if (_slots.TryGetValue(key, out s) && s.R != null) return s;
            Il2CppReferenceArray<Material> mats = r.sharedMaterials;
            // A negative index, an index past the end or an empty slot is logged and skipped. The
            // caller gets null and must go on without it.
            if (index < 0 || index >= mats.Length || mats[index] == null)
            { Core.Log.Warning("[Tuning] " + owner + ": paint slot " + index + " of " + r.name
                + " does not exist - skipped."); return null; }
            s = new Slot { R = r, Index = index, Original = mats[index] };
            // The copy starts from the original's shader and values, so only colour, metal and
            // gloss change. The original stays in the Slot for Release.
            s.Mine = new Material(s.Original);
            s.Mine.name = "Chassis_Paint";
            if (flat)
            {
                if (s.Mine.HasProperty("_BaseMap")) s.Mine.SetTexture("_BaseMap", null);
                if (s.Mine.HasProperty("_MainTex")) s.Mine.SetTexture("_MainTex", null);
            }
            _slots[key] = s;
            return s;
        }

        private static void Release(Slot s)
        {
            if (s.R == null) return;
            Il2CppReferenceArray<Material> mats = s.R.sharedMaterials;
            // The slot goes back only if the renderer still has that many materials. The
            // dictionary entry is dropped either way, so a later Take makes a fresh copy.
            if (s.Index < mats.Length) { mats[s.Index] = s.Original; s.R.sharedMaterials = mats; }
            _slots.Remove(KeyOf(s.R, s.Index));
        }

        internal static void Apply(Apply.Car c, string value)
        {
            string v = value ?? "";
            // The same value as last time does nothing, so calling this every pass costs nothing.
            // A null value is stored as "" and compared the same way.
            if (v == c.PaintKey) return;
            // Only a null value removes the paint. An empty string, not null, goes on to be
            // painted as a value.
            if (value == null) { Restore(c); c.PaintKey = v; return; }
            bool own;
            List<PaintTarget> targets = Of(TargetsOf(c.V, out own), false);
            if (targets.Count == 0)
            { c.PaintKey = v; Core.Log.Warning("[Tuning] " + Registry.Name(c.V) + " has no paintable body - paint ignored."); return; }
            Color col; string fin;
            Values.Paint(value, out col, out fin);
            PaintSlots(c, c.PaintSlots, targets, col, fin);
            c.PaintKey = v;
            Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + " painted " + Values.Hex(col) + " " + fin + " on "
                + c.PaintSlots.Count + " slot(s)" + (own ? ", targets of a mod." : "."));
        }

        // The second paint fills its OWN slots - the targets marked secondary.
        internal static void Apply2(Apply.Car c, string value)
        {
            string v = value ?? "";
            if (v == c.Paint2Key) return;
            // Unlike Apply, the key is stored before any work, so a failure below is not retried
            // until the value changes.
            c.Paint2Key = v;
            if (value == null)
            {
                if (c.Paint2Slots.Count == 0) return;
                foreach (Slot s in c.Paint2Slots) Release(s);
                c.Paint2Slots.Clear();
                Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": second paint removed.");
                return;
            }
            List<PaintTarget> targets = Of(TargetsOf(c.V, out _), true);
            if (targets.Count == 0)
            { Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + " has no second paint area - the second paint shows on parts only."); return; }
            Color col; string fin;
            Values.Paint(value, out col, out fin);
            PaintSlots(c, c.Paint2Slots, targets, col, fin);
            Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + " second paint " + Values.Hex(col) + " " + fin + " on "
                + c.Paint2Slots.Count + " slot(s).");
        }

        // One paint's targets out of the full list.
        private static List<PaintTarget> Of(List<PaintTarget> all, bool secondary)
        {
            List<PaintTarget> l = new List<PaintTarget>();
            foreach (PaintTarget t in all) if (t.Secondary == secondary) l.Add(t);
            return l;
        }

        private static void PaintSlots(Apply.Car c, List<Slot> slots, List<PaintTarget> targets, Color colour, string finish)
        {
            float metallic, smooth;
            Values.Finish(finish, out metallic, out smooth);
            foreach (PaintTarget t in targets)
            {
                Slot k = null;
                foreach (Slot s in slots)
                    if (Interop.Same(s.R, t.Renderer) && s.Index == t.MaterialIndex) { k = s; break; }
                if (k == null)
                {
                    k = Take(t.Renderer, t.MaterialIndex, t.Flat, Registry.Name(c.V));
                    if (k == null) continue;
                    slots.Add(k);
                }
                Colour(k.Mine, colour, metallic, smooth);
                Put(k);
            }
        }

        // Any renderer can be repainted - no vehicle, no code. A null or empty value gives every
        // slot its own material back.
        internal static bool PaintFree(IEnumerable<PaintTarget> targets, string value)
        {
            List<PaintTarget> l = Clean(targets);
            if (l.Count == 0) { Core.Log.Warning("[Tuning] PaintRenderers: no renderer given - nothing painted."); return false; }
            // Only slots found in _slots are released, so renderers never painted here keep their
            // material. The result is true even when nothing was released.
            if (string.IsNullOrEmpty(value))
            {
                int gone = 0;
                foreach (PaintTarget t in l)
                {
                    Slot s;
                    if (_slots.TryGetValue(KeyOf(t.Renderer, t.MaterialIndex), out s)) { Release(s); gone++; }
                }
                Core.Log.Msg("[Tuning] PaintRenderers: " + gone + " slot(s) back to their own material.");
                return true;
            }
            Color col; string fin;
            // A value that does not parse paints nothing, unlike Apply, which uses whatever
            // Values.Paint gives back.
            if (!Values.Paint(value, out col, out fin))
            { Core.Log.Warning("[Tuning] PaintRenderers: '" + value + "' is no paint (RRGGBB,finish) - nothing painted."); return false; }
            float metallic, smooth;
            Values.Finish(fin, out metallic, out smooth);
            int done = 0;
            foreach (PaintTarget t in l)
            {
                Slot k = Take(t.Renderer, t.MaterialIndex, t.Flat, "PaintRenderers");
                if (k != null) { Colour(k.Mine, col, metallic, smooth); Put(k); done++; }
            }
            Core.Log.Msg("[Tuning] PaintRenderers: " + Values.Hex(col) + " " + fin + " on " + done + " of "
                + l.Count + " slot(s).");
            // True only if at least one slot was painted. A list whose slots all failed to take
            // returns false.
            return done > 0;
        }

        // The material colour, written to both the material's own colour and _BaseColor, plus its
        // metallic and glossiness under whichever name its shader uses.
        internal static void Colour(Material m, Color colour, float metallic, float smooth)
        {
            m.color = colour;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", colour);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            // A material with a metallic gloss map: the map's keyword is off for a metallic finish, on otherwise.
            if (m.HasProperty("_MetallicGlossMap") && m.GetTexture("_MetallicGlossMap") != null)
            {
                // Switched on a 0.5 threshold: a metallic finish at 0.5 or above turns the map's
                // keyword off.
                if (metallic >= 0.5f) m.DisableKeyword("_METALLICSPECGLOSSMAP");
                else m.EnableKeyword("_METALLICSPECGLOSSMAP");
            }
        }

        private static void Put(Slot s)
        {
            if (s.R == null || s.Mine == null) return;
            Il2CppReferenceArray<Material> mats = s.R.sharedMaterials;
            // Skips the write when the copy is already in place. Assigning sharedMaterials means
            // writing the whole array back, so this avoids a write on every check.
            if (s.Index >= mats.Length || Interop.Same(mats[s.Index], s.Mine)) return;
            mats[s.Index] = s.Mine;
            s.R.sharedMaterials = mats;
        }

        private static void Restore(Apply.Car c)
        {
            // With no custom slots, the vanilla colour is not re-applied, so an unpainted car
            // keeps whatever colour it has.
            if (c.PaintSlots.Count == 0) return;
            // Back to the vehicle's owned vanilla colour.
            foreach (Slot s in c.PaintSlots) Release(s);
            c.PaintSlots.Clear();
            EVehicleColor owned = c.V.OwnedColor;
            // ApplyColor is patched: its postfix calls AfterVanilla. The slots were cleared just
            // before, so nothing custom is put back.
            c.V.Color.ApplyColor(owned);
            Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": custom paint removed, back to vanilla " + owned + ".");
        }

        // True while the vehicle mod menu is open on this very vehicle - its preview owns the colour then.
        internal static bool Previewing(LandVehicle v)
        {
            if (!VehicleModMenu.InstanceExists) return false;
            VehicleModMenu m = VehicleModMenu.Instance;
            return m != null && m.IsOpen && Interop.Same(m.currentVehicle, v);
        }

        // Puts the custom paint slots back, unless the mod menu is previewing this vehicle.
        internal static void Verify(Apply.Car c)
        {
            if (Previewing(c.V)) return;
            // An empty key means no paint is wanted, so stale slots are never pushed back.
            if (c.PaintKey.Length > 0) foreach (Slot s in c.PaintSlots) Put(s);
            if (c.Paint2Key.Length > 0) foreach (Slot s in c.Paint2Slots) Put(s);
        }

        // After a vanilla ApplyColor on vc: its vehicle gets its custom paint back.
        internal static void AfterVanilla(VehicleColor vc)
        {
            foreach (Apply.Car c in Chassis.Tune.Apply.Cars)
            {
                if (c.V == null || !Interop.Same(c.V.Color, vc)) continue;
                // The first car on this VehicleColor decides. A car being previewed ends the
                // search without repainting.
                if (Previewing(c.V)) return;
                if (c.PaintKey.Length > 0) foreach (Slot s in c.PaintSlots) Put(s);
                if (c.Paint2Key.Length > 0) foreach (Slot s in c.Paint2Slots) Put(s);
                return;
            }
        }

        // The body colour: the custom paint when there is one, else the colour of the first painted slot's material.
        internal static Color BodyColour(LandVehicle v, out float metallic, out float smooth)
        {
            // The fallback metal and gloss, used when no custom paint value can be read.
            metallic = 0.1f;
            smooth = 0.6f;
            string shown = State.GetShown(v, "paint");
            Color c;
            string fin;
            if (shown != null && Values.Paint(shown, out c, out fin)) { Values.Finish(fin, out metallic, out smooth); return c; }
            foreach (PaintTarget t in Of(TargetsOf(v, out _), false))
            {
                Il2CppReferenceArray<Material> mats = t.Renderer.sharedMaterials;
                if (t.MaterialIndex >= 0 && t.MaterialIndex < mats.Length && mats[t.MaterialIndex] != null)
                    return mats[t.MaterialIndex].color;
            }
            // Grey when neither a paint value nor a readable target material is found.
            return Color.gray;
        }
    }

    // A vanilla repaint restores the vehicle's own colour on top of a custom paint; the custom paint is put back.
    [HarmonyPatch(typeof(VehicleColor), nameof(VehicleColor.ApplyColor))]
    internal static class PaintPatch
    {
        private static void Postfix(VehicleColor __instance)
        {
            try { Paint.AfterVanilla(__instance); }
            catch (Exception e) { Core.Log.Error("[Tuning] putting the custom paint back after a vanilla repaint failed: " + e.Message); }
        }
    }

    // A repaint at the shop clears both custom paints, so the shop's colour shows.
    internal static class RepaintPatch
    {
        internal static void Apply(Harmony h)
        {
            try
            {
                // Looked up by name at runtime, so a missing method is logged and the game runs
                // without the hook instead of failing to patch.
                MethodInfo m = typeof(LandVehicle).GetMethod("SendOwnedColor", BindingFlags.Instance | BindingFlags.Public);
                if (m == null)
                { Core.Log.Error("[Tuning] LandVehicle.SendOwnedColor not found - a repaint at Marco's keeps the custom paint on top."); return; }
                h.Patch(m, null, new HarmonyMethod(typeof(RepaintPatch).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                Core.Log.Msg("[Tuning] repaint hook on " + m.Name + ".");
            }
            catch (Exception e)
            { Core.Log.Error("[Tuning] patching the repaint failed - a repaint at Marco's keeps the custom paint on top: " + e.Message); }
        }

        private static void Postfix(LandVehicle __instance)
        {
            try
            {
                bool had = false;
                foreach (string key in new string[] { "paint", "paint2" })
                {
                    if (State.Get(__instance, key) != null)
                    {
                        had = true;
                        // Requests "" for both paints. Only keys that are set are requested, so an
                        // unpainted car only logs.
                        State.Request(__instance, key, "", "repainted at the shop");
                    }
                }
                if (!had)
                    Core.Log.Msg("[Tuning] " + Registry.Name(__instance) + " repainted at the shop; it had no custom paint.");
            }
            catch (Exception e)
            { Core.Log.Error("[Tuning] clearing the custom paint after a repaint failed: " + e.Message); }
        }
    }

    /// <summary>Chrome reflections: a realtime reflection probe over the car, rendered by script.
    /// One probe renders per tick - the most due one; a moving car re-renders at once, a standing one
    /// every few seconds, a far one waits. The car's own layers are left out of the probe's view.
    /// </summary>
    internal static class Shine
    {
        private const string ProbeName = "Chassis_ChromeProbe";
        private const int Resolution = 128;
        /// <summary>
        /// MovingEvery 0 lets a moving car be due again on the next tick. A standing car waits 2 s.
        /// Past 60 m from the camera a car only has its time pushed back.
        /// </summary>
        private const float MovingEvery = 0f, StandingEvery = 2f, FarAway = 60f;
        private const float RoofGap = 0.5f, FarClip = 80f;
        private static readonly Dictionary<int, Entry> _probes = new Dictionary<int, Entry>();
        private sealed class Entry
        {
            internal LandVehicle V;
            internal ReflectionProbe P;
            internal float Next;
            internal Vector3 Last;
            internal int Render;
        }
        private static readonly List<int> _gone = new List<int>();

        internal static void Set(Apply.Car c, bool chrome)
        {
            int id = c.V.GetInstanceID();
            // A destroyed probe counts as absent, so turning chrome on again builds a new one over
            // the stale entry.
            bool have = _probes.TryGetValue(id, out Entry e) && e.P != null;
            if (chrome == have) return;
            if (!chrome)
            {
                // Reached only when have was true, so e and e.P are both set here.
                UnityEngine.Object.Destroy(e.P.gameObject);
                _probes.Remove(id);
                Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": chrome reflections off.");
                return;
            }
            ReflectionProbe p = Make(c.V, out string layers);
            if (p == null) return;
            _probes[id] = new Entry { V = c.V, P = p, Next = 0f, Last = c.V.transform.position };
            Core.Log.Msg("[Tuning] " + Registry.Name(c.V) + ": chrome reflections on (probe " + Resolution + " px, "
                + p.size.x.ToString("F1") + " m, the car's layers " + layers + " left out).");
        }

        private static ReflectionProbe Make(LandVehicle v, out string layers)
        {
            layers = "none";
            Bounds b = default;
            bool any = false;
            Camera main = Camera.main;
            // Without a main camera the mask starts as every layer.
            int cull = main != null ? main.cullingMask : -1;
            int clipHidden = LayerMask.NameToLayer("Invisible");
            if (clipHidden >= 0) cull &= ~(1 << clipHidden);
            List<int> cleared = new List<int>();
            foreach (MeshRenderer r in v.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
                int l = r.gameObject.layer;
                // Layer 0 is kept, so the default layer still shows in the reflection. Every other
                // layer the car uses is cut, so the car does not reflect itself.
                if (l != 0 && !cleared.Contains(l)) { cleared.Add(l); cull &= ~(1 << l); }
            }
            if (!any)
            { Core.Log.Warning("[Tuning] " + Registry.Name(v) + " has no mesh renderers - no chrome reflections."); return null; }
            if (cleared.Count > 0)
            {
                List<string> names = new List<string>();
                foreach (int l in cleared) names.Add(LayerMask.LayerToName(l) + " (" + l + ")");
                layers = string.Join(", ", names);
            }
            GameObject go = new GameObject(ProbeName);
            go.transform.SetParent(v.transform, false);
            // The probe sits 0.5 m above the roof at the centre of the bounds. The centre below
            // moves the box back down to the car's middle.
            go.transform.position = new Vector3(b.center.x, b.max.y + RoofGap, b.center.z);
            ReflectionProbe p = go.AddComponent<ReflectionProbe>();
            p.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
            p.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
            p.timeSlicingMode = UnityEngine.Rendering.ReflectionProbeTimeSlicingMode.IndividualFaces;
            p.resolution = Resolution;
            p.hdr = true;
            p.boxProjection = false;
            // The box is the car's largest side plus 2 m. For example, a 4.5 × 1.8 × 2 m car gives
            // a 6.5 m cube.
            float d = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) + 2f;
            p.size = new Vector3(d, d, d);
            p.center = new Vector3(0f, b.center.y - go.transform.position.y, 0f);
            p.importance = 100;
            p.cullingMask = cull;
            p.nearClipPlane = 0.3f;
            p.farClipPlane = FarClip;
            p.clearFlags = UnityEngine.Rendering.ReflectionProbeClearFlags.SolidColor;
            p.backgroundColor = RenderSettings.fogColor;
            foreach (MeshRenderer r in v.GetComponentsInChildren<MeshRenderer>(true))
                if (r != null && r.reflectionProbeUsage == UnityEngine.Rendering.ReflectionProbeUsage.Off)
                    r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
            return p;
        }

        internal static void Tick()
        {
            if (_probes.Count == 0) return;
            Camera cam = Camera.main;
            float now = Time.unscaledTime;
            Entry due = null;
            bool busy = false;
            _gone.Clear();
            foreach (KeyValuePair<int, Entry> kv in _probes)
            {
                Entry e = kv.Value;
                if (e.V == null || e.P == null) { _gone.Add(kv.Key); continue; }
                if (e.Render != 0)
                {
                    // While any probe is still rendering, no new render starts this tick, so at
                    // most one render runs at once.
                    if (!e.P.IsFinishedRendering(e.Render)) { busy = true; continue; }
                    e.Render = 0;
                }
                if (now < e.Next) continue;
                if (cam != null && (cam.transform.position - e.V.transform.position).sqrMagnitude > FarAway * FarAway)
                { e.Next = now + StandingEvery; continue; }
                // the most-due entry renders, not the first one in the set
                if (due == null || e.Next < due.Next) due = e;
            }
            // Removed after the loop because the dictionary cannot change while it is being
            // enumerated.
            foreach (int id in _gone) _probes.Remove(id);
            if (due == null || busy) return;
            Vector3 position = due.V.transform.position;
            // Moving means more than 0.1 m since the last render (0.01 is the squared distance).
            bool moving = (position - due.Last).sqrMagnitude > 0.01f;
            due.Last = position;
            due.Next = now + (moving ? MovingEvery : StandingEvery);
            try
            {
                // The background follows the current fog colour so empty sky matches the scene's
                // fog.
                due.P.backgroundColor = RenderSettings.fogColor;
                due.Render = due.P.RenderProbe();
            }
            catch (Exception e)
            { Core.Log.Error("[Tuning] rendering the chrome reflections of " + Registry.Name(due.V) + " failed - they stay as they are: " + e.Message); due.Next = now + 30f; }
        }

        internal static void Reset()
        {
            foreach (Entry e in _probes.Values)
            {
                if (e.P != null) UnityEngine.Object.Destroy(e.P.gameObject);
            }
            _probes.Clear();
        }
    }
}
