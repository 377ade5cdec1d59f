/*
 * Builds and hands out the styles and textures for the portal windows, and draws them. Every style
 * getter and draw helper calls EnsureBuilt first, so callers never need to build anything
 * themselves. The scale comes from the screen height, and a change in it causes a rebuild on the
 * next call. All textures come from Fill, which passes pixels to GalrotroRuneTexture.Make. Flat
 * shapes are drawn by tinting a white or shaped texture through GUI.color and restoring it
 * afterwards. The drawing calls use GUI functions, so they belong inside an OnGUI pass.
 */
using UnityEngine;

namespace EvnoBex
{
    // The immediate-mode GUI look shared by every portal window: a dark panel
    // under a gold title bar, styles built once per UI scale, and flat shapes
    // drawn from a white pixel tinted by GUI.color. All art is made by code.
    public static class GalrotroUITheme
    {
        public static readonly Color Gold = new Color(0.87f, 0.69f, 0.32f, 1f);

        static readonly Color Panel = new Color(0.075f, 0.07f, 0.062f, 0.96f);
        static readonly Color TitleBar = new Color(0.2f, 0.15f, 0.07f, 1f);
        static readonly Color Ink = new Color(0.93f, 0.9f, 0.83f, 1f);
        static readonly Color Muted = new Color(0.6f, 0.57f, 0.51f, 1f);
        static readonly Color Heart = new Color(0.9f, 0.32f, 0.36f, 1f);

        /// <summary>
        /// Pad is in raw pixels and is not passed through S, unlike the title and footer heights.
        /// </summary>
        const float Pad = 18f;

        static Texture2D _white, _dot, _heart, _heartOutline;
        /// <summary>
        /// Scale never goes below 0.75, so -1 never matches and the first EnsureBuilt always
        /// builds.
        /// </summary>
        static float _builtScale = -1f;
        static GUIStyle _title, _subTitle, _field, _primary, _button, _imageButton,
            _footer, _note, _header, _value, _key, _row;

        /// <summary>
        /// Going through EnsureBuilt means a style is never read before it exists, and the styles
        /// rebuilt after a scale change are the ones handed out.
        /// </summary>
        public static GUIStyle SubTitle { get { EnsureBuilt(); return _subTitle; } }
        public static GUIStyle Field { get { EnsureBuilt(); return _field; } }
        public static GUIStyle Primary { get { EnsureBuilt(); return _primary; } }
        public static GUIStyle Button { get { EnsureBuilt(); return _button; } }
        public static GUIStyle ImageButton { get { EnsureBuilt(); return _imageButton; } }
        public static GUIStyle Footer { get { EnsureBuilt(); return _footer; } }
        public static GUIStyle Note { get { EnsureBuilt(); return _note; } }
        public static GUIStyle Header { get { EnsureBuilt(); return _header; } }
        public static GUIStyle Value { get { EnsureBuilt(); return _value; } }
        public static GUIStyle Key { get { EnsureBuilt(); return _key; } }
        public static GUIStyle Row { get { EnsureBuilt(); return _row; } }

        /// <summary>
        /// At 1440 pixels high, the scale is 1.333 and TitleHeight is 45.3.
        /// </summary>
        public static float TitleHeight => S(34f);
        public static float FooterHeight => S(22f);

        /// <summary> UI scale: sizes are authored for a 1080-pixel-high screen. </summary>
        public static float S(float x)
        {
            return x * Scale;
        }

        /// <summary>
        /// Examples: 720 high gives 0.667, clamped to 0.75; 2160 gives 2; 4320 gives 4, clamped to
        /// 2.5.
        /// </summary>
        static float Scale => Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f);

        // Builds the textures and styles on first use, and again when the
        // screen height changes the scale or the textures were destroyed.
        public static void EnsureBuilt()
        {
            float scale = Scale;
            if (_white != null && _dot != null && _heart != null && _heartOutline != null
                && Mathf.Approximately(scale, _builtScale))
                return;
            _builtScale = scale;

            // Only missing shape textures are recreated, because their pixels do not depend on
            // scale. The frames and styles below are rebuilt on every pass, because font sizes and
            // padding come from S.
            if (_white == null) _white = Fill("GalrotroUI.White", 1, 1, (x, y) => Color.white);
            if (_dot == null) _dot = Shape("GalrotroUI.Dot", (x, y) => x * x + y * y <= 1f);
            if (_heart == null) _heart = Shape("GalrotroUI.Heart", (x, y) => InHeart(x, y, 1f));
            if (_heartOutline == null) _heartOutline = Shape("GalrotroUI.HeartOutline", (x, y) => InHeart(x, y, 1f) && !InHeart(x, y, 0.72f));

            Texture2D field = Framed(new Color(0.03f, 0.03f, 0.03f, 0.9f), new Color(Gold.r, Gold.g, Gold.b, 0.35f));
            Texture2D fieldFocus = Framed(new Color(0.05f, 0.045f, 0.035f, 0.95f), Gold);
            Texture2D button = Framed(new Color(0.16f, 0.15f, 0.13f, 1f), new Color(0.35f, 0.31f, 0.24f, 1f));
            Texture2D buttonHover = Framed(new Color(0.23f, 0.2f, 0.15f, 1f), Gold);
            Texture2D buttonDown = Framed(new Color(0.1f, 0.09f, 0.07f, 1f), Gold);
            Texture2D primary = Framed(new Color(0.55f, 0.41f, 0.16f, 1f), Gold);
            Texture2D primaryHover = Framed(new Color(0.67f, 0.51f, 0.21f, 1f), new Color(1f, 0.88f, 0.55f, 1f));
            Texture2D primaryDown = Framed(new Color(0.42f, 0.31f, 0.12f, 1f), Gold);
            Texture2D rowHover = Framed(new Color(Gold.r, Gold.g, Gold.b, 0.08f), new Color(Gold.r, Gold.g, Gold.b, 0.25f));
            Texture2D imageHover = Framed(Color.clear, new Color(Gold.r, Gold.g, Gold.b, 0.7f));

            // Font sizes are rounded after scaling; at scale 0.75 the 11-size footer becomes 8.
            _title = Text(16f, Gold, TextAnchor.MiddleCenter, FontStyle.Bold);
            _subTitle = Text(18f, Gold, TextAnchor.MiddleLeft, FontStyle.Bold);
            _header = Text(13f, new Color(0.78f, 0.68f, 0.48f, 1f), TextAnchor.MiddleLeft, FontStyle.Bold);
            _key = Text(12f, Muted, TextAnchor.MiddleLeft, FontStyle.Normal);
            _value = Text(13f, Ink, TextAnchor.MiddleLeft, FontStyle.Normal);
            _note = Text(13f, Muted, TextAnchor.MiddleCenter, FontStyle.Italic);
            _note.wordWrap = true;
            _footer = Text(11f, Muted, TextAnchor.MiddleCenter, FontStyle.Normal);

            _field = Text(14f, Ink, TextAnchor.MiddleLeft, FontStyle.Normal);
            // Rich text is off, so typed text containing tags shows as typed and is not read as
            // markup.
            _field.richText = false;
            Backgrounds(_field, field, field, fieldFocus, fieldFocus);
            // Horizontal padding scales, but the 2-pixel vertical padding does not.
            _field.padding = new RectOffset((int)S(8f), (int)S(8f), 2, 2);

            _button = Text(13f, Ink, TextAnchor.MiddleCenter, FontStyle.Normal);
            Backgrounds(_button, button, buttonHover, buttonDown, button);

            _primary = Text(15f, new Color(0.1f, 0.07f, 0.03f, 1f), TextAnchor.MiddleCenter, FontStyle.Bold);
            Backgrounds(_primary, primary, primaryHover, primaryDown, primary);

            _imageButton = new GUIStyle();
            // No background at rest; hover and press show only a gold frame, because the fill is
            // clear.
            Backgrounds(_imageButton, null, imageHover, imageHover, null);

            _row = Text(14f, Ink, TextAnchor.MiddleLeft, FontStyle.Normal);
            _row.padding = new RectOffset((int)S(10f), (int)S(6f), 2, 2);
            // Rows stay transparent until hovered or pressed.
            Backgrounds(_row, null, rowHover, rowHover, null);
        }

        public static void DrawWindow(Rect win, string title)
        {
            EnsureBuilt();
            // The shadow is offset 4 right and 6 down and drawn first, so the panel covers all of
            // it except those offset edges.
            DrawFill(new Rect(win.x + 4f, win.y + 6f, win.width, win.height), new Color(0f, 0f, 0f, 0.45f));
            DrawFill(win, Panel);
            var bar = new Rect(win.x, win.y, win.width, TitleHeight);
            DrawFill(bar, TitleBar);
            // A one-pixel gold rule along the bottom edge of the title bar.
            DrawFill(new Rect(bar.x, bar.yMax - 1f, bar.width, 1f), new Color(Gold.r, Gold.g, Gold.b, 0.7f));
            DrawOutline(win, new Color(Gold.r, Gold.g, Gold.b, 0.55f), 1f);
            GUI.Label(bar, title, _title);
        }

        /// <summary> The content area between the title bar and the footer line. </summary>
        public static Rect Body(Rect win)
        {
            // Example at scale 1, for a 400x300 window: x + 18, y + 52, width 364, height 300 - 34
            // - 22 - 36 = 208.
            return new Rect(win.x + Pad, win.y + TitleHeight + Pad,
                win.width - Pad * 2f, win.height - TitleHeight - FooterHeight - Pad * 2f);
        }

        public static Rect FooterLine(Rect win)
        {
            // Sits 6 pixels above the window's bottom edge. In the 300-high example it starts at
            // 272, below the body's end at 260.
            return new Rect(win.x + Pad, win.yMax - FooterHeight - 6f, win.width - Pad * 2f, FooterHeight);
        }

        public static void DrawFill(Rect r, Color c)
        {
            Tinted(r, WhiteTex, c);
        }

        public static void DrawOutline(Rect r, Color c, float thickness)
        {
            // The top and bottom bars span the full width, and the sides are shortened by the
            // thickness at both ends, so no corner is painted twice and translucent colours stay
            // even.
            DrawFill(new Rect(r.x, r.y, r.width, thickness), c);
            DrawFill(new Rect(r.x, r.yMax - thickness, r.width, thickness), c);
            DrawFill(new Rect(r.x, r.y + thickness, thickness, r.height - thickness * 2f), c);
            DrawFill(new Rect(r.xMax - thickness, r.y + thickness, thickness, r.height - thickness * 2f), c);
        }

        public static void DrawDot(Rect r, Color c)
        {
            EnsureBuilt();
            Tinted(r, _dot, c);
        }

        public static void DrawSelection(Rect r)
        {
            DrawFill(r, new Color(Gold.r, Gold.g, Gold.b, 0.16f));
            // A gold bar S(3) wide marks the left edge of the selection.
            DrawFill(new Rect(r.x, r.y, S(3f), r.height), Gold);
            DrawOutline(r, new Color(Gold.r, Gold.g, Gold.b, 0.45f), 1f);
        }

        public static void DrawInset(Rect r)
        {
            DrawFill(r, new Color(0f, 0f, 0f, 0.35f));
            DrawOutline(r, new Color(0.3f, 0.27f, 0.21f, 0.8f), 1f);
        }

        public static void DrawRule(Rect r)
        {
            DrawFill(r, new Color(Gold.r, Gold.g, Gold.b, 0.45f));
        }

        public static void DrawHeartMark(Rect r, bool filled)
        {
            EnsureBuilt();
            // A filled heart is drawn in Heart red; an empty one is drawn as an outline in Muted.
            Tinted(r, filled ? _heart : _heartOutline, filled ? Heart : Muted);
        }

        static Texture2D WhiteTex
        {
            get
            {
                EnsureBuilt();
                return _white;
            }
        }

        static void Tinted(Rect r, Texture2D tex, Color c)
        {
            // GUI.color is restored so later GUI calls in the same pass are not tinted.
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, tex);
            GUI.color = old;
        }

        static GUIStyle Text(float size, Color colour, TextAnchor anchor, FontStyle font)
        {
            var style = new GUIStyle
            {
                fontSize = Mathf.RoundToInt(S(size)),
                alignment = anchor,
                fontStyle = font,
                richText = true,
                wordWrap = false,
                clipping = TextClipping.Clip,
            };
            style.normal.textColor = colour;
            style.hover.textColor = colour;
            style.active.textColor = colour;
            style.focused.textColor = colour;
            return style;
        }

        static void Backgrounds(GUIStyle style, Texture2D normal, Texture2D hover, Texture2D active, Texture2D focused)
        {
            style.normal.background = normal;
            style.hover.background = hover;
            style.active.background = active;
            style.focused.background = focused;
            // A 2-pixel border on each side keeps the 8x8 frame's edges unstretched, so the
            // one-pixel frame line stays sharp at any size.
            style.border = new RectOffset(2, 2, 2, 2);
        }

        // An 8x8 texture with a one-pixel frame, stretched by the style border.
        static Texture2D Framed(Color fill, Color edge)
        {
            return Fill("GalrotroUI.Frame", 8, 8, (x, y) => x == 0 || y == 0 || x == 7 || y == 7 ? edge : fill);
        }

        // A white anti-aliased shape on transparent ground; inside() takes
        // coordinates in [-1.3, 1.3], y up. Each pixel is sampled 3x3.
        static Texture2D Shape(string name, System.Func<float, float, bool> inside)
        {
            const int size = 32;
            return Fill(name, size, size, (x, y) =>
            {
                int hits = 0;
                for (int sy = 0; sy < 3; sy++)
                    for (int sx = 0; sx < 3; sx++)
                    {
                        // Sample centres fall in thirds of a pixel and are mapped to [-1.3, 1.3].
                        // For example, pixel 0 with sx 0 gives (1/6 / 32 * 2 - 1) * 1.3 = -1.286.
                        float u = ((x + (sx + 0.5f) / 3f) / size * 2f - 1f) * 1.3f;
                        float v = ((y + (sy + 0.5f) / 3f) / size * 2f - 1f) * 1.3f;
                        if (inside(u, v))
                            hits++;
                    }
                // Alpha counts hits in ninths; for example, 5 of 9 samples inside gives 0.556.
                return new Color(1f, 1f, 1f, hits / 9f);
            });
        }

        static bool InHeart(float x, float y, float scale)
        {
            x /= scale;
            // Dividing by scale shrinks the heart for the outline's inner cut at 0.72. Adding 0.1
            // evaluates the curve 0.1 higher, which moves the shape down by 0.1.
            y = y / scale + 0.1f;
            float a = x * x + y * y - 1f;
            // The curve (x² + y² - 1)³ - x²y³ ≤ 0 bounds the heart.
            return a * a * a - x * x * y * y * y <= 0f;
        }

        static Texture2D Fill(string name, int width, int height, System.Func<int, int, Color> pixel)
        {
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = pixel(x, y);
            return GalrotroRuneTexture.Make(width, height, pixels, name);
        }
    }
}
