// Stand-in for Captain of Industry (Mafi.Core prototypes), written for MyAirshipMod: protos, their ids and the protos db.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi.Core.Prototypes
{
    public interface IProto
    {
        Proto.ID Id { get; }
    }

    public abstract class Proto : IProto
    {
        protected Proto(ID id, Str strings) { Id = id; Strings = strings; }

        public ID Id { get; }
        public Str Strings { get; }

        public static Str CreateStr(ID id, string name, string descShort = null, string translationComment = null)
            => new Str(new LocStr(id.Value + "__name", name), new LocStr(id.Value + "__desc", descShort ?? ""));

        public override string ToString() => Id.Value;

        public readonly record struct ID(string Value)
        {
            public override string ToString() => Value;
        }

        public readonly record struct Str(LocStr Name, LocStr DescShort);
    }

    public sealed class ProtosDb
    {
        private readonly Dictionary<Proto.ID, Proto> m_protos = new Dictionary<Proto.ID, Proto>();

        public T Add<T>(T proto, bool lockOnInit = false) where T : Proto
        {
            if (!m_protos.TryAdd(proto.Id, proto)) throw new InvalidOperationException("Proto already registered: " + proto.Id);
            return proto;
        }

        public bool TryGetProto<T>(Proto.ID id, out T proto) where T : class, IProto
        {
            proto = m_protos.TryGetValue(id, out Proto p) ? p as T : null;
            return proto != null;
        }

        public T GetOrThrow<T>(Proto.ID id) where T : class, IProto
            => TryGetProto(id, out T proto) ? proto : throw new InvalidOperationException($"No {typeof(T).Name} '{id}'");

        public IEnumerable<T> All<T>() where T : class, IProto => m_protos.Values.OfType<T>();
    }
}

namespace Mafi.Core.Products
{
    using Mafi.Core.Prototypes;

    public class ProductProto : Proto
    {
        public ProductProto(ID id, Str strings) : base(id, strings) { }

        public ProductQuantity WithQuantity(Quantity quantity) => new ProductQuantity(this, quantity);

        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }
    }

    public sealed class CountableProductProto : ProductProto
    {
        public CountableProductProto(ID id, Str strings) : base(id, strings) { }
    }
}

namespace Mafi.Core
{
    using Mafi.Core.Products;

    public readonly record struct ProductQuantity(ProductProto Product, Quantity Quantity)
    {
        public override string ToString() => $"{Quantity} {Product}";
    }
}

namespace Mafi.Core.Entities
{
    using Mafi.Core.Prototypes;

    /// <summary>What every entity proto has: the prefab and icon the game draws it with.</summary>
    public abstract class EntityProto : Proto
    {
        protected EntityProto(ID id, Str strings, string prefabPath, string iconPath) : base(id, strings)
        {
            PrefabPath = prefabPath;
            IconPath = iconPath;
        }

        public string PrefabPath { get; }
        public string IconPath { get; }
    }
}

namespace Mafi.Core.Entities.Static
{
    using Mafi.Core.Entities;
    using Mafi.Core.Entities.Static.Layout;

    public class StaticEntityProto : EntityProto
    {
        public StaticEntityProto(ID id, Str strings, EntityLayout layout, Gfx graphics)
            : base(id, strings, graphics.PrefabPath, graphics.IconPath)
        {
            Layout = layout;
        }

        public EntityLayout Layout { get; }

        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }

        public sealed record Gfx(string PrefabPath, string IconPath);
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    using Mafi.Collections.ImmutableCollections;
    using Mafi.Core.Ports.Io;

    /// <summary>The footprint of a building and its ports.</summary>
    public sealed class EntityLayout
    {
        public EntityLayout(int width, int height, params IoPortTemplate[] ports)
        {
            Size = new Tile2i(width, height);
            Ports = ImmutableArray.CreateRange(ports);
        }

        public Tile2i Size { get; }
        public ImmutableArray<IoPortTemplate> Ports { get; }
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    using Mafi.Core.Entities;

    public class DynamicEntityProto : EntityProto
    {
        public DynamicEntityProto(ID id, Str strings, string prefabPath, string iconPath) : base(id, strings, prefabPath, iconPath) { }

        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }
    }
}

namespace Mafi.Core.Research
{
    using Mafi.Core.Prototypes;

    public sealed class ResearchNodeProto : Proto
    {
        private readonly List<IProto> m_unlocks = new List<IProto>();

        public ResearchNodeProto(ID id, Str strings) : base(id, strings) { }

        public IReadOnlyList<IProto> UnlockedProtos => m_unlocks;

        public void AddProtoToUnlock(IProto proto, bool hideInUi) => m_unlocks.Add(proto);

        public new readonly record struct ID(string Value)
        {
            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
            public override string ToString() => Value;
        }
    }
}

namespace Mafi.Core.Buildings.VehicleDepots
{
    public sealed class VehicleDepotProto : StaticEntityProto
    {
        private readonly List<DynamicEntityProto> m_buildable = new List<DynamicEntityProto>();

        public VehicleDepotProto(ID id, Str strings, Mafi.Core.Entities.Static.Layout.EntityLayout layout, Gfx graphics) : base(id, strings, layout, graphics) { }

        public IReadOnlyList<DynamicEntityProto> BuildableEntities => m_buildable;

        public void AddBuildableEntity(DynamicEntityProto proto) => m_buildable.Add(proto);
    }
}

namespace Mafi.Core.Buildings.Storages
{
    using Mafi.Core.Entities.Static.Layout;

    /// <summary>A storage building; the game creates its entities as <see cref="Storage"/>.</summary>
    public sealed class StorageProto : StaticEntityProto
    {
        public StorageProto(ID id, Str strings, EntityLayout layout, Quantity capacity, Gfx graphics) : base(id, strings, layout, graphics)
        {
            Capacity = capacity;
        }

        public Quantity Capacity { get; }
    }
}
