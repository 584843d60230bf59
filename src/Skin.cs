/*
 * Reads what other players are wearing from the running game through reflection and puts the same
 * cosmetics and colours on the local player, keeping only items the local account has unlocked.
 * Init looks up every reflected member once, and the entry points call it before those members are
 * read. Andere takes a snapshot of each non-local avatar and uses Photon ownership to decide which
 * one is the host. Kopieren and WearOutfit both go through Wear, which rewrites the game's
 * equipped list and colours in place and then calls Apply. The first Wear keeps a copy of the
 * player's own skin, which Zuruecksetzen writes back and then drops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SkinCopy
{
    /// <summary>Everything that talks to REPO: players, their skins, your own cosmetic list, putting skins on.</summary>
    internal static class Skin
    {
        /// <summary>
        /// Snapshot of one other player built by Andere; the fields are filled once and are not
        /// refreshed afterwards.
        /// </summary>
        public class Spieler
        {
            /// <summary>
            /// Kopieren reads the cosmetics from this avatar again at copy time instead of using
            /// Look, so it copies what is worn at that moment.
            /// </summary>
            public Component Avatar;
            public string Name;
            public string SteamId;
            public Outfit Look; // null while they are still setting up their skin
            public bool IsHost;
        }

        /// <summary>
        /// NonPublic is included so that the game's private fields and methods are found as well.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AllStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // ---- everything we call by reflection (the game has no code we can add references to) ----
        private static bool _ready;
        /// <summary>
        /// These handles are filled by Init; lookups made through a type that may be missing stay
        /// null and are later read with '?.'.
        /// </summary>
        private static FieldInfo _gdInstance, _gdPlayerList;
        private static FieldInfo _paCosmetics, _paName, _paSteamId, _paLocal, _paPhotonView;
        private static FieldInfo _pcRaw, _pcColors, _pcFirstSetup, _pcSpawned, _cosAsset;
        private static FieldInfo _gdState, _lgInstance, _lgGenerated, _loadingInstance;

        // the host-check: who owns a player's cosmetics
        private static PropertyInfo _pnCurrentRoom, _pnMasterClient, _plUserId, _plActorNumber, _pvOwnerActorNr;
        /// <summary>
        /// An id in the equipped and unlock lists is an index into the asset list; WornIds maps a
        /// spawned asset back to its id with IndexOf.
        /// </summary>
        private static FieldInfo _mmInstance, _mmEquipped, _mmUnlocks, _mmColors, _mmAssets;
        /// <summary>
        /// Both methods are invoked only from Apply.
        /// </summary>
        private static MethodInfo _mmUpdateLocal, _mmSave;
        /// <summary>
        /// Looked up lazily in RoomInfo from the runtime type of the room object, then cached.
        /// </summary>
        private static PropertyInfo _roomPlayerCount, _roomMaxPlayers;

        // ---- backup of your own skin ----------------------------------------
        private static List<int> _backupCosmetics;
        /// <summary>
        /// Stays null when the game had no colour array, and restoring then leaves the colours
        /// untouched.
        /// </summary>
        private static int[] _backupColors;
        /// <summary>
        /// True from the first Wear until Zuruecksetzen clears the backup.
        /// </summary>
        public static bool HatBackup => _backupCosmetics != null;

        /// <summary>
        /// Does its lookups only once per process; every later call returns at once.
        /// </summary>
        public static void Init()
        {
            if (_ready) return;
            _ready = true;

            // GameDirector, PlayerAvatar, PlayerCosmetics and MetaManager are dereferenced without
            // '?.', so they have to exist. LevelGenerator, LoadingUI, Cosmetic and PhotonNetwork
            // are optional and leave their handles null.
            var gd = AccessTools.TypeByName("GameDirector");
            _gdInstance = gd.GetField("instance", AllStatic);
            _gdPlayerList = gd.GetField("PlayerList", All);
            _gdState = gd.GetField("currentState", All);

            var lg = AccessTools.TypeByName("LevelGenerator");
            _lgInstance = lg?.GetField("Instance", AllStatic);
            _lgGenerated = lg?.GetField("Generated", All);
            _loadingInstance = AccessTools.TypeByName("LoadingUI")?.GetField("instance", AllStatic);

            var pa = AccessTools.TypeByName("PlayerAvatar");
            _paCosmetics = pa.GetField("playerCosmetics", All);
            _paName = pa.GetField("playerName", All);
            _paSteamId = pa.GetField("steamID", All);
            _paLocal = pa.GetField("isLocal", All);
            _paPhotonView = pa.GetField("photonView", All);

            var pn = AccessTools.TypeByName("Photon.Pun.PhotonNetwork");
            _pnCurrentRoom = pn?.GetProperty("CurrentRoom", AllStatic);
            _pnMasterClient = pn?.GetProperty("MasterClient", AllStatic);

            var pc = AccessTools.TypeByName("PlayerCosmetics");
            _pcRaw = pc.GetField("cosmeticEquippedRaw", All);
            _pcColors = pc.GetField("colorsEquipped", All);
            _pcFirstSetup = pc.GetField("firstSetup", All);
            _pcSpawned = pc.GetField("cosmeticEquipped", All);
            _cosAsset = AccessTools.TypeByName("Cosmetic")?.GetField("cosmeticAsset", All);

            var mm = AccessTools.TypeByName("MetaManager");
            _mmInstance = mm.GetField("instance", AllStatic);
            _mmEquipped = mm.GetField("cosmeticEquipped", All);
            _mmUnlocks = mm.GetField("cosmeticUnlocks", All);
            _mmColors = mm.GetField("colorsEquipped", All);
            _mmAssets = mm.GetField("cosmeticAssets", All);
            // Passing null parameter and generic lists makes AccessTools match the method by name
            // alone.
            _mmUpdateLocal = AccessTools.Method(mm, "CosmeticPlayerUpdateLocal", null, null);
            _mmSave = AccessTools.Method(mm, "Save", null, null);
        }

        // =============================================================== players

        public static List<Spieler> Andere()
        {
            Init();
            var list = new List<Spieler>();
            // With no GameDirector instance or no readable player list, the result is an empty
            // list.
            var director = _gdInstance?.GetValue(null);
            if (director == null || !(_gdPlayerList.GetValue(director) is IList raw)) return list;

            // HostActor returns -1 when the master client cannot be read, and only then is the
            // host steam id fetched up front.
            var host = HostActor();
            var hostSteam = host > 0 ? null : HostSteamId(); // can't ask by actor number -> ask by steam id
            foreach (var o in raw)
            {
                // Unity objects that have been destroyed compare equal to null, so avatars that
                // are gone but still listed are skipped.
                if (!(o is Component c) || c == null) continue;
                // An avatar whose isLocal value is not a bool is kept in the list.
                if (_paLocal.GetValue(c) is bool local && local) continue; // not yourself

                // A missing steam id or name becomes "?", so a "?" steam id can only match a host
                // id of "?".
                var steam = (_paSteamId.GetValue(c) as string) ?? "?";
                list.Add(new Spieler { Avatar = c, Name = (_paName.GetValue(c) as string) ?? "?", SteamId = steam, Look = LookOf(c), IsHost = IsHostAvatar(c, host, hostSteam, steam) });
            }
            return list;
        }

        /// <summary>
        /// Ownership wins whenever both actor numbers are known. For example, with host 1 and owner
        /// 3 the result is false and steam ids are never compared. If the owner reads -1, the check
        /// falls back to steam ids.
        /// </summary>
        private static bool IsHostAvatar(Component avatar, int hostActor, string hostSteamId, string steamId)
        {
            // The host is the owner of their own cosmetics - that has to be the same check the game uses
            // (a steam id from a different Steam client can fail a direct comparison).
            if (hostActor > 0)
            {
                var owner = OwnerActor(avatar);
                if (owner > 0) return owner == hostActor;
            }
            // Andere fetched the host steam id only when the host actor was unknown, so here it is
            // fetched on demand.
            if (hostSteamId == null && hostActor > 0) hostSteamId = HostSteamId();
            // If no host steam id can be read, no player is marked as host.
            return hostSteamId != null && steamId == hostSteamId;
        }

        private static int HostActor()
        {
            try
            {
                // Any failure, including a thrown exception, reports -1, meaning the host actor is
                // unknown.
                var master = _pnMasterClient?.GetValue(null);
                if (master == null) return -1;
                // The property is cached from the first master object's runtime type and reused on
                // later calls.
                _plActorNumber ??= master.GetType().GetProperty("ActorNumber");
                return _plActorNumber != null ? Convert.ToInt32(_plActorNumber.GetValue(master)) : -1;
            }
            catch { return -1; }
        }

        /// <summary>Who owns this player's cosmetics, by actor number.</summary>
        private static int OwnerActor(Component avatar)
        {
            try
            {
                // Reads the avatar's photonView and its OwnerActorNr; a missing view or any
                // exception gives -1.
                var view = _paPhotonView?.GetValue(avatar);
                if (view == null) return -1;
                _pvOwnerActorNr ??= view.GetType().GetProperty("OwnerActorNr");
                return _pvOwnerActorNr != null ? Convert.ToInt32(_pvOwnerActorNr.GetValue(view)) : -1;
            }
            catch { return -1; }
        }

        private static string HostSteamId()
        {
            try
            {
                var master = _pnMasterClient?.GetValue(null);
                if (master == null) return null;
                _plUserId ??= master.GetType().GetProperty("UserId");
                var s = _plUserId?.GetValue(master) as string;
                // An empty user id is treated as unknown, so it can never match an avatar's steam
                // id.
                return string.IsNullOrEmpty(s) ? null : s;
            }
            catch { return null; }
        }

        /// <summary>Who is in the room, for the host setting: count and maximum (-1 if unknown).</summary>
        public static void RoomInfo(out int count, out int max)
        {
            Init();
            // If an exception is thrown after count has been read, max stays -1 while count keeps
            // its value.
            count = max = -1;
            try
            {
                var room = _pnCurrentRoom?.GetValue(null);
                if (room == null) return;
                _roomPlayerCount ??= room.GetType().GetProperty("PlayerCount");
                _roomMaxPlayers ??= room.GetType().GetProperty("MaxPlayers");
                if (_roomPlayerCount != null) count = Convert.ToInt32(_roomPlayerCount.GetValue(room));
                if (_roomMaxPlayers != null) max = Convert.ToInt32(_roomMaxPlayers.GetValue(room));
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the avatar has no cosmetics component, the ids cannot be read, or the
        /// first setup is still pending. The Name is left empty.
        /// </summary>
        private static Outfit LookOf(Component avatar)
        {
            if (!(_paCosmetics.GetValue(avatar) is Component cos) || cos == null) return null;
            var raw = WornIds(cos);
            if (raw == null) return null;
            // empty list and the game defaults are still pending -> nothing real to show yet
            if (raw.Count == 0 && _pcFirstSetup?.GetValue(cos) is bool setup && setup) return null;
            var colors = _pcColors.GetValue(cos) as int[];
            // The colours are cloned so that later changes in the game do not alter this snapshot.
            return new Outfit { Name = "", Cosmetics = new List<int>(raw), Colors = colors != null ? (int[])colors.Clone() : new int[0] };
        }

        // =============================================================== scene state

        /// <summary>Are we in a level (IN_GAME, world generated, no loading screen)?</summary>
        public static bool InGame()
        {
            Init();
            try
            {
                var director = _gdInstance?.GetValue(null);
                if (director == null || _gdState == null) return false;
                if (Convert.ToInt32(_gdState.GetValue(director)) != 2) return false; // 2 = IN_GAME

                // The world only counts as ready when a LevelGenerator exists and its Generated
                // flag is a true bool.
                var level = _lgInstance?.GetValue(null) as Object;
                if (level == null || !(_lgGenerated?.GetValue(level) is bool gen) || !gen) return false;

                // If there is no LoadingUI instance, the game is treated as not loading.
                var overlay = _loadingInstance?.GetValue(null) as Component;
                return overlay == null || !overlay.gameObject.activeInHierarchy;
            }
            catch { return false; }
        }

        // =============================================================== cosmetics

        /// <summary>Ids of what the player is really wearing right now, taken from the cosmetics spawned on them.</summary>
        private static List<int> WornIds(Component cos)
        {
            // The spawned Cosmetic components are mapped to their index in MetaManager's asset
            // list; duplicates are dropped and the result is sorted. For example, spawned assets
            // at indices 7, 2 and 7 give [2, 7].
            try
            {
                // Ground truth: whatever is actually spawned on the player (also right after "save").
                var meta = _mmInstance?.GetValue(null);
                // A spawned list that exists but is empty returns an empty list and does not fall
                // back. Only a missing MetaManager, spawned list or asset list, or a thrown
                // exception, falls back to the raw list.
                if (meta != null && _pcSpawned?.GetValue(cos) is IList spawned)
                {
                    var assets = _mmAssets?.GetValue(meta) as IList;
                    if (assets != null)
                    {
                        var ids = new List<int>();
                        foreach (var o in spawned)
                        {
                            if (!(o is Component sp) || sp == null) continue;
                            var asset = _cosAsset?.GetValue(sp);
                            if (asset == null) continue;
                            var i = assets.IndexOf(asset);
                            if (i >= 0 && !ids.Contains(i)) ids.Add(i);
                        }
                        ids.Sort();
                        return ids;
                    }
                }
            }
            catch { }
            // Fallback: what the game thinks (can lag behind until something re-reads it).
            if (!(_pcRaw.GetValue(cos) is List<int> raw)) return null;
            // Duplicates are removed and the ids sorted, so [5, 3, 5] becomes [3, 5].
            return raw.Distinct().OrderBy(i => i).ToList();
        }

        /// <summary>Put another player's skin on.</summary>
        public static string Kopieren(Spieler s)
        {
            Init();
            if (!(_paCosmetics.GetValue(s.Avatar) is Component cos) || cos == null)
                return $"{s.Name} has not loaded a skin yet.";
            var raw = WornIds(cos);
            var colors = _pcColors.GetValue(cos) as int[];
            // Null only when neither source could be read; an empty list goes on to Wear and
            // equips nothing.
            if (raw == null) return $"{s.Name} has not loaded a skin yet.";

            // A null keepColor means every colour slot is taken from the other player.
            var err = Wear(raw, colors, null, out var used, out var skipped);
            if (err != null) return err;
            Plugin.Log.LogInfo($"Copied skin from {s.Name} ({s.SteamId}): {used} items, {skipped} skipped.");
            return skipped > 0
                ? $"Copied skin from {s.Name} ({used} items). {skipped} item(s) skipped because you have not unlocked them."
                : $"Copied skin from {s.Name} ({used} items).";
        }

        /// <summary>Put a saved outfit on.</summary>
        public static string WearOutfit(Outfit o)
        {
            // Refuses to wear until the outfit's Checked flag is set.
            if (!o.Checked) return "Your saved outfits are still being checked, try again in a moment.";
            // The outfit's KeepColor decides, slot by slot, whether your own colour is kept.
            var err = Wear(o.Cosmetics, o.Colors, o.KeepColor, out var used, out var skipped);
            if (err != null) return err;
            Plugin.Log.LogInfo($"Wearing outfit \"{o.Name}\": {used} items, {skipped} skipped, {o.Missing} missing.");
            var m = $"Wearing \"{o.Name}\" ({used} items).";
            if (skipped > 0) m += $" {skipped} item(s) skipped because you have not unlocked them.";
            // Missing comes from the outfit itself and is not computed here.
            if (o.Missing > 0) m += $" {o.Missing} item(s) skipped because they no longer exist in the game.";
            return m;
        }

        /// <summary>Puts a list of cosmetics (and matching colours) on you.
        /// keepColor: per slot, true = the player's own paint, false = the one in the request.</summary>
        private static string Wear(List<int> cosmetics, int[] colors, bool[] keepColor, out int used, out int skipped)
        {
            Init();
            used = skipped = 0;
            var meta = _mmInstance?.GetValue(null);
            if (meta == null) return "Error: cosmetic system not found.";

            var equipped = _mmEquipped.GetValue(meta) as List<int>;
            var unlocked = _mmUnlocks.GetValue(meta) as List<int>;
            var assets = _mmAssets.GetValue(meta) as IList;
            var equippedColors = _mmColors.GetValue(meta) as int[];
            // The asset list and colours may be null; with no asset list every id counts as
            // skipped.
            if (equipped == null || unlocked == null) return "Error: could not read cosmetic data.";

            // first time: remember your own skin so it can be put back
            if (_backupCosmetics == null)
            {
                // The backup is only taken while none exists, so several copies in a row still
                // restore the original skin.
                _backupCosmetics = new List<int>(equipped);
                _backupColors = equippedColors != null ? (int[])equippedColors.Clone() : null;
            }

            // not unlocked or unknown -> out
            var take = cosmetics.Where(id => id >= 0 && assets != null && id < assets.Count && unlocked.Contains(id)).Distinct().ToList();
            used = take.Count;
            skipped = cosmetics.Count(id => !take.Contains(id));

            // The list is changed in place because MetaManager keeps this same list object.
            equipped.Clear();
            equipped.AddRange(take);
            // Only slots up to the shorter array are copied. Example: keepColor [true, false] with
            // colours [3, 8, 1] keeps slot 0 and sets slot 1 to 8 and slot 2 to 1, since slot 2
            // lies beyond keepColor.
            if (colors != null && equippedColors != null)
                for (var i = 0; i < Math.Min(colors.Length, equippedColors.Length); i++)
                    if (keepColor == null || i >= keepColor.Length || !keepColor[i])
                        equippedColors[i] = colors[i];
            Apply(meta);
            return null;
        }

        /// <summary>Ids and colours of your own skin, for saving. null if there is no cosmetic system.</summary>
        public static Outfit Current(string name)
        {
            Init();
            var meta = _mmInstance?.GetValue(null);
            if (meta == null) return null;
            var equipped = _mmEquipped.GetValue(meta) as List<int>;
            var equippedColors = _mmColors.GetValue(meta) as int[];
            if (equipped == null) return null;
            // Distinct keeps the first occurrence of each id in its original order without
            // sorting, and the colours are cloned before OutfitCheck.Describe is given the outfit.
            var o = new Outfit { Name = name, Cosmetics = equipped.Distinct().ToList(), Colors = equippedColors != null ? (int[])equippedColors.Clone() : new int[0] };
            OutfitCheck.Describe(o);
            return o;
        }

        // =============================================================== saved outfits

        /// <summary>How many of the saved cosmetics you have not unlocked; 0 = you can wear all of them.</summary>
        public static int LockedCount(Outfit o)
        {
            Init();
            var meta = _mmInstance?.GetValue(null);
            if (meta == null) return 0;
            var unlocked = _mmUnlocks.GetValue(meta) as List<int>;
            var assets = _mmAssets.GetValue(meta) as IList;
            if (unlocked == null) return 0;
            // An id that is out of range counts the same as one that is not unlocked, and repeated
            // ids are counted each time. A missing MetaManager or unlock list returns 0, so 0 can
            // also mean unknown.
            return o.Cosmetics.Count(id => id < 0 || assets == null || id >= assets.Count || !unlocked.Contains(id));
        }

        /// <summary>Put your own skin back on and save it on the account.</summary>
        public static string Zuruecksetzen()
        {
            Init();
            var meta = _mmInstance?.GetValue(null);
            // Without a backup, meaning no Wear since the last restore, nothing is changed.
            if (meta == null || _backupCosmetics == null) return "Nothing to restore.";

            if (_mmEquipped.GetValue(meta) is List<int> equipped)
            {
                equipped.Clear();
                equipped.AddRange(_backupCosmetics);
            }
            if (_backupColors != null && _mmColors.GetValue(meta) is int[] equippedColors)
                Array.Copy(_backupColors, equippedColors, Math.Min(_backupColors.Length, equippedColors.Length));
            Apply(meta); // fires the account save as well

            // Clearing the backup makes the next Wear record whatever is equipped at that point as
            // the new backup.
            _backupCosmetics = null;
            _backupColors = null;
            return "Your own skin has been restored.";
        }

        /// <summary>
        /// The two calls sit in separate try blocks so Save still runs when the update throws.
        /// Errors are only logged, so callers still report success. The arguments true and false go
        /// to CosmeticPlayerUpdateLocal exactly as written.
        /// </summary>
        private static void Apply(object meta)
        {
            try { _mmUpdateLocal?.Invoke(meta, new object[] { true, false }); }
            catch (Exception e) { Plugin.Log.LogError($"Applying skin failed: {e}"); }
            try { _mmSave?.Invoke(meta, null); }
            catch (Exception e) { Plugin.Log.LogError($"Saving failed: {e}"); }
        }
    }
}
