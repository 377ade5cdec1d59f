/*
 * Builds saved-world portals as raw ZDOs, drives the galrotro_ console commands and peer RPCs, and
 * checks the replies, log lines and ZDO fields that result. It also checks the JSON and photo
 * files under the config folder's EvnoBex directory. Troubled seeds one world with a buried
 * portal, an oversized photo, an unknown icon, a builder over a cap of 1 and a stray corpse gate,
 * and several tests compare the health, repair and restore results against that set. Say joins a
 * command's output lines with newlines so whole replies can be matched by regex. Server and client
 * tests use WorldHost peers and read the RPCs recorded in m_sentRpcs.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests
{
    // Jobs 16-19: the operator's desk (health, repair, snapshots and restore, player names and the portal export).
    public class OperatorTests
    {
        /// <summary>
        /// A cap of one portal per player, so builder 5's two portals in Troubled go over it.
        /// </summary>
        private const string Cap1 = "[1 - Portal Rules]\nMaxPortalsPerPlayer = 1\n";
        /// <summary>
        /// The health scan reports these photo bytes as OversizedPhoto; tests compare the array by
        /// reference with Assert.Same while it is untouched, and by content after a restore.
        /// </summary>
        private static readonly byte[] BigPhoto = Enumerable.Repeat((byte)7, 450561).ToArray();

        /// <summary>
        /// The names file, the portal export and the snapshots all live under the BepInEx config
        /// path.
        /// </summary>
        private static string Desk => Path.Combine(Paths.ConfigPath, "EvnoBex");
        private static string SnapDir => Path.Combine(Desk, "snapshots");

        private static float Ground(float x, float z) => WorldGenerator.instance.GetHeight(x, z);

        // A portal as a saved world holds it.
        private static ZDO Portal(float x, float z, string name, long creator = 0L, float below = 0f)
        {
            // below lowers the ZDO under the generator height, which Buried needs.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, Ground(x, z) - below, z), "portal_wood".GetStableHashCode());
            zdo.Persistent = true;
            zdo.Set(ZDOVars.s_tag, name);
            // Creator 0 leaves the builder unset, and the export then counts the portal as
            // unattributed.
            if (creator != 0L) zdo.Set(ZDOVars.s_creator, creator);
            return zdo;
        }

        /// <summary>
        /// A ZDO counts as gone once the ZDO manager no longer returns anything for its uid.
        /// </summary>
        private static bool Gone(ZDO zdo) => ZDOMan.instance.GetZDO(zdo.m_uid) == null;

        // Buried, oversized photo, unknown icon (the server offers "Tower"), builder 5 over a cap of 1, stray corpse gate.
        private static (ZDO deep, ZDO photo, ZDO icon, ZDO corpse) Troubled(TestWorld world)
        {
            // Writing Tower.png into the pins folder and reloading makes Tower a known icon, so
            // Nope is the only unknown one.
            string pins = Path.Combine(Paths.PluginPath, "EvnoBexPins");
            Directory.CreateDirectory(pins);
            File.WriteAllBytes(Path.Combine(pins, "Tower.png"), new Texture2D(8, 8).EncodeToPNG());
            world.Command("galrotro_pinreload");
            // Deep and Photo share builder 5, which gives two portals against the cap of 1; Icon's
            // builder 6 holds just one.
            ZDO deep = Portal(300f, 300f, "Deep", 5L, below: 3f);
            ZDO photo = Portal(320f, 300f, "Photo", 5L);
            photo.Set("PortalSnapshot", BigPhoto);
            ZDO icon = Portal(340f, 300f, "Icon", 6L);
            icon.Set("GalrotroPinIcon", "Nope");
            // The PIN is set so the test can check that the repair clears the icon but keeps the
            // PIN.
            icon.Set("PortalPIN", "1234");
            // Empty name and no creator; the portal is marked only by its kind.
            ZDO corpse = Portal(360f, 300f, "");
            corpse.Set("EvnoBex_kind", "corpse:origin");
            return (deep, photo, icon, corpse);
        }

        private static string Say(TestWorld world, string line) => string.Join("\n", world.Command(line));

        // Job 17: galrotro_health on a clean world, then on the troubled one.
        [Fact]
        public void HealthListsEveryTroubleOfTheWorld()
        {
            using var world = new TestWorld(config: Cap1);
            // A clean world reports zero findings with a UTC time of day.
            Assert.Matches(@"^galrotro_health: 0 finding\(s\) as of \d\d:\d\d:\d\d UTC - nothing wrong\.$", Say(world, "galrotro_health"));
            Troubled(world);
            string report = Say(world, "galrotro_health");
            // Five findings: the error comes first, then warnings for Buried, OverCap and
            // StrayCorpseGate, then the UnknownIcon note.
            Assert.Matches(@"^galrotro_health: 5 finding\(s\) as of \d\d:\d\d:\d\d UTC\n\[Error\] OversizedPhoto: portal 'Photo'", report);
            Assert.Matches(@"\[Warning\] Buried: portal 'Deep' at \(300,\d+,300\) is 3.0m below the terrain\.", report);
            Assert.Contains("[Warning] OverCap: 5 holds 2 portals against a cap of 1", report);
            Assert.Contains("[Warning] StrayCorpseGate: corpse gate at (360,", report);
            Assert.Contains("[Info] UnknownIcon: portal 'Icon' at (340,", report);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Jobs 17/18 scheduled: the scan at 20 s and each interval; AutoRepair reports, then applies without the dry-run flag.
        // (The corpse run reaps the stray corpse gate itself by then.)
        [Fact]
        public void ScheduledScanLogsAndTheAutomaticPassRepairs()
        {
            using var world = new TestWorld(config: Cap1 + "[5 - Server Upkeep]\nHealthScanIntervalSeconds = 10\nAutoRepair = true\n");
            var (_, photo, _, _) = Troubled(world);
            // Nothing is logged by 19 s; by 21 s the first scan, due at 20 s, has logged.
            world.RunFor(19f);
            Assert.False(TestWorld.Logged("portal health scheduled scan"));
            world.RunFor(2f);
            // Four findings, not five, because the stray corpse gate is already gone: one error,
            // Buried and OverCap as warnings, and one note.
            Assert.True(TestWorld.Logged("EvnoBex: portal health scheduled scan: 1 error(s), 2 warning(s), 1 note(s) - galrotro_health lists them."));
            // Three actions for the same reason. The pass only reports because the dry-run default
            // is on, so the photo is still the same array and no snapshot folder exists.
            Assert.True(TestWorld.Logged("EvnoBex: automatic repair pass (report only): galrotro_repair: DRY RUN - 3 action(s):"));
            Assert.Same(BigPhoto, photo.GetByteArray("PortalSnapshot"));
            Assert.False(Directory.Exists(SnapDir));

            // With the dry-run default off, the next scan, 10 s later, applies the repair after
            // taking a pre-repair snapshot.
            Configuration.repairDryRunDefault.Value = false;
            world.RunFor(10f);
            Assert.Equal(2, TestWorld.Log.Count(l => l.StartsWith("EvnoBex: portal health scheduled scan:")));
            Assert.True(TestWorld.Logged("EvnoBex: automatic repair pass (applying): galrotro_repair: applied 3/3, snapshot 'pre-repair-"));
            Assert.Empty(photo.GetByteArray("PortalSnapshot"));
            Assert.Single(Directory.GetFiles(SnapDir, "pre-repair-*.json"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 18: the dry run writes nothing; --apply snapshots first (with the photo), then lifts, strips, clears and removes.
        [Fact]
        public void RepairDryRunChangesNothingAndApplyFixesAfterItsSnapshot()
        {
            using var world = new TestWorld(config: Cap1);
            var (deep, photo, icon, corpse) = Troubled(world);
            Vector3 buried = deep.GetPosition();

            string dry = Say(world, "galrotro_repair");
            // Four actions for five findings: after all four run, the icon is cleared, the gate is
            // removed, the photo is emptied and Deep is lifted, so OverCap gets no action.
            Assert.StartsWith("galrotro_repair: DRY RUN - 4 action(s):", dry);
            Assert.EndsWith("Re-run with --apply to write them (a snapshot is taken first).", dry);
            Assert.Equal(buried, deep.GetPosition());
            Assert.Same(BigPhoto, photo.GetByteArray("PortalSnapshot"));
            Assert.Equal("Nope", icon.GetString("GalrotroPinIcon"));
            Assert.False(Gone(corpse));
            // The dry run touches no field, no gate and no snapshot folder.
            Assert.False(Directory.Exists(SnapDir));

            string applied = Say(world, "galrotro_repair --apply");
            // The snapshot name is pre-repair- plus a compact UTC stamp, and the restore hint
            // echoes it.
            Assert.Matches(@"^galrotro_repair: applied 4/4, snapshot '(pre-repair-\d{8}T\d{6}Z)' saved first - galrotro_restore \1 undoes it\.$", applied);
            string snap = Directory.GetFiles(SnapDir, "pre-repair-*.json").Single();
            var portals = (JArray)JObject.Parse(File.ReadAllText(snap))["Portals"];
            // The snapshot has three portal entries though four actions ran. Deep is stored at its
            // buried height, and Photo's bytes go to a separate file named by PhotoFile.
            Assert.Equal(3, portals.Count);
            Assert.Equal(buried.y, (float)portals.Single(p => (string)p["Name"] == "Deep")["Y"], 3);
            string jpg = (string)portals.Single(p => (string)p["Name"] == "Photo")["PhotoFile"];
            Assert.Equal(BigPhoto, File.ReadAllBytes(Path.Combine(SnapDir, jpg)));

            // Lifted to 0.03 above the generator height.
            Assert.Equal(new Vector3(300f, Ground(300f, 300f) + 0.03f, 300f), deep.GetPosition());
            Assert.Empty(photo.GetByteArray("PortalSnapshot"));
            Assert.Equal("", icon.GetString("GalrotroPinIcon"));
            Assert.Equal("1234", icon.GetString("PortalPIN"));
            Assert.True(Gone(corpse));
            Assert.DoesNotContain("[Warning] Buried", Say(world, "galrotro_health"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 19: restoring the repair's snapshot puts the photo and the fields back.
        [Fact]
        public void RestoreOfTheRepairSnapshotPutsThePhotoAndFieldsBack()
        {
            using var world = new TestWorld(config: Cap1);
            var (deep, photo, icon, _) = Troubled(world);
            Vector3 buried = deep.GetPosition();
            Say(world, "galrotro_repair --apply");
            string name = Path.GetFileNameWithoutExtension(Directory.GetFiles(SnapDir, "pre-repair-*.json").Single());
            // Renaming after the snapshot shows that restore writes the tag back as well.
            icon.Set(ZDOVars.s_tag, "Renamed");

            string restored = Say(world, "galrotro_restore " + name);
            // Three portals rewritten, none missing and one photograph put back.
            Assert.Equal($"galrotro_restore '{name}': 3 portal(s) rewritten, 0 already matched, 0 missing (not recreated; add --recreate), " +
                         "0 recreated, 1 photograph(s) put back.", restored);
            Assert.Equal(BigPhoto, photo.GetByteArray("PortalSnapshot"));
            Assert.Equal("Nope", icon.GetString("GalrotroPinIcon"));
            Assert.Equal("Icon", icon.GetString(ZDOVars.s_tag));
            // Deep goes back to its buried position, which undoes the lift.
            Assert.Equal(buried, deep.GetPosition());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 19: a named snapshot holds the fields, is listed, and brings a vanished portal back only with --recreate.
        [Fact]
        public void NamedSnapshotListsAndRestoreRecreatesAVanishedPortal()
        {
            using var world = new TestWorld();
            ZDO home = Portal(200f, 210f, "Home", 42L);
            home.Set("PortalPIN", "0007");
            home.Set("GalrotroPinIcon", "Tower");
            home.Set(ZDOVars.s_creatorName, "Ann");
            // This 90 degree rotation about y is checked on the recreated portal.
            home.SetRotation(Quaternion.Euler(0f, 90f, 0f));
            Assert.Equal("galrotro_snapshot: snapshot 'base' saved (1 portal(s)).", Say(world, "galrotro_snapshot base"));
            var p = JObject.Parse(File.ReadAllText(Path.Combine(SnapDir, "base.json")))["Portals"].Single();
            // The JSON entry holds the name, creator, creator name, PIN, icon and prefab hash.
            Assert.Equal(("Home", 42L, "Ann", "0007", "Tower", "portal_wood".GetStableHashCode()),
                         ((string)p["Name"], (long)p["Creator"], (string)p["CreatorName"], (string)p["Pin"], (string)p["Icon"], (int)p["Prefab"]));
            // With no name given, the snapshot is named manual- plus a UTC stamp and is listed
            // above base.
            Say(world, "galrotro_snapshot");
            Assert.Matches(@"^galrotro_snapshots: 2 in .*snapshots\nmanual-\d{8}T\d{6}Z\nbase$", Say(world, "galrotro_snapshots"));

            home.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(home);
            // Without --recreate, the destroyed portal counts as missing and nothing is written.
            Assert.Contains("0 portal(s) rewritten, 0 already matched, 1 missing (not recreated; add --recreate), 0 recreated.", Say(world, "galrotro_restore base"));
            // With --recreate, the portal is built again from its entry and counted both as
            // rewritten and as recreated.
            Assert.Contains("1 portal(s) rewritten, 0 already matched, 0 missing, 1 recreated.", Say(world, "galrotro_restore base --recreate"));
            ZDO back = ZDOMan.instance.GetPortalList().Single();
            Assert.Equal(("Home", 42L, "0007", "Tower"), (back.GetString(ZDOVars.s_tag), back.GetLong(ZDOVars.s_creator), back.GetString("PortalPIN"), back.GetString("GalrotroPinIcon")));
            // Position within 0.01 m of the original and y rotation within 0.01 degrees of 90.
            Assert.True(Vector3.Distance(home.GetPosition(), back.GetPosition()) < 0.01f && Mathf.Abs(back.GetRotation().eulerAngles.y - 90f) < 0.01f);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 19: a world save writes a pre-save snapshot; automatic ones past SnapshotRetain go (photos too), typed ones stay.
        [Fact]
        public void WorldSaveSnapshotsAndOldAutomaticOnesArePruned()
        {
            using var world = new TestWorld(config: "[5 - Server Upkeep]\nSnapshotRetain = 2\n");
            Portal(200f, 200f, "Home");
            Directory.CreateDirectory(SnapDir);
            var old = new[] { "pre-save-20200101T000000Z.json", "pre-save-20200101T000000Z.1.0_2.0.jpg", "pre-repair-20200102T000000Z.json", "mine.json" };
            for (int i = 0; i < old.Length; i++)
            {
                File.WriteAllText(Path.Combine(SnapDir, old[i]), "{}");
                // Each old file gets an older write time than the next one in the array.
                File.SetLastWriteTimeUtc(Path.Combine(SnapDir, old[i]), new System.DateTime(2020, 1, 1 + i));
            }
            // SnapshotRetain 2 keeps the new pre-save snapshot and the pre-repair one. The old
            // pre-save JSON and its photo are deleted, while mine.json, a typed name, stays.
            WorldHost.Save();
            var left = Directory.GetFiles(SnapDir).Select(Path.GetFileName).OrderBy(n => n).ToList();
            Assert.Matches(@"^mine\.json pre-repair-20200102T000000Z\.json pre-save-\d{8}T\d{6}Z\.json$", string.Join(" ", left));

            // With snapshotOnWorldSave off, a save does not even create the folder.
            Configuration.snapshotOnWorldSave.Value = false;
            Directory.Delete(SnapDir, true);
            WorldHost.Save();
            Assert.False(Directory.Exists(SnapDir));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 19 refusals: no name, an unknown name, and a snapshot taken on another world.
        [Fact]
        public void RestoreRefusesNoNameUnknownNameAndAnotherWorld()
        {
            string other;
            using (var first = new TestWorld())
            {
                Portal(200f, 200f, "Theirs");
                Say(first, "galrotro_snapshot theirs");
                // The first world's snapshot text is kept and written into the second world's
                // folder, so it was taken on a different world from the one being restored.
                other = File.ReadAllText(Path.Combine(SnapDir, "theirs.json"));
            }
            using var world = new TestWorld();
            ZDO mine = Portal(200f, 200f, "Mine");
            Directory.CreateDirectory(SnapDir);
            File.WriteAllText(Path.Combine(SnapDir, "theirs.json"), other);
            Assert.Equal("galrotro_restore: which snapshot? galrotro_snapshots lists them.", Say(world, "galrotro_restore"));
            Assert.StartsWith("galrotro_restore: no snapshot named 'nope' in ", Say(world, "galrotro_restore nope"));
            Assert.StartsWith("galrotro_restore: refused - that snapshot was taken on a different world", Say(world, "galrotro_restore theirs"));
            // None of the refusals changes the portal's name.
            Assert.Equal("Mine", mine.GetString(ZDOVars.s_tag));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 17 rules: buried past 1 m below ground, never within a location's exterior radius + 5 m; dungeon height apart.
        [Fact]
        public void BurialThresholdAndLocationExemption()
        {
            using var world = new TestWorld();
            var centre = new Vector3(400f, Ground(400f, 400f), 400f);
            // The exterior radius is 20, so the exemption reaches 25 m from the centre.
            ZoneSystem.instance.AddLocation("Vault", centre, 20f);
            // 0.9 m below stays under the 1 m threshold; Sunk's 1.2 m is past it.
            Portal(300f, 300f, "Shallow", 1L, below: 0.9f);
            Portal(320f, 300f, "Sunk", 2L, below: 1.2f);
            // InVault is 24 m from the centre, inside 25, so it is exempt even at 10 m down;
            // ByVault is 26 m away, outside, so it is flagged.
            Portal(424f, 400f, "InVault", 3L, below: 10f);
            Portal(400f, 426f, "ByVault", 4L, below: 10f);
            // At a y of 5000 the portal counts as dungeon height and is reported as Interior, not
            // Buried.
            ZDOMan.instance.CreateNewZDO(new Vector3(500f, 5000f, 500f), "portal_wood".GetStableHashCode()).Set(ZDOVars.s_tag, "Dungeon");
            string report = Say(world, "galrotro_health");
            // Buried lines in order, with each name taken from between the first pair of quotes.
            Assert.Equal(new[] { "Sunk", "ByVault" }, report.Split('\n').Where(l => l.StartsWith("[Warning] Buried:")).Select(l => l.Split('\'')[1]));
            Assert.Contains("[Warning] Interior: portal 'Dungeon' at (500,5000,500) stands at dungeon height", report);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 18 rule: at most RepairMaxActionsPerRun actions a run, the rest left for the next.
        [Fact]
        public void RepairStopsAtTheActionCap()
        {
            using var world = new TestWorld(config: Cap1 + "[5 - Server Upkeep]\nRepairMaxActionsPerRun = 3\n");
            Troubled(world);
            // Three of the four actions are taken per run.
            Assert.StartsWith("galrotro_repair: DRY RUN - 3 action(s) of 4:", Say(world, "galrotro_repair"));
            Assert.StartsWith("galrotro_repair: applied 3/3,", Say(world, "galrotro_repair --apply"));
            // Left after three applied actions: OverCap, which no action fixes, and the unknown
            // icon, the action held over for the next run.
            Assert.Matches(@"^galrotro_health: 2 finding\(s\) .*\n\[Warning\] OverCap: .*\n\[Info\] UnknownIcon: ", Say(world, "galrotro_health"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Server end: an admin peer's line runs and is answered; anyone else is refused and nothing is written.
        [Fact]
        public void ServerRunsAnAdminPeersLineAndRefusesOthers()
        {
            using var world = new TestWorld(WorldRole.Dedicated, Cap1);
            var (deep, _, _, _) = Troubled(world);
            Vector3 buried = deep.GetPosition();
            var admin = WorldHost.AddPeer("Ada", "adahost", true, Vector3.zero);
            var guest = WorldHost.AddPeer("Gus", "gushost", false, Vector3.zero);
            // The guest's apply is delivered first; its refusal must leave Deep buried and write
            // no snapshot.
            WorldHost.DeliverFromPeer(guest, "EvnoBex_Ops", "galrotro_repair --apply");
            WorldHost.DeliverFromPeer(admin, "EvnoBex_Ops", "galrotro_health");
            Assert.Equal("galrotro_repair --apply: the server refused - you are not on its adminlist.", Reply(guest));
            Assert.Equal(buried, deep.GetPosition());
            Assert.False(Directory.Exists(SnapDir));
            Assert.StartsWith("galrotro_health: 5 finding(s)", Reply(admin));
            Assert.True(TestWorld.Logged("EvnoBex: refused 'galrotro_repair --apply' from gushost - not on the adminlist."));
            Assert.Empty(EngineLoop.Exceptions);
        }

        /// <summary>
        /// Single throws unless exactly one EvnoBex_OpsReply was sent to that peer; its first
        /// argument is the reply text.
        /// </summary>
        private static string Reply(ZNetPeer peer) => (string)peer.m_sentRpcs.Single(r => r.m_method == "EvnoBex_OpsReply").m_args[0];

        // Client end: the typed line goes to the server as EvnoBex_Ops; its EvnoBex_OpsReply is printed.
        [Fact]
        public void ClientAsksTheServerAndPrintsItsReply()
        {
            using var world = new TestWorld(WorldRole.Client);
            // On a client the command does not run locally; it prints a waiting line and forwards
            // the full text.
            Assert.Equal(new[] { "Asking the server..." }, world.Command("galrotro_restore base --recreate"));
            var sent = WorldHost.ServerPeer.m_sentRpcs.Single(r => r.m_method == "EvnoBex_Ops");
            Assert.Equal(new object[] { "galrotro_restore base --recreate" }, sent.m_args);
            // Console lines are counted before the reply so that exactly one new line can be
            // checked.
            int before = global::Console.instance.m_lines.Count;
            WorldHost.DeliverFromPeer(WorldHost.ServerPeer, "EvnoBex_OpsReply", "galrotro_restore 'base': 1 portal(s) rewritten");
            world.Run(2);
            Assert.Equal("galrotro_restore 'base': 1 portal(s) rewritten", global::Console.instance.m_lines.Skip(before).Single());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 16, client end: the client claims its profile's name from the server, a few seconds after joining.
        [Fact]
        public void ClientClaimsItsNameFromTheServer()
        {
            using var world = new TestWorld(WorldRole.Client, playerName: "Cleo");
            // After three seconds the claim has gone out, carrying the profile's player ID and
            // name.
            world.RunFor(3f);
            var claim = WorldHost.ServerPeer.m_sentRpcs.Single(r => r.m_method == "EvnoBex_NameClaim");
            Assert.Equal(new object[] { Game.instance.GetPlayerProfile().GetPlayerID(), "Cleo" }, claim.m_args);
            // A client writes no desk files.
            Assert.False(Directory.Exists(Desk));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 16: names from characters, builder marks and checked claims; the export counts portals against the cap.
        [Fact]
        public void ExportAndNamesFilesHoldWhatTheWorldHolds()
        {
            using var world = new TestWorld(config: Cap1 + "[5 - Server Upkeep]\nEnablePortalExport = true\nPortalExportIntervalSeconds = 15\n");
            var bob = WorldHost.AddPeer("Bob", "bobhost", false, Vector3.zero);
            var eve = WorldHost.AddPeer("Eve", "evehost", false, Vector3.zero);
            // Player IDs are read from each peer's character ZDO.
            long bobId = ZDOMan.instance.GetZDO(bob.m_characterID).GetLong(ZDOVars.s_playerID);
            long eveId = ZDOMan.instance.GetZDO(eve.m_characterID).GetLong(ZDOVars.s_playerID);
            Portal(200f, 200f, "B1", bobId);
            Portal(220f, 200f, "B2", bobId);
            // 4242 has no peer, so its name can only come from the workbench's creator name.
            Portal(240f, 200f, "O1", 4242L);
            Portal(260f, 200f, "Nobody's");
            ZDO bench = ZDOMan.instance.CreateNewZDO(new Vector3(10f, Ground(10f, 10f), 10f), "piece_workbench".GetStableHashCode());
            bench.Set(ZDOVars.s_creator, 4242L);
            bench.Set(ZDOVars.s_creatorName, "Olga");

            // The claim for the sender's own ID is stored; the claim for another player's ID is
            // not.
            WorldHost.DeliverFromPeer(eve, "EvnoBex_NameClaim", eveId, "Evelyn");
            WorldHost.DeliverFromPeer(eve, "EvnoBex_NameClaim", bobId, "Impostor");
            string namesFile = Path.Combine(Desk, "playernames.json");
            // The names file already exists after the claims, before any time has passed.
            var names = JObject.Parse(File.ReadAllText(namesFile));
            Assert.Equal("Evelyn", (string)names[eveId.ToString()]);
            Assert.Null(names[bobId.ToString()]);

            // By 21 s, with a 15 s export interval, the names come from Bob's character, from the
            // workbench and from the host's own profile.
            world.RunFor(21f);
            names = JObject.Parse(File.ReadAllText(namesFile));
            Assert.Equal(("Bob", "Olga", "Tester"), ((string)names[bobId.ToString()], (string)names["4242"], (string)names[Game.instance.GetPlayerProfile().GetPlayerID().ToString()]));

            var export = JObject.Parse(File.ReadAllText(Path.Combine(Desk, "portals", "altetec_portals.json")));
            // Four portals, one of them without a builder; the cap of 1 is enabled.
            Assert.Equal((1, true, 4, 1), ((int)export["cap"], (bool)export["cap_enabled"], (int)export["total_portals"], (int)export["unattributed_portals"]));
            var b = export["players"][bobId.ToString()];
            // Online, with 2 portals, so both at and over the cap.
            Assert.Equal(("Bob", true, 2, true, true), ((string)b["name"], (bool)b["online"], (int)b["portal_count"], (bool)b["at_cap"], (bool)b["over_cap"]));
            var o = export["players"]["4242"];
            // Offline, with 1 portal: at the cap but not over it.
            Assert.Equal(("Olga", false, 1, true, false), ((string)o["name"], (bool)o["online"], (int)o["portal_count"], (bool)o["at_cap"], (bool)o["over_cap"]));
            // A player with no portals still appears, with a count of zero.
            Assert.Equal(0, (int)export["players"][eveId.ToString()]["portal_count"]);
            Assert.Empty(EngineLoop.Exceptions);
        }
    }
}
