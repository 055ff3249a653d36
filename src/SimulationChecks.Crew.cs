/*
 * Drives RailSimulation instances through scripted fixtures and fails through Require whenever a
 * rule on crew capacity, construction offers, tutorial events or opening compatibility breaks.
 * RunCrewCapacityOffers runs the crew, offer-refresh and tutorial-wagon checks in that order.
 * Every Unity object the helpers create is collected in one owned list and destroyed at the end.
 * CheckOpeningCompatibility takes the same source and owned list but is not among the three checks
 * that entry runs. Fixtures edit State fields directly, such as zeroing wagonActionsUsed so
 * another action is allowed, and compare CaptureCheckpoint strings to prove that a rejected or
 * repeated action changed nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    // Automated checks for run lifecycle, crew offers and fuel capacity.
    public static partial class SimulationChecks
    {
        /// <summary>
        /// Verifies two things: route-signature compatibility accepts only the expected pair of
        /// strings, and a checkpoint from a run under one opening configuration restores exactly
        /// into a simulation built with another.
        /// </summary>
        private static void CheckOpeningCompatibility(
            GameConfig source,
            List<Object> owned)
        {
            // The first pair must be judged compatible, so a run saved under the first signature
            // stays valid under the second.
            Require(PrototypeController.CompatibleRouteSignature(
                "Rogue090:10:32:17:240:150:5:18:2:5:1:1:28:9:3:30:2:1",
                "Rogue090:10:32:17:240:150:5:18:2:5:1:1:28:9:3:40:1:0"),
                "Known opening revision discards ongoing runs");
            // Each of these pairs must be rejected, including a plain non-signature string, so
            // that compatibility is not granted to every input.
            Require(!PrototypeController.CompatibleRouteSignature(
                "Rogue090:10:32:17:240:150:5:18:2:5:1:1:28:9:3:30:2:1",
                "Rogue090:10:34:17:240:150:5:18:2:5:1:1:28:9:3:40:1:0") &&
                !PrototypeController.CompatibleRouteSignature(
                    "Rogue090:10:32:17:240:150:5:18:2:5:1:1:28:9:3:30:2:1",
                    "Rogue090:10:32:17:240:150:5:18:2:5:1:1:28:9:3:99:1:0") &&
                !PrototypeController.CompatibleRouteSignature("arbitrary-map",
                    "Rogue090:10:32:17:240:150:5:18:2:5:1:1:28:9:3:40:1:0"),
                "Opening compatibility accepted unrelated map changes");

            // Two independent copies are needed because the two simulations must differ only in
            // their three opening fields; copies are registered in owned so the caller destroys
            // them.
            GameConfig knownConfig = Copy(source, owned);
            GameConfig editedConfig = Copy(source, owned);
            // The chained assignment gives both configs the same mode and tutorial flag, so only
            // the opening settings differ between them.
            knownConfig.runMode = editedConfig.runMode = RunMode.Roguelike;
            knownConfig.tutorialMode = editedConfig.tutorialMode = false;
            knownConfig.rogueOpeningSpawnTicks = 30;
            knownConfig.rogueOpeningMaxEnemies = 2;
            knownConfig.rogueOpeningInitialEnemies = 1;
            editedConfig.rogueOpeningSpawnTicks = 40;
            editedConfig.rogueOpeningMaxEnemies = 1;
            editedConfig.rogueOpeningInitialEnemies = 0;
            // The simulations are created outside the try, so the finally block can always release
            // both.
            RailSimulation continuedRun = new RailSimulation(knownConfig);
            RailSimulation newRun = new RailSimulation(editedConfig);
            try
            {
                // With zero initial enemies, a cap of one and spawn ticks of 40, a fresh run must
                // start empty and keep at least that spawn interval in its live Config.
                Require(newRun.State.enemies.Count == 0 &&
                    newRun.Config.maxEnemies == 1 &&
                    newRun.Config.enemySpawnTicks >= 40,
                    "New rogue opening was not eased");
                // One step advances the old run so its checkpoint carries a live clock; restoring
                // it into the new simulation must round-trip to an identical string rather than
                // reapplying the new opening.
                continuedRun.Step();
                string continuedCheckpoint = continuedRun.CaptureCheckpoint();
                Require(newRun.RestoreCheckpoint(continuedCheckpoint) &&
                    newRun.CaptureCheckpoint() == continuedCheckpoint,
                    "Continuing an old run silently replaced its enemies, cards or spawn clock");
            }
            finally
            {
                // Both runs release their generated maps even when a Require throws.
                continuedRun.ReleaseGeneratedMaps();
                newRun.ReleaseGeneratedMaps();
            }
        }

        /// <summary>
        /// Entry point: each sub-check throws on failure, so the returned message is reached only
        /// when all three pass.
        /// </summary>
        public static string RunCrewCapacityOffers(GameConfig source)
        {
            List<Object> owned = new List<Object>();
            try
            {
                CheckPhysicalCrew(source, owned);
                CheckOfferRefresh(source, owned);
                CheckTutorialPassengerEvent(source, owned);
                return "EMBER_RAIL_CREW_OFFERS_OK physical platform/hitch/roof " +
                    "reservations; no new shared seats; recovery capacity; " +
                    "crawler roof boarding; deterministic " +
                    "changing offers per action/leg; tutorial wagon event";
            }
            finally
            {
                // Every object added to owned by the fixture helpers is destroyed here, even after
                // a failure. Unity's Destroy is deferred and meant for play mode, so edit-mode
                // runs use DestroyImmediate.
                foreach (Object item in owned)
                {
                    if (Application.isPlaying) Object.Destroy(item);
                    else Object.DestroyImmediate(item);
                }
            }
        }

        /// <summary>
        /// Checks berth reservations: platform slots, the single hitch, roof cells for Crawlers, a
        /// reserved return berth for a robot working off the train, Crawler routing over occupied
        /// roofs, and recovery-kit replacement of a support robot.
        /// </summary>
        private static void CheckPhysicalCrew(GameConfig source, List<Object> owned)
        {
            // MapPreview mode is set on top of the recovery config for this first fixture only;
            // later simulations here use the recovery config unchanged.
            GameConfig config = RecoveryConfig(source, owned, false);
            config.runMode = RunMode.MapPreview;
            RailSimulation simulation = new RailSimulation(config);
            PreparingFixture(simulation, 1000.0f);
            foreach (RobotKind kind in new[]
                { RobotKind.Cultivator, RobotKind.Roller, RobotKind.Hauler })
            {
                // Each build consumes a wagon action, so the counter is reset before every build
                // to isolate capacity as the only limit.
                simulation.State.wagonActionsUsed = 0;
                Require(simulation.BuildRobot(kind),
                    "Physical crew fixture failed to build " + kind);
            }
            simulation.State.wagonActionsUsed = 0;
            simulation.State.wagonActionUsed = false;
            // The snapshot taken while the platform is full lets the next check prove that a
            // refused Worker purchase left the state byte-for-byte identical.
            string full = simulation.CaptureCheckpoint();
            string rejected;
            Require(!simulation.CanBuildRobot(RobotKind.Worker, out rejected) &&
                rejected.Contains("4 / 4") && !simulation.BuildRobot(RobotKind.Worker) &&
                simulation.CaptureCheckpoint() == full,
                "Full platform purchase was not rejected atomically");
            // A second Hauler is refused with a hitch-specific reason that must contain that
            // fragment, separate from the full-platform reason.
            Require(!simulation.CanBuildRobot(RobotKind.Hauler, out rejected) &&
                rejected.Contains("сцепка"), "Occupied hitch accepted another Hauler");
            // The first robot is moved off the train temporarily; its berth must stay reserved, so
            // a Worker is still refused. It is then put back before the roof checks.
            RobotState berthed = simulation.State.robots[0];
            Vector2Int berth = berthed.position;
            berthed.boarded = false;
            berthed.position = new Vector2Int(1, 1);
            Require(!simulation.CanBuildRobot(RobotKind.Worker, out rejected),
                "A working robot lost its reserved return berth");
            berthed.position = berth;
            berthed.boarded = true;

            // Eight Crawlers must fit even though the platform reported full, so roof capacity is
            // counted apart from platform slots.
            for (int i = 0; i < 8; i++)
            {
                simulation.State.wagonActionsUsed = 0;
                Require(simulation.BuildRobot(RobotKind.Crawler),
                    "Free roof rejected Crawler " + i);
            }
            // Each Crawler must sit on a train cell that is not a platform cell, and the set's Add
            // returning false would reveal two sharing one roof.
            HashSet<Vector2Int> roofCells = new HashSet<Vector2Int>();
            foreach (RobotState state in simulation.State.robots)
            {
                if (state.kind != RobotKind.Crawler) continue;
                Require(TrainLayout.IsTrain(config, state.position, 0) &&
                    !TrainLayout.IsPlatform(config, state.position, 0) &&
                    roofCells.Add(state.position),
                    "Crawler construction shared a roof or used the platform");
            }
            simulation.State.wagonActionsUsed = 0;
            // After the eight Crawlers the robot list must hold 13 entries and one more Crawler
            // must be refused with a roof-specific reason.
            Require(simulation.State.robots.Count == 13 &&
                !simulation.CanBuildRobot(RobotKind.Crawler, out rejected) &&
                rejected.Contains("крышах"), "Physical roof limit incorrect");
            // A Worker returning with cargo just above the first robot's berth tests that a full
            // platform neither boards it nor takes its cargo.
            RobotState returning = new RobotState
            {
                id = 999, kind = RobotKind.Worker, position = berth + Vector2Int.up,
                evacuating = true, cargo = 1
            };
            simulation.State.robots.Add(returning);
            // Both flags are cleared so Step runs the normal travel-phase update instead of the
            // preparation phase.
            simulation.State.preparing = simulation.State.journeyReady = false;
            simulation.Step();
            Require(!returning.boarded && returning.cargo == 1,
                "An occupied platform accepted a new shared rider or credited its cargo");

            // A recalled Crawler must leave the platform lane and board a
            // roof berth on the train.
            RailSimulation recallSimulation = new RailSimulation(
                RecoveryConfig(source, owned, false));
            // Each fixture here gets a fresh recovery simulation so robots from the earlier
            // capacity checks do not fill its roofs.
            PreparingFixture(recallSimulation, 80.0f);
            Require(recallSimulation.BuildRobot(RobotKind.Crawler),
                "Crawler recall fixture could not build");
            RobotState crawler = recallSimulation.State.robots.Find(
                r => r.kind == RobotKind.Crawler);
            // The Crawler is placed three cells into the platform on the rail row and unboarded,
            // so the whistle must route it off the platform to a roof within ten steps.
            crawler.position = new Vector2Int(
                TrainLayout.PlatformStart(recallSimulation.Config, 0) + 3,
                TrainLayout.RailY(recallSimulation.Config));
            crawler.boarded = false;
            recallSimulation.State.preparing = recallSimulation.State.journeyReady = false;
            recallSimulation.State.travelPaid = false;
            recallSimulation.Whistle(recallSimulation.State.robots.IndexOf(crawler));
            for (int step = 0; step < 10 && !crawler.boarded; step++)
                recallSimulation.Step();
            Require(crawler.boarded &&
                TrainLayout.IsTrain(recallSimulation.Config, crawler.position, 0) &&
                !TrainLayout.IsPlatform(recallSimulation.Config, crawler.position, 0),
                "Crawler did not leave the platform for its roof berth");

            // Put allies on the passenger roof and the first two locomotive
            // roof cells; the returning Crawler must cross them without
            // claiming a seat and board the first free roof beyond them.
            PreparingFixture(recallSimulation, 160.0f);
            // With the first Crawler this makes seven; the six others are moved below, so the
            // returning one meets a full row of occupied roofs.
            for (int i = 0; i < 6; i++)
            {
                recallSimulation.State.wagonActionsUsed = 0;
                Require(recallSimulation.BuildRobot(RobotKind.Crawler),
                    "Crawler transit fixture could not fill roof neighbours");
            }
            int moved = 0;
            foreach (RobotState state in recallSimulation.State.robots)
            {
                if (state.kind != RobotKind.Crawler || state.id == crawler.id) continue;
                // Worked placement: moved 0..3 lands on passenger start +0..+3, and moved 4 and 5
                // land on locomotive start +0 and +1, leaving locomotive start +2 as the first
                // free roof.
                state.position = moved < 4
                    ? new Vector2Int(TrainLayout.PassengerStart(
                        recallSimulation.Config, 0) + moved, TrainLayout.RailY(
                        recallSimulation.Config))
                    : new Vector2Int(TrainLayout.LocomotiveStart(
                        recallSimulation.Config, 0) + moved - 4,
                        TrainLayout.RailY(recallSimulation.Config));
                moved++;
            }
            crawler.position = new Vector2Int(
                TrainLayout.PlatformStart(recallSimulation.Config, 0) + 3,
                TrainLayout.RailY(recallSimulation.Config));
            crawler.boarded = false;
            crawler.evacuating = true;
            recallSimulation.State.preparing = recallSimulation.State.journeyReady = false;
            recallSimulation.Step();
            // After one step the Crawler stands on the occupied locomotive start cell without
            // boarding, so passing over an ally does not claim its seat.
            Require(!crawler.boarded &&
                crawler.position.x == TrainLayout.LocomotiveStart(
                    recallSimulation.Config, 0),
                "Crawler could not cross an occupied roof without claiming its seat");
            // Two more steps carry it past the ally at +1 to the free cell at +2, where it must be
            // boarded.
            recallSimulation.Step();
            recallSimulation.Step();
            Require(crawler.boarded && crawler.position.x ==
                TrainLayout.LocomotiveStart(recallSimulation.Config, 0) + 2,
                "Crawler failed to reach the first free roof beyond allies");

            // The same crossing is repeated after departure; the target is measured from
            // trainOffset, because the train cells shift as the train moves.
            crawler.position = new Vector2Int(
                TrainLayout.PlatformStart(recallSimulation.Config, 0) + 3,
                TrainLayout.RailY(recallSimulation.Config));
            crawler.boarded = false;
            crawler.evacuating = true;
            Require(recallSimulation.Depart(), "Crawler transit departure could not start");
            recallSimulation.Step();
            recallSimulation.Step();
            recallSimulation.Step();
            Require(crawler.boarded && crawler.position.x == TrainLayout.LocomotiveStart(
                recallSimulation.Config, recallSimulation.State.trainOffset) + 2,
                "Moving train left a Crawler behind while it crossed occupied roofs to a free berth");

            RailSimulation recovery = new RailSimulation(
                RecoveryConfig(source, owned, false));
            // The Hauler is a temporary producer; the Cultivators are built so that, after
            // robots[0] is lost, a further Cultivator can still take a platform reservation.
            PreparingFixture(recovery, 100.0f);
            Require(recovery.BuildRobot(RobotKind.Hauler),
                "Recovery fixture needs a temporary producer");
            for (int i = 0; i < 2; i++)
            {
                recovery.State.wagonActionsUsed = 0;
                Require(recovery.BuildRobot(RobotKind.Cultivator),
                    "Recovery support fixture failed");
            }
            recovery.LoseRobot(recovery.State.robots[0].id, "Capacity fixture");
            recovery.State.wagonActionsUsed = 0;
            Require(recovery.BuildRobot(RobotKind.Cultivator),
                "Fourth support platform reservation failed");
            // Losing the Hauler and zeroing heat and bonus fuel with one action spent leaves a
            // state where the plain recovery kit must be refused because the platform reservations
            // are full.
            recovery.LoseRobot(recovery.State.robots.Find(
                r => r.kind == RobotKind.Hauler).id, "Temporary producer left behind");
            recovery.State.heat = recovery.State.bonusFuel = 0.0f;
            recovery.State.wagonActionsUsed = 1;
            Require(!recovery.CanUseRecoveryKit(out rejected),
                "Recovery kit ignored full platform reservations");
            // Evaluating recovery must keep the run Playing, so the player can still choose a
            // support robot to replace.
            Require(recovery.EvaluateRecoveryState() &&
                recovery.State.status == RunStatus.Playing,
                "Support replacement recovery was lost before the player could choose it");
            int replacement = recovery.State.robots.Find(
                r => r.kind == RobotKind.Cultivator).id;
            // Replacing that Cultivator must succeed and leave exactly four robots, which shows
            // one platform berth was freed.
            Require(recovery.CanUseRecoveryKit(replacement, out rejected) &&
                recovery.UseRecoveryKit(replacement) &&
                recovery.State.robots.Count == 4,
                "Replacing a support robot failed to free exactly one platform berth");
        }

        /// <summary>
        /// Checks that the three construction offers stay fixed when preparation is re-entered,
        /// change after each spent action, repeat deterministically from a checkpoint, leave the
        /// separate choice RNG untouched, and eventually cover all six models.
        /// </summary>
        private static void CheckOfferRefresh(GameConfig source, List<Object> owned)
        {
            GameConfig config = Copy(source, owned);
            config.runMode = RunMode.Roguelike;
            config.tutorialMode = false;
            RailSimulation simulation = new RailSimulation(config);
            try
            {
                // Heat, fuel, a boarded robot and journeyReady satisfy BeginPreparation's entry
                // conditions for this fixture.
                simulation.State.heat = 20.0f;
                simulation.State.bonusFuel = 1000.0f;
                simulation.State.robot.boarded = true;
                simulation.State.journeyReady = true;
                Require(simulation.BeginPreparation(), "Offer fixture could not enter preparation");
                List<RobotKind> opening = new List<RobotKind>(simulation.ConstructionOffers);
                // The checkpoint is parsed as JSON only to read randomState, which must still
                // match after a workshop refresh.
                int openingRngState = JsonUtility.FromJson<ChoiceRngProbe>(
                    simulation.CaptureCheckpoint()).randomState;
                string openingCheckpoint = simulation.CaptureCheckpoint();
                // Calling BeginPreparation again must keep the same offers and an identical
                // checkpoint, so the opening is neither rerolled nor charged twice.
                Require(simulation.BeginPreparation() &&
                    simulation.ConstructionOffers.TrueForAll(opening.Contains) &&
                    simulation.CaptureCheckpoint() == openingCheckpoint,
                    "Opening preparation rerolled models or changed the paid transaction");
                // Hull is lowered so RepairPassengerCar has something to repair and counts as a
                // spent action.
                simulation.State.hull = 50;
                string beforeRefresh = simulation.CaptureCheckpoint();
                Require(simulation.RepairPassengerCar() &&
                    !simulation.ConstructionOffers.TrueForAll(opening.Contains),
                    "Spent repair action did not change the three offered models");
                string afterRefresh = simulation.CaptureCheckpoint();
                // Restoring the pre-repair checkpoint and repairing again must reproduce the same
                // post-refresh checkpoint string.
                Require(simulation.RestoreCheckpoint(beforeRefresh) &&
                    simulation.RepairPassengerCar() &&
                    simulation.CaptureCheckpoint() == afterRefresh,
                    "Offer refresh after retry is not deterministic");
                Require(JsonUtility.FromJson<ChoiceRngProbe>(
                    afterRefresh).randomState == openingRngState,
                    "Workshop model generation changed neural RNG");
                HashSet<RobotKind> seenOffers = new HashSet<RobotKind>(
                    simulation.ConstructionOffers);
                // Over 24 more repairs, each refresh must return three models not all in the
                // previous set; together the sets must include six distinct kinds.
                for (int i = 0; i < 24; i++)
                {
                    opening = new List<RobotKind>(simulation.ConstructionOffers);
                    simulation.State.wagonActionsUsed = 0;
                    simulation.State.hull = 50;
                    Require(simulation.RepairPassengerCar() &&
                        simulation.ConstructionOffers.Count == 3 &&
                        !simulation.ConstructionOffers.TrueForAll(opening.Contains),
                        "Refresh repeated the same model set");
                    foreach (RobotKind offer in simulation.ConstructionOffers)
                        seenOffers.Add(offer);
                }
                Require(seenOffers.Count == 6, "Workshop never exposes all six robot models");
                opening = new List<RobotKind>(simulation.ConstructionOffers);
                // Reaching the next stop and re-boarding every survivor lets BeginPreparation run
                // again, and it must draw a new set.
                Require(simulation.CompleteTravel(), "Offer fixture could not reach next stop");
                simulation.State.journeyReady = true;
                foreach (RobotState survivor in simulation.State.robots)
                    survivor.boarded = true;
                Require(simulation.BeginPreparation() &&
                    !simulation.ConstructionOffers.TrueForAll(opening.Contains),
                    "Next preparation retained the previous three offers");

                // Offers are forced to include a Crawler so that building one is allowed, then
                // build, salvage of that same robot, and fuel-capacity expansion must each replace
                // the set.
                simulation.State.constructionOffers = new List<RobotKind>
                    { RobotKind.Crawler, RobotKind.Worker, RobotKind.Miner };
                opening = new List<RobotKind>(simulation.ConstructionOffers);
                Require(simulation.BuildRobot(RobotKind.Crawler) &&
                    !simulation.ConstructionOffers.TrueForAll(opening.Contains),
                    "Build did not refresh models");
                opening = new List<RobotKind>(simulation.ConstructionOffers);
                int builtId = simulation.State.robots.Find(
                    r => r.kind == RobotKind.Crawler).id;
                Require(simulation.SalvageRobot(builtId) &&
                    !simulation.ConstructionOffers.TrueForAll(opening.Contains),
                    "Salvage did not refresh models");
                simulation.State.wagonActionsUsed = 0;
                opening = new List<RobotKind>(simulation.ConstructionOffers);
                Require(simulation.ExpandFuelCapacity() &&
                    !simulation.ConstructionOffers.TrueForAll(opening.Contains),
                    "Capacity action did not refresh models");
            }
            finally
            {
                simulation.ReleaseGeneratedMaps();
            }
        }

        /// <summary>
        /// Checks the tutorial wagon event after the third stop: accepting adds a passenger car and
        /// a second wagon action and raises travel cost without charging fuel, and declining from
        /// the same checkpoint leaves one car and the fuel intact.
        /// </summary>
        private static void CheckTutorialPassengerEvent(
            GameConfig source, List<Object> owned)
        {
            GameConfig config = Copy(source, owned);
            config.runMode = RunMode.Tutorial;
            config.tutorialMode = true;
            // The same map with one added tree fills all five stops, so the tutorial has stops to
            // reach.
            MapDefinition map = Map("Tutorial wagon", owned);
            map.objects.Add(new MapPlacement(MapObjectKind.Tree, 14, 5));
            config.maps = new[] { map, map, map, map, map };
            RailSimulation simulation = new RailSimulation(config);
            // stopIndex is zero-based, so 2 is the third stop, where the event must be pending
            // after preparation begins.
            simulation.State.stopIndex = 2;
            simulation.State.firstMinerBuilt = true;
            simulation.State.heat = 20.0f;
            simulation.State.bonusFuel = 80.0f;
            simulation.State.journeyReady = true;
            simulation.State.robot.boarded = true;
            Require(simulation.BeginPreparation() &&
                simulation.State.journeyEventPending,
                "Tutorial lacks wagon event after third stop");
            // The checkpoint taken before resolving lets the decline path start from the same
            // pending event.
            string eventCheckpoint = simulation.CaptureCheckpoint();
            float fuelBefore = simulation.State.TotalFuel;
            float departureHeat = simulation.TravelCost;
            // Accepting must add exactly extraPassengerTravelHeatCost to the departure cost while
            // leaving TotalFuel equal, so the already-paid leg is not charged again.
            Require(simulation.ResolveJourneyEvent(true) &&
                simulation.State.passengerCars == 2 &&
                simulation.WagonActionsRemaining == 2 &&
                simulation.State.TotalFuel == fuelBefore &&
                simulation.TravelCost == departureHeat +
                    config.extraPassengerTravelHeatCost,
                "Accepted tutorial wagon charged the paid leg or omitted its second action");
            // Declining after restoring must clear the pending flag with one passenger car and
            // fuel unchanged.
            Require(simulation.RestoreCheckpoint(eventCheckpoint) &&
                simulation.ResolveJourneyEvent(false) &&
                simulation.State.passengerCars == 1 &&
                !simulation.State.journeyEventPending &&
                simulation.State.TotalFuel == fuelBefore,
                "Declining/retrying tutorial wagon did not preserve the choice and paid fuel");
        }
    }
}
