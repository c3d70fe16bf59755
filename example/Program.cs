// Plays a short game of Captain of Industry's stand-in with MyAirshipMod and prints what comes back.
using System;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Base.Ids;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Ui.Library.Inspectors;
using MyAirshipMod;
using UnityEngine.UIElements;

Log.MessageLogged += line => Console.WriteLine("  log: " + line);
Console.WriteLine("== Load the base game and MyAirshipMod, register the content, build the resolver, run the init state");
// The using declaration disposes the game, and with it the mod, when the top-level statements end,
// which is after the save below.
using var game = new Game("Example colony");
Console.WriteLine($"mod: {game.Mod.Name} v{game.Mod.Version}, root {Game.ModRoot}");
foreach (TruckProto t in game.ProtosDb.All<TruckProto>())
{
    Console.WriteLine($"truck {t.Id}: \"{t.Strings.Name}\", group {t.VehicleGroup?.Id}, capacity {t.Capacity}, tank {t.FuelTank.Capacity} {t.FuelTank.Product}");
}
var helipadProto = game.ProtosDb.GetOrThrow<StorageProto>(new Proto.ID("AirshipHelipad"));
Console.WriteLine($"helipad {helipadProto.Id}: \"{helipadProto.Strings.Name}\", ports {string.Join(",", helipadProto.Layout.Ports.Select(p => p.Name))}, prefab {helipadProto.PrefabPath}");

Console.WriteLine("== Place a helipad, a storage unit, two airships with little fuel and a truck");
// The helipad at tile (40, 40) lies between the airships placed at (20, 40) and (40, 62). Each
// vehicle is offered 10 units of its tank's product.
Storage helipad = game.PlaceStorage(helipadProto.Id, 40, 40);
Storage unit = game.PlaceStorage(Buildings.StorageUnit, 60, 40);
Truck t1 = game.PlaceTruck(new Proto.ID("AirshipT1"), 20, 40, fuel: 10);
Truck hff = game.PlaceTruck(new Proto.ID("AirshipHFF"), 40, 62, fuel: 10);
Truck truck = game.PlaceTruck(Vehicles.TruckT1, 30, 30, fuel: 10);

var restored = AirshipHQManager.GetFuelState(helipad.Id.Value);
Console.WriteLine($"helipad {helipad} registered: {restored.Diesel.Quantity} Diesel, {restored.Hydrogen.Quantity} Hydrogen (kept from an earlier save of this colony, if any)");

Console.WriteLine("== Deliver fuel to the helipad's ports");
// Each Deliver returns the quantity the building refused. It throws ArgumentException when the
// building has no port with that letter.
Console.WriteLine($"600 Diesel into port A: {game.Deliver(helipad, 'A', Products.Diesel, 600)} returned");
Console.WriteLine($"600 Hydrogen into port B: {game.Deliver(helipad, 'B', Products.Hydrogen, 600)} returned");
Console.WriteLine($"50 Iron plate into port A: {game.Deliver(helipad, 'A', Products.IronPlate, 50)} returned");
Console.WriteLine($"50 Iron plate into the storage unit: {game.Deliver(unit, 'X', Products.IronPlate, 50)} returned");
var resolver = game.Resolver.Resolve<StoragePortProductResolver>();
foreach (var port in helipad.Ports) Console.WriteLine($"port {port.Name} shows {string.Join(",", resolver.ResolvePortProducts(port))}");

Console.WriteLine("== Draw a frame of each vehicle while they stand");
DrawAll();

Console.WriteLine("== Tick until an idle airship is sent to the helipad, and draw it in flight");
// The result of TickUntil is ignored: if the airship is not navigating within 2000 ticks, the
// example goes on anyway. The ten extra ticks pass before its position is printed.
game.TickUntil(() => t1.IsNavigating, 2000);
game.Tick(10);
Console.WriteLine($"after {game.Ticks} ticks: {t1} at tile {t1.Position2f}, navigating to the helipad");
game.Render(t1);
game.Tick(2);
DrawAll();

Console.WriteLine("== Tick until the idle airships are parked and refuelled; the truck drives off");
game.SendTo(truck, 10, 10);
// Waits until both airships are parked and each tank holds 500, and gives up silently after 5000
// ticks. The truck, sent toward (10, 10) just before, moves during these same ticks.
game.TickUntil(() => AirshipHQManager.GetParkedCount(helipad.Id.Value) == 2 && t1.FuelTank.Value.Quantity.Value == 500 && hff.FuelTank.Value.Quantity.Value == 500, 5000);
Console.WriteLine($"after {game.Ticks} ticks ({game.Ticks / 60} s): parked {AirshipHQManager.GetParkedCount(helipad.Id.Value)}/10");
Console.WriteLine($"airship fuel: {t1} {t1.FuelTank.Value.Quantity} {t1.FuelTank.Value.Product}, {hff} {hff.FuelTank.Value.Quantity} {hff.FuelTank.Value.Product}");
var fuel = AirshipHQManager.GetFuelState(helipad.Id.Value);
Console.WriteLine($"helipad fuel: {fuel.Diesel.Quantity} Diesel, {fuel.Hydrogen.Quantity} Hydrogen");
// Each Render draws one more 1/60 s frame, and DrawAll then draws and prints another one.
foreach (Truck v in new[] { t1, hff, truck }) game.Render(v);
DrawAll();

Console.WriteLine("== Select the helipad");
var inspector = game.Select(helipad);
Scheduler.Update(16);
Console.WriteLine($"opened {inspector?.GetType().Name}, click sounds {game.Inspectors.ClickSound.PlayCount}, inspectors registered {game.Inspectors.ExistingInstances.Count}, mods given to the manager: {string.Join(",", game.Inspectors.Mods.Select(m => m.Name))}");
// The cast throws if the selection opened some other inspector type, and a null inspector fails
// when RootElement is read.
PrintTree(((AirshipInspector)inspector).RootElement, "  ");

Console.WriteLine("== Save");
game.Saves.Save();
// The path is built here rather than asked of the mod, so it matches only if the mod writes under
// this folder and the save name passed to Game.
string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Captain of Industry", "Mods", "MyAirshipMod", "Saved Settings", "Example colony", "airship_fuel.txt");
Console.WriteLine(file + ":");
foreach (string line in File.ReadAllLines(file)) Console.WriteLine("  " + line);

void DrawAll()
{
    foreach (Truck v in new[] { t1, hff, truck })
    {
        var mb = game.Render(v);
        // Only airship models get propeller children, because registerPlaceholderModels adds them
        // for prototypes whose id starts with "Airship". The base truck finds none and prints no
        // propeller state.
        var prop = mb.gameObject.GetComponentsInChildren<UnityEngine.Transform>(true).FirstOrDefault(t => t.name == "Propeller_1B_L");
        Console.WriteLine($"{v}: drawn at {mb.transform.position}, facing {mb.transform.rotation * UnityEngine.Vector3.forward}, lights emission id {mb.Lights.EmissionStrengthPropertyId?.ToString() ?? "none"}"
            + (prop == null ? "" : $", propellers {(prop.localRotation.Equals(UnityEngine.Quaternion.identity) ? "still" : "turning")}"));
    }
}

static void PrintTree(VisualElement e, string indent)
{
    // Labels print their text, and elements with a background texture print as a bar with their
    // width and texture size. Anything else prints nothing, and its children keep the same indent,
    // so only printed levels step in by two spaces.
    string text = e is Label l ? l.text : e.style.backgroundImage.texture != null ? $"[bar {e.style.width.value}%, gradient {e.style.backgroundImage.texture.width}x{e.style.backgroundImage.texture.height}]" : null;
    if (!string.IsNullOrEmpty(text)) Console.WriteLine(indent + text);
    foreach (VisualElement c in e.Children()) PrintTree(c, indent + (text == null ? "" : "  "));
}
