/*
 * Runs a scripted UI fixture as a Unity coroutine. It starts a roguelike run and waits for the
 * first stop. It then forces a funded preparation state, builds a six-robot roster and checks
 * layout sizes and how carrot cards move between hand and presets. Along the way it saves
 * screenshots at 1600x900 and then 1280x720. Non-public HUD fields and controller or simulation
 * members are reached through reflection. Every check goes through Check, which logs a failure
 * marker and quits with code 1; a full pass logs a success marker and quits with 0 unless a hold
 * flag is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EmberRail
{
    /// <summary>Isolated visual fixture checks. Inert without --jam-ui096-check.</summary>
    public sealed class UiPresentationChecks096 : MonoBehaviour
    {
        public static bool Requested { get { return HasArgument("--jam-ui096-check"); } }

        /// <summary>
        /// Exact, case-sensitive match against the process arguments.
        /// </summary>
        private static bool HasArgument(string name) => Array.Exists(Environment.GetCommandLineArgs(), a => a == name);

        private IEnumerator Start()
        {
            // Check only asks the application to quit, so each failed check is followed by yield
            // break to stop the coroutine itself.
            if (!Check(HasArgument("--jam-silent") && HasArgument("--jam-no-save"), "Fixture requires --jam-silent --jam-no-save")) yield break;
            PrototypeController controller = GetComponent<PrototypeController>();
            PrototypeHUD hud = GetComponent<PrototypeHUD>();
            // The 0.3 s realtime wait gives the resolution change time to apply before the next
            // steps run.
            Screen.SetResolution(1600, 900, false); yield return new WaitForSecondsRealtime(0.3f);
            controller.StartRoguelike();
            // A short arrival time lets the loop below reach Stop quickly. The loop checks a
            // 10-second realtime deadline once per frame.
            controller.Simulation.Config.arrivalSeconds = 0.1f;
            float deadline = Time.realtimeSinceStartup + 10f;
            while (controller.Phase != JourneyPhase.Stop) { if (!Check(Time.realtimeSinceStartup < deadline, "Arrival timeout")) yield break; yield return null; }
            // Pausing first stops the simulation from advancing while the fixture edits its state.
            if (!controller.Paused) controller.TogglePause();
            IRailSimulation sim = controller.Simulation; SimSnapshot state = sim.State;
            state.heat = 20f; state.bonusFuel = 200f;
            state.journeyReady = true;
            // Heat and fuel are seeded first so this preparation counts as funded, per its failure
            // message.
            if (!Check(sim.BeginPreparation(), "Cannot prepare funded fixture")) yield break;
            // The Phase setter is non-public, so SetPhase reaches it through reflection.
            SetPhase(controller, JourneyPhase.Preparation);
            state.robot.boarded = true;
            RobotKind[] builtKinds = { RobotKind.Miner, RobotKind.Cultivator, RobotKind.Roller, RobotKind.Hauler, RobotKind.Crawler, RobotKind.Crawler };
            // The action counters are reset and the offer list is narrowed to one kind before each
            // build, so every BuildRobot call starts from a fresh state. The six builds include
            // two Crawlers.
            foreach (RobotKind k in builtKinds) { state.wagonActionsUsed = 0; state.wagonActionUsed = false; state.constructionOffers = new List<RobotKind> { k }; if (!Check(controller.BuildRobot(k), "Cannot build fixture robot " + k)) yield break; }
            state.wagonActionsUsed = 0; state.wagonActionUsed = false; controller.SelectRobot(0);
            foreach (RobotState r in state.robots) r.experience = 17;
            // Six entries must be visible, and the selector at index 5 must end inside RosterArea.
            if (!Check(PrototypeHUD.RosterVisibleCount(state, 0) == 6 && PrototypeHUD.RobotSelectorRect(5, state, 0).yMax <= PrototypeHUD.RosterArea.yMax, "Compact roster exceeds its area")) yield break;
            Rect rollerSelector = PrototypeHUD.RobotSelectorRect(3, state, 0);
            // Worked example: a height of 88 gives (88 - 12) / 4 - 1 = 18, which just passes.
            if (!Check((rollerSelector.height - 12f) / 4f - 1f >= 18f, "Roller preset controls are too small")) yield break;
            // Dots are stripped from the version; for example, "0.9.6" gives the folder "ui-v096".
            string dir = Path.Combine(Environment.CurrentDirectory, "Logs", "ui-v" + Application.version.Replace(".", ""));
            Directory.CreateDirectory(dir);
            yield return Capture(dir, "01-seven-crew-xp.png");
            List<CardState> starterCarrots = sim.GetAvailableCards().FindAll(c => c.kind == CardKind.Carrot);
            // The hand must hold exactly three carrots. Two of them are then played with the
            // arguments 1 and 5.
            if (!Check(starterCarrots.Count == 3 && sim.PlayCard(starterCarrots[0].id, 1) && sim.PlayCard(starterCarrots[1].id, 5), "Cannot place two physical starter carrots")) yield break;
            controller.SelectPreset(1);
            // In preset 1 the hand must show one carrot, and neither placed carrot may reappear
            // there.
            if (!Check(sim.GetAvailableCards().FindAll(c => c.kind == CardKind.Carrot).Count == 1 && !sim.GetAvailableCards().Exists(c => c.id == starterCarrots[0].id || c.id == starterCarrots[1].id), "Assigned carrots returned to hand in the other preset")) yield break;
            yield return Capture(dir, "01b-other-preset-one-carrot.png");
            controller.SelectPreset(0);
            // Back in preset 0, removing the carrot at 1 must bring the hand count to two.
            if (!Check(sim.SetCarrot(1, false) && sim.GetAvailableCards().FindAll(c => c.kind == CardKind.Carrot).Count == 2, "Unused carrot did not return after removal")) yield break;
            yield return Capture(dir, "01c-fresh-refund-two-carrots.png");
            if (!Check(sim.SetCarrot(5, false), "Cannot restore fresh fixture hand")) yield break;
            controller.SelectRobot(6);
            yield return Capture(dir, "02-seven-crew-scrolled.png");
            controller.SelectRobot(0);
            int earned = state.cardsEarned;
            // The amount passed tops experience up to the next multiple of xpPerCard. For example,
            // with 17 experience and xpPerCard 20 it adds 3; at an exact multiple it adds a full
            // xpPerCard.
            typeof(RailSimulation).GetMethod("GainExperience", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sim, new object[] { state.robot, sim.Config.xpPerCard - (state.robot.experience % sim.Config.xpPerCard) });
            if (!Check(state.cardsEarned == earned + 1, "XP threshold did not grant a shared card")) yield break;
            yield return Capture(dir, "03-card-progress-reward.png");
            Set(hud, "robotDetailsKind", RobotKind.Cultivator);
            Set(hud, "robotDetailsOpen", true);
            yield return Capture(dir, "04-cultivator-details.png");
            // Text style used to measure every role description, built with the argument 18.
            GUIStyle textStyle = (GUIStyle)typeof(PrototypeHUD).GetMethod("LabelStyle", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hud, new object[]{18});
            foreach (RobotKind kind in Enum.GetValues(typeof(RobotKind))) {
                string role = (string)typeof(PrototypeHUD).GetMethod("RobotActions", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hud, new object[]{kind});
                // Each description must fit in 218 height at width 904. Cultivator is skipped for
                // a portrait here because it was captured above.
                if (!Check(textStyle.CalcHeight(new GUIContent(role), 904f) <= 218f, "Description clips for " + kind)) yield break;
                if (kind != RobotKind.Cultivator) { Set(hud, "robotDetailsKind", kind); yield return Capture(dir, "04-portrait-" + kind.ToString().ToLowerInvariant() + "-1600.png"); }
            }
            Set(hud, "robotDetailsOpen", false);
            controller.OpenPassengerWorkshop();
            state.constructionOffers = new List<RobotKind> { RobotKind.Hauler, RobotKind.Cultivator, RobotKind.Crawler };
            // Workshop fields are written directly so the creation tab opens on Hauler.
            Set(hud, "workshopWasOpen", true); Set(hud, "workshopTab", 0); Set(hud, "workshopKind", RobotKind.Hauler);
            yield return Capture(dir, "05a-creation-choices-hauler-network-1600.png");
            Set(hud, "robotDetailsKind", RobotKind.Hauler);
            Set(hud, "robotDetailsOpen", true);
            yield return Capture(dir, "05-preview-hauler-details.png");
            Screen.SetResolution(1280, 720, false); yield return new WaitForSecondsRealtime(0.3f);
            yield return Capture(dir, "06-preview-details-1280.png");
            Set(hud, "robotDetailsOpen", false);
            yield return Capture(dir, "06a-creation-choices-hauler-network-1280.png");
            controller.ClosePassengerWorkshop();
            controller.SelectRobot(0);
            yield return Capture(dir, "06b-six-roles-roster-1280.png");
            controller.ShowSettings(true); yield return Capture(dir, "07-settings-four-sliders-1280.png"); controller.ShowSettings(false);
            // The tutorial run is forced straight into a won, complete state.
            controller.StartTutorial(); controller.Simulation.State.status = RunStatus.Won; controller.Simulation.State.stopIndex = 4; SetPhase(controller, JourneyPhase.Complete);
            yield return new WaitForSecondsRealtime(1.6f); yield return Capture(dir, "08-tutorial-victory-1280.png");
            Debug.Log("EMBER_RAIL_UI096_OK compact six-role portraits in roster at1600/1280; six large portraits; creation choices and selected Hauler network at1600/1280; XP progress/reward; all role text fits; four sliders; tutorial victory");
            // With the hold flag the application stays open instead of quitting.
            if (HasArgument("--jam-ui-hold")) Debug.Log("EMBER_RAIL_UI096_HOLD tutorial victory; next button starts roguelike"); else Application.Quit(0);
        }

        private static IEnumerator Capture(string directory, string name)
        {
            // Waiting a frame and then for its end lets the screenshot include that frame's
            // finished drawing.
            yield return null; yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, name));
            yield return new WaitForSecondsRealtime(0.25f);
        }

        /// <summary>
        /// Only non-public instance fields of the runtime type are found. A wrong name makes
        /// GetField return null, so SetValue throws.
        /// </summary>
        private static void Set(object target, string name, object value) => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        private static void SetPhase(PrototypeController controller, JourneyPhase phase) => typeof(PrototypeController).GetProperty("Phase").GetSetMethod(true).Invoke(controller, new object[] { phase });
        private static bool Check(bool condition, string message)
        {
            // The fixed prefix marks failures in the log, and exit code 1 reports failure to the
            // process caller.
            if (!condition) { Debug.LogError("EMBER_RAIL_UI096_FAILED " + message); Application.Quit(1); }
            return condition;
        }
    }
}
