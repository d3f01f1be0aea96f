/*
 * Checks that a second view of the host's player, which shares its ZDO but does not own it, shows
 * a mirror of the thrown axe built from values in that record. Axes tells the thrower's axe from
 * the mirror by a private authority flag. SameFlight requires both to be in one phase at nearly
 * one pose. The mirror reads the record when it appears, and after that only when the revision
 * counter changes. AxeNet's Write bumps that counter, while WriteSwing leaves it alone. A shard
 * effect marked in its ZDO loses its smoke on copies the scene creates from that record.
 */
using System;
using System.Linq;
using System.Reflection;
using LeviathanAxe.Throwing;
using UnityEngine;
using Xunit;

namespace LeviathanAxe.Tests
{
    // Job 11: another peer's view of the local player replays the axe from the player's ZDO.
    public class PeerTests : World
    {
        private static readonly int PhaseKey = "LeviathanAxe_phase".GetStableHashCode();
        private static readonly int RevisionKey = "LeviathanAxe_revision".GetStableHashCode();
        private static readonly int NoSmokeKey = "LeviathanAxe_noSmoke".GetStableHashCode();
        /// <summary>
        /// Wide enough to reach private, public, instance and static members alike.
        /// </summary>
        private const BindingFlags Inner = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        private ZDO PlayerZdo => Host.Player.GetComponent<ZNetView>().GetZDO();

        // The thrower's axe and the peer's mirror of it (null when not out).
        private static (ThrownAxeRelay own, ThrownAxeRelay mirror) Axes()
        {
            // Relays whose root is a Player are excluded, leaving the axes not under a player.
            var axes = UnityEngine.Object.FindObjectsByType<ThrownAxeRelay>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(r => r.transform.root.GetComponent<Player>() == null).ToList();
            bool Authority(ThrownAxeRelay r) => (bool)Axe(r).GetType().GetField("_authority", Inner).GetValue(Axe(r));
            // Split on ThrownAxe's private _authority flag: true for the thrower's axe, false for
            // the mirror. FirstOrDefault gives null when none is out.
            return (axes.FirstOrDefault(Authority), axes.FirstOrDefault(r => !Authority(r)));
        }

        private static Component Axe(ThrownAxeRelay relay) => relay.GetComponents<Component>().First(c => c.GetType().Name == "ThrownAxe");
        private static string Phase(ThrownAxeRelay relay) => Axe(relay).GetType().GetProperty("Phase", Inner).GetValue(Axe(relay)).ToString();

        private static void SameFlight(string phase)
        {
            var (own, mirror) = Axes();
            Assert.Equal(phase, Phase(own));
            Assert.Equal(phase, Phase(mirror));
            // Within 1 cm and 1 degree counts as the same flight.
            Assert.True(Vector3.Distance(own.m_pivot.position, mirror.m_pivot.position) < 0.01f, $"{own.m_pivot.position} {mirror.m_pivot.position}");
            Assert.True(Quaternion.Angle(own.m_pivot.rotation, mirror.m_pivot.rotation) < 1f);
        }

        /// <summary>
        /// Null when the effect has no child named smoke, else whether that child is active.
        /// </summary>
        private static bool? Smoke(GameObject effect) => effect.transform.Find("smoke")?.gameObject.activeSelf;

        [Fact]
        public void APeersViewShowsASecondAxeThatFliesSticksReturnsAndGoesAtTheCatch()
        {
            Run("spawn tree 0 0 10", "peer", "look 0 1.5 10", "hold SecondaryAttack", "wait 0.6");
            Player peer = Host.PeerPlayer;
            // Adding the peer leaves the host's player local. The peer's view does not own its
            // ZDO, which is the host player's own record.
            Assert.Same(Host.Player, Player.m_localPlayer);
            Assert.False(peer.GetComponent<ZNetView>().IsOwner());
            Assert.Same(PlayerZdo, peer.GetComponent<ZNetView>().GetZDO());
            SameFlight("Flying");
            Run("release SecondaryAttack", "wait 0.4");
            SameFlight("Stuck");
            // The peer's copies of the shards of the impact have their smoke cut.
            var shards = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(v => v.name == "fx_iceshard_hit(Clone)" && !v.IsOwner()).ToList();
            // Shards this side does not own exist, and none of them keeps its smoke active.
            Assert.NotEmpty(shards);
            Assert.All(shards, v => Assert.False(Smoke(v.gameObject)));
            Run("press Hide", "wait 0.6");
            SameFlight("Returning");
            Run("wait 1");
            // After the catch, neither axe is out and the hand holds it again.
            Assert.Null(Axes().own);
            Assert.Null(Axes().mirror);
            Assert.NotNull(Host.Player.RightItem);
        }

        [Fact]
        public void TheMirrorReadsTheRecordWhenThePeerJoinsThenOnlyWhenItsRevisionMoves()
        {
            // A peer joining while the axe is stuck shows it stuck at once.
            Run("spawn tree 0 0 10", "look 0 1.5 10", "hold SecondaryAttack", "wait 0.6", "release SecondaryAttack", "wait 0.5", "peer", "wait 0.04");
            SameFlight("Stuck");

            // A value changed without a new revision is not applied; the next revision is.
            PlayerZdo.Set(PhaseKey, 0);
            Run("wait 0.1");
            Assert.NotNull(Axes().mirror);
            // Bumping the revision makes the mirror read phase 0, no flight, and remove itself;
            // the thrower's own axe is untouched.
            PlayerZdo.Set(RevisionKey, PlayerZdo.GetInt(RevisionKey) + 1);
            Run("wait 0.04");
            Assert.Null(Axes().mirror);
            Assert.NotNull(Axes().own);
        }

        [Fact]
        public void AxeNetWritesEachStateUnderANewRevisionAndReadsItBack()
        {
            // AxeNet and its state type are reached by reflection through the second plugin's
            // assembly.
            Type net = Host.Plugins[1].GetType().Assembly.GetType("LeviathanAxe.Throwing.AxeNet");
            Type stateType = net.Assembly.GetType("LeviathanAxe.Throwing.AxeNetState");
            object Read(ZDO zdo) => net.GetMethod("Read", Inner).Invoke(null, new object[] { zdo });
            object Field(object state, string name) => stateType.GetField(name, Inner).GetValue(state);
            void Write(ZDO zdo, params (string name, object value)[] fields)
            {
                object state = Activator.CreateInstance(stateType);
                foreach (var (name, value) in fields)
                {
                    FieldInfo field = stateType.GetField(name, Inner);
                    // Enum fields are given as ints and turned into the enum type first.
                    field.SetValue(state, field.FieldType.IsEnum ? Enum.ToObject(field.FieldType, value) : value);
                }
                net.GetMethod("Write", Inner).Invoke(null, new[] { zdo, state });
            }

            var record = new ZDO(new ZDOID(2, 7));
            // Unwritten: revision 0, no flight, quality 1, no vertex.
            Assert.Equal(0, record.GetInt(RevisionKey));
            Assert.Equal((1, -1), ((int)Field(Read(record), "Quality"), (int)Field(Read(record), "Vertex")));

            var target = new ZDOID(2, 41);
            Write(record, ("Phase", 2), ("Position", new Vector3(1f, 2f, 3f)), ("Target", target), ("Bone", null),
                ("Vertex", 12), ("Quality", 3), ("Horizontal", true));
            // The first write lifts the revision from 0 to 1.
            Assert.Equal(1, record.GetInt(RevisionKey));
            object read = Read(record);
            Assert.Equal(2, (int)Field(read, "Phase"));
            Assert.Equal(new Vector3(1f, 2f, 3f), Field(read, "Position"));
            Assert.Equal(target, Field(read, "Target"));
            // A null bone comes back as an empty string.
            Assert.Equal("", Field(read, "Bone"));
            Assert.Equal((12, 3, true), ((int)Field(read, "Vertex"), (int)Field(read, "Quality"), (bool)Field(read, "Horizontal")));

            // No flight: the phase and a new revision only; the rest keeps its last values.
            Write(record, ("Phase", 0));
            // The revision is now 2 and the phase 0, while the target written before still reads
            // back.
            Assert.Equal(2, record.GetInt(RevisionKey));
            Assert.Equal(0, (int)Field(Read(record), "Phase"));
            Assert.Equal(target, Field(Read(record), "Target"));

            // The swing is kept apart: no new revision.
            net.GetMethod("WriteSwing", Inner).Invoke(null, new object[] { record, Enum.ToObject(net.Assembly.GetType("LeviathanAxe.Throwing.ThrowKind"), 2), 9L });
            // WriteSwing leaves the revision at 2, so a swing alone does not make the mirror read
            // the record again.
            Assert.Equal(2, record.GetInt(RevisionKey));
        }

        [Fact]
        public void APeersCopyLosesItsSmokeOnlyForAMarkedShardEffect()
        {
            _ = Host;
            GameObject shards = ZNetScene.instance.GetPrefab("fx_iceshard_hit");
            // Each instance gets its own ZDO; only the second is marked with the no-smoke key.
            ZDO plain = UnityEngine.Object.Instantiate(shards).GetComponent<ZNetView>().GetZDO();
            ZDO marked = UnityEngine.Object.Instantiate(shards).GetComponent<ZNetView>().GetZDO();
            marked.Set(NoSmokeKey, true);
            // CreateObject builds a new copy from each record: the plain one keeps its smoke, and
            // the marked one has it inactive.
            Assert.True(Smoke(ZNetScene.instance.CreateObject(plain)));
            Assert.False(Smoke(ZNetScene.instance.CreateObject(marked)));
        }
    }
}
