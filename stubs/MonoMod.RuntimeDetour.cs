// Working replacement for the hook library (MonoMod.RuntimeDetour), which can't be had here: once a
// Hook is applied, a call of the method runs the hook's delegate instead, with a delegate that calls
// the original and then the instance. Lib.Harmony does the detouring.
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        static readonly Harmony harmony = new("MonoMod.RuntimeDetour");

        // The applied hooks of each method; the last applied runs first.
        static readonly Dictionary<MethodBase, List<Hook>> applied = new();

        // Set by a hook's orig: the next call of that method runs the hook at that level, or the
        // original at -1.
        [ThreadStatic] static MethodBase nextMethod;
        [ThreadStatic] static int nextLevel;

        readonly MethodBase method;
        readonly Delegate target;
        readonly Delegate orig;

        public Hook(MethodBase from, Delegate to)
        {
            method = from;
            target = to;
            var origType = to.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            var parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var arguments = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            var call = Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(CallOrig), BindingFlags.Instance | BindingFlags.NonPublic), arguments);
            orig = Expression.Lambda(origType, call, parameters).Compile();
        }

        public void Apply()
        {
            if (!applied.TryGetValue(method, out var hooks))
            {
                applied[method] = hooks = new List<Hook>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            hooks.Add(this);
        }

        public void Undo()
        {
            if (!applied.TryGetValue(method, out var hooks) || !hooks.Remove(this) || hooks.Count > 0)
                return;
            applied.Remove(method);
            harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
        }

        static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            var hooks = applied[__originalMethod];
            int level = hooks.Count - 1;
            if (nextMethod == __originalMethod)
            {
                level = nextLevel;
                nextMethod = null;
            }
            if (level < 0)
                return true;
            var hook = hooks[level];
            var arguments = new[] { hook.orig }.Concat(__originalMethod.IsStatic ? __args : __args.Prepend(__instance)).ToArray();
            hook.target.Method.Invoke(hook.target.Target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            return false;
        }

        void CallOrig(object[] arguments)
        {
            nextMethod = method;
            nextLevel = applied[method].IndexOf(this) - 1;
            var self = method.IsStatic ? null : arguments[0];
            method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, method.IsStatic ? arguments : arguments[1..], null);
        }
    }
}
