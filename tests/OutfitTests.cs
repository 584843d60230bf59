/*
 * Drives whole game runs through GameRun scripts to check that outfits are saved, named, worn,
 * deleted, reordered and kept. Each test writes an outfits file in the tab-separated form seen in
 * Three and plays a script of key presses, clicks, typing and waits. It then checks the printed
 * window text, the rewritten outfits file or the head pictures on disk. Most scripts put
 * GameRun.Shop ahead of OpenOutfits, and a second Play on the same run reads back the files the
 * first one left.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SkinCopy.Tests
{
    public class OutfitTests
    {
        /// <summary>
        /// Three outfits A, B and C with one piece each; every line is a tag followed by
        /// tab-separated fields, and a piece line gives its number, name, file and type.
        /// </summary>
        const string Three =
            "outfit\tA\npiece\t0\tTop Hat\that_top\tHead\n" +
            "outfit\tB\npiece\t1\tSunglasses\tglasses_sun\tFace\n" +
            "outfit\tC\npiece\t2\tRed Shirt\tshirt_red\tBody\n";
        /// <summary>
        /// Waits a second, toggles the window with F8 and opens the Saved outfits tab.
        /// </summary>
        const string OpenOutfits = "wait 1\npress F8\nclick Saved outfits\n";

        /// <summary>
        /// Keeps printed lines that hold a quoted label and are longer than ten characters, takes
        /// the text inside the first quotes and drops anything that is not one character long, so
        /// with Three loaded only the outfit letters remain, in list order.
        /// </summary>
        static string[] Names(string printed) =>
            printed.Split('\n').Where(l => l.Contains("label \"") && l.Length > 10).Select(l => l.Split('"')[1])
                .Where(n => n.Length == 1).ToArray();

        /// <summary>Job 6: the typed name and Enter save what you wear, with the names, files and types of the pieces and the colours by slot.</summary>
        [Fact]
        public void SavesTheCurrentOutfit()
        {
            var run = new GameRun();
            // "wearing 0 1" puts on pieces 0 and 1, and "colors 1 2 0 0 0" sets the slot colours,
            // so the file must list Head as 1 Blue, Face as 2 Green and Body as 0 Red.
            var output = run.Play(GameRun.Shop + "wearing 0 1\ncolors 1 2 0 0 0\n" + OpenOutfits + "click Outfit name...\ntype Party\npress Return\nprint\n");
            var shown = GameRun.After(output, "print");
            Assert.Contains("label \"Party\"", shown);
            Assert.Contains("\"Saved \"Party\".\"", shown);
            var file = File.ReadAllText(run.OutfitsFile);
            Assert.Contains("outfit\tParty\npiece\t0\tTop Hat\that_top\tHead\npiece\t1\tSunglasses\tglasses_sun\tFace\n", file);
            Assert.Contains("color\t1\tBlue\t0000FF\tHead\ncolor\t2\tGreen\t00FF00\tFace\ncolor\t0\tRed\tFF0000\tBody\n", file);
        }

        /// <summary>An empty name takes the first free "Outfit N", a cleaned-up existing name replaces, and no more than 1000 are kept but a replace still works.</summary>
        [Fact]
        public void NamesReplacesAndLimits()
        {
            var run = new GameRun();
            // With A and Outfit 3 already saved, an unnamed save must skip the taken Outfit 3 and
            // come out as Outfit 4.
            run.WriteOutfits("outfit\tA\npiece\t0\tTop Hat\that_top\tHead\noutfit\tOutfit 3\n");
            // The typed name has spaces on both sides; trimmed, it matches A, so Replace outfit
            // overwrites A with the worn piece 1 and the count stays at 3 (A, Outfit 3, Outfit 4).
            var output = run.Play(GameRun.Shop + "wearing 1\n" + OpenOutfits + "click Save current outfit\n" +
                "click Outfit name...\ntype    A  \nprint\nclick Replace outfit\nprint\n");
            Assert.Contains("\"Saved \"Outfit 4\".\"", GameRun.After(output, "click Save current outfit") + GameRun.Blocks(output, "print")[0]);
            var replaced = GameRun.After(output, "print");
            Assert.Contains("\"Replaced \"A\".\"", replaced);
            Assert.Contains("\"Saved outfits (3)\"", replaced);
            Assert.Contains("outfit\tA\npiece\t1\tSunglasses", File.ReadAllText(run.OutfitsFile));

            var full = new GameRun();
            // Exactly 1000 outfits, the cap, so the plain save in the script is refused while
            // replacing Look 5 is still accepted.
            full.WriteOutfits(string.Concat(Enumerable.Range(1, 1000).Select(i => $"outfit\tLook {i}\n")));
            output = full.Play(GameRun.Shop + "wearing 1\n" + OpenOutfits + "click Save current outfit\nprint\n" +
                "click Outfit name...\ntype Look 5\nclick Replace outfit\nprint\n");
            var prints = GameRun.Blocks(output, "print");
            Assert.Contains("\"You can save up to 1000 outfits.\"", prints[0]);
            Assert.Contains("\"Replaced \"Look 5\".\"", prints[1]);
        }

        /// <summary>Job 7: "Wear" puts the saved pieces and colours on.</summary>
        [Fact]
        public void WearsASavedOutfit()
        {
            var run = new GameRun();
            run.WriteOutfits("outfit\tDuo\npiece\t0\tTop Hat\that_top\tHead\npiece\t2\tRed Shirt\tshirt_red\tBody\n" +
                "color\t2\tGreen\t00FF00\tHead\ncolor\t1\tBlue\t0000FF\tFace\n");
            // "colors 0 0 0 0 0" starts every slot at Red; wearing Duo must change only Head to 2
            // Green and Face to 1 Blue, leaving the other three at 0 Red.
            var output = run.Play(GameRun.Shop + "wearing 1\ncolors 0 0 0 0 0\n" + OpenOutfits + "click Wear\nequipped\nprint\n");
            var equipped = GameRun.After(output, "equipped");
            Assert.Contains("pieces: 0 Top Hat, 2 Red Shirt\n", equipped);
            Assert.Contains("colours: 2 Green, 1 Blue, 0 Red, 0 Red, 0 Red", equipped);
            Assert.Contains("\"Wearing \"Duo\" (2 items).\"", GameRun.After(output, "print"));
        }

        /// <summary>Wearing is refused until the check is done; then locked and missing pieces are left out and reported.</summary>
        [Fact]
        public void WearRefusedWhileCheckingThenReportsLockedAndMissing()
        {
            var run = new GameRun();
            run.WriteOutfits("outfit\tTrio\npiece\t0\tTop Hat\that_top\tHead\npiece\t1\tSunglasses\tglasses_sun\tFace\npiece\t7\tCape\tcape\tBody\n");
            // The window is opened before GameRun.Shop, so the first Wear meets outfits that are
            // still being checked; after the shop part, "unlocked 0" and a wait, only piece 0 is
            // worn, Sunglasses counts as locked and piece 7, Cape, as missing.
            var output = run.Play("press F8\nclick Saved outfits\nclick Wear\nprint\n" +
                GameRun.Shop + "unlocked 0\nwait 1\nclick Wear\nequipped\nprint\n");
            var prints = GameRun.Blocks(output, "print");
            Assert.Contains("\"3 pieces · checking...\"", prints[0]);
            Assert.Contains("\"Your saved outfits are still being checked, try again in a moment.\"", prints[0]);
            Assert.Contains("pieces: 0 Top Hat\n", GameRun.After(output, "equipped"));
            Assert.Contains("\"Wearing \"Trio\" (1 items). 1 item(s) skipped because you have not unlocked them. 1 item(s) skipped because they no longer exist in the game.\"", prints[1]);
            Assert.Contains("\"2 pieces · 1 locked · 1 missing\"", prints[1]);
        }

        /// <summary>Job 8: holding × for the configured time deletes the outfit from the list, the file and its head picture.</summary>
        [Fact]
        public void DeletesAnOutfit()
        {
            var run = new GameRun();
            run.WriteOutfits(Three);
            // The first start waits long enough for all three head pictures to be written under
            // icons_v2.
            run.Play(GameRun.Shop + OpenOutfits + "wait 3\n");
            var icons = Path.Combine(run.Files, "icons_v2");
            Assert.Equal(3, Directory.GetFiles(icons, "*.png").Length);
            // The second start holds the × of row 2 for a second, longer than the default hold
            // time of 800, so B is removed along with its picture.
            var output = run.Play(GameRun.Shop + OpenOutfits + "down × #2\nwait 1\nup × #2\nprint\n");
            var shown = GameRun.After(output, "print");
            Assert.Equal(new[] { "A", "C" }, Names(shown));
            Assert.Contains("\"Deleted \"B\".\"", shown);
            Assert.DoesNotContain("outfit\tB", File.ReadAllText(run.OutfitsFile));
            Assert.Equal(2, Directory.GetFiles(icons, "*.png").Length);
        }

        /// <summary>Letting go early or moving off cancels a held ×; with a hold time of 0 a click deletes.</summary>
        [Fact]
        public void DeleteHoldCancelsAndClickMode()
        {
            var run = new GameRun();
            run.WriteOutfits(Three);
            // A 0.3 wait is shorter than the default hold, and the second press moves off to 100
            // 100 before letting go, so neither press deletes anything.
            var output = run.Play(GameRun.Shop + OpenOutfits + "down × #1\nwait 0.3\nup × #1\n" +
                "down × #1\nmove 100 100\nwait 1\nup 100 100\nprint\n");
            Assert.Equal(new[] { "A", "B", "C" }, Names(GameRun.After(output, "print")));

            // With the hold time set to 0, a single click on the first × removes A.
            run.WriteCfg("Delete hold time = 0\n");
            output = run.Play(GameRun.Shop + OpenOutfits + "click × #1\nprint\n");
            Assert.Equal(new[] { "B", "C" }, Names(GameRun.After(output, "print")));
        }

        /// <summary>Job 9: dragging a row's grip shows and saves the new order.</summary>
        [Fact]
        public void ReordersOutfits()
        {
            var run = new GameRun();
            run.WriteOutfits(Three);
            // Dragging row 1's grip onto C puts A just above C, giving B, A, C, and the file keeps
            // that order.
            var output = run.Play(GameRun.Shop + OpenOutfits + "down 16x22 #1\nmove C\nup C\nprint\n");
            Assert.Equal(new[] { "B", "A", "C" }, Names(GameRun.After(output, "print")));
            var file = File.ReadAllText(run.OutfitsFile);
            Assert.True(file.IndexOf("outfit\tB") < file.IndexOf("outfit\tA") && file.IndexOf("outfit\tA") < file.IndexOf("outfit\tC"));
        }

        /// <summary>A row dropped on its own slot or the one below it moves nothing and saves nothing.</summary>
        [Fact]
        public void DropOnItsOwnSlotMovesNothing()
        {
            var run = new GameRun();
            run.WriteOutfits(Three);
            // Dropping B on its own row leaves the order as it is; the test takes a missing
            // outfits.bak as proof that no save was written.
            var output = run.Play(GameRun.Shop + OpenOutfits + "down 16x22 #2\nmove B\nup B\nprint\n");
            Assert.Equal(new[] { "A", "B", "C" }, Names(GameRun.After(output, "print")));
            Assert.False(File.Exists(Path.Combine(run.Files, "outfits.bak")));
        }

        /// <summary>Job 10: a new start lists the outfits saved in the one before.</summary>
        [Fact]
        public void KeepsOutfitsBetweenStarts()
        {
            var run = new GameRun();
            // The first Play saves Kept; the second reads it back from the file the first one
            // left.
            run.Play(GameRun.Shop + "wearing 2\n" + OpenOutfits + "click Outfit name...\ntype Kept\npress Return\n");
            var output = run.Play(GameRun.Shop + OpenOutfits + "print\n");
            Assert.Contains("Loaded 1 saved outfit(s).", output);
            Assert.Contains("label \"Kept\"", GameRun.After(output, "print"));
        }

        /// <summary>An outfits file that cannot be read is reported and never overwritten.</summary>
        [Fact]
        public void UnreadableFileIsNeverOverwritten()
        {
            var run = new GameRun();
            // A piece line before any outfit line makes the file unreadable; comparing the text
            // afterwards shows that the failed save left it untouched.
            const string broken = "piece\t0\tTop Hat\that_top\tHead\noutfit\tLost\n";
            run.WriteOutfits(broken);
            var output = run.Play(GameRun.Shop + OpenOutfits + "click Save current outfit\nprint\n");
            var shown = GameRun.After(output, "print");
            Assert.Contains("\"Your saved outfits could not be loaded (see the log). Nothing is overwritten, restart the game to try again.\"", shown);
            Assert.Contains("\"Error: the outfits could not be saved (see the log).\"", shown);
            Assert.Equal(broken, File.ReadAllText(run.OutfitsFile, Encoding.UTF8));
        }
    }
}
