/*
 * Harmony patches that make airship vehicles look like flying craft and keep them from disturbing
 * terrain. After the game's render sync for each dynamic ground entity, the postfix checks by
 * reflection whether the entity's prototype Id matches one of the two airship Ids, and caches that
 * answer per prototype. For airships it rewrites the private current and future positions and
 * rotations. The model then sits at flight height, or at hover height near a registered helipad,
 * and faces its horizontal travel direction. Helipad positions are kept in a locked list fed by
 * the Register/Unregister/Clear methods, and propeller spin state is kept per vehicle id. A
 * separate prefix skips the game's surface disruption for airship entities.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities.Dynamic;
using Mafi.Unity;
using Mafi.Unity.Entities.Dynamic;
using UnityEngine;

namespace MyAirshipMod
{
    /// <summary>
    /// Postfix runs after DynamicGroundEntityMb.RenderUpdateAfterSync, so it edits the private
    /// position and rotation fields after that method has finished for the frame.
    /// </summary>
    [HarmonyPatch(typeof(DynamicGroundEntityMb), "RenderUpdateAfterSync")]
    internal static class FlightPatch
    {
        /// <summary>
        /// Reflection handles resolved once when the class is initialised, then read and written by
        /// Postfix on every call.
        /// </summary>
        private static readonly FieldInfo s_futurePosField = typeof(DynamicGroundEntityMb)
            .GetField("m_futurePosition", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo s_currentPosField = typeof(DynamicGroundEntityMb)
            .GetField("m_currentPosition", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo s_futureRotField = typeof(DynamicGroundEntityMb)
            .GetField("m_futureRotation", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo s_currentRotField = typeof(DynamicGroundEntityMb)
            .GetField("m_currentRotation", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Holds the DynamicGroundEntity behind this view object; IsAirship and GetVehicleId both
        /// read it.
        /// </summary>
        private static readonly FieldInfo s_groundEntityField = typeof(DynamicGroundEntityMb)
            .GetField("m_groundEntity", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Airship prototype Ids as strings, compared against the ToString of a prototype's Id
        /// member.
        /// </summary>
        private static readonly string s_airshipT1Id = AirshipData.AirshipT1Id.Value;
        private static readonly string s_airshipHFFId = AirshipData.AirshipHFFId.Value;
        /// <summary>
        /// Maps each prototype object, by reference, to whether it is an airship, so the reflective
        /// Id walk runs once per prototype; ConditionalWeakTable does not keep the prototypes
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, CacheEntry> s_protoCache = new ConditionalWeakTable<object, CacheEntry>();

        /// <summary>
        /// A class rather than a bare bool because ConditionalWeakTable values must be reference
        /// types.
        /// </summary>
        private sealed class CacheEntry { public bool Value; }

        // 飞艇状态跟踪（用于螺旋桨动画）
        private sealed class AirshipState
        {
            public Transform PropellerL;  // 左侧螺旋桨桨叶
            public Transform PropellerR;  // 右侧螺旋桨桨叶
            public float PropellerAngle;  // 当前螺旋桨旋转角度
            public GameObject Model;      // 查找螺旋桨时的模型（重建后需重新查找）
        }
        
        // 使用 vehicleId 作为键，因为 Mb 在飞行过程中可能会被重建
        private static readonly Dictionary<int, AirshipState> s_airshipStates = new Dictionary<int, AirshipState>();
        
        // 全局直升机停机坪位置缓存
        private static readonly List<Vector2> s_helipadPositions = new List<Vector2>();
        /// <summary>
        /// Guards s_helipadPositions; every reader and writer takes it, and IsNearHelipad copies
        /// the list inside the lock so its distance loop runs without holding it.
        /// </summary>
        private static readonly object s_helipadLock = new object();
        
        /// <summary>
        /// The Vector2 holds world X in x and world Z in y (see IsNearHelipad); duplicate
        /// registrations are kept as separate entries.
        /// </summary>
        internal static void RegisterHelipad(Vector2 position)
        {
            lock (s_helipadLock)
            {
                s_helipadPositions.Add(position);
            }
        }
        
        /// <summary>
        /// List.Remove deletes only the first equal entry, so a position registered twice needs two
        /// calls before it stops counting.
        /// </summary>
        internal static void UnregisterHelipad(Vector2 position)
        {
            lock (s_helipadLock)
            {
                s_helipadPositions.Remove(position);
            }
        }
        
        /// <summary>
        /// Empties the list, so no point is near a helipad until positions are registered again.
        /// </summary>
        internal static void ClearHelipads()
        {
            lock (s_helipadLock)
            {
                s_helipadPositions.Clear();
            }
        }

        // Per-frame visual post-processing AFTER game sync: keeps the airship at
        // flight height and orients it along its travel direction.
        private static void Postfix(DynamicGroundEntityMb __instance)
        {
            // Every exception is logged and swallowed, so a failure here does not propagate out of
            // the game's render update.
            try
            {
                // Non-airship entities return untouched; IsAirship answers from its per-prototype
                // cache after the first lookup.
                if (!IsAirship(__instance)) return;

                // Both values are unboxed copies, so edits take effect only through the SetValue
                // calls below.
                Vector3 current = (Vector3)s_currentPosField.GetValue(__instance);
                Vector3 future = (Vector3)s_futurePosField.GetValue(__instance);

                // 检查飞艇是否接近任何直升机停机坪
                float airshipY = AirshipData.FLIGHT_HEIGHT; // 默认高度
                
                // 如果飞艇接近任何直升机停机坪，降低到地面高度
                if (IsNearHelipad(future))
                {
                    // The target height drops when the destination point lies within 10 units
                    // horizontally of a helipad.
                    airshipY = AirshipData.HOVER_HEIGHT; // 靠近停机坪时降低
                }
                
                // 如果飞艇接近任何直升机停机坪，强制降低到停机坪高度
                if (IsNearHelipad(current))
                {
                    // Near a helipad the current height is set to the target unconditionally, so
                    // it can move down as well as up; elsewhere it is only raised when below the
                    // target and never lowered.
                    current.y = airshipY;
                    s_currentPosField.SetValue(__instance, current);
                }
                else if (current.y < airshipY)
                {
                    current.y = airshipY;
                    s_currentPosField.SetValue(__instance, current);
                }

                // The future height is pinned to the target every frame; the comparison only
                // avoids a redundant reflective write.
                if (future.y != airshipY)
                {
                    future.y = airshipY;
                    s_futurePosField.SetValue(__instance, future);
                }

                // Orientation follows travel direction on the horizontal plane.
                Vector3 horiz = future - current;
                // Dropping the vertical difference makes the model only yaw, never pitch toward a
                // height change.
                horiz.y = 0f;
                // Under 0.1 units of horizontal gap the previous rotation is kept; e.g. a gap of
                // (0.05, 0, 0.05) has magnitude about 0.07, so the heading does not change from
                // tiny jitter or a zero vector.
                Quaternion rotation = (Quaternion)s_currentRotField.GetValue(__instance);
                if (horiz.magnitude > 0.1f)
                {
                    rotation = Quaternion.LookRotation(horiz, Vector3.up);
                }

                // The same rotation goes into both fields, so no rotation difference remains
                // between current and future.
                s_futureRotField.SetValue(__instance, rotation);
                s_currentRotField.SetValue(__instance, rotation);

                // 更新螺旋桨动画（根据速度调整旋转速度）
                UpdatePropellers(__instance, horiz.magnitude);
            }
            catch (Exception ex)
            {
                Mafi.Log.Error("[MyAirshipMod] FlightPatch.Postfix exception: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// This is a horizontal-only test: the helipad's y is compared with world z, and the height
        /// is ignored. The comparison is strict, so a point exactly on the 10-unit radius is not
        /// near. For example, with a helipad at (0,0) and a position at (6, y, 8), distSq is 100,
        /// which is not below 100, so the result is false.
        /// </summary>
        private static bool IsNearHelipad(Vector3 position)
        {
            try
            {
                float radius = 10f; // 检测半径
                float radiusSq = radius * radius;
                
                // 使用缓存的直升机停机坪位置
                Vector2[] positions;
                lock (s_helipadLock)
                {
                    // The snapshot lets Register/Unregister run while this loop iterates.
                    positions = s_helipadPositions.ToArray();
                }
                foreach (var helipadPos in positions)
                {
                    float dx = helipadPos.x - position.x;
                    float dz = helipadPos.y - position.z;
                    float distSq = dx * dx + dz * dz;
                    if (distSq < radiusSq)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Mafi.Log.Error("[MyAirshipMod] IsNearHelipad exception: " + ex.Message);
            }
            // Also reached when no helipads are registered, when none is in range, or after a
            // logged exception.
            return false;
        }
        
        /// <summary>
        /// 更新螺旋桨动画，根据飞艇速度调整旋转速度。
        /// 使用 vehicleId 作为状态键，确保飞艇重启任务后螺旋桨状态正确。
        /// </summary>
        private static void UpdatePropellers(DynamicGroundEntityMb mb, float speed)
        {
            // Parked airships return before any state is created or advanced, so PropellerAngle
            // stays where it was.
            try
            {
                // 使用车辆ID作为键
                int vehicleId = GetVehicleId(mb);
                
                // 如果飞艇已停靠，停止螺旋桨
                if (AirshipHQManager.IsAirshipParked(vehicleId))
                {
                    // StopPropellers zeroes the blade rotations but keeps PropellerAngle, so when
                    // flight resumes the blades jump back to the stored angle and continue from
                    // there.
                    StopPropellers(vehicleId);
                    return;
                }
                
                // 获取或创建飞艇状态
                AirshipState state;
                // Entries are created on the first moving frame of each vehicle id; nothing in
                // this file removes them.
                if (!s_airshipStates.TryGetValue(vehicleId, out state))
                {
                    state = new AirshipState();
                    s_airshipStates[vehicleId] = state;
                }

                GameObject airship = mb.gameObject;
                
                // 初始化：查找螺旋桨桨叶
                if (state.Model != airship)
                {
                    // Comparing with the current GameObject repeats the recursive search whenever
                    // the view object is rebuilt; a blade that is not found stays null and that
                    // side is skipped below.
                    state.Model = airship;
                    state.PropellerL = FindChild(airship.transform, "Propeller_1B_L");
                    state.PropellerR = FindChild(airship.transform, "Propeller_1B_R");
                }

                // 根据速度调整旋转速度
                float baseSpeed = Mathf.Max(1000f, speed * 2000f); // 最小速度1000度/秒
                // Speed is the horizontal gap between the current and future positions, not a
                // per-second rate. For example, a speed of 0.8 gives max(1000, 1600) = 1600
                // degrees per second, and at deltaTime 0.0167 this adds about 26.7 degrees.
                float rotationDelta = baseSpeed * Time.deltaTime;
                // The angle is accumulated without wrapping; Quaternion.Euler accepts angles
                // beyond 360.
                state.PropellerAngle += rotationDelta;

                // 旋转螺旋桨（绕Z轴旋转，叶片垂直于桨毂轴）
                if (state.PropellerL != null)
                {
                    state.PropellerL.localRotation = Quaternion.Euler(0f, 0f, state.PropellerAngle);
                }
                if (state.PropellerR != null)
                {
                    // The negated angle makes the right blade spin opposite to the left.
                    state.PropellerR.localRotation = Quaternion.Euler(0f, 0f, -state.PropellerAngle);
                }
            }
            catch (Exception ex)
            {
                Mafi.Log.Error("[MyAirshipMod] UpdatePropellers exception: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 停止螺旋桨旋转。
        /// </summary>
        private static void StopPropellers(int vehicleId)
        {
            try
            {
                AirshipState state;
                // Does nothing if the vehicle has no state yet, for example when it was parked
                // before its first moving frame.
                if (s_airshipStates.TryGetValue(vehicleId, out state))
                {
                    if (state.PropellerL != null)
                    {
                        state.PropellerL.localRotation = Quaternion.Euler(0f, 0f, 0f);
                    }
                    if (state.PropellerR != null)
                    {
                        state.PropellerR.localRotation = Quaternion.Euler(0f, 0f, 0f);
                    }
                }
            }
            catch (Exception ex)
            {
                Mafi.Log.Error("[MyAirshipMod] StopPropellers exception: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 递归查找子对象。
        /// </summary>
        private static Transform FindChild(Transform parent, string name)
        {
            // Depth-first, pre-order search: each direct child is checked before descending into
            // it, and the first match wins. With duplicate names, the earliest in hierarchy order
            // is returned; null is returned if nothing matches.
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child;
                }
                Transform found = FindChild(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Prefers the entity's Id, unwrapped from EntityId to its int Value. If the field,
        /// property or cast fails, it falls back to the Unity instance id of this view object,
        /// which differs for each rebuilt view.
        /// </summary>
        private static int GetVehicleId(DynamicGroundEntityMb mb)
        {
            try
            {
                // m_groundEntity 是 DynamicGroundEntity，它有 Id 属性
                object groundEntity = s_groundEntityField.GetValue(mb);
                if (groundEntity != null)
                {
                    PropertyInfo idProp = groundEntity.GetType().GetProperty("Id");
                    if (idProp != null)
                    {
                        object id = idProp.GetValue(groundEntity);
                        if (id != null) return ((Mafi.Core.Entities.EntityId)id).Value;
                    }
                }
            }
            catch { }
            return mb.GetInstanceID();
        }

        private static bool IsAirship(DynamicGroundEntityMb mb)
        {
            try
            {
                // If reflection did not find the field, no entity is treated as an airship.
                if (s_groundEntityField == null) return false;
                object groundEntity = s_groundEntityField.GetValue(mb);
                if (groundEntity == null) return false;

                object proto = GetProto(groundEntity);
                if (proto == null) return false;

                CacheEntry entry;
                // The first sighting of a prototype computes and stores the answer; the
                // TryGetValue check before Add keeps Add from meeting an existing key.
                if (!s_protoCache.TryGetValue(proto, out entry))
                {
                    entry = new CacheEntry();
                    entry.Value = IsAirshipProto(proto);
                    s_protoCache.Add(proto, entry);
                }
                return entry.Value;
            }
            catch (Exception ex)
            {
                Mafi.Log.Error("[MyAirshipMod] IsAirship exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, checking a public instance
        /// property and then a field named Prototype. Because GetProperty also sees inherited
        /// public members, the first level usually answers. An AmbiguousMatchException, from
        /// several same-named members, moves on to the base type; null is returned if no level has
        /// the member.
        /// </summary>
        private static object GetProto(object entity)
        {
            for (Type t = entity.GetType(); t != null; t = t.BaseType)
            {
                try
                {
                    PropertyInfo propInfo = t.GetProperty("Prototype",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (propInfo != null)
                    {
                        return propInfo.GetValue(entity);
                    }
                    FieldInfo fieldInfo = t.GetField("Prototype",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (fieldInfo != null)
                    {
                        return fieldInfo.GetValue(entity);
                    }
                }
                catch (AmbiguousMatchException) { continue; }
            }
            return null;
        }

        /// <summary>
        /// Walks the type chain in the same way for a member named Id. The first level that has one
        /// decides the result, and a null Id returns false instead of trying base types. The value
        /// is compared through ToString with the two airship Id strings.
        /// </summary>
        private static bool IsAirshipProto(object proto)
        {
            try
            {
                for (Type t = proto.GetType(); t != null; t = t.BaseType)
                {
                    try
                    {
                        PropertyInfo propInfo = t.GetProperty("Id",
                            BindingFlags.Public | BindingFlags.Instance);
                        if (propInfo != null)
                        {
                            object id = propInfo.GetValue(proto);
                            if (id != null)
                            {
                                string idStr = id.ToString();
                                return idStr == s_airshipT1Id || idStr == s_airshipHFFId;
                            }
                            return false;
                        }

                        FieldInfo fieldInfo = t.GetField("Id",
                            BindingFlags.Public | BindingFlags.Instance);
                        if (fieldInfo != null)
                        {
                            object id = fieldInfo.GetValue(proto);
                            if (id != null)
                            {
                                string idStr = id.ToString();
                                return idStr == s_airshipT1Id || idStr == s_airshipHFFId;
                            }
                            return false;
                        }
                    }
                    catch (AmbiguousMatchException) { continue; }
                }
                return false;
            }
            catch (Exception ex)
            {
                Mafi.Log.Error("[MyAirshipMod] IsAirshipProto exception: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Harmony patch that prevents DynamicGroundEntity from disrupting terrain when Airship passes over.
    /// </summary>
    [HarmonyPatch(typeof(Mafi.Core.Entities.Dynamic.DynamicGroundEntity), "disruptSurfaceAt")]
    internal static class TerrainDisruptPatch
    {
        private static readonly string s_airshipT1Id = AirshipData.AirshipT1Id.Value;
        private static readonly string s_airshipHFFId = AirshipData.AirshipHFFId.Value;
        
        /// <summary>
        /// Returning false makes Harmony skip disruptSurfaceAt for airships. A null prototype, a
        /// non-matching Id, no Id member or an exception all return true, so the game's method
        /// runs. The reflective Id lookup is repeated on every call, with no cache.
        /// </summary>
        private static bool Prefix(Mafi.Core.Entities.Dynamic.DynamicGroundEntity __instance)
        {
            try
            {
                object proto = __instance.Prototype;
                if (proto == null) return true;
                
                // Same Id walk as IsAirshipProto: the first type level exposing an Id decides, and
                // AmbiguousMatchException moves up to the base type.
                for (Type t = proto.GetType(); t != null; t = t.BaseType)
                {
                    try
                    {
                        PropertyInfo propInfo = t.GetProperty("Id",
                            BindingFlags.Public | BindingFlags.Instance);
                        if (propInfo != null)
                        {
                            object id = propInfo.GetValue(proto);
                            if (id != null)
                            {
                                string idStr = id.ToString();
                                if (idStr == s_airshipT1Id || idStr == s_airshipHFFId)
                                {
                                    return false; // Skip terrain disruption for Airship
                                }
                            }
                            return true;
                        }
                        
                        FieldInfo fieldInfo = t.GetField("Id",
                            BindingFlags.Public | BindingFlags.Instance);
                        if (fieldInfo != null)
                        {
                            object id = fieldInfo.GetValue(proto);
                            if (id != null)
                            {
                                string idStr = id.ToString();
                                if (idStr == s_airshipT1Id || idStr == s_airshipHFFId)
                                {
                                    return false; // Skip terrain disruption for Airship
                                }
                            }
                            return true;
                        }
                    }
                    catch (AmbiguousMatchException) { continue; }
                }
            }
            catch (Exception)
            {
                // Ignore errors, fall back to original method
            }
            
            return true; // Run original method
        }
    }
}
