using System;
using System.Collections.Generic;
using System.IO;
using Chassis.Instruments;
using Chassis.Tune;
using Chassis.Seating;
using Chassis.Vehicles;
using Chassis.Net;
using Chassis.Interior;
using WelteNia.Compat;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace Chassis.Api;

/// <summary>
/// The door through Chassis for other mods: vehicle profiles, fitted seats, cab
/// interiors, dash instruments and controls, key hints, pushing, tuning and paint,
/// indicators, opening parts and ownership, with the events to notice changes.
///
/// If no mod ever touches this class nothing changes: the profiles in
/// UserData/Chassis keep working on their own.
/// </summary>
public static class ChassisApi
{
    /// <summary>Fires when a vehicle's profile has been changed or (re)registered. The argument is the profile's vehicle code.</summary>
    public static event Action<string> Changed;

    /// <summary>Where the profile files live: UserData/Chassis.</summary>
    public static string Folder => Path.Combine(MelonEnvironment.UserDataDirectory, "Chassis");

    /// <summary>The profile saved for a vehicle code, or null. Never creates one.</summary>
    public static ChassisProfile Get(string vehicleCode)
    {
        // The first call of anything that reads profiles loads them. Configure then runs a mod's
        // SetInterior callback on this profile object the first time it is handed out.
        EnsureLoaded();
        if (string.IsNullOrEmpty(vehicleCode)) return null;
        // An unknown code gives null. A placeholder profile is never made here.
        return _profiles.TryGetValue(vehicleCode, out var p) ? Configure(p) : null;
    }

    /// <summary>Every vehicle code a profile exists for.</summary>
    public static IEnumerable<string> Codes
    {
        get
        {
            EnsureLoaded();
            // This is a copy, so a caller may Register or Reload while it loops over the list.
            return new List<string>(_profiles.Keys);
        }
    }

    // Where Register's copies live: vehicle code -> the profile a mod made up. Kept
    // apart from the profiles the player's own files supplied so a re-read puts them
    // back before the files override them.
    private static readonly Dictionary<string, ChassisProfile> _fromCode = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Add a vehicle from another mod: the profile is made up in code, no file appears.</summary>
    /// <returns>
    /// True when the profile is in play. False when a file in Folder already has
    /// the same code - that is what the player saved, so it stays the one Chassis
    /// reads and the mod's copy is kept to come back to on a re-read without the file.
    /// Throws when the profile is missing or has no code.
    /// </returns>
    public static bool Register(ChassisProfile profile)
    {
        if (profile == null || string.IsNullOrEmpty(profile.Code))
            throw new ArgumentException("a profile needs a vehicle code");

        // Load first, so _fromFile already knows the player's files before the override check
        // below.
        EnsureLoaded();
        // The mod's copy is stored even when a file wins. EnsureLoaded lays _fromCode down first
        // on every re-read, so this copy comes back if the file is later deleted.
        _fromCode[profile.Code] = profile;

        // A file with the same code always wins. The file's profile stays in _profiles, and no
        // Changed event fires for the mod's copy.
        if (_fromFile.Contains(profile.Code))
        {
            Core.Log.Msg($"[Profiles] '{profile.Code}' registered by a mod, but UserData/Chassis/{profile.Code}.json overrides it.");
            return false;
        }

        // A later Register with the same code replaces this one, and Changed fires again.
        _profiles[profile.Code] = profile;
        Core.Log.Msg($"[Profiles] '{profile.Code}' registered from code, {profile.Seats.Count} seat(s).");
        Raise(profile.Code);
        return true;
    }

    /// <summary>
    /// Write the profile out so the player can edit it. Returns the file path.
    /// </summary>
    public static string Save(string vehicleCode)
    {
        // Get, not _profiles, so a SetInterior configure has already run on what gets written out.
        var p = Get(vehicleCode);
        if (p == null)
            throw new ArgumentException($"no profile for '{vehicleCode}'");

        // UserData/Chassis may not exist yet on a first save.
        Directory.CreateDirectory(Folder);
        // The file is named after the code, which is the name Register's log message points the
        // player at.
        var path = Path.Combine(Folder, $"{p.Code}.json");
        File.WriteAllText(path, JsonConvert.SerializeObject(p, ProfileJson.Settings));
        // From now on the saved file counts as the player's. A later Register of this code only
        // stores its copy and returns false.
        _fromFile.Add(p.Code);
        Core.Log.Msg($"[Profiles] wrote {path}.");
        return path;
    }

    /// <summary>Tell Chassis a profile changed so it rebuilds.</summary>
    public static void NotifyChanged(string vehicleCode) => Raise(vehicleCode);

    /// <summary>Re-read the profile files. Returns how many profiles are loaded.</summary>
    public static int Reload()
    {
        // Clearing _loaded and both maps lets EnsureLoaded rebuild from scratch: the mod copies
        // first, then the files on top. A profile whose file was removed falls back to its
        // registered copy, if one exists, or disappears.
        _loaded = false;
        _profiles.Clear();
        _fromFile.Clear();
        EnsureLoaded();
        // Every loaded code is announced, because any profile may have been replaced by a new
        // object.
        // Read from a copy, as a handler may register a profile while the codes are announced.
        foreach (var code in new List<string>(_profiles.Keys)) Raise(code);
        return _profiles.Count;
    }

    /// <summary>
    /// Set once by EnsureLoaded and cleared only by Reload.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// Codes compare without case, so "Van" and "van" are one profile.
    /// </summary>
    private static readonly Dictionary<string, ChassisProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The codes whose profile came from, or was written to, a file in Folder.
    /// </summary>
    private static readonly HashSet<string> _fromFile = new(StringComparer.OrdinalIgnoreCase);

    // Loads once: the profiles mods registered first, then every file in Folder on top.
    private static void EnsureLoaded()
    {
        // Loading happens once. Later file edits need Reload.
        if (_loaded) return;
        // Set before the work so a call back into the API during loading does not start a second
        // load. A missing folder or unreadable files still count as loaded.
        _loaded = true;

        // Mod profiles go in first so a file of the same code below overwrites them.
        foreach (var pair in _fromCode) _profiles[pair.Key] = pair.Value;

        // Without the folder only the registered profiles are in play.
        if (!Directory.Exists(Folder)) return;

        // Two files with the same code: the one enumerated last wins. The enumeration order is
        // whatever the file system gives.
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            try
            {
                // One broken file is logged and skipped. The other files still load.
                var p = JsonConvert.DeserializeObject<ChassisProfile>(File.ReadAllText(file), ProfileJson.Settings);
                if (p == null || string.IsNullOrEmpty(p.Code))
                {
                    Core.Log.Warning($"[Profiles] {Path.GetFileName(file)} has no vehicle code, skipped.");
                    continue;
                }

                // This replaces a registered profile of the same code, as the Register docs
                // describe.
                _profiles[p.Code] = p;
                _fromFile.Add(p.Code);
                Core.Log.Msg($"[Profiles] loaded '{p.Code}' from {Path.GetFileName(file)}, {p.Seats.Count} seat(s).");
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Profiles] {Path.GetFileName(file)} could not be read, the built-in values stay: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Handler exceptions are logged so a failing subscriber cannot break Register, Save or Reload.
    /// </summary>
    private static void Raise(string code)
    {
        if (Changed == null) return;
        try { Changed.Invoke(code); }
        catch (Exception e) { Core.Log.Error($"[Profiles] a Changed handler failed for '{code}': {e}"); }
    }

    /// <summary>
    /// Hip height the fit assumes above the seat surface, metres.
    /// </summary>
    private const float SitHipLift = 0.825f;

    /// <summary>
    /// Build a SeatProfile for one of the vehicle's own seats, from where that seat
    /// is and the player's frame the positions are stored in.
    /// </summary>
    /// <param name="vehicle">The car. Its transform is the tilt reference - a slope tilts the pose and the eyes with the body.</param>
    /// <param name="seatIndex">Which index in <see cref="LandVehicle.Seats"/>.</param>
    /// <param name="frame">The player's frame. Positions are stored in it.</param>
    /// <param name="steeringPivot">An optional pivot for hands on a rotating wheel. Leave null for fixed hands.</param>
    /// <param name="hipHeight">The hip height above the seat point, metres.</param>
    /// <exception cref="ArgumentNullException">A null vehicle or frame.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The vehicle has no seat at that index.</exception>
    public static SeatProfile FitSeat(LandVehicle vehicle, int seatIndex, Transform frame,
        Transform steeringPivot = null, float hipHeight = 0.15f)
    {
        // The overloads check the same arguments, so a direct call of the point overload fails the
        // same way.
        if (vehicle == null) throw new ArgumentNullException(nameof(vehicle));
        if (frame == null) throw new ArgumentNullException(nameof(frame));

        var seats = vehicle.Seats;
        // A null seat array, a negative or too-large index, and a destroyed seat slot all give the
        // same out-of-range exception.
        if (seats == null || seatIndex < 0 || seatIndex >= seats.Length || seats[seatIndex] == null)
            throw new ArgumentOutOfRangeException(nameof(seatIndex), $"{vehicle.name} has no seat {seatIndex}");

        // The built-in seat's world position becomes the seat point. The rest of the fit is shared
        // with the point overload.
        return FitSeat(vehicle, seatIndex, seats[seatIndex].transform.position, frame, steeringPivot, hipHeight);
    }

    /// <summary>
    /// Build a SeatProfile for a seat at a point the vehicle does not own as a
    /// <see cref="VehicleSeat"/>. The point stands in for what
    /// <see cref="FitSeat(LandVehicle,int,Transform,Transform,float)"/> reads off a built-in seat.
    /// </summary>
    /// <param name="vehicle">The car that drives, the tilt reference.</param>
    /// <param name="seatIndex">Which seat the fitted profile takes - 0 is the driver's.</param>
    /// <param name="seatPoint">Where the seated point is, world space.</param>
    /// <param name="frame">The player's frame, as in the other overload.</param>
    /// <param name="steeringPivot">An explicit pivot for hands on a rotating wheel, or null.</param>
    /// <param name="hipHeight">The hip height above the seat point, metres.</param>
    /// <exception cref="ArgumentNullException">A null vehicle or frame.</exception>
    public static SeatProfile FitSeat(LandVehicle vehicle, int seatIndex, Vector3 seatPoint,
        Transform frame, Transform steeringPivot = null, float hipHeight = 0.15f)
    {
        if (vehicle == null) throw new ArgumentNullException(nameof(vehicle));
        if (frame == null) throw new ArgumentNullException(nameof(frame));

        // The car's axes, not the world's, place every point, so a car parked on a slope gets a
        // pose tilted with it.
        var vehicleT = vehicle.transform;
        var b = seatPoint;
        var up = vehicleT.up;
        var fwd = vehicleT.forward;
        var right = vehicleT.right;
        // The car's forward, in the frame's local axes.
        var frameFwd = frame.InverseTransformDirection(fwd);
        // This is the heading of the car's forward in the frame's x-z plane: 0 degrees along the
        // frame's +z, 90 along +x. A pitch of the car alone does not change it.
        float yaw = Mathf.Atan2(frameFwd.x, frameFwd.z) * Mathf.Rad2Deg;

        // Every point below is computed in world space and then stored relative to the frame.
        Vector3 R(Vector3 world) => frame.InverseTransformPoint(world);

        // Worked numbers with the default hipHeight 0.15: the root sits 0.15 - 0.825 = 0.675 m
        // below the seat point and 0.05 m back. The eyes sit 0.15 + 0.62 = 0.77 m above it. The
        // feet sit 0.75 m forward and 0.30 m down, 0.15 m to the right. A yaw of 12.34 degrees is
        // stored as 12.3, because it is rounded to a tenth.
        var seat = new SeatProfile
        {
            Index = seatIndex,
            // The seat surface below the hips and a step back.
            Root = R(b + up * (hipHeight - SitHipLift) - fwd * 0.05f),
            Yaw = Mathf.Round(yaw * 10f) / 10f,
            // The eyes about 0.62 m above the hips.
            Eyes = R(b + up * (hipHeight + 0.62f)),
            Pose = "Sitting",
            // Hands with nothing to hold keep a fixed grip.
            Hands = new HandProfile
            {
                Mode = steeringPivot != null ? "wheel" : "fixed",
                GripStart = steeringPivot != null
                    ? R(steeringPivot.position + right * 0.17f)
                    : R(b + right * 0.15f + up * (hipHeight + 0.05f) + fwd * 0.30f),
                Elbow = R(b + right * 0.35f + up * (hipHeight + 0.10f) + fwd * 0.10f),
                RotationWeight = 0f,
            },
            // Feet resting a step forward and down with the toes up.
            Feet = new FootProfile
            {
                Position = R(b + fwd * 0.75f + up * (hipHeight - 0.45f) + right * 0.15f),
                Rotation = new Vector3(-75f, 180f, 0f),
                RotationWeight = 0.8f,
                Knee = R(b + fwd * 0.5f + up * (hipHeight + 0.10f) + right * 0.15f),
            },
        };

        // A steering wheel gets its rim measured so the hands grip its outside.
        if (steeringPivot != null)
            seat.Hands.RimRadius = RimRadiusOf(steeringPivot, seat.Hands.RimThickness);

        // The log shows every fitted value so a player can copy them into a profile file.
        Core.Log.Msg($"[Profiles] fitted seat {seatIndex} of {vehicle.name}: root {ProfileJson.F(seat.Root)} yaw {seat.Yaw:F0} eyes {ProfileJson.F(seat.Eyes)}, hands {seat.Hands.Mode} at {ProfileJson.F(seat.Hands.GripStart)}, rim radius {seat.Hands.RimRadius:F3}.");
        return seat;
    }

    /// <summary>
    /// How far out the wheel's rim runs: half the larger extent across the wheel's
    /// face, less half the rim thickness. Measured from the meshes under the pivot,
    /// at the pivot's world scale; 0 when nothing wheel-sized is found.
    /// </summary>
    private static float RimRadiusOf(Transform pivot, float thickness)
    {
        // Set when any mesh corner was measured. It tells "nothing found" apart from a real
        // zero-size box.
        bool any = false;
        // The infinities make the first corner seen become both the minimum and the maximum.
        Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
        // The true argument takes inactive children as well, so a hidden wheel model is still
        // measured.
        foreach (var mf in pivot.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = mf.sharedMesh;
            if (mesh == null || mesh.name.StartsWith("Combined Mesh")) continue; // the vehicle's own wrong-size meshes

            var b = mesh.bounds;
            // Bits 0, 1 and 2 of i pick the -x/+x, -y/+y and -z/+z side, so the eight values of i
            // are the eight box corners.
            for (int i = 0; i < 8; i++)
            {
                var corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Each corner goes from its mesh's local space through world space into the
                // pivot's local space, so meshes on child objects with their own offsets and
                // scales line up in one box.
                var p = pivot.InverseTransformPoint(mf.transform.TransformPoint(corner));
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
                any = true;
            }
        }

        // There were no meshes, or every mesh was skipped. In both cases RimRadius stays 0.
        if (!any)
        {
            Core.Log.Warning($"[Profiles] no mesh under the steering pivot {pivot.name}, the rim radius stays 0 and the hands keep the plain grip; set it with 'profile set rimradius'.");
            return 0f;
        }

        // The box is in the pivot's local units. Scaling by lossyScale turns it into metres, which
        // is what the 0.2 to 0.8 range below checks.
        var size = Vector3.Scale(hi - lo, pivot.lossyScale);
        // The two axes that span the wheel's face: the thinnest axis is the hub's depth.
        float ax = Mathf.Abs(size.x), ay = Mathf.Abs(size.y), az = Mathf.Abs(size.z);
        // Find the thinnest axis and take the larger of the other two. Example: a size of (0.38,
        // 0.05, 0.38) has y thinnest, so breadth is max(0.38, 0.38) = 0.38.
        float breadth = ax <= ay && ax <= az ? Mathf.Max(ay, az) : ay <= az ? Mathf.Max(ax, az) : Mathf.Max(ax, ay);
        // Anything outside 0.2 to 0.8 m across is taken as not a steering wheel, such as a dash
        // part parented to the pivot, and gives 0.
        if (breadth < 0.2f || breadth > 0.8f)
        {
            Core.Log.Warning($"[Profiles] steering wheel {pivot.name} measures {ProfileJson.F(size)} m, no wheel size; the rim radius stays 0 and the hands keep the plain grip.");
            return 0f;
        }

        // Example: a breadth of 0.38 and a thickness of 0.03 give 0.19 - 0.015 = 0.175 m. The Max
        // keeps a thickness wider than the wheel from making the radius negative.
        float radius = Mathf.Max(0f, breadth * 0.5f - thickness * 0.5f);
        Core.Log.Msg($"[Profiles] steering wheel {pivot.name} measures {ProfileJson.F(size)} m, rim radius {radius:F3} m.");
        return radius;
    }

    // ----- first-person view --------------------------------------------------

    /// <summary>True while the first-person view is on.</summary>
    public static bool FirstPersonActive => FirstPersonView.Active;

    /// <summary>
    /// The key Chassis uses for the first-person view - what a HUD reads to label
    /// its own view hint.
    /// </summary>
    public static KeyCode FirstPersonKey => FirstPersonView.Key;

    /// <summary>
    /// Called while the first-person view goes on (true) and off (false), so a HUD a
    /// mod draws can leave the screen and put it back.
    /// A throwing handler is logged, not swallowed silently.
    /// </summary>
    public static event Action<bool> FirstPersonChanged;

    /// <summary>
    /// A failing handler is logged and does not reach the view code that raised the event.
    /// </summary>
    internal static void RaiseFirstPerson(bool on)
    {
        if (FirstPersonChanged == null) return;
        try { FirstPersonChanged.Invoke(on); }
        catch (Exception e) { Core.Log.Error($"[View] a FirstPersonChanged handler failed: {e}"); }
    }

    /// <summary>
    /// Give a vehicle code its own cab. <paramref name="build"/> makes the model for a
    /// LandVehicle of that code; the cab is rebuilt at once wherever the code is held.
    /// </summary>
    /// <remarks>
    /// <paramref name="configure"/> is the way for <i>another</i> mod to set that
    /// profile's instruments and controls - Chassis runs it on the profile the next
    /// time the profile is read, once per profile object. It must be deterministic:
    /// the same call every time. A profile the player's own .json files supplied is
    /// edited, not replaced.
    /// </remarks>
    /// <param name="code">The vehicle code that shows up on the car - its <c>vehicleCode</c>.</param>
    /// <param name="build">Builds the model for the LandVehicle.</param>
    /// <param name="configure">Optional: sets the instruments and controls on the profile.</param>
    /// <exception cref="ArgumentException"><paramref name="code"/> is null or empty.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="build"/> is null.</exception>
    public static void SetInterior(string code, Func<LandVehicle, GameObject> build,
        Action<ChassisProfile> configure = null)
    {
        // An empty code would match no vehicle, so it is refused before anything is stored.
        if (string.IsNullOrEmpty(code)) throw new ArgumentException("an interior needs a profile code");
        if (build == null) throw new ArgumentNullException(nameof(build));

        // The factory is stored before the rebuild below, so that rebuild already uses it.
        BaseInterior.SetFactory(code, build);
        lock (_configure)
        {
            // A null configure is stored as a no-op rather than left out. The code then still
            // counts as set, so Configure still clears a fitted profile's gauges and controls.
            _configure[code] = configure ?? (_ => { });
            // Dropping the tags for this code makes the next Get run the new callback, even on a
            // profile object that ran an earlier one.
            _configuredProfiles.RemoveWhere(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        // Order matters here. The configure runs before the rebuild, so the rebuilt cab reads the
        // new instruments.
        var existing = Get(code); // runs the configure now if a profile exists
        Core.Log.Msg($"[Interior] '{code}' gets an interior from a mod" +
            (configure != null ? " and a profile change" : "") +
            (existing == null ? "; no profile for it yet" : "") + ".");
        // The rebuild runs even without a profile, so cars already holding this code change at
        // once.
        BaseInterior.Rebuild(code); // now, in case something holds the code
        NotifyChanged(code);
    }

    /// <summary>
    /// Take a code's interior away again - the stock one comes back. Rebuilds at once
    /// where the code is held. Returns false if none was set.
    /// </summary>
    /// <param name="code">The code whose interior to remove.</param>
    public static bool RemoveInterior(string code)
    {
        // Only the factory decides the return value. A configure left without a factory is removed
        // all the same.
        bool had = BaseInterior.RemoveFactory(code);
        // A null code becomes "", because Dictionary.Remove throws on a null key.
        lock (_configure) _configure.Remove(code ?? string.Empty);
        // Nothing is rebuilt when no interior was set, so a stray call does not disturb cars. A
        // fitted stock code is fitted again, since the configure emptied its gauges and controls.
        if (had && BaseInterior.IsFitted(Get(code))) BaseInterior.Refit(code);
        else if (had) BaseInterior.Rebuild(code);
        return had;
    }

    // ----- instruments ---------------------------------------------------------

    // code -> the way another mod sets that profile (see SetInterior). Guarded by
    // _configure; _configuredProfiles tags each profile object already given one, so the
    // configure call runs once per (re)registered profile and not on every touch.
    private static readonly Dictionary<string, Action<ChassisProfile>> _configure = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The profile objects the current callback of their code has already run on. SetInterior drops
    /// a code's entries when it sets a new callback.
    /// </summary>
    private static readonly HashSet<ChassisProfile> _configuredProfiles = new();

    /// <summary>
    /// Returns the profile after running that code's SetInterior configure, once, on
    /// the one object then cached. A profile with nothing registered is returned unchanged.
    /// </summary>
    private static ChassisProfile Configure(ChassisProfile p)
    {
        // fn is read under the lock but called outside it, so mod code never runs while _configure
        // is held.
        Action<ChassisProfile> fn;
        lock (_configure)
        {
            // When nothing is registered, the common case, this returns without a dictionary
            // lookup.
            if (_configure.Count == 0 || _configuredProfiles.Contains(p) ||
                !_configure.TryGetValue(p.Code, out fn)) return p; // nothing set, or already done
            // The tag goes on before the callback runs. A callback that throws is not retried on
            // the next Get, and a callback that calls Get on its own code gets the profile back
            // without running again.
            _configuredProfiles.Add(p);
        }

        try
        {
            // A profile whose interior was already fitted starts clean, so the mod's
            // instruments and controls are the only ones.
            if (BaseInterior.IsFitted(p))
            {
                // These are cleared only when the interior was already fitted. A profile not yet
                // fitted keeps what its file defined, and the callback adds to it.
                p.Gauges.Clear();
                p.Controls.Clear();
                p.Steering = null;
            }

            // This runs on the cached object, so the change is seen by every later Get of the code
            // until Reload brings in new objects.
            fn(p); // add the instruments and controls
            Core.Log.Msg($"[Interior] '{p.Code}' profile changed by the mod that set its interior" +
                $": {p.Gauges.Count} gauge(s), {p.Controls.Count} switch(es).");
        }
        catch (Exception e) { Core.Log.Error($"[Interior] the configure callback for '{p.Code}' failed, the profile may be half changed: {e}"); }
        // The profile is returned even when the callback threw, in whatever state the callback
        // left it.
        return p;
    }

    /// <summary>Every source name a gauge may use - the built-in ones and every mod's added here.</summary>
    public static IEnumerable<string> GaugeSources
    {
        get
        {
            // A fresh list, so the caller can keep it while sources are added or removed.
            var names = new List<string>();
            foreach (var def in Sources.All) names.Add(def.Name);
            return names;
        }
    }

    /// <summary>
    /// Add a signal of another mod's to the gauges' source list, named with a mod prefix
    /// (<c>mymod.throttle</c>) so two mods cannot clash. The reader is given the vehicle.
    /// </summary>
    /// <param name="name">The prefixed source name a gauge names in its JSON, e.g. <c>mymod.throttle</c>.</param>
    /// <param name="read">The reader, called with the vehicle.</param>
    public static void RegisterGaugeSource(string name, Func<LandVehicle, float> read) =>
        Sources.Register(name, read);

    /// <summary>Remove a gauge source again. Returns false if none had that name.</summary>
    /// <param name="name">The prefixed source name; false when none had that name.</param>
    public static bool RemoveGaugeSource(string name) => Sources.Remove(name);

    /// <summary>
    /// Read one gauge source by name - a built-in one such as kph, mph, rpm, gear or
    /// fuel, or a mod's own source.
    /// </summary>
    /// <param name="vehicle">The vehicle to read.</param>
    /// <param name="source">A built-in source name or a prefixed mod source.</param>
    public static GaugeReading ReadGauge(LandVehicle vehicle, string source) =>
        Sources.Read(vehicle, source);

    /// <summary>
    /// Everything about the drive in one reading: the speed, the rpm, the gear and the fuel.
    /// </summary>
    /// <param name="vehicle">The drive to read.</param>
    /// <exception cref="ArgumentNullException"><paramref name="vehicle"/> is null.</exception>
    public static VehicleTelemetry Telemetry(LandVehicle vehicle)
    {
        // The reading is built at this moment from the vehicle.
        if (vehicle == null) throw new ArgumentNullException(nameof(vehicle));
        return new VehicleTelemetry(vehicle);
    }

    /// <summary>
    /// Whether the miles setting is on. This is the same setting Chassis's own dashes
    /// follow, exposed so a build's readouts can too.
    /// </summary>
    public static bool UsesMph => Sources.Mph;

    /// <summary>
    /// Ask for the vehicle's trip distance to be reset.
    /// </summary>
    public static void ResetTrip(LandVehicle vehicle) => Controls.RequestTripReset(vehicle);

    /// <summary>
    /// Give a switch action a handler. Use the action name qualified by its build
    /// ('build.action') so two builds cannot clash. Replaces any earlier handler for the name.
    /// </summary>
    /// <param name="action">The action name a switch names - qualified by its build, e.g. 'mymod.action'.</param>
    /// <param name="handler">Runs with the use of the switch.</param>
    public static void RegisterControlAction(string action, Action<ControlUse> handler) =>
        Controls.RegisterAction(action, handler);

    /// <summary>Remove a handler again. Returns false if that action had none.</summary>
    /// <param name="action">The action's name.</param>
    public static bool RemoveControlAction(string action) => Controls.RemoveAction(action);

    /// <summary>
    /// How a control reads right now: an axis control's normalised position in
    /// 0..1, a step control's integer (possibly negative), 0 for a switch that is off,
    /// 1 for one that is on, and 0 when the vehicle is null or the control is unknown.
    /// </summary>
    /// <param name="vehicle">The drive.</param>
    /// <param name="control">The control's name, as a gauge's 'binding' names it.</param>
    public static float ControlValue(LandVehicle vehicle, string control) =>
        Controls.ValueOf(vehicle, control);

    /// <summary>
    /// Works a control from code: a switch presses, or a dial jumps to
    /// <paramref name="value"/> when one is given.
    /// </summary>
    public static void UseControl(LandVehicle vehicle, string control, float? value = null) =>
        Controls.UseFromApi(vehicle, control, value);

    /// <summary>
    /// Fires once per use of any switch. A throwing handler is logged.
    /// </summary>
    public static event Action<ControlUse> ControlUsed;

    internal static void RaiseControlUsed(ControlUse use)
    {
        if (ControlUsed == null) return;
        try { ControlUsed.Invoke(use); }
        catch (Exception e) { Core.Log.Error($"[Controls] a ControlUsed handler failed: {e}"); }
    }

    // ----- driving ---------------------------------------------------------------

    /// <summary>
    /// Fires when a vehicle's headlights go on or off.
    /// </summary>
    public static event Action<LandVehicle, bool> HeadlightsChanged;

    /// <summary>Fires when the brake is put on or taken off.</summary>
    public static event Action<LandVehicle, bool> BrakeChanged;

    /// <summary>
    /// Fires when the vehicle goes into, or out of, reverse.
    /// </summary>
    public static event Action<LandVehicle, bool> ReverseChanged;

    /// <summary>Fires when a player takes the driver seat, or gives it up.</summary>
    public static event Action<LandVehicle, bool> DriverChanged;

    /// <summary>True when any of the driving events has a handler.</summary>
    internal static bool HasDrivingWatchers =>
        HeadlightsChanged != null || BrakeChanged != null || ReverseChanged != null ||
        DriverChanged != null;

    /// <summary>
    /// which picks the event: 0 headlights, 1 brake, 2 reverse. Any other value goes to
    /// DriverChanged.
    /// </summary>
    internal static void RaiseWatch(int which, LandVehicle v, bool on)
    {
        var handler = which switch { DrivingWatch.Lights => HeadlightsChanged, DrivingWatch.Brake => BrakeChanged, DrivingWatch.Reverse => ReverseChanged, _ => DriverChanged };
        if (handler == null) return;
        try { handler.Invoke(v, on); }
        catch (Exception e)
        {
            Core.Log.Error($"[Instruments] a {(which == DrivingWatch.Lights ? nameof(HeadlightsChanged) : which == DrivingWatch.Brake ? nameof(BrakeChanged) : which == DrivingWatch.Reverse ? nameof(ReverseChanged) : nameof(DriverChanged))} handler failed: {e}");
        }
    }

    // ----- key hints --------------------------------------------------------------

    /// <summary>
    /// Add a hint to the screen's key hints. <paramref name="show"/> says whether it is
    /// on. Build a unique <paramref name="id"/> from the build's own name.
    /// </summary>
    /// <param name="id">Unique, e.g. 'mymod.cam'.</param>
    /// <param name="label">What the hint says when on.</param>
    /// <param name="show">Whether the hint is on.</param>
    /// <param name="keys">The keys, at least one.</param>
    /// <exception cref="ArgumentException">no keys are given.</exception>
    public static void AddKeyHint(string id, string label, Func<KeyHintContext, bool> show, params KeyCode[] keys)
    {
        // A hint with no key would have nothing to show, so it is refused when added.
        if (keys == null || keys.Length == 0)
            throw new ArgumentException("a key hint needs at least one key");
        // The array is copied, so a later change to the caller's array, including the params one,
        // does not change the hint.
        var copy = (KeyCode[])keys.Clone();
        KeyHints.Add(id, label, show, () => copy);
    }

    /// <summary>
    /// A hint whose key is asked for each time it is shown - for a build that
    /// lets the player rebind the key.
    /// </summary>
    /// <param name="id">Unique, as in the keys overload.</param>
    /// <param name="label">What the hint says when on.</param>
    /// <param name="show">Whether the hint is on.</param>
    /// <param name="key">Gives the key the hint shows.</param>
    /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
    public static void AddKeyHint(string id, string label, Func<KeyHintContext, bool> show,
        Func<KeyCode> key)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        // The key is read each time the hint is shown, so a rebind shows up without a new Add.
        KeyHints.Add(id, label, show, () => new[] { key() });
    }

    /// <summary>Remove a hint again. Returns false if that id had none.</summary>
    /// <param name="id">The hint's id, as given to its Add call.</param>
    public static bool RemoveKeyHint(string id) => KeyHints.Remove(id);

    // ----- seating and on board controls ---------------------------------------

    /// <summary>
    /// Hold a vehicle's seated occupants down. <paramref name="keepSeated"/> is asked
    /// about an occupant; return true to hold them down, false to leave them alone.
    /// </summary>
    /// <param name="name">Unique, e.g. 'mymod.keepseated' - the registration is dropped with it.</param>
    /// <param name="keepSeated">True holds the occupant down, false leaves them alone.</param>
    public static void RegisterOccupantDown(string name, Func<OccupantDown, bool> keepSeated) =>
        SeatedTargets.Register(name, keepSeated);

    /// <summary>Remove an occupant-down again. Returns false if that name had none.</summary>
    /// <param name="name">The name given at registration.</param>
    public static bool RemoveOccupantDown(string name) => SeatedTargets.Remove(name);

    /// <summary>
    /// Put a player into a vehicle's pusher seat.
    /// </summary>
    /// <remarks>
    /// Refused - and said why, in the log - when the vehicle's profile has no <c>Push</c>
    /// section. <see cref="PushedBy"/> reads the vehicle back at any time.
    /// </remarks>
    public static bool PoseAsPusher(Player player, LandVehicle vehicle, bool glide = true)
    {
        // Bad arguments are logged and answered with false, not thrown, so a UI caller does not
        // need to wrap the call.
        if (player == null || vehicle == null)
        {
            Core.Log.Warning("[Push] PoseAsPusher without a player or vehicle - ignored.");
            return false;
        }
        // For respects an Assign, so the profile checked is the one the car really uses.
        if (For(vehicle)?.Push == null)
        {
            Core.Log.Warning($"[Push] {CodeOf(vehicle)} has no push profile - {SeatRig.Who(player)} is not posed.");
            return false;
        }
        // Seat index -1 is the pusher seat. Success means Occupants.Seat returned a rig.
        return Occupants.Seat(player, vehicle, -1, glide, "pushing") != null;
    }

    /// <summary>
    /// Take the player out of the pusher seat, back to walking - a no-op when
    /// they are not pushing anything. The mirror of <see cref="PoseAsPusher"/>.
    /// </summary>
    public static void ReleasePusher(Player player)
    {
        var rig = Occupants.Of(player);
        // Only a pusher is released, so a driver or passenger passed in by mistake stays seated.
        if (rig == null || !rig.IsPusher) return;
        Occupants.Leave(player, "stopped pushing");
    }

    /// <summary>
    /// The vehicle a player is pushing, or null.
    /// </summary>
    public static LandVehicle PushedBy(Player player)
    {
        var rig = Occupants.Of(player);
        // A missing rig, a rig that is not pushing, and a lost vehicle all give null.
        if (rig == null || !rig.IsPusher || rig.Vehicle == null) return null;
        return rig.Vehicle.GetComponent<LandVehicle>();
    }

    /// <summary>
    /// 0 to 1, how hard the local driver is pressing the accelerator, for a build
    /// whose control models want to move with it.
    /// </summary>
    public static float LocalDriverThrottle => Occupants.LocalDrive;

    // ----- tuning and paint -----------------------------------------------------

    /// <summary>
    /// Fires when anything about a car's tuning changes - a part fitted or removed, the
    /// paint, the neon - with the car and the key that changed. A throwing handler is
    /// logged, not swallowed silently.
    /// </summary>
    public static event Action<LandVehicle, string> TuningChanged;

    /// <summary>
    /// Add a part to the catalogue, at the slot it names.
    /// </summary>
    /// <param name="part">The part; its Id must be unique.</param>
    public static void RegisterTuningPart(TuningPart part) => Catalog.Register(part);

    /// <summary>Take a part out of the catalogue again. Returns false if that id was not registered.</summary>
    /// <param name="id">The part's id, as given to Register.</param>
    public static bool RemoveTuningPart(string id) => Catalog.Remove(id);

    /// <summary>The catalogue's part with that id, or null.</summary>
    /// <param name="id">The part's id, as given to Register.</param>
    public static TuningPart TuningPartById(string id) => Catalog.Get(id);

    /// <summary>
    /// The catalogue's parts that fit a car, optionally only those of one slot.
    /// </summary>
    /// <param name="vehicle">The car, asked by its profile code.</param>
    /// <param name="slot">null for every slot.</param>
    public static System.Collections.Generic.List<TuningPart> TuningParts(LandVehicle vehicle, string slot = null)
    {
        // The check goes by CodeOf, so an assigned profile's parts fit, not those of the car's own
        // code.
        var code = CodeOf(vehicle);
        var fit = new System.Collections.Generic.List<TuningPart>();
        foreach (var p in Catalog.All)
            if (p.FitsCode(code) && (slot == null || string.Equals(p.Slot, slot, StringComparison.OrdinalIgnoreCase)))
                fit.Add(p);
        return fit;
    }

    /// <summary>
    /// Fit a catalogue part to a vehicle. Returns false for an unknown part.
    /// </summary>
    /// <param name="vehicle">The car to fit it to.</param>
    /// <param name="partId">A part registered by Chassis or a mod.</param>
    public static bool InstallPart(LandVehicle vehicle, string partId)
    {
        var part = Catalog.Get(partId);
        // An unknown id is logged and refused here, so no unknown part id is handed to State.
        if (part == null) { Core.Log.Warning($"[Tuning] InstallPart: no part '{partId}' is registered."); return false; }
        // Parts are stored under the key "part.<slot>" with the part id as the value, so a slot
        // holds one part at a time.
        return State.Request(vehicle, $"part.{part.Slot}", part.Id, nameof(InstallPart));
    }

    /// <summary>Fit the slot's stock part back.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="slot">The slot to clear.</param>
    public static bool RemovePart(LandVehicle vehicle, string slot) =>
        State.Request(vehicle, $"part.{slot}", "", nameof(RemovePart));

    /// <summary>The part id fitted to a slot - the current value, for prefilling a panel.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="slot">The slot to read.</param>
    public static string InstalledPart(LandVehicle vehicle, string slot) =>
        State.Get(vehicle, $"part.{slot}");

    /// <summary>
    /// Give the bodywork a colour, sent as hex with the finish.
    /// </summary>
    /// <param name="vehicle">The car to paint.</param>
    /// <param name="colour">The colour.</param>
    /// <param name="finish">The finish, "classic" by default.</param>
    /// <param name="secondary">Paint the second set instead.</param>
    public static bool SetPaint(LandVehicle vehicle, Color colour, string finish = "classic", bool secondary = false) =>
        State.Request(vehicle, secondary ? "paint2" : "paint",
            $"{Values.Hex(colour)},{finish ?? "classic"}", nameof(SetPaint));

    /// <summary>
    /// Tell Chassis which renderers of a car the paint goes on.
    /// </summary>
    /// <param name="vehicle">The car whose paintable meshes <paramref name="targets"/> holds.</param>
    /// <param name="targets">The car's own paint targets.</param>
    public static void SetPaintTargets(LandVehicle vehicle,
        System.Collections.Generic.IEnumerable<PaintTarget> targets) =>
        Paint.SetTargets(vehicle, targets);

    /// <summary>As above, for every car that answers to one vehicle code.</summary>
    /// <param name="code">The vehicle code the profile matches on.</param>
    /// <param name="targets">Given each car, on demand.</param>
    public static void SetPaintTargets(string code,
        Func<LandVehicle, System.Collections.Generic.IEnumerable<PaintTarget>> targets) =>
        Paint.SetTargets(code, targets);

    /// <summary>The renderers the paint would fill right now.</summary>
    /// <param name="vehicle">The car.</param>
    public static System.Collections.Generic.List<PaintTarget> PaintTargetsOf(LandVehicle vehicle) =>
        Paint.TargetsOf(vehicle, out _);

    /// <summary>True for a car a mod declared its paint targets for.</summary>
    /// <param name="vehicle">The car.</param>
    public static bool HasOwnPaintTargets(LandVehicle vehicle)
    {
        // The own flag says whether a mod declared the targets, either per car or per code.
        Paint.TargetsOf(vehicle, out bool own);
        return own;
    }

    /// <summary>True when any of the car's paint targets belongs to the second set.</summary>
    public static bool HasSecondPaint(LandVehicle vehicle) =>
        Paint.TargetsOf(vehicle, out _).Exists(t => t.Secondary);

    /// <summary>
    /// Paint the given targets directly with a paint value.
    /// </summary>
    public static bool PaintRenderers(System.Collections.Generic.IEnumerable<PaintTarget> targets, string paint) =>
        Paint.PaintFree(targets, paint);

    /// <summary>Clear the paint back to the car's stock colour.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="secondary">Clear the second set instead.</param>
    public static bool ClearPaint(LandVehicle vehicle, bool secondary = false) =>
        State.Request(vehicle, secondary ? "paint2" : "paint", "", nameof(ClearPaint));

    /// <summary>Paint the wheel rims; null restores the stock look.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="colour">The rim colour; null restores the stock look.</param>
    /// <param name="finish">The finish, "metal" by default.</param>
    public static bool SetRimColor(LandVehicle vehicle, Color? colour, string finish = "metal") =>
        State.Request(vehicle, "rims",
            colour.HasValue ? $"{Values.Hex(colour.Value)},{finish ?? "metal"}" : "", nameof(SetRimColor));

    /// <summary>Turn the xenon lights on in a colour, or off with null.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="colour">The colour; null turns it off.</param>
    public static bool SetXenon(LandVehicle vehicle, Color? colour) =>
        State.Request(vehicle, "xenon", colour.HasValue ? Values.Hex(colour.Value) : "", nameof(SetXenon));

    /// <summary>Turn the neon on in a colour, or off with null.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="colour">The neon colour; null turns it off.</param>
    /// <param name="sides">Which sides - any of f, b, l, r; null or empty means all four.</param>
    public static bool SetNeon(LandVehicle vehicle, Color? colour, string sides = "fblr") =>
        State.Request(vehicle, "neon",
            colour.HasValue ? $"{Values.Hex(colour.Value)},{(string.IsNullOrEmpty(sides) ? "fblr" : sides)}" : "",
            nameof(SetNeon));

    /// <summary>
    /// Tint the windows - a colour with its alpha as the opacity; null takes it off.
    /// </summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="tint">The glass colour with its opacity in alpha; null takes the tint off.</param>
    public static bool SetWindowTint(LandVehicle vehicle, Color? tint) =>
        State.Request(vehicle, "tint", tint.HasValue ? Values.HexA(tint.Value) : "", nameof(SetWindowTint));

    /// <summary>Give the tyre smoke a colour; null restores the default.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="colour">The smoke colour; null restores the default.</param>
    public static bool SetTyreSmoke(LandVehicle vehicle, Color? colour) =>
        State.Request(vehicle, "smoke", colour.HasValue ? Values.Hex(colour.Value) : "", nameof(SetTyreSmoke));

    /// <summary>Set the horn sound; null means "".</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="sound">The horn setting; null means "".</param>
    public static bool SetHorn(LandVehicle vehicle, string sound) =>
        State.Request(vehicle, "horn", sound ?? "", nameof(SetHorn));

    // ----- tuning: the driving models ---------------------------------------------

    /// <summary>
    /// Set one tuning value by its key, the value given as text.
    /// </summary>
    public static bool SetTuning(LandVehicle vehicle, string key, string value) =>
        State.Request(vehicle, key, value, nameof(SetTuning));

    /// <summary>A tuned value's current setting as text.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="key">The tuning key.</param>
    public static string GetTuning(LandVehicle vehicle, string key) => State.Get(vehicle, key);

    /// <summary>The car's whole map of tuned values, copied - the settings menu prefills from this.</summary>
    /// <param name="vehicle">The car.</param>
    public static System.Collections.Generic.Dictionary<string, string> Tuning(LandVehicle vehicle) =>
        new(State.Of(vehicle), StringComparer.OrdinalIgnoreCase);

    /// <summary>Show a value before committing it. The car's stored setting is untouched, so
    /// <see cref="EndPreview"/> puts everything back.</summary>
    /// <param name="vehicle">The car to preview on.</param>
    /// <param name="key">The tuning key.</param>
    /// <param name="value">The value to try, in the key's form.</param>
    public static bool PreviewTuning(LandVehicle vehicle, string key, string value) =>
        State.Preview(vehicle, key, value, nameof(PreviewTuning));

    /// <summary>Fit a catalogue part for a try - shown but not stored. False when the id is unknown.</summary>
    /// <param name="vehicle">The car to preview on.</param>
    /// <param name="partId">A registered catalogue id.</param>
    public static bool PreviewPart(LandVehicle vehicle, string partId)
    {
        var part = Catalog.Get(partId);
        // This is the same check as InstallPart, so a preview never shows an unknown part.
        if (part == null) { Core.Log.Warning($"[Tuning] PreviewPart: no part '{partId}' is registered."); return false; }
        // The preview uses the same "part.<slot>" key as InstallPart, so EndPreview with that key
        // puts the stored part back.
        return State.Preview(vehicle, $"part.{part.Slot}", part.Id, nameof(PreviewPart));
    }

    /// <summary>Take a preview off: back to the stored setting. Null takes
    /// every key in the car's preview off.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="key">The preview's key; null ends every preview on the car.</param>
    public static bool EndPreview(LandVehicle vehicle, string key = null) =>
        State.EndPreview(vehicle, key, nameof(EndPreview));

    /// <summary>True while this client is showing a preview instead of its stored setting.</summary>
    /// <param name="vehicle">The car.</param>
    public static bool IsPreviewing(LandVehicle vehicle) =>
        vehicle != null && State.HasPreview(vehicle);

    /// <summary>The value showing on a car - a preview while one is on, the stored one otherwise.
    /// Null for a null car.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="key">The key to read.</param>
    public static string ShownTuning(LandVehicle vehicle, string key) =>
        vehicle == null ? null : State.GetShown(vehicle, key);

    /// <summary>All the tuning in one bundle, for a HUD that should not read the sheet key by key.</summary>
    /// <param name="vehicle">The car.</param>
    public static TuningStats TuningStatsOf(LandVehicle vehicle) =>
        Apply.Find(vehicle)?.Stats ?? new TuningStats();

    /// <summary>Take every tuning off the car - parts and values.</summary>
    /// <param name="vehicle">The car.</param>
    public static bool ClearTuning(LandVehicle vehicle) => State.Request(vehicle, "*", "", nameof(ClearTuning));

    internal static void RaiseTuning(LandVehicle vehicle, string key)
    {
        // A null vehicle raises nothing. A handler exception is logged and does not reach the
        // tuning code.
        if (TuningChanged == null || vehicle == null) return;
        try { TuningChanged.Invoke(vehicle, key); }
        catch (Exception e) { Core.Log.Error($"[Tuning] a TuningChanged handler failed: {e}"); }
    }

    // ----- fleet ownership ---------------------------------------------------------

    // The profile code Assign gave each vehicle, by instance id.
    private static readonly Dictionary<int, string> _assigned = new();

    // And the vehicle itself behind each id, so an assignment of a vehicle that is
    // destroyed can be dropped.
    private static readonly Dictionary<int, LandVehicle> _assignedVehicles = new();

    // Scratch for that sweep, kept across calls so it allocates nothing.
    private static readonly List<int> _stale = new();

    /// <summary>
    /// Use another profile for one vehicle. Calling again replaces the code.
    /// </summary>
    /// <param name="vehicle">The car whose own profile code is replaced; throws for null.</param>
    /// <param name="code">The profile code to use for this car; throws for a null or empty code.</param>
    public static void Assign(LandVehicle vehicle, string code)
    {
        // The null check comes before anything is stored. GetInstanceID is the key, so both maps
        // need a live vehicle.
        if (vehicle == null) throw new ArgumentNullException(nameof(vehicle));
        if (string.IsNullOrEmpty(code))
            throw new ArgumentException("a profile code is needed");

        // Both maps are keyed by the same instance id, so Unassign and PruneAssignments can drop
        // an entry from each.
        _assigned[vehicle.GetInstanceID()] = code;
        _assignedVehicles[vehicle.GetInstanceID()] = vehicle;
        // A code with no profile yet is still assigned. It takes effect once a profile of that
        // code is registered or loaded.
        Core.Log.Msg($"[Profiles] {vehicle.name} net {Net.Ids.Of(vehicle)} uses profile '{code}'" +
            (Get(code) == null ? ", which has no profile yet" : "") + ".");
        // Registry is told of every change, including an Unassign that removed nothing.
        Registry.Touch();
    }

    /// <summary>Give the vehicle back its own vehicle code.</summary>
    /// <param name="vehicle">The car to take the assignment back from.</param>
    public static void Unassign(LandVehicle vehicle)
    {
        if (vehicle == null) return;
        // The vehicle entry is dropped whether or not a code was assigned, so the two maps cannot
        // drift apart.
        _assignedVehicles.Remove(vehicle.GetInstanceID());
        if (_assigned.Remove(vehicle.GetInstanceID()))
            Core.Log.Msg($"[Profiles] {vehicle.name} uses its own vehicle code again.");
        Registry.Touch();
    }

    /// <summary>The vehicle code a vehicle really uses - Assign's answer if there is one.</summary>
    /// <param name="vehicle">The car; null gives null.</param>
    public static string CodeOf(LandVehicle vehicle)
    {
        if (vehicle == null) return null;
        // An assignment wins over the car's own vehicleCode.
        return _assigned.TryGetValue(vehicle.GetInstanceID(), out var code)
            ? code
            : vehicle.vehicleCode;
    }

    /// <summary>The profile a vehicle really uses: Assign's, falling back to its own code.</summary>
    /// <param name="vehicle">The car; null gives null.</param>
    public static ChassisProfile For(LandVehicle vehicle) => Get(CodeOf(vehicle));

    /// <summary>Forget assignments of vehicles that are gone, and name the ones not listed.</summary>
    /// <param name="listed">The instance ids of every vehicle the list holds.</param>
    /// <param name="unlisted">Receives the assigned vehicles that are missing from the list but still live.</param>
    internal static void PruneAssignments(HashSet<int> listed, List<LandVehicle> unlisted)
    {
        // With no assignments there is nothing to prune, and nothing is added to unlisted.
        if (_assigned.Count == 0) return;

        // The ids are collected first and removed after the loop, because a Dictionary cannot
        // change while it is being enumerated.
        _stale.Clear();
        foreach (var pair in _assignedVehicles)
        {
            // The Unity null check is true for a destroyed object as well as a real null, so this
            // catches vehicles that are gone.
            if (pair.Value == null) _stale.Add(pair.Key);
            else if (!listed.Contains(pair.Key)) unlisted.Add(pair.Value);
        }
        foreach (var id in _stale)
        {
            // Both maps lose the id together, keeping them in step.
            Core.Log.Msg($"[Profiles] dropped the profile assignment '{_assigned[id]}' of a vehicle that is gone.");
            _assigned.Remove(id);
            _assignedVehicles.Remove(id);
        }
    }

    // ----- sounds ----------------------------------------------------------------

    /// <summary>
    /// Put a clip a mod loaded into reach of the profiles' sounds under a name.
    /// The clip must stay loaded.
    /// </summary>
    /// <param name="name">The clip's name.</param>
    /// <param name="clip">A clip the mod loaded itself; it must stay loaded.</param>
    public static void RegisterSound(string name, AudioClip clip) => Sounds.Register(name, clip);

    /// <summary>
    /// Sound this vehicle's horn.
    /// </summary>
    /// <param name="vehicle">The car to sound the horn of.</param>
    /// <param name="flash">Flash the lamps with it.</param>
    public static void Honk(LandVehicle vehicle, bool flash = false) =>
        Horn.Request(vehicle, flash);

    // ----- blinkers ----------------------------------------------------------------

    /// <summary>
    /// Fires when a vehicle's indicator side changes - -1 left, 0 off, 1
    /// right, 2 the hazards pair.
    /// </summary>
    public static event Action<LandVehicle, int> IndicatorChanged;

    /// <summary>Set this vehicle's indicator - -1 for the left, 1 for the right, 2 the hazards pair, 0 off.</summary>
    /// <param name="vehicle">The car to signal on.</param>
    /// <param name="side">-1 left, 0 off, 1 right, 2 the hazards pair.</param>
    public static void SetIndicator(LandVehicle vehicle, int side) =>
        Indicators.Request(vehicle, side, false);

    /// <summary>What a vehicle's indicator is set to right now - -1 left, 0 off, 1 right, 2 hazards.</summary>
    /// <param name="vehicle">The car to read.</param>
    public static int Indicator(LandVehicle vehicle) => Indicators.SideOf(vehicle);

    /// <summary>True while this vehicle's blinker lamps are lit for the current phase - a build drawing its own lamps reads this.</summary>
    /// <param name="vehicle">The car to read.</param>
    public static bool IndicatorLit(LandVehicle vehicle) =>
        Indicators.SideOf(vehicle) != 0 && Indicators.Phase;

    /// <summary>
    /// A failing handler is logged and does not reach the indicator code.
    /// </summary>
    internal static void RaiseIndicator(LandVehicle vehicle, int side)
    {
        if (IndicatorChanged == null) return;
        try { IndicatorChanged.Invoke(vehicle, side); }
        catch (Exception e) { Core.Log.Error($"[Indicators] an {nameof(IndicatorChanged)} handler failed: {e}"); }
    }

    // ----- joint-driven opening bodywork -------------------------------------------

    /// <summary>
    /// Open or shut one part - the bonnet, a door, the tailgate.
    /// </summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="part">The part's name - e.g. "bonnet", "door.dl", "tailgate".</param>
    /// <param name="open">True to open it, false to close it.</param>
    public static void SetPart(LandVehicle vehicle, string part, bool open) =>
        Parts.Request(vehicle, part, open);

    /// <summary>Whether a part is currently open.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="part">As in <see cref="SetPart"/>.</param>
    public static bool PartOpen(LandVehicle vehicle, string part) =>
        Parts.IsOpen(vehicle, part);

    /// <summary>Open a storage's front or back end.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="front">True for the front end, false for the back.</param>
    public static void SetStorageEnd(LandVehicle vehicle, bool front) =>
        Parts.RequestStorageEnd(vehicle, front);

    // ----- ownership, locking and the keys ------------------------------------------

    /// <summary>Fires when any vehicle's owner or lock changes.</summary>
    public static event Action OwnersChanged;

    /// <summary>Lets a mod supply the owner record of a vehicle Chassis has none for.</summary>
    public static Func<LandVehicle, OwnerRecord> ResolveUnknownOwner;

    /// <summary>This player's code - the code ownership is recorded against.</summary>
    public static string LocalPlayerCode => Fleet.MyCode();

    /// <summary>Whose a vehicle is: the owner's player code, or "" for unowned.</summary>
    /// <param name="vehicle">The car.</param>
    public static string OwnerOf(LandVehicle vehicle) => Fleet.For(vehicle)?.Owner ?? string.Empty;

    /// <summary>True when the vehicle is this player's.</summary>
    /// <param name="vehicle">The car.</param>
    public static bool IsMine(LandVehicle vehicle) => Fleet.IsMine(vehicle);

    /// <summary>Whether the vehicle is locked.</summary>
    /// <param name="vehicle">The car.</param>
    public static bool IsLocked(LandVehicle vehicle) => Fleet.For(vehicle)?.Locked ?? false;

    /// <summary>Lock or unlock the vehicle.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="locked">True to lock it, false to unlock.</param>
    public static void SetLocked(LandVehicle vehicle, bool locked) =>
        Fleet.RequestLock(vehicle, locked);

    /// <summary>Transfer the vehicle to another player's code, or "" for nobody.</summary>
    /// <param name="vehicle">The car.</param>
    /// <param name="playerCode">The new owner's player code, or "" for nobody.</param>
    public static bool SetOwner(LandVehicle vehicle, string playerCode) =>
        Fleet.HostSetOwner(vehicle, playerCode, "set by a mod");

    internal static void RaiseOwners()
    {
        // A failing handler is logged and does not reach the fleet code that raised the event.
        if (OwnersChanged == null) return;
        try { OwnersChanged.Invoke(); }
        catch (Exception e) { Core.Log.Error($"[Fleet] an {nameof(OwnersChanged)} handler failed: {e}"); }
    }
}
