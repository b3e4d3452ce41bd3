/*
 * A named, typed value that registers itself with a ConfigSync when constructed. Assigning
 * BoxedValue stores the value and raises ValueChanged. AssignLocalValue writes straight into Value
 * only while this side is the source of truth; otherwise it keeps the value in LocalBaseValue.
 */
using System;
using JetBrains.Annotations;

namespace ServerSync;

abstract class CustomSyncedValueBase
{
	public object LocalBaseValue;

	public readonly string Identifier;
	public readonly Type Type;

	private object boxedValue;
	public event Action ValueChanged;

	public object BoxedValue
	{
		get => boxedValue;
		set
		{
			boxedValue = value;
			ValueChanged?.Invoke();
		}
	}

	protected bool localIsOwner;
	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
	{
		Identifier = identifier;
		Type = type;

		configSync.AddCustomValue(this);
		localIsOwner = configSync.IsSourceOfTruth;
		// This subscription keeps ownership current when the source of truth changes after
		// construction.
		configSync.SourceOfTruthChanged += truth => localIsOwner = truth;
	}
}

[PublicAPI]
sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	public T Value
	{
		get => (T)BoxedValue;
		set => BoxedValue = value;
	}
	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier, typeof(T))
	{
		Value = value;
	}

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
