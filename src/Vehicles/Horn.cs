using System.Collections;
using System.Globalization;
using Chassis.Api;
using Chassis.Net;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis.Vehicles {
    /// <summary>
    /// The horn: its own AudioSource on the vehicle, with the clip taken
    /// from the mod's sounds rather than the game's vehicle audio.
    ///
    /// A honk goes to the host first. The host only passes it on when the
    /// sender sits in the vehicle or owns it, and then relays it to every
    /// machine, this one included, and each machine plays it locally.
    /// </summary>
    internal static class Horn {
        internal const KeyCode Key = KeyCode.G;

        /// <summary>Seconds each step of a flash lasts.</summary>
        private const float FlashStep = 0.35f;

        /// <summary>The lights go on and off this many times in one flash.</summary>
        private const int Flashes = 2;

        /// <summary>The vehicle whose horn we hold right now - null when the key is up.</summary>
        private static LandVehicle _held;
        private static int _heldId;
        private const string HeldSource = "ChassisHornHeld";

        /// <summary>
        /// Pressing the key in the driver's seat asks for a held horn on
        /// that vehicle. Releasing the key, leaving the seat or losing the
        /// vehicle asks the host to stop it.
        /// </summary>
        internal static void Tick() {
            // While a held horn is on, only the release conditions are checked; a new press cannot
            // start a second horn until this one is stopped.
            if (_heldId != 0) {
                if (_held == null) {
                    Release("the vehicle is gone");
                    return;
                }
                if (!_held.LocalPlayerIsDriver) {
                    Release("the driver left the seat");
                    return;
                }
                // The host is asked to stop once; after Release clears _heldId the next tick goes
                // back to waiting for a fresh key press.
                if (!Input.GetKey(Key)) Release(Key + " released");
                return;
            }
            if (!Input.GetKeyDown(Key) || Il2CppScheduleOne.GameInput.IsTyping) return;
            Player player = Player.Local;
            LandVehicle lv = player != null && player.CurrentVehicle != null
                ? player.CurrentVehicle.GetComponent<LandVehicle>() : null;
            if (lv == null || !lv.LocalPlayerIsDriver) return;
            if (lv.State != null && !lv.State.IsAcceptingInput) return;
            // The held state is recorded only when the request went out, so a failed send never
            // leaves a horn waiting for a release.
            if (!Send(lv, false, true)) return;
            _held = lv;
            // The net id is kept beside the vehicle so the stop request can still name it after
            // the vehicle itself is gone.
            _heldId = Ids.Of(lv);
        }

        private static void Release(string why) {
            // The stop goes through the host like the honk, so every machine stops the same held
            // source.
            ChassisNet.ToHost("req.honk.stop", new string[] { _heldId.ToString(CultureInfo.InvariantCulture) });
            Core.Log.Msg("[Horn] horn of net " + _heldId + " stops (" + why + ").");
            _held = null;
            _heldId = 0;
        }

        /// <summary>
        /// A single honk, optionally with a flash of the lights, sent
        /// through the host like the key's.
        /// </summary>
        internal static void Request(LandVehicle lv, bool flash) { Send(lv, flash, false); }

        /// <summary>
        /// One honk request to the host: the vehicle's net id, our player's
        /// net id, whether to flash and whether the horn is held.
        /// </summary>
        private static bool Send(LandVehicle lv, bool flash, bool hold) {
            if (lv == null) { Core.Log.Warning("[Horn] honk asked for a vehicle that is gone."); return false; }
            Player player = Player.Local;
            if (player == null) { Core.Log.Warning("[Horn] honk asked before the local player exists."); return false; }
            // Fields in order: vehicle net id, player net id, flash flag, hold flag, with "1" for
            // true and "0" for false; ids use the invariant culture so every machine parses them
            // alike.
            ChassisNet.ToHost("req.honk", new string[] {
                Ids.Of(lv).ToString(CultureInfo.InvariantCulture),
                Ids.Of(player).ToString(CultureInfo.InvariantCulture),
                flash ? "1" : "0", hold ? "1" : "0" });
            return true;
        }

        /// <summary>
        /// HOST side. Relays the honk to every machine, the sender's
        /// included, so each plays it once, and flashes the lights when asked.
        /// </summary>
        internal static void HostHonk(int vehicle, int player, bool flash, bool hold) {
            LandVehicle lv = Registry.ById(vehicle);
            if (lv == null) { Core.Log.Warning("[Horn] honk for net " + vehicle + ", which is not here - dropped."); return; }
            Player who = Ids.PlayerById(player);
            if (who == null) { Core.Log.Warning("[Horn] honk from player net " + player + ", who is not here - dropped."); return; }
            // Someone who neither sits in the vehicle nor owns it gets no honk.
            if (!Inside(lv, who) && !Fleet.IsOwner(lv, who.PlayerCode))
                { Core.Log.Msg("[Horn] " + who.PlayerName + " neither sits in nor owns " + Registry.Name(lv) + " - no honk."); return; }
            // Only the vehicle id and hold flag are relayed; the flash runs here on the host and
            // is never sent on.
            ChassisNet.ToAll("honk", new string[] { vehicle.ToString(CultureInfo.InvariantCulture), hold ? "1" : "0" });
            if (flash) Flash(lv);
        }

        /// <summary>Whether the player sits in any seat of the vehicle.</summary>
        private static bool Inside(LandVehicle lv, Player p) {
            var seats = lv.Seats;
            if (seats == null) return false;
            foreach (VehicleSeat s in seats)
                if (s != null && s.Occupant == p) return true;
            return false;
        }

        /// <summary>
        /// CLIENT side. Plays the horn locally, so it happens exactly once
        /// per machine, wherever the honk came from.
        /// </summary>
        internal static void OnHonk(int vehicle, bool hold) {
            LandVehicle lv = Registry.ById(vehicle);
            if (lv == null) { Core.Log.Warning("[Horn] honk for net " + vehicle + ", which is not here."); return; }
            HornProfile h = ChassisApi.For(lv)?.Horn;
            try {
                // 'horn' is the chosen sound; without a choice the profile's clip plays.
                string chosen = Chassis.Tune.State.Get(lv, "horn");
                AudioClip clip = Sounds.Get(!string.IsNullOrEmpty(chosen) ? chosen : h?.Clip, Sounds.Horn);
                // Without a horn profile the sound sits 0.6 above and 1.8 ahead of the vehicle's
                // origin, in its local space.
                Vector3 pos = h != null ? h.Position : new Vector3(0, 0.6f, 1.8f);
                float volume = (h != null ? h.Volume : 0.8f) * Sounds.Volume();
                if (hold) {
                    // One named source per vehicle, so a held horn can be
                    // stopped when the key comes up.
                    AudioSource source = Sounds.On(lv, HeldSource, pos);
                    source.clip = clip;
                    source.loop = true;
                    source.volume = volume;
                    source.Play();
                    // When nobody is in the vehicle any more, the held horn stops on its own.
                    MelonCoroutines.Start(StopWhenEmpty(lv, source));
                } else {
                    // A one-shot shares the "ChassisHorn" source with the lock chirp, so neither
                    // cuts the other off.
                    Sounds.On(lv, "ChassisHorn", pos).PlayOneShot(clip, volume);
                }
                Core.Log.Msg("[Horn] " + (hold ? "horn held on " : "honked ") + Registry.Name(lv)
                    + " at " + lv.transform.position.ToString("F0") + ".");
            } catch (System.Exception e) { Core.Log.Error("[Horn] could not play the horn of " + Registry.Name(lv) + ": " + e); }
        }

        /// <summary>
        /// CLIENT side. Stops the held horn source on the vehicle.
        /// </summary>
        internal static void OnStop(int vehicle) {
            LandVehicle lv = Registry.ById(vehicle);
            if (lv == null) { Core.Log.Warning("[Horn] horn stop for net " + vehicle + ", which is not here."); return; }
            // The held source is found by its child name, so it must match the name Sounds.On
            // gives it in OnHonk.
            Transform held = lv.transform.Find(HeldSource);
            AudioSource source = held != null ? held.GetComponent<AudioSource>() : null;
            if (source == null) { Core.Log.Warning("[Horn] horn stop for " + Registry.Name(lv) + ", which has no held horn."); return; }
            source.Stop();
            Core.Log.Msg("[Horn] horn of " + Registry.Name(lv) + " stopped.");
        }

        private static IEnumerator StopWhenEmpty(LandVehicle lv, AudioSource source) {
            while (lv != null && source != null && source.isPlaying && lv.IsOccupied) yield return null;
            // A source already stopped by OnStop, or a destroyed vehicle, means there is nothing
            // left to do.
            if (lv == null || source == null || !source.isPlaying) yield break;
            source.Stop();
            Core.Log.Msg("[Horn] horn of " + Registry.Name(lv) + " stopped: nobody drives it.");
        }

        // --- the chirp on locking and unlocking ---------------------------

        /// <summary>One machine's lock chirp: once for unlocking, twice for locking.</summary>
        internal static void OnChirp(int vehicle, bool locked) {
            LandVehicle lv = Registry.ById(vehicle);
            if (lv == null) { Core.Log.Warning("[Horn] lock chirp for net " + vehicle + ", which is not here."); return; }
            if (!PlayChirp(lv)) return;
            // The second chirp of a lock comes 0.22 s after the first.
            if (locked) MelonCoroutines.Start(SecondChirp(lv));
            Core.Log.Msg("[Horn] " + (locked ? "lock" : "unlock") + " chirp on " + Registry.Name(lv) + ".");
        }

        private static IEnumerator SecondChirp(LandVehicle lv) {
            yield return new WaitForSeconds(0.22f);
            // The vehicle may be destroyed during the 0.22 s wait.
            if (lv == null) { Core.Log.Warning("[Horn] second lock chirp: the vehicle is gone."); yield break; }
            PlayChirp(lv);
        }

        private static bool PlayChirp(LandVehicle lv) {
            HornProfile h = ChassisApi.For(lv)?.Horn;
            try {
                AudioClip clip = Sounds.Get(h?.Chirp, Sounds.Chirp);
                Sounds.On(lv, "ChassisHorn", h != null ? h.Position : new Vector3(0, 0.6f, 1.8f))
                    .PlayOneShot(clip, 0.7f * Sounds.Volume());
                return true;
            } catch (System.Exception e) { Core.Log.Error("[Horn] could not play the lock chirp of " + Registry.Name(lv) + ": " + e.Message); return false; }
        }

        // --- the lights ---------------------------------------------------

        /// <summary>
        /// Flashes the vehicle's headlights and restores what it found.
        /// </summary>
        internal static void Flash(LandVehicle lv) {
            if (lv == null || lv.lights == null) {
                Core.Log.Warning("[Horn] " + Registry.Name(lv) + " has no lights to flash.");
                return;
            }
            MelonCoroutines.Start(FlashRoutine(lv));
        }

        private static IEnumerator FlashRoutine(LandVehicle lv) {
            var lights = lv.lights;
            // The starting state is what gets restored, so a flash works with the lights on or
            // off.
            bool was = lights.HeadlightsOn;
            // Flashes * 2 = 4 steps of 0.35 s: toggled, back, toggled, back, about 1.4 s in all.
            for (int i = 0; i < Flashes * 2; i++) {
                if (lv == null || lights == null) { Core.Log.Warning("[Horn] the flashing vehicle is gone."); yield break; }
                bool failed = false;
                // Even steps show the opposite of the starting state, odd steps bring it back.
                try { lights.HeadlightsOn = i % 2 == 0 ? !was : was; }
                catch (System.Exception e) { Core.Log.Error("[Horn] flashing the lights failed: " + e.Message); failed = true; }
                if (failed) yield break;
                yield return new WaitForSeconds(FlashStep);
            }
            if (lv == null || lights == null) yield break;
            // This set is repeated after the loop, which already ends on the starting state, so
            // the lights end where they began.
            lights.HeadlightsOn = was;
            Core.Log.Msg("[Horn] flashed the headlights of " + Registry.Name(lv) + ".");
        }
    }
}
