/*
 * Draws a centred in-game IMGUI window, opened and closed with a configured key (optionally plus a
 * second key), with two tabs: other players whose look can be copied, and saved outfits that can
 * be worn, deleted, reordered by dragging, or added and replaced from the current look. Clicks and
 * key presses seen while drawing only set queued fields, and HandleQueued applies them at the next
 * Layout event, so lists and open state never change between the Layout and Repaint passes of one
 * GUI cycle. While open, Update and LateUpdate keep the cursor unlocked and visible, partly
 * through game fields found by reflection, and SetOpen hands the cursor back on close. Every 0.25
 * s Update requests head icons for players and saved outfits while the window is open or the game
 * reports being in game. Styles and textures are built once, on the first frame the window is
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SkinCopy
{
    /// <summary>
    /// Unity component holding all window state. Only OnGUI and the Update callbacks drive it, so
    /// every field is touched on the main thread.
    /// </summary>
    internal class Fenster : MonoBehaviour
    {
        // ---------------- Zustand ----------------

        private bool _open;
        /// <summary>
        /// Set by the toggle key or the Close button; HandleQueued flips _open and clears it.
        /// </summary>
        private bool _toggleQueued;
        private bool _closeQueued;       // Esc: schliessen
        /// <summary>
        /// Unity repeats KeyDown while a key is held, so the toggle is queued only when this is
        /// false; KeyUp of the toggle key resets it.
        /// </summary>
        private bool _keyHeld;           // Taste haelt schon gemerkt -> kommt jeden Frame als "Wiederholung"
        private Tab _tab = Tab.Players;

        private Rect _rect;
        private Vector2 _scroll;
        private Vector2 _scrollOutfits;
        /// <summary>
        /// Current message; Update compares it by reference with _statusSeen to notice a new
        /// string.
        /// </summary>
        private string _status = "";
        private string _statusSeen;
        private float _statusUntil;      // Realtime, bis zu dem sie zu lesen ist
        /// <summary>
        /// Replaced in Styles by the measured height of one status line, so the label keeps the
        /// same height whether or not a message shows.
        /// </summary>
        private float _statusH = 18f;
        private const float StatusTime = 3.2f;
        /// <summary>
        /// Filled by Skin.RoomInfo in HandleQueued; DrawPlayers adds counts to the header only when
        /// the count is above 0, so -1 means nothing shown.
        /// </summary>
        private int _roomCount = -1;
        private int _roomMax = -1;

        /// <summary>
        /// Refreshed on every Layout while open; an error leaves an empty list rather than null.
        /// </summary>
        private List<Skin.Spieler> _spieler = new List<Skin.Spieler>();

        // Aktionen kommen aus dem Zeichnen und laufen erst in HandleQueued
        private Skin.Spieler _kopierenQueued;
        private bool _zurueckQueued;
        private int _wearQueued = -1;    // Index aus der Ausstattungsliste
        /// <summary>
        /// Index into Outfits.List, -1 for none; HandleQueued checks it against the current count
        /// before removing.
        /// </summary>
        private int _deleteQueued = -1;
        private bool _saveQueued;
        /// <summary>
        /// Null means no tab change pending.
        /// </summary>
        private Tab? _tabQueued;
        private string _newName = "";
        /// <summary>
        /// Window size in units of a 1080-pixel-high screen; OnGUI scales everything by the screen
        /// height.
        /// </summary>
        private const float WinW = 560f;
        private const float WinH = 850f;
        private const float IconSize = 44f;
        /// <summary>
        /// Control name given to the outfit-name text field so its focus can be checked by name.
        /// </summary>
        private const string NameField = "SkinCopyOutfitName";
        /// <summary>
        /// Binding flags for reading game fields by reflection, whether public or not.
        /// </summary>
        private const BindingFlags AllInst = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private const BindingFlags AllStatic = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        private bool _typing;            // Tasten gehoeren dem Feld, nicht dem Spiel
        /// <summary>
        /// Key of the outfit whose × is being held, checked with _holdIndex so a shifted list
        /// cannot match another row.
        /// </summary>
        private string _holdKey;
        /// <summary>
        /// Unscaled time at the press; the fill fraction is measured from here.
        /// </summary>
        private float _holdStart;
        /// <summary>
        /// IMGUI control id that owns the hold; 0 when nothing is held.
        /// </summary>
        private int _holdControl;
        /// <summary>
        /// First outfit row drawn, fixed during Layout so the Repaint of the same cycle draws
        /// exactly the same rows.
        /// </summary>
        private int _firstRow;
        /// <summary>
        /// Row width used by FitName; copied from _nextPlayerRowWidth in HandleQueued so Layout and
        /// Repaint of one cycle shorten names the same way.
        /// </summary>
        private float _playerRowWidth;
        private float _nextPlayerRowWidth;
        /// <summary>
        /// Null until FitName first checks the chainloader; the result is then cached for the
        /// session.
        /// </summary>
        private bool? _adminLoaded;
        /// <summary>
        /// Index of the row being dragged, -1 when no drag is active.
        /// </summary>
        private int _dragIndex = -1;
        /// <summary>
        /// Control id of the grip that owns the drag.
        /// </summary>
        private int _dragControl;
        /// <summary>
        /// Insertion slot under the mouse, 0..count; -1 until DragLines has measured one.
        /// </summary>
        private int _dropIndex = -1;
        /// <summary>
        /// Key of the dragged outfit; DragLines cancels the drag if the row at _dragIndex no longer
        /// has this key.
        /// </summary>
        private string _dragKey;
        /// <summary>
        /// Vertical distance from the row top to the press point, so the dragged card stays put
        /// relative to the pointer.
        /// </summary>
        private float _dragGrab;
        /// <summary>
        /// Scroll view rectangle from the last Repaint; used for the number of visible rows and for
        /// edge scrolling.
        /// </summary>
        private Rect _outfitsView;
        /// <summary>
        /// Reorder recorded on mouse-up and applied in HandleQueued; -1 when none.
        /// </summary>
        private int _moveFrom = -1, _moveTo = -1;

        /// <summary>
        /// Six-dot texture built by Dots in Styles.
        /// </summary>
        private Texture2D _gripTex;       // Griffpunkte

        /// <summary>
        /// Realtime at which Skin.InGame first returned true, -1 while not in game.
        /// </summary>
        private float _inGameSince = -1f;
        private const float BackgroundDelay = 0f;
        /// <summary>
        /// Realtime of the next in-game check and icon request round.
        /// </summary>
        private float _nextBackground;
        /// <summary>
        /// True while in game (after BackgroundDelay), so icons keep loading with the window
        /// closed.
        /// </summary>
        private bool _background;

        // ---------------- Breite ----------------

        private float CurrentWidth => WinW;

        // ---------------- Taste ----------------

        private void Awake()
        {
            // Den zuletzt genutzten Tab holen, nicht bei jedem Oeffnen wieder die Spielerliste
            _tab = LoadLastTab();
            // Beim Neuaufbau der Schriftatlanten ein paar Frames anders zeichnen
            Font.textureRebuilt += FontRebuilt;
        }

        /// <summary>
        /// Removes the handler from the static Font event, which would otherwise keep calling this
        /// destroyed component.
        /// </summary>
        private void OnDestroy() { Font.textureRebuilt -= FontRebuilt; }

        // Merkt, ob ein eingestellter "Zweit"-Schalter grade runtergedrueckt ist.
        private void TrackSecondKey(Event e)
        {
            // Nothing to track when the combo is off or the event carries no key code.
            if (!Plugin.KeyCombo.Value || e.keyCode == KeyCode.None) return;
            if (e.keyCode != Plugin.SecondKey.Value) return;
            // Only down and up of the configured second key change the flag; other event types
            // pass by.
            if (e.type == EventType.KeyDown) _secondHeld = true;
            else if (e.type == EventType.KeyUp) _secondHeld = false;
        }

        // Ist der zweite Schalter der Kombination gedrueckt? Bei Modifikatoren zaehlt
        // auch die andere Seite (L-Shift/R-Shift).
        private bool ComboHeld(Event e)
        {
            // Without the combo option the main key alone toggles.
            if (!Plugin.KeyCombo.Value) return true;
            var key = Plugin.SecondKey.Value;
            // No second key set, or the same key as the main one: no extra condition.
            if (key == KeyCode.None || key == Plugin.Taste.Value) return true;
            switch (key)
            {
                // Modifiers are read from the event flags, so either side counts; with LeftShift
                // configured, holding right Shift also passes.
                case KeyCode.LeftShift: case KeyCode.RightShift: return e.shift;
                case KeyCode.LeftControl: case KeyCode.RightControl: return e.control;
                case KeyCode.LeftAlt: case KeyCode.RightAlt: case KeyCode.AltGr: return e.alt;
                case KeyCode.LeftCommand: case KeyCode.RightCommand: return e.command;
                // Any other key uses the state tracked from its own KeyDown and KeyUp events.
                default: return _secondHeld;
            }
        }

        /// <summary>
        /// Set and cleared by TrackSecondKey and cleared on focus loss.
        /// </summary>
        private bool _secondHeld;

        /// <summary>
        /// A key released while the game is unfocused never sends KeyUp here, so the flag is
        /// dropped to keep it from sticking.
        /// </summary>
        private void OnApplicationFocus(bool focus) { if (!focus) _secondHeld = false; }

        // Nach dem Schriftenwechsel noch ein paar Frames die frischen Atlanten verwenden
        private int _fontFresh;

        /// <summary>
        /// Any font atlas rebuild starts three Repaints with the other name style.
        /// </summary>
        private void FontRebuilt(Font font) { _fontFresh = 3; }

        /// <summary>
        /// Chosen in the Layout event; before the first Layout it falls back to _nameStyle.
        /// </summary>
        private GUIStyle NameDraw => _nameDrawStyle ?? _nameStyle;
        /// <summary>
        /// Either _nameStyle or _nameFreshStyle, set in OnGUI during Layout.
        /// </summary>
        private GUIStyle _nameDrawStyle;

        // Alle Schriftstuecke, die wir malen, per RequestCharactersInTexture in
        // die Schriftatlanten legen - vor dem Malen, nicht dabei
        private void PreloadLetters()
        {
            // Styles have not been built yet before the first open frame; _idStyle and _hostStyle
            // are built in the same Styles call as _nameStyle.
            if (_nameStyle == null || _spieler == null) return;
            try
            {
                // The name style's own font, else the skin font; only dynamic fonts take character
                // requests.
                var font = _nameStyle.font != null ? _nameStyle.font : GUI.skin.font;
                if (font == null || !font.dynamic) return;
                // Starts with the ellipsis because FitName appends it to shortened names; the
                // digits cover the id lines.
                var name = new System.Text.StringBuilder("…");
                var id = new System.Text.StringBuilder("0123456789");
                // All names and ids go into one string each, so each font size needs only one
                // request call.
                foreach (var s in _spieler) { name.Append(s.Name); id.Append(s.SteamId); }
                font.RequestCharactersInTexture(name.ToString(), _nameStyle.fontSize, _nameStyle.fontStyle);
                font.RequestCharactersInTexture(id.ToString(), _idStyle.fontSize, _idStyle.fontStyle);
                font.RequestCharactersInTexture("HOST", _hostStyle.fontSize, _hostStyle.fontStyle);
            }
            catch { }
        }

        // Statusmeldung kurz anzeigen, sonst bleibt sie bis zur naechsten stehen
        private void Update()
        {
            // Compares references, so any new string put into _status without SetStatus restarts
            // the display time; SetStatus sets both fields itself.
            if ((object)_status != _statusSeen) { _statusSeen = _status; _statusUntil = Time.realtimeSinceStartup + StatusTime; }
            // Offen: Cursor nachhalten (auch in LateUpdate)
            if (_open) CursorKeep();
            // Called every frame, open or not.
            OutfitCheck.Tick();

            var now = Time.realtimeSinceStartup;
            // In-game check and icon requests run at most every 0.25 s of real time, not every
            // frame.
            if (now >= _nextBackground)
            {
                _nextBackground = now + 0.25f;
                var ingame = false;
                try { ingame = Skin.InGame(); } catch { }
                // Leaving the game resets the start time, so the delay counts again from the next
                // time it reports in game.
                if (!ingame) _inGameSince = -1;
                else if (_inGameSince < 0) _inGameSince = now;
                // With BackgroundDelay at 0 this becomes true on the first check that reports in
                // game.
                _background = ingame && now - _inGameSince >= BackgroundDelay;
                if (_background || _open)
                {
                    // Players' icons are requested with false and saved outfits' with true, the
                    // same flag DrawHead passes for each list.
                    try { foreach (var s in Skin.Andere()) HeadIcons.Want(s.Look, false); }
                    catch { }
                    foreach (var o in Outfits.List) HeadIcons.Want(o, true);
                }
            }
            // Every frame; the flag says whether icons are wanted at all right now.
            HeadIcons.Tick(_open || _background);
        }

        /// <summary>
        /// Runs CursorKeep again after every component's Update of the frame, so cursor changes
        /// made by other scripts in Update are overwritten before rendering.
        /// </summary>
        private void LateUpdate() { if (_open) CursorKeep(); }

        private void SetOpen(bool open)
        {
            // Only a real change clears the status, moves the cursor and blocks input.
            if (_open == open) return;
            _open = open;
            // Meldungen lesen sich beim Wiederoeffnen am besten frisch gestartet
            SetStatus("");
            if (open)
            {
                // The start-tab setting can force a tab on each opening; any other value keeps
                // _tab as loaded in Awake or last chosen.
                switch (Plugin.StartTab.Value)
                {
                    case Plugin.StartTabMode.Players: _tab = Tab.Players; break;
                    case Plugin.StartTabMode.SavedOutfits: _tab = Tab.Outfits; break;
                }
            }
            // While open InputBlock is set active; closing clears it.
            InputBlock.Active = open;
            // A drag never survives opening or closing.
            CancelDrag();
            if (open)
            {
                CursorTake();
            }
            else
            {
                // Drops focus from the name field so typed keys are no longer kept from the game.
                _typing = false;
                GUI.FocusControl(null);
                CancelHold();
                // GraceUntil is set 0.25 s ahead in unscaled time on close.
                InputBlock.GraceUntil = Time.unscaledTime + 0.25f;
                CursorRelease();
            }
        }

        // Cursor halten, solange das Fenster offen ist
        // ---------------- Cursor ----------------

        private void CursorTake()
        {
            // A large unlock timer, which CursorKeep then keeps from running down.
            SetUnlockTimer(9999f);
            CursorKeep();
        }

        private void CursorKeep()
        {
            // Reflection handles are found once; any missing one just skips its step below.
            LookupGame();
            try
            {
                var manager = _cursorInstance?.GetValue(null);
                // Refills the game's unlock timer to 9999 whenever it drops under 1000, so it
                // cannot reach zero while the window is open.
                if (manager != null && _cursorTimer != null && (float)_cursorTimer.GetValue(manager) < 1000f)
                    _cursorTimer.SetValue(manager, 9999f);
            }
            catch { }
            // Assigns only when different, since this runs twice per frame.
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
            try
            {
                var main = _menuCursorInstance?.GetValue(null) as UnityEngine.Object;
                // Calls the game's OverrideHide with 0.1 on every call, that is twice per frame
                // while open.
                if (main != null) _menuCursorHide?.Invoke(main, new object[] { 0.1f });
            }
            catch { }
        }

        // zu: Mauszeiger weg
        private void CursorRelease()
        {
            LookupGame();
            var inMenu = false;
            try
            {
                var menu = _menuInstance?.GetValue(null);
                // The cast to UnityEngine.Object makes the null check Unity's, so a destroyed page
                // counts as no page.
                inMenu = menu != null && _menuCurrentPage?.GetValue(menu) as UnityEngine.Object != null;
            }
            catch { }
            // The cursor is hidden in all cases; the timer differs by whether a menu page is
            // shown.
            Cursor.visible = false;
            // 0.1 if a menu page is open, else 0.
            SetUnlockTimer(inMenu ? 0.1f : 0f);
            try
            {
                var main = _menuCursorInstance?.GetValue(null) as UnityEngine.Object;
                // Undoes the OverrideHide calls made by CursorKeep.
                if (main != null) _menuCursorHideReset?.Invoke(main, null);
            }
            catch { }
        }

        /// <summary>
        /// Writes the game's unlock timer; does nothing if the type or field was not found or no
        /// instance exists.
        /// </summary>
        private void SetUnlockTimer(float value)
        {
            LookupGame();
            try
            {
                var manager = _cursorInstance?.GetValue(null);
                if (manager != null) _cursorTimer?.SetValue(manager, value);
            }
            catch { }
        }

        /// <summary>
        /// Set before the lookups, so a failed lookup is not retried every call.
        /// </summary>
        private bool _lookupDone;
        private FieldInfo _cursorInstance, _cursorTimer;
        private FieldInfo _menuCursorInstance;
        private MethodInfo _menuCursorHide, _menuCursorHideReset;
        private FieldInfo _menuInstance, _menuCurrentPage;

        /// <summary>
        /// Finds the game's cursor and menu types by name through Harmony's AccessTools; a type
        /// that is not found leaves its handles null, and every user calls them with ?. so only the
        /// plain Unity Cursor calls remain.
        /// </summary>
        private void LookupGame()
        {
            if (_lookupDone) return;
            _lookupDone = true;
            var manager = AccessTools.TypeByName("CursorManager");
            _cursorInstance = manager?.GetField("instance", AllStatic);
            _cursorTimer = manager?.GetField("unlockTimer", AllInst);
            var menu = AccessTools.TypeByName("MenuCursor");
            _menuCursorInstance = menu?.GetField("instance", AllStatic);
            _menuCursorHide = menu != null ? AccessTools.Method(menu, "OverrideHide") : null;
            _menuCursorHideReset = menu != null ? AccessTools.Method(menu, "OverrideHideReset") : null;
            var mManager = AccessTools.TypeByName("MenuManager");
            _menuInstance = mManager?.GetField("instance", AllStatic);
            _menuCurrentPage = mManager?.GetField("currentMenuPage", AllInst);
        }

        /// <summary>
        /// Null becomes empty; _statusSeen gets the same reference so Update does not restart the
        /// timer a second time.
        /// </summary>
        private void SetStatus(string text)
        {
            _status = text ?? "";
            _statusSeen = _status;              // selber gesetzt, nicht als neue zaehlen
            _statusUntil = Time.realtimeSinceStartup + StatusTime;
        }
        /// <summary>
        /// Empty once the display time has passed, while _status still holds the text.
        /// </summary>
        private string StatusShown => Time.realtimeSinceStartup < _statusUntil ? (_status ?? "") : "";

        // Den letzten Tab holen: Einstellungsdatei, sonst die alte Datei, sonst Spieler
        private static Tab LoadLastTab()
        {
            // Alte Einstellungsdatei uebernehmen und loeschen
            var oldPath = Path.Combine(Paths.ConfigPath, "tortenex_hd.skincopy.settings.txt");
            // An old settings file is copied to the new place only when the new one does not exist
            // yet, and is deleted in both cases; errors are logged and the reading below still
            // runs.
            try
            {
                if (File.Exists(oldPath))
                {
                    if (!File.Exists(Storage.SettingsFile))
                    {
                        Directory.CreateDirectory(Storage.Folder);
                        File.Copy(oldPath, Storage.SettingsFile);
                    }
                    File.Delete(oldPath);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Taking over the last tab failed: " + e.Message); }
            try
            {
                // Falls back to the old path if the new file is missing, for example when copying
                // failed but the old file is still there.
                var path = File.Exists(Storage.SettingsFile) ? Storage.SettingsFile : oldPath;
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path))
                        if (line.Trim() == "LastTab=SavedOutfits") return Tab.Outfits;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Reading the last tab failed: " + e.Message); }
            return Tab.Players;
        }

        /// <summary>
        /// Rewrites the whole file with a comment and one LastTab line in the form LoadLastTab
        /// reads; a failure is only logged.
        /// </summary>
        private static void SaveLastTab(Tab tab)
        {
            try
            {
                Directory.CreateDirectory(Storage.Folder);
                File.WriteAllText(Storage.SettingsFile,
                    "# SkinCopy - the tab that was open last time\n" +
                    "LastTab=" + (tab == Tab.Outfits ? "SavedOutfits" : "Players") + "\n");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Saving the last tab failed: " + e.Message); }
        }

        // ---------------- OnGUI/Zeichnen ----------------

        private void CancelDrag()
        {
            // Releases the mouse capture only if the grip still owns it, so another control's
            // capture stays.
            if (_dragControl != 0 && GUIUtility.hotControl == _dragControl) GUIUtility.hotControl = 0;
            _dragIndex = -1;
            _dragControl = 0;
            _dropIndex = -1;
            _dragKey = null;
        }

        // Loeschen-Halten abbrechen
        private void CancelHold()
        {
            // Same rule as CancelDrag, for the × hold.
            if (_holdControl != 0 && GUIUtility.hotControl == _holdControl) GUIUtility.hotControl = 0;
            _holdIndex = -1;
            _holdControl = 0;
            _holdKey = null;
        }

        /// <summary>
        /// Unity calls this once per GUI event, several times a frame; Layout comes before the
        /// Repaint of the same cycle.
        /// </summary>
        private void OnGUI()
        {
            var e = Event.current;

            // The style is switched only at Layout, so both passes of a cycle measure and draw
            // names with one style.
            if (e.type == EventType.Layout && _nameStyle != null)
                _nameDrawStyle = _fontFresh > 0 ? _nameFreshStyle : _nameStyle;
            // Three Repaints after a font rebuild the normal style is used again.
            if (e.type == EventType.Repaint && _fontFresh > 0) _fontFresh--;
            // rawType is not filtered by GUI state, so a left-button release is seen here wherever
            // it lands; with hold-to-delete on, any release ends the hold.
            if (e.rawType == EventType.MouseUp && e.button == 0 && _holdIndex >= 0 &&
                Plugin.DeleteHoldTime.Value > 0) CancelHold();
            if (e.rawType == EventType.MouseUp && e.button == 0 && _dragIndex >= 0)
            {
                // Dropping on the row's own slot or the one just below leaves the order unchanged;
                // e.g. dragging row 2 to slot 3 would put it back at 2.
                if (_dropIndex >= 0 && _dropIndex != _dragIndex && _dropIndex != _dragIndex + 1)
                {
                    _moveFrom = _dragIndex;
                    _moveTo = _dropIndex;
                }
                // The drag ends on release whether or not a move was recorded.
                CancelDrag();
            }
            // Falls der zweite Schalter darin runtergedrueckt wird - siehe ComboHeld
            TrackSecondKey(e);
            // The combo state is checked on the key's own KeyDown; Use keeps the key from other
            // GUI code in this event.
            if (e.type == EventType.KeyDown && e.keyCode == Plugin.Taste.Value && ComboHeld(e))
            {
                // Repeated KeyDowns while held set nothing new, so one press toggles once.
                if (!_keyHeld) _toggleQueued = true;
                _keyHeld = true;
                e.Use();
            }
            else if (e.type == EventType.KeyUp && e.keyCode == Plugin.Taste.Value)
            {
                _keyHeld = false;
            }
            else if (_open && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                _closeQueued = true;
                e.Use();
            }

            // Layout is the first event of each cycle, so queued changes land before anything is
            // measured.
            if (e.type == EventType.Layout) HandleQueued(); // vorgemerkte Aktionen vor dem Layout ausfuehren
            // When closed nothing is drawn, but the key checks above still run on every event.
            if (!_open) return;

            // Builds styles on the first drawn frame only.
            Styles();

            // Zoomfaktor nach der Bildschirmhoehe: 1080 = 1, hoechstens 3
            float scale = Mathf.Clamp(Screen.height / 1080f, 1f, 3f);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            // Screen size in scaled units, the space the window rectangle is placed in.
            var sw = Screen.width / scale;
            var sh = Screen.height / scale;
            // Centred horizontally; at a height of 1080 the top is (1080 - 850) / 2 = 115, and a
            // shorter screen puts the top at 0.
            _rect = new Rect((sw - CurrentWidth) / 2f, Mathf.Max(0, (sh - WinH) / 2f), CurrentWidth, WinH);

            // Zeichnen draws the window content with coordinates relative to the window.
            GUI.Window(733101, _rect, Zeichnen, "Skin<color=#FF8C00>Copy</color>", _windowStyle);
        }

        // Vorgemerkte Aktionen ausfuehren
        private void HandleQueued()
        {
            // Toggle runs before the Escape close, so both queued in one cycle end with the window
            // closed.
            if (_toggleQueued) { _toggleQueued = false; SetOpen(!_open); }
            if (_closeQueued) { _closeQueued = false; SetOpen(false); }
            // A tab change is stored at once and clears drag, hold and text focus, whose indices
            // belonged to the old tab's rows.
            if (_tabQueued.HasValue) { _tab = _tabQueued.Value; _tabQueued = null; SaveLastTab(_tab); CancelDrag(); GUI.FocusControl(null); _typing = false; CancelHold(); }

            if (_kopierenQueued != null)
            {
                // Skin.Kopieren returns the message to show; an exception shows a fixed error and
                // is logged.
                try { SetStatus(Skin.Kopieren(_kopierenQueued)); }
                catch (Exception e) { SetStatus("Error while copying."); Plugin.Log.LogError(e); }
                _kopierenQueued = null;
            }
            if (_zurueckQueued)
            {
                try { SetStatus(Skin.Zuruecksetzen()); }
                catch (Exception e) { SetStatus("Error while restoring."); Plugin.Log.LogError(e); }
                _zurueckQueued = false;
            }
            if (_wearQueued >= 0)
            {
                // The list may have changed since the click, so the index is checked first.
                if (_wearQueued < Outfits.List.Count)
                {
                    try { SetStatus(Skin.WearOutfit(Outfits.List[_wearQueued])); }
                    catch (Exception e) { SetStatus("Error while changing outfit."); Plugin.Log.LogError(e); }
                }
                _wearQueued = -1;
            }
            if (_deleteQueued >= 0)
            {
                CancelHold(); // neue Liste, der alte Zeiger haette sonst die falsche Zeile getroffen
                if (_deleteQueued < Outfits.List.Count)
                {
                    var deleted = Outfits.List[_deleteQueued];
                    // The outfit is removed from memory even if saving fails; the status then
                    // shows SaveError.
                    Outfits.List.RemoveAt(_deleteQueued);
                    var saved = Outfits.Save();
                    HeadIcons.Forget(deleted);
                    SetStatus(saved ? "Deleted \"" + deleted.Name + "\"." : SaveError);
                }
                _deleteQueued = -1;
            }
            if (_saveQueued) { _saveQueued = false; SaveCurrent(); }
            if (_moveFrom >= 0)
            {
                // The move fields are reset first, so a failed move is not tried again every
                // cycle.
                int i = _moveFrom, to = _moveTo; _moveFrom = _moveTo = -1;
                var list = Outfits.List;
                // to may equal Count, meaning after the last row.
                if (i < list.Count && to >= 0 && to <= list.Count)
                {
                    var item = list[i];
                    list.RemoveAt(i);
                    // Removing first shifts later indices; e.g. [A,B,C,D,E] with B (1) dropped at
                    // slot 4: remove gives [A,C,D,E], to becomes 3, result [A,C,D,B,E].
                    if (to > i) to--;
                    list.Insert(to, item);
                    if (!Outfits.Save()) SetStatus(SaveError);
                }
            }

            // Spielerliste nachziehen
            if (_open)
            {
                // Re-read on every Layout while open, so joins and leaves show at once.
                try { _spieler = Skin.Andere(); }
                catch (Exception e) { _spieler = new List<Skin.Spieler>(); Plugin.Log.LogError(e); }
                Skin.RoomInfo(out _roomCount, out _roomMax);
                // Width measured in the last Repaint, taken over before Layout; 0 keeps the
                // previous width.
                if (_nextPlayerRowWidth > 0) _playerRowWidth = _nextPlayerRowWidth;
                // Character requests happen here before drawing, as the comment on PreloadLetters
                // says.
                PreloadLetters();
            }
        }

        /// <summary>
        /// Saves the current look under the cleaned name from the text field, replacing an outfit
        /// of the same name in place.
        /// </summary>
        private void SaveCurrent()
        {
            var name = Outfits.Clean(_newName);
            if (name.Length == 0)
            { int i = Outfits.List.Count + 1; while (Outfits.List.Exists(o => o.Name == "Outfit " + i)) i++; name = "Outfit " + i; }
            // Exact match on the cleaned name; a match keeps its list position.
            var replaceIndex = Outfits.List.FindIndex(o => o.Name == name);
            // The 1000 limit blocks only new names; replacing works at the limit.
            if (replaceIndex < 0 && Outfits.List.Count >= 1000) { SetStatus("You can save up to " + 1000 + " outfits."); return; }
            try
            {
                var outfit = Skin.Current(name);
                // Returns with the typed name kept in the field.
                if (outfit == null) { SetStatus("Error: could not read your outfit."); return; }
                if (replaceIndex >= 0)
                {
                    var replaced = Outfits.List[replaceIndex];
                    Outfits.List[replaceIndex] = outfit;
                    var saved = Outfits.Save();
                    // The old icon is dropped and one for the new look requested.
                    HeadIcons.Forget(replaced); HeadIcons.Want(outfit, true);
                    SetStatus(saved ? "Replaced \"" + name + "\"." : SaveError);
                }
                else
                {
                    Outfits.List.Add(outfit);
                    var saved = Outfits.Save();
                    HeadIcons.Want(outfit, true);
                    SetStatus(saved ? "Saved \"" + name + "\"." : SaveError);
                }
                // Eingabe sauber leeren
                _newName = "";
                GUI.FocusControl(null);
                _typing = false;
            }
            catch (Exception e) { SetStatus("Error while saving."); Plugin.Log.LogError(e); }
        }

        /// <summary>
        /// Window callback from GUI.Window; runs for every event while open.
        /// </summary>
        private void Zeichnen(int id)
        {
            // Trennlinie unter dem Titel
            GUI.color = new Color(1f, 0.55f, 0f, 0.35f);
            // A one-pixel line just under the title band (the window's top padding is 52).
            GUI.DrawTexture(new Rect(3, 42, CurrentWidth - 6, 1), _lineTex);
            GUI.color = Color.white;

            // Tabs
            GUILayout.BeginHorizontal();
            TabButton("Players", Tab.Players);
            TabButton("Saved outfits", Tab.Outfits);
            GUILayout.EndHorizontal();

            GUILayout.Space(8);
            if (_tab == Tab.Players) DrawPlayers();
            else DrawOutfits();

            // Statusmeldung fuer beide Tabs gemeinsam
            GUILayout.Label(StatusShown, _statusStyle, GUILayout.Height(_statusH));

            GUILayout.BeginHorizontal();
            // Restore is disabled while Skin.HatBackup is false; enabled is reset right after so
            // later controls stay clickable.
            GUI.enabled = Skin.HatBackup;
            if (GUILayout.Button("Restore my skin", _outlineStyle, GUILayout.Width(140), GUILayout.Height(30))) _zurueckQueued = true;
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            // Close queues the same toggle as the key.
            if (GUILayout.Button("Close", _outlineStyle, GUILayout.Width(80), GUILayout.Height(30))) _toggleQueued = true;
            GUILayout.EndHorizontal();
        }

        private void TabButton(string text, Tab tab)
        {
            var on = _tab == tab;
            // Clicking the active tab does nothing; both buttons expand to share the row.
            if (GUILayout.Button(text, on ? _tabActiveStyle : _outlineStyle, GUILayout.Width(100), GUILayout.ExpandWidth(true), GUILayout.Height(34)) && !on) _tabQueued = tab;
        }

        private void DrawPlayers()
        {
            var header = "Players in lobby";
            // E.g. "Players in lobby (3/8)"; without a known maximum "(3)", and without a count
            // above 0 no suffix.
            if (_roomCount > 0) header += _roomMax > 0 ? " (" + _roomCount + "/" + _roomMax + ")" : " (" + _roomCount + ")";
            GUILayout.Label(header, _headerStyle);

            // Vertical scrollbar only; the other styles are none so nothing else is drawn around
            // the view.
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.ExpandHeight(true));
            if (_spieler.Count == 0)
                GUILayout.Label("No other players in this lobby yet.", _smallStyle);

            foreach (var s in _spieler)
            {
                // Kein orangefarbener Names-Kasten; nur abgerundete weiche Zeile.
                GUILayout.BeginHorizontal(_outfitRowStyle, GUILayout.Height(_rowH));

                DrawHead(s.Look, false);
                GUILayout.Space(10);

                GUILayout.BeginVertical(GUILayout.Height(IconSize));
                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                // Name shortened to the measured width; the HOST label width is taken off when
                // shown.
                GUILayout.Label(FitName(s.Name, s.IsHost), NameDraw, GUILayout.ExpandWidth(false));
                if (s.IsHost) GUILayout.Label("HOST", _hostStyle, GUILayout.ExpandWidth(false));
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Label(s.SteamId, _idStyle);
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();

                GUILayout.FlexibleSpace();

                GUILayout.BeginVertical(GUILayout.Height(IconSize));
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Copy skin", _copyStyle, GUILayout.Width(140), GUILayout.Height(34)))
                    _kopierenQueued = s;
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();

                // Zeilenbreite fuer FitName messen
                if (Event.current.type == EventType.Repaint)
                    _nextPlayerRowWidth = GUILayoutUtility.GetLastRect().width;
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Returns the name unchanged if it fits, else the longest prefix plus "…" that fits, found
        /// by binary search on the prefix length.
        /// </summary>
        private string FitName(string name, bool host)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            if (_adminLoaded == null)
                _adminLoaded = Chainloader.PluginInfos.ContainsKey("tortenex_hd.skincopyadmin");
            // Available width: the row (508 before any row is measured) minus padding, icon, the
            // 10 spacing, the 140-wide button and its margins, 72 more when the admin plugin is
            // loaded, and 24 to spare.
            var available = (_playerRowWidth > 0 ? _playerRowWidth : 508f) -
                _outfitRowStyle.padding.horizontal - IconSize - 10 - 140f -
                _copyStyle.margin.horizontal - (_adminLoaded == true ? 72f : 0f) - 24f;
            if (host) available -= _hostStyle.CalcSize(new GUIContent("HOST")).x + _hostStyle.margin.left;
            // Measured with _nameStyle, the style whose font size PreloadLetters uses.
            if (_nameStyle.CalcSize(new GUIContent(name)).x <= available) return name;
            // lo is always a length known to fit (0 means only "…"); hi is the largest still
            // possible.
            int lo = 0, hi = name.Length;
            while (lo < hi)
            {
                // Rounds up so lo = m always moves forward and the loop ends; e.g. lo 3, hi 4
                // tests 4.
                int m = (lo + hi + 1) / 2;
                if (_nameStyle.CalcSize(new GUIContent(name.Substring(0, m).TrimEnd() + "…")).x <= available)
                    lo = m;
                else hi = m - 1;
            }
            // Never keeps half of a surrogate pair at the cut.
            if (lo > 0 && char.IsHighSurrogate(name[lo - 1])) lo--;
            return name.Substring(0, lo).TrimEnd() + "…";
        }

        // Kopf-Icon; solange es fehlt "...", bei einem Fehler "?"
        private void DrawHead(Outfit look, bool persist)
        {
            // The box reserves the same space in every event; the icon itself is drawn only in
            // Repaint.
            GUILayout.Box(GUIContent.none, _iconBoxStyle, GUILayout.Width(IconSize), GUILayout.Height(IconSize));
            if (Event.current.type != EventType.Repaint) return;
            var ringRect = GUILayoutUtility.GetLastRect();
            // A null look gets the placeholder text.
            var icon = look != null ? HeadIcons.Get(look, persist) : null;
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(ringRect.x + 2, ringRect.y + 2, ringRect.width - 4, ringRect.height - 4), icon, ScaleMode.ScaleAndCrop);
                return;
            }
            // "?" when HeadIcons reports a failure, otherwise "..." until the icon exists.
            GUI.Label(ringRect, HeadIcons.Failed ? "?" : "...", _iconTextStyle);
        }

        /// <summary>
        /// Draws only the rows that can be visible, with spacers for the rest, so long lists stay
        /// cheap to lay out.
        /// </summary>
        private void DrawOutfits()
        {
            var list = Outfits.List;
            var holdMs = Plugin.DeleteHoldTime.Value;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Saved outfits (" + list.Count + ")", _headerStyle);
            GUILayout.FlexibleSpace();
            // The hint gets the header's line height so both sit on one baseline.
            GUILayout.Label(holdMs > 0 ? "Hold × to delete" : "Click × to delete", _deleteHintStyle, GUILayout.Height(_headerStyle.CalcHeight(new GUIContent("Ag"), 300f)));
            GUILayout.EndHorizontal();

            _scrollOutfits = GUILayout.BeginScrollView(_scrollOutfits, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.ExpandHeight(true));
            // A read failure hides the empty-list hint.
            if (Outfits.ReadFailed) GUILayout.Label("Your saved outfits could not be loaded (see the log). Nothing is overwritten, restart the game to try again.", _smallStyle);
            else if (list.Count == 0) GUILayout.Label("No saved outfits yet. Type a name below and click \"Save current outfit\".", _smallStyle);

            // Nur die sichtbaren Zeilen zeichnen; der Rest bekommt Platz frei
            var ev = Event.current;
            // Zeilenrechtecke an die Liste anpassen
            while (_rowRects.Count < list.Count) _rowRects.Add(Rect.zero);
            // _rowRects always has one entry per outfit, so indices from the list work in it.
            if (_rowRects.Count > list.Count) _rowRects.RemoveRange(list.Count, _rowRects.Count - list.Count);
            if (ev.type == EventType.Layout)
            {
                var viewH = _outfitsView.height > 0 ? _outfitsView.height : WinH;
                // E.g. a 600-high view with pitch 58: ceil(10.34) = 11, plus 1 = 12 rows.
                _rowSlots = Mathf.CeilToInt(viewH / _rowPitch) + 1;
                // E.g. scroll 290 / 58 gives row 5, clamped so the last slots still reach the end
                // of the list.
                _firstRow = Mathf.Clamp(Mathf.FloorToInt(_scrollOutfits.y / _rowPitch),
                                        0, Mathf.Max(0, list.Count - _rowSlots));
            }
            // Clamped again to a valid index for events after Layout.
            var first = Mathf.Clamp(_firstRow, 0, Mathf.Max(0, list.Count - 1));
            var last = Mathf.Min(list.Count, first + _rowSlots);
            // Spacers above and below keep the scroll content as high as all rows, so the
            // scrollbar matches the full list.
            if (first > 0) GUILayout.Space(first * _rowPitch);

            for (int i = first; i < last; i++)
            {
                var o = list[i];
                var savedColor = GUI.color;
                // The dragged row is drawn at 30% opacity; the colour is restored after the row.
                if (i == _dragIndex) GUI.color = new Color(1, 1, 1, 0.30f);

                // Abgerundeter Eintrag pro Zeile
                GUILayout.BeginHorizontal(_outfitRowStyle, GUILayout.Height(_rowH));

                DrawHead(o, true);
                GUILayout.Space(10);

                GUILayout.BeginVertical(GUILayout.Height(IconSize));
                GUILayout.FlexibleSpace();
                GUILayout.Label(o.Name, NameDraw);
                var lockedCount = Skin.LockedCount(o);
                // E.g. "5 pieces · 2 locked · 1 missing", or "5 pieces · checking..." until the
                // outfit is checked.
                GUILayout.Label(
                    !o.Checked ? o.Cosmetics.Count + " pieces · checking..." :
                    (o.Cosmetics.Count + " pieces" + (lockedCount > 0 ? " · " + lockedCount + " locked" : "") +
                     (o.Missing > 0 ? " · " + o.Missing + " missing" : "")),
                    _idStyle);
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();

                GUILayout.FlexibleSpace();

                // Aktionen rechts, zentriert
                GUILayout.BeginVertical(GUILayout.Height(IconSize));
                GUILayout.FlexibleSpace();
                GUILayout.BeginHorizontal();
                // Wear only queues; HandleQueued checks the index again.
                if (GUILayout.Button("Wear", _copyStyle, GUILayout.Width(90), GUILayout.Height(34))) _wearQueued = i;
                // Delete button and grip are custom controls that take their own rectangles from
                // the layout.
                DeleteButton(i, o, holdMs);
                Grip(i, o);
                GUILayout.EndHorizontal();
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();

                GUILayout.EndHorizontal();
                if (ev.type == EventType.Repaint)
                    _rowRects[i] = GUILayoutUtility.GetLastRect(); // gibt es erst im Repaint
                GUI.color = savedColor;
            }
            if (last < list.Count) GUILayout.Space((list.Count - last) * _rowPitch);
            // Skipped rows get estimated rectangles so drop positions work above and below the
            // drawn range.
            if (ev.type == EventType.Repaint) RowsNotDrawn(first, last);
            // Called inside the scroll view so mouse and row coordinates share the content space.
            DragLines(list);

            GUILayout.EndScrollView();
            // After EndScrollView the last rect is the whole scroll view, i.e. the visible area.
            if (ev.type == EventType.Repaint) _outfitsView = GUILayoutUtility.GetLastRect(); // sichtbarer Bereich

            // Speichern - auch ueberschreiben unter gleichem Namen
            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName(NameField);
            // Input is limited to Outfits.MaxName characters.
            _newName = GUILayout.TextField(_newName ?? "", Outfits.MaxName, _fieldStyle, GUILayout.Height(32), GUILayout.ExpandWidth(true));
            var nameRect = GUILayoutUtility.GetLastRect();
            // Re-read on every event from the focused control's name.
            _typing = GUI.GetNameOfFocusedControl() == NameField;
            if (string.IsNullOrEmpty(_newName) && !_typing && Event.current.type == EventType.Repaint)
                GUI.Label(nameRect, "Outfit name...", _placeholderStyle);
            // Enter in the field queues a save; Use keeps the field from also handling it.
            if (_typing && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter))
            { _saveQueued = true; Event.current.Use(); }
            // Compares cleaned names, the same test SaveCurrent uses to pick replace or add.
            var same = list.Exists(o => o.Name == Outfits.Clean(_newName));
            if (GUILayout.Button(same ? "Replace outfit" : "Save current outfit", _copyStyle, GUILayout.Width(180), GUILayout.Height(32))) _saveQueued = true;
            GUILayout.EndHorizontal();
        }

        // Rechtecke der nicht gezeichneten Zeilen aus dem Zeilenabstand hochrechnen
        private void RowsNotDrawn(int first, int last)
        {
            if (last <= first) return;
            var r0 = _rowRects[first];
            if (last - first >= 2)
            {
                var pitch = _rowRects[first + 1].y - r0.y;
                // Only a gap above one pixel replaces the pitch; otherwise the old value stays.
                if (pitch > 1f) _rowPitch = pitch; // nur zwischen zwei getrennten Zeilen ist der Abstand exakt
            }
            for (int i = 0; i < _rowRects.Count; i++)
                if (i < first || i >= last)
                    _rowRects[i] = new Rect(r0.x, r0.y + (i - first) * _rowPitch, r0.width, r0.height);
        }

        /// <summary>
        /// Fixed hints for GetControlID, so each × and grip keeps the same id from Layout to
        /// Repaint in an unchanged list.
        /// </summary>
        private static readonly int DeleteHash = "SkinCopyDelete".GetHashCode();
        private static readonly int GripHash = "SkinCopyGrip".GetHashCode();

        /// <summary>
        /// Row index of the held × button, -1 when none; paired with _holdKey.
        /// </summary>
        private int _holdIndex = -1;

        /// <summary>
        /// In click mode (holdMs 0 or less) a press and release on × queues the delete; in hold
        /// mode the button fills while held and queues it when full, and moving off or releasing
        /// cancels.
        /// </summary>
        private void DeleteButton(int index, Outfit o, int holdMs)
        {
            var content = new GUIContent("×");
            var area = GUILayoutUtility.GetRect(content, _outlineStyle, GUILayout.Width(38), GUILayout.Height(34));
            // The button is drawn 30 high, 2 below the top of its 34-high slot.
            var btn = new Rect(area.x, area.y + 2, area.width, 30);
            var id = GUIUtility.GetControlID(DeleteHash, FocusType.Passive);
            var e = Event.current;
            // A hold matches only the same index and the same outfit key.
            bool mine = _holdIndex == index && _holdKey == o.Key;

            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (e.button == 0 && btn.Contains(e.mousePosition))
                    {
                        // Taking hotControl routes later drag and up events to this id even
                        // outside the button.
                        GUIUtility.hotControl = id;
                        _holdIndex = index;
                        _holdKey = o.Key;
                        _holdControl = id;
                        _holdStart = Time.unscaledTime;
                        e.Use();
                    }
                    break;

                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                        e.Use();
                    break;

                case EventType.MouseUp:
                    // Also handles the release when the hold is ours by index and key though
                    // hotControl moved.
                    if (GUIUtility.hotControl == id || mine)
                    {
                        // Click mode deletes only if the release is still over the button.
                        if (holdMs <= 0 && mine && btn.Contains(e.mousePosition)) _deleteQueued = index;
                        CancelHold();
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;

                case EventType.Repaint:
                    bool hover = btn.Contains(e.mousePosition);
                    // In hold mode, leaving the button cancels at once.
                    if (mine && holdMs > 0 && !hover) { CancelHold(); mine = false; } // weggezogen: abbrechen
                    _outlineStyle.Draw(btn, content, hover, mine, false, false);
                    if (mine && holdMs > 0)
                    {
                        // Fuellung von links nach der Haltezeit
                        float frac = Mathf.Clamp01((Time.unscaledTime - _holdStart) * 1000f / holdMs);
                        if (frac > 0f)
                        {
                            GUI.BeginGroup(new Rect(btn.x, btn.y, btn.width * frac, btn.height));
                            _holdFillStyle.Draw(new Rect(0, 0, btn.width, btn.height), content, false, false, false, false);
                            GUI.EndGroup();
                        }
                        // Checked in Repaint, so the delete is queued on the first Repaint after
                        // the hold time.
                        if (frac >= 1f) { _deleteQueued = index; CancelHold(); }
                    }
                    break;
            }
        }

        // Griff zum Umsortieren
        private void Grip(int index, Outfit o)
        {
            // 22x34 slot; pressing it starts a drag for this row.
            var area = GUILayoutUtility.GetRect(GUIContent.none, _outlineStyle, GUILayout.Width(22), GUILayout.Height(34));
            var id = GUIUtility.GetControlID(GripHash, FocusType.Passive);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // The row rectangle must exist, since _dragGrab is read from it.
                    if (e.button == 0 && area.Contains(e.mousePosition) && index < _rowRects.Count)
                    {
                        CancelHold(); // nicht beides im Eintrag
                        GUIUtility.hotControl = id;
                        _dragIndex = index;
                        _dragKey = o.Key;
                        _dragControl = id;
                        _dropIndex = -1;
                        // Offset of the press from the row's top edge.
                        _dragGrab = e.mousePosition.y - _rowRects[index].y;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.Repaint:
                    // Hover colour only when no drag is running.
                    var hover = _dragIndex < 0 && area.Contains(e.mousePosition);
                    DrawGrip(area, hover ? Orange : Light);
                    break;
            }
        }

        // Griffpunkte in der Farbe, Deckkraft aus GUI.color
        private void DrawGrip(Rect r, Color color)
        {
            // Tints the texture with the colour but keeps the current alpha, so a faded row also
            // fades its grip.
            var savedGui = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, savedGui.a);
            const float w = 16, h = 22;
            GUI.DrawTexture(new Rect(r.center.x - w / 2f, r.center.y - h / 2f, w, h), _gripTex);
            GUI.color = savedGui;
        }

        // Einfuegelinie und gezogene Zeile zeichnen
        private void DragLines(List<Outfit> list)
        {
            if (_dragIndex < 0) return;
            // The list changed under the drag (shorter, or another outfit at that index), so the
            // drag ends.
            if (_dragIndex >= list.Count || list[_dragIndex].Key != _dragKey) { CancelDrag(); return; }
            var e = Event.current;
            // Only mouse drags and Repaint update the slot; other events leave it.
            if (e.type != EventType.Repaint && e.type != EventType.MouseDrag) return;

            // Einfuegestelle aus der Mauszeile
            var mouseY = e.mousePosition.y;
            var count = list.Count;
            for (int i = 0; i < list.Count && i < _rowRects.Count; i++)
                if (mouseY < _rowRects[i].center.y) { count = i; break; }
            _dropIndex = count;
            // Drawing and scrolling happen only in Repaint.
            if (e.type != EventType.Repaint || _rowRects.Count == 0) return;

            // am Rand mitscrollen
            if (_outfitsView.height > 0)
            {
                // 500 units a second, scaled by frame time, within 30 units of the top or bottom
                // of the view.
                var step = 500f * Time.unscaledDeltaTime;
                if (mouseY < _scrollOutfits.y + 30) _scrollOutfits.y = Mathf.Max(0, _scrollOutfits.y - step);
                else if (mouseY > _scrollOutfits.y + _outfitsView.height - 30) _scrollOutfits.y += step;
            }

            var anyRect = _rowRects[0];
            var save = GUI.color;
            // Platz an der eigenen Stelle zeigt keine Linie
            if (_dropIndex != _dragIndex && _dropIndex != _dragIndex + 1)
            {
                // 6 above the target row, or 2 below the last row for the end slot.
                var lineY = _dropIndex < list.Count ? _rowRects[_dropIndex].y - 6 : _rowRects[list.Count - 1].yMax + 2;
                GUI.color = Orange;
                GUI.DrawTexture(new Rect(anyRect.x, lineY, anyRect.width, 4), _lineTex);
                GUI.color = save;
            }

            // gezogene Zeile als Karte unter dem Zeiger
            var row = _rowRects[_dragIndex];
            // Card shifted 8 right and moved with the pointer by the grab offset.
            var ghost = new Rect(row.x + 8, mouseY - _dragGrab, row.width, row.height);
            var o = list[_dragIndex];
            _ghostStyle.Draw(ghost, false, false, false, false);
            var iconRect = new Rect(ghost.x + 7, ghost.y + (ghost.height - IconSize) / 2f, IconSize, IconSize);
            _iconBoxStyle.Draw(iconRect, false, false, false, false);
            var ghostIcon = HeadIcons.Get(o, true);
            if (ghostIcon != null)
                GUI.DrawTexture(new Rect(iconRect.x + 2, iconRect.y + 2, iconRect.width - 4, iconRect.height - 4), ghostIcon, ScaleMode.ScaleAndCrop);
            // Line heights of a name and a subtitle, to centre both lines in the card.
            var nameH = _nameStyle.CalcHeight(new GUIContent("Ag"), 300f);
            var subH = _idStyle.CalcHeight(new GUIContent("Ag"), 300f);
            var ty = ghost.y + (ghost.height - nameH - subH) / 2f;
            GUI.Label(new Rect(iconRect.xMax + 10, ty, 260, nameH), o.Name, NameDraw);
            GUI.Label(new Rect(iconRect.xMax + 10, ty + nameH, 260, subH), o.Cosmetics.Count + " pieces", _idStyle);
            // Grip at the card's right end, always orange.
            DrawGrip(new Rect(ghost.xMax - 12 - 22, ghost.y + (ghost.height - 34) / 2f, 22, 34), Orange);
        }

        // ---------------- Styles, Icons, Icon-Ringe ----------------

        private static readonly Color Orange = new Color32(255, 140, 0, 255);
        private static readonly Color Dark   = new Color32(24, 26, 34, 255);
        private static readonly Color Light  = new Color32(200, 205, 220, 255);
        /// <summary>
        /// Shown whenever Outfits.Save returns false.
        /// </summary>
        private const string SaveError = "Error: the outfits could not be saved (see the log).";

        /// <summary>
        /// Copy of _nameStyle that differs only in alignment; NameDraw switches to it while
        /// _fontFresh counts.
        /// </summary>
        private GUIStyle _nameFreshStyle;
        private GUIStyle _windowStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _nameStyle;
        private GUIStyle _idStyle;
        private GUIStyle _smallStyle;
        private GUIStyle _statusStyle;
        private GUIStyle _rowStyle;
        private GUIStyle _copyStyle;
        private GUIStyle _outlineStyle;
        private GUIStyle _tabActiveStyle;
        private GUIStyle _holdFillStyle;
        private GUIStyle _deleteHintStyle;
        private GUIStyle _keyHintStyle;
        private GUIStyle _fieldStyle;
        private GUIStyle _placeholderStyle;
        private GUIStyle _iconBoxStyle;
        private GUIStyle _iconTextStyle;
        private GUIStyle _outfitRowStyle;
        private GUIStyle _hostStyle;
        private GUIStyle _ghostStyle;

        /// <summary>
        /// One rectangle per outfit in scroll-content coordinates, measured or estimated; drag code
        /// reads them.
        /// </summary>
        private readonly List<Rect> _rowRects = new List<Rect>();
        /// <summary>
        /// Rows drawn per pass, set in Layout.
        /// </summary>
        private int _rowSlots = 1;
        /// <summary>
        /// Row height plus bottom margin; Styles and RowsNotDrawn overwrite the start value.
        /// </summary>
        private float _rowPitch = 58f;
        /// <summary>
        /// Row height; replaced in Styles from the text heights.
        /// </summary>
        private float _rowH = 50f;

        /// <summary>
        /// Only the names reach the settings file, not the numbers.
        /// </summary>
        private enum Tab
        {
            Players = 0,
            Outfits = 1,
        }

        /// <summary>
        /// Builds every style and texture once; _windowStyle being set stops later calls.
        /// </summary>
        private void Styles()
        {
            if (_windowStyle != null) return;

            // Fenster: dunkel, abgerundet, oranger Rand.
            var winBg = Rounded(64, 14, 3, new Color32(24, 26, 34, 242), Orange);
            _windowStyle = new GUIStyle(GUI.skin.window)
            {
                fontSize = 17, fontStyle = FontStyle.Bold, richText = true,
                alignment = TextAnchor.UpperCenter,
                border = new RectOffset(18, 18, 18, 18),
                padding = new RectOffset(18, 18, 52, 16),
                // Titel in die obere Leiste
                contentOffset = new Vector2(0, -40),
            };
            _windowStyle.normal.background = winBg; _windowStyle.onNormal.background = winBg;
            _windowStyle.normal.textColor = Color.white; _windowStyle.onNormal.textColor = Color.white;
            // One white pixel, tinted through GUI.color wherever a line is drawn.
            _lineTex = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            _lineTex.SetPixel(0, 0, Color.white);
            _lineTex.Apply();

            // Ueberschrift
            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 17, fontStyle = FontStyle.Bold, margin = new RectOffset(0, 0, 4, 8)
            };
            _headerStyle.normal.textColor = Color.white;
            _nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = false, clipping = TextClipping.Clip, margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            _nameStyle.normal.textColor = Color.white;
            _nameFreshStyle = new GUIStyle(_nameStyle)
            {
                alignment = _nameStyle.alignment == TextAnchor.MiddleLeft ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft,
            };
            _idStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = false, margin = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            _idStyle.normal.textColor = new Color(Light.r, Light.g, Light.b, 0.6f);
            _smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, alignment = TextAnchor.MiddleLeft };
            _smallStyle.normal.textColor = Light;
            _statusStyle = new GUIStyle(_smallStyle)
            {
                // Hoehe fest: ohne die Meldung springt der Schaltflaechenblock beim ersten Wort hoch
                margin = new RectOffset(0, 0, 8, 8), wordWrap = false, clipping = TextClipping.Clip
            };
            // Height of one line; the status label uses it fixed.
            _statusH = _statusStyle.CalcHeight(new GUIContent("Ag"), 1000f);
            _statusStyle.normal.textColor = Orange;
            _keyHintStyle = new GUIStyle(_smallStyle) { alignment = TextAnchor.MiddleCenter, wordWrap = false, margin = GUI.skin.button.margin, padding = new RectOffset(0, 0, 0, 0) };

            // Zeile: abgerundet, ohne Rand
            var rowBg = Rounded(32, 9, 0, new Color32(38, 40, 51, 255), new Color32(38, 40, 51, 255));
            _rowStyle = new GUIStyle { border = new RectOffset(12, 12, 12, 12), padding = new RectOffset(12, 12, 8, 8), margin = new RectOffset(0, 0, 0, 8) };
            _rowStyle.normal.background = rowBg;
            var textLineH = _nameStyle.CalcHeight(new GUIContent("Ag"), 300f) + _idStyle.CalcHeight(new GUIContent("Ag"), 300f);
            // Padding (8 + 8) plus the larger of 34 and the two text lines; e.g. texts of 18 + 15
            // give 16 + 34 = 50.
            _rowH = _rowStyle.padding.vertical + Mathf.Max(34f, textLineH);

            var rowLeft = 7;
            var rowRight = 12;
            // Vertical padding centres the 44-high icon: with _rowH 50, top floor(3) = 3 and
            // bottom round(6) - 3 = 3.
            _outfitRowStyle = new GUIStyle(_rowStyle)
            {
                padding = new RectOffset(rowLeft, rowRight,
                    Mathf.FloorToInt((_rowH - IconSize) / 2f),
                    Mathf.Max(0, Mathf.RoundToInt(_rowH - IconSize) - Mathf.FloorToInt((_rowH - IconSize) / 2f))),
            };
            // E.g. 50 + 8 = 58, the distance from one row's top to the next.
            _rowPitch = _rowH + _outfitRowStyle.margin.bottom;

            // Knoepfe: orange Akzent (Hauptaktion) / Outline (Nebenaktion)
            var btnNormal = Rounded(32, 8, 0, Orange, Orange);
            var btnHover = Rounded(32, 8, 0, new Color32(255, 170, 60, 255), new Color32(255, 170, 60, 255));
            var btnActive = Rounded(32, 8, 0, new Color32(220, 115, 0, 255), new Color32(220, 115, 0, 255));
            _copyStyle = Button(14, btnNormal, btnHover, btnActive, Dark);

            // Transparent fill with a 2-pixel orange border; hover and active add fill alpha 40
            // and 80.
            var panelBg = Rounded(32, 8, 2, new Color32(255, 140, 0, 0), Orange);
            var panelHover = Rounded(32, 8, 2, new Color32(255, 140, 0, 40), Orange);
            var panelActive = Rounded(32, 8, 2, new Color32(255, 140, 0, 80), Orange);
            _outlineStyle = Button(13, panelBg, panelHover, panelActive, Orange);
            // Aktiver Reiter: wie der Hauptknopf, Schrift wie die Reiter
            _tabActiveStyle = new GUIStyle(_copyStyle) { fontSize = _outlineStyle.fontSize };

            // Fuellung beim Loesch-Halten
            _holdFillStyle = Button(_outlineStyle.fontSize, btnNormal, btnNormal, btnNormal, Dark);

            // Gedaempfter Hinweis rechts neben der Ueberschrift
            _deleteHintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12, wordWrap = false, alignment = TextAnchor.MiddleRight,
                margin = _headerStyle.margin, padding = new RectOffset(0, 0, 0, 0),
            };
            _deleteHintStyle.normal.textColor = new Color32(138, 142, 160, 255);

            // Textfeld: dunkel, orange Fokusrand
            var fldNormal = Rounded(32, 8, 1, new Color32(38, 40, 51, 255), new Color32(61, 64, 80, 255));
            var fldFocus = Rounded(32, 8, 1, new Color32(38, 40, 51, 255), Orange);
            _fieldStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 13, alignment = TextAnchor.MiddleLeft,
                border = new RectOffset(10, 10, 10, 10), padding = new RectOffset(10, 10, 6, 6),
                margin = GUI.skin.button.margin,
            };
            _fieldStyle.normal.background = fldNormal; _fieldStyle.hover.background = fldNormal;
            _fieldStyle.focused.background = fldFocus; _fieldStyle.onNormal.background = fldNormal; _fieldStyle.onFocused.background = fldFocus;
            _fieldStyle.normal.textColor = Color.white; _fieldStyle.hover.textColor = Color.white;
            _fieldStyle.focused.textColor = Color.white; _fieldStyle.onFocused.textColor = Color.white;
            // Platzhalter im Namensfeld
            _placeholderStyle = new GUIStyle(_smallStyle) { padding = new RectOffset(10, 10, 0, 0), fontSize = 13 };
            _placeholderStyle.normal.textColor = new Color32(138, 142, 160, 255);

            // Icon-Kasten
            _iconBoxStyle = new GUIStyle
            {
                border = new RectOffset(10, 10, 10, 10),
                margin = new RectOffset(0, 0, 0, 0),
            };
            _iconBoxStyle.normal.background = Rounded(32, 9, 0, new Color32(27, 29, 37, 255), new Color32(27, 29, 37, 255));

            _iconTextStyle = new GUIStyle(_smallStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
            _iconTextStyle.normal.textColor = new Color32(138, 142, 160, 255);

            // "HOST" gold; Zeilenhoehe gleich dem Namen, mit Luft links
            _hostStyle = new GUIStyle(_nameStyle) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, margin = new RectOffset(8, 0, 0, 0), fixedHeight = _nameStyle.CalcHeight(new GUIContent("Ag"), 300f) };
            _hostStyle.normal.textColor = new Color32(255, 215, 0, 255);
            _ghostStyle = new GUIStyle { border = new RectOffset(12, 12, 12, 12) };
            _ghostStyle.normal.background = Rounded(32, 9, 2, new Color32(48, 50, 62, 245), Orange);

            _gripTex = Dots();
        }

        /// <summary>
        /// 16x22 texture of six soft white dots, columns at x 4 and 12, rows at y 4, 11 and 18;
        /// alpha is clamp(3.1 - distance), full within 2.1 pixels of a centre and zero from 3.1.
        /// </summary>
        private static Texture2D Dots()
        {
            const int W = 16, H = 22;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            var pixels = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float a = 0;
                    foreach (var dx in new[] { 4f, 12f })
                        foreach (var dy in new[] { 4f, 11f, 18f })
                        {
                            float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(dx, dy));
                            a = Mathf.Max(a, Mathf.Clamp01(2.6f - d + 0.5f));
                        }
                    pixels[y * W + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels(pixels);
            // Uploads and drops the CPU copy; the pixels are not read back.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Bold centred button style with the given backgrounds and one text colour for all states;
        /// focus uses the normal background.
        /// </summary>
        private static GUIStyle Button(int fontSize, Texture2D normal, Texture2D hover, Texture2D active, Color text)
        {
            var s = new GUIStyle(GUI.skin.button)
            {
                fontSize = fontSize, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(10, 10, 10, 10),
            };
            s.normal.background = normal; s.hover.background = hover; s.active.background = active; s.focused.background = normal;
            s.normal.textColor = text; s.hover.textColor = text; s.active.textColor = text; s.focused.textColor = text;
            return s;
        }


        // Linie, 1px, weiss
        private Texture2D _lineTex;

        // Abgerundete Flaechen, selbst gezeichnet: Fuellung, optional Rand
        private static Texture2D Rounded(int size, float radius, float borderWidth, Color fill, Color border)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            var pixels = new Color[size * size];
            float c = size / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Distance beyond the inner square (side size - 2*radius) in each axis;
                    // negative inside it.
                    float dx = Mathf.Abs(x + 0.5f - c) - (c - radius);
                    float dy = Mathf.Abs(y + 0.5f - c) - (c - radius);
                    // Rounded-box distance: length of the outside part plus the inside part; e.g.
                    // size 32, radius 8, pixel (0,16) gives dx 7.5, dy -7.5, dist 7.5, coverage
                    // 0.5.
                    float dist = new Vector2(Mathf.Max(dx, 0), Mathf.Max(dy, 0)).magnitude
                        + Mathf.Min(Mathf.Max(dx, dy), 0);
                    float coverage = radius - dist;
                    // E.g. the corner pixel (0,0) of that texture: dist about 10.6, coverage -2.6,
                    // so transparent.
                    if (coverage <= -0.5f) { pixels[y * size + x] = Color.clear; continue; }
                    var color = borderWidth > 0
                        ? Color.Lerp(border, fill, Mathf.Clamp01(coverage - borderWidth + 0.5f))
                        : fill;                              // Schaltflaeche ohne eigenen Strich
                    // Fades the outermost pixel ring by its coverage for a smooth edge.
                    color.a *= Mathf.Clamp01(coverage + 0.5f);
                    pixels[y * size + x] = color;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return tex;
        }
    }
}
