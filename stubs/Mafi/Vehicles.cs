// Stand-in for Captain of Industry (Mafi.Core vehicles), written for MyAirshipMod: vehicles with jobs, navigation,
// a fuel tank and cargo; the vehicles manager that moves them each tick; the terrain they disrupt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.GameLoop;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Products;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;

namespace Mafi.Core.Terrain
{
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class TerrainManager
    {
        private readonly HashSet<Tile2i> m_disrupted = new HashSet<Tile2i>();
        public void DisruptSurface(Tile2i tile) => m_disrupted.Add(tile);
        public bool IsDisrupted(Tile2i tile) => m_disrupted.Contains(tile);
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    public abstract class DynamicGroundEntity : Entity, IEntityWithPosition
    {
        private readonly TerrainManager m_terrain;

        protected DynamicGroundEntity(EntityId id, DynamicEntityProto prototype, Tile2f position, TerrainManager terrain) : base(id, prototype)
        {
            Position2f = position;
            m_terrain = terrain;
        }

        public Tile2f Position2f { get; protected set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void disruptSurfaceAt(Tile2i tile) => m_terrain.DisruptSurface(tile);

        /// <summary>Moves over the ground, disrupting the surface where it goes.</summary>
        protected void MoveTo(Tile2f position)
        {
            Position2f = position;
            disruptSurfaceAt(new Tile2i((int)MathF.Round(position.X.ToFloat()), (int)MathF.Round(position.Y.ToFloat())));
        }
    }

    public abstract class Vehicle : DynamicGroundEntity
    {
        /// <summary>Tiles a vehicle covers in one tick.</summary>
        public const float SPEED_TILES_PER_TICK = 0.5f;
        private readonly List<VehicleJob> m_jobs = new List<VehicleJob>();

        protected Vehicle(EntityId id, DynamicEntityProto prototype, Tile2f position, TerrainManager terrain) : base(id, prototype, position, terrain) { }

        public bool HasJobs => m_jobs.Count > 0;
        public bool HasTrueJob => m_jobs.Any(j => j.IsTrueJob);
        public bool IsNavigating => m_jobs.Count > 0 && m_jobs[0] is NavigateToJob;

        public bool CanBeAssigned
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => IsEnabled && !HasJobs;
        }

        /// <summary>A vehicle without jobs is expected to stand still, so its standing is not reported.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SkipNoMovementMonitoring() => !HasJobs;

        public void CancelAllJobs() => m_jobs.Clear();

        internal void EnqueueJob(VehicleJob job) => m_jobs.Add(job);

        /// <summary>One tick: follows the current navigation job toward its goal and ends it on arrival.</summary>
        internal void SimUpdate()
        {
            // This stub drives straight toward the goal at a fixed half tile per tick and ignores
            // the terrain between, unlike the game, whose vehicles follow paths found by its path
            // finding.
            if (!(m_jobs.FirstOrDefault() is NavigateToJob nav)) return;
            float x = Position2f.X.ToFloat(), y = Position2f.Y.ToFloat();
            float dx = nav.Goal.Tile.X - x, dy = nav.Goal.Tile.Y - y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            if (dist <= SPEED_TILES_PER_TICK)
            {
                MoveTo(new Tile2f(Fix32.FromInt(nav.Goal.Tile.X), Fix32.FromInt(nav.Goal.Tile.Y)));
                m_jobs.Remove(nav);
                return;
            }
            float step = SPEED_TILES_PER_TICK / dist;
            MoveTo(new Tile2f(Fix32.FromFloat(x + dx * step), Fix32.FromFloat(y + dy * step)));
        }
    }
}

namespace Mafi.Core.Vehicles
{
    using Mafi.Core.Entities.Dynamic;

    public interface IVehiclesManager
    {
        IEnumerable<Vehicle> AllVehicles { get; }
    }

    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class VehiclesManager : IVehiclesManager
    {
        private readonly IEntitiesManager m_entities;

        public VehiclesManager(IEntitiesManager entities, IGameLoopEvents gameLoop)
        {
            m_entities = entities;
            gameLoop.SyncUpdate.AddNonSaveable(this, _ =>
            {
                foreach (Vehicle v in AllVehicles) v.SimUpdate();
            });
        }

        public IEnumerable<Vehicle> AllVehicles => m_entities.GetAllEntitiesOfType<Vehicle>();
    }

    public sealed class FuelTank
    {
        public FuelTank(FuelTankProto proto) { Proto = proto; }
        public FuelTankProto Proto { get; }
        public ProductProto Product => Proto.Product;
        public Quantity Capacity => Proto.Capacity;
        public Quantity Quantity { get; private set; }

        /// <summary>Fills what fits and returns the excess.</summary>
        public Quantity AddAsMuchAs(Quantity quantity)
        {
            Quantity added = quantity.Min(Capacity - Quantity);
            Quantity += added;
            return quantity - added;
        }
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    using Mafi.Core.Entities.Dynamic;

    public sealed class TruckCargo
    {
        private readonly Dictionary<ProductProto, Quantity> m_items = new Dictionary<ProductProto, Quantity>();
        public bool IsEmpty => m_items.Count == 0;
        public IReadOnlyList<ProductQuantity> Items => m_items.Select(kv => new ProductQuantity(kv.Key, kv.Value)).ToList();
        public Quantity GetQuantityOf(ProductProto product) => m_items.TryGetValue(product, out Quantity q) ? q : Quantity.Zero;

        /// <summary>Loading: the game puts products on the truck.</summary>
        public void Add(ProductQuantity pq) => m_items[pq.Product] = GetQuantityOf(pq.Product) + pq.Quantity;

        public void RemoveExactly(ProductProto product, Quantity quantity)
        {
            Quantity left = GetQuantityOf(product) - quantity;
            if (left.Value < 0) throw new InvalidOperationException($"Truck holds less than {quantity} {product}");
            if (left.IsZero) m_items.Remove(product); else m_items[product] = left;
        }
    }

    public sealed class Truck : Vehicle
    {
        public Truck(EntityId id, TruckProto prototype, Tile2f position, TerrainManager terrain) : base(id, prototype, position, terrain)
        {
            FuelTank = prototype.FuelTank == null ? Option.None : new FuelTank(prototype.FuelTank);
        }

        public new TruckProto Prototype => (TruckProto)base.Prototype;
        public Option<FuelTank> FuelTank { get; }
        public TruckCargo Cargo { get; } = new TruckCargo();

        /// <summary>Fills the tank with its own fuel; returns what did not go in.</summary>
        public Quantity AddFuelAsMuchAs(ProductQuantity pq)
            => FuelTank.HasValue && FuelTank.Value.Product == pq.Product ? FuelTank.Value.AddAsMuchAs(pq.Quantity) : pq.Quantity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAvailableToBalanceCargo() => IsEnabled && !HasJobs;
    }
}

namespace Mafi.Core.PathFinding.Goals
{
    public interface IVehicleGoal
    {
        Tile2i Tile { get; }
    }

    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class VehicleGoalsFactory
    {
        public IVehicleGoal CreateGoal(Tile2i tile) => new TileGoal(tile);
        private sealed record TileGoal(Tile2i Tile) : IVehicleGoal;
    }
}

namespace Mafi.Core.Vehicles.Jobs
{
    using Mafi.Core.Entities.Dynamic;

    public abstract class VehicleJob
    {
        /// <summary>A job that does work, as opposed to only driving somewhere.</summary>
        public virtual bool IsTrueJob => true;
    }

    public sealed class NavigateToJob : VehicleJob
    {
        private NavigateToJob(IVehicleGoal goal) { Goal = goal; }
        public IVehicleGoal Goal { get; }
        public override bool IsTrueJob => false;

        [GlobalDependency(RegistrationMode.AsEverything)]
        public sealed class Factory
        {
            public NavigateToJob EnqueueJob(Vehicle vehicle, IVehicleGoal goal)
            {
                var job = new NavigateToJob(goal);
                vehicle.EnqueueJob(job);
                return job;
            }
        }
    }
}
