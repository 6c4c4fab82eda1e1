/*
 * Checks by reflection that the loaded types expose the exact members the highlighter calls, and
 * reports the result as an OptionalCapability instead of throwing. The caller's resolver maps each
 * of the three type names to a Type through OptionalJotunnApi.Require. MaterialMan must then have
 * a static instance property of its own type, a one-parameter generic void SetValue(GameObject,
 * int, T, bool) and a void ResetValue(GameObject, int), and ShaderProps must carry int fields
 * _Color and _EmissionColor. Each missing member raises MissingMemberException, which the catch
 * turns into an Incompatible result when OptionalFailure.Recoverable accepts it.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PRILERO.Core.Classification;
using PRILERO.Integrations;

namespace PRILERO.Interface;

internal static class ChestHighlightCapability
{
    internal const string Adapter = "chest-highlight";
    internal const string MaterialMan = "MaterialMan";
    internal const string ShaderProps = "ShaderProps";
    internal const string GameObject = "UnityEngine.GameObject";

    internal static OptionalCapability Probe(OptionalTypeResolver resolve)
    {
        // A null resolver gets an Incompatible answer before any lookup is tried.
        if (resolve is null) return OptionalCapability.Incompatible(Adapter, "", "no type resolver");
        try
        {
            Type material = OptionalJotunnApi.Require(resolve, MaterialMan);
            Type props = OptionalJotunnApi.Require(resolve, ShaderProps);
            Type gameObject = OptionalJotunnApi.Require(resolve, GameObject);
            // A static readable property and two instance methods, because those are
            // the only three surfaces the adapter calls.
            PropertyInfo instance = material.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
            if (instance is null || instance.PropertyType != material
                || instance.GetGetMethod() is null || instance.GetIndexParameters().Length != 0)
                throw new MissingMemberException("MaterialMan.instance");
            // The third parameter is compared to the method's own generic argument, so an overload
            // with a concrete colour type in that slot does not match.
            if (material.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.Name == "SetValue"
                && x.IsGenericMethodDefinition && x.GetGenericArguments().Length == 1
                && x.ReturnType == typeof(void)
                && x.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { gameObject, typeof(int), x.GetGenericArguments()[0], typeof(bool) })) is null)
                throw new MissingMemberException("MaterialMan.SetValue");
            var reset = material.GetMethod("ResetValue", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { gameObject, typeof(int) }, null);
            if (reset is null || reset.ReturnType != typeof(void)) throw new MissingMemberException("MaterialMan.ResetValue");
            // The first shader ID that is missing or not an int stops the loop, and its name goes
            // into the exception message.
            foreach (string name in new[] { "_Color", "_EmissionColor" })
            {
                FieldInfo field = props.GetField(name, BindingFlags.Public | BindingFlags.Static);
                if (field is null || field.FieldType != typeof(int)) throw new MissingMemberException("ShaderProps." + name);
            }
            return new(Adapter, OptionalCapabilityState.Supported, "", "MaterialMan property blocks and ShaderProps colour IDs");
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error))
        {
            return OptionalCapability.Incompatible(Adapter, "", "game shape: " + error.Message);
        }
    }
}
