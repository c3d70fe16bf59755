// Stand-in for Captain of Industry (Mafi.Core vehicles), written for MyAirshipMod: vehicle protos and the builders
// that the mod registers its airships with. A builder keeps what it is given and hands it to the proto.
using System;
using System.Collections.Generic;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.PathFinding;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi.Core.Vehicles
{
    public sealed class VehicleGroupProto : Proto
    {
        public VehicleGroupProto(ID id, Str strings, Gfx graphics, bool isHidden) : base(id, strings)
        {
            Graphics = graphics;
            IsHidden = isHidden;
        }

        public Gfx Graphics { get; }
        public bool IsHidden { get; }

        public sealed record Gfx(string IconPath);
    }

    public sealed record FuelTankProto(ProductProto Product, Quantity Capacity, Duration Reserve, Duration Duration, ProductProto WasteProduct, Percent WasteRatio);

    public sealed class FuelTankProtoBuilder
    {
        private readonly ProtosDb m_protosDb;

        public FuelTankProtoBuilder(ProtosDb protosDb) { m_protosDb = protosDb; }

        public State Start(DynamicEntityProto.ID vehicleId) => new State(m_protosDb);

        public sealed class State
        {
            private readonly ProtosDb m_db;
            private Duration m_reserve, m_duration;
            private ProductProto m_product, m_waste;
            private Quantity m_capacity;
            private Percent m_wasteRatio;

            internal State(ProtosDb db) { m_db = db; }

            public State SetReserve(Duration reserve) { m_reserve = reserve; return this; }

            public State SetProduct(ProductProto.ID productId, Quantity capacity, Duration duration)
            {
                m_product = m_db.GetOrThrow<ProductProto>(productId);
                m_capacity = capacity;
                m_duration = duration;
                return this;
            }

            public State SetWasteProduct(ProductProto.ID productId, Percent ratio)
            {
                m_waste = m_db.GetOrThrow<ProductProto>(productId);
                m_wasteRatio = ratio;
                return this;
            }

            public FuelTankProto BuildTank() => new FuelTankProto(m_product, m_capacity, m_reserve, m_duration, m_waste, m_wasteRatio);
        }
    }

    public sealed record DrivingData(RelTile1f chassisUpOffset, RelTile1f contactOffset, Percent detachThreshold, RelTile1f geometricError,
        RelTile1f maxClimbDropRatio, AngleDegrees1f chassisPitchLimit, AngleDegrees1f chassisRollLimit, Fix32 maxRollPitchSpeed,
        RelTile1f wheelTrackingRange, RelTile1f chassisTrackingRange);
}

namespace Mafi.Core.Roads
{
    public enum RoadLaneType { Auto, Left, Right }
}

namespace Mafi.Core.PathFinding
{
    public sealed record SteepnessPathability(int MaxSteepness)
    {
        public static readonly SteepnessPathability NEVER_PATHABLE = new SteepnessPathability(-1);
    }

    public sealed record HeightClearancePathability(int MinClearance)
    {
        public static readonly HeightClearancePathability NEVER_PATHABLE = new HeightClearancePathability(-1);
    }

    public sealed record VehiclePathFindingParams(RelTile1i GoalDistance, SteepnessPathability Steepness, HeightClearancePathability HeightClearance,
        Percent Cost, Mafi.Core.Roads.RoadLaneType Lane, ThicknessTilesF MaxWaterDepth);
}

namespace Mafi.Core.Entities
{
    /// <summary>What a building or vehicle costs: construction points.</summary>
    public sealed record EntityCostsTpl(int ConstructionPoints);
}

namespace Mafi.Base
{
    public static class Costs
    {
        public static class Build
        {
            public static Mafi.Core.Entities.EntityCostsTpl CP(int points) => new Mafi.Core.Entities.EntityCostsTpl(points);
        }
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    public sealed class FlatBedAttachmentProto : Proto
    {
        public FlatBedAttachmentProto(ID id, Func<ProductProto, bool> canCarry, Gfx graphics, bool allowDumping) : base(id, default)
        {
            CanCarry = canCarry;
            Graphics = graphics;
            AllowDumping = allowDumping;
        }

        public Func<ProductProto, bool> CanCarry { get; }
        public Gfx Graphics { get; }
        public bool AllowDumping { get; }

        public sealed record Gfx(IReadOnlyList<RelTile2f> ProductOffsets, string dumpedCargoPrefabPath, string dumpingAnimationStateName)
        {
            /// <summary>Where the products of a T1 truck's flat bed stand.</summary>
            public static IReadOnlyList<RelTile2f> ProductOffsetsTruckT1() => new[] { new RelTile2f(new RelTile1f(-0.5f), default), new RelTile2f(new RelTile1f(0.5f), default) };
        }
    }

    public sealed class TruckProto : DynamicEntityProto
    {
        internal TruckProto(TruckProtoBuilder.State s) : base(s.Id, s.Strings, s.PrefabPath, s.IconPath)
        {
            Costs = s.Costs;
            DurationToBuild = s.DurationToBuild;
            Capacity = s.Capacity;
            FuelTank = s.FuelTank;
            Attachments = s.Attachments;
            VehicleGroup = s.Group;
            DrivingData = s.DrivingData;
            PathFindingParams = s.PathFindingParams;
        }

        public EntityCostsTpl Costs { get; }
        public Duration DurationToBuild { get; }
        public Quantity Capacity { get; }
        public FuelTankProto FuelTank { get; }
        public IReadOnlyList<FlatBedAttachmentProto> Attachments { get; }
        public VehicleGroupProto VehicleGroup { get; }
        public DrivingData DrivingData { get; }
        public VehiclePathFindingParams PathFindingParams { get; }
    }

    public sealed class TruckProtoBuilder
    {
        private readonly ProtosDb m_protosDb;

        public TruckProtoBuilder(ProtosDb protosDb) { m_protosDb = protosDb; }

        public State Start(string name, DynamicEntityProto.ID id) => new State(m_protosDb, name, id);

        /// <summary>Collects the truck's settings; the ones no game system of the stand-in reads are kept all the same.</summary>
        public sealed class State
        {
            private readonly ProtosDb m_db;
            private readonly string m_name;
            private LocStr m_desc;
            internal readonly DynamicEntityProto.ID Id;
            internal readonly List<FlatBedAttachmentProto> Attachments = new List<FlatBedAttachmentProto>();
            internal EntityCostsTpl Costs;
            internal Duration DurationToBuild;
            internal Quantity Capacity;
            internal FuelTankProto FuelTank;
            internal VehicleGroupProto Group;
            internal DrivingData DrivingData;
            internal VehiclePathFindingParams PathFindingParams;
            internal string PrefabPath, IconPath;
            internal readonly Dictionary<string, object> Visuals = new Dictionary<string, object>();

            internal State(ProtosDb db, string name, DynamicEntityProto.ID id) { m_db = db; m_name = name; Id = id; }

            internal Proto.Str Strings => new Proto.Str(new LocStr(Id.Value + "__name", m_name), m_desc);

            public State Description(LocStr desc) { m_desc = desc; return this; }
            public State SetCosts(EntityCostsTpl costs) { Costs = costs; return this; }
            public State SetDurationToBuild(Duration duration) { DurationToBuild = duration; return this; }
            public State SetCapacity(int capacity) { Capacity = new Quantity(capacity); return this; }
            public State SetTransferDurationScale(Fix32 scale) => visual("TransferDurationScale", scale);
            public State SetDumpingDistance(RelTile1i min, RelTile1i max) => visual("DumpingDistance", (min, max));
            public State SetSizeInMeters(double length, double width, double height) => visual("Size", (length, width, height));
            public State SetWheelDiameter(RelTile1f diameter) => visual("WheelDiameter", diameter);
            public State SetSteeringWheelsSubmodelPaths(params string[] paths) => visual("SteeringWheels", paths);
            public State SetStaticWheelsSubmodelPaths(params string[] paths) => visual("StaticWheels", paths);
            public State SetDrivingData(DrivingData data) { DrivingData = data; return this; }
            public State SetPathFindingParams(VehiclePathFindingParams p) { PathFindingParams = p; return this; }
            public State SetDisruptionByDistance(int near, int far) => visual("DisruptionByDistance", (near, far));
            public State SetPrefabPath(string path) { PrefabPath = path; return this; }
            public State SetCustomIconPath(string path) { IconPath = path; return this; }
            public State SetTerrainContactPointsOffsets(RelTile2f front, RelTile2f rear) => visual("ContactPoints", (front, rear));
            public State SetDumpedThicknessByDistanceMeters(params float[] thickness) => visual("DumpedThickness", thickness);
            public State SetFuelTank(Func<FuelTankProtoBuilder, FuelTankProto> build) { FuelTank = build(new FuelTankProtoBuilder(m_db)); return this; }
            public State AddAttachment(FlatBedAttachmentProto attachment) { Attachments.Add(attachment); return this; }
            public State SetVehicleGroup(VehicleGroupProto group) { Group = group; return this; }

            public TruckProto BuildAndAdd() => m_db.Add(new TruckProto(this));

            private State visual(string key, object value) { Visuals[key] = value; return this; }
        }
    }
}
