// Stand-in for MonoMod's hook manager, which no registry here serves, doing its detours with Harmony.
// Only hooks on instance methods with no arguments are handled.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        [ThreadStatic] private static bool runOriginal;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> chain))
            {
                hooks[method] = chain = new List<Delegate>();
                harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
            }
            chain.Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            hooks[method].Remove(hookDelegate);
        }

        // The newest hook runs in place of the method; its body runs only when the chain reaches it.
        private static bool Prefix(MethodBase __originalMethod, object __instance)
        {
            List<Delegate> chain = hooks[__originalMethod];
            if (runOriginal || chain.Count == 0)
            {
                runOriginal = false;
                return true;
            }
            Run(__originalMethod, chain.ToArray(), chain.Count, __instance);
            return false;
        }

        private static void Run(MethodBase method, Delegate[] chain, int count, object self)
        {
            if (count == 0)
            {
                runOriginal = true;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
            Delegate hook = chain[count - 1];
            Action<object> next = nextSelf => Run(method, chain, count - 1, nextSelf);
            Delegate orig = Delegate.CreateDelegate(hook.Method.GetParameters()[0].ParameterType, next.Target, next.Method);
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, new[] { orig, self }, null);
        }
    }
}
