using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Audio;

namespace Chassis.Vehicles;

/*
    The vehicle sounds. Missions register clips under a name; a name that
    is not registered falls back to a built-in sound, synthesised on first
    use: the horn, the chirp, and the "click"/"tick"/"tock" knocks.
*/
internal static class Sounds
{
    // The built-in names. The rest belong to the mission that registers them.
    internal const string Horn = "chassis.horn";
    /// <summary>
    /// Chirp, Click, Tick and Tock must stay distinct from Horn: any fallback not matched in Get's
    /// switch builds the horn, under the name Horn.
    /// </summary>
    internal const string Chirp = "chassis.chirp";
    internal const string Click = "chassis.click";
    internal const string Tick = "chassis.tick";
    internal const string Tock = "chassis.tock";

    private const int Rate = 44100;

    /// <summary>
    /// Names match ignoring case, so "Chassis.Horn" and "chassis.horn" are one entry, and a later
    /// Register under either replaces the clip.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, AudioClip> _clips =
        new System.Collections.Generic.Dictionary<string, AudioClip>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Names already warned about; each missing name is reported once, and registering it clears
    /// the mark.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _missing =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    private static AudioMixerGroup _group;
    private static bool _noManager;

    private const string CabinName = "ChassisCabin";

    internal static void Register(string name, AudioClip clip)
    {
        if (string.IsNullOrEmpty(name)) throw new System.ArgumentException("a sound needs a name");
        if (clip == null) throw new System.ArgumentNullException(nameof(clip));
        // Marks the clip to survive unused-asset unloading, since it is held only in this
        // dictionary.
        clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        _clips[name] = clip;
        _missing.Remove(name);
        Core.Log.Msg("[Sound] '" + name + "' registered, " + clip.length.ToString("F2") + " s.");
    }

    internal static bool Has(string name) =>
        !string.IsNullOrEmpty(name) && (_clips.TryGetValue(name, out AudioClip c) && c != null || BuiltIn(name) != null);

    /// <summary>A built-in name in its own spelling, or null: known before it is first made.</summary>
    private static string BuiltIn(string name) => System.Array.Find(new[] { Horn, Chirp, Click, Tick, Tock },
        b => string.Equals(b, name, System.StringComparison.OrdinalIgnoreCase));

    /* What a vehicle plays: the mission's clip under its name, or, when
       the name is unregistered, the built-in sound under the fallback
       name, made on first use. */
    internal static AudioClip Get(string name, string fallback)
    {
        if (!string.IsNullOrEmpty(name))
        {
            if (_clips.TryGetValue(name, out AudioClip given) && given != null) return given;
            // A built-in name not made yet is made below as itself.
            if (BuiltIn(name) != null) fallback = BuiltIn(name);
            // HashSet.Add is false when the name is already there, so the warning is logged once
            // per name.
            else if (_missing.Add(name))
                Core.Log.Warning("[Sound] '" + name + "' is not registered, the built-in " + fallback + " plays instead.");
        }
        // A built-in is made once and then cached under its fallback name; a mission can also
        // register a clip under a built-in name to replace it.
        if (_clips.TryGetValue(fallback, out AudioClip c) && c != null) return c;
        AudioClip built;
        switch (fallback)
        {
            case Chirp:
                built = Synth(Chirp, 0.09f, new[] { 1760f }, 3);
                break;
            case Click:
                built = Knock(Click, 0.035f, 2900f, 0.55f, 1);
                break;
            case Tick:
                built = Knock(Tick, 0.025f, 2200f, 0.35f, 2);
                break;
            case Tock:
                built = Knock(Tock, 0.025f, 1500f, 0.35f, 3);
                break;
            // Any other fallback, the horn's included, builds the horn, stored under the fallback
            // name it was asked for.
            default:
                // A 0.55 s horn: 415 and 494 Hz, each with harmonics 1, 3, 5 and 7.
                built = Synth(Horn, 0.55f, new[] { 415f, 494f }, 7);
                break;
        }
        _clips[fallback] = built;
        return built;
    }

    /* A short metallic knock: a decaying tone plus a thin burst of noise. */
    private static AudioClip Knock(string name, float length, float tone, float noise, int seed)
    {
        // Sample count: a 0.035 s click at 44100 Hz is 1544 samples.
        int n = Mathf.RoundToInt(length * Rate);
        float[] d = new float[n];
        // A fixed seed gives the same noise every time the sound is built.
        var rng = new System.Random(seed);
        float tau = Mathf.PI * 2f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // The tone's decay time is 22% of the length, 0.0077 s for the click; the noise burst
            // fades far faster, in 2 ms.
            float tick = Mathf.Exp(-t / (length * 0.22f));
            float burst = Mathf.Exp(-t / 0.002f);
            float hiss = (float)(rng.NextDouble() * 2.0 - 1.0);
            // The 0.5 factor keeps the sum inside -1..1 while noise is at most 1.
            d[i] = 0.5f * (tick * Mathf.Sin(tau * tone * t) + noise * burst * hiss);
        }
        var clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(new Il2CppStructArray<float>(d), 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Core.Log.Msg("[Sound] built-in '" + name + "' made, " + length.ToString("F3") + " s.");
        return clip;
    }

    /*
        From inside the cab: played at the world point, by a short-range
        source parented to the car.
    */
    internal static void InCabin(LandVehicle v, Vector3 world, string clip, float level)
    {
        Transform t = v.transform.Find(CabinName);
        // Reuses the cab source made on an earlier call, so a vehicle keeps one.
        var src = t != null ? t.GetComponent<AudioSource>() : null;
        if (src == null)
        {
            src = On(v, CabinName, Vector3.zero);
            // Overrides the 6-120 m range set in On, so the cab sound stays near the car.
            src.minDistance = 0.6f;
            src.maxDistance = 7f;
        }
        src.transform.position = world;
        // A null name always takes the built-in clip for the name given in clip.
        src.PlayOneShot(Get(null, clip), level * Volume());
    }

    /* The synthesised tone: the given frequencies, odd harmonics of
       each, faded in and out - soft, rounded, not a beep. */
    private static AudioClip Synth(string name, float length, float[] tones, int harmonics)
    {
        int n = Mathf.RoundToInt(length * Rate);
        float[] d = new float[n];
        float tau = Mathf.PI * 2f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // 10 ms fade-in; the fade-out takes the shorter of 60 ms and 40% of the length, 36 ms
            // for the 0.09 s chirp.
            float env = Mathf.Clamp01(t / 0.010f) * Mathf.Clamp01((length - t) / Mathf.Min(0.06f, length * 0.4f));
            float v = 0f;
            foreach (float f in tones)
                for (int h = 1; h <= harmonics; h += 2)
                    v += Mathf.Sin(tau * f * h * t) / h;
            // 0.22 scales the summed partials down toward the -1..1 range.
            d[i] = 0.22f * env * v;
        }
        var clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(new Il2CppStructArray<float>(d), 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Core.Log.Msg("[Sound] built-in '" + name + "' made, " + length.ToString("F2") + " s.");
        return clip;
    }

    /*
        The player's sound volume, 0-1 - read the game's own slider, where
        one exists, rather than putting a second one in the config.
    */
    internal static float Volume()
    {
        try
        {
            if (Singleton<AudioManager>.InstanceExists)
            {
                // Resets the flag so a later loss of the manager is warned about again.
                _noManager = false;
                return Mathf.Clamp01(Singleton<AudioManager>.Instance.GetVolume(EAudioType.SFX, true));
            }
        }
        catch (System.Exception e)
        {
            if (!_noManager) Core.Log.Warning("[Sound] could not read the game's volume: " + e.Message);
            _noManager = true;
            // A failure plays sounds at full volume and warns only on the first failure in a row.
            return 1f;
        }
        if (!_noManager) Core.Log.Warning("[Sound] no audio manager - vehicle sounds play at full volume.");
        _noManager = true;
        return 1f;
    }

    /*
        The source a vehicle sound comes from: parented to the car, on the
        game's mixer group, fully spatial. One per name per vehicle; an
        existing source under that name is reused.
    */
    internal static AudioSource On(LandVehicle v, string name, Vector3 local)
    {
        Transform existing = v.transform.Find(name);
        if (existing != null)
        {
            var src = existing.GetComponent<AudioSource>();
            if (src != null) return src;
        }
        // A child with this name but no AudioSource gets one added, not a second object.
        GameObject go = existing != null ? existing.gameObject : new GameObject(name);
        go.transform.SetParent(v.transform, false);
        go.transform.localPosition = local;
        var source = go.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.minDistance = 6f;
        source.maxDistance = 120f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.playOnAwake = false;
        // No doppler shift, so a moving car's own sounds keep their pitch.
        source.dopplerLevel = 0f;
        source.outputAudioMixerGroup = Group();
        return source;
    }

    /*
        The game's own mixer group - what the world's sounds pass through;
        with none yet, the sound skips the mixer.
    */
    private static AudioMixerGroup Group()
    {
        // Only a found group is cached; until then each call tries the manager again.
        if (_group != null) return _group;
        try
        {
            if (Singleton<AudioManager>.InstanceExists)
                _group = Singleton<AudioManager>.Instance.MainGameMixer;
            if (_group == null)
                Core.Log.Warning("[Sound] no game mixer group yet - this sound skips the mixer.");
        }
        catch (System.Exception e) { Core.Log.Warning("[Sound] could not read the game mixer group: " + e.Message); }
        return _group;
    }
}
