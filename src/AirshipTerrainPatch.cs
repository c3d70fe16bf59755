using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Entities.Dynamic;

namespace MyAirshipMod
{
    /// <summary>
    /// Harmony patch that prevents DynamicGroundEntity from disrupting terrain when Airship passes over.
    /// </summary>
    internal static class AirshipTerrainPatch
    {
        public static void TryApply(HarmonyLib.Harmony harmony)
        {
            try
            {
                var method = AccessTools.Method(typeof(DynamicGroundEntity), "disruptSurfaceAt");
                if (method != null)
                {
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(AirshipTerrainPatch).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)));
                    Mafi.Log.Info("[MyAirshipMod] Terrain disrupt patch applied");
                }
                else
                {
                    Mafi.Log.Warning("[MyAirshipMod] DynamicGroundEntity.disruptSurfaceAt method not found, skipping terrain patch");
                }
            }
            catch (Exception ex)
            {
                Mafi.Log.Error("[MyAirshipMod] Terrain disrupt patch failed: " + ex.Message);
            }
        }
        
        private static bool Prefix(DynamicGroundEntity __instance)
        {
            try
            {
                var truck = __instance as Mafi.Core.Vehicles.Trucks.Truck;
                if (truck != null)
                {
                    // Check if this is our airship
                    if (AirshipHQManager.IsAirship(truck))
                    {
                        return false; // Skip terrain disruption for Airship
                    }
                }
            }
            catch { }
            
            return true; // Run original method
        }
    }
}
