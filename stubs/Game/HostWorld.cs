// Stand-in for the game's loading of its world scene (host side, not game API): the managers, the
// console, the local player and a few vehicles, as the "Main" scene would hold them.
using System.Collections.Generic;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using UnityEngine;

namespace Il2CppScheduleOne;

public static class HostWorld
{
    public static readonly List<LandVehicle> Vehicles = new();

    /// Loads "Main" from the save folder: managers first (their Awake runs as they are added), then
    /// the player, then one vehicle per code in a row in front of the player, 6 m apart.
    public static Player Load(string saveFolder, params string[] codes)
    {
        Vehicles.Clear();
        Engine.LoadScene("Main");
        new GameObject("Console").AddComponent<Console>();
        new GameObject("GameInput").AddComponent<GameInput>();
        new GameObject("HUD").AddComponent<HUD>();
        new GameObject("InputPromptsManager").AddComponent<InputPromptsManager>();
        new GameObject("TimeManager").AddComponent<TimeManager>();
        new GameObject("EnvironmentManager").AddComponent<EnvironmentManager>();
        new GameObject("AudioManager").AddComponent<AudioManager>();
        new GameObject("MoneyManager").AddComponent<MoneyManager>();
        new GameObject("QuestManager").AddComponent<QuestManager>();
        new GameObject("LoadManager").AddComponent<LoadManager>().LoadedGameFolderPath = saveFolder;
        new GameObject("SaveManager").AddComponent<SaveManager>();
        var vm = new GameObject("VehicleManager").AddComponent<VehicleManager>();
        Player p = Player.Create("Host", "host", true);
        for (int i = 0; i < codes.Length; i++)
            Vehicles.Add(vm.SpawnAndReturnVehicle(codes[i], new Vector3(i * 6f, 0f, 5f), Quaternion.identity, true));
        return p;
    }
}
