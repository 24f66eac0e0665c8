using System;
using System.Reflection;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using HarmonyLib;
using MonoMod.RuntimeDetour;

namespace RoundsDashLoader.Patches
{
    /// <summary>
    /// Eliminates thousands of heavy MMHOOK / Harmony type assembly scans by caching reflection and AccessTools lookups in memory.
    /// </summary>
    [HarmonyPatch]
    public static class HarmonyTypeCachePatch
    {
        /// <summary>
        /// Keyed by Assembly and never cleared, so results stay fixed for the lifetime of the
        /// process, even if types could later resolve.
        /// </summary>
        private static readonly ConcurrentDictionary<Assembly, Type[]> AssemblyTypesCache = new ConcurrentDictionary<Assembly, Type[]>();
        private static readonly ConcurrentDictionary<Assembly, Type[]> AssemblyExportedTypesCache = new ConcurrentDictionary<Assembly, Type[]>();
        /// <summary>
        /// Ordinal comparison, so type names that differ only in case are cached separately.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> TypeNameCache = new ConcurrentDictionary<string, Type>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<string, MethodInfo> MethodCache = new ConcurrentDictionary<string, MethodInfo>(StringComparer.Ordinal);
        private static readonly ConcurrentDictionary<(Type, string), FieldInfo> FieldCache = new ConcurrentDictionary<(Type, string), FieldInfo>();
        private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> PropertyCache = new ConcurrentDictionary<(Type, string), PropertyInfo>();

        /// <summary>
        /// The Hook objects are kept in static fields so the detours stay referenced for the
        /// lifetime of the process.
        /// </summary>
        private static Hook hookGetTypes;
        private static Hook hookGetExportedTypes;
        public static int CacheHits = 0;
        public static int FastScans = 0;

        public static void InstallGlobalHooks()
        {
            try
            {
                // Disallow legacy global unpatching
                HarmonyGlobalSettings.DisallowLegacyGlobalUnpatchAll = true;

                // Hook low-level Assembly.GetTypes and Assembly.GetExportedTypes
                MethodInfo m = typeof(Assembly).GetMethod("GetTypes", Type.EmptyTypes);
                MethodInfo hookM = typeof(HarmonyTypeCachePatch).GetMethod("Hook_GetTypes", BindingFlags.Public | BindingFlags.Static);
                if (m != null && hookM != null)
                {
                    // The detour replaces Assembly.GetTypes for every caller in the process, not
                    // just for Harmony.
                    hookGetTypes = new Hook(m, hookM);
                }

                MethodInfo etm = typeof(Assembly).GetMethod("GetExportedTypes", Type.EmptyTypes);
                MethodInfo ehookM = typeof(HarmonyTypeCachePatch).GetMethod("Hook_GetExportedTypes", BindingFlags.Public | BindingFlags.Static);
                if (etm != null && ehookM != null)
                {
                    hookGetExportedTypes = new Hook(etm, ehookM);
                }
                RoundsDashLoaderPlugin.Logger?.LogInfo($"[RoundsDashLoader] Global CLR reflection hooks (Assembly.GetTypes & GetExportedTypes) active.");
            }
            catch (Exception ex)
            {
                RoundsDashLoaderPlugin.Logger?.LogWarning($"[RoundsDashLoader] Reflection hooks note: {ex.Message}");
            }
        }

        /// <summary>
        /// Calls the original method through orig, since calling self.GetTypes here would re-enter
        /// this hook.
        /// </summary>
        public static Type[] Hook_GetTypes(Func<Assembly, Type[]> orig, Assembly self)
        {
            if (self == null) return Type.EmptyTypes;
            if (AssemblyTypesCache.TryGetValue(self, out Type[] cached))
            {
                Interlocked.Increment(ref CacheHits);
                return cached;
            }

            Type[] result;
            // If a load fails partway, the types that did load are kept without nulls; any other
            // failure is cached as an empty array and never retried.
            try { result = orig(self); } 
            catch (ReflectionTypeLoadException rtle) { result = rtle.Types != null ? rtle.Types.Where(t => t != null).ToArray() : Type.EmptyTypes; }
            catch { result = Type.EmptyTypes; }

            // Concurrent misses on the same assembly may each scan; the last write wins and each
            // scan counts in FastScans.
            AssemblyTypesCache[self] = result;
            Interlocked.Increment(ref FastScans);
            return result;
        }

        public static Type[] Hook_GetExportedTypes(Func<Assembly, Type[]> orig, Assembly self)
        {
            if (self == null) return Type.EmptyTypes;
            if (AssemblyExportedTypesCache.TryGetValue(self, out Type[] cached))
            {
                Interlocked.Increment(ref CacheHits);
                return cached;
            }

            Type[] result;
            try { result = orig(self); }
            catch (ReflectionTypeLoadException rtle) { result = rtle.Types != null ? rtle.Types.Where(t => t != null).ToArray() : Type.EmptyTypes; }
            catch { result = Type.EmptyTypes; }

            AssemblyExportedTypesCache[self] = result;
            Interlocked.Increment(ref FastScans);
            return result;
        }

        [HarmonyPatch(typeof(AccessTools), nameof(AccessTools.GetTypesFromAssembly))]
        [HarmonyPrefix]
        public static bool Prefix_GetTypesFromAssembly(Assembly assembly, ref Type[] __result)
        {
            if (assembly == null)
            {
                __result = Type.EmptyTypes;
                return false;
            }

            // Shares its cache with Hook_GetTypes, so an assembly scanned by either path is served
            // by both.
            if (AssemblyTypesCache.TryGetValue(assembly, out Type[] cached))
            {
                Interlocked.Increment(ref CacheHits);
                __result = cached;
                return false;
            }

            Type[] types;
            try
            {
                // When the detour is installed, this call goes through Hook_GetTypes and may fill
                // the same cache entry itself.
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException rtle)
            {
                types = rtle.Types != null ? rtle.Types.Where(t => t != null).ToArray() : Type.EmptyTypes;
            }
            catch
            {
                types = Type.EmptyTypes;
            }

            AssemblyTypesCache[assembly] = types;
            Interlocked.Increment(ref FastScans);
            __result = types;
            return false;
        }

        [HarmonyPatch(typeof(AccessTools), nameof(AccessTools.TypeByName))]
        [HarmonyPrefix]
        public static bool Prefix_TypeByName(string name, ref Type __result)
        {
            // Empty names fall through to the original method so its own handling is kept.
            if (string.IsNullOrEmpty(name)) return true;

            if (TypeNameCache.TryGetValue(name, out Type res))
            {
                Interlocked.Increment(ref CacheHits);
                __result = res;
                return false; // Skip original AccessTools.TypeByName
            }
            return true;
        }

        [HarmonyPatch(typeof(AccessTools), nameof(AccessTools.TypeByName))]
        [HarmonyPostfix]
        public static void Postfix_TypeByName(string name, Type __result)
        {
            // Only successful lookups are cached, so a type that is missing is looked up again on
            // every call.
            if (!string.IsNullOrEmpty(name) && __result != null)
            {
                TypeNameCache[name] = __result;
            }
        }

        [HarmonyPatch(typeof(AccessTools), nameof(AccessTools.Method), new Type[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) })]
        [HarmonyPrefix]
        public static bool Prefix_Method(Type type, string name, Type[] parameters, Type[] generics, ref MethodInfo __result)
        {
            if (type == null || string.IsNullOrEmpty(name)) return true;
            string key = BuildMemberKey(type, name, parameters, generics);
            if (MethodCache.TryGetValue(key, out MethodInfo mi))
            {
                Interlocked.Increment(ref CacheHits);
                __result = mi;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(AccessTools), nameof(AccessTools.Method), new Type[] { typeof(Type), typeof(string), typeof(Type[]), typeof(Type[]) })]
        [HarmonyPostfix]
        public static void Postfix_Method(Type type, string name, Type[] parameters, Type[] generics, MethodInfo __result)
        {
            if (type != null && !string.IsNullOrEmpty(name) && __result != null)
            {
                string key = BuildMemberKey(type, name, parameters, generics);
                MethodCache[key] = __result;
            }
        }

        [HarmonyPatch(typeof(AccessTools), nameof(AccessTools.Field), new Type[] { typeof(Type), typeof(string) })]
        [HarmonyPrefix]
        public static bool Prefix_Field(Type type, string name, ref FieldInfo __result)
        {
            if (type == null || string.IsNullOrEmpty(name)) return true;
            // Keyed by the type itself, so two types with the same full name in different
            // assemblies each have their own entry.
            var key = (type, name);
            if (FieldCache.TryGetValue(key, out FieldInfo fi))
            {
                Interlocked.Increment(ref CacheHits);
                __result = fi;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(AccessTools), nameof(AccessTools.Field), new Type[] { typeof(Type), typeof(string) })]
        [HarmonyPostfix]
        public static void Postfix_Field(Type type, string name, FieldInfo __result)
        {
            if (type != null && !string.IsNullOrEmpty(name) && __result != null)
            {
                var key = (type, name);
                FieldCache[key] = __result;
            }
        }

        [HarmonyPatch(typeof(AccessTools), nameof(AccessTools.Property), new Type[] { typeof(Type), typeof(string) })]
        [HarmonyPrefix]
        public static bool Prefix_Property(Type type, string name, ref PropertyInfo __result)
        {
            if (type == null || string.IsNullOrEmpty(name)) return true;
            var key = (type, name);
            if (PropertyCache.TryGetValue(key, out PropertyInfo pi))
            {
                Interlocked.Increment(ref CacheHits);
                __result = pi;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(AccessTools), nameof(AccessTools.Property), new Type[] { typeof(Type), typeof(string) })]
        [HarmonyPostfix]
        public static void Postfix_Property(Type type, string name, PropertyInfo __result)
        {
            if (type != null && !string.IsNullOrEmpty(name) && __result != null)
            {
                var key = (type, name);
                PropertyCache[key] = __result;
            }
        }

        private static string BuildMemberKey(Type type, string name, Type[] parameters, Type[] generics)
        {
            // Parameter and generic argument types are named in full, so requests that differ in
            // either have keys of their own.
            return type.FullName + "::" + name + "(" + TypeNames(parameters) + ")<" + TypeNames(generics) + ">";
        }

        /// <summary>
        /// A null list ("*", any overload) is kept apart from an empty one (no parameters), as
        /// AccessTools answers the two differently.
        /// </summary>
        private static string TypeNames(Type[] types)
        {
            return types == null ? "*" : string.Join(",", types.Select(t => t != null ? t.FullName ?? t.Name : "null"));
        }

        /// <summary>
        /// Finalizer to catch and suppress ContactTrigger reflection crashes.
        /// </summary>
        [HarmonyPatch(typeof(Photon.Pun.Simple.ContactTrigger), "FindDerivedTypesFromAssembly")]
        [HarmonyFinalizer]
        public static Exception Finalizer_ContactTrigger(Exception __exception)
        {
            return null; // Swallow the exception!
        }
    }
}
