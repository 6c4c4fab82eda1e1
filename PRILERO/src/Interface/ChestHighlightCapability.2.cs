using System;
using System.Linq;
using System.Reflection;
using PRILERO.Core.Classification;
using PRILERO.Integrations;

namespace PRILERO.Interface;

/// <summary>
/// The game and Unity members the painting uses, checked before any chest is touched,
/// so an incompatible update turns the painting off instead of failing in the scene.
/// </summary>
internal static class ChestHighlightCapability
{
    internal const string Adapter = "chest-highlight";
    internal const string MaterialMan = "MaterialMan";
    internal const string ShaderProps = "ShaderProps";
    internal const string GameObject = "UnityEngine.GameObject";

    internal static OptionalCapability Probe(OptionalTypeResolver resolve)
    {
        // Without a resolver nothing can be checked, so the answer is incompatible rather than a
        // throw.
        if (resolve == null)
            return OptionalCapability.Incompatible(Adapter, "", "no type resolver");
        try
        {
            // Each name must resolve, or the recoverable throw below reports the shape as
            // incompatible.
            Type material = OptionalJotunnApi.Require(resolve, MaterialMan);
            Type shader = OptionalJotunnApi.Require(resolve, ShaderProps);
            Type gameObject = OptionalJotunnApi.Require(resolve, GameObject);

            // MaterialMan.instance is what the painting goes through, so a game where
            // it is missing has nothing to paint with at all.
            var instance = material.GetProperty("instance",
                BindingFlags.Public | BindingFlags.Static);
            // The property must be a public static, non-indexed getter of MaterialMan's own type,
            // since the painting reads it directly as MaterialMan.instance.
            if (instance == null || instance.PropertyType != material
                || instance.GetGetMethod() == null || instance.GetIndexParameters().Length > 0)
                throw new MissingMemberException("MaterialMan.instance");

            // SetValue<T>(GameObject, int, T, bool), as the painting calls it.
            var set = material.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(x => x.Name == "SetValue" && x.IsGenericMethodDefinition
                    && x.GetGenericArguments().Length == 1 && x.ReturnType == typeof(void)
                    && x.GetParameters().Select(p => p.ParameterType).SequenceEqual(
                        [gameObject, typeof(int), x.GetGenericArguments()[0], typeof(bool)]));
            if (set == null) throw new MissingMemberException("MaterialMan.SetValue");
            // The reset is matched exactly on GameObject and int, the same two arguments Reset
            // passes.
            var reset = material.GetMethod("ResetValue",
                BindingFlags.Public | BindingFlags.Instance, null, [gameObject, typeof(int)], null);
            if (reset == null || reset.ReturnType != typeof(void))
                throw new MissingMemberException("MaterialMan.ResetValue");
            // Both colour IDs must be static int fields, as Paint and Reset pass them as property
            // IDs.
            foreach (string name in new[] { "_Color", "_EmissionColor" })
            {
                var field = shader.GetField(name, BindingFlags.Public | BindingFlags.Static);
                if (field == null || field.FieldType != typeof(int))
                    throw new MissingMemberException("ShaderProps." + name);
            }

            return new OptionalCapability(Adapter, OptionalCapabilityState.Compatible, "",
                "MaterialMan property blocks and ShaderProps colour IDs");
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error))
        {
            // Only recoverable errors become "incompatible"; any other exception still escapes the
            // probe.
            return OptionalCapability.Incompatible(Adapter, "", "game shape: " + error.Message);
        }
    }
}
