/*
 * Translates between FishNet ObjectIds, which messages carry, and local components. Of produces
 * the id for sending. PlayerById and Find resolve a received id by scanning the player list or
 * every NetworkObject in the scene.
 */
using System;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Chassis.Net;

/// <summary>
/// Mapping between network identities (which cross the wire) and local scene
/// objects (which do not). A message names players and vehicles by their
/// FishNet ObjectId, the one identity every machine agrees on.
/// </summary>
internal static class Ids
{
    /// <summary>ObjectId of an object's NetworkObject, or -1.</summary>
    internal static int Of(Component c)
    {
        // -1 stands for no id. PlayerById and Find return null for any negative id, so a missing
        // object comes back as null at the other end.
        if (c == null) return -1;
        NetworkObject n = c.GetComponent<NetworkObject>();
        return n != null ? n.ObjectId : -1;
    }

    /// <summary>The online player with that network ObjectId, or null.</summary>
    internal static Player PlayerById(int objectId)
    {
        if (objectId < 0) return null;
        List<Player> list = Player.PlayerList;
        if (list == null) { Core.Log.Warning("[Net] the player list does not exist yet - player net " + objectId + " not found."); return null; }
        for (int i = 0; i < list.Count; i++)
        {
            Player p = list[i];
            // Each candidate's id comes from Of, so a player without a NetworkObject reads -1 and
            // never matches.
            if (p != null && Of(p) == objectId) return p;
        }
        return null;
    }

    /// <summary>
    /// The component of type T on the scene object with that network
    /// ObjectId, found among all NetworkObjects in the scene, or null.
    /// </summary>
    internal static T Find<T>(int objectId) where T : Component
    {
        if (objectId < 0) return null;
        // Every NetworkObject is scanned on each call. An object whose id matches but has no T is
        // skipped, and the search goes on.
        Il2CppArrayBase<NetworkObject> all = UnityEngine.Object.FindObjectsOfType<NetworkObject>();
        for (int i = 0; i < all.Length; i++)
        {
            NetworkObject n = all[i];
            if (n != null && n.ObjectId == objectId)
            {
                T t = n.GetComponent<T>();
                if (t != null) return t;
            }
        }
        return null;
    }
}
