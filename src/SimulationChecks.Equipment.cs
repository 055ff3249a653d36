/*
 * Exercises RailSimulation through scripted scenarios: wagon workshop actions, installing and
 * swapping field equipment modules, crew berth positions across stops, the hauler robot's push and
 * charge behaviour, and melee target tracking. Each scenario copies a GameConfig, builds small
 * maps, edits simulation state directly, advances it with steps, and checks the results with
 * Require calls that carry a failure message. Created configs and maps go into an owned list,
 * which the entry points destroy in finally blocks, using Destroy in play mode and
 * DestroyImmediate otherwise. Some scenarios call ReleaseGeneratedMaps on their simulations in
 * finally blocks. The fixture helpers at the end put a simulation into the preparation phase or
 * set up a melee robot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EmberRail
{
    public static partial class SimulationChecks
    {
        /// <summary>
        /// Checks fuel capacity upgrades and passenger wagons. The workshop sequence runs on a
        /// mechanical simulation, and the roguelike sequence runs on a second simulation whose
        /// generated maps are released afterwards.
        /// </summary>
        static void CheckWagonExpansion(GameConfig source, List<UnityEngine.Object> owned)
        {
            GameConfig config = FuelEmergencyConfig(source, owned, false);
            // With price 4 and amount 5, the checks below expect capacity to move from 20 to 25
            // and the 24 fuel loaded by PreparingFixture to drop to 20.
            config.fuelCapacityUpgradeCost = 4; config.fuelCapacityUpgradeAmount = 5;
            RailSimulation sim = MechanicalSimulation(config); PreparingFixture(sim, 24f);
            Require(sim.ExpandFuelCapacity() && sim.FuelCapacity == 25f && sim.State.TotalFuel == 20f && sim.WagonActionsRemaining == 0, "Capacity upgrade charged the wrong price, failed to add5 or did not consume an action");
            // Comparing checkpoint strings before and after the refused upgrade shows that a
            // refusal leaves the whole state unchanged, not just the capacity.
            string checkpoint = sim.CaptureCheckpoint(); Require(!sim.ExpandFuelCapacity() && sim.CaptureCheckpoint() == checkpoint, "Repeated capacity upgrade ignored wagon action limit");
            Require(sim.RestoreCheckpoint(checkpoint) && sim.FuelCapacity == 25f && sim.WagonActionsRemaining == 0, "Checkpoint lost expanded storage or restored a spent action");
            // Arriving at the next stop keeps the larger storage and gives back exactly one wagon
            // action, because only one passenger car is attached here.
            Require(sim.CompleteTravel() && sim.FuelCapacity == 25f && sim.WagonActionsRemaining == 1, "Next stop lost expanded storage or failed to reset wagon action");
            // Heat is 24 against a capacity of 25, and the robot stands directly below the furnace
            // holding 3 cargo. When it unloads, only 1 unit fits, so heat should reach 25 and 2
            // units should stay in the robot's cargo.
            sim.State.heat = 24f; sim.State.robots[1].boarded = true; sim.State.robot.position = sim.State.furnace + Vector2Int.down; sim.State.robot.cargo = 3; PinIntent(sim, 7); Step(sim, 4);
            Require(sim.State.heat == 25f && sim.State.robot.cargo == 2, "Expanded storage still unloaded at the original20 limit or overflow destroyed cargo");
            GameConfig roguelike = Copy(source, owned); roguelike.runMode = RunMode.Roguelike; roguelike.tutorialMode = false; roguelike.robotTravelHeatCost = 1f; roguelike.extraPassengerTravelHeatCost = 4f;
            // The pending journey event must block workshop actions. baseTravel is read before the
            // event is resolved so the later check can measure the upkeep added by the new car.
            RailSimulation multi = new RailSimulation(roguelike); try { PreparingFixture(multi, 40f); multi.State.journeyEventPending = true; float baseTravel = multi.TravelCost;
            Require(!multi.CanExpandFuelCapacity(out _), "Workshop action bypassed a pending journey event");
            // Resolving the event with true attaches a second car. Travel cost rises by exactly
            // extraPassengerTravelHeatCost (4), two wagon actions become available, and the 40
            // fuel already paid is not charged again.
            Require(multi.ResolveJourneyEvent(true) && multi.State.passengerCars == 2 && multi.Config.passengerCars == 2 && multi.TravelCost == baseTravel + 4f && multi.WagonActionsRemaining == 2 && multi.State.TotalFuel == 40f, "Passenger wagon did not add future upkeep and a second action without retroactive payment");
            Require(!multi.AttachPassengerCar(), "A second event added an unrequested third carriage");
            // With two actions, spending one must leave one and keep wagonActionUsed false. Only
            // the second action closes the workshop.
            Require(multi.ExpandFuelCapacity() && multi.WagonActionsRemaining == 1 && !multi.State.wagonActionUsed, "First of two wagon actions incorrectly closed the workshop");
            // The repair takes hull from 40 to 90 and spends the last of the two actions, which
            // sets wagonActionUsed.
            multi.State.hull = 40; Require(multi.RepairPassengerCar() && multi.State.hull == 90 && multi.WagonActionsRemaining == 0 && multi.State.wagonActionUsed, "Second passenger wagon could not perform an independent repair"); }
            finally { multi.ReleaseGeneratedMaps(); }
        }

        /// <summary>
        /// Public entry point. It returns a fixed summary string once both checks have run, and all
        /// their configs and maps share one owned list that is destroyed in the finally block.
        /// </summary>
        public static string RunEquipmentJourney(GameConfig source)
        {
            List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
            try { CheckEquipmentEditing(source, owned); CheckRetainedBerths(source, owned); return "EMBER_RAIL_EQUIPMENT_JOURNEY_OK field modules/atomic replacement/return; overflow cargo retained/save; compatibility and departure rejection; six-role/roof berths across changed map origins"; }
            finally { foreach (UnityEngine.Object item in owned) if (Application.isPlaying) UnityEngine.Object.Destroy(item); else UnityEngine.Object.DestroyImmediate(item); }
        }

        /// <summary>
        /// Checks module installation, replacement, removal and return. The key rule is that swaps
        /// never create or destroy cards, XP or loot, and that refused edits leave the checkpoint
        /// unchanged.
        /// </summary>
        static void CheckEquipmentEditing(GameConfig source, List<UnityEngine.Object> owned)
        {
            // Two upgrade slots and a base backpack of 3 let a single ExpandedPack show up as a
            // capacity change from 3 to 4.
            GameConfig config = Copy(source, owned); config.tutorialMode = false; config.runMode = RunMode.MapPreview; config.includeHauler = false; config.upgradeSlots = 2; config.backpackCapacity = 3;
            MapDefinition map = Map("Equipment editing", owned); map.objects.Add(new MapPlacement(MapObjectKind.Tree, 26, 12)); config.maps = new[] { map };
            RailSimulation sim = MechanicalSimulation(config); RobotState robot = sim.State.robot;
            int pack = Give(sim, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), axe = Give(sim, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.EfficientAxe), lens = Give(sim, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.LongLens);
            // Baseline count of cards in the collection plus modules installed on the robot. Every
            // later swap must keep this total constant.
            int originalObjects = sim.State.cards.Count + robot.upgrades.Count, originalEarned = sim.State.cardsEarned;
            Require(sim.PlayCard(pack, 0) && sim.PlayCard(axe, 1) && sim.CargoCapacity == 4, "Field module install rejected");
            // Playing the lens onto occupied slot 1 must hand the displaced EfficientAxe back to
            // the available cards instead of dropping it.
            Require(sim.PlayCard(lens, 1) && robot.upgrades[1] == UpgradeKind.LongLens && sim.GetAvailableCards().Exists(c => c.kind == CardKind.Upgrade && c.upgrade == UpgradeKind.EfficientAxe), "Occupied module replacement lost original");
            // Cargo of 4 is set before the pack is removed. Capacity falls to 3, but the overflow
            // cargo, including its 2 coal, must be kept rather than cut down.
            robot.cargo = 4; robot.cargoCoal = 2; Require(sim.RemoveUpgrade(0) && sim.CargoCapacity == 3 && robot.cargo == 4 && robot.cargoCoal == 2, "Removing a loaded pack destroyed fuel or failed to shrink capacity");
            // robot is read again from sim.State after the restore so that later assertions look
            // at the live robot object.
            string overfull = sim.CaptureCheckpoint(); Require(sim.RestoreCheckpoint(overfull) && sim.CaptureCheckpoint() == overfull, "Overfull pack did not survive save/restore"); robot = sim.State.robot;
            int expanded = sim.GetAvailableCards().Find(c => c.kind == CardKind.Upgrade && c.upgrade == UpgradeKind.ExpandedPack).id;
            // The pack that was returned earlier is looked up by kind and reinstalled, so a module
            // that goes back to the collection can be played again.
            Require(sim.PlayCard(expanded, 1) && sim.CargoCapacity == 4, "Returned module cannot be installed again");
            Require(sim.State.cards.Count + robot.upgrades.Count == originalObjects && sim.State.cardsEarned == originalEarned && robot.experience == 0, "Module swaps duplicated cards, XP or loot rewards");
            // Robot 1 is selected and offered the axe for slot 0. Both this install and a removal
            // from an empty slot must fail without changing the checkpoint.
            sim.SelectRobot(1); int replacementAxe = sim.GetAvailableCards().Find(c => c.kind == CardKind.Upgrade && c.upgrade == UpgradeKind.EfficientAxe).id; string unchanged = sim.CaptureCheckpoint();
            // A robot that is boarded and evacuating at a stop can still remove a module. Setting
            // departing afterwards marks the transition window in which edits must be refused.
            Require(!sim.PlayCard(replacementAxe, 0) && !sim.RemoveUpgrade(0) && sim.CaptureCheckpoint() == unchanged, "Incompatible or empty module operation was not atomic"); sim.SelectRobot(0); robot.boarded = robot.evacuating = true; Require(sim.RemoveUpgrade(1), "Boarded robot at a stop cannot remove a module"); sim.State.departing = true; unchanged = sim.CaptureCheckpoint();
            Require(!sim.RemoveUpgrade(0) && !sim.PlayCard(replacementAxe, 0) && sim.CaptureCheckpoint() == unchanged, "Modules editable during departure transition");
            // Preparation for the journey reopens editing. This removal takes off the last
            // installed module and leaves robot.upgrades empty.
            sim.State.preparing = sim.State.journeyReady = true; Require(sim.RemoveUpgrade(0) && robot.upgrades.Count == 0, "Preparation module removal failed");
            Require(sim.State.cards.Count == originalObjects && sim.State.cardsEarned == originalEarned, "Returning all modules changed the collection");
            // Each mode gets a fresh simulation. Slot -1 is passed when playing the pack, and the
            // removal then takes slot 0.
            foreach (RunMode mode in new[] { RunMode.Tutorial, RunMode.Roguelike }) { GameConfig fieldConfig = Copy(source, owned); fieldConfig.runMode = mode; fieldConfig.tutorialMode = mode == RunMode.Tutorial; fieldConfig.maps = new[] { map }; RailSimulation fieldSim = new RailSimulation(fieldConfig); try { Require(fieldSim.PlayCard(Give(fieldSim, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), -1) && fieldSim.RemoveUpgrade(0), "Field equipment still gated in " + mode); } finally { fieldSim.ReleaseGeneratedMaps(); } }
        }

        /// <summary>
        /// Checks that robots keep their offset from the train start across a save, a restore and
        /// travel to a map with a different width, start column and rail row.
        /// </summary>
        static void CheckRetainedBerths(GameConfig source, List<UnityEngine.Object> owned)
        {
            GameConfig config = Copy(source, owned); config.tutorialMode = false; config.runMode = RunMode.MapPreview; config.includeHauler = false; MapDefinition first = Map("Before journey", owned); first.width = 32; first.height = 17; first.trainStartX = 8; first.railY = 7; MapDefinition second = Map("After journey", owned); second.width = 38; second.height = 19; second.trainStartX = 12; second.railY = 11; config.maps = new[] { first, second };
            // Heat of 20 plus 100 bonus fuel covers the cost of the five builds below.
            RailSimulation sim = new RailSimulation(config); SimSnapshot state = sim.State; state.preparing = state.journeyReady = true; state.heat = 20f; state.bonusFuel = 100f;
            RobotKind[] builds = { RobotKind.Hauler, RobotKind.Crawler, RobotKind.Cultivator, RobotKind.Roller, RobotKind.Crawler };
            // Seven offsets, one per robot: the two robots already present plus the five built
            // below. Each robot id is matched to its offset by list order.
            int[] authoredLateral = { 7, 4, -5, 10, 6, 5, -2 };
            // The wagon action counters are reset before every build so each BuildRobot call has
            // an action available.
            for (int i = 0; i < builds.Length; i++) { RobotKind kind = builds[i]; state.wagonActionsUsed = 0; state.wagonActionUsed = false; Require(sim.BuildRobot(kind), "Berth fixture cannot build " + kind); }
            config.passengerCars = 2; state.passengerCars = 2; state.trainOffset = 25;
            // Each robot is placed on the rail row at StartX + trainOffset + its offset. For
            // example, robot 0 goes to StartX + 25 + 7. The recorded offset leaves out
            // trainOffset, which the next stop is expected to drop.
            Dictionary<int, Vector2Int> lateralOffsets = new Dictionary<int, Vector2Int>(); for (int i = 0; i < state.robots.Count; i++) { RobotState robot = state.robots[i]; robot.boarded = true; robot.position = new Vector2Int(TrainLayout.StartX(config) + state.trainOffset + authoredLateral[i], TrainLayout.RailY(config)); lateralOffsets[robot.id] = new Vector2Int(authoredLateral[i], 0); }
            state.travelPaid = true; string saved = sim.CaptureCheckpoint(); Require(sim.RestoreCheckpoint(saved) && sim.CompleteTravel(), "Saved crew cannot continue to next map");
            // After travel, every robot's position minus the train start and rail row from
            // TrainLayout must equal its recorded offset, and the robot must no longer be boarded
            // or evacuating.
            foreach (RobotState robot in sim.State.robots) { Require(robot.position - new Vector2Int(TrainLayout.StartX(config), TrainLayout.RailY(config)) == lateralOffsets[robot.id], "Journey rearranged berth for " + robot.kind + " id=" + robot.id); Require(!robot.boarded && !robot.evacuating, "New stop kept evacuation state"); }
            Require(sim.State.robots[0].position != sim.State.robots[6].position, "Crawler occupied a platform passenger's berth");
        }

        /// <summary>
        /// Checks the optional hauler robot: its rear hitch start, its slow two-tick cadence, which
        /// cards it accepts, train pushing and the rules that block it, its four-cell charge,
        /// boarding from a hook outside the grid, and keeping its preset across travel.
        /// </summary>
        static void CheckHauler(GameConfig source, List<UnityEngine.Object> owned)
        {
            GameConfig fixtureConfig = Copy(source, owned); MapDefinition fixtureMap = Map("Тягач", owned); fixtureMap.trainStartX = 4; fixtureConfig.maps = new[] { fixtureMap };
            // haulerNodeTicks 2 means one node runs every two steps. haulerChargeDistance 4 and
            // haulerBackpackCapacity 4 set up the charge and pack checks below, and maxEnemies 0
            // keeps enemies from spawning on their own.
            fixtureConfig.includeHauler = true; fixtureConfig.haulerNodeTicks = 2; fixtureConfig.haulerChargeDistance = 4; fixtureConfig.haulerBackpackCapacity = 4; fixtureConfig.initialHeat = 20f; fixtureConfig.maxEnemies = 0;
            RailSimulation run = MechanicalSimulation(fixtureConfig); run.SelectRobot(2); RobotState hauler = run.State.robot;
            Require(run.State.robots.Count == 3 && hauler.kind == RobotKind.Hauler && hauler.position == TrainLayout.RearHitch(fixtureConfig, 0) && !hauler.boarded && run.CargoCapacity == 4, "Optional hauler did not start active on its separate rear hitch");
            // Nodes 7 and 8 are fixed outputs. Later scenarios reinforce node 7 to push the train
            // and node 8 to charge.
            Require(hauler.presets.Count == 2 && hauler.brain.nodes[7].fixedCommand && hauler.brain.nodes[8].fixedCommand, "Hauler lacks two independent presets/fixed outputs");
            int oversizedPack = Give(run, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), wrongModule = Give(run, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.EfficientAxe), rangedCommand = Give(run, CardKind.Command, CommandKind.Ranged, UpgradeKind.ExpandedPack);
            // The pack raises the hauler's capacity from 4 to 5, the axe must be refused, and a
            // ranged command card can go into slot 2 and come out again.
            Require(run.PlayCard(oversizedPack, -1) && run.CargoCapacity == 5 && !run.PlayCard(wrongModule, -1) && run.PlayCard(rangedCommand, 2) && run.RemoveCommand(2), "Hauler rejected universal shot/pack or accepted a worker-only axe");
            Require(run.SetCarrot(7, true), "Hauler rejected push reward");
            Vector2Int firstRoamer = run.State.robots[0].position, secondRoamer = run.State.robots[1].position, furnaceBefore = run.State.furnace;
            // With a two-tick cadence, the first step must leave activeNode at 0 and the second
            // step must move it to 1.
            run.Step(); Require(hauler.brain.activeNode == 0, "Slow hauler acted on first tick"); run.Step(); Require(hauler.brain.activeNode == 1, "Slow hauler did not act on second tick");
            Step(run, 8);
            // A push moves the train one cell: trainOffset becomes 1, and the furnace and both
            // platform robots shift right by one. The hauler moves to the hitch for offset 1, and
            // no departure starts and no fuel is spent.
            Require(run.State.trainOffset == 1 && !run.State.departing && run.State.TotalFuel == 20f && run.State.furnace == furnaceBefore + Vector2Int.right && run.State.robots[0].position == firstRoamer + Vector2Int.right && run.State.robots[1].position == secondRoamer + Vector2Int.right && hauler.position == TrainLayout.RearHitch(fixtureConfig, 1) && !hauler.boarded, "Push failed to carry active platform riders/update anchors or started/charged travel");
            Require(hauler.experience == 2, "Push granted extra XP beyond carrot and cycle");
            Step(run, 10); Require(run.State.trainOffset == 2 && !hauler.boarded, "Active hitch hauler stopped after one push");
            RailSimulation cooldown = MechanicalSimulation(fixtureConfig); cooldown.SelectRobot(2); Step(cooldown, 2); Require(cooldown.State.robot.nodeCooldown == 1, "Hauler cooldown was not set after a node"); cooldown.SelectPreset(1); cooldown.Step(); Require(cooldown.State.robot.brain.activeNode == 0 && cooldown.State.robot.experience == 0, "Preset switching bypassed hauler cooldown or awarded partial cycle XP"); cooldown.Step(); Require(cooldown.State.robot.brain.activeNode == 1, "Switched hauler preset failed to resume on cadence");
            int compatibleCommand = Give(cooldown, CardKind.Command, CommandKind.Move, UpgradeKind.ExpandedPack); Require(cooldown.PlayCard(compatibleCommand, 2), "Hauler rejected compatible movement card");
            // Each loop pass places one blocker on the rail cell 12 columns past trainStartX: a
            // rock, a tree, an enemy, a nest, or a boarded friendly robot. A separate enemy at (2,
            // 3) gives the hauler a charge target it must not switch to.
            foreach (int blocker in new[] { 0, 1, 2, 3, 4 }) { RailSimulation blocked = MechanicalSimulation(fixtureConfig); blocked.SelectRobot(2); blocked.SetCarrot(7, true); Vector2Int railCell = new Vector2Int(fixtureMap.trainStartX + 12, fixtureMap.railY); if (blocker == 0) blocked.State.rocks.Add(railCell); if (blocker == 1) blocked.State.trees.Add(new TreeState { id = 100, position = railCell }); if (blocker == 2) blocked.State.enemies.Add(new EnemyState { id = 100, position = railCell }); if (blocker == 3) blocked.State.nests.Add(new NestState { id = 100, position = railCell }); if (blocker == 4) { blocked.State.robots[0].position = railCell; blocked.State.robots[0].boarded = true; } blocked.State.enemies.Add(new EnemyState { id = 101, position = new Vector2Int(2, 3) }); Step(blocked, 10);
                // plannedPath[4] still being 7 and no enemies defeated show the blocked push
                // neither moved the train nor fell back to a charge.
                Require(blocked.State.trainOffset == 0 && blocked.State.robot.brain.plannedPath[4] == 7 && blocked.State.robot.action == "Путь поезда перекрыт" && blocked.State.enemiesDefeated == 0, "Blocked push mutated train or silently selected charge, blocker=" + blocker); }
            // On a map 16 wide starting at column 4, the push must stop at the edge without
            // setting departing.
            GameConfig closingConfig = Copy(fixtureConfig, owned); MapDefinition closingMap = Map("Край для тягача", owned); closingMap.width = 16; closingMap.trainStartX = 4; closingConfig.maps = new[] { closingMap }; RailSimulation closing = MechanicalSimulation(closingConfig); closing.SelectRobot(2); closing.SetCarrot(7, true); Step(closing, 10); Require(closing.State.trainOffset == 0 && !closing.State.departing && closing.State.robot.action == "Дальше — только отправление", "Push escaped map or bypassed departure gate");
            // A rock at column 3 on the rail row sits on the rear hitch cell for trainStartX 4.
            // The hauler must start elsewhere, the rock must remain, and no push may happen.
            GameConfig occupiedHitchConfig = Copy(fixtureConfig, owned); MapDefinition occupiedHitchMap = Map("Занятая сцепка", owned); occupiedHitchMap.trainStartX = 4; occupiedHitchMap.objects.Add(new MapPlacement(MapObjectKind.Rock, 3, occupiedHitchMap.railY)); occupiedHitchConfig.maps = new[] { occupiedHitchMap }; RailSimulation occupiedHitch = MechanicalSimulation(occupiedHitchConfig); occupiedHitch.SelectRobot(2); occupiedHitch.SetCarrot(7, true); Step(occupiedHitch, 10); Require(occupiedHitch.State.robot.position != TrainLayout.RearHitch(occupiedHitchConfig, 0) && occupiedHitch.State.rocks.Count == 1 && occupiedHitch.State.trainOffset == 0, "Occupied authored hitch overlapped hauler, erased obstacle, or allowed push");

            // The hauler starts at (2, 3) with node 8 pinned and reinforced, so it charges east
            // toward the objects placed in the next four cells.
            RailSimulation charge = MechanicalSimulation(fixtureConfig); charge.SelectRobot(2); charge.State.robot.position = new Vector2Int(2, 3); PinIntent(charge, 8); charge.SetCarrot(8, true);
            charge.State.trees.Add(new TreeState { id = 100, position = new Vector2Int(3, 3), resource = ResourceKind.Wood }); charge.State.trees.Add(new TreeState { id = 101, position = new Vector2Int(4, 3), resource = ResourceKind.Coal }); charge.State.rocks.Add(new Vector2Int(5, 3)); charge.State.enemies.Add(new EnemyState { id = 100, position = new Vector2Int(6, 3), health = 5 }); Step(charge, 10);
            Require(charge.State.robot.position == new Vector2Int(6, 3) && charge.State.trees.TrueForAll(t => !t.alive) && charge.State.rocks.Count == 0 && !charge.State.enemies[0].alive && charge.State.enemiesDefeated == 1, "Four-cell charge did not smash mixed resources/rock/enemy");
            // The loot expected from the charge is one wood and one coal, giving cargo 2 with
            // cargoCoal 1. Fuel stays 20, only one felled tree is counted, and the 2 XP match the
            // push case, so smashing things adds no XP.
            Require(charge.State.robot.cargo == 2 && charge.State.robot.cargoCoal == 1 && charge.State.TotalFuel == 20f && charge.State.felledTrees == 1 && charge.State.robot.experience == 2, "Charge failed to collect exact mixed loot or granted additional destruction XP");
            // An enemy sits one cell ahead at (3, y), with three kinds of boundary behind it: the
            // rail row when blocker is 0, a boarded friendly robot at (4, y), or a nest at (4, y).
            // Every case must kill the enemy and stop the hauler at (3, y), and the nest must stay
            // unsealed.
            foreach (int blocker in new[] { 0, 1, 2 }) { RailSimulation halted = MechanicalSimulation(fixtureConfig); halted.SelectRobot(2); PinIntent(halted, 8); halted.SetCarrot(8, true); int y = blocker == 0 ? fixtureMap.railY : 3; halted.State.robot.position = new Vector2Int(2, y); halted.State.enemies.Add(new EnemyState { id = 100, position = new Vector2Int(3, y) }); if (blocker == 1) { halted.State.robots[0].position = new Vector2Int(4, y); halted.State.robots[0].boarded = true; } if (blocker == 2) halted.State.nests.Add(new NestState { id = 100, position = new Vector2Int(4, y) }); Step(halted, 10); Require(halted.State.robot.position == new Vector2Int(3, y) && !halted.State.enemies[0].alive, "Charge crossed train/friendly/nest boundary, blocker=" + blocker); if (blocker == 2) Require(!halted.State.nests[0].sealedPermanently, "Charge replaced miner nest sealing"); }

            // With trainStartX 0, the rear hitch falls at x = -1, outside the grid, and the hauler
            // must stay there.
            GameConfig boundaryConfig = Copy(fixtureConfig, owned); MapDefinition boundaryMap = Map("Задняя сцепка за краем", owned); boundaryMap.trainStartX = 0; boundaryConfig.maps = new[] { boundaryMap }; RailSimulation boundary = MechanicalSimulation(boundaryConfig); boundary.SelectRobot(2); Require(boundary.State.robot.position.x == -1, "Boundary hook was moved onto shared platform");
            // An enemy at (1, railY - 1) pulls the hauler off the hook through the corner cell (0,
            // railY - 1). Whistling then must return it to the hitch outside the grid, boarded.
            boundary.State.enemies.Add(new EnemyState { id = 100, position = new Vector2Int(1, boundaryMap.railY - 1) }); PinIntent(boundary, 8); boundary.SetCarrot(8, true); Step(boundary, 2); Require(boundary.State.robot.position == new Vector2Int(0, boundaryMap.railY - 1), "Hauler could not disembark from outside-grid hook via rear corner"); boundary.Whistle(); boundary.Step(); Require(boundary.State.robot.boarded && boundary.State.robot.position == TrainLayout.RearHitch(boundaryConfig, 0), "Hauler did not board outside-grid rear hook");

            MapDefinition second = Map("Вторая с тягачом", owned); second.trainStartX = 2; second.railY = 4; GameConfig restartConfig = Copy(fixtureConfig, owned); restartConfig.maps = new[] { fixtureMap, second };
            RailSimulation restart = MechanicalSimulation(restartConfig); restart.SelectRobot(2); restart.SetCarrot(7, true); Step(restart, 10); restart.WhistleAll(); restart.Step(); Require(restart.State.robots.TrueForAll(r => r.boarded), "Three robots failed to board separate slots"); Require(restart.Depart(), "Hauler run rejected funded departure");
            // Up to 80 steps are allowed for the departure to reach journeyReady, so a departure
            // that never finishes ends the loop instead of hanging.
            int departureGuard = 80; while (!restart.State.journeyReady && restart.State.status == RunStatus.Playing && departureGuard-- > 0) restart.Step();
            // After travel, fuel drops from 20 to 10. The hauler must be unboarded on the second
            // map's hitch, and the reward flag on preset 0, node 7 must still be set.
            Require(restart.State.journeyReady && restart.CompleteTravel() && restart.State.TotalFuel == 10f && restart.State.robots.Count == 3 && restart.State.robots[2].position == TrainLayout.RearHitch(restartConfig, 0) && !restart.State.robots[2].boarded && restart.State.robots[2].presets[0].nodes[7].desiredReward, "Three-robot travel lost rear rider, charged wrong heat, or lost preset");
        }

        /// <summary>
        /// Checks melee target locking, chasing, diagonal attacks and retargeting. Harvesting and
        /// furnace unloading must stay limited to cardinal cells. The method owns and destroys its
        /// own list of created objects.
        /// </summary>
        static void CheckMeleeTracking(GameConfig template)
        {
            List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
            try
            {
                GameConfig config = Copy(template, owned);
                MapDefinition map = Map("Ближний бой и движущаяся цель", owned);
                map.width = 20; map.height = 12; map.trainStartX = 4; map.railY = 10; config.maps = new[] { map };
                // Move and attack intervals of 10000 keep enemies still and harmless during these
                // short runs. enemyHealth 1 with attackDamage 1 means a single hit kills.
                config.tutorialMode = false; config.includeHauler = false; config.enemyAttackTicks = config.enemyMoveTicks = 10000; config.attackDamage = 1; config.enemyHealth = 1; config.maxEnemies = 0; config.backpackCapacity = 3; config.initialHeat = 2f;

                RailSimulation sim = MeleeFixture(config); RobotState robot = sim.State.robot;
                EnemyState original = new EnemyState { id = 100, position = new Vector2Int(8, 4) };
                sim.State.enemies.Add(original);
                sim.Step();
                Require(robot.targetId == original.id, "Melee did not acquire initial enemy");

                // The locked enemy jumps to (10, 6) while a decoy appears next to the robot. The
                // lock must stay on the original enemy, and targetPosition must follow it to its
                // new cell.
                original.position = new Vector2Int(10, 6);
                EnemyState decoy = new EnemyState { id = 101, position = robot.position + Vector2Int.up };
                sim.State.enemies.Add(decoy);
                Vector2Int beforeLockedMove = robot.position;
                Step(sim, 2);
                Require(robot.targetId == original.id && robot.targetPosition == original.position, "Moving enemy lock was replaced by a nearer decoy or retained its old cell");
                Require(Manhattan(beforeLockedMove, robot.position) == 1, "Chase movement must remain one cardinal cell");

                // Putting the locked enemy diagonally next to the robot must let the next step
                // kill it and leave the decoy alive.
                original.position = robot.position + new Vector2Int(1, 1);
                sim.Step();
                Require(!original.alive && decoy.alive && sim.State.enemiesDefeated == 1, "Attack did not follow its original enemy into a new diagonal cell");

                RailSimulation killed = MeleeFixture(config);
                EnemyState first = new EnemyState { id = 100, position = new Vector2Int(8, 4) };
                killed.State.enemies.Add(first);
                // After three steps the enemy is moved to (13, 4), out of reach. The next step
                // must neither hit it nor move the robot, and the step after that must move one
                // cell closer.
                Step(killed, 3); first.position = new Vector2Int(13, 4);
                Vector2Int preKillPosition = killed.State.robot.position; killed.Step();
                Require(first.alive && first.health == 1 && killed.State.robot.position == preKillPosition && killed.State.robot.targetId == first.id && killed.State.robot.targetPosition == first.position, "Out-of-range melee hit remotely, moved without a Move node, or lost its enemy");
                int startingDistance = Manhattan(preKillPosition, first.position); killed.Step();
                Require(killed.State.robot.targetId == first.id && Manhattan(preKillPosition, killed.State.robot.position) == 1 && Manhattan(killed.State.robot.position, first.position) < startingDistance, "Next movement cycle did not chase the enemy's new cell");

                // enemyMoveTicks 1 makes the enemy move on the first step. The target marker must
                // show its new cell on that same step.
                GameConfig enemyMoves = Copy(config, owned); enemyMoves.enemyMoveTicks = 1;
                RailSimulation enemySim = MeleeFixture(enemyMoves);
                EnemyState movingEnemy = new EnemyState { id = 100, position = new Vector2Int(8, 4) }; Vector2Int before = movingEnemy.position; enemySim.State.enemies.Add(movingEnemy);
                enemySim.Step();
                Require(movingEnemy.position != before && enemySim.State.robot.targetId == movingEnemy.id && enemySim.State.robot.targetPosition == movingEnemy.position, "Enemy movement left target marker one tick behind");

                // Each of the four diagonal neighbours must be attacked within four steps without
                // the robot leaving its cell.
                foreach (Vector2Int d in new[] { new Vector2Int(-1, -1), new Vector2Int(-1, 1), new Vector2Int(1, -1), new Vector2Int(1, 1) })
                {
                    RailSimulation diagonal = MeleeFixture(config);
                    Vector2Int robotCell = diagonal.State.robot.position;
                    EnemyState target = new EnemyState { id = 100, position = robotCell + d };
                    diagonal.State.enemies.Add(target);
                    Step(diagonal, 4);
                    Require(!target.alive && diagonal.State.enemiesDefeated == 1 && diagonal.State.robot.position == robotCell, "Diagonal melee required a cardinal approach or failed: " + d);
                }

                // Rocks fill all four cardinal cells around the enemy at (7, 6), so the only open
                // attack cell is the robot's own diagonal cell (6, 5).
                RailSimulation priority = MeleeFixture(config); priority.State.robot.position = new Vector2Int(6, 5);
                EnemyState diagonalTarget = new EnemyState { id = 100, position = new Vector2Int(7, 6) };
                priority.State.enemies.Add(diagonalTarget);
                foreach (Vector2Int d in new[] { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down }) priority.State.rocks.Add(diagonalTarget.position + d);
                Step(priority, 4);
                Require(!diagonalTarget.alive, "Initial target selection ignored an available diagonal attack cell");

                RailSimulation replacement = MeleeFixture(config);
                EnemyState dying = new EnemyState { id = 100, position = new Vector2Int(10, 4) };
                // Marking the locked enemy dead from outside the combat code tests that a dead
                // lock is dropped and does not stop the robot from choosing a new target.
                replacement.State.enemies.Add(dying); replacement.Step(); dying.alive = false; // Defeated by a trap/environment between target ticks.
                EnemyState nextThreat = new EnemyState { id = 101, position = replacement.State.robot.position + new Vector2Int(1, 1) }; replacement.State.enemies.Add(nextThreat);
                Step(replacement, 2);
                Require(replacement.State.robot.targetId == nextThreat.id, "Dead locked enemy prevented acquiring another enemy");
                replacement.Step();
                Require(!nextThreat.alive, "Replacement enemy was not attacked");

                RailSimulation noDiagonalPickup = MeleeFixture(config);
                // Reinforcement moves from node 8 to node 7 so the robot goes after wood instead
                // of fighting.
                noDiagonalPickup.SetCarrot(8, false); noDiagonalPickup.SetCarrot(7, true); PinIntent(noDiagonalPickup, 7);
                Vector2Int wantedWood = noDiagonalPickup.State.robot.position;
                TreeState diagonalTree = new TreeState { id = 100, position = wantedWood + new Vector2Int(1, 1) };
                noDiagonalPickup.State.trees.Add(diagonalTree);
                // A tree placed diagonally must still make the robot step one cardinal cell to
                // approach it.
                noDiagonalPickup.Step(); Require(Manhattan(wantedWood, noDiagonalPickup.State.robot.position) == 1, "Wood approach incorrectly accepted diagonal range");
                // The robot is put back on the diagonal cell. One more step must leave the tree
                // standing and the cargo empty.
                Step(noDiagonalPickup, 2); noDiagonalPickup.State.robot.position = wantedWood; noDiagonalPickup.Step(); Require(diagonalTree.alive && noDiagonalPickup.State.robot.cargo == 0, "Melee range expansion also enabled diagonal harvesting");

                RailSimulation noDiagonalUnload = MeleeFixture(config);
                noDiagonalUnload.SetCarrot(8, false); noDiagonalUnload.SetCarrot(7, true); PinIntent(noDiagonalUnload, 7);
                // The robot holds 3 cargo on the cell diagonal to the furnace, at (-1, -1) from
                // it. Heat must stay the same after the robot is put back there and stepped.
                noDiagonalUnload.State.robot.cargo = 3; Vector2Int furnaceDiagonal = noDiagonalUnload.State.furnace + new Vector2Int(-1, -1);
                noDiagonalUnload.State.robot.position = furnaceDiagonal; float beforeDiagonalUnload = noDiagonalUnload.State.heat;
                Step(noDiagonalUnload, 3); noDiagonalUnload.State.robot.position = furnaceDiagonal; noDiagonalUnload.Step();
                Require(noDiagonalUnload.State.robot.cargo == 3 && noDiagonalUnload.State.heat == beforeDiagonalUnload, "Melee range expansion also enabled diagonal furnace unloading");
            }
            finally { foreach (UnityEngine.Object item in owned) if (Application.isPlaying) UnityEngine.Object.Destroy(item); else UnityEngine.Object.DestroyImmediate(item); }
        }

        /// <summary>
        /// Builds a mechanical simulation with robot 1 boarded, the active robot at (5, 4), and
        /// node 8 pinned and reinforced. Every melee scenario starts from this same position.
        /// </summary>
        static RailSimulation MeleeFixture(GameConfig config)
        {
            RailSimulation sim = MechanicalSimulation(config); sim.State.robots[1].boarded = true; sim.State.robot.position = new Vector2Int(5, 4); PinIntent(sim, 8);
            Require(sim.SetCarrot(8, true), "Melee fixture could not reinforce combat output"); return sim;
        }
        /// <summary>
        /// Sum of the axis distances. For example, (5, 4) to (8, 4) is 3, and a diagonal neighbour
        /// is at distance 2.
        /// </summary>
        static int Manhattan(Vector2Int a, Vector2Int b) { return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y); }

        /// <summary>
        /// Builds a config with no starting heat, robot cost 8, salvage heat 4, no enemy spawns,
        /// and the same one-tree map used for both stops.
        /// </summary>
        static GameConfig RecoveryConfig(GameConfig source, List<UnityEngine.Object> owned, bool tutorial = false)
        {
            GameConfig config = Copy(source, owned); config.tutorialMode = tutorial; config.includeHauler = false; config.maxRobots = 3; config.initialHeat = 0f; config.robotCost = 8; config.salvageHeat = 4; config.maxEnemies = 0;
            MapDefinition map = Map("Recovery: wood only", owned); map.objects.Add(new MapPlacement(MapObjectKind.Tree, 14, 5)); config.maps = new[] { map, map }; return config;
        }
        /// <summary>
        /// Puts the simulation into the paid preparation phase with wagon actions reset, all robots
        /// boarded and their cargo emptied. The fuel is split so heat is capped at maxHeat and the
        /// rest goes to bonusFuel. For example, with a maxHeat of 30, fuel 40 would give heat 30
        /// and bonusFuel 10.
        /// </summary>
        static void PreparingFixture(RailSimulation sim, float fuel = 0) { sim.State.journeyReady = sim.State.preparing = sim.State.travelPaid = true; sim.State.wagonActionUsed = false; sim.State.wagonActionsUsed = 0; sim.State.heat = Math.Min(sim.Config.maxHeat, fuel); sim.State.bonusFuel = Math.Max(0f, fuel - sim.Config.maxHeat); foreach (RobotState r in sim.State.robots) { r.boarded = true; r.cargo = r.cargoCoal = 0; } }
    }

}
