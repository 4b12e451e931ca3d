using System.Collections.Generic;
using Chassis.Net;
using HarmonyLib;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Events;

namespace Chassis.Rideables;

// Wheelchair props in the scene (a Rigidbody named like "wheelchair" with no LandVehicle above it)
// get a "Sit" trigger on every client. Sitting asks the host, which spawns a wheelchair vehicle at
// the prop's spot; then every client hides the prop until the vehicle is empty long enough or gone,
// and the prop comes back where the vehicle was. A pushed chair stays its vehicle.
// Messages:
//   req.sit key player          the player is at key's seat -> host spawns one and broadcasts swap
//   swap key vehicle player     every client: prop hides, the asking player enters the vehicle
//   unswap key x y z yaw        empty or gone: prop is shown again at that spot
internal static class PropSwap
{
    private const string TriggerName = "ChassisSitTrigger";
    private static readonly Vector3 TriggerCentre = new(0f, 0.66f, 0.06f);
    private static readonly Vector3 TriggerSize = new(0.44f, 0.32f, 0.46f);
    private const float EmptyGrace = 1f;   // a prop in an empty vehicle this long comes back
    private const float EnterGrace = 4f;   // just spawned is not empty yet

    private sealed class Prop
    {
        internal string Key;
        internal Transform Root;
        internal Rigidbody Body;
        internal GameObject Trigger;
        internal int Vehicle = -1;
        internal float EmptySince = -1f;
        internal float SwappedAt;
        internal bool WasKinematic;
        internal bool Hidden;
        internal readonly List<KeyValuePair<Renderer, bool>> Renderers = new();
        internal readonly List<KeyValuePair<Collider, bool>> Colliders = new();
    }

    private static readonly Dictionary<string, Prop> _props = new();
    private static float _nextScan;
    private static int _pendingEnter = -1;
    private static float _pendingUntil;

    internal static void Reset()
    {
        _props.Clear();
        _nextScan = 0f;
        _pendingEnter = -1;
    }

    // The hierarchy path with sibling indices: the same string on host and clients, which is all
    // the key has to be.
    internal static string KeyOf(Transform t)
    {
        // The key is built from the leaf upward, so a chair that is third child of a root "Room"
        // gives "Room#0/Chair#2". Renaming or reordering siblings changes the key and breaks
        // matching between machines.
        var k = t.name + "#" + t.GetSiblingIndex();
        for (var p = t.parent; p != null; p = p.parent)
            k = p.name + "#" + p.GetSiblingIndex() + "/" + k;
        return k;
    }

    private static void Scan()
    {
        var added = 0;
        foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
        {
            // The name match is case-insensitive. Bodies under a LandVehicle are excluded next so
            // spawned chairs are not taken as props.
            if (rb == null || rb.name.IndexOf("wheelchair", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (rb.GetComponentInParent<LandVehicle>() != null) continue;   // a vehicle's own body
            var key = KeyOf(rb.transform);
            if (_props.ContainsKey(key)) continue;
            var p = new Prop { Key = key, Root = rb.transform, Body = rb };
            p.Trigger = AddTrigger(p);
            _props[key] = p;
            added++;
        }
        if (added > 0) Core.Log.Msg("[Swap] " + added + " wheelchair prop(s) got a Sit trigger, " + _props.Count + " known.");
    }

    private static GameObject AddTrigger(Prop prop)
    {
        var go = new GameObject(TriggerName);
        go.transform.SetParent(prop.Root, false);
        go.transform.localPosition = TriggerCentre;
        go.layer = LayerOf(prop.Root);
        var col = go.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.size = TriggerSize;
        var io = go.AddComponent<InteractableObject>();
        io.MaxInteractionRange = 2.5f;
        io.SetMessage("Sit");
        io.SetInteractableState(InteractableObject.EInteractableState.Default);
        var key = prop.Key;
        io.onHovered.AddListener((UnityAction)new System.Action(() => Hovered(key, io)));
        io.onInteractStart.AddListener((UnityAction)new System.Action(() => Interacted(key)));
        return go;
    }

    // The trigger takes the layer of the prop's first solid collider.
    private static int LayerOf(Transform root)
    {
        foreach (var c in root.GetComponentsInChildren<Collider>(true))
            if (c != null && !c.isTrigger) return c.gameObject.layer;
        return root.gameObject.layer;
    }

    private static void Hovered(string key, InteractableObject io)
    {
        // Unknown or hidden props show Sit disabled, so a chair that is currently a vehicle cannot
        // be asked for again.
        var available = _props.TryGetValue(key, out var p) && !p.Hidden;
        io.SetMessage("Sit");
        io.SetInteractableState(available ? InteractableObject.EInteractableState.Default
                                          : InteractableObject.EInteractableState.Disabled);
    }

    // Everyone: ask the host, who owns the vehicle and therefore the spawn.
    private static void Interacted(string key)
    {
        var player = Player.Local;
        if (player == null) { Core.Log.Warning("[Swap] Sit pressed without a local player."); return; }
        if (player.CurrentVehicle != null) { Core.Log.Msg("[Swap] Sit pressed while already in a vehicle, ignored."); return; }
        Core.Log.Msg("[Swap] Sit on " + key + " - asking the host.");
        ChassisNet.ToHost("req.sit", key, Ids.Of(player).ToString());
    }

    // Host: spawn a wheelchair on the floor under the seat, facing the prop's way, and tell
    // everyone to swap.
    internal static void HostSit(string key, int player)
    {
        if (!_props.TryGetValue(key, out var prop) || prop.Root == null) { Core.Log.Warning("[Swap] host: no prop " + key + ", Sit from player " + player + " dropped."); return; }
        // Duplicate requests, such as two players pressing at once, are dropped here. Only the
        // first spawns a vehicle.
        if (prop.Hidden || prop.Vehicle >= 0) { Core.Log.Msg("[Swap] host: prop " + key + " is already a vehicle (net " + prop.Vehicle + "), Sit from player " + player + " dropped."); return; }

        // The forward axis is flattened so a tilted prop still yields an upright yaw. If that is
        // near zero (sqrMagnitude under 0.01, length under 0.1), the prop's up axis is used, which
        // covers a chair lying on its back. World forward is the last fallback so LookRotation
        // never gets a zero vector.
        var fwd = Vector3.ProjectOnPlane(prop.Root.forward, Vector3.up);
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.ProjectOnPlane(prop.Root.up, Vector3.up);
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        var rot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
        // The spawn is lifted 0.05 above the found floor so the wheels do not start inside it.
        var v = WheelchairSpawn.Spawn(Ground(prop.Root.position) + Vector3.up * 0.05f, rot, "Sit on prop " + key);
        if (v != null) ChassisNet.ToAll("swap", key, Ids.Of(v).ToString(), player.ToString());
    }

    // The highest hit on a collider without a Rigidbody straight below the point; the point itself
    // when nothing is hit.
    private static Vector3 Ground(Vector3 at)
    {
        // The ray starts 0.8 above the prop and runs 3 down, covering 0.8 above to 2.2 below it.
        // Triggers are ignored so Sit boxes never count as floor.
        var hits = Physics.RaycastAll(at + Vector3.up * 0.8f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore);
        var floor = float.NegativeInfinity;
        foreach (var h in hits)
            if (h.collider != null && h.collider.attachedRigidbody == null && h.point.y > floor) floor = h.point.y;
        return float.IsNegativeInfinity(floor) ? at : new Vector3(at.x, floor, at.z);
    }

    // Host: a swapped prop whose vehicle is empty long enough gets its seat back. Occupied, pushed
    // or just spawned vehicles do not count as empty.
    private static void HostTick()
    {
        foreach (var p in _props.Values)
        {
            if (p.Vehicle < 0) continue;
            var v = Ids.Find<LandVehicle>(p.Vehicle);
            if (v == null)
            {
                Core.Log.Warning("[Swap] host: vehicle net " + p.Vehicle + " of prop " + p.Key + " is gone, the prop comes back where it was.");
                ChassisNet.ToAll("unswap", p.Key,
                                 F(p.Root.position.x), F(p.Root.position.y), F(p.Root.position.z), F(p.Root.eulerAngles.y));
            }
            else if (v.IsOccupied || Push.HasPusher(p.Vehicle) || Time.time - p.SwappedAt < EnterGrace)
                p.EmptySince = -1f;
            else if (p.EmptySince < 0f)
                p.EmptySince = Time.time;
            else if (Time.time - p.EmptySince >= EmptyGrace)
            {
                // The prop comes back at the vehicle's spot and yaw, so a chair pushed away
                // reappears where it ended up.
                var t = v.transform;
                var pos = t.position;
                var yaw = t.eulerAngles.y;
                Core.Log.Msg("[Swap] host: vehicle net " + p.Vehicle + " is empty, back to prop " + p.Key + " at " + pos.ToString("F2") + ".");
                ChassisNet.ToAll("unswap", p.Key, F(pos.x), F(pos.y), F(pos.z), F(yaw));
                // Unswap is broadcast before the despawn, so clients learn the restore spot while
                // the vehicle still exists.
                WheelchairSpawn.Despawn(v, "empty, prop restored");
            }
        }
    }

    /// <summary>
    /// Round-trip format with invariant culture keeps a '.' decimal and the exact value, so P reads
    /// back the same float on any locale.
    /// </summary>
    private static string F(float v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    private static float P(string s) => float.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

    // Everyone: swap the named prop for the given vehicle. The player who asked climbs in once the
    // vehicle is enterable here.
    internal static void OnSwap(string key, int vehicle, int player)
    {
        // An unknown key may belong to a chunk loaded since the last five-second scan, so a rescan
        // is forced before giving up.
        if (!_props.ContainsKey(key)) Scan();                                // late-loaded scene chunk
        if (!_props.TryGetValue(key, out var prop)) Core.Log.Error("[Swap] swap for unknown prop " + key + " - it stays visible beside the vehicle.");
        else
        {
            prop.Vehicle = vehicle;
            prop.SwappedAt = Time.time;
            prop.EmptySince = -1f;
            Hide(prop);
        }

        var local = Player.Local;
        if (local != null && Ids.Of(local) == player)
        {
            // Entering waits for PendingEnter, because the vehicle may not exist here yet when
            // swap arrives. After 5 s it is abandoned. Only the local asker sets this, and a newer
            // swap overwrites an older pending one.
            _pendingEnter = vehicle;
            _pendingUntil = Time.time + 5f;
            Core.Log.Msg("[Swap] prop " + key + " is vehicle net " + vehicle + " now, entering.");
        }
        else
            Core.Log.Msg("[Swap] prop " + key + " is vehicle net " + vehicle + " now (player " + player + ").");
    }

    internal static void OnUnswap(string key, Vector3 pos, float yaw)
    {
        if (!_props.TryGetValue(key, out var prop)) { Core.Log.Warning("[Swap] unswap for unknown prop " + key + "."); return; }
        prop.Vehicle = -1;
        prop.EmptySince = -1f;
        Show(prop, pos, Quaternion.Euler(0f, yaw, 0f));
        Core.Log.Msg("[Swap] prop " + key + " is back at " + pos.ToString("F2") + " yaw " + yaw.ToString("F0") + ".");
    }

    private static void Hide(Prop p)
    {
        // A second Hide returns early. Otherwise it would record everything as already disabled,
        // and Show could never turn it back on.
        if (p.Hidden || p.Root == null) return;
        p.Renderers.Clear();
        p.Colliders.Clear();
        foreach (var r in p.Root.GetComponentsInChildren<Renderer>(true))
            { p.Renderers.Add(new KeyValuePair<Renderer, bool>(r, r.enabled)); r.enabled = false; }
        foreach (var c in p.Root.GetComponentsInChildren<Collider>(true))
            { p.Colliders.Add(new KeyValuePair<Collider, bool>(c, c.enabled)); c.enabled = false; }
        if (p.Body != null)
        {
            p.WasKinematic = p.Body.isKinematic;
            // The body is made kinematic so the hidden prop cannot fall or be shoved while its
            // colliders are off.
            p.Body.isKinematic = true;
        }
        p.Hidden = true;
    }

    // Puts the prop where the host said and restores what Hide turned off.
    private static void Show(Prop p, Vector3 pos, Quaternion rot)
    {
        if (p.Root == null) return;
        p.Root.SetPositionAndRotation(pos, rot);
        // The Rigidbody pose is set as well as the Transform, so physics uses the new place on its
        // next step.
        if (p.Body != null) { p.Body.position = pos; p.Body.rotation = rot; }
        if (p.Hidden)
        {
            foreach (var kv in p.Renderers) if (kv.Key != null) kv.Key.enabled = kv.Value;
            foreach (var kv in p.Colliders) if (kv.Key != null) kv.Key.enabled = kv.Value;
            if (p.Body != null)
            {
                p.Body.isKinematic = p.WasKinematic;
                // Leftover velocity is cleared only when the body simulates again, so the prop
                // settles where it was put.
                if (!p.Body.isKinematic) { p.Body.velocity = Vector3.zero; p.Body.angularVelocity = Vector3.zero; }
            }
        }
        // This is set even when the prop was not hidden, so any unswap leaves the prop available
        // for Sit.
        p.Hidden = false;
    }

    // Everyone: every five seconds, because scenes load late; the host additionally settles vehicles.
    internal static void Tick()
    {
        // The rescan runs on every machine so host and clients know the same keys. Props already
        // known are skipped by key.
        if (Time.time >= _nextScan) { _nextScan = Time.time + 5f; Scan(); }
        if (ChassisNet.IsHost) HostTick();
        if (_pendingEnter >= 0) PendingEnter();
    }

    // The player enters only once the vehicle is spawned, player-owned and has its model here.
    private static void PendingEnter()
    {
        var v = Ids.Find<LandVehicle>(_pendingEnter);
        // The "ChassisModel" child has to exist here before entering. Being spawned and
        // player-owned is not enough.
        if (v != null && v.IsSpawned && v.IsPlayerOwned && v.transform.Find(WheelchairType.FrameName) != null)
        {
            Core.Log.Msg("[Swap] entering vehicle net " + _pendingEnter + ".");
            _pendingEnter = -1;
            v.EnterVehicle();
        }
        else if (Time.time > _pendingUntil)
        {
            Core.Log.Error("[Swap] vehicle net " + _pendingEnter + " never became enterable here (found " + (v != null) + ", spawned " + (v != null && v.IsSpawned) + ", player-owned " + (v != null && v.IsPlayerOwned) + "); not entering.");
            _pendingEnter = -1;
        }
    }

    internal static void Parse(string[] a, out Vector3 pos, out float yaw)
    {
        pos = new Vector3(P(a[1]), P(a[2]), P(a[3]));
        // Only a[1] to a[4] (x y z yaw) are read. a[0] is not used here.
        yaw = P(a[4]);
    }

    internal static string Describe()
    {
        var swapped = 0;
        foreach (var p in _props.Values) if (p.Vehicle >= 0) swapped++;
        return "props: " + _props.Count + " known, " + swapped + " swapped"
             + (_pendingEnter >= 0 ? ", entering net " + _pendingEnter : "");
    }
}
