/*
 * Builds particle materials for rune textures and reuses them through a static cache keyed by
 * texture and tint. GetOrCreateRuneMaterial first checks the cache. It then drops any entry whose
 * Unity material has been destroyed. On a miss it takes the first shader that FindParticleShader
 * finds and creates the material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex
{
    // One additive particle material per rune texture and colour, shared by
    // every portal. Null when the game ships none of the particle shaders.
    public static class GalrotroRuneMaterial
    {
        /// <summary>
        /// Tried in this order, and the first shader Shader.Find returns wins, so earlier names
        /// take priority.
        /// </summary>
        static readonly string[] ShaderNames =
        {
            "Legacy Shaders/Particles/Additive",
            "Particles/Additive",
            "Particles/Standard Unlit",
            "Mobile/Particles/Additive",
        };

        static readonly Dictionary<(Texture2D, Color), Material> Cache = new Dictionary<(Texture2D, Color), Material>();

        public static Material GetOrCreateRuneMaterial(Texture2D tex, Color tint)
        {
            if (tex == null)
                return null;

            // The tint is compared exactly, so a colour that differs in any channel gets its own
            // material.
            var key = (tex, tint);
            if (Cache.TryGetValue(key, out var cached))
            {
                // A destroyed Unity Material compares equal to null, so its entry is removed and
                // the material is rebuilt below.
                if (cached != null)
                    return cached;
                Cache.Remove(key);
            }

            Shader shader = FindParticleShader();
            // Nothing is cached on failure, so the next call searches for a shader again.
            if (shader == null)
                return null;

            var mat = new Material(shader)
            {
                name = "GalrotroRune_" + tex.name,
                mainTexture = tex,
                color = tint,
                renderQueue = 3100,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The legacy additive shader reads its tint from _TintColor.
            mat.SetColor("_TintColor", tint);
            Cache[key] = mat;
            return mat;
        }

        static Shader FindParticleShader()
        {
            foreach (string name in ShaderNames)
            {
                Shader s = Shader.Find(name);
                if (s != null)
                    return s;
            }
            Configuration.LogDebug("Rune material: none of the particle shaders was found.");
            return null;
        }
    }
}
