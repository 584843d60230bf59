using System.Linq;
using Xunit;

namespace SkinCopy.Tests
{
    public class PlayerTests
    {
        const string Lobby = GameRun.Shop +
            "wearing 0\ncolors 0 0 0 0 0\n" +
            "player Bob | 7656111 | 1 2 | 1 2 1 2 1 | host\n" +
            "player Maximilian Alexander von Hohenzollern-Sigmaringen der Zweite | 7656122 | 1 | 0\n";

        /// <summary>Job 3: the other players with names, steam ids, the host mark and the room count; a long name is cut.</summary>
        [Fact]
        public void ListsTheOtherPlayers()
        {
            var output = new GameRun().Play("press F8\nprint\n" + Lobby + "join 6\nwait 0.5\nprint\n");
            var prints = GameRun.Blocks(output, "print");
            Assert.Contains("\"No other players in this lobby yet.\"", prints[0]);
            var shown = prints[1];
            Assert.Contains("\"Players in lobby (3/6)\"", shown);
            Assert.Single(GameRun.Items(shown, "HOST"));
            Assert.True(shown.IndexOf("\"Bob\"") < shown.IndexOf("\"HOST\"") && shown.IndexOf("\"HOST\"") < shown.IndexOf("\"7656111\""));
            Assert.Contains("\"7656122\"", shown);
            Assert.Contains("label \"Maximilian Alexander von Hohenzo…\"", shown);
            Assert.Equal(2, GameRun.Items(shown, "Copy skin").Length);
        }

        /// <summary>Job 4: copying puts on the other player's unlocked pieces and colours and counts the skipped ones.</summary>
        [Fact]
        public void CopiesASkin()
        {
            var output = new GameRun().Play(Lobby + "unlocked 0 1\npress F8\nclick Copy skin\nequipped\nprint\n");
            var equipped = GameRun.After(output, "equipped");
            Assert.Contains("pieces: 1 Sunglasses\n", equipped);
            Assert.Contains("colours: 1 Blue, 2 Green, 1 Blue, 2 Green, 1 Blue", equipped);
            Assert.Contains("Copied skin from Bob (1 items). 1 item(s) skipped because you have not unlocked them.", GameRun.After(output, "print"));
        }

        /// <summary>Job 5: "Restore my skin" is disabled until something was worn, then puts back your pieces and colours and makes the game save.</summary>
        [Fact]
        public void RestoresYourOwnSkin()
        {
            var output = new GameRun().Play(Lobby + "press F8\nprint\nclick Copy skin\nprint\nclick Restore my skin\nequipped\nprint\n");
            var prints = GameRun.Blocks(output, "print");
            Assert.EndsWith(" disabled", GameRun.Items(prints[0], "Restore my skin").Single());
            Assert.DoesNotContain("disabled", prints[1]);
            Assert.Contains("Game: saved your cosmetics (pieces 0; colours 0 0 0 0 0).", GameRun.After(output, "click Restore my skin"));
            Assert.Contains("pieces: 0 Top Hat\n", GameRun.After(output, "equipped"));
            Assert.Contains("\"Your own skin has been restored.\"", prints[2]);
            Assert.EndsWith(" disabled", GameRun.Items(prints[2], "Restore my skin").Single());
        }
    }
}
