using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex;

/// <summary> Off-ground photo capture: preload the location around a freshly stamped portal. </summary>
[HarmonyPatch]
public static class SnapshotAnchor
{
    private static bool _active;
    private static int _peakObjects;
    private static bool _reportDue;
    private static Vector3 _position;
    private static TerrainLod? _distantLod;

    /// <summary> How many zones each way around the anchor are kept loaded and fed to ZNetScene. </summary>
    public static int Ring => Configuration.AnchorRingSafe;

    /// <summary> True while a snapshot anchor is set. </summary>
    public static bool IsActive => _active;

    public static Vector3 Position => _position;

    /// <summary> True when there is no anchor horizon, or when its heightmaps have finished building. </summary>
    public static bool DistantTerrainReady => _distantLod == null || _distantLod.m_heightmapState == TerrainLod.HeightmapState.Done;

    public static void Set(Vector3 position)
    {
        _position = position;
        _active = true;
        _peakObjects = 0;
        _reportDue = false;
        CreateDistantLod(position);
    }

    public static void Clear()
    {
        if (_active && _reportDue)
        {
            Plugin.Log.LogInfo($"EvnoBex: anchor at ({_position.x:0},{_position.z:0}) fed ZNetScene a peak of {_peakObjects} object(s) across a {Ring * 2 + 1}x{Ring * 2 + 1} zone block (+{ZoneCompat.ActiveDistantArea} distant ring).");
            _reportDue = false;
        }
        _active = false;

        if (_distantLod != null)
        {
            try { UnityEngine.Object.Destroy(_distantLod.gameObject); }
            catch (Exception ex) { Plugin.Log.LogError($"EvnoBex: tearing down the anchor's horizon failed (non-fatal). Reason: {ex}"); }
            _distantLod = null;
        }
    }

    /// <summary> A second background terrain centred on the anchor, so the photo shows the distant terrain around it. Its settings are copied from an existing one. </summary>
    private static void CreateDistantLod(Vector3 position)
    {
        try
        {
            // Any background terrain other than our own serves as the template.
            TerrainLod? template = null;
            foreach (var lod in UnityEngine.Object.FindObjectsOfType<TerrainLod>())
            {
                if (lod != _distantLod) { template = lod; break; }
            }
            if (template == null)
            {
                return;
            }

            var go = new GameObject("EvnoBex_AnchorTerrainLod");
            go.SetActive(false);
            var lodComponent = go.AddComponent<TerrainLod>();
            lodComponent.m_terrainSize = template.m_terrainSize;
            lodComponent.m_regionsPerAxis = template.m_regionsPerAxis;
            lodComponent.m_vertexDistance = template.m_vertexDistance;
            lodComponent.m_material = template.m_material;
            // Never re-centre on the camera; it stays at the anchor.
            lodComponent.m_updateStepDistance = float.MaxValue;
            go.SetActive(true);

            var step = Mathf.Max(1f, Mathf.Round(lodComponent.m_vertexDistance));
            lodComponent.m_lastPoint = new Vector3(Mathf.Round(position.x / step) * step, 0f, Mathf.Round(position.z / step) * step);

            // Mark every heightmap for rebuilding at the new point.
            foreach (var heightmap in lodComponent.m_heightmaps)
            {
                heightmap.m_state = TerrainLod.HeightmapState.NeedsRebuild;
            }
            lodComponent.m_heightmapState = TerrainLod.HeightmapState.NeedsRebuild;

            _distantLod = lodComponent;
        }
        catch (Exception ex)
        {
            // The photo still works without it; only the horizon is lost.
            _distantLod = null;
            Plugin.Log.LogError($"EvnoBex: building the anchor's horizon failed (non-fatal, photo will lack distant terrain). Reason: {ex}");
        }
    }

    /// <summary> Re-poke the zone block around the anchor while waiting, so it stays loaded. </summary>
    public static void PokeZones()
    {
        if (!_active || ZoneSystem.instance == null)
        {
            return;
        }
        try
        {
            var ring = Ring;
            var zone = ZoneSystem.GetZone(_position);
            for (var iy = zone.y - ring; iy <= zone.y + ring; iy++)
            {
                for (var ix = zone.x - ring; ix <= zone.x + ring; ix++)
                {
                    if (ZoneSystem.instance.PokeLocalZone(new Vector2s(ix, iy)))
                    {
                        return; // one call launches what is needed; the rest follow
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: anchoring zones for a remote snapshot failed (non-fatal). Reason: {ex}");
            _active = false;
        }
    }

    /// <summary>
    /// Feeds ZNetScene the ZDOs of the block the anchor holds alive, plus the distant ring, so their
    /// objects get created. Nothing is added while the anchor lies close enough to the reference
    /// position for the normal pass to find the sector itself.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObjects))]
    [HarmonyPrefix]
    public static void ZNetScene_CreateObjects_Prefix(List<ZDO> currentNearObjects)
    {
        if (!_active)
        {
            return;
        }
        try
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNet.instance == null)
            {
                return;
            }

            var anchorZone = ZoneSystem.GetZone(_position);
            var watchZone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            var coveredRing = ZoneCompat.ActiveArea + Ring;
            if (Mathf.Abs(anchorZone.x - watchZone.x) <= coveredRing
                && Mathf.Abs(anchorZone.y - watchZone.y) <= coveredRing)
            {
                return; // inside the covered ring the pass finds the sector itself
            }

            var before = currentNearObjects.Count;
            ZoneCompat.FindSector(anchorZone, Ring, ZoneCompat.ActiveDistantArea, currentNearObjects);
            var added = currentNearObjects.Count - before;
            if (added > _peakObjects)
            {
                _peakObjects = added;
                _reportDue = true; // one line per snapshot, written once the end of it is known
            }
        }
        catch (Exception ex)
        {
            _active = false;
            Plugin.Log.LogError($"EvnoBex: feeding anchored objects to ZNetScene failed (non-fatal). Reason: {ex}");
        }
    }
}
