/*
 * Sound and gameplay self-checks for the rail simulation. Each check builds a small fixture from a
 * copied config and drives the simulation, either by stepping ticks or by calling command methods
 * directly. It then states its expectations as Require calls that carry a failure message.
 * RunAudio runs the five sound checks in a fixed order; each one subscribes a list to SoundEmitted
 * and counts the cues produced by actions that should or should not succeed. The other checks
 * cover boarding a departing train, hauler gathering, rock mining and the tutorial campaign's
 * preparation economy. Every Unity object created along the way goes into one shared owned list
 * that the caller releases.
 */
using UnityEngine;

namespace EmberRail
{
    public static partial class SimulationChecks
    {
        private static int injectedCardId = 100000;
        /// <summary>
        /// Returns the summary string only after all five audio checks have passed. The finally
        /// block releases every collected object whether or not a check failed: Destroy in play
        /// mode, and DestroyImmediate otherwise, since Destroy is not usable outside play mode.
        /// </summary>
        public static string RunAudio(GameConfig source)
        {
            // Copy and Map add what they create here, so cleanup still covers objects made by a
            // check that failed partway.
            var owned = new System.Collections.Generic.List<Object>();
            try
            {
                CheckSoundDoesNotChangeSimulation(source, owned);
                CheckNodeAndWorkSounds(source, owned);
                CheckSuccessfulActionSounds(source, owned);
                CheckDeliveryAndBoardSounds(source, owned);
                CheckPlantAndLossSounds(source, owned);
                return "EMBER_RAIL_AUDIO_EVENTS_OK: unchanged checkpoint/RNG; empty and rewarded nodes; successful-only shots/work/walk; silent carriage transport; single boarding/delivery/harvest/loss";
            }
            finally { foreach (var value in owned) { if (Application.isPlaying) Object.Destroy(value); else Object.DestroyImmediate(value); } }
        }

        /// <summary>
        /// Steps two simulations built from the same config in lockstep, with a sound listener on
        /// only one of them. Their checkpoints must match after every tick, so emitting sounds must
        /// not touch state or the seeded RNG.
        /// </summary>
        private static void CheckSoundDoesNotChangeSimulation(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var config = Copy(source, owned);
            config.runMode = RunMode.MapPreview; config.tutorialMode = false; config.includeHauler = true;
            // stopTicks is set far above the 80 ticks stepped below.
            config.stopTicks = 2000;
            var map = Map("Audio determinism", owned); map.width = 28; map.height = 15; map.trainStartX = 8; map.railY = 7;
            // A tree and a coal deposit two rows above the rail (railY 7) near the train start
            // give the robots real work, so there are sound events to compare.
            map.objects.Add(new MapPlacement(MapObjectKind.Tree, 14, 5));
            map.objects.Add(new MapPlacement(MapObjectKind.Coal, 15, 5));
            config.maps = new[] { map };
            var silent = new RailSimulation(config); var audible = new RailSimulation(config);
            int events = 0; bool wrongTick = false;
            // Each cue's tick is compared with the simulation tick at the moment the event is
            // raised. A cue must carry the tick it was emitted on, not a later or earlier one.
            audible.SoundEmitted += cue => { events++; wrongTick |= cue.tick != audible.State.tick; };
            for (int i = 0; i < 80; i++)
            {
                silent.Step(); audible.Step();
                Require(silent.CaptureCheckpoint() == audible.CaptureCheckpoint(), "Sound subscription changed gameplay state, seeded RNG or checkpoint at tick " + i);
            }
            // The simulation must have emitted more than 20 events over 80 ticks; otherwise the
            // parity loop above proved nothing.
            Require(events > 20, "Sound parity test did not exercise real events"); Require(!wrongTick, "Sound event lost its originating simulation tick");
            var expectedCheckpoint = audible.CaptureCheckpoint(); int expectedEvents = events;
            // Restoring the checkpoint just captured must succeed without raising SoundEmitted, so
            // the event count stays the same.
            Require(audible.RestoreCheckpoint(expectedCheckpoint) && events == expectedEvents, "Restoring a snapshot replayed obsolete action sounds");
        }

        /// <summary>
        /// Walks a worker along its pinned node path 2, 6, 7 and checks the cues tick by tick: a
        /// rewarded empty node, a plain empty node, then the terminal harvest. Trees are then
        /// removed to check that a missing target stays silent apart from clicks.
        /// </summary>
        private static void CheckNodeAndWorkSounds(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var sim = SpecialistFixture(source, owned, RobotKind.Worker, out var worker);
            sim.State.trees.Clear();
            // The only tree sits one cell to the worker's right, so the terminal harvest needs no
            // walk and the third tick should give exactly Network then Wood.
            sim.State.trees.Add(new TreeState { id = 100, position = worker.position + Vector2Int.right });
            PinPath(worker, worker.brain, 2, 6, 7);
            // Node 2 is the first on the pinned path; giving it a carrot makes the first step's
            // only cue Reward, which replaces the normal Network click.
            Require(sim.SetCarrot(2, true), "Audio fixture could not reward its empty node");
            var cues = new System.Collections.Generic.List<SimulationSoundEvent>();
            sim.SoundEmitted += cues.Add;
            sim.Step();
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.Reward && cues[0].robotId == worker.id, "Rewarded empty node must emit one reward, without an additional normal click or walk");
            cues.Clear(); sim.Step();
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.Network, "Unrewarded empty node did not emit one network click on its own tick");
            cues.Clear(); sim.Step();
            // The order matters: the node's Network click comes before the Wood action cue on the
            // same tick. Cargo rising to 1 confirms the harvest really happened.
            Require(cues.Count == 2 && cues[0].cue == GameSoundCue.Network && cues[1].cue == GameSoundCue.Wood && worker.cargo == 1, "Successful terminal harvesting did not produce its wood action sound");
            // Three steps with no trees left; TrueForAll also passes on an empty list, so complete
            // silence is accepted too.
            sim.State.trees.Clear(); cues.Clear(); Step(sim, 3);
            Require(cues.TrueForAll(e => e.cue == GameSoundCue.Network || e.cue == GameSoundCue.Reward), "Missing work target played phantom movement, harvest or delivery");
        }

        /// <summary>
        /// Calls the specialist commands directly, without stepping, so each cue comes from a
        /// single command. A shot or move that fails must make no sound, and a repeat after the
        /// first success must not play again.
        /// </summary>
        private static void CheckSuccessfulActionSounds(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var sim = SpecialistFixture(source, owned, RobotKind.Crawler, out var crawler);
            var cues = new System.Collections.Generic.List<SimulationSoundEvent>();
            sim.SoundEmitted += cues.Add;
            sim.ExecuteSpecialist(crawler, CommandKind.CrawlerShot);
            Require(cues.Count == 0, "A shot without a target played a gun sound");
            sim.State.enemies.Add(new EnemyState { id = 100, position = crawler.position + Vector2Int.right });
            // Two shots at one adjacent enemy: the first is expected to kill it, and the second
            // then has no target and must stay silent.
            sim.ExecuteSpecialist(crawler, CommandKind.CrawlerShot);
            sim.ExecuteSpecialist(crawler, CommandKind.CrawlerShot);
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.Shot && cues[0].kind == RobotKind.Crawler, "Crawler shot did not fire once or repeated after the target died");
            // Places the crawler ten cells right of the train start on the rail. Of the two head
            // steps that follow, only one may produce a Step cue.
            cues.Clear(); crawler.position = new Vector2Int(TrainLayout.StartX(sim.Config) + 10, TrainLayout.RailY(sim.Config));
            sim.ExecuteSpecialist(crawler, CommandKind.TrainHeadStep); sim.ExecuteSpecialist(crawler, CommandKind.TrainHeadStep);
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.Step, "Crawler movement at the edge emitted phantom footsteps");
            // Enemies above and below: two Sweeps must give one Melee cue in total. That rules out
            // one cue per target and a second cue from an empty swing.
            cues.Clear(); sim.State.enemies.Add(new EnemyState { id = 101, position = crawler.position + Vector2Int.up });
            sim.State.enemies.Add(new EnemyState { id = 102, position = crawler.position + Vector2Int.down });
            sim.ExecuteExtendedCommand(crawler, CommandKind.Sweep); sim.ExecuteExtendedCommand(crawler, CommandKind.Sweep);
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.Melee, "Sweep should emit one attack, not one per target or a phantom empty hit");
        }

        /// <summary>
        /// Roller delivery and boarding sounds. A delivery refused by a full furnace is silent; one
        /// real unload plays once. Boarding from the platform plays only Boarding, and riding the
        /// departed train plays nothing.
        /// </summary>
        private static void CheckDeliveryAndBoardSounds(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var sim = SpecialistFixture(source, owned, RobotKind.Roller, out var robot);
            var cues = new System.Collections.Generic.List<SimulationSoundEvent>();
            sim.SoundEmitted += cues.Add;
            // The cell below the furnace is the delivery spot. With heat at FuelCapacity the
            // furnace is full, so RollReturn must not unload.
            robot.position = sim.State.furnace + Vector2Int.down; robot.cargo = 1; sim.State.heat = sim.FuelCapacity;
            sim.ExecuteSpecialist(robot, CommandKind.RollReturn);
            Require(cues.Count == 0, "Full furnace played a successful delivery");
            // Freeing one unit of heat allows one delivery. The second RollReturn finds cargo 0
            // and must stay silent, so exactly one Unload cue is expected.
            sim.State.heat--; sim.ExecuteSpecialist(robot, CommandKind.RollReturn); sim.ExecuteSpecialist(robot, CommandKind.RollReturn);
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.Unload && robot.cargo == 0, "Actual delivery did not emit exactly once");
            robot.position = new Vector2Int(TrainLayout.PlatformStart(sim.Config, 0) + 3, TrainLayout.RailY(sim.Config));
            // The robot is already on the rail at platform start + 3 and flagged as evacuating.
            // Two steps must give one Boarding cue and no walking cue.
            robot.evacuating = true; cues.Clear(); sim.Step(); sim.Step();
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.Boarding && robot.boarded, "Boarding replayed or invented a walking sound while already on the platform");
            // After departure, the boarded robot moves with the train; that tick must emit
            // nothing.
            cues.Clear(); Require(sim.Depart(), "Sound carriage fixture could not depart"); sim.Step();
            Require(cues.Count == 0, "Carrying boarded robots with the moving train emitted footsteps or repeated boarding");
        }

        /// <summary>
        /// Planting, carrot pickup and robot loss sounds. Each action fires exactly one cue when it
        /// succeeds and none when it is refused or repeated.
        /// </summary>
        private static void CheckPlantAndLossSounds(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var sim = SpecialistFixture(source, owned, RobotKind.Cultivator, out var cultivator);
            var cues = new System.Collections.Generic.List<SimulationSoundEvent>();
            sim.SoundEmitted += cues.Add;
            // Both fuel values are zeroed, so tree planting is refused. The carrot planting right
            // after is still expected to succeed at zero fuel.
            sim.State.heat = sim.State.bonusFuel = 0f; sim.ExecuteSpecialist(cultivator, CommandKind.PlantTree);
            Require(cues.Count == 0, "Unaffordable planting emitted a success sound");
            sim.ExecuteSpecialist(cultivator, CommandKind.PlantCarrot);
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.Plant, "Actual planting was silent");
            var plant = sim.State.plants.Find(p => p.alive && p.kind == PlantKind.Carrot);
            // Robot 0 is taken off the train and placed on the new carrot's cell so it can try to
            // collect it.
            var picker = sim.State.robots[0]; picker.boarded = false; picker.position = plant.position;
            cues.Clear(); sim.CollectPlantAt(picker); Require(cues.Count == 0, "Immature carrot emitted pickup");
            // Setting readyTick to the current tick makes the carrot ripe. The second collect
            // finds nothing left, so only one HarvestCarrot cue is allowed.
            plant.readyTick = sim.State.tick; sim.CollectPlantAt(picker); sim.CollectPlantAt(picker);
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.HarvestCarrot, "Carrot harvest duplicated its sound");
            // A second LoseRobot for the same id must not notify again.
            cues.Clear(); sim.LoseRobot(cultivator.id, "Audio fixture loss"); sim.LoseRobot(cultivator.id, "Repeated loss");
            Require(cues.Count == 1 && cues[0].cue == GameSoundCue.RobotLost, "Robot loss duplicated its notification");
        }

        /// <summary>
        /// For each of four kinds, the runner starts two rows below the rail under the berth held
        /// by robots[1]. After departure it must board the free berth that the moving train brings
        /// to it, one cell per tick. Its cargo must be credited to fuel only on boarding, and only
        /// once.
        /// </summary>
        private static void CheckBoardingIntercept(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            foreach (var kind in new[] { RobotKind.Worker, RobotKind.Miner, RobotKind.Cultivator, RobotKind.Roller })
            {
                var sim = InterceptFixture(source, owned, kind, out var runner);
                int platform = TrainLayout.PlatformStart(sim.Config, 0); int rail = TrainLayout.RailY(sim.Config);
                // platform + 3 is also robots[1]'s berth, so climbing straight up would run into
                // an occupied moving berth.
                runner.position = new Vector2Int(platform + 3, rail - 2);
                // The cultivator gets no cargo, so its expected fuel gain is 0; the other kinds
                // are expected to gain 4.
                if (kind != RobotKind.Cultivator) { runner.cargo = 2; runner.cargoCoal = 1; }
                float expected = kind == RobotKind.Cultivator ? 0 : 4; float before = sim.State.TotalFuel;
                Require(sim.Depart(), "Intercept fixture could not depart");
                int steps = 0;
                // steps++ < 3 allows at most three ticks. If boarding happens on ticks 1, 2 or 3,
                // steps ends at that value; if not, steps becomes 4. So steps == 3 below means the
                // runner boarded exactly on the third tick.
                while (!runner.boarded && steps++ < 3)
                {
                    var start = runner.position; sim.Step();
                    Require(CardinalDistance(start, runner.position) <= 1, kind + " gained extra movement or a diagonal jump while intercepting the train");
                    if (!runner.boarded) Require(sim.State.TotalFuel == before, "Unboarded intercept cargo was credited early");
                }
                // After three ticks the train has moved 3 cells, so berths that started at
                // platform + 1 and + 3 are now at + 4 and + 6. The berth that started at platform
                // + 0 now sits at platform + 3, where the runner boards.
                Require(runner.boarded && steps == 3 && sim.State.trainOffset == 3, kind + " chased an occupied moving berth instead of intercepting the available platform");
                Require(runner.position == new Vector2Int(platform + 3, rail) && sim.State.robots[0].position == new Vector2Int(platform + 4, rail)
                    && sim.State.robots[1].position == new Vector2Int(platform + 6, rail), "Intercept overlapped an occupied berth or displaced an existing passenger");
                Require(sim.State.TotalFuel == before + expected && runner.cargo == 0 && runner.cargoCoal == 0, "Intercept did not recover the actual cargo once after boarding");
                // On the next tick the rider moves exactly one cell right with the train and earns
                // no more fuel.
                var arrived = runner.position; sim.Step();
                Require(runner.position == arrived + Vector2Int.right && sim.State.TotalFuel == before + expected,
                    "Intercept rider moved twice or recovered cargo twice on the following tick");
            }
            CheckStationaryAndOffMapBerths(source, owned);
            CheckCrushingIntercept(source, owned);
            CheckOccupiedRollerBerth(source, owned);
        }

        /// <summary>
        /// Builds a specialist fixture and puts robots[0] and robots[1] on the rail, boarded, at
        /// platform + 1 and platform + 3. This leaves the platform start free and returns the
        /// specialist as runner.
        /// </summary>
        private static RailSimulation InterceptFixture(GameConfig source, System.Collections.Generic.List<Object> owned, RobotKind kind, out RobotState runner)
        {
            var sim = SpecialistFixture(source, owned, kind, out runner);
            int platform = TrainLayout.PlatformStart(sim.Config, 0); int rail = TrainLayout.RailY(sim.Config);
            sim.State.robots[0].position = new Vector2Int(platform + 1, rail); sim.State.robots[1].position = new Vector2Int(platform + 3, rail);
            sim.State.robots[0].boarded = sim.State.robots[1].boarded = true;
            return sim;
        }

        /// <summary>
        /// Covers two cases. Whistling a robot back without departing gives a plain two-step walk,
        /// with its cargo credited on boarding. A train already at the right map edge must not let
        /// a runner board a berth that lies outside the map.
        /// </summary>
        private static void CheckStationaryAndOffMapBerths(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var sim = InterceptFixture(source, owned, RobotKind.Worker, out var runner); int platform = TrainLayout.PlatformStart(sim.Config, 0);
            int rail = TrainLayout.RailY(sim.Config);
            runner.position = new Vector2Int(platform + 2, rail - 2); runner.cargo = 1;
            // No Depart here, so the train stays at offset 0 and the runner walks straight up:
            // rail - 1 after one step, boarded after two. bonusFuel then goes from 0 to 1 for the
            // 1 cargo.
            sim.Whistle(sim.State.selectedRobotIndex); sim.Step();
            Require(!runner.boarded && runner.position == new Vector2Int(platform + 2, rail - 1) && sim.State.bonusFuel == 0,
                "Stationary recall acquired an early boarding or unnecessary moving-train detour");
            sim.Step();
            Require(runner.boarded && sim.State.trainOffset == 0 && sim.State.bonusFuel == 1,
                "Stationary recall did not retain its two-step free-berth path");
            var offmap = InterceptFixture(source, owned, RobotKind.Worker, out var wanderer);
            // The offset is chosen so the platform start lands on the last column. For example,
            // width 28 with a platform start of 5 gives an offset of 22, putting the platform at x
            // = 27.
            int offset = offmap.Config.width - TrainLayout.PlatformStart(offmap.Config, 0) - 1;
            offmap.State.trainOffset = offset;
            // Furnace and boarding are recomputed for the new offset so the state matches a train
            // parked at the edge.
            offmap.State.furnace = TrainLayout.Furnace(offmap.Config, offset);
            offmap.State.boarding = TrainLayout.Boarding(offmap.Config, offset);
            offmap.State.robots[0].position = new Vector2Int(offmap.Config.width - 1, rail);
            // The second passenger is placed past the right edge at width + 1, so any further
            // berth lies off the map.
            offmap.State.robots[1].position = new Vector2Int(offmap.Config.width + 1, rail);
            wanderer.position = new Vector2Int(offmap.Config.width - 1, rail - 1); wanderer.cargo = 3;
            Require(offmap.Depart(), "Off-map fixture could not depart");
            var start = wanderer.position; offmap.Step();
            // After one tick the wanderer must keep all 3 cargo, stay inside 0 ≤ x < width, stay
            // unlost and unboarded, and move at most one cell.
            Require(!wanderer.boarded && !wanderer.lost && wanderer.cargo == 3 && offmap.State.bonusFuel == 0
                && wanderer.position.x >= 0 && wanderer.position.x < offmap.Config.width && CardinalDistance(start, wanderer.position) <= 1,
                "Runner boarded a departed/off-map cell or teleported to an unreachable berth");
        }

        /// <summary>
        /// The roller starts three rows below the rail. A rock directly above it and a sapling
        /// above the rock lie on its column up to rail - 1. It must crush both on the way and board
        /// on exactly the fourth tick, with fuel up by 2 and its cargo emptied only then.
        /// </summary>
        private static void CheckCrushingIntercept(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var sim = InterceptFixture(source, owned, RobotKind.Roller, out var roller);
            int platform = TrainLayout.PlatformStart(sim.Config, 0); int rail = TrainLayout.RailY(sim.Config);
            roller.position = new Vector2Int(platform + 4, rail - 3); var blockedCell = roller.position + Vector2Int.up;
            var sapling = new TreeState { id = 700, position = blockedCell + Vector2Int.up, resource = ResourceKind.Wood, yieldAmount = 2 };
            sim.State.rocks.Add(blockedCell); sim.State.trees.Add(sapling);
            float before = sim.State.TotalFuel; Require(sim.Depart(), "Roller intercept fixture could not depart");
            int steps = 0;
            // The same post-increment bound as in the loop above: steps == 4 with boarded means
            // boarding happened on the fourth tick.
            while (!roller.boarded && steps++ < 4)
            {
                var start = roller.position; sim.Step();
                Require(CardinalDistance(start, roller.position) <= 1, "Roller gained movement while intercepting");
                if (!roller.boarded) Require(sim.State.TotalFuel == before, "Roller intercept credited cargo before boarding");
            }
            Require(roller.boarded && steps == 4 && !sim.State.rocks.Contains(blockedCell) && !sapling.alive && sim.State.TotalFuel == before + 2 && roller.cargo == 0,
                "Moving-train interception disabled Roller crushing or skipped its actual boarding");
        }

        /// <summary>
        /// The enemy is put on the cell directly above the roller, between it and the rail. After
        /// one tick the roller must not have boarded or entered that cell, and the enemy must still
        /// be alive.
        /// </summary>
        private static void CheckOccupiedRollerBerth(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var sim = InterceptFixture(source, owned, RobotKind.Roller, out var roller);
            int platform = TrainLayout.PlatformStart(sim.Config, 0); int rail = TrainLayout.RailY(sim.Config);
            roller.position = new Vector2Int(platform + 1, rail - 1); var enemy = new EnemyState { id = 701, position = roller.position + Vector2Int.up };
            sim.State.enemies.Add(enemy); Require(sim.Depart(), "Occupied roller berth fixture could not depart");
            sim.Step(); Require(!roller.boarded && roller.position != enemy.position && enemy.alive,
                "Roller boarded through a live enemy without an actual crushing action");
        }

        /// <summary>
        /// Manhattan distance: a diagonal move gives 2, so checking ≤ 1 rejects diagonal moves and
        /// any jump longer than one cell.
        /// </summary>
        private static int CardinalDistance(Vector2Int a, Vector2Int b) { return Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y); }

        /// <summary>
        /// Hauler with a capacity of 4 in three fixtures: plain gathering, an enemy lane preferred
        /// over a nearer resource, and a charge that stops once the pack is full. A fourth fixture
        /// then waits at a full furnace until an ExpandedPack upgrade adds a fifth slot.
        /// </summary>
        private static void CheckHaulerCargo(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var config = Copy(source, owned); config.includeHauler = true; config.haulerBackpackCapacity = 4; config.haulerNodeTicks = 2; config.haulerChargeDistance = 4;
            var map = Map("Сбор тараном", owned); map.trainStartX = 4; config.maps = new[] { map };
            // Robot 2 is the hauler. Its intent is pinned to node 8, which gets a carrot; the
            // other two robots are boarded so they cannot interfere.
            var sim = MechanicalSimulation(config); sim.SelectRobot(2); PinIntent(sim, 8); sim.SetCarrot(8, true);
            sim.State.robots[0].boarded = sim.State.robots[1].boarded = true;
            sim.State.robot.position = new Vector2Int(2, 3);
            sim.State.trees.Add(new TreeState { id = 100, position = new Vector2Int(3, 3) });
            sim.State.trees.Add(new TreeState { id = 101, position = new Vector2Int(4, 3), resource = ResourceKind.Coal });
            Step(sim, 10);
            // After 10 ticks, wood at (3,3) and coal at (4,3) give cargo 2 and cargoCoal 1. With
            // nothing left to gather, the unfinished pack is sent to the furnace.
            Require(sim.State.trees.TrueForAll(t => !t.alive) && sim.State.robot.cargo == 2 && sim.State.robot.cargoCoal == 1 && sim.State.robot.targetKind == TargetKind.Furnace && sim.State.robot.experience == 2,
                "Hauler could not gather resources without enemies or unload unfinished pack after resource exhaustion");

            var goalFirst = MechanicalSimulation(config); goalFirst.SelectRobot(2); PinIntent(goalFirst, 8); goalFirst.SetCarrot(8, true);
            goalFirst.State.robots[0].boarded = goalFirst.State.robots[1].boarded = true;
            goalFirst.State.robot.position = new Vector2Int(2, 3);
            goalFirst.State.trees.Add(new TreeState { id = 100, position = new Vector2Int(3, 3) });
            // The enemy two cells down in the hauler's own column must win over the adjacent tree
            // at (3,3): the enemy dies, the tree lives, x stays 2.
            goalFirst.State.enemies.Add(new EnemyState { id = 100, position = new Vector2Int(2, 5) });
            Step(goalFirst, 10);
            Require(!goalFirst.State.enemies[0].alive && goalFirst.State.trees[0].alive && goalFirst.State.robot.position.x == 2,
                "Hauler chose closer resource over a reachable enemy lane");

            var chargeFirst = MechanicalSimulation(config); chargeFirst.SelectRobot(2); PinIntent(chargeFirst, 8); chargeFirst.SetCarrot(8, true);
            chargeFirst.State.robots[0].boarded = chargeFirst.State.robots[1].boarded = true;
            // With cargo 3 and capacity 4, one pickup fills the pack. The charge through the enemy
            // at (3,3) must stop on the coal at (4,3) and leave the wood at (5,3) alone.
            chargeFirst.State.robot.position = new Vector2Int(2, 3); chargeFirst.State.robot.cargo = 3;
            chargeFirst.State.enemies.Add(new EnemyState { id = 100, position = new Vector2Int(3, 3) });
            chargeFirst.State.trees.Add(new TreeState { id = 100, position = new Vector2Int(4, 3), resource = ResourceKind.Coal });
            chargeFirst.State.trees.Add(new TreeState { id = 101, position = new Vector2Int(5, 3) });
            Step(chargeFirst, 10);
            Require(chargeFirst.State.robot.position == new Vector2Int(4, 3) && chargeFirst.State.robot.cargo == 4 && chargeFirst.State.robot.cargoCoal == 1
                && !chargeFirst.State.trees[0].alive && chargeFirst.State.trees[1].alive && chargeFirst.State.robot.targetKind == TargetKind.Furnace,
                "Full charge destroyed uncollected resource or failed to stop/retarget furnace");
            // Placed at the delivery cell with heat 2; unloading the full mixed pack (cargo 4,
            // cargoCoal 1) must raise heat to exactly 8.
            chargeFirst.State.robot.position = chargeFirst.State.furnace + Vector2Int.down; chargeFirst.State.heat = 2;
            Step(chargeFirst, 10);
            Require(chargeFirst.State.robot.cargo == 0 && chargeFirst.State.heat == 8, "Charge terminal did not unload mixed cargo into furnace");

            var fullFurnace = MechanicalSimulation(config); fullFurnace.SelectRobot(2); PinIntent(fullFurnace, 8); fullFurnace.SetCarrot(8, true);
            fullFurnace.State.robots[0].boarded = fullFurnace.State.robots[1].boarded = true;
            var loaded = fullFurnace.State.robot; loaded.position = fullFurnace.State.furnace + Vector2Int.down; loaded.cargo = 4;
            // Heat 20 with a full pack at the delivery cell; the tree below gives the hauler
            // somewhere to go once it has room again.
            fullFurnace.State.heat = 20; fullFurnace.State.trees.Add(new TreeState { id = 100, position = loaded.position + Vector2Int.down });
            Step(fullFurnace, 2); Require(loaded.targetKind == TargetKind.Furnace && loaded.action.Contains("Печь заполнена"), "Full hauler did not wait at full furnace");
            // Slot -1 applies the upgrade to the robot rather than to a node. Capacity must become
            // 5 at once, and the goal must switch back to ChargeLane.
            Require(fullFurnace.PlayCard(Give(fullFurnace, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), -1) && fullFurnace.CargoCapacity == 5 && loaded.targetKind == TargetKind.ChargeLane,
                "Expanded hauler retained obsolete full-pack furnace goal");
            Step(fullFurnace, 8); Require(loaded.cargo == 5 && !fullFurnace.State.trees[0].alive && loaded.targetKind == TargetKind.Furnace, "Expanded hauler did not gather into new slot");
        }

        /// <summary>
        /// A miner on node 7 next to a rock. The fixed BreakRock action cannot be replaced by a
        /// card; it destroys the rock and gives XP. If the rock is missing or removed mid-way, no
        /// destruction XP is given. Preview brains are also checked for role separation and for
        /// being fresh objects on each call.
        /// </summary>
        private static void CheckRockMining(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var config = Copy(source, owned); config.rockExperience = 2; var map = Map("Разбор скал", owned); config.maps = new[] { map };
            var sim = MechanicalSimulation(config); sim.SelectRobot(1); sim.State.robots[0].boarded = true;
            PinIntent(sim, 7); var miner = sim.State.robot; miner.position = new Vector2Int(5, 3); sim.State.rocks.Add(new Vector2Int(6, 3));
            sim.SetCarrot(7, true);
            // Playing a Move card into slot 7 must fail because the node's command is fixed.
            Require(miner.brain.nodes[7].fixedCommand && miner.brain.nodes[7].command == CommandKind.BreakRock && !sim.PlayCard(Give(sim, CardKind.Command, CommandKind.Move, UpgradeKind.ExpandedPack), 7), "Miner rock action is replaceable or missing");
            // Starting from 0 XP: 4 after three ticks, which with rockExperience 2 leaves 2 for
            // the carrot and cycle.
            Step(sim, 3); Require(sim.State.rocks.Count == 0 && miner.experience == 4 && miner.targetKind == TargetKind.None,
                "Miner did not destroy rock or award exact configured rock+carrot+cycle XP");
            Step(sim, 3);
            // Three more ticks with no rock give +2, the carrot and cycle part only.
            Require(miner.experience == 6, "Unavailable rewarded rock action must grant carrot+cycle XP, without destruction XP");
            sim.State.rocks.Add(new Vector2Int(6, 3));
            // The rock is removed after the miner has had one tick to target it. The following
            // ticks must add only 2 and clear the target.
            sim.Step(); sim.State.rocks.Clear(); Step(sim, 2);
            Require(miner.experience == 8 && miner.targetKind == TargetKind.None, "Stale rock target granted destruction XP or stayed active");
            Require(!RailSimulation.PreviewBrain(RobotKind.Worker).nodes.Exists(n => n.command == CommandKind.BreakRock)
                && !RailSimulation.PreviewBrain(RobotKind.Hauler).nodes.Exists(n => n.command == CommandKind.BreakRock), "Rock-mining final leaked into other roles");
            // Changing one returned Miner preview must not show up in the next call, so each call
            // returns its own brain.
            RailSimulation.PreviewBrain(RobotKind.Miner).nodes[7].desiredReward = true;
            Require(!RailSimulation.PreviewBrain(RobotKind.Miner).nodes[7].desiredReward, "Preview brains share mutable state");
        }

        /// <summary>
        /// Brings a fixture to the preparation boundary: whistle everyone, expect all aboard after
        /// one tick, depart, then step until journeyReady.
        /// </summary>
        private static void ReadyForPreparation(RailSimulation sim)
        {
            sim.WhistleAll(); sim.Step(); Require(sim.State.robots.TrueForAll(r => r.boarded), "Campaign fixture crew failed to board");
            Require(sim.Depart(), "Campaign fixture lacked departure fuel");
            // safety-- > 0 allows at most 100 steps, and stepping stops early if the run leaves
            // the Playing status.
            int safety = 100; while (!sim.State.journeyReady && sim.State.status == RunStatus.Playing && safety-- > 0) sim.Step();
            Require(sim.State.journeyReady, "Campaign fixture never reached preparation boundary");
        }

        /// <summary>
        /// Follows a tutorial run through three stops. It checks travel payment on the first
        /// BeginPreparation only, the once-only pack and free miner carrots across checkpoint
        /// restores, one wagon action per stop, prices for building and repair, and refused actions
        /// at low fuel.
        /// </summary>
        private static void CheckCampaign(GameConfig source, System.Collections.Generic.List<Object> owned)
        {
            var config = Copy(source, owned); config.tutorialMode = true; config.includeHauler = true;
            config.initialHeat = 26f; config.xpPerCard = 24; config.maxRobots = 3; config.robotCost = 8;
            config.repairCost = 4; config.repairAmount = 50;
            config.enemySpawnTicks = 19; config.maxEnemies = 4;
            var firstLesson = Map("Первый урок", owned); firstLesson.enemySpawnTicks = 28; firstLesson.maxEnemies = 1;
            config.maps = new[] { firstLesson, Map("Второй урок", owned), Map("Третий урок", owned), Map("Четвёртый урок", owned) };
            var sim = MechanicalSimulation(config);
            // Building the simulation is expected to write the first map's threat values (28 and
            // 1) into config; CompleteTravel later restores 19 and 4.
            Require(sim.State.robots.Count == 1 && sim.State.robot.kind == RobotKind.Worker && config.enemySpawnTicks == 28
                && config.maxEnemies == 1, "Tutorial did not start with lone worker/map threat overrides");
            int pack = Give(sim, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack);
            Require(sim.PlayCard(pack, -1) && sim.RemoveUpgrade(0) && !sim.BeginPreparation(), "Field module editing or preparation boundary failed");
            // After RemoveUpgrade the ExpandedPack card is expected to be back among the available
            // cards, so its id is looked up again.
            pack = sim.GetAvailableCards().Find(c => c.kind == CardKind.Upgrade && c.upgrade == UpgradeKind.ExpandedPack).id;
            ReadyForPreparation(sim);
            // CompleteTravel is refused until the mandatory miner exists, and the refusal must not
            // take fuel (still 26).
            Require(!sim.CompleteTravel() && sim.State.TotalFuel == 26f, "First lesson skipped mandatory miner or charged rejected continuation");
            int cardsBeforeLoad = sim.State.cards.Count;
            // Expected path: 26 - 10 travel = 16, the travel flagged paid, and one guaranteed pack
            // card added.
            Require(sim.BeginPreparation() && sim.State.TotalFuel == 16f && sim.State.travelPaid && sim.State.lastTravelCost == 10
                && sim.State.tutorialPackGranted && sim.State.cards.Count == cardsBeforeLoad + 1, "First preparation payment/guaranteed pack incorrect");
            Require(sim.BeginPreparation() && sim.State.TotalFuel == 16f && sim.State.cards.Count == cardsBeforeLoad + 1,
                "Repeated preparation charged or granted again");
            Require(sim.PlayCard(pack, -1) && sim.CargoCapacity == 4 && sim.SelectPreset(1) && sim.SetCarrot(7, true), "Preparing boarded robot could not use upgrades/presets/cards");
            Require(!sim.CanBuildRobot(RobotKind.Worker, out _) && !sim.CanBuildRobot(RobotKind.Hauler, out _)
                && !sim.CanRepairPassengerCar(out _) && !sim.CompleteTravel(), "First kit allowed other action or skipped miner");
            int cardsBeforeFreeMiner = sim.State.cards.Count; int earnedBeforeFreeMiner = sim.State.cardsEarned;
            string beforeFreeMiner = sim.CaptureCheckpoint();
            // The free miner costs no fuel (still 16), starts with 0 XP and on board, and adds
            // tutorialMinerCarrots cards without counting them in cardsEarned.
            Require(sim.BuildRobot(RobotKind.Miner) && sim.State.firstMinerBuilt && sim.State.wagonActionUsed && sim.State.TotalFuel == 16f
                && sim.State.robots[1].experience == 0 && sim.State.robots[1].boarded
                && sim.State.cards.Count == cardsBeforeFreeMiner + config.tutorialMinerCarrots
                && sim.State.cardsEarned == earnedBeforeFreeMiner,
                "Free first miner fuel/XP/boarding or physical carrot grant incorrect");
            string afterFreeMiner = sim.CaptureCheckpoint();
            Require(sim.BeginPreparation() && !sim.BuildRobot(RobotKind.Miner) && sim.CaptureCheckpoint() == afterFreeMiner,
                "Repeating preparation or the free miner purchase duplicated kit carrots");
            // Rolling back to before the miner and building again must give the same checkpoint,
            // so the carrot grant is tied to the transaction and not to how many times it is
            // attempted.
            Require(sim.RestoreCheckpoint(beforeFreeMiner) && sim.BuildRobot(RobotKind.Miner)
                && sim.CaptureCheckpoint() == afterFreeMiner, "Retry before free miner changed the once-only carrot transaction");
            Require(sim.RestoreCheckpoint(afterFreeMiner) && sim.BeginPreparation() && sim.CaptureCheckpoint() == afterFreeMiner,
                "Loading after free miner duplicated its carrots");
            Require(!sim.BuildRobot(RobotKind.Worker) && !sim.RepairPassengerCar(), "Wagon performed second action in first preparation");
            Require(sim.CompleteTravel() && sim.State.TotalFuel == 16f && !sim.State.preparing && !sim.State.wagonActionUsed
                && !sim.State.travelPaid && sim.State.firstMinerBuilt && sim.State.tutorialPackGranted && config.enemySpawnTicks == 19 && config.maxEnemies == 4,
                "Next stop charged paid travel again, lost flags, or leaked first map threat overrides");
            Require(sim.State.robots[0].activePreset == 1 && sim.State.robots[0].upgrades.Count == 1 && sim.State.robots[0].presets[1].nodes[7].desiredReward,
                "Prepared program/equipment lost on next stop");
            // 20 - 10 travel leaves 10; the hauler then costs robotCost 8, leaving 2.
            sim.State.heat = 20; sim.State.bonusFuel = 0; ReadyForPreparation(sim);
            Require(sim.BeginPreparation() && sim.State.TotalFuel == 10f, "Second preparation travel payment incorrect");
            sim.State.constructionOffers = new System.Collections.Generic.List<RobotKind> { RobotKind.Worker, RobotKind.Miner, RobotKind.Hauler };
            // A new hauler is placed on the rear hitch for the current offset. After
            // CompleteTravel it sits at the offset-0 hitch and fuel stays 2.
            Require(sim.BuildRobot(RobotKind.Hauler) && sim.State.TotalFuel == 2f
                && sim.State.robots.Count == 3 && sim.State.robots[2].boarded && sim.State.robots[2].position == TrainLayout.RearHitch(config, sim.State.trainOffset)
                && sim.State.robots[2].experience == 0, "Paid hauler construction did not respect price/hitch/fresh state");
            Require(sim.CompleteTravel() && sim.State.TotalFuel == 2f
                && sim.State.robots[2].position == TrainLayout.RearHitch(config, 0), "Paid preparation heat was reserved or charged twice");
            sim.State.heat = 20; sim.State.bonusFuel = 0; sim.State.hull = 40; ReadyForPreparation(sim);
            Require(sim.BeginPreparation(), "Third preparation failed");
            // ResolveJourneyEvent(false) answers the passenger wagon offer that this stop is
            // expected to raise.
            Require(sim.State.journeyEventPending && sim.ResolveJourneyEvent(false), "Third tutorial stop did not offer the passenger wagon");
            sim.State.constructionOffers = new System.Collections.Generic.List<RobotKind> { RobotKind.Worker, RobotKind.Miner, RobotKind.Hauler };
            Require(sim.CanBuildRobot(RobotKind.Worker, out _) && !sim.CanBuildRobot(RobotKind.Hauler, out _),
                "Platform reservation or single physical hitch is incorrect");
            // Repair 40 + repairAmount 50 = 90 costs repairCost 4 (10 → 6). A second repair is
            // refused because the stop's one wagon action is used.
            Require(sim.RepairPassengerCar() && sim.State.hull == 90 && sim.State.TotalFuel == 6f && !sim.RepairPassengerCar(),
                "Repair price/partial amount/shared action limit incorrect");
            Require(sim.CompleteTravel() && sim.State.hull == 90 && sim.State.TotalFuel == 6f,
                "Repair/paid fuel did not persist");
            var lowFuelConfig = Copy(config, owned); lowFuelConfig.initialHeat = 10;
            var lowFuelTrain = MechanicalSimulation(lowFuelConfig); ReadyForPreparation(lowFuelTrain);
            // initialHeat 10 is used up by travel, leaving 0, yet the free miner must still build
            // and travel continue.
            lowFuelTrain.BeginPreparation(); Require(lowFuelTrain.State.TotalFuel == 0 && lowFuelTrain.BuildRobot(RobotKind.Miner) && lowFuelTrain.CompleteTravel(),
                "Free mandatory miner cannot be built at zero remaining heat");
            // 13 - 10 travel leaves 3, below both a worker (8) and a repair (4). The refused
            // attempts must leave fuel at 3 and the wagon action unused.
            lowFuelTrain.State.heat = 13; lowFuelTrain.State.hull = 30; ReadyForPreparation(lowFuelTrain); lowFuelTrain.BeginPreparation();
            Require(!lowFuelTrain.CanBuildRobot(RobotKind.Worker, out _) && !lowFuelTrain.CanRepairPassengerCar(out _)
                && !lowFuelTrain.BuildRobot(RobotKind.Worker) && !lowFuelTrain.RepairPassengerCar()
                && lowFuelTrain.State.TotalFuel == 3 && !lowFuelTrain.State.wagonActionUsed, "Unaffordable action mutated fuel/usage");
        }
    }
}
