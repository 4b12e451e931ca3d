using System.Globalization;
using Chassis.Api;
using Chassis.Interior;
using Chassis.Vehicles;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Instruments;

// A cab farther than this from the camera is left still, so seating many vehicles does not turn
// every needle in the city.
internal static class Gauges
{
    private const float Range = 30f;
    private const string DigitsName = "Chassis_Digits";
    private static Il2CppTMPro.TMP_FontAsset _font;
    private static bool _fontSought;
    private static float _nextPrune;

    // One table per vehicle, dropped when the object goes.
    private static readonly System.Collections.Generic.Dictionary<int, Cab> _cabs = new();
    private static readonly System.Collections.Generic.HashSet<string> _warned = new(
        System.StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Generic.List<int> _gone = new();

    // The glow is each lamp's own material, one copy per base material and colour, cached here so
    // the shared material of a painted button is never touched.
    private static readonly System.Collections.Generic.Dictionary<string, Material> _glow = new();

    internal static void Tick()
    {
        var cam = Camera.main;
        var here = cam != null ? cam.transform.position : Vector3.zero;
        float dt = Time.deltaTime;

        foreach (var lv in Registry.Profiled)
        {
            if (lv == null) continue;
            var profile = ChassisApi.For(lv);
            if (profile == null || profile.Gauges.Count == 0) continue;

            // Without a camera no cab is skipped by distance, since there is no point to measure
            // from.
            if (cam != null && (lv.transform.position - here).sqrMagnitude > Range * Range)
                continue;

            // No text, no build: the cabin's digit row and backlight do not exist before then.
            if (!BaseInterior.Ready(lv, profile)) continue;

            foreach (var b in Of(lv, profile).Items)
                Draw(lv, b, dt);
        }

        // A vehicle that left the building takes its table with it. Checked every 2 s.
        if (Time.unscaledTime < _nextPrune) return;
        _nextPrune = Time.unscaledTime + 2f;
        _gone.Clear();
        foreach (var kv in _cabs)
            if (kv.Value.V == null) _gone.Add(kv.Key);
        foreach (int id in _gone) _cabs.Remove(id);
    }

    // One table per cab. A different PROFILE means the cab was rebuilt underneath us: put the old
    // bindings back to their rest pose and start over.
    private static Cab Of(LandVehicle lv, ChassisProfile profile)
    {
        int id = lv.GetInstanceID();
        // The cache is kept only while the stored profile is the very same object; an equal but
        // new profile instance still counts as a rebuild and releases the old bindings.
        if (_cabs.TryGetValue(id, out var cab) && ReferenceEquals(cab.Profile, profile)) return cab;
        if (cab != null) Release(cab);

        cab = new Cab { V = lv, Profile = profile };
        _cabs[id] = cab;

        var frame = Frames.Resolve(lv.transform, profile.Frame);
        int bound = 0;

        foreach (var g in profile.Gauges)
        {
            if (g == null) continue;
            string kind = (g.Kind ?? "").ToLowerInvariant();
            if (kind != "needle" && kind != "lamp" && kind != "digits")
            {
                Warn(profile.Code, "kind|" + g.Name, "gauge '" + g.Name + "' has the kind '"
                     + g.Kind + "' - needle, lamp or digits; it is skipped.");
                continue;
            }
            if (!Sources.Exists(g.Source))
                Warn(profile.Code, "source|" + g.Source, "gauge '" + g.Name + "' reads the source '"
                     + g.Source + "', which does not exist (yet) - it stays still until a mod registers it.");

            var t = string.IsNullOrEmpty(g.Path) ? null : Frames.Resolve(frame, g.Path);
            if (t == null)
            {
                Warn(profile.Code, "path|" + g.Path, "gauge '" + g.Name + "' path '" + g.Path
                     + "' not found below the frame - it stays still.");
                continue;
            }

            var b = new Bound { P = g, Kind = kind, T = t, Rest = t.localRotation };
            if (kind == "lamp") BindLamp(b);
            else if (kind == "digits") BindDigits(b, profile.Code);
            cab.Items.Add(b);
            bound++;
        }

        Core.Log.Msg("[Gauges] " + Registry.Name(lv) + ": " + bound + " of "
                     + profile.Gauges.Count + " gauge(s) bound.");
        return cab;
    }

    private static void Draw(LandVehicle lv, Bound b, float dt)
    {
        if (b.T == null) return;                  // a mesh can die under us on a replace
        var r = Sources.Read(lv, b.P.Source);

        switch (b.Kind)
        {
            case "needle":
                if (!r.Valid) break;              // a synced cab keeps its needle at the last reading
                float p = Mathf.InverseLerp(b.P.Min, b.P.Max, r.Value);
                b.Shown = Follow(b, p, dt);
                float angle = Mathf.Lerp(b.P.From, b.P.To, b.Shown);
                // NaN marks a needle never drawn, so the first reading always writes the rotation;
                // after that, changes under 0.02 degrees leave the transform untouched.
                if (float.IsNaN(b.LastAngle) || Mathf.Abs(angle - b.LastAngle) >= 0.02f)
                {
                    b.LastAngle = angle;
                    // The angle is applied on top of the rest pose, so From and To are relative to
                    // how the mesh was imported, not absolute.
                    b.T.localRotation = b.Rest * Quaternion.AngleAxis(angle, Axis(b.P.Axis));
                }
                break;

            case "lamp":
                // Switched only when the state changes; an unread source leaves the lamp dark.
                bool on = r.Valid && r.Value > b.P.Threshold;
                if (on == b.Lit) break;
                b.Lit = on;
                for (int i = 0; i < b.Lamps.Length; i++)
                {
                    if (b.Lamps[i] == null) continue;
                    // The whole material list is swapped, never a material edited, so the shared
                    // asset keeps its own look.
                    try { b.Lamps[i].sharedMaterials = on ? b.On[i] : b.Off[i]; }
                    catch (System.Exception e)
                    {
                        // A renderer can die under us (aftermarket strip, pooling): drop that lamp.
                        Core.Log.Error("[Gauges] lamp '" + b.P.Name + "' could not switch "
                                       + b.Lamps[i].name + ", it stays as it is: " + e.Message);
                        // A lamp that failed once is dropped so it does not throw again every
                        // state change.
                        b.Lamps[i] = null;
                    }
                }
                break;

            case "digits":
                var text = b.Text;
                if (text == null) break;
                string shown;
                if (!r.Valid) shown = "--";
                else
                {
                    // The clock is HHMM, not a quantity: a value between 1259 and 1300 is no time,
                    // so it is shown as it stands, never smoothed.
                    b.Shown = string.Equals(b.P.Source, "clock", System.StringComparison.OrdinalIgnoreCase)
                        ? r.Value : Follow(b, r.Value, dt);
                    shown = Format(b.P, b.Shown);
                }
                if (shown == b.LastText) break;
                b.LastText = shown;
                text.text = shown;
                break;
        }
    }

    // Smooth = 0 takes the source's own number as it stands; > 0 is an exponential chase (s).
    private static float Follow(Bound b, float target, float dt)
    {
        // The first reading after binding is taken as it stands, so a needle never sweeps up from
        // zero. Smooth 0.2 s at dt 0.016 s moves 1 - e^-0.08, about 7.7% of the gap per frame.
        if (!b.Started || b.P.Smooth <= 0f) { b.Started = true; return target; }
        return Mathf.Lerp(b.Shown, target, 1f - Mathf.Exp(-dt / b.P.Smooth));
    }

    private static Vector3 Axis(Vector3 a)
        => a.sqrMagnitude > 1e-6f ? a.normalized : Vector3.back;

    // "F1" style digit strings. clock is special: its value is read as HHMM.
    internal static string Format(GaugeProfile p, float v)
    {
        if (string.Equals(p.Source, "clock", System.StringComparison.OrdinalIgnoreCase))
        {
            int mins = Mathf.RoundToInt(v);
            // The value is read as HHMM: 1345 shows "13:45", and 2530 wraps the hours to "01:30".
            // Minutes are not wrapped, so 1275 shows "12:75".
            return (mins / 100 % 24).ToString("00", CultureInfo.InvariantCulture)
                 + ":" + (mins % 100).ToString("00", CultureInfo.InvariantCulture);
        }
        // A bad custom format string falls back to whole numbers instead of failing the frame.
        try { return v.ToString(string.IsNullOrEmpty(p.Format) ? "0" : p.Format, CultureInfo.InvariantCulture); }
        catch (System.FormatException) { return v.ToString("0", CultureInfo.InvariantCulture); }
    }

    // Every renderer of a lamp assembly. Each renderer keeps its OWN off/on pair of material lists.
    private static void BindLamp(Bound b)
    {
        // Il2Cpp: GetComponentsInChildren hands back every Renderer under the node, screens
        // included. The array has to live past this method, hence the managed copies.
        var all = b.T.GetComponentsInChildren<Renderer>(true);
        b.Lamps = all;
        b.Off = new Material[all.Length][];
        b.On  = new Material[all.Length][];
        for (int i = 0; i < all.Length; i++)
        {
            var mats = all[i].sharedMaterials;
            b.Off[i] = mats;
            var on = new Material[mats.Length];
            for (int m = 0; m < mats.Length; m++)
                on[m] = mats[m] != null ? Glow(mats[m], b.P.Color) : null;
            b.On[i] = on;
        }
        if (all.Length == 0)
            Core.Log.Warning("[Gauges] lamp '" + b.P.Name + "' at '" + b.P.Path + "' has no renderer to light.");
    }

    // Clone AND tag, so the copy is not unloaded as an unused asset.
    private static Material Glow(Material baseMat, Color c)
    {
        // The key pairs the base material's instance with the colour, so two lamps sharing a
        // material and colour share one glow copy. A cached copy Unity has destroyed compares
        // equal to null and is rebuilt.
        string key = baseMat.GetInstanceID() + "|" + c.ToString();
        if (_glow.TryGetValue(key, out var found) && found != null) return found;
        var m = new Material(baseMat) { name = baseMat.name + "_ChassisGauge" };
        m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
        m.EnableKeyword("_EMISSION");
        // Emission at three times the colour so the lamp reads as lit, not merely tinted; the
        // emission map is cleared so the texture cannot mask it.
        m.SetColor("_EmissionColor", c * 3f);
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        _glow[key] = m;
        return m;
    }

    // A dedicated TextMeshPro node under the display mesh. The display's own TMP would be the
    // neat answer, but its transform and anchors are whatever the importer left it,
    // so this is a child we can scale to the digits' height and park on the display's centre.
    private static void BindDigits(Bound b, string code)
    {
        var font = Font();
        if (font == null)
        {
            Warn(code, "font", "no TextMeshPro font loaded - digit gauges stay empty.");
            return;
        }
        try
        {
            // A node left by an earlier bind on the same mesh is removed first, so rebinding never
            // stacks two digit rows.
            var old = b.T.Find(DigitsName);
            // Detached before Destroy because Destroy only takes effect at frame end; the node
            // would otherwise stay findable under the mesh until then.
            if (old != null) { old.SetParent(null, false); Object.Destroy(old.gameObject); }

            var go = new GameObject(DigitsName);
            go.transform.SetParent(b.T, false);
            var tmp = go.AddComponent<Il2CppTMPro.TextMeshPro>();
            tmp.font = font;
            tmp.fontSize = 10f;
            tmp.alignment = Il2CppTMPro.TextAlignmentOptions.Center;
            tmp.enableWordWrapping = false;
            tmp.color = b.P.Color;
            tmp.text = "0";
            tmp.ForceMeshUpdate();                // preferredHeight needs a layout pass

            // Height of the text at font size 10 in the parent's own space, to land on Size m.
            float h = tmp.preferredHeight;
            float ly = Mathf.Abs(b.T.lossyScale.y);
            // Scale so the text's height at font size 10, times the parent's world scale, equals
            // Size. Example: preferredHeight 12, lossy y 0.5, Size 0.03 gives 0.03 / 6 = 0.005. A
            // zero height or scale falls back to 0.0025.
            float s = h > 1e-5f && ly > 1e-5f ? b.P.Size / (h * ly) : 0.0025f;
            go.transform.localScale = new Vector3(s, s, s);
            // "0" was set only to measure; the row starts blank until the first reading.
            tmp.text = string.Empty;
            b.Text = tmp;
        }
        catch (System.Exception e)
        {
            Core.Log.Error("[Gauges] digits '" + b.P.Name + "' could not be made, they stay empty: " + e);
        }
    }

    // Any TMP asset will do for digits, so: a real font (name beginning "LiberationSans") if one
    // is loaded, otherwise the first asset found, otherwise null and the log SAYS so once.
    internal static Il2CppTMPro.TMP_FontAsset Font()
    {
        // Searched once per session: _fontSought stops a repeated full asset scan every bind when
        // no font exists. ForgetAll and Reset do not clear it.
        if (_font != null || _fontSought) return _font;
        _fontSought = true;
        try
        {
            var assets = Resources.FindObjectsOfTypeAll<Il2CppTMPro.TMP_FontAsset>();
            for (int i = 0; i < assets.Length; i++)
            {
                var a = assets[i];
                if (a == null) continue;
                // The first non-null asset is held as a fallback, and a LiberationSans match
                // replaces it and ends the search.
                if (_font == null) _font = a;
                if (a.name.StartsWith("LiberationSans", System.StringComparison.OrdinalIgnoreCase))
                { _font = a; break; }
            }
        }
        catch (System.Exception e) { Core.Log.Warning("[Gauges] looking for a TextMeshPro font failed: " + e.Message); }
        Core.Log.Msg("[Gauges] digits use the font " + (_font != null ? "'" + _font.name + "'" : "- none found") + ".");
        return _font;
    }

    private static void Warn(string code, string what, string text)
    {
        // Each profile code and topic warns once, so a gauge missing every frame does not flood
        // the log.
        if (!_warned.Add(code + "|" + what)) return;
        Core.Log.Warning("[Gauges] " + code + ": " + text);
    }

    // Put the materials back and the needle to rest: a material list we wrote is not ours to
    // leave switched on.
    private static void Release(Cab cab)
    {
        foreach (var b in cab.Items)
        {
            try
            {
                // Needles go back to the pose captured at bind time; lamps get their original
                // lists back.
                if (b.T != null && b.Kind == "needle") b.T.localRotation = b.Rest;
                if (b.Lamps != null)
                    for (int i = 0; i < b.Lamps.Length; i++)
                        if (b.Lamps[i] != null) b.Lamps[i].sharedMaterials = b.Off[i];
                if (b.Text != null) Object.Destroy(b.Text.gameObject);
            }
            catch (System.Exception e) { Core.Log.Warning("[Gauges] putting gauge '" + b.P.Name + "' back failed: " + e.Message); }
        }
        cab.Items.Clear();
    }

    internal static void Forget(LandVehicle lv)
    {
        if (lv == null || !_cabs.TryGetValue(lv.GetInstanceID(), out var cab)) return;
        Release(cab);
        // The instance ID is read again after Release; lv is still the same object, so the key
        // matches.
        _cabs.Remove(lv.GetInstanceID());
    }

    internal static void ForgetAll()
    {
        foreach (var cab in _cabs.Values)
            Release(cab);
        _cabs.Clear();
        // Warnings are cleared too, so a reload reports each problem again.
        _warned.Clear();
    }

    internal static System.Collections.Generic.IEnumerable<string> Describe(LandVehicle lv)
    {
        if (lv == null || !_cabs.TryGetValue(lv.GetInstanceID(), out var cab))
        {
            yield return "gauges: not bound (no profile gauges, too far, or the interior is not built yet)";
            yield break;
        }
        foreach (var b in cab.Items)
        {
            var r = Sources.Read(lv, b.P.Source);
            string state = b.Kind == "needle"
                ? ", at " + Mathf.Lerp(b.P.From, b.P.To, b.Shown).ToString("F0", CultureInfo.InvariantCulture) + " deg"
                : b.Kind == "lamp" ? (b.Lit ? ", lit" : ", dark")
                : ", shows '" + b.LastText + "'";
            yield return "gauge " + b.P.Name + " (" + b.Kind + ", " + b.P.Source + ") = " + r.ToString() + state;
        }
    }

    internal static void Reset()
    {
        _cabs.Clear();
        _warned.Clear();
        _nextPrune = 0f;
    }

    // One gauge as it was bound.
    private sealed class Bound
    {
        internal GaugeProfile P;
        internal string Kind;
        internal Transform T;
        internal Quaternion Rest;
        internal float Shown;
        internal float LastAngle = float.NaN;
        internal bool Started;
        internal Renderer[] Lamps;
        // Per renderer: the materials it had, and their glowing copies.
        internal Material[][] Off, On;
        internal bool Lit;
        internal Il2CppTMPro.TextMeshPro Text;
        internal string LastText;
    }

    private sealed class Cab
    {
        internal LandVehicle V;
        internal ChassisProfile Profile;
        internal readonly System.Collections.Generic.List<Bound> Items = new();
    }
}

// Remote players' pedals. Locally, vehicle.currentThrottle is the trigger number and
// handbrakeApplied is the spacebar; nothing replicates them, so a remote driver's pedals are
// sent to the host (req.pedal).
internal static class Pedals
{
    private const float SendEvery = 0.1f;
    private const float Quantum = 0.05f;          // a needle twitching at full lock is noise

    private struct State { internal float Throttle; internal bool Handbrake; }
    private static readonly System.Collections.Generic.Dictionary<int, State> _synced = new();

    private static Il2CppScheduleOne.Vehicles.LandVehicle _sentFor;
    private static float _sentThrottle = float.NaN;
    private static bool _sentHandbrake;
    private static float _lastSend;

    private static bool Local(Il2CppScheduleOne.Vehicles.LandVehicle v)
        => v.LocalPlayerIsDriver
        || (Net.ChassisNet.IsHost && v.DriverPlayer == null && Sources.HasDriver(v));

    internal static GaugeReading Throttle(Il2CppScheduleOne.Vehicles.LandVehicle v)
    {
        if (Local(v))
            return new GaugeReading(v.currentThrottle, true);
        if (v.DriverPlayer == null)
            // No player at the wheel: an empty cab reads 0, a cab with another driver stays unread.
            return new GaugeReading(0f, !Sources.HasDriver(v));
        if (!_synced.TryGetValue(Net.Ids.Of(v), out var s))
            return GaugeReading.Invalid;              // cab in net range, reply not arrived: keep
        return new GaugeReading(s.Throttle, true);
    }

    internal static GaugeReading Handbrake(Il2CppScheduleOne.Vehicles.LandVehicle v)
    {
        if (Local(v))
            return new GaugeReading(v.HandbrakeApplied ? 1f : 0f, true);
        if (v.DriverPlayer == null)
            return new GaugeReading(0f, !Sources.HasDriver(v));
        if (!_synced.TryGetValue(Net.Ids.Of(v), out var s))
            return GaugeReading.Invalid;
        return new GaugeReading(s.Handbrake ? 1f : 0f, true);
    }

    // ONLY while the local player drives. Quantised and send-on-change, at most every SendEvery
    // seconds: a full-lock hold stays silent.
    internal static void Tick()
    {
        var local = Il2CppScheduleOne.PlayerScripts.Player.Local;
        var v = (local != null && local.CurrentVehicle != null)
            ? local.CurrentVehicle.GetComponent<Il2CppScheduleOne.Vehicles.LandVehicle>() : null;

        if (v == null || !v.LocalPlayerIsDriver)
        {
            // Leaving the seat sends zero throttle and released handbrake once, so remote needles
            // do not freeze at the last pedal.
            if (_sentFor != null) { Send(_sentFor, 0f, false); _sentFor = null; }
            return;
        }

        // On a host with no other clients there is nothing to relay.
        if (Net.ChassisNet.IsHost && NobodyElse()) return;

        // Quantised to steps of 0.05: a throttle of 0.537 is sent as 0.55, so small trigger jitter
        // counts as no change.
        float t = Mathf.Round(v.currentThrottle / Quantum) * Quantum;
        bool h = v.HandbrakeApplied;
        if (v == _sentFor && t == _sentThrottle && h == _sentHandbrake) return;
        // A blocked change is not queued; since _sent* still differ, it is retried each tick and
        // goes out once the interval has passed.
        if (Time.unscaledTime - _lastSend < SendEvery) return;  // a key rolled straight off is still sent
        Send(v, t, h);
    }

    private static bool NobodyElse()
    {
        try
        {
            return Il2CppFishNet.InstanceFinder.ServerManager == null
                || Il2CppFishNet.InstanceFinder.ServerManager.Clients.Count <= 1;
        }
        catch (System.Exception e)
        {
            Core.Log.Warning("[Pedals] could not count the clients, sending anyway: " + e.Message);
            return false;
        }
    }

    private static void Send(Il2CppScheduleOne.Vehicles.LandVehicle v, float t, bool h)
    {
        _sentFor = v;
        _sentThrottle = t;
        _sentHandbrake = h;
        _lastSend = Time.unscaledTime;
        Net.ChassisNet.ToHost("req.pedal",
            Net.Ids.Of(v).ToString(CultureInfo.InvariantCulture),
            t.ToString("0.##", CultureInfo.InvariantCulture), h ? "1" : "0");
    }

    /// <summary>
    /// Clamped to -1..1 so a malformed or out-of-range value from the network cannot push a needle
    /// past its scale.
    /// </summary>
    internal static void OnPedal(int vehicle, float throttle, bool handbrake)
        => _synced[vehicle] = new State { Throttle = Mathf.Clamp(throttle, -1f, 1f), Handbrake = handbrake };

    internal static void Reset()
    {
        _synced.Clear();
        _sentFor = null;
        _sentThrottle = float.NaN;
        // _sentHandbrake is left as it was; _sentThrottle NaN never equals a number, so the next
        // change is sent anyway.
        _lastSend = 0f;
    }
}
