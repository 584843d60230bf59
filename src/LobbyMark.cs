/*
 * Finds the Photon types by reflection on first use and caches their members, so nothing here
 * binds to Photon at compile time. Install hooks the join callback. Each join then calls Set,
 * which gets the local player, stops when offline or already marked, builds a Photon Hashtable
 * holding the key and passes it to SetCustomProperties. Any exception during install or set is
 * logged at debug level and swallowed, so a missing or changed API only leaves the mark unset.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace SkinCopy
{
    // On joining a room, the local Photon player gets the custom property {"_sc", (byte)1}, marking
    // that this player runs Skin Copy. It is set from a postfix on NetworkConnect.OnJoinedRoom.
    // Offline, or with no Photon in the assembly, nothing is sent.

    internal static class LobbyMark
    {
        internal const string Key = "_sc";

        private const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// The Photon lookup is tried only once. If the types were missing then, every later join
        /// returns early without trying again.
        /// </summary>
        private static bool _looked;
        private static PropertyInfo _localPlayer, _offline, _customProps;
        /// <summary>
        /// _setProps and _customProps come from the player object's runtime type, outside the
        /// one-time lookup. They are looked up again on each join until SetCustomProperties is
        /// found.
        /// </summary>
        private static MethodInfo _setProps, _add, _containsKey;
        private static Type _hashtable;

        public static void Install(Harmony harmony)
        {
            try
            {
                var net = AccessTools.TypeByName("NetworkConnect");
                var joined = net != null ? AccessTools.Method(net, "OnJoinedRoom") : null;
                if (joined == null) { Plugin.Log.LogDebug("NetworkConnect.OnJoinedRoom not found - lobby mark off."); return; }
                harmony.Patch(joined, postfix: new HarmonyMethod(typeof(LobbyMark), nameof(JoinedPostfix)));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Lobby mark not installed: " + ex.Message); }
        }

        private static void JoinedPostfix()
        {
            // Catching here stops a reflection failure from reaching the game's join handler.
            try { Set(); }
            catch (Exception ex) { Plugin.Log.LogDebug("Lobby mark not set: " + ex.Message); }
        }

        private static void Set()
        {
            if (!_looked)
            {
                _looked = true;
                var pn = AccessTools.TypeByName("Photon.Pun.PhotonNetwork");
                _localPlayer = pn?.GetProperty("LocalPlayer", PublicStatic);
                _offline = pn?.GetProperty("OfflineMode", PublicStatic);
                _hashtable = AccessTools.TypeByName("ExitGames.Client.Photon.Hashtable");
                _add = _hashtable?.GetMethod("Add", new[] { typeof(object), typeof(object) });
                _containsKey = _hashtable?.GetMethod("ContainsKey", new[] { typeof(object) });
            }
            if (_localPlayer == null || _hashtable == null) return;
            if (_offline?.GetValue(null) is bool o && o) return;          // offline: nobody else to mark
            var local = _localPlayer.GetValue(null);
            if (local == null) return;
            if (_setProps == null)
            {
                var pt = local.GetType();
                _customProps = pt.GetProperty("CustomProperties");
                // Takes the first SetCustomProperties overload whose first parameter is the Photon
                // Hashtable and whose other parameters are all reference types, because those
                // extra arguments are passed as null below.
                _setProps = pt.GetMethods().FirstOrDefault(m =>
                    m.Name == "SetCustomProperties" && m.GetParameters().Length >= 1 &&
                    m.GetParameters()[0].ParameterType == _hashtable &&
                    m.GetParameters().Skip(1).All(p => !p.ParameterType.IsValueType));
                if (_setProps == null) return;
            }
            // If CustomProperties is missing, null is passed, and Has treats null as not marked.
            if (Has(_customProps?.GetValue(local))) return;               // already marked
            var ht = Activator.CreateInstance(_hashtable);
            // The hashtable is filled through IDictionary first, with Add as a fallback; with
            // neither, no mark is sent. The stored value is a byte, giving {"_sc": 1}.
            if (ht is IDictionary dict) dict[Key] = (byte)1;
            else if (_add != null) _add.Invoke(ht, new object[] { Key, (byte)1 });
            else return;
            // Only the hashtable is supplied. Every other argument stays null, so a
            // three-parameter overload is called as (ht, null, null).
            var args = new object[_setProps.GetParameters().Length];
            args[0] = ht;
            _setProps.Invoke(local, args);
            Plugin.Log.LogDebug("Lobby mark set.");
        }

        private static bool Has(object props)
        {
            if (props == null) return false;
            if (props is IDictionary dict) return dict.Contains(Key);
            // Without a ContainsKey method the properties count as unmarked, so the mark is sent
            // again.
            return _containsKey != null && _containsKey.Invoke(props, new object[] { Key }) is bool b && b;
        }
    }
}
