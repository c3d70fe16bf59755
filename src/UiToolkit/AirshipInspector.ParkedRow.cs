/*
 * Fills one parked-airship row from a truck: a name built from the prototype's translated name and
 * the truck's id, a fuel bar and a "quantity / capacity" label taken from its tank, and a status
 * from AirshipHQManager's parked check for that same id.
 */
using Mafi;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Localization;

namespace MyAirshipMod;

public sealed partial class AirshipInspector
{
    // ── Parked row: Airship | Fuel | Status ─────────────────────────────
    private void UpdateParkedRow(ParkedRow row, Truck truck)
    {
        int id = truck.Id.Value;
        row.NameLabel.Value(LocalizationManager.CreateAlreadyLocalizedStr(
            "AIRSHIP_PARKED_NAME_" + id.ToString(), truck.Prototype.Strings.Name.TranslatedString + " #" + id.ToString()).AsFormatted);

        int qty = 0;
        int capacity = 0;
        if (GetFuelTank(truck) is Option<FuelTank> tank && tank.HasValue)
        {
            qty = tank.Value.Quantity.Value;
            capacity = tank.Value.Capacity.Value;
        }
        // The percentage is an integer: 125 of 500 gives 25. A tank holding more than its capacity
        // clamps to 100. No tank, or zero capacity, gives 0.
        int pct = capacity > 0 ? UnityEngine.Mathf.Clamp(qty * 100 / capacity, 0, 100) : 0;
        row.FuelBar.Value(pct.Percent());
        ApplyFuelBarGradient(row.FuelBar, pct);
        row.FuelLabel.Value(LocalizationManager.CreateAlreadyLocalizedStr(
            "AIRSHIP_PARKED_FUEL_" + id.ToString(), qty.ToString() + " / " + capacity.ToString()).AsFormatted);

        row.StatusLabel.Value(Loc(AirshipHQManager.IsAirshipParked(id) ? "Parked" : "Not parked"));
    }
}
