// Stand-in for MonoMod.RuntimeDetour.Hook (MonoMod.RuntimeDetour is not served here): a small
// working replacement that hands the detour to Harmony. Only the constructor the plugin calls.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// After new Hook(from, to), every call of from runs the static to, whose first parameter is a
    /// delegate that calls what from did before this hook: the original, or the hook set earlier.
    /// The arguments after it are from's instance, then from's own arguments (from is an instance
    /// method, as every method the plugin hooks is).
    /// </summary>
    public class Hook
    {
        /// <summary>
        /// The newest layer for each hooked method, taking the instance and arguments as one array.
        /// </summary>
        private static readonly ConcurrentDictionary<MethodBase, Func<object[], object>> Layers = new ConcurrentDictionary<MethodBase, Func<object[], object>>();

        [ThreadStatic]
        private static bool callingOriginal;

        public Hook(MethodBase from, MethodInfo to)
        {
            lock (Layers)
            {
                if (!Layers.TryGetValue(from, out Func<object[], object> previous))
                {
                    previous = all => CallOriginal(from, all);
                    new Harmony("MonoMod.RuntimeDetour.Hook").Patch(from, prefix: new HarmonyMethod(typeof(Hook), nameof(Prefix)));
                }
                MethodInfo invoke = to.GetParameters()[0].ParameterType.GetMethod("Invoke");
                ParameterExpression[] parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                Expression callPrevious = Expression.Invoke(Expression.Constant(previous),
                    Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
                Delegate orig = Expression.Lambda(invoke.DeclaringType, Expression.Convert(callPrevious, invoke.ReturnType), parameters).Compile();
                Layers[from] = all => Call(to, null, new object[] { orig }.Concat(all).ToArray());
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (callingOriginal)
            {
                callingOriginal = false;
                return true;
            }
            __result = Layers[__originalMethod](new[] { __instance }.Concat(__args).ToArray());
            return false;
        }

        private static object CallOriginal(MethodBase from, object[] all)
        {
            callingOriginal = true;
            try
            {
                return Call(from, all[0], all.Skip(1).ToArray());
            }
            finally
            {
                callingOriginal = false;
            }
        }

        /// <summary>
        /// Invokes the method and lets its own exception through, not the reflection wrapper.
        /// </summary>
        private static object Call(MethodBase method, object instance, object[] arguments)
        {
            try
            {
                return method.Invoke(instance, arguments);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
