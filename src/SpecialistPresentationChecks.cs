/*
 * Runs a scripted visual QA pass over the rail prototype, switched on by a Requested flag read
 * from the command line. Configure swaps in a small fixture map and config; the Run coroutine then
 * edits the live simulation snapshot directly, calls the controller as a player would, and saves a
 * world-only and a full-screen PNG at each checkpoint. Checks throw through Require, the log hook
 * treats any logged error or exception as failure, and a 90-second real-time watchdog covers
 * hangs. Private HUD and world-view fields are read and written by reflection, so their names must
 * match those classes. A second component probes the first tutorial screen the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace EmberRail
{
    // QA-only crawler cultivation, mature-tree yield, and full four-preset Roller lifecycle.
    [DefaultExecutionOrder(250)]
    public sealed class SpecialistPresentationChecks : MonoBehaviour
    {
        /// <summary>
        /// Static so that Configure, which has no instance, can create it and OnDestroy can destroy
        /// it; after Configure it is the only map in the config.
        /// </summary>
        private static MapDefinition fixtureMap;
        private PrototypeController controller;
        private PrototypeWorldView world;
        private PrototypeHUD hud;
        private string directory;
        /// <summary>
        /// Workshop preview order; the workshop loop wraps through it modulo its length of six.
        /// </summary>
        private static readonly RobotKind[] Roles =
        {
            RobotKind.Worker, RobotKind.Miner, RobotKind.Hauler,
            RobotKind.Crawler, RobotKind.Cultivator, RobotKind.Roller
        };
        /// <summary>
        /// SetCrew indexes this by the integer value of RobotKind, so its order has to match that
        /// enum's declaration order.
        /// </summary>
        private static readonly string[] RoleNames =
        {
            "Работяга", "Шахтёр", "Тягач", "Ползун", "Созерцатель", "Шарик"
        };
        /// <summary>
        /// failed and complete both silence the watchdog in Update; failed also stops OnLog from
        /// reporting a second failure.
        /// </summary>
        private bool failed;
        private bool complete;
        private float began;
        /// <summary>
        /// Base id for the next SetCrew call, raised by 100 per call, so successive crews get ids
        /// 100.., 200.., 300.. and never reuse an earlier robot's id, which the removed-visual
        /// check depends on.
        /// </summary>
        private int crewSerial = 100;

        /// <summary>
        /// True only when the exact argument --jam-specialist-check is present; matching is
        /// whole-argument and case-sensitive.
        /// </summary>
        public static bool Requested
        {
            get
            {
                foreach (string arg in Environment.GetCommandLineArgs())
                    if (arg == "--jam-specialist-check") return true;
                return false;
            }
        }

        /// <summary>
        /// Overwrites the given config in place: one 28 by 15 fixture map with a 1000-tick stop, no
        /// tutorial, maxEnemies 0, one-second ticks, a short arrival and two upgrade slots, which
        /// the later check that a third module is rejected relies on.
        /// </summary>
        public static void Configure(GameConfig config)
        {
            fixtureMap = ScriptableObject.CreateInstance<MapDefinition>();
            fixtureMap.title = "Specialist presentation QA";
            fixtureMap.width = 28;
            fixtureMap.height = 15;
            fixtureMap.trainStartX = 8;
            fixtureMap.railY = 7;
            fixtureMap.stopTicks = 1000;
            config.maps = new[] { fixtureMap };
            config.tutorialMode = false;
            config.includeHauler = false;
            config.maxEnemies = 0;
            config.initialHeat = 20f;
            config.tickSeconds = 1f;
            config.arrivalSeconds = 0.2f;
            config.maxRobots = 0;
            config.upgradeSlots = 2;
        }

        /// <summary>
        /// Expects the controller, world view and HUD on the same GameObject. Screenshots go to
        /// Logs/specialists-v followed by the version string with its dots removed. The log hook is
        /// attached before the coroutine starts, so errors from the very first step are already
        /// caught.
        /// </summary>
        private void Start()
        {
            controller = GetComponent<PrototypeController>();
            world = GetComponent<PrototypeWorldView>();
            hud = GetComponent<PrototypeHUD>();
            directory = Path.Combine(Environment.CurrentDirectory, "Logs", "specialists-v" + Application.version.Replace(".", ""));
            Directory.CreateDirectory(directory);
            began = Time.realtimeSinceStartup;
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Measured in unscaled real time from Start, so pausing or changing timeScale does not
        /// stretch the 90-second limit.
        /// </summary>
        private void Update()
        {
            if (!complete && !failed && Time.realtimeSinceStartup - began > 90f)
                Fail("Visual specialist fixtures exceeded 90 seconds");
        }

        private IEnumerator Run()
        {
            // Gives the other components eight frames of their own updates before their state is
            // overwritten.
            for (int i = 0; i < 8; i++) yield return null;
            // Phase and Paused are set by reflection through their property setters.
            SetProperty(controller, "Phase", JourneyPhase.Stop);
            SetProperty(controller, "Paused", true);
            SetField(hud, "introDismissed", true);
            IRailSimulation sim = controller.Simulation;
            SimSnapshot state = sim.State;
            GameConfig config = sim.Config;
            // The snapshot is edited directly; trees, rocks, enemies and nests are cleared so only
            // the plants added below can produce plant or tree visuals.
            state.stopIndex = 1;
            state.firstMinerBuilt = true;
            state.heat = 20f;
            state.timeLeft = 1000;
            state.trees.Clear(); state.rocks.Clear(); state.enemies.Clear(); state.nests.Clear();
            int platform = TrainLayout.PlatformStart(config, 0);
            int rail = TrainLayout.RailY(config);
            // Three-robot crew; index 1 is the Crawler, placed two cells into the passenger car on
            // the rail row, which the roof-height check reads.
            SetCrew(RobotKind.Worker, RobotKind.Crawler, RobotKind.Cultivator);
            state.robots[0].position = new Vector2Int(platform + 1, rail - 1);
            state.robots[1].position = new Vector2Int(TrainLayout.PassengerStart(config, 0) + 2, rail);
            state.robots[2].position = new Vector2Int(platform + 3, rail - 2);
            // readyTick 20 for the carrot and 30 for the tree, so tick 2 shows both as sprouts and
            // tick 21 shows the carrot ready while the tree is not.
            state.plants.Add(new PlantState { id = 100, kind = PlantKind.Carrot, position = new Vector2Int(platform + 1, rail - 3), plantedTick = 0, readyTick = 20, amount = 2 });
            state.plants.Add(new PlantState { id = 101, kind = PlantKind.Tree, position = new Vector2Int(platform + 3, rail - 3), plantedTick = 0, readyTick = 30, amount = 2 });
            state.tick = 2;
            Select(1);
            yield return Capture("01-crawler-cultivator-sprouts");
            // Visual roots are looked up by robot id in the world view's private robots
            // dictionary; a local y above 1 means the Crawler is drawn raised onto the roof.
            Require(GetVisualRoot(state.robots[1].id).localPosition.y > 1f, "Crawler remained at floor height on passenger roof");
            Require(((IDictionary)GetField(world, "plants")).Count == 2, "Growing plants were not created");

            // A shot recorded on the current tick 2 aimed at a cell left of the platform, so the
            // next capture records how the world view presents it.
            state.robots[1].lastShotTick = 2;
            state.robots[1].lastShotTarget = new Vector2Int(platform - 2, rail - 2);
            yield return Capture("02-crawler-shot");

            state.tick = 21; Select(2); yield return Capture("03-mature-carrots");
            // From tick 29 a single Step is used to reach the tree's readyTick of 30; every robot
            // is marked boarded for that Step only and reset right after, and the check then wants
            // a live tree with yieldAmount 2 that the world view holds a visual for.
            state.tick = 29;
            foreach (RobotState robot in state.robots) robot.boarded = true;
            sim.Step();
            foreach (RobotState robot in state.robots) robot.boarded = false;
            yield return Capture("04-grown-tree-double-yield");
            TreeState doubleTree = state.trees.Find(t => t.alive && t.yieldAmount == 2);
            Require(doubleTree != null && ((IDictionary)GetField(world, "trees")).Contains(doubleTree.id), "Mature tree did not acquire a world visual");

            // Seven robots, indices 0 to 6: Workers at 0 and 6, Crawler at 3, Roller at 5.
            SetCrew(RobotKind.Worker, RobotKind.Miner, RobotKind.Hauler, RobotKind.Crawler, RobotKind.Cultivator, RobotKind.Roller, RobotKind.Worker);
            FillCardCollection();
            // Four per row: indices 0 to 3 stand on rail - 1 and 4 to 6 on rail - 2; for example i
            // = 5 gives x = platform + 1, y = rail - 2.
            for (int i = 0; i < state.robots.Count; i++)
                state.robots[i].position = new Vector2Int(platform + (i % 4), rail - 1 - i / 4);
            state.robots[3].position = new Vector2Int(TrainLayout.PassengerStart(config, 0) + 2, rail);
            state.robots[0].cargo = 3;
            state.robots[0].cargoCoal = 1;
            controller.SelectRobot(0);
            yield return Capture("ui08-all-cards-seven-crew");
            // FillCardCollection made 40 cards of 9 distinct types (carrot, four command kinds,
            // four upgrade kinds), so the HUD's grouped hand must hold 9 entries.
            Require(((IDictionary)GetField(hud, "handCounts")).Count == 9, "The full collection did not expose all nine stacked card types");
            controller.SelectRobot(state.robots.Count - 1);
            yield return Capture("ui08-roster-last-worker");
            // The seventh robot is index 6; a positive rosterOffset means the HUD scrolled its
            // roster to reach it.
            Require(state.selectedRobotIndex == 6 && (int)GetField(hud, "rosterOffset") > 0, "Selecting the seventh automaton did not reveal the end of the roster");

            controller.SelectRobot(1);
            // Robot 1 is the Miner in this crew; the returned node id is used to index the brain's
            // node list in the check.
            int rangedNode = InstallCommand(CommandKind.Ranged);
            Require(state.robot.kind == RobotKind.Miner && state.robot.brain.nodes[rangedNode].desiredCommand == CommandKind.Ranged,
                "Controller could not install a universal shot command on the Miner");
            yield return Capture("ui08-miner-universal-shot");

            controller.SelectRobot(0);
            InstallCommand(CommandKind.Dash);
            InstallCommand(CommandKind.Sweep);
            // handFilter is forced to a value for one capture and reset to 0 afterwards, so later
            // captures see the unfiltered hand.
            SetField(hud, "handFilter", 2);
            yield return Capture("ui08-new-command-cards");
            SetField(hud, "handFilter", 0);

            // Switches to preparation with the tutorial flag on and the game unpaused, and boards
            // every robot for the crowded-deck capture.
            state.travelPaid = true;
            state.journeyReady = true;
            state.preparing = true;
            state.hull = 48;
            config.tutorialMode = true;
            SetProperty(controller, "Phase", JourneyPhase.Preparation);
            SetProperty(controller, "Paused", false);
            for (int i = 0; i < state.robots.Count; i++)
            {
                RobotState robot = state.robots[i];
                robot.boarded = true;
                // Hauler goes to the rear hitch and Crawler onto the passenger car; the rest map
                // index to platform offset as 6 to 0, 5 to 3, 4 to 2, else i. Workers 0 and 6 both
                // land on platform + 0, the shared berth checked below.
                robot.position = robot.kind == RobotKind.Hauler ? TrainLayout.RearHitch(config, 0)
                    : robot.kind == RobotKind.Crawler ? new Vector2Int(TrainLayout.PassengerStart(config, 0) + 2, rail)
                    : new Vector2Int(platform + (i == 6 ? 0 : i == 5 ? 3 : i == 4 ? 2 : i), rail);
            }
            controller.SelectRobot(1);
            // Two upgrades on the Miner fill both configured slots.
            InstallUpgrade(UpgradeKind.LongLens);
            InstallUpgrade(UpgradeKind.LearningModule);
            Require(state.robot.upgrades.Count == 2 && state.robot.upgrades.Contains(UpgradeKind.LongLens)
                    && state.robot.upgrades.Contains(UpgradeKind.LearningModule),
                "Two new modules were not installed through the controller");
            // ExpandedPack is played with the slots full; the upgrade count must stay 2 and the
            // card must still be available, so a rejected play does not spend it. CancelCard then
            // clears the still-selected card.
            CardState excessModule = FindCard(CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack);
            controller.SelectCard(excessModule.id);
            controller.UseSelectedUpgrade(-1);
            Require(state.robot.upgrades.Count == 2 && sim.GetAvailableCards().Exists(c => c.id == excessModule.id),
                    "A third module bypassed the two-slot limit or consumed a rejected card");
            controller.CancelCard();
            // Real-time wait while unpaused, before the capture and the overlap check.
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Capture("ui08-preparation-two-modules-crowded-deck");
            // Both Workers stand on platform + 0, so their visual roots must be more than 0.05
            // units apart.
            Require(Vector3.Distance(GetVisualRoot(state.robots[0].id).localPosition, GetVisualRoot(state.robots[6].id).localPosition) > 0.05f,
                "Shared-berth Workers rendered on top of each other");
            SetField(hud, "handFilter", 3);
            yield return Capture("ui08-upgrade-card-filter");
            SetField(hud, "handFilter", 0);

            // Each pass offers three consecutive roles wrapping at six, e.g. i = 4 gives
            // Cultivator, Roller, Worker, and forces the HUD to that role on the first tab before
            // capturing.
            controller.OpenPassengerWorkshop();
            for (int i = 0; i < Roles.Length; i++)
            {
                state.constructionOffers.Clear();
                state.constructionOffers.Add(Roles[i]);
                state.constructionOffers.Add(Roles[(i + 1) % Roles.Length]);
                state.constructionOffers.Add(Roles[(i + 2) % Roles.Length]);
                SetField(hud, "workshopKind", Roles[i]);
                SetField(hud, "workshopWasOpen", true);
                SetField(hud, "workshopTab", 0);
                yield return Capture("preview-" + Roles[i]);
            }
            SetField(hud, "workshopTab", 1);
            yield return Capture("ui08-workshop-repair");
            SetField(hud, "workshopTab", 2);
            // The salvage tab targets the last robot, the second Worker, with the list starting at
            // 1.
            SetField(hud, "salvageRobotId", state.robots[state.robots.Count - 1].id);
            SetField(hud, "salvageListStart", 1);
            yield return Capture("ui08-workshop-salvage-last-worker");
            SetField(hud, "workshopTab", 3);
            yield return Capture("ui09-workshop-fuel-capacity");
            controller.ClosePassengerWorkshop();

            // With --jam-ui-hold the run ends here with the workshop closed and preparation live;
            // complete is set so the watchdog stays quiet, and the app keeps running.
            if (Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-ui-hold"))
            {
                complete = true;
                Debug.Log("EMBER_RAIL_UI_HOLD seven crew; complete card collection; preparation ready for manual interaction; saves disabled");
                yield break;
            }

            // Undoes the preparation flags and pauses in the stop phase before the Roller crew is
            // built.
            config.tutorialMode = false;
            state.travelPaid = false;
            state.journeyReady = false;
            state.preparing = false;
            SetProperty(controller, "Phase", JourneyPhase.Stop);
            SetProperty(controller, "Paused", true);
            // Taken before SetCrew replaces the robots with new ids, so this is the Miner's visual
            // from the seven-robot crew; it must be deactivated once that robot no longer exists.
            Transform departedVisual = GetVisualRoot(state.robots[1].id);
            SetCrew(RobotKind.Worker, RobotKind.Miner, RobotKind.Roller);
            state.robots[0].position = new Vector2Int(platform, rail - 1);
            state.robots[1].position = new Vector2Int(platform + 2, rail - 1);
            state.robots[2].position = new Vector2Int(platform + 4, rail - 1);
            Select(2);
            // Robot 2 is the Roller, which SetCrew gave four presets; preset index 3 is the
            // fourth.
            controller.SelectRobotPreset(2, 3);
            yield return Capture("05-roller-four-presets");
            Require(state.robot.presets.Count == 4 && state.robot.activePreset == 3, "Roller fourth preset was not available");
            Require(!departedVisual.gameObject.activeSelf, "Removed automaton remained visible");
            // Moves the Roller two cells right and unpauses for one capture so its motion is
            // recorded, then pauses again.
            state.robot.position += Vector2Int.right * 2;
            SetProperty(controller, "Paused", false);
            yield return Capture("06-roller-motion");
            SetProperty(controller, "Paused", true);
            // Every robot goes to lostRobots and the list is emptied; state.robot becomes a lost
            // placeholder with id -1 rather than null, and the recovery kit is marked unlocked and
            // unused.
            foreach (RobotState robot in state.robots)
            {
                robot.lost = true;
                state.lostRobots.Add(robot);
            }
            state.robots.Clear();
            state.selectedRobotIndex = -1;
            state.robot = new RobotState { id = -1, lost = true };
            state.recoveryKitUnlocked = true;
            state.recoveryKitUsed = false;
            yield return Capture("07-empty-crew-recovery");
            // With no crew, the world view's selection and target rings must be hidden.
            Require(!GetWorldTransform("selectionRing").gameObject.activeSelf && !GetWorldTransform("targetRing").gameObject.activeSelf,
                "Empty crew retained selection/target rings");
            Require(sim.CanUseRecoveryKit(out _), "Recovery option unavailable to empty fixture crew");
            Require(controller.UseRecoveryKit(-1), "Empty crew recovery failed");
            yield return Capture("08-recovered-worker");
            // Recovery must leave exactly one robot, a Worker, as state.robot.
            Require(state.robots.Count == 1 && state.robot.kind == RobotKind.Worker, "Recovery did not show a worker");
            // All three SetCarrot calls must succeed; after two Steps the Worker must sit on node
            // 4 with its empty-node waiting action, and one more Step must move it to node 5 with
            // a three-entry current path.
            Require(sim.SetCarrot(1, true) && sim.SetCarrot(5, true) && sim.SetCarrot(7, true),
                    "Worker upper-route fixture could not place rewards");
            sim.Step();
            sim.Step();
            Require(state.robot.brain.activeNode == 4 && state.robot.action == "Пустая нода · ожидание",
                    "Empty socket did not remain active for its tick");
            yield return Capture("09-worker-upper-empty");
            sim.Step();
            Require(state.robot.brain.currentPath.Count == 3 && state.robot.brain.activeNode == 5,
                    "Worker did not resume on the following tick");
            yield return Capture("10-worker-after-empty");

            // Second preset of robot 0 with a different reward layout; after two Steps node 6 must
            // be active with a current path of 2 and a planned path of 3.
            controller.SelectRobotPreset(0, 1);
            Require(sim.SetCarrot(2, true) && sim.SetCarrot(6, true) && sim.SetCarrot(7, true),
                    "Worker central bypass fixture could not place rewards");
            sim.Step();
            sim.Step();
            Require(state.robot.brain.activeNode == 6 && state.robot.brain.currentPath.Count == 2 && state.robot.brain.plannedPath.Count == 3,
                    "Authored central bypass was not retained");
            yield return Capture("11-worker-central-bypass");
            // complete is set before the final wait so the watchdog cannot fire during it; exit
            // code 0 marks success.
            complete = true;
            yield return new WaitForSecondsRealtime(0.3f);
            Debug.Log("EMBER_RAIL_SPECIALIST_PRESENTATION_OK six previews; seven crew/scroll end; nine stacked card types; universal Miner shot; native dash/sweep cards; two modules; workshop assembly/repair/salvage; crowded deck; four presets; plants/tree; empty roster; recovery; revised Worker mandatory empty and central bypass");
            Application.Quit(0);
        }

        /// <summary>
        /// Replaces the whole crew, so every card loses its owner. Each robot gets two presets,
        /// four for the Roller, built fresh from PreviewBrain and named from 1 upward; the active
        /// brain is the same object as preset 0, so edits to one show in the other. The first robot
        /// is then selected.
        /// </summary>
        private void SetCrew(params RobotKind[] kinds)
        {
            SimSnapshot state = controller.Simulation.State;
            state.robots.Clear();
            foreach (CardState card in state.cards) card.ownerRobotId = -1;
            for (int i = 0; i < kinds.Length; i++)
            {
                var robot = new RobotState { id = crewSerial + i, kind = kinds[i], displayName = RoleNames[(int)kinds[i]] };
                int count = kinds[i] == RobotKind.Roller ? 4 : 2;
                for (int p = 0; p < count; p++)
                {
                    BrainState preset = RailSimulation.PreviewBrain(kinds[i]);
                    preset.name = (p + 1).ToString();
                    robot.presets.Add(preset);
                }
                robot.brain = robot.presets[0];
                state.robots.Add(robot);
            }
            crewSerial += 100;
            Select(0);
        }

        /// <summary>
        /// Replaces every card with 40 fixture cards, ids 10000 to 10039: 12 carrots, then 4 of
        /// each of four command kinds, then 3 of each of four upgrade kinds.
        /// </summary>
        private void FillCardCollection()
        {
            var cards = controller.Simulation.State.cards;
            cards.Clear();
            int id = 10000;
            for (int i = 0; i < 12; i++) cards.Add(new CardState { id = id++, kind = CardKind.Carrot });
            CommandKind[] commands = { CommandKind.Move, CommandKind.Ranged, CommandKind.Dash, CommandKind.Sweep };
            foreach (CommandKind command in commands)
                for (int i = 0; i < 4; i++) cards.Add(new CardState { id = id++, kind = CardKind.Command, command = command });
            UpgradeKind[] upgrades = { UpgradeKind.ExpandedPack, UpgradeKind.EfficientAxe, UpgradeKind.LongLens, UpgradeKind.LearningModule };
            foreach (UpgradeKind upgrade in upgrades)
                for (int i = 0; i < 3; i++) cards.Add(new CardState { id = id++, kind = CardKind.Upgrade, upgrade = upgrade });
        }

        /// <summary>
        /// Takes the first available card of the kind; command is compared only for command cards
        /// and upgrade only for upgrade cards, so the defaults matter nowhere else. Throws through
        /// Require when nothing matches.
        /// </summary>
        private CardState FindCard(CardKind kind, CommandKind command = CommandKind.Empty, UpgradeKind upgrade = UpgradeKind.ExpandedPack)
        {
            CardState card = controller.Simulation.GetAvailableCards().Find(c => c.kind == kind
                && (kind != CardKind.Command || c.command == command)
                && (kind != CardKind.Upgrade || c.upgrade == upgrade));
            Require(card != null, "Missing fixture card " + kind + "/" + command + "/" + upgrade);
            return card;
        }

        /// <summary>
        /// Acts on state.robot, so the caller selects first. Takes the first editable socket whose
        /// desired command is Empty, plays a matching card onto it through the controller, and
        /// requires the socket to hold the command and the card selection to be cleared.
        /// </summary>
        private int InstallCommand(CommandKind command)
        {
            BrainNode node = controller.Simulation.State.robot.brain.nodes.Find(n => n.editableCommand && n.desiredCommand == CommandKind.Empty);
            Require(node != null, "Fixture robot has no free command socket");
            controller.SelectCard(FindCard(CardKind.Command, command).id);
            controller.ClickNode(node.id);
            Require(node.desiredCommand == command && controller.SelectedCardId == -1, "Controller failed to install " + command);
            return node.id;
        }

        /// <summary>
        /// Plays the upgrade card through the controller with -1 and requires the selected robot to
        /// gain it and the selection to clear.
        /// </summary>
        private void InstallUpgrade(UpgradeKind upgrade)
        {
            controller.SelectCard(FindCard(CardKind.Upgrade, CommandKind.Empty, upgrade).id);
            controller.UseSelectedUpgrade(-1);
            Require(controller.Simulation.State.robot.upgrades.Contains(upgrade) && controller.SelectedCardId == -1,
                "Controller failed to install " + upgrade);
        }

        /// <summary>
        /// Sets index and robot together; index must be in range, as state.robots[index] throws
        /// otherwise.
        /// </summary>
        private void Select(int index)
        {
            SimSnapshot state = controller.Simulation.State;
            state.selectedRobotIndex = index;
            state.robot = state.robots[index];
        }

        /// <summary>
        /// Waits to end of frame, renders the main camera alone into a temporary render texture and
        /// saves it as name-world.png; finally restores the camera target and active render texture
        /// and frees both textures even if the write throws. name-ui.png comes from ScreenCapture,
        /// and the trailing frame wait gives that capture a frame to happen.
        /// </summary>
        private IEnumerator Capture(string name)
        {
            yield return null;
            yield return new WaitForEndOfFrame();
            Camera worldCamera = Camera.main;
            Texture2D worldImage = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            RenderTexture target = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
            RenderTexture previous = RenderTexture.active;
            RenderTexture previousTarget = worldCamera.targetTexture;
            try
            {
                worldCamera.targetTexture = target;
                worldCamera.Render();
                RenderTexture.active = target;
                worldImage.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
                worldImage.Apply();
                File.WriteAllBytes(Path.Combine(directory, name + "-world.png"), worldImage.EncodeToPNG());
            }
            finally
            {
                worldCamera.targetTexture = previousTarget;
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                Destroy(worldImage);
            }
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, name + "-ui.png"));
            yield return null;
        }

        /// <summary>
        /// Reads the world view's private robots dictionary, then the root field of the entry for
        /// this id; the id must be present.
        /// </summary>
        private Transform GetVisualRoot(int id)
        {
            var robots = (IDictionary)GetField(world, "robots");
            return (Transform)GetField(robots[id], "root");
        }

        private Transform GetWorldTransform(string field) { return (Transform)GetField(world, field); }
        /// <summary>
        /// Searches instance fields including non-public ones; an unknown name makes GetField
        /// return null and the call throw, which OnLog reports as a failure.
        /// </summary>
        private static object GetField(object target, string name)
        {
            return target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(target);
        }
        private static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);
        }
        /// <summary>
        /// Only public instance properties are searched.
        /// </summary>
        private static void SetProperty(object target, string name, object value)
        {
            target.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).SetValue(target, value);
        }

        /// <summary>
        /// The exception ends the running coroutine and Unity logs it as an exception, which OnLog
        /// turns into Fail.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("SPECIALIST_PRESENTATION: " + message);
        }

        /// <summary>
        /// An error, exception or assert logged by any code fails the run; only the first is
        /// reported.
        /// </summary>
        private void OnLog(string message, string stack, LogType type)
        {
            if (!failed && (type == LogType.Error || type == LogType.Exception || type == LogType.Assert))
                Fail(message);
        }

        /// <summary>
        /// Uses Debug.Log at Log level, so the message does not come back through OnLog as an
        /// error.
        /// </summary>
        private void Fail(string message)
        {
            failed = true;
            Debug.Log("EMBER_RAIL_SPECIALIST_PRESENTATION_FAILED " + message);
            Application.Quit(1);
        }

        /// <summary>
        /// Unhooks the static log event and destroys the fixture map created in Configure.
        /// </summary>
        private void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
            if (fixtureMap != null) Destroy(fixtureMap);
        }
    }

    // QA-only first-screen presentation probe. It exercises PrototypeHUD's real
    // highlight geometry and the ordinary controller lifecycle.
    public sealed class TutorialGuidePresentationChecks : MonoBehaviour
    {
        /// <summary>
        /// True only for the exact argument --jam-tutorial-guide-check.
        /// </summary>
        public static bool Requested
        {
            get
            {
                foreach (string arg in Environment.GetCommandLineArgs())
                    if (arg == "--jam-tutorial-guide-check") return true;
                return false;
            }
        }

        /// <summary>
        /// Starts the tutorial, shortens arrival to 0.2 s, then polls each frame for up to 10 real
        /// seconds for the guide to appear. It then requires a non-empty highlight rectangle, the
        /// guide blocking time, and the simulation still at tick 0, and saves one screenshot. On
        /// success it only logs and leaves the app running; each failure logs an error and quits
        /// with code 1.
        /// </summary>
        private IEnumerator Start()
        {
            PrototypeController controller = GetComponent<PrototypeController>();
            PrototypeHUD hud = GetComponent<PrototypeHUD>();
            controller.StartTutorial();
            controller.Simulation.Config.arrivalSeconds = 0.2f;

            float began = Time.realtimeSinceStartup;
            while (!controller.TutorialGuideVisible)
            {
                if (Time.realtimeSinceStartup - began > 10f)
                {
                    Debug.LogError("EMBER_RAIL_GUIDE_FAILED no first interactive lesson");
                    Application.Quit(1);
                    yield break;
                }
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            string directory = Path.Combine(Environment.CurrentDirectory, "Logs", "guide-v" + Application.version.Replace(".", ""));
            Directory.CreateDirectory(directory);
            if (hud.TutorialGuideTargetRect.width <= 0f || !controller.TutorialGuideBlocksTime
                || controller.Simulation.State.tick != 0)
            {
                Debug.LogError("EMBER_RAIL_GUIDE_FAILED first lesson lacks visible target or spends game time");
                Application.Quit(1);
                yield break;
            }

            ScreenCapture.CaptureScreenshot(Path.Combine(directory, "01-first-carrot-guide.png"));
            yield return new WaitForSecondsRealtime(0.2f);
            Debug.Log("EMBER_RAIL_GUIDE_HOLD first carrot highlighted; tick0 frozen, HUD clickable; no-save muted fixture");
        }
    }
}
