/*
 * Registers the airship helipad as a storage prototype: a 6 by 6 layout with two input ports, 'A'
 * and 'B', a quantity of 1000, a translated name and description, and its prefab and icon paths.
 * The same prototype is then handed to the VehicleAndMining research node so that researching it
 * unlocks the building.
 */
using Mafi;
using Mafi.Base.Ids;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;

namespace MyAirshipMod {
    internal partial class AirshipData {
        private void createHelipad(ProtoRegistrator registrator, ProtosDb protosDb) {
            // Storage building: fuel arrives through input port A (Diesel) and B (Hydrogen)
            var helipad = protosDb.Add(
                new StorageProto(
                    HelipadId,
                    Proto.CreateStr(HelipadId, ModTranslation.Get("Airship Helipad"), ModTranslation.Get("Parks idle airships and refuels them with Diesel or Hydrogen delivered to its ports."), "name of airship helipad"),
                    new EntityLayout(6, 6, new IoPortTemplate('A', IoPortType.Input), new IoPortTemplate('B', IoPortType.Input)),
                    new Quantity(1000),
                    new StaticEntityProto.Gfx(HELIPAD_PREFAB_PATH, AIRSHIP_ICON_PATH)),
                false);

            // GetOrThrow needs the base game's research node to be in the database already. Game
            // registers BaseMod's prototypes before this mod's, so the node exists by the time
            // this lookup runs.
            protosDb.GetOrThrow<Mafi.Core.Research.ResearchNodeProto>(Research.VehicleAndMining).AddProtoToUnlock(helipad, false);
        }
    }
}
