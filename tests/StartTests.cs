/*
 * Starts the game once with one outfit already on disk and checks that the plugin loads, prepares
 * its input block, counts the outfit, shows its window on F8 and writes its default settings.
 */
using System.IO;
using Xunit;

namespace SkinCopy.Tests
{
    public class StartTests
    {
        /// <summary>Job 1: the loader creates the plugin, which binds its settings, installs its patches, loads the outfits and runs its window.</summary>
        [Fact]
        public void PluginStartsInTheGame()
        {
            var run = new GameRun();
            // The folder is made first because File.WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(run.Files);
            File.WriteAllText(run.OutfitsFile, "outfit\tOld look\npiece\t0\tTop Hat\that_top\tHead\n");
            var output = run.Play(GameRun.Shop + "press F8\nprint\n");

            Assert.Contains("Loading [SkinCopy 1.3.2]", output);
            Assert.Contains("Input block ready (12 input methods).", output);
            Assert.Contains("Loaded 1 saved outfit(s).", output);
            Assert.Contains("window \"Skin<color=#FF8C00>Copy</color>\"", GameRun.After(output, "print"));
            var cfg = File.ReadAllText(run.Cfg);
            // These are the values written to the settings file by this start, whose script sets
            // none of them.
            foreach (var line in new[] { "Toggle key = F8", "Key combo = False", "Second key = LeftControl", "Start tab = LastUsed", "Delete hold time = 800" })
                Assert.Contains(line, cfg);
        }
    }
}
