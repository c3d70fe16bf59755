/*
 * Tests loading the mod. Translations follow the UI culture, fall back to English where no file
 * exists, and undo JSON escapes. The two airship prototypes and the helipad are registered with
 * their groups, tanks, depots and research. Every Harmony patch target is owned by the mod while a
 * game runs and freed on Dispose. The inspectors manager is given the other mods, and the two
 * priority providers survive a blob round trip. Translations are cached in static fields of
 * ModTranslation, so tests that switch culture clear them by reflection before and after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Base.Ids;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Ports;
using Mafi.Core.Products;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Serialization;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Dynamic;
using Mafi.Unity.Ui;
using Mafi.Unity.Vehicles;
using MyAirshipMod;
using Xunit;
using static Helpers;

public class ModTests
{
    private static string Translated(string cultureName, string english)
    {
        // The culture is restored in finally, so a failing assertion cannot leave later tests in
        // another language.
        CultureInfo before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(cultureName);
            // Clearing the cache makes the new game load translations for the culture just set.
            ResetTranslations();
            using Game game = NewGame();
            // Joins with "|" the airship prototype's translated name and the text
            // ModTranslation.Str gives for the English string.
            return game.ProtosDb.GetOrThrow<TruckProto>(T1).Strings.Name.TranslatedString + "|" + ModTranslation.Str("x", english).TranslatedString;
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
            ResetTranslations();
        }
    }

    /// <summary>Lets the next game load its translations afresh.</summary>
    private static void ResetTranslations()
    {
        // Sets the private static s_initialized flag back to false and empties the static
        // s_translations dictionary, both found by name.
        typeof(ModTranslation).GetField("s_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        ((Dictionary<string, string>)typeof(ModTranslation).GetField("s_translations", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
    }

    [Fact]
    public void J1_LoadsTheModWithTheTranslationsOfTheGameLanguage()
    {
        Assert.Equal("飞艇|飞艇停机坪", Translated("zh-CN", "Airship Helipad"));
        Assert.True(File.Exists(Path.Combine(Game.ModRoot, "translations", "zh.json")));
        using Game game = NewGame();
        Assert.Equal(("MyAirshipMod", 1), (game.Mod.Name, game.Mod.Version));
    }

    [Fact]
    public void J1_LanguageWithoutAFileOfItsOwnGivesTheEnglishText()
    {
        // fr-FR has no file of its own, so both strings stay the English texts.
        Assert.Equal("Airship|Airship Helipad", Translated("fr-FR", "Airship Helipad"));
    }

    [Fact]
    public void J1_AnEscapedBackslashInATranslationStaysABackslash()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "translations"));
        // The JSON holds escaped backslashes before "n" and "t", escaped quotes and a real \t
        // escape; after parsing, each backslash pair must become one backslash, not start a
        // newline or tab, while the \t becomes a tab.
        File.WriteAllText(Path.Combine(root, "translations", "en.json"), "{ \"Parked\": \"C:\\\\new\\\\tmp \\\"x\\\"\\tdone\" }");
        ResetTranslations();
        ModTranslation.Initialize(root);
        string parked = ModTranslation.Get("Parked");
        // Reset before the assertion, so a failure does not leave these temporary translations
        // loaded.
        ResetTranslations();
        Assert.Equal("C:\\new\\tmp \"x\"\tdone", parked);
    }

    [Fact]
    public void J2_RegistersTheAirshipsAndTheHelipad()
    {
        using Game game = NewGame();
        var research = game.ProtosDb.GetOrThrow<ResearchNodeProto>(Research.VehicleAndMining);
        // Each airship model is paired with its fuel: T1 burns diesel, HFF hydrogen.
        foreach (var (id, fuel) in new[] { (T1, Products.Diesel), (HFF, Products.Hydrogen) })
        {
            TruckProto proto = game.ProtosDb.GetOrThrow<TruckProto>(id);
            Assert.Equal("AirshipGroup", proto.VehicleGroup.Id.Value);
            // Both carry up to 2000, with 500-unit tanks, and their single attachment takes iron
            // plates but not diesel.
            Assert.Equal(2000, proto.Capacity.Value);
            Assert.Equal((fuel.Value, 500), (proto.FuelTank.Product.Id.Value, proto.FuelTank.Capacity.Value));
            Assert.True(proto.Attachments.Single().CanCarry(game.Product(Products.IronPlate)));
            Assert.False(proto.Attachments.Single().CanCarry(game.Product(Products.Diesel)));
            // Each model must be buildable at all three depot tiers.
            foreach (var depot in new[] { Buildings.VehiclesDepot, Buildings.VehiclesDepotT2, Buildings.VehiclesDepotT3 })
            {
                Assert.Contains(proto, game.ProtosDb.GetOrThrow<VehicleDepotProto>(depot).BuildableEntities);
            }
            Assert.Contains(proto, research.UnlockedProtos);
        }
        StorageProto helipad = game.ProtosDb.GetOrThrow<StorageProto>(Helipad);
        // Ports in layout order are A then B, the letters other tests deliver through.
        Assert.Equal("AB", string.Concat(helipad.Layout.Ports.Select(p => p.Name)));
        Assert.Equal("Assets/FGWY_FF/FGWY_ZXZ.prefab", helipad.PrefabPath);
        Assert.Contains(helipad, research.UnlockedProtos);
    }

    [Fact]
    public void J3_AppliesEveryPatchAndDisposeRemovesThem()
    {
        var lines = new List<string>();
        Action<string> log = lines.Add;
        Log.MessageLogged += log;
        Game game;
        // Only log lines written while the game is created are collected, and the handler is
        // removed even if creation throws.
        try { game = NewGame(); } finally { Log.MessageLogged -= log; }
        // A nested type looked up by name, because its updateNotification is one of the targets.
        Type unreachable = AccessTools.TypeByName("Mafi.Core.Terrain.Designation.UnreachableTerrainDesignationsManager+UnreachableEntityData");
        MethodBase[] targets =
        {
            AccessTools.Method(typeof(DynamicGroundEntityMb), "RenderUpdateAfterSync"), AccessTools.Method(typeof(DynamicGroundEntity), "disruptSurfaceAt"),
            AccessTools.Method(typeof(EntityMb), "Initialize"), typeof(InspectorsManager).GetConstructors()[0], AccessTools.Method(typeof(InspectorsManager), "TryActivateFor"),
            typeof(VehicleLightsController).GetConstructors()[0], AccessTools.PropertyGetter(typeof(Vehicle), "CanBeAssigned"),
            AccessTools.Method(typeof(Vehicle), "SkipNoMovementMonitoring"), AccessTools.Method(typeof(Truck), "IsAvailableToBalanceCargo"),
            AccessTools.Method(unreachable, "updateNotification"), AccessTools.Method(typeof(StorageBase), "ReceiveAsMuchAsFromPort"),
            AccessTools.Method(typeof(StorageBase), "CouldReceiveAnyProduct"), AccessTools.Method(typeof(StoragePortProductResolver), "ResolvePortProducts"),
        };
        // Each target must list the mod among its Harmony owners.
        Assert.All(targets, t => Assert.Contains("MyAirshipMod", Owners(t)));
        // Exactly three log lines mention "applied", and none reports a target not found or a
        // failure.
        Assert.Equal(3, lines.Count(l => l.Contains("applied")));
        Assert.DoesNotContain(lines, l => l.Contains("not found") || l.Contains("failed"));

        game.Dispose();
        // After Dispose no target keeps a patch owned by the mod.
        Assert.All(targets, t => Assert.DoesNotContain("MyAirshipMod", Owners(t)));
    }

    /// <summary>
    /// GetPatchInfo gives null for a method that was never patched, which counts here as no owners.
    /// </summary>
    private static IEnumerable<string> Owners(MethodBase method) => Harmony.GetPatchInfo(method)?.Owners ?? (IEnumerable<string>)new string[0];

    [Fact]
    public void J18_InspectorsManagerIsGivenEveryModButThisOne()
    {
        using Game game = NewGame();
        // Only the base mod is passed on; this mod leaves itself out.
        Assert.Equal(new[] { "BaseMod" }, game.Inspectors.Mods.Select(m => m.Name));
    }

    [Fact]
    public void J20_PriorityProvidersAreSavedAndLoaded()
    {
        var stream = new MemoryStream();
        var writer = new BlobWriter(stream);
        // Both shared instances go into one stream and are read back in the same order from the
        // start.
        writer.WriteGeneric(AirshipHqFuelPriorityProvider.Shared);
        writer.WriteGeneric(AirshipHqOutputPriorityProvider.Shared);
        stream.Position = 0;
        var reader = new BlobReader(stream);
        Assert.IsType<AirshipHqFuelPriorityProvider>(reader.ReadGeneric<AirshipHqFuelPriorityProvider>());
        var output = reader.ReadGeneric<AirshipHqOutputPriorityProvider>();
        // The read output provider still gives (16, 14, null), even for a null buffer.
        Assert.Equal(new BufferStrategy(16, 14, null), output.GetOutputPriority(null));
    }
}
