// Stand-in for the game's executable: the game can't be had here. It starts the mod loader, builds
// the game's scene (menu, players, cosmetics) and then runs the engine's frames, taking the
// player's keys, clicks and typing and the game's state as typed commands, one a line, from the
// file named on the command line or else from standard input. The README lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public static class Program
{
    static Vector2 _mouse = new Vector2(Screen.width / 2f, Screen.height / 2f);
    static bool _mouseHeld;
    static int _nextActor = 1;
    static MenuPage _mainPage;
    static GameObject _menuCharacter;

    public static int Main(string[] args)
    {
        var gameRoot = AppContext.BaseDirectory;
        string script = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--game-folder" && i + 1 < args.Length) gameRoot = Path.GetFullPath(args[++i]);
            else script = args[i];
        }
        Console.WriteLine($"Game: starting, game folder {gameRoot}");
        Chainloader.Start(gameRoot, Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
        CreateWorld();
        Engine.Frame();
        using var input = script != null ? new StreamReader(script) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            var space = line.IndexOf(' ');
            var cmd = space < 0 ? line : line.Substring(0, space);
            var arg = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (cmd == "quit") break;
            try { Run(cmd, arg); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }
        Console.WriteLine("Game: quit.");
        return 0;
    }

    static void Run(string cmd, string arg)
    {
        var meta = MetaManager.instance;
        switch (cmd)
        {
            // ---- the player ----
            case "press": Frame(Key(EventType.KeyDown, arg)); Frame(Key(EventType.KeyUp, arg)); return;
            case "hold": Frame(Key(EventType.KeyDown, arg)); return;
            case "release": Frame(Key(EventType.KeyUp, arg)); return;
            case "type":
                foreach (var ch in arg) Frame(new Event(EventType.KeyDown, _mouse) { character = ch });
                return;
            case "click":
                var at = Target(arg);
                Mouse(EventType.MouseDown, at);
                Mouse(EventType.MouseUp, at);
                return;
            case "down": Mouse(EventType.MouseDown, Target(arg)); return;
            case "move": Mouse(_mouseHeld ? EventType.MouseDrag : EventType.MouseMove, Target(arg)); return;
            case "up": Mouse(EventType.MouseUp, Target(arg)); return;
            case "wait":
                for (var i = Math.Max(1, (int)Math.Round(float.Parse(arg, CultureInfo.InvariantCulture) * 60)); i > 0; i--) Frame();
                return;
            case "print":
                foreach (var d in Engine.LastRepaint) Console.WriteLine($"  {d.Kind} \"{d.Text}\" {d.Rect}{(d.Enabled ? "" : " disabled")}");
                if (Engine.LastRepaint.Count == 0) Console.WriteLine("  (nothing drawn)");
                return;

            // ---- the game's state ----
            case "version": BuildManager.instance.version.title = arg; break;
            case "cosmetic":
                var c = Parts(arg, 3);
                meta.cosmeticAssets.Add(new CosmeticAsset { assetName = c[0], name = c[1], type = Enum.Parse<CosmeticType>(c[2], true) });
                break;
            case "color":
                var k = Parts(arg, 2);
                if (!ColorUtility.TryParseHtmlString("#" + k[1].TrimStart('#'), out var col)) throw new FormatException("not a colour code: " + k[1]);
                meta.colors.Add(new SemiColor { colorName = k[0], color = col });
                break;
            case "unlocked":
                meta.cosmeticUnlocks = arg == "all" ? Enumerable.Range(0, meta.cosmeticAssets.Count).ToList() : Ints(arg).ToList();
                break;
            case "wearing": meta.cosmeticEquipped = Ints(arg).ToList(); meta.CosmeticPlayerUpdateLocal(true, false); break;
            case "colors":
                Ints(arg).Take(meta.colorsEquipped.Length).ToArray().CopyTo(meta.colorsEquipped, 0);
                meta.CosmeticPlayerUpdateLocal(true, false);
                break;
            case "player": AddPlayer(Parts(arg, 4)); break;
            case "menu":
                GameDirector.instance.currentState = gameState.Start;
                LevelGenerator.Instance.Generated = false;
                RunManager.instance.levelCurrent = RunManager.instance.levelMainMenu;
                MenuManager.instance.currentMenuPage = _mainPage;
                break;
            case "level":
                GameDirector.instance.currentState = gameState.Main;
                LevelGenerator.Instance.Generated = true;
                RunManager.instance.levelCurrent = new Level { name = arg };
                MenuManager.instance.currentMenuPage = null;
                break;
            case "loading": LoadingUI.instance.gameObject.SetActive(arg == "on"); break;
            case "menu-character":
                if (arg != "off") throw new ArgumentException("only \"menu-character off\" is known");
                UnityEngine.Object.Destroy(_menuCharacter);
                break;
            case "join":
                var j = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                PhotonNetwork.OfflineMode = j.Contains("offline");
                // PhotonNetwork.CurrentRoom is assigned directly here, unlike PUN, where it is a
                // read-only property the library fills once a join succeeds.
                PhotonNetwork.CurrentRoom = new Room { MaxPlayers = int.Parse(j[0], CultureInfo.InvariantCulture) };
                NetworkConnect.instance.OnJoinedRoom();
                break;
            case "props":
                var props = PhotonNetwork.LocalPlayer.CustomProperties;
                Console.WriteLine("  custom properties: " + (props.Count == 0 ? "(none)" : string.Join(", ", props.Select(p => $"{p.Key}={p.Value} ({p.Value.GetType().Name})"))));
                return;
            case "inputs": PrintInputs(); return;
            case "equipped":
                Console.WriteLine("  pieces: " + string.Join(", ", meta.cosmeticEquipped.Select(i => $"{i} {meta.cosmeticAssets[i].assetName}")));
                Console.WriteLine("  colours: " + string.Join(", ", meta.colorsEquipped.Select(i => i >= 0 && i < meta.colors.Count ? $"{i} {meta.colors[i].colorName}" : i.ToString())));
                return;
            case "unlock-cursor": CursorManager.instance.Unlock(); return;
            case "textures": Console.WriteLine("  textures: " + string.Join(", ", Engine.Textures.Select(t => $"{t.width}x{t.height}"))); return;
            default: throw new ArgumentException("unknown command: " + cmd);
        }
        Frame();
    }

    static void Frame(params Event[] events)
    {
        Engine.Pending.AddRange(events);
        Engine.Frame();
    }

    static Event Key(EventType type, string name) => new Event(type, _mouse) { keyCode = Enum.Parse<KeyCode>(name, true) };

    static void Mouse(EventType type, Vector2 at)
    {
        _mouse = at;
        if (type == EventType.MouseDown) _mouseHeld = true;
        if (type == EventType.MouseUp) _mouseHeld = false;
        Frame(new Event(type, _mouse) { button = 0 });
    }

    /// <summary>"X Y" in screen coordinates, or the text of something the last Repaint drew, "#N" picking the N-th of that text.</summary>
    static Vector2 Target(string arg)
    {
        var xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return new Vector2(x, y);
        var m = Regex.Match(arg, @"^(.*?)\s+#(\d+)$");
        var text = m.Success ? m.Groups[1].Value : arg;
        var n = m.Success ? int.Parse(m.Groups[2].Value) : 1;
        var hits = Engine.LastRepaint.Where(d => d.Text == text).ToList();
        if (hits.Count < n) throw new ArgumentException($"nothing drawn with the text \"{text}\"{(n > 1 ? " #" + n : "")}");
        return hits[n - 1].Rect.center;
    }

    static string[] Parts(string arg, int min)
    {
        var parts = arg.Split('|').Select(p => p.Trim()).ToArray();
        if (parts.Length < min) throw new ArgumentException($"expected {min} parts separated by |");
        return parts;
    }

    static int[] Ints(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(i => int.Parse(i, CultureInfo.InvariantCulture)).ToArray();

    static void PrintInputs()
    {
        var im = InputManager.instance;
        foreach (var key in Enum.GetValues<InputKey>())
            Console.WriteLine($"  KeyDown({key}) = {im.KeyDown(key)}, KeyUp({key}) = {im.KeyUp(key)}, KeyHold({key}) = {im.KeyHold(key)}");
        Console.WriteLine($"  KeyPullAndPush = {im.KeyPullAndPush()}, KeyPullAndPushAnalog = {im.KeyPullAndPushAnalog()}, GetScrollY = {im.GetScrollY()}");
        Console.WriteLine($"  GetMovement = {im.GetMovement()}, GetMovementX = {im.GetMovementX()}, GetMovementY = {im.GetMovementY()}");
        Console.WriteLine($"  GetMouseX = {im.GetMouseX()}, GetMouseY = {im.GetMouseY()}, GetRawMouseDelta = {im.GetRawMouseDelta()}");
    }

    /// <summary>NAME | STEAM ID | PIECES | COLOURS, then "host" and "setup" (still setting up its skin) as further parts.</summary>
    static void AddPlayer(string[] p)
    {
        // The Player here is built with a public initializer that sets ActorNumber and UserId,
        // unlike PUN, whose Player has no public constructor and whose ActorNumber is read-only,
        // given by the server when the player joins.
        var avatar = Avatar(p[0], new Player { ActorNumber = ++_nextActor, UserId = p[1] }, false);
        if (p.Contains("host")) PhotonNetwork.MasterClient = avatar.photonView.Owner;
        if (p.Contains("setup")) return;
        avatar.playerCosmetics.SetupCosmeticsLogic(Ints(p[2]), false);
        avatar.playerCosmetics.SetupColorsLogic(Ints(p[3]));
    }

    static PlayerAvatar Avatar(string name, Player player, bool local)
    {
        var go = new GameObject("PlayerAvatar " + name);
        var pa = go.AddComponent<PlayerAvatar>();
        pa.playerName = name;
        pa.steamID = player.UserId;
        pa.isLocal = local;
        pa.playerCosmetics = go.AddComponent<PlayerCosmetics>();
        pa.photonView = go.AddComponent<PhotonView>();
        pa.photonView.Owner = player;
        GameDirector.instance.PlayerList.Add(pa);
        return pa;
    }

    static T Child<T>(Transform parent, string name, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        return typeof(T) == typeof(Transform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }

    /// <summary>The scene as the game has it in its main menu, with you alone and hosting.</summary>
    static void CreateWorld()
    {
        var root = new GameObject("Game");
        GameDirector.instance = root.AddComponent<GameDirector>();
        LevelGenerator.Instance = root.AddComponent<LevelGenerator>();
        BuildManager.instance = root.AddComponent<BuildManager>();
        MetaManager.instance = root.AddComponent<MetaManager>();
        InputManager.instance = root.AddComponent<InputManager>();
        CursorManager.instance = root.AddComponent<CursorManager>();
        MenuCursor.instance = root.AddComponent<MenuCursor>();
        NetworkConnect.instance = root.AddComponent<NetworkConnect>();
        LoadingUI.instance = new GameObject("LoadingUI").AddComponent<LoadingUI>();
        LoadingUI.instance.gameObject.SetActive(false);
        RunManager.instance = root.AddComponent<RunManager>();
        RunManager.instance.levelMainMenu = RunManager.instance.levelCurrent = new Level { name = "Main Menu" };

        MenuManager.instance = root.AddComponent<MenuManager>();
        foreach (var index in Enum.GetValues<MenuPageIndex>())
        {
            var page = Child<MenuPage>(null, "Menu Page " + index, Vector3.zero);
            MenuManager.instance.menuPages.Add(new MenuPageData { menuPageIndex = index, menuPage = page.gameObject });
            if (index == MenuPageIndex.Main) _mainPage = page;
            if (index == MenuPageIndex.Cosmetics) _menuCharacter = MenuCharacter(page.transform);
        }
        MenuManager.instance.currentMenuPage = _mainPage;

        var you = new Player { ActorNumber = 1, UserId = "76561190000000001" };
        // LocalPlayer and MasterClient are set by hand in this stub, unlike PUN, where both are
        // read-only properties filled by the library on connecting and joining.
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = you;
        Avatar("You", you, true);
        // The game dresses you and the menu character from its save when the menu comes up.
        MetaManager.instance.CosmeticPlayerUpdateLocal(true, false);
    }

    /// <summary>The menu character: cosmetics, visuals with the head's attach points, the parts that animate it, and its camera.</summary>
    static GameObject MenuCharacter(Transform page)
    {
        var pam = Child<PlayerAvatarMenu>(page, "PlayerAvatarMenu", Vector3.zero);
        var go = pam.gameObject;
        go.AddComponent<PlayerCosmetics>();
        go.AddComponent<Rigidbody>();
        var visuals = Child<PlayerAvatarVisuals>(go.transform, "Visuals", Vector3.zero);
        foreach (var part in new[] { typeof(PlayerEyes), typeof(PlayerExpression), typeof(PlayerAvatarTalkAnimation), typeof(PlayerAvatarLeftArm), typeof(PlayerAvatarRightArm), typeof(Animator) })
            visuals.gameObject.AddComponent(part);
        visuals.attachNeck = Child<Transform>(visuals.transform, "attachNeck", new Vector3(0, 1.2f, 0));
        visuals.attachPointTopHeadMiddle = Child<Transform>(visuals.transform, "attachPointTopHeadMiddle", new Vector3(0, 1.6f, 0));
        pam.cameraAndStuff = Child<Transform>(go.transform, "cameraAndStuff", new Vector3(0, 1.4f, 3f));
        Child<Camera>(pam.cameraAndStuff, "Camera", Vector3.zero).backgroundColor = new Color(0.1f, 0.1f, 0.1f);
        return go;
    }
}
