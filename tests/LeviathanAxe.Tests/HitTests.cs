using System.Linq;
using LeviathanAxe.Example;
using UnityEngine;
using Xunit;

namespace LeviathanAxe.Tests
{
    public class HitTests : AxeWorld
    {
        // Job 5: a vertical throw sticks in the creature's body and goes where it goes.
        [Fact]
        public void AVerticalThrowSticksInTheCreatureAndFollowsIt()
        {
            Run("spawn creature 0 0 10", "look 0 1 10");
            Throw(Vertical, "wait 0.5");
            Assert.Equal("Stuck", Phase);
            Vector3 offset = Axe - Creature.transform.position;
            Run("wait 1");
            Assert.True(Creature.transform.position.z < 7f);
            Assert.True(Vector3.Distance(offset, Axe - Creature.transform.position) < 0.05f);
        }

        // Job 6: a throw at a grown tree sticks in its trunk and chops it.
        [Fact]
        public void AThrowSticksInAGrownTree()
        {
            Run("spawn tree 0 0 10", "look 0 1.5 10");
            Throw(Horizontal, "wait 1");
            Assert.Equal("Stuck", Phase);
            Assert.Equal(9.4f, Axe.z, 0.3f);
            Assert.InRange(Axe.y, 0.8f, 1.8f);
            Assert.Equal(145f, Placed<TreeBase>().GetComponent<ZNetView>().GetZDO().GetFloat("health".GetStableHashCode()));
        }

        // Off a creature: a horizontal throw bounces and comes to rest on the ground, one to the
        // legs staggers it too, one on the weak spot rises to hover before it drops, and one that
        // kills flies on through.
        [Theory]
        [InlineData("body", "look 0 1 10", Horizontal, 495f)]
        [InlineData("legs", "look 0 0.3 10", Horizontal, 495f)]
        [InlineData("weak spot", "look 0 1.45 9.6", Horizontal, 442.5f)]
        [InlineData("kill", "set ThrowDamageMultiplier 3", Vertical, 0f)]
        public void OffACreature(string hit, string aim, string kind, float health)
        {
            Run("spawn creature 0 0 10", "look 0 1 10", aim);
            Throw(kind, "wait 0.6");
            bool hovered = false, staggered = false;
            Vector3 last = default;
            for (int still = 0, i = 0; i < 75; i++)
            {
                Host.Frames(Host.FrameTime);
                still = Axe == last && Axe.y > 2f ? still + 1 : 0;
                hovered |= still >= 10;
                staggered |= Creature != null && Creature.IsStaggering();
                last = Axe;
            }
            Run("wait 2");
            Assert.Equal(health, Creature != null ? Creature.GetHealth() : 0f);
            Assert.Equal("Stuck", Phase);
            Assert.InRange(Axe.y, 0f, 0.3f);
            Assert.Equal(hit == "legs", staggered);
            Assert.Equal(hit == "weak spot", hovered);
            Assert.True(hit == "kill" ? Axe.z > 12f : Axe.z < 10f, $"axe at {Axe}");
        }

        // Off the world: stone bounces the axe to rest on the ground, a grazing hit glances on,
        // a young tree is cut and flown through, the flight drops past MaxFlightDistance, another
        // player with PvP off is passed.
        [Theory]
        [InlineData("spawn rock 0 0 10", "look 0 1 10", 0f, 8.5f)]
        [InlineData("spawn wall 0 0 10", "look 0 1 10", 0f, 9.75f)]
        [InlineData("spawn player 0 0 10", "look 0 0 25", 20f, 40f)]
        [InlineData("spawn young 0 0 10", "look 0 1 10", 10.2f, 40f)]
        [InlineData("set MaxFlightDistance 8", "look 0 1.65 30", 9f, 16f)]
        [InlineData("look 0 0 5", "wait 0", 3f, 4.5f)]
        public void OffTheWorld(string place, string aim, float from, float to)
        {
            Run(place, aim);
            Throw(Horizontal, "wait 4");
            Assert.Equal("Stuck", Phase);
            Assert.InRange(Axe.z, from, to);
            Assert.InRange(Axe.y, 0f, 0.3f);
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.GetHealth() < c.GetMaxHealth());
            Assert.Null(Placed<Destructible>());
        }

        // An axe whose hold goes falls to the ground below.
        [Fact]
        public void AnAxeFallsWhenWhatHoldsItGoes()
        {
            Run("spawn tree 0 0 10", "look 0 1.5 10");
            Throw(Horizontal, "wait 1", "destroy 0 1 10", "wait 0.1");
            Assert.Equal("Flying", Phase);
            Run("wait 1");
            Assert.Equal("Stuck", Phase);
            Assert.InRange(Axe.y, 0f, 0.3f);
        }
    }
}
