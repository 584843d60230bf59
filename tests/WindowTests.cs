using System.IO;
using Xunit;

namespace SkinCopy.Tests
{
    public class WindowTests
    {
        /// <summary>Job 2: the toggle key, Esc and "Close"; the game's input and cursor unlock are blocked while open, key presses for a moment after.</summary>
        [Fact]
        public void OpenAndClose()
        {
            var output = new GameRun().Play(
                "press F8\nprint\nhold Space\ninputs\nunlock-cursor\nrelease Space\n" +
                "press Escape\nprint\nhold Space\ninputs\nrelease Space\nwait 0.3\nhold Space\ninputs\nrelease Space\n" +
                "press F8\nclick Close\nprint\nunlock-cursor\n");
            var prints = GameRun.Blocks(output, "print");
            Assert.Contains("button \"Close\"", prints[0]);
            Assert.Contains("(nothing drawn)", prints[1]);
            Assert.Contains("(nothing drawn)", prints[2]);
            var inputs = GameRun.Blocks(output, "inputs");
            Assert.Contains("KeyDown(Jump) = False, KeyUp(Jump) = False, KeyHold(Jump) = False", inputs[0]);
            Assert.Contains("GetMovement = (0, 0)", inputs[0]);
            Assert.Contains("KeyDown(Jump) = False, KeyUp(Jump) = False, KeyHold(Jump) = True", inputs[1]);
            Assert.Contains("KeyDown(Jump) = True", inputs[2]);
            var unlocks = GameRun.Blocks(output, "unlock-cursor");
            Assert.DoesNotContain("cursor unlocked", unlocks[0]);
            Assert.Contains("cursor unlocked", unlocks[1]);
        }

        /// <summary>With the key combo on, a modifier counts on either side and another second key must be held.</summary>
        [Fact]
        public void KeyComboNeedsTheSecondKey()
        {
            var shift = new GameRun();
            shift.WriteCfg("Key combo = True\nSecond key = LeftShift\n");
            var output = shift.Play("press F8\nprint\nhold RightShift\npress F8\nprint\n");
            var prints = GameRun.Blocks(output, "print");
            Assert.Contains("(nothing drawn)", prints[0]);
            Assert.Contains("button \"Close\"", prints[1]);

            var g = new GameRun();
            g.WriteCfg("Key combo = True\nSecond key = G\n");
            output = g.Play("hold G\npress F8\nprint\nrelease G\npress F8\nprint\n");
            prints = GameRun.Blocks(output, "print");
            Assert.Contains("button \"Close\"", prints[0]);
            Assert.Contains("button \"Close\"", prints[1]);
        }

        /// <summary>Job 13: the last tab is kept in settings.txt and opens again at the next start.</summary>
        [Fact]
        public void RemembersTheLastTab()
        {
            var run = new GameRun();
            run.Play("press F8\nclick Saved outfits\n");
            Assert.Contains("LastTab=SavedOutfits", File.ReadAllText(Path.Combine(run.Files, "settings.txt")));
            var output = run.Play("press F8\nprint\n");
            Assert.Contains("Saved outfits (0)", GameRun.After(output, "print"));
        }

        /// <summary>The old settings file in the config folder is taken over and deleted; the start tab setting wins over the last tab.</summary>
        [Fact]
        public void TakesOverTheOldSettingsAndHonoursTheStartTab()
        {
            var run = new GameRun();
            var old = Path.Combine(run.GameFolder, "BepInEx", "config", "tortenex_hd.skincopy.settings.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            File.WriteAllText(old, "LastTab=SavedOutfits\n");
            var output = run.Play("press F8\nprint\n");
            Assert.Contains("Saved outfits (0)", GameRun.After(output, "print"));
            Assert.False(File.Exists(old));
            Assert.Contains("LastTab=SavedOutfits", File.ReadAllText(Path.Combine(run.Files, "settings.txt")));

            run.WriteCfg("Start tab = Players\n");
            output = run.Play("press F8\nprint\n");
            Assert.Contains("Players in lobby", GameRun.After(output, "print"));
        }
    }
}
