/*
 * Two MonoBehaviours, each run only when its command-line flag is present, drive the live
 * prototype through scripted states. Each one edits the simulation snapshot directly, calls
 * controller methods, checks the results and saves numbered screenshots under Logs. On success
 * each logs an OK marker and quits with code 0; on failure it logs a FAILED marker and quits with
 * code 1. With --jam-ui-hold, success leaves the scene running for manual checks instead. The
 * first class fails by throwing and catching its own logged exception; the second returns false
 * and stops its coroutine.
 */
using System;
using System.Collections;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// Order 300 runs these callbacks after components with a lower order, including any left at
    /// the default of 0.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class Patch094PresentationChecks : MonoBehaviour
    {
        PrototypeController controller;
        PrototypeHUD hud;
        string directory;
        /// <summary>
        /// failed is set only by Fail and complete only at the end of Start; either one stops the
        /// Update watchdog.
        /// </summary>
        bool failed, complete;
        /// <summary>
        /// Unscaled realtime, so the 65-second watchdog keeps counting whatever Time.timeScale is
        /// set to.
        /// </summary>
        float began;

        /// <summary>
        /// Each read rescans the arguments and needs an exact, case-sensitive match.
        /// </summary>
        public static bool Requested { get { return Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-patch094-check"); } }
        static bool Hold { get { return Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-ui-hold"); } }

        IEnumerator Start()
        {
            // Disabling here also stops Update, so the watchdog never runs in normal play.
            if (!Requested) { enabled = false; yield break; }
            controller = GetComponent<PrototypeController>();
            hud = GetComponent<PrototypeHUD>();
            directory = System.IO.Path.Combine(Environment.CurrentDirectory, "Logs", "patch-v094");
            System.IO.Directory.CreateDirectory(directory);
            began = Time.realtimeSinceStartup;
            // A Require failure throws inside this coroutine, and Unity logs it as an Exception;
            // that log reaches OnLog, which calls Fail. The handler is removed again in OnDestroy.
            Application.logMessageReceived += OnLog;
            // Two empty frames let the other components finish starting before the first capture.
            yield return null;
            yield return null;
            yield return Capture("01-clean-main-menu");

            // Compact real travel keeps the journey mechanics without waiting for the normal arrival.
            controller.StartRoguelike();
            // Set on the live config after the run starts, so the arrival at the stop is short.
            controller.Simulation.Config.arrivalSeconds = .15f;
            yield return WaitForPhase(JourneyPhase.Stop);
            if (!controller.Paused) controller.TogglePause();

            IRailSimulation sim = controller.Simulation;
            SimSnapshot s = sim.State;
            s.cards.Add(new CardState { id = 20001, kind = CardKind.Upgrade, upgrade = UpgradeKind.ExpandedPack });
            s.cards.Add(new CardState { id = 20002, kind = CardKind.Upgrade, upgrade = UpgradeKind.LongLens });
            s.cards.Add(new CardState { id = 20003, kind = CardKind.Upgrade, upgrade = UpgradeKind.LearningModule });
            controller.SelectCard(20001);
            controller.UseSelectedUpgrade(0);
            controller.SelectCard(20002);
            controller.UseSelectedUpgrade(1);
            // ExpandedPack must raise capacity by exactly one: with a backpackCapacity of 4, the
            // robot must report 5.
            Require(s.robot.upgrades.Count == 2 && sim.CargoCapacity == sim.Config.backpackCapacity + 1, "Modules cannot be installed during a stop");
            // Filling to the enlarged capacity sets up the overflow case tested once the pack is
            // removed.
            s.robot.cargo = sim.CargoCapacity;
            s.robot.cargoCoal = 1;
            yield return Capture("02-stop-modules-and-remove-buttons");

            // Slot 0 holds the pack. After removing it, the cargo must stay one over the base
            // capacity and the pack card must come back.
            controller.RemoveUpgrade(0);
            CardState returnedPack = sim.GetAvailableCards().Find(c => c.kind == CardKind.Upgrade && c.upgrade == UpgradeKind.ExpandedPack);
            Require(s.robot.cargo == sim.Config.backpackCapacity + 1 && s.robot.cargoCoal == 1 && returnedPack != null, "Removing a full backpack destroyed cargo or failed to return its card");
            yield return Capture("03-overflow-cargo-retained");
            // The pack goes into slot 1 and the learning module into slot 0. The lens must then
            // leave the robot and return as a card, which shows that an occupied slot was
            // replaced.
            controller.SelectCard(returnedPack.id);
            controller.UseSelectedUpgrade(1);
            controller.SelectCard(20003);
            controller.UseSelectedUpgrade(0);
            CardState returnedLens = sim.GetAvailableCards().Find(c => c.kind == CardKind.Upgrade && c.upgrade == UpgradeKind.LongLens);
            Require(s.robot.upgrades.Contains(UpgradeKind.LearningModule) && !s.robot.upgrades.Contains(UpgradeKind.LongLens) && returnedLens != null, "Replacing an occupied module failed");
            yield return Capture("04-replaced-module-at-stop");
            controller.SelectCard(returnedLens.id);
            // Removing a module while another card is selected must keep that selection, which the
            // next step uses.
            controller.RemoveUpgrade(0);
            Require(controller.SelectedCardId == returnedLens.id, "Removing a module cancelled the other selected card");
            controller.UseSelectedUpgrade(1);
            Require(s.robot.upgrades.Contains(UpgradeKind.ExpandedPack) && s.robot.upgrades.Contains(UpgradeKind.LongLens), "Could not restore the manual-upgrade fixture");

            // Thin only this departure slice for visual coverage.
            s.heat = 20f; s.bonusFuel = 20f; s.enemies.Clear(); s.nests.Clear(); s.nest = new NestState { enabled = false };
            // The robot stands two tiles into the platform on the rail row and is not boarded, so
            // Depart itself must board it and unload it.
            s.robot.position = new UnityEngine.Vector2Int(TrainLayout.PlatformStart(sim.Config, 0) + 2, TrainLayout.RailY(sim.Config));
            s.robot.boarded = s.robot.evacuating = false;
            // A fast tick and travel are used only until Preparation is reached; the normal 1 s
            // and 4 s values are restored right after.
            sim.Config.tickSeconds = .05f; sim.Config.travelSeconds = .30f;
            controller.Depart();
            if (controller.Paused) controller.TogglePause();
            yield return WaitForPhase(JourneyPhase.Preparation);
            sim.Config.tickSeconds = 1f; sim.Config.travelSeconds = 4f;
            // RestoreCruiseMotion is non-public and called by name. If it is renamed, GetMethod
            // returns null and the Invoke call throws, which OnLog reports as a failure.
            typeof(PrototypeController).GetMethod("RestoreCruiseMotion", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(controller, new object[] { 3f });
            Require(s.robot.boarded && s.robot.cargo == 0 && s.travelPaid, "Real preparation transition failed");
            // The offers are replaced so that the Miner can be built, which gives the two robots
            // the check expects.
            s.constructionOffers = new System.Collections.Generic.List<RobotKind> { RobotKind.Worker, RobotKind.Miner, RobotKind.Crawler };
            Require(controller.BuildRobot(RobotKind.Miner) && s.robots.Count == 2, "Preparation fixture could not build its second model");
            s.wagonActionsUsed = 0; s.wagonActionUsed = false;
            // Heat is set to the full FuelCapacity for the fuel-capacity capture.
            s.heat = sim.FuelCapacity; s.bonusFuel = 8f; s.hull = 50;
            controller.SelectRobot(0); controller.CancelCard();
            yield return new WaitForSecondsRealtime(.5f);
            yield return Capture("05-preparation-two-robots-fuel-capacity");
            controller.OpenPassengerWorkshop();
            yield return Capture("06-workshop-action-choices");
            // These private HUD fields are written by name to reach each workshop tab without
            // clicks; tabs 0, 1 and 3 are captured.
            SetField(hud, "workshopWasOpen", true);
            SetField(hud, "workshopTab", 0);
            SetField(hud, "workshopKind", RobotKind.Miner);
            yield return Capture("07-creation-standard-network-preview");
            SetField(hud, "workshopTab", 1);
            yield return Capture("08-focused-repair");
            SetField(hud, "workshopTab", 3);
            yield return Capture("09-focused-fuel-capacity");
            controller.ClosePassengerWorkshop();
            controller.ShowSettings(true);
            yield return Capture("10-settings-with-exit");
            controller.ShowSettings(false);
            controller.SelectRobot(0); controller.CancelCard();
            yield return Capture("11-ready-for-world-selection-and-upgrade-mouse-check");
            // Set before quitting or holding, so the watchdog cannot fire afterwards.
            complete = true;
            Debug.Log("EMBER_RAIL_PATCH094_UI_OK stop upgrade install/remove/replace; overflowing cargo retained; selected card retained; real paid departure; two-model preparation; focused workshop/menu/heat captures");
            // In hold mode, disabling stops Update, so the watchdog stays silent while a person
            // tests by hand.
            if (Hold) { Debug.Log("EMBER_RAIL_PATCH094_UI_HOLD Preparation with Worker+Miner; Worker has pack/lens, LearningModule in hand. Test world robot selection, x/RMB/direct swap, wagon action hub. No-save fixture."); enabled = false; }
            else Application.Quit(0);
        }
        void Update() { if (Requested && !failed && !complete && Time.realtimeSinceStartup - began > 65f) Fail("Presentation fixture exceeded65seconds"); }
        IEnumerator WaitForPhase(JourneyPhase target)
        {
            // Each wait gets 20 s of realtime and also ends early once failed is set; Require then
            // throws if the phase was not reached.
            float timeout = Time.realtimeSinceStartup + 20f;
            while (controller.Phase != target && Time.realtimeSinceStartup < timeout && !failed) yield return null;
            Require(controller.Phase == target, "Expected " + target + ", got " + controller.Phase);
        }
        IEnumerator Capture(string name)
        {
            // One frame lets the state changes render, and the end of that frame is when the
            // screen is complete; the 0.2 s pause gives the file time to be written.
            yield return null;
            yield return new WaitForEndOfFrame();
            UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(directory, name + ".png"));
            yield return new UnityEngine.WaitForSecondsRealtime(.2f);
        }
        /// <summary>
        /// Finds public or private instance fields. A missing name throws NullReferenceException,
        /// and a value of the wrong type throws on SetValue.
        /// </summary>
        static void SetField(object target, string name, object value) { target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(target, value); }
        static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException("PATCH094: " + message); }
        /// <summary>
        /// Only the first error, exception or assert counts; later ones are ignored once failed is
        /// set.
        /// </summary>
        void OnLog(string message, string stack, LogType type) { if (!failed && (type == LogType.Exception || type == LogType.Error || type == LogType.Assert)) Fail(message); }
        void Fail(string message) { failed = true; Debug.Log("EMBER_RAIL_PATCH094_UI_FAILED " + message); Application.Quit(1); }
        void OnDestroy() { Application.logMessageReceived -= OnLog; }
    }

    [DefaultExecutionOrder(300)]
    public sealed class PatchPresentationChecks : MonoBehaviour
    {
        PrototypeController controller;
        string directory;
        bool failed;
        public static bool Requested { get { return Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-patch-check"); } }
        static bool Hold { get { return Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-ui-hold"); } }

        IEnumerator Start()
        {
            if (!Requested) { enabled = false; yield break; }
            controller = GetComponent<PrototypeController>();
            // Captures use fixed names, so each run overwrites the files from the run before.
            directory = System.IO.Path.Combine(Environment.CurrentDirectory, "Logs", "patch-v093");
            System.IO.Directory.CreateDirectory(directory);
            yield return null;
            yield return null;
            controller.StartTutorial();
            float began = Time.realtimeSinceStartup;
            // Each frame dismisses any tutorial popup that would block the travel to the stop, and
            // gives up after 20 s.
            while (controller.Phase != JourneyPhase.Stop)
            {
                if (controller.TutorialVisible) controller.DismissTutorial();
                if (Time.realtimeSinceStartup - began > 20f) { Finish(false, "Arrival timed out"); yield break; }
                yield return null;
            }
            if (controller.TutorialVisible) controller.DismissTutorial();
            if (!controller.Paused) controller.TogglePause();
            IRailSimulation sim = controller.Simulation;
            SimSnapshot s = sim.State;
            controller.SelectRobot(0);
            // The later steps rely on the Worker's node 2 being editable and empty at the start.
            BrainNode node = s.robot.brain.nodes.Find(n => n.id == 2);
            if (!Check(node != null && node.editableCommand && node.command == CommandKind.Empty, "Worker node2 no longer matches the editable fixture")) yield break;
            s.cards.Add(new CardState { id = 10001, kind = CardKind.Command, command = CommandKind.Move });
            s.cards.Add(new CardState { id = 10002, kind = CardKind.Command, command = CommandKind.Ranged });
            s.cards.Add(new CardState { id = 10003, kind = CardKind.Command, command = CommandKind.Sweep });
            s.cards.Add(new CardState { id = 10004, kind = CardKind.Upgrade, upgrade = UpgradeKind.ExpandedPack });
            // The command and carrot go into node 2; one Step then makes that node the active one.
            if (!Check(sim.PlayCard(10001, 2) && sim.SetCarrot(2, true), "Could not install initial command/carrot")) yield break;
            sim.Step();
            if (!Check(node.command == CommandKind.Move && node.reward && node.id == s.robot.brain.activeNode, "Initial command did not become active")) yield break;
            // With stopTicks at 30, for example, this sets tick 3 with 27 ticks left.
            s.tick = 3; s.timeLeft = sim.Config.stopTicks - s.tick;
            s.enemies.Clear();
            // One enemy sits right beside the rail and another sits two tiles right and four rows
            // up, giving a near threat and a far one.
            s.enemies.Add(new EnemyState { id = 9001, position = new UnityEngine.Vector2Int(TrainLayout.PassengerStart(sim.Config, 0), TrainLayout.RailY(sim.Config) - 1) });
            s.enemies.Add(new EnemyState { id = 9002, position = new UnityEngine.Vector2Int(TrainLayout.PassengerStart(sim.Config, 0) + 2, TrainLayout.RailY(sim.Config) - 4) });
            // Trees and rocks on the enemy tiles are removed so the two are not shown on top of
            // each other.
            foreach (EnemyState enemy in s.enemies) { s.trees.RemoveAll(t => t.position == enemy.position); s.rocks.Remove(enemy.position); }
            yield return Capture("01-colored-hand-installed-command-threat");

            // Replace an occupied slot, retract the intent, and restore the normal menu-mouse fixture.
            controller.SelectCard(10002); controller.ClickNode(2);
            if (!Check(node.command == CommandKind.Move && node.desiredCommand == CommandKind.Ranged && node.desiredReward, "Occupied-slot replacement did not preserve active command and carrot until the cycle boundary")) yield break;
            yield return Capture("02-pending-command-replacement");
            // A pending removal clears only the desired command; the active Move and the carrot
            // stay in place.
            controller.RemoveCommand(2);
            if (!Check(node.command == CommandKind.Move && node.desiredCommand == CommandKind.Empty && node.desiredReward, "Pending removal changed the active command/carrot")) yield break;
            yield return Capture("03-pending-command-removal");
            controller.SelectCard(10001); controller.ClickNode(2);
            if (!Check(node.desiredCommand == CommandKind.Move, "Could not restore initial UI fixture")) yield break;
            controller.CancelCard();
            yield return Capture("04-ready-for-mouse-check");
            Debug.Log("EMBER_RAIL_PATCH_UI_OK colored cards/carrot/action/impulse; command replacement and pending removal; adjacent/distant threat fixture");
            if (Hold) { Debug.Log("EMBER_RAIL_PATCH_UI_HOLD Worker node2 Move+carrot; click its upper-left x or select Ranged then node2. No-save fixture."); enabled = false; }
            else Application.Quit(0);
        }
        IEnumerator Capture(string name)
        {
            yield return new WaitForEndOfFrame();
            UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(directory, name + ".png"));
            yield return new WaitForSecondsRealtime(.25f);
        }
        /// <summary>
        /// Returns the condition, so callers can write if (!Check(...)) yield break.
        /// </summary>
        bool Check(bool condition, string reason) { if (!condition) Finish(false, reason); return condition; }
        /// <summary>
        /// The failed guard means only the first result is logged, and the quit code follows
        /// success.
        /// </summary>
        void Finish(bool success, string message) { if (failed) return; failed = !success; Debug.Log((success ? "EMBER_RAIL_PATCH_UI_OK " : "EMBER_RAIL_PATCH_UI_FAILED ") + message); Application.Quit(success ? 0 : 1); }
    }
}
