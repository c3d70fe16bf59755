/*
 * Tests how airships move and are drawn. An airship sent across the map is drawn at a cruising
 * height, turned along its travel, with turning propellers, while an unsent ground truck stays at
 * height zero. Once parked at a helipad, the airship sits lower with its propellers at rest. Other
 * tests compare the terrain disrupted by an airship and by a ground truck driving the same
 * distance, also with either of two Harmony terrain patches removed, and check which vehicle
 * lights keep an emission property id.
 */
using System.Linq;
using HarmonyLib;
using Mafi.Base.Ids;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Dynamic;
using MyAirshipMod;
using UnityEngine;
using Xunit;
using static Helpers;

public class FlightTests
{
    /// <summary>
    /// Searches inactive children too; Single throws if the model has no child of that name or more
    /// than one.
    /// </summary>
    private static Transform Propeller(DynamicGroundEntityMb mb, string name)
        => mb.gameObject.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);

    /// <summary>The horizontal direction the drawn model faces, rounded.</summary>
    private static (float x, float z) Facing(DynamicGroundEntityMb mb)
    {
        // Turning the forward axis by the model's rotation gives its heading; rounding to three
        // decimals lets a heading along +X compare equal to (1, 0) despite float error.
        Vector3 facing = mb.transform.rotation * Vector3.forward;
        return ((float)System.Math.Round(facing.x, 3), (float)System.Math.Round(facing.z, 3));
    }

    [Fact]
    public void J4_AirshipFliesAtHeightTurnedAlongItsTravelAndItsPropellersStopWhenParked()
    {
        using Game game = NewGame();
        Storage helipad = game.PlaceStorage(Helipad, 40, 40);
        Truck airship = game.PlaceTruck(T1, 10, 40);
        Truck truck = game.PlaceTruck(Vehicles.TruckT1, 10, 30);
        // From (10,40) to (30,40) is 20 tiles east; at half a tile per tick the airship has
        // covered about 2 tiles after 4 ticks, so it is still in flight.
        game.SendTo(airship, 30, 40);
        game.Render(airship);
        game.Tick(4);
        DynamicGroundEntityMb mb = game.Render(airship);
        // 50 is the height while flying; the parked height checked further down is 43.
        Assert.Equal(50f, mb.transform.position.y);
        Assert.Equal((1f, 0f), Facing(mb));
        Assert.NotEqual(Quaternion.identity, Propeller(mb, "Propeller_1B_L").localRotation);
        Assert.NotEqual(Quaternion.identity, Propeller(mb, "Propeller_1B_R").localRotation);

        // The ground truck was never sent anywhere and must keep height zero and no rotation.
        DynamicGroundEntityMb truckMb = game.Render(truck);
        Assert.Equal((0f, Quaternion.identity), (truckMb.transform.position.y, truckMb.transform.rotation));

        Park(game, airship);
        game.Render(airship);
        mb = game.Render(airship);
        Assert.Equal(43f, mb.transform.position.y);
        Assert.Equal((1f, 0f), Facing(mb));
        Assert.Equal(Quaternion.identity, Propeller(mb, "Propeller_1B_L").localRotation);
        Assert.Equal(Quaternion.identity, Propeller(mb, "Propeller_1B_R").localRotation);

        game.SendTo(airship, 10, 40);
        // Sending it back west must end the parking within 100 ticks; TickUntil returns false
        // otherwise.
        Assert.True(game.TickUntil(() => !IsParked(airship), 100));
        // A model created afresh for the flying airship and rendered for one 60 fps frame must
        // already turn its propellers, so the spin does not depend on frames the old model drew.
        var rebuilt = (DynamicGroundEntityMb)EntityMb.CreateFor(airship, game.Resolver.Resolve<AssetsDb>());
        rebuilt.RenderFrame(1f / 60f);
        Assert.NotEqual(Quaternion.identity, Propeller(rebuilt, "Propeller_1B_L").localRotation);
    }

    private static (bool airship, bool truck) Disrupted(Game game)
    {
        // Both vehicles drive 10 tiles east along their own rows; at half a tile per tick each
        // reaches x = 15 after 10 ticks and the goal after 20, so 30 ticks are enough to pass the
        // checked tile (15, row).
        Truck airship = game.PlaceTruck(HFF, 10, 10);
        Truck truck = game.PlaceTruck(Vehicles.TruckT1, 10, 20);
        game.SendTo(airship, 20, 10);
        game.SendTo(truck, 20, 20);
        game.Tick(30);
        var terrain = game.Resolver.Resolve<TerrainManager>();
        return (terrain.IsDisrupted(new Mafi.Tile2i(15, 10)), terrain.IsDisrupted(new Mafi.Tile2i(15, 20)));
    }

    [Fact]
    public void J5_AirshipsDisruptNoTerrainWhileOtherVehiclesStillDo()
    {
        using Game game = NewGame();
        // The airship's row must stay untouched while the truck's row is disrupted.
        Assert.Equal((false, true), Disrupted(game));
    }

    [Theory]
    [InlineData(typeof(AirshipTerrainPatch))]
    [InlineData("MyAirshipMod.TerrainDisruptPatch")]
    public void J5_EachTerrainPatchAloneKeepsAirshipsOffTheTerrain(object removed)
    {
        using Game game = NewGame();
        // The data names the patch either as a type or by its full type name, which
        // AccessTools.TypeByName resolves.
        System.Type patch = removed as System.Type ?? AccessTools.TypeByName((string)removed);
        // Removes only this patch's Prefix from disruptSurfaceAt, so the other patch alone must
        // still keep the airship's row undisrupted.
        new Harmony("MyAirshipMod").Unpatch(AccessTools.Method(typeof(DynamicGroundEntity), "disruptSurfaceAt"), AccessTools.Method(patch, "Prefix"));
        Assert.Equal((false, true), Disrupted(game));
    }

    [Fact]
    public void J19_VehicleLightsKeepTheEmissionIdOnlyWhereAMaterialHasIt()
    {
        using Game game = NewGame();
        // The T1 airship's lights carry no emission strength id, while the ground truck's keep the
        // shared constant.
        Assert.Null(game.Render(game.PlaceTruck(T1, 10, 10)).Lights.EmissionStrengthPropertyId);
        Assert.Equal(DynamicGroundEntityMb.EMISSION_STRENGTH_ID, game.Render(game.PlaceTruck(Vehicles.TruckT1, 20, 10)).Lights.EmissionStrengthPropertyId);
    }
}
