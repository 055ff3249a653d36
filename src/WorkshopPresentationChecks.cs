/*
 * Two runtime self-checks. TutorialTimingChecks creates five throwaway map assets and hashes their
 * JSON with 32-bit FNV-1a into a hex signature, as saved progress would store it. It then tests
 * which map edits CompatibleTutorialTimingSignature accepts for that signature.
 * WorkshopPresentationChecks, started when the workshop check flag is on the command line, drives
 * the controller into a funded preparation stop and fills the berths. It asserts the workshop
 * rules, saves HUD screenshots, and exits with code 0 on success or 1 through Check.
 */
using System.Collections;
using System.IO;
using UnityEngine;
using System;
using System.Reflection;
namespace EmberRail
{
    public static class TutorialTimingChecks
    {
        public static string Run()
        {
            // The two tables pair by map index; the compatible case moves every map from its old
            // value to the new one, for example map 1 from 240 to 210.
            int[] oldTicks = { 120, 240, 180, 180, 150 }, newTicks = { 120, 210, 120, 120, 90 };
            MapDefinition[] maps = new MapDefinition[5];
            uint oldSignature;
            string save;
            try
            {
                for (int i = 0; i < maps.Length; i++)
                {
                    // Distinct titles give each map distinct JSON, so the later title edit is
                    // certain to change the hash.
                    maps[i] = ScriptableObject.CreateInstance<MapDefinition>(); maps[i].title = "Compatibility fixture " + i; maps[i].stopTicks = oldTicks[i];
                }
                // FNV-1a: XOR in each character of each map's JSON in array order, then multiply
                // by the prime. The uint product wraps on overflow as part of the hash.
                oldSignature = 2166136261; foreach (MapDefinition map in maps) { string json = JsonUtility.ToJson(map); for (int i = 0; i < json.Length; i++) { oldSignature = (oldSignature ^ json[i]) * 16777619; } }
                // The old-data signature is kept as a saved value would be before the tick tables
                // are switched to the new revision.
                save = oldSignature.ToString("X8"); for (int i = 0; i < maps.Length; i++) { maps[i].stopTicks = newTicks[i]; }
                Require(PrototypeController.CompatibleTutorialTimingSignature(save, maps), "Known timer revision discarded compatible progress");
                maps[2].title += " changed by designer"; Require(!PrototypeController.CompatibleTutorialTimingSignature(save, maps), "Unrelated authored map change was accepted");
                // The title is restored so that only the stop tick value differs; 119 appears in
                // neither table.
                maps[2].title = "Compatibility fixture 2"; maps[2].stopTicks = 119;
                Require(!PrototypeController.CompatibleTutorialTimingSignature(save, maps), "Unknown timer revision was accepted");
                // On success save is reused as the result message that Run returns.
                save = "EMBER_RAIL_TUTORIAL_TIMING_OK known deadline migration preserves progress; unrelated route changes rejected";
            }
            finally
            {
                // The null test skips entries left empty if creation failed partway. Assets from
                // CreateInstance are removed with DestroyImmediate.
                foreach (MapDefinition map in maps) { if (map) UnityEngine.Object.DestroyImmediate(map); }
            }
            return save;
        }
        /// <summary>
        /// Throwing stops Run at the first failed rule, and the finally block still destroys the
        /// fixtures.
        /// </summary>
        static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }

    public sealed class WorkshopPresentationChecks : MonoBehaviour
    {
        public static bool Requested
        {
            // Scans the full argument list on each read for an exact match of the flag.
            get { return Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-workshop-check"); }
        }

        IEnumerator Start()
        {
            PrototypeController controller = GetComponent<PrototypeController>();
            PrototypeHUD hud = GetComponent<PrototypeHUD>();
            // Waiting one frame lets the Start methods of the other components run before the
            // controller is driven.
            yield return null;
            controller.StartRoguelike();
            // A tiny arrival time makes the loop below reach the Stop phase quickly.
            controller.Simulation.Config.arrivalSeconds = 0.1f;
            while (controller.Phase != JourneyPhase.Stop) yield return null;
            controller.TogglePause();
            IRailSimulation sim = controller.Simulation;
            SimSnapshot state = sim.State;
            // Heat, bonus fuel, hull and the ready flag are forced so the preparation below has
            // the funding its failure message expects.
            state.heat = 20f;
            state.bonusFuel = 200f;
            state.hull = 60;
            state.journeyReady = true;
            if (!Check(sim.BeginPreparation(), "Cannot prepare funded workshop fixture")) yield break;
            // Phase has a non-public setter, so reflection moves the controller into Preparation
            // to match the simulation.
            typeof(PrototypeController).GetProperty("Phase").GetSetMethod(true).Invoke(
                controller, new object[] { JourneyPhase.Preparation });
            state.robot.boarded = true;
            // Six builds: four kinds plus two crawlers, which the check below requires to sit off
            // the platform berths.
            RobotKind[] builtKinds =
            {
                RobotKind.Miner, RobotKind.Cultivator, RobotKind.Roller, RobotKind.Hauler,
                RobotKind.Crawler, RobotKind.Crawler
            };
            foreach (RobotKind kind in builtKinds)
            {
                // Each build starts with cleared action counters and only its own kind on offer,
                // so a refusal can come only from berth space.
                state.wagonActionsUsed = 0; state.wagonActionUsed = false;
                state.constructionOffers = new System.Collections.Generic.List<RobotKind> { kind };
                if (!Check(controller.BuildRobot(kind), "Cannot fill a distinct berth for " + kind))
                    yield break;
            }

            state.wagonActionsUsed = 0; state.wagonActionUsed = false;
            state.constructionOffers = new System.Collections.Generic.List<RobotKind>
                { RobotKind.Worker, RobotKind.Miner, RobotKind.Crawler };
            // Refused creation must be atomic: the checkpoint string before and after the failed
            // Worker build must match exactly.
            string checkpointBefore = sim.CaptureCheckpoint();
            if (!Check(!controller.BuildRobot(RobotKind.Worker) && checkpointBefore == sim.CaptureCheckpoint(),
                "Full platform creation changed state")) yield break;
            foreach (RobotState robot in state.robots)
                if (!Check(robot.kind != RobotKind.Crawler ||
                           !TrainLayout.IsPlatform(sim.Config, robot.position, state.trainOffset),
                    "Crawler occupies a platform berth")) yield break;

            // The folder name drops the dots from the application version, so version 1.2 writes
            // to workshop-v12.
            string directory = Path.Combine(Environment.CurrentDirectory, "Logs",
                "workshop-v" + Application.version.Replace(".", ""));
            Directory.CreateDirectory(directory);
            controller.OpenPassengerWorkshop();
            // Set writes private HUD fields by name; a name that no field has makes GetField
            // return null and SetValue throw.
            Set(hud, "workshopWasOpen", true); Set(hud, "workshopTab", 0);
            Set(hud, "workshopKind", RobotKind.Worker);
            // Waiting for the end of the frame lets the opened workshop render before the
            // screenshot; the realtime pause lets the capture complete before the HUD changes.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, "01-platform-full.png"));
            yield return new WaitForSecondsRealtime(0.2f);
            Set(hud, "workshopKind", RobotKind.Crawler);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, "02-crawler-roof-available.png"));
            yield return new WaitForSecondsRealtime(0.2f);
            controller.ClosePassengerWorkshop();

            // In preparation, capacity is a paid action and the offer set is shuffled.
            var oldOffers = new System.Collections.Generic.List<RobotKind>(sim.ConstructionOffers);
            if (!Check(controller.ExpandFuelCapacity(), "Funded capacity action failed")) yield break;
            // Passes only when at least one offer after the action is a kind that was not offered
            // before.
            if (!Check(sim.ConstructionOffers.Exists(k => !oldOffers.Contains(k)),
                "Action only shuffled the same three offers")) yield break;
            Debug.Log("EMBER_RAIL_WORKSHOP_OK full-platform creation atomic; separate hitch/roofs; "
                + "two rooftop crawlers; successful action changes offers");
            // With the hold flag the workshop is left open on a full platform and the app keeps
            // running instead of quitting.
            if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-ui-hold"))
            {
                state.wagonActionsUsed = 0; state.wagonActionUsed = false;
                state.constructionOffers = new System.Collections.Generic.List<RobotKind>
                    { RobotKind.Worker, RobotKind.Miner, RobotKind.Crawler };
                controller.OpenPassengerWorkshop();
                Set(hud, "workshopWasOpen", true); Set(hud, "workshopTab", 0);
                Set(hud, "workshopKind", RobotKind.Worker);
                Debug.Log("EMBER_RAIL_WORKSHOP_HOLD full platform, free roofs; no-save fixture");
                yield break;
            }
            Application.Quit(0);
        }

        static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(target, value);
        }

        /// <summary>
        /// Logs a failure marker and requests exit code 1. Application.Quit does not halt the
        /// coroutine, so callers stop with yield break when this returns false.
        /// </summary>
        static bool Check(bool condition, string message)
        {
            if (!condition)
            {
                Debug.LogError("EMBER_RAIL_WORKSHOP_FAILED " + message);
                Application.Quit(1);
            }
            return condition;
        }
    }
}
