/*
 * Keeps a list of containers by postfixing Container.Awake, and Scene returns the active ones. If
 * the patch cannot be applied, or the first Scene call finds an eligible chest the list lacks,
 * Scene switches to a full FindObjectsByType search from then on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PRILERO.Transfers;

namespace PRILERO.Cleanup
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerRegistry
    {
        private static readonly List<Container> Live = new List<Container>();
        private static bool active;
        private static bool verified;
        private static ManualLogSource log;

        [HarmonyPostfix]
        private static void Added(Container __instance) { if (__instance) Live.Add(__instance); }

        /// <summary>
        /// If PatchAll throws a recoverable error, active stays false and every Scene call searches
        /// the scene.
        /// </summary>
        internal static void Initialize(HarmonyLib.Harmony harmony, ManualLogSource logger)
        {
            log = logger;
            try
            {
                harmony.PatchAll(typeof(ContainerRegistry));
                active = true;
            }
            catch (Exception error) when (Integrations.OptionalFailure.Recoverable(error))
            {
                logger.LogWarning("Container list turned off (" + error.GetType().Name + "); nearby chests are found by a scene search.");
            }
        }

        internal static Container[] Scene()
        {
            if (!active) return Search();
            // Destroyed Unity objects compare as false and are pruned. Inactive containers stay
            // listed but are filtered out.
            Live.RemoveAll(x => !x);
            var listed = Live.Where(x => x.gameObject.activeInHierarchy).ToArray();
            if (verified) return listed;
            // The first request also searches the scene: a chest the list never saw would
            // hide a candidate forever.
            verified = true;
            var found = Search();
            var known = new HashSet<Container>(listed);
            // Only missed chests that are eligible for rules turn the list off. Missed ineligible
            // ones are ignored.
            var missed = found.Where(x => !known.Contains(x) && ChestRuleStore.Eligibility(x) == RuleEligibility.Eligible).ToArray();
            if (missed.Length == 0) return listed;
            active = false;
            log?.LogWarning($"Container list missed {missed.Length} chest(s) such as {missed[0].GetType().Name} "
                            + $"'{missed[0].name}'; " + "nearby chests are found by a scene search until the game restarts.");
            return found;
        }

        private static Container[] Search() => UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
    }
}
