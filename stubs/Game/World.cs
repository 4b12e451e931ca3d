// Stand-in for the game's world managers (time, weather, audio, money, quests, dealership, weapons): plain state the host sets.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.GameTime
{
    /// The time of day as hhmm (e.g. 1830); one game minute passes per real second.
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public int CurrentTime { get; private set; } = 900;
        float _seconds;

        public void SetTime(int hhmm) { CurrentTime = hhmm; _seconds = 0f; }

        /// True when the time lies in [min, max), wrapping past midnight when min > max.
        public bool IsCurrentTimeWithinRange(int min, int max)
            => min <= max ? CurrentTime >= min && CurrentTime < max : CurrentTime >= min || CurrentTime < max;

        void Update()
        {
            _seconds += Time.deltaTime;
            while (_seconds >= 1f)
            {
                _seconds -= 1f;
                int m = (CurrentTime / 100 * 60 + CurrentTime % 100 + 1) % 1440;
                CurrentTime = m / 60 * 100 + m % 60;
            }
        }
    }
}

namespace Il2CppScheduleOne.Core.Weather
{
    /// Something the weather moves (wind, wetness).
    public interface IWeatherEntity { }

    /// The registry of weather entities.
    public static class EnvironmentHandler
    {
        public static readonly System.Collections.Generic.List<IWeatherEntity> Entities = new();
        public static void RegisterWeatherEntity(IWeatherEntity entity) { if (entity != null && !Entities.Contains(entity)) Entities.Add(entity); }
        public static void UnregisterWeatherEntity(IWeatherEntity entity) => Entities.Remove(entity);
    }

    public class WeatherConditions : Il2CppSystem.Object
    {
        /// 0 dry to 1 pouring.
        public float Rainy;
    }

    public class WeatherProfile : Il2CppSystem.Object
    {
        public WeatherConditions Conditions = new();
    }
}

namespace Il2CppScheduleOne.Weather
{
    using Il2CppScheduleOne.Core.Weather;

    /// The weather: one weather volume over the whole map, always active, with one profile (the host sets the rain).
    public class EnvironmentManager : NetworkSingleton<EnvironmentManager>
    {
        public readonly WeatherProfile Current = new();

        public bool HasActiveWeatherVolumes() => true;
        public WeatherProfile GetWeatherProfileFromPosition(Vector3 position) => Current;
        public void SetRain(float rainy) => Current.Conditions.Rainy = rainy;
    }
}

namespace Il2CppScheduleOne.Core.Audio
{
    public enum EAudioType { SFX = 2 }
}

namespace Il2CppScheduleOne.Audio
{
    using Il2CppScheduleOne.Core.Audio;
    using UnityEngine.Audio;

    /// The volume sliders (0-1 per type, the master at full) and the game's mixer group.
    public class AudioManager : Singleton<AudioManager>
    {
        public readonly System.Collections.Generic.Dictionary<EAudioType, float> Volumes = new();
        public AudioMixerGroup MainGameMixer = new AudioMixerGroup();

        public float GetVolume(EAudioType type, bool scaled)
        {
            return Volumes.TryGetValue(type, out float set) ? set : 1f;
        }
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;
        public float onlineBalance;
    }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active }

    /// Quest states, synced by two RPCs. On the lone host each RPC runs its logic method at once,
    /// as the network layer does for the server's own calls.
    public class QuestManager : NetworkSingleton<QuestManager>
    {
        public readonly System.Collections.Generic.Dictionary<string, EQuestState> States = new();

        /// Host side (not game API): every payload the server sent out to the clients, in order.
        public readonly System.Collections.Generic.List<string> Sent = new();

        /// Client to server: asks the server to set a quest's state.
        public void SendQuestState(string guid, EQuestState state) => RpcLogic___SendQuestState_2441224929(guid, state);

        /// Server to everyone (or one connection): a quest's state.
        public void ReceiveQuestState(NetworkConnection conn, string guid, EQuestState state) { Sent.Add(guid); RpcLogic___ReceiveQuestState_3106457045(conn, guid, state); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SendQuestState_2441224929(string guid, EQuestState state) => ReceiveQuestState(null, guid, state);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___ReceiveQuestState_3106457045(NetworkConnection conn, string guid, EQuestState state) => States[guid] = state;
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    using Il2CppScheduleOne.Money;
    using Il2CppScheduleOne.NPCs.CharacterClasses.Jeremy;
    using Il2CppScheduleOne.Vehicles;

    /// The dealership salesman's dialogue: a chosen car is bought with cash or from the bank and spawned on the lot.
    public class DialogueHandler_VehicleSalesman : MonoBehaviour
    {
        public DealershipListing selectedVehicle;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChoiceCallback(string choiceLabel)
        {
            if (selectedVehicle == null || (choiceLabel != "BUY_CASH" && choiceLabel != "BUY_ONLINE")) return;
            MoneyManager m = NetworkSingleton<MoneyManager>.Instance;
            if (m == null || !NetworkSingleton<VehicleManager>.InstanceExists) return;
            bool cash = choiceLabel == "BUY_CASH";
            if ((cash ? m.cashBalance : m.onlineBalance) < selectedVehicle.price) { System.Console.WriteLine("[Game] insufficient funds"); return; }
            if (cash) m.cashBalance -= selectedVehicle.price; else m.onlineBalance -= selectedVehicle.price;
            NetworkSingleton<VehicleManager>.Instance.SpawnAndReturnVehicle(selectedVehicle.vehicleCode,
                transform.position + transform.forward * 6f, transform.rotation, true);
        }
    }
}

namespace Il2CppScheduleOne.Equipping
{
    using Il2CppScheduleOne.NPCs;
    using Il2CppScheduleOne.PlayerScripts;

    /// A held gun: a click fires along the player's view and damages the first NPC body hit.
    public class Equippable_RangedWeapon : MonoBehaviour
    {
        public float Damage = 35f;
        public float Range = 40f;

        void Update()
        {
            if (!GameInput.IsTyping && GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) Fire();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire()
        {
            Transform from = PlayerSingleton<PlayerCamera>.InstanceExists && PlayerSingleton<PlayerCamera>.Instance.Camera != null
                ? PlayerSingleton<PlayerCamera>.Instance.Camera.transform : transform;
            NPC best = null; float bestDistance = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(from.position, from.forward, Range, ~0, QueryTriggerInteraction.Ignore))
            {
                NPC npc = hit.collider != null ? hit.collider.GetComponentInParent<NPC>() : null;
                if (npc != null && npc.Health != null && hit.distance < bestDistance) { best = npc; bestDistance = hit.distance; }
            }
            if (best != null) best.Health.TakeDamage(Damage);
        }
    }
}
