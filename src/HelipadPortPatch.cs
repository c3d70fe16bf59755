/*
 * Hooks three storage port methods so helipad storages are served by AirshipHQManager. Apply
 * patches them at runtime. The ReceiveAsMuchAs and CouldReceive implementations are found through
 * interface maps on Storage's base type. The Resolve method is found by scanning Storage's
 * assembly for a type named StoragePortProductResolver. Each prefix acts only when the owning
 * storage's prototype Id equals AirshipData.HelipadId, and then returns the manager's verdict on
 * whether the original runs; other storages, or any exception, let the original run.
 */
using System;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Collections.ImmutableCollections;
using HarmonyLib;

namespace MyAirshipMod
{
	internal static class HelipadPortPatch
	{
		/// <summary>
		/// Each Patch method catches its own errors, so one failed lookup does not stop the others
		/// from being applied.
		/// </summary>
		public static void Apply(Harmony harmony)
		{
			try
			{
				PatchReceiveAsMuchAs(harmony);
				PatchCouldReceive(harmony);
				PatchPortProductResolver(harmony);
			}
			catch (Exception ex)
			{
				Log.Error("[MyAirshipMod] HelipadPortPatch.Apply exception: " + ex.Message);
			}
		}

		private static void PatchReceiveAsMuchAs(Harmony harmony)
		{
			try
			{
				// Patching the base class's implementation covers Storage and any subclass that
				// inherits that method without overriding it.
				var baseType = typeof(Storage).BaseType;
				if (baseType != null)
				{
					var map = baseType.GetInterfaceMap(typeof(IEntityWithPorts));
					for (int i = 0; i < map.InterfaceMethods.Length; i++)
					{
						// Only the first interface method whose name contains ReceiveAsMuchAs is
						// patched.
						if (map.InterfaceMethods[i].Name.Contains("ReceiveAsMuchAs"))
						{
							var targetMethod = map.TargetMethods[i];
							harmony.Patch(
								targetMethod,
								prefix: new HarmonyMethod(typeof(HelipadPortPatch), nameof(ReceiveFromPortPrefix))
							);
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("[MyAirshipMod] PatchReceiveAsMuchAs exception: " + ex.Message);
			}
		}

		private static void PatchCouldReceive(Harmony harmony)
		{
			try
			{
				var baseType = typeof(Storage).BaseType;
				if (baseType == null) return;

				// Find the interface that contains CouldReceive (likely a nested interface)
				Type earlyExitIface = null;
				// Uses the first implemented interface whose name contains EarlyExit, and returns
				// silently when none exists.
				foreach (var iface in baseType.GetInterfaces())
				{
					if (iface.Name.Contains("EarlyExit"))
					{
						earlyExitIface = iface;
						break;
					}
				}
				if (earlyExitIface == null) return;

				var map = baseType.GetInterfaceMap(earlyExitIface);
				for (int i = 0; i < map.InterfaceMethods.Length; i++)
				{
					if (map.InterfaceMethods[i].Name.Contains("CouldReceive"))
					{
						var targetMethod = map.TargetMethods[i];
						harmony.Patch(
							targetMethod,
							prefix: new HarmonyMethod(typeof(HelipadPortPatch), nameof(EarlyExitPrefix))
						);
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("[MyAirshipMod] PatchCouldReceive exception: " + ex.Message);
			}
		}

		private static void PatchPortProductResolver(Harmony harmony)
		{
			try
			{
				// 在 Storage 所在程序集中查找 StoragePortProductResolver 类型
				Type resolverType = null;
				foreach (var type in typeof(Storage).Assembly.GetTypes())
				{
					if (type.Name == "StoragePortProductResolver")
					{
						resolverType = type;
						break;
					}
				}
				if (resolverType == null) return;

				// 反射找到第一个参数为 IoPort 的 Resolve 方法
				MethodInfo resolveMethod = null;
				foreach (var method in resolverType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
				{
					if (method.Name.Contains("Resolve"))
					{
						var ps = method.GetParameters();
						// Picks the first public instance method whose name contains Resolve and
						// whose first parameter is an IoPort.
						if (ps.Length >= 1 && ps[0].ParameterType == typeof(IoPort))
						{
							resolveMethod = method;
							break;
						}
					}
				}

				if (resolveMethod != null)
				{
					harmony.Patch(
						resolveMethod,
						prefix: new HarmonyMethod(typeof(HelipadPortPatch), nameof(PortResolverPrefix))
					);
				}
			}
			catch (Exception ex)
			{
				Log.Error("[MyAirshipMod] PatchPortProductResolver exception: " + ex.Message);
			}
		}

		/// <summary>
		/// Harmony binds __0 to the first argument, the port, by position. Returning false skips
		/// the original, and the caller receives the __result that GetPortProducts set.
		/// </summary>
		public static bool PortResolverPrefix(IoPort __0, ref ImmutableArray<ProductProto> __result)
		{
			try
			{
				var storage = __0.OwnerEntity as Storage;
				if (storage != null && storage.Prototype.Id == AirshipData.HelipadId)
				{
					return AirshipHQManager.GetPortProducts(storage, __0, ref __result);
				}
			}
			catch
			{
			}
			return true;
		}

		/// <summary>
		/// Harmony passes the patched instance as object, so the Storage cast filters out other
		/// implementers; the empty catch falls back to the original.
		/// </summary>
		public static bool EarlyExitPrefix(object __instance, ref bool __result)
		{
			try
			{
				var storage = __instance as Storage;
				if (storage != null && storage.Prototype.Id == AirshipData.HelipadId)
				{
					return AirshipHQManager.HandlePortCouldReceive(storage, ref __result);
				}
			}
			catch
			{
			}
			return true;
		}

		/// <summary>
		/// Harmony binds pq by parameter name, so the patched method's first product parameter must
		/// be named pq for this prefix to attach.
		/// </summary>
		public static bool ReceiveFromPortPrefix(object __instance, ProductQuantity pq, ref Quantity __result)
		{
			try
			{
				var storage = __instance as Storage;
				if (storage != null && storage.Prototype.Id == AirshipData.HelipadId)
				{
					return AirshipHQManager.HandlePortReceive(storage, pq, ref __result);
				}
			}
			catch
			{
			}
			return true;
		}
	}
}
