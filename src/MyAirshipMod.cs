/*
 * Hooks this mod into the game by registering prototypes, installing Harmony patches and, once the
 * game is initialized, passing the UI context and save manager to AirshipHQManager. Three patches
 * are defined here. One silences the unreachable-terrain notification while AirshipHQManager
 * reports a recently alive airship. One makes trucks that AirshipHQManager.IsAirship accepts skip
 * no-movement monitoring. One strips the emission property id from vehicle light controllers whose
 * meshes lack it. Each patch turns an internal failure into a log line or into running the
 * original method.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Unity.Ui;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using UnityEngine;

namespace MyAirshipMod {
    public sealed class MyAirshipMod : IMod, IDisposable {
        public string Name => "MyAirshipMod";
        public int Version => 1;
        public ModManifest Manifest { get; }
        public Mafi.Core.Mods.ModJsonConfig JsonConfig { get; }
        public bool IsUiOnly => false;
        public Option<IConfig> ModConfig => Option.None;

        private Harmony m_harmony;

        public MyAirshipMod(ModManifest manifest) {
            Manifest = manifest;
            JsonConfig = new Mafi.Core.Mods.ModJsonConfig(this);
            // One Harmony instance, identified by the mod name, owns every patch applied here, so
            // Dispose can remove exactly these.
            m_harmony = new Harmony("MyAirshipMod");
            ModTranslation.Initialize(Manifest.RootDirectoryPath);
        }

        public void RegisterPrototypes(ProtoRegistrator registrator) {
            ModTranslation.Initialize(Manifest.RootDirectoryPath);
            // PatchAll applies the attribute-driven patches such as VehicleLightsPatch. The
            // TryApply patches that follow are applied by hand and log and return when their
            // target is missing, so registration still continues.
            m_harmony.PatchAll();
            AirshipInspectorRedirect.Apply(m_harmony);
            AirshipFreezePatch.Apply(m_harmony);
            HelipadPortPatch.Apply(m_harmony);

            VehicleIdlePatch.TryApply(m_harmony);
            AirshipTerrainPatch.TryApply(m_harmony);
            UnreachableWarningPatch.TryApply(m_harmony);

            var data = new AirshipData();
            data.RegisterData(registrator);
        }

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) { }

        public void EarlyInit(DependencyResolver resolver) {
            ModTranslation.Initialize(Manifest.RootDirectoryPath);
        }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded) {
            // Each resolve sits in its own try, so a missing UI context does not stop the save
            // hook from being wired. Failures are swallowed silently.
            try {
                var ctx = resolver.Resolve<UiContext>();
                AirshipInspectorRedirect.SetContext(ctx);
            } catch (Exception) { }
            try {
                var saveMgr = resolver.Resolve<ISaveManager>();
                var protosDb = resolver.Resolve<ProtosDb>();
                AirshipHQManager.SetSaveName(saveMgr.GameName, protosDb);
                // SaveNow runs at the start of every save, after the save name and ProtosDb have
                // been handed over.
                saveMgr.OnSaveStart += AirshipHQManager.SaveNow;
            } catch (Exception) { }
        }

        public void MigrateJsonConfig(VersionSlim previousVersion, Dict<string, object> oldConfig) { }

        public void Dispose() {
            // Unpatching by this instance's Id removes only this mod's patches. The
            // null-conditional covers a missing instance.
            m_harmony?.UnpatchAll(m_harmony.Id);
        }
    }

    /// <summary>
    /// Suppresses the unreachable-entity notification by reaching private members through
    /// reflection, since the target type is nested and non-public.
    /// </summary>
    internal static class UnreachableWarningPatch {
        private const string TypeName = "Mafi.Core.Terrain.Designation.UnreachableTerrainDesignationsManager+UnreachableEntityData";
        private static FieldInfo s_entityField;
        private static FieldInfo s_notificatorField;
        private static bool s_ready;

        public static void TryApply(Harmony harmony) {
            try {
                var tEntityData = AccessTools.TypeByName(TypeName);
                if (tEntityData == null) { Log.Warning("[MyAirshipMod] unreachable-warning: type not found, skipping"); return; }
                var mUpdateNotification = AccessTools.Method(tEntityData, "updateNotification");
                s_entityField = AccessTools.Field(tEntityData, "Entity");
                s_notificatorField = AccessTools.Field(tEntityData, "m_notificator");
                // All three members must resolve. Otherwise nothing is patched and s_ready stays
                // false.
                if (mUpdateNotification == null || s_entityField == null || s_notificatorField == null) {
                    Log.Warning("[MyAirshipMod] unreachable-warning: member not found, skipping"); return;
                }
                harmony.Patch(mUpdateNotification,
                    prefix: new HarmonyMethod(typeof(UnreachableWarningPatch).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                // Set only after Patch succeeds; Prefix checks it before touching the cached
                // FieldInfos.
                s_ready = true;
                Log.Info("[MyAirshipMod] unreachable-warning suppression applied");
            } catch (Exception ex) {
                Log.Warning("[MyAirshipMod] unreachable-warning patch failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false skips the game's updateNotification, and returning true lets it run. Any
        /// exception falls back to running the original.
        /// </summary>
        private static bool Prefix(object __instance) {
            try {
                if (!s_ready) return true;
                if (!AirshipHQManager.HasAirshipAliveRecently()) return true;

                var entity = s_entityField.GetValue(__instance);
                // Only static entities, meaning buildings, are candidates for suppression.
                if (!(entity is IStaticEntity)) return true;

                var building = entity as IEntityWithAllowedTruckGroups;
                if (building != null) {
                    var ag = AirshipData.s_airshipGroup;
                    if (ag != null) {
                        var groups = building.AllowedTruckGroups;
                        // A building whose non-empty allowed groups exclude the airship group
                        // keeps its normal warning. For example, groups {A} leads to the original
                        // running, while an empty set or a set holding the airship group leads to
                        // suppression.
                        if (groups != null && groups.Count > 0 && !groups.Contains(ag)) return true;
                    }
                }

                // NotifyIff with false clears the notification for this entity. The notificator is
                // then written back into the field so the instance holds the updated value.
                var n = (Mafi.Core.Notifications.EntityNotificator)s_notificatorField.GetValue(__instance);
                n.NotifyIff(false, (IEntity)entity);
                s_notificatorField.SetValue(__instance, n);
                return false;
            } catch {
                return true;
            }
        }
    }

    /// <summary>
    /// Makes airship trucks exempt from the game's no-movement monitoring.
    /// </summary>
    internal static class VehicleIdlePatch {
        public static void TryApply(Harmony harmony) {
            try {
                var method = AccessTools.Method(typeof(Vehicle), "SkipNoMovementMonitoring");
                if (method == null) {
                    Log.Warning("[MyAirshipMod] Vehicle.SkipNoMovementMonitoring method not found, skipping");
                    return;
                }
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(VehicleIdlePatch).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                Log.Info("[MyAirshipMod] Vehicle idle monitoring patch applied");
            } catch (Exception ex) {
                Log.Error("[MyAirshipMod] Vehicle idle monitoring patch failed: " + ex.Message);
            }
        }

        private static bool Prefix(Vehicle __instance, ref bool __result) {
            try {
                if (__instance is Truck truck) {
                    if (AirshipHQManager.IsAirship(truck)) {
                        // Forcing the result to true and skipping the original tells the caller to
                        // skip monitoring for this vehicle. Any other vehicle, or an exception,
                        // runs the original.
                        __result = true;
                        return false;
                    }
                }
            } catch { }
            return true;
        }
    }

    [HarmonyPatch]
    internal static class VehicleLightsPatch {
        [HarmonyPrepare]
        public static bool Prepare() => true;

        [HarmonyTargetMethod]
        public static MethodBase TargetMethod() {
            var type = System.Type.GetType("Mafi.Unity.Vehicles.VehicleLightsController, Mafi.Unity");
            if (type == null) return null;
            foreach (var ctor in type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                var pars = ctor.GetParameters();
                bool hasGo = false, hasNullableInt = false;
                foreach (var p in pars) {
                    if (p.ParameterType == typeof(UnityEngine.GameObject)) hasGo = true;
                    if (p.ParameterType == typeof(int?)) hasNullableInt = true;
                }
                if (hasGo && hasNullableInt) { return ctor; }
            }
            return null;
        }

        [HarmonyPrefix]
        public static void Prefix(UnityEngine.GameObject go, ref int? emissionStrengthPropertyId) {
            if (go == null || emissionStrengthPropertyId == null) return;
            var renderers = go.GetComponentsInChildren<MeshRenderer>(true);
            bool hasEmission = false;
            foreach (var r in renderers) {
                if (r.sharedMaterial != null && r.sharedMaterial.HasProperty(emissionStrengthPropertyId.Value)) {
                    hasEmission = true; break;
                }
            }
            if (!hasEmission) {
                emissionStrengthPropertyId = null;
            }
        }
    }
}
