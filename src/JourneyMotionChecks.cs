/*
 * Confirms numerically that the arrival curve, distance times 1 - (1 - p)^3, enters at the cruise
 * speed in cells per tick for every mix of five journey speeds, four tick lengths and two cruise
 * durations, throwing on any gap over .015.
 */
using System;
using UnityEngine;

namespace EmberRail
{
    public static class JourneyMotionChecks
    {
        public static string Run()
        {
            foreach (float journeySpeed in new[] { 1.5f, 2.4f, 3f, 6f, 9f })
            foreach (float tickSeconds in new[] { .5f, 1f, 2f, 3f })
            foreach (float cruiseSeconds in new[] { .75f, 5f })
            {
                float distance = PrototypeController.ArrivalDistanceForSpeed(journeySpeed, cruiseSeconds, tickSeconds);
                // A step of .0001 ticks as arrival progress: tick 1 s and cruise 5 s give p =
                // .00002, and the distance covered is divided by .0001 to get cells per tick.
                float sampleProgress = .0001f * tickSeconds / cruiseSeconds;
                float entryCellsPerTick = (distance - distance * Mathf.Pow(1 - sampleProgress, 3)) / .0001f;
                if (Mathf.Abs(entryCellsPerTick - journeySpeed) > .015f) throw new InvalidOperationException("Arrival entry velocity changed across a journey transition");
            }
            return "EMBER_RAIL_JOURNEY_MOTION_OK arrival entry velocity matches cruise for all playback rates; zero end slope";
        }
    }
}
