using System.IO;
using Xunit;

namespace SkinCopy.Tests
{
    public class CheckTests
    {
        /// <summary>Job 11: after the game renumbers its cosmetics and colours, a saved outfit puts on the same pieces and colours by their new numbers and is saved again.</summary>
        [Fact]
        public void FindsPiecesAgainAfterRenumbering()
        {
            var run = new GameRun();
            run.Play(GameRun.Shop + "wearing 1 2\ncolors 1 0 1 0 1\nwait 1\npress F8\nclick Saved outfits\nclick Outfit name...\ntype Cool\npress Return\n");
            var output = run.Play("version v1.1\n" +
                "cosmetic Red Shirt | shirt_red | Body\ncosmetic Old Boots | boots | Legs\ncosmetic Sunglasses | glasses_sun | Face\n" +
                "color Blue | 0000FF\ncolor Red | FF0000\nunlocked all\nwait 1\npress F8\nclick Saved outfits\nclick Wear\nequipped\n");
            var equipped = GameRun.After(output, "equipped");
            Assert.Contains("pieces: 2 Sunglasses, 0 Red Shirt\n", equipped);
            Assert.Contains("colours: 0 Blue, 1 Red, 0 Blue, 1 Red, 0 Blue", equipped);
            Assert.Contains("piece\t2\tSunglasses\tglasses_sun\tFace\npiece\t0\tRed Shirt\tshirt_red\tBody\n", File.ReadAllText(run.OutfitsFile));
        }

        /// <summary>
        /// A piece is found by its file alone only when the file is unique and the type fits; a tie
        /// leaves it missing. A colour is found by name and code, else by the closest code (keeping
        /// what was saved); one that can't be found keeps the player's own colour.
        /// </summary>
        [Fact]
        public void MatchesPiecesAndColours()
        {
            var run = new GameRun();
            run.WriteOutfits("outfit\tMix\n" +
                "piece\t0\tCap\tcap_a\tHead\npiece\t1\tMask\tmask_b\tFace\npiece\t5\tScarf\tscarf_c\tBody\npiece\t99\tCape\tcape_x\tLegs\n" +
                "color\t0\tCrimson\tDC143C\tHead\ncolor\t1\tTeal\t008080\tFace\ncolor\t9\tGone\t\tBody\n");
            var output = run.Play(
                "cosmetic Helmet | helmet | Head\ncosmetic Goggles | goggles | Face\ncosmetic Vest | vest | Body\n" +
                "cosmetic Cap Deluxe | cap_a | Head\ncosmetic Mask Two | mask_b | Body\ncosmetic Boots | boots | Legs\n" +
                "cosmetic Scarf | scarf_c | Body\ncosmetic Scarf | scarf_c | Body\ncosmetic Cape A | cape_x | Legs\ncosmetic Cape B | cape_x | Body\n" +
                "color White | FFFFFF\ncolor Navy | 000080\ncolor Crimson | DC143C\ncolor Cyan | 00FFFF\n" +
                "unlocked all\ncolors 3 3 3 3 3\nwait 1\ncolors 0 0 0 0 0\npress F8\nclick Saved outfits\nclick Wear\nequipped\nprint\n");
            var equipped = GameRun.After(output, "equipped");
            Assert.Contains("pieces: 3 Cap Deluxe\n", equipped);
            Assert.Contains("colours: 2 Crimson, 1 Navy, 0 White, 0 White, 0 White", equipped);
            Assert.Contains("\"1 pieces · 3 missing\"", GameRun.After(output, "print"));
            var file = File.ReadAllText(run.OutfitsFile);
            Assert.Contains("piece\t3\tCap Deluxe\tcap_a\tHead\npiece\t1\tMask\tmask_b\tFace\npiece\t5\tScarf\tscarf_c\tBody\npiece\t99\tCape\tcape_x\tLegs\n", file);
            Assert.Contains("color\t2\tCrimson\tDC143C\tHead\ncolor\t1\tTeal\t008080\tFace\ncolor\t9\tGone\t\tBody\n", file);
        }

        /// <summary>When the game's list never comes, the check gives up and the outfits are worn by their saved numbers, unchanged.</summary>
        [Fact]
        public void GivesUpAndKeepsTheSavedNumbers()
        {
            var run = new GameRun();
            const string saved = "outfit\tShades\npiece\t1\tSunglasses\tglasses_sun\tFace\n";
            run.WriteOutfits(saved);
            var output = run.Play("wait 181\n" +
                "cosmetic Top Hat | hat_top | Head\ncosmetic Red Shirt | shirt_red | Body\ncolor Red | FF0000\nunlocked all\n" +
                "press F8\nclick Saved outfits\nclick Wear\nequipped\n");
            Assert.Contains("Saved outfits: the game's cosmetic list was not there after 180 seconds.", output);
            Assert.Contains("pieces: 1 Red Shirt\n", GameRun.After(output, "equipped"));
            Assert.Equal(saved, File.ReadAllText(run.OutfitsFile));
        }
    }
}
