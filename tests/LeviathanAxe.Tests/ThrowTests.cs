using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LeviathanAxe.Example;
using LeviathanAxe.Throwing;
using UnityEngine;
using Xunit;

namespace LeviathanAxe.Tests
{
    // What the throw and hit tests read off the world: the thrown axe, its published phase, the placed things.
    public abstract class AxeWorld : World
    {
        private static readonly int PhaseKey = "LeviathanAxe_phase".GetStableHashCode();
        protected const string Vertical = "hold SecondaryAttack|wait 0.45|release SecondaryAttack";
        protected const string Horizontal = "press SecondaryAttack";

        protected void Throw(string kind, params string[] after) => Run(kind.Split('|').Concat(after).ToArray());

        protected string Phase => Host.PhaseName(Host.Player.GetComponent<ZNetView>().GetZDO().GetInt(PhaseKey));

        protected static Vector3 Axe => UnityEngine.Object.FindObjectsByType<ThrownAxeRelay>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .First(r => r.transform.root.GetComponent<Player>() == null).transform.position;

        protected static Character Creature => Character.GetAllCharacters().FirstOrDefault(c => !c.IsPlayer());

        protected static T Placed<T>() where T : Component =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();

        // The axe's place each frame for the given time.
        protected List<Vector3> Track(float seconds)
        {
            var places = new List<Vector3>();
            for (float t = 0f; t < seconds; t += Host.FrameTime)
            {
                Host.Frames(Host.FrameTime);
                places.Add(Axe);
            }
            return places;
        }

        protected static object Module(string type, string method, params object[] args) =>
            Type.GetType($"LeviathanAxe.Throwing.{type}, LeviathanAxe.Module")
                .GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
    }

    public class ThrowTests : AxeWorld
    {
        // Job 4: held through the wind-up the throw is vertical and charged, released at once
        // horizontal; both leave at ThrowSpeed after their ramp.
        [Theory]
        [InlineData(Vertical, 1.5f * 3f)]
        [InlineData(Horizontal, 1.5f)]
        public void ASecondaryAttackThrowsAtThrowSpeedWithTheKindsDamage(string kind, float multiplier)
        {
            Run("set ThrowSpeed 20", "set ThrowDamageMultiplier 1.5", "set ChargedThrowDamageMultiplier 3",
                "spawn creature 0 0 14", "look 0 1 14");
            Throw(kind);
            while (Phase != "Flying") Host.Frames(Host.FrameTime);
            List<Vector3> path = Track(0.3f);
            Assert.Equal(20f, Vector3.Distance(path[^2], path[^1]) / Host.FrameTime, 1f);
            Run("wait 1");
            // Slash 70 and frost 35: chop does not hurt the living.
            Assert.Equal(600f - 105f * multiplier, Creature.GetHealth(), 1f);
        }

        // The launch ramps from 0.625 of ThrowSpeed to the full speed over 0.25 s, then holds.
        [Fact]
        public void TheLaunchRampsUpToThrowSpeed()
        {
            Run("look 0 1.65 40");
            Throw(Vertical);
            while (Phase != "Flying") Host.Frames(Host.FrameTime);
            List<Vector3> path = Track(0.5f);
            float[] speeds = path.Zip(path.Skip(1), (a, b) => Vector3.Distance(a, b) / Host.FrameTime).ToArray();
            Assert.InRange(speeds[0], 25f, 29f);
            Assert.True(speeds.Take(10).Zip(speeds.Skip(1), (a, b) => b > a).All(x => x), string.Join(" ", speeds));
            Assert.All(speeds.Skip(14), s => Assert.Equal(40f, s, 0.5f));
        }

        // Who the axe may strike: not the thrower, the dead, nor a player while PvP is off.
        [Fact]
        public void OnlyLiveFoesAndPvpPlayersAreValidTargets()
        {
            Run("spawn creature 0 0 10", "spawn player 3 0 10");
            Character creature = Creature;
            Player other = Character.GetAllCharacters().OfType<Player>().First(p => p != Host.Player);
            bool Valid(Character target) => (bool)Module("AxeHits", "IsValidTarget", Host.Player, target, new HitData());
            Assert.True(Valid(creature));
            Assert.False(Valid(Host.Player));
            Assert.False(Valid(other));
            Host.Player.SetPVP(true);
            other.SetPVP(true);
            Assert.True(Valid(other));
            creature.SetHealth(0f);
            Assert.False(Valid(creature));
        }

        // Rock and stone bounce the axe; wood, a young tree and a wooden wall take it.
        [Fact]
        public void StoneAndMineRockAreHard()
        {
            Run("spawn rock 0 0 10", "spawn wall 5 0 10", "spawn tree -5 0 10", "spawn young 9 0 10");
            bool Hard(IDestructible target) => (bool)Module("AxeHits", "IsHard", target);
            Assert.True(Hard(Placed<MineRock5>()));
            WearNTear wall = Placed<WearNTear>();
            Assert.True(Hard(wall));
            Assert.False(Hard(Placed<TreeBase>()));
            Assert.False(Hard(Placed<Destructible>()));
            wall.m_materialType = WearNTear.MaterialType.Wood;
            Assert.False(Hard(wall));
            var prop = new GameObject("prop").AddComponent<Destructible>();
            prop.m_damages = new HitData.DamageModifiers { m_chop = HitData.DamageModifier.Immune };
            Assert.True(Hard(prop));
            prop.m_damages.m_pickaxe = HitData.DamageModifier.Immune;
            Assert.False(Hard(prop));
        }

        // Hits are taken nearest first: only the first count entries are sorted.
        [Fact]
        public void HitsAreSortedNearestFirst()
        {
            var hits = new[] { 3f, 1f, 2f, 0f }.Select(d => new RaycastHit { distance = d }).ToArray();
            Module("AxeHits", "SortByDistance", hits, 3);
            Assert.Equal(new[] { 1f, 2f, 3f, 0f }, hits.Select(h => h.distance));
        }
    }
}
