/*
 * Runs as a MelonLoader mod. At start-up it applies the networking and repaint Harmony patches,
 * registers the built-in profiles, loads module settings, and clears gauge and control caches
 * whenever the profile registry changes. While the "Main" scene is loaded, it ticks every module
 * each Update and LateUpdate through Guard, which catches a module's exception and rate-limits its
 * log lines per module name. Leaving or unloading a scene clears the in-world flag and resets all
 * module state.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Chassis
{
    /// <summary>
    /// Entry point. One job: run the small modules every frame, and make sure
    /// a failure in one of them stays in it.
    ///
    /// Every module is Reset() when the player leaves the world, so a new world
    /// starts clean instead of inheriting a previous save's vehicle references.
    /// </summary>
    public sealed class Core : MelonMod
    {
        /// <summary>
        /// True only after "Main" has loaded and before any scene unloads; both tick methods return
        /// at once while it is false.
        /// </summary>
        private bool _inWorld;

        // Dedup for Guard(): a failing module is logged at most once every 5 s,
        // with a count of the repeats that were muted in between.
        private static readonly Dictionary<string, float> _lastError = new Dictionary<string, float>();
        /// <summary>
        /// Per module name, how many errors were swallowed since that name was last logged; set
        /// back to zero each time a line is logged.
        /// </summary>
        private static readonly Dictionary<string, int> _muted = new Dictionary<string, int>();

        public static Core Instance { get; private set; }
        public static MelonLogger.Instance Log { get; private set; }

        public override void OnInitializeMelon()
        {
            // Log is set before any other step because Guard and the messages below write through
            // it.
            Instance = this;
            Log = LoggerInstance;

            // Counted before ChassisNet and RepaintPatch add their own patches, so the number
            // covers only what MelonLoader applied from attributes.
            int patched = 0;
            foreach (var _ in HarmonyInstance.GetPatchedMethods()) patched++;
            Log.Msg("[Core] Harmony patches applied by MelonLoader on " + patched + " method(s).");
            Net.ChassisNet.Apply(HarmonyInstance);
            Net.ChassisSync.Init();
            Tune.RepaintPatch.Apply(HarmonyInstance);
            // The shipped profiles go in as registered ones, so a UserData/Chassis file of the
            // same code still wins.
            foreach (var p in Api.BuiltInProfiles.All()) Api.ChassisApi.Register(p);

            Interior.BaseInterior.LoadSetting();
            Instruments.Sources.LoadSetting();
            Vehicles.Steering.LoadSetting();
            Vehicles.Bindings.Load();

            // The argument is ignored; any registry change drops every cached gauge and control so
            // they rebuild against the current profiles.
            Api.ChassisApi.Changed += _ =>
            {
                Instruments.Gauges.ForgetAll();
                Instruments.Controls.ForgetAll();
            };

            Log.Msg("Chassis loaded.");
        }


        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Loading any other scene leaves the world, so its modules are reset straight away.
            _inWorld = sceneName == "Main";
            if (!_inWorld) ResetWorld();
        }

        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            // Unloading any scene, Main included, stops ticking until Main loads again.
            _inWorld = false;
            ResetWorld();
        }

        private static void ResetWorld()
        {
            Seating.FirstPersonView.Reset();
            Seating.Occupants.Reset();
            Rideables.Showroom.Reset();
            Rideables.PropSwap.Reset();
            Rideables.Push.Reset();
            Vehicles.Registry.Reset();
            Vehicles.Fleet.Reset();
            Vehicles.Indicators.Reset();
            Vehicles.KeyHints.Reset();
            Vehicles.Parts.Reset();
            Vehicles.AutoLights.Reset();
            Interior.BaseInterior.Reset();
            Interior.ShellCut.Reset();
            Seating.NpcRiders.Reset();
            Seating.SeatedTargets.Reset();
            Instruments.Store.Reset();
            Instruments.Odometer.Reset();
            Instruments.Pedals.Reset();
            Instruments.Sources.Reset();
            Instruments.Gauges.Reset();
            Instruments.Controls.Reset();
            Instruments.Cockpit.Reset();
            Instruments.Watch.Reset();
            Tune.State.Reset();
            Tune.Apply.Reset();
        }


        public override void OnLateUpdate()
        {
            // LateUpdate runs after every Update this frame, so these ticks see the positions the
            // Update ticks produced.
            if (!_inWorld) return;
            Guard("parts", Vehicles.Parts.LateTick);
            Guard("pusher pose", Rideables.Push.LateTick);
            Guard("grips", Seating.SeatRig.LateTick);
        }

        public override void OnUpdate()
        {
            if (!_inWorld) return;
            Guard("vehicles", Vehicles.Registry.Tick);
            Guard("interior", Interior.BaseInterior.Tick);
            Guard("npc riders", Seating.NpcRiders.Tick);
            Guard("seated targets", Seating.SeatedTargets.Tick);
            Guard("owners", Vehicles.Fleet.Tick);
            Guard("horn", Vehicles.Horn.Tick);
            Guard("indicators", Vehicles.Indicators.Tick);
            Guard("auto lights", Vehicles.AutoLights.Tick);
            Guard("showroom", Rideables.Showroom.Tick);
            Guard("prop swap", Rideables.PropSwap.Tick);
            Guard("push", Rideables.Push.Tick);
            Guard("view", Seating.FirstPersonView.Tick);
            Guard("key hints", Vehicles.KeyHints.Tick);
            Guard("pedals", Instruments.Pedals.Tick);
            Guard("odometer", Instruments.Odometer.Tick);
            Guard("gauges", Instruments.Gauges.Tick);
            Guard("switches", Instruments.Controls.Tick);
            Guard("cockpit", Instruments.Cockpit.Tick);
            Guard("driving events", Instruments.Watch.Tick);
            Guard("tuning state", Tune.State.Tick);
            Guard("tuning", Tune.Apply.Tick);
            Guard("sweep", Seating.Occupants.Sweep);

            // These two run every in-world frame but are not wrapped in Guard.
            Debugging.ConsoleRegistration.EnsureRegistered();
            Debugging.DebugConsolePatch.FlushToConsole();
        }

        /// <summary>
        /// Each module is called inside its own try block, so an exception ends only that module's
        /// work for the frame and the remaining calls still run.
        /// </summary>
        private static void Guard(string what, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                // A repeat within 5 s is only counted; the count is reported
                // with the next line that gets through.
                float last;
                int muted;
                // The window is measured from the last logged error. Example: failures at 0, 1, 3
                // and 6 s log at 0, count 1 and 3 as muted (2), then log at 6 with "and 2 more"
                // because 6 - 0 reaches 5.
                if (_lastError.TryGetValue(what, out last) && Time.time - last < 5f)
                {
                    _muted.TryGetValue(what, out muted);
                    _muted[what] = muted + 1;
                    return;
                }
                _lastError[what] = Time.time;
                // The muted count is read before it is zeroed so the message can report it.
                _muted.TryGetValue(what, out muted);
                _muted[what] = 0;
                Log.Error("[Core] " + what + " failed this frame"
                           + (muted > 0 ? " (and " + muted + " more time(s) in the last 5 s)" : "") + ": " + e);
            }
        }
    }
}
