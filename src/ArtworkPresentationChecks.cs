/*
 * Runs a scripted artwork check that builds a fixed world and tutorial screens at two window
 * sizes, checks the drawn sprites and UI state, saves PNG screenshots and quits with exit code 0
 * or 1. Start drives the whole run as one coroutine. For each resolution it builds the world
 * fixture with SetupWorld, checks sprites, then opens the real tutorial guide and dialogue,
 * capturing a screenshot after each stage. Any failing Require, logged error or timeout ends in
 * Finish, and only the first outcome counts. Private controller and view members are reached
 * through reflection.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// Mutes audio on Awake and again every Update so nothing is heard during the run; the later
    /// execution order lets the sibling controller, world view and HUD on the same object set up
    /// first.
    /// </summary>
    [DefaultExecutionOrder(350)]
    public sealed class ArtworkPresentationChecks : MonoBehaviour
    {
        /// <summary>
        /// Reports whether the process was launched with --jam-art-check; HasFlag needs an exact,
        /// case-sensitive match of a whole argument.
        /// </summary>
        public static bool Requested { get { return HasFlag("--jam-art-check"); } }
        private static bool HasFlag(string flag) { return Array.Exists(Environment.GetCommandLineArgs(), a => a == flag); }
        /// <summary>
        /// Roles and Names are paired by index, so both arrays must keep the same length and order;
        /// SetupWorld builds one robot per entry.
        /// </summary>
        private static readonly RobotKind[] Roles =
        {
            RobotKind.Hauler, RobotKind.Roller, RobotKind.Miner,
            RobotKind.Cultivator, RobotKind.Worker, RobotKind.Crawler
        };
        private static readonly string[] Names = { "Тягач", "Шарик", "Шахтёр", "Созерцатель", "Работяга", "Ползун" };
        private PrototypeController controller;
        private PrototypeWorldView world;
        private PrototypeHUD hud;
        private string directory;
        private float began;
        private bool finished;

        private void Awake() { AudioListener.volume = 0f; }

        private IEnumerator Start()
        {
            began = Time.realtimeSinceStartup;
            // Both flags are required: if either one is missing the run fails at once, before any
            // state is touched or the log hook is added.
            if (!HasFlag("--jam-silent") || !HasFlag("--jam-no-save"))
            {
                Finish(false, "requires --jam-silent --jam-no-save"); yield break;
            }
            // From here on, any error or exception log, including exceptions thrown by Require
            // inside this coroutine, ends the run through OnLog.
            Application.logMessageReceived += OnLog;
            controller = GetComponent<PrototypeController>();
            world = GetComponent<PrototypeWorldView>();
            hud = GetComponent<PrototypeHUD>();
            // Dots are stripped from the version, so version 1.2.3 writes to Logs/art-v123 under
            // the working directory.
            directory = Path.Combine(Environment.CurrentDirectory, "Logs", "art-v" + Application.version.Replace(".", ""));
            // Pass 0 uses 1600x900 and writes to the root folder; pass 1 uses 1280x720 and writes
            // to a 1280x720 subfolder, so the two sets of images do not overwrite each other.
            for (int size = 0; size < 2; size++)
            {
                int width = size == 0 ? 1600 : 1280, height = size == 0 ? 900 : 720;
                Screen.SetResolution(width, height, FullScreenMode.Windowed);
                // The resolution change is applied over later frames, so eight frames pass before
                // the size is checked.
                for (int frame = 0; frame < 8; frame++) yield return null;
                Require(Screen.width == width && Screen.height == height,
                    "resolution did not settle to " + width + "x" + height);
                string output = size == 0 ? directory : Path.Combine(directory, "1280x720");
                Directory.CreateDirectory(output);

                controller.StartRoguelike();
                SetupWorld();
                // Renders and validates the world's actual sprites.
                yield return new WaitForSecondsRealtime(0.25f);
                // Waiting for end of frame ensures the rebuilt actors have been rendered before
                // their renderers and bounds are checked.
                yield return new WaitForEndOfFrame();
                ValidateWorldSprites();
                yield return Capture(output, "world.png", width, height);

                controller.StartTutorial();
                SetProperty("NetworkVisible", true);
                controller.Simulation.Config.arrivalSeconds = 0.10f;
                var waitStarted = Time.realtimeSinceStartup;
                // Polls once per rendered frame until the guide is up and the HUD reports a
                // highlight rect with positive width, giving up after 12 real-time seconds with
                // the controller's visibility state in the message.
                while (!controller.TutorialGuideVisible || hud.TutorialGuideTargetRect.width <= 0f)
                {
                    if (Time.realtimeSinceStartup - waitStarted > 12f)
                    {
                        Finish(false, "first tutorial target did not render: guide=" + controller.TutorialGuideVisible +
                            " focus=" + controller.TutorialGuideFocus + " network=" + controller.NetworkVisible +
                            " hand=" + controller.HandVisible + " target=" + hud.TutorialGuideTargetRect);
                        yield break;
                    }
                    yield return null;
                    yield return new WaitForEndOfFrame();
                }
                yield return new WaitForEndOfFrame();
                Require(controller.TutorialGuideBlocksTime && hud.TutorialGuideTargetRect.width > 0f,
                    "tutorial guide has no real highlighted target");
                Require(controller.art.conductorPortrait && controller.art.conductorPortrait.name == "Conductor",
                    "missing conductor portrait");
                // The same carrot asset must serve both the UI icon and the planted world sprite.
                Require(controller.art.carrot && controller.art.carrot == controller.art.carrotPlant,
                    "UI/world carrot assignments differ");
                yield return Capture(output, "tutorial-guide.png", width, height);

                // Opens a tutorial dialogue through the controller's private ShowTutorial method;
                // afterwards the guide must be hidden and tutorial text present.
                Invoke(controller, "ShowTutorial", "first-cargo",
                    "Первые дрова есть. Полный рюкзак Работяга отнесёт к печи сам.", "fuel");
                yield return null;
                yield return new WaitForEndOfFrame();
                Require(controller.TutorialVisible && !controller.TutorialGuideVisible &&
                        !string.IsNullOrEmpty(controller.TutorialText), "real tutorial dialogue did not open");
                yield return Capture(output, "tutorial-dialogue.png", width, height);
                // Dismissing here leaves the second pass free to start from a fresh roguelike run.
                controller.DismissTutorial();
            }
            Finish(true, "six authored roles / two enemy variants / three rock variants / nest / mature carrot; " +
                "natural aspect; real guide/dialogue; six PNGs at1600x900 and1280x720; listener0/no-save; " + directory);
        }

        /// <summary>
        /// Overwrites the live simulation with a small fixed scene: a 28x15 map with no enemy
        /// spawns, every entity list cleared, six robots, three distinct rock sprites, two distinct
        /// enemy sprites, one nest and one ready carrot. It then pauses in the Stop phase and asks
        /// the world view to rebuild its actors.
        /// </summary>
        private void SetupWorld()
        {
            var simulation = controller.Simulation;
            var s = simulation.State;
            var config = simulation.Config;
            config.width = 28;
            config.height = 15;
            config.trainStartX = 8;
            config.railY = 7;
            config.maxEnemies = 0;
            config.stopTicks = 1000;
            s.tick = 20;
            s.timeLeft = 980;
            s.trainOffset = s.collapsedColumns = 0;
            s.heat = 20f;
            s.bonusFuel = 30f;
            s.departing = s.journeyReady = s.preparing = false;
            s.trees.Clear(); s.rocks.Clear(); s.enemies.Clear(); s.nests.Clear(); s.plants.Clear(); s.robots.Clear();
            for (int i = 0; i < Roles.Length; i++)
            {
                // Robots lie in two rows of three: x is 10, 13 or 16 and y is 5 for the first
                // three, 3 for the rest, so index 4 sits at (13, 3).
                var robot = new RobotState { id = 100 + i, kind = Roles[i], displayName = Names[i],
                    position = new Vector2Int(10 + (i % 3) * 3, i < 3 ? 5 : 3) };
                int presetCount = Roles[i] == RobotKind.Roller ? 4 : 2;
                for (int p = 0; p < presetCount; p++) robot.presets.Add(RailSimulation.PreviewBrain(Roles[i]));
                robot.brain = robot.presets[0];
                s.robots.Add(robot);
            }
            // Index 4 is the Worker role, and it becomes the selected robot.
            s.selectedRobotIndex = 4;
            s.robot = s.robots[4];

            // Select actual assigned rock sprites, skipping X=17/20.
            var rockSprites = new System.Collections.Generic.HashSet<Sprite>();
            // Places a rock at a new x only when the world view's artwork choice for that cell is
            // a sprite not yet seen, and stops after three distinct ones, so the scene holds
            // exactly one rock per variant.
            for (int x = 7; x <= 21 && rockSprites.Count < 3; x++)
            {
                var p = new Vector2Int(x, 1);
                if (x == 17 || x == 20) continue;
                var sprite = (Sprite)Invoke(world, "RockArtwork", p, s.stopIndex);
                if (sprite && rockSprites.Add(sprite)) s.rocks.Add(p);
            }
            Require(rockSprites.Count == 3, "fixture could not select all three rock variants");

            var enemySprites = new System.Collections.Generic.HashSet<Sprite>();
            // Tries enemy ids from 1000 upward until two distinct sprites appear; the count is
            // read after the add, so the first enemy lands at x 20 and the second at x 22.
            for (int id = 1000; id < 1100 && enemySprites.Count < 2; id++)
            {
                var sprite = (Sprite)Invoke(world, "EnemyArtwork", id, s.stopIndex);
                if (sprite && enemySprites.Add(sprite))
                    s.enemies.Add(new EnemyState { id = id, position = new Vector2Int(18 + enemySprites.Count * 2, 5) });
            }
            Require(enemySprites.Count == 2, "fixture could not select both enemy variants");
            s.nests.Add(new NestState { id = 2000, position = new Vector2Int(17, 1), nextSpawnTick = 1000 });
            s.plants.Add(new PlantState { id = 3000, kind = PlantKind.Carrot,
                position = new Vector2Int(20, 2), plantedTick = 0, readyTick = 10 });
            SetProperty("Phase", JourneyPhase.Stop);
            SetProperty("Paused", true);
            SetProperty("NetworkVisible", false);
            Invoke(world, "RebuildActors", s);
        }

        /// <summary>
        /// For every expected sprite, at least one enabled, active renderer inside the camera
        /// frustum must draw it with the expected flip and an unstretched aspect; each result is
        /// logged.
        /// </summary>
        private void ValidateWorldSprites()
        {
            var palette = controller.art;
            var sprites = new System.Collections.Generic.List<Sprite>
            { palette.hauler, palette.roller, palette.miner, palette.cultivator, palette.robot,
              palette.crawler, palette.nest, palette.carrotPlant };
            Require(palette.rockVariants.Length == 3 && palette.enemyVariants.Length == 2, "variant palette counts are incorrect");
            sprites.AddRange(palette.rockVariants);
            sprites.AddRange(palette.enemyVariants);
            var renderers = world.GetComponentsInChildren<SpriteRenderer>();
            var camera = world.GetComponentInChildren<Camera>();
            var planes = GeometryUtility.CalculateFrustumPlanes(camera);
            foreach (var sprite in sprites)
            {
                Require(sprite, "an expected authored sprite is missing");
                var renderer = Array.Find(renderers, r => r.enabled && r.gameObject.activeInHierarchy &&
                    r.sprite == sprite && GeometryUtility.TestPlanesAABB(planes, r.bounds));
                Require(renderer, "no visible world renderer for " + sprite.name);
                // Only the hauler may be flipped, and only when the palette asks for it; every
                // other sprite must be drawn unflipped.
                bool expectedFlip = sprite == palette.hauler && palette.haulerFlipX;
                Require(renderer.flipX == expectedFlip, sprite.name + " has an unexpected horizontal flip");
                var bounds = sprite.bounds;
                float spriteAspect = bounds.size.x / bounds.size.y;
                // The drawn aspect maps the sprite's local width and height through the renderer's
                // transform. For a 2x1 sprite under an x scale of 1.5 it comes to 3, a ratio of
                // 1.5, which fails the 1% tolerance.
                float rendererAspect = renderer.transform.TransformVector(Vector3.right * bounds.size.x).magnitude /
                    renderer.transform.TransformVector(Vector3.up * bounds.size.y).magnitude;
                Require(Mathf.Abs(rendererAspect / spriteAspect - 1f) < 0.01f,
                    sprite.name + " is stretched from its authored aspect");
                Debug.Log("EMBER_RAIL_ART_SPRITE " + sprite.name + " aspect=" + spriteAspect.ToString("F3") +
                          " drawn=" + rendererAspect.ToString("F3") + " flipX=" + renderer.flipX);
            }
        }

        /// <summary>
        /// Looks up a non-public instance method by name and calls it with the given arguments.
        /// </summary>
        private static object Invoke(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }
        private void SetProperty(string name, object value)
        {
            // Passing true to GetSetMethod allows a non-public setter, so these controller
            // properties can be forced from outside.
            typeof(PrototypeController).GetProperty(name).GetSetMethod(true).Invoke(controller, new[] { value });
        }
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("ART_CHECK: " + message);
        }

        /// <summary>
        /// Waits for the frame to finish, writes the screenshot, then reads back the PNG header to
        /// confirm the file matches the window size.
        /// </summary>
        private static IEnumerator Capture(string output, string name, int width, int height)
        {
            yield return null;
            yield return new WaitForEndOfFrame();
            string path = Path.Combine(output, name);
            ScreenCapture.CaptureScreenshot(path);
            yield return new WaitForSecondsRealtime(0.25f);
            Require(File.Exists(path), "screenshot was not written: " + path);
            var bytes = File.ReadAllBytes(path);
            Require(bytes.Length > 24, "screenshot file is incomplete");
            // In a PNG, the IHDR width and height are stored big-endian at bytes 16 to 19 and 20
            // to 23, right after the signature and chunk header.
            int actualWidth = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
            int actualHeight = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
            Require(actualWidth == width && actualHeight == height, "screenshot dimensions changed");
            Debug.Log("EMBER_RAIL_ART_CAPTURE " + path);
        }

        private void Update()
        {
            AudioListener.volume = 0f;
            // Acts as a watchdog: a run still unfinished 60 real-time seconds after Start began
            // fails, even if the coroutine is stuck waiting.
            if (!finished && Time.realtimeSinceStartup - began > 60f) Finish(false, "artwork checks exceeded60seconds");
        }
        private void OnLog(string message, string trace, LogType type)
        {
            if (!finished && (type == LogType.Exception || type == LogType.Error)) Finish(false, message);
        }
        private void OnDestroy() { Application.logMessageReceived -= OnLog; }
        private void Finish(bool success, string message)
        {
            // Only the first call counts, so a later timeout, error log or success after a failure
            // cannot change the reported result.
            if (finished) return;
            finished = true;
            AudioListener.volume = 0f;
            Debug.Log((success ? "EMBER_RAIL_ART_PRESENTATION_OK " : "EMBER_RAIL_ART_PRESENTATION_FAILED ") + message);
            Application.Quit(success ? 0 : 1);
        }
    }
}
