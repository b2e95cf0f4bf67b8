// Stand-in for the ServerSync config-sync library that the plugin bundles: it keeps the entries a
// plugin registers as synchronized and its locking entry. Sending the values from a game server to
// its clients belongs to the game's server and is not rebuilt here.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync;

internal class ConfigSync
{
	public string Name { get; }
	public string DisplayName;
	public string CurrentVersion;
	public string MinimumRequiredVersion;

	/// <summary>Every entry registered through AddConfigEntry, in registration order.</summary>
	public readonly List<OwnConfigEntryBase> AllConfigs = new List<OwnConfigEntryBase>();
	public readonly List<CustomSyncedValueBase> AllCustomValues = new List<CustomSyncedValueBase>();
	public OwnConfigEntryBase LockingConfig { get; private set; }

	public ConfigSync(string name)
	{
		Name = name;
	}

	/// <summary>
	/// Registers the entry that decides whether the synchronized entries follow the server.
	/// </summary>
	public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
	{
		SyncedConfigEntry<T> entry = AddConfigEntry(lockingConfig);
		LockingConfig = entry;
		return entry;
	}

	/// <summary>
	/// Registers an entry once; registering the same entry again returns the first registration.
	/// </summary>
	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		foreach (OwnConfigEntryBase existing in AllConfigs)
		{
			if (existing.BaseConfig == configEntry)
				return (SyncedConfigEntry<T>)existing;
		}
		SyncedConfigEntry<T> entry = new SyncedConfigEntry<T>(configEntry);
		AllConfigs.Add(entry);
		return entry;
	}
}

internal abstract class CustomSyncedValueBase
{
	public readonly ConfigSync ConfigSync;
	public readonly string Identifier;
	public readonly Type Type;
	public readonly int Priority;
	/// <summary>The local value held aside while a server's value is in effect.</summary>
	public object LocalBaseValue;
	/// <summary>True where this game is the source of the values (a server, or no connection).</summary>
	public bool localIsOwner = true;
	public object BoxedValue;

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
	{
		ConfigSync = configSync;
		Identifier = identifier;
		Type = type;
		Priority = priority;
		configSync.AllCustomValues.Add(this);
	}
}
