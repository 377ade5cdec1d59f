using System;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace EvnoBex
{
    // The plug-in's settings: every entry bound in its section of the .cfg (key = field name with a capital first
    // letter), the rules the server enforces synced to its clients, and the config migration run around the binding.
    public static class Configuration
    {
        private const string Meta = "0 - Meta";
        private const string Rules = "1 - Portal Rules";
        private const string Photos = "2 - Photos and Previews";
        private const string Effects = "3 - Portal Effects";
        private const string MapMenu = "4 - Map and Menu";
        private const string Upkeep = "5 - Server Upkeep";
        private const string Corpse = "6 - Corpse Run";

        public static ConfigSync configSync;
        private static ConfigFile _config;

        // 0 - Meta
        public static ConfigEntry<int> configVersion;
        public static ConfigEntry<bool> debugLogging;

        // 1 - Portal Rules
        public static ConfigEntry<bool> lockConfiguration;
        public static ConfigEntry<bool> adminBypass;
        public static ConfigEntry<int> maxPortalsPerPlayer;
        public static ConfigEntry<bool> selfHealingPortals;
        public static ConfigEntry<string> skipPortalPrefabs;
        public static ConfigEntry<FilterMode> filterMode;
        public static ConfigEntry<string> whitelistItems;
        public static ConfigEntry<string> blacklistItems;
        public static ConfigEntry<bool> allowMountedTeleport;
        public static ConfigEntry<bool> allowTames;
        public static ConfigEntry<float> tameFollowRadius;
        public static ConfigEntry<bool> repairSunkenTraders;
        public static ConfigEntry<bool> enableConcealedPortals;
        public static ConfigEntry<bool> concealedDiscoveryShared;

        // 2 - Photos and Previews
        public static ConfigEntry<bool> enablePortalCameraShot;
        public static ConfigEntry<bool> remoteSnapshots;
        public static ConfigEntry<bool> livePreviews;
        public static ConfigEntry<int> snapshotRefreshIntervalMinutes;
        public static ConfigEntry<bool> anchoredEnvironment;
        public static ConfigEntry<bool> anchoredSpawning;
        public static ConfigEntry<string> cameraResolution;
        public static ConfigEntry<int> anchorRing;
        public static ConfigEntry<float> anchorSettleRadius;
        public static ConfigEntry<float> anchorTimeoutSeconds;

        // 3 - Portal Effects
        public static ConfigEntry<bool> enableCustomVFX;
        public static ConfigEntry<Color> vfxColour;
        public static ConfigEntry<float> vfxOrbHeightOffset;
        public static ConfigEntry<bool> vfxTintPortalFrame;
        public static ConfigEntry<float> vfxIntensity;
        public static ConfigEntry<float> vfxBrightness;
        public static ConfigEntry<float> vfxSwirlDensity;
        public static ConfigEntry<float> vfxWakeDistance;

        // 4 - Map and Menu
        public static ConfigEntry<bool> showPortalPinsOnMap;
        public static ConfigEntry<PortalPinIcon> portalPinIcon;
        public static ConfigEntry<string> defaultPinIcon;
        public static ConfigEntry<Color> pinColour;
        public static ConfigEntry<bool> shareIconsFromServer;
        public static ConfigEntry<bool> showPreviews;
        public static ConfigEntry<bool> openFavoritesView;
        public static ConfigEntry<bool> focusSearchOnOpen;
        public static ConfigEntry<float> menuOpenDistance;
        public static ConfigEntry<float> menuCloseMargin;
        public static ConfigEntry<float> menuVerticalDistance;
        public static ConfigEntry<bool> menuRequireVerticalLineOfSight;

        // 5 - Server Upkeep
        public static ConfigEntry<bool> enablePortalExport;
        public static ConfigEntry<float> portalExportIntervalSeconds;
        public static ConfigEntry<float> portalIndexRefreshSeconds;
        public static ConfigEntry<float> healthScanIntervalSeconds;
        public static ConfigEntry<bool> autoRepair;
        public static ConfigEntry<bool> repairDryRunDefault;
        public static ConfigEntry<int> repairMaxActionsPerRun;
        public static ConfigEntry<bool> snapshotOnWorldSave;
        public static ConfigEntry<int> snapshotRetain;

        // 6 - Corpse Run
        public static ConfigEntry<bool> enableCorpseRun;
        public static ConfigEntry<float> corpseRunMaxGraveAgeMinutes;
        public static ConfigEntry<float> corpseRunGateTtlMinutes;
        public static ConfigEntry<float> corpseRunClearanceMeters;
        public static ConfigEntry<float> corpseRunMinRoomMeters;
        public static ConfigEntry<float> corpseRunSearchRadiusMeters;
        public static ConfigEntry<float> corpseRunBedOffsetMeters;
        public static ConfigEntry<float> corpseRunGraveOffsetMeters;
        public static ConfigEntry<float> corpseRunArrivalWardSeconds;

        public static void Init(ConfigFile config)
        {
            _config = config;

            // Before the first Bind: Bind saves the file, which would stamp an old file as current.
            ConfigMigration.Begin(config);

            // Clients of another version still get in (the mismatch is only warned about).
            configSync = new ConfigSync(Plugin.PluginGUID)
            {
                DisplayName = Plugin.PluginName,
                CurrentVersion = Plugin.PluginVersion,
                MinimumRequiredVersion = "1.0.0"
            };

            configVersion = B(Meta, nameof(configVersion), ConfigMigration.CurrentConfigVersion, "The layout version of this file. Managed by the plugin; do not edit.");
            debugLogging = B(Meta, nameof(debugLogging), false, "Write detailed diagnostic lines to the log.");

            lockConfiguration = B(Rules, nameof(lockConfiguration), true, "When on, the server's values of the synced rules apply to every client.");
            adminBypass = B(Rules, nameof(adminBypass), false, "Admins skip the portal cap, the item filter and PIN prompts, and may configure anyone's portal.");
            maxPortalsPerPlayer = B(Rules, nameof(maxPortalsPerPlayer), 0, "Most portals one player may own. 0 means unlimited.", new AcceptableValueRange<int>(0, 1000));
            selfHealingPortals = B(Rules, nameof(selfHealingPortals), false, "Portals take no damage and repair themselves.");
            skipPortalPrefabs = B(Rules, nameof(skipPortalPrefabs), "", "Portal prefab names (or * patterns) left entirely vanilla, separated by , or ;");
            filterMode = B(Rules, nameof(filterMode), FilterMode.None, "None: the game decides what may travel. BypassAll: every item may travel. WhitelistBlacklist: the lists below decide, the game decides the rest.");
            whitelistItems = B(Rules, nameof(whitelistItems), "", "Comma-separated item prefab names that may always travel (WhitelistBlacklist mode).");
            blacklistItems = B(Rules, nameof(blacklistItems), "", "Comma-separated item prefab names that may never travel (WhitelistBlacklist mode).");
            allowMountedTeleport = B(Rules, nameof(allowMountedTeleport), true, "A ridden mount travels with its rider.");
            allowTames = B(Rules, nameof(allowTames), true, "Tames following the player travel with them.");
            tameFollowRadius = B(Rules, nameof(tameFollowRadius), 10f, "How near (metres) a following tame must be to travel along.", new AcceptableValueRange<float>(1f, 50f));
            repairSunkenTraders = B(Rules, nameof(repairSunkenTraders), true, "Lift traders that sank into the ground back onto it.");
            enableConcealedPortals = B(Rules, nameof(enableConcealedPortals), true, "Concealed gates can be discovered by pressing E on them.");
            concealedDiscoveryShared = B(Rules, nameof(concealedDiscoveryShared), false, "A concealed gate found by one player is revealed to everybody.");

            enablePortalCameraShot = B(Photos, nameof(enablePortalCameraShot), true, "Take a photo of each placed portal for the destination window.");
            remoteSnapshots = B(Photos, nameof(remoteSnapshots), true, "Allow photos and previews of portals far from any player (the server loads the area around them).");
            livePreviews = B(Photos, nameof(livePreviews), true, "Show a live view of the selected destination.");
            snapshotRefreshIntervalMinutes = B(Photos, nameof(snapshotRefreshIntervalMinutes), 30, "Minutes between photo refreshes of the loaded portals. 0 turns it off.", new AcceptableValueRange<int>(0, 1440));
            anchoredEnvironment = B(Photos, nameof(anchoredEnvironment), true, "Photos and previews use the weather and light at the portal.");
            anchoredSpawning = B(Photos, nameof(anchoredSpawning), false, "Creatures spawn around a previewed portal as if a player stood there.");
            cameraResolution = B(Photos, nameof(cameraResolution), "640x360", "Size of portal photos and live previews.", new AcceptableValueList<string>("480x270", "640x360", "960x540", "1280x720"));
            anchorRing = B(Photos, nameof(anchorRing), 1, "Zones kept loaded each way around a previewed portal.", new AcceptableValueRange<int>(0, 4));
            anchorSettleRadius = B(Photos, nameof(anchorSettleRadius), 32f, "Metres around a previewed portal whose terrain must be built before the picture is taken.", new AcceptableValueRange<float>(4f, 256f));
            anchorTimeoutSeconds = B(Photos, nameof(anchorTimeoutSeconds), 8f, "Seconds to wait for the area around a previewed portal to load.", new AcceptableValueRange<float>(1f, 60f));

            enableCustomVFX = B(Effects, nameof(enableCustomVFX), true, "Replace the vanilla portal effect with the rune effect.");
            vfxColour = B(Effects, nameof(vfxColour), new Color(0.3f, 1f, 0.55f, 1f), "Colour of the rune effect.");
            vfxOrbHeightOffset = B(Effects, nameof(vfxOrbHeightOffset), 0f, "Raises (or lowers) the rune orb, in metres.", new AcceptableValueRange<float>(-2f, 2f));
            vfxTintPortalFrame = B(Effects, nameof(vfxTintPortalFrame), false, "Tint the portal frame in the effect colour.");
            vfxIntensity = B(Effects, nameof(vfxIntensity), 1f, "How many particles the effect emits.", new AcceptableValueRange<float>(0.1f, 3f));
            vfxBrightness = B(Effects, nameof(vfxBrightness), 1f, "How bright the effect glows.", new AcceptableValueRange<float>(0.1f, 3f));
            vfxSwirlDensity = B(Effects, nameof(vfxSwirlDensity), 1f, "How densely the swirl drops its glyphs.", new AcceptableValueRange<float>(0.1f, 3f));
            vfxWakeDistance = B(Effects, nameof(vfxWakeDistance), 8f, "Distance (metres) at which a player wakes the effect.", new AcceptableValueRange<float>(2f, 50f));

            showPortalPinsOnMap = B(MapMenu, nameof(showPortalPinsOnMap), true, "Mark every portal on the map.");
            portalPinIcon = B(MapMenu, nameof(portalPinIcon), PortalPinIcon.Rune, "Map marker for portals: a vanilla pin icon, the Rune pin, or Custom (DefaultPinIcon, else EvnoBexPin.png beside the plugin).");
            defaultPinIcon = B(MapMenu, nameof(defaultPinIcon), "", "Icon name used when PortalPinIcon is Custom.");
            pinColour = B(MapMenu, nameof(pinColour), new Color(0.3f, 1f, 0.55f, 1f), "Colour of the Rune pin.");
            shareIconsFromServer = B(MapMenu, nameof(shareIconsFromServer), true, "Server: offer the icon folder to clients. Client: fetch the icons the server offers.");
            showPreviews = B(MapMenu, nameof(showPreviews), true, "Show the photo or live view in the destination window.");
            openFavoritesView = B(MapMenu, nameof(openFavoritesView), false, "Open the slim favourites view when there are favourites.");
            focusSearchOnOpen = B(MapMenu, nameof(focusSearchOnOpen), false, "Put the cursor in the search field when the window opens.");
            menuOpenDistance = B(MapMenu, nameof(menuOpenDistance), 4f, "Distance (metres) from a portal at which its window opens, capped by the portal's activation range.", new AcceptableValueRange<float>(0.5f, 10f));
            menuCloseMargin = B(MapMenu, nameof(menuCloseMargin), 1f, "Extra distance (metres) before an open window closes.", new AcceptableValueRange<float>(0f, 5f));
            menuVerticalDistance = B(MapMenu, nameof(menuVerticalDistance), 2f, "Most height difference (metres) from the portal at which the window opens.", new AcceptableValueRange<float>(0.25f, 10f));
            menuRequireVerticalLineOfSight = B(MapMenu, nameof(menuRequireVerticalLineOfSight), false, "A player above a portal with something solid in between does not open its window.");

            enablePortalExport = B(Upkeep, nameof(enablePortalExport), false, "Server: keep player names and write the portal list as JSON under config/EvnoBex/portals.");
            portalExportIntervalSeconds = B(Upkeep, nameof(portalExportIntervalSeconds), 300f, "Seconds between portal exports (at least 15).", new AcceptableValueRange<float>(15f, 86400f));
            portalIndexRefreshSeconds = B(Upkeep, nameof(portalIndexRefreshSeconds), 10f, "Seconds between publishes of the destination list (at least 5).", new AcceptableValueRange<float>(5f, 3600f));
            healthScanIntervalSeconds = B(Upkeep, nameof(healthScanIntervalSeconds), 600f, "Seconds between scheduled portal health scans.", new AcceptableValueRange<float>(10f, 3600f));
            autoRepair = B(Upkeep, nameof(autoRepair), false, "Run the repair pass after each scheduled health scan.");
            repairDryRunDefault = B(Upkeep, nameof(repairDryRunDefault), true, "The automatic repair pass only reports what it would do.");
            repairMaxActionsPerRun = B(Upkeep, nameof(repairMaxActionsPerRun), 25, "Most repairs made in one pass.", new AcceptableValueRange<int>(1, 1000));
            snapshotOnWorldSave = B(Upkeep, nameof(snapshotOnWorldSave), true, "Save a portal snapshot whenever the world saves.");
            snapshotRetain = B(Upkeep, nameof(snapshotRetain), 10, "How many portal snapshots are kept.", new AcceptableValueRange<int>(1, 100));

            enableCorpseRun = B(Corpse, nameof(enableCorpseRun), true, "After a death, gates near the bed and the grave take the player to their body.");
            corpseRunMaxGraveAgeMinutes = B(Corpse, nameof(corpseRunMaxGraveAgeMinutes), 60f, "Graves older than this (game minutes) get no gates. 0 means no limit.", new AcceptableValueRange<float>(0f, 10080f));
            corpseRunGateTtlMinutes = B(Corpse, nameof(corpseRunGateTtlMinutes), 30f, "Minutes before unused corpse-run gates close. 0 means they stay until used.", new AcceptableValueRange<float>(0f, 1440f));
            corpseRunClearanceMeters = B(Corpse, nameof(corpseRunClearanceMeters), 3f, "Free room (metres) wanted around a corpse-run gate.", new AcceptableValueRange<float>(0.5f, 20f));
            corpseRunMinRoomMeters = B(Corpse, nameof(corpseRunMinRoomMeters), 1.5f, "Least free room (metres) accepted around a corpse-run gate.", new AcceptableValueRange<float>(0.5f, 20f));
            corpseRunSearchRadiusMeters = B(Corpse, nameof(corpseRunSearchRadiusMeters), 24f, "How far (metres) the search for a gate spot widens.", new AcceptableValueRange<float>(2f, 100f));
            corpseRunBedOffsetMeters = B(Corpse, nameof(corpseRunBedOffsetMeters), 4f, "Preferred distance (metres) of the gate from the bed.", new AcceptableValueRange<float>(1f, 30f));
            corpseRunGraveOffsetMeters = B(Corpse, nameof(corpseRunGraveOffsetMeters), 4f, "Preferred distance (metres) of the gate from the grave.", new AcceptableValueRange<float>(1f, 30f));
            corpseRunArrivalWardSeconds = B(Corpse, nameof(corpseRunArrivalWardSeconds), 10f, "Seconds of protection after arriving at the grave. 0 turns it off.", new AcceptableValueRange<float>(0f, 120f));

            configSync.AddLockingConfigEntry(lockConfiguration);
            foreach (ConfigEntryBase e in new ConfigEntryBase[]
            {
                adminBypass, maxPortalsPerPlayer, selfHealingPortals, skipPortalPrefabs, filterMode, whitelistItems, blacklistItems,
                allowMountedTeleport, allowTames, tameFollowRadius, enableConcealedPortals, concealedDiscoveryShared, remoteSnapshots,
                enableCorpseRun, corpseRunArrivalWardSeconds
            })
            {
                Sync(e);
            }

            // Last, on every start: carries renamed keys, stamps the current ConfigVersion and saves.
            ConfigMigration.Finish(config, configVersion);
        }

        private static ConfigEntry<T> B<T>(string section, string field, T defaultValue, string description, AcceptableValueBase acceptable = null)
        {
            string key = char.ToUpperInvariant(field[0]) + field.Substring(1);
            return _config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptable));
        }

        private static void Sync(ConfigEntryBase entry)
        {
            switch (entry)
            {
                case ConfigEntry<bool> b: configSync.AddConfigEntry(b); break;
                case ConfigEntry<int> i: configSync.AddConfigEntry(i); break;
                case ConfigEntry<float> f: configSync.AddConfigEntry(f); break;
                case ConfigEntry<string> s: configSync.AddConfigEntry(s); break;
                case ConfigEntry<FilterMode> m: configSync.AddConfigEntry(m); break;
            }
        }

        // Admin bypasses apply only with AdminBypass on, to whoever ServerSync or the game's own admin list names admin.
        public static bool IsAdmin()
        {
            if (adminBypass == null || !adminBypass.Value) return false;
            return (configSync != null && configSync.IsAdmin) || LocalPlayerIsServerAdmin();
        }

        // The game's own view: the player hosting the world is its admin; a client cannot read the server's list.
        public static bool LocalPlayerIsServerAdmin()
        {
            return ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && Player.m_localPlayer != null;
        }

        public static void LogDebug(string message)
        {
            if (debugLogging == null || !debugLogging.Value || Plugin.Log == null) return;
            Plugin.Log.LogInfo(message.StartsWith("EvnoBex: ", StringComparison.Ordinal) ? message : "EvnoBex: " + message);
        }

        public static void GetCameraResolution(out int width, out int height)
        {
            width = 640;
            height = 360;
            string raw = cameraResolution?.Value ?? "";
            int separator = raw.IndexOf('x');
            if (separator > 0 && int.TryParse(raw.Substring(0, separator), out int w) && int.TryParse(raw.Substring(separator + 1), out int h) && w >= 16 && h >= 16)
            {
                width = w;
                height = h;
            }
        }

        public static int AnchorRingSafe => anchorRing == null ? 1 : Mathf.Clamp(anchorRing.Value, 0, 4);

        public static float AnchorSettleRadiusSafe => anchorSettleRadius == null ? 32f : Mathf.Clamp(anchorSettleRadius.Value, 4f, 256f);

        public static float AnchorTimeoutSafe => anchorTimeoutSeconds == null ? 8f : Mathf.Clamp(anchorTimeoutSeconds.Value, 1f, 60f);
    }

    // What may travel through a portal. None: the game decides. BypassAll: every item passes.
    // WhitelistBlacklist: a deny-listed item blocks, an allow-listed one passes, any other falls back to the game.
    public enum FilterMode
    {
        None,
        BypassAll,
        WhitelistBlacklist
    }

    // The portals' map marker. Below 100: the vanilla pin type of the same number, with its sprite. From 100: the Icon4 pin
    // type with the sprite from GalrotroPinIcon.Get: Rune is the mod's rune pin; Custom takes DefaultPinIcon, then
    // EvnoBexPin.png beside the plugin, then the rune pin.
    public enum PortalPinIcon
    {
        Icon0 = (int)Minimap.PinType.Icon0,
        Icon1 = (int)Minimap.PinType.Icon1,
        Icon2 = (int)Minimap.PinType.Icon2,
        Icon3 = (int)Minimap.PinType.Icon3,
        Icon4 = (int)Minimap.PinType.Icon4,
        Rune = 100,
        Custom = 101
    }
}
