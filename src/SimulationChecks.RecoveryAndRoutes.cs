/*
 * Scene-free checks that drive RailSimulation through crew loss and recovery, salvage and
 * rebuilding, checkpoint round-trips, procedurally generated roguelike routes and untrained route
 * sampling. Each check builds a config from the shared source, forces simulation state directly
 * where needed, and passes each condition with a failure message to Require. Generated maps and
 * copied configs are added to the caller's owned list. CheckUnbiasedRouting keeps its own list and
 * destroys everything in it when it finishes. Checkpoints are strings, so equal strings stand for
 * identical simulation state and determinism.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EmberRail {
    /// <summary>Pure simulation contract checks that do not need a scene.</summary>
    public static partial class SimulationChecks {
        #region robots and recovery
        /// <summary>
        /// Asserts on crew loss and the single-use emergency kit. With false, RecoveryConfig starts
        /// with a worker at index 0 plus a miner on a wood-only stop; with true, losing the
        /// selected robot leaves no robots. The kit is used, saved, restored and replayed, then
        /// spent before a second loss. The later sections cover an empty squad, missing cards,
        /// coal-only stops, the next stop's map during preparation, and a funded trip with no
        /// survivors.
        /// </summary>
        private static void CheckRecovery(GameConfig source, List<Object> owned) {
            var sim = new RailSimulation(RecoveryConfig(source, owned, false));
            int workerId = sim.State.robots[0].id, cards = sim.State.cards.Count;
            // The worker owns a card and carries 3 cargo, so its loss must return the card to
            // owner -1 and must not credit that cargo as fuel.
            sim.State.cards[0].ownerRobotId = workerId;
            sim.State.robots[0].cargo = 3;
            Require(sim.LoseRobot(workerId, "Тест потери") && sim.State.status == RunStatus.Playing && sim.State.robots.Count == 1 &&
                    sim.State.robot.kind == RobotKind.Miner && sim.State.robotsLost == 1 && sim.State.TotalFuel == 0f &&
                    sim.State.lostRobots[0].cargo == 0 && sim.State.cards[0].ownerRobotId == -1,
                "Partial loss ended the run, credited lost cargo, or stranded its cards/selection");
            // The surviving miner cannot use the wood on this stop, so the kit must still count as
            // available.
            Require(sim.CanUseRecoveryKit(out string missingProducer), "Wood-only stop incorrectly treats surviving miner as a compatible producer");
            // Snapshot before the kit is used; the replay at the end of this sequence must
            // reproduce the exact post-kit checkpoint string.
            var before = sim.CaptureCheckpoint();
            Require(sim.UseRecoveryKit() && sim.State.robot.kind == RobotKind.Worker && sim.State.robot.recoveryBuilt &&
                    sim.State.recoveryKitUsed && !sim.State.wagonActionUsed && !sim.State.firstMinerBuilt &&
                    sim.State.TotalFuel == 0f && sim.State.cards.Count == cards &&
                    sim.GetAvailableCards().Exists(c => c.kind == CardKind.Carrot),
                "Emergency worker charged heat/action, consumed miner kit, or duplicated an available carrot");
            int recoveredId = sim.State.robot.id;
            var used = sim.CaptureCheckpoint();
            // The miner plus the kit worker make 2 robots, and a second use must add neither a
            // robot nor a card.
            Require(!sim.UseRecoveryKit() && sim.State.cards.Count == cards && sim.State.robots.Count == 2,
                "Emergency kit duplicated crew or cards");
            Require(sim.RestoreCheckpoint(used) && sim.State.recoveryKitUsed && !sim.UseRecoveryKit(), "Save/load reset single-use insurance");
            Require(sim.RestoreCheckpoint(before) && sim.UseRecoveryKit() && sim.CaptureCheckpoint() == used,
                "Retry did not rewind/replay the entire kit transaction deterministically");
            // Once in preparation, the kit worker cannot be salvaged, and losing it with the kit
            // spent must end the run as Lost.
            PreparingFixture(sim);
            Require(!sim.CanSalvageRobot(recoveredId, out _) && !sim.SalvageRobot(recoveredId), "Free worker was converted into free heat");
            Require(sim.LoseRobot(recoveredId, "Повторная потеря") && !sim.EvaluateRecoveryState() && sim.State.status == RunStatus.Lost,
                "Spent insurance with an incompatible miner remained softlocked instead of losing clearly");
            // A fully empty squad must clear the selection: the robot view has id -1 and is lost,
            // and the selected index is -1. The state must also survive a checkpoint round-trip
            // before the kit is used.
            var empty = new RailSimulation(RecoveryConfig(source, owned, true));
            Require(empty.LoseRobot(empty.State.robot.id, "Последний автоматон") &&
                    empty.State.robots.Count == 0 && empty.State.robot.id == -1 && empty.State.robot.lost &&
                    empty.State.selectedRobotIndex == -1, "Empty squad left an unsafe selected robot");
            var emptyCheckpoint = empty.CaptureCheckpoint();
            Require(empty.RestoreCheckpoint(emptyCheckpoint) && empty.State.robot.id == -1 && empty.UseRecoveryKit(), "Empty squad could not save/restore/recover");
            // With every card removed, the kit must add exactly one carrot card, and a second use
            // must fail without adding another.
            var bare = new RailSimulation(RecoveryConfig(source, owned, true));
            bare.State.cards.Clear();
            bare.LoseRobot(bare.State.robot.id, "Без карт");
            Require(bare.UseRecoveryKit() && bare.State.cards.Count == 1 && bare.State.cards[0].kind == CardKind.Carrot && !bare.UseRecoveryKit() && bare.State.cards.Count == 1,
                "Insurance did not provide exactly one necessary control carrot");
            // Both stops are coal-only. After losing both robots the kit is refused with a message
            // naming the missing trees and is not marked used. The run stays Playing, so the train
            // can still depart.
            var coal = RecoveryConfig(source, owned, false);
            var coalMap = Map("Recovery: coal only", owned);
            coalMap.objects.Add(new(MapObjectKind.Coal, 14, 5));
            coal.maps = new[] { coalMap, coalMap };
            var coalSim = new RailSimulation(coal);
            coalSim.LoseRobot(coalSim.State.robots.Find(r => r.kind == RobotKind.Worker).id, "Работяга потерян");
            coalSim.LoseRobot(coalSim.State.robots.Find(r => r.kind == RobotKind.Miner).id, "Последний шахтёр потерян");
            var cardsBefore = coalSim.State.cards.Count;
            Require(!coalSim.CanUseRecoveryKit(out missingProducer) && missingProducer.Contains("нужны деревья") &&
                    !coalSim.UseRecoveryKit() && !coalSim.State.recoveryKitUsed && coalSim.State.cards.Count == cardsBefore &&
                    coalSim.State.robots.Count == 0 && coalSim.EvaluateRecoveryState() && coalSim.State.status == RunStatus.Playing &&
                    coalSim.Depart(), "Coal-only loss consumed incompatible insurance or refused departure before fuel settlement");
            // Caps stepping at 100 ticks so a journey that never becomes ready ends the loop
            // instead of hanging; the next Require then reports it.
            var coalGuard = 100;
            while (!coalSim.State.journeyReady && coalGuard-- > 0) coalSim.Step();
            // With no crew and no fuel, BeginPreparation is refused and the run goes into the fuel
            // emergency instead of being lost.
            Require(coalSim.State.journeyReady && !coalSim.BeginPreparation() && coalSim.State.fuelEmergency &&
                    coalSim.State.status == RunStatus.Playing, "Empty unfunded crew skipped the post-departure fuel emergency");

            // The current stop has wood but the next map is coal-only; once preparing, the kit and
            // recovery checks must look at the next map and refuse.
            var keepWood = RecoveryConfig(source, owned, false);
            keepWood.maps = new[] { keepWood.maps[0], coalMap };
            var nextStop = new RailSimulation(keepWood);
            nextStop.LoseRobot(nextStop.State.robots.Find(r => r.kind == RobotKind.Worker).id, "Работяга потерян");
            nextStop.LoseRobot(nextStop.State.robots.Find(r => r.kind == RobotKind.Miner).id, "Шахтёр потерян");
            PreparingFixture(nextStop);
            Require(!nextStop.CanUseRecoveryKit(out missingProducer) && !nextStop.UseRecoveryKit() &&
                    !nextStop.State.recoveryKitUsed && !nextStop.EvaluateRecoveryState(), "Preparation checked the previous stop's wood instead of the next coal-only map");

            // A single-map route restarted with seed 119, 10 heat, no robots and every tree dead.
            // It must still depart, prepare and complete travel to a Won status.
            var exhausted = new RailSimulation(RecoveryConfig(source, owned, true));
            exhausted.Config.maps = new[] { exhausted.Config.maps[0] };
            exhausted.Restart(119);
            exhausted.State.heat = 10;
            exhausted.LoseRobot(exhausted.State.robot.id, "Все остались позади");
            foreach (var tree in exhausted.State.trees) tree.alive = false;
            Require(exhausted.EvaluateRecoveryState() && exhausted.State.status == RunStatus.Playing && exhausted.Depart(),
                "Exhausted map/funded departure lost solely because no robots survived");
            var exhaustedGuard = 100;
            while (!exhausted.State.journeyReady && exhaustedGuard-- > 0) exhausted.Step();
            Require(exhausted.State.journeyReady && exhausted.BeginPreparation() && exhausted.EvaluateRecoveryState(),
                "Funded final trip could not complete without crew");
            exhausted.CompleteTravel();
            Require(exhausted.State.status == RunStatus.Won, "Zero-survivor funded final arrival was rejected");

            CheckSalvageRecovery(source, owned);
            CheckRecoveryCheckpoint(source, owned);
        }

        /// <summary>
        /// Builds a crew of crawler and cultivator and then loses the producing worker, leaving
        /// only support robots with zero heat and zero bonus fuel. The offers are forced before
        /// each build, and the wagon action flags are reset after each one, so both builds in one
        /// preparation are allowed.
        /// </summary>
        private static RailSimulation SupportCrew(GameConfig source, List<Object> owned) {
            var dismantle = new RailSimulation(RecoveryConfig(source, owned, true));
            dismantle.State.firstMinerBuilt = true;
            PreparingFixture(dismantle, 20);
            dismantle.State.constructionOffers = new() { RobotKind.Worker, RobotKind.Crawler, RobotKind.Cultivator };
            Require(dismantle.BuildRobot(RobotKind.Crawler), "Recovery fixture could not build crawler");
            dismantle.State.wagonActionUsed = false; dismantle.State.wagonActionsUsed = 0;
            dismantle.State.constructionOffers = new() { RobotKind.Worker, RobotKind.Crawler, RobotKind.Cultivator };
            Require(dismantle.BuildRobot(RobotKind.Cultivator), "Recovery fixture could not build cultivator");
            dismantle.State.wagonActionUsed = false; dismantle.State.wagonActionsUsed = 0;
            dismantle.State.heat = dismantle.State.bonusFuel = 0;
            dismantle.LoseRobot(dismantle.State.robots.Find(r => r.kind == RobotKind.Worker).id, "Добытчик потерян");
            return dismantle;
        }

        /// <summary>
        /// Salvage rules during preparation, checked in stages. The last worker cannot be scrapped
        /// without funds, scrap funds one replacement, and two support scraps together fund a
        /// worker. A low robot cap must not block the kit worker, and the first lesson must not
        /// lock a paid worker behind the free miner. Paying a fare with an unrecoverable empty crew
        /// loses the run, and the first lesson's only worker cannot be scrapped.
        /// </summary>
        private static void CheckSalvageRecovery(GameConfig source, List<Object> owned) {
            var config = RecoveryConfig(source, owned, true);
            config.maps = new[] { config.maps[0], config.maps[1], config.maps[1] };
            var sim = new RailSimulation(config);
            // Uses stop 1, whose map is repeated as the next stop, and marks the first miner as
            // already built.
            sim.State.stopIndex = 1;
            sim.State.firstMinerBuilt = true;
            PreparingFixture(sim);
            int workerId = sim.State.robot.id;
            Require(!sim.CanSalvageRobot(workerId, out _) && !sim.SalvageRobot(workerId) && sim.State.TotalFuel == 0,
                "Last worker could be scrapped without enough funds for replacement");
            // Worked numbers: with 4 heat, scrapping the worker brings TotalFuel to 8. A crawler,
            // the support model, must then be refused so that a producer replaces the producer.
            // Repair must also be refused so the 8 stays for the replacement worker, whose build
            // spends all 8 and takes a new, higher id.
            sim.State.heat = 4;
            Require(sim.SalvageRobot(workerId) && sim.State.TotalFuel == 8 && !sim.State.wagonActionUsed && !sim.State.recoveryKitUnlocked
                    && !sim.CanBuildRobot(RobotKind.Crawler, out _),
                "Scrap transaction spent the build action, unlocked insurance or allowed replacing the only producer with support");
            sim.State.hull = 50;
            Require(!sim.CanRepairPassengerCar(out _) && !sim.RepairPassengerCar() && sim.State.TotalFuel == 8 &&
                    sim.BuildRobot(RobotKind.Worker) && sim.State.TotalFuel == 0 && sim.State.robot.id > workerId,
                "Scrap/rebuild failed, reused an archived ID, unlocked free kit, or replaced last producer with support");

            var dualSalvage = SupportCrew(source, owned);
            dualSalvage.State.recoveryKitUsed = true;
            int crawlerId = dualSalvage.State.robots.Find(r => r.kind == RobotKind.Crawler).id;
            int cultivatorId = dualSalvage.State.robots.Find(r => r.kind == RobotKind.Cultivator).id;
            // Each support scrap adds 4 (0 to 4 to 8), and the 8 pays for one worker, leaving 0
            // without using the wagon action.
            Require(dualSalvage.SalvageRobot(crawlerId) && dualSalvage.State.TotalFuel == 4 &&
                    dualSalvage.SalvageRobot(cultivatorId) && dualSalvage.State.TotalFuel == 8 &&
                    !dualSalvage.State.wagonActionUsed && dualSalvage.BuildRobot(RobotKind.Worker) &&
                    dualSalvage.State.TotalFuel == 0,
                "Two support salvage actions could not finance one replacement in the same preparation");

            var legacyCap = SupportCrew(source, owned);
            // Cap of 2 with two support robots alive: the kit must still add its worker to make 3,
            // keeping the cultivator, and must not spend fuel or the action.
            legacyCap.Config.maxRobots = 2;
            int replaced = legacyCap.State.robots.Find(r => r.kind == RobotKind.Cultivator).id;
            Require(legacyCap.CanUseRecoveryKit(out _) && legacyCap.UseRecoveryKit() &&
                    legacyCap.State.robots.Count == 3 && legacyCap.State.robots.Exists(r => r.id == replaced) &&
                    legacyCap.State.TotalFuel == 0 && legacyCap.State.robotsLost == 1 && !legacyCap.State.wagonActionUsed,
                "Legacy crew cap forced a support sacrifice for the emergency worker");

            // Both the first worker and the kit worker are lost. In preparation the free miner is
            // refused first, a paid worker takes the wagon action, and then the miner is still
            // built for no fuel.
            var firstWorkerLesson = new RailSimulation(RecoveryConfig(source, owned, true));
            firstWorkerLesson.LoseRobot(firstWorkerLesson.State.robot.id, "Первый Работяга потерян");
            Require(firstWorkerLesson.UseRecoveryKit(), "Lesson emergency kit unavailable");
            firstWorkerLesson.LoseRobot(firstWorkerLesson.State.robot.id, "Аварийный Работяга потерян");
            PreparingFixture(firstWorkerLesson, 8);
            Require(!firstWorkerLesson.CanBuildRobot(RobotKind.Miner, out _) && firstWorkerLesson.BuildRobot(RobotKind.Worker) &&
                    firstWorkerLesson.State.wagonActionUsed && firstWorkerLesson.BuildRobot(RobotKind.Miner) &&
                    firstWorkerLesson.State.firstMinerBuilt && firstWorkerLesson.State.TotalFuel == 0,
                "First lesson locked paid worker replacement behind the incompatible free miner or charged the miner kit");

            // Kit spent and crew gone with 10 heat and the journey ready: BeginPreparation must
            // fail, the fare is taken (TotalFuel 0) and the run is Lost rather than waiting.
            var paidDead = new RailSimulation(RecoveryConfig(source, owned, true));
            paidDead.LoseRobot(paidDead.State.robot.id, "Первая потеря");
            paidDead.UseRecoveryKit();
            paidDead.LoseRobot(paidDead.State.robot.id, "Вторая потеря");
            paidDead.State.heat = 10;
            paidDead.State.journeyReady = true;
            Require(!paidDead.BeginPreparation() && paidDead.State.TotalFuel == 0 && paidDead.State.status == RunStatus.Lost,
                "Paying the trip left an unrecoverable empty crew waiting in preparation instead of a clear defeat");

            // Coal on the next map makes the first miner compatible. The first lesson must still
            // refuse to scrap its only worker, both before and after the pack upgrade is
            // installed, with the rejection text naming the first lesson. The checkpoint must stay
            // unchanged, which proves the refusal has no side effects.
            var firstPack = RecoveryConfig(source, owned, true);
            firstPack.maps[1].objects.Add(new(MapObjectKind.Coal, 15, 5));
            var firstLesson = new RailSimulation(firstPack);
            PreparingFixture(firstLesson, 20);
            Require(firstLesson.BuildRobot(RobotKind.Miner) && firstLesson.State.wagonActionUsed,
                "Mandatory-worker fixture could not create first miner");
            int packWorker = firstLesson.State.robots.Find(r => r.kind == RobotKind.Worker).id;
            var beforeRejection = firstLesson.CaptureCheckpoint();
            Require(!firstLesson.CanSalvageRobot(packWorker, out string packRejection) && packRejection.Contains("первого урока") &&
                    !firstLesson.SalvageRobot(packWorker) && firstLesson.CaptureCheckpoint() == beforeRejection,
                "First preparation scrapped its only worker before fitting the mandatory pack, or rejection changed state");
            Require(firstLesson.PlayCard(Give(firstLesson, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack)),
                "Mandatory-worker fixture could not install pack");
            var packed = firstLesson.CaptureCheckpoint();
            Require(!firstLesson.CanSalvageRobot(packWorker, out packRejection) && packRejection.Contains("первого урока") &&
                    !firstLesson.SalvageRobot(packWorker) && firstLesson.CaptureCheckpoint() == packed &&
                    firstLesson.State.firstMinerBuilt && firstLesson.State.wagonActionUsed && firstLesson.State.robots.Count == 2,
                "Compatible miner allowed scrapping the first lesson's only packed worker after the wagon action was spent");
        }

        /// <summary>
        /// Round-trips a checkpoint after building four specialists (6 robots with the default two)
        /// and setting roller heading and return flag, the selected preset 3, a growing plant and a
        /// tree yield. Restoring must reproduce the same string.
        /// </summary>
        private static void CheckRecoveryCheckpoint(GameConfig source, List<Object> owned) {
            var config = RecoveryConfig(source, owned, false);
            config.maxRobots = 6;
            var sim = new RailSimulation(config);
            PreparingFixture(sim, 60);
            foreach (var kind in new[] { RobotKind.Hauler, RobotKind.Crawler, RobotKind.Cultivator, RobotKind.Roller }) {
                sim.State.wagonActionUsed = false; sim.State.wagonActionsUsed = 0;
                Require(sim.BuildRobot(kind), "Could not build specialist " + kind);
            }
            var roller = sim.State.robots.Find(r => r.kind == RobotKind.Roller);
            roller.rollerDirection = Vector2Int.up;
            roller.rollerReturning = true;
            sim.SelectRobot(sim.State.robots.IndexOf(roller));
            sim.SelectPreset(3);
            sim.State.plants.Add(new() { id = 1, position = new(3, 3), kind = PlantKind.Carrot, plantedTick = 0,
                readyTick = 20, amount = 2 });
            sim.State.trees[0].yieldAmount = 2;
            var checkpoint = sim.CaptureCheckpoint();
            Require(sim.RestoreCheckpoint(checkpoint) && sim.State.robots.Count == 6 && sim.State.robot.kind == RobotKind.Roller &&
                    sim.State.robot.presets.Count == 4 && sim.State.robot.activePreset == 3 && sim.State.robot.rollerReturning &&
                    sim.State.robot.rollerDirection == Vector2Int.up && sim.State.plants.Count == 1 && sim.State.plants[0].amount == 2 &&
                    sim.State.trees[0].yieldAmount == 2 && sim.CaptureCheckpoint() == checkpoint,
                "Specialist/plant checkpoint lost authored networks, four presets, headings, yield or growth");
            // Rewrites the version field of the saved JSON to 1; restore must refuse it and leave
            // the current state exactly as the checkpoint describes.
            var old = checkpoint.Replace("\"version\":3", "\"version\":1");
            Require(!sim.RestoreCheckpoint(old) && sim.CaptureCheckpoint() == checkpoint, "Old checkpoint version was silently loaded or rejection mutated current state");
        }
        #endregion

        #region procedural roguelike routes
        /// <summary>
        /// Generates three seeds times ten stops. Each map must be reproducible, have no
        /// overlapping objects, stay inside its bounds, keep off the rail row and the train
        /// corridor, and hold every required category. Later stops must be no easier than the stop
        /// six earlier. A seeded run then plays all ten stops, checking offers, fares, passenger
        /// events and checkpoints along the way. The end covers the kit, a forced Worker offer, and
        /// the tutorial's scripted offers.
        /// </summary>
        private static void CheckRoguelikeRoutes(GameConfig source, List<Object> owned) {
            var baseConfig = Copy(source, owned);
            baseConfig.runMode = RunMode.Roguelike;
            baseConfig.tutorialMode = false;
            baseConfig.rogueStopCount = 10;
            baseConfig.passengerCars = 1;
            baseConfig.initialHeat = 2;
            baseConfig.robotTravelHeatCost = 1;
            baseConfig.travelHeatCost = baseConfig.departureHeat = 10;
            baseConfig.carrotCount = 3;
            var patterns = new HashSet<int>();
            foreach (var seed in new[] { 1, 119, 71239 }) for (int i = 0; i < baseConfig.rogueStopCount; i++) {
                    // Each map is generated twice with the same arguments and compared as JSON, so
                    // generation must be a pure function of config, seed and index.
                    var map = RogueMapGenerator.Generate(baseConfig, seed, i, 2); owned.Add(map);
                    var repeat = RogueMapGenerator.Generate(baseConfig, seed, i, 2); owned.Add(repeat);
                    Require(JsonUtility.ToJson(map) == JsonUtility.ToJson(repeat), "Procedural map changed for the same seed/index");
                    patterns.Add(RogueMapGenerator.Pattern(seed, i));
                    var cells = new HashSet<Vector2Int>();
                    foreach (var placement in map.objects) {
                        // HashSet.Add returns false on a repeated cell, which catches two
                        // placements on one position.
                        Require(cells.Add(placement.position), "Procedural placements overlap");
                        Require(placement.position.x >= 0 && placement.position.x < map.width && placement.position.y >= 0 && placement.position.y < map.height,
                            "Procedural placement is out of bounds");
                        Require(placement.position.y != map.railY, "Procedural object blocks the train or rails");
                        // Keeps the area around the train clear. With trainStartX 4, any object in
                        // columns -1 to 16 must sit more than one row from railY.
                        Require(placement.position.x < map.trainStartX - 5 || placement.position.x > map.trainStartX + 12 ||
                                Math.Abs(placement.position.y - map.railY) > 1,
                            "Procedural map blocks the evacuation corridor or future wagon");
                    }
                    // Enemies may be absent only at stop 0, and only when the opening allows zero
                    // initial enemies; carrots, coal and nests are always required.
                    Require(map.objects.Exists(p => p.kind == MapObjectKind.Carrot) && map.objects.Exists(p => p.kind == MapObjectKind.Coal) &&
                            ((i == 0 && baseConfig.rogueOpeningInitialEnemies == 0) || map.objects.Exists(p => p.kind == MapObjectKind.Enemy)) &&
                            map.objects.Exists(p => p.kind == MapObjectKind.Nest), "Procedural map lost a required resource/threat category");
                    Require(RogueMapGenerator.AccessibleWood(map) >= 16, "Starting Worker lacks accessible wood behind procedural obstacles");
                    if (i == 0) {
                        Require(map.objects.FindAll(p => p.kind == MapObjectKind.Enemy).Count <= baseConfig.rogueOpeningInitialEnemies &&
                                map.maxEnemies <= baseConfig.rogueOpeningMaxEnemies && map.enemySpawnTicks >= baseConfig.rogueOpeningSpawnTicks,
                            "Opening pattern ignored the solo-Worker enemy limits");
                        Require(map.stopTicks >= baseConfig.rogueBaseStopTicks, "Opening applied the short-stop pattern time penalty");
                    }
                    if (i >= 6) {
                        // Compares with the stop six indices earlier for the same seed: less or
                        // equal stop time and spawn interval, at least as many max enemies, and at
                        // least as many tree plus coal deposits.
                        MapDefinition earlier = RogueMapGenerator.Generate(baseConfig, seed, i - 6, 2); owned.Add(earlier);
                        Require(map.stopTicks <= earlier.stopTicks && map.enemySpawnTicks <= earlier.enemySpawnTicks && map.maxEnemies >= earlier.maxEnemies,
                            "Later repeated pattern reduced enemy pressure or gave more time");
                        Require(map.objects.FindAll(p => p.kind == MapObjectKind.Tree || p.kind == MapObjectKind.Coal).Count >=
                                earlier.objects.FindAll(p => p.kind == MapObjectKind.Tree || p.kind == MapObjectKind.Coal).Count,
                            "Later pattern has fewer resource deposits");
                    }
                }
            // Across the 30 generated stops, exactly six distinct Pattern values must appear.
            Require(patterns.Count == 6, "Rogue route did not cover all six patterns");
            baseConfig.randomSeed = 119;
            var previewConfig = Copy(baseConfig, owned);
            // preview and previewOnly start from the same seed. Generating unrelated seed-653 maps
            // between preview's steps must leave both checkpoints identical after 7 steps.
            var preview = new RailSimulation(baseConfig);
            Require(preview.State.robots.Count == 1 && preview.State.robot.kind == RobotKind.Worker && preview.State.recoveryKitUnlocked &&
                    !preview.State.recoveryKitUsed, "Rogue start must contain one Worker and the one-use emergency kit");
            Require(preview.State.cards.Count == 3 && preview.State.runSeed == 119 && preview.IsRoguelike, "Rogue seed/mode/starting cards lost");
            var previewOnly = new RailSimulation(previewConfig);
            for (int i = 0; i < 7; i++) {
                MapDefinition consumed = RogueMapGenerator.Generate(baseConfig, 653, i, 2); owned.Add(consumed);
                preview.Step(); previewOnly.Step();
            }
            Require(preview.CaptureCheckpoint() == previewOnly.CaptureCheckpoint(),
                "Map generation consumed a robot decision RNG or changed live simulation");
            preview.Restart(119);
            // Plays the ten stops. Each stop is funded with 20 heat and 100 bonus fuel, boards
            // every robot and marks the journey ready, so preparation can always pay the fare.
            for (int stop = 0; stop < 10; stop++) {
                Require(preview.State.stopIndex == stop && preview.State.status == RunStatus.Playing, "Procedural route skipped a stop or finished early");
                foreach (var tree in preview.State.trees) Require(!TrainLayout.IsTrain(preview.Config, tree.position, 0), "Next generated stop overlaps an attached passenger wagon");
                foreach (var rock in preview.State.rocks) Require(!TrainLayout.IsTrain(preview.Config, rock, 0), "Generated rock overlaps the longer train");
                preview.State.heat = 20; preview.State.bonusFuel = 100;
                foreach (var robot in preview.State.robots) robot.boarded = true;
                preview.State.journeyReady = true;
                Require(preview.BeginPreparation(), "Rogue preparation failed with funded fare");
                Require(preview.ConstructionOffers.Count == 3 && new HashSet<RobotKind>(preview.ConstructionOffers).Count == 3,
                    "Workshop requires exactly three distinct offers");
                Require(!preview.State.firstMinerBuilt && !preview.State.tutorialPackGranted, "Rogue route injected scripted tutorial rewards");
                float paidFuel = preview.State.TotalFuel; var offers = preview.CaptureCheckpoint();
                var optionsBeforeReopen = new List<RobotKind>(preview.ConstructionOffers);
                bool eventBeforeReopen = preview.State.journeyEventPending;
                // A second BeginPreparation in the same stop must keep the paid fuel and the same
                // three offers.
                Require(preview.BeginPreparation() && preview.State.TotalFuel == paidFuel && preview.ConstructionOffers.TrueForAll(optionsBeforeReopen.Contains),
                    "Reopening preparation rerolled offers or charged fare twice");
                Require(preview.RestoreCheckpoint(offers) && preview.State.TotalFuel == paidFuel &&
                        preview.State.journeyEventPending == eventBeforeReopen &&
                        preview.ConstructionOffers.TrueForAll(optionsBeforeReopen.Contains),
                    "Checkpoint lost offers, event state or paid fuel");
                Require(preview.Config.maps.Length <= 10 && preview.Config.maps.Length > stop, "Procedural preview has invalid route length");
                if (stop == 0) {
                    // Forces a Worker into the stop-0 offers so a second Worker can be built.
                    preview.State.constructionOffers = new() { RobotKind.Worker, RobotKind.Miner, RobotKind.Roller };
                    int robotsBeforeExpansion = preview.State.robots.Count;
                    Require(preview.BuildRobot(RobotKind.Worker) && preview.State.robots.Count == robotsBeforeExpansion + 1,
                        "Rogue workshop rejected another Worker");
                }
                // When the passenger event is pending, accepting it adds a second car, raises
                // TravelCost by extraPassengerTravelHeatCost and gives 2 wagon actions, without
                // re-charging the fare already paid.
                if (eventBeforeReopen) {
                    float crewedFare = preview.TravelCost;
                    Require(preview.ResolveJourneyEvent(true) && preview.State.passengerCars == 2 && preview.Config.passengerCars == 2 &&
                            preview.TravelCost == crewedFare + preview.Config.extraPassengerTravelHeatCost &&
                            preview.WagonActionsRemaining == 2, "Passenger event did not add its wagon/upkeep/second action");
                    Require(!preview.ResolveJourneyEvent(true), "Passenger event could be claimed twice");
                    Require(preview.State.TotalFuel == paidFuel, "New passenger wagon retroactively changed an already paid fare");
                    string eventCheckpoint = preview.CaptureCheckpoint();
                    Require(preview.RestoreCheckpoint(eventCheckpoint) && preview.State.passengerCars == 2 &&
                            !preview.State.journeyEventPending && preview.State.journeyEventResolved,
                        "Passenger event transaction did not survive checkpoint restore");
                }
                // CompleteTravel returns true while stops remain; after stop index 9, the tenth
                // stop, it returns false and the run is Won.
                bool continues = preview.CompleteTravel();
                if (stop < 9) Require(continues && preview.State.status == RunStatus.Playing, "Rogue route failed to generate/load next stop");
                else Require(!continues && preview.State.status == RunStatus.Won && preview.State.stopIndex == 9,
                    "Ten-stop rogue route did not finish exactly after stop ten");
            }
            var emergency = new RailSimulation(Copy(baseConfig, owned));
            emergency.LoseRobot(emergency.State.robot.id, "Rogue recovery fixture");
            Require(emergency.UseRecoveryKit() && emergency.State.robots.Count == 1 && emergency.State.robot.kind == RobotKind.Worker && emergency.State.recoveryKitUsed,
                "Rogue emergency kit failed to restore a lost Worker");
            Require(!emergency.UseRecoveryKit(), "Rogue emergency kit duplicated its Worker");
            // Preparation starts with offers that lack a Worker. With the kit spent, losing the
            // last producer must put a buildable Worker among the three offers.
            var trappedPurchase = new RailSimulation(Copy(baseConfig, owned));
            trappedPurchase.State.heat = 20; trappedPurchase.State.bonusFuel = 100; trappedPurchase.State.journeyReady = true;
            trappedPurchase.State.robot.boarded = true;
            Require(trappedPurchase.BeginPreparation(), "Recovery offer fixture could not prepare");
            trappedPurchase.State.constructionOffers = new() { RobotKind.Crawler, RobotKind.Cultivator, RobotKind.Miner };
            trappedPurchase.State.recoveryKitUsed = true;
            trappedPurchase.LoseRobot(trappedPurchase.State.robot.id, "Last producer lost after offers appeared");
            Require(trappedPurchase.ConstructionOffers.Contains(RobotKind.Worker) && trappedPurchase.ConstructionOffers.Count == 3 &&
                    trappedPurchase.CanBuildRobot(RobotKind.Worker, out _) && trappedPurchase.BuildRobot(RobotKind.Worker),
                "Three random offers locked out the replacement producer after the recovery kit was spent");
            // Tutorial mode on two copies of the first source map: the first workshop offers only
            // the Miner, and the second offers three that survive a checkpoint restore.
            var tutorialConfig = Copy(source, owned); tutorialConfig.runMode = RunMode.Tutorial; tutorialConfig.tutorialMode = true; tutorialConfig.initialHeat = 100;
            tutorialConfig.maps = new[] { source.maps[0], source.maps[0] };
            var lesson = new RailSimulation(tutorialConfig);
            lesson.State.journeyReady = true;
            lesson.State.robot.boarded = true;
            Require(lesson.BeginPreparation() && lesson.ConstructionOffers.Count == 1 && lesson.ConstructionOffers[0] == RobotKind.Miner,
                "First tutorial workshop lost its scripted Miner offer");
            Require(lesson.BuildRobot(RobotKind.Miner) && lesson.CompleteTravel(), "Tutorial offer fixture could not reach second lesson");
            lesson.State.heat = 20; lesson.State.bonusFuel = 100; lesson.State.journeyReady = true; foreach (var robot in lesson.State.robots) robot.boarded = true;
            Require(lesson.BeginPreparation() && lesson.ConstructionOffers.Count == 3, "Later tutorial workshop must offer three stable models");
            string lessonOffers = lesson.CaptureCheckpoint(); var lessonOptions = new List<RobotKind>(lesson.ConstructionOffers);
            Require(lesson.RestoreCheckpoint(lessonOffers) && lesson.ConstructionOffers.TrueForAll(lessonOptions.Contains), "Tutorial offers rerolled after resume");
            preview.ReleaseGeneratedMaps(); previewOnly.ReleaseGeneratedMaps(); emergency.ReleaseGeneratedMaps();
            trappedPurchase.ReleaseGeneratedMaps();
        }
        #endregion
        
        #region unbiased sparse routing
        /// <summary>
        /// Checks the untrained route planner. For roles 0 to 5, 384 seeded pairs are compared,
        /// differing only in the world flag passed to RoutingFixture, and their first planned paths
        /// must match. The first branch counts must then cover every branch out of node 0 roughly
        /// evenly. It also checks that optional pickups are not prerequisites, that the final
        /// reward is not pushed back onto early branches, and that a successful work action without
        /// a carrot does not train the brain.
        /// </summary>
        private static void CheckUnbiasedRouting(GameConfig template) {
            var owned = new List<Object>();
            try {
                var config = Copy(template, owned);
                var equal = Map("Независимость сети от мира", owned);
                equal.width = 20; equal.height = 9; equal.trainStartX = 4; equal.railY = 7;
                config.maps = new[] { equal }; config.tutorialMode = false; config.includeHauler = true;
                config.haulerNodeTicks = 1; config.carrotCount = 3; config.maxEnemies = 0;
                config.enemyMoveTicks = config.enemyAttackTicks = 10000; config.backpackCapacity = 3;
                config.attackDamage = 1; config.initialHull = 100;
                // Every later decision changes world RNG. The first Mark learning
                // decision is still the same untrained distribution at every node.
                for (int role = 0; role < 6; role++) {
                    var counts = new Dictionary<int, int>();
                    // Fixed seed, so the same 384 sample seeds are drawn on every run.
                    var rng = new System.Random(731119);
                    for (int sample = 1; sample <= 384; sample++) {
                        int seed = rng.Next(1, int.MaxValue);
                        var a = RoutingFixture(config, role, seed, false); var b = RoutingFixture(config, role, seed, true);
                        a.Step(); b.Step();
                        var planA = a.State.robot.brain.plannedPath;
                        Require(planA.Count > 0 && Same(planA, b.State.robot.brain.plannedPath),
                            "World availability changed untrained route: role=" + role + " seed=" + seed);
                        int first = planA[0];
                        counts[first] = counts.ContainsKey(first) ? counts[first] + 1 : 1;
                    }
                    // Every branch out of node 0 must appear. Worked tolerance: with 3 branches
                    // each expects 128, and a count must be within 46.08 (384 times 0.12), so
                    // between 81.92 and 174.08.
                    int expectedBranches = RailSimulation.PreviewBrain((RobotKind)role).nodes[0].next.Length;
                    Require(counts.Count == expectedBranches, "Untrained role excluded one of its immediate branches: " + role);
                    foreach (var count in counts.Values)
                        Require(Mathf.Abs(count - 384f / expectedBranches) < 384f * 0.12f,
                            "Equal immediate branches have a strong sampling bias: role=" + role + " count=" + count);
                }
                // Optional pickup branches are alternatives, not a prerequisite.
                CheckUnavailableReward(config, 0, 8); CheckUnavailableReward(config, 0, 7);
                CheckUnavailableReward(config, 1, 6); CheckUnavailableReward(config, 1, 7); CheckUnavailableReward(config, 1, 5);
                CheckUnavailableReward(config, 2, 8);
                // Planning across many ticks must carry only the final reward back.
                int rewardStart = 0, cargoPenaltyStart = 0;
                // 96 seeds with a carrot at 7: both starting branches 3 and 2 must each be chosen
                // more than 10 times.
                for (int seed = 1; seed <= 96; seed++) {
                    var sim = RoutingFixture(config, 0, seed * 7919, false); sim.SetCarrot(7, true); sim.Step();
                    if (sim.State.robot.brain.plannedPath[0] == 3) rewardStart++;
                    if (sim.State.robot.brain.plannedPath[0] == 2) cargoPenaltyStart++;
                } Require(rewardStart > 10 && cargoPenaltyStart > 10, "Final reward propagated backwards or empty first branch was hidden");
                bool trained = false;
                // Searches up to 64 seeds for a plan ending in Work next to an added tree. It
                // steps the remaining path and requires one felled tree and one cargo, with the
                // brain's memories still empty.
                for (int seed = 1; seed <= 64 && !trained; seed++) {
                    var sim = RoutingFixture(config, 0, seed, false); sim.State.trees.Add(new() { id = 100, position = new(4, 3) });
                    sim.Step(); var brain = sim.State.robot.brain;
                    if (brain.nodes[brain.plannedPath[brain.plannedPath.Count - 1]].command == CommandKind.Work) {
                        Step(sim, brain.plannedPath.Count - 1);
                        Require(sim.State.felledTrees == 1 && sim.State.robot.cargo == 1, "Untrained successful-work fixture did not harvest");
                        Require(brain.cycles == 1 && brain.rememberedPath.Count == 0 && brain.edgeMemory.Count == 0,
                            "Successful work without a carrot trained the automaton");
                        trained = true;
                    }
                } Require(trained, "No work action sampled for untrained learning check");
            } finally {
                // Destroy is deferred and only used in play mode; in edit mode DestroyImmediate
                // removes the objects at once.
                foreach (var item in owned)
                    if (Application.isPlaying) UnityEngine.Object.Destroy(item);
                    else UnityEngine.Object.DestroyImmediate(item);
            }
        }
        
        #endregion
    }
}
