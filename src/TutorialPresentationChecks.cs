/*
 * Drives a whole tutorial run through the PrototypeController with no player input, taking one
 * action per LateUpdate, and checks rules along the way. The path runs from the main menu and
 * settings into the first stop, then through lessons, guide steps, preparation workshops, stop
 * play and the passenger event, to a win at the fifth stop. Each step is captured on one frame and
 * acted on in a later one; the captured key set is both the screenshot log and the "already shown"
 * flag. Any failed check throws, is logged, and quits with exit code 1, while a valid win quits
 * with code 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// A higher execution order makes this LateUpdate run after scripts with a lower order in the
    /// same frame, so it reads state after they have updated.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class TutorialPresentationChecks : MonoBehaviour
    {
        /// <summary>
        /// Taken from the same GameObject in Start; if it is missing, the first use in LateUpdate
        /// throws and the catch ends the run as failed.
        /// </summary>
        private PrototypeController controller;
        /// <summary>
        /// Real time is used, so the 150-second limit holds even if the time scale is changed.
        /// </summary>
        private float began;
        /// <summary>
        /// Real-time moment until which the passenger event stays on screen after its capture.
        /// </summary>
        private float eventCaptureUntil;
        /// <summary>
        /// Counts every LateUpdate call, including skipped ones; the menu actions are keyed to its
        /// values 15, 17 and 25.
        /// </summary>
        private int frame;
        private int initialCards;
        /// <summary>
        /// Set just before a Finish coroutine starts, so no later frame acts or starts a second
        /// Finish.
        /// </summary>
        private bool finished;
        private bool retryChecked;
        private bool menuChecked;
        /// <summary>
        /// True only between the frame that opens the workshop for a new preparation and the next
        /// one, which makes the preparation choices.
        /// </summary>
        private bool preparingCapture;
        /// <summary>
        /// Number of capture coroutines started and not yet complete.
        /// </summary>
        private int pending;
        private string directory;
        /// <summary>
        /// Holds robot ids, plus the bitwise complement ~id for a Worker's second configuration;
        /// ids are not negative-checked, so the two key forms share one set.
        /// </summary>
        private readonly HashSet<int> configured = new HashSet<int>();
        /// <summary>
        /// Stop indices whose preparation has been entered; a win needs four of them.
        /// </summary>
        private readonly HashSet<int> preparations = new HashSet<int>();
        /// <summary>
        /// Keys already captured; Capture ignores a repeated key, so calling it every frame is
        /// harmless.
        /// </summary>
        private readonly HashSet<string> captured = new HashSet<string>();
        /// <summary>
        /// Robot id mapped to the hand size seen on its last command-equipping pass.
        /// </summary>
        private readonly Dictionary<int, int> equippedCardCount = new Dictionary<int, int>();
        /// <summary>
        /// Both start at -1 so the first stop and the first tick always count as changed.
        /// </summary>
        private int previousTick = -1;
        private int previousStop = -1;
        /// <summary>
        /// Orthogonal single-tile moves shared by both reachability searches.
        /// </summary>
        private static readonly Vector2Int[] StepDirections = { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down };

        /// <summary>
        /// True only when one command-line argument is exactly this flag; the comparison is
        /// case-sensitive.
        /// </summary>
        public static bool Requested => Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-tutorial-check");

        private void Start()
        {
            controller = GetComponent<PrototypeController>();
            began = Time.realtimeSinceStartup;
            // Dots are removed from the version, so version 1.2.3 writes into Logs/tutorial-v123
            // under the working directory.
            directory = Path.Combine(Environment.CurrentDirectory, "Logs", "tutorial-v" + Application.version.Replace(".", ""));
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // it.
            Directory.CreateDirectory(directory);
            Debug.Log("EMBER_RAIL_TUTORIAL_BEGIN");
        }

        /// <summary>
        /// Each branch does one thing and returns, so the next frame sees the result of that
        /// action; every check throws into the single catch at the end.
        /// </summary>
        private void LateUpdate()
        {
            if (finished) return;
            try
            {
                // Checked first each frame, so a run stuck in any phase still fails after 150 real
                // seconds.
                Require(Time.realtimeSinceStartup - began < 150f, "Tutorial exceeded time limit");
                // Post-increment: calls 1 to 8 return here, and on the ninth call frame is already
                // 9.
                if (frame++ < 8) return;
                if (controller.Phase == JourneyPhase.MainMenu)
                {
                    // Called every menu frame; only the first call records a screenshot.
                    Capture("menu");
                    // Settings open on frame 15 and are captured on frame 17, so the panel has had
                    // frames to draw before the shot.
                    if (frame == 15) controller.ShowSettings(true);
                    if (frame == 17) Capture("settings");
                    if (frame < 25) return;
                    // From frame 25 on, this repeats every frame until the phase leaves the main
                    // menu.
                    controller.ShowSettings(false);
                    // The run must begin with exactly one robot before the new run starts.
                    Require(controller.Simulation.State.robots.Count == 1, "Tutorial did not start with one worker");
                    controller.StartNewRun();
                    return;
                }
                if (controller.Phase == JourneyPhase.Stop && controller.Simulation.State.stopIndex == 0 && !retryChecked)
                {
                    // The first stop must hand out exactly the larger of the two configured carrot
                    // counts; with 3 and 5 that is 5 carrot cards.
                    Require(controller.Simulation.State.cards.FindAll(c => c.kind == CardKind.Carrot).Count ==
                            Math.Max(controller.Simulation.Config.carrotCount, controller.Simulation.Config.tutorialCarrotCount), "Tutorial initial carrot grant is incorrect");
                    // The checkpoint is taken before and after a retry and compared with ==; any
                    // difference fails the run.
                    var initial = controller.Simulation.CaptureCheckpoint();
                    controller.RetryStop();
                    Require(controller.Simulation.CaptureCheckpoint() == initial, "Retry changed initial state");
                    retryChecked = true;
                    return;
                }
                // A lesson or guide step is captured on one frame and acted on in the next, so the
                // end-of-frame capture still shows it.
                if (controller.TutorialVisible)
                {
                    // The stop index is part of the key, so the same focus at another stop gets
                    // its own screenshot.
                    var lesson = "lesson-" + controller.Simulation.State.stopIndex + "-" + controller.TutorialFocus;
                    if (!captured.Contains(lesson)) { Capture(lesson); return; }
                    // There is no return after dismissing, so a guide step that is already visible
                    // is handled in the same frame.
                    controller.DismissTutorial();
                }
                if (controller.TutorialGuideVisible)
                {
                    var guide = "guide-" + controller.Simulation.State.stopIndex + "-" + controller.TutorialGuideFocus + "-" + controller.TutorialGuideNode;
                    if (!captured.Contains(guide)) { Capture(guide); return; }
                    // A guide focus that FollowGuide does not know makes it return false, which
                    // fails the run with the focus name.
                    if (controller.TutorialGuideFocus == "continue") controller.SkipTutorialGuide();
                    else Require(FollowGuide(controller), "Unknown tutorial guide focus: " + controller.TutorialGuideFocus);
                    return;
                }
                var state = controller.Simulation.State;
                // A loss at any stop fails at once, and the message reports the tick, reason and
                // fuel.
                Require(state.status != RunStatus.Lost,
                    "Stop " + state.stopIndex + " lost at tick " + state.tick + ": " + state.resultReason + "; fuel=" + state.TotalFuel);
                if (controller.Phase == JourneyPhase.JourneyEvent)
                {
                    // The event is valid only on the leg that follows stop index 2 and only while
                    // the event flag is set.
                    Require(state.stopIndex == 2 && state.journeyEventPending, "Tutorial passenger event appeared on the wrong leg");
                    if (!captured.Contains("third-stop-passenger-event"))
                    {
                        Capture("third-stop-passenger-event");
                        // The event is kept on screen for 0.2 real seconds after the capture, then
                        // the optional wagon is declined.
                        eventCaptureUntil = Time.realtimeSinceStartup + .2f;
                        return;
                    }
                    if (Time.realtimeSinceStartup < eventCaptureUntil) return;
                    Require(controller.ResolveJourneyEvent(false), "Cannot decline the optional tutorial wagon");
                    return;
                }
                if (state.status == RunStatus.Won)
                {
                    // Stop index 4 is the fifth stop; four preparations mean stops 0 to 3 were
                    // each prepared once.
                    Require(state.stopIndex == 4 && preparations.Count == 4, "Did not complete all five stops/four preparations");
                    Capture("complete");
                    finished = true;
                    // The extra crew count subtracts the starting worker and the mandatory miner
                    // from the robot count.
                    StartCoroutine(Finish(true, "five stops; four preparations; miner, pack, earned cards; optional extra crew=" + (state.robots.Count - 2) + "; checkpoint retry; menu resume; fuel=" + state.TotalFuel));
                    return;
                }
                if (controller.Phase == JourneyPhase.Preparation)
                {
                    // HashSet.Add is true only the first time, so logging, the travel check and
                    // opening the workshop happen once per stop.
                    if (preparations.Add(state.stopIndex))
                    {
                        Debug.Log("EMBER_RAIL_TUTORIAL_LEG stop=" + state.stopIndex + " hull=" + state.hull + " fuel=" + state.TotalFuel + " cards=" + state.cardsEarned + " ticks=" + state.tick);
                        // The first leg must cost the configured travel heat cost, and later legs
                        // must cost the simulation's TravelCost; either way, travel must already
                        // be paid.
                        Require(state.travelPaid && state.lastTravelCost == (state.stopIndex == 0 ? controller.Simulation.Config.travelHeatCost : controller.Simulation.TravelCost), "Travel not paid once before preparation");
                        controller.OpenPassengerWorkshop(); Capture("workshop-" + state.stopIndex); preparingCapture = true; return;
                    }
                    if (preparingCapture)
                    {
                        preparingCapture = false; controller.ClosePassengerWorkshop();
                        if (state.stopIndex == 0)
                        {
                            // The free miner is built only if it does not exist yet, so a resumed
                            // or repeated preparation does not build a second one.
                            if (!state.firstMinerBuilt) Require(controller.BuildRobot(RobotKind.Miner), "Free mandatory miner rejected");
                            controller.DismissTutorial();
                            controller.SelectRobot(0);
                            if (!controller.FirstPackInstalled)
                            {
                                // Without the ExpandedPack upgrade card in hand, the run fails
                                // before any install is tried.
                                var reward = controller.Simulation.GetAvailableCards().Find(c => c.kind == CardKind.Upgrade && c.upgrade == UpgradeKind.ExpandedPack);
                                Require(reward != null, "Mandatory backpack reward missing"); controller.SelectCard(reward.id); controller.UseSelectedUpgrade(-1);
                            }
                            Require(controller.FirstPackInstalled, "Backpack installation failed");
                        }
                        else
                        {
                            // Buy an optional second crew at the second stop only when fuel covers the
                            // robot and both travel costs; otherwise
                            // spend spare fuel on hull repair.
                            if (state.stopIndex == 1 && controller.Simulation.ConstructionOffers.Contains(RobotKind.Hauler)
                                && state.TotalFuel >= controller.Simulation.Config.robotCost + controller.Simulation.TravelCost + controller.Simulation.RobotTravelCost(RobotKind.Hauler))
                                Require(controller.BuildRobot(RobotKind.Hauler), "Affordable optional automaton purchase rejected");
                            else if (state.hull < 75 && state.TotalFuel >=
                                controller.Simulation.Config.repairCost + NextStopCarryNeeded()) Require(controller.RepairPassengerCar(), "Repair rejected");
                        }
                        // Runs after any build, so a robot built this preparation also gets its
                        // upgrades.
                        EquipEarnedUpgrades();
                        if (!menuChecked)
                        {
                            // This happens only once, at the first handled preparation: save, go
                            // to the menu, resume, and require the same phase and an equal
                            // checkpoint.
                            var save = controller.Simulation.CaptureCheckpoint();
                            controller.ReturnToMenu(); controller.ContinueSavedRun();
                            Require(controller.Phase == JourneyPhase.Preparation && controller.Simulation.CaptureCheckpoint() == save, "Menu resume changed preparation state");
                            menuChecked = true;
                        }
                        // The journey must be able to continue now, but ContinueJourney is only
                        // called on the next frame, after the prepared state is captured.
                        Require(controller.CanContinueJourney, "Preparation cannot continue: " + controller.ContinueJourneyReason);
                        Capture("prepared-" + state.stopIndex);
                        return;
                    }
                    // Reached on frames after the preparation work is done; it repeats until the
                    // phase changes.
                    controller.ContinueJourney(); return;
                }
                // Other phases, such as transitions, are waited out without acting.
                if (controller.Phase != JourneyPhase.Stop) return;
                if (previousStop != state.stopIndex)
                {
                    previousStop = state.stopIndex;
                    // Reset so the first tick at the new stop is always processed.
                    previousTick = -1;
                    Capture("stop-" + state.stopIndex);
                    if (state.stopIndex == 0 && !retryChecked)
                    {
                        var save = controller.Simulation.CaptureCheckpoint();
                        controller.RetryStop();
                        Require(controller.Simulation.CaptureCheckpoint() == save, "Retry changed initial state");
                        retryChecked = true;
                        return;
                    }
                }
                // Robot logic runs at most once per simulation tick; while the tick does not
                // advance, frames do nothing here.
                if (previousTick == state.tick) return;
                previousTick = state.tick;
                foreach (var robot in state.robots)
                {
                    // The list position is needed because the controller selects robots by index,
                    // not by id.
                    var index = state.robots.IndexOf(robot);
                    // Robots that have boarded or are leaving get no further plan changes.
                    if (robot.boarded || robot.evacuating) continue;
                    // The configured set is never cleared, so each robot id is configured once per
                    // run, at the stop where it first appears. A Worker is configured once more
                    // (key ~id) at its first later stop, where its backup plan is set up.
                    if (configured.Add(robot.id) || (robot.kind == RobotKind.Worker && state.stopIndex > 0 && configured.Add(~robot.id))) Configure(index, robot.kind);
                    // Runs after Configure, so the base carrots are placed before free command
                    // slots are filled.
                    EquipEarnedCommands(index, robot);
                    var preset = 0;
                    if (robot.kind == RobotKind.Worker)
                    {
                        // Farm while the stop is calm; switch to the combat plan only for a
                        // reachable enemy near the worker or the passenger car.
                        preset = HasUrgentEnemy(controller.Simulation, robot) ? 1 : 0;
                    }
                    if (robot.kind == RobotKind.Miner)
                    {
                        // Retarget only when the work can be reached (nest preferred over ore
                        // when the coal trees are out of reach).
                        bool nest = CanReachAdjacent(controller.Simulation, robot, p => state.nests.Exists(n => n.position == p && n.enabled && n.open && !n.sealedPermanently));
                        // This is true only when live coal trees exist and none can be reached;
                        // with no coal trees at all, it is false, so the miner is not sent to ore.
                        bool coalOutOfReach = state.trees.Exists(t => t.alive && t.resource == ResourceKind.Coal)
                                    && !CanReachAdjacent(controller.Simulation, robot, p => state.trees.Exists(t => t.alive && t.resource == ResourceKind.Coal && t.position == p));
                        // Ore is the fallback: no reachable nest, coal out of reach, and at least
                        // one rock on the map.
                        bool ore = !nest && coalOutOfReach && state.rocks.Count > 0;
                        if (nest || ore)
                        {
                            // TryRetargetMiner edits the selected robot's brain, so the miner and
                            // its preset 1 are selected first.
                            controller.SelectRobot(index); controller.SelectPreset(1);
                            // Node 7 is the ore terminal and node 6 the nest terminal; if
                            // retargeting fails, preset stays 0.
                            if (TryRetargetMiner(controller.Simulation, ore ? 7 : 6)) preset = 1;
                        }
                    }
                    // Reselected because the helpers above may have selected other robots or
                    // presets.
                    controller.SelectRobot(index);
                    // Only switch presets when the choice changes, so edits are not overwritten every tick.
                    if (robot.activePreset != preset) controller.SelectPreset(preset);
                }

                var departureCost = controller.Simulation.DepartureCost;
                // The boarding margin above the departure cost is 4 at stop 0, 6 at stops 1 to 3
                // and 0 at stop 4; with a departure cost of 10 at stop 1, boarding starts at 16
                // ready fuel.
                var boardingFuel = departureCost + (state.stopIndex == 4 ? 0 : state.stopIndex == 0 ? 4 : 6);
                var ready = ReadyFuel(controller.Simulation);
                // With under 35 time left, boarding starts as soon as the departure cost alone is
                // covered; the .001 allows for float rounding.
                if (ready + .001f >= boardingFuel || (state.timeLeft < 35 && ready + .001f >= departureCost))
                {
                    // Whistles are repeated every processed tick, and Depart is called only once
                    // every robot reports boarded.
                    for (var i = 0; i < state.robots.Count; i++) controller.WhistleRobot(i);
                    if (state.robots.TrueForAll(r => r.boarded)) controller.Depart();
                }
            }
            catch (Exception exception)
            {
                // Any exception, including failed checks and errors from the controller, ends the
                // run as failed with its message.
                Debug.LogException(exception); finished = true; StartCoroutine(Finish(false, exception.Message));
            }
        }

        private float NextStopCarryNeeded()
        {
            // Fuel still needed for the next leg after the wood and coal placed on its map.
            var maps = controller.RouteMaps;
            var next = controller.Simulation.State.stopIndex + 1;
            // Returns 0 when there are no route maps, no stop after this one, or a missing map
            // entry.
            if (maps == null || next >= maps.Length || !maps[next]) return 0f;
            float carried = 0f;
            foreach (var placement in maps[next].objects)
            {
                if (placement.kind == MapObjectKind.Tree) carried += controller.Simulation.Config.woodHeat;
                if (placement.kind == MapObjectKind.Coal) carried += controller.Simulation.Config.coalHeat;
            }
            // Each tree adds woodHeat and each coal placement adds coalHeat; with TravelCost 20,
            // two trees at 3 and one coal at 8, the result is 6, and it never goes below 0.
            return Mathf.Max(0f, controller.Simulation.TravelCost - carried);
        }

        /// <summary>
        /// Performs the one controller action named by the guide focus; it returns the action's
        /// result for building and the recovery kit, true for the other known foci, and false for
        /// unknown ones.
        /// </summary>
        internal static bool FollowGuide(PrototypeController game)
        {
            switch (game.TutorialGuideFocus)
            {
                case "card": game.SelectCard(game.TutorialGuideCard); break;
                case "node": game.ClickNode(game.TutorialGuideNode); break;
                // The guide gives a robot id, which is turned into a list index; with no match,
                // FindIndex gives -1.
                case "robot": game.SelectRobot(game.Simulation.State.robots.FindIndex(r => r.id == game.TutorialGuideRobot)); break;
                case "preset": game.SelectPreset(game.TutorialGuidePreset); break;
                case "recall": game.Whistle(); break;
                case "depart": game.Depart(); break;
                case "wagon": game.OpenPassengerWorkshop(); break;
                case "build": return game.BuildRobot(RobotKind.Miner);
                case "close-workshop": game.ClosePassengerWorkshop(); break;
                // Targets the next free slot but never beyond the last one; with 3 slots and 1
                // upgrade fitted, slot 1 is used, and with 3 fitted, slot 2.
                case "upgrade": game.UseSelectedUpgrade(Mathf.Min(game.Simulation.State.robot.upgrades.Count, game.Simulation.Config.upgradeSlots - 1)); break;
                case "remove-pack": game.RemoveUpgrade(game.Simulation.State.robot.upgrades.FindIndex(u => u == UpgradeKind.ExpandedPack)); break;
                case "continue": game.ContinueJourney(); break;
                case "recovery": return game.UseRecoveryKit(-1);
                case "skip": game.SkipTutorialGuide(); break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Counts fuel held plus the heat of all robot cargo, with non-coal cargo valued as wood; 3
        /// fuel plus cargo 5 holding 2 coal, at woodHeat 1 and coalHeat 3, gives 3 + 3 + 6 = 12.
        /// </summary>
        private static float ReadyFuel(IRailSimulation sim)
        {
            float total = sim.State.TotalFuel;
            foreach (var robot in sim.State.robots) total += (robot.cargo - robot.cargoCoal) * sim.Config.woodHeat + robot.cargoCoal * sim.Config.coalHeat;
            return total;
        }
        /// <summary>
        /// Fills free upgrade slots on every robot from the hand: Workers take one EfficientAxe,
        /// and all other kinds take one ExpandedPack; the loop stops when no matching card is left.
        /// </summary>
        private void EquipEarnedUpgrades()
        {
            var state = controller.Simulation.State;
            for (var index = 0; index < state.robots.Count; index++)
            {
                controller.SelectRobot(index);
                var robot = state.robots[index];
                while (robot.upgrades.Count < controller.Simulation.Config.upgradeSlots)
                {
                    var card = controller.Simulation.GetAvailableCards().Find(c => c.kind == CardKind.Upgrade &&
                        (robot.kind == RobotKind.Worker ? c.upgrade == UpgradeKind.EfficientAxe && !robot.upgrades.Contains(UpgradeKind.EfficientAxe) :
                        c.upgrade == UpgradeKind.ExpandedPack && !robot.upgrades.Contains(UpgradeKind.ExpandedPack)));
                    if (card == null) break;
                    Require(controller.Simulation.PlayCard(card.id, -1), "Earned preparation upgrade rejected");
                }
            }
        }

        private void EquipEarnedCommands(int index, RobotState robot)
        {
            // Refresh each robot's plans only when the hand size has changed since the last pass.
            var cardCount = controller.Simulation.State.cards.Count;
            // Only the hand size is compared, so a pass is skipped when the count matches even if
            // the cards themselves changed.
            if (equippedCardCount.TryGetValue(robot.id, out var seen) && seen == cardCount) return;
            equippedCardCount[robot.id] = cardCount;
            // The active preset is remembered and restored at the end, after every preset has been
            // visited.
            var selected = robot.activePreset;
            for (var preset = 0; preset < robot.presets.Count; preset++)
            {
                controller.SelectRobot(index); controller.SelectPreset(preset);
                // Free command slots: Worker node 4 on preset 0 and node 10 on the others, Miner
                // nodes 2 and 4, and nodes 2, 4, 6 and 9 for other kinds.
                var free = robot.kind == RobotKind.Worker ? new[] { preset == 0 ? 4 : 10 } : robot.kind == RobotKind.Miner ? new[] { 2, 4 } : new[] { 2, 4, 6, 9 };
                foreach (var slot in free)
                {
                    var node = robot.brain.nodes.Find(n => n.id == slot && n.editableCommand);
                    // Only editable slots that are still empty are filled, so commands already
                    // placed are kept.
                    if (node == null || node.desiredCommand != CommandKind.Empty) continue;
                    var cards = controller.Simulation.GetAvailableCards();
                    // The card is picked by priority: Dash, then Move, then Ranged, then Sweep;
                    // the hand is read again for each slot because the last play used a card.
                    var commandCard = cards.Find(c => c.kind == CardKind.Command && c.command == CommandKind.Dash)
                        ?? cards.Find(c => c.kind == CardKind.Command && c.command == CommandKind.Move)
                        ?? cards.Find(c => c.kind == CardKind.Command && c.command == CommandKind.Ranged)
                        ?? cards.Find(c => c.kind == CardKind.Command && c.command == CommandKind.Sweep);
                    if (commandCard != null) Require(controller.Simulation.PlayCard(commandCard.id, slot), "Earned command card rejected");
                }
                // A failed carrot play just leaves that work bare.
                if (robot.kind == RobotKind.Miner) foreach (var slot in new[] { 1, 3 }) TryPlaceCarrot(controller.Simulation, slot);
            }
            controller.SelectPreset(selected);
        }

        private static bool HasUrgentEnemy(IRailSimulation sim, RobotState robot)
        {
            // An enemy counts when it is within two tiles of the robot or close to the passenger car on the rail.
            var start = TrainLayout.PassengerStart(sim.Config, sim.State.trainOffset);
            var rail = TrainLayout.RailY(sim.Config);
            // Diagonal adjacency is used; the enemy must be within two tiles in Chebyshev distance
            // of the robot, or close to the car span from start to start+3 on the rail. For
            // example, with start 10 and rail y 4, an enemy at (15, 5) scores 1 + 2 = 3 and
            // counts.
            return CanReachAdjacent(sim, robot, p => sim.State.enemies.Exists(e => e.alive && e.position == p &&
                (Mathf.Max(Mathf.Abs(p.x - robot.position.x), Mathf.Abs(p.y - robot.position.y)) <= 2 ||
                 Mathf.Abs(p.y - rail) + Mathf.Max(start - p.x, p.x - start - 3, 0) <= 3)), true);
        }

        /// <summary>
        /// Breadth-first search over orthogonal steps from the robot's tile; each tile is marked on
        /// enqueue, so it is expanded once.
        /// </summary>
        private static bool CanReachAdjacent(IRailSimulation sim, RobotState robot, Predicate<Vector2Int> target, bool diagonal = false)
        {
            // Single-tile movement search: the target must be next to a reachable tile
            // (diagonally too when requested).
            var state = sim.State;
            var config = sim.Config;
            var visited = new HashSet<Vector2Int> { robot.position };
            var frontier = new Queue<Vector2Int>();
            frontier.Enqueue(robot.position);
            while (frontier.Count > 0)
            {
                var here = frontier.Dequeue();
                for (int ox = -1; ox <= 1; ox++)
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        if (!diagonal && Mathf.Abs(ox) + Mathf.Abs(oy) > 1) continue;
                        // The offset (0,0) is included, so the robot's own tile and every reached
                        // tile are tested as well as their neighbours.
                        if (target(here + new Vector2Int(ox, oy))) return true;
                    }
                foreach (var step in StepDirections)
                {
                    var next = here + step;
                    if (next.x < 0 || next.y < 0 || next.x >= config.width || next.y >= config.height || visited.Contains(next)) continue;
                    bool platform = TrainLayout.IsPlatform(config, next, state.trainOffset);
                    // Collapsed columns and train tiles can be walked on only where they are
                    // platform.
                    if (next.x < state.collapsedColumns && !platform) continue;
                    if (TrainLayout.IsTrain(config, next, state.trainOffset) && !platform) continue;
                    // Rocks, nests, live trees, live enemies and other robots block the search,
                    // but Crawlers do not.
                    if (state.rocks.Contains(next) || state.nests.Exists(n => n.position == next) || state.trees.Exists(t => t.alive && t.position == next)
                        || state.enemies.Exists(e => e.alive && e.position == next) || state.robots.Exists(r => r.id != robot.id && r.position == next && r.kind != RobotKind.Crawler)) continue;
                    visited.Add(next); frontier.Enqueue(next);
                }
            }
            // The search only fails after every reachable tile has been tested.
            return false;
        }

        /// <summary>
        /// Places the base carrots for a robot's first configuration, all from the hand; a missing
        /// required carrot fails the run, and preset 0 is left selected.
        /// </summary>
        private void Configure(int index, RobotKind kind)
        {
            controller.SelectRobot(index); controller.SelectPreset(0);
            if (kind == RobotKind.Worker)
            {
                // A Worker needs carrots on nodes 1 and 5 of preset 0.
                Require(TryPlaceCarrot(controller.Simulation, 1) && TryPlaceCarrot(controller.Simulation, 5), "Cannot configure Worker local work forks");
                // From the second stop on, the backup plan is also set up with real cards.
                if (controller.Simulation.State.stopIndex > 0)
                {
                    controller.SelectPreset(1);
                    // From the second stop on, a Worker's preset 1 also needs carrots on nodes 3
                    // and 9.
                    Require(TryPlaceCarrot(controller.Simulation, 3) && TryPlaceCarrot(controller.Simulation, 9), "Cannot configure Worker combat using real cards");
                }
                controller.SelectPreset(0); return;
            }
            // For a Miner, the first output is node 5 on preset 0 and the second is node 6 on
            // preset 1; for other kinds, they are nodes 8 and 7.
            var output = kind == RobotKind.Miner ? 5 : kind == RobotKind.Worker ? 7 : 8;
            Require(TryPlaceCarrot(controller.Simulation, output), "Cannot configure work output from the hand");
            controller.SelectPreset(1);
            var secondOutput = kind == RobotKind.Miner ? 6 : kind == RobotKind.Worker ? 8 : 7;
            if (kind == RobotKind.Miner) Require(TryPlaceCarrot(controller.Simulation, secondOutput), "Miner kit lacks its two physical carrots");
            else TryPlaceCarrot(controller.Simulation, secondOutput);
            controller.SelectPreset(0);
        }

        /// <summary>
        /// Works on the currently selected robot; it gives false when the node is missing and true
        /// without spending a card when the node already has a reward.
        /// </summary>
        public static bool TryPlaceCarrot(IRailSimulation sim, int nodeId)
        {
            var node = sim.State.robot.brain.nodes.Find(n => n.id == nodeId);
            if (node == null) return false;
            if (node.desiredReward) return true;
            var carrot = sim.GetAvailableCards().Find(card => card.kind == CardKind.Carrot);
            // Plays the first carrot card in hand; with none, it returns false.
            return carrot != null && sim.PlayCard(carrot.id, nodeId);
        }

        public static bool TryRetargetMiner(IRailSimulation sim, int terminal)
        {
            var node = sim.State.robot.brain.nodes.Find(n => n.id == terminal);
            if (node == null) return false;
            if (node.desiredReward) return true;
            // Terminals 6 and 7 are alternatives: the other one's carrot is removed before the new
            // one is placed.
            var old = sim.State.robot.brain.nodes.Find(n => n.id == (terminal == 7 ? 6 : 7));
            var carrot = sim.GetAvailableCards().Find(card => card.kind == CardKind.Carrot);
            // The carrot is looked up before anything is removed, so with no carrot in hand the
            // old target stays as it was.
            if (carrot == null) return false;
            if (old != null && old.desiredReward && !sim.SetCarrot(old.id, false)) return false;
            return sim.PlayCard(carrot.id, terminal);
        }

        /// <summary>
        /// Like CanReachAdjacent, this is a breadth-first search, but it only looks for live
        /// enemies outside the collapsed columns, exits at once when there are none, and blocks on
        /// every other robot, including Crawlers.
        /// </summary>
        public static bool HasReachableEnemy(IRailSimulation sim, RobotState robot)
        {
            var state = sim.State;
            var config = sim.Config;
            if (!state.enemies.Exists(enemy => enemy.alive && enemy.position.x >= state.collapsedColumns)) return false;
            var visited = new HashSet<Vector2Int> { robot.position };
            var frontier = new Queue<Vector2Int>();
            frontier.Enqueue(robot.position);
            while (frontier.Count > 0)
            {
                var here = frontier.Dequeue();
                // An enemy within one tile, diagonals included, of any reached tile counts as
                // reachable.
                if (state.enemies.Exists(enemy => enemy.alive && enemy.position.x >= state.collapsedColumns && Mathf.Max(Mathf.Abs(enemy.position.x - here.x), Mathf.Abs(enemy.position.y - here.y)) <= 1)) return true;
                foreach (var step in StepDirections)
                {
                    var next = here + step;
                    if (next.x < 0 || next.y < 0 || next.x >= config.width || next.y >= config.height || visited.Contains(next)) continue;
                    bool platform = TrainLayout.IsPlatform(config, next, state.trainOffset);
                    if (next.x < state.collapsedColumns && !platform) continue;
                    if (TrainLayout.IsTrain(config, next, state.trainOffset) && !platform) continue;
                    if (state.rocks.Contains(next) || state.nests.Exists(n => n.position == next) || state.trees.Exists(t => t.alive && t.position == next)
                        || state.enemies.Exists(e => e.alive && e.position == next) || state.robots.Exists(r => r.id != robot.id && r.position == next)) continue;
                    visited.Add(next); frontier.Enqueue(next);
                }
            }
            return false;
        }

        private void Capture(string key)
        {
            // A repeated key does nothing and starts no second coroutine.
            if (!captured.Add(key)) return;
            pending++;
            StartCoroutine(CaptureFrame(key));
        }

        private IEnumerator CaptureFrame(string key)
        {
            // Waits until rendering of the frame is complete before reading pixels.
            yield return new WaitForEndOfFrame();
            var camera = Camera.main;
            // A screen-sized texture is used both for the camera render and for ReadPixels.
            var world = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            var target = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
            var active = RenderTexture.active;
            if (camera)
            {
                var targetTexture = camera.targetTexture;
                // Renders the main camera alone into a temporary target to make the world image,
                // then restores the camera's own target.
                camera.targetTexture = target;
                camera.Render();
                RenderTexture.active = target;
                world.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                world.Apply();
                File.WriteAllBytes(Path.Combine(directory, key + "-world.png"), world.EncodeToPNG());
                camera.targetTexture = targetTexture;
            }
            // The previously active render texture is restored, and the temporary one and the
            // texture are freed, whether or not a camera existed.
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(target);
            Destroy(world);
            // Writes a screenshot of the full screen with the "-ui" suffix, beside the world
            // image.
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, key + "-ui.png"));
            pending--;
        }

        private IEnumerator Finish(bool success, string message)
        {
            // The half-second real-time wait lets captures started in the final frames run before
            // the application quits.
            yield return new WaitForSecondsRealtime(.5f);
            Debug.Log((success ? "EMBER_RAIL_TUTORIAL_OK " : "EMBER_RAIL_TUTORIAL_FAILED ") + message);
            // The exit code is 0 for success and 1 for failure.
            Application.Quit(success ? 0 : 1);
        }

        private static void Require(bool condition, string message)
        {
            // The prefixed exception is caught in LateUpdate, which logs it and ends the run as
            // failed.
            if (!condition) throw new InvalidOperationException("TUTORIAL_CHECK: " + message);
        }
    }
}
