using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace LeviathanAxe.Tests
{
    // Job 10: the rune glow and head light of the held axe, the throw's arm tilt, the reach for the
    // returning axe and the light fading in the hand at the catch.
    public class LookTests : World
    {
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        private static readonly Assembly Module = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "LeviathanAxe.Module.dll"));

        private static Color Glow(Renderer model)
        {
            var block = new MaterialPropertyBlock();
            model.GetPropertyBlock(block);
            return block.HasProperty(Emission) ? block.GetColor(Emission) : model.sharedMaterial.GetColor(Emission);
        }

        private Transform Held => Host.Player.GetVisEquipment().GetRightItemInstance().transform;
        private Light HeadLight => Held.Find("head/rune_light")?.GetComponent<Light>();
        private Transform Bone(HumanBodyBones bone) => Host.Player.GetComponentInChildren<Animator>().GetBoneTransform(bone);
        private Light HandLight(string name) =>
            Host.Player.GetVisEquipment().m_rightHand.GetComponentsInChildren<Light>().FirstOrDefault(l => l.name == name);

        [Fact]
        public void TheHeldAxeBreathesAThrowKindlesAndSwingsTheArmAndTheCatchFadesItsLight()
        {
            Quaternion shoulder = Bone(HumanBodyBones.RightShoulder).localRotation;
            Quaternion upperArm = Bone(HumanBodyBones.RightUpperArm).localRotation;

            // The glow starts at its peak and breathes out, the head light following it.
            Run("wait 1");
            float level = Glow(Held.Find("Model").GetComponent<Renderer>()).r / 6f;
            Assert.InRange(level, 0.2f, 0.9f);
            Assert.True(HeadLight.enabled);
            Assert.Equal(1.2f * level, HeadLight.intensity, 3);
            Run("wait 1.5");
            Assert.Equal(0f, Glow(Held.Find("Model").GetComponent<Renderer>()).r, 3);
            Assert.False(HeadLight.enabled);

            // A throw in the pause kindles the glow to full within 0.25 s.
            Run("look 0 1 20", "hold SecondaryAttack", "wait 0.1", "release SecondaryAttack", "wait 0.2");
            Assert.Equal(6f, Glow(Held.Find("Model").GetComponent<Renderer>()).r, 1);
            Assert.Equal(1.2f, HeadLight.intensity, 2);

            // The horizontal throw tilts the right upper arm by 65 degrees and back.
            Run("wait 0.2");
            Assert.Equal(65f, Quaternion.Angle(upperArm, Bone(HumanBodyBones.RightUpperArm).localRotation), 0);
            Run("wait 0.7");
            Assert.Equal(0f, Quaternion.Angle(upperArm, Bone(HumanBodyBones.RightUpperArm).localRotation), 1);

            // While the axe comes back to an empty hand, the arm reaches for it.
            Run("press Hide", "wait 0.3");
            Assert.Null(Host.Player.RightItem);
            Assert.True(Quaternion.Angle(shoulder, Bone(HumanBodyBones.RightShoulder).localRotation) > 30f);
            for (int i = 0; i < 250 && Host.Player.RightItem == null; i++) Run("wait 0.02");
            Assert.NotNull(Host.Player.RightItem);

            // The thrown axe's light is now in the hand, without its flicker, and fades out over 0.6 s.
            Light light = HandLight("Point light");
            Assert.NotNull(light);
            Assert.False(light.GetComponent<LightFlicker>() is { enabled: true });
            float start = light.intensity;
            Run("wait 0.3");
            Assert.InRange(light.intensity / start, 0.4f, 0.65f);
            Run("wait 0.4");
            Assert.Null(HandLight("Point light"));
            Assert.Equal(0f, Quaternion.Angle(shoulder, Bone(HumanBodyBones.RightShoulder).localRotation), 1);

            // GlowPulse off: the material's rest emission comes back and the head light goes out.
            Run("set GlowPulse false", "wait 0.1");
            Renderer model = Held.Find("Model").GetComponent<Renderer>();
            Assert.Equal(model.sharedMaterial.GetColor(Emission), Glow(model));
            Assert.False(HeadLight.enabled);
        }

        // The breath: 3.5 s of raised cosine, 3 s of pause, starting at its peak; a kindle rises
        // to full in 0.25 s, holds 1.5 s (a second kindle does not stretch it), then the cycle
        // goes on from its peak.
        [Fact]
        public void TheRuneBreathesInCyclesOfSixAndAHalfSecondsAndAKindleHoldsFull()
        {
            _ = Host;
            GameObject axe = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("LeviathanAxe").transform.Find("attach").gameObject);
            axe.SetActive(true);
            Type type = Module.GetType("LeviathanAxe.Look.RuneBreath");
            float t0 = Time.time;
            Component breath = axe.AddComponent(type);
            type.GetProperty("Shines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(breath, true);
            Renderer model = axe.transform.Find("Model").GetComponent<Renderer>();

            void At(float seconds, float expected)
            {
                PlayerLoop.RunFrame(t0 + seconds - Time.time);
                PlayerLoop.RunFrame(0f);
                Assert.Equal(expected * 6f, Glow(model).r, 2);
                Light head = axe.transform.Find("head/rune_light").GetComponent<Light>();
                Assert.Equal(expected * 1.2f, head.intensity, 2);
                Assert.Equal(expected > 0.01f, head.enabled);
            }
            void Kindle() => type.GetMethod("Kindle", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(breath, null);

            At(0f, 1f);
            At(0.875f, 0.5f);
            At(1.75f, 0f);
            At(3f, 0f);
            At(5.625f, 0.5f);
            At(6.5f, 1f);
            At(7.375f, 0.5f);
            At(9f, 0f);
            Kindle();
            At(9.125f, 0.5f);
            At(9.25f, 1f);
            Kindle();
            At(10.4f, 1f);
            At(10.52f, 1f);
            At(11.395f, 0.5f);
        }

        // The throw's arm tilt: in over 0.08 s, held to 0.45 s, out by 0.75 s.
        [Fact]
        public void TheSwingsWeightRisesHoldsAndFallsWithinThreeQuartersOfASecond()
        {
            MethodInfo weight = Module.GetType("LeviathanAxe.Throwing.ThrowSwing").GetMethod("Weight", BindingFlags.Static | BindingFlags.NonPublic);
            float[][] cases = { new[] { 0f, 0f }, new[] { 0.04f, 0.5f }, new[] { 0.08f, 1f }, new[] { 0.44f, 1f },
                new[] { 0.6f, 0.5f }, new[] { 0.75f, 0f }, new[] { 2f, 0f } };
            foreach (float[] c in cases)
                Assert.Equal(c[1], (float)weight.Invoke(null, new object[] { c[0] }), 3);
        }
    }
}
