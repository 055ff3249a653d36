/*
 * Drives the real controller through a rendered journey and fails, by logging and quitting with
 * code 1, when any boarded rider's displayed position drifts relative to the train. Start shortens
 * timings, waits for the first stop, pauses, builds the fixture, records each rider's berth, then
 * departs and waits through preparation and arrival before comparing speeds and berths.
 * LateUpdate, active while monitoring is set, re-checks berths every frame, accumulates per-phase
 * visual speed, measures arrival deceleration error, tracks smoke and takes one screenshot per
 * phase. A second leg saves mid-departure, returns to the menu and resumes, comparing speed,
 * playback multiplier and checkpoint text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EmberRail
{
    // Interactive rendered-scene check for one continuous idle/depart/travel/
    // preparation/arrive/continue journey, including a full seven-model,
    // two-wagon crew. Role berths are relative to the train and must not shift.
    [DefaultExecutionOrder(400)]
    public sealed class JourneyContinuityPresentationChecks : MonoBehaviour
    {
        public static bool Requested => Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-continuity-check");

        PrototypeController controller;
        PrototypeWorldView view;
        /// <summary>
        /// Train-relative display position of each rider, keyed by robot id, recorded once before
        /// departure.
        /// </summary>
        readonly Dictionary<int, Vector3> berths = new Dictionary<int, Vector3>();
        /// <summary>
        /// Running sum and count of visual speed samples per phase; MeanSpeed divides them.
        /// </summary>
        readonly Dictionary<JourneyPhase, float> speedSums = new Dictionary<JourneyPhase, float>();
        readonly Dictionary<JourneyPhase, int> speedCounts = new Dictionary<JourneyPhase, int>();
        /// <summary>
        /// Phases that already have a screenshot, so each phase is captured at most once.
        /// </summary>
        readonly HashSet<JourneyPhase> captured = new HashSet<JourneyPhase>();
        string directory;
        float began, previousOffset, previousProgress;
        /// <summary>
        /// Largest berth drift seen so far, and largest gap between measured and expected arrival
        /// speed.
        /// </summary>
        float maxBerthError, maxArrivalSpeedError;
        JourneyPhase previousPhase; int maxSmoke;
        /// <summary>
        /// failed is set by the first failing Check and stops further checks and coroutine steps.
        /// </summary>
        bool monitoring, failed;

        IEnumerator Start()
        {
            controller = GetComponent<PrototypeController>();
            view = GetComponent<PrototypeWorldView>();
            directory = Path.Combine(Environment.CurrentDirectory, "Logs", "continuity-v" + Application.version.Replace(".", ""));
            Directory.CreateDirectory(directory);
            began = Time.realtimeSinceStartup;
            yield return null; yield return null;
            controller.StartRoguelike();
            IRailSimulation sim = controller.Simulation;
            // These shortened timings are what the 30 second TimedOut budget is measured against.
            sim.Config.tickSeconds = .25f; sim.Config.arrivalSeconds = 1.25f; sim.Config.travelSeconds = .8f;
            sim.Config.departureAccelerationSeconds = .4f; sim.Config.departureSpeedMultiplier = 3f;
            while (controller.Phase != JourneyPhase.Stop) { if (TimedOut()) yield break; yield return null; }
            // Pausing at the stop holds the simulation while the fixture is edited.
            controller.TogglePause();

            SimSnapshot state = sim.State;
            // Heat, fuel and the preparing flags are set up for BuildRobot; each pass offers the
            // wanted role first and resets the wagon action counters so another build is allowed.
            state.heat = 20; state.bonusFuel = 150; state.journeyReady = state.preparing = true;
            RobotKind[] roles = { RobotKind.Miner, RobotKind.Hauler, RobotKind.Crawler, RobotKind.Cultivator, RobotKind.Roller, RobotKind.Crawler };
            for (int i = 0; i < roles.Length; i++)
            {
                state.constructionOffers = new List<RobotKind> { roles[i], RobotKind.Worker, RobotKind.Miner };
                state.wagonActionsUsed = 0; state.wagonActionUsed = false;
                if (!Check(sim.BuildRobot(roles[i]), "Cannot prepare seven-model rendered fixture")) yield break;
            }
            // This is a rendered fixture, not a save. Completed preparation
            // must not leave an unfunded travel/depart request active.
            state.travelPaid = state.journeyReady = state.preparing = false; state.enemies.Clear();
            // Two passenger cars; platform start and rail row are read for train offset 0.
            sim.Config.passengerCars = state.passengerCars = 2; int start = TrainLayout.PlatformStart(sim.Config, 0), y = TrainLayout.RailY(sim.Config);
            // Haulers go to the rear hitch, crawlers onto the locomotive at +1 for index 3 and +2
            // otherwise so the two crawlers take different cells, and everyone else to platform
            // start plus the lane for their index.
            int[] lanes = { 3, 0, 0, 0, 1, 2, 3 };
            for (int i = 0; i < state.robots.Count; i++)
            {
                RobotState robot = state.robots[i];
                robot.position = robot.kind == RobotKind.Hauler ? TrainLayout.RearHitch(sim.Config, 0) : robot.kind == RobotKind.Crawler
                    ? new Vector2Int(TrainLayout.LocomotiveStart(sim.Config, 0) + (i == 3 ? 1 : 2), y)
                    : new Vector2Int(start + lanes[i], y);
                robot.boarded = true; robot.evacuating = false;
            }
            // One frame plus its end lets the view render the new positions before they are
            // sampled.
            yield return null; yield return new WaitForEndOfFrame();
            foreach (RobotState robot in state.robots)
            {
                Vector3 relative = RelativePosition(robot.id);
                // Each rider's x must lie within .241 of its grid distance from the furnace, and
                // an infinite x is rejected.
                if (!Check(!float.IsInfinity(relative.x) && Mathf.Abs(relative.x - (robot.position.x - state.furnace.x)) <= .241f,
                    "Fixture roster was sampled before its first rendered update")) yield break;
                berths.Add(robot.id, relative);
            }
            controller.TogglePause(); controller.Depart();
            // Previous values are primed here so the first LateUpdate speed is not measured from
            // zero.
            previousPhase = controller.Phase; previousOffset = controller.VisualTrainOffset; previousProgress = controller.TransitionProgress; monitoring = true;
            while (controller.Phase != JourneyPhase.Preparation) { if (failed || TimedOut()) yield break; yield return null; }
            if (!Check(controller.WorldSelectionEnabled, "Preparation blocks selection on the train")) yield break;
            yield return new WaitForSecondsRealtime(1.3f);
            // At least 6 smoke puffs must have been visible in some monitored frame.
            if (!Check(maxSmoke >= 6, "Moving locomotive has no visible smoke plume")) yield break;
            // Departure must have been sampled (MeanSpeed gives -1 otherwise), and each
            // neighbouring pair of phase means must differ by less than .3 cells per second.
            if (!Check(MeanSpeed(JourneyPhase.Departure) > 0 && Mathf.Abs(MeanSpeed(JourneyPhase.Departure) - MeanSpeed(JourneyPhase.Travel)) < .3f
                && Mathf.Abs(MeanSpeed(JourneyPhase.Travel) - MeanSpeed(JourneyPhase.Preparation)) < .3f,
                "Displayed speed breaks between departure, travel and preparation")) yield break;
            yield return new WaitForEndOfFrame();
            controller.ContinueJourney();
            while (controller.Phase != JourneyPhase.Stop) { if (failed || TimedOut()) yield break; yield return null; }
            controller.TogglePause(); yield return new WaitForEndOfFrame();
            CheckBerths();
            if (failed) yield break;
            // One berth was recorded for each rider before departure, so the arrived roster must
            // hold as many.
            if (!Check(berths.Count == sim.State.robots.Count && maxArrivalSpeedError < .3f, "Arrival changed velocity or lost a rider")) yield break;
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, "05-arrived-same-berths.png"));
            // The short wait lets the screenshot be written before monitoring stops.
            yield return new WaitForSecondsRealtime(.2f); monitoring = false;
            Debug.Log("EMBER_RAIL_CONTINUITY_OK dep=" + MeanSpeed(JourneyPhase.Departure).ToString("F3") + " travel=" + MeanSpeed(JourneyPhase.Travel).ToString("F3")
                + " preparation=" + MeanSpeed(JourneyPhase.Preparation).ToString("F3") + " arrivalError=" + maxArrivalSpeedError.ToString("F4") + " berthError=" + maxBerthError.ToString("F5") + " smoke=" + maxSmoke
                + "; six roles+second rooftop crawler; actual rendered transitions; no-save fixture");

            // Save/continue during a rendered departure without completing the
            // animation. The newer 2x playback selection must survive, as must
            // the partial acceleration and exact checkpoint.
            controller.SetSpeed(2); controller.TogglePause(); controller.Depart();
            // Speed 2 is chosen before departing; the loop waits until the departure multiplier
            // reaches 2 or the phase ends.
            while (controller.Phase == JourneyPhase.Departure && controller.DeparturePlaybackMultiplier < 2f)
            {
                if (TimedOut()) yield break; yield return null;
            }
            yield return new WaitForEndOfFrame();
            float checkpointMultiplier = controller.DeparturePlaybackMultiplier;
            string checkpointBeforeResume = sim.CaptureCheckpoint();
            // The speed is changed to .5 on the menu before resuming, so a resume that kept the
            // menu speed fails the next check.
            controller.ReturnToMenu(); controller.SetSpeed(.5f); controller.ContinueSavedRun();
            // Resume must bring back speed 2, the same multiplier and an identical checkpoint
            // string.
            if (!Check(controller.Phase == JourneyPhase.Departure && Mathf.Abs(controller.Speed - 2) < .0001f
                && Mathf.Abs(controller.DeparturePlaybackMultiplier - checkpointMultiplier) < .0001f
                && sim.CaptureCheckpoint() == checkpointBeforeResume, "Resuming departure changed playback, acceleration or simulation state")) yield break;
            yield return null; yield return new WaitForEndOfFrame(); CheckBerths(); if (failed) yield break;
            Debug.Log("EMBER_RAIL_CONTINUITY_RESUME_OK playback2; partial acceleration restored; checkpoint and rendered berths unchanged");
            // Quits with code 0 only after both the journey and the resume leg have passed.
            Application.Quit(0);
        }

        /// <summary>
        /// Uses the same failed flag as Start, so a berth failure here also ends the coroutine at
        /// its next check.
        /// </summary>
        void LateUpdate()
        {
            if (!monitoring || failed) return;
            CheckBerths(); if (failed) return;
            JourneyPhase phase = controller.Phase; float offset = controller.VisualTrainOffset, progress = controller.TransitionProgress;
            float delta = Mathf.Min(.1f, Time.unscaledDeltaTime);
            // Speed is measured only when the phase is unchanged since the last frame, so offsets
            // from two phases are never mixed; the frame time used is capped at .1 s.
            if (phase == previousPhase && delta > .0001f)
            {
                float speed = (offset - previousOffset) / delta;
                // The first tick after boarding is intentionally ignored; after
                // that, one rendered cell is one simulation cell per tick.
                if ((phase == JourneyPhase.Departure && controller.DeparturePlaybackMultiplier > 2.999f && controller.Simulation.State.trainOffset > 2)
                    || (phase == JourneyPhase.Travel && progress < .95f) || phase == JourneyPhase.Preparation)
                {
                    if (!speedSums.ContainsKey(phase)) { speedSums[phase] = 0; speedCounts[phase] = 0; }
                    speedSums[phase] += speed; speedCounts[phase]++;
                }
                if (phase == JourneyPhase.Arrival)
                {
                    // The expected speed is cruise speed times (1 - p)^2 at the midpoint of the
                    // two progress samples; at p .5 it is a quarter of cruise.
                    float midProgress = (progress + previousProgress) * .5f;
                    float expected = controller.CruiseVisualSpeed * Mathf.Pow(1 - midProgress, 2);
                    maxArrivalSpeedError = Mathf.Max(maxArrivalSpeedError, Mathf.Abs(speed - expected));
                }
            }
            maxSmoke = Mathf.Max(maxSmoke, view.VisibleSmokePuffs);
            // Departure and arrival are captured past 40% progress, travel past 20%, preparation
            // on its first monitored frame.
            if (!captured.Contains(phase) && ((phase == JourneyPhase.Departure && progress > .4f) || (phase == JourneyPhase.Travel && progress > .2f)
                || phase == JourneyPhase.Preparation || (phase == JourneyPhase.Arrival && progress > .4f)))
            { captured.Add(phase); ScreenCapture.CaptureScreenshot(Path.Combine(directory, phase + ".png")); }
            previousPhase = phase; previousOffset = offset; previousProgress = progress;
        }

        Vector3 RelativePosition(int id)
        {
            IRailSimulation sim = controller.Simulation;
            // Subtracts the furnace cell plus the current visual offset, and the rail row as z, so
            // a rider carried by the train keeps a constant result.
            return view.RobotDisplayPosition(id) - new Vector3(TrainLayout.Furnace(sim.Config, 0).x + controller.VisualTrainOffset, 0, TrainLayout.RailY(sim.Config));
        }

        void CheckBerths()
        {
            foreach (KeyValuePair<int, Vector3> berth in berths)
            {
                float error = Vector3.Distance(berth.Value, RelativePosition(berth.Key));
                maxBerthError = Mathf.Max(maxBerthError, error);
                // Drift of .012 or more fails, and the loop stops at the first failure.
                if (!Check(error < .012f, "A rider changed its displayed berth in " + controller.Phase + " id=" + berth.Key + " error=" + error)) return;
            }
        }

        /// <summary>
        /// Returns -1 when a phase has no samples.
        /// </summary>
        float MeanSpeed(JourneyPhase phase) => speedCounts.TryGetValue(phase, out int n) && n > 0 ? speedSums[phase] / n : -1;

        bool TimedOut()
        {
            // The limit is 30 seconds of real time since began.
            if (Time.realtimeSinceStartup - began <= 30f) return false;
            Check(false, "Rendered journey exceeded30seconds"); return true;
        }

        bool Check(bool condition, string reason)
        {
            if (condition) return true;
            // Only the first failure logs and quits; later ones just return false.
            if (!failed) { failed = true; Debug.LogError("EMBER_RAIL_CONTINUITY_FAILED " + reason); Application.Quit(1); }
            return false;
        }
    }
}
