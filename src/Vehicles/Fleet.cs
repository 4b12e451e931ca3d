/*
 * Keeps an owner and lock record for each player-owned vehicle and refuses entry to locked ones.
 * On the host, Tick loads the record file of the current save, gives each new vehicle a record (to
 * an announced buyer, to a ResolveUnknownOwner handler's answer, or to the host), saves, and
 * broadcasts the records keyed by net id. Clients send lock, purchase and sync requests to the
 * host and change no records themselves. ApplyState rebuilds ById from a broadcast. The hover and
 * interact patches read only ById, so a lock takes effect wherever the latest broadcast has been
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Chassis.Api;
using Chassis.Net;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.CharacterClasses.Jeremy;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using Object = UnityEngine.Object;

namespace Chassis.Vehicles
{
    /// <summary>
    /// Owner and lock records for player vehicles.
    ///
    /// Records key on the vehicle's GUID and are kept and persisted in the save
    /// folder by the host only. The host broadcasts them as "own" keyed by network
    /// id; a client asks for a sync once and reads the broadcast. A locked vehicle
    /// can be entered by its owner, or by anyone while the owner sits in it.
    /// </summary>
    internal static class Fleet
    {
        /// <summary>
        /// One vehicle's record: Owner is a player code, empty until it is assigned.
        /// </summary>
        internal sealed class Rec
        {
            internal string Owner = string.Empty;
            internal bool Locked;

            /// <summary>
            /// Value comparison, so ApplyState can tell whether a broadcast changed anything. A
            /// null record always counts as different.
            /// </summary>
            internal bool Same(Rec o) => o != null && o.Owner == Owner && o.Locked == Locked;
        }

        /// <summary>
        /// IsOwner treats a caller with this code as the owner of every recorded vehicle. On the
        /// host, AdoptNoSteamRecords rewrites records saved under it.
        /// </summary>
        internal const string NoSteamCode = "0";
        /// <summary>
        /// The record file's name inside the loaded save folder; SavePath joins the two.
        /// </summary>
        internal const string FileName = "Chassis.vehicles";

        // GUID -> record, as the host keeps and saves it.
        private static readonly Dictionary<string, Rec> ByGuid = new Dictionary<string, Rec>();

        // net id -> record, as last broadcast by the host. The patches read this map.
        private static readonly Dictionary<int, Rec> ById = new Dictionary<int, Rec>();
        /// <summary>
        /// Broadcast compares each payload with this one to skip unchanged sends. An empty payload
        /// matches the initial value, so it is sent only when forced.
        /// </summary>
        private static string _lastBroadcast = string.Empty;

        // Purchases announced at the dealership but not yet seen as a vehicle; the
        // next new vehicle of the announced model is claimed by the buyer.
        private static readonly List<Announcement> Pending = new List<Announcement>();
        /// <summary>
        /// Minimum gap, in unscaled seconds, between two host scans in Tick.
        /// </summary>
        private const float ScanSeconds = 1f;
        /// <summary>
        /// Serves twice: as the lifetime of a purchase announcement and as the grace period for a
        /// vehicle that appears after the first sweep.
        /// </summary>
        private const float ClaimSeconds = 10f;
        /// <summary>
        /// Unscaled time from which the next host scan may run. Announce and Reset set it to zero
        /// so the scan runs on the next tick.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// The save file whose records ByGuid holds. Null means nothing is loaded, so the next
        /// EnsureLoaded reads whatever path SavePath gives.
        /// </summary>
        private static string _loadedFrom;
        /// <summary>
        /// Makes a client send at most one sync request until Reset clears the flag.
        /// </summary>
        private static bool _askedForSync;

        // When a vehicle without a record was first seen. After the first sweep a
        // vehicle without a record is only assigned once it has gone unclaimed
        // through the grace period.
        private static readonly Dictionary<string, float> FirstSeen = new Dictionary<string, float>();
        /// <summary>
        /// False until the host's first sweep ends. During that sweep every vehicle without a
        /// record is assigned at once.
        /// </summary>
        private static bool _scanned;

        // -- lookup ---------------------------------------------------------

        internal static Rec For(LandVehicle lv)
        {
            if (lv == null) return null;
            // A negative id means the vehicle has no net id, and so no broadcast record.
            int net = Ids.Of(lv);
            return net < 0 || !ById.TryGetValue(net, out Rec r) ? null : r;
        }

        /// <summary>
        /// Returns an empty string, never null, when there is no local player or its code is null,
        /// so callers test Length.
        /// </summary>
        internal static string MyCode()
        {
            Player me = Player.Local;
            return me != null ? me.PlayerCode ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Example: for a record owned by "A", caller "A" gets true, "B" gets false and "0" gets
        /// true; an empty caller or a vehicle without a record gets false.
        /// </summary>
        internal static bool IsOwner(LandVehicle lv, string playerCode)
        {
            Rec r = For(lv);
            // No steam, no owner code: a one-player save. Nobody to be wrong about.
            return r != null && !string.IsNullOrEmpty(playerCode) && (r.Owner == playerCode || playerCode == NoSteamCode);
        }

        /// <summary>
        /// False before the local player exists, because MyCode is then empty.
        /// </summary>
        internal static bool IsMine(LandVehicle lv) => IsOwner(lv, MyCode());

        // A locked vehicle refuses entry to everyone but its owner - unless the
        // owner is sitting in it.
        internal static bool CanEnter(LandVehicle lv, out string why)
        {
            why = null;
            // A vehicle with no record, or an unlocked one, is open to everybody.
            Rec r = For(lv);
            if (r == null || !r.Locked) return true;
            if (IsOwner(lv, MyCode())) return true;

            // Only a seat held by the record's owner counts; other occupants do not open the
            // vehicle.
            Il2CppReferenceArray<VehicleSeat> seats = lv.Seats;
            if (seats != null)
                foreach (VehicleSeat seat in seats)
                {
                    // The owner in any seat lets others in.
                    if (seat != null && seat.Occupant != null && seat.Occupant.PlayerCode == r.Owner)
                        return true;
                }

            // Worded to follow "is" in InteractedPatch's log line.
            why = "locked by its owner " + r.Owner;
            return false;
        }

        // -- owner: client side ----------------------------------------------

        internal static void RequestLock(LandVehicle lv, bool locked)
        {
            // Only sends a request; the host decides, and this side changes no record.
            if (lv == null) { Core.Log.Warning("[Fleet] lock asked for a vehicle that is gone."); return; }
            string me = MyCode();
            if (me.Length == 0) { Core.Log.Warning("[Fleet] lock asked before the local player exists."); return; }

            // Fields are the net id, the requester's code and "1" or "0", with numbers formatted
            // in the invariant culture so the host parses them the same way.
            ChassisNet.ToHost("req.lock", new[] { Ids.Of(lv).ToString(CultureInfo.InvariantCulture), me, locked ? "1" : "0" });
        }

        // -- owner: host side -------------------------------------------------

        internal static void HostLock(int vehicle, string requester, bool locked)
        {
            // Messages carry net ids while records key on GUIDs, so the vehicle is looked up first
            // to get its GUID.
            LandVehicle lv = Registry.ById(vehicle);
            if (lv == null) { Core.Log.Warning("[Fleet] lock for net " + vehicle + ", which is not here - dropped."); return; }
            // Loads before reading ByGuid, so a request after a save switch is checked against the
            // new save's records.
            EnsureLoaded();

            // Each refusal is only logged; the requester gets no answer and its view stays as the
            // last broadcast left it.
            if (!ByGuid.TryGetValue(lv.GUID.ToString(), out Rec r)) { Core.Log.Msg("[Fleet] " + Registry.Name(lv) + " has no owner record - lock refused."); return; }
            if (r.Owner != requester) { Core.Log.Msg("[Fleet] " + requester + " does not own " + Registry.Name(lv) + " - lock refused."); return; }
            if (r.Locked == locked) { Core.Log.Msg("[Fleet] " + Registry.Name(lv) + " is already " + (locked ? "locked" : "unlocked") + "."); return; }

            // Order: tell all peers, persist, then force a broadcast so the new lock state reaches
            // every peer now rather than at the next scan.
            r.Locked = locked;
            Core.Log.Msg("[Fleet] " + Registry.Name(lv) + " " + (locked ? "locked" : "unlocked") + " by " + requester + ".");
            ChassisNet.ToAll("chirp", new[] { vehicle.ToString(CultureInfo.InvariantCulture), locked ? "1" : "0" });
            Save();
            Broadcast(true);
        }

        /// <summary>
        /// Host only. Returns true once the record is set in memory, even if Save fails, because
        /// Save only logs its errors.
        /// </summary>
        internal static bool HostSetOwner(LandVehicle lv, string owner, string why)
        {
            if (!ChassisNet.IsHost) { Core.Log.Warning("[Fleet] owner change on a client ignored - the host records owners."); return false; }
            if (lv == null || !lv.IsPlayerOwned || string.IsNullOrEmpty(owner))
            {
                Core.Log.Warning("[Fleet] owner change without a player vehicle or owner (" + why + ") ignored.");
                return false;
            }

            EnsureLoaded();
            string guid = lv.GUID.ToString();
            // A new record starts unlocked; an existing one keeps its lock state under the new
            // owner.
            if (!ByGuid.TryGetValue(guid, out Rec r)) ByGuid[guid] = r = new Rec();
            r.Owner = owner;
            Core.Log.Msg("[Fleet] " + Registry.Name(lv) + " " + Short(guid) + " now belongs to " + owner + " (" + why + ").");
            Save();
            Broadcast(true);
            return true;
        }

        // -- ownership learned by detecting purchases -------------------------

        // The buyer's client announces a dealership purchase from the salesman's
        // choice callback; the host gives the next new vehicle of that model to the
        // buyer. An announcement no vehicle answers within ClaimSeconds is dropped.
        private struct Announcement
        {
            /// <summary>
            /// Player code of the announced buyer.
            /// </summary>
            internal string Buyer;
            /// <summary>
            /// Model code, matched without regard to case against a vehicle's vehicleCode.
            /// </summary>
            internal string Code;
            /// <summary>
            /// Unscaled time of the announcement, used by Tick to expire it.
            /// </summary>
            internal float At;
        }

        internal static void Announce(string buyer, string code)
        {
            if (string.IsNullOrEmpty(buyer)) { Core.Log.Warning("[Fleet] purchase announcement without a buyer ignored."); return; }
            // A null code is stored as empty, which then matches only a vehicle whose code is also
            // empty.
            Pending.Add(new Announcement { Buyer = buyer, Code = code ?? string.Empty, At = UnityEngine.Time.unscaledTime });
            Core.Log.Msg("[Fleet] " + buyer + " is buying a '" + code + "' - the next new one is theirs.");
            _nextScan = 0f; // claim on the next tick, not the next second
        }

        // -- host loop --------------------------------------------------------

        internal static void Tick()
        {
            // Clients never scan, assign or save; they only ask once for the current records.
            if (!ChassisNet.IsHost)
            {
                // A client asks the host for the records once, as soon as its
                // player and the quest manager exist.
                if (!_askedForSync && Player.Local != null && NetworkSingleton<QuestManager>.Instance != null)
                {
                    // Set before sending, so the request goes out once even if it is lost.
                    _askedForSync = true;
                    ChassisNet.ToHost("req.sync", new[] { MyCode() });
                }
                return;
            }
            // Unscaled time keeps scans and expiry running when the game's time scale changes.
            float now = UnityEngine.Time.unscaledTime;
            if (now < _nextScan) return;
            _nextScan = now + ScanSeconds;
            EnsureLoaded();

            string me = MyCode();
            if (me.Length == 0) return; // no local player yet: retry on the next scan, adopt nothing
            // Adoption runs before the sweep so rewritten and newly assigned records go out in one
            // save.
            bool changed = AdoptNoSteamRecords(me);

            // Walks backwards so RemoveAt does not skip the next entry. Example: announced at 100,
            // dropped at the first scan after 110. Expiry runs before matching, so an expired
            // announcement never claims a vehicle.
            for (int i = Pending.Count - 1; i >= 0; i--)
                if (now - Pending[i].At > ClaimSeconds)
                {
                    Core.Log.Warning("[Fleet] the '" + Pending[i].Code + "' purchase announced by " + Pending[i].Buyer + " never showed up as a vehicle - announcement dropped.");
                    Pending.RemoveAt(i);
                }

            foreach (LandVehicle v in Registry.All)
            {
                // A vehicle with a record is never reassigned here; only HostSetOwner changes an
                // existing owner.
                if (v == null || !v.IsPlayerOwned) continue;
                string guid = v.GUID.ToString();
                if (ByGuid.ContainsKey(guid)) continue;

                // A new vehicle of an announced model goes to its buyer.
                int pending = Pending.FindIndex(a => string.Equals(a.Code, v.vehicleCode, StringComparison.OrdinalIgnoreCase));
                if (pending >= 0)
                {
                    ByGuid[guid] = new Rec { Owner = Pending[pending].Buyer };
                    // Two of a model may be announced at once; the sweep order is
                    // not fixed, but being right about one player's cars is.
                    Core.Log.Msg("[Fleet] " + Registry.Name(v) + " " + Short(guid) + " bought at the dealership by " + Pending[pending].Buyer + ".");
                    Pending.RemoveAt(pending);
                    changed = true;
                    continue;
                }

                // Vehicles present at the first sweep are assigned at once; one
                // that shows up later waits out the grace period first.
                if (_scanned)
                {
                    // Example: first seen at 50 after the first sweep, assigned at the first scan
                    // with now at 60 or later. Within that window an announced purchase can still
                    // claim it.
                    if (!FirstSeen.TryGetValue(guid, out float seen)) { FirstSeen[guid] = now; continue; }
                    if (now - seen < ClaimSeconds) continue;
                }
                // Also reached by a late vehicle whose grace period has run out; its FirstSeen
                // entry stays until Reset.
                ByGuid[guid] = Unknown(v, me);
                changed = true;
            }
            _scanned = true;

            // Writes the file only when a record changed, but broadcasts on every scan. The
            // payload comparison in Broadcast still sends when net ids or the set of present
            // vehicles change.
            if (changed) Save();
            Broadcast(false);
        }

        // A vehicle nobody claimed: a ResolveUnknownOwner handler may name its
        // owner, otherwise it belongs to the host.
        private static Rec Unknown(LandVehicle v, string host)
        {
            // A handler that throws is logged, and the vehicle falls back to the host, so one bad
            // handler does not stop the sweep.
            var resolve = ChassisApi.ResolveUnknownOwner;
            if (resolve != null)
                try
                {
                    OwnerRecord o = resolve(v);
                    // A null answer or an empty owner counts as no answer.
                    if (o != null && !string.IsNullOrEmpty(o.Owner))
                    {
                        Core.Log.Msg("[Fleet] " + Registry.Name(v) + " " + Short(v.GUID.ToString()) + " imported from a mod: owner " + o.Owner + (o.Locked ? ", locked" : "") + ".");
                        return new Rec { Owner = o.Owner, Locked = o.Locked };
                    }
                }
                catch (Exception e) { Core.Log.Error("[Fleet] a ResolveUnknownOwner handler failed for " + Registry.Name(v) + ", it belongs to the host: " + e); }

            Core.Log.Msg("[Fleet] " + Registry.Name(v) + " " + Short(v.GUID.ToString()) + " had no owner record - it belongs to the host (" + host + ").");
            return new Rec { Owner = host };
        }

        // -- No-Steam records -------------------------------------------------------

        // Without a Steam id the owner code is "0". Once the host has a real code,
        // every record saved under "0" is rewritten to the host.
        private static bool AdoptNoSteamRecords(string host)
        {
            // A host whose own code is "0" leaves those records as they are. The return value
            // tells Tick whether to save.
            if (host == NoSteamCode) return false;
            int moved = 0;
            foreach (Rec r in ByGuid.Values)
                if (r.Owner == NoSteamCode) { r.Owner = host; moved++; }
            if (moved > 0) Core.Log.Msg("[Fleet] " + moved + " vehicle(s) saved without Steam (owner 0) now belong to the host " + host + ".");
            return moved > 0;
        }

        /// <summary>
        /// Example payload: "12,A,1;15,B,0". Only vehicles currently in Registry.All are included,
        /// so a recorded vehicle that is not present drops out of the broadcast.
        /// </summary>
        internal static void Broadcast(bool force)
        {
            // net,OWNER,LOCKED per player vehicle with a record, joined by ';'.
            // Sent only when it changed, unless forced.
            var sb = new StringBuilder();
            foreach (LandVehicle v in Registry.All)
            {
                if (v == null || !v.IsPlayerOwned || !ByGuid.TryGetValue(v.GUID.ToString(), out Rec r)) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Ids.Of(v).ToString(CultureInfo.InvariantCulture)).Append(',').Append(r.Owner).Append(',').Append(r.Locked ? 1 : 0);
            }
            string data = sb.ToString();
            if (!force && data == _lastBroadcast) return;
            _lastBroadcast = data;
            ChassisNet.ToAll("own", new[] { data });
        }

        /// <summary>
        /// Parses Broadcast's format. Fields past the third are ignored, a repeated net id keeps
        /// its last entry, and only "1" means locked. A null or empty payload yields no records.
        /// </summary>
        internal static void ApplyState(string payload)
        {
            var fresh = new Dictionary<int, Rec>();
            foreach (string entry in (payload ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = entry.Split(',');
                if (p.Length < 3 || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int net))
                { Core.Log.Warning("[Fleet] unreadable record '" + entry + "' skipped."); continue; }
                fresh[net] = new Rec { Owner = p[1], Locked = p[2] == "1" };
            }

            // Example: with ById holding {12: A, locked}, the payload "12,A,0" has the same count
            // but a different lock state, so the records are replaced.
            bool changed = fresh.Count != ById.Count;
            if (!changed)
                foreach (KeyValuePair<int, Rec> kv in fresh)
                    if (!ById.TryGetValue(kv.Key, out Rec old) || !old.Same(kv.Value)) { changed = true; break; }

            // Only a change replaces the records, is logged and is raised.
            if (changed)
            {
                // Refilled in place because the patches and For read this same map.
                ById.Clear();
                foreach (KeyValuePair<int, Rec> kv in fresh) ById[kv.Key] = kv.Value;
                Core.Log.Msg("[Fleet] owner records: " + (!string.IsNullOrEmpty(payload) ? payload : "none") + " (I am " + MyCode() + ").");
                ChassisApi.RaiseOwners();
            }
        }

        // -- persistence --------------------------------------------------------

        // Keyed on the load folder, not a first-use flag: loading a second save mid-session
        // must not carry the first one's owners across. Nothing is loaded while no save
        // folder exists.
        internal static void EnsureLoaded()
        {
            string path = SavePath();
            // With no save folder the current records are kept. The same path is not reloaded.
            if (path == null || path == _loadedFrom) return;
            // Marked as loaded before reading, so a failed read is not retried on every call and
            // the records stay empty.
            _loadedFrom = path;
            ByGuid.Clear();

            if (!File.Exists(path)) { Core.Log.Msg("[Fleet] no " + FileName + " in this save yet."); return; }
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] p = line.Split('|');
                    // Lines with fewer than three fields or an empty GUID are skipped. A repeated
                    // GUID keeps its last line.
                    if (p.Length >= 3 && p[0].Length > 0) ByGuid[p[0]] = new Rec { Owner = p[1], Locked = p[2] == "1" };
                }
                Core.Log.Msg("[Fleet] loaded " + ByGuid.Count + " owner record(s) from " + path + ".");
            }
            catch (Exception e) { Core.Log.Error("[Fleet] could not read " + path + ", owners start empty: " + e.Message); }
        }

        internal static void SaveWithGame()
        {
            // Clients keep no records to write.
            if (!ChassisNet.IsHost) return;
            // Without this, a save made right after switching folders would write the previous
            // save's records into the new folder.
            EnsureLoaded();
            Save();
            Core.Log.Msg("[Fleet] saved " + ByGuid.Count + " owner record(s) with the game.");
        }

        private static void Save()
        {
            string path = SavePath();
            if (path == null) { Core.Log.Warning("[Fleet] no save folder - the owner records stay in memory."); return; }
            try
            {
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, Rec> kv in ByGuid)
                    sb.Append(kv.Key).Append('|').Append(kv.Value.Owner).Append('|').Append(kv.Value.Locked ? 1 : 0).Append('\n');
                // Replaces the whole file every time.
                File.WriteAllText(path, sb.ToString());
                // Marks the path as loaded, so a later EnsureLoaded neither clears nor rereads the
                // records just written.
                _loadedFrom = path;
            }
            catch (Exception e) { Core.Log.Error("[Fleet] could not write " + path + ": " + e.Message); }
        }

        private static string SavePath()
        {
            // Null when there is no LoadManager, its folder path is empty, or the folder does not
            // exist. Callers then skip all file work.
            if (!Singleton<LoadManager>.InstanceExists) return null;
            string folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath;
            return string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? null : Path.Combine(folder, FileName);
        }

        // -- patches ---------------------------------------------------------------

        [HarmonyLib.HarmonyPatch(typeof(LandVehicle), "Hovered")]
        private static class HoveredPatch
        {
            /// <summary>
            /// Runs after the game's hover handler, so for a locked player-owned vehicle it
            /// overrides the prompt that handler set.
            /// </summary>
            private static void Postfix(LandVehicle __instance)
            {
                try
                {
                    if (!__instance.IsPlayerOwned || CanEnter(__instance, out _)) return;
                    // Show the locked message in the game's invalid-interaction state.
                    __instance.intObj.SetMessage("Locked");
                    __instance.intObj.SetInteractableState(InteractableObject.EInteractableState.Invalid);
                }
                catch (Exception e) { Core.Log.Error("[Fleet] could not show the locked prompt: " + e.Message); }
            }
        }

        /// <summary>
        /// CanEnter lets in any vehicle without a record, so vehicles other than player-owned ones
        /// are unaffected.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(LandVehicle), "Interacted")]
        private static class InteractedPatch
        {
            // Prefix false skips the game's handler: nobody enters the vehicle.
            private static bool Prefix(LandVehicle __instance)
            {
                try
                {
                    // Uses scaled time for throttling, unlike the unscaled clock the host loop
                    // uses.
                    if (CanEnter(__instance, out string why)) return true;
                    // Logged at most once every two seconds.
                    if (UnityEngine.Time.time - _lastRefusalLog > 2f)
                    {
                        _lastRefusalLog = UnityEngine.Time.time;
                        Core.Log.Msg("[Fleet] " + Registry.Name(__instance) + " is " + why + " - not entering.");
                    }
                    return false;
                }
                catch (Exception e) { Core.Log.Error("[Fleet] lock check failed, letting the player in: " + e.Message); return true; }
            }
        }

        /// <summary>
        /// A prefix that returns nothing, so the game's purchase always proceeds; this patch only
        /// decides whether to announce it.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(DialogueHandler_VehicleSalesman), "ChoiceCallback")]
        private static class PurchasePatch
        {
            private static void Prefix(DialogueHandler_VehicleSalesman __instance, string choiceLabel)
            {
                try
                {
                    // Only the two buy choices can produce a vehicle.
                    if (choiceLabel != "BUY_CASH" && choiceLabel != "BUY_ONLINE") return;
                    DealershipListing listing = __instance.selectedVehicle;
                    if (listing == null) { Core.Log.Warning("[Fleet] purchase without a selected vehicle - not announced."); return; }

                    // A balance below the price fails the purchase, so no vehicle
                    // follows. Never announce those.
                    MoneyManager m = NetworkSingleton<MoneyManager>.Instance;
                    // The choice decides which balance pays, so only that one is compared with the
                    // price.
                    float balance = choiceLabel == "BUY_CASH" ? m.cashBalance : m.onlineBalance;
                    if (balance < listing.price)
                    { Core.Log.Msg("[Fleet] '" + listing.vehicleCode + "' purchase with " + choiceLabel + " will fail (balance " + balance + " < " + listing.price + ") - not announced."); return; }

                    string me = MyCode();
                    if (me.Length == 0) { Core.Log.Warning("[Fleet] no local player code - the new vehicle will belong to the host."); return; }
                    // The host's Announce receives this buyer and model code and matches the next
                    // new vehicle against them.
                    ChassisNet.ToHost("req.bought", new[] { me, listing.vehicleCode });
                    Core.Log.Msg("[Fleet] announced a '" + listing.vehicleCode + "' purchase by " + me + " (" + choiceLabel + ").");
                }
                catch (Exception e) { Core.Log.Error("[Fleet] could not announce the purchase - the vehicle will belong to the host: " + e); }
            }
        }

        // -- diagnostics -------------------------------------------------------

        private static string Short(string guid) => guid.Length > 6 ? guid.Substring(0, 6) : guid;

        /// <summary>
        /// Shows ById, the broadcast view, so on the host it too reflects the last applied
        /// broadcast rather than ByGuid.
        /// </summary>
        internal static string Describe()
        {
            var sb = new StringBuilder("owners me=" + MyCode() + " host=" + ChassisNet.IsHost);
            foreach (KeyValuePair<int, Rec> kv in ById) sb.Append(" [net ").Append(kv.Key).Append(" owner=").Append(kv.Value.Owner).Append(" locked=").Append(kv.Value.Locked).Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// After this, the next host Tick reloads the file and runs a first sweep again, and a
        /// client asks for a sync again.
        /// </summary>
        internal static void Reset()
        {
            ByGuid.Clear();
            ById.Clear();
            _loadedFrom = null;
            _lastBroadcast = string.Empty;
            _askedForSync = false;
            _scanned = false;
            Pending.Clear();
            FirstSeen.Clear();
            _nextScan = 0f;
        }

        // One refusal log every two seconds at most - a hold fires per frame.
        private static float _lastRefusalLog = -100f;
    }
}
