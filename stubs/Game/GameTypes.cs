// Stand-in for the game's own classes: the game can't be had here. Exactly the types and members
// the plugin reads by reflection or patches with Harmony, with the same names and kinds, doing what
// the plugin expects of them and no more. Methods that Harmony patches are not inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum gameState { Load = 0, Start = 1, Main = 2, Outro = 3 }

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState = gameState.Start;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
}

/// <summary>Its object is active while the loading screen shows.</summary>
public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
}

public class Level : UnityEngine.Object { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public Level levelMainMenu;
}

public class BuildVersion
{
    public string title;
}

public class BuildManager : MonoBehaviour
{
    public static BuildManager instance;
    public BuildVersion version = new BuildVersion { title = "v1.0" };
}

/// <summary>The slots of the cosmetics; there is one colour per slot.</summary>
public enum CosmeticType { Head, Face, Body, Arms, Legs }

/// <summary>One cosmetic of the game; its engine name is its file name.</summary>
public class CosmeticAsset : UnityEngine.Object
{
    public string assetName;
    public CosmeticType type;
}

public class SemiColor
{
    public string colorName;
    public Color color;
}

/// <summary>A cosmetic spawned on a player.</summary>
public class Cosmetic : MonoBehaviour
{
    public CosmeticAsset cosmeticAsset;
}

public class PlayerCosmetics : MonoBehaviour
{
    public List<int> cosmeticEquippedRaw = new List<int>();
    public int[] colorsEquipped = new int[Enum.GetValues(typeof(CosmeticType)).Length];
    /// <summary>True until the first cosmetics are set up.</summary>
    public bool firstSetup = true;
    public List<Cosmetic> cosmeticEquipped = new List<Cosmetic>();

    /// <summary>Spawns one Cosmetic per id, in place of the ones there were.</summary>
    public void SetupCosmeticsLogic(int[] ids, bool forced)
    {
        foreach (var c in cosmeticEquipped) if (c) Destroy(c.gameObject);
        cosmeticEquipped.Clear();
        var assets = MetaManager.instance.cosmeticAssets;
        foreach (var id in ids.Where(i => i >= 0 && i < assets.Count))
        {
            var go = new GameObject(assets[id].name);
            go.transform.SetParent(transform, false);
            var c = go.AddComponent<Cosmetic>();
            c.cosmeticAsset = assets[id];
            cosmeticEquipped.Add(c);
        }
        cosmeticEquippedRaw = ids.ToList();
        firstSetup = false;
    }

    public void SetupColorsLogic(int[] colors) => colorsEquipped = (int[])colors.Clone();
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerCosmetics playerCosmetics;
    public string playerName;
    public string steamID;
    public bool isLocal;
    public PhotonView photonView;
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    public List<SemiColor> colors = new List<SemiColor>();
    public List<int> cosmeticEquipped = new List<int>();
    public List<int> cosmeticUnlocks = new List<int>();
    public int[] colorsEquipped = new int[Enum.GetValues(typeof(CosmeticType)).Length];

    /// <summary>Puts the equipped pieces and colours on the local player and on the menu character.</summary>
    public void CosmeticPlayerUpdateLocal(bool updateMenu, bool forced)
    {
        var wearers = GameDirector.instance.PlayerList.Where(p => p && p.isLocal).Select(p => p.playerCosmetics)
            .Concat(FindMenuCharacters());
        foreach (var pc in wearers.Where(w => w))
        {
            pc.SetupCosmeticsLogic(cosmeticEquipped.ToArray(), forced);
            pc.SetupColorsLogic(colorsEquipped);
        }
    }

    static IEnumerable<PlayerCosmetics> FindMenuCharacters() =>
        MenuManager.instance.menuPages.Where(p => p.menuPage).SelectMany(p => p.menuPage.GetComponentsInChildren<PlayerCosmetics>(true));

    /// <summary>The game's own save of the player's cosmetics.</summary>
    public void Save() =>
        Console.WriteLine($"Game: saved your cosmetics (pieces {string.Join(" ", cosmeticEquipped)}; colours {string.Join(" ", colorsEquipped)}).");
}

public enum MenuPageIndex { Main, Lobby, Escape, Cosmetics, Color }

public class MenuPage : MonoBehaviour { }

public class MenuPageData
{
    public MenuPageIndex menuPageIndex;
    public GameObject menuPage;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    public List<MenuPageData> menuPages = new List<MenuPageData>();
}

/// <summary>The character shown in the menu.</summary>
public class PlayerAvatarMenu : MonoBehaviour
{
    public bool worldAvatar, expressionAvatar, iconMakerAvatar;
    public Transform cameraAndStuff;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform attachNeck, attachPointTopHeadMiddle;
    public PlayerAvatar playerAvatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MenuAvatarGetRealAvatar() => playerAvatar = GameDirector.instance.PlayerList.FirstOrDefault(p => p && p.isLocal);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (!playerAvatar) MenuAvatarGetRealAvatar(); }
}

public class PlayerEyes : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { } }
public class PlayerExpression : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { } }
public class PlayerAvatarTalkAnimation : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { } }
public class PlayerAvatarLeftArm : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { } }
public class PlayerAvatarRightArm : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { } }

public enum InputKey { Jump, Interact, Crouch, Grab }

/// <summary>The game's reads of the player's keys and mouse.</summary>
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    Vector3 _lastMouse, _mouseDelta;

    static KeyCode Key(InputKey k) =>
        k == InputKey.Jump ? KeyCode.Space : k == InputKey.Interact ? KeyCode.E : k == InputKey.Crouch ? KeyCode.C : KeyCode.Mouse0;

    static float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);

    private void Update()
    {
        _mouseDelta = Input.mousePosition - _lastMouse;
        _lastMouse = Input.mousePosition;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyDown(InputKey key) => Input.GetKeyDown(Key(key));
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyUp(InputKey key) => Input.GetKeyUp(Key(key));
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyHold(InputKey key) => Input.GetKey(Key(key));
    [MethodImpl(MethodImplOptions.NoInlining)] public float KeyPullAndPush() => Axis(KeyCode.R, KeyCode.F);
    [MethodImpl(MethodImplOptions.NoInlining)] public float KeyPullAndPushAnalog() => Axis(KeyCode.R, KeyCode.F);
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector2 GetMovement() => new Vector2(GetMovementX(), GetMovementY());
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementX() => Axis(KeyCode.D, KeyCode.A);
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementY() => Axis(KeyCode.W, KeyCode.S);
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetScrollY() => Axis(KeyCode.PageUp, KeyCode.PageDown);
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseX() => _mouseDelta.x;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseY() => _mouseDelta.y;
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector2 GetRawMouseDelta() => new Vector2(_mouseDelta.x, _mouseDelta.y);
}

public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockTimer;

    /// <summary>The game frees the cursor, for a menu or a dialog.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unlock()
    {
        unlockTimer = 0.1f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        Console.WriteLine("Game: cursor unlocked.");
    }
}

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    public float overrideHideTimer;

    public void OverrideHide(float time) => overrideHideTimer = time;
    public void OverrideHideReset() => overrideHideTimer = 0f;
}

public class NetworkConnect : MonoBehaviour
{
    public static NetworkConnect instance;

    /// <summary>Called by the game when a room is joined.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJoinedRoom() => Console.WriteLine($"Game: joined a room{(PhotonNetwork.OfflineMode ? " (offline)" : "")}.");
}
