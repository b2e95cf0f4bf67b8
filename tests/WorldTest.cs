using System;
using System.IO;
using Example;
using Xunit;

// The plugin's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets its own config folder and a freshly loaded world, unloaded afterwards.
    /// </summary>
    public abstract class WorldTest : IDisposable
    {
        protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "quanotia-tests", Guid.NewGuid().ToString("N"));
        private GameWorld _world;

        protected GameWorld World => _world ?? (_world = GameWorld.Load(ConfigPath));

        protected void Reload()
        {
            _world?.Unload();
            _world = GameWorld.Load(ConfigPath);
        }

        public void Dispose()
        {
            _world?.Unload();
            if (Directory.Exists(ConfigPath)) Directory.Delete(ConfigPath, true);
        }
    }
}
