using System.IO;
using Xunit;

namespace SkinCopy.Tests
{
    public class HeadIconTests
    {
        const string SaveOne = "wearing 0\nwait 1\npress F8\nclick Saved outfits\nclick Save current outfit\nprint\n";

        static string Icons(GameRun run) => Path.Combine(run.Files, "icons_v2");

        /// <summary>Job 12: pictures are made for outfits and players, shown in the rows, saved as PNG and read back at the next start.</summary>
        [Fact]
        public void MakesSavesAndReadsBackPictures()
        {
            var run = new GameRun();
            var output = run.Play(GameRun.Shop + "player Bob | 7656111 | 1 | 1\n" + SaveOne + "wait 2\nprint\nclick Players\nwait 2\nprint\n");
            var prints = GameRun.Blocks(output, "print");
            Assert.Contains("label \"...\"", prints[0]);
            Assert.Contains("texture \"128x128\"", prints[1]);
            Assert.Contains("texture \"128x128\"", prints[2]);
            var png = Assert.Single(Directory.GetFiles(Icons(run), "*.png"));
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png)[..4]);

            output = run.Play(GameRun.Shop + "menu-character off\nwait 1\npress F8\nclick Saved outfits\nwait 1\nprint\n");
            Assert.Contains("texture \"128x128\"", GameRun.After(output, "print"));

            // A picture file that can no longer be read leaves no texture behind for it.
            File.Delete(png);
            File.CreateSymbolicLink(png, Path.Combine(run.Dir, "gone.png"));
            output = run.Play(GameRun.Shop + "wait 1\npress F8\nclick Saved outfits\nwait 2\ntextures\n");
            Assert.Contains("could not load a picture", output);
            Assert.DoesNotContain("2x2", GameRun.After(output, "textures").Split(new[] { ' ', ',', '\n' }));
        }

        /// <summary>A new game version deletes every picture; one that cannot be made shows "?".</summary>
        [Fact]
        public void NewGameVersionDeletesAllPictures()
        {
            var run = new GameRun();
            run.Play(GameRun.Shop + SaveOne + "wait 2\n");
            Assert.Single(Directory.GetFiles(Icons(run), "*.png"));
            var output = run.Play(GameRun.Shop.Replace("v1.0", "v1.1") + "menu-character off\nwait 1\npress F8\nclick Saved outfits\nwait 8\nprint\n");
            Assert.Empty(Directory.GetFiles(Icons(run), "*.png"));
            Assert.Contains("game v1.0 -> v1.1", output);
            Assert.Contains("label \"?\"", GameRun.After(output, "print"));
        }

        /// <summary>Deleting an outfit keeps the picture while another outfit looks the same.</summary>
        [Fact]
        public void SharedPictureKeptOnDelete()
        {
            var run = new GameRun();
            run.WriteCfg("Delete hold time = 0\n");
            run.Play(GameRun.Shop + SaveOne + "click Save current outfit\nwait 2\n");
            var png = Assert.Single(Directory.GetFiles(Icons(run), "*.png"));
            var written = File.GetLastWriteTimeUtc(png);
            run.Play(GameRun.Shop + "wait 1\npress F8\nclick Saved outfits\nclick × #1\n");
            Assert.Equal(written, File.GetLastWriteTimeUtc(Assert.Single(Directory.GetFiles(Icons(run), "*.png"))));
            run.Play(GameRun.Shop + "wait 1\npress F8\nclick Saved outfits\nclick × #1\n");
            Assert.Empty(Directory.GetFiles(Icons(run), "*.png"));
        }
    }
}
