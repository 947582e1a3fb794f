/*
 * Draws a draggable, scaled IMGUI sheet with three tabs. The settings tab edits plugin config
 * entries, the host tab configures a new room from a chosen save and creates it, and the lobby tab
 * lists server regions and open rooms. Update toggles the static Open flag from the hotkey or
 * Escape, and while open refreshes load data and saves and keeps renewing short input locks. OnGUI
 * sizes and places the window, then Draw paints the sheet, tab strip and a scroll view whose
 * height comes from the previous frame's measured content. Each Draw section takes a y position
 * and returns the y below what it drew, so sections stack in call order.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using static LateJoin.Ios;

namespace LateJoin
{
    /// <summary>
    /// Only one instance is meant to exist: Ensure creates it on a hidden object that survives
    /// scene loads, and Awake removes any extra copy.
    /// </summary>
    internal class Panel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points to this object, so a
        /// rejected duplicate never clears the live instance.
        /// </summary>
        internal static Panel Instance;
        /// <summary>
        /// Static so other code can read or close the sheet; the sheet draws and locks input only
        /// while this is true.
        /// </summary>
        internal static bool Open;

        /// <summary>
        /// Fixed id handed to GUI.Window so IMGUI recognises this window from frame to frame.
        /// </summary>
        private const int WindowId = 7340211;
        /// <summary>
        /// An x of -1 marks a window that has not been placed yet; the first OnGUI centres it, and
        /// clamping keeps x at 0 or above afterwards. Width and height are recomputed every frame.
        /// </summary>
        private Rect window = new Rect(-1, 40, 460, 700);
        private Vector2 scroll;
        /// <summary>
        /// Content height measured by the last draw, used one frame late to size both the window
        /// and the scroll view; 600 until the first draw.
        /// </summary>
        private float contentHeight = 600;
        /// <summary>
        /// Time of the last hotkey toggle; OnGUI fades the sheet in over 0.2 s from this moment.
        /// </summary>
        private float openedAt;
        /// <summary>0 settings, 1 host, 2 lobby.</summary>
        private int tab;

        /// <summary>
        /// Pad is both the transparent margin around the painted sheet and the inner indent;
        /// TitleBar is the title area height, also reused as the height of rooms without metadata
        /// and of unreadable saves.
        /// </summary>
        private const float Pad = 20f, TitleBar = 62f;
        /// <summary>
        /// Eased toward the width the current tab wants rather than jumping to it.
        /// </summary>
        private float sheetWidth = 420f; // in the sheet's own pixels, before the scale

        /// <summary>
        /// Save the new room starts from; null means start fresh and is passed through to
        /// HostFlow.Create as is.
        /// </summary>
        private SaveInfo chosen;
        private bool languageOpen;
        private GUIStyle chipName;
        /// <summary>
        /// At most one save is being renamed at a time; renameText holds its edit buffer.
        /// </summary>
        private SaveInfo renaming;
        private string renameText = "";

        /// <summary>
        /// Safe to call repeatedly: it only creates the object when no instance exists.
        /// </summary>
        internal static void Ensure()
        {
            if (Instance != null)
            {
                return;
            }
            var go = new GameObject("LateJoin.Panel");
            DontDestroyOnLoad(go);
            // Keeps the object out of the scene hierarchy and out of saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Panel>();
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Destroys only this component, leaving the GameObject in place.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            // Resets the static flag so nothing keeps treating the sheet as open after its
            // component is gone.
            Open = false;
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            // The hotkey is ignored while any text input is active, so typing that key into a
            // field does not toggle the sheet.
            bool typing = !SemiFunc.NoTextInputsActive();
            if (Input.GetKeyDown(Plugin.PanelKey.Value) && !typing)
            {
                Open = !Open;
                openedAt = Time.unscaledTime;
            }
            else if (Open && Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape only closes; it is checked only when the hotkey was not pressed this
                // frame.
                Open = false;
            }
            if (!Open)
            {
                // Closing collapses every expanded room card, so reopening always starts
                // collapsed.
                Expanded.Clear();
                return;
            }
            // Both refreshes run every frame while the sheet is open and stop as soon as it
            // closes.
            LoadData.Refresh();
            Saves.Tick();
            // The world keeps running, so freeze the character.
            if (InputManager.instance != null)
            {
                // Each lock lasts 0.2 s and is renewed every frame, so control returns about 0.2 s
                // after the sheet closes.
                InputManager.instance.DisableMovement(0.2f);
                InputManager.instance.DisableAiming(0.2f);
                // NoKeys is empty, so no control is exempt from the lock.
                InputManager.instance.DisableControlsExcept(0.2f, NoKeys);
            }
        }

        // Runs after the normal tick, where gameplay writes the cursor
        private void LateUpdate()
        {
            // The cursor is shown while the sheet is open or while LoadPanel.AltHeld is true.
            Pointer.Apply(Open || LoadPanel.AltHeld);
            // IME composition is on only when a text field reported focus during this frame's GUI.
            Input.imeCompositionMode =
                Open && Ios.FieldFocused ? IMECompositionMode.On : IMECompositionMode.Off;
            // Cleared after use so the flag reflects only what the next frame's GUI reports.
            Ios.FieldFocused = false;
        }

        private void OnGUI()
        {
            if (!Open)
            {
                return;
            }
            // Runs before any drawing on every OnGUI pass.
            Ios.Prepare();
            // Scale the whole sheet with the game, so text and hit targets
            // stay above a comfortable minimum on big screens
            float s = Mathf.Clamp(Screen.height / 1080f, 0.85f, 2.5f);
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            // Scale is screen height over 1080, clamped: 1440 px gives 1.33, 720 px would give
            // 0.67 but is raised to 0.85, and anything above 2700 px stays at 2.5.
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
            // Alpha eases from 0 to 1 over 0.2 s of unscaled time, so the fade works even when
            // game time is stopped; 0.1 s after opening the alpha is 0.5.
            GUI.color = new Color(1, 1, 1, Mathf.SmoothStep(0f,
                1f, Mathf.Clamp01((Time.unscaledTime - openedAt) / 0.2f)));
            // Screen size in sheet units, because the matrix multiplies everything by s: 1920x1440
            // at s 1.33 becomes 1440x1080.
            float screenW = Screen.width / s;
            float screenH = Screen.height / s;
            // Lobby is the wide page, then host, then settings
            float want = tab == 2 ? 860f : tab == 1 ? 460f : 420f;
            // Snaps once within 1 px, otherwise closes a fraction of the gap each frame: at 60 fps
            // the factor is 14/60, about 0.23, so going from 420 to 860 moves roughly 103 px on
            // the first frame.
            sheetWidth = Mathf.Abs(sheetWidth - want) < 1f ? want
                : Mathf.Lerp(sheetWidth, want, Mathf.Clamp01(Time.unscaledDeltaTime * 14f));
            // The window is wider than the sheet by Pad on each side, leaving room for the painted
            // shadow.
            window.width = sheetWidth + 2 * Pad;
            // Height follows the previous frame's content plus title bar, margins and 6 px, but
            // never exceeds the screen height minus 24, so long pages scroll instead.
            window.height = Mathf.Min(contentHeight + TitleBar + 2 * Pad + 6, screenH - 24);
            // First placement only: centred horizontally and 40 percent down, at least 8 px from
            // the top.
            if (window.x < 0)
            {
                window.x = (screenW - window.width) * 0.5f;
                window.y = Mathf.Max(8, (screenH - window.height) * 0.4f);
            }
            // Keeps the window on screen after drags or tab width changes; the Max with 0 avoids
            // an inverted range, so a window larger than the screen is pinned to the top left.
            window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, screenW - window.width));
            window.y = Mathf.Clamp(window.y, 0, Mathf.Max(0, screenH - window.height));
            // GUIStyle.none gives no built-in frame, so Draw paints the sheet itself; the returned
            // rect carries any drag.
            window = GUI.Window(WindowId, window, Draw, GUIContent.none, GUIStyle.none);
            // The load panel hangs off the right edge of the main sheet,
            // or off the left if there's no room.
            if (Open && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && LoadData.Rows.Count > 0 && !LoadData.OnScreen)
            {
                // Starts 12 px past the sheet's right edge (window.xMax minus Pad) and reserves
                // 720 px for the panel.
                float panelX = window.xMax - Pad + 12;
                if (panelX + 720 > screenW - 8)
                {
                    // Flips to the left of the sheet, but never closer than 8 px to the screen
                    // edge: with screenW 1440, window.x 490 and width 460, the right side needs
                    // 1662 px, so the panel goes to max(8, -222) = 8 and overlaps the sheet.
                    panelX = Mathf.Max(8, window.x + Pad - 12 - 720);
                }
                LoadPanel.DrawBig(screenW, panelX, window.y + Pad);
            }
            // Restores colour and matrix so other OnGUI code is neither scaled nor faded.
            GUI.color = oldColor;
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Ids of room cards whose member list is expanded; entries are added and removed by the
        /// toggle in DrawRoomCard.
        /// </summary>
        private readonly HashSet<string> Expanded = new HashSet<string>();

        /// <summary>
        /// Window callback; rects here are relative to the window, so the sheet starts Pad pixels
        /// in.
        /// </summary>
        private void Draw(int id)
        {
            // Paint our own sheet
            var sheet = new Rect(Pad, Pad, window.width - 2 * Pad, window.height - 2 * Pad);
            Gfx.Shadow(sheet, 22, 1.4f);
            // The rim fill plus a fill inset by 1 px with a smaller corner radius leaves a 1 px
            // border.
            Gfx.Fill(sheet, Gfx.Rim, 22);
            Gfx.Fill(new Rect(sheet.x + 1, sheet.y + 1, sheet.width - 2, sheet.height - 2), Gfx.Sheet, 21);

            // Nav bar: title left, Done right - the iOS sheet shape
            GUI.Label(new Rect(sheet.x + Pad, sheet.y + 12, 280, 40), L.T("title"), Large);
            // Clearing Open here stops drawing from the next OnGUI on.
            if (TextButton(new Rect(sheet.xMax - 96, sheet.y + 12, 80, 40), L.T("done")))
            {
                Open = false;
            }

            string[] tabs = { L.T("tabSettings"), L.T("tabHost"), L.T("tabLobby") };
            // The result is read as 0 for no click this frame and otherwise the picked index plus
            // one.
            int picked = SegmentedN(new Rect(
                sheet.x + 16, sheet.y + TitleBar - 4, sheet.width - 32, 32), "tab", tabs, tab);
            if (picked != 0 && (picked - 1) != tab)
            {
                tab = picked - 1;
                // A tab change scrolls back to the top, drops text focus and runs TabOpened just
                // once.
                scroll = Vector2.zero;
                Ios.DropFocus();
                TabOpened();
            }

            // 102 px covers the title and tab strip; the scroll area starts below them.
            float headHeight = 102f;
            var clip = new Rect(sheet.x, sheet.y + headHeight, sheet.width, sheet.height - headHeight - 8);
            // A hairline under the header appears only once the content has scrolled more than 2
            // px.
            if (scroll.y > 2)
            {
                Gfx.Flat(new Rect(sheet.x, clip.y - 1, sheet.width, 1), Gfx.Hair);
            }
            // The view rect uses last frame's contentHeight, and the none styles mean no visible
            // scrollbars are drawn.
            scroll = GUI.BeginScrollView(clip, scroll,
                new Rect(0, 0, clip.width, contentHeight), false, false,
                GUIStyle.none, GUIStyle.none);
            // The page reports how tall it drew, plus 12 px of slack, which sizes the window and
            // view on the next frame.
            contentHeight = DrawContent(clip.width) + 12;
            GUI.EndScrollView();
            // Only the top 82 px (title and tabs) drags the window; the 10000 width simply spans
            // any sheet width.
            GUI.DragWindow(new Rect(0, 0, 10000, 82));
        }

        /// <summary>
        /// Any tab value other than 1 or 2 falls back to the settings page.
        /// </summary>
        private float DrawContent(float width)
        {
            switch (tab)
            {
                case 1: return DrawHost(width);
                case 2: return DrawLobby(width);
                default: return DrawSettings(width);
            }
        }

        /// <summary>
        /// Each switch reads its config entry and writes back only when the returned value differs,
        /// so config is not rewritten every frame.
        /// </summary>
        private float DrawSettings(float width)
        {
            const float x = 16, h = 46;
            float w = width - 2 * x;
            float y = 2;
            y = DrawLanguage(x, y, w);
            float[] rowH = { h };

            y = DrawRoom(x, y, w);
            y = DrawLate(x, y, w);

            y = Header(x, y, w, L.T("secLoad"));
            var load = Group(x, y, w, rowH);
            bool showLoad = Switch(load, "load", L.T("loadPanel"), Plugin.ShowLoadPanel.Value);
            if (showLoad != Plugin.ShowLoadPanel.Value)
            {
                Plugin.ShowLoadPanel.Value = showLoad;
            }

            y = Footer(x, load.yMax, w, L.T("loadPanelNote"));

            y = Header(x, y, w, L.T("secOptions"));
            float[] ruleH = { h, h, h, h, h };
            // On-screen order follows the RowAt index, not call order: 0 HUD, 1 yield, 2 verbose,
            // 3 prefix, 4 sounds.
            var rules = Group(x, y, w, ruleH);
            bool joinSounds = Switch(RowAt(rules, 4, ruleH), "sounds", L.T("sounds"), Plugin.JoinSounds.Value);
            if (joinSounds != Plugin.JoinSounds.Value)
            {
                Plugin.JoinSounds.Value = joinSounds;
            }
            bool prefix = Switch(RowAt(rules, 3, ruleH), "prefix", L.T("prefixRoom"), Plugin.PrefixRoomName.Value);
            if (prefix != Plugin.PrefixRoomName.Value)
            {
                Plugin.PrefixRoomName.Value = prefix;
            }
            bool hud = Switch(RowAt(rules, 0, ruleH), "hud", L.T("hud"), Plugin.ShowHud.Value);
            if (hud != Plugin.ShowHud.Value)
            {
                Plugin.ShowHud.Value = hud;
            }
            bool yield = Switch(RowAt(rules, 1, ruleH), "yield", L.T("yield"), Plugin.YieldToOtherMods.Value);
            if (yield != Plugin.YieldToOtherMods.Value)
            {
                Plugin.YieldToOtherMods.Value = yield;
            }
            bool verbose = Switch(RowAt(rules, 2, ruleH), "verbose", L.T("verbose"), Plugin.Verbose.Value);
            if (verbose != Plugin.Verbose.Value)
            {
                Plugin.Verbose.Value = verbose;
            }
            // A non-null value names another mod that was found; the footer also shows the prefix
            // currently in use.
            string other = Compat.Other;
            y = Footer(x, rules.yMax, w,
                (other != null ? L.F("otherFound", other) : L.T("otherNone"))
                + "  " + L.F("prefixNote", RoomPrefix.Current));

            y = Header(x, y, w, L.T("secCompat"));
            float[] protectRows = { h, h };
            var protect = Group(x, y, w, protectRows);
            bool guard = Switch(RowAt(protect, 0, protectRows), "protect", L.T("protect"), Plugin.ProtectContent.Value);
            if (guard != Plugin.ProtectContent.Value)
            {
                Plugin.ProtectContent.Value = guard;
            }
            bool tolerate = Switch(RowAt(protect, 1, protectRows), "tolerate", L.T("tolerate"), Plugin.TolerateMissingContent.Value);
            if (tolerate != Plugin.TolerateMissingContent.Value)
            {
                Plugin.TolerateMissingContent.Value = tolerate;
            }
            return Footer(x, protect.yMax, w, L.T("protectNote"));
        }

        private float DrawLate(float x, float y, float w)
        {
            // Allow(on/off) + Settle(slider)
            float h = 46;
            // True outside a room or on the master client; it only picks which footer note is
            // shown, and the controls stay editable either way.
            bool master = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            y = Header(x, y, w, L.T("secLate"));
            float[] rows = { h, 66 };
            var group = Group(x, y, w, rows);
            bool allow = Switch(RowAt(group, 0, rows), "allow", L.T("allow"), Plugin.AllowLateJoin.Value);
            if (allow != Plugin.AllowLateJoin.Value)
            {
                Plugin.AllowLateJoin.Value = allow;
            }
            float cur = Plugin.SettleSeconds.Value;
            // Range 0 to 15 s with a 0.5 step, labelled with one decimal such as "2.5 s";
            // Approximately keeps float noise from triggering a write.
            float settle = Slider(RowAt(group, 1, rows), L.T("settle"), cur, 0f, 15f, 0.5f,
                cur.ToString("0.0") + " s");
            if (!Mathf.Approximately(settle, cur))
            {
                Plugin.SettleSeconds.Value = settle;
            }
            return Footer(x, group.yMax, w, (master ? L.T("allowNote") : L.T("clientNote")) + "  " + L.F("hotkey", Plugin.ToggleKey.Value));
        }

        // The current photon room.
        private float DrawRoom(float x, float y, float w)
        {
            // Not in a room gives a single message row; otherwise five rows of room facts.
            const float h = 46;
            y = Header(x, y, w, L.T("secRoom"));
            var r = PhotonNetwork.CurrentRoom;
            if (!PhotonNetwork.InRoom || r == null)
            {
                var empty = Group(x, y, w, new[] { h });
                Label(empty, L.T("notInRoom"));
                return empty.yMax;
            }
            bool master = PhotonNetwork.IsMasterClient;
            float[] rows = { h, h, h, h, h };
            var g = Group(x, y, w, rows);

            Label(RowAt(g, 0, rows), L.T("roomName"));
            Right(RowAt(g, 0, rows), Hud.RoomName(r), Gfx.Sub);

            // The host's own status is appended only on the master client, only when non-empty and
            // not "open", and is looked up as the key "s_" plus the status.
            string state = L.T(r.IsOpen ? "open" : "closed");
            if (master && Host.Instance != null && Host.Instance.Status.Length > 0
                && Host.Instance.Status != "open")
            {
                state += " · " + L.T("s_" + Host.Instance.Status);
            }
            Label(RowAt(g, 1, rows), L.T("roomState"));
            Right(RowAt(g, 1, rows), state, r.IsOpen ? Gfx.Green : Gfx.Red);

            // Public or private is read from GameManager.connectRandom; a missing GameManager
            // counts as private.
            bool pub = GameManager.instance != null && GameManager.instance.connectRandom;
            Label(RowAt(g, 2, rows), L.T("roomKind"));
            Right(RowAt(g, 2, rows), L.T(pub ? "publicRoom" : "privateRoom"), Gfx.Sub);

            Label(RowAt(g, 3, rows), L.T("roleLabel"));
            Right(RowAt(g, 3, rows), L.T(master ? "roleHost" : "roleClient"), Gfx.Sub);

            Label(RowAt(g, 4, rows), L.F("players", r.PlayerCount, r.MaxPlayers));
            return g.yMax;
        }

        // Tab-specific work that should happen once on switch, not each frame
        private void TabOpened()
        {
            // Tab 1 reloads saves, tab 2 notifies the lobby, and the settings tab needs nothing.
            if (tab == 1)
            {
                Saves.Refresh();
            }
            else if (tab == 2)
            {
                Lobby.Opened();
            }
        }

        // iOS Settings look: system background, inset grouped cards
        private float DrawHost(float width)
        {
            const float x = 16, h = 46;
            float w = width - 2 * x;
            float y = 2;

            // When hosting is unavailable the create button is disabled and a hint line is added
            // below it.
            bool canHost = HostFlow.Available;
            var host = new Rect(x, y, w, 46);
            // Creates with the stored visibility, name, player limit and chosen save (null for
            // fresh), then closes the sheet.
            if (Capsule(host, L.T("createRoom"), Gfx.Blue, canHost))
            {
                Ios.DropFocus();
                HostFlow.Create(Plugin.HostPublic.Value, Plugin.HostRoomName.Value,
                    Plugin.HostMaxPlayers.Value, chosen);
                Open = false;
            }
            y = host.yMax + 6;
            if (!canHost)
            {
                GUI.Label(new Rect(x + 4, y, w - 8, 36), L.T("needMenu"), SmallWrap);
                y += 40;
            }

            y = Header(x, y, w, L.T("secNewRoom"));
            float[] roomRows = { h, h, h, h, 66 };
            var room = Group(x, y, w, roomRows);

            var vis = RowAt(room, 0, roomRows);
            Label(vis, L.T("roomVisibility"));
            var visRect = new Rect(vis.xMax - 16 - 190, vis.y + 8, 190, 30);
            int picked = Segmented(visRect, "vis", L.T("publicRoom"), L.T("privateRoom"),
                Plugin.HostPublic.Value);
            // 0 means no click; 1 is the first segment (public), and any other value sets private.
            if (picked != 0)
            {
                Plugin.HostPublic.Value = picked == 1;
            }

            // Private rooms grey out the name and prefix rows; enabled is reset after the prefix
            // field so the slider and everything below stay active.
            GUI.enabled = Plugin.HostPublic.Value;
            var nameRow = RowAt(room, 1, roomRows);
            Label(nameRow, L.T("roomName"));
            string name = Field(new Rect(nameRow.xMax - 16 - 236, nameRow.y + 7, 236, 32),
                "name", Plugin.HostRoomName.Value, 60, L.T("roomNameHint"));
            if (name != Plugin.HostRoomName.Value)
            {
                Plugin.HostRoomName.Value = name;
            }

            bool prefix = Switch(RowAt(room, 2, roomRows), "hostprefix", L.T("prefixOn"), Plugin.PrefixRoomName.Value);
            if (prefix != Plugin.PrefixRoomName.Value)
            {
                Plugin.PrefixRoomName.Value = prefix;
            }

            var prefixRow = RowAt(room, 3, roomRows);
            Label(prefixRow, L.T("prefixLabel"));
            // The placeholder shows the default prefix from L.RoomPrefix.
            string tag = Field(new Rect(prefixRow.xMax - 16 - 236, prefixRow.y + 7, 236, 32),
                "prefix", Plugin.RoomPrefixText.Value, 24, L.F("prefixDefault", L.RoomPrefix));
            if (tag != Plugin.RoomPrefixText.Value)
            {
                Plugin.RoomPrefixText.Value = tag;
            }
            GUI.enabled = true;

            int max = Plugin.HostMaxPlayers.Value;
            // Runs 1 to 20 in steps of 1; the float is rounded back and stored only when the
            // integer changes.
            float limit = Slider(RowAt(room, 4, roomRows), L.T("maxPlayers"), max, 1, 20, 1, max.ToString());
            if (Mathf.RoundToInt(limit) != max)
            {
                Plugin.HostMaxPlayers.Value = Mathf.RoundToInt(limit);
            }
            y = Footer(x, room.yMax, w, L.T("hostNote"));

            y = DrawSaves(x, y, w);

            string region = HostFlow.Region;
            // Drawn 6 px up to sit close to the saves footer; an empty region reads as automatic.
            y = Footer(x, y - 6, w, L.F("serverNow", region.Length == 0 ? L.T("serverAuto") : region)
                + "  " + L.T("serverNote"));
            return y + 14;
        }

        /// <summary>
        /// Returns the shaped display name for a language code, or the code itself when no shipped
        /// language matches.
        /// </summary>
        private static string NameOf(string code)
        {
            foreach (var lang in L.Languages)
            {
                if (lang.Code == code)
                {
                    return Rtl.Shape(lang.Name);
                }
            }
            return code;
        }

        // One collapsible row like iOS "Language", expanding into every
        // language the mod ships.
        private float DrawLanguage(float x, float y, float w)
        {
            string current = Plugin.Language.Value;
            // Open: one header row, an auto row and one per language, so 5 languages give 7 rows;
            // the header is 46 px and the rest 40.
            int rows = languageOpen ? 2 + L.Languages.Length : 1;
            float[] heights = new float[rows];
            for (int i = 0; i < rows; i++)
            {
                heights[i] = i == 0 ? 46 : 40f;
            }
            var group = Group(x, y, w, heights);
            var row = RowAt(group, 0, heights);
            Label(row, L.T("language"));
            // In auto mode the row also names the language currently detected through L.Code.
            string shown = current == "auto"
                ? L.T("langAuto") + "  ·  " + NameOf(L.Code)
                : NameOf(current);
            Right(row, shown + (languageOpen ? "   v" : "   >"), Gfx.Sub);
            if (Clicked(row))
            {
                languageOpen = !languageOpen;
            }
            // Draw the rows counted above; a header click shows or hides the list from the next pass.
            if (rows > 1)
            {
                PickLanguage(RowAt(group, 1, heights), "auto", L.T("langAuto"), current);
                for (int i = 0; i < L.Languages.Length; i++)
                {
                    PickLanguage(RowAt(group, i + 2, heights), L.Languages[i].Code,
                        NameOf(L.Languages[i].Code), current);
                }
            }
            return group.yMax;
        }

        /// <summary>
        /// Clicking the active entry does nothing; any other entry stores its code and collapses
        /// the list.
        /// </summary>
        private void PickLanguage(Rect row, string code, string name, string current)
        {
            bool on = current == code;
            Highlight(row, on);
            GUI.Label(new Rect(row.x + Pad, row.y, row.width - 70, row.height), name, Body);
            if (on)
            {
                Gfx.Dot(new Rect(row.xMax - 36, row.y + row.height * 0.5f - 6, 12, 12), Gfx.Blue);
            }
            if (!on && Clicked(row))
            {
                Plugin.Language.Value = code;
                languageOpen = false;
            }
        }

        private float DrawLobby(float width)
        {
            const float x = 16;
            float w = width - 2 * x;
            float y = 2;
            // The hint is shown when joining isn't available here; rooms are still listed, but
            // their join buttons stay disabled.
            if (!HostFlow.Available)
            {
                GUI.Label(new Rect(x + 4, y, w - 8, 22), L.T("joinInMenu"), Small);
                y += 28;
            }
            y = DrawServers(x, y, w);
            return DrawRooms(x, y, w) + 12;
        }

        /// <summary>
        /// A lookup that comes back equal to its key is treated as missing, so an untranslated
        /// region code is shown upper-cased.
        /// </summary>
        private static string RegionName(string code)
        {
            string key = "region_" + code;
            string text = L.T(key);
            return text != key ? text : code.ToUpperInvariant();
        }

        /// <summary>
        /// Under 50 ms green, 50 to 99 yellow, 100 to 999 orange, above 999 red; 75 ms is yellow.
        /// </summary>
        private static Color PingColor(int ping)
        {
            if (ping > 999)
            {
                return Gfx.Red;
            }
            return ping < 50 ? Gfx.Green : ping < 100 ? Gfx.Yellow : Gfx.Orange;
        }

        // Where the room is created, and how to find one. Auto lets Photon
        // pick by itself on every connect; a region pins it.
        private float DrawServers(float x, float y, float w)
        {
            y = Header(x, y, w, L.T("secServers"));
            var list = Lobby.Regions;
            // One auto row, one per region and a taller 56 px button row last, so three regions
            // give five rows.
            float[] rows = new float[1 + list.Count + 1];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = i == rows.Length - 1 ? 56f : 40f;
            }
            var group = Group(x, y, w, rows);
            // An empty selection means automatic.
            string on = Lobby.Selected;

            var auto = RowAt(group, 0, rows);
            // A ping of -1 hides the ping column, and the empty code selects automatic.
            DrawServerRow(auto, L.T("serverAuto"), -1, on.Length == 0, "");
            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                DrawServerRow(RowAt(group, i + 1, rows), RegionName(r.Code), r.Ping,
                    on == r.Code, r.Code);
            }

            var btns = RowAt(group, rows.Length - 1, rows);
            // Both buttons are enabled only while the lobby is idle.
            bool ready = Lobby.Working == Lobby.Job.Idle;
            if (Capsule(new Rect(btns.x + 16, btns.y + 12, 130, 32),
                L.T(Lobby.Working == Lobby.Job.Pinging ? "pinging" : "testPing"), Gfx.Blue, ready))
            {
                Lobby.Ping();
            }
            // Progress counts appear only while a scan of all servers is running.
            string scanLabel = Lobby.Working == Lobby.Job.Scanning && Lobby.AllServers
                ? L.F("scanning", Lobby.ScanDone, Lobby.ScanTotal) : L.T("scanAll");
            if (Capsule(new Rect(btns.x + 156, btns.y + 12, 200, 32), scanLabel, Gfx.Blue, ready))
            {
                Lobby.ScanAll();
            }
            string note = list.Count == 0 ? L.T("pingHint") : L.T("pingDone");
            GUI.Label(new Rect(btns.x + 372, btns.y + 12, btns.width - 388, 32), note, Small);
            return group.yMax + 8;
        }

        private void DrawServerRow(Rect row, string name, int ping, bool on, string code)
        {
            Highlight(row, on);
            Radio(new Rect(row.x, row.y - 8, row.width, row.height + 16), on);
            GUI.Label(new Rect(row.x + 48, row.y, row.width * 0.5f, row.height), name, Body);
            if (ping >= 0)
            {
                var pingRect = new Rect(row.xMax - 16 - 120, row.y, 120, row.height);
                // Values above 999, including int.MaxValue, are shown as ">999 ms".
                string shown = ping > 999 || ping == int.MaxValue ? ">999 ms" : ping + " ms";
                LoadPanel.Tinted(pingRect, shown, Value, PingColor(ping));
            }
            // Clicking the already selected row does nothing; otherwise its code, empty for auto,
            // is passed to PickRegion.
            if (!on && Clicked(row))
            {
                Lobby.PickRegion(code);
            }
        }

        private float DrawRooms(float x, float y, float w)
        {
            y = Header(x, y, w, L.F("secRooms", Lobby.Rooms.Count));
            var head = new Rect(x, y, w, 40);
            bool idle = Lobby.Working == Lobby.Job.Idle;
            // Priority: a running scan (progress when more than one server, otherwise busy), then
            // the error key, then whole seconds since RoomsAt; fetched at 100 and now 137.6 reads
            // 37.
            string status = Lobby.Working == Lobby.Job.Scanning ? Lobby.ScanTotal > 1
                ? L.F("scanning", Lobby.ScanDone, Lobby.ScanTotal) : L.T("lobbyBusy")
                : Lobby.Error.Length > 0 ? L.T(Lobby.Error)
                : L.F("lobbyAgo", Mathf.Max(0, Mathf.FloorToInt(Time.unscaledTime - Lobby.RoomsAt)));
            // A negative RoomsAt with no error and no job leaves the status blank.
            if (Lobby.RoomsAt < 0 && idle && Lobby.Error.Length == 0)
            {
                status = "";
            }
            GUI.Label(new Rect(head.x + 4, head.y, head.width - 150, head.height), status, Small);
            // Refresh repeats the last scope: all servers if that was the last scan, otherwise the
            // selected one.
            if (Capsule(new Rect(head.xMax - 130, head.y + 4, 130, 32), L.T("refresh"), Gfx.Blue, idle))
            {
                if (Lobby.AllServers)
                {
                    Lobby.ScanAll();
                }
                else
                {
                    Lobby.ScanSelected();
                }
            }
            y = head.yMax + 4;

            // The empty card shows only when idle, so a scan in progress with no rooms shows
            // nothing below the header.
            if (Lobby.Rooms.Count == 0 && idle)
            {
                var empty = Group(x, y, w, new[] { 56f });
                GUI.Label(new Rect(empty.x + 16, empty.y + 8, empty.width - 32, 40),
                    L.T("noRooms"), SmallWrap);
                return empty.yMax;
            }
            foreach (var room in Lobby.Rooms)
            {
                y = DrawRoomCard(x, y, w, room) + 10;
            }
            return y;
        }

        /// <summary>
        /// Text width plus 20 px, used here to right-align the state badge before the join button.
        /// </summary>
        private static float BadgeWidth(string text)
        {
            return CenterSmall.CalcSize(new GUIContent(text)).x + 20;
        }

        // "[Tag] Name" -> ("[Tag]", " Name").
        private static void SplitPrefix(string name, out string prefix, out string rest)
        {
            // Splits only when the name starts with '[' and ']' sits within the first 32
            // characters: "[EU] Fun" gives "[EU]" and " Fun"; anything else keeps the whole name
            // as rest.
            int end = name.StartsWith("[") ? name.IndexOf(']') : -1;
            if (end > 0 && end < 32)
            {
                prefix = name.Substring(0, end + 1);
                rest = name.Substring(end + 1);
                return;
            }
            prefix = "";
            rest = name;
        }

        // "EU 15 ms", or the region name if nobody has probed it yet.
        private static string RegionLine(LobbyRoom room)
        {
            // A room without a region is labelled automatic; a negative ping means the region
            // hasn't been measured, and then only the name is shown.
            string r = room.Region.Length > 0 ? RegionName(room.Region) : L.T("serverAuto");
            int ms = Lobby.PingOf(room.Region);
            return ms < 0 ? r : r + " " + (ms > 999 ? ">999" : ms.ToString()) + " ms";
        }

        /// <summary>
        /// The "level", "shop" and "arena" stages have their own text; any other stage falls back
        /// to the lobby text with the level number.
        /// </summary>
        private static string StageText(RoomMeta meta)
        {
            switch (meta.Stage)
            {
                case "level":
                    return L.F("levelNo", meta.LevelNo)
                        + (meta.LevelTitle.Length > 0 ? "  ·  " + meta.LevelTitle : "");
                case "shop":
                    return L.T("stageShop") + "  ·  " + L.F("levelNo", meta.LevelNo);
                case "arena":
                    return L.T("stageArena");
                default:
                    return L.T("stageLobby") + "  ·  " + L.F("levelNo", meta.LevelNo);
            }
        }

        private float DrawRoomCard(float x, float y, float w, LobbyRoom room)
        {
            if (chipName == null)
            {
                chipName = Ios.Make(13, FontStyle.Bold, Gfx.Text, TextAnchor.MiddleLeft);
            }

            var meta = room.Meta;
            float inner = w - 32;
            // A card expands only when its metadata lists members and its id is in Expanded, so a
            // stored id with no members stays collapsed.
            bool open = meta != null && meta.Members.Count > 0 && Expanded.Contains(room.Id);
            // Without metadata a card is TitleBar (62) tall; with it, 112 plus 28 per member and 4
            // more when expanded, so three expanded members give 200.
            float cardH = meta == null
                ? TitleBar : 112 + (open ? meta.Members.Count * 28 + 4 : 0);
            var card = new Rect(x, y, w, cardH);
            Gfx.Fill(card, Gfx.Cell, 16);

            // Split a leading [tag] off the name and tint it.
            string prefix = "";
            string title = room.Name;
            if (meta != null)
            {
                SplitPrefix(room.Name, out prefix, out title);
            }

            float nameX = card.x + 16;
            if (prefix.Length > 0)
            {
                LoadPanel.Tinted(new Rect(nameX, card.y + 10, 300, TitleBar - 34), prefix, Head, Gfx.Blue);
                // The title starts right where the tinted prefix ends, measured in the same style.
                nameX += Head.CalcSize(new GUIContent(prefix)).x;
            }
            // 270 px on the right are left for the player count, state badge and join button.
            GUI.Label(new Rect(nameX, card.y + 10, card.xMax - nameX - 270, TitleBar - 34), title, Head);
            var joinRect = new Rect(card.xMax - 96 - 16, card.y + 10, 96, 32);
            // Join needs the room to be joinable and HostFlow.Available to be true; it closes the
            // sheet.
            if (Capsule(joinRect, L.T("join"), Gfx.Blue, room.Joinable && HostFlow.Available))
            {
                Lobby.Join(room);
                Open = false;
            }
            // Full only when Max is positive and players have reached it; any other non-joinable
            // room reads closed.
            string state = room.Joinable ? L.T("open")
                : room.Max > 0 && room.Players >= room.Max ? L.T("full") : L.T("closed");
            Color stateColor = room.Joinable ? Gfx.Green : Gfx.Red;
            float badgeRight = joinRect.x - 10;
            Badge(badgeRight - BadgeWidth(state), card.y + 17, state, stateColor);
            LoadPanel.Tinted(new Rect(badgeRight - BadgeWidth(state) - 70, card.y + 10, 62, TitleBar - 34),
                room.Players + "/" + room.Max, Value, Gfx.Text);

            if (meta == null)
            {
                // Not a room the mod made - say what little Photon tells us
                GUI.Label(new Rect(card.x + 16, card.y + 38, inner, 20),
                    RegionLine(room) + "  ·  " + L.T("noModRoom"), Small);
                return card.yMax;
            }

            var details = new List<string>();
            details.Add(RegionLine(room));
            details.Add(StageText(meta));
            // Age in the unit of RoomMeta.Now, clamped at 0 and shown as age/60 and age%60, so 185
            // gives 3 and 5.
            long age = meta.Start > 0 ? Math.Max(0, RoomMeta.Now - meta.Start) : 0;
            if (meta.Start > 0)
            {
                details.Add(L.F("roomAge", age / 60, age % 60));
            }
            if (meta.Save.Length > 0)
            {
                details.Add(L.F("saveLabel", meta.Save));
            }
            string line = string.Join("  ·  ", details.ToArray());
            // The version badge follows the detail text, but never past inner minus 120 even when
            // the text is longer.
            float lineW = Mathf.Min(Small.CalcSize(new GUIContent(line)).x + 10, inner - 120);
            GUI.Label(new Rect(card.x + 16, card.y + 42, inner - 120, 22), line, Small);
            Badge(card.x + 16 + lineW, card.y + 44, LoadData.VersionLabel(meta.Version), LoadData.VersionColor(meta.Version));

            float mly = card.y + 76;
            if (meta.Members.Count > 0)
            {
                var row = new Rect(card.x + 16, mly, 190, 26f);
                string label = (open ? "-  " : "+  ") + L.F("players", room.Players, room.Max);
                if (Capsule(row, label, Gfx.Thumb))
                {
                    // Remove returns false when the id was absent, in which case it is added, so
                    // one click toggles.
                    if (!Expanded.Remove(room.Id))
                    {
                        Expanded.Add(room.Id);
                    }
                }
                mly += 32;
            }
            if (open)
            {
                foreach (var m in meta.Members)
                {
                    float cx = card.x + 28;
                    LoadPanel.Tinted(new Rect(cx, mly, 240, 24), m.Name, chipName, m.Pink ? Gfx.Pink : Gfx.Text);
                    cx += Mathf.Min(chipName.CalcSize(new GUIContent(m.Name)).x, 240) + 8;
                    if (m.Host)
                    {
                        // Badge returns its width, which advances the cursor; the version badge
                        // comes last, so its width is not added.
                        cx += Badge(cx, mly + 3, L.T("tagHost"), Gfx.Orange);
                    }
                    if (m.Author)
                    {
                        cx += Badge(cx, mly + 3, Author.Tag, Gfx.Yellow);
                    }
                    if (m.Version.Length > 0)
                    {
                        Badge(cx, mly + 3, LoadData.VersionLabel(m.Version), LoadData.VersionColor(m.Version));
                    }
                    else
                    {
                        Badge(cx, mly + 3, L.T("noMod"), Gfx.Sub);
                    }
                    mly += 28;
                }
            }

            return card.yMax;
        }

        // Which save a new room starts from.
        private float DrawSaves(float x, float y, float w)
        {
            y = Header(x, y, w, L.T("secSave"));
            var list = Saves.All;
            // Row 0 is always "Start fresh"; the rest follow iOS: name on top,
            // level / date underneath, then the players.
            float[] rows = new float[1 + list.Count];
            rows[0] = 58;
            for (int i = 0; i < list.Count; i++)
            {
                // Readable saves are 96 px tall; unreadable ones use the shorter TitleBar height.
                rows[i + 1] = list[i].Valid ? 96f : TitleBar;
            }
            var group = Group(x, y, w, rows);

            DrawNewSaveRow(RowAt(group, 0, rows));
            for (int i = 0; i < list.Count; i++)
            {
                DrawSaveRow(RowAt(group, i + 1, rows), list[i]);
            }

            // Loading takes priority over the no-saves text, which takes priority over the normal
            // note.
            string foot = Saves.Loading ? L.T("loadingSaves")
                : list.Count == 0 ? L.T("noSaves") : L.T("saveNote");
            return Footer(x, group.yMax, w, foot);
        }

        // The radio dot iOS Settings uses next to a pickable row
        private static void Radio(Rect row, bool on)
        {
            // A 20 px dot 16 px in from the row edge and centred vertically: selected is blue with
            // an 8 px white centre, unselected is a 2 px track ring around a cell-coloured fill.
            var dot = new Rect(row.x + 16, row.y + row.height * 0.5f - 10, Pad, Pad);
            Gfx.Dot(dot, on ? Gfx.Blue : Gfx.Track);
            if (on)
            {
                Gfx.Dot(new Rect(dot.x + 6, dot.y + 6, 8, 8), Color.white);
            }
            else
            {
                Gfx.Dot(new Rect(dot.x + 2, dot.y + 2, 16, 16), Gfx.Cell);
            }
        }

        private static void Highlight(Rect row, bool on)
        {
            if (on)
            {
                // A 14 percent blue wash inset 4 px at the sides and 3 px top and bottom.
                Gfx.Fill(new Rect(row.x + 4, row.y + 3, row.width - 8, row.height - 6),
                    new Color(Gfx.Blue.r, Gfx.Blue.g, Gfx.Blue.b, 0.14f), 12);
            }
        }

        // Save rows are taller than normal rows, so each manages its own size.
        private void DrawNewSaveRow(Rect row)
        {
            bool on = chosen == null;
            Highlight(row, on);
            Radio(row, on);
            GUI.Label(new Rect(row.x + Pad * 2.4f, row.y + 9, row.width - 64, 22), L.T("newSave"), BodyBold);
            GUI.Label(new Rect(row.x + Pad * 2.4f, row.y + 31, row.width - 64, 18), L.T("newSaveSub"), Small);
            if (Clicked(row))
            {
                // Choosing fresh also cancels any rename in progress.
                chosen = null;
                renaming = null;
                Ios.DropFocus();
            }
        }

        private void DrawSaveRow(Rect row, SaveInfo info)
        {
            bool on = chosen == info;
            Highlight(row, on);
            Radio(row, on);
            float tx = row.x + Pad * 2.4f;
            float right = row.xMax - 16;

            // An unreadable save shows its folder and a corrupt marker but can still be clicked
            // and chosen.
            if (!info.Valid)
            {
                LoadPanel.Tinted(new Rect(tx, row.y + 8, right - tx, 22), info.Folder, BodyBold, Gfx.Sub);
                LoadPanel.Tinted(new Rect(tx, row.y + 32, right - tx, 18), L.T("corrupt"), Small, Gfx.Red);
            }
            else
            {
                DrawSaveTitle(row, info, tx, right);
                // Level chip on its own second line, like iOS subtitle style
                float tx2 = tx;
                // Level 1 green, shading to red as the level climbs
                Color levelColor = Color.Lerp(Gfx.Green, Gfx.Red, Mathf.Clamp01((info.LevelNo - 1) / 25f));
                // Colour runs from green at level 1 to red at level 26 or above; level 13 is
                // 12/25, 48 percent of the way.
                tx2 += Badge(tx2, row.y + 40, L.F("levelNo", info.LevelNo), levelColor);
                string sub = info.Moon.Length > 0 ? info.Moon : "";
                if (info.Date.Length > 0)
                {
                    sub += (sub.Length > 0 ? "  ·  " : "") + info.Date;
                }
                GUI.Label(new Rect(tx2, row.y + 38, right - tx2, 22), sub, Small);
                DrawPlayers(new Rect(tx, row.y + 64, right - tx, 20), info);
            }
            if (Clicked(row))
            {
                chosen = info;
                Ios.DropFocus();
            }
        }

        // Until you name it, say what it is.
        private void DrawSaveTitle(Rect row, SaveInfo info, float tx, float right)
        {
            // While renaming, OK is enabled only for non-blank text; OK and Cancel both end the
            // rename.
            if (renaming == info)
            {
                var field = new Rect(tx, row.y + 8, right - tx - 124, 28);
                renameText = Ios.Field(field, "rename", renameText, 60, L.T("renameHint"));
                if (Capsule(new Rect(right - 118, row.y + 9, 56, 26), L.T("ok"), Gfx.Blue,
                    !string.IsNullOrWhiteSpace(renameText)))
                {
                    Saves.Rename(info, renameText);
                    renaming = null;
                    Ios.DropFocus();
                }
                if (Capsule(new Rect(right - 56, row.y + 9, 56, 26), L.T("cancel"), Gfx.Thumb))
                {
                    renaming = null;
                    Ios.DropFocus();
                }
                return;
            }

            // Only a renamed save with a non-empty title shows it; otherwise a faint "unnamed"
            // label.
            string title = info.Renamed && info.Title.Length > 0 ? info.Title : L.T("unnamed");
            LoadPanel.Tinted(new Rect(tx, row.y + 9, right - tx - 84, 24),
                title, BodyBold, info.Renamed ? Gfx.Text : Gfx.Faint);
            if (Capsule(new Rect(right - 76, row.y + 9, 76, 26), L.T("rename"), Gfx.Thumb))
            {
                renaming = info;
                // Editing starts from the current title if renamed, otherwise from an empty
                // buffer.
                renameText = info.Renamed ? info.Title : "";
            }
        }

        // Host's player first in red, then the rest.
        private GUIStyle hostName;
        /// <summary>
        /// The host name goes first in bold red; other names follow 10 px apart, and when the next
        /// one would pass the right edge an ellipsis is drawn and the rest are skipped.
        /// </summary>
        private void DrawPlayers(Rect area, SaveInfo info)
        {
            if (hostName == null)
            {
                hostName = Ios.Make(12, FontStyle.Bold, Gfx.Red, TextAnchor.MiddleLeft);
            }
            float cx = area.x;
            if (info.HostName.Length > 0)
            {
                GUI.Label(new Rect(cx, area.y, area.width, area.height), info.HostName, hostName);
                cx += hostName.CalcSize(new GUIContent(info.HostName)).x + 8;
            }
            foreach (var name in info.Others)
            {
                float w = Small.CalcSize(new GUIContent(name)).x;
                if (cx + w > area.xMax)
                {
                    GUI.Label(new Rect(cx, area.y, Pad, area.height), "…", Small);
                    break;
                }
                GUI.Label(new Rect(cx, area.y, w + 4, area.height), name, Small);
                cx += w + 10;
            }
        }

        /// <summary>
        /// Shared empty exception list for DisableControlsExcept, so every control is locked.
        /// </summary>
        private static readonly List<InputKey> NoKeys = new List<InputKey>();
    }
}
