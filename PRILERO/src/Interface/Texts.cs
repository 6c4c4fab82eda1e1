using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using PRILERO.Core.Messages;
using PRILERO.Integrations;

namespace PRILERO.Interface
{
    // Text comes from a resource and stays English unless Jotunn gives back a line of its own for the current
    // language - then that line stands.
    //
    // Changing the game's language is followed when Valheim announces it: every listener to Changed redraws
    // its lines from here.
    internal static class Texts
    {
        /// <summary>
        /// Load reads the embedded resource under this exact name. If the name does not match, the
        /// catch below logs it and the text stays empty.
        /// </summary>
        internal const string Resource = "PRILERO.Translations.English.prilero.json";
        static CustomLocalization jotunn;
        static ManualLogSource log;
        /// <summary>
        /// Ordinal, so keys match exactly and case-sensitively. It starts empty, so before Load, or
        /// after a failed read, Lookup returns null for every key.
        /// </summary>
        static Dictionary<string, string> english = new Dictionary<string, string>(StringComparer.Ordinal);
        static bool listening;

        // Raised when the game's language changes, so the same Lookup reads in the new language. Listening
        // twice would draw twice, so the whole thing is guarded to one listen.
        internal static event Action Changed;

        internal static void Load(ManualLogSource logger)
        {
            log = logger;
            string json;
            try
            {
                // The ?? throw turns a missing resource into an exception, which the catch below
                // handles together with read and parse errors.
                using (Stream stream = typeof(Texts).Assembly.GetManifestResourceStream(Resource)
                       ?? throw new FileNotFoundException("The embedded English text is missing.", Resource))
                using (StreamReader reader = new StreamReader(stream))
                {
                    json = reader.ReadToEnd();
                    // Assigned only after Parse returns, so a parse that throws leaves the
                    // dictionary empty rather than half-filled.
                    english = FlatJson.Parse(json);
                }
            }
            catch (Exception error) when (!(error is OutOfMemoryException))
            {
                // Without the English there is nothing to show; keys stay visible.
                logger.LogError("PRILERO's English text could not be read, so its messages show as [keys]: "
                    + error.GetType().Name + ": " + error.Message);
                // Returning here skips Jotunn. It doesn't matter, because Lookup finds no key in
                // the empty dictionary before it ever reaches Jotunn.
                return;
            }
            try
            {
                jotunn = LocalizationManager.Instance.GetLocalization();
                // The same English text is registered with Jotunn, so a language without its own
                // line for a key still has the English one there.
                jotunn.AddJsonFile("English", json);
            }
            catch (Exception error) when (!(error is OutOfMemoryException))
            {
                // Jotunn is unavailable; the English loaded above still stands.
                jotunn = null;
                logger.LogWarning("Jotunn could not take PRILERO's text, so PRILERO shows English: "
                    + error.GetType().Name + ": " + error.Message);
            }
        }

        // Listened to once, however often this is called.
        internal static void Listen()
        {
            if (listening) return;
            // Set before subscribing, so a subscription that throws is not tried again on a later
            // call. If the second += throws, the first one stays subscribed.
            listening = true;
            try
            {
                Localization.OnLanguageChange += Raise;
                // A translation added after start also redraws, not just a language switch.
                LocalizationManager.OnLocalizationAdded += Raise;
            }
            catch (Exception error) when (OptionalFailure.Recoverable(error))
            {
                // Text keeps the language it started in until the game restarts.
                log?.LogWarning("PRILERO text won't follow a language change until the game restarts: "
                    + error.GetType().Name + ": " + error.Message);
            }
        }

        /// <summary>
        /// Counts every raise, even one with no listeners. A caller that kept the earlier value can
        /// tell its text was drawn before a change.
        /// </summary>
        internal static int Generation { get; private set; }

        static void Raise()
        {
            Generation++;
            // Copied to a local so it can't turn null between the check and the walk.
            Action changed = Changed;
            if (changed == null) return;
            // One panel that cannot read or draw must not stop the next from catching up.
            foreach (Action each in changed.GetInvocationList())
            {
                try
                {
                    each();
                }
                catch (Exception error) when (OptionalFailure.Recoverable(error))
                {
                    log?.LogWarning("Redrawing PRILERO text after a language change failed: "
                        + error.GetType().Name + ": " + error.Message);
                }
            }
        }

        internal static string Get(Message message)
        {
            return MessageFormat.Format(message, Lookup, null, Tint);
        }

        internal static string Get(string key)
        {
            return Get(Message.Of(key));
        }

        // A tooltip: its main line and the rest.
        internal static (string Main, string Extra) Get(Tooltip tooltip)
        {
            return tooltip.Format(Lookup, null, Tint);
        }

        // Text without PRILERO's own colours.
        internal static string Plain(Message message)
        {
            return MessageFormat.Format(message, Lookup, null, null);
        }

        // The English text, whatever the game's language.
        internal static string English(Message message)
        {
            // Skips Jotunn entirely. A key missing from the resource gives null here too.
            return MessageFormat.Format(message,
                key => english.TryGetValue(key, out string value) ? value : null, null, null);
        }

        // The same as above, when several lines are drawn together.
        internal static string Get(MessageList list)
        {
            return MessageFormat.Format(list, Lookup, null, Tint);
        }

        // The same, without colours.
        internal static string Plain(MessageList list)
        {
            return MessageFormat.Format(list, Lookup, null, null);
        }

        internal static string English(MessageList list)
        {
            return MessageFormat.Format(list,
                key => english.TryGetValue(key, out string value) ? value : null, null, null);
        }

        internal static (string Main, string Extra) English(Tooltip tooltip)
        {
            return tooltip.Format(key => english.TryGetValue(key, out string value) ? value : null, null, null);
        }

        internal static string Escape(string text)
        {
            // Angle brackets become single guillemets, so text can't open or close a rich-text
            // tag. For example, "<b>" shows as "‹b›".
            return text.Replace("<", "‹").Replace(">", "›");
        }

        // The one shade of each colour; Tint below uses it.
        internal static string Color(Tone tone)
        {
            switch (tone)
            {
                case Tone.Heading: return "#E8B04A";
                case Tone.Aside: return "#F0A64A";
                case Tone.Dim: return "#A0957F";
                case Tone.Value: return "#F0C050";
                // A named colour rather than hex. Unity rich text accepts both.
                case Tone.On: return "orange";
                case Tone.Cleared: return "#7FD47F";
                case Tone.Problem: return "#EF6B5B";
                // An unlisted tone draws in the heading shade.
                default: return "#E8B04A";
            }
        }

        static string Tint(Tone tone, string text)
        {
            // For example, Tint(Tone.Problem, "x") gives "<color=#EF6B5B>x</color>". The text
            // itself is not escaped.
            return "<color=" + Color(tone) + ">" + text + "</color>";
        }

        static string Lookup(string key)
        {
            // Only keys shipped in the English resource are translated. A key Jotunn knows but the
            // resource lacks still gives null.
            if (!english.TryGetValue(key, out string fallback))
            {
                return null;
            }
            if (jotunn == null)
            {
                return fallback;
            }
            // Jotunn keys carry a "$" prefix. A reply starting "[$" is taken as Jotunn having no
            // line, and the English stands.
            string bundled = jotunn.TryTranslate("$" + key);
            if (!string.IsNullOrEmpty(bundled) && !bundled.StartsWith("[$", StringComparison.Ordinal))
            {
                return bundled;
            }
            return fallback;
        }
    }
}
