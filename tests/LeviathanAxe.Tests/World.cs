using System;
using System.IO;
using LeviathanAxe.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LeviathanAxe.Tests
{
    // A fresh world from the start for each test: the example's host, a config folder of its own.
    public abstract class World : IDisposable
    {
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "leviathan-tests-" + Guid.NewGuid().ToString("N"));
        private Host _host;

        protected Host Host => _host ??= Start();

        // The content of a previous world in this process is gone with it: its flag goes too.
        protected Host Start()
        {
            typeof(LeviathanAxe.Content.ContentFactory).GetProperty("Ready").SetValue(null, false);
            return _host = new Host(ConfigFolder);
        }

        // Runs command lines as a user types them.
        protected void Run(params string[] lines)
        {
            foreach (string line in lines) Assert.True(Host.Run(line), line);
        }

        public void Dispose()
        {
            GameWorld.Reset();
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        }
    }
}
