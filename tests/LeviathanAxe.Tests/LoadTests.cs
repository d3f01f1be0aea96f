using System.IO;
using System.Linq;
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
            Assert.Equal(15, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ") || l.EndsWith(" =")));
        }
    }
}
