/*
 * Three static checks drive RailSimulation through fixtures: upgrade slot limits and effects, crew
 * travel upkeep and boarding, and loading of old Worker brain saves. Each check builds its own
 * simulation from the shared source config and the owned object list, then edits state directly,
 * calls the simulation's public methods and tests the outcome with Require. Checkpoint round trips
 * recur throughout: capture a checkpoint, restore it, and often capture again and compare the
 * strings, so that a load which migrates data must give the same result on a second load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EmberRail
{
    public static partial class SimulationChecks
    {
        /// <summary>
        /// Covers four cases in turn: the two-slot cap for every robot kind, the range added by
        /// LongLens, the XP from LearningModule, and a save that still holds three upgrades.
        /// </summary>
        static void CheckUpgradeCards(GameConfig source, List<UnityEngine.Object> owned)
        {
            foreach (RobotKind kind in Enum.GetValues(typeof(RobotKind)))
            {
                RobotState robot; RailSimulation expander = SpecialistFixture(source, owned, kind, out robot);
                // Fixes the cap at two so the third play below has to fail whatever the copied
                // config holds.
                expander.Config.upgradeSlots = 2;
                int first = Give(expander, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.LongLens), second = Give(expander, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.LearningModule);
                Require(expander.PlayCard(first) && expander.PlayCard(second) && robot.upgrades.Count == 2, kind + " could not fill both universal upgrade slots");
                int third = Give(expander, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.LongLens);
                // A refused play must return false and leave the card in the hand, so the card is
                // not consumed and the upgrade count stays at two.
                Require(!expander.PlayCard(third) && expander.GetAvailableCards().Exists(c => c.id == third) && robot.upgrades.Count == 2, kind + " accepted or consumed a third upgrade");
            }
            // The enemy is placed four cells right of the Worker. Without the lens it must survive
            // one step, and with the lens it must die, so four cells is asserted to lie just past
            // base reach and inside lensed reach.
            foreach (bool withLens in new[] { false, true })
            {
                RobotState worker; RailSimulation range = SpecialistFixture(source, owned, RobotKind.Worker, out worker);
                PinPath(worker, worker.brain, 2, 6, 7);
                // The second argument is the brain node that receives the command card, here node
                // 2, the first node given to PinPath.
                Require(range.PlayCard(Give(range, CardKind.Command, CommandKind.Ranged, UpgradeKind.ExpandedPack), 2), "Could not fit universal ranged card");
                if (withLens) Require(range.PlayCard(Give(range, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.LongLens)), "Lens rejected");
                EnemyState target = new EnemyState { id = 801, position = worker.position + Vector2Int.right * 4 }; range.State.enemies.Add(target);
                // A single step is enough for the shot, and the Worker must still be heading for a
                // Tree, so shooting does not replace its work target.
                range.Step(); Require(target.alive != withLens && worker.targetKind == TargetKind.Tree, "Lens did not add exactly one shot-range cell or shooting replaced the work intention");
            }
            RobotState student; RailSimulation learner = SpecialistFixture(source, owned, RobotKind.Worker, out student); PinPath(student, student.brain, 2, 6, 7);
            Require(learner.PlayCard(Give(learner, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.LearningModule)), "Learning module rejected");
            Step(learner, 3);
            // After three steps one cycle is complete. Experience must be exactly 2 and edge
            // memory must stay empty, so the module adds XP without touching route memory.
            Require(student.brain.cycles == 1 && student.experience == 2 && student.brain.edgeMemory.Count == 0, "Learning module affected memory/route selection or did not add exactly one completed-cycle XP");
            // Three upgrades with only two slots imitates an old save. Cargo 3 and experience 21
            // are arbitrary markers that the load must leave unchanged.
            RobotState legacy; RailSimulation migration = SpecialistFixture(source, owned, RobotKind.Worker, out legacy); migration.Config.upgradeSlots = 2; legacy.upgrades.AddRange(new[] { UpgradeKind.ExpandedPack, UpgradeKind.LongLens, UpgradeKind.LearningModule }); legacy.cargo = 3; legacy.experience = 21;
            int beforeCards = migration.State.cards.Count; string migrated = migration.CaptureCheckpoint();
            // The upgrade past the cap is the last one in the list, LearningModule, so it must
            // come back to the hand as a card, raising the count by exactly one.
            Require(migration.RestoreCheckpoint(migrated) && migration.State.robot.upgrades.Count == 2 && migration.State.cards.Count == beforeCards + 1 && migration.State.robot.cargo == 3 && migration.State.robot.experience == 21 && migration.GetAvailableCards().Exists(c => c.kind == CardKind.Upgrade && c.upgrade == UpgradeKind.LearningModule), "Legacy third slot was discarded instead of returning its upgrade to the hand");
            // A second round trip must not return the card again, and capturing after the load
            // must give back the same string.
            string again = migration.CaptureCheckpoint(); Require(migration.RestoreCheckpoint(again) && migration.State.cards.Count == beforeCards + 1 && migration.CaptureCheckpoint() == again, "Upgrade-slot migration duplicated a returned card on the next load");
        }

        static void CheckCrewUpkeep(GameConfig source, List<UnityEngine.Object> owned)
        {
            // The robot travel cost is 1 and the base fare is 10, so each non-Worker adds one to a
            // quote of 10, while a robot build costs 8 fuel.
            GameConfig config = Copy(source, owned); config.tutorialMode = false; config.includeHauler = false; config.robotTravelHeatCost = 1; config.travelHeatCost = config.departureHeat = 10; config.initialHeat = 100; config.robotCost = 8; config.maxRobots = 1;
            MapDefinition map = Map("Crew upkeep", owned); map.width = 32; map.height = 12; map.trainStartX = 6; map.railY = 6; map.objects.Add(new MapPlacement(MapObjectKind.Tree, 29, 10)); config.maps = new[] { map, map, map };
            // Removes the second starting robot before any quote, so that the crew counts in the
            // later checks start from this point.
            RailSimulation sim = new RailSimulation(config); sim.LoseRobot(sim.State.robots[1].id, "Fixture loss");
            Require(sim.TravelCost == 10 && sim.DepartureCost == 10 && sim.RobotTravelCost(RobotKind.Worker) == 0, "Light Worker still increases the base fare");
            foreach (RobotKind kind in Enum.GetValues(typeof(RobotKind))) Require(sim.RobotTravelCost(kind) == (kind == RobotKind.Worker ? 0 : 1), "Role upkeep does not match the light-Worker passive");
            // Build order by count is Miner, Worker, Crawler, Worker, giving quotes of 11, 11, 12
            // and 12, which is 10 + count / 2. The wagon action flags are reset so each build gets
            // its own action.
            PreparingFixture(sim, 100); for (int count = 2; count <= 5; count++) { sim.State.wagonActionUsed = false; sim.State.wagonActionsUsed = 0; RobotKind kind = new[] { RobotKind.Worker, RobotKind.Miner, RobotKind.Miner, RobotKind.Crawler }[count == 4 ? 3 : 1 - count % 2]; Require(sim.BuildRobot(kind), "Available physical berth rejected robot " + count); Require(sim.TravelCost == 10 + count / 2 && sim.DepartureCost == sim.TravelCost, "Mixed crew quote charged Workers or missed specialist upkeep"); }
            Require(sim.State.robots.TrueForAll(r => r.boarded && (r.kind == RobotKind.Crawler ? TrainLayout.IsTrain(config, r.position, 0) && !TrainLayout.IsPlatform(config, r.position, 0) : TrainLayout.IsPlatform(config, r.position, 0))), "Crew was constructed outside its physical berths");
            // The returning robot is pulled off the train with cargo 2. One step must re-board it
            // and turn that cargo into exactly 2 fuel.
            RobotState returning = sim.State.robots[4]; returning.boarded = false; returning.evacuating = true; returning.position += Vector2Int.down; returning.cargo = 2; sim.State.journeyReady = sim.State.preparing = sim.State.travelPaid = false; float fuelBeforeReturn = sim.State.TotalFuel; sim.Step(); Require(returning.boarded && returning.cargo == 0 && sim.State.TotalFuel == fuelBeforeReturn + 2, "Reserved platform seat rejected returning robot or banked cargo incorrectly");
            // The checkpoint is taken before payment so it can be replayed below as an unpaid
            // quote.
            sim.State.journeyReady = true; string quote = sim.CaptureCheckpoint(); float oldFuel = sim.State.TotalFuel;
            Require(sim.BeginPreparation() && sim.State.lastTravelCost == 12 && sim.State.TotalFuel == oldFuel - 12, "Three Workers and two Miners did not pay exactly12 once");
            // Calling again while preparing returns true but must not charge a second time.
            Require(sim.BeginPreparation() && sim.State.TotalFuel == oldFuel - 12, "Preparation waiting paid upkeep twice");
            // Restoring the unpaid quote undoes the charge, so paying again ends at the same
            // oldFuel - 12.
            Require(sim.RestoreCheckpoint(quote) && sim.BeginPreparation() && sim.State.TotalFuel == oldFuel - 12, "Retry did not restore the unpaid crew transaction");
            string prepaid = sim.CaptureCheckpoint();
            Require(sim.RestoreCheckpoint(prepaid) && sim.BeginPreparation() && sim.State.TotalFuel == oldFuel - 12, "Paid checkpoint charged crew upkeep again");
            // The Crawler raises the quote to 13, but the fare already paid stays 12. Fuel only
            // falls by the build cost of 8, from oldFuel - 12 to oldFuel - 20.
            Require(sim.BuildRobot(RobotKind.Crawler) && sim.TravelCost == 13 && sim.State.lastTravelCost == 12 && sim.State.TotalFuel == oldFuel - 20, "Preparation purchase charged retroactive upkeep");
            Require(sim.CompleteTravel() && sim.State.TotalFuel == oldFuel - 20 && sim.State.robots.Count == 6 && sim.State.robots.TrueForAll(r => TrainLayout.IsTrain(config, r.position, 0)), "Next stop lost crew, placed overflow on locomotive, or double-charged travel");

            // Total fuel is set to 12, which covers five robots' fare but not the six-robot quote
            // of 13. The sixth robot is moved off the train at the origin.
            sim.State.heat = 12; sim.State.bonusFuel = 0; for (int i = 0; i < 5; i++) sim.State.robots[i].boarded = true; RobotState lost = sim.State.robots[5]; lost.position = Vector2Int.zero; lost.boarded = false;
            Require(sim.Depart(), "Unfunded six-robot departure was rejected before final boarding");
            // The guard caps the wait at 100 steps in case journeyReady is never set.
            int guard = 100; while (!sim.State.journeyReady && guard-- > 0) sim.Step();
            Require(sim.State.journeyReady && sim.State.robots.Count == 5 && lost.lost && sim.TravelCost == 12, "Lost runner still contributes to the travel payment");
            // Paying only the survivors' 12 must leave fuel at exactly zero.
            Require(sim.BeginPreparation() && sim.State.lastTravelCost == 12 && sim.State.TotalFuel == 0, "Departure loss did not reduce actual payment to surviving passengers");

            // After the first Hauler takes the rear hitch, a second build must fail and the single
            // Hauler must sit at the hitch for the current train offset.
            PreparingFixture(sim, 40); sim.State.wagonActionUsed = false; sim.State.wagonActionsUsed = 0; Require(sim.BuildRobot(RobotKind.Hauler), "First hauler build rejected"); sim.State.wagonActionUsed = false; sim.State.wagonActionsUsed = 0; Require(!sim.BuildRobot(RobotKind.Hauler), "An occupied rear hitch accepted a second Hauler"); var haulers = sim.State.robots.FindAll(r => r.kind == RobotKind.Hauler); Require(haulers.Count == 1 && haulers.TrueForAll(r => r.position == TrainLayout.RearHitch(config, sim.State.trainOffset)), "Hauler did not retain its sole rear attachment");
        }

        static void CheckWorkerGraphMigration(GameConfig source, List<UnityEngine.Object> owned)
        {
            RobotState worker; RailSimulation sim = SpecialistFixture(source, owned, RobotKind.Worker, out worker);
            // Every preset gets rewired links on nodes 1 and 3, and every node is stacked at one
            // layout point, imitating an old Worker graph.
            foreach (BrainState preset in worker.presets) { preset.nodes[1].next = new[] { 4, 5 }; preset.nodes[3].next = new[] { 10, 9 }; foreach (var node in preset.nodes) node.layoutPosition = new Vector2(.5f, .5f); }
            Require(sim.SetCarrot(1, true) && sim.SetCarrot(5, true) && sim.SetCarrot(7, true), "Could not prepare legacy Worker save");
            // Carrots on 1, 5 and 7 lead the Worker along the old 1 to 5 link within two steps.
            sim.Step(); sim.Step(); Require(worker.brain.activeNode == 5, "Legacy save fixture did not enter deleted shortcut");
            int pending = Give(sim, CardKind.Command, CommandKind.Move, UpgradeKind.ExpandedPack); Require(sim.PlayCard(pending, 4), "Could not preserve pending command in legacy save");
            worker.cargo = 2; worker.upgrades.Add(UpgradeKind.ExpandedPack); worker.brain.rememberedPath.AddRange(new[] { 1, 5, 7 });
            // Edge "1:5" and the active remembered path use the old link, while "0:1" and preset
            // 1's path 1, 4, 5, 7 must survive the migration.
            worker.brain.edgeMemory["1:5"] = .8f; worker.brain.edgeMemory["0:1"] = .6f; worker.presets[1].rememberedPath.AddRange(new[] { 1, 4, 5, 7 });
            // A JSON round trip gives an independent copy, stored as a lost robot, so that
            // archived presets are migrated too.
            RobotState archive = JsonUtility.FromJson<RobotState>(JsonUtility.ToJson(worker)); archive.id = 900; archive.lost = true; archive.cargoCoal = archive.cargo = 0; archive.brain = archive.presets[0]; sim.State.lostRobots.Add(archive); sim.State.robotsLost = 1;
            int oldXp = worker.experience, oldCards = sim.State.cards.Count, oldCycles = worker.brain.cycles; Vector2Int position = worker.position;
            // The Miner is serialized now so the check can show later that the load left it
            // unchanged byte for byte.
            string miner = JsonUtility.ToJson(sim.State.robots.Find(r => r.kind == RobotKind.Miner));
            // Loads into a fresh simulation so that no in-memory state carries over from the
            // legacy run.
            RailSimulation restored = new RailSimulation(Copy(sim.Config, owned)); Require(restored.RestoreCheckpoint(sim.CaptureCheckpoint()), "Legacy Worker save was rejected");
            RobotState after = restored.State.robots.Find(r => r.id == worker.id); BrainState intended = RailSimulation.PreviewBrain(RobotKind.Worker);
            // Every preset of both the live and the archived Worker must match the reference
            // links, and each node's layout within 0.00001.
            foreach (RobotState candidate in new[] { after, restored.State.lostRobots[0] }) foreach (BrainState preset in candidate.presets) for (int i = 0; i < preset.nodes.Count; i++) Require(Same(new List<int>(preset.nodes[i].next), new List<int>(intended.nodes[i].next)) && Vector2.Distance(preset.nodes[i].layoutPosition, intended.nodes[i].layoutPosition) < .00001f, "Worker save retained old links/layout in active, inactive or archived preset");
            Require(after.position == position && after.cargo == 2 && after.experience == oldXp && after.brain.cycles == oldCycles && after.upgrades.Contains(UpgradeKind.ExpandedPack) && restored.State.cards.Count == oldCards && after.brain.nodes[4].desiredCommand == CommandKind.Move && after.brain.nodes[4].commandCardId == pending && after.brain.nodes[1].desiredReward && after.brain.nodes[5].desiredReward && after.brain.nodes[7].desiredReward, "Migration changed Worker inventory, XP, upgrades or cards");
            // Position in the brain and any plan built on the old link are reset, while memory
            // valid in the new graph is kept.
            Require(after.brain.activeNode == 0 && after.brain.plannedPath.Count == 0 && after.targetKind == TargetKind.None && after.brain.rememberedPath.Count == 0 && !after.brain.edgeMemory.ContainsKey("1:5") && after.brain.edgeMemory.ContainsKey("0:1") && after.presets[1].rememberedPath.Count == 4, "Migration retained an invalid cycle or erased valid memory");
            Require(JsonUtility.ToJson(restored.State.robots.Find(r => r.kind == RobotKind.Miner)) == miner, "Migration changed another role");
            string saved = restored.CaptureCheckpoint(); Require(restored.RestoreCheckpoint(saved) && restored.CaptureCheckpoint() == saved, "Current save changed on repeated load");
            restored.Step(); after = restored.State.robots.Find(r => r.id == worker.id);
            // The first step after loading must start a fresh route 1, 4, 5, 7 and add one XP
            // without adding a cycle.
            Require(after.brain.activeNode == 1 && after.brain.cycles == oldCycles && after.experience == oldXp + 1 && Same(after.brain.plannedPath, new List<int> { 1, 4, 5, 7 }), "Migrated Worker replayed old route or duplicated cycle XP");
        }

        /// <summary>
        /// A serializable holder for a single integer random state.
        /// </summary>
        [Serializable]
        sealed class ChoiceRngProbe
        {
            public int randomState;
        }
    }
}
