/*
 * Keeps tames with a player across a teleport. The Harmony prefix on Player.TeleportTo runs before
 * the player moves: it finds tamed creatures within the configured radius that follow this player,
 * and places them at the destination. The mount helpers have to run in a set order. FindMount must
 * come before DismountForTeleport, because it reads the doodad controller that dismounting stops.
 * SendMountAhead then moves the mount, and RemountWhenArrived is a coroutine that later interacts
 * with the saved controller to remount.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex;

[HarmonyPatch]
public static class TamesPatch
{
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    [HarmonyPrefix]
    public static void Player_TeleportTo_Prefix(Player __instance, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        try
        {
            // When tames are turned off, this returns before any character is scanned.
            if(!Configuration.allowTames.Value) return;

            float followRadius = Configuration.tameFollowRadius.Value;
            foreach(var character in Character.GetAllCharacters())
            {
                if(character == __instance) continue;
                
                float dist = Vector3.Distance(__instance.transform.position, character.transform.position);
                if(dist > followRadius) continue;

                // A tame within the radius that follows nobody, or follows someone else, stays
                // where it is.
                if(character.GetComponent<Tameable>() != null && character.IsTamed())
                {
                    var monsterAI = character.GetComponent<MonsterAI>();
                    if(monsterAI != null && monsterAI.GetFollowTarget() == __instance.gameObject)
                    {
                        // The sphere offset is at most 2 units long, and zeroing y keeps it flat.
                        // Each follower lands somewhere within a 2-unit disc around the
                        // destination.
                        Vector3 offset = UnityEngine.Random.insideUnitSphere * 2f;
                        offset.y = 0f;
                        MoveCreature(character, pos + offset, rot);
                    }
                }
            }
        }
        catch(Exception e) { Plugin.Log.LogError($"EvnoBex: {nameof(Player_TeleportTo_Prefix)} failed (non-fatal). Reason: {e}"); }
    }

    /// <summary> The tame the player is riding, and the controller they ride it through. </summary>
    public static bool FindMount(Player player, out Character mount, out Component controller)
    {
        mount = null!;
        controller = null!;
        try
        {
            if(player == null) return false;
            var dc = player.m_doodadController;
            if(dc == null || !dc.IsValid()) return false;
            var component = dc.GetControlledComponent();
            if(component == null) return false;
            // The controlled component may sit on a child object, so the Character is looked up on
            // its parents too.
            var character = component as Character ?? component.GetComponentInParent<Character>();
            if(character == null || !character.IsTamed()) return false;
            mount = character;
            controller = dc as Component;
            // This can return false even though mount is already assigned, when the controller is
            // not a Component.
            return controller != null;
        }
        catch(Exception e)
        {
            Plugin.Log.LogError($"EvnoBex: {nameof(FindMount)} failed (non-fatal, teleporting unmounted). Reason: {e}");
            mount = null!;
            controller = null!;
            return false;
        }
    }

    public static void DismountForTeleport(Player player)
    {
        try
        {
            player.StopDoodadControl();
            if(player.IsAttached()) player.AttachStop();
        }
        catch(Exception e) { Plugin.Log.LogError($"EvnoBex: {nameof(DismountForTeleport)} failed (non-fatal). Reason: {e}"); }
    }

    public static void SendMountAhead(Character mount, Vector3 pos, Quaternion rot)
    {
        // The mount lands 2 units to the right of the arrival facing. With an identity rotation it
        // goes to pos + (2, 0, 0).
        try { MoveCreature(mount, pos + rot * Vector3.right * 2f, rot); }
        catch(Exception e) { Plugin.Log.LogError($"EvnoBex: {nameof(SendMountAhead)} failed (non-fatal, the mount stays behind). Reason: {e}"); }
    }

    private static void MoveCreature(Character c, Vector3 pos, Quaternion rot)
    {
        var nv = c.GetComponent<ZNetView>();
        // In Valheim only the owner's transform is synced, so ownership is claimed before the
        // creature is moved.
        if(nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
        c.transform.position = pos;
        c.transform.rotation = rot;
        var rb = c.GetComponent<Rigidbody>();
        // Clearing velocity stops momentum from the old spot carrying the creature on after it
        // lands.
        if(rb) rb.linearVelocity = Vector3.zero;
    }

    /// <summary> Once teleporting has finished, give the player back the controls to whatever they were riding. Waits up to 25 seconds while the teleport is still in progress. </summary>
    public static IEnumerator RemountWhenArrived(Player player, Component controller, Character mount)
    {
        // Real time is used, so the 25-second cap holds even if the time scale changes.
        var give_up = Time.realtimeSinceStartup + 25f;
        while(player != null && player.IsTeleporting() && Time.realtimeSinceStartup < give_up)
            yield return new WaitForSeconds(0.2f);

        // The 0.6-second pause also runs after a give-up, so a remount is still tried.
        yield return new WaitForSeconds(0.6f);
        TryRemount(player, controller, mount);
    }

    private static void TryRemount(Player player, Component controller, Character mount)
    {
        try
        {
            // Everything is re-checked because the player or mount may have died or vanished while
            // waiting.
            if(player == null || player.IsTeleporting() || player.IsDead()) return;
            if(controller == null || mount == null || mount.IsDead()) return;
            // A mount more than 12 units from the player is left alone.
            if(Vector3.Distance(player.transform.position, mount.transform.position) > 12f)
            {
                Configuration.LogDebug("Mount arrived too far away to remount automatically.");
                return;
            }

            // Interact with the controller as the player would to mount again.
            if(controller is Interactable iact)
            {
                Configuration.LogDebug($"Requesting remount on {mount.name}.");
                iact.Interact(player, false, false);
            }
        }
        catch(Exception e) { Plugin.Log.LogError($"EvnoBex: automatic remount failed (non-fatal - walk up and mount normally). Reason: {e}"); }
    }
}
