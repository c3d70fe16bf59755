// Stand-in for Captain of Industry (Mafi.Base), written for MyAirshipMod: the ids and the base content that the mod
// looks up, registered by the base game's own mod.
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;

namespace Mafi.Base.Ids
{
    public static class Products
    {
        public static readonly ProductProto.ID Diesel = new ProductProto.ID("Diesel");
        public static readonly ProductProto.ID Hydrogen = new ProductProto.ID("Hydrogen");
        public static readonly ProductProto.ID PollutedAir = new ProductProto.ID("PollutedAir");
        public static readonly ProductProto.ID IronPlate = new ProductProto.ID("IronPlate");
    }

    public static class Buildings
    {
        public static readonly StaticEntityProto.ID VehiclesDepot = new StaticEntityProto.ID("VehiclesDepot");
        public static readonly StaticEntityProto.ID VehiclesDepotT2 = new StaticEntityProto.ID("VehiclesDepotT2");
        public static readonly StaticEntityProto.ID VehiclesDepotT3 = new StaticEntityProto.ID("VehiclesDepotT3");
        public static readonly StaticEntityProto.ID StorageUnit = new StaticEntityProto.ID("StorageUnit");
    }

    public static class Vehicles
    {
        public static readonly DynamicEntityProto.ID TruckT1 = new DynamicEntityProto.ID("TruckT1");
    }

    public static class Research
    {
        public static readonly ResearchNodeProto.ID VehicleAndMining = new ResearchNodeProto.ID("VehicleAndMining");
    }
}

namespace Mafi.Base
{
    using Mafi.Base.Ids;

    /// <summary>The base game is a mod too: it registers the content other mods build on.</summary>
    public sealed class BaseMod : IMod
    {
        public string Name => "BaseMod";
        public int Version => 1;

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            db.Add(new ProductProto(Products.Diesel, Proto.CreateStr(Products.Diesel, "Diesel")));
            db.Add(new ProductProto(Products.Hydrogen, Proto.CreateStr(Products.Hydrogen, "Hydrogen")));
            db.Add(new ProductProto(Products.PollutedAir, Proto.CreateStr(Products.PollutedAir, "Polluted air")));
            db.Add(new CountableProductProto(Products.IronPlate, Proto.CreateStr(Products.IronPlate, "Iron plate")));
            foreach (StaticEntityProto.ID id in new[] { Buildings.VehiclesDepot, Buildings.VehiclesDepotT2, Buildings.VehiclesDepotT3 })
            {
                db.Add(new VehicleDepotProto(id, Proto.CreateStr(id, id.Value), new EntityLayout(6, 6), new StaticEntityProto.Gfx("Assets/Base/Buildings/" + id.Value + ".prefab", null)));
            }
            registrator.TruckProtoBuilder.Start("Pickup", Vehicles.TruckT1)
                .SetCapacity(20)
                .SetFuelTank(tb => tb.Start(Vehicles.TruckT1).SetProduct(Products.Diesel, new Quantity(40), 20.Minutes()).BuildTank())
                .SetPrefabPath("Assets/Base/Vehicles/TruckT1.prefab")
                .BuildAndAdd();
            db.Add(new ResearchNodeProto(Research.VehicleAndMining, Proto.CreateStr(Research.VehicleAndMining, "Vehicles and mining")));
            db.Add(new StorageProto(Buildings.StorageUnit, Proto.CreateStr(Buildings.StorageUnit, "Storage unit"),
                new EntityLayout(6, 6, new IoPortTemplate('X', IoPortType.Input), new IoPortTemplate('Y', IoPortType.Output)),
                new Quantity(180), new StaticEntityProto.Gfx("Assets/Base/Buildings/Storages/Unit.prefab", null)));
        }

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) { }

        public void EarlyInit(DependencyResolver resolver) { }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded) { }
    }
}
