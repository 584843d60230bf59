using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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
}
