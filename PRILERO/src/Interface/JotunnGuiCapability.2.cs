/*
 * Checks, by reflection alone, that the loaded Jotunn GUIManager offers every member this mod's
 * widgets call, before anything depends on them. Probe resolves the manager type through the given
 * resolver, then walks three tables (methods with exact parameter and return types, instance
 * fields, static properties) and throws on the first mismatch. A recoverable failure becomes an
 * Incompatible result carrying the reason, so a changed API shows up as a reported capability
 * instead of a crash.
 */
using System;
using System.Linq;
using System.Reflection;
using PRILERO.Core.Classification;
using PRILERO.Integrations;

namespace PRILERO.Interface;

/// The Jotunn GUI surface PRILERO reaches through optional types.
internal static class JotunnGuiCapability
{
    internal const string Adapter = "jotunn-gui";
    internal const string Manager = "Jotunn.Managers.GUIManager";
    private const string Transform = "UnityEngine.Transform";
    private const string Vector2 = "UnityEngine.Vector2";
    private const string GameObject = "UnityEngine.GameObject";
    private const string Color = "UnityEngine.Color";
    private const string Float = "System.Single";
    private const string Int = "System.Int32";
    private const string Bool = "System.Boolean";
    private const string String = "System.String";
    private const string Void = "System.Void";

    /// <summary>
    /// Each entry is matched by exact signature: the static flag picks the binding flags, and the
    /// type names are turned into real types before lookup, so an overload with a different
    /// parameter list does not count.
    /// </summary>
    internal static readonly (bool IsStatic, string Name, string ReturnTypeName, string[] ParameterTypeNames)[] Methods =
    {
        (true, "BlockInput", Void, new[] { Bool }),
        (false, "CreateWoodpanel", GameObject, new[]
        {
            Transform, Vector2, Vector2, Vector2, Float, Float, Bool
        }),
        (false, "CreateButton", GameObject, new[]
        {
            String, Transform, Vector2, Vector2, Vector2, Float, Float
        }),
        (false, "CreateToggle", GameObject, new[] { Transform, Float, Float }),
        (false, "CreateInputField", GameObject, new[]
        {
            Transform, Vector2, Vector2, Vector2,
            "UnityEngine.UI.InputField+ContentType", String, Int, Float, Float
        }),
        (false, "ApplyTextStyle", Void, new[] { "UnityEngine.UI.Text", Color, Int, Bool }),
        (false, "ApplyScrollRectStyle", Void, new[] { "UnityEngine.UI.ScrollRect" })
    };

    /// <summary>
    /// Looked up as public instance fields, and each field's type must equal the named type
    /// exactly, not merely be assignable to it.
    /// </summary>
    internal static readonly (string Name, string TypeName)[] Fields =
    {
        ("ValheimControlResources", "UnityEngine.UI.DefaultControls+Resources"),
        ("ValheimOrange", Color),
        ("ValheimBeige", Color)
    };

    /// <summary>
    /// Unlike the fields, these are checked as public static properties with a getter and no index
    /// parameters.
    /// </summary>
    internal static readonly (string Name, string TypeName)[] Properties =
    {
        ("CustomGUIFront", GameObject)
    };

    internal static OptionalCapability Probe(string version, OptionalTypeResolver resolve)
    {
        // A null version or resolver means Jotunn is absent, and the version is then reported as
        // empty.
        if (version == null || resolve == null)
            return OptionalCapability.Incompatible(Adapter, "", "Jotunn not loaded");
        try
        {
            Type manager = Type(Manager);
            // Instance must be a plain static getter returning GUIManager itself, since the
            // instance methods and fields are reached through that object.
            PropertyInfo instance = manager.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
            if (instance is null || instance.PropertyType != manager
                || instance.GetGetMethod() is null
                || instance.GetIndexParameters().Length != 0)
                throw new MissingMemberException("GUIManager.Instance");
            foreach ((bool isStatic, string name, string returnTypeName, string[] parameterTypeNames) in Methods)
            {
                BindingFlags flags = BindingFlags.Public
                    | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
                MethodInfo method = manager.GetMethod(name, flags, null,
                    parameterTypeNames.Select(Type).ToArray(), null);
                if (method is null || method.ReturnType != Type(returnTypeName))
                    throw new MissingMemberException("GUIManager." + name);
            }
            foreach ((string name, string typeName) in Fields)
            {
                FieldInfo field = manager.GetField(name, BindingFlags.Instance | BindingFlags.Public);
                if (field is null || field.FieldType != Type(typeName))
                    throw new MissingMemberException("GUIManager." + name);
            }
            foreach ((string name, string typeName) in Properties)
            {
                PropertyInfo property = manager.GetProperty(name, BindingFlags.Static | BindingFlags.Public);
                if (property is null || property.PropertyType != Type(typeName)
                    || property.GetGetMethod() is null
                    || property.GetIndexParameters().Length != 0)
                    throw new MissingMemberException("GUIManager." + name);
            }
            // The summary names the first property and the first method entry, CustomGUIFront and
            // BlockInput.
            return new OptionalCapability(Adapter, OptionalCapabilityState.Compatible, version,
                "GUIManager widgets, " + Properties[0].Name + " and " + Methods[0].Name);
        }
        catch (Exception error) when (OptionalFailure.Recoverable(error))
        {
            return OptionalCapability.Incompatible(Adapter, version, "API shape: " + error.Message);
        }

        // Primitive names map straight to their runtime types without the resolver; every other
        // name goes to OptionalJotunnApi.Require, and any recoverable exception from it lands in
        // the catch above.
        Type Type(string name) => name switch
        {
            Float => typeof(float),
            Int => typeof(int),
            Bool => typeof(bool),
            String => typeof(string),
            Void => typeof(void),
            _ => OptionalJotunnApi.Require(resolve, name)
        };
    }
}
