using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SkinCopy.Tests
{
    /// <summary>
    /// One start of the game stand-in as the README starts it, with the plugin found in its plugins
    /// folder, in a fresh game folder and home folder, playing a script of commands.
    /// </summary>
    internal sealed class GameRun
    {
        /// <summary>A lobby of three cosmetics in three slots, three colours, all unlocked.</summary>
        public const string Shop =
            "version v1.0\n" +
            "cosmetic Top Hat | hat_top | Head\n" +
            "cosmetic Sunglasses | glasses_sun | Face\n" +
            "cosmetic Red Shirt | shirt_red | Body\n" +
            "color Red | FF0000\ncolor Blue | 0000FF\ncolor Green | 00FF00\n" +
            "unlocked all\n";

        static readonly string Root = FindRoot();
        static readonly string GameDll = Path.Combine(Root, "stubs", "Game", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "Game.dll");

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "skincopy-" + Guid.NewGuid().ToString("N"));
        public string GameFolder => Path.Combine(Dir, "game");
        public string Home => Path.Combine(Dir, "home");
        /// <summary>Storage.Folder under this run's home.</summary>
        public string Files => Path.Combine(Home, ".config", "Thunderstore-FenbeVo-config", "REPO", "SkinCopy");
        public string Cfg => Path.Combine(GameFolder, "BepInEx", "config", "tortenex_hd.skincopy.cfg");
        public string OutfitsFile => Path.Combine(Files, "outfits.txt");

        public GameRun() => Directory.CreateDirectory(Path.Combine(Home, ".config"));

        static string FindRoot()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "SkinCopy.slnx"))) d = d.Parent;
            return d.FullName;
        }

        /// <summary>Plays the script and returns what the game printed.</summary>
        public string Play(string script)
        {
            var file = Path.Combine(Dir, "script.txt");
            File.WriteAllText(file, script.Replace("\r", ""));
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in new[] { GameDll, "--game-folder", GameFolder, file }) psi.ArgumentList.Add(a);
            psi.Environment["HOME"] = Home;
            psi.Environment.Remove("XDG_CONFIG_HOME");
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(output); }
            return output + err.Result;
        }

        /// <summary>What each run of a command printed, up to the next command.</summary>
        public static string[] Blocks(string output, string command) =>
            output.Split("\n> ").Where(b => b.Split('\n')[0] == command)
                .Select(b => b.Substring(command.Length)).ToArray();

        /// <summary>What the last run of a command printed.</summary>
        public static string After(string output, string command) => Blocks(output, command).Last();

        /// <summary>Writes the outfits file before the start, as an earlier start would have left it.</summary>
        public void WriteOutfits(string text)
        {
            Directory.CreateDirectory(Files);
            File.WriteAllText(OutfitsFile, text);
        }

        /// <summary>Writes the plugin's .cfg before the start, as a user would edit it.</summary>
        public void WriteCfg(string lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
            File.WriteAllText(Cfg, "[General]\n" + lines);
        }

        /// <summary>The lines of a print that show an item with this text.</summary>
        public static string[] Items(string printed, string text) =>
            printed.Split('\n').Where(l => l.Contains("\"" + text + "\"")).ToArray();
    }
}
