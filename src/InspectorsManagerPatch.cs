using System;
using System.Linq;
using Mafi;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui;
using Mafi.Core.Mods;
using HarmonyLib;

namespace MyAirshipMod
{
	[HarmonyPatch]
	public static class InspectorsManagerPatch
	{
		[HarmonyPatch(typeof(InspectorsManager), MethodType.Constructor, new Type[] { typeof(AllImplementationsOf<IMod>), typeof(Mafi.Unity.Audio.AudioDb), typeof(CursorPickingManager), typeof(DependencyResolver), typeof(Mafi.Unity.UiStatic.Cursors.CursorManager), typeof(IUnityInputMgr) })]
		[HarmonyPrefix]
		public static void Prefix(ref AllImplementationsOf<IMod> allMods)
		{
			if (allMods == null) return;
			try
			{
				Type myModType = typeof(MyAirshipMod);
				IMod[] filteredMods = allMods.Implementations.Where(delegate(IMod mod)
				{
					if (mod != null && mod.GetType() != myModType) return true;
					return false;
				}).ToArray();
				AllImplementationsOf<IMod> newAllMods = Activator.CreateInstance(typeof(AllImplementationsOf<IMod>), new object[] { filteredMods }) as AllImplementationsOf<IMod>;
				if (newAllMods != null)
				{
					allMods = newAllMods;
				}
			}
			catch
			{
			}
		}
	}
}
