// Stand-in for Captain of Industry (Mafi.Core entities), written for MyAirshipMod: entities, the entities manager,
// product buffers and the game loop's events.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Products;
using Mafi.Core.Entities.Static;

namespace Mafi.Core.Entities
{
    public readonly record struct EntityId(int Value);

    public interface IEntity
    {
        EntityId Id { get; }
        EntityProto Prototype { get; }
    }

    public interface IEntityWithPosition : IEntity
    {
        Tile2f Position2f { get; }
    }

    public interface IEntityWithSimpleLogisticsControl : IEntity
    {
        bool IsLogisticsInputDisabled { get; }
    }

    public abstract class Entity : IEntity
    {
        protected Entity(EntityId id, EntityProto prototype) { Id = id; Prototype = prototype; }
        public EntityId Id { get; }
        public EntityProto Prototype { get; }
        public bool IsEnabled { get; set; } = true;
        public override string ToString() => $"{Prototype.Id}#{Id.Value}";
    }

    public interface IEntitiesManager
    {
        IEvent<IEntity> EntityRemoved { get; }
        Option<IEntity> GetEntity(EntityId id);
        IEnumerable<T> GetAllEntitiesOfType<T>() where T : class, IEntity;
    }

    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class EntitiesManager : IEntitiesManager
    {
        private static int s_lastId;
        private readonly Dictionary<EntityId, IEntity> m_entities = new Dictionary<EntityId, IEntity>();
        private readonly Event<IEntity> m_entityRemoved = new Event<IEntity>();

        public IEvent<IEntity> EntityRemoved => m_entityRemoved;

        /// <summary>A fresh id; ids are not reused within a process. A loaded entity keeps the id it was saved with.</summary>
        public EntityId NewId() => new EntityId(++s_lastId);

        public T Add<T>(T entity) where T : IEntity
        {
            m_entities.Add(entity.Id, entity);
            s_lastId = Math.Max(s_lastId, entity.Id.Value);
            return entity;
        }

        public void Remove(IEntity entity)
        {
            if (m_entities.Remove(entity.Id)) m_entityRemoved.Invoke(entity);
        }

        public Option<IEntity> GetEntity(EntityId id) => m_entities.TryGetValue(id, out IEntity e) ? Option.Some(e) : Option.None;

        public IEnumerable<T> GetAllEntitiesOfType<T>() where T : class, IEntity => m_entities.Values.OfType<T>().ToList();
    }
}

namespace Mafi.Core.Entities.Static
{
    public interface IStaticEntity : IEntityWithPosition
    {
        new StaticEntityProto Prototype { get; }
    }

    public abstract class StaticEntity : Entity, IStaticEntity
    {
        protected StaticEntity(EntityId id, StaticEntityProto prototype, Tile2i position) : base(id, prototype)
        {
            Position2f = new Tile2f(Fix32.FromInt(position.X), Fix32.FromInt(position.Y));
        }

        public new StaticEntityProto Prototype => (StaticEntityProto)base.Prototype;
        public Tile2f Position2f { get; }
    }

    public interface IProductBuffer
    {
        ProductProto Product { get; }
        Quantity Quantity { get; }
        Quantity Capacity { get; }
    }

    public class ProductBuffer : IProductBuffer
    {
        private readonly Quantity m_capacity;
        private Quantity m_quantity;

        public ProductBuffer(Quantity capacity, ProductProto product)
        {
            m_capacity = capacity;
            Product = product;
        }

        public ProductProto Product { get; }
        public Quantity Quantity => m_quantity;
        public Quantity Capacity => m_capacity;
        public bool IsEmpty => m_quantity.IsZero;

        /// <summary>Stores what fits and returns the rest.</summary>
        public Quantity StoreAsMuchAs(Quantity quantity)
        {
            Quantity stored = quantity.Min(m_capacity - m_quantity);
            m_quantity += stored;
            return quantity - stored;
        }

        public void RemoveExactly(Quantity quantity)
        {
            if (quantity > m_quantity) throw new InvalidOperationException($"Can't remove {quantity} of {m_quantity} {Product}");
            m_quantity -= quantity;
        }
    }
}

namespace Mafi.Core.GameLoop
{
    public readonly record struct GameTime(long Tick);

    public interface IGameLoopEvents
    {
        IEvent<GameTime> SyncUpdate { get; }
        void RegisterInitState(object owner, Action initAction);
    }

    /// <summary>The game loop: the init state once a game is set up, then one SyncUpdate a tick (60 a second).</summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class GameLoopEvents : IGameLoopEvents
    {
        private readonly List<Action> m_initActions = new List<Action>();
        private readonly Event<GameTime> m_syncUpdate = new Event<GameTime>();
        private long m_tick;

        public IEvent<GameTime> SyncUpdate => m_syncUpdate;

        public void RegisterInitState(object owner, Action initAction) => m_initActions.Add(initAction);

        public void RunInitState()
        {
            foreach (Action action in m_initActions) action();
        }

        public void Tick() => m_syncUpdate.Invoke(new GameTime(++m_tick));
    }
}
