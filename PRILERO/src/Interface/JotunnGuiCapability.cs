/*
 * Checks through reflection that Jotunn's GUIManager exposes every member listed in the tables
 * with exact types, and reports the outcome as an OptionalCapability. This includes a static,
 * non-indexed Instance property of its own type. Type names go through the given resolver, except
 * the primitive names, which a local switch maps directly. Any mismatch throws
 * MissingMemberException naming the member, and the catch turns that into an Incompatible result
 * carrying the message. A null version or resolver is reported as Jotunn not being loaded.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Classification;
using PRILERO.Integrations;

namespace PRILERO.Interface
{
    /// Every Jotunn GUI member PRILERO uses, checked by reflection.
    internal static class JotunnGuiCapability
    {
        /// <summary>
        /// Adapter id stamped on every result this probe returns.
        /// </summary>
        internal const string Adapter = "jotunn-gui";
        internal const string Manager = "Jotunn.Managers.GUIManager";
        /// <summary>
        /// Only the System.* names here are mapped by Type's switch; the UnityEngine names are
        /// looked up through the resolver.
        /// </summary>
        const string Transform = "UnityEngine.Transform", Vector2 = "UnityEngine.Vector2", GameObject = "UnityEngine.GameObject",
            Color = "UnityEngine.Color", Float = "System.Single", Int = "System.Int32", Bool = "System.Boolean",
            String = "System.String", Void = "System.Void";

        /// (isStatic, name, return type, parameter types).
        internal static readonly (bool, string, string, string[])[] Methods =
        {
            (true, "BlockInput", Void, new[] { Bool }),
            (false, "CreateWoodpanel", GameObject, new[] { Transform, Vector2, Vector2, Vector2, Float, Float, Bool }),
            (false, "CreateButton", GameObject, new[] { String, Transform, Vector2, Vector2, Vector2, Float, Float }),
            (false, "CreateToggle", GameObject, new[] { Transform, Float, Float }),
            (false, "CreateInputField", GameObject, new[] { Transform, Vector2, Vector2, Vector2, "UnityEngine.UI.InputField+ContentType",
                String, Int, Float, Float }),
            (false, "ApplyTextStyle", Void, new[] { "UnityEngine.UI.Text", Color, Int, Bool }),
            (false, "ApplyScrollRectStyle", Void, new[] { "UnityEngine.UI.ScrollRect" })
        };

        /// <summary>
        /// Instance fields, each checked for an exactly equal declared type, so a subclass or base
        /// type fails the check.
        /// </summary>
        internal static readonly (string, string)[] Fields =
        {
            ("ValheimControlResources", "UnityEngine.UI.DefaultControls+Resources"),
            ("ValheimOrange", Color), ("ValheimBeige", Color)
        };

        /// <summary>
        /// Static properties, which need a public getter and no index parameters.
        /// </summary>
        internal static readonly (string, string)[] Properties = { ("CustomGUIFront", GameObject) };

        internal static OptionalCapability Probe(string version, OptionalTypeResolver resolve)
        {
            if (version == null || resolve == null)
                return OptionalCapability.Incompatible(Adapter, "", "Jotunn not loaded");
            try
            {
                var type = Type(Manager);
                var instance = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                // Instance must be public static, typed exactly as GUIManager, readable and not an
                // indexer.
                if (instance == null || instance.PropertyType != type || instance.GetGetMethod() == null
                    || instance.GetIndexParameters().Length != 0)
                    throw new MissingMemberException("GUIManager.Instance");
                foreach (var (isStatic, name, returns, parameters) in Methods)
                {
                    // Each parameter name is mapped through Type, and lookup uses the public
                    // instance or static binding chosen by the table flag.
                    var method = type.GetMethod(name,
                        BindingFlags.Public | (isStatic ? BindingFlags.Static : BindingFlags.Instance),
                        null, parameters.Select(Type).ToArray(), null);
                    // The return type is compared by identity, so CreateToggle must return exactly
                    // GameObject.
                    if (method == null || method.ReturnType != Type(returns))
                        throw new MissingMemberException("GUIManager." + name);
                }
                foreach (var (field, declared) in Fields)
                {
                    var api = type.GetField(field, BindingFlags.Public | BindingFlags.Instance);
                    if (api == null || api.FieldType != Type(declared))
                        throw new MissingMemberException("GUIManager." + field);
                }
                foreach (var (property, declared) in Properties)
                {
                    var api = type.GetProperty(property, BindingFlags.Public | BindingFlags.Static);
                    if (api == null || api.PropertyType != Type(declared) || api.GetGetMethod() == null
                        || api.GetIndexParameters().Length != 0)
                        throw new MissingMemberException("GUIManager." + property);
                }
                // Reached only when every table entry matched.
                return new OptionalCapability(Adapter, OptionalCapabilityState.Supported, version,
                    "GUIManager widgets, CustomGUIFront and BlockInput");
            }
            catch (Exception ex) when (OptionalFailure.Recoverable(ex))
            {
                // The message carries the failing member, for example "API shape:
                // GUIManager.CreateButton".
                return OptionalCapability.Incompatible(Adapter, version, "API shape: " + ex.Message);
            }

            // A local function capturing resolve, used both for table entries and for the manager
            // type itself.
            Type Type(string name) => name switch
            {
                Float => typeof(float), Int => typeof(int), Bool => typeof(bool), String => typeof(string), Void => typeof(void),
                _ => OptionalJotunnApi.Require(resolve, name)
            };
        }
    }
}
