using HarmonyLib;
using Il2CppScheduleOne.Persistence;
using MelonLoader;

namespace Chassis.Vehicles
{
    // The game deletes every file in a save folder except the ones it is told to keep, so a file
    // nobody has listed there does not survive the next save.
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save), typeof(string))]
    internal static class SaveFiles
    {
        static void Prefix()
        {
            // Only the host writes Chassis' files; clients leave the save alone.
            if (!Net.ChassisNet.IsHost) return;
            try
            {
                // Makes sure Chassis' files are loaded before they are written again.
                Fleet.EnsureLoaded();
                Instruments.Store.EnsureLoaded();
                Tune.State.EnsureLoaded();
            }
            catch (System.Exception e) { Core.Log.Error($"[Save] reading Chassis' files before the save failed: {e}"); }
        }

        static void Postfix(SaveManager __instance)
        {
            if (!Net.ChassisNet.IsHost) return;
            try
            {
                // Added after the game's Save has run, so the names are in the list that decides
                // which files are kept.
                var paths = __instance.ApprovedBaseLevelPaths;
                if (paths == null)
                {
                    Core.Log.Warning("[Save] the game has no list of kept files - Chassis' files may be deleted at the end of the save.");
                }
                else
                {
                    // Checked first so repeated saves do not list a name twice.
                    if (!paths.Contains(Fleet.FileName)) paths.Add(Fleet.FileName);
                    if (!paths.Contains(Instruments.Store.FileName)) paths.Add(Instruments.Store.FileName);
                    if (!paths.Contains(Tune.State.FileName)) paths.Add(Tune.State.FileName);
                }
            }
            catch (System.Exception e) { Core.Log.Error($"[Save] could not mark Chassis' files as kept: {e}"); }

            // Each store is saved in its own try, so one failure does not stop the others.
            try { Fleet.SaveWithGame(); }
            catch (System.Exception e) { Core.Log.Error($"[Save] saving the owner records failed: {e}"); }
            try { Instruments.Store.Save(); }
            catch (System.Exception e) { Core.Log.Error($"[Save] saving the cockpits failed: {e}"); }
            try { Tune.State.Save(); }
            catch (System.Exception e) { Core.Log.Error($"[Save] saving the tuning failed: {e}"); }
        }
    }
}
