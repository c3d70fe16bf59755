// Stand-in for Captain of Industry (Mafi.Core storages and ports), written for MyAirshipMod: a storage building that
// receives products through its ports, the resolver of its ports' products, and the vehicle buffers registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Vehicles;

namespace Mafi.Core.Ports.Io
{
    public enum IoPortType { Input, Output }

    public sealed record IoPortTemplate(char Name, IoPortType Type);

    public sealed class IoPort
    {
        public IoPort(IEntityWithPorts ownerEntity, IoPortTemplate template)
        {
            OwnerEntity = ownerEntity;
            Name = template.Name;
            Type = template.Type;
        }

        public IEntityWithPorts OwnerEntity { get; }
        public char Name { get; }
        public IoPortType Type { get; }
    }
}

namespace Mafi.Core.Ports
{
    public interface IEntityWithPorts : IEntity
    {
        ImmutableArray<IoPort> Ports { get; }

        /// <summary>A product delivered through a port; returns what was not received.</summary>
        Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPort sourcePort);
    }

    /// <summary>Lets the port system skip an entity that can't receive anything now.</summary>
    public interface IEntityWithPortsEarlyExit
    {
        bool CouldReceiveAnyProduct();
    }
}

namespace Mafi.Core.Buildings.Storages
{
    public abstract class StorageBase : StaticEntity, IEntityWithPorts, IEntityWithPortsEarlyExit
    {
        private readonly Dictionary<ProductProto, Quantity> m_stored = new Dictionary<ProductProto, Quantity>();

        protected StorageBase(EntityId id, StorageProto prototype, Tile2i position) : base(id, prototype, position)
        {
            Capacity = prototype.Capacity;
            Ports = ImmutableArray.CreateRange(prototype.Layout.Ports.Select(t => new IoPort(this, t)));
        }

        public ImmutableArray<IoPort> Ports { get; }
        public Quantity Capacity { get; }
        public Quantity CurrentQuantity => new Quantity(m_stored.Values.Sum(q => q.Value));
        public IEnumerable<ProductProto> StoredProducts => m_stored.Keys;
        public Quantity GetQuantityOf(ProductProto product) => m_stored.TryGetValue(product, out Quantity q) ? q : Quantity.Zero;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Quantity ReceiveAsMuchAsFromPort(ProductQuantity pq, IoPort sourcePort)
        {
            if (!IsEnabled) return pq.Quantity;
            Quantity received = pq.Quantity.Min(Capacity - CurrentQuantity);
            if (received.IsPositive) StoreProduct(pq.Product.WithQuantity(received));
            return pq.Quantity - received;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CouldReceiveAnyProduct() => IsEnabled && CurrentQuantity < Capacity;

        /// <summary>Unloading of a truck's cargo into the storage; a quantity that does not fit is refused.</summary>
        public void StoreProduct(ProductQuantity pq)
        {
            if (pq.Quantity > Capacity - CurrentQuantity) throw new InvalidOperationException($"{pq.Quantity} {pq.Product} does not fit");
            m_stored[pq.Product] = GetQuantityOf(pq.Product) + pq.Quantity;
        }
    }

    public sealed class Storage : StorageBase, IEntityWithSimpleLogisticsControl, IEntityWithAllowedTruckGroups
    {
        public Storage(EntityId id, StorageProto prototype, Tile2i position) : base(id, prototype, position) { }

        public bool IsLogisticsInputDisabled { get; set; }

        /// <summary>The truck groups allowed to serve this storage; empty allows all.</summary>
        public HashSet<VehicleGroupProto> AllowedTruckGroups { get; } = new HashSet<VehicleGroupProto>();
    }

    /// <summary>Tells which products a storage's port shows: what the storage holds.</summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class StoragePortProductResolver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ImmutableArray<ProductProto> ResolvePortProducts(IoPort port)
            => port.OwnerEntity is StorageBase storage ? ImmutableArray.CreateRange(storage.StoredProducts) : ImmutableArray<ProductProto>.Empty;
    }
}

namespace Mafi.Core.Vehicles
{
    public interface IEntityWithAllowedTruckGroups : IEntity
    {
        HashSet<VehicleGroupProto> AllowedTruckGroups { get; }
    }

    public readonly record struct BufferStrategy(int Priority, int MinPriorityForQuantity, Quantity? PreferredQuantity)
    {
        /// <summary>Priorities run from 0 (highest) to 15 (lowest); 16 and above are never served.</summary>
        public static BufferStrategy Ignore => new BufferStrategy(16, 16, null);
        public static BufferStrategy LowestNoQuantityPreference() => new BufferStrategy(15, 15, null);
    }

    public sealed record OutputPriorityRequest(IProductBuffer Buffer);

    public interface IInputBufferPriorityProvider
    {
        BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity);
    }

    public interface IOutputBufferPriorityProvider
    {
        BufferStrategy GetOutputPriority(OutputPriorityRequest request);
    }

    public interface IVehicleBuffersRegistry
    {
        bool TryRegisterInputBuffer(IStaticEntity owner, IProductBuffer buffer, IInputBufferPriorityProvider priorityProvider);
        bool TryRegisterOutputBuffer(IStaticEntity owner, IProductBuffer buffer, IOutputBufferPriorityProvider priorityProvider);
        bool TryUnregisterInputBuffer(IProductBuffer buffer, bool cancelPendingJobs);
        bool TryUnregisterOutputBuffer(IProductBuffer buffer);
        Option<IProductBuffer> TryGetProductOutputForVehicle(Vehicle vehicle, ProductProto product);
    }

    /// <summary>Where logistics finds the buffers that vehicles fill and empty, and asks their priorities.</summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class VehicleBuffersRegistry : IVehicleBuffersRegistry
    {
        private readonly Dictionary<IProductBuffer, IInputBufferPriorityProvider> m_inputs = new Dictionary<IProductBuffer, IInputBufferPriorityProvider>();
        private readonly Dictionary<IProductBuffer, IOutputBufferPriorityProvider> m_outputs = new Dictionary<IProductBuffer, IOutputBufferPriorityProvider>();

        public IReadOnlyCollection<IProductBuffer> InputBuffers => m_inputs.Keys;
        public IReadOnlyCollection<IProductBuffer> OutputBuffers => m_outputs.Keys;

        public bool TryRegisterInputBuffer(IStaticEntity owner, IProductBuffer buffer, IInputBufferPriorityProvider priorityProvider)
            => m_inputs.TryAdd(buffer, priorityProvider);

        public bool TryRegisterOutputBuffer(IStaticEntity owner, IProductBuffer buffer, IOutputBufferPriorityProvider priorityProvider)
            => m_outputs.TryAdd(buffer, priorityProvider);

        public bool TryUnregisterInputBuffer(IProductBuffer buffer, bool cancelPendingJobs) => m_inputs.Remove(buffer);

        public bool TryUnregisterOutputBuffer(IProductBuffer buffer) => m_outputs.Remove(buffer);

        public Option<IProductBuffer> TryGetProductOutputForVehicle(Vehicle vehicle, ProductProto product)
            => Option.Some(m_outputs.Keys.FirstOrDefault(b => b.Product == product));

        public BufferStrategy GetInputPriority(IProductBuffer buffer, Quantity pendingQuantity) => m_inputs[buffer].GetInputPriority(buffer, pendingQuantity);

        public BufferStrategy GetOutputPriority(IProductBuffer buffer) => m_outputs[buffer].GetOutputPriority(new OutputPriorityRequest(buffer));
    }
}
