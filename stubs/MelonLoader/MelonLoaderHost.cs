// Stand-in for MelonLoader's own part (not loader API as such): loading a mod, relaying scenes and frames, and its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader.Utils;
using UnityEngine;

namespace MelonLoader
{
    /// The host's hand on the loader: start a mod as the loader does, stop it so the next start is fresh.
    public static class MelonLoaderHost
    {
        static MelonMod _mod;
        static Action _update, _lateUpdate;
        static Action<int, string> _loaded, _unloaded;

        /// Finds the assembly's [MelonInfo] mod, creates it, applies its Harmony patches, initialises it and relays the
        /// engine's scenes and frames to it (the current scene at once, if one is loaded).
        public static MelonMod Start(Assembly modAssembly)
        {
            if (_mod != null) Stop();
            MelonInfoAttribute info = modAssembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(modAssembly.GetName().Name + " has no [assembly: MelonInfo] - it is not a mod.");
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            MelonLogger.DefaultName = info.Name;

            var mod = (MelonMod)Activator.CreateInstance(info.SystemType, true);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(modAssembly.GetName().Name + "." + info.Name);
            try { mod.HarmonyInstance.PatchAll(modAssembly); }
            catch (Exception e)
            {
                mod.LoggerInstance.Error("Harmony patching failed, the mod is not loaded: " + e);
                mod.HarmonyInstance.UnpatchAll(mod.HarmonyInstance.Id);
                throw;
            }
            _mod = mod;
            mod.OnInitializeMelon();

            // A failing callback is logged and the game goes on, as the loader does.
            _update = () => Guard(mod, "OnUpdate", mod.OnUpdate);
            _lateUpdate = () => Guard(mod, "OnLateUpdate", mod.OnLateUpdate);
            _loaded = (i, n) => Guard(mod, "OnSceneWasLoaded", () => mod.OnSceneWasLoaded(i, n));
            _unloaded = (i, n) => Guard(mod, "OnSceneWasUnloaded", () => mod.OnSceneWasUnloaded(i, n));
            Engine.Updated += _update;
            Engine.LateUpdated += _lateUpdate;
            Engine.SceneLoaded += _loaded;
            Engine.SceneUnloaded += _unloaded;
            if (Engine.ActiveSceneName != null) _loaded(Engine.ActiveSceneIndex, Engine.ActiveSceneName);
            return mod;
        }

        /// Unhooks the mod, removes its patches, stops its coroutines, saves and forgets the preferences.
        public static void Stop()
        {
            if (_mod == null) return;
            Engine.Updated -= _update;
            Engine.LateUpdated -= _lateUpdate;
            Engine.SceneLoaded -= _loaded;
            Engine.SceneUnloaded -= _unloaded;
            _mod.HarmonyInstance.UnpatchAll(_mod.HarmonyInstance.Id);
            MelonCoroutines.StopAll();
            try { MelonPreferences.Save(); }
            catch (IOException e) { _mod.LoggerInstance.Error("saving the preferences failed: " + e.Message); }
            MelonPreferences.Forget();
            _mod = null;
        }

        static void Guard(MelonMod mod, string what, Action a)
        {
            try { a(); }
            catch (Exception e) { mod.LoggerInstance.Error(what + " failed: " + e); }
        }
    }

    /// Coroutines stepped once a frame after the Update messages: `yield return null` waits a frame,
    /// WaitForSeconds waits game time; anything else yielded waits a frame.
    public static class MelonCoroutines
    {
        sealed class Routine { public IEnumerator It; public float WakeAt; public int Frame; }
        static readonly List<Routine> _running = new();

        /// Runs the routine to its first yield at once, as the engine does, then on from frame to frame.
        public static object Start(IEnumerator routine)
        {
            Engine.Updated -= Step;
            Engine.Updated += Step;
            var r = new Routine { It = routine };
            if (Advance(r)) _running.Add(r);
            return routine;
        }

        static bool Advance(Routine r)
        {
            r.Frame = Time.frameCount;
            try { if (!r.It.MoveNext()) return false; }
            catch (Exception e)
            {
                MelonLogger.Error("Unhandled exception in coroutine. It will not continue executing.\n" + e);
                return false;
            }
            r.WakeAt = r.It.Current is WaitForSeconds w ? Time.time + w.Seconds : 0f;
            return true;
        }

        static void Step()
        {
            foreach (Routine r in _running.ToArray())
            {
                // One step a frame: a routine started (or stepped) in this frame waits for the next.
                if (r.Frame == Time.frameCount || r.WakeAt > Time.time) continue;
                if (!Advance(r)) _running.Remove(r);
            }
        }

        internal static void StopAll() { _running.Clear(); Engine.Updated -= Step; }
    }
}
