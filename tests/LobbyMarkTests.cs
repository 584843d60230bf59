using Xunit;

namespace SkinCopy.Tests
{
    public class LobbyMarkTests
    {
        /// <summary>Job 14: after joining a room your player's custom properties hold _sc = 1.</summary>
        [Fact]
        public void MarksThePlayerOnJoin()
        {
            var output = new GameRun().Play("props\njoin 6\nprops\n");
            Assert.Contains("custom properties: (none)", GameRun.Blocks(output, "props")[0]);
            Assert.Contains("custom properties: _sc=1 (Byte)", GameRun.Blocks(output, "props")[1]);
        }

        /// <summary>No mark in offline mode, and a second join sends nothing again.</summary>
        [Fact]
        public void NotOfflineAndOnlyOnce()
        {
            var output = new GameRun().Play("join 4 offline\nprops\njoin 6\njoin 6\n");
            Assert.Contains("custom properties: (none)", GameRun.After(output, "props"));
            var joins = GameRun.Blocks(output, "join 6");
            Assert.Contains("Photon: custom properties of player 1 sent: _sc=1", joins[0]);
            Assert.DoesNotContain("Photon:", joins[1]);
        }
    }
}
