/*
 * Zen's highlight API is found by reflection, and the result reports how much of it can be used.
 * Probe resolves the Highlight, Piece and Color types, checks that Highlight is a static class,
 * and matches Select and Unselect by exact signature. Any mismatch throws, and the catch turns it
 * into an Incompatible capability. Optional then looks for the readback parts and drops whatever
 * doesn't match, leaving the capability Supported without them. The methods found come back in an
 * Api through the out parameter, which stays null unless the probe succeeds.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using PRILERO.Core.Classification;
using PRILERO.Integrations;

namespace PRILERO.Interface
{
    // Zen is asked about by reflection rather than referenced.
    internal static class ZenHighlightCapability
    {
        /// <summary>
        /// Outline and OutlineColor are either both set or both null, so Reads being true means all
        /// three readback members are present.
        /// </summary>
        internal sealed class Api
        {
            internal Api(MethodInfo select, MethodInfo unselect, MethodInfo count, Type outline,
                MethodInfo outlineColor)
            {
                Select = select;
                Unselect = unselect;
                Count = count;
                Outline = outline;
                OutlineColor = outlineColor;
            }
            internal MethodInfo Select { get; }
            internal MethodInfo Unselect { get; }
            // Optional: null when this Zen can't say.
            internal MethodInfo Count { get; }
            internal MethodInfo OutlineColor { get; }
            internal Type Outline { get; }
            internal bool Reads { get { return Count != null && Outline != null; } }
        }

        internal const string Adapter = "zen-highlight";
        internal const string PluginGuid = "ZenDragon.Zen.ModLib";
        internal const string Highlight = "Zen.Lib.Highlight";
        internal const string Outline = "Zen.Components.QuickOutline";
        internal const string Piece = "Piece";
        internal const string Color = "UnityEngine.Color";

        internal static OptionalCapability Probe(string version, OptionalTypeResolver resolve, out Api api)
        {
            api = null;
            // Missing version or resolver counts as absent, not as an error.
            if (version == null || resolve == null)
            {
                return OptionalCapability.Absent(Adapter);
            }
            try
            {
                Type highlight = OptionalJotunnApi.Require(resolve, Highlight);
                Type piece = OptionalJotunnApi.Require(resolve, Piece);
                Type color = OptionalJotunnApi.Require(resolve, Color);
                // A static class is the only kind of type that reflection shows as both abstract
                // and sealed.
                if (!highlight.IsAbstract || !highlight.IsSealed)
                {
                    throw new MissingMemberException("Zen.Lib.Highlight is not a static class");
                }
                // Select must return void and take exactly Piece, float, bool, Color and Action in
                // that order; other overloads are ignored and the first match wins.
                MethodInfo select = highlight.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(method => method.Name == "Select"
                        && method.ReturnType == typeof(void)
                        && !method.IsGenericMethodDefinition
                        && method.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(
                            new[] { piece, typeof(float), typeof(bool), color, typeof(Action) }))
                    .FirstOrDefault();
                if (select == null)
                {
                    throw new MissingMemberException(
                        Highlight + ".Select(" + Piece + ", float, bool, Color, Action)");
                }
                // Unselect must take exactly one Piece; a non-void return is treated as missing.
                MethodInfo unselect = highlight.GetMethod("Unselect",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { piece }, null);
                if (unselect == null || unselect.ReturnType != typeof(void))
                {
                    throw new MissingMemberException(Highlight + ".Unselect(" + Piece + ")");
                }
                (MethodInfo count, Type outline, MethodInfo outlineColor, string absent)
                    = Optional(resolve, highlight, color);
                api = new Api(select, unselect, count, outline, outlineColor);
                return new OptionalCapability(
                    Adapter,
                    OptionalCapabilityState.Supported,
                    version,
                    "Highlight.Select and Unselect" + (api.Reads
                        ? "; reads Count and the outline colour"
                        : "; without " + absent + ", other mods' highlights can't be told apart"));
            }
            catch (Exception error) when (OptionalFailure.Recoverable(error))
            {
                // The message names the member that failed to match.
                return OptionalCapability.Incompatible(Adapter, version, "API shape: " + error.Message);
            }
        }

        // The readback is optional: its absence leaves Select and Unselect working, and what's missing is
        // named.
        static (MethodInfo count, Type outline, MethodInfo outlineColor, string absent) Optional(
            OptionalTypeResolver resolve, Type highlight, Type color)
        {
            // A Count getter that isn't a parameterless int is discarded; Select and Unselect keep
            // working without it.
            MethodInfo count = highlight.GetProperty("Count", BindingFlags.Public | BindingFlags.Static)?.GetGetMethod();
            if (count != null)
            {
                if (count.ReturnType != typeof(int) || count.GetParameters().Length != 0)
                {
                    count = null;
                }
            }
            Type outline = null;
            // A failure to resolve the outline type only leaves it null.
            try { outline = resolve(Outline); } catch (Exception error) when (OptionalFailure.Recoverable(error)) { }
            MethodInfo outlineColor = outline?.GetProperty("OutlineColor",
                BindingFlags.Public | BindingFlags.Instance)?.GetGetMethod();
            if (outlineColor != null)
            {
                if (outlineColor.ReturnType != color || outlineColor.GetParameters().Length != 0)
                {
                    outlineColor = null;
                }
            }
            // The outline type is also dropped unless it derives from a Unity component.
            if (outline == null || outlineColor == null || !IsComponent(outline))
            {
                outline = null;
                outlineColor = null;
            }
            // For example, with Count found and no outline this reads "the outline colour", and
            // with both found the returned text is empty.
            string absent = count == null && outline == null ? "Highlight.Count and the outline colour"
                : count == null ? "Highlight.Count" : "the outline colour";
            return (count, outline, outlineColor, count != null && outline != null ? "" : absent);
        }

        /// <summary>
        /// Base types are compared by full name, starting above the type itself; any of the three
        /// names counts.
        /// </summary>
        static bool IsComponent(Type type)
        {
            for (Type walk = type.BaseType; walk != null; walk = walk.BaseType)
            {
                string name = walk.FullName;
                if (name == "UnityEngine.MonoBehaviour" || name == "UnityEngine.Component"
                    || name == "UnityEngine.Behaviour")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
