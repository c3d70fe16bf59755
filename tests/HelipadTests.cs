/*
 * Tests the helipad storage. Placing it registers 500-unit diesel and hydrogen buffers and ten
 * parking slots. Deliveries through ports A and B fill those buffers and are refused when the
 * helipad is disabled or full, or the product is another one. Its logistics priorities follow its
 * input switch, and unreachable warnings are hidden where airships can serve a building. Its fuel
 * is written per save and read back, removing it or an airship frees what they held, and selecting
 * it opens an airship inspector. Helipad state is read through AirshipHQManager's static queries,
 * keyed by the raw entity id value.
 */
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Base.Ids;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain.Designation;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using MyAirshipMod;
using UnityEngine.UIElements;
using Xunit;
using static Helpers;

public class HelipadTests
{
    [Fact]
    public void J6_PlacingAHelipadRegistersItsSlotsBuffersAndPosition()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        // GetFuelState takes the raw id value and gives the buffers registered for this helipad.
        var fuel = AirshipHQManager.GetFuelState(helipad.Id.Value);
        Assert.Equal(("Diesel", 500, "Hydrogen", 500), (fuel.Diesel.Product.Id.Value, fuel.Diesel.Capacity.Value, fuel.Hydrogen.Product.Id.Value, fuel.Hydrogen.Capacity.Value));
        // The same two buffers, diesel first, are registered as both inputs and outputs.
        Assert.Equal(new IProductBuffer[] { fuel.Diesel, fuel.Hydrogen }, game.Buffers.InputBuffers);
        Assert.Equal(new IProductBuffer[] { fuel.Diesel, fuel.Hydrogen }, game.Buffers.OutputBuffers);
        // Eleven airships are placed on the helipad's tile, but only ten are parked after 2000
        // ticks, so one finds no slot.
        Truck[] airships = Enumerable.Range(0, 11).Select(_ => game.PlaceTruck(T1, 40, 40)).ToArray();
        game.Tick(2000);
        Assert.Equal(10, AirshipHQManager.GetParkedCount(helipad.Id.Value));
        Assert.Equal(10, airships.Count(IsParked));
        // A newly placed airship two tiles from the helipad is drawn at 43, the parked height,
        // without any tick.
        Assert.Equal(43f, game.Render(game.PlaceTruck(HFF, 42, 41)).transform.position.y);
    }

    [Fact]
    public void J9_DeliveredFuelGoesIntoTheHelipadsBuffersAndItsPortsShowIt()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        Storage unit = game.PlaceStorage(Unit, 60, 40);
        // Deliver returns what was not taken: 600 diesel into a 500 buffer leaves 100.
        Assert.Equal(100, game.Deliver(helipad, 'A', Products.Diesel, 600).Value);
        // 200 hydrogen fits entirely, so nothing is returned.
        Assert.Equal(0, game.Deliver(helipad, 'B', Products.Hydrogen, 200).Value);
        var fuel = AirshipHQManager.GetFuelState(helipad.Id.Value);
        Assert.Equal((500, 200), (fuel.Diesel.Quantity.Value, fuel.Hydrogen.Quantity.Value));
        Assert.True(helipad.CouldReceiveAnyProduct());
        var resolver = game.Resolver.Resolve<StoragePortProductResolver>();
        // Port A resolves to diesel alone and port B to hydrogen alone.
        Assert.Equal(new[] { "Diesel", "Hydrogen" }, helipad.Ports.Select(p => resolver.ResolvePortProducts(p).Single().Id.Value));

        // A plain storage unit still takes iron plates and lists them for its first port, so the
        // helipad rules do not reach other storages.
        Assert.Equal(0, game.Deliver(unit, 'X', Products.IronPlate, 50).Value);
        Assert.Equal(50, unit.GetQuantityOf(game.Product(Products.IronPlate)).Value);
        Assert.Equal("IronPlate", resolver.ResolvePortProducts(unit.Ports[0]).Single().Id.Value);
    }

    [Fact]
    public void J9_HelipadReceivesNothingWhenDisabledOrFullOrForAnotherProduct()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        // All 30 iron plates come back and none are stored.
        Assert.Equal(30, game.Deliver(helipad, 'A', Products.IronPlate, 30).Value);
        Assert.Equal(0, helipad.GetQuantityOf(game.Product(Products.IronPlate)).Value);
        helipad.IsEnabled = false;
        // While the helipad is disabled, even diesel comes back whole.
        Assert.Equal(30, game.Deliver(helipad, 'A', Products.Diesel, 30).Value);
        Assert.False(helipad.CouldReceiveAnyProduct());
        helipad.IsEnabled = true;
        // With only diesel full, hydrogen still has room; only once both buffers hold 500 can
        // nothing more be received.
        game.Deliver(helipad, 'A', Products.Diesel, 500);
        Assert.True(helipad.CouldReceiveAnyProduct());
        game.Deliver(helipad, 'B', Products.Hydrogen, 500);
        Assert.False(helipad.CouldReceiveAnyProduct());
        // Delivering 20 to the full hydrogen buffer returns all 20.
        Assert.Equal(20, game.Deliver(helipad, 'B', Products.Hydrogen, 20).Value);
    }

    [Fact]
    public void J10_LogisticsPrioritiesFollowTheHelipadsInputSwitch()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        var fuel = AirshipHQManager.GetFuelState(helipad.Id.Value);
        // With input on, fuel buffers ask at the lowest priority with no quantity preference.
        Assert.Equal(BufferStrategy.LowestNoQuantityPreference(), game.Buffers.GetInputPriority(fuel.Diesel, Quantity.Zero));
        helipad.IsLogisticsInputDisabled = true;
        // With logistics input disabled, the input priority becomes Ignore.
        Assert.Equal(BufferStrategy.Ignore, game.Buffers.GetInputPriority(fuel.Hydrogen, Quantity.Zero));
        // The output priority is still the fixed (16, 14, null) after input was switched off.
        Assert.Equal(new BufferStrategy(16, 14, null), game.Buffers.GetOutputPriority(fuel.Diesel));
    }

    [Fact]
    public void J14_UnreachableWarningsStayOffWhileAirshipsExistButForBuildingsOfOtherTruckGroups()
    {
        using Game game = NewGame();
        var unreachable = game.Resolver.Resolve<UnreachableTerrainDesignationsManager>();
        Storage unit = game.PlaceStorage(Unit, 60, 40);
        Storage restricted = game.PlaceStorage(Unit, 80, 40);
        // Limiting this unit to a "Trucks" group leaves it outside what airships may serve.
        restricted.AllowedTruckGroups.Add(new VehicleGroupProto(new Proto.ID("Trucks"), default, null, false));
        unreachable.ReportUnreachable(unit);
        // Before any helipad exists, the warning for the first unit is shown.
        Assert.True(unreachable.IsWarningShown(unit));

        // Once a helipad and a truck exist, a fresh report hides the warning for the unrestricted
        // unit but still shows it for the restricted unit and for the truck.
        game.PlaceStorage(Helipad, 40, 40);
        Truck truck = game.PlaceTruck(Vehicles.TruckT1, 10, 10);
        foreach (IEntity e in new IEntity[] { unit, restricted, truck }) unreachable.ReportUnreachable(e);
        Assert.Equal((false, true, true), (unreachable.IsWarningShown(unit), unreachable.IsWarningShown(restricted), unreachable.IsWarningShown(truck)));
    }

    [Fact]
    public void J15_HelipadFuelIsSavedAndComesBackWithTheSave()
    {
        // A name unique to this run, so no fuel file from an earlier run is read.
        string save = "test-save-" + System.Guid.NewGuid().ToString("N");
        EntityId id;
        using (var game = new Game(save))
        {
            Storage helipad = game.PlaceStorage(Helipad, 40, 40);
            id = helipad.Id;
            game.Deliver(helipad, 'A', Products.Diesel, 120);
            game.Deliver(helipad, 'B', Products.Hydrogen, 30);
            // Saving writes the helipad's fuel amounts under this save name.
            game.Saves.Save();
        }
        using (var game = new Game(save))
        {
            // A helipad placed with the same entity id in a new game of the same save gets back
            // 120 diesel and 30 hydrogen.
            var fuel = AirshipHQManager.GetFuelState(game.PlaceStorage(Helipad, 40, 40, id).Id.Value);
            Assert.Equal((120, 30), (fuel.Diesel.Quantity.Value, fuel.Hydrogen.Quantity.Value));
        }
    }

    [Fact]
    public void J15_MalformedLinesOfTheFuelFileAreSkipped()
    {
        string save = "test-save-" + System.Guid.NewGuid().ToString("N");
        // The mod's per-save folder under application data; on Unix .NET reads that folder from
        // XDG_CONFIG_HOME, which Helpers.Init points into the temp test folder.
        string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Captain of Industry", "Mods", "MyAirshipMod", "Saved Settings", save);
        Directory.CreateDirectory(dir);
        // Lines have the form id:Product=amount; only "9000:Hydrogen=7" is well formed, while the
        // others lack the colon, have a non-numeric id or amount, or carry a second equals sign.
        File.WriteAllLines(Path.Combine(dir, "airship_fuel.txt"), new[] { "garbage", "x:Diesel=5", "9000:Diesel=abc", "9000:Hydrogen=7", "9000:Diesel=1=2" });
        using var game = new Game(save);
        var fuel = AirshipHQManager.GetFuelState(game.PlaceStorage(Helipad, 40, 40, new EntityId(9000)).Id.Value);
        // So diesel stays 0 and hydrogen loads as 7.
        Assert.Equal((0, 7), (fuel.Diesel.Quantity.Value, fuel.Hydrogen.Quantity.Value));
    }

    [Fact]
    public void J16_RemovingAHelipadOrAnAirshipFreesWhatItHeld()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        // One airship of each model, both parked at the same helipad.
        Truck first = game.PlaceTruck(T1, 40, 40), second = game.PlaceTruck(HFF, 40, 40);
        Park(game, first);
        Park(game, second);
        // Removing one airship frees its slot, leaving one parked.
        game.Remove(first);
        Assert.Equal(1, AirshipHQManager.GetParkedCount(helipad.Id.Value));

        // Removing the helipad unparks the other airship, drops the fuel state and unregisters
        // both buffers.
        game.Remove(helipad);
        Assert.False(IsParked(second));
        Assert.Null(AirshipHQManager.GetFuelState(helipad.Id.Value));
        Assert.Empty(game.Buffers.InputBuffers);
        Assert.Empty(game.Buffers.OutputBuffers);
        game.Render(second);
        // The unparked airship is drawn at the flying height 50 again on the second render.
        Assert.Equal(50f, game.Render(second).transform.position.y);
    }

    [Fact]
    public void J17_SelectingTheHelipadOpensTheAirshipInspector()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        Storage unit = game.PlaceStorage(Unit, 60, 40);
        // The airship starts 10 tiles away with 100 in its tank.
        Truck airship = game.PlaceTruck(T1, 40, 30, fuel: 100);
        game.Deliver(helipad, 'A', Products.Diesel, 500);
        Park(game, airship);

        var inspector = Assert.IsType<AirshipInspector>(game.Select(helipad));
        // The expected texts use the amounts read after parking.
        int diesel = AirshipHQManager.GetFuelState(helipad.Id.Value).Diesel.Quantity.Value, tank = airship.FuelTank.Value.Quantity.Value;
        Assert.Equal(new[] { "Airship Helipad", "Parked: 1/10", "Fuel Storage", "Diesel", $"{diesel} / 500", "Hydrogen", "0 / 500",
            "Parked Airships", "Airship | Fuel | Status", $"Airship #{airship.Id.Value}", $"{tank} / 500", "Parked" }, Texts(inspector.RootElement));
        // Walks the element tree by child index to the diesel bar, whose width is diesel / 5 (500
        // diesel gives 100) and whose texture is 32 pixels wide.
        VisualElement dieselBar = inspector.RootElement.Children()[1].Children()[1].Children()[2].Children()[0];
        Assert.Equal((diesel / 5f, 32), (dieselBar.style.width.value, dieselBar.style.backgroundImage.texture.width));

        game.Tick(100);
        Scheduler.Update(5);
        // After 100 ticks and a scheduler update the inspector shows 100 diesel left and a full
        // tank, so 400 went from helipad to airship (100 + 400 = 500).
        Assert.Equal(new[] { "100 / 500", "500 / 500" }, Texts(inspector.RootElement).Where(t => t.EndsWith("00 / 500")));
        // Selecting again gives the same inspector; the click sound has played twice and only one
        // inspector exists.
        Assert.Same(inspector, game.Select(helipad));
        Assert.Equal((2, 1), (game.Inspectors.ClickSound.PlayCount, game.Inspectors.ExistingInstances.Count));
        // A plain storage unit opens no airship inspector, and the click count stays at 2.
        Assert.Null(game.Select(unit));
        Assert.Equal(2, game.Inspectors.ClickSound.PlayCount);
    }
}
