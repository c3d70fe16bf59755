using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Unity.Ui;

namespace MyAirshipMod
{
    public static class AirshipInspectorRedirect
    {
        internal static UiContext Context;

        // Cached reflection for InspectorsManager internals
        private static FieldInfo s_clickSoundField;   // m_inspectorClickSound
        private static FieldInfo s_existingField;     // m_existingInstances
        private static AirshipInspector s_inspector;
        private static readonly HashSet<object> s_registered = new HashSet<object>();

        public static void SetContext(UiContext ctx)
        {
            Context = ctx;
            s_inspector = null;
            s_registered.Clear();
        }

        // Patch InspectorsManager.TryActivateFor. Resolve the actual runtime class
        // by looking up the type whose name is "Mafi.Unity.Ui.InspectorsManager".
        public static void Apply(HarmonyLib.Harmony harmony)
        {
            try
            {
                Type mgrType = ResolveInspectorsManagerType();
                if (mgrType == null) return;

                MethodInfo miActivate = mgrType.GetMethod("TryActivateFor",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(IEntity), typeof(IEntityInspector).MakeByRefType() },
                    null);
                if (miActivate == null || miActivate.GetParameters().Length != 2) return;

                // Cache fields used by the prefix
                s_clickSoundField = mgrType.GetField("m_inspectorClickSound",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                s_existingField = mgrType.GetField("m_existingInstances",
                    BindingFlags.NonPublic | BindingFlags.Instance);

                harmony.Patch(miActivate,
                    prefix: new HarmonyMethod(typeof(AirshipInspectorRedirect), nameof(TryActivateForPrefix)));
            }
            catch (Exception) { }
        }

        private static Type ResolveInspectorsManagerType()
        {
            // Try to find the type in Mafi.Unity.dll via a known type from the
            // same assembly (PanelWithHeader).
            try
            {
                Type mafiUnityAnchor = typeof(Mafi.Unity.UiToolkit.Library.PanelWithHeader);
                Type t = mafiUnityAnchor.Assembly.GetType("Mafi.Unity.Ui.InspectorsManager");
                if (t != null) return t;
            }
            catch { }
            // Fallback: scan all loaded assemblies
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = asm.GetType("Mafi.Unity.Ui.InspectorsManager");
                    if (t != null) return t;
                }
            }
            catch { }
            return null;
        }

        // Prefix: runs BEFORE the original TryActivateFor. Returning false skips
        // the original method, so we must replicate its behaviour here.
        public static bool TryActivateForPrefix(object __instance, IEntity entity, ref IEntityInspector inspector, ref bool __result)
        {
            try
            {
                IStaticEntity staticEntity = entity as IStaticEntity;
                if (staticEntity == null) return true;
                StaticEntityProto proto = staticEntity.Prototype;
                if (proto == null) return true;
                if (proto.Id != AirshipData.HelipadId) return true;
                if (Context == null) return true;

                if (s_inspector == null)
                {
                    s_inspector = new AirshipInspector(Context);
                }

                AirshipInspector insp = s_inspector;
                if (insp.IsActive && insp.EntityUntyped == entity)
                {
                    PlayClick(__instance);
                    inspector = insp;
                    __result = true;
                    return false; // skip original
                }

                RegisterOnce(__instance, insp);
                insp.Activate(entity);
                insp.SyncToEntity();
                PlayClick(__instance);
                inspector = insp;
                __result = true;
                return false; // skip original
            }
            catch (Exception) { return true; /* fall back to game's own code */ }
        }

        private static void PlayClick(object mgr)
        {
            try
            {
                if (s_clickSoundField == null || mgr == null) return;
                object clickSound = s_clickSoundField.GetValue(mgr);
                if (clickSound == null) return;
                // Play() to mimic vanilla click feedback.
                MethodInfo miPlay = clickSound.GetType().GetMethod("Play",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                miPlay?.Invoke(clickSound, null);
            }
            catch { }
        }

        private static void RegisterOnce(object mgr, object insp)
        {
            try
            {
                if (s_existingField == null || mgr == null || insp == null) return;
                if (!s_registered.Add(insp)) return;
                object list = s_existingField.GetValue(mgr);
                if (list == null) return;
                // Call Add on whatever list implementation is stored there
                MethodInfo miAdd = list.GetType().GetMethod("Add");
                miAdd?.Invoke(list, new object[] { insp });
            }
            catch { }
        }
    }
}
