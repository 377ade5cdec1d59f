/*
 * BepInEx entry point. Awake first publishes the instance and logger that other classes use, for
 * example PlayerNames starts its coroutines on Plugin.Instance. It then initialises the
 * configuration and two registries, and applies each Harmony patch class separately so that one
 * failure does not block the rest. Last, it subscribes to configuration change events that repaint
 * loaded portals or log the current portal rules. Configuration.Init must run before the wiring
 * steps, since they attach handlers to its entries.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;

namespace EvnoBex
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance ID below.
        /// </summary>
        public const string PluginGUID = "weldevex.EvnoBex";

        public const string PluginName = "EvnoBex";

        public const string PluginVersion = "1.6.1";

        /// <summary>
        /// Set in Awake. Static code relies on it to start and stop coroutines, so it is null until
        /// the plugin has loaded.
        /// </summary>
        public static Plugin Instance;

        public static ManualLogSource Log;

        /// <summary>
        /// One Harmony instance, identified by the plugin GUID, applies all patch classes.
        /// </summary>
        private readonly Harmony _harmony = new(PluginGUID);

        // Every Harmony patch class, patched one at a time so a failing one does not stop the rest.
        private static readonly Type[] PatchTypes =
        {
            typeof(PlacementPatch),
            typeof(SnapshotAnchor),
            typeof(SectorSubscription),
            typeof(SnapGuard),
            typeof(TraderRepair),
            typeof(FilterPatch),
            typeof(PortalBehaviorPatch),
            typeof(SecurityPatch),
            typeof(TamesPatch),
            typeof(InputFocusPatch),
            typeof(MessageHudPatch),
            typeof(MapInputPatch),
            typeof(ScatterCommand),
            typeof(GalrotroPinLibrary),
            typeof(AnchorPresence),
            typeof(PortalGuard),
            typeof(PortalLockdown),
            typeof(CorpseRun),
            typeof(CorpseWard),
            typeof(ConcealedPortals),
            typeof(PortalHealth)
        };

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Runs before the patches and the event wiring, which both read configuration entries.
            Configuration.Init(Config);
            PortalRegistry.Init();
            GalrotroPinLibrary.Init();
            // Patches are applied after the registries are initialised.
            ApplyPatches();
            WireLiveVFXSettings();
            WireRuleAudit();
            Log.LogInfo($"{PluginName} v{PluginVersion} loaded successfully.");
        }

        // Repaints the loaded portals when a VFX setting or the self-healing setting changes, so the change shows without a world reload.
        private void WireLiveVFXSettings()
        {
            try
            {
                // Each handler only runs when that entry changes after this subscription. The
                // values already loaded at startup trigger nothing.
                Configuration.enableCustomVFX.SettingChanged += (s, e) => PortalBehaviorPatch.RefreshLoadedPortals(false);
                Configuration.vfxColour.SettingChanged += (s, e) => PortalBehaviorPatch.RefreshLoadedPortals(true);
                Configuration.vfxOrbHeightOffset.SettingChanged += (s, e) => PortalBehaviorPatch.RefreshLoadedPortals(true);
                Configuration.vfxTintPortalFrame.SettingChanged += (s, e) => PortalBehaviorPatch.RefreshLoadedPortals(false);
                Configuration.selfHealingPortals.SettingChanged += (s, e) => PortalGuard.RefreshLoadedPortals();
            }
            catch (Exception e)
            {
                Log.LogError($"EvnoBex: could not hook the live VFX settings - they will only apply on world reload. Reason: {e}");
            }
        }

        // Logs the portal rules whenever one of them changes.
        private void WireRuleAudit()
        {
            try
            {
                // Each handler logs the full rule set, not just the entry that changed, with its
                // name as the label.
                Configuration.maxPortalsPerPlayer.SettingChanged += (s, e) => LogRules("MaxPortalsPerPlayer");
                Configuration.adminBypass.SettingChanged += (s, e) => LogRules("AdminBypass");
                Configuration.lockConfiguration.SettingChanged += (s, e) => LogRules("LockConfiguration");
            }
            catch (Exception e)
            {
                Log.LogError($"EvnoBex: could not hook the rule audit - portal cap changes will not be logged. Reason: {e}");
            }
        }

        /// <summary>
        /// A cap of zero or below is shown as unlimited. For example, 5 logs "portal cap 5", and 0
        /// logs "portal cap unlimited (0)". Failures only log a warning, so a change handler never
        /// throws.
        /// </summary>
        private static void LogRules(string what)
        {
            try
            {
                int cap = Configuration.maxPortalsPerPlayer.Value;
                string capSummary = cap > 0 ? cap.ToString() : $"unlimited ({cap})";
                Log.LogInfo($"EvnoBex: {what} settled - portal cap {capSummary}, " +
                            $"AdminBypass={Configuration.adminBypass.Value}, LockConfiguration={Configuration.lockConfiguration.Value}.");
            }
            catch (Exception e) { Log.LogWarning($"EvnoBex: could not log the current portal rules (non-fatal). Reason: {e.Message}"); }
        }

        private void ApplyPatches()
        {
            foreach (Type t in PatchTypes)
            {
                try
                {
                    // Builds a processor for this one type's Harmony attributes and patches only
                    // its targets, so success and failure are reported per class.
                    _harmony.CreateClassProcessor(t).Patch();
                    Log.LogInfo($"{PluginName}: Patched {t.Name} successfully.");
                }
                catch (Exception e)
                {
                    // Patches are independent - one failing target shouldn't leave the next unpatched.
                    Log.LogError($"{PluginName}: Failed to patch {t.Name} - related feature(s) will be disabled. Reason: {e}");
                }
            }
        }
    }
}
