// Stand-in for the game's save system (Il2CppScheduleOne.Persistence): the loaded save folder, and a save that writes the game's files and prunes unlisted ones.
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Persistence;

/// Knows which save folder the world was loaded from (set by the host when it loads one).
public class LoadManager : Singleton<LoadManager>
{
    public string LoadedGameFolderPath { get; set; }
}

public class SaveManager : Singleton<SaveManager>
{
    /// The file names the save keeps; everything else in the folder is deleted when the save finishes.
    public Il2CppSystem.Collections.Generic.List<string> ApprovedBaseLevelPaths = new();
    string _finishing;

    /// The game's save (menu, sleep, autosave): saves into the loaded folder.
    public void Save()
    {
        string folder = Singleton<LoadManager>.InstanceExists ? Singleton<LoadManager>.Instance.LoadedGameFolderPath : null;
        if (!string.IsNullOrEmpty(folder)) Save(folder);
    }

    /// Writes the game's own files and lists them as kept; the unlisted files go at the end of the frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(string saveFolderPath)
    {
        Directory.CreateDirectory(saveFolderPath);
        ApprovedBaseLevelPaths.Clear();
        File.WriteAllText(Path.Combine(saveFolderPath, "Game.json"), "{ \"SavedAt\": \"" + System.DateTime.UtcNow.ToString("o") + "\" }\n");
        ApprovedBaseLevelPaths.Add("Game.json");
        // The owned vehicles by code and GUID, so loading this save brings the same cars back (HostWorld.Load).
        var cars = new System.Text.StringBuilder();
        if (Vehicles.VehicleManager.InstanceExists)
            foreach (var v in Vehicles.VehicleManager.Instance.AllVehicles)
                if (v != null && v.IsPlayerOwned) cars.Append(v.vehicleCode).Append('|').Append(v.GUID).Append('\n');
        File.WriteAllText(Path.Combine(saveFolderPath, "Vehicles.txt"), cars.ToString());
        ApprovedBaseLevelPaths.Add("Vehicles.txt");
        _finishing = saveFolderPath;
        System.Console.WriteLine("[Game] saving to " + saveFolderPath);
    }

    // The save completes after the frame's work: base-level files nobody listed are removed.
    void LateUpdate()
    {
        if (_finishing == null) return;
        string folder = _finishing;
        _finishing = null;
        foreach (string f in Directory.GetFiles(folder))
            if (!ApprovedBaseLevelPaths.Contains(Path.GetFileName(f))) File.Delete(f);
    }
}
