/*
 * These routines drive a RailSimulation through scripted sequences and use Require with a failure
 * message to assert how checkpoints, extended commands (dash, sweep, crawler shot), physical
 * carrot cards and command editing behave. RunCarrotConsumption and RunCommandEditing copy the
 * source config, run their checks and return a summary string; each keeps an owned list of Unity
 * objects that its finally block destroys. CheckCheckpoints and CheckExtendedCommands receive a
 * caller's owned list, pass it to Copy, Map and SpecialistFixture, and do no cleanup of their own.
 * Most checks build a fresh simulation, edit state or play cards, step ticks, then compare fields
 * or captured checkpoint strings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    public static partial class SimulationChecks
    {
        /// <summary>
        /// Captures a checkpoint mid-run, restores it and requires the replay to match exactly;
        /// also covers rejected snapshots and a checkpoint taken during preparation.
        /// </summary>
        static void CheckCheckpoints(GameConfig source, List<UnityEngine.Object> owned)
        {
            // Allowing three enemies with a spawn interval means the 70-tick runs below also have
            // to reproduce enemy state through a restore.
            GameConfig c = Copy(source, owned); c.maxEnemies = 3; c.enemySpawnTicks = 9;
            MapDefinition map = Map("Продолжение снимка", owned);
            map.objects.Add(new MapPlacement(MapObjectKind.Tree, 14, 5));
            map.objects.Add(new MapPlacement(MapObjectKind.Coal, 15, 5));
            map.objects.Add(new MapPlacement(MapObjectKind.Nest, 24, 11));
            c.maps = new[] { map };
            // Gives preset 0 and preset 1 different carrot layouts (node 7, then node 8) and
            // returns to preset 0, so the snapshot holds separate per-preset memory that a restore
            // must bring back.
            var sim = MechanicalSimulation(c); sim.SetCarrot(7, true); Step(sim, 4);
            sim.SetCarrot(7, false); sim.SelectPreset(1); sim.SetCarrot(8, true); sim.SelectPreset(0);
            sim.Step();
            // A Move command played on node 4 leaves an unapplied edit in the snapshot, which the
            // restored run must then apply the same way.
            sim.PlayCard(Give(sim, CardKind.Command, CommandKind.Move, UpgradeKind.ExpandedPack), 4);
            string snapshot = sim.CaptureCheckpoint();
            Require(!String.IsNullOrEmpty(snapshot), "Checkpoint capture returned empty at active stop");
            Step(sim, 70); string expected = sim.CaptureCheckpoint();
            // After a restore, robot must be the same object as robots[selectedRobotIndex], brain
            // the same as presets[activePreset] and nest the same as nests[0]; separate copies
            // would let edits through one reference miss the other.
            Require(sim.RestoreCheckpoint(snapshot) && sim.State.robot == sim.State.robots[sim.State.selectedRobotIndex] && sim.State.robot.brain == sim.State.robot.presets[sim.State.robot.activePreset] && sim.State.nest == sim.State.nests[0], "Checkpoint failed to restore object aliases");
            Step(sim, 70); Require(sim.CaptureCheckpoint() == expected, "Restored stop diverged in RNG, card/enemy serials, preset memory or active runtime");
            string invalidTarget = sim.CaptureCheckpoint();
            // A malformed string and an empty JSON object must both return false, and a capture
            // taken afterwards must equal the one taken before, proving the live state was not
            // partly overwritten.
            Require(!sim.RestoreCheckpoint("{invalid") && !sim.RestoreCheckpoint("{}") && sim.CaptureCheckpoint() == invalidTarget, "Invalid checkpoint replaced live state");

            // Two maps are given so that CompleteTravel has a next map to move to.
            GameConfig tutorialConfig = Copy(source, owned); tutorialConfig.tutorialMode = true; tutorialConfig.initialHeat = 25f;
            tutorialConfig.maps = new[] { Map("Сохранение подготовки", owned), Map("После подготовки", owned) };
            var prepared = MechanicalSimulation(tutorialConfig); ReadyForPreparation(prepared); prepared.BeginPreparation();
            prepared.BuildRobot(RobotKind.Miner); prepared.SelectRobot(1); prepared.SelectPreset(1); prepared.SetCarrot(7, true);
            // Travel plus 9 steps moves the live state well past the preparation snapshot before
            // restoring it.
            string preparation = prepared.CaptureCheckpoint(); prepared.CompleteTravel(); Step(prepared, 9);
            // The restored state must still say preparation is active and travel, the wagon
            // action, the first Miner and the tutorial pack were already paid for or granted, with
            // total fuel at 15.
            Require(prepared.RestoreCheckpoint(preparation) && prepared.State.preparing && prepared.State.travelPaid && prepared.State.wagonActionUsed && prepared.State.firstMinerBuilt && prepared.State.tutorialPackGranted && prepared.State.TotalFuel == 15f, "Preparation checkpoint lost paid travel/action/crew/reward flags");
            int cards = prepared.State.cards.Count;
            // Re-running each step after the restore must not charge fuel again (it stays 15),
            // must not grant more cards, must refuse a second build, and must keep the Miner on
            // preset 1 selected.
            Require(prepared.BeginPreparation() && prepared.State.TotalFuel == 15f && prepared.State.cards.Count == cards && !prepared.BuildRobot(RobotKind.Worker) && prepared.CompleteTravel() && prepared.State.TotalFuel == 15f && prepared.State.robot.kind == RobotKind.Miner && prepared.State.robot.activePreset == 1, "Restored preparation duplicated payment/reward/action or lost selected robot/preset");
        }

        /// <summary>
        /// Checks Dash movement per robot kind, Sweep against neighbouring enemies, and the Crawler
        /// shot range with and without LongLens.
        /// </summary>
        static void CheckExtendedCommands(GameConfig source, List<UnityEngine.Object> owned)
        {
            RobotState worker; RailSimulation sim = SpecialistFixture(source, owned, RobotKind.Worker, out worker);
            // The tree at (10,4) is a later work target; the ready carrot plant at (5,4) with
            // amount 2 sits on the dash's path.
            TreeState tree = new TreeState { id = 800, position = new Vector2Int(10, 4) }; sim.State.trees.Add(tree);
            CardState dash = new CardState { id = 800, kind = CardKind.Command, command = CommandKind.Dash }; sim.State.cards.Add(dash);
            PlantState plant = new PlantState { id = 800, position = new Vector2Int(5, 4), kind = PlantKind.Carrot, readyTick = 0, amount = 2 }; sim.State.plants.Add(plant);
            int cards = sim.State.cards.Count;
            // Dash goes on node 2, and carrots on nodes 2, 6 and 7 make those nodes part of the
            // route.
            Require(sim.PlayCard(dash.id, 2) && sim.SetCarrot(2, true) && sim.SetCarrot(6, true) && sim.SetCarrot(7, true), "Could not configure a dash on the retained central Worker route");
            sim.Step();
            // One Step must leave the worker at (6,4) while still on node 2 with no cycle
            // completed and tick 1; the tree still alive and cargo 0 show the work action at the
            // end of the route has not run yet.
            Require(worker.position == new Vector2Int(6, 4) && worker.brain.activeNode == 2 && worker.brain.cycles == 0 && sim.State.tick == 1 && tree.alive && worker.cargo == 0, "Dash did not move twice within one visited node or executed the terminal work action early");
            // The plant passed over mid-dash must be harvested once: it is gone and the hand grew
            // by exactly 2.
            Require(!plant.alive && sim.State.cards.Count == cards + 2, "Dash skipped the intermediate carrot cell or collected its reward twice");
            // On the next tick the worker moves to node 6 without changing cell.
            sim.Step(); Require(worker.position == new Vector2Int(6, 4) && worker.brain.activeNode == 6, "Dash consumed the following empty socket's tick");

            RobotState blocked; RailSimulation boxed = SpecialistFixture(source, owned, RobotKind.Worker, out blocked);
            // A route target is set so the dash has a direction to move in even though every way
            // out is blocked.
            blocked.targetKind = TargetKind.Tree; blocked.targetId = 801; blocked.targetPosition = new Vector2Int(10, 4);
            // Rocks on all four orthogonal neighbours leave no free cell to move into.
            foreach (Vector2Int dir in new[] { Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down }) boxed.State.rocks.Add(blocked.position + dir);
            Vector2Int start = blocked.position; boxed.ExecuteExtendedCommand(blocked, CommandKind.Dash);
            // The worker must stay put and all four rocks must remain; only the Roller kind is
            // expected to crush on a dash.
            Require(blocked.position == start && boxed.State.rocks.Count == 4, "Ordinary dash jumped over an obstacle or acquired Roller crushing");

            RobotState roller; RailSimulation rolling = SpecialistFixture(source, owned, RobotKind.Roller, out roller);
            // A tree yielding 2 at (5,4) and an open nest at (6,4) lie in the Roller's path.
            TreeState crushed = new TreeState { id = 802, position = new Vector2Int(5, 4), yieldAmount = 2 }; rolling.State.trees.Add(crushed);
            rolling.State.nests.Add(new NestState { id = 802, position = new Vector2Int(6, 4), open = true });
            rolling.ExecuteExtendedCommand(roller, CommandKind.Dash);
            // The Roller must end at (6,4) with the tree destroyed, its yield of 2 loaded as cargo
            // once, and the nest removed from the list.
            Require(roller.position == new Vector2Int(6, 4) && !crushed.alive && roller.cargo == 2 && rolling.State.nests.Count == 0, "Roller dash lost native crushing, skipped an intermediate resource or collected twice");
            // With an ally placed at (8,4), a dash from (6,4) has its second step blocked, so it
            // must stop at (7,4) and leave the ally not lost.
            RobotState ally = rolling.State.robots[0]; ally.position = new Vector2Int(8, 4); rolling.ExecuteExtendedCommand(roller, CommandKind.Dash);
            Require(roller.position == new Vector2Int(7, 4) && !ally.lost, "Second dash step passed through an ally");

            RobotState crawler; RailSimulation crawling = SpecialistFixture(source, owned, RobotKind.Crawler, out crawler);
            // The train's last cell is StartX + 11 on the rail row.
            int railY = TrainLayout.RailY(crawling.Config); int endX = TrainLayout.StartX(crawling.Config) + 11;
            // Starting three cells from the end and moving in direction 1 (increasing x).
            crawler.position = new Vector2Int(endX - 3, railY); crawler.crawlerDirection = 1;
            // A dash covers two cells: endX - 3 becomes endX - 1.
            crawling.ExecuteExtendedCommand(crawler, CommandKind.Dash); Require(crawler.position == new Vector2Int(endX - 1, railY), "Crawler dash did not follow its train direction");
            // From endX - 1 only one cell remains, so the second dash must stop at endX and not go
            // past it.
            crawling.ExecuteExtendedCommand(crawler, CommandKind.Dash); Require(crawler.position == new Vector2Int(endX, railY), "Crawler dash crossed the end of the train");

            // The same sweep rules are checked for six robot kinds, each in its own fixture.
            foreach (RobotKind kind in new[] { RobotKind.Worker, RobotKind.Miner, RobotKind.Hauler, RobotKind.Crawler, RobotKind.Cultivator, RobotKind.Roller })
            {
                RobotState robot; RailSimulation swept = SpecialistFixture(source, owned, kind, out robot);
                int enemyId = 900;
                // The two nested loops over -1..1, skipping (0,0), place one enemy on each of the
                // 8 surrounding cells, diagonals included, with ids 900 to 907.
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) if (dx != 0 || dy != 0) swept.State.enemies.Add(new EnemyState { id = enemyId++, position = robot.position + new Vector2Int(dx, dy) });
                // enemyId is 908 after the loop; this enemy sits two cells to the right, just out
                // of sweep reach.
                EnemyState distant = new EnemyState { id = enemyId, position = robot.position + Vector2Int.right * 2 }; swept.State.enemies.Add(distant);
                // A route target is set so the check can confirm the sweep leaves it untouched.
                robot.targetKind = TargetKind.Tree; robot.targetId = 777; robot.targetPosition = new Vector2Int(10, 4);
                Vector2Int origin = robot.position; swept.ExecuteExtendedCommand(robot, CommandKind.Sweep);
                // Exactly 8 kills, the distant enemy alive, and the robot's position and whole
                // target unchanged.
                Require(swept.State.enemiesDefeated == 8 && distant.alive && robot.position == origin && robot.targetKind == TargetKind.Tree && robot.targetId == 777 && robot.targetPosition == new Vector2Int(10, 4), kind + " sweep missed an adjacent enemy, hit at distance2, moved or replaced its route target");
                // A second sweep must not count the 8 already-defeated enemies again.
                swept.ExecuteExtendedCommand(robot, CommandKind.Sweep);
                Require(swept.State.enemiesDefeated == 8 && distant.alive, "Repeated sweep counted already defeated enemies or reached beyond neighbouring cells");
            }

            RobotState shooter; RailSimulation ranged = SpecialistFixture(source, owned, RobotKind.Crawler, out shooter);
            // The enemy five cells away must be out of range for an unupgraded Crawler and in
            // range once LongLens is added.
            EnemyState far = new EnemyState { id = 980, position = shooter.position + Vector2Int.right * 5 }; ranged.State.enemies.Add(far);
            ranged.ExecuteSpecialist(shooter, CommandKind.CrawlerShot); Require(far.alive, "Unupgraded Crawler fired beyond its configured range");
            shooter.upgrades.Add(UpgradeKind.LongLens); ranged.ExecuteSpecialist(shooter, CommandKind.CrawlerShot); Require(!far.alive, "Long lens did not extend Crawler's native shot range");
        }

        /// <summary>
        /// Runs the carrot lifetime checks on one shared config and returns a summary string
        /// listing what they covered.
        /// </summary>
        public static string RunCarrotConsumption(GameConfig source)
        {
            // Unity objects created for the run go into this list and are destroyed in the finally
            // block: Destroy in play mode, DestroyImmediate outside it.
            List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
            try
            {
                // Three carrots match the card counts of 3 asserted later, no enemies remove
                // randomness, and the same map appears twice so CheckCarrotCheckpoint can travel
                // to a second map.
                GameConfig c = Copy(source, owned); c.runMode = RunMode.MapPreview; c.tutorialMode = c.includeHauler = false; c.carrotCount = 3; c.xpPerCard = 10000; c.maxEnemies = 0; c.initialHeat = 20f; c.stopTicks = 2000; MapDefinition m = Map("Physical carrot lifetime", owned); m.objects.Add(new MapPlacement(MapObjectKind.Tree, 14, 5)); m.objects.Add(new MapPlacement(MapObjectKind.Coal, 15, 5)); c.maps = new[] { m, m };
                // Each check builds its own simulation from c, so no state carries over between
                // them.
                CheckCarrotHandIsolation(c);
                CheckCarrotFirstVisit(c);
                CheckCarrotPendingVisit(c);
                CheckCarrotSharedPresets(c);
                CheckCarrotArchive(c);
                CheckCarrotCheckpoint(c);
                return "EMBER_RAIL_CARROT_CONSUMPTION_OK free fresh hand only; assigned replay rejected; first actual visit only; fresh refund; used last-binding destruction; pending-cycle identity; legacy shared-preset saves; loss/salvage; save/retry/legacy migration; unchanged reward XP";
            }
            finally { foreach (UnityEngine.Object o in owned) { if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o); } }
        }

        /// <summary>
        /// A carrot bound to one preset must leave every hand, while command cards stay reusable
        /// across presets.
        /// </summary>
        static void CheckCarrotHandIsolation(GameConfig config)
        {
            RailSimulation sim = MechanicalSimulation(config);
            // The first two starting cards, which these checks treat as carrots.
            int a = sim.State.cards[0].id; int b = sim.State.cards[1].id;
            Require(sim.PlayCard(a, 1), "Fresh carrot placement failed");
            // After a is placed on node 1 of preset 0, switching to preset 1 must hide a and
            // refuse to place it on node 3.
            sim.SelectPreset(1); Require(!sim.GetAvailableCards().Exists(c => c.id == a) && !sim.PlayCard(a, 3), "Assigned carrot was available for replay in another preset");
            // Preset 1 must use a different physical card, so the reward card ids on the two nodes
            // differ.
            Require(sim.PlayCard(b, 3) && sim.State.robot.presets[0].nodes[1].rewardCardId != sim.State.robot.presets[1].nodes[3].rewardCardId, "New presets did not consume different physical carrots");
            // Loops over every robot and each of its presets so neither bound card appears in any
            // hand.
            for (int i = 0; i < sim.State.robots.Count; i++) { sim.SelectRobot(i);
                for (int p = 0; p < sim.State.robot.presets.Count; p++) { sim.SelectPreset(p); Require(!sim.GetAvailableCards().Exists(c => c.id == a || c.id == b), "Assigned carrot leaked into another hand while switching robot/preset"); }
            }
            sim.SelectRobot(0); sim.SelectPreset(0);
            sim.State.cards.Find(c => c.id == a).ownerRobotId = -1;
            Require(!sim.GetAvailableCards().Exists(c => c.id == a), "A live preset binding was ignored when ownership metadata was absent");
            sim.State.cards.Find(c => c.id == a).ownerRobotId = sim.State.robot.id;
            // One Step visits node 1, which marks a as used; it must stay hidden.
            sim.Step(); sim.SelectPreset(1); Require(sim.State.cards.Find(c => c.id == a).carrotUsed && !sim.GetAvailableCards().Exists(c => c.id == a), "Used assigned carrot reappeared in the hand");
            // The remaining unowned carrot is marked used by hand, and it must be hidden even
            // though nothing owns it.
            CardState free = sim.State.cards.Find(c => c.kind == CardKind.Carrot && c.ownerRobotId < 0); free.carrotUsed = true;
            Require(!sim.GetAvailableCards().Exists(c => c.id == free.id), "Used unowned carrot was exposed as a fresh hand card");
            // Card 777 checks that a command placed on node 4 of preset 0 can still be placed on
            // node 10 of preset 1.
            CardState command = new CardState { id = 777, kind = CardKind.Command, command = CommandKind.Move }; sim.State.cards.Add(command);
            sim.SelectPreset(0); Require(sim.PlayCard(command.id, 4), "Command placement failed"); sim.SelectPreset(1);
            Require(sim.GetAvailableCards().Exists(c => c.id == command.id) && sim.PlayCard(command.id, 10), "Carrot-only isolation changed command reuse across presets");
        }

        /// <summary>
        /// A carrot placed before any Step is refundable. It is marked used only when the robot
        /// actually visits its node, and a used card is destroyed when its last binding is removed.
        /// </summary>
        static void CheckCarrotFirstVisit(GameConfig config)
        {
            RailSimulation sim = MechanicalSimulation(config); int id = sim.State.cards[0].id;
            // Placing then removing before any Step returns the same card to the hand unused.
            Require(sim.PlayCard(id, 7) && sim.SetCarrot(7, false) && sim.GetAvailableCards().Exists(c => c.id == id && !c.carrotUsed), "Unvisited placement was not refundable");
            // Removing again from an empty node still returns true and keeps the count at the
            // configured 3.
            Require(sim.SetCarrot(7, false) && sim.State.cards.Count == 3, "Repeated fresh removal duplicated a card");
            sim = MechanicalSimulation(config); id = sim.State.cards[0].id; sim.PlayCard(id, 7); sim.Step();
            // After one Step the route goes through node 7, but the card stays unused until the
            // robot actually arrives.
            Require(!sim.State.cards.Find(c => c.id == id).carrotUsed && sim.State.robot.brain.plannedPath.Contains(7), "Planning a rewarded route used its carrot before the impulse arrived");
            // Three more steps reach node 7: the card is used, experience is 2 and the node still
            // wants its reward.
            Step(sim, 3); Require(sim.State.cards.Find(c => c.id == id).carrotUsed && sim.State.robot.experience == 2 && sim.State.robot.brain.nodes[7].desiredReward, "Reward visit failed to mark the physical card or changed XP/persistent reward");
            // A further visit raises experience from 2 to 4 without removing the card, so an
            // installed carrot keeps paying each visit.
            Step(sim, 4); Require(sim.State.cards.Count == 3 && sim.State.robot.experience == 4, "Visiting an installed carrot consumed it early or stopped later reward XP");
            // Removing the used card from its only binding destroys it (3 cards become 2); it
            // cannot be placed again, and a second removal changes nothing.
            Require(sim.SetCarrot(7, false) && !sim.State.cards.Exists(c => c.id == id) && !sim.PlayCard(id, 7) && sim.SetCarrot(7, false) && sim.State.cards.Count == 2, "Used last assignment was refundable or repeated removal duplicated it");

            // PinIntent on node 8 makes the planned route skip node 4, so this carrot is never
            // visited in the current cycle.
            sim = MechanicalSimulation(config); id = sim.State.cards[0].id; PinIntent(sim, 8); sim.PlayCard(id, 4); sim.Step();
            Require(!sim.State.robot.brain.plannedPath.Contains(4), "Bypassed carrot fixture did not bypass its node"); sim.SetCarrot(4, false);
            // Removed during the cycle it was planned in, the card stays out of the hand until
            // that cycle resolves.
            Require(!sim.GetAvailableCards().Exists(c => c.id == id), "Unresolved current-cycle carrot leaked into hand");
            // Three steps later the cycle has ended without a visit, so the card comes back
            // unused.
            Step(sim, 3); Require(sim.GetAvailableCards().Exists(c => c.id == id && !c.carrotUsed), "Never-visited branch did not refund at cycle end");
        }

        /// <summary>
        /// A carrot removed after its cycle was planned stays pending until that cycle either
        /// visits it or can no longer reach it.
        /// </summary>
        static void CheckCarrotPendingVisit(GameConfig config)
        {
            RailSimulation sim = MechanicalSimulation(config); int old = sim.State.cards[0].id; int next = sim.State.cards[1].id;
            // One Step plans the route through node 7, and the removal then happens mid-cycle.
            sim.PlayCard(old, 7); sim.Step(); sim.SetCarrot(7, false);
            Require(!sim.GetAvailableCards().Exists(c => c.id == old), "Pending removal could be reused before its first visit");
            // The pending card must not be placeable by robot 1 either.
            sim.SelectRobot(1); Require(!sim.PlayCard(old, 5), "Pending physical reward escaped to another robot");
            sim.SelectRobot(0); Require(sim.PlayCard(next, 7), "Fresh replacement could not be queued");
            // The node keeps the running cycle's card in appliedRewardCardId and the queued
            // replacement in rewardCardId, so each visit uses the right physical card.
            Require(sim.State.robot.brain.nodes[7].appliedRewardCardId == old && sim.State.robot.brain.nodes[7].rewardCardId == next, "Queued replacement overwrote the identity of the running cycle's carrot");
            // queued is taken with the pending swap in place; afterOldVisit is taken after the 3
            // steps that reach node 7.
            string queued = sim.CaptureCheckpoint(); Step(sim, 3); string afterOldVisit = sim.CaptureCheckpoint();
            // The visit destroys the old card, which has no binding left, and leaves the
            // replacement unused.
            Require(!sim.State.cards.Exists(c => c.id == old) && sim.State.cards.Exists(c => c.id == next && !c.carrotUsed), "Old reward visit consumed the replacement or refunded the old card");
            Require(sim.RestoreCheckpoint(queued), "Pending carrot checkpoint failed to restore"); Step(sim, 3);
            // Replaying 3 steps from the restored queued snapshot must produce the same string as
            // afterOldVisit.
            Require(sim.CaptureCheckpoint() == afterOldVisit, "Pending visit identity changed after resume"); Step(sim, 4);
            // Four more steps reach node 7 in the next cycle, where the replacement becomes used.
            Require(sim.State.cards.Find(c => c.id == next).carrotUsed, "Replacement was not used on its own later visit");

            // Switching preset after a mid-cycle removal ends the chance of a visit, so the fresh
            // card must return.
            sim = MechanicalSimulation(config); int interrupted = sim.State.cards[0].id; sim.PlayCard(interrupted, 7); sim.Step(); sim.SetCarrot(7, false); sim.SelectPreset(1);
            Require(sim.GetAvailableCards().Exists(c => c.id == interrupted && !c.carrotUsed), "Interrupted before first visit did not refund a fresh removed carrot");
            // Whistle plays the same role; the refunded card is then visible from robot 1's hand
            // too.
            sim = MechanicalSimulation(config); int recalled = sim.State.cards[0].id; sim.PlayCard(recalled, 7); sim.Step(); sim.SetCarrot(7, false); sim.Whistle(); sim.SelectRobot(1);
            Require(sim.GetAvailableCards().Exists(c => c.id == recalled && !c.carrotUsed), "Whistle stranded a fresh removed reward from a cycle that can no longer visit it");
        }

        /// <summary>
        /// A card bound to nodes in two presets stays reserved until its last binding is removed; a
        /// visit in either preset marks it used.
        /// </summary>
        static void CheckCarrotSharedPresets(GameConfig config)
        {
            RailSimulation sim = LegacySharedCarrotFixture(config); int first = sim.State.cards[0].id;
            // A card shared by two bindings must stay out of the hand.
            Require(!sim.GetAvailableCards().Exists(c => c.id == first), "Legacy shared fresh carrot appeared in hand");
            // The fixture leaves preset 1 selected, so this removes the node 3 binding while node
            // 1 in preset 0 remains.
            sim.SetCarrot(3, false); sim.SelectPreset(0);
            Require(sim.State.robot.brain.nodes[1].desiredReward && !sim.GetAvailableCards().Exists(c => c.id == first), "Removing one legacy fresh binding released the still-assigned card");
            // Round-tripping the half-removed state must reproduce the same checkpoint string.
            string partialRemoval = sim.CaptureCheckpoint(); Require(sim.RestoreCheckpoint(partialRemoval) && sim.CaptureCheckpoint() == partialRemoval, "Partially removed legacy bindings changed on reload");
            // Removing the last binding returns exactly one copy to the hand without changing the
            // card count, and repeating the removal changes nothing.
            int cards = sim.State.cards.Count; sim.SetCarrot(1, false); Require(sim.GetAvailableCards().FindAll(c => c.id == first).Count == 1 && sim.State.cards.Count == cards && sim.SetCarrot(1, false) && sim.State.cards.Count == cards, "Last fresh legacy binding did not refund exactly one physical item");

            // PinIntent on node 8 in preset 1 makes the first Step visit that preset's binding.
            sim = LegacySharedCarrotFixture(config); int id = sim.State.cards[0].id; PinIntent(sim, 8); sim.Step();
            Require(sim.State.cards.Find(c => c.id == id).carrotUsed, "Visit in preset II did not mark the shared physical item");
            sim.SetCarrot(3, false); sim.SelectPreset(0);
            // The used card survives removal from preset 1 because preset 0 still binds it on node
            // 1, and it stays owned by this robot.
            Require(sim.State.cards.Exists(c => c.id == id && c.carrotUsed && c.ownerRobotId == sim.State.robot.id) && sim.State.robot.brain.nodes[1].desiredReward, "Removing one preset destroyed the other preset's reward");
            sim.SelectRobot(1); Require(!sim.GetAvailableCards().Exists(c => c.id == id), "Used shared reward escaped its owner");
            // A used shared card may keep its existing bindings but must not gain a new one
            // through the hand.
            sim.SelectRobot(0); sim.SelectPreset(1); Require(!sim.GetAvailableCards().Exists(c => c.id == id) && !sim.PlayCard(id, 9), "Legacy shared card acquired a new binding through the hand");
            string usedShared = sim.CaptureCheckpoint(); Require(sim.RestoreCheckpoint(usedShared) && sim.CaptureCheckpoint() == usedShared, "Legacy used card lost its identity or remaining assignment after reload");
            // Removing the final binding of a used card destroys it.
            sim.SelectPreset(0); sim.SetCarrot(1, false); Require(!sim.State.cards.Exists(c => c.id == id), "Used shared carrot survived its final preset removal");
        }

        /// <summary>
        /// Builds one card bound in two presets: PlayCard on node 1 of preset 0, then node 3 of
        /// preset 1 is written directly with pendingChanges set, skipping PlayCard's hand checks.
        /// </summary>
        static RailSimulation LegacySharedCarrotFixture(GameConfig config)
        {
            RailSimulation sim = MechanicalSimulation(config); int id = sim.State.cards[0].id; sim.PlayCard(id, 1); sim.SelectPreset(1);
            BrainNode target = sim.State.robot.brain.nodes[3]; target.desiredReward = true; target.rewardCardId = id; sim.State.robot.brain.pendingChanges = true;
            // The shared binding must survive a round trip unchanged, with 3 cards in total.
            string legacy = sim.CaptureCheckpoint(); Require(sim.RestoreCheckpoint(legacy) && sim.CaptureCheckpoint() == legacy && sim.State.cards.Count == 3, "Existing shared-preset snapshot was rejected, split or duplicated");
            return sim;
        }

        /// <summary>
        /// For both LoseRobot and SalvageRobot, the used card on node 1 must be destroyed and the
        /// unvisited card on node 8 must come back unowned; the resulting snapshot must reload
        /// unchanged. Salvage first needs PreparingFixture with 100 heat.
        /// </summary>
        static void CheckCarrotArchive(GameConfig config)
        {
            foreach (bool salvage in new[] { false, true }) { var sim = MechanicalSimulation(config); int usedId = sim.State.cards[0].id, freshId = sim.State.cards[1].id; sim.PlayCard(usedId, 1); sim.PlayCard(freshId, 8); sim.Step(); int ownerId = sim.State.robot.id; if (salvage) PreparingFixture(sim, 100f); Require(salvage ? sim.SalvageRobot(ownerId) : sim.LoseRobot(ownerId, "Carrot lifetime test"), "Carrot archive fixture could not remove owner"); Require(!sim.State.cards.Exists(c => c.id == usedId) && sim.GetAvailableCards().Exists(c => c.id == freshId && !c.carrotUsed && c.ownerRobotId == -1), "Owner loss/salvage refunded used carrots or destroyed never-visited ones"); string snapshot = sim.CaptureCheckpoint(); Require(sim.RestoreCheckpoint(snapshot) && sim.CaptureCheckpoint() == snapshot, "Archived reward bindings resurrected consumed cards after reload"); }
        }

        /// <summary>
        /// Used flags must survive saving, restoring, migration from older snapshots and travel.
        /// </summary>
        static void CheckCarrotCheckpoint(GameConfig config)
        {
            var sim = MechanicalSimulation(config); int id = sim.State.cards[0].id; sim.PlayCard(id, 1);
            // Node 1 is visited on the first Step, so unused and used bracket that visit.
            string unused = sim.CaptureCheckpoint(); sim.Step(); string used = sim.CaptureCheckpoint();
            Require(sim.RestoreCheckpoint(used) && sim.State.cards.Find(c => c.id == id).carrotUsed, "Save forgot that a physical carrot had been visited");
            // Removing the card after restoring used must destroy it rather than refund it.
            sim.SetCarrot(1, false); sim.SelectPreset(1); Require(!sim.State.cards.Exists(c => c.id == id), "Restored used carrot was refundable");
            // Restoring unused brings back an unvisited card that removal refunds to the hand.
            Require(sim.RestoreCheckpoint(unused) && !sim.State.cards.Find(c => c.id == id).carrotUsed && sim.SetCarrot(1, false) && sim.GetAvailableCards().Exists(c => c.id == id), "Retry did not restore the earlier unvisited physical card transaction");
            // Rewriting the version field in the JSON text produces a snapshot in the older
            // format.
            string legacy = used.Replace("\"carrotUseVersion\":1", "\"carrotUseVersion\":0");
            // Loading the older format must clear the used flag instead of inferring an earlier
            // visit.
            Require(sim.RestoreCheckpoint(legacy) && !sim.State.cards.Find(c => c.id == id).carrotUsed, "Legacy migration guessed a historical use and penalized existing cards");
            // Four steps later the migrated card is marked used by a real visit.
            Step(sim, 4); Require(sim.State.cards.Find(c => c.id == id).carrotUsed, "Legacy carrot did not become used on its next real visit");
            // Saving after migration writes the current version, so reloading must keep used set.
            string resumed = sim.CaptureCheckpoint(); Require(sim.RestoreCheckpoint(resumed) && sim.State.cards.Find(c => c.id == id).carrotUsed && sim.CaptureCheckpoint() == resumed, "Migrated checkpoint repeatedly reset used flags");
            // Whistling all robots, setting journeyReady and 100 heat lets preparation and travel
            // run; the used flag must survive the move to the second map.
            sim.WhistleAll(); sim.State.journeyReady = true; sim.State.heat = 100f; Require(sim.BeginPreparation() && sim.CompleteTravel() && sim.State.cards.Find(c => c.id == id).carrotUsed, "Travel forgot the physical carrot's activation state");
        }

        /// <summary>
        /// Checks that replacing an installed command is queued until the next cycle, keeps the
        /// node's carrot and card count, and handles ownership across robots and presets.
        /// </summary>
        public static string RunCommandEditing(GameConfig source)
        {
            var owned = new List<UnityEngine.Object>();
            try
            {
                GameConfig c = Copy(source, owned);
                c.tutorialMode = false; c.runMode = RunMode.MapPreview; c.includeHauler = false;
                // Very long enemy timers and no enemies keep combat out of the edit checks.
                c.enemyMoveTicks = c.enemyAttackTicks = 1000; c.maxEnemies = 0;
                MapDefinition map = Map("Command replacement", owned);
                map.objects.Add(new MapPlacement(MapObjectKind.Tree, 14, 5));
                c.maps = new[] { map };
                RailSimulation sim = MechanicalSimulation(c); RobotState robot = sim.State.robot;
                // Fixes the route to nodes 2, 6 and 7, which the step counts below rely on.
                PinPath(robot, robot.brain, new[] { 2, 6, 7 });
                int move = Give(sim, CardKind.Command, CommandKind.Move, UpgradeKind.ExpandedPack);
                int shot = Give(sim, CardKind.Command, CommandKind.Ranged, UpgradeKind.ExpandedPack);
                int sweep = Give(sim, CardKind.Command, CommandKind.Sweep, UpgradeKind.ExpandedPack);
                int cards = sim.State.cards.Count;
                Require(sim.PlayCard(move, 2) && sim.SetCarrot(2, true), "Could not prepare a rewarded command slot");
                // The first Step applies the Move command and the reward on node 2.
                sim.Step(); BrainNode node = robot.brain.nodes[2];
                Require(node.command == CommandKind.Move && node.reward, "Initial command did not apply");
                int reward = node.rewardCardId;
                Require(sim.PlayCard(shot, 2), "Direct replacement of an installed command was rejected");
                // The running cycle still uses Move while Ranged waits as the desired command; the
                // reward card id and flags are unchanged and pendingChanges is set.
                Require(node.command == CommandKind.Move && node.desiredCommand == CommandKind.Ranged && node.commandCardId == shot && node.rewardCardId == reward && node.reward && node.desiredReward && robot.brain.pendingChanges, "Replacement changed the running cycle or its carrot");
                // The displaced Move card returns to this robot's hand, not to the pile, so the
                // total stays the same.
                Require(sim.State.cards.Count == cards && sim.GetAvailableCards().Exists(card => card.id == move), "Displaced card disappeared instead of returning to this robot's hand");
                // Move is still running in this cycle, so robot 1 must not be able to take it.
                sim.SelectRobot(1); Require(!sim.PlayCard(move, 2), "Another robot stole the command still executing in this cycle"); sim.SelectRobot(0);
                string pending = sim.CaptureCheckpoint();
                Require(sim.RestoreCheckpoint(pending), "Pending command swap cannot be saved/restored");
                // robot and node are fetched again from the restored state so the later checks
                // look at the restored objects.
                robot = sim.State.robot; node = robot.brain.nodes[2]; Step(sim, 2);
                // Two steps stay within the current cycle; the next Step starts a new cycle that
                // applies the swap.
                Require(node.command == CommandKind.Move, "Replacement executed before the next cycle"); sim.Step();
                Require(node.command == CommandKind.Ranged && !robot.brain.pendingChanges && node.rewardCardId == reward, "Replacement failed to apply at the next cycle");
                // Once the cycle that used Move has ended, the card is free for robot 1.
                sim.SelectRobot(1); Require(sim.PlayCard(move, 2), "Old command remained reserved after the cycle ended"); sim.SelectRobot(0);
                string settled = sim.CaptureCheckpoint();
                // Node 7 does not accept edits, so both calls fail and the checkpoint string must
                // not change.
                Require(!sim.PlayCard(sweep, 7) && !sim.RemoveCommand(7) && sim.CaptureCheckpoint() == settled, "Rejected fixed-node editing changed cards or runtime state");
                sim.SelectPreset(1); Require(sim.PlayCard(shot, 2), "Same-owner preset reuse failed");
                // Swapping Sweep into preset 0 puts Shot back in this robot's hand, but preset 1
                // still binds it, so robot 1 must not see it.
                sim.SelectPreset(0); Require(sim.PlayCard(sweep, 2), "Second occupied-slot swap failed"); sim.SelectRobot(1);
                Require(!sim.GetAvailableCards().Exists(card => card.id == shot), "Swap released a card used by another preset"); sim.SelectRobot(0); sim.SelectPreset(1);
                // Removing preset 1's Shot succeeds once, and a second removal of the now-empty
                // slot fails.
                Require(sim.RemoveCommand(2) && !sim.RemoveCommand(2), "Removing a queued card duplicated it");
                // Removing the queued Sweep in preset 0 must clear desiredCommand to Empty.
                sim.SelectPreset(0); Require(sim.RemoveCommand(2) && robot.presets[0].nodes[2].desiredCommand == CommandKind.Empty, "Removing a replacement did not clear the desired slot");
                Require(sim.State.cards.Count == cards, "Repeated swaps/removals changed the physical card count");
                // With no preset binding left, both Shot and Sweep become available to robot 1.
                sim.SelectRobot(1); Require(sim.GetAvailableCards().Exists(card => card.id == shot) && sim.GetAvailableCards().Exists(card => card.id == sweep), "Last preset removal failed to release unexecuted commands");
                // Shares the owned list, so objects created through it are destroyed by this
                // method's finally block as well.
                CheckOpeningCompatibility(source, owned);
                return "EMBER_RAIL_COMMAND_EDITING_OK: occupied-slot swap; cycle boundary; carrot/card conservation; fixed-node rejection; multi-preset ownership; saved swap; opening save compatibility";
            }
            finally { foreach (UnityEngine.Object o in owned) { if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o); } }
        }

    }
}
