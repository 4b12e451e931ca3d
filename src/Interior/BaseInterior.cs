/*
 * Builds a generated cabin of seats, dash, steering wheel, instruments, tinted glass and an inner
 * lining for the vehicle codes in VanillaCodes. A half-second Tick drops entries for vanished
 * cars, then for each loaded car without an entry calls FitVanilla, which measures the window
 * band, seats and underside into a ChassisProfile and registers it through ChassisApi, and then
 * Build, which turns any profile with an Interior into objects under a RootName child of the
 * frame. Every change Build makes to the car's own renderers is recorded in a Built entry so
 * Remove can put it back; Rebuild, RebuildVehicle and RemoveAll go through Remove, and an emptied
 * entry makes the next Tick build again. Kit, lining and glass materials share one cache keyed by
 * text, which Retint and RetintVehicle rewrite in place. Enabled starts false, so LoadSetting must
 * run before Tick fits anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chassis.Api;
using Chassis.Instruments;
using Chassis.Vehicles;
using Chassis.Tune;
using HarmonyLib;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Chassis.Interior
{
    /// <summary>
    /// The base interior: seats, dashboard, steering wheel, instruments and tinted glass for the
    /// vanilla cars, fitted to each car's window band and seats. Every shell's glass swaps to a
    /// tinted copy of the game's own glass, and a twin of the shell with its faces reversed is laid
    /// over it so the body reads from inside (<see cref="Line"/>).
    ///
    /// A car code with a factory (<see cref="SetFactory"/>) brings its own interior instead of the kit.
    /// </summary>
    internal static class BaseInterior
    {
        /// <summary>
        /// The child of the frame that holds every kit piece; Build destroys an existing child of
        /// this name before making a new one, and InKit uses it to keep the kit out of the
        /// underside measurement.
        /// </summary>
        internal const string RootName = "Chassis_Interior";
        /// <summary>
        /// Piece gives this name to a wheel part that has no name of its own, and the steering
        /// profile's Path and the horn button's Parent both look for it, so all three must agree.
        /// </summary>
        internal const string WheelName = "Chassis_Wheel";
        /// <summary>
        /// Lining twins carry this name; WindowBand, OpenShell and Glaze skip renderers with it so
        /// a twin is never measured, cut open or glazed as if it were part of the body.
        /// </summary>
        const string LiningName = "Chassis_Lining";
        /// <summary>
        /// Probe hangs its marker cubes under a child of this name and destroys that child at the
        /// start of each call.
        /// </summary>
        const string MarksName = "Chassis_ShellMarks";

        /// <summary>How far above the underside the feet of a fitted seat stand at least.</summary>
        const float FeetAboveUnderside = 0.1f;
        /// <summary>The hips height over a seat's mounting point.</summary>
        const float HipHeight = 0.08f;

        /// <summary>Whether the base interior is fitted. False before <see cref="LoadSetting"/> has run.</summary>
        internal static bool Enabled;

        /// <summary>The scheduler's clock: when the next pass is due.</summary>
        static float _next;

        /// <summary>
        /// One cache for every material this class makes, keyed by a prefix plus the colour's text,
        /// such as "kit_", "backlit_", "lining_" and "glass_" with "_in" for inner glass. Retint
        /// finds the glass by the "glass_" prefix. An entry the engine has destroyed reads as null
        /// and is made again on the next request.
        /// </summary>
        static readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();

        /// <summary>
        /// Vanilla fits that could not be completed - the car keeps its cabin and is not tried again
        /// until a refit or a reset. Without this the scheduler would rebuild the same warning every half
        /// second for a car with no window material or no seat.
        /// </summary>
        static readonly HashSet<string> _fitFailed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Scratch list shared by Rebuild and Tick to collect keys first, since the dictionary
        /// cannot be changed while it is being enumerated.
        /// </summary>
        static readonly List<int> _gone = new List<int>();

        /// <summary>One step the dash is moved back or lowered by while it sticks out of the body, in metres.</summary>
        const float DashStep = 0.02f;
        /// <summary>How far the dash may be lowered at most while it sticks out of the body.</summary>
        const float DashMaxDrop = 0.12f;
        /// <summary>One step a seat back is shortened by while it sticks out of the body.</summary>
        const float BackStep = 0.04f;
        /// <summary>No seat back is shortened below this.</summary>
        const float BackMin = 0.3f;
        /// <summary>How far below the bottom of the window band the belt line lies; kit corners below it are not counted.</summary>
        const float BeltMargin = 0.05f;

        /// <summary>The gauge needles. Profile entries reference these by name.</summary>
        internal const string SpeedNeedle = "Chassis_SpeedNeedle";
        /// <summary>
        /// The kit parts and the gauge profiles in AddInstruments both use these names, the parts
        /// as object names and the gauges as their Path.
        /// </summary>
        internal const string RpmNeedle = "Chassis_RpmNeedle";

        /// <summary>The switches the cabin's controls drive.</summary>
        internal const string LightSwitch = "Chassis_LightSwitch";
        /// <summary>
        /// As with the needles, each switch name is the object name of a kit part and the Path of
        /// the control that drives it.
        /// </summary>
        internal const string HazardSwitch = "Chassis_HazardSwitch";
        internal const string IndicatorStalk = "Chassis_IndicatorStalk";
        internal const string HornButton = "Chassis_HornButton";

        /// <summary>How far above the vehicle's underside a seat cushion stands at least.</summary>
        const float SeatAboveUnderside = 0.05f;

        /// <summary>The name of the game's glass material the tinted glass copies.</summary>
        const string VanillaGlassName = "Rv glass mat";
        /// <summary>
        /// The game's glass material once found; Glass copies it for every tint.
        /// </summary>
        static Material _vanillaGlass;
        /// <summary>
        /// Set after the first search so a material that is not loaded is not searched for again;
        /// Reset does not clear it, so after one miss every new glass uses the transparent
        /// fallback.
        /// </summary>
        static bool _vanillaGlassSought;

        /// <summary>
        /// Reads the on/off preference into Enabled; until this runs Tick fits and builds nothing.
        /// </summary>
        internal static void LoadSetting()
        {
            try
            {
                // The entry defaults to true, so a missing saved value switches the interior on.
                Enabled = MelonPreferences.CreateCategory("Chassis")
                    .CreateEntry("BaseInterior", true, "Base interior",
                        "Seats, dashboard, steering wheel and tinted glass for the vanilla cars, and visible NPC drivers.").Value;
                Core.Log.Msg("[Interior] base interior " + (Enabled ? "on" : "off") + " (preference BaseInterior).");
            }
            catch (Exception e)
            {
                // A failure to read the preference leaves the interior on rather than off.
                Enabled = true;
                Core.Log.Warning("[Interior] reading the BaseInterior preference failed - the base interior stays on: " + e.Message);
            }
        }

        /// <summary>Gives a car code its own interior, built by <paramref name="build"/> instead of the kit.</summary>
        internal static void SetFactory(string code, Func<LandVehicle, GameObject> build)
        {
            // The indexer replaces any factory already set for the code, compared without case. It
            // takes effect at the next Build for that code, so cars built before keep their
            // interior until rebuilt.
            _factories[code] = build;
        }

        /// <summary>Removes a car code's own interior factory.</summary>
        internal static bool RemoveFactory(string code)
        {
            // An empty or null code returns false without touching the dictionary.
            return !string.IsNullOrEmpty(code) && _factories.Remove(code);
        }

        /// <summary>Whether the base interior has fitted this profile.</summary>
        internal static bool IsFitted(ChassisProfile p)
        {
            return p != null && _fitted.Contains(p);
        }

        /// <summary>
        /// Fits every loaded vanilla car again, once per code, and rebuilds its interior. A car with a
        /// profile of its own is kept. With <paramref name="only"/>, just that code. Returns how many
        /// codes were fitted.
        /// </summary>
        internal static int Refit(string only = null)
        {
            // Counts codes fitted, not cars; several cars of one code count once.
            int count = 0;
            // Keeps one fit per code: the first loaded car of a code is measured and its profile
            // serves every car of that code.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lv in Registry.All)
            {
                if (lv == null)
                {
                    continue;
                }
                var code = ChassisApi.CodeOf(lv);
                // The code must be listed, match the filter when one is given, and not have been
                // seen; seen.Add is tested last, so only codes passing the other two tests are
                // marked.
                if (!VanillaCodes.Contains(code) || (only != null && !string.Equals(code, only, StringComparison.OrdinalIgnoreCase)) || !seen.Add(code))
                {
                    continue;
                }
                // The profile currently registered for the code, whether made here or elsewhere.
                var had = Api.ChassisApi.Get(code);
                // A profile whose code is not in _fittedCodes did not come from this class's fit,
                // so it is left alone and the car is not refitted.
                if (had != null && !_fittedCodes.Contains(code))
                {
                    Core.Log.Msg("[Interior] refit: '" + code + "' has a profile of its own - kept.");
                    continue;
                }
                if (had != null)
                {
                    // The old profile object is dropped from _fitted so IsFitted is false for it;
                    // FitVanilla adds the new one.
                    _fitted.Remove(had);
                }
                // A code that failed before gets another attempt.
                _fitFailed.Remove(code);
                // The interior already built belongs to the previous fit, and it is torn down
                // first so the fit measures the stock body, not the built cab's tinted glass.
                Rebuild(code);
                // Rebuild has restored the stock glass and uncut meshes, so the window band and
                // shell test measure the body as the game made it.
                FitVanilla(lv);
                count++;
            }
            return count;
        }

        /// <summary>Tears down every loaded interior of a car code so the next pass builds it again.</summary>
        internal static void Rebuild(string code)
        {
            // Collects every built car of the code, compared without case, and tears each down
            // through Remove.
            _gone.Clear();
            foreach (var kv in _built)
            {
                // An entry whose vehicle was destroyed reads as null here and is left for Tick to
                // drop.
                if (kv.Value.V != null && string.Equals(ChassisApi.CodeOf(kv.Value.V), code, StringComparison.OrdinalIgnoreCase))
                {
                    _gone.Add(kv.Key);
                }
            }
            foreach (var id in _gone)
            {
                // Remove restores the car's materials and meshes before the entry is dropped; the
                // entry is dropped even if Remove failed.
                Remove(_built[id]);
                _built.Remove(id);
            }
            // Zeroing the clock makes the next Tick run at once instead of waiting up to half a
            // second.
            _next = 0f;
            if (_gone.Count > 0)
            {
                Core.Log.Msg("[Interior] rebuilding " + _gone.Count + " interior(s) of '" + code + "'.");
            }
        }

        /// <summary>
        /// Tears <paramref name="lv"/>'s interior down so the next pass builds it again. False when the
        /// car has no interior of ours.
        /// </summary>
        internal static bool RebuildVehicle(LandVehicle lv)
        {
            // Only a car with an entry can be rebuilt; a car that was never built returns false.
            if (lv == null || !_built.TryGetValue(lv.GetInstanceID(), out var b))
            {
                return false;
            }
            // Same teardown as Rebuild, for one car, keyed by its instance id.
            Remove(b);
            _built.Remove(lv.GetInstanceID());
            _next = 0f;
            Core.Log.Msg("[Interior] rebuilding the interior of " + Registry.Name(lv) + ".");
            return true;
        }

        /// <summary>
        /// Swaps the car's window slots to the glass of its current tint without rebuilding the
        /// interior. False when the car has no glazed interior - the caller rebuilds instead.
        /// </summary>
        internal static bool RetintVehicle(LandVehicle lv)
        {
            // Needs a built entry with a glass profile and at least one glazed renderer; otherwise
            // nothing is swapped and the caller is left to rebuild.
            if (lv == null || !_built.TryGetValue(lv.GetInstanceID(), out var b) || b.Glass == null || b.Glazed.Count == 0)
            {
                return false;
            }
            Material outside, inside;
            // The car's current tint wins; with none, the glass profile's default tint is used.
            var tint = Apply.TintOf(lv) ?? b.Glass.Tint;
            outside = Glass(tint, false);
            inside = Glass(tint, true);
            // Glazed and Original are index-matched lists filled together by Glaze.
            for (int s = 0; s < b.Glazed.Count; s++)
            {
                var r = b.Glazed[s];
                if (r == null)
                {
                    continue;
                }
                var shared = r.sharedMaterials;
                // The test runs on the remembered original materials, so the same slots are chosen
                // as when the car was glazed, not judged by the tinted glass they hold now.
                var clean = b.Original[s];
                // Both lengths bound the loop, since the renderer's slot count and the remembered
                // array may differ.
                for (int m = 0; m < shared.Length && m < clean.Length; m++)
                {
                    if (IsWindow(clean[m], b.Glass))
                    {
                        shared[m] = outside;
                    }
                }
                // The sharedMaterials getter returns a copy of the array, so the edited array must
                // be assigned back to take effect.
                r.sharedMaterials = shared;
            }
            // Each lining renderer comes with the mask Line recorded of which slots hold inner
            // glass; only those slots get the new inside material.
            foreach (var kv in b.LiningGlass)
            {
                var r = kv.Key;
                if (r == null)
                {
                    continue;
                }
                var shared = r.sharedMaterials;
                for (int m = 0; m < shared.Length && m < kv.Value.Length; m++)
                {
                    if (kv.Value[m])
                    {
                        shared[m] = inside;
                    }
                }
                r.sharedMaterials = shared;
            }
            return true;
        }

        /// <summary>Whether the car's interior is in place, or needs none.</summary>
        internal static bool Ready(LandVehicle lv, ChassisProfile profile)
        {
            // A profile with no interior, or the feature switched off, needs nothing built, so the
            // car counts as ready.
            if (profile?.Interior == null || !Enabled)
            {
                return true;
            }
            // Build creates the entry before it makes the root, so a car whose frame could not be
            // resolved has an entry with no Root and stays not ready until it is rebuilt or reset.
            return _built.TryGetValue(lv.GetInstanceID(), out var b) && b.Root != null;
        }

        /// <summary>
        /// Every half second: forgets the interiors of vanished cars, fits the vanilla cars that
        /// have no profile yet and builds the interior of every car that has none.
        /// </summary>
        internal static void Tick()
        {
            // Unscaled time keeps the half-second cadence running when the game's time scale is
            // changed or zero.
            if (Time.unscaledTime < _next)
            {
                return;
            }
            // The next pass is set before any work, so an exception below still waits the full
            // half second.
            _next = Time.unscaledTime + 0.5f;
            // Entries of destroyed cars are dropped even when the feature is off, so the
            // dictionary does not keep dead vehicles.
            if (_built.Count > 0)
            {
                _gone.Clear();
                foreach (var kv in _built)
                {
                    // A destroyed Unity object compares equal to null, which is how a vanished car
                    // is spotted.
                    if (kv.Value.V == null)
                    {
                        _gone.Add(kv.Key);
                    }
                }
                foreach (var id in _gone)
                {
                    _built.Remove(id);
                }
            }
            if (!Enabled)
            {
                return;
            }
            foreach (var lv in Registry.All)
            {
                // Any car with an entry is skipped, including one whose build failed, so a failing
                // car is not retried every pass.
                if (lv == null || _built.ContainsKey(lv.GetInstanceID()))
                {
                    continue;
                }
                var code = ChassisApi.CodeOf(lv);
                // Only listed codes with no registered profile and no recorded failure are fitted,
                // so one failed fit is not repeated each pass.
                if (VanillaCodes.Contains(code) && Api.ChassisApi.Get(code) == null && !_fitFailed.Contains(code))
                {
                    FitVanilla(lv);
                }
                // Looked up after the fit so the profile FitVanilla just registered is used; cars
                // of other codes with an interior profile of their own are built here too.
                var profile = ChassisApi.For(lv);
                if (profile?.Interior != null)
                {
                    Build(lv, profile);
                }
            }
        }

        /// <summary>
        /// The bounds of the first model's window slots in the vehicle's own space. False when the
        /// model shows no window slot.
        /// </summary>
        internal static bool WindowBand(LandVehicle lv, GlassProfile glass, out Bounds band)
        {
            // The band starts empty and is replaced by the first corner found.
            band = new Bounds();
            var any = false;
            var frame = lv.transform;
            // Inactive children are included, so a hidden window mesh can still set the band.
            foreach (var mr in lv.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || mr.gameObject.name == LiningName)
                {
                    continue;
                }
                var mf = mr.GetComponent<MeshFilter>();
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }
                var shared = mr.sharedMaterials;
                // Material slot i goes with submesh i; slots beyond the mesh's submesh count are
                // ignored.
                for (int sub = 0; sub < shared.Length && sub < mesh.subMeshCount; sub++)
                {
                    if (!IsWindow(shared[sub], glass))
                    {
                        continue;
                    }
                    // Submesh bounds are in mesh space; each of the eight corners goes to world
                    // space and then into the vehicle's space, so the band is axis-aligned in
                    // vehicle space and covers rotated meshes.
                    var bounds = mesh.GetSubMesh(sub).bounds;
                    foreach (var corner in Corners(bounds))
                    {
                        var c = frame.InverseTransformPoint(mr.transform.TransformPoint(corner));
                        if (!any)
                        {
                            // Seeding from the first corner, not from a default Bounds, keeps the
                            // vehicle's origin out of the band.
                            band = new Bounds(c, Vector3.zero);
                            any = true;
                        }
                        else
                        {
                            band.Encapsulate(c);
                        }
                    }
                }
                // The first renderer, in the order GetComponentsInChildren returns them, that has
                // any window slot decides the band; later renderers are not looked at.
                if (any)
                {
                    break;
                }
            }
            return any;
        }

        /// <summary>
        /// Reads a vanilla car's seats and its window band off the live model, fits its interior
        /// to them and registers that for the car.
        /// </summary>
        static void FitVanilla(LandVehicle lv)
        {
            // Any exception below is caught at the end and records the code as failed.
            var code = ChassisApi.CodeOf(lv);
            try
            {
                // A fresh glass profile carries the default window material prefixes used by
                // IsWindow.
                var glass = new GlassProfile();
                if (!WindowBand(lv, glass, out var band))
                {
                    // Recording the failure stops Tick from trying this code again every pass.
                    _fitFailed.Add(code);
                    Core.Log.Warning("[Interior] " + code + " has no window material - it keeps the vanilla cabin.");
                    return;
                }
                var seats = lv.Seats;
                if (seats == null || seats.Length == 0)
                {
                    _fitFailed.Add(code);
                    Core.Log.Warning("[Interior] " + code + " has no seats - it keeps the vanilla cabin.");
                    return;
                }
                var frame = lv.transform;
                // Instance ids of the first LOD's renderers, or null when the car has no LOD
                // group; callers then consider every renderer.
                var lod0 = Lod0(lv.GetComponentInChildren<LODGroup>(true));
                float bottom = band.min.y;
                float top = band.max.y;
                // Two estimates of the cushion height from the window band, and the lower wins.
                // For a band from y 0.9 to 1.9: 0.9 + 1.0 × 0.45 − 0.7 = 0.65 and 1.9 − 1.26 =
                // 0.64, so the cushion is 0.64.
                float cushion = Mathf.Min(bottom + (top - bottom) * 0.45f - 0.7f, top - 1.26f);
                float underside = Underside(lv, frame, lod0);
                float formula = cushion;
                if (!float.IsNaN(underside))
                {
                    // CushionAboveUnderside is negative, so the cushion may sit up to 0.08 below
                    // the measured underside but no lower; with the underside at 0.8 a cushion of
                    // 0.64 rises to 0.72.
                    cushion = Mathf.Max(cushion, underside + CushionAboveUnderside);
                }
                // Eye height is 0.86 over the cushion, capped at HipHeight below the band top and
                // kept at least 0.19 above its bottom. With cushion 0.64 and band 0.9 to 1.9: 1.50
                // against a cap of 1.82 and a floor of 1.09 gives 1.50.
                float eyes = Mathf.Max(Mathf.Min(cushion + 0.86f, top - HipHeight), bottom + 0.19f);
                bool lidded = LiddedCodes.Contains(code);
                // With a null Built, OpenShell only tests and logs; opened is true when at least
                // one shell of a lidded car could be cut.
                bool opened = lidded && OpenShell(lv, glass, code, band, lod0, null) > 0;
                // A lidded car whose lid could not be cut gets its kit set 0.16 higher so it sits
                // above the lid.
                bool aboveLid = lidded && !opened;
                float lift = aboveLid ? 0.16f : 0f;
                if (aboveLid)
                {
                    // Above the lid the eyes are kept at least 0.3 over the band bottom, still
                    // capped below the band top.
                    eyes = Mathf.Max(eyes, Mathf.Min(bottom + 0.3f, top - HipHeight));
                }
                // Only used for the dash height below: the dash is shortened so it ends above this
                // level.
                float knees = cushion - 0.32f;
                var profile = new ChassisProfile
                {
                    Code = code,
                    Interior = new InteriorProfile { Glass = glass, OpenLid = lidded }
                };
                var parts = profile.Interior.Parts;

                // The seats in the vehicle's space, the driver's and the front row's z.
                int driver = -1;
                // Starts below any real z so the first seat sets it; it ends as the largest seat
                // z, the row nearest the dash.
                float frontSeatZ = float.MinValue;
                var at = new Vector3[seats.Length];
                for (int s = 0; s < seats.Length; s++)
                {
                    if (seats[s] == null)
                    {
                        continue;
                    }
                    // Seat positions go into the vehicle's space so they compare with the window
                    // band.
                    at[s] = frame.InverseTransformPoint(seats[s].transform.position);
                    if (seats[s].isDriverSeat)
                    {
                        driver = s;
                    }
                    frontSeatZ = Mathf.Max(frontSeatZ, at[s].z);
                }
                // With no seat flagged as the driver's, the first seat is treated as the driver's.
                if (driver < 0)
                {
                    driver = 0;
                }
                // Moves every seat back so the front row stays at least 0.7 behind the band's
                // front, never forward. With band front 1.2 and front seat at 0.8: 1.2 − 0.7 − 0.8
                // = −0.3, so all seats move back 0.3.
                float shift = Mathf.Min(0f, band.max.z - 0.7f - frontSeatZ);
                for (int s = 0; s < seats.Length; s++)
                {
                    at[s].z += shift;
                }
                frontSeatZ += shift;

                var driverAt = at[driver];
                float driverZ = driverAt.z;
                float dashFront = band.max.z;
                // The wheel sits in line with the driver, 0.13 below the band bottom plus any lid
                // lift, and 0.5 ahead of the driver but at least 0.18 short of the dash front.
                var wheel = new Vector3(driverAt.x, bottom - 0.13f + lift, Mathf.Min(driverZ + 0.5f, dashFront - 0.18f));
                parts.Add(new KitPart { Kind = "wheel", Position = wheel, Rotation = new Vector3(22f, 0f, 0f),
                    Size = new Vector3(0.17f, 0f, 0.3f), Color = new Color(0.12f, 0.12f, 0.13f) });
                // The gauges stand 0.08 ahead of the wheel; the dash reaches from here to the band
                // front, at least 0.08 deep.
                float gaugesZ = wheel.z + 0.08f;
                var dash = new KitPart
                {
                    Kind = "dash",
                    Position = new Vector3(band.center.x, bottom + 0.02f + lift, dashFront),
                    Size = new Vector3(Mathf.Max(0.6f, band.size.x - 0.12f),
                                       aboveLid ? 0.2f : Mathf.Clamp(bottom + 0.02f - knees - 0.3f, 0.2f, 0.45f),
                                       Mathf.Max(0.08f, dashFront - gaugesZ)),
                    Color = new Color(0.22f, 0.22f, 0.23f)
                };
                parts.Add(dash);
                // The band is kept per code for Probe, which needs it after the fit.
                _bands[code] = band;

                // Lidded cars pass their band to the shell test; the window test lets the shell
                // builder tell glass from body.
                var shell = ShellFit.Of(lv, lod0, CabinCentre(band), lidded ? (Bounds?)band : null,
                                        m => IsWindow(m, glass), out var why);
                var notes = new List<string>();
                // Parts are only judged above this line, 0.05 under the window band; corners lower
                // down are not counted.
                float belt = bottom - BeltMargin;
                if (shell == null)
                {
                    Core.Log.Warning("[Interior] " + code + ": the shell test cannot run (" + why + ") - the kit keeps its formula sizes.");
                }
                else if (FitToShell)
                {
                    // The dash first gives up depth, then height, while it sticks out of the body.
                    int before = OutsideCount(shell, dash, underside, belt);
                    // The count before fitting is kept for the log note.
                    int outside = before;
                    float frontZ = dash.Position.z;
                    float topY = dash.Position.y;
                    // First the dash gives up depth 0.02 at a time, moving its front back, until
                    // no corner is outside or the depth would drop below 0.08. A dash 0.2 deep can
                    // take at most six steps.
                    while (outside > 0 && dash.Size.z - DashStep >= 0.08f)
                    {
                        dash.Position -= new Vector3(0f, 0f, DashStep);
                        dash.Size -= new Vector3(0f, 0f, DashStep);
                        outside = OutsideCount(shell, dash, underside, belt);
                    }
                    // Then the dash is lowered in 0.02 steps up to 0.12; the 0.001 margin stops
                    // float rounding from allowing a seventh step.
                    while (outside > 0 && topY - dash.Position.y < DashMaxDrop - 0.001f)
                    {
                        dash.Position -= new Vector3(0f, DashStep, 0f);
                        outside = OutsideCount(shell, dash, underside, belt);
                    }
                    if (before > 0)
                    {
                        notes.Add("dash " + before + " corner(s) outside, front moved back "
                                  + (frontZ - dash.Position.z).ToString("F2") + ", top lowered "
                                  + (topY - dash.Position.y).ToString("F2")
                                  + (outside > 0 ? ", " + outside + " still outside" : ""));
                    }
                }

                // Read after the fit, so the gauges follow a dash that was lowered.
                float dashTop = dash.Position.y;
                // The gauge panel sits in line with the driver, 0.06 below the dash top.
                var gauges = new Vector3(driverAt.x, dashTop - 0.06f, gaugesZ);
                parts.Add(new KitPart { Kind = "gauges", Position = gauges, Size = new Vector3(0.3f, 0.1f, 0.05f),
                    Color = new Color(0.16f, 0.16f, 0.17f) });
                // The last vector is the centre of the dash top at the gauges' depth, where the
                // hazard switch is placed.
                AddInstruments(profile, gauges, wheel, new Vector3(band.center.x, dashTop, gaugesZ));

                // The front row gets single seats, every row behind it a bench across its seats.
                var placed = new bool[seats.Length];
                // Each seat is placed once: either alone in the front row or as part of one bench.
                for (int s = 0; s < seats.Length; s++)
                {
                    if (seats[s] == null || placed[s])
                    {
                        continue;
                    }
                    // Seats within 0.3 of the front row get single seats; with the front row at
                    // 0.5, a seat at z 0.25 is still front row.
                    if (at[s].z > frontSeatZ - 0.3f)
                    {
                        parts.Add(new KitPart { Kind = "seat", Position = new Vector3(at[s].x, cushion, at[s].z),
                            Size = new Vector3(0.5f, 0.62f, 0.48f) });
                        placed[s] = true;
                        continue;
                    }
                    float minX = at[s].x;
                    float maxX = at[s].x;
                    // Gathers every unplaced seat whose z is within 0.3 of this one, starting with
                    // itself, into one bench spanning their x range plus 0.55. Seats at x −0.4 and
                    // 0.4 give a bench 1.35 wide centred on 0.
                    for (int k = s; k < seats.Length; k++)
                    {
                        if (seats[k] == null || placed[k] || Mathf.Abs(at[k].z - at[s].z) > 0.3f)
                        {
                            continue;
                        }
                        minX = Mathf.Min(minX, at[k].x);
                        maxX = Mathf.Max(maxX, at[k].x);
                        placed[k] = true;
                    }
                    parts.Add(new KitPart { Kind = "bench", Position = new Vector3((minX + maxX) * 0.5f, cushion, at[s].z),
                        Size = new Vector3(maxX - minX + 0.55f, 0.62f, 0.48f) });
                }

                // Without a shell the parts keep their formula sizes and no report is written.
                if (shell != null)
                {
                    foreach (var part in parts)
                    {
                        // Only seats and benches are shortened here; the dash was fitted above.
                        if (!FitToShell || (part.Kind != "seat" && part.Kind != "bench"))
                        {
                            continue;
                        }
                        // A seat back sticking out of the body is shortened.
                        int before = OutsideCount(shell, part, underside, belt);
                        int outside = before;
                        float back = part.Size.y;
                        // The back shrinks by 0.04 a step while corners stick out, never below
                        // 0.3; from 0.62 that is at most eight steps, and the 0.001 margin lets it
                        // reach exactly 0.30 despite rounding.
                        while (outside > 0 && part.Size.y - BackStep >= BackMin - 0.001f)
                        {
                            part.Size -= new Vector3(0f, BackStep, 0f);
                            outside = OutsideCount(shell, part, underside, belt);
                        }
                        if (before > 0)
                        {
                            notes.Add(part.Kind + " at z " + part.Position.z.ToString("F2") + " " + before
                                      + " corner(s) outside, back " + back.ToString("F2") + " -> " + part.Size.y.ToString("F2")
                                      + (outside > 0 ? ", " + outside + " still outside" : ""));
                        }
                    }
                    // Every part is counted again after fitting, instruments included, to report
                    // what still reaches out of the body.
                    var still = new List<string>();
                    foreach (var part in parts)
                    {
                        int n = OutsideCount(shell, part, underside, belt);
                        if (n > 0)
                        {
                            still.Add(part.Kind + (string.IsNullOrEmpty(part.Name) ? "" : " " + part.Name) + " " + n);
                        }
                    }
                    Core.Log.Msg("[Interior] " + code + " shell test (" + why + "): "
                                 + (!FitToShell ? "fit off" : notes.Count > 0 ? string.Join("; ", notes) : "every part inside") + "."
                                 + (still.Count > 0 ? " Still outside: " + string.Join(", ", still) + "." : ""));
                    if (still.Count > 0)
                    {
                        Core.Log.Warning("[Interior] " + code + ": " + still.Count + " kit part(s) still reach out of the body.");
                    }
                }

                float feetRaised = 0f;
                // The steering profile turns the object named WheelName about its forward axis.
                profile.Steering = new SteeringProfile { Path = WheelName, Axis = Vector3.forward, Ratio = 5f, Max = 170f };
                for (int s = 0; s < seats.Length; s++)
                {
                    if (seats[s] == null)
                    {
                        continue;
                    }
                    // Each mount point is at the shared cushion height under the seat's shifted
                    // position, turned back into world space for FitSeat.
                    var mount = frame.TransformPoint(new Vector3(at[s].x, cushion, at[s].z));
                    var seat = ChassisApi.FitSeat(lv, s, mount, frame, null, HipHeight);
                    // Every seat shares the eye height worked out above; only its y is replaced.
                    seat.Eyes = new Vector3(seat.Eyes.x, eyes, seat.Eyes.z);
                    // Feet lower than 0.1 over the underside are raised, and the knee by the same
                    // amount so the leg keeps its shape; feet at 0.05 over an underside of 0 rise
                    // 0.05.
                    if (seat.Feet != null && !float.IsNaN(underside) && seat.Feet.Position.y < underside + FeetAboveUnderside)
                    {
                        float raise = underside + FeetAboveUnderside - seat.Feet.Position.y;
                        seat.Feet.Position += Vector3.up * raise;
                        seat.Feet.Knee += Vector3.up * raise;
                        feetRaised = Mathf.Max(feetRaised, raise);
                    }
                    profile.Seats.Add(seat);
                }
                // The driver's hands grip the wheel rim.
                var driverSeat = profile.Seat(driver);
                if (driverSeat != null)
                {
                    driverSeat.Hands.Mode = "wheel";
                    // The grip starts on the rim's right side, one rim radius from the wheel
                    // centre, matching the 0.17 wheel size passed to the kit part.
                    driverSeat.Hands.GripStart = wheel + Vector3.right * 0.17f;
                    driverSeat.Hands.RimRadius = 0.17f;
                    driverSeat.Hands.RimThickness = 0.048f;
                }

                // The profile counts as fitted whether or not registration succeeds.
                _fitted.Add(profile);
                // When registration does not take, the log says a JSON file wins; the code is then
                // left out of _fittedCodes, so Refit treats that code's profile as one of its own
                // and keeps it.
                bool registered = ChassisApi.Register(profile);
                if (registered)
                {
                    _fittedCodes.Add(code);
                }
                Core.Log.Msg("[Interior] fitted " + code + ": window band " + ProfileJson.F(band.min) + " .. " + ProfileJson.F(band.max)
                             + ", cushion " + cushion.ToString("F2")
                             + (cushion > formula ? " (raised " + (cushion - formula).ToString("F2") + " above the underside " + underside.ToString("F2") + ")" : "")
                             + (feetRaised > 0f ? ", feet raised " + feetRaised.ToString("F2") : "")
                             + ", driver z " + driverZ.ToString("F2")
                             + (shift < 0f ? " (moved back " + (-shift).ToString("F2") + ")" : "")
                             + (opened ? ", cabin lid cut out" : aboveLid ? ", above the cabin lid" : "")
                             + ", wheel z " + wheel.z.ToString("F2")
                             + ", dash " + (dashFront - gaugesZ).ToString("F2") + " m deep, "
                             + parts.Count + " kit part(s), " + profile.Seats.Count + " seat(s)"
                             + (registered ? "." : " - a JSON file wins."));
            }
            catch (Exception e)
            {
                // Marking the failure keeps Tick from retrying this code every half second.
                _fitFailed.Add(code);
                Core.Log.Error("[Interior] fitting " + code + " failed - it keeps the vanilla cabin: " + e);
            }
        }

        /// <summary>The centre of the window band.</summary>
        static Vector3 CabinCentre(Bounds band)
        {
            return new Vector3(band.center.x, (band.min.y + band.max.y) * 0.5f, band.center.z);
        }

        /// <summary>
        /// Tests the built interior against the car's shell and reports the kit corners outside
        /// the body above the belt line; with <paramref name="mark"/> on, marks them in the car.
        /// </summary>
        internal static string Probe(LandVehicle lv, bool mark)
        {
            // Works only on a car built in this session and fitted here, since it needs both the
            // built root and the stored window band.
            if (lv == null)
            {
                return "no car";
            }
            var code = ChassisApi.CodeOf(lv);
            var old = lv.transform.Find(MarksName);
            if (old != null)
            {
                // Destroy takes effect later in the frame, so the old markers are detached first
                // to leave the hierarchy at once and not be found by a later lookup of the same
                // name.
                old.SetParent(null, false);
                Object.Destroy(old.gameObject);
            }
            if (!_built.TryGetValue(lv.GetInstanceID(), out var built) || built.Root == null)
            {
                return code + ": no interior built";
            }
            if (!_bands.TryGetValue(code, out var band))
            {
                return code + ": not fitted in this session, no window band";
            }
            var lod0 = Lod0(lv.GetComponentInChildren<LODGroup>(true));
            var center = CabinCentre(band);
            // The window test always answers false here, unlike in FitVanilla, so no material
            // counts as glass for the shell built for the probe.
            var shell = ShellFit.Of(lv, lod0, center, LiddedCodes.Contains(code) ? (Bounds?)band : null, m => false, out var why);
            if (shell == null)
            {
                return code + ": shell test cannot run (" + why + ")";
            }
            var frame = lv.transform;
            var outside = new List<Vector3>();
            var seen = new List<string>();
            foreach (var mf in built.Root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                int from = outside.Count;
                // The matrix takes each kit mesh from its own space into the vehicle's space,
                // where the shell test works.
                shell.OutsidePoints(mf.sharedMesh, frame.worldToLocalMatrix * mf.transform.localToWorldMatrix, outside);
                // Only points above the belt line, 0.05 under the band bottom, are kept and
                // counted.
                int kept = Keep(outside, from, band.min.y - BeltMargin);
                if (kept != 0)
                {
                    seen.Add(mf.gameObject.name + " " + kept);
                    var ys = new List<string>();
                    for (int i = from; i < outside.Count; i++)
                    {
                        ys.Add(ProfileJson.F(outside[i]));
                    }
                    Core.Log.Msg("[Interior] probe " + code + " " + mf.gameObject.name
                        + " outside at " + string.Join(" ", ys));
                }
            }
            // Marks share the frame's space with the tested points: a green cube at the shell
            // centre, a red one at each outside corner.
            if (mark)
            {
                var marks = new GameObject(MarksName).transform;
                marks.SetParent(frame, false);
                Cube(marks, shell.Centre, new Color(0.1f, 0.9f, 0.2f), 0.06f);
                foreach (var p in outside)
                {
                    Cube(marks, p, new Color(1f, 0.05f, 0.05f), 0.035f);
                }
            }
            return code + ": " + why + ", " + outside.Count
                   + " kit corner(s) outside above the belt line"
                   + (seen.Count > 0 ? " - " + string.Join(", ", seen) : "")
                   + (mark ? " (red cubes)" : "");
        }

        /// <summary>Keeps only the points from <paramref name="from"/> on that lie above <paramref name="minY"/>; returns how many.</summary>
        static int Keep(List<Vector3> points, int from, float minY)
        {
            // Filters the tail of the list in place. With points a, b, c, d, from 2, and only c
            // above minY, the list becomes a, b, c and 1 is returned.
            var kept = new List<Vector3>();
            for (int i = from; i < points.Count; i++)
            {
                if (points[i].y > minY)
                {
                    kept.Add(points[i]);
                }
            }
            points.RemoveRange(from, points.Count - from);
            points.AddRange(kept);
            return kept.Count;
        }

        static void Cube(Transform parent, Vector3 at, Color c, float size)
        {
            // The marker's collider is destroyed so the cube does not collide with anything.
            var gameObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var collider = gameObject.GetComponent<Collider>();
            if (collider != null)
            {
                Object.Destroy(collider);
            }
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.localPosition = at;
            gameObject.transform.localScale = Vector3.one * size;
            // The emissive material keeps the markers visible in a dark cabin.
            gameObject.GetComponent<MeshRenderer>().sharedMaterial = Backlit(c);
        }

        /// <summary>
        /// How many of the part mesh's corners the test counts as loose: past the body, and above
        /// <paramref name="minY"/>.
        /// </summary>
        static int OutsideCount(ShellFit shell, KitPart part, float underside, float minY = float.NegativeInfinity)
        {
            // Builds a throwaway mesh for the part, with the same seat raising MeshOf applies, and
            // places it with the part's position and rotation at unit scale.
            var mesh = MeshOf(part, underside, out var at);
            if (mesh == null)
            {
                return 0;
            }
            try
            {
                var points = new List<Vector3>();
                shell.OutsidePoints(mesh,
                    Matrix4x4.TRS(at, Quaternion.Euler(part.Rotation), Vector3.one),
                    points);
                int n = 0;
                foreach (var p in points)
                {
                    if (p.y > minY)
                    {
                        n++;
                    }
                }
                return n;
            }
            finally
            {
                // The temporary mesh is destroyed even when the test throws.
                Object.Destroy(mesh);
            }
        }

        /// <summary>
        /// The vanilla cabin's instruments: two dial needles, the indicator and headlight lamps, the
        /// light and hazard switches, the indicator stalk and the horn, with their gauges and controls.
        /// </summary>
        static void AddInstruments(ChassisProfile profile, Vector3 gauges, Vector3 wheel, Vector3 stack)
        {
            // Every instrument is placed by an offset from the gauge panel, the wheel or the dash
            // stack, so they follow the fitted dash.
            var p = profile.Interior.Parts;
            var needle = new Vector3(0.004f, 0.032f, 0.002f);
            var lit = new Color(0.95f, 0.32f, 0.08f);
            p.Add(new KitPart { Kind = "needle", Name = SpeedNeedle,
                Position = gauges + new Vector3(-0.066f, -0.055f, -0.017f), Size = needle, Color = lit });
            p.Add(new KitPart { Kind = "needle", Name = RpmNeedle,
                Position = gauges + new Vector3(0.066f, -0.055f, -0.017f), Size = needle, Color = lit });

            var bulb = new Color(0.1f, 0.1f, 0.1f);
            var bulbSize = new Vector3(0.011f, 0.007f, 0.004f);
            p.Add(new KitPart { Kind = "lamp", Name = "Chassis_LampLeft",
                Position = gauges + new Vector3(-0.013f, -0.03f, -0.014f), Size = bulbSize, Color = bulb });
            p.Add(new KitPart { Kind = "lamp", Name = "Chassis_LampRight",
                Position = gauges + new Vector3(0.013f, -0.03f, -0.014f), Size = bulbSize, Color = bulb });
            p.Add(new KitPart { Kind = "lamp", Name = "Chassis_LampLights",
                Position = gauges + new Vector3(0f, -0.08f, -0.014f), Size = bulbSize, Color = bulb });
            p.Add(new KitPart { Kind = "rocker", Name = LightSwitch,
                Position = new Vector3(wheel.x - 0.25f, gauges.y - 0.05f, gauges.z - 0.008f),
                Size = new Vector3(0.022f, 0.034f, 0.014f), Color = new Color(0.13f, 0.13f, 0.14f) });
            p.Add(new KitPart { Kind = "rocker", Name = HazardSwitch,
                Position = new Vector3(stack.x, stack.y - 0.12f, stack.z - 0.09f),
                Size = new Vector3(0.042f, 0.03f, 0.014f), Color = new Color(0.9f, 0.1f, 0.06f) });
            // The indicator stalk beside the wheel, and the horn in the wheel's hub.
            var tilt = Quaternion.Euler(22, 0, 0);
            // The tilt matches the wheel's 22 degree rotation, so the stalk and horn offsets lie
            // in the wheel's plane.
            p.Add(new KitPart { Kind = "stalk", Name = IndicatorStalk,
                Position = wheel + tilt * new Vector3(-0.02f, -0.01f, 0.05f), Rotation = new Vector3(22, 0, 55),
                Size = new Vector3(0.2f, 0.012f, 0f), Color = new Color(0.1f, 0.1f, 0.11f) });
            // Build re-parents this button under the part named WheelName, so the horn turns with
            // the wheel.
            p.Add(new KitPart { Kind = "button", Name = HornButton, Parent = WheelName,
                Position = wheel + tilt * new Vector3(0, 0, -0.008f), Rotation = new Vector3(22, 0, 0),
                Size = new Vector3(0.036f, 0f, 0.01f), Color = new Color(0.12f, 0.12f, 0.13f) });

            // The speed dial's range is read at fit time: 80 in miles per hour, else 130; a change
            // of units needs a refit.
            bool mph = Instruments.Sources.Mph;
            profile.Gauges.Add(new GaugeProfile { Name = "speed", Kind = "needle", Path = SpeedNeedle,
                Source = "speed", Min = 0f, Max = mph ? 80f : 130f });
            profile.Gauges.Add(new GaugeProfile { Name = "rpm", Kind = "needle", Path = RpmNeedle,
                Source = "rpm", Min = 0f, Max = 7000f });
            var green = new Color(0.25f, 1f, 0.3f);
            profile.Gauges.Add(new GaugeProfile { Name = "indicator_left", Kind = "lamp", Path = "Chassis_LampLeft",
                Source = "indicator_left", Color = green });
            profile.Gauges.Add(new GaugeProfile { Name = "indicator_right", Kind = "lamp", Path = "Chassis_LampRight",
                Source = "indicator_right", Color = green });
            profile.Gauges.Add(new GaugeProfile { Name = "lights", Kind = "lamp", Path = "Chassis_LampLights",
                Source = "lights", Color = new Color(0.3f, 0.65f, 1f) });

            profile.Controls.Add(new ControlProfile { Name = "lights", Label = "Lights", Kind = "toggle",
                Path = LightSwitch, Action = "lights", Source = "lights", Axis = Vector3.right, Angle = 24f });
            profile.Controls.Add(new ControlProfile { Name = "hazard", Label = "Hazard lights", Kind = "toggle",
                Path = HazardSwitch, Action = "hazard", Source = "hazard", Axis = Vector3.right, Angle = 20f });
            // The indicator stalk is a three-position knob: −1, 0 and 1 with step 1, resting at 0.
            profile.Controls.Add(new ControlProfile { Name = "indicator", Label = "Indicator", Kind = "knob",
                Path = IndicatorStalk, Action = "indicator", Source = "indicator", Axis = Vector3.back, Angle = 24f,
                Min = -1f, Max = 1f, Step = 1f, Default = 0f });
            profile.Controls.Add(new ControlProfile { Name = "horn", Label = "Horn", Kind = "button",
                Path = HornButton, Action = "horn", Axis = Vector3.forward, Press = 0.006f });
        }

        static void Build(LandVehicle lv, ChassisProfile profile)
        {
            // The entry is stored before any work, so a build that fails still has an entry and
            // Tick does not retry it every pass.
            var built = new Built { V = lv };
            _built[lv.GetInstanceID()] = built;
            try
            {
                var frame = Frames.Resolve(lv.transform, profile.Frame);
                if (frame == null)
                {
                    Core.Log.Warning("[Interior] " + Registry.Name(lv)
                                     + ": frame '" + profile.Frame + "' not found - no interior.");
                    return;
                }
                var cfg = profile.Interior;
                var lod = lv.GetComponentInChildren<LODGroup>(true);

                var kits = new List<Renderer>();
                // A root left from an earlier build is detached and destroyed so two kits never
                // coexist under the frame.
                var old = frame.Find(RootName);
                if (old != null)
                {
                    old.SetParent(null, false);
                    Object.Destroy(old.gameObject);
                }
                built.Root = new GameObject(RootName);
                built.Root.transform.SetParent(frame, false);

                string how;
                float floor = float.NaN;
                float seatsRaised = 0f;
                // A code with a factory skips the kit entirely; its glass and lining still follow
                // the profile below.
                if (_factories.TryGetValue(profile.Code, out var factory))
                {
                    how = "mod interior";
                    GameObject kit = null;
                    try
                    {
                        // A failing factory is caught on its own, so the cabin still gets its
                        // glass and lining.
                        kit = factory(lv);
                    }
                    catch (Exception e)
                    {
                        Core.Log.Error("[Interior] the interior factory for '" + profile.Code + "' failed on "
                                       + Registry.Name(lv) + ": " + e);
                    }
                    if (kit != null)
                    {
                        // With worldPositionStays false the factory's object keeps its local
                        // position under the root.
                        kit.transform.SetParent(built.Root.transform, false);
                        foreach (var r in kit.GetComponentsInChildren<Renderer>(true))
                        {
                            if (r != null)
                            {
                                kits.Add(r);
                            }
                        }
                    }
                    else
                    {
                        Core.Log.Warning("[Interior] the interior factory for '" + profile.Code
                                         + "' gave nothing for " + Registry.Name(lv) + " - the cabin stays empty.");
                    }
                }
                else
                {
                    how = "kit";
                    var seq = 0;
                    var pieces = new List<KeyValuePair<KitPart, Transform>>();
                    // The underside is measured in the frame's space, where the kit pieces are
                    // placed.
                    floor = Underside(lv, frame, Lod0(lod));
                    foreach (var part in cfg.Parts)
                    {
                        var kind = (part.Kind ?? "").ToLowerInvariant();
                        if (!float.IsNaN(floor) && (kind == "seat" || kind == "bench"))
                        {
                            // Only for the log: the most any seat will be lifted by MeshOf to
                            // stand 0.05 over the underside. With the underside at 0.1 and a seat
                            // at 0.1, that is 0.05.
                            seatsRaised = Mathf.Max(seatsRaised, floor + SeatAboveUnderside - part.Position.y);
                        }
                    }
                    foreach (var part in cfg.Parts)
                    {
                        // Unnamed parts get the profile code and a running number, so their names
                        // stay unique within the kit.
                        var r = Piece(built.Root.transform, part, profile.Code + "_" + (seq++), floor);
                        if (r == null)
                        {
                            continue;
                        }
                        kits.Add(r);
                        pieces.Add(new KeyValuePair<KitPart, Transform>(part, r.transform));
                    }
                    // A part that names a parent hangs below that part of the kit.
                    foreach (var kp in pieces)
                    {
                        if (string.IsNullOrEmpty(kp.Key.Parent))
                        {
                            continue;
                        }
                        // Re-parenting waits until every piece exists, so a part may name a parent
                        // listed after it; Find by a plain name looks only at the root's direct
                        // children.
                        var host = built.Root.transform.Find(kp.Key.Parent);
                        if (host == null)
                        {
                            Core.Log.Warning("[Interior] kit part '" + kp.Key.Name + "' hangs below '"
                                             + kp.Key.Parent + "', which is not in the kit - it stays where it is.");
                        }
                        else
                        {
                            // Keeping the world position leaves the part where it was placed while
                            // making it follow its host.
                            kp.Value.SetParent(host, true);
                        }
                    }
                }

                // Cutting runs only when the profile asks for it and the window band can be read.
                int lids = 0;
                if (cfg.OpenLid && cfg.Glass != null
                                && WindowBand(lv, cfg.Glass, out var windows))
                {
                    lids = OpenShell(lv, cfg.Glass, profile.Code, windows, Lod0(lod), built);
                }
                built.Glass = cfg.Glass;
                // Glaze fills Glazed and Original, which Line walks next, so it must run first.
                var glazed = cfg.Glass != null ? Glaze(lv, cfg.Glass, built) : 0;
                var lined = cfg.Lining ? Line(lv, cfg, built, kits, lod) : 0;

                // The kit and lining twins join the first LOD so they are culled with the car.
                AddToLod(lod, kits, Registry.Name(lv));
                Parts.Forget(lv);
                Instruments.Gauges.Forget(lv);
                Instruments.Controls.Forget(lv);
                Core.Log.Msg("[Interior] " + Registry.Name(lv) + ": " + kits.Count + " " + how + " renderer(s), "
                             + glazed + " window slot(s) tinted, " + lined + " shell(s) lined"
                             + (cfg.OpenLid ? ", " + lids + " opened" : "")
                             + (float.IsNaN(floor) ? "" : ", underside y " + floor.ToString("F2"))
                             + (seatsRaised > 0f ? ", seats raised " + seatsRaised.ToString("F2") + " m into the body" : "") + ".");
            }
            catch (Exception e)
            {
                Core.Log.Error("[Interior] building the interior of " + Registry.Name(lv) + " failed: " + e);
            }
        }

        /// <summary>The lowest point of the model's own meshes, wheels left out, in the frame's space; NaN if none can be read.</summary>
        static float Underside(LandVehicle lv, Transform frame, HashSet<int> lod0)
        {
            // NaN means no mesh was read; callers then leave seats at their stated heights.
            float low = float.NaN;
            try
            {
                var wheels = new List<Transform>();
                if (lv.wheels != null)
                {
                    var en = lv.wheels.GetEnumerator();
                    while (en.MoveNext())
                    {
                        var w = en.Current;
                        if (w != null)
                        {
                            wheels.Add(w.transform);
                        }
                    }
                }
                foreach (var mr in lv.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Skips this class's own objects, anything under the kit root and, when there
                    // is a LOD group, every renderer outside its first LOD.
                    if (mr == null || mr.gameObject.name.StartsWith("Chassis_") || InKit(mr.transform)
                        || (lod0 != null && !lod0.Contains(mr.GetInstanceID())))
                    {
                        continue;
                    }
                    bool wheel = false;
                    foreach (var w in wheels)
                    {
                        // Meshes under a wheel are skipped so the tyres do not set the underside.
                        if (mr.transform.IsChildOf(w))
                        {
                            wheel = true;
                            break;
                        }
                    }
                    if (wheel)
                    {
                        continue;
                    }
                    var mf = mr.GetComponent<MeshFilter>();
                    var mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh == null)
                    {
                        continue;
                    }
                    // The corners of the mesh bounds are used, so the result can lie a little
                    // below the real surface for a rotated mesh.
                    foreach (var corner in Corners(mesh.bounds))
                    {
                        var y = frame.InverseTransformPoint(mr.transform.TransformPoint(corner)).y;
                        if (float.IsNaN(low) || y < low)
                        {
                            low = y;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Core.Log.Warning("[Interior] measuring the underside of " + Registry.Name(lv)
                                 + " failed - the seats keep their full pedestals: " + e.Message);
            }
            return low;
        }

        static bool InKit(Transform t)
        {
            // Walks up to the scene root looking for the kit root's name.
            for (; t != null; t = t.parent)
            {
                if (t.name == RootName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The mesh for a kit part in its own space; seats stand on a pedestal down to <paramref name="underside"/>.</summary>
        static Mesh MeshOf(KitPart part, float underside, out Vector3 at)
        {
            Mesh mesh;
            var kind = (part.Kind ?? "").ToLowerInvariant();
            at = part.Position;
            switch (kind)
            {
                case "seat":
                case "bench":
                    // Without a measured underside a seat keeps a full pedestal of 0.12 and a
                    // floor drop of 0.32.
                    float ped = 0.12f, floorDrop = 0.32f;
                    if (!float.IsNaN(underside))
                    {
                        // A seat is lifted to at least 0.05 over the underside, and its pedestal
                        // and floor drop shrink to fit the space left. With the underside at 0.1
                        // and the seat at 0.12: y becomes 0.15, pedestal clamps 0.04 to 0.04 and
                        // floor drop clamps −0.03 to 0.
                        at.y = Mathf.Max(at.y, underside + SeatAboveUnderside);
                        ped = Mathf.Clamp(at.y - underside - 0.01f, 0.04f, 0.12f);
                        floorDrop = Mathf.Clamp(at.y - underside - 0.08f, 0f, 0.32f);
                    }
                    mesh = KitMesh.Seat(part.Size, floorDrop, "Chassis_" + kind, ped);
                    break;
                case "dash":
                    mesh = KitMesh.Dash(part.Size, "Chassis_dash");
                    break;
                case "wheel":
                    mesh = KitMesh.Wheel(part.Size.x, part.Size.z, "Chassis_wheel");
                    break;
                case "gauges":
                    mesh = KitMesh.Gauges(part.Size, "Chassis_gauges");
                    break;
                case "needle":
                    mesh = KitMesh.Needle(part.Size, "Chassis_needle");
                    break;
                case "rocker":
                    mesh = KitMesh.Rocker(part.Size, "Chassis_rocker");
                    break;
                case "button":
                    mesh = KitMesh.Button(part.Size, "Chassis_button");
                    break;
                case "stalk":
                    mesh = KitMesh.Stalk(part.Size, "Chassis_stalk");
                    break;
                case "lamp":
                    // A lamp is a plain box centred on its position.
                    mesh = new KitMesh().Box(Vector3.zero, part.Size).Build("Chassis_lamp");
                    break;
                default:
                    Core.Log.Warning("[Interior] unknown kit part '" + part.Kind + "' - skipped.");
                    // An unknown kind yields no mesh; Piece and OutsideCount both treat that as
                    // nothing to add or test.
                    return null;
            }
            return mesh;
        }

        /// <summary>Adds one kit piece to the car and returns its renderer.</summary>
        static Renderer Piece(Transform parent, KitPart part, string name, float underside)
        {
            var kind = (part.Kind ?? "").ToLowerInvariant();
            var mesh = MeshOf(part, underside, out var at);
            if (mesh == null)
            {
                return null;
            }
            // An explicit name wins, then the wheel's fixed name, then a generated one, so
            // controls and gauges can find named parts.
            var partName = !string.IsNullOrEmpty(part.Name) ? part.Name
                         : kind == "wheel" ? WheelName : "Chassis_" + kind + "_" + name;
            var go = new GameObject(partName);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(part.Rotation);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Only the hazard switch glows; every other part is flat.
            var mat = partName == HazardSwitch ? Backlit(part.Color) : Flat(part.Color);
            // A mesh with two submeshes gets a second, accent colour for its second slot.
            if (mesh.subMeshCount > 1)
            {
                mr.sharedMaterials = new[] { mat, Flat(Accent(kind, part.Color)) };
            }
            else
            {
                mr.sharedMaterial = mat;
            }
            // Kit pieces cast no shadows.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return mr;
        }

        /// <summary>
        /// Cuts the cabin open in the shells that carry window slots and returns how many were opened.
        /// With <paramref name="built"/> null this only probes: it logs the verdicts and changes nothing.
        /// </summary>
        static int OpenShell(LandVehicle lv, GlassProfile glass, string code, Bounds band, HashSet<int> lod0, Built built)
        {
            // Only first-LOD renderers with at least one window slot are considered; lining twins
            // are skipped.
            var opened = 0;

            var frame = lv.transform;
            foreach (var mr in lv.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || mr.gameObject.name == LiningName)
                {
                    continue;
                }
                if (lod0 != null && !lod0.Contains(mr.GetInstanceID()))
                {
                    continue;
                }
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                var shared = mr.sharedMaterials;
                var windows = new bool[shared.Length];
                bool any = false;
                for (int s = 0; s < shared.Length; s++)
                {
                    // Records which slots are windows, for the cut, and whether there is any.
                    any |= windows[s] = IsWindow(shared[s], glass);
                }
                if (!any)
                {
                    continue;
                }
                // Prefers the mesh Body.Uncut gives for the filter, else the current one, so a cut
                // always starts from the uncut shell.
                var src = Chassis.Tune.Body.Uncut(mf) ?? mf.sharedMesh;
                string how;
                // The cut works in the vehicle's space with the window band and the window slot
                // mask; how carries its verdict.
                var mesh = ShellCut.Open(src, code, frame.worldToLocalMatrix * mr.transform.localToWorldMatrix,
                                         band, windows, out how);
                // In probe mode the verdict is logged and nothing on the car is changed.
                if (built == null)
                {
                    Core.Log.Msg("[Interior] " + code + " " + src.name + ": " + how + ".");
                }
                if (mesh == null)
                {
                    continue;
                }
                opened++;
                if (built != null)
                {
                    // The filter and the source mesh are stored index-matched so Remove can
                    // restore each shell.
                    built.Opened.Add(mf);
                    built.Closed.Add(src);
                    mf.sharedMesh = mesh;
                }
            }
            return opened;
        }

        /// <summary>Swaps the shells' window materials for tinted copies, remembering each renderer's original materials; returns the slots changed.</summary>
        static int Glaze(LandVehicle lv, GlassProfile glass, Built b)
        {
            var count = 0;
            var tint = Apply.TintOf(lv);
            // One material serves every window slot, in the car's current tint or the profile's
            // default.
            var mat = Glass(tint ?? glass.Tint);
            foreach (var mr in lv.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || mr.gameObject.name == LiningName)
                {
                    continue;
                }
                var shared = mr.sharedMaterials;
                Material[] replaced = null;
                for (int s = 0; s < shared.Length; s++)
                {
                    if (!IsWindow(shared[s], glass))
                    {
                        continue;
                    }
                    // The copy of the slots is made only on the first window slot, so renderers
                    // without windows are not touched.
                    if (replaced == null)
                    {
                        replaced = new Material[shared.Length];
                        for (int k = 0; k < shared.Length; k++)
                        {
                            replaced[k] = shared[k];
                        }
                    }
                    replaced[s] = mat;
                    count++;
                }
                if (replaced != null)
                {
                    // A second, untouched copy is remembered; Remove restores it, RetintVehicle
                    // and Line read it to find the window slots.
                    var clean = new Material[shared.Length];
                    for (int k = 0; k < shared.Length; k++)
                    {
                        clean[k] = shared[k];
                    }
                    b.Glazed.Add(mr);
                    b.Original.Add(clean);
                    mr.sharedMaterials = replaced;
                }
            }
            return count;
        }

        /// <summary>
        /// The lining: a twin of each glazed shell mesh of the first LOD, turned inside out, carrying
        /// the inner glass in its window slots and the lining in the rest. The twins join the
        /// renderers added to the LOD group.
        /// </summary>
        static int Line(LandVehicle lv, InteriorProfile ip, Built b, List<Renderer> lodRenderers, LODGroup lod)
        {
            int lined = 0;
            var line = Lining(ip.LiningColor);
            // With no glass profile there is no inner glass, and window slots of the twin get the
            // lining instead.
            var inside = ip.Glass != null ? Glass(Apply.TintOf(lv) ?? ip.Glass.Tint, true) : null;
            var lod0 = Lod0(lod);
            for (int i = 0; i < b.Glazed.Count; i++)
            {
                var r = b.Glazed[i];
                // && binds tighter than ||, so a null renderer is skipped, and so is one outside
                // the first LOD when there is a LOD group.
                if (r == null || lod0 != null && !lod0.Contains(r.GetInstanceID()))
                {
                    continue;
                }
                var mf = r.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                var original = b.Original[i];
                var mats = new Material[original.Length];
                var mask = new bool[original.Length];
                for (int s = 0; s < original.Length; s++)
                {
                    // The mask marks the slots that were windows originally; they get inner glass,
                    // every other slot the lining.
                    mats[s] = (mask[s] = IsWindow(original[s], ip.Glass)) ? (inside ?? line) : line;
                }
                // ShellCut.Inside returns null with a reason when it cannot reshape the shell; the
                // twin then reuses the shell's own mesh.
                var mesh = ShellCut.Inside(mf.sharedMesh, lv.transform.worldToLocalMatrix * r.transform.localToWorldMatrix,
                                           mask, out var how);
                if (mesh == null)
                {
                    Core.Log.Warning("[Interior] " + Registry.Name(lv) + ": the lining of " + mf.sharedMesh.name
                                     + " keeps its sloped side walls, which may show as bright bars inside (" + how + ").");
                }
                var twin = new GameObject(LiningName);
                // The twin is a child of the shell with an identity local transform, so it moves
                // with it and overlays it exactly.
                twin.transform.SetParent(r.transform, false);
                twin.AddComponent<MeshFilter>().sharedMesh = mesh ?? mf.sharedMesh;
                var tr = twin.AddComponent<MeshRenderer>();
                tr.sharedMaterials = mats;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                b.Linings.Add(twin);
                if (inside != null)
                {
                    // The mask is kept so RetintVehicle can swap the inner glass later.
                    b.LiningGlass.Add(new KeyValuePair<Renderer, bool[]>(tr, mask));
                }
                // The twin joins the renderers Build adds to the first LOD.
                lodRenderers.Add(tr);
                lined++;
            }
            return lined;
        }

        /// <summary>The instance ids of the renderers of the model's first LOD, or null when the car has none.</summary>
        internal static HashSet<int> Lod0(LODGroup lod)
        {
            if (lod == null)
            {
                return null;
            }
            try
            {
                var lods = lod.GetLODs();
                if (lods == null || lods.Length == 0)
                {
                    return null;
                }
                var ids = new HashSet<int>();
                // Null entries are left out; an empty set is still returned, which excludes every
                // renderer for the callers.
                foreach (var r in lods[0].renderers)
                {
                    if (r != null)
                    {
                        ids.Add(r.GetInstanceID());
                    }
                }
                return ids;
            }
            catch (Exception e)
            {
                Core.Log.Warning("[Interior] reading the LOD group failed - every shell is lined: " + e.Message);
                return null;
            }
        }

        /// <summary>Adds the renderers to the first LOD of the group, so they are culled with the car.</summary>
        static void AddToLod(LODGroup lod, List<Renderer> add, string who)
        {
            if (lod == null || add.Count == 0)
            {
                return;
            }
            try
            {
                // GetLODs returns a copy whose entries are structs, so the edited entry is written
                // back into the array and applied with SetLODs.
                var lods = lod.GetLODs();
                if (lods == null || lods.Length == 0)
                {
                    return;
                }
                var first = lods[0];
                var renderers = new List<Renderer>();
                foreach (var r in first.renderers)
                {
                    if (r != null)
                    {
                        renderers.Add(r);
                    }
                }
                renderers.AddRange(add);
                first.renderers = renderers.ToArray();
                lods[0] = first;
                lod.SetLODs(lods);
            }
            catch (Exception e)
            {
                Core.Log.Warning("[Interior] " + who + ": the kit could not join the LOD group, it stays drawn at any distance: " + e.Message);
            }
        }

        /// <summary>Removes every built interior; returns how many were removed cleanly.</summary>
        internal static int RemoveAll()
        {
            // Every entry is dropped afterwards, even those whose removal failed.
            int removed = 0;
            foreach (var b in _built.Values)
            {
                if (Remove(b))
                {
                    removed++;
                }
            }
            _built.Clear();
            Core.Log.Msg("[Interior] removed " + removed + " interior(s).");
            return removed;
        }

        /// <summary>Puts the car's materials and meshes back and destroys the interior's objects.</summary>
        static bool Remove(Built b)
        {
            // Restores in order: window materials, then cut shell meshes, then destroys the lining
            // twins, the kit root and the cached parts.
            try
            {
                for (int i = 0; i < b.Glazed.Count; i++)
                {
                    if (b.Glazed[i] != null)
                    {
                        // The remembered original array goes back as it was before glazing.
                        b.Glazed[i].sharedMaterials = b.Original[i];
                    }
                }
                for (int i = 0; i < b.Opened.Count; i++)
                {
                    if (b.Opened[i] != null)
                    {
                        b.Opened[i].sharedMesh = b.Closed[i];
                    }
                }
                foreach (var go in b.Linings)
                {
                    if (go != null)
                    {
                        Object.Destroy(go);
                    }
                }
                Instruments.Gauges.Forget(b.V);
                Instruments.Controls.Forget(b.V);
                if (b.Root != null)
                {
                    // Detached before Destroy so the root leaves the hierarchy at once and a new
                    // build cannot find it under the frame.
                    b.Root.transform.SetParent(null, false);
                    Object.Destroy(b.Root);
                }
                Parts.Forget(b.V);
                return true;
            }
            catch (Exception e)
            {
                Core.Log.Error("[Interior] removing the interior of " + Registry.Name(b.V) + " failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Drops every entry without calling Remove, so nothing on the cars is put back; fitted
        /// profiles, fitted codes, bands and factories are kept.
        /// </summary>
        internal static void Reset()
        {
            _next = 0f;
            _built.Clear();
            _fitFailed.Clear();
        }

        internal static string Describe()
        {
            return "interior " + (Enabled ? "on" : "off") + ", " + _built.Count + " car(s) built";
        }

        /// <summary>True when the material is one of the vehicle's window materials (matched by name prefix).</summary>
        static bool IsWindow(Material m, GlassProfile glass)
        {
            // Matches by name prefix without case; empty prefixes are ignored, and a null material
            // or profile is never a window.
            if (m == null || glass == null)
            {
                return false;
            }
            var name = m.name;
            foreach (var prefix in glass.Materials)
            {
                if (!string.IsNullOrEmpty(prefix) && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        static Material Lit(string key, Color color)
        {
            if (_materials.TryGetValue(key, out var m) && m != null)
            {
                return m;
            }
            // Falls back to the Standard shader when the URP Lit shader is not found.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Core.Log.Error("[Interior] URP/Lit shader not found - the kit uses the default shader.");
                shader = Shader.Find("Standard");
            }
            m = new Material(shader) { name = "Chassis_" + key };
            // Marked so the engine's sweep of unused assets does not free a cached material.
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            m.SetColor("_BaseColor", color);
            m.SetFloat("_Smoothness", 0.15f);
            m.SetFloat("_Metallic", 0f);
            _materials[key] = m;
            return m;
        }

        static Material Flat(Color c)
        {
            // Colours with the same text share one material.
            return Lit("kit_" + c, c);
        }

        /// <summary>A kit material that glows in its own colour.</summary>
        static Material Backlit(Color c)
        {
            string key = "backlit_" + c;
            if (_materials.TryGetValue(key, out var m) && m != null)
            {
                return m;
            }
            // A copy of the flat material of the same colour with emission at 0.6 of it, so the
            // switch shows in the dark.
            m = new Material(Lit("kit_" + c, c)) { name = "Chassis_" + key };
            m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * 0.6f);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            _materials[key] = m;
            return m;
        }

        /// <summary>The colour of a kit part's second submesh.</summary>
        static Color Accent(string kind, Color c)
        {
            // Gauge faces, rockers and stalks get fixed colours, the wheel and button a brighter
            // shade of their own, anything else a darker one. The wheel's 0.12 grey becomes 0.228.
            switch (kind)
            {
                case "gauges":
                    return new Color(0.78f, 0.8f, 0.74f);
                case "wheel":
                    return new Color(c.r * 1.9f, c.g * 1.9f, c.b * 1.9f);
                case "rocker":
                    return new Color(0.85f, 0.85f, 0.8f);
                case "button":
                    return new Color(c.r * 1.6f, c.g * 1.6f, c.b * 1.6f);
                case "stalk":
                    return new Color(0.5f, 0.5f, 0.52f);
                default:
                    return new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f);
            }
        }

        /// <summary>The lining material, culling its front faces so the inverted shell shows from inside.</summary>
        static Material Lining(Color c)
        {
            string key = "lining_" + c;
            if (_materials.TryGetValue(key, out var material) && material != null)
            {
                return material;
            }
            material = Lit(key, c);
            // _Cull 1 is Front in Unity's CullMode, so only the back faces draw and the inverted
            // twin reads from inside.
            material.SetFloat("_Cull", 1f);
            return material;
        }

        static Material Glass(Color tint, bool inside = false)
        {
            // Outer and inner glass of the same tint are separate cached materials.
            string key = "glass_" + tint + (inside ? "_in" : "");
            if (_materials.TryGetValue(key, out var m) && m != null)
            {
                return m;
            }
            var stock = VanillaGlass();
            if (stock != null)
            {
                // Each tint gets its own copy of the game's glass.
                m = new Material(stock) { name = "Chassis_" + key };
                m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                _materials[key] = m;
            }
            else
            {
                // Without the stock glass, a transparent Lit material alpha-blended in the
                // transparent queue stands in for it.
                m = Lit(key, tint);
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", 0f);
                m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetFloat("_ZWrite", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.SetOverrideTag("RenderType", "Transparent");
                m.renderQueue = 3000;
            }
            // The glass casts no shadow.
            m.SetShaderPassEnabled("ShadowCaster", false);
            // Tune applies the current glass settings to the new material.
            Tune(m, tint, inside);
            if (inside)
            {
                // Inner glass culls front faces like the lining, showing only from inside the
                // cabin.
                m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Front);
            }
            return m;
        }

        /// <summary>(Re)writes a glass material's properties from the current settings; the inner glass takes a share of the alpha.</summary>
        static void Tune(Material m, Color tint, bool inside)
        {
            // Inner glass keeps a share of the tint's alpha: 0.6 × 0.3 gives 0.18.
            if (inside)
            {
                tint.a *= GlassInside;
            }
            m.SetColor("_BaseColor", tint);
            // Inner glass is half as smooth as the outer.
            m.SetFloat("_Smoothness", inside ? GlassSmoothness * 0.5f : GlassSmoothness);
            m.SetFloat("_Metallic", GlassMetallic);
            m.SetFloat("_Blend", GlassPremultiply ? 1f : 0f);
            m.SetFloat("_SrcBlend", GlassPremultiply ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (GlassPremultiply)
            {
                m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            else
            {
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            m.SetFloat("_EnvironmentReflections", 1f);
            m.SetFloat("_SpecularHighlights", 1f);
            m.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            m.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            // Only outer glass writes depth, and only while GlassDepth is above zero.
            bool write = !inside && GlassDepth > 0;
            m.renderQueue = 3000;
            m.SetFloat("_ZWrite", write ? 1f : 0f);
        }

        /// <summary>The game's own glass material, looked up once; null when it is not loaded.</summary>
        static Material VanillaGlass()
        {
            // Later calls return the cached material without searching.
            if (_vanillaGlass != null)
            {
                return _vanillaGlass;
            }
            if (_vanillaGlassSought)
            {
                return null;
            }
            _vanillaGlassSought = true;
            try
            {
                // Takes the first loaded material with exactly the expected name.
                foreach (var r in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (r != null && r.name == VanillaGlassName)
                    {
                        _vanillaGlass = r;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Core.Log.Warning("[Interior] looking for the vanilla glass failed: " + e.Message);
            }
            if (_vanillaGlass != null)
            {
                Core.Log.Msg("[Interior] tinted glass copies '" + VanillaGlassName + "' (" + _vanillaGlass.shader.name + ").");
            }
            else
            {
                Core.Log.Warning("[Interior] '" + VanillaGlassName + "' is not loaded - the tinted glass is a transparent URP/Lit of its own.");
            }
            return _vanillaGlass;
        }

        /// <summary>
        /// Sets the glass settings and rewrites every glass material with them; a null tint keeps each
        /// material's own. Returns how many materials were rewritten.
        /// </summary>
        internal static int Retint(Color? tint, float smoothness, float metallic, bool premultiply, float inside)
        {
            // The old inside share is kept to undo its scaling on the stored inner colours.
            float oldInside = GlassInside;
            GlassSmoothness = smoothness;
            GlassMetallic = metallic;
            GlassPremultiply = premultiply;
            GlassInside = inside;
            int count = 0;
            foreach (var kv in _materials)
            {
                if (!kv.Key.StartsWith("glass_") || kv.Value == null)
                {
                    continue;
                }
                bool isInside = kv.Key.EndsWith("_in");
                var color = tint ?? kv.Value.GetColor("_BaseColor");
                // With no new tint, a stored inner alpha is divided by the old share before Tune
                // applies the new one: 0.18 / 0.3 = 0.6, then 0.6 × new share.
                if (!tint.HasValue && isInside && oldInside > 0f)
                {
                    color.a /= oldInside;
                }
                Tune(kv.Value, color, isInside);
                count++;
            }
            return count;
        }

        static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Yields all eight corners of the box.
            var mn = b.min;
            var mx = b.max;
            yield return new Vector3(mn.x, mn.y, mn.z);
            yield return new Vector3(mx.x, mn.y, mn.z);
            yield return new Vector3(mn.x, mx.y, mn.z);
            yield return new Vector3(mx.x, mx.y, mn.z);
            yield return new Vector3(mn.x, mn.y, mx.z);
            yield return new Vector3(mx.x, mn.y, mx.z);
            yield return new Vector3(mn.x, mx.y, mx.z);
            yield return new Vector3(mx.x, mx.y, mx.z);
        }

        internal static readonly HashSet<string> VanillaCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "hotbox", "cheetah", "dinkler", "hounddog", "shitbox",
              "shitbox_police", "bruiser", "bruiser_police", "veeper" };

        /// <summary>The models whose cabin sits under a lid of the shell.</summary>
        static readonly HashSet<string> LiddedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "cheetah", "shitbox", "shitbox_police" };

        /// <summary>How far above the underside the vanilla fit puts the seat cushion at least.</summary>
        internal static float CushionAboveUnderside = -0.08f;

        /// <summary>Whether the vanilla fit moves the dash and shortens seat backs that stick out of the body.</summary>
        internal static bool FitToShell = true;

        /// <summary>
        /// Built interiors keyed by the vehicle's instance id.
        /// </summary>
        static readonly Dictionary<int, Built> _built = new Dictionary<int, Built>();

        static readonly Dictionary<string, Func<LandVehicle, GameObject>> _factories =
            new Dictionary<string, Func<LandVehicle, GameObject>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Profiles this class fitted, whether or not their registration succeeded; IsFitted reads
        /// it.
        /// </summary>
        static readonly HashSet<ChassisProfile> _fitted = new HashSet<ChassisProfile>();

        /// <summary>
        /// Codes whose fitted profile was registered; Refit only replaces profiles for these.
        /// </summary>
        static readonly HashSet<string> _fittedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static readonly Dictionary<string, Bounds> _bands = new Dictionary<string, Bounds>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Glass settings read by Tune; Retint changes them and rewrites every glass material.
        /// </summary>
        internal static float GlassSmoothness = 0.97f;
        internal static float GlassMetallic = 0.6f;
        internal static float GlassInside = 0.3f;
        internal static bool GlassPremultiply = true;
        /// <summary>
        /// Only whether this is above zero matters: outer glass writes depth while it is.
        /// </summary>
        internal static int GlassDepth = 1;

        /// <summary>
        /// What one build changed on a car, kept so Remove can restore it and RetintVehicle can
        /// swap glass.
        /// </summary>
        sealed class Built
        {
            public LandVehicle V;
            public GameObject Root;
            public GlassProfile Glass;
            /// <summary>
            /// Renderers whose window slots were swapped, index-matched with Original.
            /// </summary>
            public readonly List<Renderer> Glazed = new List<Renderer>();
            public readonly List<Material[]> Original = new List<Material[]>();
            /// <summary>
            /// The lining twins, destroyed by Remove.
            /// </summary>
            public readonly List<GameObject> Linings = new List<GameObject>();
            public readonly List<KeyValuePair<Renderer, bool[]>> LiningGlass = new List<KeyValuePair<Renderer, bool[]>>();
            /// <summary>The mesh filters whose shell was cut open.</summary>
            public readonly List<MeshFilter> Opened = new List<MeshFilter>();
            /// <summary>Their uncut meshes, index-matched to <see cref="Opened"/>.</summary>
            public readonly List<Mesh> Closed = new List<Mesh>();
        }
    }
}
