using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EvnoBex.Tests
{
    // Jobs 22 and 23: the corpse run (gates after a death, the trip, the arrival ward, closing) and protected portals.
    public class CorpseRunTests
    {
        private static Player Me => Player.m_localPlayer;
        private static Vector3 Ground(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
        private static ZDO[] Gates(string end) => ZDOMan.instance.GetPortalList().Where(z => z.GetString("EvnoBex_kind", "") == "corpse:" + end).ToArray();
        private static ZDO Gate(string end, long owner) => Gates(end).SingleOrDefault(z => z.GetLong("EvnoBex_owner", 0L) == owner);
        private static T Live<T>(ZDO zdo) where T : Component => ZNetScene.instance.FindInstance(zdo).GetComponent<T>();
        private static long Ticks(float secondsAgo) => ZNet.instance.GetTime().Ticks - (long)(secondsAgo * 1e7);
        private static float Flat(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        // The local player claims a bed at (20, 10), dies at (120, 40) and respawns at the bed; the server raises the gates.
        private static (ZDO origin, ZDO dest) DieAwayFromBed(TestWorld world)
        {
            Assert.True(Me.PlacePieceAt(ZNetScene.instance.GetPrefab("bed").GetComponent<Piece>(), Ground(20f, 10f)));
            Assert.True(Object.FindObjectsOfType<Bed>().Single().Interact(Me, false, false));
            Me.transform.position = Ground(120f, 40f);
            world.Run(5);
            Me.Damage(new HitData { m_damage = 1000f });
            world.RunFor(8f);
            // Out of the bed-side gate's reach.
            Me.transform.position = Ground(10f, 0f);
            world.Run(2);
            long me = Me.GetPlayerID();
            return (Gate("origin", me), Gate("dest", me));
        }

        // A remote player's grave on the server: a tombstone ZDO with owner and time of death.
        private static ZDO Tomb(ZNetPeer peer, Vector3 at, float secondsAgo = 1f)
        {
            ZDO tomb = ZDOMan.instance.CreateNewZDO(at, "Player_tombstone".GetStableHashCode());
            tomb.Set(ZDOVars.s_owner, Id(peer));
            tomb.Set(ZDOVars.s_timeOfDeath, secondsAgo < 0f ? 0L : Ticks(secondsAgo));
            return tomb;
        }

        private static long Id(ZNetPeer peer) => ZDOMan.instance.GetZDO(peer.m_characterID).GetLong(ZDOVars.s_playerID, 0L);
        private static void Bed(Vector3 at) => ZDOMan.instance.CreateNewZDO(at, "bed".GetStableHashCode());

        // Job 22: a death leaves a grave; 3 s later two linked, protected gates stand by the bed and the grave; the toast follows 12 s on.
        [Fact]
        public void DyingRaisesLinkedGatesByBedAndGraveThenToasts()
        {
            using var world = new TestWorld();
            var (origin, dest) = DieAwayFromBed(world);
            Assert.NotNull(origin);
            Assert.NotNull(dest);
            Assert.InRange(Flat(origin.GetPosition(), Ground(20f, 10f)), 1f, 6f);
            Assert.InRange(Flat(dest.GetPosition(), Ground(120f, 40f)), 1f, 6f);
            Assert.Equal(dest.m_uid, origin.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            Assert.Equal(origin.m_uid, dest.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            Assert.Equal(dest.GetPosition(), origin.GetVec3("EvnoBex_dest", Vector3.zero));
            Assert.True(PortalGuard.IsLocked(origin.m_uid) && PortalGuard.IsLocked(dest.m_uid));
            Assert.True(TestWorld.Logged($"corpse gate raised for player {Me.GetPlayerID()} - bed side at"));
            Assert.DoesNotContain(Me.m_messages, m => m.StartsWith("A corpse gate"));
            world.RunFor(12f);
            Assert.Contains("A corpse gate has opened near your bed.", Me.m_messages);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 22: the owner walks into the bed-side gate, lands in front of the grave gate, and is warded from hits for 10 s.
        [Fact]
        public void WalkingIntoTheBedGateLandsAtTheGraveUnderTheWard()
        {
            using var world = new TestWorld();
            var (origin, dest) = DieAwayFromBed(world);
            Me.transform.position = origin.GetPosition() + new Vector3(1f, 0f, 0f);
            world.Run(20);
            Assert.True(Me.IsTeleporting());
            world.RunFor(1.5f);
            var rot = Quaternion.Euler(0f, dest.GetRotation().eulerAngles.y, 0f);
            Assert.True(Vector3.Distance(dest.GetPosition() + rot * Vector3.forward + Vector3.up, Me.transform.position) < 0.1f);
            Assert.Equal("Grave ward: 10 s", Me.m_messages.Last());
            Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.PortalsUsed]);
            Me.Damage(new HitData { m_damage = 30f });
            Assert.Equal(100f, Me.GetHealth());
            world.RunFor(10f);
            Assert.Contains("The grave ward fades.", Me.m_messages);
            Me.Damage(new HitData { m_damage = 30f });
            Assert.Equal(70f, Me.GetHealth());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 22: emptying the grave takes both gates down, releases their locks and tells the player.
        [Fact]
        public void LootingTheGraveClosesTheGates()
        {
            using var world = new TestWorld();
            var (origin, dest) = DieAwayFromBed(world);
            Assert.True(Object.FindObjectsOfType<TombStone>().Single().Interact(Me, false, false));
            world.RunFor(2.5f);
            Assert.Empty(ZDOMan.instance.GetPortalList());
            Assert.False(origin.IsValid() || dest.IsValid());
            Assert.Equal(0, PortalGuard.LockedCount);
            Assert.Equal("Your grave has been recovered - the corpse gate has closed.", Me.m_messages.Last());
            Assert.Equal(0, CorpseRun.ActiveGateCount);
        }

        // Job 23: an immune gate and, while SelfHealingPortals is on, every portal take no damage, heal within 2 s and are no
        // monster target; a locked gate's removal is refused and its record sent out again.
        [Fact]
        public void ProtectedPortalsTakeNoDamageHealAndRefuseRemoval()
        {
            using var world = new TestWorld();
            Assert.True(Me.PlacePieceAt(ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>(), Ground(-30f, 0f)));
            var plain = Object.FindObjectsOfType<TeleportWorld>().Single();
            var wear = plain.GetComponent<WearNTear>();
            wear.Damage(new HitData { m_damage = 100f });
            Assert.Equal(300f, wear.GetHealth());
            Assert.True(plain.GetComponent<Piece>().m_randomTarget);

            Configuration.selfHealingPortals.Value = true;
            Assert.False(plain.GetComponent<Piece>().m_randomTarget || plain.GetComponent<Piece>().m_primaryTarget);
            world.RunFor(2.1f);
            Assert.Equal(400f, wear.GetHealth());
            wear.Damage(new HitData { m_damage = 100f });
            Assert.False(wear.ApplyDamage(50f));
            Assert.Equal(400f, wear.GetHealth());
            Configuration.selfHealingPortals.Value = false;
            Assert.True(plain.GetComponent<Piece>().m_randomTarget);

            ZNetPeer peer = WorldHost.AddPeer("Remote", "remote-host", false, new Vector3(3000f, 0f, 3000f));
            var (origin, _) = DieAwayFromBed(world);
            var gate = Live<WearNTear>(origin);
            float full = gate.GetHealth();
            gate.Damage(new HitData { m_damage = 1e6f });
            Assert.Equal(full, gate.GetHealth());
            Assert.False(gate.GetComponent<Piece>().m_randomTarget || gate.GetComponent<Piece>().m_primaryTarget || gate.GetComponent<Piece>().m_canBeRemoved);
            peer.m_sentZDOs.Clear();
            ZNetScene.instance.Destroy(gate.gameObject);
            world.Run(3);
            Assert.True(origin.IsValid());
            Assert.Same(origin, ZDOMan.instance.GetZDO(origin.m_uid));
            Assert.Contains(origin.m_uid, peer.m_sentZDOs);
            Assert.NotNull(ZNetScene.instance.FindInstance(origin));
            Assert.True(TestWorld.Logged($"refused a removal of server-raised gate {origin.m_uid}"));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 22, client end: the death is reported to the server with the grave and the bed, and the bed is hinted on the character.
        [Fact]
        public void ClientReportsItsDeathToTheServer()
        {
            using var world = new TestWorld(WorldRole.Client);
            var bed = Ground(20f, 10f);
            Assert.True(Me.PlacePieceAt(ZNetScene.instance.GetPrefab("bed").GetComponent<Piece>(), bed));
            Assert.True(Object.FindObjectsOfType<Bed>().Single().Interact(Me, false, false));
            ZDO character = Me.GetComponent<ZNetView>().GetZDO();
            Assert.True(character.GetBool("EvnoBex_spawnset", false));
            Assert.Equal(bed, character.GetVec3("EvnoBex_spawn", Vector3.zero));
            Me.Damage(new HitData { m_damage = 1000f });
            world.Run(3);
            ZDOID tomb = Object.FindObjectsOfType<TombStone>().Single().GetComponent<ZNetView>().GetZDO().m_uid;
            var sent = WorldHost.ServerPeer.m_sentRpcs.Single(r => r.m_method == "EvnoBex_Death");
            Assert.Equal(new object[] { tomb, true, bed }, sent.m_args);
            world.RunFor(8f);
            Assert.Empty(ZDOMan.instance.GetPortalList());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 22, server end, and the origin's order: a reported bed, else the spawn hint on the character, else the start location.
        [Fact]
        public void ServerRaisesRemotePlayersGatesAtBedHintOrStartAndToastsThem()
        {
            using var world = new TestWorld(WorldRole.Dedicated);
            ZNetPeer ann = WorldHost.AddPeer("Ann", "host-ann", false, Ground(300f, 0f));
            ZNetPeer bob = WorldHost.AddPeer("Bob", "host-bob", false, Ground(0f, 300f));
            ZNetPeer cid = WorldHost.AddPeer("Cid", "host-cid", false, Ground(-300f, 0f));
            Vector3 bedA = Ground(200f, 0f), bedB = Ground(0f, 200f), nowhere = Ground(-200f, 0f);
            Bed(bedA);
            Bed(bedB);
            ZDOMan.instance.GetZDO(bob.m_characterID).Set("EvnoBex_spawnset", true);
            ZDOMan.instance.GetZDO(bob.m_characterID).Set("EvnoBex_spawn", bedB);
            ZDOMan.instance.GetZDO(cid.m_characterID).Set("EvnoBex_spawnset", true);
            ZDOMan.instance.GetZDO(cid.m_characterID).Set("EvnoBex_spawn", nowhere);
            foreach (var (peer, spawn) in new[] { (ann, bedA), (bob, nowhere), (cid, nowhere) })
            {
                WorldHost.DeliverFromPeer(peer, "EvnoBex_Death", Tomb(peer, peer.m_refPos).m_uid, true, spawn);
            }
            world.RunFor(8f);
            Assert.True(ZoneSystem.instance.GetLocationIcon("StartTemple", out Vector3 start));
            Assert.InRange(Flat(Gate("origin", Id(ann)).GetPosition(), bedA), 1f, 6f);
            Assert.InRange(Flat(Gate("origin", Id(bob)).GetPosition(), bedB), 1f, 6f);
            Assert.InRange(Flat(Gate("origin", Id(cid)).GetPosition(), start), 1f, 6f);
            Assert.InRange(Flat(Gate("dest", Id(cid)).GetPosition(), cid.m_refPos), 1f, 6f);
            Assert.Empty(ann.m_messages);
            world.RunFor(12f);
            Assert.Equal(new[] { "A corpse gate has opened near your bed." }, ann.m_messages);
            Assert.Equal(new[] { "A corpse gate has opened near your bed." }, bob.m_messages);
            Assert.Equal(new[] { "A corpse gate has opened at the world spawn." }, cid.m_messages);
            Assert.Equal(cid.m_characterID, cid.m_sentRpcs.Single(r => r.m_method == "Message").m_target);
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 22: the sweep finds a connected player's newest unreported grave; one older than CorpseRunMaxGraveAgeMinutes, or
        // one without a time of death, gets no gate; a swept grave gets its gate once.
        [Fact]
        public void SweepFindsTheNewestUnreportedGraveWithinTheMaxAge()
        {
            using var world = new TestWorld(WorldRole.Dedicated, "[0 - Meta]\nDebugLogging = true\n[6 - Corpse Run]\nCorpseRunMaxGraveAgeMinutes = 1\nCorpseRunGateTtlMinutes = 0.25\n");
            ZNetPeer ann = WorldHost.AddPeer("Ann", "host-ann", false, Ground(300f, 0f));
            ZNetPeer bob = WorldHost.AddPeer("Bob", "host-bob", false, Ground(0f, 300f));
            ZNetPeer cid = WorldHost.AddPeer("Cid", "host-cid", false, Ground(-300f, 0f));
            Tomb(ann, Ground(400f, 0f), 40f);
            Tomb(ann, Ground(300f, 100f), 10f);
            Tomb(bob, Ground(0f, 400f), 90f);
            Tomb(cid, Ground(-400f, 0f), -1f);
            world.RunFor(10f);
            Assert.InRange(Flat(Gate("dest", Id(ann)).GetPosition(), Ground(300f, 100f)), 1f, 6f);
            Assert.Equal(2, ZDOMan.instance.GetPortalList().Count);
            Assert.True(TestWorld.Logged($"for player {Id(bob)}, but it is 2 game-minutes old - no gate"));
            Assert.True(TestWorld.Logged($"for player {Id(cid)} has no time of death yet"));
            // Closed by its time-out while the grave still stands, the swept grave's gate stays closed.
            world.RunFor(15f);
            Assert.Empty(ZDOMan.instance.GetPortalList());
            world.RunFor(10f);
            Assert.Empty(ZDOMan.instance.GetPortalList());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 22: gates close after CorpseRunGateTtlMinutes; gates from an earlier server run are removed at start; switching the
        // corpse run off takes them down.
        [Fact]
        public void GatesCloseOnTtlAtRestartAndWhenSwitchedOff()
        {
            using (var world = new TestWorld(config: "[6 - Corpse Run]\nCorpseRunGateTtlMinutes = 0.1\n"))
            {
                DieAwayFromBed(world);
                Assert.Equal(2, Gates("origin").Length + Gates("dest").Length);
                world.RunFor(8f);
                Assert.Empty(ZDOMan.instance.GetPortalList());
                Assert.Equal("The corpse gate has closed.", Me.m_messages.Last());
            }
            using (var world = new TestWorld())
            {
                var (origin, dest) = DieAwayFromBed(world);
                WorldHost.Stop();
                WorldHost.Start(WorldRole.Host, Path.Combine(world.Folder, "worlds"));
                world.RunFor(4f);
                Assert.Null(ZDOMan.instance.GetZDO(origin.m_uid));
                Assert.Null(ZDOMan.instance.GetZDO(dest.m_uid));
                Assert.True(TestWorld.Logged("reaping a stray corpse gate (corpse:origin)"));
                // The grave is still there and unreported in this run: the sweep raises it new gates, at the world spawn.
                world.RunFor(4f);
                Assert.Equal(2, ZDOMan.instance.GetPortalList().Count);
                Configuration.enableCorpseRun.Value = false;
                world.Run(2);
                Assert.Empty(ZDOMan.instance.GetPortalList());
                Assert.True(TestWorld.Logged("took down 1 corpse gate(s) because the corpse run was switched off"));
                Assert.Empty(EngineLoop.Exceptions);
            }
        }

        // Job 22: a report whose grave never reaches the server is retried 5 times, then given up; a missing end is raised
        // again at most 6 times.
        [Fact]
        public void RaiseRetriesAndEndRemintsAreLimited()
        {
            using var world = new TestWorld(WorldRole.Dedicated);
            ZNetPeer ann = WorldHost.AddPeer("Ann", "host-ann", false, Ground(300f, 0f));
            WorldHost.DeliverFromPeer(ann, "EvnoBex_Death", new ZDOID(ann.m_uid, 999u), false, Vector3.zero);
            // Attempts at 3 s after the settle, then 2, 4, 6, 8 and 10 s apart.
            world.RunFor(34f);
            Assert.False(TestWorld.Logged("gave up raising"));
            world.RunFor(3f);
            Assert.True(TestWorld.Logged($"gave up raising player {Id(ann)}'s corpse gate after 5 attempts"));
            Assert.Empty(ZDOMan.instance.GetPortalList());

            WorldHost.DeliverFromPeer(ann, "EvnoBex_Death", Tomb(ann, ann.m_refPos).m_uid, false, Vector3.zero);
            world.RunFor(4f);
            for (int i = 1; i <= 7; i++)
            {
                ZDO dest = Gate("dest", Id(ann));
                PortalMint.Destroy(dest);
                world.RunFor(2.1f);
                Assert.Equal(i <= 6, Gate("dest", Id(ann)) != null);
            }
            Assert.True(TestWorld.Logged($"player {Id(ann)}'s corpse gate has needed 6 end re-mints"));
            Assert.NotNull(Gate("origin", Id(ann)));
            Assert.Empty(EngineLoop.Exceptions);
        }

        // Job 22: only the owner travels, by walking in or by E, and only from the bed side; others see "Not yours".
        [Fact]
        public void OnlyTheOwnerTravelsAndOnlyFromTheBedSide()
        {
            using var world = new TestWorld();
            ZNetPeer ann = WorldHost.AddPeer("Ann", "host-ann", false, Ground(-100f, 0f));
            WorldHost.DeliverFromPeer(ann, "EvnoBex_Death", Tomb(ann, ann.m_refPos).m_uid, false, Vector3.zero);
            var (origin, dest) = DieAwayFromBed(world);
            ZDO hers = Gate("origin", Id(ann));
            Vector3 at = hers.GetPosition() + new Vector3(1f, 0f, 0f);
            Me.transform.position = at;
            world.Run(20);
            Assert.False(Me.IsTeleporting());
            var gate = Live<TeleportWorld>(hers);
            Assert.Equal("Corpse gate\n<color=grey>Not yours</color>", gate.GetHoverText());
            Assert.False(gate.Interact(Me, false, false));
            Assert.Equal(at, Me.transform.position);

            Me.transform.position = dest.GetPosition() + new Vector3(1f, 0f, 0f);
            world.Run(20);
            Assert.False(Me.IsTeleporting());
            Assert.False(Live<TeleportWorld>(dest).Interact(Me, false, false));
            Assert.Contains("One way", Live<TeleportWorld>(dest).GetHoverText());

            var mine = Live<TeleportWorld>(origin);
            Assert.Contains("Travel to your grave", mine.GetHoverText());
            Assert.True(mine.Interact(Me, false, false));
            Assert.True(Me.IsTeleporting());
            Assert.Empty(EngineLoop.Exceptions);
        }

        // The ward on arrival ends on an attack (with a message), silently on a respawn, and is not raised at 0 s.
        [Theory]
        [InlineData("attack")]
        [InlineData("spawn")]
        [InlineData("off")]
        public void TheWardEndsOnAttackOrSpawnAndIsOffAtZero(string how)
        {
            using var world = new TestWorld();
            var (origin, _) = DieAwayFromBed(world);
            if (how == "off") Configuration.corpseRunArrivalWardSeconds.Value = 0f;
            Assert.True(Live<TeleportWorld>(origin).Interact(Me, false, false));
            world.RunFor(1.5f);
            Assert.Equal(how != "off", Me.m_messages.Contains("Grave ward: 10 s"));
            if (how == "attack") Assert.True(Me.StartAttack(null, false));
            if (how == "spawn") Me.OnSpawned();
            Me.Damage(new HitData { m_damage = 30f });
            Assert.Equal(70f, Me.GetHealth());
            Assert.Equal(how == "attack", Me.m_messages.Contains("The grave ward fades."));
            Assert.False(CorpseWard.Active);
        }
    }
}
