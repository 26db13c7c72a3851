/*
 * Installs a Harmony prefix, once, on a pointer-lock toggle method found by type and method name
 * in any loaded assembly. When the target is not found, discovery is attempted again only after
 * the number of loaded assemblies changes or five seconds pass. ResetDiscovery clears that state.
 * The prefix skips the original method and reports true when the trash feature claims the grid's
 * input chord.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RunicStorage.Runtime
{
    internal static class TrashInventoryLockGuard
    {
        private static int assemblyCount = -1;
        private static float retry;
        private static MethodBase target;

        internal static bool EnsureInstalled()
        {
            if (target != null)
            {
                return true;
            }
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (assemblies.Length == assemblyCount && Time.unscaledTime < retry)
            {
                return false;
            }
            assemblyCount = assemblies.Length;
            retry = Time.unscaledTime + 5f;
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = assemblies[i].GetType("RunicInventory.Integration.InventoryRuntime", false);
                if (type == null)
                {
                    continue;
                }
                MethodInfo method = type.GetMethod("TryTogglePointerLock", BindingFlags.Instance | BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.NonPublic,
                    null, new Type[] { typeof(InventoryGrid), typeof(UIInputHandler) }, null);
                // A matching type without the expected signature ends this attempt without
                // checking other assemblies.
                if (method == null)
                {
                    return false;
                }
                new Harmony("lannenex.RunicStorage").Patch(method,
                    prefix: new HarmonyMethod(typeof(TrashInventoryLockGuard), nameof(Prefix)));
                target = method;
                return true;
            }
            return false;
        }

        internal static void ResetDiscovery()
        {
            target = null;
            retry = 0f;
            assemblyCount = -1;
        }

        private static bool Prefix(InventoryGrid __0, ref bool __result)
        {
            if (!(InventoryTrash.Active?.OwnsTrashChord(__0) ?? false))
            {
                return true;
            }
            // Returning false skips the original method, so the caller receives true as the
            // result.
            __result = true;
            return false;
        }
    }
}
