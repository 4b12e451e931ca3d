// Stand-in for the game's singleton bases and settings (Il2CppScheduleOne.DevUtilities): plain static instance slots.
using Il2CppFishNet.Object;
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities;

// The game sets the slot in Awake; here the constructor does it (a component is awoken as it is
// added), so a subclass that declares its own Awake cannot forget it, and a copy made by
// Instantiate (no constructor runs) is found on first use. A destroyed instance compares equal to
// null, so InstanceExists turns false with it.
public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    static T _instance;
    protected Singleton() { _instance = (T)this; }
    public static T Instance => _instance != null ? _instance : (_instance = FindObjectOfType<T>());
    public static bool InstanceExists => Instance != null;
}

/// A networked singleton (managers that live on the server and are mirrored to clients).
public abstract class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
{
    static T _instance;
    protected NetworkSingleton() { _instance = (T)this; }
    public static T Instance => _instance != null ? _instance : (_instance = FindObjectOfType<T>());
    public static bool InstanceExists => Instance != null;
}

/// A singleton that exists once per machine on the local player's rig (camera, movement).
public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
{
    static T _instance;
    protected PlayerSingleton() { _instance = (T)this; }
    public static T Instance => _instance != null ? _instance : (_instance = FindObjectOfType<T>());
    public static bool InstanceExists => Instance != null;
}

/// The player's settings; only the mouse look sensitivity is read.
public class Settings : Singleton<Settings>
{
    public float LookSensitivity = 1f;
}
