using UnityEngine;

namespace EvnoBex
{
    // Rune art drawn by code: glyphs are anti-aliased strokes laid on a
    // transparent ground, so no picture files ship with the plug-in.
    public static class GalrotroRuneTexture
    {
        // Each glyph is a list of strokes (x0, y0, x1, y1) in a unit box,
        // y pointing up (texture rows run bottom to top).
        static readonly float[][] Glyphs =
        {
            new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 0.5f, 0.9f, 0.8f, 0.3f, 0.75f, 0.9f, 1f },                  // fehu
            new[] { 0.2f, 0f, 0.2f, 1f, 0.2f, 1f, 0.8f, 0.7f, 0.8f, 0.7f, 0.8f, 0f },                     // uruz
            new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 0.75f, 0.8f, 0.5f, 0.8f, 0.5f, 0.3f, 0.25f },               // thurisaz
            new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 1f, 0.8f, 0.75f, 0.3f, 0.7f, 0.8f, 0.45f },                 // ansuz
            new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 1f, 0.8f, 0.75f, 0.8f, 0.75f, 0.3f, 0.5f, 0.3f, 0.5f, 0.8f, 0f }, // raidho
            new[] { 0.75f, 1f, 0.25f, 0.5f, 0.25f, 0.5f, 0.75f, 0f },                                     // kenaz
            new[] { 0.1f, 0f, 0.9f, 1f, 0.1f, 1f, 0.9f, 0f },                                             // gebo
            new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 1f, 0.8f, 0.75f, 0.8f, 0.75f, 0.3f, 0.5f },                 // wunjo
            new[] { 0.2f, 0f, 0.2f, 1f, 0.8f, 0f, 0.8f, 1f, 0.2f, 0.65f, 0.8f, 0.35f },                   // hagalaz
            new[] { 0.5f, 0f, 0.5f, 1f, 0.2f, 0.65f, 0.8f, 0.4f },                                        // nauthiz
            new[] { 0.45f, 0.95f, 0.15f, 0.65f, 0.15f, 0.65f, 0.45f, 0.35f, 0.55f, 0.65f, 0.85f, 0.35f, 0.85f, 0.35f, 0.55f, 0.05f }, // jera
            new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 1f, 0.8f, 0.8f, 0.5f, 0f, 0.2f, 0.2f },                     // eihwaz
            new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 0.55f, 0.1f, 1f, 0.5f, 0.55f, 0.9f, 1f },                   // algiz
            new[] { 0.7f, 1f, 0.3f, 0.65f, 0.3f, 0.65f, 0.7f, 0.35f, 0.7f, 0.35f, 0.3f, 0f },             // sowilo
            new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 1f, 0.15f, 0.65f, 0.5f, 1f, 0.85f, 0.65f },                 // tiwaz
            new[] { 0.5f, 1f, 0.2f, 0.65f, 0.5f, 1f, 0.8f, 0.65f, 0.2f, 0.65f, 0.8f, 0f, 0.8f, 0.65f, 0.2f, 0f }, // othala
        };

        // The pin's own rune: dagaz, the gate between day and night.
        static readonly float[] Dagaz = { 0.1f, 0f, 0.1f, 1f, 0.9f, 0f, 0.9f, 1f, 0.1f, 1f, 0.9f, 0f, 0.1f, 0f, 0.9f, 1f };

        /// <summary> One rune in <paramref name="colour"/> on a transparent square of 8 * (n + 1) pixels. </summary>
        public static Texture2D GenerateRune(Color colour, int n)
        {
            int size = 8 * (Mathf.Clamp(n, 1, 31) + 1);
            var pixels = new Color[size * size];
            Stamp(pixels, size, 0, 0, size, Dagaz, new Rect(0.33f, 0.27f, 0.34f, 0.46f), colour, size * 0.04f);
            return Make(size, size, pixels, "GalrotroRune");
        }

        /// <summary> A 4x4 sheet of distinct runes, tile 0 at the top left as particle sheets count. </summary>
        public static Texture2D GenerateRuneAtlas(Color colour)
        {
            const int tile = 64;
            const int side = tile * 4;
            var pixels = new Color[side * side];
            for (int i = 0; i < Glyphs.Length; i++)
            {
                int tx = i % 4;
                int ty = 3 - i / 4;
                Stamp(pixels, side, tx * tile, ty * tile, tile, Glyphs[i],
                    new Rect(0.22f, 0.14f, 0.56f, 0.72f), colour, tile * 0.05f);
            }
            return Make(side, side, pixels, "GalrotroRuneAtlas");
        }

        /// <summary> A soft glow: a band fading across, brightest in the middle, for trails, lines and sparks. </summary>
        public static Texture2D GenerateSoftTrail(Color colour)
        {
            const int size = 64;
            var pixels = new Color[size * size];
            float half = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                float across = Falloff(Mathf.Abs(y - half) / half);
                for (int x = 0; x < size; x++)
                {
                    float along = Falloff(Mathf.Abs(x - half) / half);
                    pixels[y * size + x] = new Color(colour.r, colour.g, colour.b,
                        colour.a * across * (0.6f + 0.4f * along));
                }
            }
            return Make(size, size, pixels, "GalrotroSoftTrail");
        }

        static float Falloff(float t)
        {
            float k = Mathf.Clamp01(1f - t * t);
            return k * k;
        }

        // Draws the strokes into one square cell of a sheet: a solid core
        // with a faint halo, alpha kept where strokes overlap.
        static void Stamp(Color[] pixels, int stride, int ox, int oy, int cell, float[] strokes, Rect box, Color colour, float halfWidth)
        {
            float halo = halfWidth * 3f;
            for (int y = 0; y < cell; y++)
            {
                for (int x = 0; x < cell; x++)
                {
                    float px = (x + 0.5f) / cell;
                    float py = (y + 0.5f) / cell;
                    float best = float.MaxValue;
                    for (int s = 0; s + 3 < strokes.Length; s += 4)
                    {
                        float d = Distance(px, py,
                            box.x + strokes[s] * box.width, box.y + strokes[s + 1] * box.height,
                            box.x + strokes[s + 2] * box.width, box.y + strokes[s + 3] * box.height);
                        if (d < best)
                            best = d;
                    }
                    float dist = best * cell;
                    float core = Mathf.Clamp01(halfWidth + 0.5f - dist);
                    float glow = Mathf.Clamp01(1f - dist / halo);
                    float alpha = Mathf.Max(core, 0.3f * glow * glow);
                    if (alpha <= 0f)
                        continue;
                    pixels[(oy + y) * stride + ox + x] = new Color(colour.r, colour.g, colour.b, colour.a * alpha);
                }
            }
        }

        static float Distance(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float len2 = dx * dx + dy * dy;
            float t = len2 > 0f ? Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / len2) : 0f;
            float ex = px - (ax + t * dx), ey = py - (ay + t * dy);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        internal static Texture2D Make(int width, int height, Color[] pixels, string name)
        {
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = UnityEngine.FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels(pixels);
            tex.Apply(false);
            return tex;
        }
    }
}
