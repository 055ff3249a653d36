/*
 * Draws the running simulation as a tilted board of raised cells, with paper-mesh or sprite
 * cutouts for the train, automatons, trees, coal, rocks, nests, enemies and crops, and it drives
 * the world camera. Start builds the materials, camera and board, then RebuildActors creates every
 * visual from the controller's current SimSnapshot. Each Update rebuilds when the snapshot object
 * or passenger car count changes; otherwise UpdateState compares the snapshot with per-id visual
 * dictionaries and sets destinations that Animate tweens. Later per-frame passes turn billboards,
 * animate reactions, shots, smoke and journey lights, and push reveal and ground-light values into
 * shader globals and shared materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace EmberRail
{
    public sealed class PrototypeWorldView : MonoBehaviour
    {
        /// <summary>
        /// Height of the walkable platform deck top. Robots on the platform, at the rear hitch or
        /// boarded are lifted to it, and hauler shadows and role markers sit at it instead of near
        /// the ground.
        /// </summary>
        private const float DeckHeight = 0.42f;

        /// <summary>
        /// Orbit distance used by ResetCamera and on every return to the Stop phase; outside Stop
        /// UpdateCamera adds 3 units for each passenger car beyond the first.
        /// </summary>
        [SerializeField] private float defaultCameraDistance = 16f;
        /// <summary>
        /// Fixed downward tilt in degrees used by ApplyCamera; only yaw is changed by player input.
        /// </summary>
        [SerializeField] private float cameraPitch = 48f;
        /// <summary>
        /// How far ApplyCamera moves the look point, along the flat yaw forward axis, while the
        /// network panel is visible during a stop. UpdateCamera eases toward it rather than
        /// jumping.
        /// </summary>
        [SerializeField] private float expandedNetworkCameraOffset = 2.5f;
        /// <summary>
        /// Rate of the exponential catch-up that turns billboards to a new camera yaw during stops;
        /// outside stops Update snaps them at once.
        /// </summary>
        [SerializeField] private float billboardFollowSpeed = 4.5f;

        /// <summary>
        /// Width and color of the four thin strips drawn just above each ground cell's top in
        /// BuildBoard. Changes show only when EnsureBoard rebuilds the board.
        /// </summary>
        [Header("Monochrome ground")]
        [SerializeField, Range(0.004f, 0.04f)] private float groundOutlineWidth = 0.012f;
        [SerializeField] private Color groundOutlineColor = new Color(0.36f, 0.36f, 0.36f, 1f);

        /// <summary>
        /// Source of the simulation, journey phase, timing, input gating and art set. Start
        /// disables this component when it or its Simulation is missing, and other methods assume
        /// both are present.
        /// </summary>
        private PrototypeController controller;
        /// <summary>
        /// Created by CreateCamera as a child of this object and tagged MainCamera; Update returns
        /// early until it exists.
        /// </summary>
        private Camera worldCamera;
        /// <summary>
        /// Root of the static board built by EnsureBoard; it is kept across actor rebuilds and
        /// replaced only when the board size, rail row or train start changes.
        /// </summary>
        private Transform scenery;
        /// <summary>
        /// Rails and sleepers under the scenery root; UpdateState slides it by whole cells with the
        /// train offset so the one-unit sleeper pattern stays aligned with the moving train.
        /// </summary>
        private Transform railsRoot;
        /// <summary>
        /// Parent of every per-snapshot visual, including the train, effects and smoke pool;
        /// RebuildActors destroys it as a whole and creates a new one.
        /// </summary>
        private Transform dynamicRoot;
        private Transform trainRoot;
        /// <summary>
        /// Facing transforms returned by CreateWagon; windows, the lamp anchor and the chimney
        /// point are placed in their local space so they follow the train art.
        /// </summary>
        private Transform passengerArtFacing;
        private Transform locomotiveArtFacing;
        /// <summary>
        /// Shared material for paper actors, shadows and outlines. Its ground-light values are
        /// rewritten every frame by UpdateGroundLighting, so all renderers using it change
        /// together.
        /// </summary>
        private Material paperMaterial;
        private Material groundMaterial;
        /// <summary>
        /// Train copies of the paper and ground materials made in Start with _BypassReveal set, so
        /// train visuals are drawn with the reveal bypass independent of the world materials.
        /// </summary>
        private Material trainPaperMaterial;
        private Material trainGroundMaterial;
        /// <summary>
        /// Snapshot instance the actors were built from. Update compares object references, so a
        /// State object replaced by the simulation triggers a full rebuild while changes made
        /// inside the same object go through UpdateState.
        /// </summary>
        private SimSnapshot observedState;
        /// <summary>
        /// Visual wrapper around the train root; its renderers are collected once after the wagons
        /// and platform are built and serve TrainVisualCenter.
        /// </summary>
        private Visual train;
        /// <summary>
        /// Corner-bracket rings that Update places under the selected automaton and over its target
        /// cell.
        /// </summary>
        private Transform selectionRing;
        private Transform targetRing;
        /// <summary>
        /// Ember disc on the locomotive whose size and color Update drives from furnace heat.
        /// </summary>
        private Transform furnaceGlow;
        private MeshRenderer furnaceGlowRenderer;
        /// <summary>
        /// One block reused for every per-renderer override. Callers either load the renderer's
        /// current block with GetPropertyBlock, which replaces the contents, or Clear it first, so
        /// values from the previous renderer are not carried over.
        /// </summary>
        private MaterialPropertyBlock properties;
        /// <summary>
        /// Visuals keyed by simulation id; entries are created lazily in UpdateState when a new id
        /// appears and are emptied only by RebuildActors.
        /// </summary>
        private readonly Dictionary<int, Visual> robots = new Dictionary<int, Visual>();
        private readonly Dictionary<int, NestVisual> nests = new Dictionary<int, NestVisual>();
        private readonly Dictionary<int, Visual> enemies = new Dictionary<int, Visual>();
        private readonly Dictionary<int, TreeVisual> trees = new Dictionary<int, TreeVisual>();
        /// <summary>
        /// Rocks are keyed by cell rather than id because the snapshot's rock list holds only
        /// positions; UpdateState shows a rock while its cell is still in that list.
        /// </summary>
        private readonly Dictionary<Vector2Int, Transform> rocks = new Dictionary<Vector2Int, Transform>();
        /// <summary>
        /// Every mesh, material and texture created here is added so OnDestroy can destroy it;
        /// RebuildActors removes and destroys the meshes of the old dynamic root.
        /// </summary>
        private readonly List<Object> ownedAssets = new List<Object>();
        /// <summary>
        /// Yaw-only pivots that Update slerps toward the camera yaw. The list is cleared on rebuild
        /// together with the objects it points at, and null entries are skipped.
        /// </summary>
        private readonly List<Transform> billboards = new List<Transform>();
        /// <summary>
        /// Board parameters from the last BuildBoard; the -1 defaults make the first EnsureBoard
        /// call build.
        /// </summary>
        private int boardWidth = -1;
        private int boardHeight = -1;
        private int boardRailY = -1;
        private int boardTrainStart = -1;
        /// <summary>
        /// Orbit state read by ApplyCamera: the ground point looked at, the orbit radius and the
        /// yaw in degrees.
        /// </summary>
        private Vector3 cameraTarget;
        /// <summary>
        /// Mouse position of the previous drag frame, used to move the ground point under the
        /// cursor.
        /// </summary>
        private Vector2 previousMouse;
        private float cameraDistance;
        private float cameraYaw;
        /// <summary>
        /// Current, eased value of the network-panel shift applied in ApplyCamera.
        /// </summary>
        private float cameraCompositionOffset;
        /// <summary>
        /// Simulation-speed time since the last rebuild; it stops while paused and drives the
        /// furnace flicker, nest pulse and crop bob.
        /// </summary>
        private float visualTime;
        private bool dragging;
        /// <summary>
        /// Phase seen in the previous Update, used by UpdateCamera to detect the frame on which a
        /// stop begins.
        /// </summary>
        private JourneyPhase previousPhase;
        /// <summary>
        /// Number of passenger wagons built, at least 1; a different count in the snapshot triggers
        /// a rebuild.
        /// </summary>
        private int visualPassengerCars;
        /// <summary>
        /// One facing per passenger wagon, in build order; the first is kept as passengerArtFacing
        /// and all get window lights.
        /// </summary>
        private readonly List<Transform> passengerFacings = new List<Transform>();
        private Material journeyGlowMaterial;
        private Transform journeyEffectsRoot;
        private Transform dustRoot;
        /// <summary>
        /// Journey light renderers whose opacity UpdateJourneyEffects sets each frame;
        /// passengerWindowGlow stays null when authored passenger art exists.
        /// </summary>
        private Renderer headlightBeam;
        private Renderer lampGlow;
        private Renderer passengerWindowGlow;
        /// <summary>
        /// Every renderer under each passenger wagon root, used for the hull damage tint, the
        /// clickable screen box and the hint point.
        /// </summary>
        private Renderer[] passengerRenderers;
        /// <summary>
        /// Headlamp position: a child of the locomotive facing when authored lighting is available,
        /// otherwise a point under the effects root at fallbackLampPoint.
        /// </summary>
        private Transform lampAnchor;
        private Vector3 fallbackLampPoint;
        /// <summary>
        /// Tuning for the beam, drifting dust, hull-damage tint and window glow created in
        /// CreateJourneyEffects and driven in UpdateJourneyEffects.
        /// </summary>
        [Header("Journey atmosphere")]
        [SerializeField, Range(2f, 14f)] private float headlightLength = 10.5f;
        [SerializeField, Range(0.4f, 4f)] private float headlightWidth = 2f;
        [SerializeField, Range(0.1f, 1f)] private float headlightIntensity = 0.9f;
        [SerializeField, Range(0, 32)] private int journeyDustCount = 18;
        [SerializeField, Range(0.05f, 0.5f)] private float journeyDustOpacity = 0.17f;
        [SerializeField, Range(0.2f, 2f)] private float journeyDustParallax = 0.75f;
        [SerializeField, Range(0f, 1f)] private float damagedWagonTint = 0.32f;
        [SerializeField, Range(0.1f, 1.5f)] private float windowLightIntensity = 0.95f;
        /// <summary>
        /// Inset and wall glow renderers from CreateWarmWindow, two per window; each gets its own
        /// flicker phase from its list index.
        /// </summary>
        private readonly List<Renderer> windowLights = new List<Renderer>();
        private readonly List<JourneyDust> journeyDust = new List<JourneyDust>();
        private readonly List<Renderer> journeyVeils = new List<Renderer>();
        /// <summary>
        /// Smoke pool settings. The pool size is read when the pool is built, the rest every frame
        /// in UpdateSmoke.
        /// </summary>
        [Header("Locomotive smoke")]
        [SerializeField, Range(8, 96)] private int smokePuffCount = 64;
        [SerializeField, Range(0.5f, 6f)] private float smokeLifetime = 4.2f;
        [SerializeField, Range(1f, 18f)] private float smokeEmissionRate = 10f;
        [SerializeField, Range(0.05f, 0.7f)] private float smokeOpacity = 0.5f;
        [SerializeField, Range(0.1f, 1.5f)] private float smokeRiseSpeed = 0.7f;
        [SerializeField] private Vector2 smokePuffSize = new Vector2(0.32f, 0.46f);
        /// <summary>
        /// Smoke emission state: the train offset seen last frame, the fractional count of puffs
        /// owed, and the round-robin index of the next pooled puff to reuse.
        /// </summary>
        private float smokeLastOffset;
        private float smokeEmissionClock;
        private int nextSmokePuff;
        private readonly List<SmokePuff> smokePuffs = new List<SmokePuff>();
        /// <summary>
        /// Values pushed into the ground materials each frame by SetGroundLightMaterial;
        /// enclosedCellDarkness travels as the z component of _GroundBoard.
        /// </summary>
        [Header("Ground light and enclosed cells")]
        [SerializeField, Range(0.08f, 0.65f)] private float groundAmbient = 0.25f;
        [SerializeField, Range(0f, 0.08f)] private float blackGroundLightSpill = 0.025f;
        [SerializeField, Range(1f, 7f)] private float trainLightRadius = 3.8f;
        [SerializeField, Range(0.1f, 1.5f)] private float trainGroundLight = 0.95f;
        [SerializeField, Range(1f, 5f)] private float automatonLightRadius = 2.7f;
        [SerializeField, Range(0.1f, 1.5f)] private float automatonGroundLight = 0.85f;
        [SerializeField, Range(0f, 0.95f)] private float enclosedCellDarkness = 0.8f;
        [SerializeField] private Color trainGroundLightColor = new Color(1f, 0.78f, 0.46f);
        [SerializeField] private Color automatonGroundLightColor = new Color(0.82f, 0.94f, 1f);
        /// <summary>
        /// Length must equal MaxGroundRobotLights. The shader array is filled up to that count and the
        /// rest zeroed.
        /// </summary>
        private readonly Vector4[] groundRobotLights = new Vector4[MaxGroundRobotLights];
        /// <summary>
        /// Cap on automaton lights sent to the shaders; UpdateGroundLighting uses the first robots
        /// in snapshot order with active visuals and ignores the rest.
        /// </summary>
        private const int MaxGroundRobotLights = 8;
        /// <summary>
        /// Board-sized texture whose red channel holds, per cell, how many of its four neighbors
        /// are blocked; rebuilt only when the blocker layout hash changes.
        /// </summary>
        private Texture2D groundEnclosure;
        private bool[] groundBlockers;
        private Color32[] groundEnclosurePixels;
        /// <summary>
        /// Hash of blocker positions from the last enclosure update; groundOccupancyKnown is false
        /// until one has been computed or after the texture is recreated.
        /// </summary>
        private int groundOccupancyHash;
        private bool groundOccupancyKnown;
        /// <summary>
        /// Property ids are looked up once; SetGroundLightMaterial uses them for every material
        /// each frame.
        /// </summary>
        private static readonly int GroundLightingId = Shader.PropertyToID("_GroundLighting");
        private static readonly int GroundAmbientId = Shader.PropertyToID("_GroundAmbient");
        private static readonly int GroundTrainId = Shader.PropertyToID("_GroundTrainLight");
        private static readonly int GroundTrainColorId = Shader.PropertyToID("_GroundTrainColor");
        private static readonly int GroundRobotColorId = Shader.PropertyToID("_GroundRobotColor");
        private static readonly int GroundRobotsId = Shader.PropertyToID("_GroundRobotLights");
        private static readonly int GroundRobotCountId = Shader.PropertyToID("_GroundRobotCount");
        private static readonly int GroundEnclosureId = Shader.PropertyToID("_GroundEnclosure");
        private static readonly int GroundBoardId = Shader.PropertyToID("_GroundBoard");
        private static readonly int GroundHeadlightId = Shader.PropertyToID("_GroundHeadlight");
        private static readonly int GroundLightSpillId = Shader.PropertyToID("_GroundLightSpill");
        [Header("Specialists and growing plants")]
        [SerializeField] private float crawlerPassengerRoof = 1.45f;
        [SerializeField] private float crawlerLocomotiveRoof = 1.4f;
        [SerializeField] private float plantHeight = 0.65f;
        /// <summary>
        /// Crop visuals keyed by plant id, and short-lived shot lines that UpdateShots fades and
        /// destroys.
        /// </summary>
        private readonly Dictionary<int, PlantVisual> plants = new Dictionary<int, PlantVisual>();
        private readonly List<ShotVisual> shots = new List<ShotVisual>();
        [Header("Enemy attack warning")]
        [SerializeField, Min(0.9f)] private float enemyAttackIndicatorHeight = 2.9f;
        [SerializeField, Range(0.6f, 1.6f)] private float enemyAttackIndicatorScale = 1.3f;
        [SerializeField] private Color enemyAttackSoonColor = new Color(1f, 0.39f, 0.28f);
        [SerializeField] private Color enemyAttackWaitingColor = new Color(1f, 0.72f, 0.36f);
        /// <summary>
        /// Attack clocks keyed by enemy id; they live under the enemy roots and are cleared with
        /// them.
        /// </summary>
        private readonly Dictionary<int, ThreatVisual> enemyThreats = new Dictionary<int, ThreatVisual>();
        /// <summary>
        /// Digit meshes cached by value; RebuildActors keeps these meshes alive so a clock showing
        /// the same number reuses one mesh.
        /// </summary>
        private readonly Dictionary<int, Mesh> threatNumberMeshes = new Dictionary<int, Mesh>();
        /// <summary>
        /// Created lazily from paperMaterial with ground lighting switched off, and kept across
        /// rebuilds.
        /// </summary>
        private Material threatMaterial;
        private Material trainVolumeInkMaterial;

        /// <summary>
        /// Fixed palette for procedural art; Hex turns each 0xRRGGBB constant into an opaque color.
        /// </summary>
        private static readonly Color Ink = Hex(0x101D27), Steel = Hex(0x607B80), Mint = Hex(0x83E0CA),
            Gold = Hex(0xFFC46D), Red = Hex(0xF37567), DarkRed = Hex(0x6E3541),
            WhiteInk = new Color(0.85f, 0.85f, 0.85f), BlackInk = new Color(0.025f, 0.025f, 0.025f);

        /// <summary>
        /// Shortcut to the simulation config; every layout call reads it through the controller, so
        /// it assumes the controller is set.
        /// </summary>
        private GameConfig Config { get { return controller.Simulation.Config; } }

        /// <summary>
        /// Setup order matters: journey materials must exist before RebuildActors builds effects
        /// and shots, and the camera before ResetCamera applies a transform to it.
        /// </summary>
        private void Start()
        {
            controller = GetComponent<PrototypeController>();
            // Without a controller and simulation nothing can be drawn, so the component disables
            // itself and Update never runs.
            if (controller == null || controller.Simulation == null) { enabled = false; return; }
            properties = new MaterialPropertyBlock();
            paperMaterial = MakeMaterial("EmberRail/PaperWorld", "Paper actors");
            groundMaterial = MakeMaterial("EmberRail/GroundTiles", "Raised tiles");
            // Train copies are made before any ground-light values are written, then registered
            // for destruction like the other materials.
            trainPaperMaterial = new Material(paperMaterial) { name = "Train paper" };
            trainGroundMaterial = new Material(groundMaterial) { name = "Train deck" };
            trainPaperMaterial.SetFloat("_BypassReveal", 1f);
            trainGroundMaterial.SetFloat("_BypassReveal", 1f);
            ownedAssets.Add(trainPaperMaterial);
            ownedAssets.Add(trainGroundMaterial);
            InitializeJourneyMaterials();
            CreateCamera();
            EnsureBoard();
            RebuildActors(controller.Simulation.State);
        }

        /// <summary>
        /// Looks up a shader by name and wraps it in a new material that this view owns. A missing
        /// shader logs a warning and falls back to Sprites/Default, so the scene still draws
        /// without the custom effects.
        /// </summary>
        private Material MakeMaterial(string shaderName, string materialName)
        {
            var shader = Shader.Find(shaderName);
            if (shader == null) { Debug.LogWarning("Missing world shader: " + shaderName); shader = Shader.Find("Sprites/Default"); }
            var material = new Material(shader) { name = materialName };
            ownedAssets.Add(material);
            return material;
        }

        /// <summary>
        /// Default look point: 1.5 cells past the platform start at zero train offset, slightly
        /// raised, and 1.3 cells toward negative z from the rail row.
        /// </summary>
        private Vector3 DefaultFocus()
        {
            return new Vector3(TrainLayout.PlatformStart(Config, 0) + 1.5f, 0.3f, TrainLayout.RailY(Config) - 1.3f);
        }

        /// <summary>
        /// Builds a perspective camera with a black solid background as a child of this object. Its
        /// viewport covers the lower 90% of the screen height; UpdateCamera widens it to the full
        /// screen outside stops.
        /// </summary>
        private void CreateCamera()
        {
            var cameraObject = new GameObject("World Camera");
            cameraObject.transform.SetParent(transform, false);
            worldCamera = cameraObject.AddComponent<Camera>();
            worldCamera.tag = "MainCamera";
            worldCamera.orthographic = false;
            worldCamera.fieldOfView = 42f;
            worldCamera.clearFlags = CameraClearFlags.SolidColor;
            worldCamera.backgroundColor = Color.black;
            worldCamera.nearClipPlane = 0.1f;
            worldCamera.farClipPlane = 120f;
            worldCamera.allowHDR = false;
            worldCamera.allowMSAA = true;
            worldCamera.rect = new Rect(0f, 0f, 1f, 0.9f);
            ResetCamera();
        }

        /// <summary>
        /// Returns the orbit to the default focus, distance and zero yaw, and applies it at once.
        /// It leaves the composition offset alone.
        /// </summary>
        private void ResetCamera()
        {
            cameraTarget = DefaultFocus();
            cameraDistance = defaultCameraDistance;
            cameraYaw = 0f;
            ApplyCamera();
        }

        /// <summary>
        /// Places the camera on an orbit around the composed target. Example: with yaw 0, offset
        /// 2.5 and distance 16, the look point moves 2.5 units toward negative z and the camera
        /// sits 16 units behind it along the pitched back vector.
        /// </summary>
        private void ApplyCamera()
        {
            var rotation = Quaternion.Euler(cameraPitch, cameraYaw, 0f);
            var yawDirection = Quaternion.Euler(0f, cameraYaw, 0f) * Vector3.forward;
            var composedTarget = cameraTarget - yawDirection * cameraCompositionOffset;
            worldCamera.transform.position = composedTarget + rotation * (Vector3.back * cameraDistance);
            worldCamera.transform.LookAt(composedTarget, Vector3.up);
        }

        /// <summary>
        /// True when the pointer is over the robot-control-free part of the screen between the HUD
        /// bands. The lower limit depends on which panel shows: the card dock, the network panel
        /// (200 of 720) or the base bar (56 of 720); the upper limit is 824 of 900 of the screen
        /// height.
        /// </summary>
        private bool MouseOverWorld()
        {
            if (controller.IsPointerOverRobotControls()) return false;
            var viewportTop = controller.HandVisible
                ? (900f - PrototypeHUD.CardDock.y) / 900f
                : controller.NetworkVisible ? 200f / 720f : 56f / 720f;
            var mouse = Input.mousePosition;
            return mouse.x >= 0f && mouse.x <= Screen.width
                && mouse.y >= Screen.height * viewportTop && mouse.y < Screen.height * (824f / 900f);
        }

        /// <summary>
        /// Projects a screen point onto the y = 0 ground plane. When the ray misses the plane, the
        /// current look point is returned, so a drag step then moves nothing.
        /// </summary>
        private Vector3 MouseOnGround(Vector2 position)
        {
            var ray = worldCamera.ScreenPointToRay(position);
            var plane = new Plane(Vector3.up, Vector3.zero);
            return plane.Raycast(ray, out var distance) ? ray.GetPoint(distance) : cameraTarget;
        }

        /// <summary>
        /// Runs in real time, so camera controls keep working while the simulation is paused.
        /// Outside stops the camera is locked to the train; at stops the player can pan, rotate,
        /// zoom and drag within the board.
        /// </summary>
        private void UpdateCamera(float realDelta)
        {
            var stopped = controller.Phase == JourneyPhase.Stop;
            worldCamera.rect = stopped ? new Rect(0f, 0f, 1f, 0.9f) : new Rect(0f, 0f, 1f, 1f);
            // While travelling, any drag or yaw is dropped and the camera follows the train
            // bounds, shifted by the failure lead. Example: 3 passenger cars give a distance of 16
            // + 3 × 2 = 22.
            if (!stopped)
            {
                dragging = false;
                cameraYaw = 0f;
                cameraDistance = defaultCameraDistance + 3 * (Mathf.Max(1, visualPassengerCars) - 1);
                cameraCompositionOffset = 0f;
                cameraTarget = TrainVisualCenter() + Vector3.right * controller.FailureCameraLead;
                ApplyCamera();
                return;
            }
            // On the first frame of a stop the orbit snaps back to the default focus; the
            // composition offset is set directly so the view does not ease in from the travelling
            // framing.
            if (previousPhase != JourneyPhase.Stop)
            {
                cameraTarget = DefaultFocus();
                cameraDistance = defaultCameraDistance;
                cameraYaw = 0f;
                cameraCompositionOffset = controller.NetworkVisible ? expandedNetworkCameraOffset : 0f;
            }

            // Keyboard, wheel and drag input is read only while the controller allows camera
            // input; otherwise any drag is ended.
            if (controller.CameraInputEnabled)
            {
                if (Input.GetKeyDown(KeyCode.C)) ResetCamera();
                var horizontal = (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1 : 0)
                    - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1 : 0);
                var vertical = (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1 : 0)
                    - (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1 : 0);
                var flat = Quaternion.Euler(0f, cameraYaw, 0f);
                var right = flat * Vector3.right;
                var forward = flat * Vector3.forward;
                var pan = right * horizontal + forward * vertical;
                // Diagonal key presses would give a length of about 1.41, so the pan is normalized
                // to keep the same speed in all directions.
                if (pan.sqrMagnitude > 1f) pan.Normalize();
                // Pan speed scales with zoom: at distance 16 the target moves 7.2 units per
                // second.
                cameraTarget += pan * (cameraDistance * 0.45f) * realDelta;
                var turn = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0);
                // Q and E turn the view at 32 degrees per second, limited to 65 degrees either
                // side.
                cameraYaw = Mathf.Clamp(cameraYaw + turn * 32f * realDelta, -65f, 65f);

                var mouseOverWorld = MouseOverWorld();
                if (mouseOverWorld)
                {
                    // Each wheel notch zooms by 1.25 units, with the distance kept between 9 and
                    // 28.
                    cameraDistance = Mathf.Clamp(cameraDistance - Input.mouseScrollDelta.y * 1.25f, 9f, 28f);
                    // Right or middle button starts a drag; previousMouse is set on the press
                    // frame so the first move is measured from the click.
                    if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                    {
                        dragging = true;
                        previousMouse = Input.mousePosition;
                    }
                    if (dragging && (Input.GetMouseButton(1) || Input.GetMouseButton(2)))
                    {
                        var mouse = (Vector2)Input.mousePosition;
                        // Moves the target by the ground distance between the last and current
                        // cursor points, so the ground point under the cursor stays there while
                        // dragging.
                        cameraTarget += MouseOnGround(previousMouse) - MouseOnGround(mouse);
                        previousMouse = mouse;
                    }
                }
                // A drag ends when the pointer leaves the world area or both drag buttons are
                // released.
                if (!mouseOverWorld || (!Input.GetMouseButton(1) && !Input.GetMouseButton(2))) dragging = false;

                // Keeps the look point within one cell of the board edges.
                cameraTarget.x = Mathf.Clamp(cameraTarget.x, -1f, Config.width + 1);
                cameraTarget.z = Mathf.Clamp(cameraTarget.z, -1f, Config.height + 1);
            }
            else dragging = false;

            // Eases toward the panel offset with a frame-rate independent factor: at 60 frames per
            // second each step covers 1 − e^(−0.1), about 9.5%, of the remaining gap.
            var desiredComposition = controller.Phase == JourneyPhase.Stop && controller.NetworkVisible
                ? expandedNetworkCameraOffset : 0f;
            cameraCompositionOffset = Mathf.Lerp(
                cameraCompositionOffset, desiredComposition,
                1f - Mathf.Exp(-realDelta * 6f));
            ApplyCamera();
        }

        /// <summary>
        /// Center of the combined renderer bounds of the train, wagons and platform. Before any
        /// train visuals exist it estimates a point 5.5 cells past the train start, moved by the
        /// visual offset.
        /// </summary>
        private Vector3 TrainVisualCenter()
        {
            if (train == null || train.renderers.Length == 0)
                return new Vector3(
                    TrainLayout.StartX(Config) + 5.5f + controller.VisualTrainOffset,
                    0.8f,
                    TrainLayout.RailY(Config));
            var bounds = train.renderers[0].bounds;
            for (int i = 1; i < train.renderers.Length; i++) bounds.Encapsulate(train.renderers[i].bounds);
            return bounds.center;
        }

        /// <summary>
        /// Rebuilds the static board only when width, height, rail row or train start differ from
        /// the last build; the old scenery, rails included, is destroyed first.
        /// </summary>
        private void EnsureBoard()
        {
            var railY = TrainLayout.RailY(Config);
            var trainStart = TrainLayout.StartX(Config);
            if (scenery != null && boardWidth == Config.width && boardHeight == Config.height
                && boardRailY == railY && boardTrainStart == trainStart) return;
            if (scenery != null) Destroy(scenery.gameObject);
            scenery = NewRoot("Raised grid scenery", transform, Vector3.zero);
            BuildBoard();
            boardWidth = Config.width; boardHeight = Config.height; boardRailY = railY; boardTrainStart = trainStart;
        }

        /// <summary>
        /// Example of vertex count: each cell adds 24 vertices for its box and 16 for its outlines,
        /// so a 40 × 30 board gives 48,000 vertices, while 45 × 40 gives 72,000 and makes
        /// ShapeMesh.Build switch to 32-bit indices.
        /// </summary>
        private void BuildBoard()
        {
            // The ground is individual raised cells with black walls and a monochrome edge
            // outline.
            var tiles = new ShapeMesh();
            var railY = TrainLayout.RailY(Config);
            for (int y = 0; y < Config.height; y++)
                for (int x = 0; x < Config.width; x++)
                {
                    // Each cell is a 0.95-wide black block from y = −0.19 to 0, leaving a 0.05 gap
                    // between cells.
                    tiles.Box(new Vector3(x - 0.475f, -0.19f, y - 0.475f),
                        new Vector3(0.95f, 0.19f, 0.95f), Color.black, Color.black);
                    // Four strips inset 0.04 from the cell edge and raised 0.004 above its top
                    // form the cell outline.
                    var thickness = groundOutlineWidth;
                    tiles.GroundRect(x - 0.46f, y - 0.46f, 0.92f, thickness, 0.004f,
                        groundOutlineColor);
                    tiles.GroundRect(x - 0.46f, y + 0.46f - thickness, 0.92f, thickness,
                        0.004f, groundOutlineColor);
                    tiles.GroundRect(x - 0.46f, y - 0.46f, thickness, 0.92f, 0.004f,
                        groundOutlineColor);
                    tiles.GroundRect(x + 0.46f - thickness, y - 0.46f, thickness, 0.92f,
                        0.004f, groundOutlineColor);
                }
            MakeMesh("Individual thick ground cells", scenery, tiles, groundMaterial);

            // Sleepers run from 12 cells before the board to 19 past it, so the rails still fill
            // the view when the rail root slides with the train.
            var rails = new ShapeMesh();
            for (int x = -12; x < Config.width + 20; x++)
                rails.Box(new Vector3(x - 0.1f, -0.02f, railY - 0.47f), new Vector3(0.2f, 0.075f, 0.94f), Hex(0x8B765E), Hex(0x51483E));
            // The two running rails are single long boxes starting at x = −12.1 and spanning the
            // board width plus 32 cells, placed at both sides of the rail row.
            rails.Box(new Vector3(-12.1f, 0.055f, railY - 0.30f), new Vector3(Config.width + 32, 0.055f, 0.065f), Hex(0xB5C5BB), Steel);
            rails.Box(new Vector3(-12.1f, 0.055f, railY + 0.24f), new Vector3(Config.width + 32, 0.055f, 0.065f), Hex(0xB5C5BB), Steel);
            railsRoot = NewRoot("Continuous rails", scenery, Vector3.zero);
            MakeMesh("Raised rails and sleepers", railsRoot, rails, trainGroundMaterial);
        }

        /// <summary>
        /// Throws away all dynamic visuals and rebuilds them from the snapshot: train, platform,
        /// effects, trees, rocks, nests and robots, then the selection rings, followed by one
        /// immediate UpdateState, reveal update and ground-light update so the first frame already
        /// matches the state.
        /// </summary>
        private void RebuildActors(SimSnapshot state)
        {
            EnsureBoard();
            if (dynamicRoot != null)
            {
                // The old visuals' own meshes go with them; the cached threat numerals stay.
                foreach (var filter in dynamicRoot.GetComponentsInChildren<MeshFilter>(true))
                    if (!threatNumberMeshes.ContainsValue(filter.sharedMesh) && ownedAssets.Remove(filter.sharedMesh)) Destroy(filter.sharedMesh);
                Destroy(dynamicRoot.gameObject);
            }
            // Every per-id table is cleared, so entities in the new snapshot get fresh visuals
            // even when their ids match old ones.
            enemies.Clear(); trees.Clear(); robots.Clear(); nests.Clear(); rocks.Clear();
            billboards.Clear(); plants.Clear(); shots.Clear(); enemyThreats.Clear();
            dynamicRoot = NewRoot("Simulation visuals", transform, Vector3.zero);
            // Recording the snapshot here, before anything is built, lets ReactAt and
            // UpdateWorldReveal read it during the build.
            observedState = state;
            visualTime = 0;
            // Taking the current phase prevents UpdateCamera from treating the first frame after a
            // rebuild as the start of a stop.
            previousPhase = controller.Phase;
            cameraCompositionOffset = 0f;
            ResetCamera();

            // The train root starts at the visual offset; wagons and the platform are laid out at
            // zero offset inside it, and SetDestination moves the root afterwards.
            trainRoot = NewRoot("Train", dynamicRoot, new Vector3(controller.VisualTrainOffset, 0, 0));
            train = NewVisual(trainRoot);
            visualPassengerCars = Mathf.Max(1, state.passengerCars);
            passengerFacings.Clear();
            var renderers = new List<Renderer>();
            // At least one passenger wagon is always built; wagons are 4 cells apart, each
            // centered 1.5 cells past its start.
            for (int index = 0; index < visualPassengerCars; index++)
            {
                var wagon = CreateWagon("Passenger wagon " + (index + 1), TrainLayout.PassengerStart(Config, 0) + index * 4 + 1.5f, 1,
                    controller.art != null ? controller.art.passengerCar : null);
                passengerFacings.Add(wagon);
                // wagon.parent is the wagon root whether CreateWagon returned a facing or a volume
                // frame, so each wagon's shadow and volume are included too.
                renderers.AddRange(wagon.parent.GetComponentsInChildren<Renderer>(true));
            }
            passengerArtFacing = passengerFacings[0];
            passengerRenderers = renderers.ToArray();
            CreatePlatform();
            var locomotive = CreateWagon("Locomotive", TrainLayout.LocomotiveStart(Config, 0) + 1.5f, 2,
                controller.art != null ? controller.art.locomotive : null);
            locomotiveArtFacing = locomotive;
            // The ember sits in the locomotive facing's local space, so it turns with that facing
            // and moves with the train.
            furnaceGlow = NewRoot("Furnace ember", locomotive, new Vector3(-1.5f, 0.58f, -0.1f));
            var glow = new ShapeMesh();
            glow.Circle(Vector2.zero, 0.29f, 20, new Color(1f, 0.44f, 0.18f, 0.25f));
            glow.Circle(Vector2.zero, 0.17f, 16, new Color(1f, 0.65f, 0.25f, 0.8f));
            glow.Circle(Vector2.zero, 0.075f, 12, Hex(0xFFEDB0));
            furnaceGlowRenderer = MakeMesh("Visible furnace fire", furnaceGlow, glow, trainPaperMaterial).GetComponent<MeshRenderer>();
            // Renderers are collected before CreateJourneyEffects, so glows later parented to
            // wagon facings are not part of the train bounds.
            train.renderers = trainRoot.GetComponentsInChildren<Renderer>(true);
            CreateJourneyEffects();

            // Trees and coal deposits share this path; coal uses the coal sprite or mesh and small
            // fragments instead of a stump.
            foreach (var tree in state.trees)
            {
                var coal = tree.resource == ResourceKind.Coal;
                var root = NewRoot((coal ? "Coal " : "Tree ") + tree.id, dynamicRoot, Cell(tree.position));
                Shadow(root, 0.37f);
                // Coal always uses the single coal sprite; trees pick a variant from their cell
                // and the stop index.
                var treeArt = controller.art != null ? (coal ? controller.art.coal : TreeArtwork(tree.position, state.stopIndex)) : null;
                var paper = treeArt != null ? SpriteBillboard(coal ? "Coal art" : "Tree art", root, treeArt,
                    0.95f, coal ? 0.9f : controller.art.objectHeight).transform : BillboardMesh(coal ? "Coal deposit" : "Pine", root, coal ? CoalMesh() : TreeMesh(tree.id)).transform;
                var stumpMesh = new ShapeMesh();
                if (coal)
                {
                    stumpMesh.Polygon(Hex(0x2E3946), new Vector2(-0.33f, 0), new Vector2(-0.19f, 0.13f), new Vector2(-0.05f, 0));
                    stumpMesh.Polygon(Hex(0x465461), new Vector2(0.06f, 0), new Vector2(0.18f, 0.11f), new Vector2(0.31f, 0));
                }
                else { stumpMesh.Rect(-0.14f, 0, 0.28f, 0.2f, Hex(0x916D4B)); stumpMesh.Rect(-0.14f, 0.15f, 0.28f, 0.065f, Hex(0xC7A071)); }
                var stump = BillboardMesh(coal ? "Coal fragments" : "Stump", root, stumpMesh);
                // The cell column is set on all renderers of the entity, including shadow and
                // stump, while only the paper renderers are stored for hit reactions.
                SetCellColumn(root.GetComponentsInChildren<Renderer>(true), tree.position.x);
                trees[tree.id] = new TreeVisual { paper = paper, stump = stump, alive = tree.alive, health = tree.health, coal = coal, renderers = paper.GetComponentsInChildren<Renderer>(true) };
                // A dead tree shows only its stump; a living one only its paper.
                paper.gameObject.SetActive(tree.alive); stump.SetActive(!tree.alive);
                // Trees yielding more than one unit get a marker, which UpdateState hides once the
                // tree is gone.
                if (tree.yieldAmount > 1) trees[tree.id].yieldMarker = AddYieldMarker(root, tree.position.x);
            }
            // Rocks, nests and robots are built after the train so robot positions can use the
            // train's layout values.
            foreach (var cell in state.rocks) CreateRock(cell);
            foreach (var nest in state.nests) CreateNest(nest);
            foreach (var robot in state.robots) CreateRobot(state, robot);
            // Both rings are created once per rebuild and only moved and toggled afterwards in
            // Update.
            selectionRing = GroundOutline("Selected automaton", dynamicRoot, Mint, 0.44f);
            targetRing = GroundOutline("Selected target", dynamicRoot, Gold, 0.46f);
            // Immediate mode snaps every visual to its place and skips boarding jumps and shot
            // lines.
            UpdateState(state, true);
            UpdateWorldReveal();
            UpdateGroundLighting(state);
        }

        /// <summary>
        /// Picks a tree sprite that is stable for a cell, config seed and stop, and scatters
        /// variants across neighboring cells by xor-shift-multiply mixing. A null variant falls
        /// back to the base tree sprite rather than searching further.
        /// </summary>
        private Sprite TreeArtwork(Vector2Int cell, int stopIndex)
        {
            var art = controller.art;
            if (art.treeVariants == null || art.treeVariants.Length == 0) return art.tree;
            uint hash = (uint)(Config.randomSeed ^ cell.x * 73856093 ^ cell.y * 19349663 ^ stopIndex * 83492791);
            hash ^= hash >> 16; hash *= 0x7feb352d; hash ^= hash >> 15; hash *= 0x846ca68b; hash ^= hash >> 16;
            var variant = art.treeVariants[hash % art.treeVariants.Length];
            return variant != null ? variant : art.tree;
        }

        /// <summary>
        /// Rock art depends on the run seed, cell and stop with its own salt; nests sealed under
        /// rock use the same call, so they match a plain rock at that cell.
        /// </summary>
        private Sprite RockArtwork(Vector2Int cell, int stopIndex)
        {
            var art = controller.art;
            if (art == null) return null;
            return ArtworkVariant(
                art.rockVariants,
                art.rock,
                ArtworkHash(controller.Simulation.State.runSeed, cell.x, cell.y, stopIndex, 0x726f636b));
        }

        /// <summary>
        /// Enemy art is chosen per enemy id and stop, so an enemy keeps its look for the whole
        /// stop.
        /// </summary>
        private Sprite EnemyArtwork(int enemyId, int stopIndex)
        {
            var art = controller.art;
            if (art == null) return null;
            return ArtworkVariant(
                art.enemyVariants,
                art.enemy,
                ArtworkHash(controller.Simulation.State.runSeed, enemyId, 0, stopIndex, 0x617368));
        }

        /// <summary>
        /// Mixes seed, two coordinates, stop and salt into a 32-bit value with unsigned shifts. The
        /// negative multiplier is the same 32-bit pattern as the second multiplier in TreeArtwork,
        /// so both hashes mix the same way.
        /// </summary>
        private static uint ArtworkHash(int seed, int first, int second, int stop, uint salt)
        {
            int value = seed ^ first * 73856093 ^ second * 19349663 ^ stop * 83492791 ^ (int)salt;
            value = (value ^ (int)((uint)value >> 16)) * 0x7feb352d;
            value = (value ^ (int)((uint)value >> 15)) * -2073254261;
            return (uint)(value ^ (int)((uint)value >> 16));
        }

        /// <summary>
        /// Starts at hash modulo count and walks forward, wrapping, to the first non-null sprite.
        /// Example: 4 variants, hash 10, slot 2 empty: it tries 2, then 3. An empty or all-null
        /// array returns the fallback.
        /// </summary>
        private static Sprite ArtworkVariant(Sprite[] variants, Sprite fallback, uint hash)
        {
            if (variants == null || variants.Length == 0) return fallback;
            int start = (int)(hash % variants.Length);
            for (int offset = 0; offset < variants.Length; offset++)
            {
                var variant = variants[(start + offset) % variants.Length];
                if (variant != null) return variant;
            }
            return fallback;
        }

        /// <summary>
        /// Builds four deck cells on the rail row and a base under them. Authored deck tiles
        /// replace the drawn planks of a cell; with authored platform art a sprite chassis replaces
        /// the procedural wheels and the method returns early.
        /// </summary>
        private void CreatePlatform()
        {
            const int length = 4;
            int start = TrainLayout.PlatformStart(Config, 0), rail = TrainLayout.RailY(Config);
            var platform = NewRoot("Open four-cell boarding platform", trainRoot, Vector3.zero);
            var art = controller.art;
            bool useArt = art != null && art.automatonCar != null;
            bool useDeckArt = art != null && art.platformDeckTiles != null
                && art.platformDeckTiles.Length != 0;
            var deck = new ShapeMesh();
            for (int i = 0; i < length; i++)
            {
                // Deck tiles repeat when fewer than four are given; with a tile the box side is
                // black and the plank lines are skipped.
                var tile = useDeckArt ? art.platformDeckTiles[i % art.platformDeckTiles.Length] : null;
                Color side = tile != null ? Color.black
                    : (i & 1) == 0 ? Hex(0xBDA17A) : Hex(0xA98D6D);
                deck.Box(new Vector3(start + i - 0.48f, 0.22f, rail - 0.48f),
                    new Vector3(0.96f, DeckHeight - 0.22f, 0.96f), side, useArt ? Hex(0x101317) : Hex(0x526A69));
                if (tile != null)
                {
                    CreateDeckArtwork(platform, tile, new Vector3(start + i, DeckHeight + 0.008f, rail));
                    continue;
                }
                // Four thin lines per cell mark planks, and a mint strip marks the edge toward
                // negative z.
                for (int panel = 0; panel < 4; panel++)
                    deck.GroundRect(start + i - 0.44f, rail - 0.34f + panel * 0.22f, 0.88f, 0.018f, DeckHeight + 0.004f, Hex(0x786C59));
                deck.GroundRect(start + i - 0.44f, rail - 0.44f, 0.88f, 0.025f, DeckHeight + 0.006f, Mint * 0.85f);
            }
            deck.Box(new Vector3(start - 0.52f, 0.16f, rail - 0.47f), new Vector3(length + 0.04f, 0.12f, 0.94f),
                useArt ? Hex(0x101317) : Steel, Ink);
            MakeMesh("Walkable raised deck cells", platform, deck, trainGroundMaterial);
            if (useArt)
            {
                // Anchored 0.49 toward negative z from the rail row, the chassis art stands at the
                // platform's near edge, 3.95 wide and 0.6 tall at most.
                var origin = NewRoot("Platform art anchor", platform, new Vector3(start + 1.5f, 0.02f, rail - 0.49f));
                SpriteBillboard("Platform chassis art", origin, art.automatonCar, 3.95f, 0.6f, trainPaperMaterial);
                return;
            }
            var chassisFace = NewRoot("Platform wheel face", platform, new Vector3(start + 1.5f, 0.02f, rail - 0.45f));
            var chassis = new ShapeMesh();
            for (int wheel = 0; wheel < 4; wheel++)
            {
                float x = -1.35f + wheel * 0.9f;
                chassis.Circle(new Vector2(x, 0.16f), 0.19f, 16, Ink);
                chassis.Circle(new Vector2(x, 0.16f), 0.1f, 12, Steel);
            }
            BillboardMesh("Platform wheels", chassisFace, chassis, trainPaperMaterial);
        }

        /// <summary>
        /// Lays a sprite flat on the deck: rotated 90 degrees about x, scaled to fit 0.96 in both
        /// directions, and shifted by its rotated bounds center so the sprite's center lands on the
        /// cell center even when the pivot is elsewhere.
        /// </summary>
        private void CreateDeckArtwork(Transform parent, Sprite sprite, Vector3 center)
        {
            var root = NewRoot("Deck tile " + sprite.name, parent, center);
            root.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var bounds = sprite.bounds;
            float scale = Mathf.Min(
                0.96f / Mathf.Max(0.01f, bounds.size.x),
                0.96f / Mathf.Max(0.01f, bounds.size.y));
            root.localScale = Vector3.one * scale;
            root.localPosition -= root.localRotation * (bounds.center * scale);
            var renderer = root.gameObject.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sharedMaterial = trainPaperMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Returns the transform that window lights and the lamp attach to: the near artwork frame
        /// of an extruded volume when one can be built, otherwise the billboard facing of the flat
        /// art.
        /// </summary>
        private Transform CreateWagon(string name, float centerX, int type, Sprite sprite)
        {
            var wagon = NewRoot(name, trainRoot, new Vector3(centerX, 0.07f, TrainLayout.RailY(Config)));
            Shadow(wagon, 1.7f, 0.35f, true);
            var volume = CreateVolumetricWagon(name, wagon, sprite, type);
            // An extruded volume is used only when the art set enables it and provides a volume
            // mesh for this wagon type.
            if (volume != null) return volume;
            // A flat sprite fits 3.9 wide and the art's wagon height; without a sprite the
            // procedural drawing for this type is used.
            var paper = sprite != null ? SpriteBillboard("Wagon art", wagon, sprite, 3.9f,
                controller.art.wagonHeight, trainPaperMaterial)
                : BillboardMesh(name + " paper", wagon, WagonMesh(type), trainPaperMaterial);
            return paper.transform.parent;
        }

        /// <summary>
        /// Fits the sprite into 3.9 × wagonHeight keeping its aspect. Example: a 6 × 2 sprite with
        /// height 1.5 scales by min(0.65, 0.75) = 0.65 to 3.9 × 1.3. Without a sprite the box is
        /// 3.9 × 1.5.
        /// </summary>
        private Vector2 TrainArtSize(Sprite sprite)
        {
            if (sprite == null) return new Vector2(3.9f, 1.5f);
            var source = (Vector2)sprite.bounds.size;
            float scale = Mathf.Min(
                3.9f / source.x, controller.art.wagonHeight / source.y);
            return source * scale;
        }

        /// <summary>
        /// Maps a normalized point on the train sprite (0 to 1 across, 0 at the base) into
        /// wagon-local space, centered in x and 0.025 toward negative z. Example: (0.75, 0.5) on a
        /// 3.9 × 1.3 sprite gives (0.975, 0.65).
        /// </summary>
        private Vector3 TrainArtPoint(Sprite sprite, Vector2 normalized)
        {
            var size = TrainArtSize(sprite);
            return new Vector3((normalized.x - 0.5f) * size.x, normalized.y * size.y, -0.025f);
        }

        /// <summary>
        /// Builds all three nest looks up front (dormant, open and sealed under rock) plus an
        /// open-nest outline; UpdateState then shows the one matching the state. With authored nest
        /// art the dormant and open looks use the same sprite.
        /// </summary>
        private void CreateNest(NestState nest)
        {
            var root = NewRoot("Nest " + nest.id, dynamicRoot, Cell(nest.position));
            Shadow(root, 0.48f);
            var artwork = controller.art;
            var closedMesh = new ShapeMesh();
            closedMesh.Polygon(Hex(0x56766E), new Vector2(-0.45f, 0), new Vector2(-0.32f, 0.4f), new Vector2(0.02f, 0.54f), new Vector2(0.42f, 0.22f), new Vector2(0.46f, 0));
            closedMesh.Polygon(Ink, new Vector2(-0.2f, 0.08f), new Vector2(-0.02f, 0.33f), new Vector2(0.1f, 0.12f), new Vector2(0.24f, 0.22f), new Vector2(0.18f, 0.03f));
            closedMesh.Rect(-0.07f, 0.08f, 0.14f, 0.035f, Gold);
            var closed = (artwork != null && artwork.nest != null
                ? SpriteBillboard("Dormant nest art", root, artwork.nest, 0.95f, 0.9f)
                : BillboardMesh("Closed roots", root, closedMesh)).transform;
            var openMesh = new ShapeMesh();
            openMesh.Polygon(DarkRed, new Vector2(-0.48f, 0), new Vector2(-0.28f, 0.35f), new Vector2(-0.12f, 0.17f), new Vector2(0.12f, 0.44f), new Vector2(0.43f, 0.18f), new Vector2(0.46f, 0));
            openMesh.Polygon(Ink, new Vector2(-0.27f, 0), new Vector2(-0.08f, 0.28f), new Vector2(0.15f, 0.2f), new Vector2(0.31f, 0));
            openMesh.Rect(-0.12f, 0.13f, 0.075f, 0.045f, Red);
            openMesh.Rect(0.05f, 0.13f, 0.075f, 0.045f, Red);
            var opened = (artwork != null && artwork.nest != null
                ? SpriteBillboard("Open nest art", root, artwork.nest, 0.95f, 0.9f)
                : BillboardMesh("Open breach", root, openMesh)).transform;
            var nestRock = RockArtwork(
                nest.position, controller.Simulation.State.stopIndex);
            var sealedRock = (nestRock != null
                ? SpriteBillboard("Permanently sealed nest art", root, nestRock, 0.97f, 1.25f)
                : BillboardMesh("Permanently sealed breach", root, RockMesh(true))).transform;
            // The outline sits 0.012 above the nest root so it draws above the shadow; UpdateState
            // pulses its scale and alpha while the nest is open.
            var indicator = GroundOutline("Open nest pulse", root, new Color(0.92f, 0.92f, 0.92f, 0.7f), 0.46f);
            indicator.localPosition = Vector3.up * 0.012f;
            SetCellColumn(root.GetComponentsInChildren<Renderer>(true), nest.position.x);
            nests[nest.id] = new NestVisual {
                dormant = closed, opened = opened, sealedRock = sealedRock,
                openIndicator = indicator,
                indicatorRenderer = indicator.GetComponent<Renderer>(),
                sealedPermanently = nest.sealedPermanently
            };
        }

        /// <summary>
        /// Places one rock obstacle per cell, using authored rock art when available and the
        /// procedural rock otherwise.
        /// </summary>
        private void CreateRock(Vector2Int position)
        {
            var root = NewRoot("Rock obstacle " + position, dynamicRoot, Cell(position));
            rocks[position] = root;
            Shadow(root, 0.45f);
            var rockArtwork = RockArtwork(position, controller.Simulation.State.stopIndex);
            if (rockArtwork != null)
                SpriteBillboard("Rock art", root, rockArtwork, 0.97f, 1.25f);
            else
                BillboardMesh("Rock face", root, RockMesh(false));
            SetCellColumn(root.GetComponentsInChildren<Renderer>(true), position.x);
        }

        /// <summary>
        /// Builds a robot's paper, shadow, role marker and, for haulers, a coupling arm. Positions
        /// come from RobotPosition, so robots that belong on the train start on it.
        /// </summary>
        private void CreateRobot(SimSnapshot state, RobotState robot)
        {
            var miner = robot.kind == RobotKind.Miner;
            var hauler = robot.kind == RobotKind.Hauler;
            var specialist = robot.kind == RobotKind.Crawler || robot.kind == RobotKind.Cultivator || robot.kind == RobotKind.Roller;
            var root = NewRoot(robot.displayName + " " + robot.id, dynamicRoot, RobotPosition(state, robot));
            Shadow(root, hauler ? DeckHeight : 0.3f);
            var artwork = controller.art != null ? controller.art.RobotSprite(robot.kind) : null;
            var paper = artwork != null ? SpriteBillboard(robot.displayName + " art", root, artwork,
                hauler ? 0.96f : 0.82f, controller.art.objectHeight).transform :
                BillboardMesh(robot.displayName, root, specialist ? SpecialistMesh(robot.kind) :
                    (hauler ? HaulerMesh() : RobotMesh(miner))).transform;
            // Hauler sprites can be mirrored by an art setting.
            if (hauler && artwork != null)
                foreach (var sprite in paper.GetComponentsInChildren<SpriteRenderer>())
                    sprite.flipX = controller.art.haulerFlipX;
            // When the art set has no dedicated miner sprite, the sprite returned for the miner is
            // tinted to tell it apart from the other kinds.
            if (miner && artwork != null && controller.art.miner == null)
                foreach (var sprite in paper.GetComponentsInChildren<SpriteRenderer>())
                    sprite.color = Hex(0xFFD493);
            // Role marker colors: gray for specialists, orange for haulers, gold for miners and
            // mint for the rest; haulers carry it at deck height.
            GroundOutline(robot.kind + " role marker", root,
                specialist ? new Color(0.78f, 0.78f, 0.78f) : hauler ? Hex(0xF4A054) : miner ? Gold : Mint,
                hauler ? DeckHeight : 0.31f);
            Transform hitch = null;
            if (hauler)
            {
                hitch = NewRoot("Rear train coupling", root, Vector3.zero);
                var hitchMesh = new ShapeMesh();
                hitchMesh.Box(new Vector3(0.34f, 0.28f, -0.06f), new Vector3(0.32f, 0.09f, 0.12f), Gold, Steel);
                MakeMesh("Hitch arm", hitch, hitchMesh, trainGroundMaterial);
                // The coupling shows in the main menu or while the hauler stands on the rear hitch
                // cell; UpdateState keeps this in step afterwards.
                hitch.gameObject.SetActive(controller.Phase == JourneyPhase.MainMenu || robot.position == TrainLayout.RearHitch(Config, state.trainOffset));
            }
            // NewVisual collects every renderer under the root, including shadow, marker and
            // hitch, so reveal and column properties reach them all.
            var visual = NewVisual(root, paper);
            visual.boarded = robot.boarded;
            visual.role = robot.kind;
            visual.lastShotTick = robot.lastShotTick;
            visual.hitch = hitch;
            robots[robot.id] = visual;
        }

        /// <summary>
        /// Turns a robot's cell into a local position: deck height on the platform, at the hitch or
        /// when boarded; roof height for crawlers on the train; moved with the smooth train when
        /// riding; and spread on a small ring when several robots share a berth cell.
        /// </summary>
        private Vector3 RobotPosition(SimSnapshot state, RobotState robot)
        {
            // In the main menu robots without a train berth are lined up on the train by
            // MenuRobotPosition.
            if (controller.Phase == JourneyPhase.MainMenu && !HasTrainBerth(state, robot))
                return MenuRobotPosition(state, robot);
            var position = Cell(robot.position);
            bool platform = TrainLayout.IsPlatform(Config, robot.position, state.trainOffset);
            bool onTrain = TrainLayout.IsTrain(Config, robot.position, state.trainOffset);
            bool rearHitch = robot.kind == RobotKind.Hauler && robot.position == TrainLayout.RearHitch(Config, state.trainOffset);
            if ((platform || rearHitch || robot.boarded)) position.y = DeckHeight;
            // A crawler on the train stands slightly above the deck on the platform, or on the
            // roof of the car below it elsewhere.
            if (robot.kind == RobotKind.Crawler && onTrain) position.y = platform ? DeckHeight + 0.04f : CrawlerRoofHeight(robot.position.x, state.trainOffset);
            // Riding robots follow the interpolated train. Example: state offset 10 and visual
            // offset 9.4 shift the robot 0.6 toward negative x.
            if (RobotRidesTrain(state, robot)) position.x += controller.VisualTrainOffset - state.trainOffset;
            // Robots sharing a berth cell are spaced by id order on a 0.24 radius circle. Example:
            // three robots get angles of 0, 120 and 240 degrees; a lone robot is not moved.
            if (HasTrainBerth(state, robot))
            {
                int slot = 0, total = 0;
                foreach (var other in state.robots)
                {
                    if (!HasTrainBerth(state, other) || other.position != robot.position) continue;
                    if (other.id < robot.id) slot++;
                    total++;
                }
                if (total > 1)
                {
                    float angle = slot * Mathf.PI * 2f / total;
                    position.x += Mathf.Cos(angle) * 0.24f;
                    position.z += Mathf.Sin(angle) * 0.24f;
                }
            }
            return position;
        }

        /// <summary>
        /// Berth cells by kind: the rear hitch for haulers, any train cell for crawlers, and the
        /// platform for the others.
        /// </summary>
        private bool HasTrainBerth(SimSnapshot state, RobotState robot)
        {
            if (robot.kind == RobotKind.Hauler) return robot.position == TrainLayout.RearHitch(Config, state.trainOffset);
            if (robot.kind == RobotKind.Crawler) return TrainLayout.IsTrain(Config, robot.position, state.trainOffset);
            return TrainLayout.IsPlatform(Config, robot.position, state.trainOffset);
        }

        /// <summary>
        /// Decides whether a robot moves with the train visual. Everything rides in the main menu;
        /// boarded and hitched robots always ride; platform robots and crawlers on the train ride
        /// only while the train is moving or its visual offset is still catching up at a stop.
        /// </summary>
        private bool RobotRidesTrain(SimSnapshot state, RobotState robot)
        {
            if (controller.Phase == JourneyPhase.MainMenu) return true;
            if (robot.boarded || robot.kind == RobotKind.Hauler && robot.position == TrainLayout.RearHitch(Config, state.trainOffset)) return true;
            var trainMoving = controller.Phase == JourneyPhase.Arrival || controller.Phase == JourneyPhase.Departure || controller.Cruising
                || controller.Phase == JourneyPhase.Stop && Mathf.Abs(controller.VisualTrainOffset - state.trainOffset) > 0.0001f;
            return trainMoving && (TrainLayout.IsPlatform(Config, robot.position, state.trainOffset)
                || robot.kind == RobotKind.Crawler && TrainLayout.IsTrain(Config, robot.position, state.trainOffset));
        }

        /// <summary>
        /// Per-frame driver. Rebuilds on a new snapshot object or car count, applies state changes,
        /// animates in simulation time and updates camera, billboards, effects and lighting in real
        /// time, then handles world clicks.
        /// </summary>
        private void Update()
        {
            if (controller == null || controller.Simulation == null || worldCamera == null) return;
            var state = controller.Simulation.State;
            if (!ReferenceEquals(state, observedState) || visualPassengerCars != Mathf.Max(1, state.passengerCars)) RebuildActors(state);
            // Real time is capped at 0.1 seconds per frame; simulation-time delta is zero while
            // paused and is scaled by the playback speed and departure multiplier.
            var realDelta = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            var delta = controller.Paused ? 0f : realDelta * controller.Speed * controller.DeparturePlaybackMultiplier;
            visualTime += delta;
            UpdateState(state, false);
            // Robots that ride the train are not tweened, because UpdateState snaps them to the
            // train each frame.
            foreach (var robot in state.robots)
            {
                if (!robots.TryGetValue(robot.id, out var visual)) continue;
                if (visual.boardingJump) AnimateBoarding(visual, delta);
                else if (!RobotRidesTrain(state, robot)) Animate(visual, delta);
            }
            foreach (var enemy in enemies.Values) Animate(enemy, delta);
            var stopped = controller.Phase == JourneyPhase.Stop;
            // Billboards face the fixed travelling yaw outside stops; during stops they ease after
            // the camera. Example: at 60 frames per second and speed 4.5 each frame closes about
            // 7% of the remaining angle.
            if (!stopped) cameraYaw = 0f;
            var facing = Quaternion.Euler(0f, cameraYaw, 0f);
            var follow = stopped ? 1f - Mathf.Exp(-billboardFollowSpeed * realDelta) : 1f;
            foreach (var billboard in billboards)
                if (billboard != null) billboard.rotation = Quaternion.Slerp(billboard.rotation, facing, follow);
            // The camera is moved after the billboard pass and before the effects that read camera
            // or pointer state.
            UpdateCamera(realDelta);
            AnimateReactions(delta);
            UpdateShots(delta);
            UpdateWorldReveal();
            UpdateGroundLighting(state);

            var atStop = controller.Phase == JourneyPhase.Stop;
            // Selection UI needs a selected robot with a valid id and a non-empty robot list.
            var hasRobot = state.robot != null && state.robot.id >= 0 && state.robots.Count > 0;
            selectionRing.gameObject.SetActive(controller.RobotSelected && controller.WorldSelectionEnabled && hasRobot);
            if (hasRobot && robots.TryGetValue(state.robot.id, out var selected))
                selectionRing.position = selected.root.position + Vector3.up * 0.045f;
            // The target ring appears only at stops, for a selected robot that has a target and is
            // not evacuating.
            targetRing.gameObject.SetActive(controller.RobotSelected && atStop && hasRobot
                && state.robot.targetKind != TargetKind.None && !state.robot.evacuating);
            if (hasRobot) targetRing.position = Cell(state.robot.targetPosition) + Vector3.up * 0.045f;

            // Heat as a fraction of fuel capacity, with the divisor at least 1. Example: heat 6 of
            // capacity 12 scales the ember to 0.975 plus a small flicker and mixes its color
            // halfway from red to white.
            var heat = Mathf.Clamp01(state.heat / Mathf.Max(1f, controller.Simulation.FuelCapacity));
            // The ember hides when the furnace is cold or the failure light has faded out.
            furnaceGlow.gameObject.SetActive(state.heat > 0f && controller.FailureLight > 0.01f);
            furnaceGlow.localScale = Vector3.one * (0.65f + heat * 0.65f + Mathf.Sin(visualTime * 7f) * 0.035f);
            properties.Clear();
            properties.SetColor("_Color", Color.Lerp(new Color(1f, 0.3f, 0.2f, 0.8f), Color.white, heat) * controller.FailureLight);
            furnaceGlowRenderer.SetPropertyBlock(properties);
            UpdateJourneyEffects(state);
            // A left click over the world selects the robot nearest the pointer on screen;
            // RobotAtPointer returns an index into the snapshot's robot list, not an id.
            if (controller.WorldSelectionEnabled && MouseOverWorld() && Input.GetMouseButtonDown(0))
            {
                var index = RobotAtPointer(state);
                if (index >= 0) controller.SelectRobot(index);
            }
            // Stored last, so UpdateCamera on the next frame can detect a phase change.
            previousPhase = controller.Phase;
        }

        /// <summary>
        /// Finds the robot whose projected point half a unit above its root is nearest the pointer,
        /// within max(24, 36 × screen height / 900) pixels; at 1080 pixels tall that is 43.2.
        /// Inactive visuals and points behind the camera are skipped.
        /// </summary>
        private int RobotAtPointer(SimSnapshot state)
        {
            if (!controller.WorldSelectionEnabled || !MouseOverWorld()) return -1;
            int best = -1;
            float bestDistance = Mathf.Max(24f, 36 * Screen.height / 900f);
            for (int i = 0; i < state.robots.Count; i++)
            {
                if (!robots.TryGetValue(state.robots[i].id, out var visual) || !visual.root.gameObject.activeInHierarchy) continue;
                var screen = worldCamera.WorldToScreenPoint(visual.root.position + Vector3.up * 0.5f);
                if (screen.z <= 0f) continue;
                var distance = Vector2.Distance(screen, Input.mousePosition);
                if (distance < bestDistance) { bestDistance = distance; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Returns the world position of a robot's visual, or positive infinity when no live visual
        /// exists for that id.
        /// </summary>
        public Vector3 RobotDisplayPosition(int robotId)
        {
            if (!robots.TryGetValue(robotId, out var visual) || visual.root == null) return Vector3.positiveInfinity;
            return visual.root.position;
        }

        /// <summary>
        /// Writes the global reveal front, world fade, collapse front and collapsed column count
        /// read by the world shaders. During arrival the front sweeps from x = −5 to width + 4 with
        /// transition progress; otherwise it sits 40 cells past the board.
        /// </summary>
        private void UpdateWorldReveal()
        {
            var phase = controller.Phase;
            float revealFront = Config.width + 40f;
            float worldFade = 1f;
            if (phase == JourneyPhase.Arrival)
                revealFront = Mathf.Lerp(-5f, Config.width + 4, controller.TransitionProgress);
            // The world is faded out in the menu, preparation, fuel emergency and failure, journey
            // events, and in Complete once the failure light is fully out.
            if (phase == JourneyPhase.MainMenu || phase == JourneyPhase.Preparation || phase == JourneyPhase.FuelEmergency
                || phase == JourneyPhase.FuelFailure || phase == JourneyPhase.JourneyEvent
                || phase == JourneyPhase.Complete && controller.FailureLight == 0f)
                worldFade = 0f;
            Shader.SetGlobalFloat("_EmberRevealFront", revealFront);
            Shader.SetGlobalFloat("_EmberWorldFade", worldFade);
            Shader.SetGlobalFloat("_EmberCollapseFront", controller.VisualCollapseFront);
            Shader.SetGlobalFloat("_EmberCollapsedColumns", observedState.collapsedColumns);
            worldCamera.backgroundColor = Color.black;
        }

        /// <summary>
        /// Brings visuals in line with a snapshot: shows or hides robots, creates visuals for new
        /// ids, moves the train, starts boarding jumps, shots and hit reactions, switches tree,
        /// nest and rock looks, and updates enemies and their attack clocks. With immediate set
        /// everything snaps into place.
        /// </summary>
        private void UpdateState(SimSnapshot state, bool immediate)
        {
            // Robots missing from the snapshot are hidden rather than destroyed, so a returning id
            // reuses its visual.
            foreach (var pair in robots)
                if (pair.Value.root != null)
                    pair.Value.root.gameObject.SetActive(state.robots.Exists(other => other.id == pair.Key));
            // The train root is always snapped to the visual offset, as the controller already
            // interpolates that value.
            SetDestination(train, Vector3.right * controller.VisualTrainOffset, true);
            if (railsRoot != null) railsRoot.localPosition = Vector3.right * Mathf.Floor(controller.VisualTrainOffset);

            foreach (var robot in state.robots)
            {
                // Robots that first appear after a rebuild get visuals here.
                if (!robots.TryGetValue(robot.id, out var visual))
                {
                    CreateRobot(state, robot);
                    visual = robots[robot.id];
                }
                var riding = RobotRidesTrain(state, robot);
                var position = RobotPosition(state, robot);
                // A robot that has just boarded and is not already at its new place jumps there
                // instead of sliding, unless this is an immediate update.
                if (!immediate && robot.boarded && !visual.boarded
                    && (visual.root.localPosition - position).sqrMagnitude > 0.0001f)
                {
                    visual.boardingJump = true;
                    visual.boardingElapsed = 0f;
                    visual.boardingFrom = visual.root.localPosition;
                }
                if (immediate) visual.boardingJump = false;
                // During a jump only the target is updated; AnimateBoarding moves the root and
                // clears the flag when done.
                if (visual.boardingJump) { visual.destination = position; visual.moving = false; }
                else SetDestination(visual, position, immediate || riding);
                visual.boarded = robot.boarded;
                // A higher shot tick than the visual saw means the robot fired since the last
                // frame; immediate updates skip this so a rebuild does not replay old shots.
                if (!immediate && robot.lastShotTick > visual.lastShotTick) ShowShot(visual, robot);
                visual.lastShotTick = robot.lastShotTick;
                if (visual.hitch != null)
                    visual.hitch.gameObject.SetActive(controller.Phase == JourneyPhase.MainMenu || robot.position == TrainLayout.RearHitch(Config, state.trainOffset));
                // Riding robots bypass the reveal effect so they stay visible with the train;
                // every robot gets its current column for the collapse effect.
                foreach (var renderer in visual.renderers)
                {
                    renderer.GetPropertyBlock(properties);
                    properties.SetFloat("_BypassReveal", riding ? 1f : 0f);
                    properties.SetFloat("_CellColumn", robot.position.x);
                    renderer.SetPropertyBlock(properties);
                }
            }

            foreach (var tree in state.trees)
            {
                if (!trees.TryGetValue(tree.id, out var treeVisual))
                {
                    CreateGrownTree(state, tree);
                    treeVisual = trees[tree.id];
                }
                // A tree dying starts its 0.45-second fall; the stump appears at once and the
                // paper hides when the fall ends.
                if (treeVisual.alive && !tree.alive) { treeVisual.fall = 0f; treeVisual.stump.SetActive(true); }
                // A health drop makes the nearest robot working on that cell recoil.
                if (tree.health < treeVisual.health) ReactAt(tree.position);
                treeVisual.alive = tree.alive;
                treeVisual.health = tree.health;
                if (treeVisual.yieldMarker != null) treeVisual.yieldMarker.gameObject.SetActive(tree.alive);
            }
            UpdatePlants(state);
            // Rocks that have left the snapshot's rock list are hidden; their transforms stay
            // until the next rebuild.
            foreach (var rock in rocks)
                if (rock.Value != null) rock.Value.gameObject.SetActive(state.rocks.Contains(rock.Key));

            // Nests missing from the snapshot have all their looks and the outline hidden.
            foreach (var entry in nests)
            {
                if (state.nests.Exists(other => other.id == entry.Key)) continue;
                entry.Value.dormant.gameObject.SetActive(false);
                entry.Value.opened.gameObject.SetActive(false);
                entry.Value.sealedRock.gameObject.SetActive(false);
                entry.Value.openIndicator.gameObject.SetActive(false);
            }
            foreach (var nest in state.nests)
            {
                if (!nests.TryGetValue(nest.id, out var nestVisual)) continue;
                // For an enabled nest exactly one look shows: dormant, open or sealed; a disabled
                // nest shows none.
                nestVisual.dormant.gameObject.SetActive(nest.enabled && !nest.open && !nest.sealedPermanently);
                nestVisual.opened.gameObject.SetActive(nest.enabled && nest.open && !nest.sealedPermanently);
                nestVisual.sealedRock.gameObject.SetActive(nest.enabled && nest.sealedPermanently);
                var open = nest.enabled && nest.open && !nest.sealedPermanently;
                nestVisual.openIndicator.gameObject.SetActive(open);
                if (open)
                {
                    // Pulse phase differs per nest id; reduced motion holds it at the midpoint,
                    // scale 1.005 and alpha 0.75.
                    var pulse = controller.ReducedMotion ? 0.5f : 0.5f + 0.5f * Mathf.Sin(visualTime * 2.1f + nest.id * 0.9f);
                    nestVisual.openIndicator.localScale = Vector3.one * Mathf.Lerp(0.98f, 1.03f, pulse);
                    nestVisual.indicatorRenderer.GetPropertyBlock(properties);
                    properties.SetColor("_Color", new Color(1f, 1f, 1f, Mathf.Lerp(0.55f, 0.95f, pulse)));
                    nestVisual.indicatorRenderer.SetPropertyBlock(properties);
                }
                // Sealing a nest counts as a hit for the nearest robot.
                if (nest.sealedPermanently && !nestVisual.sealedPermanently) ReactAt(nest.position);
                nestVisual.sealedPermanently = nest.sealedPermanently;
            }

            // Enemies get visuals and attack clocks the first time they appear; ones already dead
            // when first seen are created hidden.
            foreach (var enemy in state.enemies)
            {
                if (!enemies.TryGetValue(enemy.id, out var enemyVisual))
                {
                    var root = NewRoot("Enemy " + enemy.id, dynamicRoot, Cell(enemy.position));
                    Shadow(root, 0.31f);
                    var artwork = EnemyArtwork(enemy.id, state.stopIndex);
                    var paper = artwork != null ? SpriteBillboard("Enemy art", root, artwork, 0.85f, controller.art.objectHeight).transform
                        : BillboardMesh("Ash creature", root, EnemyMesh()).transform;
                    enemyVisual = NewVisual(root, paper);
                    enemyVisual.health = enemy.health;
                    enemyVisual.dead = !enemy.alive;
                    CreateEnemyThreat(enemy, enemyVisual);
                    if (!enemy.alive) root.gameObject.SetActive(false);
                    enemies.Add(enemy.id, enemyVisual);
                }
                // Damage restarts the flash reaction; death also restarts it so AnimateReactions
                // shrinks and fades the enemy, then hides its root.
                if (enemy.health < enemyVisual.health) { enemyVisual.reaction = 0f; ReactAt(enemy.position); }
                if (!enemy.alive && !enemyVisual.dead) { enemyVisual.dead = true; enemyVisual.reaction = 0f; }
                enemyVisual.health = enemy.health;
                // Enemies move between cells, so their column and destination are refreshed every
                // update.
                SetCellColumn(enemyVisual.renderers, enemy.position.x);
                SetDestination(enemyVisual, Cell(enemy.position), immediate);
                UpdateEnemyThreat(state, enemy);
            }
        }

        /// <summary>
        /// Writes one column value into each renderer's property block, keeping the renderer's
        /// other overrides.
        /// </summary>
        private void SetCellColumn(Renderer[] renderers, int column)
        {
            foreach (var renderer in renderers)
            {
                renderer.GetPropertyBlock(properties);
                properties.SetFloat("_CellColumn", column);
                renderer.SetPropertyBlock(properties);
            }
        }

        /// <summary>
        /// Jump time is 45% of a simulation tick, kept between 0.01 and 0.25 seconds. Example: a
        /// 0.4 second tick gives 0.18 seconds.
        /// </summary>
        private float BoardingJumpSeconds {
            get { return Mathf.Max(0.01f, Mathf.Min(0.25f, Config.tickSeconds * 0.45f)); }
        }

        /// <summary>
        /// Moves from the stored start to the destination along a smooth-step curve with a sine hop
        /// of up to 0.12 units at the midpoint, then hands control back to normal tweening.
        /// </summary>
        private void AnimateBoarding(Visual visual, float delta)
        {
            visual.boardingElapsed += delta;
            float t = Mathf.Clamp01(visual.boardingElapsed / BoardingJumpSeconds);
            visual.root.localPosition = Vector3.Lerp(visual.boardingFrom, visual.destination, Mathf.SmoothStep(0f, 1f, t))
                + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.12f);
            if (t >= 1f) visual.boardingJump = false;
        }

        /// <summary>
        /// Picks the robot to react to a hit at a cell: not boarded or evacuating, within Manhattan
        /// distance 3, preferring one whose target is that cell. Example: a targeting robot at
        /// distance 3 scores 3 and beats a non-targeting one at distance 1 scoring 11.
        /// </summary>
        private void ReactAt(Vector2Int target)
        {
            RobotState nearest = null;
            int bestScore = int.MaxValue;
            foreach (var robot in observedState.robots)
            {
                if (robot.boarded || robot.evacuating) continue;
                int distance = Mathf.Abs(robot.position.x - target.x) + Mathf.Abs(robot.position.y - target.y);
                if (distance > 3) continue;
                int score = distance + (robot.targetPosition == target ? 0 : 10);
                if (score < bestScore) { bestScore = score; nearest = robot; }
            }
            if (nearest != null && robots.TryGetValue(nearest.id, out var visual)) visual.recoil = 0.26f;
        }

        /// <summary>
        /// Advances the timed reactions: falling trees, hit or dying enemies, and robot recoil, hop
        /// and roll. A negative timer means idle.
        /// </summary>
        private void AnimateReactions(float delta)
        {
            foreach (var tree in trees.Values)
            {
                if (tree.fall < 0f) continue;
                tree.fall += delta;
                float t = Mathf.Clamp01(tree.fall / 0.45f);
                // Trees tip over by up to 68 degrees and coal tilts by 12, both easing in with t
                // squared while shrinking to 35% size.
                tree.paper.localRotation = Quaternion.Euler(0f, 0f, (tree.coal ? 12f : -68f) * t * t);
                if (tree.coal) tree.paper.localPosition = Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.15f);
                tree.paper.localScale = Vector3.one * Mathf.Lerp(1f, 0.35f, t);
                // The flash lasts the first quarter of the fall and visibility fades to zero by
                // the end.
                SetReaction(tree.renderers, Mathf.Max(0f, 1f - t * 4f), 1f - t);
                // A finished fall hides the paper and sets the timer back to idle.
                if (t >= 1f) { tree.paper.gameObject.SetActive(false); tree.fall = -1f; }
            }
            foreach (var enemy in enemies.Values)
            {
                if (enemy.reaction < 0f) continue;
                enemy.reaction += delta;
                float t = Mathf.Clamp01(enemy.reaction / 0.32f);
                // Enemy flashes last the first third of 0.32 seconds; only dead enemies also fade
                // and shrink to 72%.
                SetReaction(enemy.renderers, Mathf.Max(0f, 1f - t * 3f), enemy.dead ? 1f - t : 1f);
                if (enemy.dead) enemy.paper.localScale = Vector3.one * Mathf.Lerp(1f, 0.72f, t);
                if (t >= 1f)
                {
                    if (enemy.dead) enemy.root.gameObject.SetActive(false);
                    enemy.reaction = -1f;
                }
            }
            foreach (var robot in robots.Values)
            {
                robot.recoil = Mathf.Max(0f, robot.recoil - delta);
                // Recoil counts down from 0.26, so the kick rises and falls once as a half sine,
                // moving the paper back by up to 0.08 and tilting it up to 7 degrees.
                float kick = Mathf.Sin(robot.recoil / 0.26f * Mathf.PI);
                // A moving robot hops once per 0.25-second step by up to 0.075; crawlers hop at a
                // fifth of that.
                float hop = robot.moving ? Mathf.Sin(Mathf.Clamp01(robot.elapsed / 0.25f) * Mathf.PI) * 0.075f : 0f;
                if (robot.role == RobotKind.Crawler) hop *= 0.2f;
                robot.paper.localPosition = new Vector3(-kick * 0.08f, hop, 0f);
                robot.paper.localRotation = Quaternion.Euler(0f, 0f, kick * -7f);
                // A moving roller makes one full turn per step about a point 0.45 up, which is
                // where its procedural drawing has its center; the position is corrected so the
                // turn happens around that point.
                if (robot.role == RobotKind.Roller && robot.moving)
                {
                    robot.paper.localRotation = Quaternion.Euler(0f, 0f, -Mathf.Clamp01(robot.elapsed / 0.25f) * 360f);
                    var pivot = Vector3.up * 0.45f;
                    robot.paper.localPosition += pivot - robot.paper.localRotation * pivot;
                }
            }
        }

        /// <summary>
        /// Sets the flash and visibility values read by the paper shaders on each renderer, keeping
        /// its other overrides.
        /// </summary>
        private void SetReaction(Renderer[] renderers, float flash, float visibility)
        {
            foreach (var renderer in renderers)
            {
                renderer.GetPropertyBlock(properties);
                properties.SetFloat("_Flash", flash);
                properties.SetFloat("_Visibility", visibility);
                renderer.SetPropertyBlock(properties);
            }
        }

        /// <summary>
        /// Wraps a root in a Visual that starts at rest at its current local position, with every
        /// renderer below it, inactive ones included.
        /// </summary>
        private static Visual NewVisual(Transform root, Transform paper = null)
        {
            return new Visual {
                root = root, paper = paper,
                renderers = root.GetComponentsInChildren<Renderer>(true),
                from = root.localPosition, destination = root.localPosition
            };
        }

        /// <summary>
        /// Immediate mode jumps to the destination and stops motion; otherwise a new tween starts
        /// from the current position. A destination within 0.01 of the current one is ignored, so a
        /// tween in progress is not restarted each frame.
        /// </summary>
        private static void SetDestination(Visual visual, Vector3 destination, bool immediate)
        {
            if (immediate)
            {
                visual.root.localPosition = destination;
                visual.from = destination;
                visual.destination = destination;
                visual.moving = false;
                return;
            }
            if ((visual.destination - destination).sqrMagnitude < 0.0001f) return;
            visual.from = visual.root.localPosition;
            visual.destination = destination;
            visual.elapsed = 0f;
            visual.moving = true;
        }

        /// <summary>
        /// Tweens over 0.25 seconds with the smooth-step curve t²(3 − 2t), then stops.
        /// </summary>
        private static void Animate(Visual visual, float delta)
        {
            if (!visual.moving) return;
            visual.elapsed += delta;
            float t = Mathf.Clamp01(visual.elapsed / 0.25f);
            visual.root.localPosition = Vector3.Lerp(visual.from, visual.destination, t * t * (3f - 2f * t));
            if (t >= 1f) visual.moving = false;
        }

        /// <summary>
        /// Draws a flat dark shadow 0.012 above the parent: a rectangle of half-depth depth when
        /// depth is positive, otherwise a circle. Train shadows use the train material so they show
        /// with the train.
        /// </summary>
        private void Shadow(Transform parent, float radius, float depth = -1f, bool onTrain = false)
        {
            var shape = new ShapeMesh();
            var color = new Color(0.025f, 0.045f, 0.06f, 0.55f);
            if (depth > 0f) shape.GroundRect(-radius, -depth, radius * 2f, depth * 2f, 0.012f, color);
            else shape.GroundCircle(Vector2.zero, radius, 0.012f, color);
            MakeMesh("Ground shadow", parent, shape, onTrain ? trainPaperMaterial : paperMaterial);
        }

        /// <summary>
        /// Draws four corner brackets around a square of half-size halfSize, each with two
        /// 0.23-long, 0.04-thick arms, 0.02 above the parent.
        /// </summary>
        private Transform GroundOutline(string name, Transform parent, Color color, float halfSize)
        {
            var shape = new ShapeMesh();
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    float x = sx < 0 ? -halfSize : halfSize - 0.23f;
                    float z = sz < 0 ? -halfSize : halfSize - 0.23f;
                    shape.GroundRect(x, sz < 0 ? -halfSize : halfSize - 0.04f, 0.23f, 0.04f, 0.02f, color);
                    shape.GroundRect(sx < 0 ? -halfSize : halfSize - 0.04f, z, 0.04f, 0.23f, 0.02f, color);
                }
            return MakeMesh(name, parent, shape, paperMaterial).transform;
        }

        /// <summary>
        /// Builds facing, reaction and art nodes: the facing is turned by the billboard pass, the
        /// returned reaction node is moved by hit and hop animation, and the art node is scaled to
        /// fit. Example: a 2 × 4 sprite with limits 0.95 × 1.5 scales by min(0.475, 0.375) = 0.375.
        /// </summary>
        private GameObject SpriteBillboard(string name, Transform parent, Sprite sprite, float maxWidth, float maxHeight, Material material = null)
        {
            var facing = NewRoot(name + " upright facing", parent, Vector3.zero);
            facing.rotation = Quaternion.Euler(0f, cameraYaw, 0f);
            billboards.Add(facing);
            var reaction = NewRoot(name + " reaction", facing, Vector3.zero);
            var art = NewRoot(name, reaction, Vector3.zero);
            var renderer = art.gameObject.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sharedMaterial = material != null ? material : paperMaterial;
            var bounds = sprite.bounds;
            float scale = Mathf.Min(maxWidth / Mathf.Max(0.01f, bounds.size.x), maxHeight / Mathf.Max(0.01f, bounds.size.y));
            art.localScale = Vector3.one * scale;
            // Moves the art so the sprite's bottom center sits on the parent origin regardless of
            // the sprite's pivot.
            art.localPosition = new Vector3(-bounds.center.x * scale, -bounds.min.y * scale, 0f);
            return reaction.gameObject;
        }

        /// <summary>
        /// Places a procedural paper mesh under a new billboard facing and returns the mesh object,
        /// which the callers then animate as the paper.
        /// </summary>
        private GameObject BillboardMesh(string name, Transform parent, ShapeMesh shape, Material material = null)
        {
            var facing = NewRoot(name + " upright facing", parent, Vector3.zero);
            facing.rotation = Quaternion.Euler(0f, cameraYaw, 0f);
            billboards.Add(facing);
            return MakeMesh(name, facing, shape, material != null ? material : paperMaterial);
        }

        /// <summary>
        /// Builds the shape into a mesh owned by this view and attaches it with shadows off.
        /// </summary>
        private GameObject MakeMesh(string name, Transform parent, ShapeMesh shape, Material material)
        {
            var meshObject = new GameObject(name);
            meshObject.transform.SetParent(parent, false);
            var mesh = shape.Build(name);
            ownedAssets.Add(mesh);
            meshObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = meshObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return meshObject;
        }

        /// <summary>
        /// Creates an empty child at a local position without keeping world position.
        /// </summary>
        private static Transform NewRoot(string name, Transform parent, Vector3 localPosition)
        {
            var root = new GameObject(name).transform;
            root.SetParent(parent, false);
            root.localPosition = localPosition;
            return root;
        }

        /// <summary>
        /// Coal drawing as stacked polygons; later polygons sit slightly in front, so facets
        /// overlap the dark base.
        /// </summary>
        private static ShapeMesh CoalMesh()
        {
            var mesh = new ShapeMesh();
            mesh.Polygon(Hex(0x111923), new Vector2(-0.47f, 0.02f), new Vector2(-0.38f, 0.43f), new Vector2(-0.12f, 0.74f), new Vector2(0.24f, 0.66f), new Vector2(0.47f, 0.29f), new Vector2(0.4f, 0.02f));
            mesh.Polygon(Hex(0x303C49), new Vector2(-0.37f, 0.42f), new Vector2(-0.11f, 0.71f), new Vector2(0.06f, 0.43f), new Vector2(-0.15f, 0.12f));
            mesh.Polygon(Hex(0x465766), new Vector2(-0.1f, 0.7f), new Vector2(0.22f, 0.63f), new Vector2(0.08f, 0.43f));
            mesh.Polygon(Hex(0x202B36), new Vector2(0.1f, 0.42f), new Vector2(0.24f, 0.62f), new Vector2(0.44f, 0.28f), new Vector2(0.39f, 0.04f));
            mesh.Polygon(Hex(0x5C6B77), new Vector2(-0.32f, 0.43f), new Vector2(-0.13f, 0.64f), new Vector2(-0.19f, 0.43f));
            mesh.Polygon(Hex(0x344653), new Vector2(-0.44f, 0.02f), new Vector2(-0.25f, 0.18f), new Vector2(-0.09f, 0.02f));
            return mesh;
        }

        /// <summary>
        /// Rock drawing with heights scaled by h; the sealed-nest version is lower and adds rubble
        /// and two mint marks.
        /// </summary>
        private static ShapeMesh RockMesh(bool sealedNest)
        {
            var mesh = new ShapeMesh();
            float h = sealedNest ? 0.82f : 1.18f;
            mesh.Polygon(Hex(0x465764), new Vector2(-0.49f, 0.02f), new Vector2(-0.4f, h * 0.67f), new Vector2(-0.13f, h), new Vector2(0.21f, h * 0.9f), new Vector2(0.48f, h * 0.43f), new Vector2(0.45f, 0.02f));
            mesh.Polygon(Hex(0x81908D), new Vector2(-0.38f, h * 0.66f), new Vector2(-0.12f, h * 0.97f), new Vector2(0.2f, h * 0.87f), new Vector2(0.07f, h * 0.59f), new Vector2(-0.16f, h * 0.43f));
            mesh.Polygon(Hex(0x677B80), new Vector2(-0.39f, h * 0.65f), new Vector2(-0.16f, h * 0.42f), new Vector2(-0.08f, 0.03f), new Vector2(-0.46f, 0.03f));
            mesh.Polygon(Hex(0x536672), new Vector2(0.08f, h * 0.59f), new Vector2(0.21f, h * 0.86f), new Vector2(0.46f, h * 0.42f), new Vector2(0.43f, 0.04f), new Vector2(-0.06f, 0.04f));
            mesh.Polygon(Hex(0xA0A99B), new Vector2(-0.33f, h * 0.67f), new Vector2(-0.12f, h * 0.94f), new Vector2(-0.19f, h * 0.65f));
            mesh.Polygon(Hex(0x364B55), new Vector2(-0.16f, h * 0.44f), new Vector2(-0.11f, h * 0.46f), new Vector2(-0.02f, h * 0.17f), new Vector2(-0.08f, h * 0.2f));
            if (sealedNest)
            {
                mesh.Polygon(Hex(0x6C807E), new Vector2(-0.5f, 0.02f), new Vector2(-0.37f, 0.25f), new Vector2(-0.17f, 0.05f));
                mesh.Polygon(Hex(0x91A49B), new Vector2(0.15f, 0.03f), new Vector2(0.3f, 0.22f), new Vector2(0.51f, 0.03f));
                mesh.Polygon(Mint, new Vector2(-0.15f, 0.34f), new Vector2(-0.1f, 0.39f), new Vector2(0.02f, 0.27f), new Vector2(-0.03f, 0.22f));
                mesh.Polygon(Mint, new Vector2(-0.07f, 0.27f), new Vector2(0.13f, 0.47f), new Vector2(0.18f, 0.42f), new Vector2(-0.02f, 0.22f));
            }
            return mesh;
        }

        /// <summary>
        /// Tree height varies by id modulo 3, adding 0, 0.12 or 0.24 to the top.
        /// </summary>
        private static ShapeMesh TreeMesh(int id)
        {
            var mesh = new ShapeMesh();
            float top = 1.22f + id % 3 * 0.12f;
            mesh.Rect(-0.085f, 0f, 0.17f, 0.62f, Hex(0x977952));
            mesh.Polygon(Hex(0x376B5B), new Vector2(-0.47f, 0.32f), new Vector2(0f, top), new Vector2(0.47f, 0.32f));
            mesh.Polygon(Hex(0x4E9270), new Vector2(-0.38f, 0.65f), new Vector2(0f, top + 0.15f), new Vector2(0.38f, 0.65f));
            mesh.Polygon(Hex(0x79AF7E), new Vector2(-0.23f, 0.93f), new Vector2(0f, top + 0.23f), new Vector2(0.23f, 0.93f));
            mesh.Polygon(new Color(0.64f, 0.79f, 0.58f, 0.6f), new Vector2(-0.18f, 0.94f), new Vector2(0f, top + 0.18f), new Vector2(-0.02f, 1f));
            return mesh;
        }

        /// <summary>
        /// Procedural hauler body with four wheels; used when no robot sprite is available.
        /// </summary>
        private static ShapeMesh HaulerMesh()
        {
            var mesh = new ShapeMesh();
            mesh.Rect(-0.46f, 0.02f, 0.92f, 0.2f, Ink);
            for (int wheel = 0; wheel < 4; wheel++)
            {
                mesh.Circle(new Vector2(-0.33f + wheel * 0.22f, 0.11f), 0.09f, 12, Steel);
                mesh.Circle(new Vector2(-0.33f + wheel * 0.22f, 0.11f), 0.04f, 10, Ink);
            }
            mesh.Polygon(Hex(0xA46E43), new Vector2(-0.4f, 0.25f), new Vector2(-0.31f, 0.74f), new Vector2(0.31f, 0.74f), new Vector2(0.4f, 0.25f));
            mesh.Rect(-0.3f, 0.33f, 0.6f, 0.32f, Hex(0xF4A054));
            mesh.Rect(-0.48f, 0.22f, 0.96f, 0.16f, Steel);
            mesh.Rect(-0.37f, 0.28f, 0.74f, 0.05f, Gold);
            mesh.Rect(-0.25f, 0.79f, 0.5f, 0.27f, Hex(0xB4C5BB));
            mesh.Rect(-0.19f, 0.87f, 0.38f, 0.12f, Ink);
            mesh.Rect(-0.13f, 0.9f, 0.26f, 0.045f, Gold);
            mesh.Rect(-0.035f, 0.47f, 0.07f, 0.14f, Ink);
            return mesh;
        }

        /// <summary>
        /// Procedural automaton drawing; miners get a helmet lamp and a tool, other kinds an
        /// antenna.
        /// </summary>
        private static ShapeMesh RobotMesh(bool miner)
        {
            var mesh = new ShapeMesh();
            mesh.Rect(-0.24f, 0f, 0.17f, 0.25f, Ink);
            mesh.Rect(0.07f, 0f, 0.17f, 0.25f, Ink);
            mesh.Rect(-0.3f, 0.24f, 0.6f, 0.52f, miner ? Hex(0x496B79) : Hex(0xBF9360));
            mesh.Rect(-0.23f, 0.31f, 0.46f, 0.38f, miner ? Hex(0x7EA2AC) : Hex(0xF3C777));
            mesh.Rect(-0.4f, 0.34f, 0.13f, 0.35f, Steel);
            mesh.Rect(0.28f, 0.34f, 0.13f, 0.35f, Steel);
            mesh.Rect(-0.25f, 0.8f, 0.5f, 0.35f, Hex(0x9CC2BD));
            mesh.Rect(-0.2f, 0.88f, 0.4f, 0.16f, Ink);
            mesh.Rect(-0.14f, 0.92f, 0.09f, 0.065f, Mint);
            mesh.Rect(0.05f, 0.92f, 0.09f, 0.065f, Mint);
            if (miner)
            {
                mesh.Polygon(Gold, new Vector2(-0.25f, 1.06f), new Vector2(-0.21f, 1.22f), new Vector2(-0.1f, 1.29f), new Vector2(0.13f, 1.29f), new Vector2(0.24f, 1.17f), new Vector2(0.26f, 1.06f));
                mesh.Rect(-0.31f, 1.04f, 0.62f, 0.08f, Hex(0xD89C45));
                mesh.Circle(new Vector2(0f, 1.18f), 0.09f, 12, Ink);
                mesh.Circle(new Vector2(0f, 1.18f), 0.055f, 12, Hex(0xFFEFB8));
                mesh.Rect(0.34f, 0.17f, 0.055f, 0.62f, Hex(0xB69466));
                mesh.Polygon(Hex(0xA5B5B0), new Vector2(0.22f, 0.77f), new Vector2(0.51f, 0.87f), new Vector2(0.59f, 0.76f), new Vector2(0.39f, 0.81f), new Vector2(0.23f, 0.7f));
            }
            else
            {
                mesh.Rect(-0.025f, 1.15f, 0.05f, 0.13f, Steel);
                mesh.Circle(new Vector2(0f, 1.29f), 0.055f, 10, Gold);
            }
            mesh.Circle(new Vector2(0f, 0.5f), 0.085f, 14, Ink);
            mesh.Circle(new Vector2(0f, 0.5f), 0.045f, 12, Mint);
            return mesh;
        }

        /// <summary>
        /// Procedural enemy drawing used when no enemy art is available.
        /// </summary>
        private static ShapeMesh EnemyMesh()
        {
            var mesh = new ShapeMesh();
            mesh.Polygon(Ink, new Vector2(-0.38f, 0.02f), new Vector2(-0.28f, 0.7f), new Vector2(0.02f, 1.16f), new Vector2(0.3f, 0.66f), new Vector2(0.39f, 0.02f));
            mesh.Polygon(DarkRed, new Vector2(-0.3f, 0.05f), new Vector2(-0.2f, 0.7f), new Vector2(0.08f, 0.98f), new Vector2(0.3f, 0.05f));
            mesh.Polygon(Hex(0x9E4E51), new Vector2(0.03f, 0.95f), new Vector2(0.24f, 0.6f), new Vector2(0.19f, 0.12f));
            mesh.Rect(-0.18f, 0.73f, 0.13f, 0.07f, Red);
            mesh.Rect(0.06f, 0.73f, 0.13f, 0.07f, Red);
            mesh.Rect(-0.06f, 0.43f, 0.12f, 0.13f, Hex(0xFFB075));
            return mesh;
        }

        /// <summary>
        /// Procedural wagon side: type 2 draws the locomotive with its firebox, other types a
        /// boxcar whose colors and windows depend on whether type is 0.
        /// </summary>
        private static ShapeMesh WagonMesh(int type)
        {
            var mesh = new ShapeMesh();
            mesh.Rect(-1.96f, 0.22f, 3.92f, 0.13f, Ink);
            mesh.Rect(-2.03f, 0.32f, 0.16f, 0.09f, Steel);
            mesh.Rect(1.87f, 0.32f, 0.16f, 0.09f, Steel);
            for (int wheel = 0; wheel < 4; wheel++)
            {
                float x = -1.35f + wheel * 0.9f;
                mesh.Circle(new Vector2(x, 0.2f), 0.22f, 18, Ink);
                mesh.Circle(new Vector2(x, 0.2f), 0.12f, 14, Steel);
                mesh.Circle(new Vector2(x, 0.2f), 0.045f, 10, Gold);
            }
            if (type == 2)
            {
                mesh.Rect(-1.8f, 0.38f, 1.17f, 1.18f, Hex(0x44757A));
                mesh.Rect(-1.9f, 1.49f, 1.36f, 0.13f, Hex(0x75958C));
                mesh.Rect(-1.59f, 0.94f, 0.7f, 0.43f, Gold);
                mesh.Rect(-1.52f, 1.01f, 0.55f, 0.29f, Hex(0xFFE3A0));
                mesh.Rect(-0.69f, 0.41f, 2.27f, 0.8f, Hex(0x567C79));
                mesh.Circle(new Vector2(1.48f, 0.81f), 0.41f, 20, Hex(0x355962));
                mesh.Circle(new Vector2(1.52f, 0.82f), 0.29f, 20, Steel);
                mesh.Rect(-0.43f, 0.44f, 0.1f, 0.73f, Hex(0x92AAA0));
                mesh.Rect(0.73f, 0.44f, 0.1f, 0.73f, Hex(0x92AAA0));
                mesh.Rect(0.89f, 1.11f, 0.3f, 0.48f, Ink);
                mesh.Rect(0.8f, 1.49f, 0.48f, 0.15f, Hex(0x79938A));
                mesh.Polygon(Hex(0x9B8665), new Vector2(1.52f, 0.35f), new Vector2(2.02f, 0.35f), new Vector2(1.77f, 0.68f));
                mesh.Circle(new Vector2(-1.5f, 0.58f), 0.24f, 20, Ink);
                mesh.Circle(new Vector2(-1.5f, 0.58f), 0.16f, 16, Hex(0xF2924A));
                mesh.Circle(new Vector2(-1.5f, 0.58f), 0.08f, 12, Hex(0xFFDF91));
            }
            else
            {
                var body = type == 0 ? Hex(0x456D76) : Hex(0x7B6351);
                mesh.Rect(-1.88f, 0.37f, 3.76f, 1.04f, body);
                mesh.Rect(-1.96f, 1.37f, 3.92f, 0.15f, type == 0 ? Hex(0x78958E) : Hex(0xA58B6D));
                mesh.Rect(-1.78f, 0.43f, 3.56f, 0.08f, Hex(0xC8A36D));
                if (type == 0)
                {
                    mesh.Rect(-0.5f, 0.45f, 1f, 0.88f, Ink);
                    mesh.Rect(-0.42f, 0.47f, 0.84f, 0.8f, Hex(0x29434B));
                    mesh.Rect(-0.31f, 0.89f, 0.62f, 0.22f, Mint);
                    mesh.Rect(-0.025f, 0.47f, 0.05f, 0.8f, Steel);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        mesh.Rect(side * 1.15f - 0.32f, 0.83f, 0.64f, 0.38f, Ink);
                        mesh.Rect(side * 1.15f - 0.24f, 0.91f, 0.48f, 0.2f, Hex(0x619F9C));
                    }
                }
                else
                {
                    for (int window = 0; window < 5; window++)
                    {
                        float x = -1.5f + window * 0.64f;
                        mesh.Rect(x, 0.8f, 0.48f, 0.44f, Ink);
                        mesh.Rect(x + 0.045f, 0.84f, 0.39f, 0.35f, Gold);
                        mesh.Circle(new Vector2(x + 0.23f, 0.97f), 0.07f, 10, Hex(0x725F4D));
                        mesh.Rect(x + 0.14f, 0.84f, 0.18f, 0.12f, Hex(0x725F4D));
                    }
                }
            }
            return mesh;
        }

        /// <summary>
        /// Board cell (x, y) maps to world (x, 0, y); the simulation's y is the world z axis.
        /// </summary>
        private static Vector3 Cell(Vector2Int cell)
        {
            return new Vector3(cell.x, 0f, cell.y);
        }

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque color. Example: 0xFF8000 gives (1, 0.502, 0).
        /// </summary>
        private static Color Hex(uint hex)
        {
            return new Color((hex >> 16 & 0xFF) / 255f, (hex >> 8 & 0xFF) / 255f, (hex & 0xFF) / 255f, 1f);
        }

        /// <summary>
        /// Destroys every owned asset and sets the shared shader globals to values far outside the
        /// board, so no reveal, fade or collapse state from this view stays in effect.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var asset in ownedAssets)
                if (asset != null) Destroy(asset);
            Shader.SetGlobalFloat("_EmberRevealFront", 10000f);
            Shader.SetGlobalFloat("_EmberWorldFade", 1f);
            Shader.SetGlobalFloat("_EmberCollapseFront", -10000f);
            Shader.SetGlobalFloat("_EmberCollapsedColumns", 0f);
        }

        /// <summary>
        /// Counts pooled smoke puffs that are both marked active and visible in the hierarchy.
        /// </summary>
        public int VisibleSmokePuffs {
            get { return smokePuffs.FindAll(puff => puff.active && puff.root.gameObject.activeInHierarchy).Count; }
        }

        /// <summary>
        /// Cells from the platform start onward use the locomotive roof height; earlier train cells
        /// use the passenger roof.
        /// </summary>
        private float CrawlerRoofHeight(int x, int offset)
        {
            return x >= TrainLayout.PlatformStart(Config, offset) ? crawlerLocomotiveRoof : crawlerPassengerRoof;
        }

        /// <summary>
        /// Monochrome specialist drawings; pairs of light and dark shapes give each figure an
        /// outline. The last branch draws the roller, centered at height 0.45.
        /// </summary>
        private ShapeMesh SpecialistMesh(RobotKind kind)
        {
            var mesh = new ShapeMesh();
            if (kind == RobotKind.Crawler)
            {
                // Lighter and darker pairs keep the crawler's shape readable.
                mesh.Rect(-0.48f, 0.08f, 0.96f, 0.26f, WhiteInk);
                mesh.Rect(-0.45f, 0.11f, 0.90f, 0.20f, BlackInk);
                for (int wheel = 0; wheel < 4; wheel++)
                {
                    float x = -0.36f + wheel * 0.24f;
                    mesh.Circle(new Vector2(x, 0.10f), 0.095f, 10, WhiteInk);
                    mesh.Circle(new Vector2(x, 0.10f), 0.065f, 10, BlackInk);
                }
                mesh.Rect(-0.23f, 0.26f, 0.46f, 0.19f, WhiteInk);
                mesh.Rect(-0.20f, 0.29f, 0.40f, 0.13f, BlackInk);
                mesh.Rect(0.10f, 0.33f, 0.49f, 0.07f, WhiteInk);
                mesh.Rect(-0.15f, 0.31f, 0.065f, 0.055f, WhiteInk);
            }
            else if (kind == RobotKind.Cultivator)
            {
                mesh.Polygon(WhiteInk, new Vector2(-0.33f, 0.08f), new Vector2(-0.38f, 0.53f), new Vector2(0.38f, 0.53f), new Vector2(0.33f, 0.08f));
                mesh.Polygon(BlackInk, new Vector2(-0.29f, 0.12f), new Vector2(-0.33f, 0.49f), new Vector2(0.33f, 0.49f), new Vector2(0.29f, 0.12f));
                mesh.Rect(-0.04f, 0.47f, 0.08f, 0.31f, WhiteInk);
                for (int spoke = 0; spoke < 8; spoke++)
                {
                    float angle = spoke * Mathf.PI * 0.25f;
                    mesh.Circle(new Vector2(Mathf.Cos(angle) * 0.23f, 0.91f + Mathf.Sin(angle) * 0.23f), 0.11f, 10, WhiteInk);
                }
                mesh.Circle(new Vector2(0, 0.91f), 0.22f, 18, WhiteInk);
                mesh.Circle(new Vector2(0, 0.91f), 0.18f, 18, BlackInk);
                mesh.Circle(new Vector2(-0.065f, 0.93f), 0.026f, 8, WhiteInk);
                mesh.Circle(new Vector2(0.065f, 0.93f), 0.026f, 8, WhiteInk);
                mesh.Rect(-0.09f, 0.82f, 0.18f, 0.025f, WhiteInk);
                mesh.Rect(-0.32f, 0.02f, 0.20f, 0.08f, WhiteInk);
                mesh.Rect(0.12f, 0.02f, 0.20f, 0.08f, WhiteInk);
            }
            else
            {
                var center = new Vector2(0f, 0.45f);
                mesh.Circle(center, 0.45f, 28, WhiteInk);
                mesh.Circle(center, 0.405f, 28, BlackInk);
                mesh.Circle(center, 0.22f, 22, WhiteInk);
                mesh.Circle(center, 0.18f, 22, BlackInk);
                mesh.Rect(-0.025f, 0.08f, 0.05f, 0.74f, WhiteInk);
                mesh.Rect(-0.37f, 0.425f, 0.74f, 0.05f, WhiteInk);
                mesh.Circle(center, 0.09f, 14, WhiteInk);
                mesh.Circle(center, 0.05f, 12, BlackInk);
            }
            return mesh;
        }

        /// <summary>
        /// Creates crop visuals the first time a plant id appears, then sets visibility, growth
        /// scale, the six progress marks and a bob when the crop is ready. Plants in collapsed
        /// columns or no longer alive are hidden.
        /// </summary>
        private void UpdatePlants(SimSnapshot state)
        {
            const int growthStages = 6;
            foreach (var crop in state.plants)
            {
                if (!plants.TryGetValue(crop.id, out var visual))
                {
                    var root = NewRoot("Plant " + crop.id, dynamicRoot, Cell(crop.position));
                    var soil = new ShapeMesh();
                    soil.GroundRect(-0.39f, -0.39f, 0.78f, 0.78f, 0.015f, WhiteInk);
                    soil.GroundRect(-0.36f, -0.36f, 0.72f, 0.72f, 0.018f, BlackInk);
                    for (int row = 0; row < 3; row++)
                        soil.GroundRect(-0.31f, -0.25f + row * 0.22f, 0.62f, 0.018f, 0.022f, new Color(0.35f, 0.35f, 0.35f));
                    MakeMesh("Cultivated earth", root, soil, paperMaterial);
                    var artwork = controller.art == null ? null : crop.kind == PlantKind.Carrot
                        ? controller.art.carrotPlant : controller.art.treeSeedling;
                    var paper = artwork != null ? SpriteBillboard("Growing crop", root, artwork, 0.75f, plantHeight).transform
                        : BillboardMesh("Growing crop", root, PlantMesh(crop.kind)).transform;
                    var stages = new Transform[growthStages];
                    for (int stage = 0; stage < stages.Length; stage++)
                    {
                        var mark = new ShapeMesh();
                        mark.GroundRect(-0.31f + stage * 0.115f, -0.35f, 0.075f, 0.055f, 0.028f, WhiteInk);
                        stages[stage] = MakeMesh("Growth " + stage, root, mark, paperMaterial).transform;
                    }
                    visual = new PlantVisual { root = root, paper = paper, progress = stages, renderers = root.GetComponentsInChildren<Renderer>(true) };
                    SetCellColumn(visual.renderers, crop.position.x);
                    plants.Add(crop.id, visual);
                    if (crop.amount > 1) AddYieldMarker(root, crop.position.x, 0.83f);
                }
                visual.root.gameObject.SetActive(crop.alive && crop.position.x >= state.collapsedColumns);
                // Growth uses the fractional tick at stops for smooth scaling. Example: planted at
                // tick 10, ready at 16, now 13 with fraction 0.5 gives 3.5 / 6 ≈ 0.58, a scale of
                // about 0.68 and three marks lit.
                float duration = Mathf.Max(1, crop.readyTick - crop.plantedTick);
                float progress = Mathf.Clamp01((state.tick - crop.plantedTick + (controller.Phase == JourneyPhase.Stop ? controller.TickFraction : 0)) / duration);
                bool ready = state.tick >= crop.readyTick;
                visual.paper.localScale = Vector3.one * Mathf.Lerp(0.22f, 1f, progress);
                // Mark i lights once progress reaches (i + 1) / 6, so the last mark lights exactly
                // when the crop is ready.
                for (int i = 0; i < visual.progress.Length; i++) visual.progress[i].gameObject.SetActive(progress >= (i + 1) / (float)growthStages);
                // A ready crop bobs by 0.015 around a 0.02 lift, driven by simulation-speed time.
                if (ready) visual.paper.localPosition = Vector3.up * (0.020f + Mathf.Sin(visualTime * 2f) * 0.015f);
            }
        }

        /// <summary>
        /// Procedural seedling for tree crops and a two-blade sprout for every other crop kind.
        /// </summary>
        private ShapeMesh PlantMesh(PlantKind kind)
        {
            var mesh = new ShapeMesh();
            if (kind == PlantKind.Tree)
            {
                mesh.Rect(-0.035f, 0.02f, 0.070f, 0.49f, WhiteInk);
                mesh.Polygon(WhiteInk, new Vector2(-0.32f, 0.24f), new Vector2(0, 0.72f), new Vector2(0.32f, 0.24f));
                mesh.Polygon(BlackInk, new Vector2(-0.25f, 0.28f), new Vector2(0, 0.65f), new Vector2(0.25f, 0.28f));
            }
            else
            {
                for (int blade = 0; blade < 2; blade++)
                {
                    float x = -0.16f + blade * 0.32f;
                    mesh.Polygon(WhiteInk, new Vector2(x - 0.10f, 0.26f), new Vector2(x, 0.02f), new Vector2(x + 0.10f, 0.26f));
                    mesh.Polygon(BlackInk, new Vector2(x - 0.06f, 0.24f), new Vector2(x, 0.08f), new Vector2(x + 0.06f, 0.24f));
                    mesh.Polygon(WhiteInk, new Vector2(x, 0.23f), new Vector2(x - 0.16f, 0.51f), new Vector2(x - 0.05f, 0.53f));
                    mesh.Polygon(WhiteInk, new Vector2(x, 0.23f), new Vector2(x + 0.16f, 0.51f), new Vector2(x + 0.05f, 0.53f));
                }
            }
            return mesh;
        }

        /// <summary>
        /// Draws a black tag with a small multiplication sign and a numeral drawn from rectangles,
        /// as a billboard at the given height, with the entity's collapse column.
        /// </summary>
        private Transform AddYieldMarker(Transform root, int column, float height = 1.58f)
        {
            var mesh = new ShapeMesh();
            mesh.Rect(-0.19f, height - 0.02f, 0.38f, 0.22f, BlackInk);
            mesh.Polygon(WhiteInk, new Vector2(-0.15f, height + 0.02f), new Vector2(-0.12f, height), new Vector2(-0.02f, height + 0.14f), new Vector2(-0.05f, height + 0.16f));
            mesh.Polygon(WhiteInk, new Vector2(-0.15f, height + 0.14f), new Vector2(-0.12f, height + 0.16f), new Vector2(-0.02f, height + 0.02f), new Vector2(-0.05f, height));
            mesh.Rect(0.015f, height + 0.135f, 0.12f, 0.025f, WhiteInk);
            mesh.Rect(0.11f, height + 0.075f, 0.025f, 0.07f, WhiteInk);
            mesh.Rect(0.015f, height + 0.065f, 0.12f, 0.025f, WhiteInk);
            mesh.Rect(0.015f, height + 0.005f, 0.025f, 0.07f, WhiteInk);
            mesh.Rect(0.015f, height, 0.12f, 0.025f, WhiteInk);
            var marker = BillboardMesh("Double yield", root, mesh);
            SetCellColumn(marker.GetComponentsInChildren<Renderer>(), column);
            return marker.transform;
        }

        /// <summary>
        /// Builds a tree that appeared after the last rebuild, for example one grown from a crop;
        /// it is never coal and uses the monochrome stump.
        /// </summary>
        private void CreateGrownTree(SimSnapshot state, TreeState tree)
        {
            var root = NewRoot("Grown tree " + tree.id, dynamicRoot, Cell(tree.position));
            Shadow(root, 0.37f);
            var sprite = controller.art != null ? TreeArtwork(
                tree.position, state.stopIndex) : null;
            var paper = sprite != null ? SpriteBillboard("Grown tree art", root, sprite, 0.95f, controller.art.objectHeight).transform :
                BillboardMesh("Grown tree", root, TreeMesh(tree.id)).transform;
            var stumpMesh = new ShapeMesh(); stumpMesh.Rect(-0.14f, 0, 0.28f, 0.18f, WhiteInk); stumpMesh.Rect(-0.10f, 0, 0.20f, 0.14f, BlackInk);
            var stump = BillboardMesh("Grown stump", root, stumpMesh);
            trees[tree.id] = new TreeVisual { paper = paper, stump = stump, alive = tree.alive, health = tree.health, renderers = paper.GetComponentsInChildren<Renderer>(true) };
            paper.gameObject.SetActive(tree.alive); stump.SetActive(!tree.alive);
            if (tree.yieldAmount > 1) trees[tree.id].yieldMarker = AddYieldMarker(root, tree.position.x);
            SetCellColumn(root.GetComponentsInChildren<Renderer>(true), tree.position.x);
        }

        /// <summary>
        /// Draws a fading line from the robot to its shot target cell and starts the robot's
        /// recoil.
        /// </summary>
        private void ShowShot(Visual visual, RobotState robot)
        {
            var root = new GameObject("Automaton shot");
            root.transform.SetParent(dynamicRoot, false);
            var line = root.AddComponent<LineRenderer>();
            line.sharedMaterial = journeyGlowMaterial;
            line.useWorldSpace = true; line.positionCount = 2; line.startWidth = 0.045f; line.endWidth = 0.012f;
            line.startColor = Color.white; line.endColor = new Color(1, 1, 1, 0.45f);
            line.SetPosition(0, visual.root.position + Vector3.up * 0.36f);
            line.SetPosition(1, Cell(robot.lastShotTarget) + Vector3.up * 0.4f);
            shots.Add(new ShotVisual { line = line, remaining = 0.18f });
            visual.recoil = 0.26f;
        }

        /// <summary>
        /// Walks backward so removal keeps indices valid; alpha falls linearly over 0.18 seconds
        /// and lines destroyed elsewhere are simply dropped.
        /// </summary>
        private void UpdateShots(float delta)
        {
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                var shot = shots[i];
                shot.remaining -= delta;
                if (shot.line == null || shot.remaining <= 0f)
                {
                    if (shot.line != null) Destroy(shot.line.gameObject);
                    shots.RemoveAt(i); continue;
                }
                var color = new Color(1, 1, 1, shot.remaining / 0.18f);
                shot.line.startColor = color; shot.line.endColor = color;
            }
        }

        /// <summary>
        /// Counts attack clocks currently visible; the bool cast treats destroyed objects as
        /// missing.
        /// </summary>
        public int EnemyAttackIndicatorCount {
            get {
                int count = 0;
                foreach (var indicator in enemyThreats.Values)
                {
                    if ((bool)indicator.root && indicator.root.gameObject.activeInHierarchy) count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Ticks shown on an enemy's clock, or -1 when it has no live, visible clock.
        /// </summary>
        public int EnemyAttackIndicatorTicks(int enemyId)
        {
            if (!enemyThreats.TryGetValue(enemyId, out var indicator)
                || !(bool)indicator.root || !indicator.root.gameObject.activeInHierarchy)
                return -1;
            return indicator.remaining;
        }

        /// <summary>
        /// Adds an attack clock above the enemy: a dark track with a spark, a fill bar that grows
        /// to the right, and an empty number mesh filled in later by UpdateEnemyThreat.
        /// </summary>
        private void CreateEnemyThreat(EnemyState enemy, Visual visual)
        {
            if (!(bool)threatMaterial)
            {
                threatMaterial = new Material(paperMaterial) { name = "Enemy attack clock" };
                // Clock status is readout UI rather than terrain. It must remain bright
                // when the enemy itself is hidden in an unlit cell.
                threatMaterial.SetFloat("_GroundLighting", 0f);
                ownedAssets.Add(threatMaterial);
            }
            // The icon and numerals are billboarded as one unit. The numeric value is
            // a mesh rather than world text.
            var root = NewRoot("Attack warning " + enemy.id,
                visual.root, Vector3.up * enemyAttackIndicatorHeight);
            root.localScale = Vector3.one * enemyAttackIndicatorScale;
            var icon = NewRoot("Attack warning facing", root, Vector3.zero);
            icon.rotation = Quaternion.Euler(0f, cameraYaw, 0f);
            billboards.Add(icon);
            var track = new ShapeMesh();
            track.Rect(-0.43f, -0.055f, 0.86f, 0.36f, new Color(0.025f, 0.025f, 0.025f));
            track.Rect(-0.40f, -0.025f, 0.53f, 0.065f, new Color(0.39f, 0.39f, 0.39f));
            // A small monochrome spark marks the attack.
            track.Polygon(new Color(0.93f, 0.93f, 0.93f),
                new Vector2(-0.39f, 0.105f), new Vector2(-0.29f, 0.19f),
                new Vector2(-0.25f, 0.15f), new Vector2(-0.35f, 0.065f));
            track.Rect(-0.36f, 0.07f, 0.025f, 0.07f, new Color(0.93f, 0.93f, 0.93f));
            MakeMesh("Attack clock track", icon, track, threatMaterial);
            var progress = new ShapeMesh();
            progress.Rect(0f, 0f, 0.53f, 0.065f, Color.white);
            var fill = MakeMesh("Attack clock progress", icon, progress, threatMaterial).transform;
            // The fill starts at the track's left end, so scaling x grows it rightward. Example:
            // fraction 0.5 gives a 0.265-wide bar.
            fill.localPosition = new Vector3(-0.40f, -0.025f, -0.01f);
            var number = MakeMesh("Ticks until attack", icon,
                new ShapeMesh(), threatMaterial).GetComponent<MeshFilter>();
            number.transform.localPosition = new Vector3(0.19f, 0.025f, -0.01f);
            var indicator = new ThreatVisual {
                root = root, fill = fill, number = number,
                fillRenderer = fill.GetComponent<Renderer>(),
                renderers = root.GetComponentsInChildren<Renderer>(true)
            };
            enemyThreats.Add(enemy.id, indicator);
            // Renderers are collected again so the clock gets the same flash, visibility and
            // column overrides as its enemy.
            visual.renderers = visual.root.GetComponentsInChildren<Renderer>(true);
        }

        /// <summary>
        /// Shows the clock only at stops and departures and only while an attack is pending; the
        /// number mesh is swapped only when the tick count changes.
        /// </summary>
        private void UpdateEnemyThreat(SimSnapshot state, EnemyState enemy)
        {
            if (!enemyThreats.TryGetValue(enemy.id, out var indicator)) return;
            int ticks = controller.Phase == JourneyPhase.Stop
                || controller.Phase == JourneyPhase.Departure
                ? EnemyAttackTiming.TicksRemaining(Config, state, enemy) : -1;
            indicator.root.gameObject.SetActive(ticks > 0);
            if (ticks <= 0) { indicator.remaining = -1; return; }
            if (indicator.remaining != ticks)
            {
                indicator.number.sharedMesh = ThreatNumberMesh(ticks);
                indicator.remaining = ticks;
            }
            float fraction = EnemyAttackTiming.Progress(
                Config, state, enemy, controller.TickFraction);
            // A fill of at least 2.5% keeps a sliver visible at the start of the countdown.
            indicator.fill.localScale = new Vector3(
                Mathf.Max(0.025f, fraction), 1f, 1f);
            SetCellColumn(indicator.renderers, enemy.position.x);
            indicator.fillRenderer.GetPropertyBlock(properties);
            properties.SetColor("_Color", ticks == 1
                ? enemyAttackSoonColor : enemyAttackWaitingColor);
            indicator.fillRenderer.SetPropertyBlock(properties);
        }

        /// <summary>
        /// Builds seven-segment numerals from rectangles and caches each value. Only positive tick
        /// counts reach it, so the text holds digits only.
        /// </summary>
        private Mesh ThreatNumberMesh(int number)
        {
            if (threatNumberMeshes.TryGetValue(number, out var cached)) return cached;
            var mesh = new ShapeMesh();
            var text = number.ToString();
            // Digits narrow as the number gets longer: one digit is 0.15 wide, two are 0.15 / 1.3
            // ≈ 0.115 each, with 0.025 between them.
            float digitWidth = 0.15f / Mathf.Max(1f, text.Length * 0.65f);
            for (int index = 0; index < text.Length; index++)
            {
                // The table holds one segment bit mask per decimal digit, indexed by the character
                // minus '0'.
                int segments = new[] { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F }[text[index] - '0'];
                float x = index * (digitWidth + 0.025f), w = digitWidth;
                float height = 0.24f, t = 0.032f;
                // Monochrome seven-segment digits.
                var paint = new Color(0.98f, 0.96f, 0.89f);
                // Segment bits by position: 1 top, 2 upper right, 4 lower right, 8 bottom, 16
                // lower left, 32 upper left, 64 middle.
                if ((segments & 1) != 0) mesh.Rect(x, height - t, w, t, paint);
                if ((segments & 2) != 0) mesh.Rect(x + w - t, height * 0.5f, t, height * 0.5f, paint);
                if ((segments & 4) != 0) mesh.Rect(x + w - t, 0f, t, height * 0.5f, paint);
                if ((segments & 8) != 0) mesh.Rect(x, 0f, w, t, paint);
                if ((segments & 16) != 0) mesh.Rect(x, 0f, t, height * 0.5f, paint);
                if ((segments & 32) != 0) mesh.Rect(x, height * 0.5f, t, height * 0.5f, paint);
                if ((segments & 64) != 0) mesh.Rect(x, (height - t) * 0.5f, w, t, paint);
            }
            var built = mesh.Build("Enemy attack in " + number + " ticks");
            ownedAssets.Add(built); threatNumberMeshes.Add(number, built);
            return built;
        }

        /// <summary>
        /// Builds a solid black body from the art set's volume mesh, scaled to the sprite's fitted
        /// size and the clamped depth, then places the side artwork on its near and far faces.
        /// Returns null when volumes are off, the sprite is missing or this type has no mesh.
        /// </summary>
        private Transform CreateVolumetricWagon(
            string name, Transform root, Sprite sprite, int type)
        {
            var art = controller.art;
            if (art == null || !art.enableTrainVolume || sprite == null) return null;
            // Type 2 uses the locomotive volume and type 1 the passenger volume; other types have
            // none.
            Mesh volumeMesh = type == 2 ? art.locomotiveVolume
                : type == 1 ? art.passengerVolume : null;
            if (volumeMesh == null) return null;
            var size = TrainArtSize(sprite);
            float depth = Mathf.Clamp(art.trainVolumeDepth, 0.2f, 1.2f);
            var body = NewRoot(name + " extruded silhouette", root, Vector3.zero);
            body.localScale = new Vector3(size.x, size.y, depth);
            body.gameObject.AddComponent<MeshFilter>().sharedMesh = volumeMesh;
            var solid = body.gameObject.AddComponent<MeshRenderer>();
            // The black material is made once and shared by all volumes; UpdateJourneyEffects
            // recognises it to keep those renderers black under the damage tint.
            if (trainVolumeInkMaterial == null)
            {
                trainVolumeInkMaterial = MakeMaterial("Unlit/Color", "Solid black train silhouette");
                trainVolumeInkMaterial.color = Color.black;
            }
            solid.sharedMaterial = trainVolumeInkMaterial;
            solid.shadowCastingMode = ShadowCastingMode.Off;
            solid.receiveShadows = false;
            CreateTrainVolumeOutline(name, body, type);
            // The artwork faces sit 0.003 outside each face of the body. The returned near frame
            // is not added to billboards, so volumetric train art keeps a fixed orientation.
            var near = NewRoot(name + " near artwork frame", root,
                Vector3.back * (depth * 0.5f + 0.003f));
            var far = NewRoot(name + " far artwork frame", root,
                Vector3.forward * (depth * 0.5f + 0.003f));
            CreateTrainSide(near, sprite, size);
            CreateTrainSide(far, sprite, size);
            return near;
        }

        /// <summary>
        /// Adds the outline mesh for the wagon type when the art set enables outlines and provides
        /// both mesh and material; width and color go through a block of its own.
        /// </summary>
        private void CreateTrainVolumeOutline(string name, Transform body, int type)
        {
            var art = controller.art;
            var outline = type == 1 ? art.passengerVolumeOutline : art.locomotiveVolumeOutline;
            if (!art.trainVolumeOutline || outline == null || art.trainVolumeOutlineMaterial == null) return;
            var edges = NewRoot(name + " silhouette edges", body, Vector3.zero);
            edges.gameObject.AddComponent<MeshFilter>().sharedMesh = outline;
            var renderer = edges.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = art.trainVolumeOutlineMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var outlineProperties = new MaterialPropertyBlock();
            outlineProperties.SetFloat("_OutlineWidth", art.trainVolumeOutlineWidth);
            outlineProperties.SetColor("_OutlineColor", art.trainVolumeOutlineColor);
            renderer.SetPropertyBlock(outlineProperties);
        }

        /// <summary>
        /// Scales the sprite by width to the fitted size, so height follows the same ratio as
        /// TrainArtSize, and puts its bottom center on the frame origin.
        /// </summary>
        private void CreateTrainSide(Transform frame, Sprite sprite, Vector2 size)
        {
            var sideRoot = NewRoot("Original side drawing", frame, Vector3.zero);
            var source = sprite.bounds;
            float scale = size.x / Mathf.Max(0.01f, source.size.x);
            sideRoot.localScale = Vector3.one * scale;
            sideRoot.localPosition = new Vector3(-source.center.x * scale, -source.min.y * scale, 0);
            var renderer = sideRoot.gameObject.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.sharedMaterial = trainPaperMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// One vertex-colored material for beam, glows, dust, veils and shot lines; the white
        /// texture leaves the color to the vertices and the block tint.
        /// </summary>
        private void InitializeJourneyMaterials()
        {
            journeyGlowMaterial = MakeMaterial("Sprites/Default", "Journey light and drifting dust");
            journeyGlowMaterial.mainTexture = Texture2D.whiteTexture;
        }

        /// <summary>
        /// Lines up robots on the train in the main menu. Haulers form one column at the hitch,
        /// crawlers four columns on the passenger roof, others four columns on the platform. Fewer
        /// robots than columns are centered; extra rows share cells on a ring.
        /// </summary>
        private Vector3 MenuRobotPosition(SimSnapshot state, RobotState robot)
        {
            int kind = robot.kind == RobotKind.Hauler ? 1 : robot.kind == RobotKind.Crawler ? 2 : 0;
            int total = 0, index = 0;
            foreach (var other in state.robots)
                if ((other.kind == RobotKind.Hauler ? 1 : other.kind == RobotKind.Crawler ? 2 : 0) == kind)
                {
                    if (other == robot) index = total;
                    total++;
                }
            int columns = kind == 1 ? 1 : 4;
            int column = index % columns;
            int start = kind == 2 ? TrainLayout.PassengerStart(Config, 0)
                : kind == 1 ? TrainLayout.RearHitch(Config, 0).x : TrainLayout.PlatformStart(Config, 0);
            var position = Cell(new Vector2Int(start + column + Mathf.Max(0, (columns - total) / 2),
                TrainLayout.RailY(Config))) + Vector3.up * (kind == 2 ? crawlerPassengerRoof : DeckHeight);
            // Number of robots in this robot's column. Example: six platform robots with four
            // columns give column 1 two robots, indices 1 and 5; index 5 is in row 1, so its angle
            // is 180 degrees and it sits 0.24 toward negative x.
            int rows = (total + columns - 1 - column) / columns;
            if (rows > 1)
            {
                float angle = index / columns * Mathf.PI * 2f / rows;
                position += new Vector3(Mathf.Cos(angle) * 0.24f, 0, Mathf.Sin(angle) * 0.24f);
            }
            return position + Vector3.right * controller.VisualTrainOffset;
        }

        /// <summary>
        /// Builds the journey atmosphere under the dynamic root: headlamp beam and glow, window
        /// lights, the smoke pool, drifting dust and two dark depth veils. The effect lists are
        /// cleared first because their old objects went with the previous root.
        /// </summary>
        private void CreateJourneyEffects()
        {
            journeyDust.Clear();
            journeyVeils.Clear();
            windowLights.Clear();
            smokePuffs.Clear();
            journeyEffectsRoot = NewRoot("Journey atmosphere", dynamicRoot,
                Vector3.right * controller.VisualTrainOffset);
            var rail = TrainLayout.RailY(Config);
            // Fallback lamp point 3.4 cells past the locomotive start, used when authored train
            // lighting is unavailable.
            fallbackLampPoint = new Vector3(TrainLayout.LocomotiveStart(Config, 0) + 3.4f,
                0.87f, rail - 0.08f);
            bool authoredTrain = controller.art != null && controller.art.authoredTrainLighting
                && controller.art.locomotive != null;
            lampAnchor = authoredTrain
                ? NewRoot("Headlamp art anchor", locomotiveArtFacing,
                    TrainArtPoint(controller.art.locomotive, controller.art.locomotiveLamp) + Vector3.back * 0.025f)
                : NewRoot("Headlamp", journeyEffectsRoot, fallbackLampPoint);
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var triangles = new List<int>();
            var amber = new Color(1f, 0.76f, 0.39f, 1f);
            // The beam is three cross-sections of three vertices at 0, half and full length along
            // +x, widening from 0.055 to the set width. Only the center vertices carry alpha
            // (0.72, 0.25, then 0), so the beam fades sideways and with distance.
            for (int section = 0; section < 3; section++)
            {
                float t = section * 0.5f;
                float width = Mathf.Lerp(0.055f, headlightWidth, t);
                float lampHeight = authoredTrain ? lampAnchor.position.y : fallbackLampPoint.y;
                // The far end drops to world height 0.13 whatever the lamp height, so the beam
                // meets the ground.
                float drop = Mathf.Lerp(0f, 0.13f - lampHeight, t);
                float alpha = section == 0 ? 0.72f : section == 1 ? 0.25f : 0f;
                for (int side = -1; side <= 1; side++)
                {
                    vertices.Add(new Vector3(t * headlightLength, drop, side * width));
                    colors.Add(new Color(amber.r, amber.g, amber.b, side == 0 ? alpha : 0f));
                }
            }
            // Two rings of two quads join the three sections into four quads.
            for (int ring = 0; ring < 2; ring++)
                for (int side = 0; side < 2; side++)
                    AddQuad(triangles, ring * 3 + side, ring * 3 + side + 1,
                        (ring + 1) * 3 + side + 1, (ring + 1) * 3 + side);
            headlightBeam = MakeJourneyMesh("Warm locomotive beam", journeyEffectsRoot,
                vertices, colors, triangles);
            // The beam is parented to the effects root but positioned on the lamp in world space;
            // UpdateJourneyEffects repeats this every frame so it follows an authored anchor.
            headlightBeam.transform.position = lampAnchor.position;

            lampGlow = MakeGlowDisc(lampAnchor, 0.27f, new Color(1f, 0.82f, 0.47f, 0.85f));
            passengerWindowGlow = null;
            // Without authored passenger art five halos are drawn at fixed spots on the first
            // passenger wagon only.
            if (controller.art == null || controller.art.passengerCar == null)
            {
                // Scalable procedural art has no reliable per-window geometry; the
                // authored artwork path below anchors these effects to its insets.
                var windows = NewRoot("Warm passenger windows", journeyEffectsRoot,
                    new Vector3(TrainLayout.PassengerStart(Config, 0) + 1.5f, 0.07f, rail - 0.035f));
                var mesh = new ShapeMesh();
                for (int i = 0; i < 5; i++)
                {
                    float x = -1.26f + i * 0.64f;
                    mesh.Circle(new Vector2(x, 1.02f), 0.31f, 24, new Color(1f, 0.67f, 0.26f, 0.08f));
                    mesh.Circle(new Vector2(x, 1.02f), 0.19f, 20, new Color(1f, 0.83f, 0.46f, 0.14f));
                }
                passengerWindowGlow = BillboardMesh("Window halos", windows, mesh, journeyGlowMaterial).GetComponent<Renderer>();
            }
            else if (controller.art.authoredTrainLighting && passengerArtFacing != null
                && controller.art.passengerWindowCenters != null)
            {
                // One soft inset for each authored window of every passenger wagon.
                foreach (var facing in passengerFacings)
                    foreach (var center in controller.art.passengerWindowCenters)
                        CreateWarmWindow("Passenger window", facing, controller.art.passengerCar,
                            center, controller.art.passengerWindowSize, true);
            }
            // The cabin window glow is added only with authored train lighting.
            if (authoredTrain)
                CreateWarmWindow("Cabin window", locomotiveArtFacing, controller.art.locomotive,
                    controller.art.locomotiveWindowCenter, controller.art.locomotiveWindowSize, false);
            CreateSmokePool();

            dustRoot = NewRoot("Cruising dust and distant veils", journeyEffectsRoot, Vector3.zero);
            float trainCenter = TrainLayout.StartX(Config) + 5.5f;
            for (int i = 0; i < journeyDustCount; i++)
            {
                float seed = Mathf.Repeat(i * 0.618034f + 0.19f, 1f);
                // Every fifth speck floats on the camera side of the rail, larger and fainter; the
                // rest are spread behind the train up to 13 cells away.
                bool cameraSide = i % 5 == 0;
                float z = rail + (cameraSide ? -5.5f - seed * 3f : 4f + seed * 9f);
                float height = 0.15f + Mathf.Repeat(i * 0.397f, 1f) * 2.6f;
                var point = NewRoot("Quiet drifting speck " + i, dustRoot,
                    new Vector3(trainCenter, height, z));
                float size = cameraSide ? 0.055f + seed * 0.055f : 0.025f + seed * 0.04f;
                MakeGlowDisc(point, size, new Color(0.68f, 0.78f, 0.78f,
                    journeyDustOpacity * (cameraSide ? 0.7f : 1f)));
                // The seed becomes a start position within the 44-cell wrap range; camera-side
                // specks move with a parallax of 1.3, others between 0.45 and 0.7.
                journeyDust.Add(new JourneyDust { root = point, seed = seed * 44f,
                    depth = z, height = height, parallax = cameraSide ? 1.3f : 0.45f + seed * 0.25f });
            }
            // Each veil is a 44-wide 3 × 3 vertex grid whose only non-transparent vertex is the
            // center, at alpha 0.36; one sits behind the rail and one on the camera side.
            for (int layer = 0; layer < 2; layer++)
            {
                var veilVertices = new List<Vector3>();
                var veilColors = new List<Color>();
                var veilTriangles = new List<int>();
                float z = rail + (layer == 0 ? 9 : -8);
                for (int x = 0; x < 3; x++)
                    for (int y = 0; y < 3; y++)
                    {
                        veilVertices.Add(new Vector3(trainCenter - 22 + x * 22, -1 + y * 2.5f, z));
                        veilColors.Add(new Color(0,0,0, x == 1 && y == 1 ? 0.36f : 0));
                    }
                for (int ring = 0; ring < 2; ring++)
                    for (int side = 0; side < 2; side++)
                        AddQuad(veilTriangles, ring * 3 + side, (ring + 1) * 3 + side,
                            (ring + 1) * 3 + side + 1, ring * 3 + side + 1);
                journeyVeils.Add(MakeJourneyMesh("Soft depth veil " + layer, dustRoot,
                    veilVertices, veilColors, veilTriangles));
            }
        }

        /// <summary>
        /// Builds a soft warm inset for one window of a train sprite: a triangle fan from a center
        /// just below the middle to an arched or square outline covering 94% of the window, plus a
        /// larger faint disc behind it. Both renderers go into windowLights.
        /// </summary>
        private void CreateWarmWindow(string name, Transform facing, Sprite sprite,
            Vector2 center, Vector2 normalizedSize, bool arched)
        {
            var size = Vector2.Scale(TrainArtSize(sprite), normalizedSize);
            var root = NewRoot(name, facing,
                TrainArtPoint(sprite, center) + Vector3.back * 0.018f);
            float x = size.x * 0.47f, y = size.y * 0.47f;
            var vertices = new List<Vector3> { new Vector3(-x, -y, 0), new Vector3(x, -y, 0) };
            if (arched)
            {
                // The arch starts at 27% of the half-height and sweeps 13 points from the right
                // side over to the left.
                float spring = y * 0.27f;
                for (int i = 0; i <= 12; i++)
                {
                    float angle = i * Mathf.PI / 12f;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * x,
                        spring + Mathf.Sin(angle) * (y - spring), 0));
                }
            }
            else
            {
                vertices.Add(new Vector3(x, y, 0));
                vertices.Add(new Vector3(-x, y, 0));
            }
            var fan = new List<Vector3> { new Vector3(0, -y * 0.18f, 0) };
            var colors = new List<Color> { new Color(1f, 0.72f, 0.32f, 0.72f) };
            var triangles = new List<int>();
            foreach (var vertex in vertices)
            {
                fan.Add(vertex);
                colors.Add(new Color(0.94f, 0.47f, 0.16f, 0.28f));
            }
            // The last triangle wraps back to the first outline vertex, closing the fan.
            for (int i = 0; i < vertices.Count; i++)
            {
                triangles.Add(0); triangles.Add(i + 1); triangles.Add((i + 1) % vertices.Count + 1);
            }
            windowLights.Add(MakeJourneyMesh("Warm inset", root, fan, colors, triangles));
            var wall = MakeGlowDisc(root, Mathf.Max(size.x, size.y) * 1.05f,
                new Color(1f, 0.66f, 0.25f, 0.17f));
            wall.transform.localPosition = Vector3.back * 0.004f;
            windowLights.Add(wall);
        }

        /// <summary>
        /// Pre-creates the fixed pool of smoke puffs, each hidden with its own seed, and resets
        /// emission state so no smoke is owed from before the rebuild.
        /// </summary>
        private void CreateSmokePool()
        {
            var root = NewRoot("Locomotive smoke pool", dynamicRoot, Vector3.zero);
            for (int i = 0; i < smokePuffCount; i++)
            {
                var puff = NewRoot("Smoke wisp " + i, root, Vector3.zero);
                var glow = MakeGlowDisc(puff, 1f, new Color(0.72f, 0.7f, 0.66f, 1f));
                puff.gameObject.SetActive(false);
                smokePuffs.Add(new SmokePuff {
                    root = puff, renderer = glow,
                    seed = Mathf.Repeat(i * 0.618034f, 1f)
                });
            }
            smokeLastOffset = controller.VisualTrainOffset;
            smokeEmissionClock = 0;
            nextSmokePuff = 0;
        }

        /// <summary>
        /// Smoke origin in world space: the authored chimney point on the locomotive art, or a
        /// point 2.25 cells past the locomotive start at height 1.7 following the visual offset.
        /// </summary>
        private Vector3 ChimneyWorldPosition()
        {
            bool authored = controller.art != null && controller.art.authoredTrainLighting
                && controller.art.locomotive != null && locomotiveArtFacing != null;
            if (authored)
            {
                return locomotiveArtFacing.TransformPoint(
                    TrainArtPoint(controller.art.locomotive, controller.art.locomotiveChimney));
            }
            return new Vector3(
                TrainLayout.LocomotiveStart(Config, 0) + 2.25f + controller.VisualTrainOffset,
                1.7f, TrainLayout.RailY(Config));
        }

        /// <summary>
        /// Ages puffs in real time and emits new ones in proportion to the train's visual travel
        /// since last frame; a stationary train emits nothing.
        /// </summary>
        private void UpdateSmoke()
        {
            float delta = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            float offset = controller.VisualTrainOffset;
            float travel = offset - smokeLastOffset;
            smokeLastOffset = offset;
            // A backward move or a jump of more than 4 cells in one frame counts as a teleport:
            // every puff is hidden and nothing is emitted that frame.
            bool teleport = travel < -0.01f || travel > 4f;
            if (teleport)
                foreach (var entry in smokePuffs) { entry.active = false; entry.root.gameObject.SetActive(false); }

            foreach (var puff in smokePuffs)
            {
                if (!puff.active) continue;
                puff.age += delta;
                float t = puff.age / Mathf.Max(0.1f, puff.lifetime);
                if (t >= 1f)
                {
                    puff.active = false;
                    puff.root.gameObject.SetActive(false);
                    continue;
                }
                puff.root.position += puff.velocity * delta;
                // Puffs grow from 0.72 to 3.4 times their size over their life, and are drawn 1.2
                // to 1.45 times wider than tall.
                float scale = Mathf.Lerp(0.72f, 3.4f, t);
                puff.root.localScale = new Vector3(puff.size * scale * (1.2f + puff.seed * 0.25f), puff.size * scale, 1f);
                // Opacity reaches full at 10% of life through a smooth step, then falls as (1 −
                // t)^1.3.
                float opacity = Mathf.SmoothStep(0f, 1f, t * 10f) * Mathf.Pow(1f - t, 1.3f) * smokeOpacity;
                SetAtmosphereOpacity(puff.renderer, opacity);
            }

            if (delta <= 0.0001f || travel <= 0.0001f || teleport || smokePuffs.Count == 0)
            {
                smokeEmissionClock = 0;
                return;
            }
            float speed = travel / delta;
            // The rate scales with the square root of speed. Example: at 2.4 cells per second it
            // is the set rate, 10 per second; at 9.6 it is capped at 1.5 times that; at 0.5 it is
            // about 0.46 times.
            float emitRate = smokeEmissionRate * Mathf.Clamp(Mathf.Sqrt(speed / 2.4f), 0.45f, 1.5f);
            if (controller.ReducedMotion) emitRate *= 0.35f;
            smokeEmissionClock += delta * emitRate;
            while (smokeEmissionClock >= 1f)
            {
                smokeEmissionClock--;
                // Puffs are reused round-robin, so at high rates the oldest puff is restarted
                // early.
                var puff = smokePuffs[nextSmokePuff++ % smokePuffs.Count];
                puff.active = true;
                puff.age = 0;
                puff.lifetime = smokeLifetime * (0.85f + puff.seed * 0.3f) * (controller.ReducedMotion ? 0.65f : 1f);
                puff.size = Mathf.Lerp(smokePuffSize.x, smokePuffSize.y, puff.seed);
                // The leftover clock fraction tells how long ago this puff was due, so it is
                // placed that far back along the track. Example: 0.5 owed at rate 10 and speed 3
                // puts it 0.15 cells behind the chimney.
                puff.root.position = ChimneyWorldPosition() + Vector3.left * Mathf.Min(travel, smokeEmissionClock * speed / Mathf.Max(1f, emitRate));
                // Puffs drift toward negative x faster at higher speed, capped at speed 8, rise at
                // 0.8 to 1.2 times the rise speed, and spread slightly in z.
                puff.velocity = new Vector3(-0.13f - Mathf.Min(speed, 8f) * 0.025f,
                    smokeRiseSpeed * (0.8f + puff.seed * 0.4f), (puff.seed - 0.5f) * 0.1f);
                puff.root.localScale = new Vector3(puff.size, puff.size, 1f);
                SetAtmosphereOpacity(puff.renderer, 0f);
                puff.root.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// A 20-segment disc whose center has the given color and whose rim is transparent, on its
        /// own billboard facing.
        /// </summary>
        private Renderer MakeGlowDisc(Transform parent, float radius, Color color)
        {
            var vertices = new List<Vector3> { Vector3.zero };
            var colors = new List<Color> { color };
            var triangles = new List<int>();
            for (int i = 0; i < 20; i++)
            {
                float angle = i * Mathf.PI * 2f / 20;
                vertices.Add(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0));
                colors.Add(new Color(color.r, color.g, color.b, 0)); triangles.Add(0); triangles.Add(i + 1); triangles.Add((i + 1) % 20 + 1);
            }
            var root = NewRoot("Glow facing", parent, Vector3.zero);
            billboards.Add(root);
            return MakeJourneyMesh("Soft light", root, vertices, colors, triangles);
        }

        /// <summary>
        /// Wraps raw vertex lists in an owned mesh using the journey glow material, with zeroed UVs
        /// and shadows off.
        /// </summary>
        private Renderer MakeJourneyMesh(string name, Transform parent, List<Vector3> vertices,
            List<Color> colors, List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0);
            mesh.uv = new Vector2[vertices.Count]; mesh.RecalculateBounds(); ownedAssets.Add(mesh);
            var root = NewRoot(name, parent, Vector3.zero);
            root.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = root.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = journeyGlowMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>
        /// Adds quad a-b-c-d as the triangles a-b-c and a-c-d, so winding follows the given vertex
        /// order.
        /// </summary>
        private static void AddQuad(List<int> triangles, int a, int b, int c, int d)
        {
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
            triangles.Add(a); triangles.Add(c); triangles.Add(d);
        }

        /// <summary>
        /// Keeps the atmosphere with the train and sets the light levels each frame: smoke, beam
        /// and lamp, window glow by hull health, dust and veil motion, damage tint on passenger
        /// wagons, and the click that opens the passenger workshop.
        /// </summary>
        private void UpdateJourneyEffects(SimSnapshot state)
        {
            if (journeyEffectsRoot == null) return;
            journeyEffectsRoot.localPosition = Vector3.right * controller.VisualTrainOffset;
            if (lampAnchor != null && headlightBeam != null)
                headlightBeam.transform.position = lampAnchor.position;
            UpdateSmoke();
            bool cruising = controller.Cruising;
            // The beam runs at 32% of its strength when not cruising and scales with the failure
            // light and lamp pulse. Example: intensity 0.9 while cruising at full light gives
            // about 0.86.
            float headlight = headlightIntensity * (cruising ? 1f : 0.32f) * controller.FailureLight;
            headlight *= TrainLampPulse;
            SetAtmosphereOpacity(headlightBeam, headlight);
            // The lamp glow never falls below half strength before the failure light is applied.
            SetAtmosphereOpacity(lampGlow, Mathf.Max(0.5f, headlight) * controller.FailureLight);
            // Hull fraction of its starting value, with the divisor at least 1; a hull at 0 dims
            // the window lights to 65% of full.
            float hull = Mathf.Clamp01(state.hull / (float)Mathf.Max(1, Config.initialHull));
            SetAtmosphereOpacity(passengerWindowGlow, (0.5f + hull * 0.5f) * controller.FailureLight);
            // Hovering the passenger wagons when the workshop can open, with no robot under the
            // pointer, brightens the windows by 20% and makes a left click open the workshop.
            bool hoveringScreen = controller.CanOpenPassengerWorkshop && PassengerScreenHit() && RobotAtPointer(state) < 0;
            for (int i = 0; i < windowLights.Count; i++)
            {
                // Each window flickers with its own phase from its index; reduced motion holds it
                // steady at full.
                float flicker = controller.ReducedMotion ? 1f :
                    0.95f + 0.035f * Mathf.Sin(Time.unscaledTime * 2.1f + i * 1.7f)
                    + 0.015f * Mathf.Sin(Time.unscaledTime * 5.3f + i);
                SetAtmosphereOpacity(windowLights[i], windowLightIntensity * (0.65f + hull * 0.35f) * flicker
                    * (hoveringScreen ? 1.2f : 1f) * controller.FailureLight);
            }
            if (dustRoot != null) dustRoot.gameObject.SetActive(cruising);
            float center = TrainLayout.StartX(Config) + 5.5f;
            foreach (var speck in journeyDust)
            {
                // Specks wrap within 22 cells either side of the train center as the train moves.
                // Example: seed 30 with travel 10 gives 20; with travel 60 it gives 14.
                float travel = controller.ReducedMotion ? 0 :
                    controller.VisualTrainOffset * speck.parallax * journeyDustParallax;
                speck.root.localPosition = new Vector3(
                    center + Mathf.Repeat(speck.seed - travel + 22f, 44f) - 22f,
                    speck.height, speck.depth);
            }
            // Veils sway by up to 2 units at slightly different slow rates; reduced motion holds
            // them still.
            for (int i = 0; i < journeyVeils.Count; i++)
                journeyVeils[i].transform.localPosition = controller.ReducedMotion ? Vector3.zero :
                    Vector3.right * Mathf.Sin(Time.unscaledTime * (0.09f + i * 0.03f)) * 2f;
            if (passengerRenderers != null)
            {
                // At hull 0 the passenger wagons are tinted (0.68, 0.76, 0.776) with the default
                // tint strength, easing to white at full hull; black volume bodies stay black.
                var damaged = Color.Lerp(new Color(1 - damagedWagonTint, 1 - damagedWagonTint * 0.75f, 1 - damagedWagonTint * 0.7f),
                    Color.white, hull);
                foreach (var renderer in passengerRenderers)
                {
                    renderer.GetPropertyBlock(properties);
                    properties.SetColor("_Color", renderer.sharedMaterial == trainVolumeInkMaterial
                        ? Color.black : damaged);
                    properties.SetFloat("_Flash", 0f);
                    renderer.SetPropertyBlock(properties);
                }
            }
            if (hoveringScreen && Input.GetMouseButtonDown(0)) controller.OpenPassengerWorkshop();
        }

        /// <summary>
        /// A slow double sine between about 0.9 and 1 for the headlamp; reduced motion gives a
        /// steady 1.
        /// </summary>
        private float TrainLampPulse {
            get {
                if (controller.ReducedMotion) return 1f;
                return 0.95f + 0.035f * Mathf.Sin(Time.unscaledTime * 1.9f)
                    + 0.015f * Mathf.Sin(Time.unscaledTime * 6.7f);
            }
        }

        /// <summary>
        /// Sets only the tint alpha of a journey renderer, clearing the shared block first; null
        /// renderers, such as a missing window glow, are skipped.
        /// </summary>
        private void SetAtmosphereOpacity(Renderer renderer, float opacity)
        {
            if (renderer == null) return;
            properties.Clear();
            properties.SetColor("_Color", new Color(1f, 1f, 1f, opacity));
            renderer.SetPropertyBlock(properties);
        }

        /// <summary>
        /// True when the pointer lies inside the screen rectangle of the passenger wagons' combined
        /// bounds and between 32% and 75% of the screen height. Corners behind the camera are left
        /// out of the rectangle.
        /// </summary>
        private bool PassengerScreenHit()
        {
            if (passengerRenderers == null || passengerRenderers.Length == 0 || !MouseOverWorld()) return false;
            var mouse = Input.mousePosition;
            if (mouse.y < Screen.height * 0.32f || mouse.y > Screen.height * 0.75f) return false;
            var bounds = passengerRenderers[0].bounds;
            for (int i = 1; i < passengerRenderers.Length; i++) bounds.Encapsulate(passengerRenderers[i].bounds);
            var min = new Vector2(float.MaxValue, float.MaxValue); var max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var screen = worldCamera.WorldToScreenPoint(corner);
                if (screen.z <= 0) continue;
                min = Vector2.Min(min, screen); max = Vector2.Max(max, screen);
            }
            return mouse.x >= min.x && mouse.x <= max.x && mouse.y >= min.y && mouse.y <= max.y;
        }

        /// <summary>
        /// Screen point at the top center of the passenger wagons' combined bounds, or zero before
        /// the wagons or camera exist.
        /// </summary>
        public Vector2 PassengerHintScreenPoint {
            get {
                if (worldCamera == null || passengerRenderers == null || passengerRenderers.Length == 0)
                    return Vector2.zero;
                var bounds = passengerRenderers[0].bounds;
                foreach (var renderer in passengerRenderers) bounds.Encapsulate(renderer.bounds);
                return worldCamera.WorldToScreenPoint(new Vector3(bounds.center.x,
                    bounds.max.y, bounds.center.z));
            }
        }

        /// <summary>
        /// Packs up to eight automaton lights as (x, z, radius, strength), zeroes the unused slots,
        /// and writes them with the train light to the ground, train deck and paper materials.
        /// </summary>
        private void UpdateGroundLighting(SimSnapshot state)
        {
            UpdateGroundEnclosure(state);
            int robotLightCount = 0;
            foreach (var robot in state.robots)
            {
                if (robotLightCount == MaxGroundRobotLights) break;
                if (!robots.TryGetValue(robot.id, out var visual) || !visual.root.gameObject.activeInHierarchy)
                    continue;
                var position = visual.root.position;
                groundRobotLights[robotLightCount++] = new Vector4(
                    position.x, position.z, automatonLightRadius, automatonGroundLight);
            }
            for (int i = robotLightCount; i < MaxGroundRobotLights; i++) groundRobotLights[i] = Vector4.zero;

            // The train light is packed as (passenger start x, train start x plus 11, rail row,
            // radius), all moved by the visual offset.
            var passenger = TrainLayout.PassengerStart(Config, 0) + controller.VisualTrainOffset;
            var trainLight = new Vector4(passenger,
                TrainLayout.StartX(Config) + controller.VisualTrainOffset + 11f,
                TrainLayout.RailY(Config), trainLightRadius);
            SetGroundLightMaterial(groundMaterial, trainLight, robotLightCount);
            SetGroundLightMaterial(trainGroundMaterial, trainLight, robotLightCount);
            // Paper actors get the light values but not the terrain-only enclosure and headlight
            // data.
            SetGroundLightMaterial(paperMaterial, trainLight, robotLightCount, false);
        }

        /// <summary>
        /// Writes lighting values straight into a shared material, affecting every renderer that
        /// uses it. Terrain materials also get light spill, the enclosure texture, board size with
        /// darkness, and the headlight (start x 0.4 past the train light's second value, length,
        /// width, 65% strength).
        /// </summary>
        private void SetGroundLightMaterial(Material material, Vector4 trainLight, int lightCount, bool terrain = true)
        {
            if (material == null) return;
            material.SetFloat(GroundLightingId, 1f);
            material.SetFloat(GroundAmbientId, groundAmbient);
            material.SetVector(GroundTrainId, trainLight);
            material.SetColor(GroundTrainColorId, trainGroundLightColor * trainGroundLight);
            material.SetColor(GroundRobotColorId, automatonGroundLightColor);
            material.SetVectorArray(GroundRobotsId, groundRobotLights);
            material.SetInt(GroundRobotCountId, lightCount);
            if (terrain)
            {
                material.SetFloat(GroundLightSpillId, blackGroundLightSpill);
                material.SetTexture(GroundEnclosureId, groundEnclosure);
                material.SetVector(GroundBoardId,
                    new Vector4(Config.width, Config.height, enclosedCellDarkness, 0f));
                material.SetVector(GroundHeadlightId, new Vector4(
                    trainLight.y + 0.4f, headlightLength, headlightWidth,
                    headlightIntensity * 0.65f));
            }
        }

        /// <summary>
        /// Recreates the enclosure texture when the board size changes, then rebuilds blocker data
        /// only when the hash of blocker cells differs from the last one.
        /// </summary>
        private void UpdateGroundEnclosure(SimSnapshot state)
        {
            var width = Config.width;
            var height = Config.height;
            if (groundEnclosure == null || groundEnclosure.width != width || groundEnclosure.height != height)
            {
                if (groundEnclosure != null)
                {
                    ownedAssets.Remove(groundEnclosure);
                    Destroy(groundEnclosure);
                }
                groundEnclosure = new Texture2D(width, height, TextureFormat.RGBA32, false, true)
                {
                    name = "Terrain enclosure per cell",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave
                };
                ownedAssets.Add(groundEnclosure);
                groundBlockers = new bool[width * height];
                groundEnclosurePixels = new Color32[width * height];
                groundOccupancyKnown = false;
            }

            // Order-sensitive hash over living trees, rocks and closed or sealed nests, combining
            // each cell as x + y × width.
            int ProbeOccupancy() {
                int hash = 17;
                foreach (var tree in state.trees)
                    if (tree.alive) hash = hash * 31 + tree.position.x + tree.position.y * width;
                foreach (var rock in state.rocks) hash = hash * 31 + rock.x + rock.y * width;
                foreach (var nest in state.nests)
                    if (nest.enabled && (!nest.open || nest.sealedPermanently))
                        hash = hash * 31 + nest.position.x + nest.position.y * width;
                return hash;
            }

            int occupancyHash = ProbeOccupancy();
            // An unchanged layout skips the per-cell work and the texture upload.
            if (groundOccupancyKnown && groundOccupancyHash == occupancyHash) return;
            groundOccupancyHash = occupancyHash;
            groundOccupancyKnown = true;

            System.Array.Clear(groundBlockers, 0, groundBlockers.Length);
            foreach (var tree in state.trees) if (tree.alive) SetGroundBlocker(tree.position, width, height);
            foreach (var rock in state.rocks) SetGroundBlocker(rock, width, height);
            foreach (var nest in state.nests)
                if (nest.enabled && (!nest.open || nest.sealedPermanently))
                    SetGroundBlocker(nest.position, width, height);

            // Each cell stores its count of blocked neighbors in red, as 0, 63, 127, 191 or 255
            // for 0 to 4 neighbors; cells outside the board never count.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = x + y * width, neighbors = 0;
                    if (x > 0 && groundBlockers[i - 1]) neighbors++;
                    if (x + 1 < width && groundBlockers[i + 1]) neighbors++;
                    if (y > 0 && groundBlockers[i - width]) neighbors++;
                    if (y + 1 < height && groundBlockers[i + width]) neighbors++;
                    groundEnclosurePixels[i] = new Color32((byte)(neighbors * 255 / 4), 0, 0, 255);
                }
            groundEnclosure.SetPixels32(groundEnclosurePixels);
            groundEnclosure.Apply(false, false);
        }

        /// <summary>
        /// Marks a blocked cell, ignoring positions outside the board.
        /// </summary>
        private void SetGroundBlocker(Vector2Int cell, int width, int height)
        {
            if (cell.x >= 0 && cell.y >= 0 && cell.x < width && cell.y < height)
                groundBlockers[cell.x + cell.y * width] = true;
        }

        /// <summary>
        /// Per-entity animation state shared by the train, robots and enemies; paper is the node
        /// moved by hit and hop reactions.
        /// </summary>
        private sealed class Visual
        {
            public Transform root;
            public Transform paper;
            public Transform hitch;
            public Renderer[] renderers;
            public Vector3 from;
            public Vector3 destination;
            public float recoil;
            public int health;
            public bool moving;
            public bool dead;
            public RobotKind role;
            public bool boarded;
            public bool boardingJump;
            public float boardingElapsed;
            public Vector3 boardingFrom;
            /// <summary>
            /// Defaults leave a new visual idle: its tween counts as finished, no reaction runs,
            /// and any real shot tick counts as new.
            /// </summary>
            public float elapsed = 1f;
            public float reaction = -1f;
            public int lastShotTick = -1;
        }

        /// <summary>
        /// Tree state seen last update, used to detect death and damage; fall is the fall timer,
        /// negative when idle.
        /// </summary>
        private sealed class TreeVisual
        {
            public Transform paper;
            public GameObject stump;
            public Renderer[] renderers;
            public bool alive;
            public int health;
            public bool coal;
            public Transform yieldMarker;
            public float fall = -1f;
        }

        /// <summary>
        /// The three mutually exclusive nest looks, the open outline, and the last seen seal state
        /// used to detect a new sealing.
        /// </summary>
        private sealed class NestVisual
        {
            public Transform dormant;
            public Transform opened;
            public Transform sealedRock;
            public Transform openIndicator;
            public Renderer indicatorRenderer;
            public bool sealedPermanently;
        }

        /// <summary>
        /// Accumulates colored vertices and triangles for procedural art. Flat shapes are stacked
        /// in z, while ground shapes lie in the horizontal plane at a given height.
        /// </summary>
        private sealed class ShapeMesh
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Color> colors = new List<Color>();
            private readonly List<int> triangles = new List<int>();
            private float paperLayerDepth;

            /// <summary>
            /// Adds a box from its minimum corner: the top in the top color and the five other
            /// faces in the side color, each face shaded by a fixed factor so the sides read as
            /// differently lit.
            /// </summary>
            public void Box(Vector3 corner, Vector3 size, Color top, Color side)
            {
                float x = corner.x, y = corner.y, z = corner.z, w = size.x, h = size.y, d = size.z;
                GroundRect(x, z, w, d, y + h, top);
                Quad(new Vector3(x, y, z), new Vector3(x, y + h, z), new Vector3(x + w, y + h, z), new Vector3(x + w, y, z), side);
                Quad(new Vector3(x, y, z + d), new Vector3(x + w, y, z + d), new Vector3(x + w, y + h, z + d), new Vector3(x, y + h, z + d), side * 0.85f);
                Quad(new Vector3(x, y, z), new Vector3(x, y, z + d), new Vector3(x, y + h, z + d), new Vector3(x, y + h, z), side * 0.75f);
                Quad(new Vector3(x + w, y, z), new Vector3(x + w, y + h, z), new Vector3(x + w, y + h, z + d), new Vector3(x + w, y, z + d), side * 1.1f);
                Quad(new Vector3(x, y, z), new Vector3(x + w, y, z), new Vector3(x + w, y, z + d), new Vector3(x, y, z + d), side * 0.65f);
            }

            /// <summary>
            /// Adds a quad as two triangles sharing its first vertex, with one color on all four
            /// corners.
            /// </summary>
            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                for (int i = 0; i < 4; i++) colors.Add(color);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }

            public void Rect(float x, float y, float width, float height, Color color)
            {
                Polygon(color, new Vector2(x, y), new Vector2(x + width, y), new Vector2(x + width, y + height), new Vector2(x, y + height));
            }

            /// <summary>
            /// Adds a flat fan-triangulated polygon, which is correct for convex outlines. Each
            /// call moves the next shape 0.0015 further toward negative z, so shapes added later
            /// draw in front of earlier ones.
            /// </summary>
            public void Polygon(Color color, params Vector2[] points)
            {
                int start = vertices.Count;
                float depth = paperLayerDepth;
                paperLayerDepth -= 0.0015f;
                foreach (var point in points)
                {
                    vertices.Add(new Vector3(point.x, point.y, depth));
                    colors.Add(color);
                }
                for (int i = 1; i < points.Length - 1; i++)
                {
                    triangles.Add(start); triangles.Add(start + i); triangles.Add(start + i + 1);
                }
            }

            /// <summary>
            /// Approximates a circle with count evenly spaced points, passed on as a convex
            /// polygon.
            /// </summary>
            public void Circle(Vector2 center, float radius, int count, Color color)
            {
                var points = new Vector2[count];
                for (int i = 0; i < count; i++)
                {
                    float angle = i * Mathf.PI * 2f / count;
                    points[i] = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                }
                Polygon(color, points);
            }

            /// <summary>
            /// Adds a horizontal rectangle at height y, spanning x to x + width and z to z + depth.
            /// </summary>
            public void GroundRect(float x, float z, float width, float depth, float y, Color color)
            {
                int start = vertices.Count;
                vertices.Add(new Vector3(x, y, z));
                vertices.Add(new Vector3(x, y, z + depth));
                vertices.Add(new Vector3(x + width, y, z + depth));
                vertices.Add(new Vector3(x + width, y, z));
                for (int i = 0; i < 4; i++) colors.Add(color);
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }

            /// <summary>
            /// Adds a horizontal 24-point disc at height y; 22 fan triangles from the first point
            /// cover it.
            /// </summary>
            public void GroundCircle(Vector2 center, float radius, float y, Color color)
            {
                int start = vertices.Count;
                for (int i = 0; i < 24; i++)
                {
                    float angle = i * Mathf.PI * 2f / 24f;
                    vertices.Add(new Vector3(center.x + Mathf.Cos(angle) * radius, y, center.y + Mathf.Sin(angle) * radius));
                    colors.Add(color);
                }
                for (int i = 1; i < 23; i++)
                {
                    triangles.Add(start); triangles.Add(start + i + 1); triangles.Add(start + i);
                }
            }

            /// <summary>
            /// Vertex counts above 65535 switch the mesh to 32-bit indices. The zeroed UV array
            /// gives the mesh a UV channel while color comes from the vertices.
            /// </summary>
            public Mesh Build(string name)
            {
                var mesh = new Mesh { name = name };
                if (vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetTriangles(triangles, 0);
                mesh.uv = new Vector2[vertices.Count];
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// One drifting speck: its wrap seed, fixed depth and height, and parallax factor.
        /// </summary>
        private sealed class JourneyDust
        {
            public Transform root;
            public float seed;
            public float depth;
            public float height;
            public float parallax;
        }

        /// <summary>
        /// A pooled smoke puff; active marks puffs currently being aged, and the seed fixes its
        /// size, lifetime and drift.
        /// </summary>
        private sealed class SmokePuff
        {
            public Transform root;
            public Renderer renderer;
            public Vector3 velocity;
            public float age;
            public float lifetime;
            public float size;
            public float seed;
            public bool active;
        }

        /// <summary>
        /// Crop visual: the root hidden when the crop dies or its column collapses, the scaled
        /// paper, and the six progress marks.
        /// </summary>
        private sealed class PlantVisual
        {
            public Transform root;
            public Transform paper;
            public Transform[] progress;
            public Renderer[] renderers;
        }

        /// <summary>
        /// A shot line and its remaining display time in simulation seconds.
        /// </summary>
        private sealed class ShotVisual
        {
            public LineRenderer line;
            public float remaining;
        }

        /// <summary>
        /// Attack clock parts; remaining is the tick count shown, or -1 while hidden, so a clock
        /// shown again rebuilds its number.
        /// </summary>
        private sealed class ThreatVisual
        {
            public Transform root;
            public Transform fill;
            public MeshFilter number;
            public Renderer fillRenderer;
            public Renderer[] renderers;
            public int remaining = -1;
        }
    }
}
