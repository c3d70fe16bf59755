/*
 * Checks how airships, which are Truck objects, are parked at helipads, refuelled there, made to
 * drop idle cargo into storage, and kept out of ordinary truck assignment and idle alarms. Each
 * fact builds a fresh Game from NewGame, places storages and trucks at tile coordinates, advances
 * ticks, and asserts on positions, cargo, fuel and the parked state. The parked state is read
 * through AirshipHQManager or IsParked.
 */
using Mafi;
using Mafi.Base.Ids;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Vehicles.Trucks;
using MyAirshipMod;
using Xunit;
using static Helpers;

public class ParkingTests
{
    [Fact]
    public void J7_IdleAirshipIsSentToTheHelipadAndParked()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 70, 40);
        // A second helipad farther from the airship's start, so the parked count is checked on the
        // first one.
        game.PlaceStorage(Helipad, 40, 90);
        Truck airship = game.PlaceTruck(T1, 20, 40);
        // TickUntil returns whether the condition held within the limit, so the airship must start
        // navigating within 961 ticks; 120 more ticks must then bring it exactly onto the helipad.
        Assert.True(game.TickUntil(() => airship.IsNavigating, 16 * 60 + 1));
        game.Tick(120);
        Assert.Equal(0f, DistanceInTiles(airship, helipad));
        Assert.Equal(1, AirshipHQManager.GetParkedCount(helipad.Id.Value));
    }

    [Fact]
    public void J7_ReservationIsDroppedAfter300TicksWithoutArriving()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        Truck airship = game.PlaceTruck(T1, 20, 40);
        game.TickUntil(() => airship.IsNavigating, 2000);
        // Cancelling the trip leaves the airship idle away from the helipad while 301 ticks pass;
        // reaching the helipad later through a plain SendTo must then not count as parked.
        airship.CancelAllJobs();
        game.Tick(301);
        game.SendTo(airship, 40, 40);
        game.Tick(50);
        Assert.Equal(0f, DistanceInTiles(airship, helipad));
        Assert.False(IsParked(airship));
    }

    [Fact]
    public void J7_ParkedAirshipIsReleasedWhenItGetsAJob()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        Truck airship = game.PlaceTruck(T1, 40, 40);
        Park(game, airship);
        // Lines the send up with a 60-tick boundary: starting from tick 100 it stops at 118, and
        // the two ticks after SendTo reach 120; the airship must have left parking while still
        // within 2 tiles of the pad.
        game.TickUntil(() => game.Ticks % 60 == 58, 60);
        game.SendTo(airship, 40, 100);
        game.Tick(2);
        Assert.True(DistanceInTiles(airship, helipad) < 2f);
        Assert.False(IsParked(airship));
    }

    [Fact]
    public void J8_ParkedAirshipTakesItsOwnFuelFromTheHelipad()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        game.Deliver(helipad, 'A', Products.Diesel, 100);
        game.Deliver(helipad, 'B', Products.Hydrogen, 100);
        Truck airship = game.PlaceTruck(T1, 40, 40, fuel: 20);
        Park(game, airship);
        var fuel = AirshipHQManager.GetFuelState(helipad.Id.Value);
        int tank = airship.FuelTank.Value.Quantity.Value, diesel = fuel.Diesel.Quantity.Value;
        game.Tick(3);
        // After three ticks the tank must have gained 15 and the diesel stock lost 15, while the
        // hydrogen stays at 100.
        Assert.Equal((tank + 15, diesel - 15, 100), (airship.FuelTank.Value.Quantity.Value, fuel.Diesel.Quantity.Value, fuel.Hydrogen.Quantity.Value));
    }

    [Fact]
    public void J8_RefuellingTakesNoMoreFromTheHelipadThanTheTankHolds()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        game.Deliver(helipad, 'B', Products.Hydrogen, 100);
        Truck airship = game.PlaceTruck(HFF, 40, 40, fuel: 498);
        Park(game, airship);
        game.Tick(5);
        // Only the 2 missing units may move: the tank ends at 500 and the helipad keeps 100 - 2 =
        // 98 hydrogen.
        Assert.Equal((500, 98), (airship.FuelTank.Value.Quantity.Value, AirshipHQManager.GetFuelState(helipad.Id.Value).Hydrogen.Quantity.Value));
    }

    [Fact]
    public void J11_IdleAirshipHoldingCargoUnloadsItIntoTheNearestStorage()
    {
        using Game game = NewGame();
        Storage near = game.PlaceStorage(Unit, 30, 40), far = game.PlaceStorage(Unit, 90, 40);
        Truck airship = game.PlaceTruck(T1, 20, 40);
        airship.Cargo.Add(game.Product(Products.IronPlate).WithQuantity(new Quantity(40)));
        // A wait of 3600 ticks must not yet unload the cargo; the next 120 ticks must, and all 40
        // plates land in the storage 10 tiles away rather than the one 70 tiles away.
        game.Tick(60 * 60);
        Assert.False(airship.Cargo.IsEmpty);
        game.Tick(2 * 60);
        Assert.True(airship.Cargo.IsEmpty);
        Assert.Equal((40, 0), (near.GetQuantityOf(game.Product(Products.IronPlate)).Value, far.GetQuantityOf(game.Product(Products.IronPlate)).Value));
    }

    [Fact]
    public void J11_CargoStaysOnTheAirshipWhenTheNearestStorageHasNoRoom()
    {
        using Game game = NewGame();
        Storage unit = game.PlaceStorage(Unit, 30, 40);
        var plates = game.Product(Products.IronPlate);
        // The test relies on 170 plates leaving the storage no room for the airship's 40, so both
        // amounts must stay unchanged.
        unit.StoreProduct(plates.WithQuantity(new Quantity(170)));
        Truck airship = game.PlaceTruck(T1, 20, 40);
        airship.Cargo.Add(plates.WithQuantity(new Quantity(40)));
        game.Tick(62 * 60);
        Assert.Equal((40, 170), (airship.Cargo.GetQuantityOf(plates).Value, unit.GetQuantityOf(plates).Value));
    }

    /// <summary>A parked airship, then ten parked checks (every 1800 ticks) that find nowhere for it to go.</summary>
    private static (bool parked, int inStorage, bool cargoEmpty) TenFailedChecks(int cargo, bool outputForCargo)
    {
        using Game game = NewGame();
        game.PlaceStorage(Helipad, 40, 40);
        Storage unit = game.PlaceStorage(Unit, 60, 40);
        Truck airship = game.PlaceTruck(T1, 40, 40);
        Park(game, airship);
        var plates = game.Product(Products.IronPlate);
        if (cargo > 0) airship.Cargo.Add(plates.WithQuantity(new Quantity(cargo)));
        // Registers a 100-plate output buffer on the storage, so logistics has an output for the
        // cargo.
        if (outputForCargo) game.Buffers.TryRegisterOutputBuffer(unit, new ProductBuffer(new Quantity(100), plates), AirshipHqOutputPriorityProvider.Shared);
        // Nine checks pass with the airship still parked; the tenth 1800-tick interval decides the
        // outcome, returned as the parked flag, the plates in storage and whether the cargo is
        // empty.
        game.Tick(9 * 1800);
        Assert.True(IsParked(airship));
        game.Tick(1800);
        return (IsParked(airship), unit.GetQuantityOf(plates).Value, airship.Cargo.IsEmpty);
    }

    /// <summary>
    /// With an output, the airship leaves parking still carrying its 30 plates and the storage
    /// stays empty.
    /// </summary>
    [Fact]
    public void J11_AfterTenFailedChecksAParkedAirshipWithCargoIsReleasedWhenLogisticsHasAnOutput()
        => Assert.Equal((false, 0, false), TenFailedChecks(30, outputForCargo: true));

    /// <summary>
    /// Without an output, the 30 plates move into the storage and the airship stays parked.
    /// </summary>
    [Fact]
    public void J11_AfterTenFailedChecksAParkedAirshipsCargoGoesToTheNearestStorage()
        => Assert.Equal((true, 30, true), TenFailedChecks(30, outputForCargo: false));

    /// <summary>
    /// With nothing to move, the airship stays parked and empty.
    /// </summary>
    [Fact]
    public void J11_AfterTenFailedChecksAParkedAirshipWithoutCargoStaysParked()
        => Assert.Equal((true, 0, true), TenFailedChecks(0, outputForCargo: false));

    [Fact]
    public void J12_ParkedAirshipCarryingCargoIsHeldBack()
    {
        using Game game = NewGame();
        game.PlaceStorage(Helipad, 40, 40);
        Truck airship = game.PlaceTruck(T1, 40, 40), truck = game.PlaceTruck(Vehicles.TruckT1, 10, 10);
        Park(game, airship);
        // An empty parked airship still counts as assignable and available for balancing; adding 5
        // plates to both vehicles turns both flags off for the airship only, while the ordinary
        // truck keeps them.
        Assert.Equal((true, true), (airship.CanBeAssigned, airship.IsAvailableToBalanceCargo()));
        foreach (Truck t in new[] { airship, truck }) t.Cargo.Add(game.Product(Products.IronPlate).WithQuantity(new Quantity(5)));
        Assert.Equal((false, false), (airship.CanBeAssigned, airship.IsAvailableToBalanceCargo()));
        Assert.Equal((true, true), (truck.CanBeAssigned, truck.IsAvailableToBalanceCargo()));
    }

    [Fact]
    public void J13_AirshipsRaiseNoIdleAlarms()
    {
        using Game game = NewGame();
        Truck airship = game.PlaceTruck(HFF, 10, 10), truck = game.PlaceTruck(Vehicles.TruckT1, 10, 20);
        game.SendTo(airship, 50, 10);
        game.SendTo(truck, 50, 20);
        // Both vehicles have been sent off, yet only the airship skips no-movement monitoring.
        Assert.Equal((true, false), (airship.SkipNoMovementMonitoring(), truck.SkipNoMovementMonitoring()));
    }
}
