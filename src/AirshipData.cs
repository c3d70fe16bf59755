/*
 * Registers a mod vehicle group, two truck-based airship prototypes that differ only in ID, fuel
 * product, name and description, and (via createHelipad) a helipad. It also supplies a stateless
 * input-buffer priority provider that hands every decision to AirshipHQManager. Finally, it
 * installs Harmony prefixes that stop a parked airship carrying cargo from being assigned or
 * picked for cargo balancing. RegisterData has to run before anything reads s_airshipGroup,
 * because that field stays null until then. Those prefixes also rely on AirshipHQManager to tell
 * whether a truck is an airship and whether it is parked.
 */
using System;
using Mafi;
using Mafi.Base;
using Mafi.Base.Ids;
using Mafi.Core.Buildings.Assemblers;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Input;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding;
using Mafi.Core.Products;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.Inspectors;
using Mafi.Serialization;

namespace MyAirshipMod {
    /// <summary>
    /// Fuel-buffer priority provider with no fields of its own; the manual serialization pair only
    /// tracks the object reference, since there is no data to write or read.
    /// </summary>
    [Mafi.Serialization.ManuallyWrittenSerializationAttribute]
    internal sealed class AirshipHqFuelPriorityProvider : Mafi.Core.Vehicles.IInputBufferPriorityProvider {
        /// <summary>
        /// One shared instance is enough because the object holds no state.
        /// </summary>
        public static readonly AirshipHqFuelPriorityProvider Shared = new AirshipHqFuelPriorityProvider();

        /// <summary>
        /// Whatever AirshipHQManager.GetFuelInputPriority decides for this buffer and pending
        /// quantity is returned unchanged.
        /// </summary>
        public Mafi.Core.Vehicles.BufferStrategy GetInputPriority(Mafi.Core.Entities.Static.IProductBuffer buffer, Mafi.Quantity pendingQuantity) {
            return AirshipHQManager.GetFuelInputPriority(buffer, pendingQuantity);
        }

        public static void Serialize(AirshipHqFuelPriorityProvider value, Mafi.Serialization.BlobWriter writer) {
            // The data step is queued only when TryStartClassSerialization returns true; because
            // SerializeData writes nothing, that queued step adds no bytes.
            if (writer.TryStartClassSerialization(value)) {
                writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
            }
        }

        public static AirshipHqFuelPriorityProvider Deserialize(Mafi.Serialization.BlobReader reader) {
            AirshipHqFuelPriorityProvider value;
            // The instance comes from TryStartClassDeserialization and is returned even when no
            // data read is queued.
            if (reader.TryStartClassDeserialization(out value)) {
                reader.EnqueueDataDeserialization(value, s_deserializeDataDelayedAction);
            }

            return value;
        }

        private void SerializeData(Mafi.Serialization.BlobWriter writer) {
            // no internal state
        }

        private void DeserializeData(Mafi.Serialization.BlobReader reader) {
            // no internal state
        }

        /// <summary>
        /// Both delegates are static readonly, so they are built once rather than on every call;
        /// each casts obj to this type and would throw on any other object.
        /// </summary>
        private static readonly Action<object, Mafi.Serialization.BlobWriter> s_serializeDataDelayedAction = ((obj, writer) => {
            ((AirshipHqFuelPriorityProvider)obj).SerializeData(writer);
        });

        private static readonly Action<object, Mafi.Serialization.BlobReader> s_deserializeDataDelayedAction = ((obj, reader) => {
            ((AirshipHqFuelPriorityProvider)obj).DeserializeData(reader);
        });
    }

    internal partial class AirshipData : IModData {
        internal static readonly DynamicEntityProto.ID AirshipT1Id = new DynamicEntityProto.ID("AirshipT1");
        internal static readonly DynamicEntityProto.ID AirshipHFFId = new DynamicEntityProto.ID("AirshipHFF");
        internal static readonly Mafi.Core.Entities.Static.StaticEntityProto.ID HelipadId = new Mafi.Core.Entities.Static.StaticEntityProto.ID("AirshipHelipad");
        /// <summary>
        /// Stays null until RegisterData assigns the registered group, so reading it earlier gives
        /// null.
        /// </summary>
        internal static VehicleGroupProto s_airshipGroup = null;

        internal const float FLIGHT_HEIGHT = 50f;
        internal const float HOVER_HEIGHT = 43f;

        internal const string PREFAB_PATH = "Assets/FGWY_FF/FGWY_FF.prefab";
        internal const string HELIPAD_PREFAB_PATH = "Assets/FGWY_FF/FGWY_ZXZ.prefab";
        /// <summary>
        /// This icon is used both for the vehicle group and as the custom icon of each airship.
        /// </summary>
        internal const string AIRSHIP_ICON_PATH = "Assets/FGWY_FF/FF.png";

        /// <summary>
        /// The steps run in dependency order: the group first because CreateAirship needs it, then
        /// the airships, which must exist before the depots and the research node can reference
        /// them, and the helipad last.
        /// </summary>
        public void RegisterData(ProtoRegistrator registrator) {


            // Create airship vehicle group and register it (research node group requirement)
            var groupId = new Mafi.Core.Prototypes.Proto.ID("AirshipGroup");
            var airshipGroup = registrator.PrototypesDb.Add(
                new VehicleGroupProto(
                    groupId,
                    Mafi.Core.Prototypes.Proto.CreateStr(groupId, ModTranslation.Get("Airship Group"), null, "name of airship vehicle group"),
                    new VehicleGroupProto.Gfx(AIRSHIP_ICON_PATH),
                    false),
                false);
            s_airshipGroup = airshipGroup;

            // Create and register airship vehicles for each fuel type
            var airshipT1 = this.CreateAirship(registrator.TruckProtoBuilder, AirshipT1Id, airshipGroup, Products.Diesel, ModTranslation.Get("Airship"), ModTranslation.Get("Cargo airship that flies in the sky, ignoring terrain obstacles."));
            // Both calls pass identical build parameters; only the ID, the fuel product (Diesel or
            // Hydrogen), the name and the description differ.
            var hffAirship = this.CreateAirship(registrator.TruckProtoBuilder, AirshipHFFId, airshipGroup, Products.Hydrogen, ModTranslation.Get("HFF"), ModTranslation.Get("Hydrogen-powered cargo airship that flies in the sky, ignoring terrain obstacles."));

            // Register airships with vehicle depots
            var depotProto = registrator.PrototypesDb.GetOrThrow<VehicleDepotProto>(Buildings.VehiclesDepot);
            // The same two proto instances are added to all three depot tiers, so either airship
            // can be built from any of them.
            depotProto.AddBuildableEntity(airshipT1);
            depotProto.AddBuildableEntity(hffAirship);

            var depotT2 = registrator.PrototypesDb.GetOrThrow<VehicleDepotProto>(Buildings.VehiclesDepotT2);
            depotT2.AddBuildableEntity(airshipT1);
            depotT2.AddBuildableEntity(hffAirship);

            var depotT3 = registrator.PrototypesDb.GetOrThrow<VehicleDepotProto>(Buildings.VehiclesDepotT3);
            depotT3.AddBuildableEntity(airshipT1);
            depotT3.AddBuildableEntity(hffAirship);

            // Unlock airships in the research node
            var dieselResearchNode = registrator.PrototypesDb.GetOrThrow<Mafi.Core.Research.ResearchNodeProto>(Research.VehicleAndMining);
            // Both airships, the hydrogen one included, are unlocked by this single research node.
            dieselResearchNode.AddProtoToUnlock(airshipT1, false);
            dieselResearchNode.AddProtoToUnlock(hffAirship, false);

            this.createHelipad(registrator, registrator.PrototypesDb);
        }

        /// <summary>
        /// Configures a TruckProto through the builder chain; BuildAndAdd registers it, and the
        /// same proto is returned so the caller can attach it to depots and research.
        /// </summary>
        private TruckProto CreateAirship(TruckProtoBuilder builder, DynamicEntityProto.ID vehicleId, VehicleGroupProto group, ProductProto.ID fuelProductId, string airshipName, string airshipDesc) {
            // The tank is passed as a factory that the builder calls later. It is keyed by the
            // vehicle ID, takes the given fuel product with a quantity of 500 over 100 minutes,
            // keeps a 40-minute reserve, and emits PollutedAir as waste at 100 percent.
            Func<FuelTankProtoBuilder, FuelTankProto> fuelTank =
                (tb
                        =>
                    tb.Start(vehicleId)
                        .SetReserve(40.Minutes())
                        .SetProduct(fuelProductId, new Quantity(500), 100.Minutes())
                        .SetWasteProduct(Products.PollutedAir, 100.Percent())
                        .BuildTank());

            // The description goes in through CreateAlreadyLocalizedStr under the key vehicleId +
            // "_desc", because the caller already translated it. The flat-bed attachment gets its
            // own ID per vehicle (for example "AirshipT1_AttachmentFlatBed") and accepts only
            // CountableProductProto cargo.
            return builder.Start(airshipName, vehicleId)
                .Description(LocalizationManager.CreateAlreadyLocalizedStr(vehicleId + "_desc", airshipDesc))
                .SetCosts(Costs.Build.CP(500))
                .SetDurationToBuild(60.Seconds())
                .SetCapacity(2000)
                .SetTransferDurationScale(0.1.ToFix32())
                .SetDumpingDistance(2.Tiles(), 7.Tiles())
                .SetSizeInMeters(12.0, 6.0, 5.0)
                .SetWheelDiameter(0.5.Meters())
                .SetSteeringWheelsSubmodelPaths("Wheel_1B_F.L", "Wheel_1B_F.R")
                .SetStaticWheelsSubmodelPaths("Wheel_1B_R.L", "Wheel_1B_R.R")
                .SetDrivingData(
                    new DrivingData(
                        chassisUpOffset: 0.9.Tiles(),
                        contactOffset: 0.6.Tiles(),
                        detachThreshold: 50.Percent(),
                        geometricError: 0.05.Tiles(),
                        maxClimbDropRatio: 0.09.Tiles(),
                        chassisPitchLimit: 30.Degrees(),
                        chassisRollLimit: 15.Degrees(),
                        maxRollPitchSpeed: 2.5.ToFix32(),
                        wheelTrackingRange: 1.2.Tiles(),
                        chassisTrackingRange: 1.3.Tiles()))
                .SetPathFindingParams(new VehiclePathFindingParams(3.Tiles(), SteepnessPathability.NEVER_PATHABLE, HeightClearancePathability.NEVER_PATHABLE, 100.Percent(), Mafi.Core.Roads.RoadLaneType.Auto, 100.MetersThick()))
                .SetDisruptionByDistance(0, 0)
                .SetPrefabPath(PREFAB_PATH)
                .SetCustomIconPath(AIRSHIP_ICON_PATH)
                .SetTerrainContactPointsOffsets(new RelTile2f(2.0.Meters(), 1.0.Meters()), new RelTile2f(2.0.Meters(), 1.0.Meters()))
                .SetDumpedThicknessByDistanceMeters(0.5f, 0.3f)
                .SetFuelTank(fuelTank)
                .AddAttachment(new FlatBedAttachmentProto(
                    new Mafi.Core.Prototypes.Proto.ID(vehicleId + "_AttachmentFlatBed"),
                    (ProductProto x) => x is CountableProductProto,
                    new FlatBedAttachmentProto.Gfx(
                        FlatBedAttachmentProto.Gfx.ProductOffsetsTruckT1(),
                        dumpedCargoPrefabPath: "Assets/Base/Vehicles/ModularTruckSmall/TruckS_Flat.prefab", dumpingAnimationStateName: ""),
                    allowDumping: true)).SetVehicleGroup(group)
                .BuildAndAdd();
        }
    }

    /// <summary>
    /// Harmony patches that block cargo work for parked airships. Each target is found by
    /// reflection by name, so a target that is absent is simply left unpatched.
    /// </summary>
    internal static class AirshipFreezePatch {
        public static void Apply(HarmonyLib.Harmony harmony) {
            // A single try wraps both patches: an exception while patching the first skips the
            // second. Any exception is swallowed, so Apply never throws.
            try {
                var getter = typeof(Mafi.Core.Entities.Dynamic.Vehicle).GetProperty("CanBeAssigned", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (getter != null && getter.GetGetMethod() != null) {
                    // The prefix is looked up by nameof with Static | NonPublic, so it must stay a
                    // private static method of this class.
                    var prefix = typeof(AirshipFreezePatch).GetMethod(nameof(CanBeAssigned_Prefix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    harmony.Patch(getter.GetGetMethod(), prefix: new HarmonyLib.HarmonyMethod(prefix));
                }

                var isAvailableMethod = typeof(Mafi.Core.Vehicles.Trucks.Truck).GetMethod("IsAvailableToBalanceCargo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (isAvailableMethod != null) {
                    var prefix2 = typeof(AirshipFreezePatch).GetMethod(nameof(IsAvailableToBalanceCargo_Prefix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    harmony.Patch(isAvailableMethod, prefix: new HarmonyLib.HarmonyMethod(prefix2));
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Under Harmony's prefix rules, returning false skips the original getter and uses
        /// __result; returning true runs the original. The result is forced to false only when the
        /// vehicle is a Truck, AirshipHQManager reports it as an airship and as parked, and
        /// HasCargo is true. For example, a parked airship with an empty cargo hold still falls
        /// through to the original.
        /// </summary>
        private static bool CanBeAssigned_Prefix(Mafi.Core.Entities.Dynamic.Vehicle __instance, ref bool __result) {
            if (__instance == null) return true;

            // A vehicle that is not a Truck never meets the airship check and always keeps the
            // original behaviour.
            var truck = __instance as Mafi.Core.Vehicles.Trucks.Truck;
            if (truck != null) {
                // If AirshipHQManager throws, the exception is swallowed and the original getter
                // runs.
                try {
                    if (AirshipHQManager.IsAirship(truck) && AirshipHQManager.IsAirshipParked(truck.Id.Value)) {
                        if (HasCargo(truck)) {
                            __result = false;
                            return false;
                        }
                    }
                } catch { }
            }

            return true;
        }

        /// <summary>
        /// Same rule as CanBeAssigned_Prefix, applied to cargo balancing: only a parked airship
        /// with cargo is reported as unavailable.
        /// </summary>
        private static bool IsAvailableToBalanceCargo_Prefix(Mafi.Core.Vehicles.Trucks.Truck __instance, ref bool __result) {
            if (__instance == null) return true;
            try {
                if (AirshipHQManager.IsAirship(__instance) && AirshipHQManager.IsAirshipParked(__instance.Id.Value)) {
                    if (HasCargo(__instance)) {
                        __result = false;
                        return false;
                    }
                }
            } catch { }

            return true;
        }

        /// <summary>
        /// Reads the Cargo and IsEmpty properties through reflection and returns true only when
        /// IsEmpty is a bool equal to false. A missing property, a null cargo, a non-bool value or
        /// any exception all give false, so the patches then let the original logic run.
        /// </summary>
        private static bool HasCargo(Mafi.Core.Vehicles.Trucks.Truck truck) {
            try {
                var pCargo = truck.GetType().GetProperty("Cargo", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (pCargo == null) return false;
                var cargo = pCargo.GetValue(truck);
                if (cargo == null) return false;

                var pIsEmpty = cargo.GetType().GetProperty("IsEmpty", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (pIsEmpty != null) {
                    var v = pIsEmpty.GetValue(cargo);
                    if (v is bool) return !(bool)v;
                }

                return false;
            } catch {
                return false;
            }
        }
    }
}
