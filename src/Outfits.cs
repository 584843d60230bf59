using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SkinCopy
{
    /// <summary>
    /// The game renumbers its cosmetics between game versions, so an outfit saved by its
    /// numbers alone can end up with the wrong pieces. The pieces of an outfit are therefore
    /// saved by their number, their name AND their cosmetic file/asset name, and they are
    /// resolved again with the game's own cosmetic list when the game starts
    /// (OutfitCheck.Tick). A piece whose number, name AND file changed together cannot be
    /// mapped back automatically and is left out of the outfit. The same goes for the
    /// outfit's colours, which are saved by number, name and colour code too (see
    /// Outfit.ColorInfo).
    /// </summary>
    internal class StoredPiece
    {
        public int Number;
        public string Name = "";
        public string File = "";
        public string Type = "";
        /// <summary>
        /// Any of name, file or type sends the piece through Find. Without them, only the number at
        /// the game's index is used.
        /// </summary>
        public bool HasInfo => Name.Length > 0 || File.Length > 0 || Type.Length > 0;
    }

    /// <summary>
    /// A colour of an outfit, saved by its name and its colour code as well as its number.
    /// The game renumbers its colours between game versions too, so the number alone is
    /// not enough for the colour to keep its colour.
    /// </summary>
    internal class StoredColor
    {
        public int Number;
        public string Name = "";
        /// <summary>The colour code, html, like FF334D (the game's own rgb text)</summary>
        public string Rgb = "";
        /// <summary>Which slot this colour was saved for (in the game's own cosmetic order)</summary>
        public string Slot = "";
        /// <summary>
        /// A slot alone marks the colour as described. With no name or code, FindColor then falls
        /// back to the saved number and is never sure.
        /// </summary>
        public bool HasInfo => Slot.Length > 0 || Name.Length > 0 || Rgb.Length > 0;
    }

    internal class Outfit
    {
        public string Name = "";
        public List<int> Cosmetics = new List<int>();
        /// <summary>
        /// After the check, Colors holds one entry per CosmeticType slot.
        /// </summary>
        public int[] Colors = Array.Empty<int>();
        /// <summary>
        /// The pieces of this outfit with their names, filled in when saved and updated by the
        /// check with the numbers the game uses now. Outfits without names are resolved with
        /// their numbers only. 'Cosmetics' is always kept up to date with Pieces.
        /// </summary>
        public List<StoredPiece> Pieces;
        /// <summary>
        /// The colours of this outfit with their names and colour codes, filled in when saved.
        /// Outfits without them have their 'Colors' resolved with the numbers only.
        /// 'Colors' is always kept up to date, slot by slot.
        /// </summary>
        public List<StoredColor> ColorInfo;
        /// <summary>How many pieces of this outfit were not found in the current cosmetic list (0 when all were found).</summary>
        public int Missing;
        /// <summary>
        /// For each slot: true when what was saved could not be found in the game anymore and
        /// the player's own colour for that slot is kept instead. Null when every colour was
        /// resolved (or the outfit was not checked yet).
        /// </summary>
        public bool[] KeepColor;
        /// <summary>Whether the cosmetic-list check has already dealt with this outfit.</summary>
        public bool Checked = true;
        // The cached keys of an outfit (see LookKey and SameLookKey below), cleared by SetLook.
        string _lookKey, _sameLookKey;

        /// <summary>Replaces the piece numbers and refreshes the keys of this outfit. Everything else reads the lists as they are.</summary>
        public void SetLook(List<int> cosmetics, int[] colors)
        {
            // Null lists become empty. The cached keys are cleared because they are built from
            // these lists. Assigning Cosmetics or Colors directly would leave stale keys.
            Cosmetics = cosmetics ?? new List<int>();
            Colors = colors ?? Array.Empty<int>();
            _lookKey = null; _sameLookKey = null;
        }

        /// <summary>Name + look: two outfits with the same key are the same outfit.</summary>
        public string Key => Name + "|" + LookKey;
        /// <summary>
        /// Same as LookKey, but with the piece numbers sorted: two outfits with the same pieces
        /// and colours have the same key no matter in what order the pieces were saved.
        /// </summary>
        public string SameLookKey => _sameLookKey ?? (_sameLookKey = string.Join(",", Cosmetics.OrderBy(c => c)) + "|" + string.Join(",", Colors));
        /// <summary>The piece numbers and the colour numbers, in saved order.</summary>
        public string LookKey => _lookKey ?? (_lookKey = string.Join(",", Cosmetics) + "|" + string.Join(",", Colors));
    }

    /// <summary>
    /// The saved outfits, kept in Storage.OutfitsFile as plain text, one tab-separated line for
    /// each outfit, piece and colour, so the names and files OutfitCheck needs survive a restart.
    /// </summary>
    internal static class Outfits
    {
        /// <summary>The name field's limit, and so the longest stored name.</summary>
        internal const int MaxName = 30;

        public static readonly List<Outfit> List = new List<Outfit>();

        /// <summary>
        /// Set when the file exists but could not be read. Save then writes nothing, so the
        /// outfits in the file are never overwritten by an empty or partial list.
        /// </summary>
        public static bool ReadFailed { get; private set; }

        /// <summary>
        /// Reads the file. The outfits stay unchecked until OutfitCheck has matched them with the
        /// game's current cosmetic list, since the game may have renumbered its pieces.
        /// </summary>
        public static void Load()
        {
            List.Clear();
            ReadFailed = false;
            if (!File.Exists(Storage.OutfitsFile)) return;
            try
            {
                Outfit o = null;
                foreach (var line in File.ReadAllLines(Storage.OutfitsFile))
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    var f = line.Split('\t').Select(Unescape).ToArray();
                    switch (f[0])
                    {
                        case "outfit":
                            o = new Outfit { Name = f[1], Pieces = new List<StoredPiece>(), ColorInfo = new List<StoredColor>(), Checked = false };
                            List.Add(o);
                            break;
                        case "piece":
                            o.Pieces.Add(new StoredPiece { Number = int.Parse(f[1], CultureInfo.InvariantCulture), Name = f[2], File = f[3], Type = f[4] });
                            break;
                        case "color":
                            o.ColorInfo.Add(new StoredColor { Number = int.Parse(f[1], CultureInfo.InvariantCulture), Name = f[2], Rgb = f[3], Slot = f[4] });
                            break;
                        default:
                            throw new FormatException("unknown line \"" + line + "\"");
                    }
                }
                foreach (var x in List) x.SetLook(x.Pieces.Select(p => p.Number).ToList(), x.ColorInfo.Select(c => c.Number).ToArray());
                Plugin.Log.LogInfo($"Loaded {List.Count} saved outfit(s).");
            }
            catch (Exception e)
            {
                List.Clear();
                ReadFailed = true;
                Plugin.Log.LogError($"Your saved outfits could not be loaded from {Storage.OutfitsFile}, nothing will be overwritten: {e.Message}");
            }
        }

        /// <summary>
        /// Writes every outfit to a temporary file first and then puts it in place, keeping the
        /// previous file as Storage.OutfitsBackup, so a failed write never leaves half a file.
        /// </summary>
        public static bool Save()
        {
            if (ReadFailed) return false;
            try
            {
                Directory.CreateDirectory(Storage.Folder);
                var sb = new StringBuilder("# SkinCopy saved outfits\n");
                foreach (var o in List)
                {
                    Line(sb, "outfit", o.Name);
                    foreach (var p in o.Pieces ?? o.Cosmetics.Select(n => new StoredPiece { Number = n }).ToList())
                        Line(sb, "piece", p.Number.ToString(CultureInfo.InvariantCulture), p.Name, p.File, p.Type);
                    foreach (var c in o.ColorInfo ?? o.Colors.Select(n => new StoredColor { Number = n }).ToList())
                        Line(sb, "color", c.Number.ToString(CultureInfo.InvariantCulture), c.Name, c.Rgb, c.Slot);
                }
                File.WriteAllText(Storage.OutfitsTemp, sb.ToString());
                if (File.Exists(Storage.OutfitsFile)) File.Replace(Storage.OutfitsTemp, Storage.OutfitsFile, Storage.OutfitsBackup);
                else File.Move(Storage.OutfitsTemp, Storage.OutfitsFile);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Saving the outfits failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A typed name as it is stored: trimmed, without line breaks or other control
        /// characters, and at most as long as the name field allows.
        /// </summary>
        public static string Clean(string name)
        {
            var s = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (s.Length <= MaxName) return s;
            // A cut right after a high surrogate would leave half a character.
            var cut = char.IsHighSurrogate(s[MaxName - 1]) ? MaxName - 1 : MaxName;
            return s.Substring(0, cut).TrimEnd();
        }

        /// <summary>Piece and colour names come from the game, so a tab or line break in them is escaped.</summary>
        private static void Line(StringBuilder sb, params string[] fields) =>
            sb.Append(string.Join("\t", fields.Select(Escape))).Append('\n');

        private static string Escape(string s) =>
            (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                var c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }
}
