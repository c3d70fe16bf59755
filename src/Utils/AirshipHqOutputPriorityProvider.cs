/*
 * Gives the HQ a fixed output buffer strategy, along with the blob serialization hooks for the
 * class. The type has no fields, so its data step writes and reads nothing.
 */
using Mafi;
using Mafi.Base.Prototypes.Machines;
using Mafi.Base.Prototypes.StaticEntities;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Game;
using Mafi.Core.Logistics;
using Mafi.Core.Map;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Serialization;
using System;

namespace MyAirshipMod;

/// <summary>
/// Custom output priority provider for Airship HQ.
/// </summary>
[ManuallyWrittenSerialization]
internal sealed class AirshipHqOutputPriorityProvider : IOutputBufferPriorityProvider
{
	/// <summary>
	/// The request is ignored, and every call returns a strategy built from the same arguments.
	/// </summary>
	public BufferStrategy GetOutputPriority(OutputPriorityRequest request)
	{
		return new BufferStrategy(16, 14, null);
	}

	/// <summary>
	/// One shared instance is enough, since the class holds no state.
	/// </summary>
	public static readonly AirshipHqOutputPriorityProvider Shared = new AirshipHqOutputPriorityProvider();

	/// <summary>
	/// When TryStartClassSerialization returns false, nothing is queued; otherwise the empty data
	/// step is queued to run later.
	/// </summary>
	public static void Serialize(AirshipHqOutputPriorityProvider value, BlobWriter writer)
	{
		if (!writer.TryStartClassSerialization<AirshipHqOutputPriorityProvider>(value))
		{
			return;
		}
		writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
	}

	/// <summary>
	/// When TryStartClassDeserialization returns false, the instance it produced is returned
	/// without queuing a data read.
	/// </summary>
	public static AirshipHqOutputPriorityProvider Deserialize(BlobReader reader)
	{
		AirshipHqOutputPriorityProvider airshipHqOutputPriorityProvider;
		if (!reader.TryStartClassDeserialization<AirshipHqOutputPriorityProvider>(out airshipHqOutputPriorityProvider))
		{
			return airshipHqOutputPriorityProvider;
		}
		reader.EnqueueDataDeserialization(airshipHqOutputPriorityProvider, s_deserializeDataDelayedAction);
		return airshipHqOutputPriorityProvider;
	}

	private void SerializeData(BlobWriter writer)
	{
	}

	private void DeserializeData(BlobReader reader)
	{
	}

	/// <summary>
	/// Static delegates, so one instance of each is reused for every object queued.
	/// </summary>
	private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer)
	{
		((AirshipHqOutputPriorityProvider)obj).SerializeData(writer);
	};

	private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader)
	{
		((AirshipHqOutputPriorityProvider)obj).DeserializeData(reader);
	};
}
