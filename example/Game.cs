// The game's part, played on the stand-in of Captain of Industry in stubs/: it loads the base game and MyAirshipMod,
// builds the resolver (which creates the mod's AirshipHQManager), runs the init state, places entities with their
// Unity side, ticks, renders, selects and saves. The example and the tests play through it.
using System;
using System.Collections.Generic;
using System.IO;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.GameLoop;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Dynamic;
using Mafi.Unity.Ui;
using UnityEngine;
using MyAirshipMod;
using AirshipMod = MyAirshipMod.MyAirshipMod;

public sealed class Game : IDisposable
{
    public readonly ProtosDb ProtosDb = new ProtosDb();
    public readonly AirshipMod Mod;
    public readonly DependencyResolver Resolver;
    public readonly SaveManager Saves;
    public readonly EntitiesManager Entities;
    public readonly GameLoopEvents Loop;
    public readonly VehicleBuffersRegistry Buffers;
    public readonly InspectorsManager Inspectors;
    private readonly AssetsDb m_assets;
    private readonly Dictionary<IEntity, EntityMb> m_mbs = new Dictionary<IEntity, EntityMb>();

    /// <summary>The folder of the built mod: its DLL and translations/.</summary>
    public static string ModRoot => Path.GetDirectoryName(typeof(AirshipMod).Assembly.Location);

    public Game(string saveName)
    {
        var registrator = new ProtoRegistrator(ProtosDb);
        var baseMod = new BaseMod();
        baseMod.RegisterPrototypes(registrator);
        Mod = new AirshipMod(new ModManifest("MyAirshipMod", ModRoot));
        Mod.RegisterPrototypes(registrator);

        var builder = new DependencyResolverBuilder();
        Saves = new SaveManager(saveName);
        builder.RegisterInstance(ProtosDb);
        builder.RegisterInstance(Saves);
        builder.RegisterInstance(new AllImplementationsOf<IMod>(new IMod[] { baseMod, Mod }));
        Mod.RegisterDependencies(builder, ProtosDb, false);
        Resolver = builder.BuildAndCreateGlobalDependencies(typeof(ProtosDb).Assembly, typeof(AssetsDb).Assembly, typeof(AirshipMod).Assembly);
        Entities = Resolver.Resolve<EntitiesManager>();
        Loop = Resolver.Resolve<GameLoopEvents>();
        Buffers = Resolver.Resolve<VehicleBuffersRegistry>();
        Inspectors = Resolver.Resolve<InspectorsManager>();
        m_assets = Resolver.Resolve<AssetsDb>();
        registerPlaceholderModels();

        Mod.EarlyInit(Resolver);
        Mod.Initialize(Resolver, false);
        Loop.RunInitState();
    }

    public int Ticks { get; private set; }

    /// <summary>No art here: the airships get a bare model with the propellers the mod spins, the base truck a lit body.</summary>
    private void registerPlaceholderModels()
    {
        foreach (TruckProto proto in ProtosDb.All<TruckProto>())
        {
            bool isAirship = proto.Id.Value.StartsWith("Airship");
            m_assets.RegisterPrefab(proto.PrefabPath, () =>
            {
                var model = new GameObject(proto.Id.Value);
                var body = new GameObject("Body");
                body.transform.SetParent(model.transform);
                body.AddComponent<MeshRenderer>().sharedMaterial = isAirship ? new Material("_MainTex") : new Material("_MainTex", "_EmissionStrength");
                if (isAirship)
                {
                    new GameObject("Propeller_1B_L").transform.SetParent(body.transform);
                    new GameObject("Propeller_1B_R").transform.SetParent(body.transform);
                }
                return model;
            });
        }
    }

    public T Place<T>(T entity) where T : IEntity
    {
        Entities.Add(entity);
        m_mbs[entity] = EntityMb.CreateFor(entity, m_assets);
        return entity;
    }

    /// <summary>A storage building; a loaded one keeps the id it was saved with.</summary>
    public Storage PlaceStorage(Proto.ID protoId, int x, int y, EntityId? savedId = null)
        => Place(new Storage(savedId ?? Entities.NewId(), ProtosDb.GetOrThrow<StorageProto>(protoId), new Tile2i(x, y)));

    public Truck PlaceTruck(Proto.ID protoId, int x, int y, int fuel = 0)
    {
        var truck = new Truck(Entities.NewId(), ProtosDb.GetOrThrow<TruckProto>(protoId), new Tile2f(Fix32.FromInt(x), Fix32.FromInt(y)), Resolver.Resolve<TerrainManager>());
        if (fuel > 0) truck.AddFuelAsMuchAs(truck.FuelTank.Value.Product.WithQuantity(new Quantity(fuel)));
        return Place(truck);
    }

    public void Remove(IEntity entity) => Entities.Remove(entity);

    /// <summary>Sends a truck to a tile, the way the mod sends its airships.</summary>
    public void SendTo(Truck truck, int x, int y)
        => truck.GoTo(new Tile2i(x, y), Resolver.Resolve<VehicleGoalsFactory>(), Resolver.Resolve<NavigateToJob.Factory>());

    public ProductProto Product(Proto.ID id) => ProtosDb.GetOrThrow<ProductProto>(id);

    /// <summary>A delivery through the named port; returns what the building did not take.</summary>
    public Quantity Deliver(Storage storage, char port, Proto.ID product, int quantity)
    {
        foreach (var p in storage.Ports)
        {
            if (p.Name == port) return storage.ReceiveAsMuchAsFromPort(Product(product).WithQuantity(new Quantity(quantity)), p);
        }
        throw new ArgumentException("No port " + port);
    }

    public void Tick(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            Loop.Tick();
            Ticks++;
        }
    }

    /// <summary>Ticks until the condition holds; false when it did not within the limit.</summary>
    public bool TickUntil(Func<bool> condition, int maxTicks)
    {
        for (int i = 0; i < maxTicks; i++)
        {
            if (condition()) return true;
            Tick();
        }
        return condition();
    }

    /// <summary>One rendered frame of a vehicle; returns its Unity side.</summary>
    public DynamicGroundEntityMb Render(DynamicGroundEntity entity)
    {
        var mb = (DynamicGroundEntityMb)m_mbs[entity];
        mb.RenderFrame(1f / 60f);
        return mb;
    }

    public IEntityInspector Select(IEntity entity) => Inspectors.TryActivateFor(entity, out IEntityInspector inspector) ? inspector : null;

    public void Dispose() => Mod.Dispose();
}
