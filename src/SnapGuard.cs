using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>A ground-snap pass must not place an object on ground
    /// that is not built yet.
    ///
    /// SnappAll is taken over: an object whose heightmap is missing is
    /// left in the list and held back for up to DeferGraceSeconds,
    /// then placed anyway. The list's order is never changed. Any
    /// failure hands SnappAll back to the game for the rest of the
    /// session.</summary>
    [HarmonyPatch]
    public static class SnapGuard
    {
        private const float DeferGraceSeconds = 10f;

        /// <summary>Sticky once tripped: a failure disables the whole
        /// guard for the session and hands SnappAll back to the game
        /// untouched.</summary>
        private static bool _disabled;
        private static bool _disabledAnnounced;

        /// <summary>Whether the ground an object is about to snap to
        /// is actually there. A queued heightmap rebuild is run first;
        /// returning false leaves the object in the list.</summary>
        internal static bool GroundReady(Vector3 pos)
        {
            Heightmap hm = Heightmap.FindHeightmap(pos);
            if (hm == null) return false;
            if (hm.HaveQueuedRebuild()) hm.Regenerate();
            return true;
        }

        [HarmonyPatch(typeof(SnapToGround), "Snap")]
        [HarmonyPrefix]
        public static void SnapToGround_Snap_Prefix(SnapToGround __instance)
        {
            if (_disabled) return;
            try
            {
                Heightmap hm = Heightmap.FindHeightmap(__instance.transform.position);
                if (hm != null && hm.HaveQueuedRebuild()) hm.Regenerate();
            }
            catch (System.Exception ex)
            {
                StandDown(ex.ToString());
            }
        }

        [HarmonyPatch(typeof(SnapToGround), nameof(SnapToGround.SnappAll))]
        [HarmonyPrefix]
        public static bool SnapToGround_SnappAll_Prefix()
        {
            if (_disabled) return true;
            try
            {
                if (AllSnappersField == null || InListField == null)
                    return StandDown("SnapToGround changed shape");
                List<SnapToGround> list = AllSnappersField.GetValue(null) as List<SnapToGround>;
                if (list == null)
                    return StandDown("m_allSnappers was not a list");

                if (list.Count == 0)
                {
                    DeferredSince.Clear();
                    return false;
                }

                float now = Time.realtimeSinceStartup;
                int snapped = 0;
                int deferred = 0;
                int released = 0;
                for (int index = list.Count - 1; index >= 0; index--)
                {
                    SnapToGround snapper = list[index];
                    if (snapper == null) continue;

                    if (!GroundReady(snapper.transform.position))
                    {
                        float since;
                        if (!DeferredSince.TryGetValue(snapper, out since))
                        {
                            DeferredSince[snapper] = now;
                            deferred++;
                            continue;
                        }

                        if (now - since < DeferGraceSeconds)
                        {
                            deferred++;
                            continue;
                        }

                        // Bounded per object, not per invocation: a
                        // rebuild that never lands must not hold a
                        // trader up for the rest of the session.
                        released++;
                    }

                    snapper.Snap();
                    InListField.SetValue(snapper, false);
                    list.RemoveAt(index);
                    DeferredSince.Remove(snapper);
                    snapped++;
                }
                PurgeDeadDeferrals();

                if (deferred > 0 || released > 0)
                    Configuration.LogDebug(string.Format(
                        "EvnoBex: ground-snap pass placed {0} object(s), held {1} back for ground that ", snapped, deferred)
                        + "is not built yet" + (released > 0
                            ? string.Format(", and released {0} past the {1:0}s grace", released, DeferGraceSeconds) : "") + ".");
                return false;
            }
            catch (System.Exception ex)
            {
                return StandDown(ex.ToString());
            }
        }

        private static readonly FieldInfo AllSnappersField =
            AccessTools.Field(typeof(SnapToGround), "m_allSnappers");
        private static readonly FieldInfo InListField =
            AccessTools.Field(typeof(SnapToGround), "m_inList");
        private static readonly Dictionary<SnapToGround, float> DeferredSince =
            new Dictionary<SnapToGround, float>();
        private static readonly List<SnapToGround> DeferPurge =
            new List<SnapToGround>();

        /// <summary>An object destroyed while deferred must not anchor
        /// forever.</summary>
        private static void PurgeDeadDeferrals()
        {
            if (DeferredSince.Count == 0) return;
            DeferPurge.Clear();
            foreach (KeyValuePair<SnapToGround, float> entry in DeferredSince)
                if (entry.Key == null) DeferPurge.Add(entry.Key);
            foreach (SnapToGround key in DeferPurge) DeferredSince.Remove(key);
            DeferPurge.Clear();
        }

        private static bool StandDown(string reason)
        {
            _disabled = true;
            DeferredSince.Clear();
            if (!_disabledAnnounced)
            {
                _disabledAnnounced = true;
                Plugin.Log.LogWarning(
                    "EvnoBex: the ground-snap guard has stood down and SnappAll is back to vanilla for the rest of this session - traders may occasionally sink into the ground. Reason: " + reason);
            }
            // Run vanilla SnappAll rather than nothing: a self-test
            // miss must fail toward the upstream behaviour.
            return true;
        }
    }
}
