using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SkinCopy
{
    /// <summary>
    /// The start: the mod loader creates this class on its own GameObject, which it keeps for the
    /// whole game, so the window component added here lives as long as the game.
    /// </summary>
    [BepInPlugin(Guid, "SkinCopy", "1.3.2")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Also the prefix of the old settings file that Fenster.LoadLastTab takes over.</summary>
        public const string Guid = "tortenex_hd.skincopy";

        /// <summary>Which tab the window shows when it opens.</summary>
        public enum StartTabMode
        {
            LastUsed,
            Players,
            SavedOutfits,
        }

        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyCode> Taste;
        internal static ConfigEntry<bool> KeyCombo;
        internal static ConfigEntry<KeyCode> SecondKey;
        internal static ConfigEntry<StartTabMode> StartTab;
        internal static ConfigEntry<int> DeleteHoldTime;

        private void Awake()
        {
            Log = Logger;
            Taste = Config.Bind("General", "Toggle key", KeyCode.F8, "The key that opens and closes the window.");
            KeyCombo = Config.Bind("General", "Key combo", false, "When true, the second key must be held too to open or close the window.");
            SecondKey = Config.Bind("General", "Second key", KeyCode.LeftControl, "The key held together with the toggle key when Key combo is on.");
            StartTab = Config.Bind("General", "Start tab", StartTabMode.LastUsed, "The tab the window opens on: LastUsed keeps the last used tab.");
            DeleteHoldTime = Config.Bind("General", "Delete hold time", 800, "Milliseconds the × of a saved outfit must be held to delete it; 0 = click to delete.");

            var harmony = new Harmony(Guid);
            InputBlock.Install(harmony);
            LobbyMark.Install(harmony);
            HeadIcons.Install(harmony);
            Outfits.Load();
            HeadIcons.LoadIndex();
            gameObject.AddComponent<Fenster>();
        }
    }
}
