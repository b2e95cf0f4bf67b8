/*
 * Wraps one shared ServerSync ConfigSync instance for the plugin. Initialize creates it with the
 * plugin GUID, display name and version, and the Add methods register BepInEx entries on it.
 * Initialize must therefore run first, or EnsureInitialized throws InvalidOperationException.
 * Reset drops the instance, after which registration fails until Initialize runs again.
 */
using System;
using BepInEx.Configuration;
using ServerSync;

namespace QuanoTia
{
    internal static class ServerSyncBridge
    {
        private static ConfigSync _sync;

        internal static void Initialize(string pluginGuid, string displayName, string version)
        {
            if (string.IsNullOrEmpty(pluginGuid))
                throw new ArgumentException("Plugin GUID is required.", nameof(pluginGuid));

            // Calling Initialize again replaces the instance, and entries registered on the old
            // one are not carried over.
            _sync = new ConfigSync(pluginGuid)
            {
                DisplayName = displayName,
                CurrentVersion = version,
                MinimumRequiredVersion = version
            };
        }

        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            EnsureInitialized().AddLockingConfigEntry(entry);
        }

        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            if (entry == null)
                throw new ArgumentNullException(nameof(entry));

            var syncedEntry = EnsureInitialized().AddConfigEntry(entry);
            // Marks the registered entry as synchronized so its value follows the server's.
            syncedEntry.SynchronizedConfig = true;
        }

        internal static void Reset()
            => _sync = null;

        private static ConfigSync EnsureInitialized()
        {
            if (_sync == null)
                throw new InvalidOperationException("ServerSyncBridge was used before initialization.");

            return _sync;
        }
    }
}
