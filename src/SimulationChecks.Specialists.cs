/*
 * Self-checks for the specialist robots of the rail simulation. Each check builds its own
 * simulation, usually through SpecialistFixture from a copy of the source config, then drives it
 * with Step, SetCarrot, PlayCard, Whistle and ExecuteSpecialist. It tests the resulting state with
 * Require, which takes a failure message. Every Unity object created along the way is added to the
 * shared owned list, and RunSpecialists destroys that list when it finishes. RoutingFixture,
 * CheckUnavailableReward and FindAuthoredRoute are a separate helper set. They place one robot
 * beside chosen targets, reward an authored route with carrots, and check that an action the robot
 * cannot perform is not swapped for a useful one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    public static partial class SimulationChecks
    {
        /// <summary>
        /// Builds a simulation in which only the robot whose id equals role stands on the map at
        /// (3,3). Roles below 3 rely on a robot with that id already being in State.robots. Roles
        /// of 3 or more add a new robot whose kind is the role cast to RobotKind. With targets set,
        /// it places a wood tree to the east, a coal tree to the south, an enemy two cells east, a
        /// rock at (5,4) and a nest at (6,4).
        /// </summary>
        private static RailSimulation RoutingFixture(GameConfig config, int role, int seed, bool targets)
        {
            // The seed is written into the caller's config object, so the change stays on that
            // config after this call.
            config.randomSeed = seed;
            var simulation = new RailSimulation(config);
            if (role >= 3)
            {
                var robot = new RobotState
                {
                    id = role, kind = (RobotKind)role
                };
                // Role 5 gets four authored presets and any other added role gets two; each preset
                // is named by its index as a string, and preset 0 becomes the active brain.
                for (int preset = 0; preset < (role == 5 ? 4 : 2); preset++) robot.presets.Add(RailSimulation.CreateAuthoredBrain(robot.kind, preset.ToString()));
                robot.brain = robot.presets[0];
                simulation.State.robots.Add(robot);
            }
            // Selection goes by id rather than list position, so robots added above and robots
            // that already exist are found the same way.
            simulation.SelectRobot(simulation.State.robots.FindIndex(r => r.id == role));
            // Every other robot is marked boarded, which keeps it out of the ticks that follow;
            // only the selected robot acts.
            foreach (var robot in simulation.State.robots) robot.boarded = robot.id != role;
            // The position is set through State.robot after SelectRobot, so it lands on the
            // selected robot.
            simulation.State.robot.position = new Vector2Int(3, 3);
            if (targets)
            {
                // The two trees sit orthogonally next to (3,3), east and south, so either one can
                // be harvested without moving first.
                simulation.State.trees.Add(new TreeState { id = 100, position = new Vector2Int(4, 3) });
                simulation.State.trees.Add(new TreeState { id = 101, position = new Vector2Int(3, 4), resource = ResourceKind.Coal });
                simulation.State.enemies.Add(new EnemyState { id = 100, position = new Vector2Int(5, 3) });
                // A spawn tick of 10000 keeps the nest from producing enemies within the few ticks
                // a check runs.
                simulation.State.nests.Add(new NestState { id = 100, position = new Vector2Int(6, 4), nextSpawnTick = 10000 });
                simulation.State.rocks.Add(new Vector2Int(5, 4));
            }
            return simulation;
        }

        /// <summary>
        /// Makes the action at the terminal node impossible for this role, while leaving a
        /// different useful target within reach. The terminal is then rewarded through its authored
        /// route, and the check confirms the robot still plans to that terminal. It must then do
        /// nothing useful: it must not move, carry cargo, defeat an enemy, shift the train, fell a
        /// tree or seal a nest.
        /// </summary>
        private static void CheckUnavailableReward(GameConfig config, int role, int terminal)
        {
            var simulation = RoutingFixture(config, role, 119, false);
            // For role 0 with terminal 7, or role 1 with terminal 5, an enemy and a nest become
            // the bait. Other roles except 2 get a tree to the east, coal for role 1 and wood
            // otherwise. Role 2 is instead moved to the rear hitch of train car 0.
            if (terminal == 7 && role == 0 || terminal == 5 && role == 1) { simulation.State.enemies.Add(new EnemyState { id = 100, position = new Vector2Int(4, 3) }); simulation.State.nests.Add(new NestState { id = 100, position = new Vector2Int(3, 4), nextSpawnTick = 10000 }); }
            else if (role != 2) simulation.State.trees.Add(new TreeState { id = 100, position = new Vector2Int(4, 3), resource = role == 1 ? ResourceKind.Coal : ResourceKind.Wood });
            else simulation.State.robot.position = TrainLayout.RearHitch(config, 0);
            // The route comes from the brain's authored graph, starting at node 0, so it can only
            // contain transitions the graph allows.
            var route = new List<int>(); Require(FindAuthoredRoute(simulation.State.robot.brain, 0, terminal, route), "No authored route to unavailable-action fixture");
            // Node 0 is the starting node and gets no carrot. If a carrot is refused, the
            // simulation is given one carrot card and the carrot is tried once more; a second
            // refusal fails the check.
            foreach (int node in route) if (node != 0 && !simulation.SetCarrot(node, true)) { Give(simulation, CardKind.Carrot, CommandKind.Empty, UpgradeKind.ExpandedPack); Require(simulation.SetCarrot(node, true), "Unavailable-action carrot rejected"); }
            // The start position is recorded before the first Step, because that Step plans the
            // path and may already act.
            var start = simulation.State.robot.position; simulation.Step();
            // The planned path must end at the rewarded terminal; any other final node means a
            // different goal won the choice.
            var brain = simulation.State.robot.brain; Require(brain.plannedPath[brain.plannedPath.Count - 1] == terminal, "Useful alternative overrode carrot on unavailable action: role=" + role + " terminal=" + terminal);
            // One tick has already run, so Count - 1 more ticks take the robot to the end of the
            // path. For a path [0, 3, 7], that is one Step plus two more.
            Step(simulation, brain.plannedPath.Count - 1);
            Require(simulation.State.robot.position == start && simulation.State.robot.cargo == 0 && simulation.State.enemiesDefeated == 0 && simulation.State.trainOffset == 0, "Unavailable selected action silently performed useful alternative");
            Require(simulation.State.trees.TrueForAll(t => t.alive) && simulation.State.nests.TrueForAll(n => !n.sealedPermanently), "Unavailable selected action harvested or sealed instead");
        }

        /// <summary>
        /// Depth-first search over the authored node graph. It appends from, returns true once to
        /// is reached, and otherwise recurses into each successor not already on the route. Before
        /// returning false it removes its own entry, so on failure the list is back to what the
        /// caller passed in. The route is the first one found in successor order, which need not be
        /// the shortest. For example, with 0→{1,2}, 1→{3} and 2→{3}, searching from 0 to 3 gives
        /// [0,1,3].
        /// </summary>
        private static bool FindAuthoredRoute(BrainState brain, int from, int to, List<int> route)
        {
            route.Add(from); if (from == to) return true;
            // Checking route.Contains skips only nodes on the current path, which stops cycles. A
            // node can still be visited again through another branch.
            foreach (var next in brain.nodes[from].next) if (!route.Contains(next) && FindAuthoredRoute(brain, next, to, route)) return true;
            route.RemoveAt(route.Count - 1); return false;
        }

        /// <summary>
        /// Runs the specialist checks in a fixed order and returns a summary string only after all
        /// of them have run.
        /// </summary>
        public static string RunSpecialists(GameConfig source)
        {
            // Collects the configs and maps that Copy and Map create, so they can all be released
            // in one place.
            var owned = new List<UnityEngine.Object>();
            try { CheckEmptySpecialistRoute(source, owned); CheckWorkerEmptyAndBypass(source, owned); CheckWorkerGraphMigration(source, owned); CheckCrawlerScenario(source, owned); CheckCultivatorScenario(source, owned); CheckRollerScenario(source, owned); CheckRollerNestCrushing(source, owned); CheckRollerEvacuation(source, owned); CheckExtendedCommands(source, owned); CheckSpecialistCheckpoint(source, owned); return "EMBER_RAIL_SPECIALISTS_OK: empty sockets / authored Worker bypass and filled-slot cadence; crawler occupancy/range/boarding; growth/shared carrots/yield/XP; roller crush/nest removal/return/free-berth evacuation; native dash / universal sweep / crawler lens; specialist checkpoint"; }
            finally { foreach (var unityObject in owned) if (Application.isPlaying) UnityEngine.Object.Destroy(unityObject); else UnityEngine.Object.DestroyImmediate(unityObject); }
        }

        /// <summary>
        /// Returns a simulation on a 28×15 test map where all starting robots are boarded and one
        /// newly built specialist of the given kind stands off the train at (4,4), selected. The
        /// numbers are chosen so checks can predict outcomes. Heat is capped at 20. Wood gives 1
        /// heat and coal 3. Carrots grow in 20 ticks and trees in 30. A cultivated tree yields 2.
        /// Contemplation gives 1 base XP plus 1 per carrot, up to 8. Enemy move and attack
        /// intervals of 10000 ticks keep enemies effectively inactive.
        /// </summary>
        private static RailSimulation SpecialistFixture(GameConfig source, List<UnityEngine.Object> owned, RobotKind kind, out RobotState specialist)
        {
            var config = Copy(source, owned); config.tutorialMode = false; config.includeHauler = false; config.maxRobots = 8; config.initialHeat = config.maxHeat = 20f; config.robotCost = 8; config.departureHeat = config.travelHeatCost = 10f; config.robotTravelHeatCost = 0f; config.woodHeat = 1f; config.coalHeat = 3f; config.backpackCapacity = 3; config.rollerBackpackCapacity = 4; config.carrotCount = 3; config.xpPerCard = 10000; config.enemyMoveTicks = config.enemyAttackTicks = 10000; config.crawlerShotRange = 4; config.crawlerShotDamage = 1; config.carrotGrowTicks = 20; config.treeGrowTicks = 30; config.treePlantHeat = 1f; config.cultivatedYield = 2; config.cultivatorPlantLimit = 0; config.contemplationExperience = config.contemplationPerCarrot = 1; config.contemplationNeighbourCap = 8;
            // The only authored map object is a tree in the far corner at (26,12). The train
            // starts at x 8 on rail row 7, and a stop of 2000 ticks keeps the train in place
            // during the checks.
            var map = Map("Проверка специалистов", owned); map.width = 28; map.height = 15; map.trainStartX = 8; map.railY = 7; map.stopTicks = 2000; map.objects.Add(new MapPlacement(MapObjectKind.Tree, 26, 12)); config.maps = new[] { map };
            var sim = new RailSimulation(config); foreach (var robot in sim.State.robots) robot.boarded = true;
            // BuildRobot is called while journeyReady and preparing are both true. Afterwards
            // those flags and wagonActionUsed are cleared, heat goes back to 20 and bonus fuel to
            // 0, so the robot's cost of 8 is not deducted from later fuel checks. The newest robot
            // in the list is taken as the specialist, and its preset count must be 4 for a Roller
            // and 2 for any other kind.
            sim.State.journeyReady = sim.State.preparing = true; Require(sim.BuildRobot(kind), "Could not build specialist " + kind); specialist = sim.State.robots[sim.State.robots.Count - 1]; sim.SelectRobot(sim.State.robots.Count - 1); sim.State.preparing = sim.State.journeyReady = sim.State.wagonActionUsed = false; sim.State.heat = 20f; sim.State.bonusFuel = 0f; specialist.boarded = specialist.evacuating = false; specialist.position = new Vector2Int(4, 4); Require(specialist.presets.Count == (kind == RobotKind.Roller ? 4 : 2), "Wrong preset count for " + kind); return sim;
        }

        /// <summary>
        /// With no carrots placed, the Cultivator's first tick must land on an Empty node. That
        /// node counts as exactly one entry in currentPath, leaves the robot where it is, and does
        /// not close the cycle.
        /// </summary>
        private static void CheckEmptySpecialistRoute(GameConfig source, List<UnityEngine.Object> owned)
        {
            RobotState robot; var sim = SpecialistFixture(source, owned, RobotKind.Cultivator, out robot);
            var start = robot.position; sim.Step();
            Require(robot.brain.nodes[robot.brain.activeNode].command == CommandKind.Empty && robot.brain.currentPath.Count == 1, "Mandatory empty socket did not consume exactly one ordinary node tick");
            Require(robot.position == start && robot.brain.plannedPath.Count > 1 && robot.brain.cycles == 0, "Empty socket moved the robot, ended the cycle early or blocked its authored graph");
        }

        /// <summary>
        /// Worker graph timing. Each empty socket on a route costs one full tick, whether or not it
        /// has a carrot. A socket filled with a Move card keeps the same duration and XP but turns
        /// that tick into one step. The central bypass is tried with approaches 7 and 8, followed
        /// by the lower route [3,10,9,8] and the upper route [1,4,5,7].
        /// </summary>
        private static void CheckWorkerEmptyAndBypass(GameConfig source, List<UnityEngine.Object> owned)
        {
            foreach (int approach in new[] { 7, 8 })
            {
                RobotState worker; var sim = SpecialistFixture(source, owned, RobotKind.Worker, out worker);
                // The && chain stops at the first refused carrot, so a failure here may leave
                // later nodes unrewarded.
                Require(sim.SetCarrot(2, true) && sim.SetCarrot(6, true) && sim.SetCarrot(approach, true), "Could not reward retained central bypass");
                sim.Step();
                Require(Same(worker.brain.plannedPath, new List<int> { 2, 6, approach }), "Worker central bypass was removed or changed");
                var trip = worker.position; sim.Step();
                Require(worker.brain.activeNode == 6 && worker.brain.cycles == 0 && worker.position == trip, "Central bypass skipped its second empty socket or performed movement");
                sim.Step();
                // Three ticks for three nodes: tick 1 enters 2, tick 2 waits on 6, and tick 3
                // reaches the approach, closing the first cycle.
                Require(worker.brain.activeNode == approach && worker.brain.cycles == 1 && sim.State.tick == 3, "Central Worker bypass did not take three separate ticks");
            }
            RobotState lowerWorker; var lower = SpecialistFixture(source, owned, RobotKind.Worker, out lowerWorker);
            Require(lower.SetCarrot(3, true) && lower.SetCarrot(9, true), "Could not reward lower Worker route");
            lower.Step();
            // Only 3 and 9 are rewarded, yet nodes 10 and 8 must appear. The route has to pass
            // through socket 10 and end at 8.
            Require(Same(lowerWorker.brain.plannedPath, new List<int> { 3, 10, 9, 8 }), "Lower Worker route omitted its mandatory socket");
            var lowerTrip = lowerWorker.position;
            lower.Step();
            Require(lowerWorker.brain.activeNode == 10 && lowerWorker.brain.cycles == 0 && lowerWorker.position == lowerTrip, "Lower empty socket did not consume its own idle tick");
            lower.Step(); lower.Step();
            Require(lowerWorker.brain.activeNode == 8 && lowerWorker.brain.cycles == 1 && lower.State.tick == 4, "Lower Worker route did not take four ticks");
            RobotState retained; var timed = SpecialistFixture(source, owned, RobotKind.Worker, out retained);
            var retainedRoute = new List<int> { 1, 4, 5, 7 };
            Require(timed.SetCarrot(1, true) && timed.SetCarrot(4, true) && timed.SetCarrot(5, true), "Could not reward the empty Worker route");
            timed.Step(); Require(Same(retained.brain.plannedPath, retainedRoute), "Upper Worker route omitted its mandatory socket");
            var tripStart = retained.position; var xp = retained.experience; int cargo = retained.cargo, destroyed = timed.State.enemiesDefeated;
            timed.Step(); Require(retained.brain.activeNode == 4 && retained.brain.currentPath.Count == 2 && retained.brain.cycles == 0, "Worker empty socket did not remain the active node for its own tick");
            // The idle socket tick may change only experience, and by exactly 1. Position, cargo
            // and the defeated-enemy count must all stay as they were.
            Require(retained.position == tripStart && retained.cargo == cargo && timed.State.enemiesDefeated == destroyed && retained.experience == xp + 1, "Worker empty socket performed an action or awarded completion XP instead of only its carrot XP");
            timed.Step(); Require(retained.brain.activeNode == 5 && retained.brain.cycles == 0 && retained.position != tripStart, "Worker did not resume movement on the tick after the empty socket");
            timed.Step(); Require(retained.brain.activeNode == 7 && retained.brain.cycles == 1 && timed.State.tick == 4, "Worker socket route did not take four ticks");
            RobotState filledWorker; var filled = SpecialistFixture(source, owned, RobotKind.Worker, out filledWorker);
            // Give returns the card it creates, and PlayCard installs that Move command on node 4,
            // the upper route's empty socket.
            Require(filled.SetCarrot(1, true) && filled.SetCarrot(4, true) && filled.SetCarrot(5, true) && filled.PlayCard(Give(filled, CardKind.Command, CommandKind.Move, UpgradeKind.ExpandedPack), 4), "Could not fill Worker socket with a movement command");
            filled.Step(); Require(Same(filledWorker.brain.plannedPath, retainedRoute), "Filling a socket changed the authored route");
            var filledStart = filledWorker.position; filled.Step();
            // Manhattan distance 1 between positions before and after the socket tick means
            // exactly one orthogonal step.
            Require(filledWorker.brain.activeNode == 4 && filledWorker.brain.cycles == 0 && Math.Abs(filledWorker.position.x - filledStart.x) + Math.Abs(filledWorker.position.y - filledStart.y) == 1, "Filled socket did not replace the waiting tick with exactly one useful step");
            // The timed simulation has also run four ticks, so equal tick counts and equal
            // experience show that the filled socket added no time and no XP.
            filled.Step(); filled.Step(); Require(filledWorker.brain.cycles == 1 && filled.State.tick == timed.State.tick && filledWorker.experience == retained.experience, "Installing a command changed cycle duration or reward/cycle XP");
            Require(filledWorker.position != retained.position, "Filled socket provided no extra movement during the same four-tick cycle");
        }

        /// <summary>
        /// Crawler abilities. It can step onto a train cell another robot holds and keep its
        /// heading with Move. It can shoot only within crawlerShotRange (4) and picks the nearer
        /// target. It can board from a passenger-car cell.
        /// </summary>
        private static void CheckCrawlerScenario(GameConfig source, List<UnityEngine.Object> owned)
        {
            RobotState crawler; var sim = SpecialistFixture(source, owned, RobotKind.Crawler, out crawler);
            int rail = TrainLayout.RailY(sim.Config), platform = TrainLayout.PlatformStart(sim.Config, 0); crawler.position = new Vector2Int(platform, rail);
            var worker = sim.State.robots[0]; worker.position = crawler.position + Vector2Int.right;
            // The worker stands one cell right of the crawler, so TrainHeadStep moving onto it
            // proves cells can be shared. Move then carries the crawler to platform + 2.
            sim.ExecuteSpecialist(crawler, CommandKind.TrainHeadStep); Require(crawler.position == worker.position, "Crawler could not share a train cell with another automaton"); sim.ExecuteSpecialist(crawler, CommandKind.Move); Require(crawler.position == new Vector2Int(platform + 2, rail), "Crawler move card did not continue its explicit train heading");
            // The enemies are 4 and 5 cells straight up. Only the one at distance 4 is within
            // range 4 and is killed. The tick is advanced before the second shot, so any new shot
            // would change lastShotTick. The remaining enemy, 5 away, must receive no shot.
            var near = new EnemyState { id = 100, position = crawler.position + Vector2Int.up * 4 }; var far = new EnemyState { id = 101, position = crawler.position + Vector2Int.up * 5 }; sim.State.enemies.Add(near); sim.State.enemies.Add(far); sim.ExecuteSpecialist(crawler, CommandKind.CrawlerShot); Require(!near.alive && far.alive && crawler.lastShotTarget == near.position, "Crawler range/nearest-target shot was incorrect"); int shotTick = crawler.lastShotTick; sim.State.tick++; sim.ExecuteSpecialist(crawler, CommandKind.CrawlerShot); Require(far.alive && crawler.lastShotTick == shotTick, "Out-of-range shot damaged an enemy or emitted a false shot event");
            // After the whistle, one Step must board the crawler without moving it along x.
            crawler.position = new Vector2Int(TrainLayout.PassengerStart(sim.Config, 0), rail); sim.Whistle(sim.State.selectedRobotIndex); sim.Step(); Require(crawler.boarded && crawler.position.x == TrainLayout.PassengerStart(sim.Config, 0), "Crawler could not board on a passenger-car cell");
        }

        /// <summary>
        /// Cultivator cycle. Planting a tree costs 1 fuel and the tree matures after 30 ticks with
        /// yield 2, which a Worker then harvests. Planting a carrot is free and takes 20 ticks.
        /// Only a mature carrot can be collected, only by another robot, and it gives 2 shared
        /// cards. Planting needs fuel, and contemplation counts neighbouring carrots.
        /// </summary>
        private static void CheckCultivatorScenario(GameConfig source, List<UnityEngine.Object> owned)
        {
            RobotState cultivator, worker; var sim = SpecialistFixture(source, owned, RobotKind.Cultivator, out cultivator);
            float heat = sim.State.TotalFuel; sim.ExecuteSpecialist(cultivator, CommandKind.PlantTree);
            var sapling = sim.State.plants.Find(p => p.alive && p.kind == PlantKind.Tree); Require(sapling != null && sim.State.TotalFuel == heat - 1f && sapling.readyTick - sapling.plantedTick == 30, "Tree planting did not spend one common heat at the planting site");
            // The cultivator is boarded so it does not act while ticks pass. After 29 ticks the
            // sapling must still be a plant, and the 30th tick must turn it into a tree with yield
            // 2.
            cultivator.boarded = true; Step(sim, 29); Require(sapling.alive && !sim.State.trees.Exists(t => t.position == sapling.position), "Tree matured before thirty ticks"); sim.Step(); var plantedTree = sim.State.trees.Find(t => t.alive && t.position == sapling.position); Require(!sapling.alive && plantedTree != null && plantedTree.yieldAmount == 2, "Mature tree lost the cultivated yield");
            // Four ticks with carrots on 1, 5 and 7 let the worker, standing just west of the
            // tree, harvest it. Cargo must then be the full yield of 2.
            worker = sim.State.robots[0]; worker.boarded = false; worker.position = plantedTree.position + Vector2Int.left; sim.SelectRobot(0); Require(sim.SetCarrot(1, true) && sim.SetCarrot(5, true) && sim.SetCarrot(7, true), "Could not configure worker harvest route"); Step(sim, 4); Require(!plantedTree.alive && worker.cargo == 2, "Worker harvesting discarded the tree's doubled yield");
            worker.boarded = true; cultivator.boarded = false; sim.SelectRobot(sim.State.robots.IndexOf(cultivator)); heat = sim.State.TotalFuel; sim.ExecuteSpecialist(cultivator, CommandKind.PlantCarrot);
            var carrot = sim.State.plants.Find(p => p.alive && p.kind == PlantKind.Carrot); Require(carrot != null && sim.State.TotalFuel == heat && carrot.readyTick - carrot.plantedTick == 20, "Carrot planting changed fuel or growth time");
            worker.position = carrot.position; worker.boarded = false; int cardsBefore = sim.State.cards.Count; sim.CollectPlantAt(worker); Require(carrot.alive && sim.State.cards.Count == cardsBefore, "Walking collected an immature carrot");
            worker.boarded = cultivator.boarded = true; Step(sim, 20); cultivator.boarded = false; cultivator.position = carrot.position; sim.CollectPlantAt(cultivator); Require(carrot.alive, "Cultivator harvested its own carrot by walking on it");
            // Collecting is called twice, but the card count may rise by only 2. Cargo stays at
            // the 2 from the tree, because carrots go to the shared cards, not the backpack.
            worker.boarded = false; worker.position = carrot.position; sim.CollectPlantAt(worker); sim.CollectPlantAt(worker); Require(!carrot.alive && sim.State.cards.Count == cardsBefore + 2 && worker.cargo == 2, "Mature carrot did not give exactly two shared cards or incorrectly entered the fuel backpack");
            // Both heat and bonus fuel are set to zero, so the 1-fuel tree cost cannot be paid.
            // The plant count and fuel must not change.
            worker.boarded = true; int plantCountBefore = sim.State.plants.Count; sim.State.heat = sim.State.bonusFuel = 0f; sim.ExecuteSpecialist(cultivator, CommandKind.PlantTree); Require(sim.State.plants.Count == plantCountBefore && sim.State.TotalFuel == 0f, "Unaffordable tree was planted or fuel went negative");
            // Fills all eight neighbours of (4,4) with young carrots, ids 100 to 108 except 104.
            // Swapping dx and dy in the offset still covers the same eight cells.
            cultivator.position = new Vector2Int(4, 4); for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) if (dx != 0 || dy != 0) sim.State.plants.Add(new PlantState { id = 100 + (dx + 1) * 3 + dy + 1, position = cultivator.position + new Vector2Int(dy, dx), kind = PlantKind.Carrot, readyTick = sim.State.tick + 20 });
            // Expected gain is 1 base plus 8 carrots × 1, which gives 9. The neighbour cap of 8
            // does not cut the count.
            int xp = cultivator.experience; sim.ExecuteSpecialist(cultivator, CommandKind.Contemplate); Require(cultivator.experience == xp + 9, "Contemplation did not count all eight adjacent carrots plus its base XP");
        }

        /// <summary>
        /// Roller crushing and returning. Eastward from (4,4) there is a tree at 5, a rock at 6, an
        /// enemy at 7, and then an ally at 8 that stops the roll. The train also blocks a roll. An
        /// explicit return lasts until cargo is delivered at the furnace, and unloading stops at
        /// the heat cap.
        /// </summary>
        private static void CheckRollerScenario(GameConfig source, List<UnityEngine.Object> owned)
        {
            RobotState roller; var sim = SpecialistFixture(source, owned, RobotKind.Roller, out roller);
            roller.cargo = sim.Config.rollerBackpackCapacity;
            var tree = new TreeState { id = 100, position = new Vector2Int(5, 4), yieldAmount = 2 }; var rock = new Vector2Int(6, 4); var enemy = new EnemyState { id = 100, position = new Vector2Int(7, 4) };
            sim.State.trees.Add(tree); sim.State.rocks.Add(rock); sim.State.enemies.Add(enemy);
            sim.ExecuteSpecialist(roller, CommandKind.AimEast); Require(roller.position == new Vector2Int(4, 4), "Aiming unexpectedly moved the roller");
            // The roller starts with a full backpack of 4. Crushing the 2-yield tree must still
            // move it onto the tree's cell, and the extra fuel is lost instead of overfilling the
            // backpack.
            sim.ExecuteSpecialist(roller, CommandKind.Roll); Require(!tree.alive && roller.position == tree.position && roller.cargo == sim.Config.rollerBackpackCapacity, "Full roller stopped or exceeded capacity instead of losing crushed resource excess");
            sim.ExecuteSpecialist(roller, CommandKind.Move); Require(!sim.State.rocks.Contains(rock) && roller.position == rock, "Roller move card did not crush a rock");
            sim.ExecuteSpecialist(roller, CommandKind.RollContinue); Require(!enemy.alive && roller.position == enemy.position, "Continue was not a real additional crushing roll");
            var worker = sim.State.robots[0]; worker.position = new Vector2Int(8, 4); sim.ExecuteSpecialist(roller, CommandKind.Roll); Require(roller.position == new Vector2Int(7, 4) && !worker.lost, "Roller crushed or passed through an ally");
            // Standing one cell west of the train's start on the rail row and still heading east,
            // the roller must not change its x.
            roller.position = new Vector2Int(TrainLayout.StartX(sim.Config) - 1, TrainLayout.RailY(sim.Config)); sim.ExecuteSpecialist(roller, CommandKind.Roll); Require(roller.position.x == TrainLayout.StartX(sim.Config) - 1, "Roller passed through the train");
            RobotState returner; sim = SpecialistFixture(source, owned, RobotKind.Roller, out returner); returner.position = new Vector2Int(4, 5); returner.cargo = 1; returner.rollerDirection = Vector2Int.left; sim.State.heat = 10f;
            sim.ExecuteSpecialist(returner, CommandKind.RollReturn); Require(returner.rollerReturning, "Explicit return did not establish return mode");
            // Switching to the fourth preset and aiming north must leave the heading west while
            // the return is unfinished.
            Require(sim.SelectPreset(3), "Roller's fourth preset could not be selected"); sim.ExecuteSpecialist(returner, CommandKind.AimNorth); Require(returner.rollerDirection == Vector2Int.left, "A new aim cancelled an unfinished explicit return");
            for (int i = 0; i < 4; i++) sim.ExecuteSpecialist(returner, CommandKind.Roll); Require(returner.rollerReturning && returner.cargo == 1, "Return expired after one short cycle before reaching the furnace");
            // Rolls until the roller is within Manhattan distance 1 of the furnace. There are at
            // most 80 attempts, so a route that fails cannot loop forever.
            for (int step = 0; step < 80 && SpecialistDistance(returner.position, sim.State.furnace) > 1; step++) sim.ExecuteSpecialist(returner, CommandKind.Roll);
            Require(SpecialistDistance(returner.position, sim.State.furnace) <= 1, "Explicit roller return could not reach a free furnace approach");
            // Starting heat 10 plus one wood at 1 heat gives 11, and return mode ends once the
            // backpack is empty.
            sim.ExecuteSpecialist(returner, CommandKind.RollContinue); Require(!returner.rollerReturning && returner.cargo == 0 && sim.State.heat == 11f, "Actual delivery did not end return mode or preserve fuel");
            // At 19 heat with a cap of 20, only the wood unit fits, giving 20. The coal unit,
            // worth 3, stays aboard, and the roller stays in return mode.
            returner.cargo = 2; returner.cargoCoal = 1; sim.State.heat = 19f; sim.ExecuteSpecialist(returner, CommandKind.RollReturn); Require(returner.rollerReturning && returner.cargo == 1 && returner.cargoCoal == 1 && sim.State.heat == 20f, "Partial unloading lost coal or ended return mode with cargo remaining");
            // Lowering heat to 17 makes room for the coal: 17 + 3 = 20. The roller unloads it, the
            // backpack empties and return mode ends.
            sim.State.heat = 17f; sim.ExecuteSpecialist(returner, CommandKind.RollContinue); Require(!returner.rollerReturning && returner.cargo == 0 && sim.State.heat == 20f, "Waiting roller could not finish unloading after furnace space appeared");
        }

        /// <summary>
        /// Manhattan distance; within 1 means the same cell or an orthogonal neighbour.
        /// </summary>
        private static int SpecialistDistance(Vector2Int a, Vector2Int b) { return Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y); }

        /// <summary>
        /// Three nests in a row at x 5, 6 and 7 on row 4: one closed, one open, one permanently
        /// sealed. All have nextSpawnTick 1, so any nest that survived would spawn right away.
        /// Crushing must remove all three, disable State.nest, grant no rewards, and stay removed
        /// after a checkpoint is restored.
        /// </summary>
        private static void CheckRollerNestCrushing(GameConfig source, List<UnityEngine.Object> owned)
        {
            RobotState roller; var sim = SpecialistFixture(source, owned, RobotKind.Roller, out roller);
            for (int index = 0; index < 3; index++) sim.State.nests.Add(new NestState { id = 300 + index, position = new Vector2Int(5 + index, 4), open = index == 1, sealedPermanently = index == 2, nextSpawnTick = 1 });
            sim.State.nest = sim.State.nests[0];
            var distant = new EnemyState { id = 300, position = new Vector2Int(20, 10) }; sim.State.enemies.Add(distant);
            int xp = roller.experience, cards = sim.State.cards.Count; float fuel = sim.State.TotalFuel;
            sim.ExecuteSpecialist(roller, CommandKind.AimEast);
            // Aim east, then Roll, Move and RollContinue, each covering one nest cell, ending at
            // (7,4).
            foreach (var command in new[] { CommandKind.Roll, CommandKind.Move, CommandKind.RollContinue }) sim.ExecuteSpecialist(roller, command);
            Require(roller.position == new Vector2Int(7, 4) && sim.State.nests.Count == 0 && !sim.State.nest.enabled, "Roller did not cross and remove closed, open and miner-sealed nests");
            Require(distant.alive && sim.State.enemies.Count == 1 && roller.cargo == 0 && roller.experience == xp && sim.State.cards.Count == cards && sim.State.TotalFuel == fuel, "Nest crushing removed an existing distant enemy or invented repeatable rewards");
            // The copy is built from the same config and only restored from the checkpoint, so the
            // empty nest list must come from the saved state.
            var checkpoint = sim.CaptureCheckpoint(); var copy = new RailSimulation(sim.Config); Require(copy.RestoreCheckpoint(checkpoint) && copy.State.nests.Count == 0 && !copy.State.nest.enabled, "Destroyed nests returned after restoring a checkpoint");
            // All robots board and 40 ticks pass. The only enemy must still be the distant one
            // placed before crushing.
            foreach (var robot in copy.State.robots) robot.boarded = true; for (int i = 0; i < 40; i++) copy.Step(); Require(copy.State.nests.Count == 0 && copy.State.enemies.Count == 1, "A crushed nest continued spawning enemies");
            RobotState returningRoller; var sealedSim = SpecialistFixture(source, owned, RobotKind.Roller, out returningRoller); returningRoller.position = new Vector2Int(4, 5); returningRoller.cargo = 1; var sealedNest = new NestState { id = 400, position = new Vector2Int(5, 5), sealedPermanently = true }; sealedSim.State.nests.Add(sealedNest); sealedSim.State.nest = sealedNest;
            // A sealed nest lies directly in the return path at (5,5). A single Roll must enter
            // its cell and remove it, and the roller must stay in return mode.
            sealedSim.ExecuteSpecialist(returningRoller, CommandKind.RollReturn); sealedSim.ExecuteSpecialist(returningRoller, CommandKind.Roll); Require(returningRoller.position == sealedNest.position && sealedSim.State.nests.Count == 0 && returningRoller.rollerReturning, "Explicit return treated a crushable nest as an impassable wall");
        }

        /// <summary>
        /// Recall of a roller on foot. A rock blocks the exit directly east, then come a 2-yield
        /// tree and an enemy. Platform cells 0 to 2 are taken, so the free berth is platform + 3.
        /// The roller must crush its way out and collect the tree's fuel, and bank it exactly once
        /// on boarding without harming the train or other robots.
        /// </summary>
        private static void CheckRollerEvacuation(GameConfig source, List<UnityEngine.Object> owned)
        {
            RobotState roller; var sim = SpecialistFixture(source, owned, RobotKind.Roller, out roller);
            int platform = TrainLayout.PlatformStart(sim.Config, 0), rail = TrainLayout.RailY(sim.Config);
            sim.State.robots[0].position = new Vector2Int(platform, rail); sim.State.robots[1].position = new Vector2Int(platform + 1, rail);
            // An extra boarded robot with id 90 fills platform + 2, so the roller cannot board
            // until it reaches platform + 3.
            var rearOccupant = new RobotState { id = 90, position = new Vector2Int(platform + 2, rail), boarded = true }; sim.State.robots.Add(rearOccupant);
            var exit = roller.position + Vector2Int.right; var tree = new TreeState { id = 200, position = roller.position + Vector2Int.right * 2, yieldAmount = 2 }; var enemy = new EnemyState { id = 200, position = roller.position + Vector2Int.right * 3 };
            sim.State.rocks.Add(exit); sim.State.trees.Add(tree); sim.State.enemies.Add(enemy);
            int hull = sim.State.hull; float fuel = sim.State.TotalFuel; sim.Whistle(sim.State.selectedRobotIndex); sim.Step(); Require(roller.position == exit && !sim.State.rocks.Contains(exit), "Whistled roller could not crush the rock sealing its exit");
            // On the second tick the tree is crushed into cargo 2, and total fuel must still be
            // unchanged because cargo is credited only at boarding.
            sim.Step(); Require(!tree.alive && roller.cargo == 2 && sim.State.TotalFuel == fuel, "Recall did not collect the crushed resource or credited cargo before boarding");
            for (int i = 0; i < 50 && !roller.boarded; i++) sim.Step();
            Require(roller.boarded && roller.position == new Vector2Int(platform + 3, rail), "Roller did not use its free platform berth");
            Require(!enemy.alive && sim.State.hull == hull && !sim.State.robots[0].lost && !sim.State.robots[1].lost && !rearOccupant.lost, "Roller recall lost its crushing ability or damaged the train/allies");
            // The two cargo units must add exactly 2 fuel when the roller boards. One more Step
            // must not add them again.
            Require(roller.cargo == 0 && sim.State.TotalFuel == fuel + 2f, "Roller recall did not bank its cargo once at boarding"); sim.Step(); Require(sim.State.TotalFuel == fuel + 2f, "Boarded roller's recovered cargo was credited twice");
        }

        /// <summary>
        /// A checkpoint taken and restored into a fresh simulation must keep all four roller
        /// presets, its downward heading, return mode and cargo 2. It must also keep a growing
        /// carrot with readyTick 20 and amount 2.
        /// </summary>
        private static void CheckSpecialistCheckpoint(GameConfig source, List<UnityEngine.Object> owned)
        {
            RobotState roller; var sim = SpecialistFixture(source, owned, RobotKind.Roller, out roller);
            roller.rollerDirection = Vector2Int.down; roller.rollerReturning = true; roller.cargo = 2; sim.State.plants.Add(new PlantState { id = 20, planterRobotId = roller.id, kind = PlantKind.Carrot, position = new Vector2Int(2, 2), plantedTick = 0, readyTick = 20, amount = 2 });
            var checkpoint = sim.CaptureCheckpoint(); var copy = new RailSimulation(sim.Config); Require(copy.RestoreCheckpoint(checkpoint), "Checkpoint rejected the roller's four presets or a growing plant");
            var restored = copy.State.robots.Find(r => r.id == roller.id); Require(restored != null && restored.presets.Count == 4 && restored.rollerReturning && restored.rollerDirection == Vector2Int.down && restored.cargo == 2, "Checkpoint lost roller heading, return mode, cargo or presets");
            Require(copy.State.plants.Count == 1 && copy.State.plants[0].readyTick == 20 && copy.State.plants[0].amount == 2, "Checkpoint lost plant growth or yield");
        }
    }
}
