/*
 * Runs a self-terminating rendered check of the train journey when the process is started with a
 * journey or hauler flag. Configure swaps the game config for two small generated maps with short
 * timings. After a short warmup, the component's LateUpdate reads the simulation snapshot and the
 * controller phase each frame. At stops it steers robots and departures; during transitions it
 * asserts camera framing, forward-only train motion, shader globals, departure speed-up and late
 * boarding. Any failed Require throws and is caught in LateUpdate, screenshots are rendered in
 * deduplicated coroutines, and Finish waits for them before logging OK or FAILED and quitting with
 * exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// The raised execution order makes this LateUpdate run after scripts with the default order,
    /// so each frame it sees state and view values already updated for that frame.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class JourneyPresentationChecks : MonoBehaviour
    {
        /// <summary>
        /// Static so that Configure, which has no instance, can record the maps it creates;
        /// OnDestroy destroys and clears them.
        /// </summary>
        private static readonly List<MapDefinition> generatedMaps = new List<MapDefinition>();

        public static bool Requested
        {
            // True for either flag, so the hauler variant also runs every journey check.
            get { return HaulerRequested || Array.Exists(Environment.GetCommandLineArgs(), delegate (string arg) { return arg == "--jam-journey-check"; }); }
        }

        private static bool HaulerRequested
        {
            get { return Array.Exists(Environment.GetCommandLineArgs(), delegate (string arg) { return arg == "--jam-hauler-check"; }); }
        }

        /// <summary>
        /// Overwrites the given config so that two maps are played, with three-times departure
        /// playback, heat exactly covering one departure or travel cost, and no enemies. The hauler
        /// flag additionally adds the hauler, starts the first train at column 0, lengthens its
        /// stop to 30 ticks and sets four carrots, matching the four nodes reinforced in
        /// ConfigureHaulerPushRoute.
        /// </summary>
        public static void Configure(GameConfig config)
        {
            MapDefinition early = CreateMap("Journey QA: deadline", 24, 13, 4, 5);
            MapDefinition manual = CreateMap("Journey QA: manual", 30, 17, 11, 11);
            manual.stopTicks = 2;
            early.objects.Add(new MapPlacement(MapObjectKind.Tree, 1, 2));
            early.objects.Add(new MapPlacement(MapObjectKind.Rock, 2, 3));
            manual.objects.Add(new MapPlacement(MapObjectKind.Coal, 25, 7));
            config.maps = new[] { early, manual };
            config.tickSeconds = 0.3f;
            config.departureSpeedMultiplier = 3f;
            config.departureAccelerationSeconds = 0.9f;
            // Chained assignment: travelSeconds gets 1.5 and arrivalSeconds gets the same value.
            config.arrivalSeconds = config.travelSeconds = 1.5f;
            config.initialHeat = config.maxHeat = 20f;
            config.departureHeat = config.travelHeatCost = 10f;
            config.robotTravelHeatCost = 0f;
            // The journey fixture is about presentation and fuel, not attrition.
            config.maxEnemies = 0;
            config.includeHauler = HaulerRequested;
            if (HaulerRequested)
            {
                early.trainStartX = 0;
                early.stopTicks = 30;
                config.carrotCount = 4;
                config.haulerNodeTicks = 2;
            }
        }

        /// <summary>
        /// Every map starts with an 8-tick stop, which callers may override afterwards, and is
        /// added to the static list for cleanup.
        /// </summary>
        private static MapDefinition CreateMap(string title, int width, int height, int trainX, int railY)
        {
            MapDefinition map = ScriptableObject.CreateInstance<MapDefinition>();
            map.title = title; map.width = width; map.height = height;
            map.trainStartX = trainX; map.railY = railY; map.stopTicks = 8;
            generatedMaps.Add(map);
            return map;
        }

        private readonly HashSet<string> phases = new HashSet<string>();
        private readonly HashSet<string> captures = new HashSet<string>();
        private readonly HashSet<int> recalledStops = new HashSet<int>();
        private PrototypeController controller;
        private PrototypeWorldView view;
        private string captureDirectory;
        private string previousPhaseKey;
        /// <summary>
        /// maximumPlayback starts at 1, so it only grows once the controller reports a faster
        /// departure multiplier.
        /// </summary>
        private float startedAt, previousOffset, maximumCenterError, maximumCollapseError, departureBegan, maximumPlayback = 1f;
        /// <summary>
        /// timedDepartureStop is -1 while no departure is being timed; otherwise it holds the stop
        /// index whose departure start time is in departureBegan.
        /// </summary>
        private int timedDepartureStop = -1, verifiedAcceleratedDepartures, samples, pendingCaptures, failedCaptures;
        /// <summary>
        /// warmupFrames counts down in LateUpdate before any check runs.
        /// </summary>
        private int checkedAutomaticDepartureFrames, warmupFrames = 3;
        private bool finishing, manualDepartureRequested;
        private int pushedBeforeDeparture;
        private bool haulerRecalled;
        private bool lateBoardingPrepared, workerWasBoarded, trackedWorkerVisual;
        private int lateRunnerFrames, boardingJumpFrames, renderedRunnerPixels;
        private readonly MaterialPropertyBlock actorProperties = new MaterialPropertyBlock();
        private Vector3 previousWorkerVisual;

        private void Start()
        {
            // Disabling the component stops LateUpdate, so normal runs never reach these checks.
            if (!Requested) { enabled = false; return; }
            controller = GetComponent<PrototypeController>();
            view = GetComponent<PrototypeWorldView>();
            startedAt = Time.realtimeSinceStartup;
            captureDirectory = CaptureDirectory();
            Directory.CreateDirectory(captureDirectory);
            controller.SetSpeed(1f);
            // Pins two sample outputs of the departure timeline, so a changed ramp fails at once
            // instead of skewing the later timing checks.
            Require(Mathf.Abs(PrototypeController.DepartureTimeline(3f, 3f, 3f) - 6f) < 0.0001f
                && Mathf.Abs(PrototypeController.DepartureTimeline(9f, 3f, 3f) - 24f) < 0.0001f,
                "Departure ramp integral changed its expected timeline");
            // The game stays paused during warmup; LateUpdate unpauses it once warmup ends.
            if (!controller.Paused) { controller.TogglePause(); }
            Debug.Log("EMBER_RAIL_JOURNEY_BEGIN captures=" + captureDirectory);
        }

        private void LateUpdate()
        {
            // Once Finish has started, no further checks run, so a late failure cannot start a
            // second Finish.
            if (finishing || controller == null) return;
            // The first rendered frame after scene load can contain Unity's
            // one-time mesh/material initialization cost. Let that settle out of
            // band, then measure rendered motion and capture a real frame.
            if (warmupFrames > 0) { if (--warmupFrames == 0) { startedAt = Time.realtimeSinceStartup; if (controller.Paused) { controller.TogglePause(); } } return; }
            // Every Require below throws; the catch turns the first failure into a failure capture
            // and an unsuccessful exit.
            try
            {
                // CI headless windows are measurably slower in first-run shader
                // and visual-cache initialization than our release target.
                Require(Time.realtimeSinceStartup - startedAt < 60f, "Rendered journey exceeded 60 seconds");
                SimSnapshot state = controller.Simulation.State;
                Require(state.status != RunStatus.Lost, "Journey lost: " + state.resultReason);
                // The key pairs the stop with the phase name, for example "0:Departure", and
                // drives phase coverage, capture names and the motion-continuity check.
                string key = state.stopIndex + ":" + controller.Phase;
                if (controller.Phase == JourneyPhase.Departure)
                {
                    // The first departure frame at a stop records its start time; the first Travel
                    // frame at that same stop then closes the measurement.
                    if (timedDepartureStop != state.stopIndex) { timedDepartureStop = state.stopIndex; departureBegan = Time.realtimeSinceStartup; }
                    maximumPlayback = Mathf.Max(maximumPlayback, controller.DeparturePlaybackMultiplier);
                }
                else if (controller.Phase == JourneyPhase.Travel && timedDepartureStop == state.stopIndex)
                {
                    // Remaining columns times tick length gives the wait the departure would take
                    // at normal speed. For example, 10 columns at 0.3 seconds is 3 seconds, so the
                    // accelerated departure must finish in under 2.55 seconds.
                    float remaining = (controller.Simulation.Config.width - TrainLayout.PassengerStart(controller.Simulation.Config, 0) - (state.stopIndex == 0 ? pushedBeforeDeparture : 0)) * controller.Simulation.Config.tickSeconds;
                    Require(Time.realtimeSinceStartup - departureBegan < remaining * 0.85f, "Departure playback did not shorten the visible wait");
                    verifiedAcceleratedDepartures++;
                    timedDepartureStop = -1;
                }
                phases.Add(key);
                // Collapse must equal ticks past the stop length, clamped to the map width. With
                // stopTicks 8, tick 10 gives 2 columns and tick 5 gives 0.
                Require(state.collapsedColumns == Mathf.Clamp(state.tick - controller.Simulation.Config.stopTicks, 0, controller.Simulation.Config.width), "Logical collapse did not follow the expired stop clock");
                if (controller.Phase == JourneyPhase.Stop)
                {
                    // HashSet.Add is true only on the first Stop frame of each stop, so recalls
                    // and placements happen once per stop.
                    if (recalledStops.Add(state.stopIndex))
                    {
                        // At stop 2 this robot is left off the train, so the
                        // departure pass can verify a late runner and its boarding.
                        if (state.stopIndex == 1)
                        {
                            // Robot 0 is moved three rows off the rail near the platform start and
                            // is not whistled, so it is still unboarded when the departure begins.
                            state.robots[0].position = new Vector2Int(TrainLayout.PlatformStart(controller.Simulation.Config, 0) + 3, TrainLayout.RailY(controller.Simulation.Config) - 3);
                            lateBoardingPrepared = true;
                        }
                        else
                        {
                            controller.WhistleRobot(0);
                        }
                        controller.WhistleRobot(1);
                        if (HaulerRequested)
                        {
                            controller.SelectRobot(2);
                            // On the first stop the hauler is routed to push the train instead of
                            // being recalled.
                            if (state.stopIndex == 0) { ConfigureHaulerPushRoute(state); }
                            else { controller.WhistleRobot(2); }
                        }
                    }
                    // A positive train offset during the first stop means the hauler has already
                    // pushed. The push is recorded once, and the hauler is then whistled back.
                    if (HaulerRequested && state.stopIndex == 0 && state.trainOffset > 0 && !haulerRecalled)
                    {
                        pushedBeforeDeparture = state.trainOffset;
                        Require(state.heat == 20f && !state.departing, "Hauler push consumed heat or started departure");
                        controller.WhistleRobot(2);
                        haulerRecalled = true;
                        QueueCapture("hauler-pushed");
                    }
                    // The arrival camera intentionally frames the impact point.
                    // Once the train is boarded, return to framing the train so
                    // both the representative departure capture and the muscle
                    // memory match the game's normal station composition.
                    SetViewField("cameraTarget", new Vector3(1f, 0.3f, 1f));
                    SetViewField("cameraYaw", 53f);
                    SetViewField("cameraDistance", 25f);
                    SetViewField("cameraCompositionOffset", 2.5f);
                    if (state.stopIndex == 1)
                    {
                        // Prove the intended manual primitive immediately after
                        // new riders board. A delayed screenshot can otherwise
                        // catch a fully automatic departure and hide the choice.
                        bool joined = state.robots.FindAll(delegate(RobotState robot) { return robot.id != 0; }).TrueForAll(delegate(RobotState robot) { return robot.boarded; });
                        if (joined && !manualDepartureRequested)
                        {
                            // Unlike the first map, which must depart exactly at its deadline,
                            // this departure must come from the player command while time remains.
                            Require(state.timeLeft > 0, "Manual departure was not exercised before the deadline");
                            manualDepartureRequested = true;
                            controller.Depart();
                            Require(controller.Phase == JourneyPhase.Departure, "Manual departure was rejected");
                        }
                    }
                    // Recording the stop offset lets the first Departure frame be compared with
                    // the last Stop frame.
                    previousOffset = controller.VisualTrainOffset;
                    previousPhaseKey = key;
                    // Stop frames skip the transition framing and rendering checks below.
                    return;
                }

                Camera camera = GetViewField<Camera>("worldCamera");
                Transform trainRoot = GetViewField<Transform>("trainRoot");
                Require(camera != null && trainRoot != null, "Missing camera or train visual");
                // The train may only move along its local x axis.
                Require(Mathf.Abs(trainRoot.localPosition.y) < 0.0001f && Mathf.Abs(trainRoot.localPosition.z) < 0.0001f, "Train translated vertically or away from its rail");
                // During transitions the camera must cover the full viewport.
                Require(Mathf.Abs(camera.rect.x) < 0.001f && Mathf.Abs(camera.rect.y) < 0.001f && Mathf.Abs(camera.rect.width - 1f) < 0.001f && Mathf.Abs(camera.rect.height - 1f) < 0.001f, "Transition camera retained the gameplay viewport");
                Renderer[] renderers = trainRoot.GetComponentsInChildren<Renderer>(true);
                Require(renderers.Length > 0, "Train has no renderer bounds");
                Bounds bounds = renderers[0].bounds;
                // The union of all train renderer bounds, inactive ones included, is the point
                // that must stay centred.
                for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
                Vector3 screen = camera.WorldToViewportPoint(bounds.center);
                // The error is the larger axis distance from the viewport centre. A viewport point
                // of (0.51, 0.495) gives 0.01, which passes the 0.015 limit.
                float centerError = Mathf.Max(Mathf.Abs(screen.x - 0.5f), Mathf.Abs(screen.y - 0.5f));
                maximumCenterError = Mathf.Max(maximumCenterError, centerError);
                Require(screen.z > 0f && centerError < 0.015f, "Train not centered during " + key + ": " + screen.ToString());
                Require(Mathf.Abs(GetViewField<float>("cameraYaw")) < 0.001f && Mathf.Abs(GetViewField<float>("cameraCompositionOffset")) < 0.001f, "Transition retained gameplay yaw or HUD composition offset");

                float offset = controller.VisualTrainOffset;
                // && binds tighter than ||, so the offset must not decrease within one key, or
                // across the step from this stop's Stop phase into its Departure.
                if (key == previousPhaseKey || previousPhaseKey == state.stopIndex + ":" + JourneyPhase.Stop && controller.Phase == JourneyPhase.Departure)
                {
                    Require(offset + 0.001f >= previousOffset, "Train offset reversed within " + key);
                }
                previousOffset = offset;
                previousPhaseKey = key;
                samples++;
                if (controller.Phase == JourneyPhase.Departure || controller.Phase == JourneyPhase.Travel)
                {
                    // World objects must stay visible, and the shader's collapse count must match
                    // the simulation's collapsed columns.
                    Require(Shader.GetGlobalFloat("_EmberWorldFade") > 0.99f, "Departure or travel globally hid intact world objects");
                    Require(Mathf.Abs(Shader.GetGlobalFloat("_EmberCollapsedColumns") - state.collapsedColumns) < 0.001f, "Shader destruction differs from actual vanished columns");
                }
                if (state.stopIndex == 1 && controller.Phase == JourneyPhase.Departure) { CheckLateBoarding(state); }
                // The first map departs exactly at its deadline. Compare its
                // logical front with the integral of the eased camera/world
                // transition at every automatic departure frame.
                if (state.stopIndex == 0 && controller.Phase == JourneyPhase.Departure)
                {
                    Require(state.timeLeft == 0, "First map departed before the deadline");
                    // The visual offset must equal the collapse front plus half a cell plus any
                    // hauler push. A front of 3.0 with a push of 2 expects an offset of 5.5.
                    float collapseError = Mathf.Abs(offset - (controller.VisualCollapseFront + 0.5f + pushedBeforeDeparture));
                    maximumCollapseError = Mathf.Max(maximumCollapseError, collapseError);
                    Require(collapseError < 0.015f, "Deadline departure and destruction front diverged: " + collapseError);
                    checkedAutomaticDepartureFrames++;
                }

                // Captures start once a transition is at least 30% complete. QueueCapture keeps
                // only the first frame for each key.
                if (controller.TransitionProgress >= .3f && (controller.Phase == JourneyPhase.Arrival || controller.Phase == JourneyPhase.Departure || (controller.Phase == JourneyPhase.Travel && state.stopIndex == 0))) QueueCapture(key.Replace(':', '-'));
                // On a win every accumulated counter is checked, and a single failing Require
                // reports the failure instead of success.
                if (state.status == RunStatus.Won)
                {
                    // Both stops must have passed through all four phases.
                    foreach (int stop in new[] { 0, 1 })
                        foreach (JourneyPhase phase in new[] { JourneyPhase.Arrival, JourneyPhase.Stop, JourneyPhase.Departure, JourneyPhase.Travel })
                            Require(phases.Contains(stop + ":" + phase), "Missing phase coverage: " + stop + ":" + phase);
                    Require(manualDepartureRequested && checkedAutomaticDepartureFrames > 5 && samples > 20, "Insufficient automatic/manual transition samples");
                    // Exactly two timed departures are expected, one per map, and the playback
                    // peak must nearly reach the configured multiplier of 3.
                    Require(verifiedAcceleratedDepartures == 2 && maximumPlayback > 2.9f, "Both departures did not exercise the full automatic speed ramp");
                    Require(lateBoardingPrepared && lateRunnerFrames > 2 && boardingJumpFrames > 0 && renderedRunnerPixels > 8, "Late runner visibility or smooth boarding was not exercised");
                    if (HaulerRequested)
                    {
                        // The hauler must survive the transition and sit on the rear hitch for the
                        // final train offset.
                        Require(pushedBeforeDeparture > 0 && state.robots.Count == 3 && state.robots[2].position == TrainLayout.RearHitch(controller.Simulation.Config, state.trainOffset), "Hauler push, transition roster or rear hitch not preserved");
                    }
                    Require(Mathf.Abs(state.TotalFuel) < 0.001f && state.robots.TrueForAll(delegate(RobotState robot) { return robot.boarded; }), "Journey failed to preserve boarding or debit exactly two trips");
                    // The success message carries the measured maxima and counters into the log
                    // line.
                    StartCoroutine(Finish(true, "samples=" + samples + " centerError=" + maximumCenterError.ToString("F6") + " collapseError=" + maximumCollapseError.ToString("F6") + " runnerPixels=" + renderedRunnerPixels + " boardingFrames=" + boardingJumpFrames + " playbackMax=" + maximumPlayback.ToString("F2") + " acceleratedDepartures=" + verifiedAcceleratedDepartures + " phases=" + string.Join(",", phases)));
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                // The failure frame is captured as well; Finish then waits for it before quitting.
                QueueCapture("failure");
                StartCoroutine(Finish(false, ex.Message));
            }
        }

        /// <summary>
        /// Checks that the hauler brain still contains the six-node push route with the expected
        /// commands and links. It then sets carrots on four of those nodes and places the hauler at
        /// column 0, three rows off the rail, near a rear hitch that lies outside the grid.
        /// </summary>
        private void ConfigureHaulerPushRoute(SimSnapshot state)
        {
            RobotState hauler = state.robot;
            Require(hauler.kind == RobotKind.Hauler && hauler.brain.nodes.Count == 10, "Hauler fixture no longer matches the authored ten-node network");
            int[] route = new[] { 0, 1, 3, 5, 9, 7 };
            CommandKind[] commands = new[] { CommandKind.Start, CommandKind.Move, CommandKind.Move, CommandKind.Move, CommandKind.Empty, CommandKind.PushTrain };
            for (int i = 0; i < route.Length; i++)
            {
                BrainNode node = hauler.brain.nodes.Find(delegate(BrainNode n) { return n.id == route[i]; });
                // Each node must exist, carry the expected command and, except for the last, list
                // the next route node among its successors.
                Require(node != null && node.command == commands[i] && (i == route.Length - 1 || Array.IndexOf(node.next, route[i + 1]) >= 0), "Authored hauler push route changed at node " + route[i]);
            }
            foreach (int nodeId in new[] { 1, 3, 5, 7 }) Require(controller.Simulation.SetCarrot(nodeId, true), "Could not reinforce hauler route node " + nodeId);
            hauler.position = new Vector2Int(0, TrainLayout.RailY(controller.Simulation.Config) - 3);
            Require(TrainLayout.RearHitch(controller.Simulation.Config, 0).x == -1, "Hauler fixture lost the outside-grid rear hitch");
        }

        /// <summary>
        /// Tracks the late runner, robot 0, through the second departure, using its visual entry
        /// from the view's private robots dictionary. Before boarding it checks per-renderer shader
        /// columns. On the boarding frame it checks the landing jump and a bounded step. Once
        /// landed, it checks alignment with its platform cell.
        /// </summary>
        private void CheckLateBoarding(SimSnapshot state)
        {
            RobotState late = state.robots[0];
            object visual = GetViewField<IDictionary>("robots")[late.id];
            Transform root = VisualField<Transform>(visual, "root");
            Renderer[] renderers = VisualField<Renderer[]>(visual, "renderers");
            bool jumping = VisualField<bool>(visual, "boardingJump");
            Require(root.gameObject.activeInHierarchy, "Returning robot visual was disabled");
            if (!late.boarded)
            {
                // Unboarded frames are counted; the win condition needs more than two.
                lateRunnerFrames++;
                // Each renderer must carry the robot's own logical column in its
                // property block, not the shared actor batch's.
                Require(late.position.x >= state.collapsedColumns, "Late runner fixture entered destroyed ground");
                foreach (Renderer renderer in renderers)
                {
                    renderer.GetPropertyBlock(actorProperties);
                    Require(Mathf.Abs(actorProperties.GetFloat("_CellColumn") - late.position.x) < 0.001f,
                        "Returning robot shader lost its own logical cell (sprite batching regression)");
                }
                // The rendered half catches any future regression where the
                // runner is visible in simulation but its materials hide it.
                if (lateRunnerFrames >= 2 && state.collapsedColumns > 0) QueueCapture("late-runner");
            }
            else if (!workerWasBoarded)
            {
                // Only the first frame after boarding, when workerWasBoarded is still false,
                // requires the jump flag.
                Require(jumping, "Newly boarded runner snapped onto the moving train without a landing transition");
                // While chasing the old cell, one rendered frame should
                // close a bounded fraction of the distance; an absolute
                // teleport would fail here.
                if (trackedWorkerVisual)
                {
                    // A step shorter than 1.1 units between rendered frames rules out jumping a
                    // whole cell at once.
                    Require(Vector3.Distance(root.localPosition, previousWorkerVisual) < 1.1f, "Boarding moved a full extra cell in one rendered frame");
                }
                QueueCapture("boarding-jump");
            }
            // Every frame with the jump flag set counts towards the win condition's boarding
            // frames.
            if (jumping) { boardingJumpFrames++; }
            if (late.boarded && !jumping)
            {
                // The logical column is shifted by the gap between visual and logical train
                // offset. Column 5 with visual offset 3.4 and logical offset 3 expects x = 5.4.
                float expected = late.position.x + controller.VisualTrainOffset - state.trainOffset;
                Require(Mathf.Abs(root.localPosition.x - expected) < 0.01f, "Landed rider drifted away from its current platform cell");
            }
            // Kept for the next frame's step-distance check.
            previousWorkerVisual = root.localPosition;
            trackedWorkerVisual = true;
            workerWasBoarded = late.boarded;
        }

        /// <summary>
        /// Reads a public or non-public instance field from the visual object's runtime type, and
        /// throws MissingFieldException if it is absent.
        /// </summary>
        private static T VisualField<T>(object visual, string name)
        {
            FieldInfo field = visual.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (field == null) { throw new MissingFieldException(visual.GetType().Name, name); }
            return (T)field.GetValue(visual);
        }

        /// <summary>
        /// Only non-public instance fields of PrototypeWorldView are found; a missing name throws
        /// and fails the check.
        /// </summary>
        private T GetViewField<T>(string name)
        {
            FieldInfo field = typeof(PrototypeWorldView).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(typeof(PrototypeWorldView).Name, name);
            return (T)field.GetValue(view);
        }

        private void SetViewField(string name, object value)
        {
            FieldInfo field = typeof(PrototypeWorldView).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(typeof(PrototypeWorldView).Name, name);
            field.SetValue(view, value);
        }

        /// <summary>
        /// Each key is captured at most once. pendingCaptures rises before the coroutine starts,
        /// and Finish waits for it to fall back to zero.
        /// </summary>
        private void QueueCapture(string key) { if (!captures.Add(key)) return; pendingCaptures++; StartCoroutine(Capture(key)); }

        private IEnumerator Capture(string key)
        {
            // Waiting for the end of the frame lets the capture run after this frame's rendering.
            yield return new WaitForEndOfFrame();
            Texture2D shot = null;
            RenderTexture target = null, previousTarget = null, previousActive = RenderTexture.active;
            Camera camera = null;
            try
            {
                camera = GetViewField<Camera>("worldCamera");
                previousTarget = camera.targetTexture;
                // Sizes below 64 are raised to 64, so capture textures never fall below 64 pixels
                // on a side.
                int width = Mathf.Max(64, Screen.width), height = Mathf.Max(64, Screen.height);
                // The camera renders into a temporary texture, which is then read back; the
                // finally block restores the camera target and the active texture.
                target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = target; camera.Render(); RenderTexture.active = target;
                shot = new Texture2D(width, height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false); shot.Apply();
                Color32[] pixels = shot.GetPixels32();
                // At most about 2,000 pixels are sampled. At 1920x1080 the stride is 1012, giving
                // about 2,050 samples, and at least 16 must differ from the first pixel by a
                // channel-sum difference over 16.
                Color32 first = pixels[0]; int changed = 0; int stride = Mathf.Max(1, pixels.Length / 2048);
                for (int i = 0; i < pixels.Length; i += stride)
                    if (Mathf.Abs(pixels[i].r - first.r) + Mathf.Abs(pixels[i].g - first.g) + Mathf.Abs(pixels[i].b - first.b) > 16) changed++;
                Require(changed >= 16, "Uniform or black rendered capture: " + key);
                // The runner check reuses this render and restores the original pixels before the
                // PNG is written.
                if (key == "late-runner") { CheckRenderedRunner(camera, shot, pixels, width, height); }
                string path = Path.Combine(captureDirectory, "journey-" + key + ".png");
                File.WriteAllBytes(path, shot.EncodeToPNG());
                Debug.Log("EMBER_RAIL_JOURNEY_CAPTURE " + path);
            }
            catch (Exception ex)
            {
                // Capture failures do not throw; they are counted and make Finish report failure.
                failedCaptures++;
                Debug.LogException(ex);
            }
            finally
            {
                if (camera != null) camera.targetTexture = previousTarget;
                RenderTexture.active = previousActive;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (shot != null) Destroy(shot);
                // Runs on success or failure, so Finish's wait always ends unless the coroutine
                // itself never completes.
                pendingCaptures--;
            }
        }

        /// <summary>
        /// Re-renders the same camera with the late runner's visual hidden and counts pixels whose
        /// channel-sum difference exceeds 24. This attributes the visible change to the robot
        /// alone.
        /// </summary>
        private void CheckRenderedRunner(Camera camera, Texture2D texture, Color32[] original, int width, int height)
        {
            RobotState late = controller.Simulation.State.robots[0];
            Require(!late.boarded, "Visibility capture missed the running robot");
            object visual = GetViewField<IDictionary>("robots")[late.id];
            Transform root = VisualField<Transform>(visual, "root");
            bool wasActive = root.gameObject.activeSelf;
            try
            {
                // Compare against its own freshly rendered absence. This isolates
                // the robot's contribution from capsule/ground lighting details.
                root.gameObject.SetActive(false);
                camera.Render();
                texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false); texture.Apply();
                Color32[] without = texture.GetPixels32();
                int changed = 0;
                for (int i = 0; i < original.Length; i++)
                    if (Mathf.Abs(original[i].r - without[i].r) + Mathf.Abs(original[i].g - without[i].g) + Mathf.Abs(original[i].b - without[i].b) > 24) changed++;
                renderedRunnerPixels = changed;
                Require(changed > 8, "Unboarded robot contributed no visible pixels while its cell still existed");
            }
            finally
            {
                // Restores the visual's active state and the original pixels, so the saved
                // screenshot still shows the runner.
                root.gameObject.SetActive(wasActive);
                texture.SetPixels32(original); texture.Apply();
            }
        }

        /// <summary>
        /// Waits up to three real-time seconds for outstanding captures. Any capture still pending
        /// or failed turns the result into a failure before the process exits with code 0 or 1.
        /// </summary>
        private IEnumerator Finish(bool success, string message)
        {
            finishing = true;
            float waitUntil = Time.realtimeSinceStartup + 3f;
            while (pendingCaptures > 0 && Time.realtimeSinceStartup < waitUntil) yield return null;
            if (pendingCaptures > 0) { success = false; message += " screenshots did not complete"; }
            if (failedCaptures > 0) { success = false; message += " failed captures=" + failedCaptures; }
            Debug.Log((success ? "EMBER_RAIL_JOURNEY_OK " : "EMBER_RAIL_JOURNEY_FAILED ") + message);
            Application.Quit(success ? 0 : 1);
        }

        /// <summary>
        /// Accepts both the "--jam-capture-dir=path" form and a separate following argument,
        /// whichever appears first. Otherwise it falls back to a Logs folder under the current
        /// directory.
        /// </summary>
        private static string CaptureDirectory()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--jam-capture-dir=", StringComparison.Ordinal))
                    return Path.GetFullPath(args[i].Substring("--jam-capture-dir=".Length));
                if (args[i] == "--jam-capture-dir" && i + 1 < args.Length)
                    return Path.GetFullPath(args[i + 1]);
            }
            return Path.Combine(Environment.CurrentDirectory, "Logs");
        }

        /// <summary>
        /// All checks throw InvalidOperationException with a common prefix, which LateUpdate and
        /// Capture catch.
        /// </summary>
        private static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException("JOURNEY_CHECK: " + message); }

        private void OnDestroy()
        {
            // Generated maps are runtime instances; destroy them explicitly so
            // repeated headless runs do not leak them.
            foreach (MapDefinition map in generatedMaps)
                if (map != null) Destroy(map);
            // Clearing the static list keeps later instances from seeing destroyed maps.
            generatedMaps.Clear();
        }
    }
}
