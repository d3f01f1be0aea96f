/*
 * Tests recalling and catching the thrown axe. They drive a fresh world with typed command lines
 * and read the axe's phase name from an integer on the player's ZDO. Phase, Axe and UntilCaught
 * re-read the world each frame, so the trigger, timing and equip tests can follow one return step
 * by step. The last two tests call the module's non-public static ReturnCurve methods by
 * reflection. For ref and out parameters they pass an object array and read the written values
 * back from it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using LeviathanAxe.Content;
using LeviathanAxe.Example;
using LeviathanAxe.Freeze;
using LeviathanAxe.Throwing;
using UnityEngine;
using Xunit;

namespace LeviathanAxe.Tests
{
    // Jobs 7 and 9: recall and catch, the charged combo.
    public class RecallTests : World
    {
        /// <summary>
        /// The same hashed key AxeWorld reads. The phase is published on the player's ZDO, not on
        /// the axe.
        /// </summary>
        private static readonly int PhaseKey = "LeviathanAxe_phase".GetStableHashCode();
        private static readonly string[] StuckInTree =
            { "spawn tree 0 0 10", "look 0 1 10", "hold SecondaryAttack", "wait 0.6", "release SecondaryAttack", "wait 1" };

        /// <summary>
        /// Read afresh on each access, so the loop in UntilCaught sees the phase change in the
        /// frame it happens.
        /// </summary>
        private string Phase => Host.PhaseName(Host.Player.GetComponent<ZNetView>().GetZDO().GetInt(PhaseKey, 0));
        private ItemDrop.ItemData Leviathan => Host.Player.GetInventory().GetAllItems().FirstOrDefault(LeviathanItem.Is);

        private static ThrownAxeRelay Axe() => UnityEngine.Object.FindObjectsByType<ThrownAxeRelay>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .FirstOrDefault(r => r.transform.root.GetComponent<Player>() == null);

        /// <summary>
        /// Counts spawned copies (Unity names them with "(Clone)") within 1 m of a point, so an
        /// effect elsewhere in the world is not counted.
        /// </summary>
        private static int Effects(string name, Vector3 near) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Count(t => t.name == name + "(Clone)" && Vector3.Distance(t.position, near) < 1f);

        // The creature just placed at (x, z), before it moves.
        private static Character Placed(float x, float z) => Character.GetAllCharacters()
            .Last(c => !c.IsPlayer() && Vector3.Distance(c.transform.position, new Vector3(x, 0f, z)) < 0.01f);

        // Runs frames until the axe is caught (or 3 s pass); returns the hand's place then.
        private Vector3 UntilCaught(Action<ThrownAxeRelay> each = null)
        {
            // Time.time advances only through Host.Frames, so the 3 s cap bounds a return that
            // never ends.
            for (float start = Time.time; Phase != "None" && Time.time - start < 3f;)
            {
                Host.Frames(Host.FrameTime);
                // The phase is checked again after the frame: in the frame of the catch the
                // callback is skipped, so it only sees the axe while it is still away.
                if (Axe() is ThrownAxeRelay axe && Phase != "None") each?.Invoke(axe);
            }
            // The hand is read after the loop, at the catch, so the timing test can measure the
            // span from the stuck point to it.
            return Host.Player.GetVisEquipment().m_rightHand.position;
        }

        /// <summary>
        /// At 35 the time is set by the distance. With a span of roughly 10 m, 0.42 + (2.5 + 10)/35
        /// ≈ 0.78 s. At 5 the same sum gives 2.5 s, so the 1.5 s cap applies and 1.92 s is
        /// expected.
        /// </summary>
        [Theory]
        [InlineData(35f)]
        [InlineData(5f)]
        public void HideRecallsTheStuckAxeWhichWigglesRipsOutSwingsRightAndLandsInTheHand(float speed)
        {
            // The invariant culture keeps the decimal separator a dot whatever the machine's
            // locale.
            Run("set ReturnSpeed " + speed.ToString(CultureInfo.InvariantCulture));
            Run(StuckInTree);
            Assert.Equal("Stuck", Phase);
            Vector3 stuck = Axe().transform.position;
            // The resting rotation is taken before the press, so the wiggle and the swing are
            // measured against it.
            Quaternion rest = Axe().m_pivot.rotation;
            float wiggle = 0f, ripped = 0f, right = 0f;

            Run("press Hide");
            float pressed = Time.time;
            Vector3 hand = UntilCaught(axe =>
            {
                float away = Vector3.Distance(axe.transform.position, stuck);
                float turn = Quaternion.Angle(rest, axe.m_pivot.rotation);
                // The wiggle is the largest turn while the axe is still within 0.1 m of where it
                // stuck.
                if (away < 0.1f) wiggle = Mathf.Max(wiggle, turn);
                // The rip-out is the farthest it moves while the pivot is still within 0.5° of
                // rest, the straight pull before it turns.
                if (turn < 0.5f) ripped = Mathf.Max(ripped, away);
                // The throw went along x = 0, so the largest x shows how far right the return
                // swings.
                right = Mathf.Max(right, axe.transform.position.x);
            });

            Assert.True(wiggle > 5f, $"wiggle {wiggle}");
            Assert.InRange(ripped, 0.25f, 0.6f);
            Assert.True(right > 1.5f, $"right {right}");
            // After the 0.3 s wiggle and 0.12 s rip-out: (2.5 m + the span) / ReturnSpeed, 1.5 s at most.
            float expected = 0.42f + Mathf.Min((2.5f + Vector3.Distance(stuck, hand)) / speed, 1.5f);
            Assert.InRange(Time.time - pressed, expected - 0.06f, expected + 0.06f);
            Assert.Same(Leviathan, Host.Player.RightItem);
            Assert.True(Host.Player.GetVisEquipment().GetRightItemInstance().transform.IsChildOf(Host.Player.GetVisEquipment().m_rightHand));
            Assert.Equal(0, Effects("fx_iceshard_hit", hand));
        }

        // Every trigger with AutoEquipOnCatch off: Hide and the hotbar ask for the equip, the others do not.
        [Theory]
        [InlineData("RecallWithHideKey", "true", "press Hide", true, true)]
        [InlineData("RecallWithHideKey", "false", "press Hide", false, false)]
        [InlineData("RecallWithSecondaryAttack", "true", "press SecondaryAttack", true, false)]
        [InlineData("RecallWithSecondaryAttack", "false", "press SecondaryAttack", false, false)]
        [InlineData("RecallKey", "G", "press G", true, false)]
        [InlineData("RecallKey", "LeftShift+G", "press G", false, false)]
        [InlineData("RecallKey", "LeftShift+G", "hold LeftShift;press G", true, false)]
        [InlineData("AutoEquipOnCatch", "false", "press Hotbar1", true, true)]
        public void EachRecallTriggerRecallsWhenItsSettingAllows(string setting, string value, string keys, bool recalled, bool equipped)
        {
            // Auto-equip is turned off first, so any equip comes from the trigger itself. The last
            // row turns it off twice and uses the hotbar as the trigger.
            Run("set AutoEquipOnCatch false", $"set {setting} {value}");
            Run(StuckInTree);
            // The axe must sit in grid slot (0, 0) for Hotbar1 to select it.
            Assert.Equal(new Vector2i(0, 0), Leviathan.m_gridPos);
            // A ';' splits the keys into separate lines, so LeftShift is held before G is pressed.
            Run(keys.Split(';'));
            Run("wait 1.5");
            // A recall leaves no phase ("None"); an ignored trigger leaves the axe stuck.
            Assert.Equal(recalled ? "None" : "Stuck", Phase);
            Assert.Equal(equipped, LeviathanItem.Is(Host.Player.RightItem));
            Assert.NotNull(Leviathan);
        }

        [Fact]
        public void TheReturnHurtsACreatureOnItsWayWithoutChop()
        {
            // The creature stands at x = 2, off the line to the tree, between the tree and the
            // player.
            Run("set ReturnDamageMultiplier 1", "spawn creature 2 0 5");
            Character creature = Placed(2f, 5f);
            Run(StuckInTree);
            // The throw into the tree passed it by, so any loss comes only from the return.
            Assert.Equal(600f, creature.GetHealth());
            Run("press Hide", "wait 1.5");
            HitData.DamageTypes damage = Leviathan.GetDamage();
            // The vertical throw's hit (times ChargedThrowDamageMultiplier 2) times ReturnDamageMultiplier 1.
            Assert.Equal(600f - 2f * (damage.GetTotalDamage() - damage.m_chop - damage.m_pickaxe), creature.GetHealth(), 1);
        }

        [Fact]
        public void AnAxeOutTooLongComesBackAndOneLeavingTheInventoryShatters()
        {
            // A flight distance of 200 m keeps the range from ending a throw aimed steeply up.
            // Flight then ends by time, between 7.6 s and 8.0 s after the release.
            Run("set MaxFlightDistance 200", "look 0 100 2", "hold SecondaryAttack", "wait 0.6", "release SecondaryAttack", "wait 7.6");
            Assert.Equal("Flying", Phase);
            Run("wait 0.4");
            Assert.Equal("Returning", Phase);
            Run("wait 2");
            Assert.Equal("None", Phase);
            Assert.Same(Leviathan, Host.Player.RightItem);

            Run("look 0 1 20", "hold SecondaryAttack", "wait 0.6", "release SecondaryAttack", "wait 0.2");
            Assert.Equal("Flying", Phase);
            Vector3 last = Axe().transform.position;
            // Dropping the item while it flies ends the throw at once. The relay is removed and
            // one ground effect plays at its last place.
            Run("drop", "wait 0.1");
            Assert.Equal("None", Phase);
            Assert.Null(Axe());
            Assert.Equal(1, Effects("vfx_hit_ground", last));
        }

        [Fact]
        public void ARecallFromTheHoverChargesTheAxeWhoseCatchShattersAndNextImpactFreezesAround()
        {
            // With FreezeThreshold 1 the frost the burst counts freezes at once.
            Run("set FreezeThreshold 1", "spawn creature 0 0 10", "look 0 1.45 9.55", "hold SecondaryAttack", "wait 0.1",
                "release SecondaryAttack", "wait 1.2");
            // 1.2 s after a 0.1 s hold the axe must be above 3 m and still Flying. Only then does
            // the recall count as one from the hover.
            Assert.True(Axe().transform.position.y > 3f && Phase == "Flying", "hovering over the weak spot");
            Run("press Hide");
            // The catch after that recall shatters exactly once, at the hand.
            Assert.Equal(1, Effects("fx_iceshard_hit", UntilCaught()));

            Run("spawn creature 1.5 0 7");
            // The near creature stands 1.5 m beside the next throw's line. The far one, at (-8,
            // 14), must stay out of the freeze around the impact.
            Character near = Placed(1.5f, 7f);
            Run("spawn creature -8 0 14");
            Character far = Placed(-8f, 14f);
            Run("look 0 1 7", "hold SecondaryAttack", "wait 0.6", "release SecondaryAttack", "wait 0.5");
            // Frost: half the charged throw's total.
            Assert.Equal(600f - Leviathan.GetDamage().GetTotalDamage(), near.GetHealth(), 1);
            Assert.True(near.GetSEMan().HaveStatusEffect(FrozenEffect.Hash));
            Assert.Equal(600f, far.GetHealth());
            Assert.False(far.GetSEMan().HaveStatusEffect(FrozenEffect.Hash));
        }

        // ReturnCurve, the module's own rules, by reflection.
        private static object Curve(string method, params object[] args) =>
            Type.GetType("LeviathanAxe.Throwing.ReturnCurve, LeviathanAxe.Module")
                .GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);

        /// <summary>
        /// Ease takes a share of the return's time and gives a share of its path.
        /// </summary>
        private static float Ease(float t) => (float)Curve("Ease", t);

        private static float Launch(float t, float duration, out float rate)
        {
            // The third slot stands for Launch's out parameter; Invoke writes the rate back into
            // it.
            object[] args = { t, duration, 0f };
            float share = (float)Curve("Launch", args);
            rate = (float)args[2];
            return share;
        }

        [Fact]
        public void TheReturnEasesOutAfterALaunchFromRest()
        {
            Assert.Equal(0f, Ease(0f));
            Assert.Equal(0.6f, Ease(0.5f), 4);
            Assert.Equal(1f, Ease(1f));
            Assert.Equal(1f, Ease(3f));
            // Pace must equal the slope of Ease, checked by a central difference over 0.02 around
            // 0.3.
            Assert.Equal((Ease(0.31f) - Ease(0.29f)) / 0.02f, (float)Curve("Pace", 0.3f), 3);
            // The pace is lower at the end than at the start, so the return slows as it nears the
            // hand.
            Assert.True((float)Curve("Pace", 1f) < (float)Curve("Pace", 0f));

            // 0.3 s: a 0.06 s launch is a window of 0.2, reached at equal place and rate from both sides.
            Assert.Equal(0f, Launch(0f, 0.3f, out float rest));
            Assert.Equal(0f, rest);
            Assert.Equal(Launch(0.1999f, 0.3f, out float before), Launch(0.2001f, 0.3f, out float after), 3);
            Assert.Equal(before, after, 2);
            // 1/0.9 is 1/(1 − 0.2/2): the cruise rate after a window of 0.2.
            Assert.Equal(1f / 0.9f, after, 4);
            Assert.Equal(1f, Launch(1f, 0.3f, out _), 5);
            // A short return's window stops at 0.4 of it; none with no duration.
            Launch(0.41f, 0.1f, out float cruise);
            Assert.Equal(1f / 0.8f, cruise, 4);
            // With no duration the share comes back unchanged.
            Assert.Equal(0.25f, Launch(0.25f, 0f, out _));
        }

        [Fact]
        public void TheArcBendsByCurveAmountAndLiftsOverTerrain()
        {
            // Host is lazy; touching it starts the world and its terrain before the static curve
            // code runs.
            _ = Host;
            Vector3 start = new Vector3(0f, 1f, 20f), end = new Vector3(0f, 1f, 0f);
            float Side(float amount)
            {
                object[] args = { start, end, Vector3.right, Vector3.forward, 20f, amount, 0.8f, 0.4f, 0.5f, null };
                // The x of the arc at share 0.5 between two points on x = 0, that is, how far it
                // bends sideways.
                return ((Vector3)Curve("Evaluate", args)).x;
            }
            Assert.Equal(0f, Side(0f), 3);
            // The bend grows with the curve amount, by more than 1 m per unit.
            Assert.True(Side(1f) > 1f && Side(2f) > Side(1f) + 1f, $"{Side(1f)} {Side(2f)}");

            Assert.Equal(0.2f, (float)Curve("BaseLift", 1f));
            Assert.Equal(0.8f, (float)Curve("BaseLift", 10f), 5);
            Assert.Equal(2.5f, (float)Curve("BaseLift", 100f));

            // Above flat ground the base lifts stay; from under it they grow until the arc clears it.
            object[] flat = { start, end, Vector3.right, Vector3.forward, 20f, 1f, 0f, 0f };
            // TerrainLift writes its two lifts back into slots 6 and 7.
            Curve("TerrainLift", flat);
            Assert.Equal(1.6f, (float)flat[6], 4);
            Assert.Equal(0.8f, (float)flat[7], 4);
            // The same path moved 3 m down, below the flat ground.
            Vector3 low = new Vector3(0f, -3f, 20f), lowEnd = new Vector3(0f, -3f, 0f);
            object[] buried = { low, lowEnd, Vector3.right, Vector3.forward, 20f, 1f, 0f, 0f };
            Curve("TerrainLift", buried);
            Assert.True((float)buried[6] > 1.6f && (float)buried[7] > 0.8f);
            for (float share = 0.3f; share <= 0.7f; share += 0.1f)
            {
                object[] args = { low, lowEnd, Vector3.right, Vector3.forward, 20f, 1f, buried[6], buried[7], share, null };
                // Across the middle of the arc, with the raised lifts, the path stays above −0.55.
                Assert.True(((Vector3)Curve("Evaluate", args)).y > -0.55f, $"at {share}");
            }
        }
    }
}
