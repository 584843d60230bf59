using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SkinCopy
{
    /// <summary>
    /// Checks every saved outfit against the game's current cosmetic list when the game starts.
    ///
    /// The game renumbers the pieces between game versions, but the name and file stay the same.
    /// This reads the real list through the game's own MetaManager (the pieces from cosmeticAssets,
    /// the colours from colors), and fixes every piece and every colour of every outfit whose saved
    /// number no longer fits. When the list cannot be read, the numbers and colours stay exactly as
    /// they are, and the outfits are used as saved.
    ///
    /// The game's types are read with reflection. The result is written into the log, the outfits
    /// file is saved again when something changed, and the head icons are updated.
    /// </summary>
    internal static class OutfitCheck
    {
        /// <summary>
        /// Number is the index in cosmeticAssets. Name, File and Type are trimmed and empty when
        /// unread, and Same never matches an empty value.
        /// </summary>
        internal class Item { public int Number; public string Name = ""; public string File = ""; public string Type = ""; }
        /// <summary>
        /// Rgb comes from ColorUtility.ToHtmlStringRGB, six hex digits with no '#'. It stays empty
        /// when the colour value could not be read, and Value is then (0,0,0,0).
        /// </summary>
        internal class GameColor { public int Number; public string Name = ""; public Color32 Value; public string Rgb = ""; }

        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags AllStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        private static Item[] _items;
        private static Dictionary<string, List<Item>> _byName;
        private static Dictionary<string, List<Item>> _byFile;
        private static List<GameColor> _colors;
        private static string[] _slots;
        private static int[] _myColors;
        private static bool _init;
        private static float _nextTry;
        private const float GiveUpAfter = 180f;   // after the game is really up, it gets 3 minutes for the (possibly big) cosmetics list
        private const float WaitForMenuMax = 300f; // but not forever: when the main menu is never recognised, the game up time alone has to be enough
        /// <summary>
        /// -1 means not set yet, because realtimeSinceStartup is never negative.
        /// </summary>
        private static float _firstTick = -1f, _readySince = -1f;

        public static bool Done { get; private set; }
        public static string GameVersion { get; private set; }

        public static void Tick()
        {
            if (Done) return;
            var now = Time.realtimeSinceStartup;
            // This runs at most one attempt every half second of real time, so the reflection
            // reads do not run every frame.
            if (now < _nextTry) return;
            _nextTry = now + 0.5f;
            if (_firstTick < 0f) _firstTick = now;
            try
            {
                // Readiness is checked only until the menu is first seen or WaitForMenuMax runs
                // out. The GiveUpAfter window counts from that moment. If the menu is never
                // recognised, reading starts at 300 s and gives up at 480 s.
                if (_readySince < 0f)
                {
                    if (!Ready() && now - _firstTick < WaitForMenuMax) return;
                    _readySince = now;
                }
                var state = Read();
                if (state == ReadState.NotYet)
                {
                    // Nothing read yet: the game's catalogue has not been built yet,
                    // so wait and try again for a while.
                    if (now - _readySince >= GiveUpAfter) GiveUp($"the game's cosmetic list was not there after {GiveUpAfter:0} seconds");
                    return;
                }
                if (state == ReadState.Unreadable) { GiveUp("the game's cosmetic list could not be read (game update?)"); return; }

                // Done is set before Check, so a throw later in this tick still ends the ticking.
                // The catch below then goes through GiveUp.
                Done = true;
                Check(Outfits.List);
                HeadIcons.AfterCheck(GameVersion);
            }
            catch (Exception e)
            {
                GiveUp($"the check failed: {e}");
            }
        }

        /// <summary>Called when an outfit is saved: fills in what is missing so the stored file knows the names and the type.</summary>
        public static void Describe(Outfit o)
        {
            // Pieces and ColorInfo are rebuilt from the current numbers, so names stored earlier
            // are dropped and filled in again below.
            o.Pieces = o.Cosmetics.Select(n => new StoredPiece { Number = n }).ToList();
            o.ColorInfo = o.Colors.Select(n => new StoredColor { Number = n }).ToList();
            // This is set before reading, so the outfit counts as handled even when the game list
            // cannot be read.
            o.Checked = true;
            try
            {
                // The game list is read only once. After an Ok read, _slots is set too, which the
                // colour loop needs. When the read is not Ok, the outfit keeps numbers only.
                if (_items == null && Read() != ReadState.Ok) return;
                foreach (var p in o.Pieces)
                {
                    var item = ItemAt(p.Number);
                    if (item == null) continue;
                    p.Name = item.Name; p.File = item.File; p.Type = item.Type;
                }
                for (int slot = 0; slot < o.ColorInfo.Count; slot++)
                {
                    var c = o.ColorInfo[slot];
                    // The index into Colors is taken as the slot in CosmeticType order. Past the
                    // end of the enum, Slot stays empty.
                    if (slot < _slots.Length) c.Slot = _slots[slot];
                    var g = ColorAt(c.Number); if (g == null) continue;
                    c.Name = g.Name; c.Rgb = g.Rgb;
                }
            }
            catch (Exception e)
            {
                // The outfit is still saved, with its numbers only.
                Plugin.Log.LogWarning("Reading the piece names failed, the outfit is saved with numbers only: " + e.Message);
            }
        }

        /// <summary>The game's cosmetic list is not there (or not readable): the outfits are used exactly as they were saved.</summary>
        static void GiveUp(string why)
        {
            Done = true;
            // Every outfit is marked handled so nothing waits for a check, and the numbers stay
            // untouched.
            foreach (var o in Outfits.List) o.Checked = true;
            Plugin.Log.LogWarning("Saved outfits: " + why + ". They are used with their numbers like before, nothing was changed.");
            // A failure here must not reach Tick's catch, which would call GiveUp a second time.
            try { HeadIcons.AfterCheck(GameVersion); } catch { }
        }

        static void Check(List<Outfit> outfits)
        {
            var updated = 0; var changedOutfits = 0; var missing = 0; bool fixedAny = false;
            foreach (var o in outfits)
            {
                var u = Resolve(o, out var m);
                missing += m;
                if (u > 0) { fixedAny = true; updated += u; changedOutfits++; }
            }
            (fixedAny || missing > 0 ? (Action<string>)Plugin.Log.LogInfo : Plugin.Log.LogDebug)
                ($"Saved outfits checked: {updated} value(s) updated in {changedOutfits} outfit(s), {missing} piece(s) missing.");
            // Only a changed value triggers a save. If the save fails, the corrected values stay
            // in memory for this session.
            if (fixedAny && !Outfits.Save()) Plugin.Log.LogWarning("Saved outfits: the updated values could not be saved yet (see above). They are used anyway and saved with the next change.");
        }

        static int Resolve(Outfit o, out int missing)
        {
            missing = 0; int fixes = 0;
            var cosmetics = new List<int>();
            // Outfits without Pieces are treated as number-only pieces and resolved at their saved
            // index.
            var pieces = o.Pieces ?? o.Cosmetics.Select(n => new StoredPiece { Number = n }).ToList();
            foreach (var p in pieces)
            {
                Item item;
                if (!p.HasInfo)
                {
                    item = ItemAt(p.Number);                        // nothing saved but the number: the game's list at that number
                    if (item != null) fixes += Take(o, p, item);
                }
                else
                {
                    item = Find(p);
                    if (item != null) fixes += Take(o, p, item);
                }
                if (item == null)
                {
                    missing++;
                    Plugin.Log.LogDebug($"Outfit \"{o.Name}\": piece {p.Number} \"{p.Name}\" ({p.File}) not found, it is skipped.");
                    continue;
                }
                // Two saved pieces that resolve to the same game piece produce one number.
                if (!cosmetics.Contains(item.Number)) cosmetics.Add(item.Number);
            }
            // Missing pieces stay in Pieces with their names, but their numbers are left out of
            // Cosmetics.
            o.Pieces = pieces;

            var colorInfo = o.ColorInfo ?? o.Colors.Select(n => new StoredColor { Number = n }).ToList();
            // With no saved colours, the outfit gets an empty colour array and no KeepColor.
            if (colorInfo.Count == 0)
            {
                o.ColorInfo = colorInfo; o.SetLook(cosmetics, Array.Empty<int>()); o.KeepColor = null; o.Missing = missing; o.Checked = true;
                return fixes;
            }
            // Colours are saved too: each colour is found with the name, the colour code and
            // the slot it was saved for; when it is not there anymore, the player's own colour is kept.
            var newColors = new int[_slots.Length];
            var stillOwn = new bool[_slots.Length];
            for (int i = 0; i < stillOwn.Length; i++) stillOwn[i] = true;
            for (int k = 0; k < colorInfo.Count; k++)
            {
                var c = colorInfo[k];
                // A saved slot name that is no longer in the enum gives -1, and that colour is
                // skipped.
                var slot = c.Slot.Length > 0 ? Array.IndexOf(_slots, c.Slot) : k; // old outfits have no saved slot: in list order
                if (slot < 0 || slot >= _slots.Length) continue;
                GameColor g;
                if (!c.HasInfo)
                {
                    g = ColorAt(c.Number);                          // nothing saved but the number: the game's list at that number
                    if (g == null) continue;
                    fixes += TakeColor(o, c, g, _slots[slot]);
                }
                else
                {
                    g = FindColor(c, out var sure);
                    if (g == null) continue;
                    // When the match is not sure, the colour is worn but the saved number, name
                    // and code stay, so a later game list can still match the original.
                    if (sure) fixes += TakeColor(o, c, g, _slots[slot]);
                }
                newColors[slot] = g.Number;
                stillOwn[slot] = false;
            }
            for (int i = 0; i < stillOwn.Length; i++)
                if (stillOwn[i]) newColors[i] = _myColors != null && i < _myColors.Length ? _myColors[i] : 0;
            // Null means every slot resolved to a saved colour.
            if (!stillOwn.Any(s => s)) stillOwn = null;

            o.ColorInfo = colorInfo;
            o.SetLook(cosmetics, newColors);
            o.KeepColor = stillOwn;
            o.Missing = missing;
            o.Checked = true;
            return fixes;
        }

        static Item Find(StoredPiece p)
        {
            // The candidates are the piece at the saved number, every piece with the saved name,
            // and every piece with the saved file, each taken at most once.
            var candidates = new List<Item>();
            void add(Item i) { if (i != null && !candidates.Contains(i)) candidates.Add(i); }
            add(ItemAt(p.Number));
            if (p.Name.Length > 0 && _byName.TryGetValue(p.Name, out var n)) foreach (var i in n) add(i);
            if (p.File.Length > 0 && _byFile.TryGetValue(p.File, out var f)) foreach (var i in f) add(i);
            // Renamed a little since the save, but the file/asset name is unique: it is still the same piece.
            bool fileUnique = p.File.Length > 0 && _byFile.TryGetValue(p.File, out var withFile) && withFile.Count == 1;
            Item best = null;
            int bestScore = -1;
            bool ambiguous = false;
            foreach (var i in candidates)
            {
                bool sameNum = i.Number == p.Number, sameName = Same(i.Name, p.Name), sameFile = Same(i.File, p.File);
                // One point each for the same number, name and file, so the score runs from 0 to
                // 3.
                int score = (sameNum ? 1 : 0) + (sameName ? 1 : 0) + (sameFile ? 1 : 0);
                bool typeOk = p.Type.Length == 0 || i.Type == p.Type;
                // All three always pass. Two pass when the type matches or none was saved. A file
                // match alone passes only with a unique file and a fitting type. A number-only or
                // name-only match is never accepted.
                bool accept = score == 3
                           || (score == 2 && typeOk)
                           || (score == 1 && sameFile && typeOk && fileUnique);
                if (!accept) continue;
                // The highest score wins. A tie at the best score returns null rather than
                // guessing, and a later higher score clears the tie.
                if (score > bestScore) { best = i; bestScore = score; ambiguous = false; }
                else if (score == bestScore) ambiguous = true;
            }
            return ambiguous ? null : best;
        }

        /// <summary>
        /// Finds the right game colour for a colour saved with its name, colour code and slot.
        /// 'sure' is set when the chosen colour has the same name and/or colour code at the saved
        /// number, or the same name and colour code anywhere in the list; otherwise the colour with
        /// the same code or the closest colour is used, but what was saved is left as it is.
        /// </summary>
        static GameColor FindColor(StoredColor c, out bool sure)
        {
            sure = true;
            bool sameName(GameColor g) => Same(g.Name, c.Name);
            bool sameRgb(GameColor g) => c.Rgb.Length > 0 && string.Equals(g.Rgb, c.Rgb, StringComparison.OrdinalIgnoreCase);

            // The order of checks is: name and code at the saved number, name and code anywhere
            // (first in the list), then code or name at the saved number. Only after that is
            // 'sure' dropped.
            var at = ColorAt(c.Number);
            if (at != null && sameName(at) && sameRgb(at)) return at;
            var both = _colors.FirstOrDefault(g => sameName(g) && sameRgb(g));
            if (both != null) return both;
            if (at != null && sameRgb(at)) return at;
            if (at != null && sameName(at)) return at;
            sure = false;
            var byRgb = _colors.FirstOrDefault(sameRgb);
            if (byRgb != null) return byRgb;
            // Without a parsable saved code, the colour at the saved number is used, which can be
            // null.
            if (c.Rgb.Length == 0 || !ColorUtility.TryParseHtmlString("#" + c.Rgb, out var saved)) return at;
            GameColor best = null; float bestD = float.MaxValue;
            foreach (var g in _colors)
            {
                var col = (Color)g.Value;
                // This is the squared RGB distance on 0..1 channels, from 0 to 3. Saved FF0000
                // against 800000 gives about 0.248. On a tie the first colour is kept.
                float d = (col.r - saved.r) * (col.r - saved.r) + (col.g - saved.g) * (col.g - saved.g) + (col.b - saved.b) * (col.b - saved.b);
                if (d < bestD) { bestD = d; best = g; }
            }
            return best;
        }

        static int Take(Outfit o, StoredPiece p, Item item)
        {
            // This returns 0 when the piece already matches, so unchanged outfits are not counted
            // or saved again.
            if (p.Number == item.Number && p.Name == item.Name && p.File == item.File && p.Type == item.Type) return 0;
            // Number-only pieces are updated without a log line.
            if (p.HasInfo) Plugin.Log.LogDebug($"Outfit \"{o.Name}\": piece {p.Number} \"{p.Name}\" ({p.File}, {p.Type}) is now {item.Number} \"{item.Name}\" ({item.File}, {item.Type}).");
            p.Number = item.Number; p.Name = item.Name; p.File = item.File; p.Type = item.Type;
            return 1;
        }

        static int TakeColor(Outfit o, StoredColor c, GameColor g, string slot)
        {
            if (c.Number == g.Number && c.Name == g.Name && c.Rgb == g.Rgb && c.Slot == slot) return 0;
            if (c.HasInfo) Plugin.Log.LogDebug($"Outfit \"{o.Name}\": color {c.Number} \"{c.Name}\" ({c.Slot}) is now {g.Number} \"{g.Name}\" ({slot}).");
            c.Number = g.Number; c.Name = g.Name; c.Rgb = g.Rgb; c.Slot = slot;
            return 1;
        }

        /// <summary>
        /// An empty value never counts as the same, so an unread game name cannot match an empty
        /// saved one.
        /// </summary>
        static bool Same(string a, string b) => a.Length > 0 && string.Equals(a, b, StringComparison.Ordinal);

        /// <summary>
        /// This gives null when out of range, before the first read, or where the asset at that
        /// index was null.
        /// </summary>
        static Item ItemAt(int number) => _items != null && number >= 0 && number < _items.Length ? _items[number] : null;
        static GameColor ColorAt(int number) => _colors != null && number >= 0 && number < _colors.Count ? _colors[number] : null;

        // ----- reading the game through reflection -----

        enum ReadState { Ok, NotYet, Unreadable }

        // The game's main menu can be up while MetaManager is still building its cosmetic list.
        static bool Ready()
        {
            InitFields();
            // When these RunManager fields are not found, reading starts straight away.
            if (_rmInstance == null || _rmLevel == null || _rmMainMenu == null) return true;  // nothing to go on: try anyway
            var rm = _rmInstance.GetValue(null) as UnityEngine.Object;
            if (rm != null)
            {
                var level = _rmLevel.GetValue(rm) as UnityEngine.Object;
                var menu = _rmMainMenu.GetValue(rm) as UnityEngine.Object;
                // The main menu counts as ready only once the loading screen is no longer active.
                if (level != null && ReferenceEquals(level, menu) && !Loading()) return true;
            }
            // Not in the main menu: the screen decides.
            try { return Skin.InGame(); } catch { return false; }
        }

        static bool Loading() { var lu = _luInstance?.GetValue(null) as Component; return lu != null && lu.gameObject.activeInHierarchy; }

        // The installed game's version is read from BuildManager.version; null when it cannot be read.
        static FieldInfo _bmInstance, _bmVersion, _vTitle, _rmInstance, _rmLevel, _rmMainMenu, _luInstance;

        static Type _kindEnum;

        static void InitFields()
        {
            // Lookups run once. A type that is missing then stays null for the rest of the
            // session.
            if (_init) return;
            _init = true;
            var mmType = AccessTools.TypeByName("MetaManager");
            var assetType = AccessTools.TypeByName("CosmeticAsset");
            var colorType = AccessTools.TypeByName("SemiColor");
            _kindEnum = AccessTools.TypeByName("CosmeticType");
            _mmInstance = mmType?.GetField("instance", AllStatic);
            _mmAssets = mmType?.GetField("cosmeticAssets", All);
            _mmColorList = mmType?.GetField("colors", All);
            _mmMyColors = mmType?.GetField("colorsEquipped", All);
            _caName = assetType?.GetField("assetName", All);
            _caType = assetType?.GetField("type", All);
            _scName = colorType?.GetField("colorName", All);
            _scColor = colorType?.GetField("color", All);
            var bmType = AccessTools.TypeByName("BuildManager");
            _bmInstance = bmType?.GetField("instance", AllStatic);
            _bmVersion = bmType?.GetField("version", All);
            _vTitle = _bmVersion?.FieldType.GetField("title", All);
            var rmType = AccessTools.TypeByName("RunManager");
            _rmInstance = rmType?.GetField("instance", AllStatic);
            _rmLevel = rmType?.GetField("levelCurrent", All);
            _rmMainMenu = rmType?.GetField("levelMainMenu", All);
            _luInstance = AccessTools.TypeByName("LoadingUI")?.GetField("instance", AllStatic);
        }

        static string ReadVersion()
        {
            try
            {
                var bm = _bmInstance?.GetValue(null);
                var v = bm != null ? _bmVersion?.GetValue(bm) : null;
                var s = v != null ? _vTitle?.GetValue(v) as string : null;  // the version's title
                return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
            }
            catch { return null; }
        }

        // MetaManager.cosmeticAssets holds every cosmetic of this game; the number a piece
        // was saved by is its place in this list. 'colors' is the game's own colour palette
        // (name and colour), 'colorsEquipped' the colour numbers the local player is wearing.
        static FieldInfo _mmInstance, _mmAssets, _mmColorList, _mmMyColors, _caName, _caType, _scName, _scColor;

        static ReadState Read()
        {
            InitFields();
            // A missing field or type means the game's layout is different. The result is
            // Unreadable, which Tick does not retry.
            if (_mmInstance == null || _mmAssets == null || _mmColorList == null || _caName == null || _caType == null
                || _scName == null || _scColor == null || _kindEnum == null || !_kindEnum.IsEnum)
                return ReadState.Unreadable;
            var mm = _mmInstance.GetValue(null) as UnityEngine.Object;
            // The instance is not there yet or the lists are still empty. The result is NotYet,
            // which Tick retries.
            if (mm == null) return ReadState.NotYet;
            if (!(_mmAssets.GetValue(mm) is System.Collections.IList assets) || !(_mmColorList.GetValue(mm) is System.Collections.IList colorList)
                || assets.Count == 0 || colorList.Count == 0) return ReadState.NotYet;

            var items = new Item[assets.Count];
            var byName = new Dictionary<string, List<Item>>(StringComparer.Ordinal);
            var byFile = new Dictionary<string, List<Item>>(StringComparer.Ordinal);
            for (int i = 0; i < assets.Count; i++)
            {
                var a = assets[i] as UnityEngine.Object;
                if (a == null) continue;
                // File is the Unity object name. Type is the enum value's name, the same text as
                // the entries in _slots.
                var item = new Item { Number = i, Name = ((_caName.GetValue(a) as string) ?? "").Trim(), File = (a.name ?? "").Trim(), Type = _caType.GetValue(a)?.ToString() ?? "" };
                items[i] = item;
                AddTo(byName, item.Name, item); AddTo(byFile, item.File, item);
            }
            var colors = new List<GameColor>(colorList.Count);
            for (int i = 0; i < colorList.Count; i++)
            {
                var sc = colorList[i];
                var g = new GameColor { Number = i };
                if (sc != null)
                {
                    g.Name = ((_scName.GetValue(sc) as string) ?? "").Trim();
                    // Only a Color value is read. Anything else leaves Value and Rgb empty.
                    if (_scColor.GetValue(sc) is Color col) { g.Value = col; g.Rgb = ColorUtility.ToHtmlStringRGB(col); }
                }
                colors.Add(g);
            }
            // All caches are replaced together, only after a full read.
            _items = items; _byName = byName; _byFile = byFile; _colors = colors;
            // Slot order is the declaration order of the CosmeticType names.
            _slots = Enum.GetNames(_kindEnum);
            // The array is copied, so later changes to the player's colours do not alter the
            // fallback.
            _myColors = _mmMyColors?.GetValue(mm) is int[] mine ? mine.ToArray() : null;
            GameVersion = ReadVersion();
            return ReadState.Ok;
        }

        static void AddTo(Dictionary<string, List<Item>> map, string key, Item item)
        {
            // Empty names and files are not indexed, so they are never looked up.
            if (key.Length == 0) return;
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<Item>();
            list.Add(item);
        }
    }
}
