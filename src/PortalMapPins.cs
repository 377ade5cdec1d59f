/*
 * A coroutine started in OnZNetStart runs Rebuild every two seconds, and Rebuild only rebuilds the
 * markers when something has changed. It compares four values with the ones stored at the last
 * build: the synced registry index, the custom icon library revision, the concealment revision and
 * the enabled setting. Pins holds only the markers this class added, so Clear removes those and
 * leaves any other map pins alone. Suspend and Resume gate rebuilding, and Reset stops the
 * coroutine and returns all state to its starting values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EvnoBex;

/// <summary>
/// Keeps a map pin for every registered portal while enabled, rebuilding the pins whenever the
/// registry, the custom icon library or the concealment state changes.
/// </summary>
public static class PortalMapPins
{
    private const float PollSeconds = 2f;

    /// <summary>
    /// Reset uses this handle to stop a running loop, so a second OnZNetStart never leaves two
    /// loops polling.
    /// </summary>
    private static Coroutine _routine;
    private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
    /// <summary>
    /// These four values record what the current pins were built from; Rebuild skips its work only
    /// while all four still match.
    /// </summary>
    private static int _builtRevision = -1;
    private static string _builtFrom;
    private static int _builtConcealed = -1;
    private static bool _builtEnabled;

    /// <summary>
    /// While set, the persistent pins are cleared and not rebuilt.
    /// </summary>
    private static bool _suspended;

    public static void OnZNetStart()
    {
        try
        {
            // Reset runs first, so a restart stops the old coroutine and removes its pins before
            // the new loop begins.
            Reset();
            _routine = Plugin.Instance.StartCoroutine(PinRoutine());
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: could not start the persistent map markers (non-fatal, the " +
                $"destination window still marks its own). Reason: {ex}");
        }
    }

    public static void Reset()
    {
        if (_routine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(_routine);
        _routine = null;
        Clear();
        _builtFrom = null;
        _builtRevision = -1;
        _builtConcealed = -1;
        _builtEnabled = false;
        _suspended = false;
    }

    /// <summary>
    /// Removes the persistent pins and stops rebuilding them until <see cref="Resume"/>.
    /// </summary>
    public static void Suspend()
    {
        _suspended = true;
        Clear();
    }

    /// <summary>
    /// Allows rebuilding again and forgets the last built state, so the next pass re-adds the pins.
    /// </summary>
    public static void Resume()
    {
        _suspended = false;
        _builtFrom = null;
    }

    private static IEnumerator PinRoutine()
    {
        while (true)
        {
            // The wait comes before the first Rebuild, so markers appear up to two seconds after
            // start.
            yield return new WaitForSeconds(PollSeconds);
            Rebuild();
        }
    }

    private static void Rebuild()
    {
        try
        {
            // Until the map and network exist, the pass does nothing and the next tick tries
            // again.
            if (Minimap.instance == null || ZNet.instance == null) return;

            var enabled = Configuration.showPortalPinsOnMap.Value;
            if (_suspended || !enabled)
            {
                // Clearing here is what makes switching the setting off take effect without a restart.
                if (Pins.Count > 0) Clear();
                // Recording false here means that switching the setting back on makes
                // _builtEnabled differ from enabled, which forces a full rebuild on the next pass.
                _builtEnabled = enabled;
                return;
            }

            // The blob is never null, so the null that Resume and Reset leave in _builtFrom always
            // fails the match below.
            var blob = PortalRegistry.SyncedIndex.Value ?? "";
            int customRevision = GalrotroPinLibrary.Revision;
            int concealed = PortalRegistry.ConcealedRevision;
            if (_builtEnabled == enabled && blob == _builtFrom &&
                customRevision == _builtRevision && concealed == _builtConcealed) return;

            // Every change rebuilds all pins from scratch rather than updating only the ones that
            // differ.
            Clear();

            // Values below 100 are built-in pin types; a custom icon sits on PinType.Icon4 with its
            // sprite swapped after AddPin.
            var configured = Configuration.portalPinIcon.Value;
            // A configured value of 100 or above gets the Icon4 pin type, with its sprite taken
            // from GalrotroPinIcon.Get.
            bool builtIn = (int)configured < 100;
            var builtInType = builtIn ? (Minimap.PinType)configured : Minimap.PinType.Icon4;
            var customSprite = builtIn ? null : GalrotroPinIcon.Get(configured);

            foreach (var e in PortalRegistry.GetEntries())
            {
                // e.Icon is a per-portal sprite name; when it does not resolve, the configured icon is used.
                var portalSprite = GalrotroPinIcon.GetByName(e.Icon);
                var sprite = portalSprite ?? customSprite;
                // A per-portal sprite takes precedence over both the configured built-in type and
                // the configured custom sprite.
                var pinType = portalSprite != null ? Minimap.PinType.Icon4 : builtInType;
                var pin = Minimap.instance.AddPin(e.Pos, pinType, e.Tag ?? "", false, false);
                // A failed AddPin is skipped, so Pins never holds a null.
                if (pin == null) continue;
                if (sprite != null) pin.m_icon = sprite;
                Pins.Add(pin);
            }

            // The stored values are updated only after every pin is added; if an exception is
            // thrown, they stay unchanged and the next tick retries.
            _builtFrom = blob;
            _builtRevision = customRevision;
            _builtConcealed = concealed;
            _builtEnabled = enabled;
            // This asks the minimap to redraw its pins so the new ones show.
            Minimap.instance.m_pinUpdateRequired = true;
            Configuration.LogDebug($"Persistent map markers rebuilt: {Pins.Count} portals.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: the persistent map markers could not be rebuilt (non-fatal). " +
                $"Reason: {ex}");
        }
    }

    private static void Clear()
    {
        if (Pins.Count == 0) return;
        try
        {
            // Without a minimap, nothing is removed from the map, but the list is still emptied
            // below.
            if (Minimap.instance != null)
                foreach (var p in Pins) Minimap.instance.RemovePin(p);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: could not clear the persistent map markers (non-fatal). " +
                $"Reason: {ex}");
        }
        // The list is emptied even when removal threw, so the same pins are never removed twice.
        Pins.Clear();
    }
}
