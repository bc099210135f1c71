/*
 * Builds the menu's pixel-art IMGUI look from embedded image and font assets. Init loads every
 * texture and font through LoadAsset/LoadFont, which both read bytes from a manifest resource
 * first and then from an Assets folder beside the DLL. BuildSkin then copies Unity's active GUI
 * skin and derives every public GUIStyle from it. If anything throws, Fallback fills whatever is
 * still null with plain styles. The drawing helpers (Switch, Slider, DrawDot) read those shared
 * styles and textures, so Init must have run before they are used inside OnGUI.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
#pragma warning disable 0618
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Object = UnityEngine.Object;

namespace RepoMenu
{
    // ---------------------------------------------------------------
    //  THEME — in-game look built from embedded pixel-art assets:
    //  flat dark GUI skin, tab icons and two cursor textures.
    // ---------------------------------------------------------------
    internal static class Theme
    {
        /// <summary>
        /// Private copy of the active skin made in BuildSkin; callers can assign it to GUI.skin so
        /// the menu's look does not alter the game's own skin.
        /// </summary>
        internal static GUISkin Skin;
        /// <summary>
        /// Built once by BuildSkin, or filled in by Fallback. Several of these are aliases rather
        /// than copies: Button and Label are the skin's own button and label styles, so editing
        /// them edits Skin.
        /// </summary>
        internal static GUIStyle Window, Box, Card, Button, ButtonActive, Label, Small, Section, Header, TitleBar, TabItem, TabItemActive, Right, RightAccent, SwitchLabel, SwitchLabelOn, ButtonLeft, ButtonLeftActive, Tag, SmallMid, RightMid, GroupLabel, Pill;
        /// <summary>
        /// Set only when Init finishes without throwing. After a failure it stays false, so a later
        /// Init call retries the whole load.
        /// </summary>
        static bool ready;

        // Pixel art background.
        internal static Texture2D Art;
        // Per-tab pixel icons, small + large.
        static readonly string[] IconNames = { "status", "player", "players", "upgrades", "spawn", "level", "mobs", "teleport", "wip", "fun", "esp", "inspect", "profiles", "cosmetics", "visuals", "audio", "extras", "dev", "settings", "target", "freeze", "fire", "key", "shield", "bolt" };
        /// <summary>
        /// Index i of both arrays matches IconNames[i]. An entry stays null when its icon file is
        /// missing.
        /// </summary>
        static readonly Texture2D[] iconSm = new Texture2D[IconNames.Length], iconLg = new Texture2D[IconNames.Length];
        /// <summary>
        /// Out-of-range indexes return null instead of throwing, so a tab list longer than
        /// IconNames simply shows no icon.
        /// </summary>
        internal static Texture2D TabIconSm(int i) { return i >= 0 && i < iconSm.Length ? iconSm[i] : null; }
        internal static Texture2D TabIconLg(int i) { return i >= 0 && i < iconLg.Length ? iconLg[i] : null; }
        static Texture2D texWindow, texPanel, texCard, texHeader, texLogo, texDivider, texBtn, texBtnHover, texBtnPressed, texBtnActive, texTab, texTabHover, texTabActive, texField, texSliderTrack, texSliderThumb, texScrollBg, texScrollThumb, texSwitchOff, texSwitchOn, texCursorMenu, texCursorOff, texPill;
        internal static Texture2D Logo { get { return texLogo; } }
        internal static Texture2D Divider { get { return texDivider; } }
        internal static Texture2D CursorMenu { get { return texCursorMenu; } }
        internal static Texture2D CursorOff { get { return texCursorOff; } }
        /// <summary>
        /// The menu cursor clicks at its top-left pixel.
        /// </summary>
        internal static readonly Vector2 CursorMenuHotspot = new Vector2(0, 0);
        /// <summary>
        /// The second cursor's hotspot sits 32 pixels right of and below its top-left corner.
        /// </summary>
        internal static readonly Vector2 CursorOffHotspot = new Vector2(32, 32);
        static Font bodyFont, smallFont;       // shared pixel UI font
        internal static Font HeadFont;         // heading pixel font
        internal static bool Ready { get { return ready; } }

        static readonly Color Txt = new Color(0.95f, 0.93f, 1f);
        static readonly Color Dim = new Color(0.74f, 0.71f, 0.86f);
        static readonly Color Accent = new Color(1f, 0.83f, 0.36f);

        // Asset-backed backgrounds: embedded in the DLL, else read from an Assets folder
        // next to it. Missing assets degrade quietly to null.
        internal static Texture2D LoadAsset(string name)
        {
            // Any failure while reading or decoding is swallowed, so one missing or bad image
            // never stops Init from loading the rest.
            try
            {
                byte[] bytes = LoadBytes(name);
                return bytes != null ? NewTexture(bytes) : null;
            }
            catch { }
            return null;
        }

        static byte[] LoadBytes(string name)
        {
            // An embedded resource takes priority over any loose file with the same name.
            var asm = Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream(name))
                if (s != null)
                {
                    // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                    // until the buffer is full or the stream stops giving data.
                    var b = new byte[s.Length]; int o = 0;
                    while (o < b.Length) { int n = s.Read(b, o, b.Length - o); if (n <= 0) break; o += n; }
                    return b;
                }
            // Loose-file lookup tries <dll dir>/Assets/<name> first, then <dll
            // dir>/RepoMenu/Assets/<name>, and returns null if neither exists.
            string dir = Path.GetDirectoryName(asm.Location);
            foreach (string p in new[] { Path.Combine(dir, "Assets", name), Path.Combine(dir, "RepoMenu", "Assets", name) })
                if (File.Exists(p)) return File.ReadAllBytes(p);
            return null;
        }

        // Fonts load embedded too; a copy goes to BepInEx/cache because
        // the Font constructor needs a file path.
        static Font LoadFont(string name, int size)
        {
            // Any failure here is logged and yields null. BuildSkin then leaves that font unset,
            // and text falls back to the skin's default font.
            try
            {
                byte[] bytes = LoadBytes(name);
                if (bytes == null) return null;
                // "font_body.ttf" is written as RepoMenu_font_body.ttf in the cache folder.
                string path = Path.Combine(Paths.CachePath, "RepoMenu_" + name);
                try { Directory.CreateDirectory(Paths.CachePath); File.WriteAllBytes(path, bytes); }
                catch (IOException) { if (!File.Exists(path)) return null; } // another client holds our (identical) copy
                // HideAndDontSave keeps the font alive across scene loads and out of scene saving.
                var f = new Font(path);
                f.hideFlags = HideFlags.HideAndDontSave;
                // Sanity: the font must actually rasterize a glyph or we fall back.
                f.RequestCharactersInTexture("A", size);
                // A glyph with zero advance means the font loaded but cannot render. That counts
                // as a failure, and the method returns null.
                if (f.GetCharacterInfo('A', out CharacterInfo ci, size) && ci.advance > 0) return f;
            }
            catch (Exception e) { Plugin.LogWarn("Pixel font " + name + ": " + e.Message); }
            return null;
        }

        static Texture2D NewTexture(byte[] bytes)
        {
            // The 2x2 size is a placeholder. LoadImage resizes the texture to the decoded PNG's
            // dimensions.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Returns null on bytes that are not a decodable image, and LoadAsset passes that null
            // on.
            if (!ImageConversion.LoadImage(t, bytes)) return null;
            // Point filtering keeps pixel art crisp when scaled. Clamp stops edge pixels from
            // sampling the opposite border.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        internal static void Init()
        {
            // Makes repeated calls cheap once a successful load has happened.
            if (ready) return;
            try
            {
                texWindow = LoadAsset("window_bg.png");
                Art = LoadAsset("bg_pixel.png");
                texPanel = LoadAsset("panel_bg.png");
                texHeader = LoadAsset("header_bg.png");

                texLogo = LoadAsset("logo.png");
                texDivider = LoadAsset("divider.png");
                texBtn = LoadAsset("button_normal.png");
                texBtnHover = LoadAsset("button_hover.png");
                texBtnPressed = LoadAsset("button_pressed.png");
                // Without a dedicated active-button image, the pressed image doubles as the active
                // one.
                texBtnActive = LoadAsset("button_active.png") ?? texBtnPressed;
                texTab = LoadAsset("tab_normal.png");
                texTabHover = LoadAsset("tab_hover.png");
                texTabActive = LoadAsset("tab_active.png");
                texField = LoadAsset("textfield_bg.png");
                // Cards fall back to the text-field background, so they still get a framed look.
                texCard = LoadAsset("card_bg.png") ?? texField;
                texSliderTrack = LoadAsset("slider_track.png");
                texSliderThumb = LoadAsset("slider_thumb.png");
                texScrollBg = LoadAsset("scrollbar_bg.png");
                texScrollThumb = LoadAsset("scrollbar_thumb.png");
                // Switch images are drawn in code when no asset exists, so Switch always has
                // something to draw.
                texSwitchOff = LoadAsset("switch_off.png") ?? MakeSwitch(false);
                texSwitchOn = LoadAsset("switch_on.png") ?? MakeSwitch(true);
                texCursorMenu = LoadAsset("cursor_menu.png");
                texCursorOff = LoadAsset("cursor_off.png");
                texPill = LoadAsset("pill.png");
                bodyFont = LoadFont("font_body.ttf", 16);
                smallFont = LoadFont("font_small.ttf", 14);
                HeadFont = LoadFont("font_head.ttf", 20);
                for (int i = 0; i < IconNames.Length; i++)
                {
                    iconSm[i] = LoadAsset("icon_" + IconNames[i] + "_sm.png");
                    iconLg[i] = LoadAsset("icon_" + IconNames[i] + "_lg.png");
                }
                // Must run after all texture and font loads, since every style reads the fields
                // set above.
                BuildSkin();
                ready = true;
            }
            catch (Exception) { Fallback(); }
        }

        // Every GUIStyle state (normal/hover/active/focused, on/off) shares one skin, so a
        // baked background must land on all of them or hovered buttons revert to flat fills.
        static void SetBg(GUIStyle s, Texture2D normal, Texture2D hover, Texture2D active, Color text)
        {
            // With no normal image the style keeps the background it inherited. A missing hover or
            // active image reuses the normal one.
            if (normal == null) return;
            hover = hover ?? normal; active = active ?? normal;
            s.normal.background = normal; s.onNormal.background = normal;
            s.hover.background = hover; s.onHover.background = hover;
            s.active.background = active; s.onActive.background = active;
            s.focused.background = normal; s.onFocused.background = normal;
            s.normal.textColor = text; s.onNormal.textColor = text;
            // Hovered and pressed states always use white text, whatever colour is passed for the
            // resting state.
            s.hover.textColor = Color.white; s.onHover.textColor = Color.white;
            s.active.textColor = Color.white; s.onActive.textColor = Color.white;
            s.focused.textColor = text; s.onFocused.textColor = text;
        }

        static void BuildSkin()
        {
            // Works on a copy so that replacing the window, box and button styles below does not
            // change Unity's shared default skin.
            Skin = Object.Instantiate(GUI.skin);
            Skin.hideFlags = HideFlags.HideAndDontSave;
            var sk = Skin;
            if (bodyFont != null) sk.font = bodyFont;
            // If bodyFont failed to load, this assigns null, and a null GUIStyle font means the
            // skin's default font is used.
            foreach (var s in new[] { sk.label, sk.button, sk.textField, sk.textArea, sk.box, sk.window })
            { s.font = bodyFont; s.fontStyle = FontStyle.Normal; }
            sk.label.fontSize = 16; sk.label.normal.textColor = Txt; sk.label.wordWrap = true;
            sk.label.margin = new RectOffset(4, 4, 3, 3);
            sk.button.fontSize = 16; sk.button.alignment = TextAnchor.MiddleCenter;
            // A border of 12 is the nine-slice margin: the outer 12 pixels of each button image
            // stay unstretched while the middle scales.
            sk.button.border = new RectOffset(12, 12, 12, 12); sk.button.padding = new RectOffset(8, 8, 8, 8); sk.button.margin = new RectOffset(3, 3, 3, 3);
            sk.button.fixedHeight = 0;
            SetBg(sk.button, texBtn, texBtnHover, texBtnPressed, Txt);
            if (texField != null)
            {
                sk.textField.border = new RectOffset(12, 12, 12, 12); sk.textField.padding = new RectOffset(10, 10, 8, 8); sk.textField.margin = new RectOffset(4, 4, 3, 3);
                sk.textField.fontSize = 16;
                SetBg(sk.textField, texField, texField, texField, Txt);
                sk.textArea.border = sk.textField.border; sk.textArea.padding = sk.textField.padding; sk.textArea.fontSize = 16;
                SetBg(sk.textArea, texField, texField, texField, Txt);
            }
            // Pixel sliders/scrollbars: custom track and thumb art.
            if (texSliderTrack != null && texSliderThumb != null)
            {
                // Slider styling is applied only when both the track and the thumb images exist,
                // so the two never end up half-themed.
                sk.horizontalSlider.border = new RectOffset(14, 14, 10, 10); sk.horizontalSlider.padding = new RectOffset(0, 0, 0, 0); sk.horizontalSlider.margin = new RectOffset(6, 6, 6, 6);
                sk.horizontalSlider.fixedHeight = 24f;
                sk.horizontalSlider.normal.background = sk.horizontalSlider.hover.background = sk.horizontalSlider.active.background = sk.horizontalSlider.focused.background = texSliderTrack;
                sk.horizontalSliderThumb.fixedWidth = 24f; sk.horizontalSliderThumb.fixedHeight = 24f;
                // A zero border draws the thumb image whole at its fixed 24x24 size instead of
                // nine-slicing it.
                sk.horizontalSliderThumb.border = new RectOffset(0, 0, 0, 0);
                sk.horizontalSliderThumb.padding = new RectOffset(0, 0, 0, 0);
                sk.horizontalSliderThumb.overflow = new RectOffset(0, 0, 0, 0);
                sk.horizontalSliderThumb.normal.background = sk.horizontalSliderThumb.hover.background = sk.horizontalSliderThumb.active.background = sk.horizontalSliderThumb.focused.background = texSliderThumb;
            }
            if (texScrollBg != null && texScrollThumb != null)
            {
                sk.verticalScrollbar.fixedWidth = 18f; sk.verticalScrollbar.border = new RectOffset(0, 0, 14, 14);
                sk.verticalScrollbar.normal.background = sk.verticalScrollbar.hover.background = sk.verticalScrollbar.active.background = texScrollBg;
                sk.verticalScrollbarThumb.fixedWidth = 18f; sk.verticalScrollbarThumb.border = new RectOffset(0, 0, 10, 10);
                sk.verticalScrollbarThumb.padding = new RectOffset(0, 0, 0, 0);
                sk.verticalScrollbarThumb.overflow = new RectOffset(0, 0, 0, 0);
                sk.verticalScrollbarThumb.normal.background = sk.verticalScrollbarThumb.hover.background = sk.verticalScrollbarThumb.active.background = texScrollThumb;
                // Zero-sized arrow buttons hide the scrollbar's up and down arrows, leaving only
                // the track and thumb.
                sk.verticalScrollbarUpButton.fixedHeight = 0; sk.verticalScrollbarUpButton.fixedWidth = 0;
                sk.verticalScrollbarDownButton.fixedHeight = 0; sk.verticalScrollbarDownButton.fixedWidth = 0;
            }

            Window = new GUIStyle(sk.window) { border = new RectOffset(24, 24, 24, 24), padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), overflow = new RectOffset(0, 0, 0, 0) };
            SetBg(Window, texWindow, texWindow, texWindow, Txt);
            // Installing Window as the skin's window style makes GUI.Window calls that use Skin
            // pick up the pixel frame without passing a style.
            sk.window = Window;
            // Box must be copied from sk.box before the next lines replace sk.box with Card.
            // Otherwise Box would inherit Card's settings.
            Box = new GUIStyle(sk.box) { border = new RectOffset(12, 12, 12, 12), padding = new RectOffset(18, 18, 16, 16), margin = new RectOffset(0, 0, 4, 4) };
            SetBg(Box, texPanel, texPanel, texPanel, Txt);
            Card = new GUIStyle(sk.box) { border = new RectOffset(12, 12, 12, 12), padding = new RectOffset(10, 10, 8, 8), margin = new RectOffset(0, 0, 4, 4) };
            SetBg(Card, texCard, texCard, texCard, Txt);
            sk.box = Card;
            Button = sk.button;
            // Copied after the button was themed, so it keeps the button's font, border and
            // padding and changes only backgrounds and text colour.
            ButtonActive = new GUIStyle(sk.button);
            SetBg(ButtonActive, texBtnActive, texBtnActive, texBtnPressed, Color.white);
            Label = sk.label;
            // Small and every style derived from it (Right, SmallMid, GroupLabel, Pill) use the
            // small font at 14 with dim text.
            Small = new GUIStyle(sk.label) { font = smallFont, fontSize = 14 }; Small.normal.textColor = Dim;
            Section = new GUIStyle(sk.label) { font = HeadFont, fontSize = 20, margin = new RectOffset(4, 4, 8, 2) }; Section.normal.textColor = Accent;
            Header = new GUIStyle(sk.label) { font = HeadFont, fontSize = 20, alignment = TextAnchor.MiddleLeft }; Header.normal.textColor = new Color(1f, 0.93f, 0.9f);
            Right = new GUIStyle(Small) { alignment = TextAnchor.MiddleRight }; Right.normal.textColor = Dim;
            RightAccent = new GUIStyle(Right); RightAccent.normal.textColor = Accent;
            SwitchLabel = new GUIStyle(sk.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            SwitchLabel.normal.textColor = new Color(0.81f, 0.78f, 0.92f);
            SwitchLabelOn = new GUIStyle(SwitchLabel);
            SwitchLabelOn.normal.textColor = new Color(0.78f, 1f, 0.94f);
            // Tab buttons reuse the button metrics but show their icon on the left, at a fixed
            // height of 40.
            TabItem = new GUIStyle(sk.button)
            {
                alignment = TextAnchor.MiddleLeft,
                imagePosition = ImagePosition.ImageLeft, // pixel icon beside the label
                fixedHeight = 40f,
                padding = new RectOffset(16, 8, 6, 6),
                margin = new RectOffset(2, 2, 1, 1),
                border = new RectOffset(12, 12, 12, 12)
            };
            SetBg(TabItem, texTab, texTabHover, texTabActive, new Color(0.82f, 0.78f, 0.94f));
            // The active tab uses the active image in every state, so hovering a selected tab
            // shows no change.
            TabItemActive = new GUIStyle(TabItem);
            SetBg(TabItemActive, texTabActive, texTabActive, texTabActive, Color.white);
            TitleBar = new GUIStyle(sk.box)
            {
                alignment = TextAnchor.MiddleLeft, imagePosition = ImagePosition.ImageLeft, font = HeadFont, fontSize = 20, border = new RectOffset(24, 24, 14, 14),
                padding = new RectOffset(26, 26, 4, 4), margin = new RectOffset(0, 6, 0, 6), fixedHeight = 44f
            };
            SetBg(TitleBar, texHeader, texHeader, texHeader, new Color(1f, 0.95f, 0.92f));
            // Menu rows: same pixel buttons, content pinned left for key hints and tags.
            ButtonLeft = new GUIStyle(sk.button) { alignment = TextAnchor.MiddleLeft };
            // Built from ButtonActive rather than the plain button, so it keeps the highlighted
            // backgrounds.
            ButtonLeftActive = new GUIStyle(ButtonActive) { alignment = TextAnchor.MiddleLeft };
            // Content-sized accent tag for row markers.
            Tag = new GUIStyle(sk.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            Tag.normal.textColor = Accent;
            // Single-line status text that vertically centers in its fixed-height row.
            SmallMid = new GUIStyle(Small) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            // Unlike Right, which inherits word wrap from the label, this stays on one line so a
            // value readout cannot wrap inside its fixed-height row.
            RightMid = new GUIStyle(Right) { alignment = TextAnchor.MiddleRight, wordWrap = false };
            // Quieter than Section (smaller font) for dense info groups.
            GroupLabel = new GUIStyle(Small) { wordWrap = false, margin = new RectOffset(10, 4, 10, 2) };
            GroupLabel.normal.textColor = new Color(0.93f, 0.6f, 0.18f);
            // Key hints / inline tags: pill background + accent text.
            Pill = new GUIStyle(Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false, border = new RectOffset(10, 10, 10, 10), padding = new RectOffset(12, 12, 2, 2), margin = new RectOffset(0, 0, 0, 0) };
            SetBg(Pill, texPill, texPill, texPill, Accent);
        }

        static Texture2D MakeSwitch(bool on)
        {
            int w = 104, h = 72;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var px = new Color[w * h];
            float r = 35f, cy = 36f;
            Color trackIdle = new Color(0.10f, 0.11f, 0.14f, 1f), edge = new Color(0.32f, 0.35f, 0.41f, 1f);
            Color trackOn = on ? new Color(0.24f, 0.95f, 0.40f, 1f) : new Color(0.75f, 0.76f, 0.78f, 1f);
            float knobCx = on ? (w - r - 4f) : (r + 4f);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Clamping x onto the middle segment turns the circle-distance test into a
                    // capsule. For x=0, y=36, midX=35 and d=35, which is inside the shape.
                    float midX = Mathf.Clamp(x, r, w - 1 - r);
                    float d = Mathf.Sqrt((x - midX) * (x - midX) + (y - cy) * (y - cy));
                    // Pixels more than r away are transparent. The outer 3-pixel ring uses the
                    // edge colour and the inside uses the track colour.
                    Color c = d > r ? Color.clear : (d > r - 3f ? edge : trackIdle);
                    float kn = Mathf.Sqrt((x - knobCx) * (x - knobCx) + (y - cy) * (y - cy));
                    // The knob has radius 27 (r-8). It is centred at x=65 when on and x=39 when
                    // off, and it paints over the track.
                    if (kn < r - 8f) c = trackOn;
                    px[y * w + x] = c;
                }
            }
            // Apply uploads the pixel array to the GPU. Without it the texture would keep its
            // uninitialised contents.
            t.SetPixels(px); t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        static void Fallback()
        {
            var sk = GUI.skin;
            // Assigns only the styles that are still null, so whatever BuildSkin managed to build
            // before the exception is kept.
            if (Skin == null) Skin = sk;
            if (Window == null) Window = new GUIStyle();
            if (Box == null) Box = new GUIStyle();
            if (Card == null) Card = new GUIStyle();
            if (Button == null) Button = sk != null ? sk.button : new GUIStyle();
            if (ButtonActive == null) ButtonActive = Button;
            if (Label == null) Label = sk != null ? sk.label : new GUIStyle();
            if (Small == null) Small = Label;
            if (Section == null) Section = Label;
            if (Header == null) Header = Label;
            if (TitleBar == null) TitleBar = new GUIStyle();
            if (TabItem == null) TabItem = Button;
            if (TabItemActive == null) TabItemActive = Button;
            if (Right == null) Right = Label;
            if (RightAccent == null) RightAccent = Label;
            if (SwitchLabel == null) SwitchLabel = Label;
            if (SwitchLabelOn == null) SwitchLabelOn = Label;
            if (ButtonLeft == null) ButtonLeft = Button;
            if (ButtonLeftActive == null) ButtonLeftActive = ButtonActive;
            if (Tag == null) Tag = Label;
            if (SmallMid == null) SmallMid = Small;
            if (RightMid == null) RightMid = Right;
            if (GroupLabel == null) GroupLabel = Small;
            if (Pill == null) Pill = Label;
            // Ensures Switch has textures to draw even if Init failed before or during loading.
            if (texSwitchOff == null) texSwitchOff = MakeSwitch(false);
            if (texSwitchOn == null) texSwitchOn = MakeSwitch(true);
        }

        // Drawn toggle switch + label; click toggles the value.
        internal static bool Switch(bool value, string label) { return Switch(value, label, -1f); }
        internal static bool Switch(bool value, string label, float width)
        {
            // Reserves a 38-pixel-high row, either at the given width or stretched across the
            // layout when width is zero or negative.
            Rect r = width > 0f
                ? GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.Height(38f), GUILayout.Width(width))
                : GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.Height(38f), GUILayout.ExpandWidth(true));
            Event e = Event.current;
            bool enabled = GUI.enabled;
            // A disabled GUI never counts as hovered, so it gets no highlight and cannot be
            // clicked.
            bool hot = enabled && r.Contains(e.mousePosition);
            // IMGUI calls this method once per event. Painting happens only on Repaint, and input
            // is handled only on MouseDown, so the value flips once per click.
            if (e.type == EventType.Repaint)
            {
                // Hover feedback is a faint accent wash (10% alpha) over the whole row.
                if (hot) { GUI.color = new Color(Accent.r, Accent.g, Accent.b, 0.10f); GUI.DrawTexture(r, Texture2D.whiteTexture); }
                // Disabled switches are drawn at 45% opacity.
                GUI.color = new Color(1f, 1f, 1f, enabled ? 1f : 0.45f);
                // When Silly.On is set, drawing of the 52x36 switch area is handed to
                // Silly.DrawSwitch, and the textured switch is skipped.
                if (Silly.On) Silly.DrawSwitch(new Rect(r.x + 4f, r.y + 1f, 52f, 36f), label, value, hot);
                else GUI.DrawTexture(new Rect(r.x + 4f, r.y + 1f, 52f, 36f), value ? texSwitchOn : texSwitchOff, ScaleMode.StretchToFill);
                GUI.color = Color.white;
                // The label starts 68 pixels in, which clears the 52-pixel switch plus its 4-pixel
                // offset, and takes the remaining width.
                GUI.Label(new Rect(r.x + 68f, r.y, r.width - 68f, r.height), label, value ? SwitchLabelOn : SwitchLabel);
            }
            else if (e.type == EventType.MouseDown && e.button == 0 && enabled && r.Contains(e.mousePosition))
            {
                // Marking GUI.changed lets surrounding change checks see the toggle. Using the
                // event stops controls underneath from also reacting to the click.
                value = !value; GUI.changed = true; e.Use();
            }
            return value;
        }
        // Compact pixel-slider row: dim label (left), pixel slider (grows), accent
        // live-value readout (right).
        internal static float Slider(string label, float value, float min, float max, string format, float step, float labelWidth)
        {
            // Lays out one row: a fixed-width label, a slider that takes the free space, and a
            // 52-pixel readout.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, SmallMid, GUILayout.Width(labelWidth), GUILayout.Height(30f));
            value = GUILayout.HorizontalSlider(value, min, max);
            // Snaps to multiples of step. For example, 0.37 with step 0.25 gives 0.37/0.25 = 1.48,
            // which rounds to 1, giving 0.25. A step of zero or less leaves the value unsnapped.
            if (step > 0f) value = Mathf.Round(value / step) * step;
            // The readout shows the snapped value, formatted by the caller's numeric format
            // string.
            GUILayout.Label(value.ToString(format), RightMid, GUILayout.Width(52f), GUILayout.Height(30f));
            GUILayout.EndHorizontal();
            return value;
        }

        internal static void DrawDot(Rect r, Color c)
        {
            // Draws only during Repaint, so calling it on layout or input events does nothing.
            if (Event.current.type != EventType.Repaint) return;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            // Resets the tint to white so later GUI drawing in the same pass is not coloured.
            GUI.color = Color.white;
        }
    }
}
