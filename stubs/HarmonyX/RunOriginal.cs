// Stand-in for HarmonyX's prefix parameter `ref bool __runOriginal`, written from the plug-in's prefixes: a prefix reads
// whether the original will run and may set it false to skip it. Lib.Harmony passes that parameter by value, which the
// runtime refuses, so here the rest is handed on to Lib.Harmony with such a prefix stood in for by a generated one.
using System.Reflection;
using System.Reflection.Emit;

namespace HarmonyLib
{
    internal static class RunOriginal
    {
        private static readonly Dictionary<MethodInfo, MethodInfo> wrappers = new();
        private static readonly HashSet<string> opened = new();
        private static AssemblyBuilder? assembly;
        private static ModuleBuilder? module;

        /// <summary>Runs once, when the plug-in first calls into HarmonyX. Every patch, whatever the call that makes it
        /// (Patch, PatchAll, a class processor, Unpatch), is built by Lib.Harmony's PatchFunctions.UpdateWrapper.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install() =>
            new Harmony("HarmonyX.RunOriginal").Patch(AccessTools.Method("HarmonyLib.PatchFunctions:UpdateWrapper"),
                prefix: new HarmonyMethod(typeof(RunOriginal), nameof(Swap)), finalizer: new HarmonyMethod(typeof(RunOriginal), nameof(Restore)));

        /// <summary>While the replacement is built, each prefix taking `ref bool __runOriginal` is replaced by its wrapper;
        /// Restore puts the prefixes back, so the patch record still names the plug-in's own prefix.</summary>
        private static void Swap(PatchInfo patchInfo, out Patch[] __state)
        {
            __state = patchInfo.prefixes;
            patchInfo.prefixes = __state.Select(p => p.PatchMethod.GetParameters().Any(Takes)
                ? new Patch(Wrapper(p.PatchMethod), p.index, p.owner, p.priority, p.before, p.after, p.debug) : p).ToArray();
        }

        private static Exception? Restore(PatchInfo patchInfo, Patch[] __state, Exception? __exception)
        {
            if (__state != null) patchInfo.prefixes = __state;
            return __exception;
        }

        private static bool Takes(ParameterInfo parameter) =>
            parameter.Name == "__runOriginal" && parameter.ParameterType == typeof(bool).MakeByRefType();

        /// <summary>A static method with the prefix's parameters, `bool __runOriginal` taken by value, that calls the prefix
        /// with a local in its place and returns the local (and, for a bool prefix, its answer): false skips the original.</summary>
        private static MethodInfo Wrapper(MethodInfo prefix)
        {
            lock (wrappers)
            {
                if (wrappers.TryGetValue(prefix, out MethodInfo? made)) return made;
                assembly ??= AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("HarmonyX.RunOriginal"), AssemblyBuilderAccess.Run);
                module ??= assembly.DefineDynamicModule("HarmonyX.RunOriginal");
                // The plug-in's prefixes are private; the wrapper may call them as the runtime lets a dynamic assembly do.
                string target = prefix.Module.Assembly.GetName().Name!;
                if (opened.Add(target))
                    assembly.SetCustomAttribute(new CustomAttributeBuilder(
                        typeof(System.Runtime.CompilerServices.IgnoresAccessChecksToAttribute).GetConstructor([typeof(string)])!, [target]));
                ParameterInfo[] parameters = prefix.GetParameters();
                TypeBuilder type = module.DefineType($"{prefix.DeclaringType?.FullName?.Replace('+', '.')}_{prefix.Name}_{wrappers.Count}",
                    TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
                MethodBuilder method = type.DefineMethod(prefix.Name, MethodAttributes.Public | MethodAttributes.Static, typeof(bool),
                    parameters.Select(p => Takes(p) ? typeof(bool) : p.ParameterType).ToArray());
                ILGenerator il = method.GetILGenerator();
                LocalBuilder run = il.DeclareLocal(typeof(bool));
                for (int i = 0; i < parameters.Length; i++)
                {
                    method.DefineParameter(i + 1, ParameterAttributes.None, parameters[i].Name);
                    if (!Takes(parameters[i])) continue;
                    il.Emit(OpCodes.Ldarg, (short)i);
                    il.Emit(OpCodes.Stloc, run);
                }
                for (int i = 0; i < parameters.Length; i++)
                    if (Takes(parameters[i])) il.Emit(OpCodes.Ldloca, run);
                    else il.Emit(OpCodes.Ldarg, (short)i);
                il.Emit(OpCodes.Call, prefix);
                if (prefix.ReturnType == typeof(bool))
                {
                    il.Emit(OpCodes.Ldloc, run);
                    il.Emit(OpCodes.And);
                    il.Emit(OpCodes.Stloc, run);
                }
                else if (prefix.ReturnType != typeof(void)) il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ldloc, run);
                il.Emit(OpCodes.Ret);
                return wrappers[prefix] = type.CreateTypeInfo()!.GetMethod(prefix.Name)!;
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler's module initializer mark, which netstandard2.1 lacks.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }

    /// <summary>Read by the runtime on a dynamic assembly: it may reach the named assembly's non-public members.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
    {
        public string AssemblyName { get; } = assemblyName;
    }
}
