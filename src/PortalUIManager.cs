/*
 * Runs the in-game portal travel window as one IMGUI component that is kept alive across scene
 * loads. ShowUI builds the destination list from PortalRegistry, leaving out the portal in use,
 * then opens the large map and places a marker for each portal. Picking an entry, from the list or
 * from the map, starts a coroutine that reads that portal's ZDO for its PIN and snapshot. OnGUI
 * draws one view per frame in a fixed priority: PIN modal, config window, full-size preview, slim
 * favourites list, full selector. The selection, the running fetch, the markers and the preview
 * texture are shared state, so every path that changes the selection or closes the window resets
 * them together before ExecuteTeleport hides the window and moves the player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace EvnoBex
{
    /// <summary>
    /// Only one instance is expected, created by Init. Each static entry point goes through
    /// _instance, and most of them return false or 0 while it does not exist yet.
    /// </summary>
    public class PortalUIManager : MonoBehaviour
    {
        /// <summary>
        /// Null until Init runs, which is why every static query checks it first.
        /// </summary>
        private static PortalUIManager _instance;

        /// <summary>
        /// Destinations for the list and the map, without the portal the selector was opened from
        /// (that one is kept in _sourceEntry). Rebuilt on each ShowUI and kept sorted
        /// favourites-first by SortEntries.
        /// </summary>
        private readonly List<PortalEntry> _entries = new List<PortalEntry>();
        /// <summary>
        /// The entry shown in the details panel and highlighted on the map. ResolveDetails applies
        /// its result only if this still points at the entry it fetched for.
        /// </summary>
        private PortalEntry _selected;
        /// <summary>
        /// Gate for the whole of OnGUI. Nothing is drawn while it is false, apart from the deferred
        /// focus release.
        /// </summary>
        private bool _isVisible;
        /// <summary>
        /// Picks the config window over the selector. It also exempts the window from the rule that
        /// closes it once the large map is gone.
        /// </summary>
        private bool _isConfigMode;
        /// <summary>
        /// One scroll position shared by the slim list and the full list.
        /// </summary>
        private Vector2 _scrollPos = Vector2.zero;
        private string _searchFilter = "";
        /// <summary>
        /// PIN typed in the details panel. The modal keeps its own text in _pinModalInput.
        /// </summary>
        private string _pinInput = "";
        /// <summary>
        /// Whether the details panel shows a PIN row. It is set from the registry's lock flag at
        /// selection and set again once ApplyDetails has read the real PIN.
        /// </summary>
        private bool _showPinPrompt;
        /// <summary>
        /// One-shot request. DrawSelectUI handles it right after laying out the search field,
        /// because IMGUI can only focus a named control once it exists this frame.
        /// </summary>
        private bool _focusSearchPending;

        // Snapshot preview for the selected portal, read from the
        // PortalSnapshot byte array on the portal's ZDO. Destroyed on
        // selection change and on close so the texture's memory is
        // reclaimed.
        private Texture2D _previewTex;
        /// <summary>
        /// While true and a portal is selected, OnGUI draws the full-size preview in place of the
        /// selector.
        /// </summary>
        private bool _previewExpanded;

        // Portal details (PIN, snapshot) arrive asynchronously from the
        // portal's ZDO and are kept on the entry they were fetched for.
        private enum DetailState { Pending, Resolved, Unavailable }
        /// <summary>
        /// One row of the selector, built from a PortalRegistry entry. Pin is only filled, and
        /// Details only leaves Pending, when ApplyDetails or a failed fetch sets them.
        /// </summary>
        private sealed class PortalEntry
        {
            public ZDOID Id;
            public string Tag;
            public string Pin;
            public string Creator;
            public Vector3 Pos;
            public Quaternion Rot;
            public Heightmap.Biome Biome;
            /// <summary>
            /// Measured from the player once, in BuildEntries, and not updated as the player moves.
            /// </summary>
            public float Distance;
            public string Label;          // precomputed row text
            public string SearchKey;      // precomputed, pre-lowered
            /// <summary>
            /// Starts as the registry's flag. ApplyDetails sets it again from whether the fetched
            /// PIN is non-empty.
            /// </summary>
            public bool Locked;
            public bool Fav;
            public string Icon;           // admin-assigned map icon (bundled sprite name)
            public DetailState Details = DetailState.Pending;
            public Minimap.PinData MapPin; // the marker we put on the map, so it can be recoloured
        }
        /// <summary>
        /// Handle to the single running ResolveDetails coroutine, or null. StopDetailFetch must run
        /// before a new one starts so that only one fetch is in flight.
        /// </summary>
        private Coroutine _detailFetch;

        /// <summary>
        /// Pending name for the portal being configured, written to its ZDO only when Save is
        /// pressed.
        /// </summary>
        private string _configName = "";
        /// <summary>
        /// Pending PIN text. It is only saved while _configHasPin is on; otherwise Save stores an
        /// empty string.
        /// </summary>
        private string _configPin = "";
        /// <summary>
        /// Starts as true when the portal already has a non-empty stored PIN.
        /// </summary>
        private bool _configHasPin;

        // Closing the portal-config window returns to the selector
        // when the selector was what opened it.
        private bool _returnToSelect;

        // Control names let the rest of the mod tell when a text field
        // holds the keyboard.
        private const string SearchFieldName = "EvnoBex.Search";
        private const string PinFieldName    = "EvnoBex.Pin";
        private const string ConfigNameFieldName = "EvnoBex.ConfigName";
        private const string ConfigPinFieldName  = "EvnoBex.ConfigPin";
        /// <summary>
        /// Static so IsTextInputActive can answer without an instance. It is set again at the end
        /// of each drawing OnGUI from the name of the focused control.
        /// </summary>
        private static bool _fieldFocused;
        /// <summary>
        /// Deferred request, acted on at the top of the next OnGUI call before the visibility
        /// check. This lets a closed window still give up the keyboard.
        /// </summary>
        private bool _releaseFocus;

        // The config window's icon choice is applied when Save is pressed,
        // so the pullout is a picker over the pending value.
        private string _configIcon = "";
        private bool _configFavorite = false;   // the heart, applied on Save
        private bool _iconPulloutOpen;
        private Vector2 _iconScroll;
        /// <summary>
        /// Rows of icons shown inline in the config window. When the choices do not fit, the last
        /// of these cells becomes the pullout button.
        /// </summary>
        private const int IconRowsInline = 2;
        private const string PinModalFieldName = "EvnoBex.PinModal";

        // Locked portals ask for their PIN in a modal of their own.
        // Admins skip it.
        private PortalEntry _pinTarget;
        private string _pinModalInput = "";
        private bool _focusPinModalPending;

        // Whether the slim view was up when the PIN modal opened, so
        // cancelling returns to it.
        private bool _pinReturnSlim;

        /// <summary>The keyboard belongs to a text field or a window that
        /// takes typing right now.</summary>
        public static bool IsTextInputActive()
        {
            // The config window and the PIN modal count as taking typing even when none of their
            // fields has focus.
            if (_fieldFocused) return true;
            return _instance != null && _instance._isVisible
                && (_instance._isConfigMode || _instance._pinTarget != null);
        }

        /// <summary>The portal whose selector or configuration is open
        /// right now, or null.</summary>
        public static TeleportWorld CurrentSourcePortal { get; private set; }

        /// <summary>The window wants the cursor while it is up.</summary>
        public static bool WantsCursor()
        {
            // True for every view, including config and the PIN modal, since all of them need a
            // free cursor.
            return _instance != null && _instance._isVisible;
        }

        /// <summary>True when the cursor is over a part the window actually
        /// draws.</summary>
        public static bool IsPointerOverWindow()
        {
            // With no instance, or with the window hidden, nothing is drawn, so the pointer cannot
            // be over it.
            if (_instance == null || !_instance._isVisible) return false;
            // The config window, the PIN modal and the full-size preview are treated as covering
            // the whole screen, so any pointer position counts.
            if (_instance._isConfigMode) return true;
            if (_instance._pinTarget != null) return true;
            if (_instance._previewExpanded) return true;
            Vector3 pointer = ZInput.pointerPosition;
            // Input reports y from the bottom of the screen, while GUI rects measure from the top.
            // With a 1080-pixel screen, a pointer at y 100 becomes GUI y 980.
            Vector2 guiPoint = new Vector2(pointer.x, Screen.height - pointer.y);
            // Uses the same rect the selector is drawn with, so the test matches what is on
            // screen, the slim width included.
            return SelectWindowRect().Contains(guiPoint);
        }

        private PortalEntry _sourceEntry;

        /// <summary>The selector window specifically — not the config
        /// window, not the PIN modal, not the full-size preview.</summary>
        public static bool IsSelectUIVisible()
        {
            return _instance != null && _instance._isVisible
                && !_instance._isConfigMode
                && _instance._pinTarget == null
                && !_instance._previewExpanded;
        }

        /// <summary>A portal marker lies within the radius of the given
        /// world point.</summary>
        public static bool HasEntryNear(Vector3 world, float radius)
        {
            // Uses the same nearest-marker search as a map click, so it reports false whenever
            // markers are turned off.
            return _instance != null && _instance.FindEntryNear(world, radius) != null;
        }

        // Set by a map click on a portal marker, so the double-click that
        // may follow is not handled by the map as well.
        private static float _suppressDblClickUntil;

        /// <summary>
        /// A left-click on the open map near a portal marker: select it when
        /// it is not the one already selected, otherwise travel, or ask for
        /// the PIN when it is locked and the player is not an admin.
        /// </summary>
        public static bool HandleMapClick(Vector3 world, float radius)
        {
            if (!IsSelectUIVisible()) return false;
            PortalEntry hit = _instance.FindEntryNear(world, radius);
            if (hit == null) return false;

            // For 0.6 seconds of unscaled time, SuppressMapDblClick reports true, so a second
            // click on the marker is not also taken by the map.
            _suppressDblClickUntil = UnityEngine.Time.unscaledTime + 0.6f;

            // A click on the marker that is already selected travels, or opens the PIN modal. A
            // click on any other marker selects it, leaves the slim view so its details appear,
            // and does not recentre the map under the cursor.
            if (_instance._selected == hit) {
                _instance.GoOrPrompt(hit);
            } else {
                _instance._slim = false;
                _instance.Select(hit, false);
            }
            return true;
        }

        /// <summary>A portal marker click happened moments ago.</summary>
        public static bool SuppressMapDblClick()
        {
            return UnityEngine.Time.unscaledTime < _suppressDblClickUntil;
        }

        /// <summary>
        /// Finds the nearest listed portal on the ground plane and ignores height. The source
        /// portal is not in _entries, so its marker never matches. Returns null when markers are
        /// turned off, so the map handles the click itself.
        /// </summary>
        private PortalEntry FindEntryNear(Vector3 world, float radius)
        {
            if (!Configuration.showPortalPinsOnMap.Value) return null;

            PortalEntry best = null;
            float bestDist = radius;
            foreach (var e in _entries) {
                float dx = e.Pos.x - world.x;
                float dz = e.Pos.z - world.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                // The best distance starts at the radius and shrinks as closer entries are found.
                // With radius 10 and entries 6 and 4 away, the one at 4 wins; on a tie the later
                // entry wins because of the <=.
                if (d <= bestDist) { bestDist = d; best = e; }
            }
            return best;
        }

        private void GoOrPrompt(PortalEntry e)
        {
            // Admins skip the PIN even on locked portals.
            if (e.Locked && !Configuration.IsAdmin()) OpenPinModal(e);
            else ExecuteTeleport(e);
        }

        /// <summary>Ask for the PIN of a locked portal the player picked.
        /// The portal's details are fetched again so the PIN is current.</summary>
        private void OpenPinModal(PortalEntry e)
        {
            // Setting _pinTarget is what opens the modal. OnGUI checks it before every other view.
            _pinTarget = e;
            _pinModalInput = "";
            _focusPinModalPending = true;

            // Remembered so that cancelling returns to the same view.
            _pinReturnSlim = _slim;
            // ResolveDetails applies its result only to the entry that is selected, so the target
            // has to be made the selection before the fetch starts.
            _selected = e;

            StopDetailFetch();
            // Reset to Pending so SubmitPinModal refuses input until the fresh PIN has arrived.
            e.Details = DetailState.Pending;
            _detailFetch = StartCoroutine(ResolveDetails(e));

            // The map is hidden behind the modal. OnGUI skips its close-when-the-map-closes rule
            // while _pinTarget is set.
            if (Minimap.instance != null)
                Minimap.instance.SetMapMode(Minimap.MapMode.None);
        }

        /// <summary>
        /// Leaves _selected and the fetch alone, so the details panel still shows the portal the
        /// modal was for.
        /// </summary>
        private void ClosePinModal()
        {
            _pinTarget = null;
            _pinModalInput = "";
            _releaseFocus = true;
            // The large map is opened again here; otherwise OnGUI would see the map closed on the
            // next frame and hide the selector.
            _slim = _pinReturnSlim;
            if (Minimap.instance != null)
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        }

        private void SubmitPinModal()
        {
            // Called from both the Enter key and the Unlock button. It returns without effect when
            // the modal has already closed.
            PortalEntry e = _pinTarget;
            if (e == null) return;

            // Until the detail fetch lands e.Pin is empty, so nothing is
            // checked against it before then.
            if (e.Details == DetailState.Pending)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Still reading that portal...");
                return;
            }
            if (e.Details == DetailState.Unavailable)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "That portal could not be reached.");
                return;
            }
            // An exact string match. If the refetch found no stored PIN, the empty input matches
            // and travel goes ahead.
            if (_pinModalInput == e.Pin)
            {
                // The target is cleared before the teleport, so the callers' _pinTarget null check
                // sees the modal as closed and stops drawing it.
                _pinTarget = null;
                _pinModalInput = "";
                ExecuteTeleport(e);
            }
            else
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Wrong PIN!");
                // A wrong PIN empties the field and leaves the modal open.
                _pinModalInput = "";
            }
        }

        private void DrawPinModal()
        {
            // Enter unlocks — handled before the panel is laid out so the
            // keypress is consumed this frame.
            Event ev = Event.current;
            if (ev != null && ev.type == EventType.KeyDown
                && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
            {
                ev.Use();
                SubmitPinModal();
                // A correct PIN has already teleported and closed the window, so the rest of the
                // modal must not be laid out.
                if (_pinTarget == null) return;   // modal just closed
            }

            // 440 by 300 scaled units, limited to the screen less 80 pixels, and centred on whole
            // pixels.
            float w = Mathf.Min(Screen.width - 80f, GalrotroUITheme.S(440f));
            float h = Mathf.Min(Screen.height - 80f, GalrotroUITheme.S(300f));
            Rect win = new Rect(
                Mathf.Round((Screen.width - w) * 0.5f),
                Mathf.Round((Screen.height - h) * 0.5f),
                w, h);

            GalrotroUITheme.DrawWindow(win, "PIN Required");
            Rect body = GalrotroUITheme.Body(win);

            float y = body.y;
            float rowH = GalrotroUITheme.S(24f);
            float fieldH = GalrotroUITheme.S(30f);

            GUI.Label(new Rect(body.x, y, body.width, rowH), _pinTarget.Tag, GalrotroUITheme.SubTitle);
            y += rowH + 10f;

            GUI.SetNextControlName(PinModalFieldName);
            // Masked with '*' and limited to 10 characters.
            _pinModalInput = GUI.PasswordField(
                new Rect(body.x, y, body.width, fieldH), _pinModalInput, '*', 10, GalrotroUITheme.Field);

            // Focus is given after the field is declared, because IMGUI can only focus a control
            // that exists this frame.
            if (_focusPinModalPending)
            {
                _focusPinModalPending = false;
                GUI.FocusControl(PinModalFieldName);
            }

            float btnH = GalrotroUITheme.S(40f);
            // Each button is half the body less 8 pixels, and the two are separated by 16, so
            // together they span the full body width.
            float half = body.width * 0.5f - 8f;
            Rect unlockRect = new Rect(body.x, body.yMax - btnH, half, btnH);
            Rect cancelRect = new Rect(unlockRect.xMax + 16f, unlockRect.y, unlockRect.width, unlockRect.height);

            if (GUI.Button(unlockRect, "Unlock", GalrotroUITheme.Primary))
            {
                SubmitPinModal();
                if (_pinTarget == null) return;   // modal just closed
            }
            // Cancel runs ClosePinModal, which gives the large map back and restores the slim or
            // full view.
            if (GUI.Button(cancelRect, "Cancel", GalrotroUITheme.Primary))
            {
                ClosePinModal();
                return;
            }

            // The footer shows a waiting note while the PIN is still being read, so the player
            // knows why Unlock does nothing yet.
            GUI.Label(GalrotroUITheme.FooterLine(win),
                _pinTarget.Details == DetailState.Pending
                    ? "reading the portal..."
                    : "Enter unlocks  ·  Esc cancels",
                GalrotroUITheme.Footer);
        }

        /// <summary>
        /// Creates the host object once and marks it DontDestroyOnLoad so it survives scene loads.
        /// Later calls do nothing.
        /// </summary>
        public static void Init()
        {
            if (_instance == null) {
                GameObject go = new GameObject("PortalUIManager");
                _instance = go.AddComponent<PortalUIManager>();
                UnityEngine.Object.DontDestroyOnLoad(go);
            }
        }

        public static bool IsUIVisible()
        {
            return _instance != null && _instance._isVisible;
        }

        /// <summary>True only while the configure window is up.</summary>
        public static bool IsConfigUIVisible()
        {
            // False when the selector, the PIN modal or nothing is up.
            return _instance != null && _instance._isVisible && _instance._isConfigMode;
        }

        /// <summary>Open the destination selector for the portal the player
        /// is using. That portal is not listed as a destination.</summary>
        public static void ShowUI(TeleportWorld sourcePortal)
        {
            Configuration.LogDebug("PortalUIManager.ShowUI called.");
            if (_instance == null) Init();

            // Setting the source portal before BuildEntries is needed, because BuildEntries uses
            // it to keep the player's own portal out of the list.
            CurrentSourcePortal = sourcePortal;
            _instance._isConfigMode = false;
            _instance._isVisible = true;
            _instance._searchFilter = "";
            // Also clears any previous selection, fetch and preview.
            _instance.BuildEntries();
            Configuration.LogDebug($"Found {_instance._entries.Count} destination portals.");

            // The slim favourites view only opens when the setting asks for it and at least one
            // listed portal is a favourite, so the view is never empty on open.
            _instance._slim = Configuration.openFavoritesView.Value && _instance._entries.Exists(e => e.Fav);
            // Only the full view has a search field to focus.
            _instance._focusSearchPending = !_instance._slim
                && Configuration.focusSearchOnOpen != null && Configuration.focusSearchOnOpen.Value;

            if (Minimap.instance != null) {
                Configuration.LogDebug("Opening Large Minimap.");
                // The selector lives on the large map. OnGUI closes it as soon as the map leaves
                // Large mode.
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            }
            // Called after BuildEntries, since the markers are made from the fresh entries.
            _instance.AddMapPins();
        }

        /// <summary>Open the configuration window for a portal.</summary>
        public static void ShowConfigUI(TeleportWorld targetPortal)
        {
            Configuration.LogDebug("PortalUIManager.ShowConfigUI called.");
            if (_instance == null) Init();

            // A missing or invalid network view makes the call return before any window state is
            // touched.
            ZNetView view = targetPortal != null ? targetPortal.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) {
                Configuration.LogDebug("ShowConfigUI called for a portal with no valid ZNetView. Ignoring.");
                return;
            }

            // The selector's transient state is torn down first, so its markers, preview and PIN
            // text do not linger under the config window.
            _instance.StopDetailFetch();
            _instance.ClearMapPins();
            _instance.ClearPreview();
            _instance._selected = null;
            _instance._previewExpanded = false;
            _instance._showPinPrompt = false;
            _instance._pinInput = "";
            _instance._focusSearchPending = false;
            _instance._pinTarget = null;
            _instance._pinModalInput = "";
            // Remembered only when the selector, not another config window, was on screen, so
            // CloseConfig can reopen it.
            _instance._returnToSelect = _instance._isVisible && !_instance._isConfigMode;

            CurrentSourcePortal = targetPortal;
            _instance._isConfigMode = true;
            _instance._isVisible = true;

            ZDO zdo = view.GetZDO();
            // The pending fields are filled from the portal's ZDO. An empty stored PIN means the
            // lock starts off.
            _instance._configName = zdo.GetString(ZDOVars.s_tag, "");
            _instance._configPin = zdo.GetString("PortalPIN", "");
            _instance._configHasPin = !string.IsNullOrEmpty(_instance._configPin);
            _instance._configIcon = zdo.GetString("GalrotroPinIcon", "") ?? "";
            // Favourites are keyed by the portal's position, not its id.
            _instance._configFavorite = Favorites.IsFavorite(zdo.GetPosition());
            _instance._iconPulloutOpen = false;
            _instance._iconScroll = Vector2.zero;

            // The map is hidden. The config window is exempt from OnGUI's map check, so hiding it
            // does not close the window.
            if (Minimap.instance != null)
                Minimap.instance.SetMapMode(Minimap.MapMode.None);
        }

        /// <summary>
        /// Safe to call with no instance. It then only clears the source portal and closes the
        /// large map.
        /// </summary>
        public static void HideUI()
        {
            Configuration.LogDebug("PortalUIManager.HideUI called.");
            if (_instance != null) {
                _instance._isVisible = false;
                _instance._isConfigMode = false;
                _instance._iconPulloutOpen = false;
                _instance._selected = null;
                _instance._showPinPrompt = false;
                _instance._pinInput = "";
                _instance._previewExpanded = false;
                _instance._focusSearchPending = false;
                _instance._pinTarget = null;
                _instance._pinModalInput = "";
                _instance._focusPinModalPending = false;
                // The fetch, markers and preview are released here, so nothing from a closed
                // window keeps running or stays on the map.
                _instance.StopDetailFetch();
                _instance.ClearMapPins();
                _instance.ClearPreview();
                // Pairs with the Suspend in AddMapPins, giving the map back to the mod's always-on
                // portal pins.
                PortalMapPins.Resume();
                _fieldFocused = false;
                // The keyboard is freed on the next OnGUI, which runs its release step even while
                // hidden.
                _instance._releaseFocus = true;
            }
            CurrentSourcePortal = null;

            // The map is closed only if it is in Large mode; any other mode is left as it is.
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) {
                Configuration.LogDebug("Closing Large Minimap.");
                Minimap.instance.SetMapMode(Minimap.MapMode.None);
            }
        }

        /// <summary>
        /// Rebuilds the list from PortalRegistry. It starts by dropping the old selection, fetch
        /// and preview, since they point at entries being thrown away.
        /// </summary>
        private void BuildEntries()
        {
            _entries.Clear();
            _selected = null;
            _showPinPrompt = false;
            _pinInput = "";
            _previewExpanded = false;
            StopDetailFetch();
            ClearPreview();

            // The source portal is matched by ZDO id. Without a valid view this stays ZDOID.None.
            ZDOID sourceId = ZDOID.None;
            if (CurrentSourcePortal != null) {
                ZNetView view = CurrentSourcePortal.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                    sourceId = view.GetZDO().m_uid;
            }
            // With no local player, distances are measured from the world origin.
            Vector3 playerPos = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position : Vector3.zero;

            _sourceEntry = null;
            foreach (PortalRegistry.Entry r in PortalRegistry.GetEntries()) {
                // Angle brackets are neutralised first, because the name goes into rich text.
                // Empty results get placeholder names.
                string tag = Sanitise(r.Tag);
                if (string.IsNullOrEmpty(tag)) tag = "Unnamed portal";
                string creator = Sanitise(r.Creator);
                if (string.IsNullOrEmpty(creator)) creator = "Unknown";

                Vector3 pos = r.Pos;
                var entry = new PortalEntry {
                    Id = r.Id,
                    Tag = tag,
                    Creator = creator,
                    Pos = pos,
                    Rot = r.Rot,
                    Biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.None,
                    Distance = Vector3.Distance(playerPos, pos),
                    Locked = r.Locked,
                    Fav = Favorites.IsFavorite(pos),
                    Icon = r.Icon
                };
                // Lowered once here, so the filters only have to lower the search text and compare
                // ordinally.
                entry.SearchKey = tag.ToLowerInvariant();
                // Two-line rich-text row: the bold name with optional lock and concealed tags,
                // then biome, whole-metre distance and creator. A distance of 1234.6 shows as
                // 1235m.
                entry.Label = "<b>" + tag + "</b>"
                    + (entry.Locked ? "   <color=#E0736B>[LOCKED]</color>" : "")
                    + (r.Concealed ? "   <color=#9A9182>[FOUND]</color>" : "")
                    + "\n<size=11><color=#9A9182>" + PrettyBiome(entry.Biome) + "   ·   "
                    + $"{Mathf.RoundToInt(entry.Distance)}m   ·   {creator}</color></size>";

                // The source portal is kept aside: marked on the map with "(here)" but not listed,
                // and not found by map clicks. Its icon comes from its own ZDO when that can be
                // read, falling back to the registry's.
                if (r.Id == sourceId) {
                    entry.Tag = tag + "  (here)";
                    entry.Icon = LiveIconOf(CurrentSourcePortal) ?? r.Icon;
                    _sourceEntry = entry;
                } else {
                    _entries.Add(entry);
                }
            }
            // The list has to be ordered before the first draw, because both views walk it in
            // order.
            SortEntries();
        }

        /// <summary>The icon currently stored on the portal's own ZDO, or
        /// null when it cannot be read.</summary>
        private static string LiveIconOf(TeleportWorld portal)
        {
            // Returns "" when the ZDO holds no icon and null only when it cannot be read. The
            // caller's ?? therefore falls back to the registry value only on failure.
            try {
                if (portal == null) return null;
                ZNetView view = portal.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return null;
                return view.GetZDO().GetString("GalrotroPinIcon", "") ?? "";
            } catch {
                return null;
            }
        }

        // Favourites first, then by name.
        private void SortEntries()
        {
            // Favourites sort before non-favourites, then names compare ordinally ignoring case. A
            // favourite "zeta" sorts above a plain "Alpha", and "alpha" sorts above "Beta".
            _entries.Sort((a, b) => a.Fav != b.Fav
                ? (a.Fav ? -1 : 1)
                : string.Compare(a.Tag, b.Tag, StringComparison.OrdinalIgnoreCase));
        }

        // Names end up in rich text, so angle brackets are neutralised.
        private static string Sanitise(string s)
        {
            // Null and empty come back unchanged for the caller's fallback. "<b>x</b>" becomes
            // "(b)x(/b)".
            if (string.IsNullOrEmpty(s)) return s;
            return s.Replace('<', '(').Replace('>', ')');
        }

        private static string PrettyBiome(Heightmap.Biome biome)
        {
            // Inserts a space before every capital after the first character, so "BlackForest"
            // becomes "Black Forest". The +4 only presizes the builder.
            string raw = biome.ToString();
            var sb = new StringBuilder(raw.Length + 4);
            for (int i = 0; i < raw.Length; i++) {
                if (i > 0 && char.IsUpper(raw[i])) sb.Append(' ');
                sb.Append(raw[i]);
            }
            return sb.ToString();
        }

        /// <summary>Centre the map on a point, shifted so the point lands in
        /// the middle of the part of the screen the window leaves free.</summary>
        private static void ShowPointClearOfWindow(Vector3 point)
        {
            // Without a minimap there is nothing to move, so the call does nothing.
            Minimap m = Minimap.instance;
            if (m == null) return;

            float worldShift = 0f;
            try {
                RectTransform t = m.m_mapImageLarge != null
                    ? m.m_mapImageLarge.transform as RectTransform : null;
                if (t != null && Screen.width > 0 && t.rect.height > 0f) {
                    float aspect = t.rect.width / t.rect.height;
                    // The number of world units the large map image spans across its width at the
                    // current zoom. The shift below is a fraction of that span.
                    float pixelToWorld = m.m_largeZoom * aspect * m.m_textureSize * m.m_pixelSize;

                    // If the free area's centre is at 0.7 of the screen width, the shift is 0.2 of
                    // the span. Subtracting it from x moves the map so the point lands 20% of the
                    // screen right of centre.
                    worldShift = (FreeCentreFraction() - 0.5f) * pixelToWorld;
                }
            } catch (Exception e) {
                // Any failure falls back to plain centring. The selection still works; the point
                // may just sit under the window.
                worldShift = 0f;
                Plugin.Log.LogError("EvnoBex: could not offset the map for the window (non-fatal). Reason: " + e);
            }

            // Only x is shifted, which assumes the map's horizontal axis runs along world x.
            m.ShowPointOnMap(new Vector3(point.x - worldShift, point.y, point.z));
        }

        /// <summary>The centre of the screen area right of the window, as a
        /// fraction of the screen width.</summary>
        private static float FreeCentreFraction()
        {
            // A zero-width screen gives the plain centre and avoids dividing by zero.
            if (Screen.width <= 0) return 0.5f;
            float wx = SelectWindowRect().xMax / Screen.width;
            // Midway between the window's right edge and the screen's right edge. Right edge 768
            // on a 1920 screen gives 0.4, and the centre is (0.4 + 1) / 2 = 0.7.
            return Mathf.Clamp01((wx + 1f) * 0.5f);
        }

        /// <summary>Where a message drawn at screen centre should be shifted
        /// so it sits in the free part of the screen, or 0 when no selector
        /// is up. In pixels, positive meaning to the right.</summary>
        public static float CentreMessageOffset()
        {
            // The config window is centred and no selector is up in that mode, so messages stay
            // where they are.
            if (_instance == null || !_instance._isVisible || _instance._isConfigMode) return 0f;
            if (Screen.width <= 0) return 0f;
            // With a free centre of 0.7 on a 1920 screen, messages move 0.2 × 1920 = 384 pixels to
            // the right.
            return (FreeCentreFraction() - 0.5f) * Screen.width;
        }

        /// <summary>Every entry that belongs on the map — the listed
        /// destinations plus the portal the selector was opened from.</summary>
        private IEnumerable<PortalEntry> MarkableEntries()
        {
            // The source portal comes last, after every listed destination.
            foreach (var e in _entries) yield return e;
            if (_sourceEntry != null) yield return _sourceEntry;
        }

        // One marker per portal, rebuilt wholesale when the selector opens.
        private readonly List<Minimap.PinData> _pins = new List<Minimap.PinData>();

        /// <summary>
        /// Replaces every marker, so calling it twice does not duplicate them.
        /// </summary>
        private void AddMapPins()
        {
            // Removes the old markers before the always-on pins are suspended and new ones added.
            ClearMapPins();
            // The mod's own always-on portal pins step aside while these
            // are up.
            PortalMapPins.Suspend();

            // Suspend has already run, so HideUI's Resume pairs with it even when markers are
            // turned off.
            if (!Configuration.showPortalPinsOnMap.Value || Minimap.instance == null) return;

            try {
                PortalPinIcon style = Configuration.portalPinIcon.Value;
                // Style values below 100 are used directly as the map's built-in pin types. Higher
                // values use the Icon4 type with one of the mod's bundled sprites swapped in.
                bool builtIn = (int)style < 100;
                Minimap.PinType type = builtIn ? (Minimap.PinType)style : Minimap.PinType.Icon4;
                Sprite icon = builtIn ? null : GalrotroPinIcon.Get(style);

                foreach (var e in MarkableEntries()) {
                    // A portal the admin gave its own bundled icon wears it;
                    // every other portal keeps the map-wide choice.
                    Sprite byName = GalrotroPinIcon.GetByName(e.Icon);
                    Sprite sprite = byName ?? icon;
                    // A per-portal sprite always uses the Icon4 type, so it can carry a custom
                    // sprite whatever the map-wide style is.
                    Minimap.PinType kind = byName != null ? Minimap.PinType.Icon4 : type;

                    e.MapPin = Minimap.instance.AddPin(e.Pos, kind, e.Tag,
                        false, false, 0L, default(Splatform.PlatformUserID));
                    // Only markers the map actually created are kept, so ClearMapPins and
                    // StyleMapPins never meet a null they added.
                    if (e.MapPin != null) {
                        // the sprite is swapped in after construction
                        if (sprite != null) e.MapPin.m_icon = sprite;
                        _pins.Add(e.MapPin);
                    }
                }
                // Recording the library revision used tells StyleMapPins when the icons are stale.
                _styledRevision = GalrotroPinLibrary.Revision;
                Configuration.LogDebug(
                    $"Marked {_pins.Count} portals on the map.");
            } catch (Exception ex) {
                Plugin.Log.LogError("EvnoBex: could not mark portals on the map (non-fatal). Reason: " + ex);
            }
        }

        /// <summary>
        /// The marker icons, redone in place — for when the icon library
        /// changes after the markers were added.
        /// </summary>
        private void RefreshPinIcons()
        {
            // Runs when the icon library revision has moved on. It re-resolves every marker's
            // sprite in place instead of rebuilding the markers.
            try {
                if (Minimap.instance == null) return;
                PortalPinIcon style = Configuration.portalPinIcon.Value;
                // A built-in style has no map-wide sprite, so only portals with their own icon can
                // change here.
                Sprite sprite = (int)style < 100
                    ? null : GalrotroPinIcon.Get(style);

                bool any = false;
                foreach (var e in MarkableEntries()) {
                    if (e.MapPin == null) continue;
                    // per-portal icon wins over the map-wide one
                    Sprite s = GalrotroPinIcon.GetByName(e.Icon) ?? sprite;
                    // Skips markers with nothing resolved or already showing the right sprite, so
                    // a pin update is only requested when something changed.
                    if (s == null || e.MapPin.m_icon == s) continue;

                    e.MapPin.m_icon = s;
                    if (e.MapPin.m_iconElement != null)
                        e.MapPin.m_iconElement.sprite = s;
                    any = true;
                }
                // The flag asks the map to redraw its pins on its next update.
                if (any) Minimap.instance.m_pinUpdateRequired = true;
            } catch (Exception ex) {
                Plugin.Log.LogError("EvnoBex: refreshing the map marker icons failed (non-fatal). Reason: " + ex);
            }
        }

        private void ClearMapPins()
        {
            // Nothing to remove also means the entries' MapPin references are left alone.
            if (_pins.Count == 0) return;

            try {
                if (Minimap.instance != null)
                    foreach (var pin in _pins) Minimap.instance.RemovePin(pin);
            } catch (Exception ex) {
                Plugin.Log.LogError("EvnoBex: could not clear the portal map markers (non-fatal). Reason: " + ex);
            }
            // The list is cleared even if removal threw, so later calls do not try the same pins
            // again.
            _pins.Clear();
            foreach (var e in _entries) e.MapPin = null;
        }

        /// <summary>
        /// Only asks the map for a pin update. The selected marker is restyled from _selected by
        /// StyleMapPins.
        /// </summary>
        private void HighlightPin(PortalEntry selected)
        {
            // Repainting lives in StyleMapPins.
            if (Minimap.instance != null)
                Minimap.instance.m_pinUpdateRequired = true;
        }

        // The selected portal's marker is drawn larger and in the highlight
        // colour, icon and name alike; every marker keeps its icon's aspect.
        private static readonly Color SelectedPinColour = new Color(1.0f, 0.24f, 0.2f, 1f);
        /// <summary>
        /// The selected marker's element is drawn at 1.3 times its normal size. Every other marker
        /// is set back to scale 1.
        /// </summary>
        private const float SelectedPinScale = 1.3f;
        // The icon library revision the markers were last drawn with.
        private static int _styledRevision = -1;

        /// <summary>
        /// Static so it can be called from outside the instance. It returns at once when there is
        /// no instance or no markers.
        /// </summary>
        public static void StyleMapPins()
        {
            if (_instance == null || _instance._pins.Count == 0) return;

            // A changed icon library redoes the sprites before the scale and colour pass below.
            if (_styledRevision != GalrotroPinLibrary.Revision) {
                _styledRevision = GalrotroPinLibrary.Revision;
                _instance.RefreshPinIcons();
            }

            Minimap.PinData selected =
                _instance._selected != null ? _instance._selected.MapPin : null;

            foreach (var pin in _instance._pins) {
                if (pin == null) continue;
                bool isSelected = (pin == selected);

                if (pin.m_uiElement != null) {
                    var wantScale = isSelected
                        ? new Vector3(SelectedPinScale, SelectedPinScale, 1f)
                        : Vector3.one;
                    // Scale and aspect are only assigned when they differ from what is there.
                    if (pin.m_uiElement.localScale != wantScale)
                        pin.m_uiElement.localScale = wantScale;
                }

                // Aspect-correct icons.
                if (pin.m_iconElement != null && !pin.m_iconElement.preserveAspect)
                    pin.m_iconElement.preserveAspect = true;

                // Only the selected marker's icon and name colours are written here. The alpha is
                // kept so the map's own fading still applies.
                if (isSelected) {
                    // icon: our colour, alpha kept
                    if (pin.m_iconElement != null) {
                        Color c = pin.m_iconElement.color;
                        pin.m_iconElement.color = new Color(SelectedPinColour.r, SelectedPinColour.g, SelectedPinColour.b, c.a);
                    }

                    // name: coloured separately from the icon
                    if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText != null) {
                        Color t = pin.m_NamePinData.PinNameText.color;
                        pin.m_NamePinData.PinNameText.color = new Color(SelectedPinColour.r, SelectedPinColour.g, SelectedPinColour.b, t.a);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the handle, so a later check treats the fetch as gone.
        /// </summary>
        private void StopDetailFetch()
        {
            if (_detailFetch == null) return;
            StopCoroutine(_detailFetch);
            _detailFetch = null;
        }

        // Reads the portal's ZDO, asking the server for it when it is not
        // here yet and giving up after a few seconds.
        private IEnumerator ResolveDetails(PortalEntry e)
        {
            // A ZDO already in memory is used at once, and the coroutine then finishes without
            // waiting.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(e.Id) : null;
            if (zdo == null && ZDOMan.instance != null) {
                Configuration.LogDebug(
                    $"Requesting ZDO {e.Id} from the server for portal details.");
                ZDOMan.instance.RequestZDO(e.Id);
                // Polls every 0.1 seconds for at most 6 seconds of real time, about 60 tries, so a
                // paused or slowed game clock does not stretch the wait.
                float deadline = Time.realtimeSinceStartup + 6f;
                while (zdo == null && Time.realtimeSinceStartup < deadline) {
                    yield return new WaitForSeconds(0.1f);
                    zdo = ZDOMan.instance.GetZDO(e.Id);
                }
            }
            // The handle is cleared before the result is applied, so a selection made from here on
            // can start a new fetch.
            _detailFetch = null;

            // If the selection changed while waiting, the result is dropped and the entry's
            // Details stay as they are.
            if (_selected != e) yield break; // user moved on, nothing to apply to

            // This case also covers a missing ZDOMan, where no request was ever made.
            if (zdo == null) {
                e.Details = DetailState.Unavailable;
                Configuration.LogDebug($"ZDO {e.Id} never arrived; portal details unavailable.");
                yield break;
            }

            ApplyDetails(e, zdo);
        }

        private void ApplyDetails(PortalEntry e, ZDO zdo)
        {
            try {
                // An empty PIN means unlocked, so a portal whose PIN was removed stops showing as
                // locked here.
                e.Pin = zdo.GetString("PortalPIN", "");
                e.Locked = !string.IsNullOrEmpty(e.Pin);
                e.Details = DetailState.Resolved;
                // Refreshes the details panel's PIN row from the real lock state, since the
                // registry's flag may differ.
                _showPinPrompt = e.Locked && !Configuration.IsAdmin();

                LoadPreview(zdo);
            } catch (Exception ex) {
                // Failure marks the entry Unavailable. The PIN checks then refuse it, while open
                // portals can still be travelled to.
                e.Details = DetailState.Unavailable;
                Plugin.Log.LogError("EvnoBex: reading portal details failed (non-fatal, travel still works). Reason: " + ex);
            }
        }

        private void ClearPreview()
        {
            // Stops the live feed too, so the full-size view never shows the previous portal's
            // feed.
            LivePreview.Stop();
            if (_previewTex == null) return;
            UnityEngine.Object.Destroy(_previewTex);
            _previewTex = null;
        }

        private void LoadPreview(ZDO zdo)
        {
            // The old texture is destroyed first, so switching between
            // portals does not leak textures.
            ClearPreview();
            // A missing or empty snapshot leaves _previewTex null. The views then show one of
            // their text notes instead.
            byte[] bytes = zdo.GetByteArray("PortalSnapshot", null);
            if (bytes == null || bytes.Length == 0) return;

            // A 2×2 placeholder texture. LoadImage resizes it to the decoded image.
            _previewTex = new Texture2D(2, 2);
            LoadImageViaReflection(_previewTex, bytes);
        }

        internal static void LoadImageViaReflection(Texture2D tex, byte[] data) =>
            LoadImageViaReflection(tex, data, false);

        // With markNonReadable the texture keeps no CPU-side copy, when the
        // overload exists.
        internal static void LoadImageViaReflection(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (markNonReadable && _loadImageNonReadableMethod == null)
                _loadImageNonReadableMethod = typeof(ImageConversion).GetMethod(
                    "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            if (markNonReadable && _loadImageNonReadableMethod != null) {
                _loadImageNonReadableMethod.Invoke(null, new object[] { tex, data, true });
                return;
            }

            if (_loadImageMethod == null) {
                _loadImageMethod = typeof(ImageConversion).GetMethod(
                    "LoadImage",
                    new Type[] { typeof(Texture2D), typeof(byte[]) });
            }
            // A null result from the two-argument lookup is not checked before Invoke.
            _loadImageMethod.Invoke(null, new object[] { tex, data });
        }

        private static MethodInfo _loadImageMethod;
        private static MethodInfo _loadImageNonReadableMethod;

        // The full-size preview: the live feed when there is one, else the
        // stored snapshot, scaled to fit.
        private void DrawExpandedPreview()
        {
            // Arrow keys page through the filtered list while the preview
            // stays up.
            Event ev = Event.current;
            if (ev != null && ev.type == EventType.KeyDown) {
                // Returning after a page leaves the rest of the view undrawn for this key event.
                // The next repaint draws the new selection.
                if (ev.keyCode == KeyCode.LeftArrow) { ev.Use(); CyclePreview(-1); return; }
                if (ev.keyCode == KeyCode.RightArrow) { ev.Use(); CyclePreview(1); return; }
            }

            GalrotroUITheme.DrawFill(new Rect(0f, 0f, Screen.width, Screen.height),
                new Color(0f, 0f, 0f, 0.86f));

            // Start (or refresh) the live feed for this portal before the
            // image is drawn.
            LivePreview.Tick(_selected.Id, _selected.Pos, _selected.Rot);
            // The stored snapshot is used only when this returns null.
            Texture live = LivePreview.CurrentTexture(_selected.Id);

            // The aspect comes from the live texture first, then the snapshot, then 16:9.
            float aspect = live != null && live.height > 0 ? (float)live.width / live.height
                : _previewTex != null && _previewTex.height > 0 ? (float)_previewTex.width / _previewTex.height
                : 16f / 9f;

            float sideRoom = 80f;
            float chrome = 36f + GalrotroUITheme.TitleHeight + GalrotroUITheme.FooterHeight;

            // Fits the image into the screen less margins, the side arrows and the chrome. On
            // 1920×1080 with 100 of chrome, w is 1792 and h is 1008, which exceeds 932, so h
            // becomes 932 and w about 1657.
            float maxW = Mathf.Max(240f, Screen.width - 48f - sideRoom);
            float maxH = Mathf.Max(160f, Screen.height - 48f - chrome);
            float w = maxW;
            float h = w / aspect;
            // Whichever limit binds decides both dimensions, so the aspect is kept.
            if (h > maxH) { h = maxH; w = h * aspect; }

            float totalW = w + sideRoom;
            float totalH = h + chrome;
            Rect win = new Rect(
                Mathf.Round((Screen.width - totalW) * 0.5f),
                Mathf.Round((Screen.height - totalH) * 0.5f),
                Mathf.Round(totalW), Mathf.Round(totalH));

            GalrotroUITheme.DrawWindow(win, _selected.Tag);
            Rect body = GalrotroUITheme.Body(win);

            // Right-drag to look around, wheel to zoom — while a live image
            // is on it.
            if (live != null && ev != null && body.Contains(ev.mousePosition)) {
                if (ev.type == EventType.MouseDrag && ev.button == 1) { LivePreview.AddLook(ev.delta.x, ev.delta.y); ev.Use(); }
                else if (ev.type == EventType.ScrollWheel) { LivePreview.AddZoom(ev.delta.y); ev.Use(); }
            }

            if (live != null)
                GUI.DrawTexture(body, live, ScaleMode.ScaleToFit);
            else if (_previewTex != null)
                GUI.DrawTexture(body, _previewTex, ScaleMode.ScaleToFit);
            else
                GUI.Label(body,
                    _selected.Details == DetailState.Pending ? "Reading portal..."
                    : _selected.Details == DetailState.Unavailable ? "Could not reach that portal."
                    : "No snapshot captured yet.", GalrotroUITheme.Note);

            GalrotroUITheme.DrawOutline(body,
                new Color(GalrotroUITheme.Gold.r, GalrotroUITheme.Gold.g, GalrotroUITheme.Gold.b, 0.8f), 1f);

            // The badge shows LIVE over a live texture, or GOING LIVE while the feed is active but
            // has no texture yet.
            DrawFeedBadge(body, live != null, LivePreview.Active);

            string hint = live != null ? "right-drag to look, wheel to zoom   ·   " : "";
            GUI.Label(GalrotroUITheme.FooterLine(win),
                $"{PrettyBiome(_selected.Biome)}   ·   {(int)_selected.Pos.x}, {(int)_selected.Pos.y}, {(int)_selected.Pos.z}"
                + "   ·   " + hint + "arrows flip through portals   ·   left-click to close",
                GalrotroUITheme.Footer);

            float gap = 12f;
            float arrowW = GalrotroUITheme.S(52f);
            float arrowH = GalrotroUITheme.S(96f);
            // The arrows sit just outside the window, kept at least 8 pixels from the screen
            // edges, and are centred vertically.
            Rect prevBtn = new Rect(Mathf.Max(8f, win.x - arrowW - gap),
                Mathf.Round((Screen.height - arrowH) * 0.5f), arrowW, arrowH);
            Rect nextBtn = new Rect(Mathf.Min(Screen.width - arrowW - 8f, win.xMax + gap),
                prevBtn.y, arrowW, arrowH);

            bool arrowClicked = false;
            if (GUI.Button(prevBtn, "<", GalrotroUITheme.Primary)) { CyclePreview(-1); arrowClicked = true; }
            if (GUI.Button(nextBtn, ">", GalrotroUITheme.Primary)) { CyclePreview(1); arrowClicked = true; }

            // The hover test is needed because the button consumes its click on mouse-down.
            // Without it, the release over an arrow would close the preview after paging.
            bool overArrow = ev != null && (prevBtn.Contains(ev.mousePosition) || nextBtn.Contains(ev.mousePosition));
            if (ev != null && ev.type == EventType.MouseUp && ev.button == 0 && !arrowClicked && !overArrow) {
                _previewExpanded = false;
                ev.Use();
            }
        }

        // A pulsing "LIVE" / "GOING LIVE" badge in the image's corner.
        private static void DrawFeedBadge(Rect image, bool isLive, bool warming)
        {
            if (!isLive && !warming) return;

            string text = isLive ? "LIVE" : "GOING LIVE";
            Color colour = isLive ? new Color(1f, 0.25f, 0.2f, 1f) : new Color(1f, 0.72f, 0.2f, 1f);
            float speed = isLive ? 3.2f : 1.5f;
            // Alpha pulses between 0.4 and 1.0. The live badge pulses at about twice the rate of
            // the starting one.
            colour.a = 0.4f + 0.6f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * speed));

            float pad = GalrotroUITheme.S(7f);
            float badgeH = GalrotroUITheme.S(24f);
            float dot = GalrotroUITheme.S(11f);
            float textW = GalrotroUITheme.Value.CalcSize(new GUIContent(text)).x;
            // Wide enough for three paddings, the dot and the text.
            Rect badge = new Rect(image.x + pad, image.y + pad, dot + textW + pad * 3f, badgeH);

            GalrotroUITheme.DrawFill(badge, new Color(0f, 0f, 0f, 0.66f));
            GalrotroUITheme.DrawOutline(badge, new Color(colour.r, colour.g, colour.b, 0.85f), 1f);
            GalrotroUITheme.DrawDot(new Rect(badge.x + pad, badge.y + (badgeH - dot) * 0.5f, dot, dot), colour);
            GUI.Label(new Rect(badge.x + pad * 2f + dot, badge.y, textW + pad, badgeH),
                "<color=#FFFFFF>" + text + "</color>", GalrotroUITheme.Value);
        }

        // Advance to the previous/next destination (wrapping at the ends)
        // while the big preview is up, using the same filter as the list.
        private void CyclePreview(int dir)
        {
            var candidates = new List<PortalEntry>();
            string filter = (_searchFilter ?? "").ToLowerInvariant();
            foreach (var e in _entries) {
                if (filter.Length <= 0 || e.SearchKey.IndexOf(filter, StringComparison.Ordinal) >= 0)
                    candidates.Add(e);
            }
            // If nothing matches the filter, the preview closes.
            if (candidates.Count == 0) { _previewExpanded = false; return; }

            int idx = _selected != null ? candidates.IndexOf(_selected) : -1;
            // Wraps at both ends. With 5 candidates, going back from index 0 gives (0 - 1 + 5) % 5
            // = 4. A selection missing from the filtered set jumps to the first candidate.
            idx = idx < 0 ? 0 : (idx + dir + candidates.Count) % candidates.Count;

            var target = candidates[idx];
            _selected = target;
            _showPinPrompt = target.Locked && !Configuration.IsAdmin();
            _pinInput = "";
            ClearPreview();
            StopDetailFetch();
            target.Details = DetailState.Pending;
            // Each page starts a fresh detail fetch. The snapshot appears once it arrives, and the
            // map is not recentred.
            _detailFetch = StartCoroutine(ResolveDetails(target));
            HighlightPin(target);
        }

        /// <summary>The config pullout's list: Default first (clearing the
        /// admin's pick), then every installed bundled icon — plus whatever
        /// icon this portal already has even if it is not installed here.</summary>
        private List<string> ConfigIconChoices()
        {
            // The empty string stands for Default, which clears the per-portal icon when saved.
            var choices = new List<string> { "" };
            choices.AddRange(GalrotroPinIcon.Names);
            // An icon not installed locally is still offered, so the current choice can be shown
            // as selected and saved unchanged.
            if (!string.IsNullOrEmpty(_configIcon) && !choices.Contains(_configIcon))
                choices.Add(_configIcon);
            return choices;
        }

        private static string ConfigIconLabel(string icon, Sprite resolved)
        {
            // Picks one of three labels for the chosen icon.
            if (string.IsNullOrEmpty(icon)) return "Default";
            string pretty = GalrotroPinIcon.Pretty(icon);
            if (resolved != null) return pretty;
            // Known to the library but not resolved yet means it is still
            // on its way from the server.
            if (GalrotroPinLibrary.Find(icon) == null)
                return pretty + "  <color=#9A9182>(not installed here)</color>";
            return pretty + "  <color=#9A9182>(arriving from the server...)</color>";
        }

        private static Rect IconCellRect(Rect area, int index, int perRow, float cell)
        {
            // Fills rows left to right with a 4-pixel gap. With 5 per row, index 7 lands in row 1,
            // column 2.
            int row = index / perRow;
            int col = index % perRow;
            return new Rect(area.x + col * cell, area.y + row * cell, cell - 4f, cell - 4f);
        }

        /// <summary>One cell per icon, selection outlined. Returns the clicked
        /// index (into choices) or -1.</summary>
        private int DrawIconGrid(Rect area, List<string> choices, int count, int perRow, float cell)
        {
            int clicked = -1;
            for (int i = 0; i < count && i < choices.Count; i++) {
                Rect r = IconCellRect(area, i, perRow, cell);
                string name = choices[i];
                if (string.Equals(name ?? "", _configIcon ?? "", StringComparison.OrdinalIgnoreCase))
                    GalrotroUITheme.DrawSelection(r);
                // The transparent button sits under the sprite or label, so the whole cell is
                // clickable.
                if (GUI.Button(r, GUIContent.none, GalrotroUITheme.ImageButton)) clicked = i;
                if (string.IsNullOrEmpty(name))
                    GUI.Label(r, "—", GalrotroUITheme.Note);
                else {
                    Sprite sp = GalrotroPinIcon.GetByName(name);
                    if (sp != null && sp.texture != null)
                        GUI.DrawTexture(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8),
                            sp.texture, ScaleMode.ScaleToFit, true);
                    else // not available as a sprite here — say so
                        GUI.Label(r, "<color=#9A9182>?</color>", GalrotroUITheme.Note);
                }
            }
            return clicked;
        }

        private void DrawConfigUI()
        {
            // A centred window of 540 by 520 scaled units, limited to the screen less 80 pixels.
            float w = Mathf.Min(Screen.width - 80f, GalrotroUITheme.S(540f));
            float h = Mathf.Min(Screen.height - 80f, GalrotroUITheme.S(520f));
            Rect win = new Rect(
                Mathf.Round((Screen.width - w) * 0.5f),
                Mathf.Round((Screen.height - h) * 0.5f), w, h);

            GalrotroUITheme.DrawWindow(win, "Portal Configuration");
            Rect body = GalrotroUITheme.Body(win);

            float y = body.y;
            float labelH = GalrotroUITheme.S(20f);
            float fieldH = GalrotroUITheme.S(28f);
            float btnW = GalrotroUITheme.S(200f);

            GUI.Label(new Rect(body.x, y, body.width, labelH), "Portal name", GalrotroUITheme.Header);
            y += labelH + 4f;
            GUI.SetNextControlName(ConfigNameFieldName);
            // The name is limited to 20 characters and saved as typed.
            _configName = GUI.TextField(new Rect(body.x, y, body.width, fieldH), _configName, 20, GalrotroUITheme.Field);

            y += fieldH + 16f;

            // --- Icon row -------------------------------------------------
            // The first icons inline, then a pullout for the rest; applied
            // like the name and the PIN, when Save is pressed.
            var choices = ConfigIconChoices();
            // The icon row is only shown when at least one icon exists besides Default.
            if (choices.Count > 1) {
                GUI.Label(new Rect(body.x, y, body.width, labelH), "Map icon", GalrotroUITheme.Header);
                y += labelH + 4f;

                float cell = GalrotroUITheme.S(44f);
                // With a 500-pixel body and 44-pixel cells, this gives 11 per row and 22 inline
                // cells. With 30 choices there is overflow: 21 icons are shown and the last cell
                // reads "+9".
                int perRow = Mathf.Max(1, Mathf.FloorToInt(body.width / cell));
                int inline = perRow * IconRowsInline;   // two rows across the content
                bool overflow = choices.Count > inline;
                int shown = overflow ? inline - 1 : choices.Count;   // last cell in-row is the button

                Rect gridArea = new Rect(body.x, y, body.width, cell * IconRowsInline);
                int picked = DrawIconGrid(gridArea, choices, shown, perRow, cell);
                // Picking from the inline grid closes the pullout.
                if (picked >= 0) {
                    _configIcon = choices[picked];
                    _iconPulloutOpen = false;
                }

                if (overflow) {
                    Rect moreRect = IconCellRect(gridArea, inline - 1, perRow, cell);
                    if (GUI.Button(moreRect, $"+{choices.Count - shown}\n▸", GalrotroUITheme.Button))
                        _iconPulloutOpen = !_iconPulloutOpen;
                }
                y += gridArea.height + 4f;

                GUI.Label(new Rect(body.x, y, body.width, labelH),
                    ConfigIconLabel(_configIcon, GalrotroPinIcon.GetByName(_configIcon)), GalrotroUITheme.Value);
                y += labelH + 12f;
            } else {
                // With no icons to pick, any pullout left open is closed.
                _iconPulloutOpen = false;
            }

            // PIN lock + the favourite heart on one row.
            float toggleW = Mathf.Min(btnW, (body.width - 12f) * 0.5f);
            Rect toggleRect = new Rect(body.x, y, toggleW, fieldH);
            Rect favToggleRect = new Rect(body.x + toggleW + 12f, y, toggleW, fieldH);
            if (GUI.Button(toggleRect, _configHasPin ? "PIN lock:  ON" : "PIN lock:  OFF", GalrotroUITheme.Button))
                _configHasPin = !_configHasPin;
            if (GUI.Button(favToggleRect, _configFavorite ? "Favorite:  ON" : "Favorite:  OFF", GalrotroUITheme.Button))
                _configFavorite = !_configFavorite;
            float heartSize = fieldH - GalrotroUITheme.S(10f);
            GalrotroUITheme.DrawHeartMark(
                new Rect(favToggleRect.x + 6f, favToggleRect.y + (fieldH - heartSize) * 0.5f, heartSize, heartSize), _configFavorite);
            y += fieldH + 12f;

            // The PIN field is only shown while the lock is on. The typed text stays in _configPin
            // even when the lock is turned off.
            if (_configHasPin) {
                GUI.Label(new Rect(body.x, y, body.width, labelH), "PIN", GalrotroUITheme.Header);
                y += labelH + 4f;
                GUI.SetNextControlName(ConfigPinFieldName);
                // The PIN is limited to 10 characters, the same as both PIN entry fields.
                _configPin = GUI.TextField(new Rect(body.x, y, btnW, fieldH),
                    _configPin, 10, GalrotroUITheme.Field);
            }

            float btnH = GalrotroUITheme.S(40f);
            float btnHalf = body.width * 0.5f - 8f;
            Rect saveRect = new Rect(body.x, body.yMax - btnH, btnHalf, btnH);
            Rect cancelRectConfig = new Rect(saveRect.xMax + 16f, saveRect.y, saveRect.width, saveRect.height);

            if (GUI.Button(saveRect, "Save", GalrotroUITheme.Primary))
            {
                // With the lock off an empty PIN is stored, which later reads as unlocked.
                string pinToSave = _configHasPin ? _configPin : "";

                ZNetView view = CurrentSourcePortal.GetComponent<ZNetView>();
                ZDO zdo = view.GetZDO();
                // Ownership of the ZDO is claimed when not already held, before any field is
                // written.
                if (!view.IsOwner())
                    view.ClaimOwnership();

                zdo.Set(ZDOVars.s_tag, _configName);
                zdo.Set("PortalPIN", pinToSave);
                zdo.Set("GalrotroPinIcon", _configIcon ?? "");

                // Toggle flips whatever is stored, so it is only called when
                // the pending choice differs from it.
                if (_configFavorite != Favorites.IsFavorite(zdo.GetPosition()))
                    Favorites.Toggle(zdo.GetPosition());

                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Portal configuration saved.");
                // Closing reopens the selector when the selector opened this window. Otherwise the
                // window hides.
                CloseConfig();
                return;
            }
            if (GUI.Button(cancelRectConfig, "Cancel", GalrotroUITheme.Primary))
            {
                CloseConfig();
                return;
            }

            GUI.Label(GalrotroUITheme.FooterLine(win),
                "A PIN is required from anyone but you and the server admins.",
                GalrotroUITheme.Footer);

            // Drawn after the main window so it appears above it.
            if (_iconPulloutOpen)
                DrawIconPullout(win, choices);
        }

        /// <summary>The configure-side icon window — pulls out beside the
        /// main editor while an admin is choosing the icon.</summary>
        private void DrawIconPullout(Rect win, List<string> choices)
        {
            // The pullout is placed to the right of the config window. If it would run off screen
            // it goes to the left, and if that fails it is centred.
            float pw = Mathf.Min(Screen.width - 40f, GalrotroUITheme.S(340f));
            float ph = Mathf.Min(Screen.height - 80f, GalrotroUITheme.S(420f));
            float px = win.xMax + 12f;
            if (px + pw > Screen.width - 10f) px = win.x - pw - 12f;
            if (px < 10f) px = Mathf.Max(10f, (Screen.width - pw) * 0.5f);

            Rect panel = new Rect(px, win.y, pw, ph);
            GalrotroUITheme.DrawWindow(panel, "Map Icons");
            Rect content = GalrotroUITheme.Body(panel);

            float cell = GalrotroUITheme.S(44f);
            // The grid is narrower than the panel to leave room for the scroll bar.
            float gw = content.width - GalrotroUITheme.S(18f);
            int perRow = Mathf.Max(1, Mathf.FloorToInt(gw / cell));
            // Rows are rounded up. 23 choices at 6 per row need 4 rows.
            int rows = Mathf.CeilToInt(choices.Count / (float)perRow);

            Rect view = new Rect(0f, 0f, gw, rows * cell);
            _iconScroll = GUI.BeginScrollView(content, _iconScroll, view);
            int picked = DrawIconGrid(view, choices, choices.Count, perRow, cell);
            GUI.EndScrollView();

            if (picked >= 0) {
                _configIcon = choices[picked];
                _iconPulloutOpen = false;
            }

            GUI.Label(GalrotroUITheme.FooterLine(panel),
                $"{choices.Count - 1} icon(s) available", GalrotroUITheme.Footer);
        }

        private void CloseConfig()
        {
            // Reopening through ShowUI rebuilds the list and markers, so the list is made fresh
            // after the edit.
            if (_returnToSelect && CurrentSourcePortal != null)
            {
                _returnToSelect = false;
                _iconPulloutOpen = false;   // belongs to the config window, not the selector
                ShowUI(CurrentSourcePortal);
                return;
            }
            HideUI();
        }

        /// <summary>
        /// Chooses the favourites-only view over the full selector. It is set in ShowUI and flipped
        /// by the « and » buttons.
        /// </summary>
        private bool _slim;

        private void OnGUI()
        {
            // Free the keyboard when a panel closes under a focused field.
            if (_releaseFocus) {
                _releaseFocus = false;
                _fieldFocused = false;
                GUI.FocusControl(null);
                GUIUtility.keyboardControl = 0;
            }

            if (!_isVisible) return;

            // The window can outlive the world it describes.
            if (ZNet.instance == null || Player.m_localPlayer == null) {
                Configuration.LogDebug("World or player is gone; closing the portal window.");
                HideUI();
                return;
            }

            GalrotroUITheme.EnsureBuilt();

            // Escape closes the PIN modal, then the big preview, then frees
            // the keyboard from a text field.
            if (Event.current != null && Event.current.type == EventType.KeyDown
                && Event.current.keyCode == KeyCode.Escape) {
                if (_pinTarget != null) {
                    Event.current.Use();
                    ClosePinModal();
                    return;
                }
                if (_previewExpanded) {
                    Event.current.Use();
                    _previewExpanded = false;
                } else if (_fieldFocused) {
                    _releaseFocus = true;
                    Event.current.Use();
                }
            }

            // The selector lives on the large map; when the map closes, so
            // does it.
            if (!_isConfigMode && _pinTarget == null
                && Minimap.instance != null
                && Minimap.instance.m_mode != Minimap.MapMode.Large) {
                HideUI();
                return;
            }

            // Only one view is drawn each call, chosen in this priority order.
            if (_pinTarget != null) DrawPinModal();
            else if (_isConfigMode) DrawConfigUI();
            else if (_previewExpanded && _selected != null) DrawExpandedPreview();
            else if (_slim) DrawSlimUI();
            else DrawSelectUI();

            // Read after drawing, so the focus set by this frame's controls is what
            // IsTextInputActive reports.
            string focused = GUI.GetNameOfFocusedControl();
            _fieldFocused = focused == SearchFieldName || focused == PinFieldName
                || focused == ConfigNameFieldName || focused == ConfigPinFieldName
                || focused == PinModalFieldName;
        }

        /// <summary>The selector window's rect, docked to the left edge —
        /// shared by drawing and the pointer test so they agree.</summary>
        private static Rect SelectWindowRect()
        {
            // The full view is 860 scaled units wide, or 640 when previews are off. The slim view
            // is 380 by 560.
            bool slim = _instance != null && _instance._slim;
            float fullW = (Configuration.showPreviews != null && !Configuration.showPreviews.Value) ? 640f : 860f;
            float w = GalrotroUITheme.S(slim ? 380f : fullW);
            float h = GalrotroUITheme.S(slim ? 560f : 660f);
            // The size is limited to the screen less 120 pixels across and 80 down.
            float ww = Mathf.Min(Screen.width - 120f, w);
            float wh = Mathf.Min(Screen.height - 80f, h);
            // Docked 52 pixels from the left, moved left on narrow screens to keep 20 pixels free
            // on the right, but never closer than 20 to the left edge.
            return new Rect(
                Mathf.Max(20f, Mathf.Min(52f, Screen.width - ww - 20f)),
                Mathf.Round((Screen.height - wh) * 0.5f),
                ww, wh);
        }

        private void DrawSelectUI()
        {
            Rect win = SelectWindowRect();
            GalrotroUITheme.DrawWindow(win, "Total Portal Control");
            Rect body = GalrotroUITheme.Body(win);

            // The list takes 54% of the body and the details take the rest, less a 20-pixel gap.
            float listW = Mathf.Round(body.width * 0.54f);
            Rect listCol = new Rect(body.x, body.y, listW, body.height);
            Rect detailCol = new Rect(listCol.xMax + 20f, body.y, body.width - listW - 20f, body.height);

            float rowH = GalrotroUITheme.S(26f);
            float labelW = GalrotroUITheme.S(54f);
            Rect searchRow = new Rect(listCol.x, listCol.y, listCol.width, rowH);
            GUI.Label(new Rect(searchRow.x, searchRow.y, labelW, searchRow.height), "Search", GalrotroUITheme.Header);
            GUI.SetNextControlName(SearchFieldName);
            _searchFilter = GUI.TextField(
                new Rect(searchRow.x + labelW + 4f, searchRow.y, searchRow.width - labelW - 4f, searchRow.height),
                _searchFilter, 32, GalrotroUITheme.Field);
            if (_focusSearchPending) {
                _focusSearchPending = false;
                GUI.FocusControl(SearchFieldName);
            }

            float closeW = GalrotroUITheme.S(92f);
            Rect closeRect = new Rect(detailCol.xMax - closeW, searchRow.y, closeW, rowH);
            // The buttons are placed right to left from Close, so each optional one shifts the
            // next.
            float nextX = closeRect.x;

            // The Configure button only appears when SecurityPatch.CanConfigure allows it for the
            // source portal.
            if (SecurityPatch.CanConfigure(CurrentSourcePortal)) {
                float configW = GalrotroUITheme.S(128f);
                nextX = closeRect.x - configW - 8f;
                if (GUI.Button(new Rect(nextX, searchRow.y, configW, rowH), "Configure", GalrotroUITheme.Button)) {
                    // ShowConfigUI sees the selector up and sets _returnToSelect, so leaving the
                    // config window comes back here.
                    ShowConfigUI(CurrentSourcePortal);
                    return;
                }
            }

            // The « button to the slim view only appears when there is a favourite to show.
            if (_entries.Exists(e => e.Fav)) {
                float slimW = GalrotroUITheme.S(34f);
                if (GUI.Button(new Rect(nextX - slimW - 8f, searchRow.y, slimW, rowH), "«", GalrotroUITheme.Button)) {
                    _slim = true;
                    // The search field may hold focus, so the keyboard is released on the way into
                    // the slim view.
                    _releaseFocus = true;
                    return;
                }
            }

            if (GUI.Button(closeRect, "Close", GalrotroUITheme.Button)) {
                HideUI();
                return;
            }

            Rect listArea = new Rect(listCol.x, searchRow.yMax + 12f, listCol.width, listCol.height - searchRow.height - 12f);
            GalrotroUITheme.DrawInset(listArea);
            // The list comes after the buttons, so a button that closes or switches the view
            // returns before the list is drawn.
            DrawPortalList(listArea);

            Rect detailArea = new Rect(detailCol.x, searchRow.yMax + 12f, detailCol.width, detailCol.height - searchRow.height - 12f);
            DrawDetails(detailArea);

            GUI.Label(GalrotroUITheme.FooterLine(win),
                "Type to filter  ·  click a map marker to select, click it again to travel  ·  the heart stars a favorite  ·  Esc frees the keyboard",
                GalrotroUITheme.Footer);
        }

        // The folded view: favourites only, one click travels.
        private void DrawSlimUI()
        {
            // Uses the slim rect from SelectWindowRect, since _slim is true whenever this view is
            // drawn.
            Rect win = SelectWindowRect();
            GalrotroUITheme.DrawWindow(win, "Favorites");
            Rect body = GalrotroUITheme.Body(win);

            float rowH = GalrotroUITheme.S(26f);
            float closeW = GalrotroUITheme.S(78f);
            float expandW = GalrotroUITheme.S(34f);

            if (GUI.Button(new Rect(body.xMax - closeW, body.y, closeW, rowH), "Close", GalrotroUITheme.Button)) {
                HideUI();
                return;
            }
            if (GUI.Button(new Rect(body.xMax - closeW - expandW - 8f, body.y, expandW, rowH), "»", GalrotroUITheme.Button)) {
                // Expanding asks for search focus, as ShowUI does for the full view.
                _slim = false;
                _focusSearchPending = true;
                return;
            }
            GUI.Label(new Rect(body.x, body.y, body.width - closeW - expandW - 16f, rowH), "Click to travel", GalrotroUITheme.Header);

            Rect listArea = new Rect(body.x, body.y + rowH + 10f, body.width, body.height - rowH - 10f);
            GalrotroUITheme.DrawInset(listArea);

            GUILayout.BeginArea(new Rect(listArea.x + 4f, listArea.y + 4f, listArea.width - 8f, listArea.height - 8f));
            _scrollPos = GUILayout.BeginScrollView(_scrollPos);

            // Counts the favourites drawn, for the empty-list note.
            int shown = 0;
            foreach (var e in _entries) {
                if (!e.Fav) continue;
                shown++;
                Rect row = GUILayoutUtility.GetRect(GUIContent.none, GalrotroUITheme.Row,
                    GUILayout.ExpandWidth(true), GUILayout.Height(GalrotroUITheme.S(44f)));
                // A click travels at once, or asks for the PIN when the portal is locked and the
                // player is not an admin.
                if (GUI.Button(row, e.Label, GalrotroUITheme.Row)) {
                    GoOrPrompt(e);
                    // The layout area and scroll view are closed before returning, since IMGUI
                    // needs every Begin matched in the same event.
                    GUILayout.EndScrollView();
                    GUILayout.EndArea();
                    return;
                }
            }
            if (shown == 0) {
                GUILayout.Space(24f);
                GUILayout.Label("No favorites in this world yet.\nExpand with » and mark some portals with the heart.",
                    GalrotroUITheme.Note);
            }

            GUILayout.EndScrollView();
            GUILayout.EndArea();

            GUI.Label(GalrotroUITheme.FooterLine(win), "one click travels  ·  » opens the full list", GalrotroUITheme.Footer);
        }

        private void DrawPortalList(Rect area)
        {
            GUILayout.BeginArea(new Rect(area.x + 4f, area.y + 4f, area.width - 8f, area.height - 8f));
            _scrollPos = GUILayout.BeginScrollView(_scrollPos);

            // The search text is lowered with the same invariant rules as the stored SearchKey.
            string filter = _searchFilter == null ? "" : _searchFilter.ToLowerInvariant();
            int shown = 0;
            bool favChanged = false;
            foreach (var e in _entries) {
                if (filter.Length > 0 && e.SearchKey.IndexOf(filter, StringComparison.Ordinal) < 0) continue;
                shown++;

                Rect row = GUILayoutUtility.GetRect(GUIContent.none, GalrotroUITheme.Row,
                    GUILayout.ExpandWidth(true), GUILayout.Height(GalrotroUITheme.S(44f)));
                if (_selected == e) GalrotroUITheme.DrawSelection(row);

                float heartW = GalrotroUITheme.S(30f);
                Rect labelRect = new Rect(row.x, row.y, row.width - heartW, row.height);
                Rect heartRect = new Rect(row.xMax - heartW, row.y, heartW, row.height);

                // A click selects and recentres the map. The row's selection outline is drawn
                // behind it.
                if (GUI.Button(labelRect, e.Label, GalrotroUITheme.Row))
                    Select(e, true);

                float heartSize = GalrotroUITheme.S(14f);
                Rect heartMark = new Rect(heartRect.center.x - heartSize * 0.5f,
                    heartRect.center.y - heartSize * 0.5f, heartSize, heartSize);
                // Updates both the stored favourites and the entry's flag, so the heart and the
                // sort change straight away.
                if (GUI.Button(heartRect, GUIContent.none, GUIStyle.none)) {
                    Favorites.Toggle(e.Pos);
                    e.Fav = !e.Fav;
                    favChanged = true;
                }
                GalrotroUITheme.DrawHeartMark(heartMark, e.Fav);
            }
            // The sort runs once after the loop, so the list being walked is not reordered
            // mid-walk.
            if (favChanged) SortEntries();

            if (shown == 0) {
                GUILayout.Space(24f);
                // Picks one of three notes: no row matches the search, the registry holds only the
                // portal in use, or the registry is still empty.
                GUILayout.Label(
                    _entries.Count > 0 ? "Nothing matches that search."
                    : PortalRegistry.GetEntries().Count > 0 ? "This is the only portal in the world."
                    : "Waiting for the server's portal list...",
                    GalrotroUITheme.Note);
            }

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        private void Select(PortalEntry e, bool recentreMap = true)
        {
            _selected = e;
            // Uses the registry's lock flag until ApplyDetails replaces it with the one read from
            // the portal.
            _showPinPrompt = e.Locked && !Configuration.IsAdmin();
            _pinInput = "";
            _previewExpanded = false;
            ClearPreview();
            StopDetailFetch();
            // Pending until the fetch finishes. The details panel and the PIN checks read this
            // state.
            e.Details = DetailState.Pending;
            _detailFetch = StartCoroutine(ResolveDetails(e));
            HighlightPin(e);
            // Map clicks pass false, so the map does not move under the cursor.
            if (recentreMap) ShowPointClearOfWindow(e.Pos);
        }

        private void DrawDetails(Rect area)
        {
            if (_selected == null) {
                GUI.Label(new Rect(area.x, area.y + area.height * 0.4f, area.width, GalrotroUITheme.S(40f)),
                    "Select a portal from the list.", GalrotroUITheme.Note);
                return;
            }

            PortalEntry e = _selected;
            float y = area.y;

            if (Configuration.showPreviews.Value) {
                // A 16:9 box across the column's width. The snapshot fills it and is cropped,
                // unlike the full-size view, which fits the whole image.
                Rect img = new Rect(area.x, y, area.width, Mathf.Round(area.width * 9f / 16f));
                GalrotroUITheme.DrawInset(img);
                if (_previewTex != null)
                    GUI.DrawTexture(new Rect(img.x + 1f, img.y + 1f, img.width - 2f, img.height - 2f),
                        _previewTex, ScaleMode.ScaleAndCrop);
                else
                    GUI.Label(img,
                        e.Details == DetailState.Pending ? "Reading portal..."
                        : e.Details == DetailState.Unavailable ? "Could not reach that portal."
                        : "No snapshot captured yet.", GalrotroUITheme.Note);

                GalrotroUITheme.DrawOutline(img,
                    new Color(GalrotroUITheme.Gold.r, GalrotroUITheme.Gold.g, GalrotroUITheme.Gold.b, 0.8f), 1f);

                // The full-size view can only be opened once a snapshot has loaded.
                if (_previewTex != null && GUI.Button(img, GUIContent.none, GalrotroUITheme.ImageButton)) {
                    _previewExpanded = true;
                    return;
                }

                y = img.yMax + 4f;
                if (_previewTex != null)
                    GUI.Label(new Rect(area.x, y, area.width, GalrotroUITheme.S(16f)),
                        "click the image to view it full size", GalrotroUITheme.Footer);
                y += GalrotroUITheme.S(20f);
            }

            GUI.Label(new Rect(area.x, y, area.width, GalrotroUITheme.S(24f)), e.Tag, GalrotroUITheme.SubTitle);
            y += GalrotroUITheme.S(28f);
            GalrotroUITheme.DrawRule(new Rect(area.x, y, area.width, 1f));
            y += GalrotroUITheme.S(14f);

            y = StatRow(area, y, "Owner", e.Creator);
            y = StatRow(area, y, "Biome", PrettyBiome(e.Biome));
            y = StatRow(area, y, "Distance", $"{Mathf.RoundToInt(e.Distance)} m");
            y = StatRow(area, y, "Position", $"{(int)e.Pos.x}, {(int)e.Pos.y}, {(int)e.Pos.z}");
            // The status is taken from the entry's current Locked flag, so it can change once the
            // details arrive.
            StatRow(area, y, "Status", e.Locked ? "<color=#E0736B>Locked</color>" : "<color=#87D278>Open</color>");

            float btnH = GalrotroUITheme.S(44f);
            Rect goRect = new Rect(area.x, area.yMax - btnH, area.width, btnH);

            // The PIN row and its button only appear for a locked portal when the player is not an
            // admin.
            if (_showPinPrompt) {
                float pinH = GalrotroUITheme.S(26f);
                float pinLabelW = GalrotroUITheme.S(40f);
                Rect pinRow = new Rect(area.x, goRect.y - pinH - 8f, area.width, pinH);
                GUI.Label(new Rect(pinRow.x, pinRow.y, pinLabelW, pinRow.height), "PIN", GalrotroUITheme.Header);
                GUI.SetNextControlName(PinFieldName);
                _pinInput = GUI.PasswordField(
                    new Rect(pinRow.x + pinLabelW + 4f, pinRow.y, pinRow.width - pinLabelW - 4f, pinRow.height),
                    _pinInput, '*', 10, GalrotroUITheme.Field);

                if (GUI.Button(goRect, "Unlock & Teleport", GalrotroUITheme.Primary)) {
                    // Refuses to check until the PIN has been read. An unread PIN is null, so it
                    // would never match anything typed.
                    if (e.Details != DetailState.Resolved) {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            e.Details == DetailState.Pending ? "Still reading that portal..." : "That portal could not be reached.");
                        return;
                    }
                    // A wrong PIN keeps the typed text, unlike the modal, which empties it.
                    if (_pinInput == e.Pin) {
                        ExecuteTeleport(e);
                        return;
                    }
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Incorrect PIN!");
                    return;
                }
            } else if (GUI.Button(goRect, "Teleport", GalrotroUITheme.Primary)) {
                ExecuteTeleport(e);
            }
        }

        private static float StatRow(Rect area, float y, string key, string value)
        {
            float keyW = GalrotroUITheme.S(84f);
            float rowH = GalrotroUITheme.S(20f);
            GUI.Label(new Rect(area.x, y, keyW, rowH), key, GalrotroUITheme.Key);
            GUI.Label(new Rect(area.x + keyW + 4f, y, area.width - keyW - 4f, rowH), value, GalrotroUITheme.Value);
            // Returns the y for the next row: the row height plus 2 pixels.
            return y + rowH + 2f;
        }

        /// <summary>
        /// Moves the player through the portal that opened the selector. It returns at once when
        /// that portal is no longer known.
        /// </summary>
        private void ExecuteTeleport(PortalEntry target)
        {
            Configuration.LogDebug($"ExecuteTeleport called for ZDO {target.Id}");
            if (CurrentSourcePortal == null) {
                Configuration.LogDebug("CurrentSourcePortal is null! Cannot teleport.");
                return;
            }

            Quaternion rot = target.Rot;
            // Places the player the source portal's exit distance in front of the target's facing
            // and 1 unit up. A target at (10, 0, 20) facing +Z with an exit distance of 1 gives
            // (10, 1, 21).
            Vector3 dest = target.Pos + rot * Vector3.forward * CurrentSourcePortal.m_exitDistance + Vector3.up;
            Configuration.LogDebug($"Teleporting player to {dest}.");

            // Registered before the move, so the arrival at the target is recognised and the
            // target does not open its own selector.
            PortalBehaviorPatch.SuppressAutoOpenFor(target.Id, dest);
            // The window closes before teleporting, whether or not the teleport is accepted.
            HideUI();

            Character mount = null;
            Component saddle = null;
            // The mount and saddle are found before the move, while the player is still riding.
            if (Configuration.allowMountedTeleport.Value)
                TamesPatch.FindMount(Player.m_localPlayer, out mount, out saddle);

            if (!Player.m_localPlayer.TeleportTo(dest, rot, true)) {
                Configuration.LogDebug("TeleportTo refused (already teleporting or on cooldown).");
                // A refused teleport also withdraws the arrival registration made above.
                PortalBehaviorPatch.ClearArrival();
                return;
            }

            Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
            HideUI();

            // The player is dismounted, the mount is sent to the destination, and a coroutine on
            // this object remounts the player once they arrive.
            if (mount != null) {
                TamesPatch.DismountForTeleport(Player.m_localPlayer);
                TamesPatch.SendMountAhead(mount, dest, rot);
                StartCoroutine(TamesPatch.RemountWhenArrived(Player.m_localPlayer, saddle, mount));
            }
        }
    }
}
