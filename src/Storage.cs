/*
 * Builds every path SkinCopy uses under one folder in the user's application data. Each property
 * combines Folder again on every read, so nothing is cached. Outfits.Save writes OutfitsTemp
 * first, then swaps it in for OutfitsFile and keeps the previous file as OutfitsBackup.
 */
using System;
using System.IO;

namespace SkinCopy
{
    /// <summary>
    /// Where SkinCopy keeps its outfits, the copied head icons and the settings.
    /// </summary>
    internal static class Storage
    {
        /// <summary>The file and folder names used by older versions.</summary>
        public const string OldOutfitsName = "fenbevo.skincopy.outfits.txt";
        public const string OldIconsName = "fenbevo.skincopy.icons";
        public const string OldSettingsName = "fenbevo.skincopy.settings.txt";
        /// <summary>
        /// Nothing here creates the folder; Outfits.Save calls Directory.CreateDirectory before it
        /// writes.
        /// </summary>
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                    "Thunderstore-FenbeVo-config", "REPO", "SkinCopy");
        public static string OutfitsFile => Path.Combine(Folder, "outfits.txt");
        public static string OutfitsBackup => Path.Combine(Folder, "outfits.bak");
        /// <summary>
        /// Lies next to OutfitsFile so that File.Replace can swap the two.
        /// </summary>
        public static string OutfitsTemp => Path.Combine(Folder, "outfits.txt.tmp");
        public static string OutfitsBefore132 => Path.Combine(Folder, "outfits.before-1.3.2.txt");
        public static string IconFolder => Path.Combine(Folder, "icons_v2");
        public static string OldIconFolder => Path.Combine(Folder, "icons");
        public static string SettingsFile => Path.Combine(Folder, "settings.txt");
        public static string ImportedList => Path.Combine(Folder, "imported.txt");
    }
}
