using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Transfers;
using PRILERO.Integrations;
using PRILERO.Transfers;

namespace PRILERO.Cleanup
{
    /// <summary>
    /// The list of live containers, fed by a postfix on Container.Awake, with a scene search
    /// as the fallback when patching fails or the list misses a chest.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerRegistry
    {
        private static bool active;
        private static bool verified;
        private static ManualLogSource? log;

        [HarmonyPostfix]
        private static void Added(Container __instance)
        {
            // Unity's bool conversion skips destroyed instances.
            if (__instance)
            {
                Live.Add(__instance);
            }
        }

        /// <summary>
        /// An unpatchable game build keeps the scene search.
        /// </summary>
        internal static void Initialize(Harmony harmony, ManualLogSource logger)
        {
            log = logger;
            try
            {
                // active is set only after patching succeeds. A recoverable failure leaves it
                // false, so Scene always uses the scene search.
                harmony.PatchAll(typeof(ContainerRegistry));
                active = true;
            }
            catch (Exception error) when (OptionalFailure.Recoverable(error))
            {
                logger.LogWarning("Container list turned off (" + error.GetType().Name + "); nearby chests are found by a scene search.");
            }
        }

        private static readonly List<Container> Live = [];

        /// <summary>
        /// The live containers when the list is verified (the first read is cross-checked once
        /// against a scene search); the scene search when patching failed or the cross-check
        /// caught a miss.
        /// </summary>
        internal static Container[] Scene()
        {
            if (!active)
            {
                return Search();
            }
            // Destroyed containers are dropped from the list. Inactive ones stay listed but are
            // not returned.
            Live.RemoveAll(x => !x);
            Container[] known = Live.Where(x => x.gameObject.activeInHierarchy).ToArray();
            if (verified)
            {
                return known;
            }
            // The cross-check runs only on the first call while the list is active. After that the
            // list is trusted as it is.
            verified = true;
            Container[] seen = Search();
            HashSet<Container> counted = new(known);
            // Only missed chests that are Eligible count as a miss. Ineligible chests absent from
            // the list never turn the list off.
            Container[] missed = seen.Where(x => !counted.Contains(x)
                && ChestRuleStore.Eligibility(x) == RuleEligibility.Eligible).ToArray();
            if (missed.Length == 0)
            {
                return known;
            }
            // The list stays off for the rest of the game, because nothing sets active back to
            // true.
            active = false;
            log?.LogWarning($"Container list missed {missed.Length} chest(s) such as {missed[0].GetType().Name} '{missed[0].name}'; "
                + "nearby chests are found by a scene search until the game restarts.");
            return seen;
        }

        /// <summary>
        /// With FindObjectsSortMode.None, callers must not rely on the order.
        /// </summary>
        private static Container[] Search() => UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None);
    }
}
