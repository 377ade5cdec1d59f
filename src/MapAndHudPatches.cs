/*
 * Harmony prefixes and postfixes on the native `Minimap` and `MessageHud` consult
 * `PortalUIManager` on every input event and frame, so the window's visibility and pointer state
 * decide whether the native handler runs at all. Each prefix returns false to skip the native body
 * and true to let it run. A guarded click is tested in a fixed order: first whether it is over the
 * window, then whether the window is open, then whether a portal entry is under it.
 * `MessageHudPatch` keeps its own static state across frames to remember the centre text's
 * unshifted position and restore it.
 */
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace EvnoBex
{
    // ==================== MAP INPUT GUARD ====================
    /// <summary>
    /// Lets the Enhanced Portals window coexist with the native map while it's open.
    ///
    /// 1) Clicks, drags, scrolls and pin actions over the window (`PortalUIManager.IsPointerOverWindow()`) must not
    ///    fall through to the map.
    ///
    /// 2) With the window open, a click on the map is routed to the window (`HandleMapClick`) instead of creating a
    ///    native map tag, and a double-click near a portal entry is kept from creating one too.
    /// </summary>
    [HarmonyPatch]
    public static class MapInputPatch
    {
        // A press over the window doesn't start the native map's left-button handling.
        [HarmonyPatch(typeof(Minimap), "OnMapLeftDown")]
        [HarmonyPrefix]
        public static bool Minimap_OnMapLeftDown_Prefix()
        {
            // Every patch wraps its body so an exception is logged rather than thrown into the
            // native call; prefixes then return true, so a failure falls back to native behaviour.
            try
            {
                return !PortalUIManager.IsPointerOverWindow();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal, click may fall through to the map). Reason: {1}", "Minimap_OnMapLeftDown_Prefix", ex));
                return true;
            }
        }

        // `Minimap.OnMapLeftUp` is what releases a drag-to-pan. A release over the window skips the native body,
        // so clear `m_dragView` and `m_leftDownTime` here to keep the view from staying in drag mode.
        [HarmonyPatch(typeof(Minimap), "OnMapLeftUp")]
        [HarmonyPrefix]
        public static bool Minimap_OnMapLeftUp_Prefix(Minimap __instance)
        {
            try
            {
                // A release anywhere outside the window goes through the native handler, which
                // ends the drag itself.
                if (!PortalUIManager.IsPointerOverWindow()) return true;

                __instance.m_leftDownTime = 0f;
                __instance.m_dragView = false;
                // Skipping the native body after the two resets leaves nothing else of the release
                // to handle, so a drag that ends over the window stops panning.
                return false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal). Reason: {1}", "Minimap_OnMapLeftUp_Prefix", ex));
                return true;
            }
        }

        // "Remove the map tag under the pointer" -- only sensible over actual map space, which the window isn't.
        [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
        [HarmonyPrefix]
        public static bool Minimap_RemovePinUnderPointer_Prefix()
        {
            try
            {
                return !PortalUIManager.IsPointerOverWindow();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal). Reason: {1}", "Minimap_RemovePinUnderPointer_Prefix", ex));
                return true;
            }
        }

        // Middle-click on the map -- same reasoning as `RemovePinUnderPointer`.
        [HarmonyPatch(typeof(Minimap), "OnMapMiddleClick")]
        [HarmonyPrefix]
        public static bool Minimap_OnMapMiddleClick_Prefix()
        {
            try
            {
                return !PortalUIManager.IsPointerOverWindow();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal). Reason: {1}", "Minimap_OnMapMiddleClick_Prefix", ex));
                return true;
            }
        }

        // Clearing `takeInput` before the native body runs keeps the scroll wheel from zooming the map while the
        // pointer is over the window.
        [HarmonyPatch(typeof(Minimap), "UpdateMap")]
        [HarmonyPrefix]
        public static void Minimap_UpdateMap_Prefix(ref bool takeInput)
        {
            try
            {
                if (PortalUIManager.IsPointerOverWindow())
                {
                    // Because `takeInput` is passed by ref, this write changes what the native
                    // body receives; it is only ever set to false, so away from the window the
                    // native value is kept.
                    takeInput = false;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal, scroll may zoom the map under the window). Reason: {1}", "Minimap_UpdateMap_Prefix", ex));
            }
        }

        // Runs after `Minimap.UpdatePins` has done its own per-pin writes, so the styling here has the last word
        // and the chosen portal's marker stands out.
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        [HarmonyPostfix]
        public static void Minimap_UpdatePins_Postfix()
        {
            try
            {
                // Being a postfix, this runs after every `UpdatePins` call, so any styling the
                // native pass resets is applied again each time.
                PortalUIManager.StyleMapPins();
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal, the chosen portal's marker will look like the others). Reason: {1}", "Minimap_UpdatePins_Postfix", ex));
            }
        }

        // `OnMapLeftClick` is where a native map tag gets created on a single left-click. Over the window the click
        // is swallowed; with the window open, `HandleMapClick` gets it first; no window leaves it to the native map.
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        [HarmonyPrefix]
        public static bool Minimap_OnMapLeftClick_Prefix(Minimap __instance)
        {
            try
            {
                // The over-window test comes before the visibility test, so a click on the open
                // window itself never reaches `HandleMapClick`.
                if (PortalUIManager.IsPointerOverWindow()) return false;
                // No window open at all -- nothing to do here.
                if (!PortalUIManager.IsSelectUIVisible()) return true;

                // The pointer is converted with the map's own projection, and the native pin
                // radius is reused, so "near a portal" uses the same tolerance as picking a native
                // pin.
                var worldPos = __instance.ScreenToWorldPoint(ZInput.pointerPosition);
                float radius = __instance.PinInteractRadius;
                // Handled -> swallow the native map-tag path; not handled -> let the native click run.
                return !PortalUIManager.HandleMapClick(worldPos, radius);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal, falling back to vanilla click). Reason: {1}", "Minimap_OnMapLeftClick_Prefix", ex));
                return true;
            }
        }

        // The double-click equivalent of the single-click path above -- `OnMapDblClick` creates the same native map
        // tag. Swallowed when flagged for suppression, over the window, or (with the window open) near a portal entry.
        [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        [HarmonyPrefix]
        public static bool Minimap_OnMapDblClick_Prefix(Minimap __instance)
        {
            try
            {
                // Suppression is checked first, so a flagged double-click is swallowed even when
                // the window is closed or the pointer is elsewhere.
                if (PortalUIManager.SuppressMapDblClick()) return false;

                if (PortalUIManager.IsPointerOverWindow()) return false;
                // No window open at all -- nothing to do here.
                if (!PortalUIManager.IsSelectUIVisible()) return true;

                var worldPos = __instance.ScreenToWorldPoint(ZInput.pointerPosition);
                float radius = __instance.PinInteractRadius;
                // Unlike the single click, nothing is routed to the window here; a portal entry
                // within the radius only blocks the native tag, and a miss lets it run.
                return !PortalUIManager.HasEntryNear(worldPos, radius);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed (non-fatal). Reason: {1}", "Minimap_OnMapDblClick_Prefix", ex));
                return true;
            }
        }
    }

    // ==================== MESSAGE HUD CENTER MESSAGE ====================

    /// <summary>
    /// Moves the native "centre of screen" message text out from under the window while it's open, and puts it
    /// back once the offset returns to zero. A different `RectTransform` from the tracked one is re-captured
    /// rather than assumed identical. The canvas scale is read every frame, not cached.
    /// </summary>
    [HarmonyPatch]
    public static class MessageHudPatch
    {
        /// <summary>
        /// These three fields describe one rect at a time: `_tracked` is the rect being managed,
        /// `_restPos` is its unshifted anchored position, and `_shifted` says whether that rect
        /// currently holds an offset position.
        /// </summary>
        private static RectTransform _tracked;
        private static Vector2 _restPos;
        private static bool _shifted;

        [HarmonyPatch(typeof(MessageHud), "Update")]
        [HarmonyPostfix]
        public static void MessageHud_Update_Postfix(MessageHud __instance)
        {
            try
            {
                var text = __instance.m_messageCenterText;
                RectTransform rt = text != null ? text.rectTransform : null;
                if (rt == null) return;

                // This is a reference comparison. When a different rect appears, its current
                // position becomes the rest position and it is treated as unshifted; the old rect
                // is not restored.
                if (rt != _tracked)
                {
                    _tracked = rt;
                    _restPos = rt.anchoredPosition;
                    _shifted = false;
                }

                float offset = PortalUIManager.CentreMessageOffset();
                // `Approximately` treats tiny float noise as zero. The rest position is written
                // back only when a shift is active, so while nothing is shifted the native code
                // keeps full control of the position.
                if (Mathf.Approximately(offset, 0f))
                {
                    if (_shifted)
                    {
                        rt.anchoredPosition = _restPos;
                        _shifted = false;
                    }
                    return;
                }

                // The rest position is read once, when a shift starts. Later frames offset from
                // that same base instead of adding to the last shifted value, which would make the
                // text drift further each frame.
                if (!_shifted)
                {
                    _restPos = rt.anchoredPosition;
                    _shifted = true;
                }

                var canvas = text.canvas;
                // A missing canvas, or a scale of zero or below, falls back to 1. This avoids
                // dividing by zero or flipping the direction of the shift.
                float scale = canvas != null ? canvas.scaleFactor : 1f;
                if (scale <= 0f) scale = 1f;
                // Dividing by the canvas scale turns the offset into anchored units. For example,
                // an offset of 300 at scale 1.5 places the text 200 units right of the rest x. The
                // y value stays at its rest value.
                rt.anchoredPosition = new Vector2(_restPos.x + offset / scale, _restPos.y);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(string.Format("EvnoBex: {0} failed, leaving the centre message where vanilla put it. Reason: {1}", "MessageHud_Update_Postfix", ex));
            }
        }
    }
}
