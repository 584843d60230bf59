using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace SkinCopy;

/// <summary>
/// Makes a picture of every outfit's head, so the list can show which outfit is which.
/// </summary>
/// <remarks>
/// How it works:
/// <para>
/// A copy of the menu character is placed far away. An outfit is put on the copy, a camera
/// looks at the head and renders it, and the picture is read back and saved to the icon
/// folder. After that the next outfit is put on the same copy.
/// </para>
/// <para>
/// The copy stays quiet: its animations are stopped, its audio listeners are removed, its
/// cameras are switched off and the game's Update of its avatar parts is skipped.
/// </para>
/// </remarks>
internal static class HeadIcons
{
    const BindingFlags All = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
    const BindingFlags AllStatic = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    /// <summary>
    /// Pictures are Size×Size pixels.
    /// </summary>
    const int Size = 128;
    /// <summary>Seconds between putting an outfit on and taking the picture.</summary>
    const float SettleTime = 0.7f;
    /// <summary>How many copies can exist at once.</summary>
    const int MaxHelpers = 12;
    /// <summary>How many pictures are made in one frame.</summary>
    const int MaxPicturesPerFrame = 2;
    /// <summary>How many pictures are read from the disk in one frame.</summary>
    const int DiskLoadsPerFrame = 3;
    /// <summary>Distance between the copies.</summary>
    const float Spacing = 60f;
    /// <summary>
    /// A _preloadIndex of -1 means the preload is done.
    /// </summary>
    static int _fails, _preloadIndex = 0;
    static float _nextTry;
    static Type? _pamType, _pcType, _pavType;
    static FieldInfo? _pamWorld, _pamCameraAndStuff, _pcFirstSetup, _neck, _headTop;
    static MethodInfo? _setupCosmetics, _setupColors, _getRealAvatar;

    static readonly Vector3 Place = new(0, -4000, 0);
    static readonly string[] PagePriority = { "Cosmetics", "Color", "Escape", "Lobby" };

    static readonly Dictionary<string, Texture2D> Pictures = new();
    /// <summary>Outfit key to file name, cached.</summary>
    static readonly Dictionary<string, string> Hashes = new();
    /// <summary>Names of the pictures in the folder, so the folder is not read every frame.</summary>
    static readonly HashSet<string> OnDisk = new();
    /// <summary>Pictures whose save failed; no further save is tried in this game.</summary>
    static readonly HashSet<string> SaveFailed = new();
    static readonly List<Job> Queue = new();
    /// <summary>
    /// Every queued or in-progress job is in Jobs under its key.
    /// </summary>
    static readonly Dictionary<string, Job> Jobs = new();

    static readonly List<Helper> Helpers = new();
    static readonly HashSet<Transform> HelperRoots = new();
    /// <summary>The game parts of an avatar whose Update is skipped on a copy.</summary>
    static readonly string[] Frozen = { "PlayerAvatarVisuals", "PlayerEyes", "PlayerExpression", "PlayerAvatarTalkAnimation", "PlayerAvatarLeftArm", "PlayerAvatarRightArm" };
    static readonly Color32 Background = new(27, 29, 37, 255);

    /// <summary>True when pictures cannot be made and none are made.</summary>
    public static bool Failed => _fails >= 3 && Helpers.Count == 0;

    /// <summary>Harmony prefix: skips the game's Update on the copies.</summary>
    static bool IsHelper(Component c) => HelperRoots.Count > 0 && c != null && HelperRoots.Contains(c.transform.root);
    static bool FreezePrefix(Component __instance) => !IsHelper(__instance);

    /// <summary>For <c>PlayerAvatarVisuals</c> on a copy: only fetches its real avatar, so the head can be found, and skips the rest of Update.</summary>
    static bool VisualsPrefix(Component __instance)
    {
        if (!IsHelper(__instance)) return true;
        try { _getRealAvatar?.Invoke(__instance, null); }
        catch { }
        // False skips the game's Update on the copy.
        return false;
    }

    /// <summary>Where the pictures are kept.</summary>
    static string Folder => Storage.IconFolder;
    static string FileOf(string hash) => Path.Combine(Folder, hash + ".png");

    /// <summary>Patches the Update of the avatar parts, so a copy is left alone.</summary>
    public static void Install(Harmony harmony)
    {
        try { Init(); }
        catch (Exception e) { Plugin.Log.LogWarning("Head pictures: game types not found: " + e.Message); }
        foreach (var name in Frozen)
        {
            var type = AccessTools.TypeByName(name);
            // Only an Update declared on the type itself is patched. Types without one are
            // skipped.
            var m = type != null ? AccessTools.DeclaredMethod(type, "Update", null, null) : null;
            if (m == null) continue;
            try
            {
                var pre = name == "PlayerAvatarVisuals" ? nameof(VisualsPrefix) : nameof(FreezePrefix);
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(HeadIcons), pre));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Head pictures: could not patch {name}.Update: {e.Message}"); }
        }
    }

    /// <summary>Fills <c>OnDisk</c> with the picture names there.</summary>
    public static void LoadIndex()
    {
        OnDisk.Clear();
        _preloadIndex = 0;
        try
        {
            if (!Directory.Exists(Folder)) return;
            foreach (var f in Directory.GetFiles(Folder, "*.png"))
                OnDisk.Add(Path.GetFileNameWithoutExtension(f));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Head pictures: could not read the picture folder: " + e.Message); }
    }

    /// <summary>
    /// After <see cref="OutfitCheck"/>: deletes the pictures of outfits that no longer
    /// exist, and all of them when the game version changed.
    /// </summary>
    public static void AfterCheck(string? gameVersion)
    {
        try
        {
            var verFile = Path.Combine(Folder, "game.txt");
            if (gameVersion != null)
            {
                var last = File.Exists(verFile) ? File.ReadAllText(verFile).Trim() : null;
                // A version change removes every png. game.txt is rewritten only when all deletes
                // succeeded, so a partial delete is retried at the next start.
                if (last != null && last != gameVersion && Directory.Exists(Folder))
                {
                    var deleted = true;
                    foreach (var f in Directory.GetFiles(Folder, "*.png"))
                    {
                        try { File.Delete(f); }
                        catch { deleted = false; }
                    }
                    foreach (var t in Pictures.Values) if (t != null) UnityEngine.Object.Destroy(t);
                    Pictures.Clear();
                    OnDisk.Clear();
                    if (deleted)
                    {
                        File.WriteAllText(verFile, gameVersion);
                        Plugin.Log.LogInfo($"Head pictures: game {last} -> {gameVersion}, the pictures of saved outfits are made again.");
                    }
                    else Plugin.Log.LogWarning("Head pictures: not all old pictures could be deleted, trying again next start.");
                }
                else if (last == null)
                {
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(verFile, gameVersion);
                }
            }
            // Any png whose name matches no current outfit's key is deleted. game.txt is not a
            // png, so it is never in OnDisk.
            var keep = new HashSet<string>(Outfits.List.Select(o => HashOf(o.LookKey)));
            foreach (var hash in OnDisk.ToList())
                if (!keep.Contains(hash))
                {
                    OnDisk.Remove(hash);
                    TryDelete(FileOf(hash));
                }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Head pictures: cleaning up failed: " + e.Message); }
        // The next preload starts again from the first outfit.
        _preloadIndex = 0;
    }

    /// <summary>Returns an outfit's picture, or null. A missing picture is added to the queue; a display that sees it appear takes it again.</summary>
    /// <param name="persist">Save it to the disk once it exists.</param>
    public static Texture2D? Get(Outfit look, bool persist)
    {
        // An outfit that has not been checked gets no picture and is never queued.
        if (look == null || !look.Checked) return null;
        var key = look.LookKey;
        if (Pictures.TryGetValue(key, out var tex) && tex)
        {
            if (persist) SaveToDisk(key, tex);
            return tex;
        }
        if (OnDisk.Contains(HashOf(key)))
        {
            tex = LoadFromDisk(key);
            // A failed load has already removed the hash from OnDisk, so Want below queues the
            // outfit.
            if (tex) return tex;
        }
        Want(look, persist);
        return null;
    }

    /// <summary>Puts an outfit in the queue for a picture. Cheap when the picture already exists or is in progress.</summary>
    public static void Want(Outfit look, bool persist)
    {
        if (look == null || !look.Checked) return;
        var key = look.LookKey;
        if (Pictures.TryGetValue(key, out var tex) && tex)
        {
            if (persist) SaveToDisk(key, tex);
            return;
        }
        // A picture on disk is not queued. Get or the preload reads it in.
        if (OnDisk.Contains(HashOf(key))) return;
        // Persist can only be raised to true here, never cleared.
        if (Jobs.TryGetValue(key, out var j)) { if (persist) j.Persist = true; return; }
        j = new Job { Look = look, Key = key, Persist = persist };
        Queue.Add(j);
        Jobs[key] = j;
    }

    /// <summary>Deletes an outfit's picture because the outfit is gone. Kept when another outfit looks the same.</summary>
    public static void Forget(Outfit? o)
    {
        if (o == null) return;
        var key = o.LookKey;
        // Outfits with the same LookKey share one file, because its name comes from the key.
        if (Outfits.List.Any(x => x != o && x.LookKey == key)) return;
        var hash = HashOf(key);
        if (OnDisk.Remove(hash))
            TryDelete(FileOf(hash));
    }

    /// <summary>Picture name for an outfit ... the md5 of its key, a fixed length for file names.</summary>
    internal static string HashOf(string key)
    {
        // Each key is hashed only once. Its 16 md5 bytes become 32 hex characters.
        if (Hashes.TryGetValue(key, out var h)) return h;
        using var md5 = System.Security.Cryptography.MD5.Create();
        var b = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
        var sb = new System.Text.StringBuilder(32);
        foreach (var x in b) sb.Append(x.ToString("x2"));
        return Hashes[key] = sb.ToString();
    }

    static void SaveToDisk(string key, Texture2D tex)
    {
        var hash = HashOf(key);
        // A hash whose save failed is never tried again.
        if (OnDisk.Contains(hash) || SaveFailed.Contains(hash)) return;
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(FileOf(hash), tex.EncodeToPNG());
            OnDisk.Add(hash);
        }
        catch (Exception e) { SaveFailed.Add(hash); Plugin.Log.LogWarning("Head pictures: could not save a picture: " + e.Message); }
    }

    static Texture2D? LoadFromDisk(string key)
    {
        var hash = HashOf(key);
        Texture2D? tex = null;
        try
        {
            // The 2×2 size is replaced by LoadImage with the size of the png.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            if (tex.LoadImage(File.ReadAllBytes(FileOf(hash)), false))
            {
                Pictures[key] = tex;
                return tex;
            }
            // A file that does not decode is treated like a missing one.
            UnityEngine.Object.Destroy(tex);
        }
        catch (Exception e) { if (tex != null) UnityEngine.Object.Destroy(tex); Plugin.Log.LogWarning("Head pictures: could not load a picture: " + e.Message); }
        OnDisk.Remove(hash); // so the picture is made again, as if the file had been deleted
        TryDelete(FileOf(hash));
        return null;
    }

    /// <summary>Reads the pictures there already are from the disk, a few a frame.</summary>
    static void PreloadFromDisk()
    {
        // A _preloadIndex of -1 means the pass is finished. LoadIndex and AfterCheck set it back
        // to 0.
        if (!OutfitCheck.Done || _preloadIndex < 0 || OnDisk.Count == 0) return;
        var list = Outfits.List;
        var n = 0;
        while (_preloadIndex < list.Count && n < DiskLoadsPerFrame)
        {
            var k = list[_preloadIndex++].LookKey;
            // Skipped outfits do not count towards DiskLoadsPerFrame, so one frame may walk past
            // many of them.
            if (Pictures.ContainsKey(k) || !OnDisk.Contains(HashOf(k))) continue;
            LoadFromDisk(k);
            n++;
        }
        if (_preloadIndex >= list.Count) _preloadIndex = -1;
    }

    static void TryDelete(string file) { try { if (File.Exists(file)) File.Delete(file); } catch { } }

    /// <summary>Puts the queue through: makes the copies that are needed, takes the waiting pictures, destroys the copies no longer needed.</summary>
    public static void Tick(bool allowed)
    {
        PreloadFromDisk();
        // With nothing to do, or when not allowed, all copies are destroyed. Their jobs go back to
        // the queue.
        if (!allowed || (Queue.Count == 0 && Helpers.All(h => h.Job == null)))
        {
            if (Helpers.Count > 0) DestroyHelpers();
            return;
        }
        var now = Time.realtimeSinceStartup;
        try
        {
            // Copies that no longer exist; the outfit they had is put back in the queue.
            for (var i = Helpers.Count - 1; i >= 0; i--)
            {
                var h = Helpers[i];
                // Destroyed Unity objects compare equal to null here.
                if (h.Avatar == null || h.Camera == null)
                {
                    // The unfinished job goes to the front of the queue. Its key stays in Jobs, so
                    // Want does not add it a second time.
                    if (h.Job != null) Queue.Insert(0, h.Job);
                    if (h.Avatar != null) UnityEngine.Object.Destroy(h.Avatar);
                    Helpers.RemoveAt(i);
                }
            }
            HelperRoots.RemoveWhere(t => t == null);
            var busy = Helpers.Count(h => h.Job != null);
            // Never more copies than MaxHelpers. For example, 2 busy copies and 3 queued outfits
            // give a want of 5.
            var want = Mathf.Min(MaxHelpers, busy + Queue.Count);
            // At most one copy is made per Tick, so copies grow by one each frame up to want. Once
            // there have been 3 failures in a row, no copies are made until a Create succeeds.
            if (Helpers.Count < want && _fails < 3 && now >= _nextTry)
            {
                var h = Create(FreeSlot());
                if (h != null) Helpers.Add(h);
            }
            var took = 0;
            foreach (var h in Helpers)
            {
                // Switched off every frame, in case something switched it on again.
                if (h.Camera.enabled) h.Camera.enabled = false;
                if (h.Job == null)
                {
                    // A free copy takes the first queued outfit only once it is Ready.
                    if (Queue.Count > 0 && Ready(h))
                    {
                        h.Job = Queue[0];
                        Queue.RemoveAt(0);
                        Dress(h, h.Job.Look);
                        h.DressedAt = now;
                    }
                    continue;
                }
                // An outfit needs SettleTime after dressing before its picture is taken. Pictures
                // beyond MaxPicturesPerFrame wait for the next frame.
                if (now - h.DressedAt < SettleTime || took >= MaxPicturesPerFrame) continue;
                var tex = TakePicture(h);
                took++;
                Pictures[h.Job.Key] = tex;
                if (h.Job.Persist) SaveToDisk(h.Job.Key, tex);
                // The job leaves Jobs only once its picture exists, so Want cannot queue it again
                // while it is in progress.
                Jobs.Remove(h.Job.Key);
                h.Job = null;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Head picture failed: {e}");
            DestroyHelpers();
            _fails++;
            // After a failure no copy is made for 3 seconds.
            _nextTry = now + 3f;
        }
    }

    /// <summary>True when the copy has been set up and had time enough to look right.</summary>
    static bool Ready(Helper h)
    {
        if (h.Cosmetics == null) return false;
        var age = Time.realtimeSinceStartup - h.CreatedAt;
        // A copy is never dressed in its first 0.3 s. After 3 s it is treated as ready even if
        // firstSetup is still true.
        if (age < 0.3f) return false;
        if (age > 3f) return true;
        // Waits while the game's first cosmetics setup is still pending.
        return !(_pcFirstSetup?.GetValue(h.Cosmetics) is true);
    }

    /// <summary>Puts an outfit's cosmetics and colors on a copy.</summary>
    static void Dress(Helper h, Outfit o)
    {
        _setupCosmetics?.Invoke(h.Cosmetics, new object[] { o.Cosmetics.ToArray(), false });
        if (o.Colors != null && o.Colors.Length > 0)
            _setupColors?.Invoke(h.Cosmetics, new object[] { (int[])o.Colors.Clone() });
    }

    /// <summary>Puts the camera over the copy and takes one picture of it.</summary>
    static Texture2D TakePicture(Helper h)
    {
        var feet = h.Avatar!.transform.position;
        Vector3 look;
        float height;
        var neck = h.Visuals != null ? _neck?.GetValue(h.Visuals) as Transform : null;
        var top = h.Visuals != null ? _headTop?.GetValue(h.Visuals) as Transform : null;
        if (neck != null && top != null)
        {
            // Looks at the middle between neck and head top. The height is at least 0.25.
            look = (neck.position + top.position) / 2f;
            height = Mathf.Max(0.25f, Vector3.Distance(neck.position, top.position));
        }
        else
        {
            // Without the attach points, a fixed head position and height are used.
            look = feet + Vector3.up * 1.35f;
            height = 0.5f;
        }
        var cam = h.Camera!;
        PrepareCamera(h);
        // A little above the head's middle, and so close that the head fills the picture.
        float distance = height * 2.3f / 2f / Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Aims 15% of the height above the middle, from the side of Front.
        cam.transform.position = look + Vector3.up * height * 0.15f + h.Front * distance;
        cam.transform.LookAt(look + Vector3.up * height * 0.15f);
        var temp = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 1);
        RenderTexture? scaled = null;
        var prev = RenderTexture.active;
        try
        {
            cam.targetTexture = temp;
            SetLights(h, true);
            // The lights are switched off again even when Render throws, so they only shine during
            // a picture.
            try { cam.Render(); }
            finally { SetLights(h, false); }
            // The result is read from whatever target the camera has after rendering. A target
            // that is not Size×Size is scaled into a Size×Size temporary first.
            var src = cam.targetTexture != null ? cam.targetTexture : temp;
            if (src.width != Size || src.height != Size)
            {
                scaled = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 1);
                Graphics.Blit(src, scaled);
                src = scaled;
            }
            RenderTexture.active = src;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            tex.Apply(false, false);
            return tex;
        }
        finally
        {
            // Restores the previous active target and detaches the camera before the temporaries
            // are released, so the camera never keeps a released texture.
            RenderTexture.active = prev;
            cam.targetTexture = null;
            RenderTexture.ReleaseTemporary(temp);
            if (scaled) RenderTexture.ReleaseTemporary(scaled);
        }
    }

    /// <summary>Sets the camera up for a square head picture.</summary>
    static void PrepareCamera(Helper h)
    {
        var cam = h.Camera!;
        cam.enabled = false;
        cam.rect = new Rect(0, 0, 1, 1);
        cam.orthographic = false;
        // Clears any custom matrices, so the field of view and aspect set below take effect.
        cam.ResetWorldToCameraMatrix();
        cam.ResetProjectionMatrix();
        cam.fieldOfView = 20f;
        cam.aspect = 1f;
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 30f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Background;
        cam.cullingMask = h.CullingMask;
        cam.allowMSAA = false;
        cam.allowDynamicResolution = false;
        ForeignOff(h);
    }

    /// <summary>Switches off every behaviour on the camera that the game's own camera does not have, such as effects from other mods.</summary>
    static void ForeignOff(Helper h)
    {
        if (h.OwnParts == null) return;
        var parts = h.Camera!.GetComponents<Behaviour>();
        foreach (var p in parts)
            if (p != null && p != h.Camera && p.enabled && !h.OwnParts.Contains(p.GetType()))
            {
                p.enabled = false;
                if (ForeignSeen.Add(p.GetType()))
                    Plugin.Log.LogInfo($"Head pictures: {p.GetType().Name} (from another mod) is switched off on SkinCopy's head camera.");
            }
    }

    static readonly HashSet<Type> ForeignSeen = new();

    /// <summary>The types of the components on a camera, or null.</summary>
    static HashSet<Type>? PartsOf(Camera? cam) =>
        cam != null ? new HashSet<Type>(cam.GetComponents<Component>().Where(c => c != null).Select(c => c.GetType())) : null;

    /// <summary>Switches on or off the copy's own lights.</summary>
    static void SetLights(Helper h, bool on)
    {
        if (h.Lights == null) return;
        foreach (var l in h.Lights)
            if (l != null) l.enabled = on;
    }

    /// <summary>
    /// The lowest slot not in use, so slots freed by destroyed copies are used again.
    /// </summary>
    static int FreeSlot() { var n = 0; while (Helpers.Any(h => h.Slot == n)) n++; return n; }

    /// <summary>Destroys all copies and puts their outfits back in the queue.</summary>
    static void DestroyHelpers()
    {
        for (var i = Helpers.Count - 1; i >= 0; i--)
        {
            var h = Helpers[i];
            if (h.Job != null) Queue.Insert(0, h.Job);
            if (h.Avatar != null) UnityEngine.Object.Destroy(h.Avatar);
        }
        Helpers.Clear();
        HelperRoots.Clear();
    }

    static void Init()
    {
        // Runs once. Later calls keep the fields found the first time.
        if (_pamType != null) return;
        _pamType = AccessTools.TypeByName("PlayerAvatarMenu");
        _pcType = AccessTools.TypeByName("PlayerCosmetics");
        _pavType = AccessTools.TypeByName("PlayerAvatarVisuals");
        _pamWorld = _pamType.GetField("worldAvatar", All);
        _pamCameraAndStuff = _pamType.GetField("cameraAndStuff", All);
        _pcFirstSetup = _pcType.GetField("firstSetup", All);
        _neck = _pavType?.GetField("attachNeck", All);
        _headTop = _pavType?.GetField("attachPointTopHeadMiddle", All);
        _setupCosmetics = AccessTools.Method(_pcType, "SetupCosmeticsLogic");
        _setupColors = AccessTools.Method(_pcType, "SetupColorsLogic");
        _getRealAvatar = _pavType != null ? AccessTools.Method(_pavType, "MenuAvatarGetRealAvatar") : null;
    }

    /// <summary>
    /// The menu character whose setup the copies take, or null.
    /// </summary>
    /// <remarks>
    /// The menu pages are searched for a character that is not an expression, icon maker or
    /// world avatar; pages are preferred in the order of <c>PagePriority</c>.
    /// </remarks>
    static Component? FindSource()
    {
        var mm = AccessTools.TypeByName("MenuManager")!;
        var inst = mm.GetField("instance", AllStatic)?.GetValue(null);
        var pages = mm.GetField("menuPages", All)?.GetValue(inst) as System.Collections.IList;
        if (pages == null) return null;
        Component? best = null;
        var bestPri = int.MaxValue;
        foreach (var page in pages)
        {
            if (page == null) continue;
            var go = AccessTools.Field(page.GetType(), "menuPage")?.GetValue(page) as GameObject;
            if (go == null) continue;
            var name = AccessTools.Field(page.GetType(), "menuPageIndex")?.GetValue(page)?.ToString() ?? "";
            foreach (var c in go.GetComponentsInChildren(_pamType!, true))
            {
                if (IsFlag(c, "expressionAvatar") || IsFlag(c, "iconMakerAvatar") || IsFlag(c, "worldAvatar")) continue;
                // Pages not in PagePriority rank after all listed ones. On equal rank, the first
                // character found is kept.
                var pri = Array.IndexOf(PagePriority, name);
                if (pri < 0) pri = PagePriority.Length;
                if (pri < bestPri) { best = c; bestPri = pri; }
            }
        }
        return best;
    }

    static bool IsFlag(Component c, string field) => _pamType!.GetField(field, All)?.GetValue(c) is true;

    /// <summary>Makes one copy of the menu character. Null when the menu's character cannot be found.</summary>
    static Helper? Create(int slot)
    {
        Init();
        var source = FindSource();
        if (source == null)
        {
            _fails++;
            _nextTry = Time.realtimeSinceStartup + 3f;
            Plugin.Log.LogWarning("Head pictures: no menu character found.");
            return null;
        }
        // Inactive while it is copied and set up, so the game's own Awake/Start do not run on the copy.
        var holder = new GameObject("SkinCopyHeadHolder");
        holder.SetActive(false);
        var avatar = UnityEngine.Object.Instantiate(source.gameObject, holder.transform);
        avatar.name = "SkinCopyHead" + slot;
        var pam = avatar.GetComponent(_pamType!);
        // The copy is marked as a world avatar, which also makes FindSource skip it, so a copy is
        // never taken as the source of another copy.
        _pamWorld!.SetValue(pam, true);
        // Audio listeners are removed from the copy.
        foreach (var c in avatar.GetComponentsInChildren<Behaviour>(true))
            if (c != null && c.GetType().Name == "AudioListener") UnityEngine.Object.DestroyImmediate(c);
        // Each slot gets its own spot, so copies do not overlap. Slot 2 stands at (120, -4000, 0).
        avatar.transform.position = Place + Vector3.right * Spacing * slot;
        avatar.transform.rotation = Quaternion.identity;
        // The copy is unparented, keeping its world position, so it becomes its own root. IsHelper
        // depends on that, because it compares transform.root.
        avatar.transform.SetParent(null, true);
        avatar.transform.localScale = Vector3.one;
        UnityEngine.Object.Destroy(holder);
        // The copy is registered before it is activated, so the patched Updates already skip it on
        // its first frame.
        HelperRoots.Add(avatar.transform);
        // Animations are stopped.
        foreach (var a in avatar.GetComponentsInChildren<Animator>(true)) a.speed = 0f;
        // Kinematic and without gravity, so the copy does not fall.
        var rb = avatar.GetComponent<Rigidbody>();
        if (rb != null) { rb.isKinematic = true; rb.useGravity = false; }
        // All cameras are switched off; the picture is rendered by hand.
        foreach (var c in avatar.GetComponentsInChildren<Camera>(true)) c.enabled = false;
        // Reparenting to no parent leaves the copy's own active flag, so it is switched on here if
        // needed.
        if (!avatar.activeSelf) avatar.SetActive(true);
        var h = new Helper
        {
            Avatar = avatar,
            Slot = slot,
            CreatedAt = Time.realtimeSinceStartup,
            Cosmetics = avatar.GetComponentInChildren(_pcType!, true),
            Visuals = _pavType != null ? avatar.GetComponentInChildren(_pavType, true) : null,
        };
        // The copy's own menu camera is used; the component types of the source's camera are
        // the ones kept on it.
        var stuff = _pamCameraAndStuff?.GetValue(pam) as Transform;
        // Instantiate only remaps references that point inside the copied hierarchy, so a
        // cameraAndStuff outside it would still be the source's own camera. That camera must not
        // be moved or rendered.
        if (stuff != null && stuff.IsChildOf(avatar.transform))
        {
            stuff.gameObject.SetActive(true);
            h.Camera = stuff.GetComponentInChildren<Camera>(true);
            var sourceStuff = _pamCameraAndStuff?.GetValue(source) as Transform;
            h.OwnParts = PartsOf(sourceStuff != null ? sourceStuff.GetComponentInChildren<Camera>(true) : null) ?? PartsOf(h.Camera);
        }
        if (h.Camera != null)
        {
            // Only the flat direction is kept. Below a length of 0.01 the camera is over the copy,
            // and the copy's forward is used instead.
            h.Front = h.Camera.transform.position - avatar.transform.position;
            h.Front.y = 0;
            h.Front = h.Front.sqrMagnitude > 0.0001f ? h.Front.normalized : avatar.transform.forward;
        }
        else // no camera found: a plain one is made
        {
            var cam = new GameObject("SkinCopyHeadCamera");
            cam.transform.SetParent(avatar.transform, false);
            h.Camera = cam.AddComponent<Camera>();
            // -1 renders every layer.
            h.Camera.cullingMask = -1;
            h.OwnParts = PartsOf(h.Camera);
            h.Front = avatar.transform.forward;
        }
        h.Camera!.gameObject.SetActive(true);
        h.Camera.enabled = false;
        h.Camera.targetTexture = null;
        h.Camera.depth = -100f;
        // Untagged, so the camera is not found as Camera.main.
        h.Camera.tag = "Untagged";
        // Kept so PrepareCamera restores this mask before every picture.
        h.CullingMask = h.Camera.cullingMask;
        h.Camera.clearFlags = CameraClearFlags.SolidColor;
        h.Camera.backgroundColor = Background;
        h.Camera.nearClipPlane = 0.05f;
        h.Camera.farClipPlane = 30f;
        // When the copy has no light of its own, a point light is added at the camera.
        if (avatar.GetComponentInChildren<Light>(true) == null)
        {
            var lo = new GameObject("SkinCopyHeadLight");
            lo.transform.SetParent(h.Camera.transform, false);
            var l = lo.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 15f;
            l.intensity = 2f;
        }
        // Only lights enabled now are switched during pictures. All are then switched off.
        h.Lights = avatar.GetComponentsInChildren<Light>(true).Where(l => l.enabled).ToArray();
        SetLights(h, false);
        _fails = 0;
        return h;
    }

    /// <summary>One copy of the menu character the picture is made on.</summary>
    sealed class Helper
    {
        public GameObject? Avatar;
        public Component? Cosmetics, Visuals;
        /// <summary>The camera the picture is made on ... the copy's menu camera, or one made for the copy when it has none.</summary>
        public Camera? Camera;
        public Light[]? Lights;
        /// <summary>Flat direction from the copy to its camera.</summary>
        public Vector3 Front;
        /// <summary>The camera's culling mask when the copy was made.</summary>
        public int CullingMask;
        /// <summary>The component types the game's camera has; others are switched off.</summary>
        public HashSet<Type>? OwnParts;
        public int Slot;
        public float CreatedAt, DressedAt;
        public Job? Job;
    }

    sealed class Job { public Outfit Look = null!; public string Key = null!; public bool Persist; }
}
