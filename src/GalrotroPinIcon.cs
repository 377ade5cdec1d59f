using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace EvnoBex;

/// <summary>
/// Map pin icons for portals: the built-in rune pin, pictures found in the icon folder beside the
/// plugin, and pictures the server offers. Names are found by a directory scan; a picture becomes a
/// Sprite only when a portal first asks for it, and the answer is cached.
/// </summary>
public static class GalrotroPinIcon
{
    public const string ZdoKey = "GalrotroPinIcon";
    internal const string LibraryFolder = "EvnoBexPins";
    internal const string LegacyFileName = "EvnoBexPin.png";
    private const string LegacyCacheKey = "\0legacy";

    private static Sprite? _rune;
    private static Color _runeColour;
    private static bool _scanned;
    private static bool _warnedNoCustom;

    /// <summary> Above this size a map icon only costs video memory, so larger pictures are reported. </summary>
    private const int SensibleMaxDimension = 256;

    private static readonly Dictionary<string, string> Paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string?> LocalHashes = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Sprite?> Loaded = new Dictionary<string, Sprite?>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<Sprite> Retired = new List<Sprite>();
    private static readonly List<string> LocalNames = new List<string>();
    private static readonly HashSet<string> WarnedMismatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> WarnedMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary> Every name worth offering, installed here and held by the server. </summary>
    public static List<string> Names
    {
        get
        {
            EnsureScanned();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new List<string>();
            foreach (var name in LocalNames)
            {
                if (seen.Add(name)) { names.Add(name); }
            }
            foreach (var name in GalrotroPinLibrary.Names())
            {
                if (seen.Add(name)) { names.Add(name); }
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }
    }

    /// <summary> A name worth showing a person: underscores are shown as spaces. </summary>
    public static string Pretty(string name)
    {
        return string.IsNullOrEmpty(name) ? name : name.Replace('_', ' ');
    }

    public static Sprite Get(PortalPinIcon which)
    {
        if (which == PortalPinIcon.Custom)
        {
            var wanted = (Configuration.defaultPinIcon != null ? Configuration.defaultPinIcon.Value : "")?.Trim();
            if (!string.IsNullOrEmpty(wanted))
            {
                var icon = GetByName(wanted);
                if (icon != null) { return icon; }

                if (!_warnedNoCustom)
                {
                    _warnedNoCustom = true;
                    Plugin.Log.LogWarning($"EvnoBex: DefaultPinIcon is set to '{wanted}', which is not installed here and is not offered by the server - using the Rune pin instead. Installed icons: {(Names.Count > 0 ? string.Join(", ", Names) : "none")}.");
                }
                return GetRune();
            }

            var custom = LoadLegacy();
            if (custom != null) { return custom; }
            if (!_warnedNoCustom)
            {
                _warnedNoCustom = true;
                Plugin.Log.LogInfo($"EvnoBex: PortalPinIcon is Custom but DefaultPinIcon names nothing and there is no EvnoBexPin.png beside the plugin - using the Rune pin instead. Set DefaultPinIcon to any installed icon's name{(Names.Count > 0 ? $" (available: {string.Join(", ", Names)})" : "")}.");
            }
        }
        return GetRune();
    }

    /// <summary>
    /// A Sprite for this name, or null when there is not one - which means "use the default marker". The
    /// Sprite is created on the first call for a name and reused afterwards, including the null: a portal
    /// whose icon never arrives must not retry the disk on every pin refresh.
    ///
    /// When a local file and the server's picture share a name but differ, the server's picture is drawn
    /// once it is held, so the portal looks the same to everyone; the mismatch is reported once.
    /// </summary>
    public static Sprite? GetByName(string name)
    {
        if (string.IsNullOrEmpty(name)) { return null; }
        EnsureScanned();
        if (Loaded.TryGetValue(name, out var cached)) { return cached; }
        var resolved = Resolve(name);
        Loaded[name] = resolved;
        return resolved;
    }

    /// <summary> Decides what a name means, from what this machine holds and what the server has agreed. </summary>
    private static Sprite? Resolve(string name)
    {
        var shared = GalrotroPinLibrary.Find(name);
        var localFound = Paths.TryGetValue(name, out var localPath);

        if (shared != null)
        {
            if (localFound && string.Equals(LocalHashFor(name), shared.Hash, StringComparison.OrdinalIgnoreCase))
            {
                return LoadFrom(localPath, name); // the very same bytes: either file works.
            }
            if (GalrotroPinLibrary.HasBlob(shared.Hash))
            {
                if (localFound && WarnedMismatch.Add(name))
                {
                    Plugin.Log.LogInfo($"EvnoBex: your own '{name}.png' is a different picture from the server's. Drawing the server's, so this portal looks the same to everyone here. Your file is untouched.");
                }
                return LoadFrom(GalrotroPinLibrary.BlobPath(shared.Hash), name);
            }
            if (localFound)
            {
                return LoadFrom(localPath, name); // not held yet; its own file will do until the handshake says otherwise.
            }
            return null;
        }

        if (localFound)
        {
            return LoadFrom(localPath, name);
        }

        if (WarnedMissing.Add(name))
        {
            Plugin.Log.LogInfo($"EvnoBex: a portal asks for the map icon '{name}', which is not installed here and is not offered by the server - using the default marker for it. Drop {name}.png in the {LibraryFolder} folder beside the plugin to see it.");
        }
        return null;
    }

    /// <summary>
    /// The server's offer changed or was withdrawn, so every cached answer might now name the wrong
    /// picture. The cache is emptied and its sprites are retired rather than destroyed, since a pin may
    /// still be holding one.
    /// </summary>
    public static void ForgetServerIcons()
    {
        foreach (var sprite in Loaded.Values)
        {
            if (sprite != null) { Retired.Add(sprite); }
        }
        Loaded.Clear();
        WarnedMismatch.Clear();
        WarnedMissing.Clear();
    }

    /// <summary> A fresh scan, for when the library folder has changed underneath us. </summary>
    public static void Reset()
    {
        try
        {
            ForgetServerIcons();
            foreach (var sprite in Retired)
            {
                if (sprite == null) { continue; }
                var texture = sprite.texture;
                UnityEngine.Object.Destroy(sprite);
                if (texture != null) { UnityEngine.Object.Destroy(texture); }
            }
            Retired.Clear();
            Paths.Clear();
            LocalHashes.Clear();
            LocalNames.Clear();
            _scanned = false;
            _warnedNoCustom = false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: resetting the map icon library failed (non-fatal). Reason: {ex}");
        }
    }

    /// <summary> Whether this machine holds the exact file the server describes. </summary>
    public static bool LocalHashMatches(string name, string hash)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(hash)) { return false; }
        EnsureScanned();
        var localHash = LocalHashFor(name);
        return localHash != null && string.Equals(localHash, hash, StringComparison.OrdinalIgnoreCase);
    }

    private static string? LocalHashFor(string name)
    {
        if (LocalHashes.TryGetValue(name, out var cached)) { return cached; }
        if (!Paths.TryGetValue(name, out var path)) { return null; }
        string? hash = null;
        try { hash = GalrotroPinLibrary.HashOf(File.ReadAllBytes(path)); }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"EvnoBex: could not read '{path}' to compare it with the server's copy. Reason: {ex.Message}");
        }
        LocalHashes[name] = hash;
        return hash;
    }

    /// <summary> One pass over the folder; names are all that is remembered, not pictures. </summary>
    private static void EnsureScanned()
    {
        if (_scanned) { return; }
        _scanned = true;
        try
        {
            var libraryDir = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "", LibraryFolder);
            if (Directory.Exists(libraryDir))
            {
                foreach (var pngPath in Directory.GetFiles(libraryDir, "*.png", SearchOption.TopDirectoryOnly))
                {
                    Register(pngPath);
                }
            }
            LocalNames.Sort(StringComparer.OrdinalIgnoreCase);
            if (LocalNames.Count > 0)
            {
                Plugin.Log.LogInfo($"EvnoBex: {LocalNames.Count} map icon(s) on this machine - {string.Join(", ", LocalNames)}.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: could not scan for map icons (non-fatal, the rune pin is used instead). Reason: {ex}");
        }
    }

    /// <summary> Remembers a file's name and path; the first file for a name wins. </summary>
    private static void Register(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrEmpty(name) || Paths.ContainsKey(name)) { return; }
        Paths[name] = path;
        LocalNames.Add(name);
    }

    /// <summary> The original single file, kept as a fallback when nothing names an icon. </summary>
    private static Sprite? LoadLegacy()
    {
        if (Loaded.TryGetValue(LegacyCacheKey, out var cached)) { return cached; }
        Sprite? sprite = null;
        try
        {
            var legacyPath = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "", LegacyFileName);
            if (File.Exists(legacyPath))
            {
                sprite = LoadFrom(legacyPath, Path.GetFileNameWithoutExtension(LegacyFileName));
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: could not load {LegacyFileName} (non-fatal, the rune pin is used). Reason: {ex}");
        }
        Loaded[LegacyCacheKey] = sprite;
        return sprite;
    }

    /// <summary> Read the PNG from disk and turn it into a Sprite, warning about pictures that are too large or not square. </summary>
    private static Sprite? LoadFrom(string path, string name)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = UnityEngine.FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            PortalUIManager.LoadImageViaReflection(tex, bytes, true);

            // Nothing draws a map icon bigger than 48 pixels, so a much larger picture only costs video memory.
            if (tex.width > SensibleMaxDimension || tex.height > SensibleMaxDimension)
            {
                var megabytes = tex.width * (float)tex.height * 4f / (1024f * 1024f);
                Plugin.Log.LogWarning($"EvnoBex: map icon '{name}' is {tex.width}x{tex.height}, which costs about {megabytes:0.#} MB of video memory to draw a marker {48} pixels across. It will look no different at {SensibleMaxDimension}x{SensibleMaxDimension} or smaller.");
            }
            if (tex.width != tex.height)
            {
                Plugin.Log.LogInfo($"EvnoBex: map icon '{name}' is {tex.width}x{tex.height} rather than square. Vanilla's marker box is square, so it is letterboxed to fit rather than stretched - a square image fills the marker best.");
            }

            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            Configuration.LogDebug($"Loaded map icon '{name}' from {path} ({tex.width}x{tex.height}).");
            return sprite;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: could not load the map icon '{name}' from {path} (non-fatal, the default marker is used). Reason: {ex}");
            return null;
        }
    }

    /// <summary> The built-in rune pin in the configured pin colour, rebuilt whenever that colour changes. </summary>
    private static Sprite GetRune()
    {
        var liveColour = Configuration.pinColour != null ? Configuration.pinColour.Value : new Color(0.3f, 1f, 0.55f, 1f);
        if (_rune != null && liveColour == _runeColour)
        {
            return _rune;
        }

        // Pin colour just changed: destroy the old sprite and its texture, then rebuild.
        if (_rune != null)
        {
            var oldTex = _rune.texture;
            UnityEngine.Object.Destroy(_rune);
            if (oldTex != null) { UnityEngine.Object.Destroy(oldTex); }
        }
        _runeColour = liveColour;

        var tex = BuildRunePin(new Color(liveColour.r, liveColour.g, liveColour.b, 1f));
        _rune = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        return _rune;
    }

    /// <summary> The rune over a dark backing disc, with a ring in the pin colour. </summary>
    private static Texture2D BuildRunePin(Color colour)
    {
        var baseTex = GalrotroRuneTexture.GenerateRune(colour, 7);
        var size = baseTex.width;
        var pixels = baseTex.GetPixels();
        var center = (size - 1) * 0.5f;
        var shadowRadius = size * 0.42f;
        var ringR = size * 0.45f;
        var ringHalf = size * 0.035f;
        var shadow = new Color(0.02f, 0.07f, 0.04f, 0.8f); // dark green backing disc
        var ring = new Color(colour.r, colour.g, colour.b, 1f); // accent ring, solid pin colour

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var i = y * size + x;
                var dx = x - center;
                var dy = y - center;
                var dist = Mathf.Sqrt(dx * dx + dy * dy);

                var shadowAlpha = Mathf.Clamp01(shadowRadius - dist) * shadow.a;
                var shadowColour = new Color(shadow.r, shadow.g, shadow.b, shadowAlpha);

                var runePixel = pixels[i];
                var outAlpha = runePixel.a + shadowColour.a * (1f - runePixel.a);
                var composite = outAlpha > 0f
                    ? new Color(
                        (runePixel.r * runePixel.a + shadowColour.r * shadowColour.a * (1f - runePixel.a)) / outAlpha,
                        (runePixel.g * runePixel.a + shadowColour.g * shadowColour.a * (1f - runePixel.a)) / outAlpha,
                        (runePixel.b * runePixel.a + shadowColour.b * shadowColour.a * (1f - runePixel.a)) / outAlpha,
                        outAlpha)
                    : Color.clear;

                var ringAlpha = Mathf.Clamp01(ringHalf + 0.5f - Mathf.Abs(dist - ringR));
                if (ringAlpha > 0f)
                {
                    var ringOutAlpha = ringAlpha + composite.a * (1f - ringAlpha);
                    composite = new Color(
                        (ring.r * ringAlpha + composite.r * composite.a * (1f - ringAlpha)) / Mathf.Max(ringOutAlpha, 1e-4f),
                        (ring.g * ringAlpha + composite.g * composite.a * (1f - ringAlpha)) / Mathf.Max(ringOutAlpha, 1e-4f),
                        (ring.b * ringAlpha + composite.b * composite.a * (1f - ringAlpha)) / Mathf.Max(ringOutAlpha, 1e-4f),
                        ringOutAlpha);
                }
                pixels[i] = composite;
            }
        }

        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = UnityEngine.FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave,
        };
        tex.SetPixels(pixels);
        tex.Apply(false);
        UnityEngine.Object.Destroy(baseTex); // intermediate, not referenced by the sprite
        return tex;
    }
}
