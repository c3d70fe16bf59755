using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Base.Ids;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using MyAirshipMod;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>What the tests share: one game at a time, in English, saving under a temporary folder.</summary>
internal static class Helpers
{
    public static readonly Proto.ID T1 = new Proto.ID("AirshipT1");
    public static readonly Proto.ID HFF = new Proto.ID("AirshipHFF");
    public static readonly Proto.ID Helipad = new Proto.ID("AirshipHelipad");
    public static readonly Proto.ID Unit = Buildings.StorageUnit;

    [ModuleInitializer]
    internal static void Init()
    {
        // On Linux, .NET takes ApplicationData from XDG_CONFIG_HOME, so saves and mod files land
        // under the temporary folder.
        string dir = Path.Combine(Path.GetTempPath(), "MyAirshipMod.Tests");
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        // Tests compare English texts, so the UI culture is fixed to en-US.
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
    }

    /// <summary>
    /// Each game gets its own save name, so no state is shared through files.
    /// </summary>
    public static Game NewGame() => new Game("test-" + Guid.NewGuid().ToString("N"));

    public static bool IsParked(Truck truck) => AirshipHQManager.IsAirshipParked(truck.Id.Value);

    /// <summary>Ticks until the idle airship has been sent to a helipad, has arrived and is parked there.</summary>
    public static void Park(Game game, Truck airship) => Assert.True(game.TickUntil(() => IsParked(airship) && !airship.HasJobs, 3000), "airship not parked");

    public static float DistanceInTiles(Truck truck, Storage building)
    {
        float dx = truck.Position2f.X.ToFloat() - building.Position2f.X.ToFloat(), dy = truck.Position2f.Y.ToFloat() - building.Position2f.Y.ToFloat();
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Every text the element and its children show, in order.</summary>
    public static string[] Texts(VisualElement e) => (e is Label l ? new[] { l.text } : new string[0]).Concat(e.Children().SelectMany(Texts)).ToArray();
}
