/*
 * Loads the sprite sheets once, cuts them into per-item textures, and on each repaint paints
 * animated capsules, switches, sliders and a border frame over IMGUI controls. Every label maps
 * through Id to a stable integer that picks the sheet column, tint, motion class, phase and frame
 * speed, so a label always looks and moves the same way. A press calls Pop, which timestamps the
 * id so Motion adds a bounce and Frame runs faster for a second. Load must succeed before anything
 * is painted; until then Draw uses the plain style and the other painters draw nothing. Toggle
 * only queues a flip, which ApplyPending applies later from Update.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using static UnityEngine.GUI;
using static UnityEngine.GUILayoutUtility;
using static UnityEngine.GUIUtility;

namespace RepoMenu
{
    // The circus menu theme.
    internal static class Silly
    {
        /// <summary>
        /// Number of ordinary capsule columns; ids wrap over these, and the button tint changes
        /// every Items ids.
        /// </summary>
        private const int Items = 24;
        private const int Drawn = 27;   // item_mid.png columns: 0-23, then If / Then, Freeze AI, ESP
        private const int Switches = 20;// switches.png: widgets 0-19, off/on pair each
        private const int Sliders = 10;
        /// <summary>
        /// Saved setting bound in Init; it is null until then, which On reads as off.
        /// </summary>
        private static ConfigEntry<bool> on;
        private static bool pending;    // queued between frames (see Toggle)
        /// <summary>
        /// Set only after every required sheet has loaded and been sliced; every painter checks it
        /// first.
        /// </summary>
        private static bool loaded;

        /// <summary>
        /// One 32px-wide column of item_mid.png per drawn item, cut in Load.
        /// </summary>
        private static readonly Texture2D[] middles = new Texture2D[Drawn];
        /// <summary>
        /// Per-row slider fill strips, each 16x96, cut from sliders.png.
        /// </summary>
        private static readonly Texture2D[] fills = new Texture2D[Sliders];
        /// <summary>
        /// Per-row slider track strips, cut from the same rows as fills but at x 40.
        /// </summary>
        private static readonly Texture2D[] tracks = new Texture2D[Sliders];
        private static Texture2D bigs, lefts, rights, switches, sliders, note, candy, bulbs;

        // big.png: items drawn as one wide piece - item, left wing end, right wing start (in 2px units).
        private static readonly int[][] big = { new[] { 2, 30, 62 }, new[] { 22, 14, 65 }, new[] { 3, 22, 40 }, new[] { 7, 26, 72 }, new[] { 17, 41, 52 }, new[] { 5, 23, 46 } };
        /// <summary>
        /// Centre stretch of each big.png entry, in the same order as big; entries stay null when
        /// big.png is absent.
        /// </summary>
        private static readonly Texture2D[] bigMiddles = new Texture2D[big.Length];

        /// <summary>
        /// False before Init runs, so the layout wrappers use the stock controls.
        /// </summary>
        internal static bool On => on != null && on.Value;
        internal static void Init(ConfigFile config)
        {
            on = config.Bind("General", "SillyTheme", false, "Uses the circus menu theme. Also in the Settings tab.");
        }
        internal static void Toggle() => pending = true;     // applied by ApplyPending, outside of drawing

        // Call from Update, never from OnGUI.
        internal static bool ApplyPending()
        {
            // Changing the saved value here and not during OnGUI means the Layout and Repaint
            // passes of one frame see the same theme and draw the same controls.
            if (!pending) return false;
            pending = false;
            on.Value = !on.Value;
            // True tells the caller that the theme changed this frame.
            return true;
        }

        // Loads the sheets once; the bare styles are rebuilt on every call.
        internal static void Load()
        {
            // Runs before the loaded check, so every call makes the bare copies again from the
            // styles as they are now.
            bare.Clear();
            if (loaded) return;
            lefts = Theme.LoadAsset("item_left.png");
            rights = Theme.LoadAsset("item_right.png");
            switches = Theme.LoadAsset("switches.png");
            sliders = Theme.LoadAsset("sliders.png");
            note = Theme.LoadAsset("note.png");
            candy = Theme.LoadAsset("candy.png");
            bulbs = Theme.LoadAsset("bulbs.png");
            var middle = Theme.LoadAsset("item_mid.png");
            // If a required sheet is missing, loaded stays false and the next call tries again;
            // note.png and big.png are optional.
            if (lefts == null || rights == null || switches == null || sliders == null
                || candy == null || bulbs == null || middle == null) return;
            // Repeat wrapping lets DrawFrame scroll these by moving texture coordinates past 0..1.
            candy.wrapMode = bulbs.wrapMode = TextureWrapMode.Repeat;
            // Column i covers x from i*32 to i*32+31; for example, column 3 starts at x 96.
            for (var i = 0; i < Drawn; i++) middles[i] = Slice(middle, i * 32, 0, 32, middle.height);
            for (var i = 0; i < Sliders; i++)
            {
                // GetPixels counts y from the bottom, so row 0 is the top 96px band: row i starts
                // at height - (i+1)*96.
                var y = sliders.height - (i + 1) * 96;
                fills[i] = Slice(sliders, 24, y, 16, 96);
                tracks[i] = Slice(sliders, 40, y, 16, 96);
            }
            bigs = Theme.LoadAsset("big.png");
            if (bigs != null)
                for (var i = 0; i < big.Length; i++)
                    bigMiddles[i] = Slice(bigs, i * 192 + big[i][1] * 2, 0, (big[i][2] - big[i][1]) * 2, bigs.height);
            loaded = true;
        }
        /// <summary>
        /// Copies a rectangle of a sheet into its own texture, so a single column can tile on its
        /// own when drawn with texture coordinates past 1.
        /// </summary>
        private static Texture2D Slice(Texture2D src, int x, int y, int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels(src.GetPixels(x, y, w, h));
            tex.Apply();
            // Point filtering keeps stretched pixel art sharp, and repeat wrapping lets a wide
            // rect tile the strip.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        // Animation ids come from the label with its digits removed, so a
        // changing count keeps the same row.
        private static readonly Dictionary<string, int> raw = new();
        private static readonly Dictionary<string, int> ids = new();
        private static readonly Dictionary<int, float> popped = new();
        private static readonly StringBuilder sb = new();
        /// <summary>
        /// raw caches the exact text, and ids numbers each digit-free key in first-seen order. For
        /// example, "Lives 3" and "Lives 4" both reduce to "Lives " and share one id.
        /// </summary>
        internal static int Id(string text)
        {
            text = text ?? "";
            if (raw.TryGetValue(text, out var id)) return id;
            // Only the exact-text cache has a cap; ids is never cleared, so labels keep their
            // numbers after a clear.
            if (raw.Count > 3000) raw.Clear();
            sb.Length = 0;
            foreach (var c in text) if (!char.IsDigit(c)) sb.Append(c);
            var key = sb.ToString();
            // A new key takes the current count, so ids run 0, 1, 2 and so on and never change.
            if (!ids.TryGetValue(key, out id)) ids[key] = id = ids.Count;
            raw[text] = id;
            return id;
        }

        // Starts the press bounce for the id.
        internal static void Pop(int id)
        {
            popped[id] = Time.unscaledTime;
        }

        private static float SincePop(int id)
        {
            // An id with no press reports 99 seconds, far past both the 0.35s bounce and the 1s
            // frame boost.
            return popped.TryGetValue(id, out var t) ? Time.unscaledTime - t : 99f;
        }

        private static Vector2 Motion(int id, bool hover)
        {
            // Adding id*0.37 shifts each row's phase, so neighbouring rows don't move in step.
            var t = Time.unscaledTime + id * 0.37f;
            float dx = 0f, dy = 0f;
            // For example, id 5 gives 15 % 7 = 1, a horizontal sway.
            switch (id * 3 % 7)     // 7 motion classes, per-row phase offsets
            {
                case 0: dy = -Mathf.Abs(Mathf.Sin(t * 4f)) * 2f; break;
                case 1: dx = Mathf.Sin(t * 3f) * 2f; break;
                case 2: dx = Mathf.Cos(t * 3f) * 1.5f; dy = Mathf.Sin(t * 3f) * 1.5f; break;
                // Jumps up 3px for the first quarter second of every two seconds.
                case 3: if (t % 2f < 0.25f) dy = -3f; break;                 // blink
                // Shakes fast sideways for 0.4s of every 3s.
                case 4: if (t % 3f < 0.4f) dx = Mathf.Sin(t * 50f) * 2f; break;
                case 5: dy = Mathf.Sin(t * 2f) * 2f; break;
                default: dx = Mathf.Sin(t * 2f) * 2f; dy = Mathf.Sin(t * 4f); break;
            }
            if (hover) { dx *= 1.5f; dy *= 1.5f; }
            var p = SincePop(id);
            // Half a sine over 0.35s lifts the control up to 8px; at p = 0.175 the lift is the
            // full 8.
            if (p < 0.35f) dy -= Mathf.Sin(p / 0.35f * Mathf.PI) * 8f;   // press pop on top of the idle motion
            return new Vector2(Mathf.Round(dx), Mathf.Round(dy));   // whole pixels only
        }
        /// <summary>8 frames at `speed` per second; double on hover, four times for 1s after a press.</summary>
        private static int Frame(int id, float speed, bool hover)
        {
            // Example: speed 6, no press or hover, time 10, id 3 gives (int)63 % 8 = 7.
            var boost = SincePop(id) < 1f ? 4f : hover ? 2f : 1f;
            return (int)(Time.unscaledTime * speed * boost + id) % 8;
        }

        /// <summary>Source cell of a cols x rows grid - `col` times 1/cols across, `row` from the top.</summary>
        private static Rect Cell(int col, int cols, int row, int rows)
        {
            // The UV origin is at the bottom left, so row 0 is the top band: Cell(2,8,0,8) gives x
            // 0.25, y 0.875 and size 0.125.
            return new Rect((float)col / cols, 1f - (row + 1f) / rows, 1f / cols, 1f / rows);
        }

        /// <summary>
        /// Layout button drawn as the painted, animated capsule.
        /// </summary>
        internal static bool Button(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            return ButtonAt(GetRect(content, style, options), content, style);
        }

        internal static bool ButtonAt(Rect r, GUIContent content, GUIStyle style)
        {
            // An invisible stock button handles clicks on the rect; painting happens only in
            // Repaint, so the other passes draw nothing.
            var pressed = GUI.Button(r, GUIContent.none, GUIStyle.none);
            var id = Id(content.text);
            if (pressed) Pop(id);
            if (Event.current.type == EventType.Repaint) Draw(r, content, style, id);
            return pressed;
        }

        private static void Draw(Rect r, GUIContent content, GUIStyle style, int id)
        {
            // Before the sheets load, the style is drawn plainly, with no motion or tint.
            if (!loaded) { style.Draw(r, content, false, false, false, false); return; }
            var hover = enabled && r.Contains(Event.current.mousePosition);
            // Only these active styles count as selected and get the white outline behind the
            // label.
            var selected = style == Theme.ButtonActive || style == Theme.ButtonLeftActive || style == Theme.TabItemActive;
            var old = color;
            // The art and the label both use this shifted rect, so they move together.
            r.position += Motion(id, hover);
            // tint changes every 24 ids
            var tint = tints[(id / Items) % tints.Length];
            color = new Color(tint.r, tint.g, tint.b, enabled ? 1f : 0.5f);
            // Content with an image can use its own columns; all other content wraps, so id 30
            // uses column 6.
            var item = content.image != null ? TabItem(content.text, id) : id % Items;
            var frame = Frame(id, 6f + id % 4, hover);   // per-row speed 6..9
            // Narrow buttons skip the wing caps and use almost their full width for the centre.
            var capped = r.width >= 80f;
            if (!DrawBig(r, item, frame))
            {
                // Centres 32px of art height and then raises it 16px, because each frame is drawn
                // 48px tall.
                var y = Mathf.Round(r.y + (r.height - 32f) * 0.5f) - 16f;
                var left = capped ? 26f : 2f;
                // With caps, the centre starts at 26px, inside the 28px left cap, and ends 32px
                // short of the edge, inside the 36px right cap, so no gap shows.
                var stretch = r.width - (capped ? 58f : 4f);
                // A U width of stretch/32 tiles the 32px column, and V picks one of 8 frame bands,
                // counted from the top.
                DrawTextureWithTexCoords(new Rect(r.x + left, y, stretch, 48f), middles[item],
                    new Rect(0f, 1f - (frame + 1f) / 8f, stretch / 32f, 0.125f));
                if (capped)
                {
                    DrawTextureWithTexCoords(new Rect(r.x, y, 28f, 48f), lefts, Cell(item, Drawn, frame, 8));
                    DrawTextureWithTexCoords(new Rect(r.xMax - 36f, y, 36f, 48f), rights, Cell(item, Drawn, frame, 8));
                }
            }
            // Resets to white so that the text plate and the label are not tinted.
            color = new Color(1f, 1f, 1f, enabled ? 1f : 0.5f);
            // Bare style: backgrounds off, white text.
            if (!bare.TryGetValue(style, out var bareStyle))
            {
                // Overflow clipping keeps long labels from being cut at the rect edge.
                bareStyle = new GUIStyle(style) { clipping = TextClipping.Overflow };
                foreach (var state in new[] { bareStyle.normal, bareStyle.hover, bareStyle.active, bareStyle.focused, bareStyle.onNormal })
                { state.background = null; state.textColor = Color.white; }
                bare[style] = bareStyle;
            }
            // Content with an image is drawn as trimmed text only; the image itself is not drawn.
            var drawn = content.image == null ? content : new GUIContent(content.text.Trim());
            var leftAlign = bareStyle.alignment == TextAnchor.MiddleLeft;
            if (leftAlign && capped) r.x += 18f;
            // The dark plate is the text width plus 5px on each side, 20px tall and centred
            // vertically.
            var textW = bareStyle.CalcSize(drawn).x - bareStyle.padding.horizontal;
            var plate = new Rect(leftAlign ? r.x + bareStyle.padding.left - 5f
                : r.x + (r.width - textW) * 0.5f - 5f, r.y + (r.height - 20f) * 0.5f, textW + 10f, 20f);
            // Drawn first and 2px larger, this white plate shows as an outline around the dark
            // one.
            if (selected) DrawTexture(new Rect(plate.x - 2f, plate.y - 2f, plate.width + 4f, plate.height + 4f), Texture2D.whiteTexture);
            var keep = GUI.color;
            // The alpha is scaled by the current one, so disabled buttons stay half faded.
            GUI.color = new Color(0.08f, 0.02f, 0.06f, (selected || hover ? 0.95f : 0.68f) * keep.a);
            DrawTexture(plate, Texture2D.whiteTexture);
            GUI.color = keep;
            bareStyle.Draw(r, drawn, false, false, false, false);
            color = old;
        }

        /// <summary>Drawn-only columns after the 24 items, for some tab labels.</summary>
        private static int TabItem(string text, int id)
        {
            switch (text.Trim())
            {
                case "If / Then": return Items;
                case "Freeze AI": return Items + 1;
                case "ESP": return Items + 2;
                default: return id % Items;
            }
        }

        /// <summary>Combined-object sheet entry, drawn as 3 pieces: raw left wing cropped to its cap, center stretched, right wing. False falls back to the 32px pair.</summary>
        private static bool DrawBig(Rect r, int item, int frame)
        {
            if (bigs == null) return false;
            for (var i = 0; i < big.Length; i++)
            {
                if (big[i][0] != item) continue;
                // Example entry {22,14,65}: the left wing is 28px and the right wing is (96-65)*2
                // = 62px, so the button must be at least 98 wide to leave 8px of stretch.
                var left = big[i][1] * 2f;
                var right = (96 - big[i][2]) * 2f;
                var stretch = r.width - left - right;
                // Too narrow for the wings, so the caller draws the 32px pieces.
                if (stretch < 8f) return false;
                var y = Mathf.Round(r.y + (r.height - 48f) * 0.5f);
                var slot = 1f - (frame + 1f) / 8f;
                DrawTextureWithTexCoords(new Rect(r.x + left, y, stretch, 48f), bigMiddles[i],
                    new Rect(0f, slot, Mathf.Max(1f, Mathf.Round(stretch / bigMiddles[i].width)), 0.125f));
                // Texture coordinates treat the sheet as 1152px wide, six cells of 192px.
                DrawTextureWithTexCoords(new Rect(r.x, y, left, 48f), bigs, new Rect(i * 192f / 1152f, slot, left / 1152f, 0.125f));
                DrawTextureWithTexCoords(new Rect(r.xMax - right, y, right, 48f), bigs, new Rect((i * 192f + big[i][2] * 2f) / 1152f, slot, right / 1152f, 0.125f));
                return true;
            }
            return false;
        }

        /// <summary>Painted off/on switch, animated per label like the buttons.</summary>
        internal static void DrawSwitch(Rect r, string label, bool value, bool hover)
        {
            if (!loaded) return;
            var id = Id(label);
            r.position += Motion(id, hover);
            var old = color;
            // tint changes every 20 ids
            var tint = tints[(id / Switches) % tints.Length];
            color = new Color(tint.r, tint.g, tint.b, old.a);
            // Rows come in off/on pairs, so id 7 when on reads row 15 of 40; a switch that is on
            // animates twice as fast.
            DrawTextureWithTexCoords(r, switches, Cell(Frame(id, value ? 8f : 4f, hover), 8, (id % Switches) * 2 + (value ? 1 : 0), 40));
            color = old;
        }

        internal static void DrawSlider(Rect s, float value, float min, float max)
        {
            if (!loaded) return;
            // Equal bounds give 0 rather than dividing by zero.
            var t = Mathf.Approximately(min, max) ? 0f : Mathf.Clamp01((value - min) / (max - min));
            // The row comes from the range and the vertical position, so different sliders pick
            // different art; for example, min 0, max 1 at y 100 gives (13 + 2) % 10 = 5.
            var row = (Mathf.Abs((int)(min * 7f + max * 13f)) + (int)(s.y / 34f)) % Sliders;
            var fill = Mathf.Round(t * (s.width - 24f));   // whole pixels so the stretched fill stays crisp
            // The frame moves with both time and value, so dragging the slider also animates it.
            var frame = (int)(t * 40f + Time.unscaledTime * 5f) % 4;
            var slot = 1f - (frame + 1f) / 4f;
            // The track starts 12px in and tiles the 16px strip; the fill is drawn over it from
            // the left up to the handle.
            DrawTextureWithTexCoords(new Rect(s.x + 12f, s.y, s.width - 12f, 24f), tracks[row],
                new Rect(0f, slot, (s.width - 12f) / 16f, 0.25f));
            if (fill > 0f)
                DrawTextureWithTexCoords(new Rect(s.x + 12f, s.y, fill, 24f), fills[row],
                    new Rect(0f, slot, fill / 16f, 0.25f));
            // sliders.png holds 40 cells from top to bottom, 4 frames for each of 10 rows.
            var cell = row * 4 + frame;
            var uv = 1f - (cell + 1f) / 40f;
            // One fortieth of the sheet height, a single cell.
            var box = 0.025f;
            DrawTextureWithTexCoords(new Rect(s.x + fill, s.y, 24f, 24f), sliders,
                new Rect(0.7f, uv, 0.3f, box));   // handle
            DrawTextureWithTexCoords(new Rect(s.x - 12f, s.y, 24f, 24f), sliders,
                new Rect(0f, uv, 0.3f, box));            // left end
            var mouse = Event.current.mousePosition.y;
            // Notes float only while some control is held and the mouse is at the slider's height.
            if (note == null || hotControl == 0 || mouse < s.y || mouse > s.yMax) return;
            for (var i = 0; i < 2; i++)
            {
                // Two notes half a cycle apart each rise 24px over 0.8s while swaying sideways.
                var p = (Time.unscaledTime * 30f + i * 12f) % 24f;
                DrawTexture(new Rect(Mathf.Round(s.x + fill + 4f + Mathf.Sin(p * 0.4f + i) * 5f), Mathf.Round(s.y - 4f - p), 16f, 16f), note);
            }
        }

        /// <summary>
        /// Seven tints, the first of them untinted, picked by blocks of ids.
        /// </summary>
        private static readonly Color[] tints = { Color.white, new Color(1f, 0.75f, 0.85f), new Color(0.75f, 0.95f, 1f), new Color(1f, 0.95f, 0.6f), new Color(0.8f, 1f, 0.7f), new Color(0.9f, 0.8f, 1f), new Color(1f, 0.85f, 0.65f) };
        /// <summary>
        /// Maps each stock style to a copy with no backgrounds and white text; Load clears it.
        /// </summary>
        private static readonly Dictionary<GUIStyle, GUIStyle> bare = new();

        /// <summary>Scrolling candy stripes and bulbs around the menu edges.</summary>
        internal static void DrawFrame(float W, float H)
        {
            if (!loaded) return;
            const float band = 10f;
            // Stepped time moves the stripes in 1/16-tile jumps six times a second, and the bulbs
            // a quarter tile four times a second.
            var scroll = Mathf.Floor(Time.unscaledTime * 6f) / 16f;
            var cycle = Mathf.Floor(Time.unscaledTime * 4f) * 0.25f;
            // The side bands scroll in opposite directions, as do the top and bottom; the candy
            // texture repeats every 32px.
            DrawTextureWithTexCoords(new Rect(0f, 0f, band, H), candy, new Rect(0f, scroll, band / 32f, H / 32f));
            DrawTextureWithTexCoords(new Rect(W - band, 0f, band, H), candy, new Rect(0f, -scroll, band / 32f, H / 32f));
            foreach (var edge in new[] { 0f, H - band })
            {
                DrawTextureWithTexCoords(new Rect(0f, edge, W, band), candy, new Rect(edge > 0 ? -scroll : scroll, 0f, W / 32f, band / 32f));
                // Bulbs tile only across; V covers the whole texture.
                DrawTextureWithTexCoords(new Rect(0f, edge, W, band), bulbs, new Rect(edge > 0 ? -cycle : cycle, 0f, W / 32f, 1f));
            }
        }
    }
}
