/*
 * Gives each drawn chest a stack place by grouping it together with every scene container near it.
 * It takes the XZ bounding box of the distinct, live drawn chests and widens it by Margin. It then
 * gathers every scene container inside that box and adds any drawn chest the scene list missed.
 * All their positions go to ChestStacks.Group, and only the drawn chests' places are returned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using PRILERO.Cleanup;
using PRILERO.Core.Interface;
using PRILERO.Integrations;

namespace PRILERO.Interface;

internal static class ChestStackPlaces
{
    // Slack around the drawn chests' box when their neighbours are gathered.
    internal const float Margin = 1f;

    /// <summary>
    /// Returns an empty dictionary when no live chest is given or when a recoverable failure
    /// occurs.
    /// </summary>
    internal static Dictionary<Container, StackPlace> Of(IEnumerable<Container> chests)
    {
        var result = new Dictionary<Container, StackPlace>();
        try
        {
            // Height is ignored here, so the box is two-dimensional; for example, drawn chests at
            // x 2 and x 5 give an x range of 1 to 6 after Margin.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            var drawn = new HashSet<Container>();
            foreach (Container chest in chests)
            {
                // Destroyed chests and repeats are skipped, so drawn holds each live chest once.
                if (!chest || !drawn.Add(chest)) continue;
                Vector3 at = chest.transform.position;
                if (at.x < minX) minX = at.x;
                if (at.x > maxX) maxX = at.x;
                if (at.z < minZ) minZ = at.z;
                if (at.z > maxZ) maxZ = at.z;
            }
            if (drawn.Count == 0) return result;

            minX -= Margin; maxX += Margin; minZ -= Margin; maxZ += Margin;
            var mates = new List<Container>();
            var places = new List<ChestSpot>();
            int drawnHere = 0;
            foreach (Container candidate in CleanupRunner.Scene())
            {
                if (!candidate) continue;
                Vector3 at = candidate.transform.position;
                // Every container inside the box takes part in the grouping, drawn or not.
                if (at.x < minX || at.x > maxX || at.z < minZ || at.z > maxZ) continue;
                mates.Add(candidate);
                places.Add(Spot(at));
                if (drawn.Contains(candidate)) drawnHere++;
            }
            // drawnHere counts the drawn chests found inside the box, so a smaller number means
            // the scene list lacked some of them.
            if (drawnHere < drawn.Count)
            {
                // Drawn chests the scene list missed still get a place.
                var kept = new HashSet<Container>(mates);
                foreach (Container c in drawn)
                {
                    if (kept.Contains(c)) continue;
                    mates.Add(c);
                    places.Add(Spot(c.transform.position));
                }
            }
            // mates and places are filled in step, so placeOf[i] belongs to mates[i].
            StackPlace[] placeOf = ChestStacks.Group(places, 0.35f, 2.5f);
            for (int i = 0; i < mates.Count; i++)
                if (drawn.Contains(mates[i])) result[mates[i]] = placeOf[i];
        }
        // A failure leaves no placements rather than a partial set.
        catch (Exception e) when (OptionalFailure.Recoverable(e))
        { result.Clear(); }
        return result;
    }

    internal static long Across(Vector3 from, Vector3 to) => ChestPlaceText.Across(Spot(from), Spot(to));

    internal static ChestSpot Spot(Vector3 p) => new ChestSpot(p.x, p.y, p.z);
}
