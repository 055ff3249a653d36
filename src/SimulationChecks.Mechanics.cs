/*
 * Runs scripted checks of RailSimulation: each check clones a GameConfig or builds a map, edits
 * the simulation's State directly to set up a scene, advances ticks and throws through Require
 * when a result differs from the expected one. MechanicalSimulation pins every preset brain to one
 * fixed route through PinIntent and PinPath, so each check knows which node a robot will run. Copy
 * and Map create Unity objects and append them to the caller's owned list. Step and CompleteCycles
 * advance time, and Give injects cards whose ids come from the shared injectedCardId counter.
 * Setup edits must happen before the first Step they are meant to affect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// Runtime mechanical checks of the rail simulation.
    /// </summary>
    public static partial class SimulationChecks
    {
        /// <summary>
        /// Uses three separate simulations to check that a robot's target follows enemies and nests
        /// that die, move, vanish or get sealed, instead of keeping a stale goal.
        /// </summary>
        static void CheckChangingTargets(GameConfig config)
        {
            var sim = MechanicalSimulation(config);
            // Terminal 8 pins the selected worker to the route 0→3→10→9→8, the only worker route
            // PinIntent builds that does not go through 1→4→5.
            PinIntent(sim, 8);
            // Trees are cleared so the pinned route can only choose enemy targets.
            sim.State.trees.Clear();
            // Robot 1 is marked boarded, so every assertion below concerns only the selected robot
            // held in worker.
            sim.State.robots[1].boarded = true;
            var worker = sim.State.robot;
            worker.position = new Vector2Int(10, 3);
            // The first enemy sits three cells to the right of the worker at (10,3), and the
            // second sits two cells below it; the second is only added after the first is killed.
            var first = new EnemyState { id = 100, position = new Vector2Int(13, 3) };
            var second = new EnemyState { id = 101, position = new Vector2Int(10, 5) };
            sim.State.enemies.Add(first);
            sim.SetCarrot(8, true);
            sim.Step();
            Require(worker.targetId == first.id, "Melee cycle did not target initial enemy");
            // The first enemy is killed by editing State directly, with no step in between, so the
            // next steps must notice the dead target on their own.
            first.alive = false;
            sim.State.enemies.Add(second);
            Step(sim, 2);
            Require(worker.targetId == second.id && worker.targetPosition == second.position,
                "Movement retained a dead enemy target");
            // Moving the second enemy to the cell left of the worker checks that melee reads the
            // target's current position rather than the one recorded when it was chosen.
            second.position = worker.position + Vector2Int.left;
            sim.Step();
            Require(!second.alive && worker.targetKind == TargetKind.None,
                "Melee failed to use moved target or retained a killed goal");

            // This scene checks that playing an ExpandedPack upgrade card after a combat route has
            // picked an enemy leaves targetKind as Enemy.
            var combat = MechanicalSimulation(config);
            combat.State.trees.Clear();
            combat.State.robots[1].boarded = true;
            PinIntent(combat, 8);
            combat.State.enemies.Add(new EnemyState { id = 100, position = new Vector2Int(10, 3) });
            combat.SetCarrot(8, true);
            combat.Step();
            // Give appends the card to State.cards and returns its id, which PlayCard then uses.
            combat.PlayCard(Give(combat, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack));
            Require(combat.State.robot.targetKind == TargetKind.Enemy,
                "Pack upgrade redirected a combat route to work");

            var mining = MechanicalSimulation(config);
            mining.State.trees.Clear();
            // Here robot 0 is the one boarded and robot 1 is selected, so PinIntent and every
            // State.robot read act on the second robot.
            mining.State.robots[0].boarded = true;
            mining.SelectRobot(1);
            PinIntent(mining, 6);
            var nest = new NestState { id = 100, position = new Vector2Int(12, 4) };
            mining.State.nests.Add(nest);
            // The robot starts one cell below the nest, already next to it, so seal progress
            // depends only on the nest's enabled flag.
            mining.State.robot.position = nest.position + Vector2Int.down;
            mining.SetCarrot(6, true);
            mining.Step();
            // Disabling the nest after one step means the target was chosen while the nest
            // existed; the next two steps must drop the target without sealing it.
            nest.enabled = false;
            Step(mining, 2);
            Require(mining.State.robot.targetKind == TargetKind.None && !nest.sealedPermanently,
                "Seal action retained/used a vanished nest target");
            // Re-enabling the nest lets the same route pick it again; after three more steps it
            // must be sealed and the target cleared.
            nest.enabled = true;
            Step(mining, 3);
            Require(nest.sealedPermanently && mining.State.robot.targetKind == TargetKind.None,
                "Successful sealing retained a completed target");
        }

        /// <summary>
        /// Checks the stop deadline: ground collapse starts only once stopTicks runs out, the train
        /// and collapsed columns then advance together, and robots caught in a collapsed cell are
        /// lost without ending the run.
        /// </summary>
        static void CheckCollapse(GameConfig config, List<UnityEngine.Object> owned)
        {
            var shortStop = Copy(config, owned);
            // With stopTicks = 2, the deadline arrives on the second Step.
            shortStop.maps = Array.Empty<MapDefinition>();
            shortStop.stopTicks = 2;
            shortStop.initialHeat = 10f;
            var full = MechanicalSimulation(shortStop);
            full.State.trees.Clear();
            full.State.nests.Clear();
            full.WhistleAll();
            // Tick 1 is before the deadline, so no column may collapse and departure may not have
            // started.
            full.Step();
            Require(full.State.collapsedColumns == 0 && !full.State.departing,
                "Ground vanished before deadline");
            // On tick 2 departure starts, but trainOffset and collapsedColumns both stay 0,
            // because collapse begins at the origin column.
            full.Step();
            Require(full.State.departing && full.State.trainOffset == 0 &&
                    full.State.collapsedColumns == 0,
                "Deadline did not start departure and collapse at origin");

            // A tree, an enemy and a nest are placed in column 0, which the first following step
            // collapses.
            full.State.trees.Add(new TreeState { id = 100, position = new Vector2Int(0, 1) });
            full.State.enemies.Add(new EnemyState { id = 100, position = new Vector2Int(0, 2) });
            full.State.nests.Add(new NestState { id = 100, position = new Vector2Int(0, 3) });
            // Each step after the deadline must raise trainOffset and collapsedColumns by one
            // together: after step i both equal i, for i from 1 to 3.
            for (int i = 1; i <= 3; i++)
            {
                full.Step();
                Require(full.State.trainOffset == i && full.State.collapsedColumns == i &&
                        full.State.status == RunStatus.Playing,
                    "Train and collapsed columns diverged or boarded robot was swallowed");
            }
            Require(!full.State.trees[0].alive && !full.State.enemies[0].alive &&
                    !full.State.nests[0].enabled,
                "Collapsed world actors remained active");
            // Actors removed by collapse must not count toward felledTrees or enemiesDefeated.
            Require(full.State.felledTrees + full.State.enemiesDefeated == 0,
                "World collapse awarded harvesting/combat credit");

            // Copied from shortStop but with stopTicks = 50, so a manual Depart happens long
            // before the deadline; three steps must move the train three columns while collapsing
            // none.
            var directShort = Copy(shortStop, owned);
            directShort.stopTicks = 50;
            var direct = MechanicalSimulation(directShort);
            direct.Depart();
            Step(direct, 3);
            Require(direct.State.trainOffset == 3 && direct.State.collapsedColumns == 0,
                "Manual departure prematurely destroyed map");

            var stranded = MechanicalSimulation(shortStop);
            stranded.State.trees.Clear();
            stranded.State.nests.Clear();
            // Robot 0 stands at (0,1) with rocks to its right, above and below, so within the map
            // it cannot leave column 0.
            stranded.State.robots[0].position = new Vector2Int(0, 1);
            stranded.State.robots[0].evacuating = true;
            stranded.State.rocks.Add(new Vector2Int(1, 1));
            stranded.State.rocks.Add(new Vector2Int(0, 2));
            stranded.State.rocks.Add(new Vector2Int(0, 0));
            // Step 2 reaches the deadline and step 3 collapses column 0, so the trapped robot must
            // be moved into lostRobots and flagged lost, leaving one robot while status stays
            // Playing.
            Step(stranded, 3);
            Require(stranded.State.status == RunStatus.Playing &&
                    stranded.State.robots.Count == 1 && stranded.State.lostRobots.Count == 1 &&
                    stranded.State.lostRobots[0].id == 0 && stranded.State.lostRobots[0].lost,
                "Vanished-cell robot survived or ended the funded entire run");

            var exit = MechanicalSimulation(shortStop);
            exit.State.trees.Clear();
            exit.State.nests.Clear();
            // Setting tick to stopTicks puts the run at the deadline, so this single Step is
            // already in the collapse phase.
            exit.State.tick = shortStop.stopTicks;
            // Robot 0 at (1,1) is walled by rocks at (2,1), (1,0) and (1,2); its only open
            // neighbour is (0,1) in column 0, so the check requires it to stay at (1,1) rather
            // than walk left.
            exit.State.robots[0].position = new Vector2Int(1, 1);
            exit.State.robots[0].evacuating = true;
            exit.State.robots[1].boarded = true;
            exit.State.rocks.Add(new Vector2Int(2, 1));
            exit.State.rocks.Add(new Vector2Int(1, 0));
            exit.State.rocks.Add(new Vector2Int(1, 2));
            exit.Step();
            Require(exit.State.status == RunStatus.Playing &&
                    exit.State.robots[0].position == new Vector2Int(1, 1),
                "Evacuation walked through disappeared left-hand passage");
        }

        /// <summary>
        /// Checks how cargo reaches the furnace: a worker must go around a blocking robot to
        /// another furnace side, and a furnace that cannot take the load must leave cargo and heat
        /// unchanged while showing a fixed action text.
        /// </summary>
        static void CheckFurnaceApproaches(GameConfig config)
        {
            var blocked = MechanicalSimulation(config);
            blocked.State.trees.Clear();
            var runner = blocked.State.robots[0];
            var blockingMiner = blocked.State.robots[1];
            // The miner is boarded and parked on the furnace's left neighbour, the cell the runner
            // would reach first coming from two cells to the left.
            blockingMiner.position = blocked.State.furnace + Vector2Int.left;
            blockingMiner.boarded = true;
            runner.position = blocked.State.furnace + Vector2Int.left * 2;
            runner.cargo = 3;
            blocked.SetCarrot(7, true);
            // The position check runs after every one of the 8 steps, so even one tick spent on
            // the miner's cell fails.
            for (int i = 0; i < 8; i++)
            {
                blocked.Step();
                Require(runner.position != blockingMiner.position,
                    "Worker walked through blocking miner");
            }
            // The runner must end above or below the furnace (same x, y off by one) with all 3
            // cargo delivered and heat at exactly 5f.
            Require(runner.cargo == 0 && blocked.State.heat == 5f &&
                    runner.position.x == blocked.State.furnace.x &&
                    Mathf.Abs(runner.position.y - blocked.State.furnace.y) == 1,
                "Worker failed to use another furnace approach");
            Require(blockingMiner.position == blocked.State.furnace + Vector2Int.left,
                "Stationary miner was moved to clear approach");

            var rejected = MechanicalSimulation(config);
            rejected.State.trees.Clear();
            rejected.State.robot.position = rejected.State.furnace + Vector2Int.down;
            rejected.State.robot.cargo = 3;
            // Heat starts at 20f, and the check expects the full-furnace case, in which the 3
            // carried units are kept.
            rejected.State.heat = 20f;
            rejected.SetCarrot(7, true);
            for (int i = 0; i < 7; i++)
            {
                rejected.Step();
                // The expected action string depends on the active node: while its command is
                // Empty the empty-node waiting text is required, otherwise the full-furnace text;
                // cargo and heat must stay unchanged in both cases.
                var emptyNode = rejected.State.robot.brain.nodes[
                    rejected.State.robot.brain.activeNode].command == CommandKind.Empty;
                Require(rejected.State.robot.action == (emptyNode
                        ? "Пустая нода · ожидание"
                        : "Печь заполнена · груз сохранён") &&
                        rejected.State.robot.cargo == 3 && rejected.State.heat == 20f,
                    "Full furnace waiting reason or cargo was lost during movement nodes");
            }

            var coalFit = MechanicalSimulation(config);
            coalFit.State.trees.Clear();
            coalFit.SelectRobot(1);
            coalFit.State.robot.position = coalFit.State.furnace + Vector2Int.down;
            // The chained assignment gives robot 1 a single unit of cargo that is counted as coal.
            coalFit.State.robot.cargo = coalFit.State.robot.cargoCoal = 1;
            coalFit.State.heat = 19f;
            coalFit.SetCarrot(5, true);
            // For all seven steps the robot must show one fixed action string and keep its coal
            // while heat stays at 19f.
            for (int i = 0; i < 7; i++)
            {
                coalFit.Step();
                Require(coalFit.State.robot.action == "В печи мало места · груз сохранён" &&
                        coalFit.State.robot.cargoCoal == 1 && coalFit.State.heat == 19f,
                    "Coal-fit waiting reason or load was lost");
            }
        }

        /// <summary>
        /// Checks route memory for each of eight restart scenarios: an explicit carrot beats stored
        /// edge memory, clearing all carrots replays the last successful path for exactly one
        /// cycle, and a new carrot ends such a replay.
        /// </summary>
        static void CheckMemory(GameConfig config)
        {
            for (int scenario = 0; scenario < 8; scenario++)
            {
                var sim = MechanicalSimulation(config);
                sim.Restart(scenario);
                sim.SetCarrot(1, true);
                sim.SetCarrot(7, true);
                // A very large value is written under the edgeMemory key "0:3"; the first path
                // node must still be the carrot node 1.
                sim.State.robot.brain.edgeMemory["0:3"] = 9999f;
                CompleteCycles(sim, sim.State.robot, 1);
                Require(sim.State.robot.brain.currentPath[0] == 1,
                    "Memory overruled explicit carrot");
                // The successful path is copied, because currentPath is read again after the
                // replay cycle.
                var successful = new List<int>(sim.State.robot.brain.currentPath);
                sim.SetCarrot(1, false);
                sim.SetCarrot(7, false);
                // With no carrots set, the next full cycle must repeat the copied path exactly and
                // report replaying.
                CompleteCycles(sim, sim.State.robot, 1);
                Require(Same(successful, sim.State.robot.brain.currentPath) &&
                        sim.State.robot.brain.replaying,
                    "Missing one complete empty-route replay");
                // One more Step after the replay cycle must clear replaying, so the replay lasts a
                // single cycle.
                sim.Step();
                Require(!sim.State.robot.brain.replaying,
                    "Empty replay lasted longer than one cycle");

                // Built with the plain constructor, so its brains keep the authored graph rather
                // than pinned routes; it ignores scenario and is rebuilt the same way on every
                // pass.
                var inherited = new RailSimulation(config);
                inherited.SetCarrot(1, true);
                inherited.SetCarrot(7, true);
                CompleteCycles(inherited, inherited.State.robot, 1);
                inherited.SetCarrot(1, false);
                inherited.SetCarrot(7, false);
                // After one replay-eligible cycle, setting carrot 3 must move the active node to 3
                // on the next Step and stop any replay.
                inherited.SetCarrot(3, true);
                inherited.Step();
                Require(inherited.State.robot.brain.activeNode == 3 &&
                        !inherited.State.robot.brain.replaying,
                    "New reward did not override old replay");
            }
        }

        /// <summary>
        /// Checks nest behaviour: a nest fully ringed by rocks stays closed, opening one ring wakes
        /// only that nest, each open nest keeps its own spawn clock and spawns into the freed cell,
        /// and a sealed nest never reopens.
        /// </summary>
        static void CheckNests(GameConfig config, List<UnityEngine.Object> owned)
        {
            var nestConfig = Copy(config, owned);
            nestConfig.enemySpawnTicks = 10;
            var map = Map("Логова", owned);
            var first = new Vector2Int(20, 10);
            var second = new Vector2Int(24, 10);
            map.objects.Add(new MapPlacement(MapObjectKind.Nest, first.x, first.y));
            map.objects.Add(new MapPlacement(MapObjectKind.Nest, second.x, second.y));
            // Each nest gets rocks on all four sides, giving 2 nests and 8 rocks, which the first
            // assertion checks.
            foreach (var center in new[] { first, second })
                foreach (var direction in new[] { Vector2Int.up, Vector2Int.down,
                    Vector2Int.left, Vector2Int.right })
                    map.objects.Add(new MapPlacement(MapObjectKind.Rock,
                        center.x + direction.x, center.y + direction.y));
            nestConfig.maps = new[] { map };
            var sim = MechanicalSimulation(nestConfig);
            // All robots are boarded so that only nest logic changes the field.
            foreach (var robot in sim.State.robots) robot.boarded = true;

            Require(sim.State.nests.Count == 2 && sim.State.rocks.Count == 8 &&
                    sim.State.trees.Count == 0, "Authored multiple nests/rocks altered");
            sim.Step();
            Require(sim.State.nests.TrueForAll(n => !n.open), "Rock-ring nest opened");
            // Removing the rock left of the first nest at (19,10) opens exactly one ring.
            sim.State.rocks.Remove(first + Vector2Int.left);
            sim.Step();
            Require(sim.State.nests[0].open && !sim.State.nests[1].open,
                "One opened ring activated both nests");
            // The loop steps until the first nest's scheduled tick; the one spawned enemy must
            // appear at the freed cell (19,10).
            int firstClock = sim.State.nests[0].nextSpawnTick;
            while (sim.State.tick < firstClock) sim.Step();
            Require(sim.State.enemies.Count == 1 &&
                    sim.State.enemies[0].position == first + Vector2Int.left,
                "Spawn ignored clear adjacent cell");
            sim.State.rocks.Remove(second + Vector2Int.right);
            sim.Step();
            // The second nest opens later, so its nextSpawnTick must fall after the first nest's
            // clock.
            Require(sim.State.nests[1].open && sim.State.nests[1].nextSpawnTick > firstClock,
                "Independent nest clock missing");

            var sealing = MechanicalSimulation(nestConfig);
            sealing.State.rocks.Remove(first + Vector2Int.left);
            sealing.State.robots[0].boarded = true;
            sealing.SelectRobot(1);
            // Robot 1 starts in the freed cell left of the first nest and is pinned with terminal
            // 6, the seal route.
            sealing.State.robot.position = first + Vector2Int.left;
            PinIntent(sealing, 6);
            sealing.SetCarrot(6, true);
            // An unrelated enemy far away at (1,1) checks that sealing does not remove enemies.
            var neighbourEnemy = new EnemyState { id = 999, position = new Vector2Int(1, 1) };
            sealing.State.enemies.Add(neighbourEnemy);
            sealing.Step();
            Require(sealing.State.robot.targetKind == TargetKind.Nest &&
                    sealing.State.robot.targetId == 0,
                "Seal output did not direct approach");
            Step(sealing, 2);
            Require(sealing.State.nests[0].sealedPermanently &&
                    !sealing.State.nests[0].open &&
                    !sealing.State.nests[1].sealedPermanently && neighbourEnemy.alive,
                "Collapse affected wrong nest or deleted existing enemy");
            sealing.State.robot.boarded = true;
            // Forcing the sealed nest's spawn tick to the current tick makes any spawn or
            // reopening happen within the next 20 steps.
            sealing.State.nests[0].nextSpawnTick = sealing.State.tick;
            int population = sealing.State.enemies.Count;
            Step(sealing, 20);
            Require(sealing.State.enemies.Count == population &&
                    !sealing.State.nests[0].open,
                "Permanently sealed nest reopened/spawned");
        }

        /// <summary>
        /// Checks that a miner skips a nearer resource it cannot reach and that, over 30 steps,
        /// robots never share a cell or stand on a rock.
        /// </summary>
        static void CheckObstacles(GameConfig config, List<UnityEngine.Object> owned)
        {
            var rockConfig = Copy(config, owned);
            var map = Map("Скалы", owned);
            map.objects.Add(new MapPlacement(MapObjectKind.Coal, 5, 3));
            map.objects.Add(new MapPlacement(MapObjectKind.Coal, 3, 6));
            map.objects.Add(new MapPlacement(MapObjectKind.Tree, 13, 4));
            // These four rocks close every side of the coal at (5,3), so it cannot be reached.
            foreach (var rock in new[] { new Vector2Int(4, 3), new Vector2Int(6, 3),
                new Vector2Int(5, 2), new Vector2Int(5, 4) })
                map.objects.Add(new MapPlacement(MapObjectKind.Rock, rock.x, rock.y));
            rockConfig.maps = new[] { map };
            var sim = MechanicalSimulation(rockConfig);
            sim.SelectRobot(1);
            // From (3,3) the walled coal is 2 cells away and the open coal at (3,6) is 3 cells
            // away; the assertion requires id 1, the farther but reachable one.
            sim.State.robot.position = new Vector2Int(3, 3);
            sim.SetCarrot(5, true);
            sim.Step();
            Require(sim.State.robot.targetId == 1,
                "Miner selected closer unreachable resource");
            for (int i = 0; i < 30; i++)
            {
                sim.Step();
                // Only robots 0 and 1 are compared, while the rock test runs for every robot.
                Require(sim.State.robots[0].position != sim.State.robots[1].position,
                    "Robots occupied same cell");
                foreach (var robot in sim.State.robots)
                    Require(sim.State.rocks.Contains(robot.position) == false,
                        "Robot walked through rock");
            }
            // Both coal placements are read from State.trees: id 0 (walled) must still be alive
            // and id 1 (open) must be gathered.
            Require(sim.State.trees.Find(t => t.id == 0).alive &&
                    !sim.State.trees.Find(t => t.id == 1).alive,
                "Reachability-aware gathering failed");
        }

        /// <summary>
        /// Checks travel between stops: departing with exactly ten fuel freezes the stop once every
        /// robot is aboard, and CompleteTravel then loads the next map into a new State, charging
        /// the fare once and keeping hull, cards, upgrades and the carrots of both robots' presets.
        /// </summary>
        static void CheckTravel(GameConfig config, List<UnityEngine.Object> owned)
        {
            var travelConfig = Copy(config, owned);
            var second = Map("Вторая", owned);
            second.width = 30;
            second.trainStartX = 9;
            second.objects.Add(new MapPlacement(MapObjectKind.Coal, 18, 5));
            travelConfig.maps = new[] { config.maps[0], second };
            var sim = MechanicalSimulation(travelConfig);
            // Carrot 7 goes on robot 0's preset 0 and carrot 8 on its preset 1; SelectPreset(0)
            // makes preset 0 active again before the upgrade and robot 1's carrot 5.
            sim.SetCarrot(7, true);
            sim.SelectPreset(1);
            sim.SetCarrot(8, true);
            sim.SelectPreset(0);
            sim.PlayCard(Give(sim, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack));
            sim.SelectRobot(1);
            sim.SetCarrot(5, true);
            sim.SelectRobot(0);
            sim.State.heat = 10f;
            sim.State.hull = 87;
            int cardsBefore = sim.State.cards.Count;
            Require(sim.Depart(), "Ten-fuel departure rejected");
            while (!sim.State.journeyReady && sim.State.status == RunStatus.Playing) sim.Step();
            Require(sim.State.journeyReady && sim.State.robots.TrueForAll(r => r.boarded) &&
                    sim.State.TotalFuel == 10f, "Grid departure lost robot/fuel");
            int frozenTick = sim.State.tick;
            // While journeyReady is set, Step must not advance the tick.
            sim.Step();
            Require(sim.State.tick == frozenTick, "Transit simulation continued ticking");
            // The old State reference is kept so the check can confirm that CompleteTravel
            // replaced the object instead of resetting it.
            var frozen = sim.State;
            Require(sim.CompleteTravel(), "Second map did not load");
            Require(!ReferenceEquals(frozen, sim.State) && sim.State.tick == 0 &&
                    sim.State.stopIndex == 1 && sim.State.stopName == "Вторая",
                "New stop state incorrect");
            // Fuel drops from 10 to 0 with lastTravelCost 10, and hull keeps the 87 set before
            // departure.
            Require(sim.State.TotalFuel == 0f && sim.State.lastTravelCost == 10f &&
                    sim.State.hull == 87, "Travel cost/hull preservation incorrect");
            Require(sim.State.cards.Count == cardsBefore && sim.CargoCapacity == 4 &&
                    sim.State.robots[0].presets[0].nodes[7].desiredReward &&
                    sim.State.robots[0].presets[1].nodes[8].desiredReward &&
                    sim.State.robots[1].presets[0].nodes[5].desiredReward,
                "Travel lost two-robot presets/cards/upgrades");
            // The check also expects travelConfig.width to have become the second map's width of
            // 30.
            Require(sim.State.robots.TrueForAll(r => !r.boarded && !r.evacuating) &&
                    sim.State.robots[0].position != sim.State.robots[1].position &&
                    sim.State.trees.Count == 1 && travelConfig.width == 30,
                "New stop positions/placements incorrect");
            // A second CompleteTravel must return false and leave fuel at 0.
            Require(!sim.CompleteTravel() && sim.State.TotalFuel == 0f,
                "Repeated completion charged travel twice");
            sim.Step();
            // Arriving with zero fuel must not lose the run on the first step at the new stop.
            Require(sim.State.status == RunStatus.Playing, "Zero arrival fuel caused loss");
        }

        static int Give(RailSimulation sim, CardKind kind, CommandKind command = CommandKind.Empty,
            UpgradeKind upgrade = UpgradeKind.ExpandedPack)
        {
            // Card ids come from a static counter that starts at 100000, above the simulation's own
            // card ids, and that SimulationChecks.Run resets; they keep rising across its checks.
            var card = new CardState { id = injectedCardId++, kind = kind, command = command,
                upgrade = upgrade };
            sim.State.cards.Add(card);
            return card.id;
        }

        /// <summary>
        /// A robot whose kind is none of Worker, Miner or Hauler gets no pinned route; the
        /// terminals used are 7 for workers and haulers and 5 for miners.
        /// </summary>
        static RailSimulation MechanicalSimulation(GameConfig config)
        {
            var sim = new RailSimulation(config);
            // Every preset is pinned, not just the active brain, so switching presets later still
            // gives fixed routes.
            foreach (var robot in sim.State.robots)
                foreach (var brain in robot.presets)
                    PinIntent(robot, brain, robot.kind == RobotKind.Worker ? 7 :
                        robot.kind == RobotKind.Miner ? 5 : 7);
            return sim;
        }

        /// <summary>
        /// Builds the route from the robot's kind: a worker with terminal 8 goes 0→3→10→9→8, any
        /// other worker terminal t goes 0→1→4→5→t, a miner goes 0→1→3→t and a hauler goes
        /// 0→1→3→5→9→t.
        /// </summary>
        static void PinIntent(RobotState robot, BrainState brain, int terminal)
        {
            if (robot.kind == RobotKind.Worker)
                PinPath(robot, brain, terminal == 8
                    ? new[] { 3, 10, 9, 8 }
                    : new[] { 1, 4, 5, terminal });
            else if (robot.kind == RobotKind.Miner)
                PinPath(robot, brain, new[] { 1, 3, terminal });
            else if (robot.kind == RobotKind.Hauler)
                PinPath(robot, brain, new[] { 1, 3, 5, 9, terminal });
        }

        /// <summary>
        /// Pins only the active brain of the selected robot, so other presets keep the routes set
        /// by MechanicalSimulation.
        /// </summary>
        static void PinIntent(RailSimulation sim, int terminal) =>
            PinIntent(sim.State.robot, sim.State.robot.brain, terminal);

        /// <summary>Pins each edge of the path, requiring it to belong to the authored graph
        /// and to end at an authored endpoint.</summary>
        static void PinPath(RobotState robot, BrainState brain, params int[] path)
        {
            // PreviewBrain is read only to validate edges against the authored graph; every edit
            // goes to the brain passed in.
            var source = RailSimulation.PreviewBrain(robot.kind);
            // Every pinned path starts at node 0, so path lists the nodes after the root.
            int current = 0;
            foreach (int next in path)
            {
                Require(Array.IndexOf(source.nodes[current].next, next) >= 0,
                    "Fixture invented an unauthored edge " + current + "→" + next);
                // Each node on the path gets a single successor, so there is no choice at any step
                // of the route.
                brain.nodes[current].next = new[] { next };
                current = next;
            }
            // The last node must have no outgoing edges in the authored graph, so the pinned route
            // ends at a real endpoint.
            Require(source.nodes[current].next.Length == 0, "Fixture route does not reach an authored endpoint");
        }

        /// <summary>
        /// Steps until the brain completes count more cycles, until the run leaves Playing, or
        /// until a step budget of max(50, count·30) runs out; count 1 allows 50 steps and count 3
        /// allows 90. The final Require fails on anything other than the exact count.
        /// </summary>
        static void CompleteCycles(RailSimulation sim, RobotState robot, int count)
        {
            int required = robot.brain.cycles + count;
            int safety = Math.Max(50, count * 30);
            while (robot.brain.cycles < required && sim.State.status == RunStatus.Playing && safety-- > 0)
                sim.Step();
            Require(robot.brain.cycles == required, "Fixture failed to finish requested cycles");
        }

        static MapDefinition Map(string title, List<UnityEngine.Object> owned)
        {
            // The map is a runtime ScriptableObject with a 2000-tick stop; adding it to owned
            // keeps every created object in the caller's list.
            var map = ScriptableObject.CreateInstance<MapDefinition>();
            map.title = title;
            map.stopTicks = 2000;
            owned.Add(map);
            return map;
        }

        static GameConfig Copy(GameConfig source, List<UnityEngine.Object> owned)
        {
            // Object.Instantiate makes a new asset instance, so field edits in a check do not
            // change the source config.
            var copy = UnityEngine.Object.Instantiate(source);
            owned.Add(copy);
            return copy;
        }

        static void Step(RailSimulation sim, int count)
        {
            for (int i = 0; i < count; i++) sim.Step();
        }

        static void Require(bool condition, string message)
        {
            // Every failure message is prefixed "SIM_CHECK: ".
            if (!condition) throw new InvalidOperationException("SIM_CHECK: " + message);
        }

        /// <summary>
        /// Compares two lists element by element in order; lists of different length are never
        /// equal.
        /// </summary>
        static bool Same(List<int> a, List<int> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // --- Forced boarding of moving trainset -------------------------------

        /// <summary>
        /// Regression for platform entry rules, a direction-accurate moving passenger
        /// pass, and a single ordered cargo credit. Departure carries an already boarded
        /// rider and moves the hitch partner once relative to its own previous square.
        /// </summary>
        static void CheckMovingBoarding(GameConfig template, List<UnityEngine.Object> owned)
        {
            // The map puts the rail on row 6 of a 32×12 grid with the train at x = 6; the hauler
            // is included, and maxEnemies 0 keeps enemies out of the scene.
            var config = Copy(template, owned);
            var map = Map("Посадка на движущийся состав", owned);
            map.width = 32;
            map.height = 12;
            map.trainStartX = 6;
            map.railY = 6;
            map.stopTicks = 100;
            config.maps = new[] { map };
            config.includeHauler = true;
            config.initialHeat = 20f;
            config.maxEnemies = 0; // no unrelated enemy movement in these fixtures

            int railY = map.railY;

            var arrival = MechanicalSimulation(config);
            int firstPlatform = TrainLayout.PlatformStart(config, 0);
            var runner = arrival.State.robots[0];
            // The runner stands one row below the rail, four cells past the first platform's
            // start, with 2 cargo.
            runner.position = new Vector2Int(firstPlatform + 4, railY - 1);
            runner.cargo = 2;
            var initialPosition = runner.position;
            Require(arrival.Depart(), "Moving boarding fixture could not depart");
            arrival.Step();
            // After one step the runner must have moved up exactly one cell onto the rail row and
            // boarded, with its 2 cargo credited as bonusFuel 2f.
            Require(runner.boarded && runner.position == initialPosition + Vector2Int.up &&
                    arrival.State.trainOffset == 1 && arrival.State.bonusFuel == 2f,
                "Runner failed to board newly arrived platform cell, moved twice, or lost cargo");
            arrival.Step();
            // On the next step the train carries the boarded runner one cell right, and bonusFuel
            // must stay 2f.
            Require(runner.position == initialPosition + Vector2Int.up + Vector2Int.right &&
                    arrival.State.bonusFuel == 2f,
                "Existing rider was not carried exactly once or cargo was credited twice");

            // Rear edge of the first platform.
            var departed = MechanicalSimulation(config);
            var latecomer = departed.State.robots[0];
            latecomer.position = new Vector2Int(firstPlatform, railY - 1);
            latecomer.cargo = 3;
            departed.Depart();
            departed.Step();
            // A robot at the platform's rear column below the rail may shift one cell right with
            // the train, but it must not board, so its 3 cargo stays uncredited.
            Require(!latecomer.boarded && latecomer.position ==
                        new Vector2Int(firstPlatform + 1, railY - 1) &&
                    latecomer.cargo == 3 && departed.State.bonusFuel == 0f,
                "Runner boarded an already departed rear platform cell or credited cargo before entry");

            var carried = MechanicalSimulation(config);
            var deckRider = carried.State.robots[0];
            var hitchRider = carried.State.robots[2];
            deckRider.position = new Vector2Int(firstPlatform, railY);
            deckRider.cargo = 1;
            // The hitch robot carries one unit counted as coal; together with the deck robot's one
            // unit the expected credit is 4f.
            hitchRider.cargo = hitchRider.cargoCoal = 1;
            var deckPosition = deckRider.position;
            var hitchPosition = hitchRider.position;
            carried.Depart();
            carried.Step();
            Require(deckRider.boarded && hitchRider.boarded &&
                    deckRider.position == deckPosition + Vector2Int.right &&
                    hitchRider.position == hitchPosition + Vector2Int.right &&
                    carried.State.bonusFuel == 4f,
                "Departure stranded an existing deck/hitch rider, carried twice, or miscounted cargo");

            var hitch = MechanicalSimulation(config);
            var hauler = hitch.State.robots[2];
            // The hauler starts one column right of and one row below the rear hitch at offset 0;
            // one step up puts it at RearHitch(0)+(1,0), which the check requires to equal the
            // hitch at the new offset 1.
            hauler.position = TrainLayout.RearHitch(config, 0) + new Vector2Int(1, -1);
            var haulerStart = hauler.position;
            hitch.Depart();
            hitch.Step();
            Require(hauler.boarded && hauler.position == haulerStart + Vector2Int.up &&
                    hauler.position == TrainLayout.RearHitch(config, hitch.State.trainOffset),
                "Hauler chased departed hitch position or received an extra movement after boarding");
        }

        /// <summary>
        /// Builds a two-stop config on one map for fuel checks: a fare of 10, a cost of 1 per robot
        /// travelling, 4 heat per salvaged robot and 11 starting heat. singleWorker turns on
        /// tutorialMode, which the checks use as the light single-worker crew.
        /// </summary>
        static GameConfig FuelEmergencyConfig(GameConfig source, List<UnityEngine.Object> owned, bool singleWorker)
        {
            var copy = Copy(source, owned);
            copy.runMode = RunMode.MapPreview;
            copy.tutorialMode = singleWorker;
            copy.includeHauler = false;
            copy.robotTravelHeatCost = 1f;
            copy.travelHeatCost = copy.departureHeat = 10f;
            copy.salvageHeat = 4;
            copy.initialHeat = 11f;
            copy.maxEnemies = 0;
            var map = Map("Fuel settlement", owned);
            map.objects.Add(new MapPlacement(MapObjectKind.Tree, 23, 10));
            // The same map is used for both stops, so travel always has a next stop to load.
            copy.maps = new[] { map, map };
            return copy;
        }

        static void LeaveStop(RailSimulation sim)
        {
            Require(sim.Depart(), "Emergency fixture could not start departure");
            // Up to 120 steps are allowed for the train and the boarded robots to leave; the
            // Require then fails if the journey is not ready or the run has ended.
            for (int safety = 0; safety < 120 && !sim.State.journeyReady &&
                                 sim.State.status == RunStatus.Playing; safety++)
                sim.Step();
            Require(sim.State.journeyReady && sim.State.status == RunStatus.Playing,
                "Fuel was checked before the train and its survivors left the stop");
        }

        /// <summary>
        /// Checks the fuel emergency: the fare is charged only after leaving a stop, boarded cargo
        /// counts toward it, a shortfall pauses for burning robots or aborting, and restoring a
        /// checkpoint returns to the unpaid choice.
        /// </summary>
        static void CheckFuelEmergency(GameConfig source, List<UnityEngine.Object> owned)
        {
            var lightRun = new RailSimulation(FuelEmergencyConfig(source, owned, true));
            var crew = lightRun.State.robot;
            crew.cargo = 1;
            // With only the light worker, TotalFuel is the 11 starting heat and the fare is the
            // base 10.
            Require(lightRun.State.TotalFuel == 11f && lightRun.TravelCost == 10f,
                "Light Worker has the wrong fare");
            Require(!lightRun.BeginPreparation() && !lightRun.State.fuelEmergency &&
                    lightRun.State.TotalFuel == 11f, "Preparation checked cargo before departure");
            LeaveStop(lightRun);
            // Leaving the stop credits the worker's 1 cargo, so TotalFuel becomes 12 and
            // recoveredFuel 1.
            Require(crew.boarded && crew.cargo == 0 && lightRun.State.TotalFuel == 12f &&
                    lightRun.State.recoveredFuel == 1f, "Surviving cargo was omitted or credited twice");
            // Paying 10 from 12 leaves 2; the repeated BeginPreparation below must succeed without
            // charging again.
            Require(lightRun.BeginPreparation() && lightRun.State.TotalFuel == 2f &&
                    lightRun.State.lastTravelCost == 10f && !lightRun.State.fuelEmergency,
                "11 furnace +1 carried heat incorrectly lost the run");
            Require(lightRun.BeginPreparation() && lightRun.State.TotalFuel == 2f,
                "Repeat preparation charged travel twice");

            var boardedFuel = new RailSimulation(FuelEmergencyConfig(source, owned, true));
            // Nine heat plus one boarded log makes exactly the fare of 10, leaving 0 fuel.
            boardedFuel.State.heat = 9f;
            boardedFuel.State.robot.cargo = 1;
            LeaveStop(boardedFuel);
            Require(boardedFuel.BeginPreparation() && boardedFuel.State.TotalFuel == 0f &&
                    boardedFuel.State.lastTravelCost == 10f && !boardedFuel.State.fuelEmergency,
                "Nine furnace heat plus one boarded log did not cover the light Worker's base fare");

            var unpaid = new RailSimulation(FuelEmergencyConfig(source, owned, false));
            // With 3 heat and two robots, preparation fails and sets fuelEmergency without paying;
            // promptCheckpoint saves this state.
            unpaid.State.heat = 3f;
            LeaveStop(unpaid);
            Require(!unpaid.BeginPreparation() && unpaid.State.fuelEmergency &&
                    !unpaid.State.travelPaid && unpaid.State.TotalFuel == 3f,
                "Unfunded trip did not pause for an emergency decision");
            string promptCheckpoint = unpaid.CaptureCheckpoint();

            int worker = unpaid.State.robots[0].id;
            int miner = unpaid.State.robots[1].id;
            unpaid.State.cards[0].ownerRobotId = worker;
            // Burning the worker adds salvageHeat 4 (3→7) and frees its card; with only the miner
            // left the fare is 11.
            Require(unpaid.BurnRobot(worker) && unpaid.State.TotalFuel == 7f &&
                    unpaid.TravelCost == 11f && unpaid.State.robots.Count == 1 &&
                    unpaid.State.cards[0].ownerRobotId == -1 && unpaid.State.fuelEmergency,
                "Burning a light Worker did not release cards/add4, or incorrectly reduced the fare");
            string burnedCheckpoint = unpaid.CaptureCheckpoint();
            // A second burn of the same id must fail and leave the checkpoint string unchanged.
            Require(!unpaid.BurnRobot(worker) && unpaid.CaptureCheckpoint() == burnedCheckpoint,
                "A removed automaton was burned twice");
            // Burning the miner brings fuel to 11 and the fare to 10 with no robots left; paying
            // leaves 1 and allows the recovery kit.
            Require(unpaid.BurnRobot(miner) && unpaid.State.TotalFuel == 11f &&
                    unpaid.TravelCost == 10f && unpaid.State.robots.Count == 0,
                "Second/last automaton could not be used in a genuine fuel emergency");
            string recovered;
            Require(unpaid.BeginPreparation() && unpaid.State.TotalFuel == 1f &&
                    unpaid.State.lastTravelCost == 10f && unpaid.State.travelPaid &&
                    !unpaid.State.fuelEmergency && unpaid.CanUseRecoveryKit(out recovered),
                "Resolved emergency did not pay once or permit restoring the lost producer");
            Require(unpaid.RestoreCheckpoint(promptCheckpoint) && unpaid.State.fuelEmergency &&
                    unpaid.State.robots.Count == 2 && unpaid.State.TotalFuel == 3f,
                "Emergency retry lost its choice, crew or unpaid fuel");

            var empty = new RailSimulation(FuelEmergencyConfig(source, owned, false));
            empty.State.heat = 0f;
            empty.State.robot.recoveryBuilt = true;
            empty.State.recoveryKitUsed = empty.State.recoveryKitUnlocked = true;
            LeaveStop(empty);
            Require(!empty.BeginPreparation() && empty.State.status == RunStatus.Playing &&
                    empty.State.fuelEmergency, "Impossible fuel shortage skipped the emergency presentation");
            // The list is copied with ToArray because BurnRobot removes each robot from robots.
            foreach (var vehicle in empty.State.robots.ToArray())
                Require(empty.BurnRobot(vehicle.id), "Repeated/last/recovery emergency burn rejected");
            // Two burns raise 0 heat to 8, still below the base fare of 10, so preparation keeps
            // failing while the run stays Playing until AbortFuelEmergency ends it once.
            Require(empty.State.TotalFuel == 8f && !empty.BeginPreparation() &&
                    empty.State.status == RunStatus.Playing,
                "Failed salvage silently completed or instantly ended the journey");
            Require(empty.AbortFuelEmergency() && empty.State.status == RunStatus.Lost &&
                    !empty.AbortFuelEmergency(), "Explicit emergency failure could not finish exactly once");

            var deadline = new RailSimulation(FuelEmergencyConfig(source, owned, true));
            deadline.State.heat = 0f;
            // Starting one tick before stopTicks with no heat, the single Step must begin
            // departure without raising a fuel emergency.
            deadline.State.tick = deadline.Config.stopTicks - 1;
            deadline.Step();
            Require(deadline.State.departing && deadline.State.status == RunStatus.Playing &&
                    !deadline.State.fuelEmergency,
                "Deadline still required fuel before evacuation");
        }
    }
}
