/*
 * Checks the layout of the plugin's config file, and that the set command clamps values, saves
 * them and passes the freeze duration on to the status effect.
 */
using System.IO;
using System.Linq;
using LeviathanAxe.Freeze;
using Xunit;

namespace LeviathanAxe.Tests
{
    public class LoadTests : World
    {
        [Fact]
        public void TheBasePluginWritesItsFifteenSettingsInFiveSections()
        {
            _ = Host;
            string[] lines = File.ReadAllLines(Path.Combine(ConfigFolder, "cybetec.LeviathanAxe.cfg"));
            Assert.Equal(5, lines.Count(l => l.StartsWith("[")));
            // A setting line is a non-comment line holding " = ", or a line ending in " =" where
            // the value is empty.
            Assert.Equal(15, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ") || l.EndsWith(" =")));
        }

        [Fact]
        public void SetKeepsValuesInRangeAndAChangedFreezeDurationReachesTheFrozenEffect()
        {
            Run("set ThrowSpeed 500", "set FreezeDuration 7");
            Assert.Equal(100f, Settings.ThrowSpeed.Value);
            Assert.Contains("ThrowSpeed = 100", File.ReadAllText(Path.Combine(ConfigFolder, "cybetec.LeviathanAxe.cfg")));
            Assert.Equal(7f, ObjectDB.instance.GetStatusEffect(FrozenEffect.Hash).m_ttl);
        }
    }
}
