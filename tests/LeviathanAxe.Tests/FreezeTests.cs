/*
 * Runs console-style lines in a world and checks freezing: frost from axe hits building up on a
 * creature, the frozen status effect it leads to, and that effect's end. Four readers take a
 * character's frozen state from four places: its status effects, its animator speed, the snow
 * cover in its renderer's property block, and a deadline kept in its ZDO. The constructor resets a
 * static timer in the module before each test. Output captures what the game prints by swapping
 * Console.Out around a run.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LeviathanAxe.Freeze;
using UnityEngine;
using Xunit;

namespace LeviathanAxe.Tests
{
    // Job 8: frost from hits, the freeze and its end.
    public class FreezeTests : World
    {
        /// <summary>
        /// ZDO key the freeze deadline is read under; the tests divide the stored value by 1e7 to
        /// compare it in seconds with Time.time.
        /// </summary>
        private static readonly int UntilKey = "LeviathanAxe_frozenUntil".GetStableHashCode();

        // The snow sweep's next time is static: a previous world's clock in this process left it ahead.
        public FreezeTests()
        {
            // If the module assembly is not loaded yet, the null-conditional skips the reset.
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "LeviathanAxe.Module")
                ?.GetType("LeviathanAxe.Freeze.FrozenLook").GetField("_nextCheck", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0f);
        }

        /// <summary>
        /// The last character whose name starts with the text, taken to be the one just spawned.
        /// </summary>
        private static Character Spawned(string name) =>
            Character.GetAllCharacters().Last(c => c.name.StartsWith(name));

        private static bool HasFrozen(Character c) => c.GetSEMan().HaveStatusEffect(FrozenEffect.Hash);
        private static float AnimatorSpeed(Character c) => c.GetComponentInChildren<Animator>().speed;
        private static long Deadline(Character c) => c.GetComponent<ZNetView>().GetZDO().GetLong(UntilKey);

        private static float Snow(Character c)
        {
            // The snow is set through a property block, so it is read back from one: 1 when
            // frozen, 0 after.
            var block = new MaterialPropertyBlock();
            c.GetComponentInChildren<SkinnedMeshRenderer>().GetPropertyBlock(block);
            return block.GetFloat("_SnowCover");
        }

        // What the game reports while the lines run.
        private string Output(params string[] lines)
        {
            TextWriter console = System.Console.Out;
            var text = new StringWriter();
            System.Console.SetOut(text);
            // Console.Out is restored in finally, so a failing run does not leave later output
            // going into this writer.
            try { Run(lines); }
            finally { System.Console.SetOut(console); }
            return text.ToString();
        }

        [Fact]
        public void AVerticalThenAHorizontalHitFreezeTheCreatureUntilFreezeDurationEnds()
        {
            // One hit brings the creature below 600 health but does not freeze it.
            Run("spawn creature 0 0 14", "look 0 1 14", "hold SecondaryAttack", "wait 0.5", "release SecondaryAttack", "wait 0.5");
            Character creature = Spawned("Creature");
            Assert.True(creature.GetHealth() < 600f);
            Assert.False(HasFrozen(creature));

            // Recalled; the creature has come up to the player meanwhile.
            Run("press Hide", "wait 1.5", "look 0 1 2", "press SecondaryAttack", "wait 0.8");
            Assert.True(HasFrozen(creature));
            Assert.Equal(0.0001f, AnimatorSpeed(creature));
            Assert.Equal(1f, Snow(creature));
            Assert.InRange(Deadline(creature) / 1e7 - Time.time, 3f, 4f);

            Vector3 at = creature.transform.position;
            // For 2 s the frozen creature logs no attack and stays put.
            Assert.DoesNotContain("Creature attacks", Output("wait 2"));
            Assert.Equal(at, creature.transform.position);
            Assert.Equal(0.0001f, AnimatorSpeed(creature));

            // 4 s more passes the deadline; searching only after the end report checks that the
            // attack comes after the end.
            string after = Output("wait 4");
            int ended = after.IndexOf("LeviathanAxe_Frozen ended on Creature", StringComparison.Ordinal);
            Assert.True(ended >= 0, after);
            Assert.Contains("Creature attacks Player", after.Substring(ended));
            Assert.False(HasFrozen(creature));
            Assert.Equal(1f, AnimatorSpeed(creature));
            Assert.Equal(0f, Snow(creature));
            Assert.Equal(0L, Deadline(creature));
        }

        // The gauge holds a level for 6 s after the last hit, then melts it at 0.5 a second; the
        // hit that reaches FreezeThreshold freezes and empties it.
        [Fact]
        public void FrostHoldsSixSecondsThenMeltsAndTheHitReachingTheThresholdFreezes()
        {
            Run("spawn creature 0 0 14");
            Character creature = Spawned("Creature");
            // Each of the four FrostGauge instances keeps its own level, so one case cannot feed
            // another. Each delegate calls the non-public Add with the creature and a frost
            // amount, and returns whether that hit froze it.
            Type gaugeType = FrozenEffect.Logic.GetType().Assembly.GetType("LeviathanAxe.Freeze.FrostGauge");
            Func<float, bool>[] gauges = Enumerable.Range(0, 4).Select(_ =>
            {
                object gauge = Activator.CreateInstance(gaugeType, true);
                var add = gaugeType.GetMethod("Add", BindingFlags.Instance | BindingFlags.NonPublic);
                return (Func<float, bool>)(frost => (bool)add.Invoke(gauge, new object[] { creature, frost }));
            }).ToArray();

            // Threshold 3: two horizontal hits do not freeze, the third does; the next starts from 0.
            Assert.Equal(new[] { false, false, true, false }, new[] { 1f, 1f, 1f, 2f }.Select(gauges[0]).ToArray());
            // Gauges 1 to 3 each start at 2, one short of threshold 3.
            foreach (var gauge in gauges.Skip(1)) Assert.False(gauge(2f));
            // 5.5 s is within the 6 s hold, so gauge 1 still holds 2.
            Run("wait 5.5");
            Assert.True(gauges[1](1f));   // held: 2 + 1
            Run("wait 1.5");
            Assert.False(gauges[2](1.4f)); // 7 s: 1.5 left
            // Gauge 3 has also melted to 1.5; 1.5 + 1.6 = 3.1 reaches 3.
            Assert.True(gauges[3](1.6f));

            // Gauge 0 held 2 from its last hit and has melted to 1.5 by now. Adding 1 freezes at
            // threshold 1 and empties it, and 0 + 1 freezes again.
            Run("set FreezeThreshold 1");
            Assert.True(gauges[0](1f));
            Assert.True(gauges[0](1f));
        }

        [Fact]
        public void OnlyLivingCreaturesFreezeBossesWithFreezeBossesAndNoneWithoutDurationOrModule()
        {
            Run("spawn creature 0 0 14", "spawn boss 10 0 14", "spawn player 3 0 8");
            // CanAdd refuses the local player, another player and, until FreezeBosses is set, a
            // boss.
            StatusEffect frozen = ObjectDB.instance.GetStatusEffect(FrozenEffect.Hash);
            Character creature = Spawned("Creature"), boss = Spawned("Boss"), other = Character.GetAllCharacters().Last(c => c.IsPlayer());
            Assert.True(frozen.CanAdd(creature));
            Assert.False(frozen.CanAdd(Host.Player));
            Assert.False(frozen.CanAdd(other));
            Assert.False(frozen.CanAdd(boss));
            Run("set FreezeBosses true");
            Assert.True(frozen.CanAdd(boss));
            // A duration of 0 refuses even a living creature.
            Run("set FreezeDuration 0");
            Assert.False(frozen.CanAdd(creature));
            Run("set FreezeDuration 4");
            creature.SetHealth(0f);
            Assert.False(frozen.CanAdd(creature));
            Run("quit");
            Assert.False(frozen.CanAdd(boss));
        }

        // A freeze holds while its marker's deadline is ahead: the pose and the snow go with the
        // deadline; the creature is held, cannot attack or stagger, until the freeze ends.
        [Fact]
        public void AFreezeHoldsUntilItsMarkersDeadlineAndEndLetsTheCreatureGo()
        {
            Run("spawn creature 0 0 14", "wait 0.1");
            var creature = (Humanoid)Spawned("Creature");
            // Begin with 1 s puts the deadline about a second ahead of the game clock.
            FrozenEffect.Logic.Begin(creature, 1f);
            Assert.InRange(Deadline(creature) / 1e7 - Time.time, 0.95f, 1.05f);
            Vector3 at = creature.transform.position;
            Run("wait 0.5");
            Assert.Equal(at, creature.transform.position);
            Assert.Equal(0.0001f, AnimatorSpeed(creature));
            Assert.Equal(1f, Snow(creature));
            // While frozen, a stagger is ignored and an attack cannot start.
            creature.RPC_Stagger(0L, Vector3.forward);
            Assert.False(creature.IsStaggering());
            Assert.False(creature.StartAttack(Host.Player, false));

            // Past the deadline the look goes; the hold stays until End.
            Run("wait 0.7");
            // At 1.2 s, past the deadline, speed and snow are back while the position is still
            // held.
            Assert.Equal(1f, AnimatorSpeed(creature));
            Assert.Equal(0f, Snow(creature));
            Assert.Equal(at, creature.transform.position);

            // End zeroes the deadline and lets staggers through; 1.5 s later the creature has
            // moved.
            FrozenEffect.Logic.End(creature);
            Assert.Equal(0L, Deadline(creature));
            creature.RPC_Stagger(0L, Vector3.forward);
            Assert.True(creature.IsStaggering());
            Run("wait 1.5");
            Assert.NotEqual(at, creature.transform.position);
        }
    }
}
