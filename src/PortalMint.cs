/*
 * Create resolves the portal prefab hash and creates a ZDO at the given position. It then writes
 * the tag, the ownership signature and the removal and immunity overrides inside a
 * ServerPeers.ClaimAndWrite callback. Only immune portals are locked in PortalGuard afterwards.
 * Destroy unlocks the id before anything else, so the lockdown prefix no longer refuses the
 * removal. The prefab hash is cached in a static field until Reset clears it.
 */
using UnityEngine;

namespace EvnoBex;

/// <summary>
/// Creates and removes portal ZDOs.
///
/// A portal is a persistent ZDO with the vanilla portal prefab, written under the server's ownership.
/// </summary>
public static class PortalMint
{
    /// <summary>
    /// Zero means unresolved; any other value is reused until Reset.
    /// </summary>
    private static int _cachedPrefabHash;

    /// <summary>
    /// Mints a portal ZDO. Returns null if the prefab could not be resolved or the ZDO could not be created.
    ///
    /// <paramref name="lockRemoval"/> marks the piece as not removable; <paramref name="immune"/> makes it
    /// effectively indestructible and locks it in <see cref="PortalGuard"/>.
    /// </summary>
    public static ZDO Create(Vector3 pos, Quaternion rot, string tag, string kind, long owner, bool immune,
        bool lockRemoval = true)
    {
        var prefabHash = ResolvePortalPrefabHash();
        if (prefabHash == 0)
        {
            Plugin.Log.LogError("EvnoBex: no portal prefab hash could be resolved - " +
                "Game.PortalPrefabHash is empty, so no gate can be raised.");
            return null;
        }

        ZDO zdo;
        try
        {
            zdo = ZDOMan.instance.CreateNewZDO(pos, prefabHash);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"EvnoBex: CreateNewZDO failed while raising a gate at {pos}. " +
                $"Reason: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        // A null ZDO is returned to the caller as it is, with nothing written and nothing locked.
        if (zdo == null) return null;

        ServerPeers.ClaimAndWrite(zdo, z =>
        {
            z.Persistent = true;
            z.Type = ZDO.ObjectType.Default;
            z.Distant = false;
            z.SetPrefab(prefabHash);
            z.SetRotation(rot);
            z.Set(ZDOVars.s_tag, tag ?? "");

            // An empty or null kind writes no signature, and in that case owner is ignored.
            if (!string.IsNullOrEmpty(kind))
            {
                // TagAuthor + these two keys are the ownership signature.
                z.Set(ZDOVars.s_tagauthor, "server");
                z.Set("EvnoBex_kind", kind);
                z.Set("EvnoBex_owner", owner);
            }

            // The HasFields flags are set when either option is on, so the per-component
            // "Component.field" keys below apply to the spawned piece.
            if (lockRemoval | immune)
            {
                z.Set("HasFields", true);
                z.Set("HasFieldsPiece", true);
            }

            if (lockRemoval)
            {
                z.Set("Piece.m_canBeRemoved", false);
            }

            if (immune)
            {
                z.Set("Piece.m_randomTarget", false);
                z.Set("Piece.m_primaryTarget", false);
                z.Set("HasFieldsWearNTear", true);
                // Both the WearNTear field and the ZDO's current health are set to the same large
                // value, so the spawned piece starts at that health.
                z.Set("WearNTear.m_health", PortalGuard.ImmuneHealth);
                z.Set("WearNTear.m_noSupportWear", false);
                z.Set("WearNTear.m_noRoofWear", false);
                z.Set("WearNTear.m_snowDamageImmune", true);
                z.Set("WearNTear.m_ashDamageImmune", true);
                z.Set("WearNTear.m_burnable", false);
                z.Set(ZDOVars.s_health, PortalGuard.ImmuneHealth);
                z.Set("EvnoBex_immune", true);
            }
        });

        // The lock is added after the fields are written; lockRemoval alone never engages
        // PortalLockdown.
        if (immune) PortalGuard.Lock(zdo.m_uid);

        return zdo;
    }

    /// <summary>Removes a portal found by the scan.</summary>
    public static void Destroy(ZDO zdo)
    {
        if (zdo == null) return;
        // Unlocking comes before the validity check, so even an invalid or already removed ZDO
        // leaves no stale lock behind.
        PortalGuard.Unlock(zdo.m_uid);
        if (!zdo.IsValid() || ZDOMan.instance == null) return;

        // Claim it before removing it; go through the live instance when there is one.
        try
        {
            // The session takes ownership before removing the ZDO.
            zdo.SetOwner(ZDOMan.GetSessionID());
            var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            // A live instance is removed through ZNetScene, so its game object and ZDO go
            // together; otherwise the ZDO alone is destroyed.
            if (view != null && view.IsValid())
            {
                ZNetScene.instance.Destroy(view.gameObject);
            }
            else
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"EvnoBex: could not remove portal {zdo.m_uid} (non-fatal). " +
                $"Reason: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves the portal prefab hash, preferring a prefab whose name contains "wood" and
    /// otherwise taking the first entry of <c>Game.instance.PortalPrefabHash</c>.
    /// </summary>
    public static int ResolvePortalPrefabHash()
    {
        if (_cachedPrefabHash != 0) return _cachedPrefabHash;
        // A zero result is not cached, so later calls try again once the game is up.
        if (Game.instance == null) return 0;

        var hashes = Game.instance.PortalPrefabHash;
        if (hashes == null || hashes.Count == 0) return 0;

        if (ZNetScene.instance != null)
        {
            foreach (var hash in hashes)
            {
                var go = ZNetScene.instance.GetPrefab(hash);
                // For example, if the list holds two hashes and only the second prefab's name
                // contains "wood", the second hash is returned and cached.
                if (go != null && go.name.IndexOf("wood", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _cachedPrefabHash = hash;
                    return hash;
                }
            }
        }

        // Without a scene the first hash is cached, and later calls return it without checking
        // prefab names.
        _cachedPrefabHash = hashes[0];
        return _cachedPrefabHash;
    }

    /// <summary>
    /// Clears the resolved portal prefab hash so it is resolved again on next use.
    /// </summary>
    public static void Reset()
    {
        _cachedPrefabHash = 0;
    }
}
