/*
 * Wraps configuration values so each can hold a live value and a separate local one.
 * SyncedConfigEntry<T> reads and writes through a BepInEx ConfigEntry<T>, and CustomSyncedValue<T>
 * keeps its value boxed in its base class.
 */
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;

namespace ServerSync;

internal class ConfigurationManagerAttributes
{
	[UsedImplicitly]
	public bool? ReadOnly = false;
}

[PublicAPI]
internal abstract class OwnConfigEntryBase
{
	public object LocalBaseValue;
	public bool SynchronizedConfig = true;

	protected OwnConfigEntryBase()
	{
	}

	public abstract ConfigEntryBase BaseConfig { get; }
}

[PublicAPI]
internal class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig;

	public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
	{
		SourceConfig = sourceConfig;
	}

	public override ConfigEntryBase BaseConfig => SourceConfig;

	public T Value
	{
		get => SourceConfig.Value;
		set => SourceConfig.Value = value;
	}

	/// <summary>
	/// Writes straight to the config when LocalBaseValue is null; otherwise only LocalBaseValue
	/// changes and the live value stays as it is.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (LocalBaseValue == null)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}

[PublicAPI]
internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	public T Value
	{
		get => (T)BoxedValue;
		set => BoxedValue = value;
	}

	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority)
	{
		Value = value;
	}

	/// <summary>
	/// Same split, chosen by localIsOwner instead.
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (localIsOwner)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}
