/*
 * Runs the game loop for a rail journey: it owns an IRailSimulation and wraps it in a JourneyPhase
 * state machine (menu, arrival, stop, departure, travel, preparation, fuel and event screens,
 * completion). Each frame, Update lets UpdateJourneyShell handle menus, autosave and the
 * fuel-failure slide, then reads keys, scales frame time by Speed and the departure ramp, and
 * calls Simulation.Step once per elapsed tick, switching phase as simulation flags change. The
 * public offset and progress properties turn the phase clocks into smooth positions for rendering.
 * Player actions are gated by CanConfigure, forwarded to the simulation, then saved as per-mode
 * JSON in PlayerPrefs, while a tutorial guide rebuilds its hint from live state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// The negative order runs this script's Awake and Update before scripts at the default order,
    /// so Simulation exists and the phase is already advanced when those scripts read it in the
    /// same frame.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class PrototypeController : MonoBehaviour
    {
        /// <summary>
        /// Read-only source asset. Awake copies it into runtimeConfig, and every tuning change goes
        /// to that copy. ConfigureMode still reads its randomSeed, and Restart in MapPreview does
        /// too.
        /// </summary>
        public GameConfig config;
        public ArtPalette art;
        /// <summary>
        /// ConfigureMode replaces this with a new RailSimulation, so other components must read the
        /// property each time rather than cache the instance.
        /// </summary>
        public IRailSimulation Simulation { get; private set; }
        public JourneyPhase Phase { get; private set; }
        /// <summary>
        /// True only while configuring with the network shown and at least one card in hand;
        /// IsPointerOverRobotControls uses it to decide where the bottom dock starts.
        /// </summary>
        public bool HandVisible => CanConfigure && NetworkVisible && Simulation != null
            && Simulation.GetAvailableCards().Count > 0;
        /// <summary>
        /// Camera input is allowed only at a stop. It stays off during arrival, departure and
        /// travel, even when no overlay is open.
        /// </summary>
        public bool CameraInputEnabled => Phase == JourneyPhase.Stop && !SettingsOpen && !WorkshopOpen && !TutorialVisible && !RecoveryChoiceOpen;
        public bool WorldSelectionEnabled => CanConfigure && !SettingsOpen && !WorkshopOpen
            && !TutorialVisible && !RecoveryChoiceOpen;
        /// <summary>
        /// Looks up the HUD on every read; with no PrototypeHUD on this object it is false, so
        /// nothing blocks input.
        /// </summary>
        private bool RecoveryChoiceOpen
        {
            get { var hud = GetComponent<PrototypeHUD>(); return hud && hud.BlockingWorldInput; }
        }
        public float Speed { get; private set; } = 1f;
        /// <summary>
        /// Starts true, but InitializeJourney clears it for the menu and for MapPreview. Restart
        /// sets it back to true.
        /// </summary>
        public bool Paused { get; private set; } = true;
        public bool RobotSelected { get; private set; } = true;
        public bool NetworkVisible { get; private set; } = true;
        /// <summary>
        /// -1 means no card is selected. Most phase changes, whistles and settings reset it to -1
        /// so a stale selection cannot be played later.
        /// </summary>
        public int SelectedCardId { get; private set; } = -1;
        public string TutorialText { get; private set; } = "";
        public string TutorialTitle { get; private set; } = "Механик";
        public string TutorialFocus { get; private set; } = "";
        /// <summary>
        /// InitializeJourney overwrites all three volumes from PlayerPrefs and clamps them to 0..1;
        /// the defaults below only apply when a key is absent.
        /// </summary>
        public float MasterVolume { get; private set; } = DefaultMasterVolume;
        public float EffectsVolume { get; private set; } = DefaultEffectsVolume;
        public float AmbienceVolume { get; private set; } = DefaultAmbienceVolume;
        public const float DefaultMasterVolume = 0.50301397f;
        public const float DefaultEffectsVolume = 0.10460968f;
        public const float DefaultAmbienceVolume = 0.2548763f;
        /// <summary>
        /// Holds both modal lesson ids and guide step keys such as g0-wood. It is written into
        /// JourneySave.seen and restored by LoadActiveSavedRun, so hints seen once stay hidden
        /// after a reload.
        /// </summary>
        private readonly HashSet<string> seenTutorials = new HashSet<string>();
        /// <summary>
        /// Map copies made in InitializeTutorialConfig. This controller owns them and destroys them
        /// in OnDestroy.
        /// </summary>
        private readonly List<MapDefinition> runtimeMaps = new List<MapDefinition>();
        /// <summary>
        /// Checkpoint strings from Simulation.CaptureCheckpoint: stopCheckpoint is taken on arrival
        /// at a stop and used by RetryStop; preparationCheckpoint is taken when preparation starts
        /// or an event resolves and used by RetryPreparation.
        /// </summary>
        private string stopCheckpoint;
        private string preparationCheckpoint;
        private string pendingTutorialId;
        private JourneySave savedRun;
        /// <summary>
        /// One save per run mode, so the menu can offer Continue for both Tutorial and Roguelike;
        /// savedRun is the entry for the active mode.
        /// </summary>
        private readonly Dictionary<RunMode, JourneySave> modeSaves = new Dictionary<RunMode, JourneySave>();
        /// <summary>
        /// Scroll position shown in the menu, preparation, fuel-emergency and event phases.
        /// UpdateJourneyShell advances it at cruiseUnitsPerSecond, so the train keeps rolling while
        /// the simulation is idle.
        /// </summary>
        private float cruiseOffset;
        private float autosaveElapsed;
        /// <summary>
        /// Cells per real second at the last capture. It is set from live travel speed so screens
        /// after travel keep the same visual pace.
        /// </summary>
        private float cruiseUnitsPerSecond = 2.4f;
        private float arrivalEntrySpeed = 2.4f;
        /// <summary>
        /// The copied tutorial map array, kept so ConfigureMode can put it back into
        /// runtimeConfig.maps when switching modes.
        /// </summary>
        private MapDefinition[] tutorialRoute;
        /// <summary>
        /// -10000 means no collapse front is visible. VisualCollapseFront treats any value below
        /// -1000 as unset.
        /// </summary>
        private float finalCollapseFront = -10000f;
        private string lastLoggedEvent = "";
        private float fuelFailureElapsed;
        private float fuelFailureStart;
        /// <summary>
        /// Serialized with JsonUtility into PlayerPrefs. LoadMenuSaves accepts versions 7 and 8.
        /// For version 8 the phase field is used on resume, and for older saves ContinueSavedRun
        /// falls back to inPreparation.
        /// </summary>
        [Serializable]
        private sealed class JourneySave
        {
            public int version = 8;
            public RunMode mode;
            public JourneyPhase phase;
            public string route;
            public string resume;
            public string stop;
            public string preparation;
            public string lesson;
            public string lessonText;
            public string lessonFocus;
            public List<string> seen = new List<string>();
            public bool inPreparation;
            public float cruiseSpeed;
            public float playbackSpeed;
            public float departurePace;
        }
        /// <summary>
        /// Fraction of the current tick already elapsed, 0..1; the tick length is floored at 0.05 s
        /// so a zero setting cannot divide by zero.
        /// </summary>
        public float TickFraction => Mathf.Clamp01(elapsed/Mathf.Max(.05f, Simulation.Config.tickSeconds));
        /// <summary>
        /// Playback multiplier that eases from 1 up to departureSpeedMultiplier with a smoothstep
        /// over departureAccelerationSeconds. Example: ramp 2 s, multiplier 3, clock 1 s gives t =
        /// 0.5, smoothstep 0.5, result 2. Outside Departure and Travel it is 1.
        /// </summary>
        public float DeparturePlaybackMultiplier
        {
            get
            {
                if (Phase != JourneyPhase.Departure && Phase != JourneyPhase.Travel) return 1f;
                float t = Mathf.Clamp01(departurePaceClock
                    / Mathf.Max(.1f, Simulation.Config.departureAccelerationSeconds));
                return Mathf.Lerp(1f,
                    Mathf.Max(1f, Simulation.Config.departureSpeedMultiplier),
                    t * t * (3 - 2 * t));
            }
        }
        /// <summary>
        /// Normalized progress of the current transition. Arrival and Travel divide their clocks by
        /// the configured durations. Departure divides the train offset by the distance from the
        /// passenger start to the map width, and other phases report 1.
        /// </summary>
        public float TransitionProgress
        {
            get
            {
                if (Phase==JourneyPhase.Arrival) return Mathf.Clamp01(arrivalElapsed/Mathf.Max(.1f,Simulation.Config.arrivalSeconds));
                if (Phase==JourneyPhase.Travel) return Mathf.Clamp01(travelElapsed/Mathf.Max(.1f,Simulation.Config.travelSeconds));
                if (Phase==JourneyPhase.Departure) return Mathf.Clamp01(VisualTrainOffset/Mathf.Max(1,Simulation.Config.width-TrainLayout.PassengerStart(Simulation.Config,0)));
                return 1f;
            }
        }
        /// <summary>
        /// Negative offset that shrinks to 0 as arrival completes, so the train slides into its
        /// stop position; outside Arrival it is 0.
        /// </summary>
        public float ArrivalOffset
        {
            get { return Phase!=JourneyPhase.Arrival ? 0 : ArrivalMotionOffset(TransitionProgress); }
        }
        /// <summary>
        /// Position of the collapse front in cells. It stays off-screen until the stop's tick
        /// budget runs out, then advances about one cell per tick. Example: stopTicks 100, tick
        /// 102, TickFraction 0.5 gives relative 2.5 and front 2.0. In Travel the front stays fixed
        /// in world space while the train moves, so the saved front is shifted by the distance
        /// travelled.
        /// </summary>
        public float VisualCollapseFront
        {
            get
            {
                if (Simulation==null || Simulation.State.tick<Simulation.Config.stopTicks)
                    return -10000;
                if (Phase==JourneyPhase.Complete) return finalCollapseFront;
                if (Phase==JourneyPhase.Travel)
                    return finalCollapseFront<-1000 ? finalCollapseFront
                        : finalCollapseFront+VisualTrainOffset-travelStartOffset;
                float relative = Simulation.State.tick-Simulation.Config.stopTicks+TickFraction;
                // When departure was forced at the deadline, the front uses the same eased curve
                // as the train so both start from rest together; after a voluntary departure it
                // moves linearly.
                float distance = departureStartedAtDeadline ? DepartureDistance(relative)
                    : Mathf.Max(0f, relative);
                return distance-.5f;
            }
        }
        /// <summary>
        /// Ease-in that starts at zero speed and joins the linear path at one cell with matching
        /// value and slope: c^2(2-c) has slope 4c-3c^2, which is 1 at c = 1. Example: 0.5 cells in
        /// gives 0.375.
        /// </summary>
        private static float DepartureDistance(float cells)
        {
            cells = Mathf.Max(0f, cells);
            return cells >= 1f
                ? cells
                : cells*cells*(2f-cells);
        }
        /// <summary>
        /// Single source for where the train is drawn in each phase. Cruise phases use
        /// cruiseOffset, fuel failure uses its own slide, Arrival uses the easing offset, and
        /// Departure and Travel extrapolate from their start offsets. Stop uses the animated push
        /// value, and any other phase falls back to the simulated trainOffset.
        /// </summary>
        public float VisualTrainOffset
        {
            get {
                if (Phase == JourneyPhase.MainMenu || Phase == JourneyPhase.Preparation || Phase == JourneyPhase.FuelEmergency || Phase == JourneyPhase.JourneyEvent) return cruiseOffset;
                if (Phase == JourneyPhase.FuelFailure) return fuelFailureStart + FailureTravelDistance;
                if (Phase==JourneyPhase.Arrival) return ArrivalOffset;
            if (Phase==JourneyPhase.Departure)
            {
                // Measures departure in ticks so the visual train matches the simulation's one
                // cell per tick once DepartureDistance becomes linear.
                float relative = departureElapsed/Mathf.Max(.05f,Simulation.Config.tickSeconds);
                // The gap between where the stopped train was drawn and the simulated offset fades
                // out over PushAnimationSeconds, so an unfinished push animation does not snap at
                // departure.
                float correction = 1f - Mathf.SmoothStep(0f,1f,
                    Mathf.Clamp01(departureElapsed/PushAnimationSeconds));
                return departureBaseOffset+DepartureDistance(relative)
                    +departureVisualCorrection*correction;
            }
                if (Phase==JourneyPhase.Complete && Simulation.State.departing)
                    return finalVisualOffset;
                if (Phase==JourneyPhase.Travel)
                {
                    float distance = travelElapsed/Mathf.Max(.05f,Simulation.Config.tickSeconds);
                    return travelStartOffset+distance;
                }
                if (Phase==JourneyPhase.Stop) return stoppedTrainVisual;
                return Simulation==null ? 0 : Simulation.State.trainOffset;
            }
        }
        /// <summary>
        /// Phase clocks, all in scaled seconds. elapsed holds the remainder within the current
        /// tick, and departurePaceClock drives the departure speed ramp. Each is zeroed by
        /// ResetJourneyClocks or on the matching phase entry.
        /// </summary>
        private float elapsed, arrivalElapsed, departureElapsed, travelElapsed, travelStartOffset, finalVisualOffset, departureBaseOffset, departureVisualCorrection, departurePaceClock;
        /// <summary>
        /// Stop push animation: the train is drawn easing from pushFrom to pushTo whenever a step
        /// moves the simulated offset.
        /// </summary>
        private float stoppedTrainVisual, pushFrom, pushTo, pushElapsed;
        /// <summary>
        /// A push lasts 35% of a tick, so it finishes before the next step can start a new one; the
        /// 0.05 s floor avoids a zero divisor.
        /// </summary>
        private float PushAnimationSeconds => Mathf.Max(.05f,
            Simulation.Config.tickSeconds*.35f);
        /// <summary>
        /// Set when the simulation starts departing on its own at the deadline, as opposed to a
        /// player Depart; it picks the collapse-front curve.
        /// </summary>
        private bool departureStartedAtDeadline;
        /// <summary>
        /// Integral of the eased multiplier, giving how much simulated time has passed after clock
        /// real seconds. Below the ramp its derivative is 1+(max-1)(3u^2-2u^3), which is the
        /// smoothstep. Past the ramp it grows linearly at max. Example: ramp 2, max 3: clock 1
        /// gives 1.375, clock 2 gives 4, clock 3 gives 7.
        /// </summary>
        internal static float DepartureTimeline(float clock, float maximum, float ramp)
        {
            clock = Mathf.Max(0f, clock);
            maximum = Mathf.Max(1f, maximum);
            ramp = Mathf.Max(.1f, ramp);
            if (clock >= ramp) return ramp*(1f+maximum)*.5f+(clock-ramp)*maximum;
            float u = clock/ramp;
            return clock+(maximum-1f)*ramp*(u*u*u-.5f*u*u*u*u);
        }
        /// <summary>
        /// Turns a frame delta into simulated time during Departure and Travel. Inside the ramp it
        /// returns the difference of two timeline values, so a frame that crosses the ramp end is
        /// split exactly. After the ramp the clock stops advancing and deltas are simply
        /// multiplied.
        /// </summary>
        private float AccelerateDeparture(float delta)
        {
            if (Phase!=JourneyPhase.Departure && Phase!=JourneyPhase.Travel)
                return delta;
            float ramp = Simulation.Config.departureAccelerationSeconds;
            float maximum = Simulation.Config.departureSpeedMultiplier;
            if (departurePaceClock>=Mathf.Max(.1f,ramp))
                return delta*Mathf.Max(1,maximum);
            float before = DepartureTimeline(departurePaceClock,maximum,ramp);
            departurePaceClock += delta;
            return DepartureTimeline(departurePaceClock,maximum,ramp)-before;
        }
        /// <summary>
        /// Smoke mode runs simulation checks on the third frame and exits; smokeFrames counts
        /// frames until then.
        /// </summary>
        bool smoke; int smokeFrames;
        private GameConfig runtimeConfig;

        /// <summary>
        /// Set-up order matters: the map copies and flag overrides must be applied to runtimeConfig
        /// before RailSimulation is built from it. InitializeJourney then needs that simulation for
        /// trainOffset and saves. Check components are added last, once the phase is known.
        /// </summary>
        void Awake()
        {
            if (!config) config = ScriptableObject.CreateInstance<GameConfig>();
            if (!art) art = ScriptableObject.CreateInstance<ArtPalette>();
            runtimeConfig = Instantiate(config);
            InitializeTutorialConfig();
            // Adds the hauler through a command-line switch or a URL query part, so a player build
            // can turn it on without editing the asset.
            if (Array.Exists(Environment.GetCommandLineArgs(),a=>a=="--jam-hauler")
                || Array.Exists(Application.absoluteURL.Split('?','&','#'),part=>part=="hauler=1"))
                runtimeConfig.includeHauler=true;
            if (JourneyPresentationChecks.Requested)
            {
                JourneyPresentationChecks.Configure(runtimeConfig);
                runtimeConfig.tutorialMode=false;
                runtimeConfig.runMode=RunMode.MapPreview;
            }
            if (TutorialPresentationChecks.Requested)
            {
                runtimeConfig.tutorialMode = true; runtimeConfig.tickSeconds = .035f;
                runtimeConfig.arrivalSeconds = runtimeConfig.travelSeconds = .75f;
            }
            if (SpecialistPresentationChecks.Requested)
                SpecialistPresentationChecks.Configure(runtimeConfig);
            // Any config that is neither tutorial nor roguelike is forced into MapPreview, so only
            // three modes ever reach the simulation.
            if (!runtimeConfig.tutorialMode && runtimeConfig.runMode != RunMode.Roguelike)
                runtimeConfig.runMode = RunMode.MapPreview;
            tutorialRoute = runtimeConfig.maps;
            Simulation=new RailSimulation(runtimeConfig);
            InitializeJourney();
            gameObject.AddComponent<PrototypeAudio>();
            gameObject.AddComponent<PrototypeMusic>();
            // Caps the frame rate at 60; Update still works from the real unscaled delta, so
            // timing does not depend on this cap.
            Application.targetFrameRate=60;
            smoke=Array.Exists(Environment.GetCommandLineArgs(),a=>a=="--jam-smoke");
            Debug.Log("EMBER_RAIL_READY version="+Application.version+" seed="+config.randomSeed);
            if (JourneyPresentationChecks.Requested) gameObject.AddComponent<JourneyPresentationChecks>();
            if (TutorialPresentationChecks.Requested) gameObject.AddComponent<TutorialPresentationChecks>();
            if (SpecialistPresentationChecks.Requested) gameObject.AddComponent<SpecialistPresentationChecks>();
            if (JourneyV09PresentationChecks.Requested) gameObject.AddComponent<JourneyV09PresentationChecks>();
            if (AudioPresentationChecks.Requested) gameObject.AddComponent<AudioPresentationChecks>();
            if (PatchPresentationChecks.Requested) gameObject.AddComponent<PatchPresentationChecks>();
            if (Patch094PresentationChecks.Requested) gameObject.AddComponent<Patch094PresentationChecks>();
            if (JourneyContinuityPresentationChecks.Requested) gameObject.AddComponent<JourneyContinuityPresentationChecks>();
            if (AudioGainPresentationChecks.Requested) gameObject.AddComponent<AudioGainPresentationChecks>();
            if (WorkshopPresentationChecks.Requested) gameObject.AddComponent<WorkshopPresentationChecks>();
            if (TutorialGuidePresentationChecks.Requested) gameObject.AddComponent<TutorialGuidePresentationChecks>();
            if (MusicPlaybackChecks.Requested) gameObject.AddComponent<MusicPlaybackChecks>();
            if (UiPresentationChecks096.Requested) gameObject.AddComponent<UiPresentationChecks096>();
            if (ArtworkPresentationChecks.Requested) gameObject.AddComponent<ArtworkPresentationChecks>();
        }

        /// <summary>
        /// Releases generated maps held by the simulation and destroys the map and config copies
        /// this object created. The null checks skip entries that Unity already destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (Simulation is RailSimulation owned) owned.ReleaseGeneratedMaps();
            foreach(MapDefinition map in runtimeMaps) if(map) Destroy(map);
            if(runtimeConfig) Destroy(runtimeConfig);
        }

        public const float DefaultMusicVolume = 0.30177295f;
        public float MusicVolume { get; private set; } = DefaultMusicVolume;

        /// <summary>
        /// Per-frame driver. After the shell and hotkeys it converts capped real time into
        /// simulated time and runs whole ticks. Phases that only animate (Arrival, Travel) return
        /// early, and Stop and Departure share the tick loop.
        /// </summary>
        void Update()
        {
            // Smoke mode never advances the journey; it waits until the third frame so the scene
            // has finished loading, logs the check result and quits with code 0, or with 1 on an
            // exception.
            if(smoke)
            {
                if(++smokeFrames==3)
                {
                    try{Debug.Log(SimulationChecks.Run(config));Debug.Log("EMBER_RAIL_RUNTIME_OK");Application.Quit(0);}
                    catch(Exception e){Debug.LogException(e);Application.Quit(1);}
                }
                return;
            }
            // When the shell reports it handled the frame (menu, preparation, overlays, fuel
            // failure), no hotkeys or ticks run this frame.
            if(UpdateJourneyShell()) return;
            if(RecoveryChoiceOpen) return;
            if(Input.GetKeyDown(KeyCode.Space))TogglePause();
            if(Input.GetKeyDown(KeyCode.Alpha1))SetSpeed(.5f);
            if(Input.GetKeyDown(KeyCode.Alpha2))SetSpeed(1);
            if(Input.GetKeyDown(KeyCode.Alpha3))SetSpeed(2);
            if(Input.GetKeyDown(KeyCode.Alpha4))SetSpeed(3);
            if(Input.GetKeyDown(KeyCode.F))Whistle();
            if(Input.GetKeyDown(KeyCode.Tab))ToggleNetwork();
            if(Input.GetKeyDown(KeyCode.Escape))
            {
                if(SelectedCardId>=0)CancelCard();
                else ShowSettings(true);
            }
            // R restarts only after the run has ended, so a stray key press cannot wipe a live
            // run.
            if(Input.GetKeyDown(KeyCode.R)&&Simulation.State.status!=RunStatus.Playing)Restart();
            // Every blocking state stops time here. Hotkeys above still work while paused, so the
            // player can change speed or open settings.
            if(Paused||SettingsOpen||TutorialVisible||TutorialGuideBlocksTime||RecoveryChoiceOpen||Simulation.State.status!=RunStatus.Playing)return;

            // Frame time is capped at 0.1 s, so a hitch cannot jump the simulation far, then
            // scaled by Speed and the departure ramp. Example: 30 fps with Speed 2 gives 0.067 s
            // before the ramp.
            float advance=AccelerateDeparture(Mathf.Min(.1f,Time.unscaledDeltaTime)*Speed);
            if(Phase==JourneyPhase.Arrival)
            {
                arrivalElapsed+=advance;
                // When arrival finishes, the stop phase begins and elapsed restarts from 0, so the
                // first stop tick gets a full tick of time.
                if(arrivalElapsed>=Mathf.Max(.1f,Simulation.Config.arrivalSeconds))
                {
                    Phase=JourneyPhase.Stop; elapsed=0;
                    ResetStoppedTrainVisual();
                    OnStopArrived();
                    Debug.Log("EMBER_RAIL_ARRIVED stop="+Simulation.State.stopIndex);
                }
                return;
            }
            if(Phase==JourneyPhase.Travel)
            {
                travelElapsed+=advance;
                if(travelElapsed>=Mathf.Max(.1f,Simulation.Config.travelSeconds))
                {
                    // Clamping travelElapsed pins the end position to exactly travelSeconds of
                    // motion, so the offset saved next does not overshoot.
                    travelElapsed=Mathf.Max(.1f,Simulation.Config.travelSeconds);
                    finalVisualOffset=VisualTrainOffset;
                    finalCollapseFront=VisualCollapseFront;
                    // Mid-route legs go to Preparation while the train is still moving. Only the
                    // last leg, or MapPreview, calls CompleteTravel here directly.
                    if (CurrentMode != RunMode.MapPreview
                        && Simulation.State.stopIndex+1 < (Simulation.IsRoguelike ? runtimeConfig.rogueStopCount : RouteMaps.Length)) {
                        EnterPreparation();
                        return;
                    }
                    // The cruise speed and the arrival entry speed are captured while Phase is
                    // still Travel, so the arrival eases out from the real travel speed.
                    CaptureCruiseMotion();
                    PrepareArrivalMotion();
                    bool arrived=Simulation.CompleteTravel();
                    LogEvent();
                    // CompleteTravel returns false at the end of the route or when the fare cannot
                    // be paid; a pending fuel emergency is checked before treating the run as
                    // complete.
                    if(arrived)
                    {
                        Phase=JourneyPhase.Arrival;
                        arrivalElapsed=elapsed=departureElapsed=travelElapsed=departurePaceClock=0f;
                        finalCollapseFront=-10000f;
                        departureStartedAtDeadline=false;
                        SelectedCardId=-1;
                        NetworkVisible=true;
                    }
                    else if (Simulation.State.fuelEmergency) HandleUnpaidJourney();
                    else {Phase=JourneyPhase.Complete; OnRouteFinished();}
                }
                return;
            }
            if(Phase==JourneyPhase.Departure) departureElapsed+=advance;
            else if(Phase==JourneyPhase.Stop)
            {
                // The stop push animation advances with simulated time, so it pauses and speeds up
                // with the rest of the stop.
                pushElapsed+=advance;
                float progress=Mathf.Clamp01(pushElapsed/PushAnimationSeconds);
                stoppedTrainVisual=Mathf.Lerp(pushFrom,pushTo,
                    Mathf.SmoothStep(0f,1f,progress));
            }
            elapsed+=advance;
            float tick=Mathf.Max(.05f,Simulation.Config.tickSeconds);
            // Complete every simulated tick in long live frames. A time-scale update
            // must never renumber work, fuel or cards into fewer brain cycles.
            int steps=0;
            // Allows at least 12 ticks per frame, or more if one frame holds more. Example: tick
            // 0.035 s and advance 0.3 s give ceil(8.6) = 9, so the limit is 12. Time beyond the
            // limit stays in elapsed and runs next frame instead of being dropped.
            int maximumSteps=Mathf.Max(12,Mathf.CeilToInt(advance/tick));
            while(elapsed>=tick&&steps++<maximumSteps)
            {
                elapsed-=tick;
                Simulation.Step();
                // The simulation may start departing by itself at the deadline. The visual
                // correction keeps the drawn train where the push animation left it, and
                // departureElapsed keeps the leftover tick time.
                if(Simulation.State.departing && Phase==JourneyPhase.Stop)
                {
                    departureBaseOffset=Simulation.State.trainOffset;
                    departureVisualCorrection=stoppedTrainVisual-departureBaseOffset;
                    Phase=JourneyPhase.Departure; departureElapsed=elapsed;SelectedCardId=-1;
                    departurePaceClock=0f;
                    departureStartedAtDeadline=true;
                }
                else if(Phase==JourneyPhase.Stop
                    && !Mathf.Approximately(pushTo,Simulation.State.trainOffset))
                {
                    pushFrom=stoppedTrainVisual;
                    pushTo=Simulation.State.trainOffset;
                    pushElapsed=0f;
                }
                LogEvent();
                CheckTutorialEvents();
                // A win or loss ends the stop at once. The final offset and front are frozen so
                // Complete keeps showing the last frame.
                if(Simulation.State.status!=RunStatus.Playing)
                {finalVisualOffset=VisualTrainOffset;
                    finalCollapseFront=VisualCollapseFront;
                    Phase=JourneyPhase.Complete;elapsed=0;return;}
                // journeyReady means the stop's work is paid for and travel can begin; outside
                // MapPreview, BeginPreparation charges the fare and a failure goes to the
                // fuel-emergency path.
                if(Simulation.State.journeyReady)
                {
                    travelStartOffset=VisualTrainOffset;
                    finalCollapseFront=VisualCollapseFront;
                    travelElapsed=elapsed=0;
                    if (CurrentMode != RunMode.MapPreview && !Simulation.BeginPreparation()) {
                        HandleUnpaidJourney();
                        return;
                    }
                    CaptureCruiseMotion();
                    Phase=JourneyPhase.Travel;
                    // Travel is saved as if already in preparation, so quitting during the travel
                    // animation resumes at the next preparation screen.
                    SavePaidTravel();
                    return;
                }
                // Stops running further ticks in this frame once a lesson or blocking guide
                // appears, so the player sees the state that triggered it.
                if(TutorialVisible || TutorialGuideBlocksTime)break;
            }
        }

        /// <summary>
        /// Logs only when the simulation's last event text changes, so one event is not printed
        /// once per tick.
        /// </summary>
        private void LogEvent()
        {
            if(Simulation.State.lastEvent==lastLoggedEvent)return;
            lastLoggedEvent=Simulation.State.lastEvent;
            Debug.Log("EMBER_RAIL_EVENT stop="+Simulation.State.stopIndex+" tick="+Simulation.State.tick+" "+lastLoggedEvent);
        }

        /// <summary>
        /// The menu and preparation phases ignore pause; there is no simulation clock to stop in
        /// them.
        /// </summary>
        public void TogglePause() { if(Simulation.State.status==RunStatus.Playing && Phase!=JourneyPhase.MainMenu && Phase!=JourneyPhase.Preparation) Paused=!Paused; }
        public void ToggleNetwork() { if (CanConfigure) NetworkVisible=!NetworkVisible; }
        /// <summary>
        /// Speed is kept between 0.5 and 3. Callers outside the hotkeys may pass any value.
        /// </summary>
        public void SetSpeed(float value)
        {
            Speed=Mathf.Clamp(value,.5f,3f);
        }
        /// <summary>
        /// Selecting the selected card again deselects it; ids not in the current hand are ignored.
        /// </summary>
        public void SelectCard(int id)
        {
            if(CanConfigure && Simulation.GetAvailableCards().Exists(c=>c.id==id))
                SelectedCardId=SelectedCardId==id?-1:id;
        }
        public void CancelCard() { SelectedCardId=-1; }

        /// <summary>
        /// With a card selected, a node click plays it on that node. After a carrot is played, the
        /// next carrot in hand is selected automatically so several can be placed in a row. With no
        /// card selected, the click toggles the node's reward flag instead.
        /// </summary>
        public void ClickNode(int id)
        {
            if (!CanConfigure) return;
            if(SelectedCardId>=0)
            {
                CardState selectedCard=Simulation.GetAvailableCards().Find(c=>c.id==SelectedCardId);
                if(Simulation.PlayCard(SelectedCardId,id))
                {
                    CardState replacementCarrot=selectedCard!=null
                        && selectedCard.kind==CardKind.Carrot
                        ? Simulation.GetAvailableCards().Find(c=>c.kind==CardKind.Carrot)
                        : null;
                    SelectedCardId=replacementCarrot!=null ? replacementCarrot.id : -1;
                    GetComponent<PrototypeAudio>()?.InterfaceCue(GameSoundCue.Card);
                    NotifyConfigurationChanged();
                }
            }
            else
            {
                ToggleCarrot(id);
            }
        }

        /// <summary>
        /// The default slot -1 is passed to PlayCard unchanged, leaving slot choice to the
        /// simulation; only Upgrade cards are accepted here.
        /// </summary>
        public void UseSelectedUpgrade(int slot=-1)
        {
            if(!CanInstallUpgrades || SelectedCardId<0)return;
            CardState card=Simulation.GetAvailableCards().Find(c=>c.id==SelectedCardId);
            if(card==null||card.kind!=CardKind.Upgrade)return;
            if(Simulation.PlayCard(SelectedCardId,slot))
            {SelectedCardId=-1;GetComponent<PrototypeAudio>()?.InterfaceCue(GameSoundCue.Card);NotifyConfigurationChanged();}
        }
        public void RemoveUpgrade(int slot)
        {
            if(CanInstallUpgrades && Simulation.RemoveUpgrade(slot))
            {GetComponent<PrototypeAudio>()?.InterfaceCue(GameSoundCue.Card);NotifyConfigurationChanged();}
        }

        /// <summary>
        /// Saves before quitting; SaveProgress itself decides whether the current phase is worth
        /// saving.
        /// </summary>
        public void QuitGame()
        {
            SaveProgress();
            Application.Quit();
        }
        public void RemoveCommand(int id)
        {
            if(CanConfigure && Simulation.RemoveCommand(id))
            {GetComponent<PrototypeAudio>()?.InterfaceCue(GameSoundCue.Card);NotifyConfigurationChanged();}
        }

        /// <summary>
        /// Flips the node's reward wish through the simulation; unknown node ids are ignored.
        /// </summary>
        public void ToggleCarrot(int id)
        {
            if(!CanConfigure)return;
            BrainNode node=Simulation.State.robot.brain.nodes.Find(n=>n.id==id);
            if(node!=null && Simulation.SetCarrot(id,!node.desiredReward))
            {GetComponent<PrototypeAudio>()?.InterfaceCue(GameSoundCue.Card);NotifyConfigurationChanged();}
        }
        public void Whistle()
        {
            if(Phase==JourneyPhase.Stop)
            {
                Simulation.Whistle();
                GetComponent<PrototypeAudio>()?.Whistle();
                SelectedCardId=-1;
            }
        }
        /// <summary>
        /// The simulation is called with any index, but the whistle sound plays only for an index
        /// that is in the robot list.
        /// </summary>
        public void WhistleRobot(int index)
        {
            if(Phase!=JourneyPhase.Stop)return;
            Simulation.Whistle(index);
            if(index>=0&&index<Simulation.State.robots.Count)
                GetComponent<PrototypeAudio>()?.Whistle();
            if(Simulation.State.selectedRobotIndex==index)
                SelectedCardId=-1;
        }
        /// <summary>
        /// A voluntary departure starts the eased motion from rest with the pace clock at 0, and
        /// clears departureStartedAtDeadline so the collapse front stays linear.
        /// </summary>
        public void Depart()
        {
            if(Phase==JourneyPhase.Stop && Simulation.Depart())
            {
                departureBaseOffset=Simulation.State.trainOffset;
                departureVisualCorrection=stoppedTrainVisual-departureBaseOffset;
                Phase=JourneyPhase.Departure; departureElapsed=elapsed=0; Paused=false;
                departurePaceClock=0;
                departureStartedAtDeadline=false;SelectedCardId=-1;
            }
        }
        /// <summary>
        /// Puts the drawn stop position on the simulated offset with no push in progress and no
        /// departure correction left.
        /// </summary>
        private void ResetStoppedTrainVisual()
        {
            stoppedTrainVisual=pushFrom=pushTo=Simulation.State.trainOffset;
            pushElapsed=0;
            departureBaseOffset=departureVisualCorrection=0;
        }
        /// <summary>
        /// Tutorial restarts go to the stop checkpoint and roguelike starts a fresh seeded run;
        /// only MapPreview reaches the simulation restart below.
        /// </summary>
        public void Restart()
        {
            if (IsTutorial) { RetryStop(); return; }
            if (CurrentMode == RunMode.Roguelike) { StartNewRun(); return; }
            Simulation.Restart(config.randomSeed);
            elapsed=arrivalElapsed=departureElapsed=travelElapsed=travelStartOffset
                =finalVisualOffset=departurePaceClock=0;
            finalCollapseFront=-10000f;
            departureStartedAtDeadline=false;
            ResetStoppedTrainVisual();
            // After a restart the run waits at Arrival, paused, until the player unpauses.
            Phase=JourneyPhase.Arrival; NetworkVisible=true; SelectedCardId=-1; lastLoggedEvent=""; Paused=true;RobotSelected=true;
        }
        public void SelectRobot() { SelectRobot(Simulation.State.selectedRobotIndex); }
        /// <summary>
        /// Does nothing outside configuration phases or when the simulation rejects the index; the
        /// card selection is cleared because cards target the selected robot.
        /// </summary>
        public void SelectRobot(int index)
        {
            if(!CanConfigure || !Simulation.SelectRobot(index))return;
            RobotSelected=true;SelectedCardId=-1;
        }

        public void SelectPreset(int index)
        {
            if(CanConfigure && Simulation.SelectPreset(index))
            {SelectedCardId=-1;GetComponent<PrototypeAudio>()?.InterfaceCue(GameSoundCue.Preset);NotifyConfigurationChanged();}
        }

        /// <summary>
        /// The preset is applied only when the robot selection took effect, so a failed selection
        /// never changes another robot's preset.
        /// </summary>
        public void SelectRobotPreset(int robotIndex, int presetIndex)
        {
            SelectRobot(robotIndex);
            if(Simulation.State.selectedRobotIndex==robotIndex) SelectPreset(presetIndex);
        }

        /// <summary>
        /// Decides whether the pointer is on UI and not on the world. Overlays cover everything.
        /// Otherwise the mouse position is mapped into the 1600x900 GUI space with y flipped; for
        /// example (960, 540) on a 1920x1080 window becomes (800, 450). That point is tested
        /// against the guide, recovery button and roster rectangles and the top and bottom bands.
        /// </summary>
        public bool IsPointerOverRobotControls()
        {
            if(SettingsOpen || WorkshopOpen || TutorialVisible || RecoveryChoiceOpen)return true;
            if(!CanConfigure)return false;
            // OnGUI works in a fixed 1600x900 canvas even when the window is larger.
            Vector2 gui=new Vector2(Input.mousePosition.x/Mathf.Max(1,Screen.width)*1600f,
                (Screen.height-Input.mousePosition.y)/Mathf.Max(1,Screen.height)*900f);
            if(TutorialGuideVisible)
            {
                // The guide is ambient on left; right map/cards stay clickable.
                if(PrototypeHUD.TutorialGuidePanelRect.Contains(gui)
                    || (TutorialGuideCanSkip && PrototypeHUD.TutorialGuideSkipRect.Contains(gui)))
                    return true;
            }
            if(Simulation.State.recoveryKitUnlocked && !Simulation.State.recoveryKitUsed
                && PrototypeHUD.RecoveryButtonRect.Contains(gui))
                return true;
            if(PrototypeHUD.RosterArea.Contains(gui))return true;
            // The top 76 units hold the HUD bar. The lower limit is the card dock when the hand
            // shows, 650 when the network is open without cards, and 830 when the network is
            // hidden.
            if(gui.y<76f||gui.y>=(NetworkVisible ? (HandVisible ? PrototypeHUD.CardDock.y : 650f) : 830f))
                return true;
            return false;
        }
        /// <summary>
        /// Each mode saves under its own key; LoadMenuSaves uses the same two strings.
        /// </summary>
        private string SaveKey => CurrentMode == RunMode.Roguelike ? "EmberRail.Roguelike.090" : "EmberRail.Tutorial.070";
        public bool IsTutorial => runtimeConfig!=null && runtimeConfig.tutorialMode;
        /// <summary>
        /// Phases in which the train is drawn moving at cruise speed. PrepareArrivalMotion reads
        /// this to choose the arrival entry speed.
        /// </summary>
        public bool Cruising => Phase == JourneyPhase.MainMenu || Phase == JourneyPhase.Preparation
            || Phase == JourneyPhase.Travel || Phase == JourneyPhase.FuelEmergency
            || Phase == JourneyPhase.FuelFailure || Phase == JourneyPhase.JourneyEvent;
        /// <summary>
        /// The only phases where the player edits robots, cards and upgrades; most action methods
        /// check this first.
        /// </summary>
        public bool CanConfigure => Phase == JourneyPhase.Stop || Phase == JourneyPhase.Preparation;
        public bool CanInstallUpgrades => CanConfigure;
        public bool WorkshopOpen { get; private set; }
        public bool SettingsOpen { get; private set; }
        public bool CanOpenPassengerWorkshop => Phase == JourneyPhase.Preparation
            && !WorkshopOpen && !SettingsOpen && !TutorialVisible;
        /// <summary>
        /// A save counts as usable only if it has a resume checkpoint.
        /// </summary>
        public bool HasSavedRun => savedRun != null && !string.IsNullOrEmpty(savedRun.resume);
        public bool CanRetryPreparation => IsTutorial && !string.IsNullOrEmpty(preparationCheckpoint);
        public bool TutorialVisible { get; private set; }
        public MapDefinition[] RouteMaps => runtimeConfig.maps ?? Array.Empty<MapDefinition>();
        public bool ReducedMotion { get; private set; }
        public bool Fullscreen => Screen.fullScreen;
        public bool FirstPackInstalled => Simulation.State.robots.Exists(
            r=>r.kind==RobotKind.Worker && r.upgrades.Contains(UpgradeKind.ExpandedPack));
        /// <summary>
        /// In the tutorial's first preparation the player must build the miner and install the
        /// expanded pack before leaving; elsewhere preparation can always be left.
        /// </summary>
        public bool CanContinueJourney => Phase==JourneyPhase.Preparation
            && (!IsTutorial || Simulation.State.stopIndex!=0
                || (Simulation.State.firstMinerBuilt && FirstPackInstalled));
        /// <summary>
        /// Text explaining why Continue is disabled, matching the two tutorial conditions in
        /// CanContinueJourney; empty when continuing is allowed.
        /// </summary>
        public string ContinueJourneyReason
        {
            get
            {
                if(Phase!=JourneyPhase.Preparation || !IsTutorial)return "";
                if(Simulation.State.stopIndex==0 && !Simulation.State.firstMinerBuilt)
                    return "Соберите шахтёра в пассажирском вагоне";
                if(Simulation.State.stopIndex==0 && !FirstPackInstalled)
                    return "Установите выданный рюкзак работяге";
                return "";
            }
        }
        /// <summary>
        /// With no runtime config yet, the mode reads as Tutorial.
        /// </summary>
        public RunMode CurrentMode => runtimeConfig!=null ? runtimeConfig.runMode : RunMode.Tutorial;
        /// <summary>
        /// Evaluated on each read. MapPreview, the listed check components, the command-line
        /// switches and a qa=1 URL part all turn off writing to PlayerPrefs, so test runs do not
        /// overwrite player saves.
        /// </summary>
        private bool PersistentProgress => CurrentMode != RunMode.MapPreview
            && !TutorialPresentationChecks.Requested && !SpecialistPresentationChecks.Requested
            && !MusicPlaybackChecks.Requested && !UiPresentationChecks096.Requested
            && !ArtworkPresentationChecks.Requested
            && !Array.Exists(Environment.GetCommandLineArgs(),
                a=>a=="--jam-smoke" || a=="--jam-no-save" || a=="--jam-rogue-check"
                    || a=="--jam-workshop-check" || a=="--jam-audio-check"
                    || a=="--jam-audio-gain-check" || a=="--jam-tutorial-guide-check"
                    || a=="--jam-patch-check" || a=="--jam-patch094-check"
                    || a=="--jam-continuity-check")
            && !Array.Exists(Application.absoluteURL.Split('?','&','#'),
                part=>part=="qa=1");
        /// <summary>
        /// Hashes the maps with each stopTicks value swapped from the current list to the legacy
        /// list, using the same FNV-1a constants as RouteSignature, and compares the result with
        /// the saved hex. Any map that is null or whose stopTicks differ from the current list
        /// rejects the save. The replacement matches only a stopTicks field followed by a comma.
        /// </summary>
        internal static bool CompatibleTutorialTimingSignature(string saved,MapDefinition[] maps)
        {
            // Actual v0.7 tutorial before the v0.9.1 duration patch. If the only
            // difference is exactly the five sections, recompute that old release's
            // editor-format JSON hash and restore the auto-save.
            int[] legacy={120,240,180,180,150},current={120,210,120,120,90};
            if(maps==null||maps.Length!=current.Length)return false;
            uint hash=2166136261u; // same FNV as RouteSignature
            for(int i=0;i<maps.Length;i++)
            {
                if(maps[i]==null||maps[i].stopTicks!=current[i])return false;
                string json=JsonUtility.ToJson(maps[i]).Replace(
                    "\"stopTicks\":"+current[i]+",",
                    "\"stopTicks\":"+legacy[i]+",");
                foreach(char c in json){hash=(hash^c)*16777619u;}
            }
            return saved==hash.ToString("X8");
        }
        /// <summary>
        /// Exact matches pass. Otherwise both signatures must be roguelike ones with 18
        /// colon-separated parts and equal values in parts 0 to 14. Parts 15 to 17 are the opening
        /// spawn ticks, opening maximum enemies and opening initial enemies, and they must change
        /// exactly from 30, 2, 1 to 40, 1, 0.
        /// </summary>
        internal static bool CompatibleRouteSignature(string saved,string current)
        {
            if(saved==current)return true;
            if(string.IsNullOrEmpty(saved)||string.IsNullOrEmpty(current))return false;
            string[] before=saved.Split(':');
            string[] now=current.Split(':');
            if(before.Length!=18 || now.Length!=18
                || before[0]!="Rogue090" || now[0]!="Rogue090")return false;
            for(int i=0;i<15;i++)if(before[i]!=now[i])return false;
            // v0.9.1 balance patch deliberately changed only the three tuned
            // combat values. All journey/map parameters must still match.
            return before[15]=="30" && before[16]=="2" && before[17]=="1"
                && now[15]=="40" && now[16]=="1" && now[17]=="0";
        }

        /// <summary>
        /// Copies every non-null map so the first-stop tutorial tuning edits the copies and not the
        /// shared assets. Null entries are dropped. The first stop gets at least 20 ticks plus the
        /// tutorial spawn settings.
        /// </summary>
        void InitializeTutorialConfig()
        {
            var maps=new List<MapDefinition>();
            foreach(MapDefinition map in runtimeConfig.maps)
                if(map)
                {
                    MapDefinition copy=Instantiate(map);
                    runtimeMaps.Add(copy);maps.Add(copy);
                }
            runtimeConfig.maps=maps.ToArray();
            if(maps.Count>0)
                {
                    maps[0].stopTicks=Mathf.Max(20,runtimeConfig.tutorialFirstStopTicks);
                    maps[0].enemySpawnTicks=runtimeConfig.tutorialFirstSpawnTicks;
                    maps[0].maxEnemies=runtimeConfig.tutorialFirstMaxEnemies;
                }
        }
        /// <summary>
        /// Loads audio settings, then puts every mode except MapPreview into the main menu. Saved
        /// runs are loaded and the last-played mode is reselected before the menu appears, so
        /// Continue reflects the correct mode.
        /// </summary>
        void InitializeJourney()
        {
            MasterVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("EmberRail.Volume",DefaultMasterVolume));
            EffectsVolume=Mathf.Clamp01(PlayerPrefs.GetFloat("EmberRail.EffectsVolume",DefaultEffectsVolume));
            AmbienceVolume=Mathf.Clamp01(PlayerPrefs.GetFloat("EmberRail.AmbienceVolume",DefaultAmbienceVolume));
            MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("EmberRail.MusicVolume",
                DefaultMusicVolume));
            // v0.9.3 adds Effects. Migrate an existing full-volume Train setting
            // once; afterwards Train safely controls its child groups only.
            if(!PlayerPrefs.HasKey("EmberRail.AudioGroups093"))
            {
                float oldTrain=Mathf.Clamp01(PlayerPrefs.GetFloat("EmberRail.TrainVolume",1f));
                float oldAtmosphere=Mathf.Clamp01(PlayerPrefs.GetFloat("EmberRail.AtmosphereVolume",.7f));
                EffectsVolume=Mathf.Min(EffectsVolume,oldTrain);
                AmbienceVolume=Mathf.Min(new[]{AmbienceVolume,oldTrain,oldAtmosphere});
                if(PersistentProgress) SaveSoundVolumes();
            }
            ReducedMotion = PlayerPrefs.GetInt("EmberRail.ReducedMotion",0)==1;
            // The listener is muted when silent mode is requested, regardless of the stored master
            // volume.
            AudioListener.volume = PrototypeAudio.SilentRequested ? 0f : MasterVolume;
            if (CurrentMode == RunMode.MapPreview) { Paused=false; return; }
            if(tutorialRoute==null)tutorialRoute=runtimeConfig.maps;
            LoadMenuSaves();
            if (PersistentProgress && PlayerPrefs.GetInt("EmberRail.LastMode",0)==1) ConfigureMode(RunMode.Roguelike);
            LoadActiveSavedRun();
            Phase = JourneyPhase.MainMenu; Paused=false; NetworkVisible=false; cruiseOffset=Simulation.State.trainOffset;
        }

        /// <summary>
        /// Handles everything that is not a simulation tick and returns true when Update must stop
        /// for this frame. The fuel-failure slide runs first so no overlay or pause can freeze it.
        /// In other modes cruise scrolling, the guide, Escape handling, overlays, autosave and the
        /// preparation Tab key follow.
        /// </summary>
        bool UpdateJourneyShell()
        {
            float delta=Mathf.Min(.1f,Time.unscaledDeltaTime);
            // Advance the helpless train directly; a paused low-speed slowmo clock
            // must never stop an already fatal moment.
            if(UpdateFuelFailure(delta))return true;
            // MapPreview uses no menu, preparation or autosave. Only settings and the emergency
            // and event screens pause it; Escape closes settings here too.
            if (CurrentMode == RunMode.MapPreview)
            {
                if (SettingsOpen && Input.GetKeyDown(KeyCode.Escape)) { ShowSettings(false); return true; }
                return SettingsOpen || Phase==JourneyPhase.FuelEmergency || Phase==JourneyPhase.JourneyEvent;
            }
            // Screens with no simulation clock keep the background scrolling in real time,
            // regardless of Speed or pause.
            if (Phase==JourneyPhase.MainMenu || Phase==JourneyPhase.Preparation
                || Phase==JourneyPhase.FuelEmergency || Phase==JourneyPhase.JourneyEvent)
                cruiseOffset += delta * cruiseUnitsPerSecond;
            UpdateTutorialGuide();
            // Escape closes the topmost overlay first: settings, then workshop, then lesson. It
            // opens settings only in the menu or preparation, and in Stop Update handles it.
            if(Input.GetKeyDown(KeyCode.Escape))
            {
                if (SettingsOpen) { ShowSettings(false); return true; }
                if (WorkshopOpen) { ClosePassengerWorkshop(); return true; }
                if (TutorialVisible) { DismissTutorial(); return true; }
                if (Phase == JourneyPhase.MainMenu || Phase == JourneyPhase.Preparation) { ShowSettings(true); return true; }
            }
            if (SettingsOpen || WorkshopOpen || TutorialVisible) return true;
            if (Phase == JourneyPhase.FuelEmergency || Phase == JourneyPhase.JourneyEvent) return true;
            // Autosaves every 10 real seconds while configuring, whether or not the stop is
            // paused.
            if (CanConfigure)
            {
                autosaveElapsed+=delta;
                if(autosaveElapsed>=10f){SaveProgress();autosaveElapsed=0f;}
            }
            if (Phase==JourneyPhase.Preparation) { if(Input.GetKeyDown(KeyCode.Tab))ToggleNetwork(); return true; }
            return Phase==JourneyPhase.MainMenu;
        }

        /// <summary>
        /// Roguelike gets a fresh seed and tutorial reuses the config seed. All checkpoints,
        /// lessons and this mode's saves are dropped, and the stored key is deleted, so Continue
        /// disappears for this mode.
        /// </summary>
        public void StartNewRun() {
            if (CurrentMode == RunMode.MapPreview) { Restart(); return; }
            if (CurrentMode == RunMode.Roguelike) runtimeConfig.randomSeed=FreshRunSeed();
            Simulation.Restart(runtimeConfig.randomSeed); seenTutorials.Clear();
            stopCheckpoint=preparationCheckpoint=null; savedRun=null; modeSaves.Remove(CurrentMode); ResetJourneyClocks();
            Phase=JourneyPhase.Arrival; Paused=false; NetworkVisible=true; SettingsOpen=TutorialVisible=WorkshopOpen=false;
            if(PersistentProgress){PlayerPrefs.DeleteKey(SaveKey);PlayerPrefs.Save();}
        }
        /// <summary>
        /// Restores the resume checkpoint and its checkpoints. The phase comes from the save, or
        /// from inPreparation in older saves, and any phase that cannot be resumed falls back to
        /// Stop. Speeds are then rebuilt from saved values that are checked for validity.
        /// </summary>
        public void ContinueSavedRun()
        {
            if(!HasSavedRun || !Simulation.RestoreCheckpoint(savedRun.resume)) return;
            stopCheckpoint=savedRun.stop; preparationCheckpoint=savedRun.preparation;
            ResetJourneyClocks();
            Phase=savedRun.version>=8 ? savedRun.phase
                : savedRun.inPreparation ? JourneyPhase.Preparation : JourneyPhase.Stop;
            if(Phase!=JourneyPhase.Stop && Phase!=JourneyPhase.Preparation
                && Phase!=JourneyPhase.FuelEmergency && Phase!=JourneyPhase.JourneyEvent
                && Phase!=JourneyPhase.Travel
                && Phase!=JourneyPhase.Departure && Phase!=JourneyPhase.Arrival)
                Phase=JourneyPhase.Stop;
            cruiseOffset=Simulation.State.trainOffset;
            travelStartOffset=Simulation.State.trainOffset;
            // A missing, zero, NaN or infinite playback speed counts as invalid and resets Speed
            // to 1.
            bool speedValid=savedRun.playbackSpeed>0 && !float.IsNaN(savedRun.playbackSpeed)
                && !float.IsInfinity(savedRun.playbackSpeed);
            Speed=speedValid?Mathf.Clamp(savedRun.playbackSpeed,.5f,3f):1f;
            float dispatchRamp=Mathf.Max(.1f,Simulation.Config.departureAccelerationSeconds);
            // A valid saved pace clock is clamped into the ramp. Otherwise Travel resumes at full
            // dispatch speed and other phases from rest. Example: ramp 2 s and saved pace 5 gives
            // 2.
            departurePaceClock=speedValid && savedRun.departurePace>=0
                    && !float.IsNaN(savedRun.departurePace)
                    && !float.IsInfinity(savedRun.departurePace)
                ?Mathf.Clamp(savedRun.departurePace,0f,dispatchRamp)
                : Phase==JourneyPhase.Travel
                    ? dispatchRamp : 0f;
            RestoreCruiseMotion(savedRun.cruiseSpeed);
            // A resumed departure starts from the restored simulated offset. Whether it was forced
            // is inferred from the tick having reached stopTicks.
            if(Phase==JourneyPhase.Departure)
            {
                departureBaseOffset=Simulation.State.trainOffset;
                departureStartedAtDeadline=Simulation.State.tick
                    >=Simulation.Config.stopTicks;
            }
            NetworkVisible=true; Paused=false; SettingsOpen=WorkshopOpen=TutorialVisible=false;
            // A lesson that was open when saved is shown again; ShowTutorial skips it if its id is
            // already in seenTutorials.
            if(!string.IsNullOrEmpty(savedRun.lesson))ShowTutorial(savedRun.lesson,savedRun.lessonText,savedRun.lessonFocus);
        }
        /// <summary>
        /// Saves before leaving so the save keeps the phase the player was in. The current drawn
        /// offset becomes cruiseOffset, so the menu train continues from the same spot.
        /// </summary>
        public void ReturnToMenu()
        {
            SaveProgress();
            CaptureCruiseMotion();
            cruiseOffset=VisualTrainOffset;
            Phase=JourneyPhase.MainMenu;NetworkVisible=false;Paused=false;
            SettingsOpen=WorkshopOpen=TutorialVisible=false;SelectedCardId=-1;
        }
        /// <summary>
        /// Clears every phase clock, the guide, the selection and the event log, and sets the
        /// arrival entry speed from the current phase. The caller sets the new phase afterwards.
        /// </summary>
        void ResetJourneyClocks()
        {
            ClearTutorialGuide();
            PrepareArrivalMotion();
            elapsed = arrivalElapsed = departureElapsed = travelElapsed = travelStartOffset = finalVisualOffset = departurePaceClock = 0f;
            finalCollapseFront=-10000f;
            departureStartedAtDeadline=false;
            ResetStoppedTrainVisual();
            SelectedCardId=-1; lastLoggedEvent=""; autosaveElapsed=0f;RobotSelected=true;fuelFailureElapsed=0f;
        }
        /// <summary>
        /// Every arrival records a stop checkpoint and saves it. The tutorial then shows the guide
        /// for the first two stops, or a lesson for stops 2 and 4.
        /// </summary>
        void OnStopArrived()
        {
            stopCheckpoint=Simulation.CaptureCheckpoint();SaveProgress();
            if (!IsTutorial) return;
            int stop=Simulation.State.stopIndex;
            if(stop<=1)UpdateTutorialGuide();
            else if(stop==2)ShowTutorial("third-stop","Лес за скалами. Пусти Шахтёра расчистить проход, а Работягу — за дровами. Вместе успеют больше.","roster");
            else if(stop==4)ShowTutorial("final-stop","Последний рывок. Дров мало — считай жар и не бросай ребят за бортом.","fuel");
        }
        /// <summary>
        /// Charges the fare through BeginPreparation. On success it switches to the event screen or
        /// preparation without stopping the scroll, and records the preparation checkpoint that
        /// RetryPreparation returns to.
        /// </summary>
        void EnterPreparation()
        {
            if (!Simulation.BeginPreparation()) { HandleUnpaidJourney(); return; }
            CaptureCruiseMotion();
            cruiseOffset=finalVisualOffset;
            Phase=Simulation.State.journeyEventPending ? JourneyPhase.JourneyEvent : JourneyPhase.Preparation;Paused=false;
            NetworkVisible=true;SelectedCardId=-1;WorkshopOpen=false;
            preparationCheckpoint=Simulation.CaptureCheckpoint();
            SaveProgress();
            if (!IsTutorial) return;
            if(Simulation.State.stopIndex == 0)UpdateTutorialGuide();
            else if(Simulation.State.stopIndex == 1)ShowTutorial("wagon-choice","На перегоне у вагона одно дело: ремонт, сборка или расширение печи. За всё платим жаром. Решай, что нужнее.","wagon");
        }
        /// <summary>
        /// Leaves preparation by completing travel in the simulation. Success leads to Arrival and
        /// otherwise to Complete, with the route-finished handling.
        /// </summary>
        public void ContinueJourney()
        {
            if(!CanContinueJourney || TutorialVisible || WorkshopOpen || SettingsOpen)return;
            bool continued=Simulation.CompleteTravel();
            LogEvent();
            ResetJourneyClocks();
            Phase=continued ? JourneyPhase.Arrival : JourneyPhase.Complete;
            Paused=false;NetworkVisible=true;
            if(!continued) OnRouteFinished();
        }
        public void OpenPassengerWorkshop()
        {
            if(!CanOpenPassengerWorkshop)return;
            WorkshopOpen=true;SelectedCardId=-1;
        }
        public void ClosePassengerWorkshop()
        {
            WorkshopOpen=false;
        }
        /// <summary>
        /// In the tutorial's first preparation, building the miner closes the workshop and
        /// reselects the worker so the next guide step, installing the pack, can start at once.
        /// </summary>
        public bool BuildRobot(RobotKind kind)
        {
            if(Phase!=JourneyPhase.Preparation || !Simulation.BuildRobot(kind))return false;
            SaveProgress();
            if(IsTutorial && Simulation.State.stopIndex==0 && kind==RobotKind.Miner)
            {
                WorkshopOpen=false;
                Simulation.SelectRobot(Simulation.State.robots.FindIndex(r=>r.kind==RobotKind.Worker));
                UpdateTutorialGuide();
            }
            return true;
        }
        public bool RepairPassengerCar()
        {
            if(Phase!=JourneyPhase.Preparation || !Simulation.RepairPassengerCar())return false;
            SaveProgress();
            return true;
        }
        /// <summary>
        /// Allowed at a stop or in preparation; replaceRobotId -1 is passed through unchanged to
        /// the simulation.
        /// </summary>
        public bool UseRecoveryKit(int replaceRobotId=-1)
        {
            if(!CanConfigure || !Simulation.UseRecoveryKit(replaceRobotId))return false;
            SelectedCardId=-1;RobotSelected=true;SaveProgress();return true;
        }
        public bool SalvageRobot(int robotId)
        {
            if(Phase!=JourneyPhase.Preparation || !Simulation.SalvageRobot(robotId))return false;
            SelectedCardId=-1;SaveProgress();return true;
        }
        /// <summary>
        /// Outside the tutorial this is Restart. With no stop checkpoint it starts a new run.
        /// Otherwise it rewinds to the stop and forgets that stop's guide keys, so hints replay on
        /// the retry.
        /// </summary>
        public void RetryStop()
        {
            if (!IsTutorial) { Restart(); return; }
            if(string.IsNullOrEmpty(stopCheckpoint)) { StartNewRun(); return; }
            if(!Simulation.RestoreCheckpoint(stopCheckpoint))return;
            if(Simulation.State.stopIndex==0)seenTutorials.RemoveWhere(key=>key.StartsWith("g0-")
                || key=="first-network" || key=="first-nest" || key=="first-cargo");
            else if(Simulation.State.stopIndex==1){seenTutorials.Remove("g1-miner");seenTutorials.Remove("miner");}
            ResetJourneyClocks();Phase=JourneyPhase.Arrival;Paused=false;NetworkVisible=true;
            SettingsOpen=TutorialVisible=WorkshopOpen=false;
        }
        // Expensive recovery choices belong immediately after paying for a route.
        public void RetryPreparation()
        {
            // Rewinds to the checkpoint taken when preparation began or an event was resolved, and
            // saves straight away so a reload matches the rewind.
            if(!CanRetryPreparation || !Simulation.RestoreCheckpoint(preparationCheckpoint))return;
            ResetJourneyClocks();
            Phase=JourneyPhase.Preparation;
            cruiseOffset=Simulation.State.trainOffset;
            Paused=false;NetworkVisible=true;
            SettingsOpen=TutorialVisible=WorkshopOpen=false;
            SaveProgress();
        }
        public void NotifyConfigurationChanged()
        {
            SaveProgress();
        }
        /// <summary>
        /// Writes nothing in MapPreview or after the run ends. Without a resumePhase it also skips
        /// phases that cannot be resumed, such as Travel and Complete. SavePaidTravel passes
        /// resumePhase so a Travel moment is saved as the preparation or event screen that follows
        /// it. The in-memory save is updated even when PlayerPrefs writing is off.
        /// </summary>
        void SaveProgress(JourneyPhase? resumePhase=null) {
            if (CurrentMode == RunMode.MapPreview || (!resumePhase.HasValue && !CanConfigure
                && Phase != JourneyPhase.FuelEmergency
                && Phase != JourneyPhase.JourneyEvent
                && Phase != JourneyPhase.Departure && Phase != JourneyPhase.Arrival)
                || Simulation.State.status!=RunStatus.Playing)return;
            savedRun=new JourneySave{mode=CurrentMode,
                phase=resumePhase ?? Phase,
                route=RouteSignature(),resume=Simulation.CaptureCheckpoint(),
                stop=stopCheckpoint,preparation=preparationCheckpoint,
                inPreparation=Phase==JourneyPhase.Preparation,seen=new List<string>(seenTutorials),
                cruiseSpeed=cruiseUnitsPerSecond,playbackSpeed=Speed,
                departurePace=departurePaceClock};
            modeSaves[CurrentMode]=savedRun;
            // Stores the open lesson so ContinueSavedRun can show it again instead of losing it
            // unseen.
            if(TutorialVisible){savedRun.lesson=pendingTutorialId;savedRun.lessonText=TutorialText;savedRun.lessonFocus=TutorialFocus;}
            if (!PersistentProgress) return;
            // A failed PlayerPrefs write only logs a warning; the in-memory save still stands for
            // this session.
            try{PlayerPrefs.SetString(SaveKey,JsonUtility.ToJson(savedRun));PlayerPrefs.SetInt("EmberRail.LastMode",CurrentMode==RunMode.Roguelike?1:0);PlayerPrefs.Save();}
            catch(Exception e){Debug.LogWarning("Сохранение маршрута: "+e.Message);}
        }
        /// <summary>
        /// Identifies the route a save belongs to. Roguelike joins its generator settings after a
        /// Rogue090 tag. Other modes take a 32-bit FNV-1a hash of each non-null map's JSON,
        /// formatted as 8 hex digits, so any map edit gives a different signature.
        /// </summary>
        string RouteSignature() {
            if (CurrentMode == RunMode.Roguelike) {
                return "Rogue090:"+string.Join(":",new[]{runtimeConfig.rogueStopCount,runtimeConfig.rogueWidth,runtimeConfig.rogueHeight,
                    runtimeConfig.rogueBaseStopTicks,runtimeConfig.rogueMinimumStopTicks,runtimeConfig.rogueTimeReductionPerStop,
                    runtimeConfig.rogueBaseWood,runtimeConfig.rogueWoodPerStop,runtimeConfig.rogueBaseCoal,runtimeConfig.rogueCoalPerStop,
                    runtimeConfig.rogueBaseEnemies,runtimeConfig.rogueBaseSpawnTicks,runtimeConfig.rogueMinimumSpawnTicks,
                    runtimeConfig.rogueEventInterval,runtimeConfig.rogueOpeningSpawnTicks,runtimeConfig.rogueOpeningMaxEnemies,
                    runtimeConfig.rogueOpeningInitialEnemies});
            }
            uint hash=2166136261; // FNV-1a, stable across save/load.
            foreach(var map in RouteMaps){if(!map)continue;string json=JsonUtility.ToJson(map);foreach(char c in json){hash=(hash^c)*16777619;}}
            return hash.ToString("X8");
        }
        /// <summary>
        /// Deletes the save when a run ends, except a tutorial loss: that save stays, and the
        /// player can retry from it. A tutorial win also sets the completion flag.
        /// </summary>
        void OnRouteFinished()
        {
            if (CurrentMode == RunMode.MapPreview || Simulation.State.status==RunStatus.Playing) return;
            if (IsTutorial && Simulation.State.status != RunStatus.Won) return;
            savedRun=null;modeSaves.Remove(CurrentMode);
            if(PersistentProgress){if(IsTutorial)PlayerPrefs.SetInt("EmberRail.Tutorial.Completed",1);PlayerPrefs.DeleteKey(SaveKey);PlayerPrefs.Save();}
        }

        /// <summary>
        /// Runs after each simulated tick. It refreshes the guide first and shows a one-off lesson
        /// only when no guide step or lesson is active.
        /// </summary>
        void CheckTutorialEvents()
        {
            UpdateTutorialGuide();
            if(!IsTutorial||TutorialVisible||TutorialGuideVisible||Phase!=JourneyPhase.Stop||Simulation.State.status!=RunStatus.Playing)return;
            var state=Simulation.State;
            if(state.stopIndex>0){if(state.plants.Exists(p=>p.alive&&p.kind==PlantKind.Carrot)&&!seenTutorials.Contains("carrot-fields"))ShowTutorial("carrot-fields","Видишь грядки? Проведи через созревшую морковь любого автоматона — получим новые карты морковок.","world");}
            if(state.stopIndex!=0)return;
            if(state.robot.cargo>0&&!seenTutorials.Contains("first-cargo"))ShowTutorial("first-cargo","Первые дрова есть. Полный рюкзак Работяга отнесёт к печи сам. Дерево даёт один жар; отметка на шкале — цена дороги.","fuel");
        }
        /// <summary>
        /// A lesson id is shown at most once per seen set. The text comes from CurrentLessonText,
        /// so a known id uses the built-in wording in place of the argument.
        /// </summary>
        void ShowTutorial(string id,string text,string focus)
        {
            if(seenTutorials.Contains(id))return;
            pendingTutorialId=id;
            TutorialText=CurrentLessonText(id,text);TutorialFocus=focus;TutorialTitle="МЕХАНИК";TutorialVisible=true;
        }
        /// <summary>
        /// The lesson counts as seen only when dismissed; a save made while it is open keeps it
        /// pending.
        /// </summary>
        public void DismissTutorial()
        {
            if(!string.IsNullOrEmpty(pendingTutorialId))seenTutorials.Add(pendingTutorialId);
            pendingTutorialId=null;TutorialVisible=false;SaveProgress();
        }
        public void ShowSettings(bool show)
        {
            SettingsOpen=show;
            if(show)SelectedCardId=-1;
        }
        /// <summary>
        /// The master volume always goes to PlayerPrefs, even when progress is not persistent.
        /// </summary>
        public void SetMasterVolume(float value)
        {
            MasterVolume = Mathf.Clamp01(value);
            AudioListener.volume = PrototypeAudio.SilentRequested ? 0f : MasterVolume;
            PlayerPrefs.SetFloat("EmberRail.Volume",MasterVolume);PlayerPrefs.Save();
        }
        public void SetReducedMotion(bool value)
        {
            ReducedMotion=value;PlayerPrefs.SetInt("EmberRail.ReducedMotion",value?1:0);PlayerPrefs.Save();
        }
        public void SetFullscreen(bool value)
        {
            Screen.fullScreen=value;
        }
        public void SetSoundVolumes(float effects,float ambience)
        {
            EffectsVolume=Mathf.Clamp01(effects);AmbienceVolume=Mathf.Clamp01(ambience);SaveSoundVolumes();
        }
        private void SaveSoundVolumes()
        {
            PlayerPrefs.SetFloat("EmberRail.EffectsVolume",EffectsVolume);
            PlayerPrefs.SetFloat("EmberRail.AmbienceVolume",AmbienceVolume);
            PlayerPrefs.SetInt("EmberRail.AudioGroups093",1);PlayerPrefs.Save();
        }
        void OnApplicationQuit() { SaveProgress(); }

        /// <summary>
        /// 0 at the start of the failure slide and 1 after fuelFailureSeconds; the duration is
        /// floored at 1 s.
        /// </summary>
        public float FuelFailureProgress => Mathf.Clamp01(
            fuelFailureElapsed / Mathf.Max(1,runtimeConfig.fuelFailureSeconds));
        /// <summary>
        /// Light fades along (1-p)^1.4 during the slide; at p = 0.5 that is about 0.38. After a
        /// fuel failure ends in Complete the scene stays dark, and it stays lit in any other case.
        /// </summary>
        public float FailureLight
        {
            get
            {
                if(Phase!=JourneyPhase.FuelFailure) return Phase==JourneyPhase.Complete && fuelFailureElapsed>0 ? 0 : 1;
                return Mathf.Pow(1-FuelFailureProgress,1.4f);
            }
        }
        /// <summary>
        /// The camera leads up to 30 units during the slide and holds 30 after a fuel failure
        /// completes.
        /// </summary>
        public float FailureCameraLead
        {
            get
            {
                if(Phase!=JourneyPhase.FuelFailure) return Phase==JourneyPhase.Complete && fuelFailureElapsed>0 ? 30 : 0;
                return 30*Mathf.SmoothStep(0,1,FuelFailureProgress);
            }
        }
        /// <summary>
        /// Integral of a speed that starts at 2.4 cells per second and falls linearly to 0 over the
        /// slide: 2.4·S·(u-u^2/2). Example: S = 5 s gives 6 cells at u = 1.
        /// </summary>
        private float FailureTravelDistance
        {
            get
            {
                float u=FuelFailureProgress;
                return 2.4f*Mathf.Max(1,runtimeConfig.fuelFailureSeconds)*(u-u*u*.5f);
            }
        }

        /// <summary>
        /// Mixes the UTC tick count with the system tick count; the unchecked cast keeps overflow
        /// from throwing.
        /// </summary>
        private static int FreshRunSeed()
        {
            // Every deliberately restarted roguelike journey must start from a new map.
            return unchecked((int)DateTime.UtcNow.Ticks ^ Environment.TickCount);
        }
        /// <summary>
        /// Reads the menu saves loaded by LoadMenuSaves and updated by SaveProgress, so Continue
        /// can be shown per mode.
        /// </summary>
        public bool HasSave(RunMode mode) => modeSaves.TryGetValue(mode,out var save) && save!=null && !string.IsNullOrEmpty(save.resume);
        public void StartTutorial() { ConfigureMode(RunMode.Tutorial); StartNewRun(); }
        public void StartRoguelike() { ConfigureMode(RunMode.Roguelike); StartNewRun(); }
        /// <summary>
        /// Continue first switches mode, which rebuilds the simulation, then checks the route
        /// signature before resuming; a save that fails that check is dropped silently.
        /// </summary>
        public void ContinueMode(RunMode mode) { if(HasSave(mode)) { ConfigureMode(mode); if(LoadActiveSavedRun()) ContinueSavedRun(); } }

        /// <summary>
        /// Switching mode rebuilds the simulation from runtimeConfig with the tutorial maps, one
        /// passenger car and the asset seed. All per-run state is cleared, so callers must then
        /// start or resume a run.
        /// </summary>
        void ConfigureMode(RunMode mode)
        {
            if(tutorialRoute==null)tutorialRoute=runtimeConfig.maps;
            runtimeConfig.runMode=mode;runtimeConfig.tutorialMode=mode==RunMode.Tutorial;runtimeConfig.passengerCars=1;runtimeConfig.maps=tutorialRoute;
            runtimeConfig.randomSeed=config.randomSeed;
            if(Simulation is RailSimulation owned) owned.ReleaseGeneratedMaps(); // Keep memory bounded across retries.
            Simulation=new RailSimulation(runtimeConfig);savedRun=null;seenTutorials.Clear();
            stopCheckpoint=preparationCheckpoint=null;SettingsOpen=TutorialVisible=WorkshopOpen=false;ResetJourneyClocks();
        }
        /// <summary>
        /// Reads both mode keys when progress is persistent. Saves of other versions, without a
        /// resume checkpoint, or that fail to parse are skipped.
        /// </summary>
        void LoadMenuSaves()
        {
            if(!PersistentProgress)return;
            foreach(RunMode mode in new[]{RunMode.Tutorial,RunMode.Roguelike})
            {
                string key=mode==RunMode.Roguelike ? "EmberRail.Roguelike.090" : "EmberRail.Tutorial.070";
                if(!PlayerPrefs.HasKey(key))continue;
                try { if(JsonUtility.FromJson<JourneySave>(PlayerPrefs.GetString(key)) is JourneySave save && (save.version==7 || save.version==8) && !string.IsNullOrEmpty(save.resume)) modeSaves[mode]=save; }
                catch(Exception e){Debug.LogWarning("Сохранение режима: "+e.Message);}
            }
        }
        /// <summary>
        /// The saved route must match the current signature, or one of the accepted tutorial or
        /// roguelike variants, and the checkpoint must restore. Otherwise the save is removed from
        /// memory and false is returned. On success the checkpoints and seen set are taken from it.
        /// </summary>
        bool LoadActiveSavedRun()
        {
            if(!modeSaves.TryGetValue(CurrentMode,out JourneySave save)) return false;
            if(!(CompatibleRouteSignature(save.route,RouteSignature())
                || (CurrentMode==RunMode.Tutorial && CompatibleTutorialTimingSignature(save.route,RouteMaps))) || !Simulation.RestoreCheckpoint(save.resume)) {
                // v0.9.0/v0.9.1 saves could be silently incompatible with the boot
                // route after a renderer-only change. Treat that state as unavailable
                // rather than reporting a critical failure from the first screen.
                modeSaves.Remove(CurrentMode);
                return false;
            }
            savedRun=save;
            stopCheckpoint=savedRun.stop;preparationCheckpoint=savedRun.preparation;seenTutorials.Clear();
            if(savedRun.seen!=null)foreach(string id in savedRun.seen)seenTutorials.Add(id);
            return true;
        }
        /// <summary>
        /// A pending fuel emergency pauses the journey on the emergency screen and saves it. A run
        /// that has already ended starts the failure slide instead.
        /// </summary>
        void HandleUnpaidJourney()
        {
            if (Simulation.State.fuelEmergency) {
                CaptureCruiseMotion();cruiseOffset=VisualTrainOffset;
                Phase=JourneyPhase.FuelEmergency;Paused=false;NetworkVisible=false;SettingsOpen=TutorialVisible=WorkshopOpen=false;SelectedCardId=-1;
                SaveProgress();
            }
            else if (Simulation.State.status!=RunStatus.Playing) StartFuelFailure();
        }
        /// <summary>
        /// Burning a robot can cover the fare; the 0.001 margin absorbs float rounding. If it does,
        /// travel starts at once with the ramp complete, as after a paid departure. Otherwise the
        /// emergency stays open and is saved.
        /// </summary>
        public bool BurnRobotForFuel(int robotId)
        {
            if(Phase!=JourneyPhase.FuelEmergency || !Simulation.BurnRobot(robotId))return false;
            if(Simulation.State.TotalFuel+.001f>=Simulation.TravelCost){
                if(!Simulation.BeginPreparation()) { HandleUnpaidJourney(); return true; }
                travelStartOffset=cruiseOffset;travelElapsed=elapsed=0;Phase=JourneyPhase.Travel;
                // Desperation still begins at dispatch speed. A stale ready speed
                // or a stolen dawdle start must not make this forced burn feel
                // different from a normally paid route.
                departurePaceClock=Mathf.Max(.1f,
                    Simulation.Config.departureAccelerationSeconds);
                SavePaidTravel();}
            else SaveProgress();
            return true;
        }
        /// <summary>
        /// Declining ends the run in the simulation and plays the failure slide from the current
        /// drawn position.
        /// </summary>
        public void DeclineFuelEmergency() { if(Phase==JourneyPhase.FuelEmergency) { Simulation.AbortFuelEmergency(); StartFuelFailure(); } }
        void StartFuelFailure()
        {
            fuelFailureStart=VisualTrainOffset;fuelFailureElapsed=0;
            Phase=JourneyPhase.FuelFailure;Paused=false;NetworkVisible=false;SelectedCardId=-1;
            SettingsOpen=TutorialVisible=WorkshopOpen=false;OnRouteFinished();
        }
        /// <summary>
        /// A leg with another stop after it saves as Preparation or JourneyEvent, with a fresh
        /// preparation checkpoint. The last leg saves as Travel.
        /// </summary>
        void SavePaidTravel() {
            bool willArrive=Simulation.State.stopIndex+1 <
                (Simulation.IsRoguelike ? runtimeConfig.rogueStopCount : RouteMaps.Length);
            // If the application closes during the optional event, hire/skip must be
            // asked again on reload rather than silently becoming accepted or lost.
            if(willArrive)preparationCheckpoint=Simulation.CaptureCheckpoint();
            SaveProgress(willArrive ? Simulation.State.journeyEventPending
                    ? JourneyPhase.JourneyEvent : JourneyPhase.Preparation
                : JourneyPhase.Travel);
        }
        /// <summary>
        /// Runs the failure slide in real time; when it finishes, the resting offset is frozen and
        /// the run is completed.
        /// </summary>
        bool UpdateFuelFailure(float delta)
        {
            if(Phase!=JourneyPhase.FuelFailure)return false;
            fuelFailureElapsed+=delta;
            if(FuelFailureProgress>=1f){finalVisualOffset=fuelFailureStart+FailureTravelDistance;Phase=JourneyPhase.Complete;OnRouteFinished();}
            return true;
        }
        /// <summary>
        /// Resolving the event moves on to preparation and replaces the preparation checkpoint, so
        /// a retry does not ask the event again.
        /// </summary>
        public bool ResolveJourneyEvent(bool accept)
        {
            if(Phase!=JourneyPhase.JourneyEvent || !Simulation.ResolveJourneyEvent(accept))return false;
            Phase=JourneyPhase.Preparation;NetworkVisible=true;
            preparationCheckpoint=Simulation.CaptureCheckpoint();SaveProgress();
            return true;
        }
        public bool ExpandFuelCapacity()
        {
            if(Phase!=JourneyPhase.Preparation || !Simulation.ExpandFuelCapacity())return false;
            SaveProgress();return true;
        }
        public float CruiseVisualSpeed => cruiseUnitsPerSecond;
        /// <summary>
        /// Only Departure and Travel update the cruise speed: cells per tick times ticks per
        /// second, times Speed and the ramp multiplier. Example: tick 0.25 s, Speed 1, multiplier 3
        /// gives 12 cells per second.
        /// </summary>
        void CaptureCruiseMotion()
        {
            if(Phase==JourneyPhase.Departure || Phase==JourneyPhase.Travel)
                cruiseUnitsPerSecond=Mathf.Max(.05f,Speed*DeparturePlaybackMultiplier
                    /Mathf.Max(.05f,Simulation.Config.tickSeconds));
        }
        /// <summary>
        /// A valid saved speed is clamped to 0.05..200. Otherwise it is rebuilt as if the ramp were
        /// complete, and arrival starts at the same speed.
        /// </summary>
        void RestoreCruiseMotion(float savedSpeed)
        {
            cruiseUnitsPerSecond=savedSpeed>0 && !float.IsNaN(savedSpeed) && !float.IsInfinity(savedSpeed)
                ?Mathf.Clamp(savedSpeed,.05f,200f)
                : Mathf.Max(.05f,Speed*Mathf.Max(1,Simulation.Config.departureSpeedMultiplier)
                    /Mathf.Max(.05f,Simulation.Config.tickSeconds));
            arrivalEntrySpeed=cruiseUnitsPerSecond;
        }
        void PrepareArrivalMotion()
        {
            // Keep the live travel speed for a seamless, zero-initial-velocity stop.
            // Legacy or local invalid speed falls back to the old 2.4 cell/s cruise.
            arrivalEntrySpeed=Cruising ? cruiseUnitsPerSecond : 2.4f;
        }
        /// <summary>
        /// Arrival offset is -d(1-p)^3, whose starting slope is 3d per unit progress. Progress
        /// advances Speed/duration per real second, so d = speed·duration/(3·Speed) makes the entry
        /// speed match. Example: 12 cells/s, 1.5 s, Speed 1 gives 6 cells.
        /// </summary>
        internal static float ArrivalDistanceForSpeed(float speed,float duration,float playbackSpeed)
        {
            return Mathf.Max(.05f,speed)*Mathf.Max(.1f,duration)/(3f*Mathf.Max(.5f,playbackSpeed));
        }
        float ArrivalMotionOffset(float progress)
        {
            float distance=ArrivalDistanceForSpeed(arrivalEntrySpeed,
                Simulation.Config.arrivalSeconds,Speed);
            return -distance*Mathf.Pow(1f-Mathf.Clamp01(progress),3f);
        }
        /// <summary>
        /// Unlike the master volume, the music volume is written to PlayerPrefs only when progress
        /// is persistent.
        /// </summary>
        public void SetMusicVolume(float value)
        {
            MusicVolume=Mathf.Clamp01(value);
            if(!PersistentProgress)return;
            PlayerPrefs.SetFloat("EmberRail.MusicVolume",MusicVolume);PlayerPrefs.Save();
        }
        // Tutorial guide: all steps are derived from live state and remembered as
        // ordinary seen flags.
        public bool TutorialGuideCanSkip{get;private set;}
        public string TutorialGuideFocus{get;private set;}="";
        public string TutorialGuideText{get;private set;}="";
        /// <summary>
        /// The guide shows only in tutorial configuration phases with no lesson or settings open
        /// and a step key set.
        /// </summary>
        public bool TutorialGuideVisible=>IsTutorial && !TutorialVisible && !SettingsOpen
            && Simulation.State.status==RunStatus.Playing && CanConfigure && !string.IsNullOrEmpty(guideKey);
        public bool TutorialGuideBlocksTime=>TutorialGuideVisible && guideStopsTime;
        string guideKey="";
        bool guideStopsTime;
        public int TutorialGuideNode{get;private set;}=-1;
        public int TutorialGuideRobot{get;private set;}=-1;
        public int TutorialGuidePreset{get;private set;}=-1;
        public int TutorialGuideCard{get;private set;}=-1;
        /// <summary>
        /// Posts one guide step; pause decides whether it stops simulated time, and every step
        /// forces the network view open.
        /// </summary>
        void Guide(string key,string text,string focus,bool pause=true,bool skip=true)
        {
            guideKey=key;
            TutorialGuideText=text;
            TutorialGuideFocus=focus;
            guideStopsTime=pause;TutorialGuideCanSkip=skip;NetworkVisible=true;
        }
        /// <summary>
        /// Saves only when the key is new, so repeated calls during one step do not save again.
        /// </summary>
        void FinishGuide(string key){if(seenTutorials.Add(key))SaveProgress();}
        public void SkipTutorialGuide()
        {
            if(!TutorialGuideVisible || !TutorialGuideCanSkip)return;
            FinishGuide(guideKey);
            ClearTutorialGuide();
        }
        void ClearTutorialGuide()
        {
            guideKey=TutorialGuideText=TutorialGuideFocus="";
            TutorialGuideNode=TutorialGuideRobot=TutorialGuidePreset=TutorialGuideCard=-1;
            guideStopsTime=false;
        }
        /// <summary>
        /// Returns true when it posted a hint: first to select this robot, then, if preset is 0 or
        /// more, to switch to that preset. It returns false when both already match.
        /// </summary>
        bool GuideRobot(string key,RobotState robot,int preset,string text,bool skip=true)
        {
            TutorialGuideRobot=robot.id;
            if(Simulation.State.robot.id!=robot.id)
            {Guide(key,"Выбери автоматона «"+robot.displayName+"». "+text,"robot",true,skip);return true;}
            if(preset>=0 && robot.activePreset!=preset)
            {TutorialGuidePreset=preset;Guide(key,text,"preset",true,skip);return true;}
            return false;
        }
        // Required before a routine sequence continues: no carrot is consumed.
        bool GuideCarrotPath(string key,RobotState robot,int preset,int first,int second,bool combat)
        {
            if(GuideRobot(key,robot,preset,combat
                ?"У вагона враг! Переключи Работягу на сборку II — настроим бой."
                :"Верни сборку I. Она будет отвечать за дрова.",true))
                return true;
            BrainNode firstNode=robot.brain.nodes.Find(n=>n.id==first);
            BrainNode secondNode=robot.brain.nodes.Find(n=>n.id==second);
            if(firstNode==null || secondNode==null) { FinishGuide(key); return false; }
            // The route already teaches this ordering; never strand the player on a
            // hint after deliberate advanced experimentation.
            if(firstNode.desiredReward && secondNode.desiredReward) { FinishGuide(key); return false; }
            // Points at the first node until it has a carrot, then at the second.
            TutorialGuideNode=firstNode.desiredReward ? second : first;
            var cards=Simulation.GetAvailableCards();
            CardState selected=cards.Find(c=>c.id==SelectedCardId);
            CardState carrot=cards.Find(c=>c.kind==CardKind.Carrot);
            // With no carrot in hand, the guide points to another rewarded node whose card is not
            // used, so its carrot can be moved. If there is none it offers only a skip, without
            // pausing time.
            if(carrot==null)
            {
                BrainNode retarget=robot.brain.nodes.Find(n=>n.id!=first && n.id!=second && n.desiredReward
                    && Simulation.State.cards.Exists(c=>c.id==n.rewardCardId && !c.carrotUsed));
                if(retarget!=null)
                {
                    TutorialGuideNode=retarget.id;
                    if(SelectedCardId>=0)CancelCard();
                    Guide(key,"Морковки заняты. Нажми подсвеченный узел — снимем одну и перенесём на нужную ветку.",
                        "node",true,true);
                }
                else Guide(key,"Свежих морковок не осталось. Использованные при снятии пропадут. Пропусти урок — новые можно получить за опыт.",
                    "skip",false,true);
                return true;
            }
            if(selected==null||selected.kind!=CardKind.Carrot)
            {
                TutorialGuideCard=carrot.id;
                Guide(key,combat
                    ?"Возьми ещё одну морковку из руки. Для боевой сборки нужны свои две; добычу в первой не трогаем."
                    :"Печь почти остыла. Нужны дрова. Сначала возьми карту морковки.",
                    "card",true,true);
            }
            else
                Guide(key,combat
                    ?firstNode.desiredReward
                        ?"Теперь сюда. Эта ветка ведёт к удару. Добыча останется в сборке I."
                        :"Поставь морковку на нижний шаг. Импульс пойдёт за наградой."
                    :firstNode.desiredReward
                        ?"Ещё одну — сюда. Если снять до первого прохода импульса, морковка вернётся в руку. Изменения — между циклами."
                        :"Поставь морковку сюда. Она работает каждый цикл. После первого прохода при снятии пропадёт.",
                    "node",true,true);
            return true;
        }
        /// <summary>
        /// Cleared and rebuilt from scratch on each call; the first rule that posts a step returns,
        /// so the order below sets priority. Only the tutorial's first two stops and the first
        /// preparation have guide steps.
        /// </summary>
        void UpdateTutorialGuide()
        {
            ClearTutorialGuide();
            if(!IsTutorial || TutorialVisible||SettingsOpen||!CanConfigure||Simulation.State.status!=RunStatus.Playing)return;
            var state=Simulation.State;
            RobotState worker=state.robots.Find(r=>r.kind==RobotKind.Worker && !r.lost);
            if(Phase==JourneyPhase.Stop && state.stopIndex==0 && worker!=null
                && !worker.boarded && !worker.evacuating)
            {
                // Claim migrated return-trip events before sequencing new ones.
                if(seenTutorials.Contains("first-network"))seenTutorials.Add("g0-wood");
                if(seenTutorials.Contains("first-nest"))seenTutorials.Add("g0-combat");
                if(!seenTutorials.Contains("g0-wood") && GuideCarrotPath("g0-wood",worker,0,1,5,false))return;
                // With 25 or fewer ticks left, recalling the worker comes before combat, so it can
                // still return before the deadline.
                if(state.timeLeft<=25 && !seenTutorials.Contains("g0-whistle"))
                {
                    if(GuideRobot("g0-whistle",worker,-1,"Времени почти нет. Нужно вернуть его в поезд.",true))return;
                    Guide("g0-whistle","Тьма уже близко. Жми свисток — пусть возвращается с грузом. Не жди пустого рюкзака!","recall",true,true);return;
                }
                if(state.enemies.Exists(e=>e.alive)&&!seenTutorials.Contains("g0-combat")
                    && GuideCarrotPath("g0-combat",worker,1,3,9,true))return;
                if(seenTutorials.Contains("g0-combat") && state.enemiesDefeated>0
                    && !state.enemies.Exists(e=>e.alive)
                    && !seenTutorials.Contains("g0-back-to-work"))
                {
                    if(GuideRobot("g0-back-to-work",worker,0,"Отбились. Верни сборку I — нам ещё нужны дрова.",true))return;
                    FinishGuide("g0-back-to-work");
                }
            }
            // Once the worker is evacuating or aboard, the whistle step is done; the depart hint
            // waits until it is actually aboard.
            if(Phase==JourneyPhase.Stop && state.stopIndex==0 && worker!=null
                && (worker.evacuating||worker.boarded))
            {
                FinishGuide("g0-whistle");
                if(worker.boarded && !seenTutorials.Contains("g0-depart"))
                {Guide("g0-depart","Работяга на борту, груз с нами. Отправляй поезд. Жар на перегон проверим после посадки всех.","depart");return;}
            }
            // First preparation steps in order: recover a lost worker, build the miner, move the
            // expanded pack onto the worker, then an optional ready prompt. Each step waits on the
            // last.
            if(Phase==JourneyPhase.Preparation && state.stopIndex==0)
            {
                if(worker==null)
                {
                    if(WorkshopOpen){Guide("gp0-recover","Без Работяги останемся без дров. Закрой мастерскую.","close-workshop",false,false);return;}
                    if(Simulation.CanUseRecoveryKit(out _))Guide("gp0-recover","Работяга не вернулся. Открой аварийный комплект — соберём замену.","recovery",false,false);
                    return;
                }
                if(!state.firstMinerBuilt)
                {Guide("gp0-miner",WorkshopOpen
                    ?"Комплект готов. Собери Шахтёра — дальше будет уголь."
                    :"Пока едем, соберём Шахтёра. Открой действия пассажирского вагона.",WorkshopOpen?"build":"wagon",false,false);return;}
                if(!FirstPackInstalled&&worker!=null)
                {
                    if(WorkshopOpen){Guide("gp0-pack","Шахтёр готов, две морковки к нему — в руке. Закрой мастерскую: поставим Работяге рюкзак.","close-workshop",false,false);return;}
                    if(GuideRobot("gp0-pack",worker,-1,"Ему нужен рюкзак побольше.",false))return;
                    var card=Simulation.GetAvailableCards().Find(c=>c.kind==CardKind.Upgrade && c.upgrade==UpgradeKind.ExpandedPack);
                    if(card!=null && SelectedCardId!=card.id)
                    {TutorialGuideCard=card.id;Guide("gp0-pack","Возьми рюкзак. С ним за ходку принесём больше дров.","card",false,false);return;}
                    if(card!=null)
                    {Guide("gp0-pack","Поставь рюкзак в подсвеченный слот. Модули можно снимать и менять даже на остановке.","upgrade",false,false);return;}
                    RobotState installed=state.robots.Find(r=>r.upgrades.Contains(UpgradeKind.ExpandedPack));
                    if(installed!=null)
                    {
                        if(GuideRobot("gp0-pack",installed,-1,"Сначала вернём рюкзак в руку.",false))return;
                        Guide("gp0-pack","Сними рюкзак крестиком — перенесём его Работяге.","remove-pack",false,false);return;
                    }
                    Guide("gp0-pack","Рюкзака в руке нет. Вернись к началу подготовки через меню повтора.","skip",false,true);return;
                }
                if(!seenTutorials.Contains("gp0-ready"))
                {if(WorkshopOpen)return;Guide("gp0-ready","Готово. Дальше уголь и логова. Продолжай путь.","continue",false,true);return;}
            }
            else if(Phase==JourneyPhase.Stop && state.stopIndex==1 && !seenTutorials.Contains("g1-miner"))
            {
                RobotState miner=state.robots.Find(r=>r.kind==RobotKind.Miner && !r.lost);
                if(miner!=null && GuideRobot("g1-miner",miner,-1,"Он добудет уголь и завалит логова.",true))return;
                FinishGuide("g1-miner");
                ShowTutorial("miner","Уголь даёт три жара. Шахтёр может завалить логово навсегда. Морковками выбери, что сейчас важнее.","network");
            }
        }
        /// <summary>
        /// Built-in wording for known lesson ids; unknown ids use the text the caller passed.
        /// </summary>
        static string CurrentLessonText(string id,string fallback) => id switch {
            "first-network" => "Нужны дрова. Морковки на верхних шагах направят Работягу к деревьям. Без них он выбирает наугад. Морковка работает каждый цикл; после первого прохода при снятии пропадёт. Неиспользованную можно вернуть. Изменения — между циклами.",
            "first-nest" => "Из логова лезут враги! Сборку II оставь для боя, I — для дров. Переключатель спасёт нам время.",
            "first-cargo" => "Первые дрова есть. Полный рюкзак Работяга отнесёт к печи сам. Дерево даёт один жар; отметка на шкале — цена дороги.",
            "first-departure" => "Жара хватает. Свистком верни Работягу, потом отправляй поезд. Груз спасён только после посадки.",
            "first-workshop" => "Пока едем, соберём Шахтёра. Открой пассажирский вагон — комплект уже готов.",
            "first-pack" => "Поставь Работяге рюкзак из руки. Модуль можно снять крестиком и заменить прямо на остановке.",
            "miner" => "Уголь даёт три жара. Шахтёр может завалить логово навсегда. Морковками выбери, что сейчас важнее.",
            "third-stop" => "Лес за скалами. Пусти Шахтёра расчистить проход, а Работягу — за дровами. Вместе успеют больше.",
            "wagon-choice" => "На перегоне у вагона одно дело: ремонт, сборка или расширение печи. За всё платим жаром. Решай, что нужнее.",
            "final-stop" => "Последний рывок. Дров мало — считай жар и не бросай ребят за бортом.",
            _ => fallback
        };
    }
}
