/*
 * Runs a scripted end-to-end pass over the journey controller and HUD, saves PNG screenshots under
 * Logs/journey-v090 in the working directory, and quits with exit code 0 on success or 1 on
 * failure. Start hooks the log and launches the Run coroutine. Run takes the game through the
 * menu, the tutorial, a roguelike departure, the workshop, a passenger event, a fuel emergency and
 * the failure fade, editing the live simulation state directly to set up each fixture. Require
 * throws on a broken expectation; Unity logs that exception, OnLog turns it into Fail, and Update
 * enforces a 90-second wall-clock limit.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// Order 260 runs this component's Start and Update after components with lower order values in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class JourneyV09PresentationChecks : MonoBehaviour
    {
        /// <summary>
        /// Both components are fetched from the same GameObject in Start, and every step of Run
        /// dereferences them without a check.
        /// </summary>
        private PrototypeController controller;
        private PrototypeHUD hud;
        private string directory;
        /// <summary>
        /// failed is set only by Fail and complete only just before the success log; either one
        /// stops the timeout in Update, and failed also ends the wait loops early.
        /// </summary>
        private bool failed;
        private bool complete;
        /// <summary>
        /// Real time since startup, so changes to the game's time scale cannot stretch the
        /// 90-second limit.
        /// </summary>
        private float began;

        public static bool Requested
        {
            // True only when a command-line argument exactly equals "--jam-rogue-check".
            get { return Array.Exists(Environment.GetCommandLineArgs(), delegate(string a) { return a == "--jam-rogue-check"; }); }
        }

        private void Start()
        {
            controller = GetComponent<PrototypeController>();
            hud = GetComponent<PrototypeHUD>();
            directory = Path.Combine(Environment.CurrentDirectory, "Logs", "journey-v090");
            // CreateDirectory succeeds when the folder already exists, so repeated runs overwrite
            // screenshots with the same names.
            Directory.CreateDirectory(directory);
            began = Time.realtimeSinceStartup;
            // The log hook is added before the coroutine starts so an exception from the first
            // step is already caught; OnDestroy removes it.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        private void Update()
        {
            if (!complete && !failed && Time.realtimeSinceStartup - began > 90f) Fail("Controller/UI fixtures exceeded90 seconds");
        }

        private IEnumerator Run()
        {
            // Eight frames give the controller time to show its menu before the first phase check.
            for (int i = 0; i < 8; i++) yield return null;
            Require(controller.Phase == JourneyPhase.MainMenu, "Game did not open the shared mode menu");
            yield return Capture("01-two-mode-menu");

            controller.StartTutorial();
            FastTransitions();
            yield return WaitForPhase(JourneyPhase.Stop);
            // The tutorial popup is closed so that the stop's state, not the dialogue, is what
            // gets inspected.
            if (controller.TutorialVisible) controller.DismissTutorial();
            // Paused is written through reflection so the simulation holds still while the fixture
            // edits it.
            SetProperty(controller, "Paused", true);
            Require(controller.IsTutorial && controller.Simulation.State.robots.Count == 1, "Tutorial lost its authored one-Worker start");
            // Heat 7 marks the tutorial state and is read back after the rogue run to show the two
            // saves stay separate.
            controller.Simulation.State.heat = 7f;
            // The controller is told about the edited heat before ReturnToMenu, after which a
            // tutorial save must exist.
            controller.NotifyConfigurationChanged();
            controller.ReturnToMenu();
            Require(controller.HasSave(RunMode.Tutorial), "Tutorial did not preserve its independent in-memory save");

            controller.StartRoguelike();
            FastTransitions();
            yield return WaitForPhase(JourneyPhase.Stop);
            SetProperty(controller, "Paused", true);
            SimSnapshot state = controller.Simulation.State;
            // The seed is kept so it can be compared after two mode switches.
            int rogueSeed = state.runSeed;
            Require(controller.Simulation.IsRoguelike && !controller.IsTutorial && state.robots.Count == 1 && state.robot.kind == RobotKind.Worker && state.recoveryKitUnlocked && !state.recoveryKitUsed, "Rogue start lacks its single Worker or spare emergency kit");
            // The mixed wood and coal load is only for the screenshot; ConfigureDeparture
            // overwrites cargo right after.
            state.robot.cargo = 2; state.robot.cargoCoal = 1;
            yield return Capture("02-rogue-worker-mixed-backpack");

            // 11 fuel in the furnace and 1 wood carried by the first Worker; boarding later has to
            // turn this into 12 fuel before the fare is paid.
            ConfigureDeparture(11f, 1);
            Require(controller.Paused, "Paused-departure fixture did not start on pause");
            controller.Depart();
            Require(controller.Phase == JourneyPhase.Departure && !controller.Paused, "Sending the train from pause left departure frozen");
            yield return WaitForTrainAdvance(controller.Simulation.State.trainOffset);
            float oldOffset = controller.VisualTrainOffset;
            float oldMultiplier = controller.DeparturePlaybackMultiplier;
            int movingTick = controller.Simulation.State.tick;
            // A second Depart while the train is already moving must change nothing: tick, visual
            // offset and playback multiplier must match within 0.0001.
            controller.Depart();
            Require(!controller.Paused && controller.Simulation.State.tick == movingTick && Mathf.Abs(controller.VisualTrainOffset - oldOffset) < 0.0001f && Mathf.Abs(controller.DeparturePlaybackMultiplier - oldMultiplier) < 0.0001f, "Repeated departure reset the moving train or its acceleration");
            controller.TogglePause();
            int pausedOffset = controller.Simulation.State.trainOffset;
            float pausedVisual = controller.VisualTrainOffset;
            Require(controller.Paused, "Departure cannot be paused explicitly after starting");
            // With tickSeconds at 0.04 from FastTransitions, 0.15 s is about 3.75 ticks, so any
            // movement during the pause would show.
            yield return new WaitForSecondsRealtime(0.15f);
            Require(controller.Phase == JourneyPhase.Departure && controller.Simulation.State.trainOffset == pausedOffset && controller.Simulation.State.tick == movingTick && Mathf.Abs(controller.VisualTrainOffset - pausedVisual) < 0.0001f, "Departure moved while explicitly paused");
            controller.TogglePause();
            Require(!controller.Paused, "Departure did not resume after the second pause toggle");
            yield return WaitForTrainAdvance(pausedOffset);
            int resumedOffset = controller.Simulation.State.trainOffset;
            controller.ReturnToMenu();
            // Resuming mid-departure from the menu must keep the offset, and recoveredFuel still
            // being 1 shows that the carried wood was not counted a second time.
            controller.ContinueMode(RunMode.Roguelike);
            Require(controller.Phase == JourneyPhase.Departure && controller.Simulation.State.trainOffset == resumedOffset && controller.Simulation.State.departing && controller.Simulation.State.recoveredFuel == 1f && !controller.Paused, "Menu resume rolled departure back or duplicated already boarded cargo");
            yield return WaitForPhase(JourneyPhase.Preparation);
            state = controller.Simulation.State;
            // Trace: 11 heat plus 1 carried wood is 12, the fare of 10 leaves a total of 2, and
            // the Worker's cargo is emptied on boarding.
            Require(state.travelPaid && !state.fuelEmergency && state.lastTravelCost == 10f && state.TotalFuel == 2f && state.robot.boarded && state.robot.cargo == 0 && state.recoveredFuel == 1f, "Controller lost the11 furnace+1 carried-fuel departure or charged it twice");
            yield return Capture("03-paid-after-boarding");
            controller.ReturnToMenu();
            Require(controller.HasSave(RunMode.Roguelike), "Rogue preparation did not create its own save");
            controller.ContinueMode(RunMode.Tutorial);
            // Heat 7, stop 0 and an unpaid tutorial show that the rogue run did not write into the
            // tutorial save.
            Require(controller.CurrentMode == RunMode.Tutorial && controller.Simulation.State.TotalFuel == 7f && controller.Simulation.State.stopIndex == 0 && !controller.Simulation.State.travelPaid, "Rogue run overwrote the separate tutorial state");
            // The tutorial is paused before leaving so it cannot advance while the menu is open.
            SetProperty(controller, "Paused", true); controller.ReturnToMenu();
            controller.ContinueMode(RunMode.Roguelike);
            Require(controller.CurrentMode == RunMode.Roguelike && controller.Phase == JourneyPhase.Preparation && controller.Simulation.State.TotalFuel == 2f && controller.Simulation.State.runSeed == rogueSeed && controller.Simulation.State.travelPaid, "Mode switch lost the rogue seed, paid transaction or preparation phase");

            state = controller.Simulation.State;
            // Workshop fixture: 20 heat, no bonus fuel, hull at 50 and three construction offers.
            state.heat = 20f; state.bonusFuel = 0f; state.hull = 50;
            state.constructionOffers = new System.Collections.Generic.List<RobotKind>{RobotKind.Worker, RobotKind.Miner, RobotKind.Crawler};
            controller.OpenPassengerWorkshop();
            yield return Capture("04-passenger-workshop-actions");
            // Private HUD fields are forced so the capture shows the first tab with the Miner
            // selected; the next capture switches to tab 3.
            SetField(hud, "workshopWasOpen", true); SetField(hud, "workshopTab", 0); SetField(hud, "workshopKind", RobotKind.Miner);
            yield return Capture("05-three-models-standard-network-preview");
            SetField(hud, "workshopTab", 3);
            // The workshop is closed after the capture and before the wagon action is applied.
            yield return Capture("06-expand-fuel-capacity"); controller.ClosePassengerWorkshop();
            // The check expects capacity to become 25, total fuel to drop from 20 to 16 and no
            // wagon actions to remain.
            Require(controller.ExpandFuelCapacity() && controller.Simulation.FuelCapacity == 25f && state.TotalFuel == 16f && controller.Simulation.WagonActionsRemaining == 0, "Controller did not apply the fuel-capacity wagon action");
            // State is rewound to a ready, unpaid third leg (stopIndex 2) with no event pending or
            // resolved, so BeginPreparation has to raise the passenger event.
            state.stopIndex = 2; state.preparing = false; state.travelPaid = false; state.journeyReady = true; state.journeyEventPending = state.journeyEventResolved = false; state.constructionOffers.Clear();
            state.heat = 25f; state.bonusFuel = 20f;
            Require(controller.Simulation.BeginPreparation() && state.journeyEventPending, "Third paid rogue leg did not offer the passenger event");
            // Phase is forced through reflection so the HUD draws the event screen for the
            // capture.
            SetProperty(controller, "Phase", JourneyPhase.JourneyEvent);
            yield return Capture("07-second-passenger-event");
            float beforeFuel = state.TotalFuel; float beforeFare = controller.Simulation.TravelCost;
            // Accepting the event must add a second car, raise the fare by 4, leave fuel unchanged
            // and give two wagon actions.
            Require(controller.ResolveJourneyEvent(true) && state.passengerCars == 2 && controller.Simulation.TravelCost == beforeFare + 4f && state.TotalFuel == beforeFuel && controller.Simulation.WagonActionsRemaining == 2, "Passenger event charged the old fare again or failed to grant its second action");
            // Offers are refilled because an earlier step cleared the list, and BuildRobot needs a
            // Worker among the offers.
            state.constructionOffers = new System.Collections.Generic.List<RobotKind>{RobotKind.Worker, RobotKind.Miner, RobotKind.Crawler};
            // Building a second Worker must use only one of the two actions and leave the fare at
            // its +4 level.
            Require(controller.BuildRobot(RobotKind.Worker) && state.robots.Count == 2 && controller.Simulation.WagonActionsRemaining == 1 && controller.Simulation.TravelCost == beforeFare + 4f, "Rogue creation rejected a duplicate Worker or consumed both wagon actions");
            Require(controller.ExpandFuelCapacity() && controller.Simulation.FuelCapacity == 30f && controller.Simulation.WagonActionsRemaining == 0, "Second passenger action could not expand storage independently");
            yield return Capture("08-two-passenger-cars-and-two-workers");

            // FastTransitions is applied again before waiting for the next stop.
            controller.ContinueJourney(); FastTransitions(); yield return WaitForPhase(JourneyPhase.Stop);
            SetProperty(controller, "Paused", true);
            state = controller.Simulation.State;
            Require(state.passengerCars == 2 && controller.Simulation.FuelCapacity == 30f, "Next stop lost train upgrades");
            float emergencyFare = controller.Simulation.TravelCost;
            // Fuel is set to fare minus 3 with no carried cargo, so the train is 3 short. After
            // the +4 burn, the total is fare − 3 + 4 − fare = 1.
            ConfigureDeparture(emergencyFare - 3f, 0); controller.Depart();
            Require(!controller.Paused, "Unfunded departure remained paused before boarding/fuel check");
            yield return WaitForPhase(JourneyPhase.FuelEmergency);
            state = controller.Simulation.State;
            Require(state.robots.Count == 2 && state.robots.TrueForAll(delegate(RobotState r) { return r.boarded; }) && state.fuelEmergency && !state.travelPaid, "Emergency was not deferred until both surviving Workers boarded");
            yield return Capture("09-emergency-burn-choice");
            // The first robot in the list is burned, and its id is kept so its absence can be
            // checked.
            int burned = state.robots[0].id;
            Require(controller.BurnRobotForFuel(burned), "Controller refused an emergency burn");
            Require(state.robots.Count == 1 && !state.robots.Exists(delegate(RobotState r) { return r.id == burned; }) && state.travelPaid && state.lastTravelCost == emergencyFare && state.TotalFuel == 1f, "Emergency Worker burn did not add4 while preserving its free-upkeep fare");
            controller.ReturnToMenu(); controller.ContinueMode(RunMode.Roguelike);
            Require(controller.Simulation.State.robots.Count == 1 && controller.Simulation.State.TotalFuel == 1f && controller.Simulation.State.travelPaid && controller.Phase == JourneyPhase.Preparation, "Paid emergency transition was not saved atomically before animation");
            yield return Capture("10-emergency-paid-save-restored");
            controller.ContinueJourney(); FastTransitions(); yield return WaitForPhase(JourneyPhase.Stop);
            SetProperty(controller, "Paused", true);
            // Zero fuel and no cargo: burning the last robot yields 4, which is still short, so
            // the emergency must stay open with an empty crew.
            ConfigureDeparture(0f, 0); controller.Depart();
            Require(!controller.Paused, "Empty-furnace departure remained paused before emergency choice");
            yield return WaitForPhase(JourneyPhase.FuelEmergency);
            state = controller.Simulation.State;
            Require(controller.BurnRobotForFuel(state.robot.id) && state.robots.Count == 0 && state.TotalFuel == 4f && state.fuelEmergency, "Last-robot emergency did not remain pending when salvage was insufficient");
            yield return Capture("11-emergency-still-short-empty-crew");
            // Declining must lead to FuelFailure and a lost run, and the rogue save must already
            // be gone.
            controller.DeclineFuelEmergency();
            Require(controller.Phase == JourneyPhase.FuelFailure && controller.Simulation.State.status == RunStatus.Lost, "Declining shortage skipped the departure-into-darkness animation");
            Require(!controller.HasSave(RunMode.Roguelike), "Doomed rogue save remained resumable during the fade");
            // With fuelFailureSeconds at 7 from FastTransitions, this waits 3.15 s, by which point
            // FailureLight must be below 0.7.
            yield return new WaitForSecondsRealtime(controller.Simulation.Config.fuelFailureSeconds * 0.45f);
            Require(controller.Phase == JourneyPhase.FuelFailure && controller.FailureLight < 0.7f, "Doomed train did not progressively lose light");
            yield return Capture("12-train-fading-and-slowing");
            yield return WaitForPhase(JourneyPhase.Complete);
            // The extra 1.4 s lets the end screen appear before the last screenshot.
            yield return new WaitForSecondsRealtime(1.4f);
            yield return Capture("13-journey-ended-restart");
            // complete is set before the success log so the 90-second timeout cannot fire during
            // the last waits.
            complete = true;
            Debug.Log("EMBER_RAIL_JOURNEY_V09_OK synthetic controller/UI transactions; paused departure resumes and advances without manual steps; repeated departure preserves motion; departure pause/resume freezes both clocks; two modes and independent saves;11+1 boarded fuel with free Worker upkeep; standard workshop preview; duplicate Worker; two passenger actions; capacity30; emergency burn+4 with unchanged Worker fare and atomic save; insufficient salvage; seven-second failure fade; no campaign balance claim");
            yield return new WaitForSecondsRealtime(0.3f);
            Application.Quit(0);
        }

        /// <summary>
        /// Shortens arrival, travel and tick times on the simulation's config in place and sets the
        /// failure fade to 7 s; it is called after each start or continue and before waiting on a
        /// phase.
        /// </summary>
        private void FastTransitions()
        {
            GameConfig config = controller.Simulation.Config;
            config.arrivalSeconds = 0.15f; config.travelSeconds = 0.3f; config.tickSeconds = 0.04f; config.fuelFailureSeconds = 7f;
        }

        /// <summary>
        /// Splits the requested fuel between the furnace and overflow: with capacity 25, 11 gives
        /// heat 11 and bonus 0, while 30 gives heat 25 and bonus 5. Enemies and nests are removed
        /// so nothing interferes with boarding.
        /// </summary>
        private void ConfigureDeparture(float fuel, int woodCargo)
        {
            SimSnapshot state = controller.Simulation.State;
            GameConfig config = controller.Simulation.Config;
            state.heat = Mathf.Min(controller.Simulation.FuelCapacity, fuel);
            state.bonusFuel = Mathf.Max(0f, fuel - controller.Simulation.FuelCapacity);
            state.enemies.Clear(); state.nests.Clear(); state.nest = new NestState{ enabled=false };
            for (int i = 0; i < state.robots.Count; i++) {
                RobotState robot = state.robots[i];
                // Robots are lined up on the platform rail row at columns i % 4, so a fifth robot
                // would share the first robot's column.
                robot.position = new Vector2Int(TrainLayout.PlatformStart(config,0) + i % 4, TrainLayout.RailY(config));
                // Only the first robot carries wood, and every robot starts unboarded so boarding
                // happens during the departure.
                robot.cargo = i == 0 ? woodCargo : 0; robot.cargoCoal = 0; robot.boarded = robot.evacuating = false;
            }
        }

        /// <summary>
        /// Polls each frame for up to 3 real seconds until the offset passes previousOffset, the
        /// phase leaves Departure, or a failure occurs. It then requires that the train is still
        /// departing and has advanced; the message includes the pause state.
        /// </summary>
        private IEnumerator WaitForTrainAdvance(int previousOffset)
        {
            float timeout = Time.realtimeSinceStartup + 3f;
            while (controller.Phase == JourneyPhase.Departure && controller.Simulation.State.trainOffset <= previousOffset && Time.realtimeSinceStartup < timeout && !failed) yield return null;
            Require(controller.Phase == JourneyPhase.Departure && controller.Simulation.State.trainOffset > previousOffset, "Controller did not advance the departing train; paused=" + controller.Paused);
        }

        /// <summary>
        /// Polls each frame for up to 15 real seconds. The failure message includes the phase
        /// actually reached and the simulation's resultReason.
        /// </summary>
        private IEnumerator WaitForPhase(JourneyPhase target)
        {
            float timeout = Time.realtimeSinceStartup + 15f;
            while (controller.Phase != target && Time.realtimeSinceStartup < timeout && !failed) yield return null;
            Require(controller.Phase == target, "Expected phase " + target + ", found " + controller.Phase + "; " + controller.Simulation.State.resultReason);
        }

        private IEnumerator Capture(string name)
        {
            // Waiting one frame and then for the end of the frame lets the preceding state and HUD
            // edits render before the screenshot is taken.
            yield return null; yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, name + ".png"));
            // One more frame before the next step changes state again.
            yield return null;
        }

        /// <summary>
        /// Finds an instance field of any visibility by name. An unknown name leaves GetField
        /// returning null, and the exception that follows is logged and fails the run.
        /// </summary>
        private static void SetField(object target, string name, object value)
        { target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value); }
        /// <summary>
        /// Only public instance properties are looked up, and the setter is invoked through
        /// reflection.
        /// </summary>
        private static void SetProperty(object target, string name, object value)
        { target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance).SetValue(target, value, null); }
        /// <summary>
        /// Throwing ends the Run coroutine; the logged exception reaches OnLog, which calls Fail.
        /// </summary>
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException("JOURNEY_V09: " + message); }
        private void OnLog(string message, string stack, LogType type)
        { if (!failed && (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)) Fail(message); }
        /// <summary>
        /// Logs the failure marker and quits with exit code 1.
        /// </summary>
        private void Fail(string message) { failed = true; Debug.Log("EMBER_RAIL_JOURNEY_V09_FAILED " + message); Application.Quit(1); }
        /// <summary>
        /// Removes the handler so the static log event stops calling into a destroyed component.
        /// </summary>
        private void OnDestroy() { Application.logMessageReceived -= OnLog; }
    }
}
