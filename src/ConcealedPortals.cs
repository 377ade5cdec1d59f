using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvnoBex
{
    // THE CONCEALED KIND.
    //
    // A concealed gate is an ordinary teleporter whose EvnoBex_kind is "concealed". It appears in
    // nobody's destination list until a player walks up and presses E on it.
    //
    // The client never writes the find itself - it asks, and RPC_Claim (which runs on the server) looks
    // the SENDER up in ServerPeers.All() by peer-id, checks the server's own reading of that character's
    // position against the gate, and only then marks the ZDO.
    //
    // Discovery is either per-player (EvnoBex_found, a comma-separated list of player ids) or shared
    // (EvnoBex_foundall, one flag: the first finder reveals the gate for everybody).
    //
    // The server PUSHES each connection the concealed gates it has found, on claim and on a periodic poll.
    [HarmonyPatch]
    public static class ConcealedPortals
    {
        // How far the server's reading of the claiming character may be from the gate.
        private const float ClaimRange = 30f;

        // The minimum spacing between a seeded gate and any other portal.
        private const float MinSeparation = 128f;

        private const float SeedClearance = 6f;
        private const float SeedSettleRadius = 24f;

        // Bound on any one seeding command.
        private const int MaxPerCommand = 200;

        // Tries per gate before a spot is reported as rejected.
        private const int SeedAttempts = 60;

        // The periodic push.
        private const float PushPollSeconds = 5f;

        private const byte RevealFormatVersion = 1;
        private const string ClaimRpc = "EvnoBex_ConcealedClaim";
        private const string RevealRpc = "EvnoBex_ConcealedReveal";
        private const string CommandRpc = "EvnoBex_ConcealedCommand";
        private const string ReportRpc = "EvnoBex_ConcealedReport";

        private static bool _registered;
        private static Coroutine _serverRoutine;
        private static Coroutine _seeding;

        // The gate this client last pressed E on, so its window can open once the reveal arrives.
        private static TeleportWorld _pendingClaim;

        // What each connection was last told, as a signature of that character's own found set.
        private static readonly Dictionary<long, long> Pushed = new Dictionary<long, long>();

        // ================= state anyone may ask =================

        public static bool IsConcealed(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return false;
            return zdo.GetString("EvnoBex_kind", "") == "concealed";
        }

        // EvnoBex_foundall reveals the gate to everybody. Otherwise EvnoBex_found is a list of
        // player ids and only that exact player counts; a player id of zero is never revealed against.
        public static bool IsFoundBy(ZDO zdo, long playerId)
        {
            if (zdo == null || !zdo.IsValid()) return false;
            if (zdo.GetBool("EvnoBex_foundall", false)) return true;

            if (playerId == 0) return false;

            string found = zdo.GetString("EvnoBex_found", "") ?? "";
            if (found.Length == 0) return false;

            foreach (string part in found.Split(','))
                if (part.Length != 0 && long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long pid) && pid == playerId) return true;
            return false;
        }

        // The client-side answer: concealed, and not among the gates this client has been shown.
        public static bool IsUndiscoveredHere(ZDO zdo)
        {
            if (!IsConcealed(zdo)) return false;
            return !PortalRegistry.IsConcealedKnown(zdo.m_uid);
        }

        // ================= configuration =================

        private static bool Enabled => Configuration.enableConcealedPortals == null || Configuration.enableConcealedPortals.Value;
        private static bool Shared => Configuration.concealedDiscoveryShared != null && Configuration.concealedDiscoveryShared.Value;

        // ================= server: lifecycle =================

        // Runs on every host and on a connecting client, so the RPC registration lets a client receive the
        // server's push; only a server starts the poll.
        public static void OnZNetStart()
        {
            try
            {
                RegisterCommands();
                if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.Register<ZDOID>(ClaimRpc, RPC_Claim);
                    ZRoutedRpc.instance.Register<ZPackage>(RevealRpc, RPC_Reveal);
                    ZRoutedRpc.instance.Register<string>(CommandRpc, RPC_Command);
                    ZRoutedRpc.instance.Register<string>(ReportRpc, RPC_Report);
                }
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                if (_serverRoutine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(_serverRoutine);
                _serverRoutine = Plugin.Instance.StartCoroutine(ServerRoutine());
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: the concealed gates could not start (non-fatal, they stay hidden and nothing is seeded). Reason: {e}");
            }
        }

        public static void Reset()
        {
            try
            {
                if (Plugin.Instance != null)
                {
                    if (_serverRoutine != null) Plugin.Instance.StopCoroutine(_serverRoutine);
                    if (_seeding != null) Plugin.Instance.StopCoroutine(_seeding);
                }
                _serverRoutine = null;
                _seeding = null;
                Pushed.Clear();
                _pendingClaim = null;
                PortalRegistry.ClearConcealed();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(Reset)} failed for the concealed gates (non-fatal). Reason: {e}");
            }
        }

        private static System.Collections.IEnumerator ServerRoutine()
        {
            while (ZDOMan.instance == null || Game.instance == null) yield return null;
            yield return new WaitForSeconds(4f);

            RelockAndReport();

            while (true)
            {
                PushChanged();
                yield return new WaitForSeconds(PushPollSeconds);
            }
        }

        // Every concealed gate currently standing, in no particular order.
        public static List<ZDO> AllConcealed()
        {
            List<ZDO> result = new List<ZDO>();
            foreach (ZDO zdo in PlacementPatch.GetAllPortals(false, true))
                if (IsConcealed(zdo)) result.Add(zdo);
            return result;
        }

        // ================= the lock =================

        // Holds every concealed gate against removal and logs how many have been found.
        private static void RelockAndReport()
        {
            try
            {
                List<ZDO> gates = AllConcealed();
                if (gates.Count == 0) return;

                int found = 0;
                foreach (ZDO z in gates)
                {
                    PortalGuard.Lock(z.m_uid);
                    if (z.GetBool("EvnoBex_foundall", false) || (z.GetString("EvnoBex_found", "") ?? "").Length > 0) found++;
                }

                Plugin.Log.LogInfo($"EvnoBex: {gates.Count} concealed gate(s) standing, {found} of them found by somebody, all held against removal. Discovery is {(Shared ? "shared - the first finder reveals a gate for everyone" : "per-player")}.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: could not take stock of the concealed gates (non-fatal). Reason: {e}");
            }
        }

        // ================= the push (server -> client) =================

        private static void PushChanged()
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                List<ConnectedCharacter> peers = ServerPeers.All();

                // Forget anybody who has left, so the table does not grow for the life of the session.
                // Collected first rather than removed while enumerating.
                if (Pushed.Count > 0)
                {
                    List<long> gone = null; // null until a stale entry shows up
                    foreach (KeyValuePair<long, long> kv in Pushed)
                    {
                        bool live = false;
                        foreach (ConnectedCharacter p in peers)
                            if (p.PeerId == kv.Key) { live = true; break; }
                        if (!live) (gone ?? (gone = new List<long>())).Add(kv.Key);
                    }
                    if (gone != null) foreach (long k in gone) Pushed.Remove(k);
                }

                if (!Enabled) return; // cleanup above already ran
                PushAll(false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: the concealed-gate push failed (non-fatal, it runs again on the next poll). Reason: {e}");
            }
        }

        private static void PushAll(bool force)
        {
            List<ZDO> gates = AllConcealed();
            foreach (ConnectedCharacter peer in ServerPeers.All()) PushTo(peer, gates, force);
        }

        // `force` skips the signature cache and sends even when nothing changed.
        private static void PushTo(ConnectedCharacter who, List<ZDO> gates, bool force)
        {
            try
            {
                long playerId = who.PlayerId;
                if (playerId == 0) return; // no player ID yet

                // The list is built first so the signature covers exactly what will be SENT.
                List<ZDO> mine = new List<ZDO>();
                foreach (ZDO zdo in gates)
                    if (IsFoundBy(zdo, playerId)) mine.Add(zdo);

                long sig = Signature(mine);
                if (!force && Pushed.TryGetValue(who.PeerId, out long last) && last == sig) return; // nothing changed

                ZPackage pkg = EncodeReveal(mine);
                if (who.IsLocal) Apply(pkg); // the listen-server host: its own client is this process
                else ZRoutedRpc.instance?.InvokeRoutedRPC(who.PeerId, RevealRpc, pkg);

                Pushed[who.PeerId] = sig;
                Configuration.LogDebug($"Handed {mine.Count} concealed gate(s) to {(who.Name.Length != 0 ? who.Name : who.PlayerId.ToString(CultureInfo.InvariantCulture))}.");
            }
            catch (Exception e)
            {
                // Only the one failed connection is skipped.
                Plugin.Log.LogError($"EvnoBex: could not hand the concealed gates to {who.Name} (non-fatal). Reason: {e}");
            }
        }

        // Anything that changes what a client must DRAW: the set, a label, or where the gate is.
        private static long Signature(List<ZDO> gates)
        {
            long h = 17 + gates.Count;
            foreach (ZDO z in gates)
            {
                h = h * 31 + z.m_uid.GetHashCode();
                h = h * 31 + (z.GetString(ZDOVars.s_tag, "") ?? "").GetHashCode();
                h = h * 31 + z.GetPosition().GetHashCode();
            }
            return h;
        }

        // One ZPackage carrying the whole reveal, prefixed with a format version so a mismatched client
        // rejects it rather than misreading it.
        private static ZPackage EncodeReveal(List<ZDO> gates)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(RevealFormatVersion);
            pkg.Write(gates.Count);
            foreach (ZDO z in gates)
            {
                pkg.Write(z.m_uid);
                pkg.Write(z.GetString(ZDOVars.s_tag, "") ?? "");
                pkg.Write(z.GetPosition());
                pkg.Write(z.GetRotation());
                pkg.Write(!string.IsNullOrEmpty(z.GetString("PortalPIN", ""))); // presence only
                pkg.Write(z.GetString("GalrotroPinIcon", "") ?? "");
            }
            return pkg;
        }

        // ================= the claim =================

        // Runs on the server. The sender's peer-id comes from the routing, not from the request, so the
        // claim is always attributed to the sender's own character.
        private static void RPC_Claim(long sender, ZDOID gate)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (!Enabled) return; // the feature is off

                foreach (ConnectedCharacter peer in ServerPeers.All())
                {
                    if (peer.PeerId != sender) continue;
                    Grant(gate, peer);
                    return;
                }

                Plugin.Log.LogWarning($"EvnoBex: a concealed-gate claim came from peer {sender}, whose character the server cannot resolve yet - ignored.");
            }
            catch (Exception e)
            {
                // Never let a bad request throw out of an RPC handler.
                Plugin.Log.LogError($"EvnoBex: {nameof(RPC_Claim)} failed (non-fatal). Reason: {e}");
            }
        }

        private static void Grant(ZDOID gateId, ConnectedCharacter who)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(gateId);
            if (zdo == null || !zdo.IsValid()) return;

            // Read the kind off the ZDO rather than trusting the client's word for which gate it touched.
            if (!IsConcealed(zdo)) return;

            long playerId = who.PlayerId;
            if (playerId == 0)
            {
                Plugin.Log.LogWarning("EvnoBex: a concealed-gate claim arrived from a character carrying no player ID - ignored, it can be claimed again.");
                return;
            }

            // Proximity is checked against the server's own reading of the character's position.
            float dist = Vector3.Distance(who.Position, zdo.GetPosition());
            if (dist > ClaimRange)
            {
                Plugin.Log.LogWarning($"EvnoBex: refused a concealed-gate claim from {who.Name} - the gate is {dist:0}m away, further than the {ClaimRange:0}m a player can be standing at it from.");
                return;
            }

            if (IsFoundBy(zdo, playerId)) // already claimed - nothing to write, just resend
            {
                PushTo(who, AllConcealed(), true);
                return;
            }

            string tag = zdo.GetString(ZDOVars.s_tag, "") ?? "";
            bool shared = Shared;

            ServerPeers.ClaimAndWrite(zdo, z =>
            {
                if (shared) { z.Set("EvnoBex_foundall", true); return; }

                string found = z.GetString("EvnoBex_found", "") ?? "";
                string id = playerId.ToString(CultureInfo.InvariantCulture);
                z.Set("EvnoBex_found", found.Length == 0 ? id : found + "," + id);
            });

            Plugin.Log.LogInfo($"EvnoBex: {who.Name} found the concealed gate '{tag}' at {zdo.GetPosition().x:0},{zdo.GetPosition().z:0}{(shared ? " - revealed to everyone" : "")}.");
            ServerPeers.Toast(who, "Gate found: " + tag, true);

            if (shared) PushAll(false);       // everybody, not just the finder
            else PushTo(who, AllConcealed(), true);
        }

        // ================= client: the reveal lands =================

        private static void RPC_Reveal(long sender, ZPackage pkg)
        {
            try { Apply(pkg); }
            catch (Exception e) { Plugin.Log.LogError($"EvnoBex: {nameof(RPC_Reveal)} failed - the gates already known stay known. Reason: {e}"); }
        }

        private static void Apply(ZPackage pkg)
        {
            if (pkg == null) return;
            pkg.SetPos(0);

            byte version = pkg.ReadByte();
            if (version != RevealFormatVersion)
            {
                Plugin.Log.LogWarning($"EvnoBex: a concealed-gate reveal arrived in format {version}, not {RevealFormatVersion} - the server is running a different version of the mod. Ignored.");
                return;
            }

            int count = pkg.ReadInt();
            List<PortalRegistry.Entry> gates = new List<PortalRegistry.Entry>();
            for (int i = 0; i < count; i++)
            {
                PortalRegistry.Entry entry = new PortalRegistry.Entry();
                entry.Id = pkg.ReadZDOID();
                entry.Tag = pkg.ReadString();
                entry.Pos = pkg.ReadVector3();
                entry.Rot = pkg.ReadQuaternion();
                entry.Locked = pkg.ReadBool();
                entry.Icon = pkg.ReadString();
                entry.Creator = "";
                entry.CreatorId = 0;
                entry.Concealed = true;
                gates.Add(entry);
            }

            PortalRegistry.SetConcealed(gates);

            // The gate this client just pressed E on opens its window once the reveal includes it.
            if (_pendingClaim != null)
            {
                TeleportWorld portal = _pendingClaim;
                _pendingClaim = null;
                try
                {
                    ZNetView nview = portal.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid() && PortalRegistry.IsConcealedKnown(nview.GetZDO().m_uid))
                        PortalUIManager.ShowUI(portal);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("EvnoBex: the gate was found but its window could not be opened (non-fatal, walk away and back). Reason: " + e.Message);
                }
            }
        }

        // ================= the client's own ask =================

        // The client never writes anything itself. It only asks; the server looks the sender up and
        // checks proximity itself. Always returns true.
        public static bool Claim(TeleportWorld portal, ZDO zdo)
        {
            try
            {
                if (!Enabled) return true;

                _pendingClaim = portal;

                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // A listen-server host's press is granted in this same process.
                    foreach (ConnectedCharacter listenHost in ServerPeers.All())
                    { if (!listenHost.IsLocal) continue; Grant(zdo.m_uid, listenHost); return true; }
                }

                ZRoutedRpc.instance?.InvokeRoutedRPC(ClaimRpc, zdo.m_uid);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: could not claim a concealed gate (non-fatal, press again). Reason: {e}");
                return true;
            }
        }

        // While undiscovered the gate shows only the runes, not its name or owner.
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
        [HarmonyPrefix]
        public static bool TeleportWorld_GetHoverText_Prefix(TeleportWorld __instance, ref string __result)
        {
            try
            {
                if (!Enabled) return true;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid()) return true;
                if (!IsUndiscoveredHere(nview.GetZDO())) return true;

                __result = Localization.instance.Localize("Silent gate\n[<color=yellow><b>$KEY_Use</b></color>] Touch the runes");
                return false; // swallow the vanilla text
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: {nameof(TeleportWorld_GetHoverText_Prefix)} failed, showing vanilla text. Reason: {e}");
                return true;
            }
        }

        // ================= the seeder =================

        private static string RunSeed(int count, float radius, long replyTo)
        {
            if (ZDOMan.instance == null || Game.instance == null) return "galrotro_scatterconcealed: no world loaded.";
            if (!GroundProbe.Ready) return "galrotro_scatterconcealed: the world generator is not ready yet.";
            if (_seeding != null) return "galrotro_scatterconcealed: already seeding - let it finish first.";
            if (!Enabled) return "galrotro_scatterconcealed: EnableConcealedPortals is off, so nothing would ever be discovered. Turn it on first.";

            count = Mathf.Clamp(count, 1, MaxPerCommand);
            radius = Mathf.Clamp(radius, 100f, 10000f);
            _seeding = Plugin.Instance.StartCoroutine(SeedRoutine(count, radius, replyTo));
            return $"galrotro_scatterconcealed: seeding {count} concealed gate(s) within {radius:0}m. The log names each one.";
        }

        private static System.Collections.IEnumerator SeedRoutine(int count, float radius, long replyTo)
        {
            List<Vector3> existing = new List<Vector3>();
            HashSet<string> tags = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZDO zdo in PlacementPatch.GetAllPortals(true, true))
            {
                if (zdo == null || !zdo.IsValid()) continue;
                existing.Add(zdo.GetPosition());
                string tag = zdo.GetString(ZDOVars.s_tag, "") ?? "";
                if (tag.Length > 0) tags.Add(tag);
            }

            GroundProbe probe = new GroundProbe();
            float water = GroundProbe.WaterLevel;
            int made = 0, skipped = 0;
            int nextNumber = 1;

            for (int i = 0; i < count; i++)
            {
                if (SeedOne(probe, water, radius, existing, tags, ref nextNumber)) made++;
                else skipped++;
                yield return null;
            }
            _seeding = null;

            string report = $"galrotro_scatterconcealed: seeded {made} concealed gate(s)" +
                            (skipped > 0 ? $", {skipped} spot(s) rejected as water, lava or too near another portal." : ".") +
                            " They are in nobody's destination list until somebody walks up and presses E on one.";
            Plugin.Log.LogInfo("EvnoBex: " + report);

            if (replyTo != 0) ZRoutedRpc.instance?.InvokeRoutedRPC(replyTo, ReportRpc, report);
            else if (Console.instance != null) Console.instance.Print(report);
        }

        private static bool SeedOne(GroundProbe probe, float water, float radius,
                                    List<Vector3> existing, HashSet<string> tags, ref int nextNumber)
        {
            try
            {
                if (!FindSpot(probe, water, radius, existing, out Vector3 pos)) return false;

                PortalPlacement.Placement placement = PortalPlacement.Find(pos, 0.5f, SeedSettleRadius, SeedClearance, ZDOID.None, null, 2f);

                // The biome goes into the name, so a gate found on its own still reads as a place.
                Heightmap.Biome biome = Heightmap.Biome.None;
                try { biome = WorldGenerator.instance.GetBiome(placement.Position.x, placement.Position.z, 0.02f, false); } catch { /* cosmetic only */ }
                string tag;
                do { tag = "Forgotten " + biome + " Gate " + nextNumber.ToString("000"); nextNumber++; }
                while (tags.Contains(tag));
                tags.Add(tag);

                // creatorId 0: the gate belongs to nobody.
                ZDO created = PortalMint.Create(placement.Position, placement.Rotation, tag, "concealed", 0, true, true);
                if (created == null) return false;

                existing.Add(placement.Position);
                Plugin.Log.LogInfo("EvnoBex: seeded concealed gate '" + tag + "' - " + placement.Describe());
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: one concealed gate could not be seeded (the rest carry on). Reason: {e}");
                return false;
            }
        }

        // Rejects water, lava and anything too near another portal; a spot that cannot be found in
        // SeedAttempts tries is reported rather than forced.
        private static bool FindSpot(GroundProbe probe, float water, float radius,
                                     List<Vector3> existing, out Vector3 pos)
        {
            pos = Vector3.zero;
            for (int i = 0; i < SeedAttempts; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // sqrt for an area-uniform spread.
                float d = Mathf.Sqrt(UnityEngine.Random.value) * radius;
                float x = Mathf.Cos(angle) * d, z = Mathf.Sin(angle) * d;

                float h = probe.HeightAt(x, z);
                if (h <= water + 1f) continue;

                Vector3 candidate = new Vector3(x, h, z);
                if (GroundProbe.IsLava(candidate)) continue;

                bool tooClose = false;
                foreach (Vector3 other in existing)
                    if (Vector3.Distance(new Vector3(other.x, 0, other.z), new Vector3(x, 0, z)) < MinSeparation) { tooClose = true; break; }
                if (tooClose) continue;

                pos = candidate;
                return true;
            }
            return false;
        }

        // ---------------- remove ----------------

        private static string RunClear()
        {
            if (ZDOMan.instance == null) return "galrotro_concealedclear: no world loaded.";

            int removed = 0;
            foreach (ZDO zdo in AllConcealed())
            {
                try { PortalMint.Destroy(zdo); removed++; }
                catch (Exception e) { Plugin.Log.LogError($"EvnoBex: could not remove concealed gate {zdo.m_uid}. Reason: {e}"); }
            }
            Pushed.Clear();
            PushAll(true);      // one empty reveal per connection empties every client's copy too
            string report = $"galrotro_concealedclear: removed {removed} concealed gate(s) across the whole world.";
            Plugin.Log.LogInfo("EvnoBex: " + report);
            return report;
        }

        // ---------------- status ----------------

        private static string RunStatus()
        {
            if (ZDOMan.instance == null) return "galrotro_concealed: no world loaded.";

            List<ZDO> standing = AllConcealed();
            int shared = 0;
            Dictionary<long, int> byFinder = new Dictionary<long, int>();
            foreach (ZDO gate in standing)
            {
                if (gate.GetBool("EvnoBex_foundall", false)) { shared++; continue; }

                foreach (string token in (gate.GetString("EvnoBex_found", "") ?? "").Split(','))
                {
                    if (token.Length != 0 && long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out long pid))
                    {
                        byFinder.TryGetValue(pid, out int n);
                        byFinder[pid] = n + 1;
                    }
                }
            }

            string report = string.Format("galrotro_concealed: {0} gate(s) standing, {1} revealed to everyone. Discovery is {2}, the feature is {3}.", standing.Count, shared, Shared ? "shared" : "per-player", Enabled ? "on" : "OFF");
            foreach (KeyValuePair<long, int> f in byFinder)
            {
                string name = PlayerNames.Get(f.Key) ?? f.Key.ToString(CultureInfo.InvariantCulture);
                report += string.Format("\n  {0}: {1} found", name, f.Value);
            }
            return report;
        }

        // ================= ConsoleCommand plumbing =================

        // A client's command, run on the server for admins only; the answer goes back over ReportRpc.
        private static void RPC_Command(long sender, string request)
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

                if (!ServerPeers.IsAdminPeer(sender, out string who))
                {
                    Plugin.Log.LogWarning("EvnoBex: refused a concealed-gate command from " + who + " - not on the adminlist.");
                    ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ReportRpc, "The server refused - you are not on its adminlist.");
                    return;
                }

                string[] parts = (request ?? "").Split(' ');
                string verb = parts.Length != 0 ? parts[0] : "";
                string report;
                switch (verb)
                {
                    case "seed":
                        int count = 25;
                        float radius = 4000f;
                        if (parts.Length > 1) int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
                        if (parts.Length > 2) float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out radius);
                        report = RunSeed(count, radius, sender);
                        break;
                    case "clear":
                        report = RunClear();
                        break;
                    default:
                        report = RunStatus();
                        break;
                }

                Plugin.Log.LogInfo("EvnoBex: concealed-gate command '" + request + "' from " + who + ".");
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ReportRpc, report);
            }
            catch (Exception e) { Plugin.Log.LogError($"EvnoBex: {nameof(RPC_Command)} failed (non-fatal). Reason: {e}"); }
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        [HarmonyPostfix]
        public static void Terminal_InitTerminal_Postfix() { RegisterCommands(); }

        private static void RegisterCommands()
        {
            try
            {
                if (_registered) return;
                _registered = true;

                new Terminal.ConsoleCommand("galrotro_scatterconcealed", "[count] [radius] - seeds the world with concealed gates (default 25 within 4000m): real portals that appear in nobody's destination list or map until a player walks up and presses E on one. Admin only, and the work happens on the server.", args =>
                {
                    RunLocalOrRoute(args, "seed", args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : "");
                }, isCheat: false, isNetwork: true, onlyServer: false,
                   isSecret: false, allowInDevBuild: false, remoteCommand: false);

                new Terminal.ConsoleCommand("galrotro_concealedclear", "removes every concealed gate in the world, found or not, leaving ordinary portals and corpse gates alone. Admin only.", args =>
                {
                    RunLocalOrRoute(args, "clear", "", "");
                }, isCheat: false, isNetwork: true, onlyServer: false,
                   isSecret: false, allowInDevBuild: false, remoteCommand: false);

                new Terminal.ConsoleCommand("galrotro_concealed", "how many concealed gates are standing and who has found them. Admin only for the server's answer; a client also prints what it has been shown.", args =>
                {
                    RunLocalOrRoute(args, "status", "", "");
                }, isCheat: false, isNetwork: true, onlyServer: false,
                   isSecret: false, allowInDevBuild: false, remoteCommand: false);

                Plugin.Log.LogInfo("EvnoBex: console commands galrotro_scatterconcealed / galrotro_concealedclear / galrotro_concealed registered.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"EvnoBex: could not register the concealed-gate console commands. Reason: {e}");
            }
        }

        // The SERVER runs the command itself; a CLIENT sends a request and prints the answer when it arrives.
        private static void RunLocalOrRoute(Terminal.ConsoleEventArgs args, string verb, string countArg, string radiusArg)
        {
            try
            {
                if (verb == "status")
                {
                    Say(args, string.Format("galrotro_concealed: this client has been shown {0} gate(s).", PortalRegistry.ConcealedCount));
                }

                if (ZNet.instance == null) { Say(args, "No world loaded."); return; }

                if (ZNet.instance.IsServer())
                {
                    string report = verb == "seed" ? RunSeed(ParseInt(countArg, 25), ParseFloat(radiusArg, 4000f), 0)
                                  : verb == "clear"          ? RunClear()
                                  :                            RunStatus();
                    Say(args, report);
                    return;
                }

                string request = verb == "seed"
                    ? "seed " + ParseInt(countArg, 25).ToString(CultureInfo.InvariantCulture) + " " + ParseFloat(radiusArg, 4000f).ToString("0.###", CultureInfo.InvariantCulture)
                    : verb;
                ZRoutedRpc.instance?.InvokeRoutedRPC(CommandRpc, request);
                Say(args, "Asked the server - its answer prints here when it arrives.");
            }
            catch (Exception e) { Plugin.Log.LogError($"EvnoBex: a concealed-gate command failed. Reason: {e}"); Say(args, "That failed - see the log."); }
        }

        private static int ParseInt(string s, int fallback)
        { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback; }

        private static float ParseFloat(string s, float fallback)
        { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback; }

        private static void Say(Terminal.ConsoleEventArgs args, string msg)
        {
            try { if (args != null && args.Context != null) args.Context.AddString(msg); } catch { }
            Plugin.Log.LogInfo("EvnoBex: " + msg);
        }

        // The server's answer to a routed command, printed on the asking client's console.
        private static void RPC_Report(long sender, string text)
        {
            try
            {
                if (Console.instance != null) Console.instance.Print(text);
                Plugin.Log.LogInfo("EvnoBex: " + text);
            }
            catch (Exception e) { Plugin.Log.LogError($"EvnoBex: {nameof(RPC_Report)} failed (non-fatal). Reason: {e}"); }
        }
    }
}
