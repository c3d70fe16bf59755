using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Unity.Entities;
using UnityEngine;

namespace MyAirshipMod
{
    /// <summary>
    /// 监听 Entity Mb 的初始化，用于注册直升机停机坪
    /// </summary>
    [HarmonyPatch(typeof(EntityMb), "Initialize")]
    internal static class HelipadEntityPatch
    {
        /// <summary>
        /// EntityMb.Initialize 后注册直升机停机坪。
        /// </summary>
        private static void Postfix(EntityMb __instance)
        {
            try
            {
                if (__instance == null) return;
                
                IEntity entity = __instance.Entity;
                if (entity == null || entity.Prototype == null) return;
                if (entity.Prototype.Id != AirshipData.HelipadId) return;
                if (!(entity is IStaticEntity)) return;

                Tile2f position;
                try
                {
                    PropertyInfo posProp = entity.GetType().GetProperty("Position2f");
                    if (posProp != null)
                    {
                        position = (Tile2f)posProp.GetValue(entity);
                    }
                    else
                    {
                        position = new Tile2f(Fix32.FromInt(0), Fix32.FromInt(0));
                    }
                }
                catch
                {
                    position = new Tile2f(Fix32.FromInt(0), Fix32.FromInt(0));
                }

                AirshipHQManager.RegisterHQ(entity.Id.Value, position);
            }
            catch (Exception ex)
            {
                Mafi.Log.Error("[MyAirshipMod] HelipadEntityPatch.Postfix exception: " + ex.Message);
            }
        }
    }
}
