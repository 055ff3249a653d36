// The start: does what the Unity scene and player did. It builds the scene's one GameObject with
// the controller, HUD and world view, sets the controller's serialized fields before its Awake, runs
// the stand-in's frame loop and reads commands from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace EmberRail.Player
{
    public static class Program
    {
        static PrototypeController controller;
        static GameObject scene;

        /// <summary>
        /// Reads commands until standard input ends or the game asks to quit. Once input ends
        /// without a quit, it keeps running frames by itself until a quit is requested, so the
        /// process ends only through a quit.
        /// </summary>
        public static int Main(string[] args)
        {
            // The GameObject stays inactive while its components are added and the controller's
            // config, route, art and the audio palettes are put in place. Activating it at the end
            // is the step that starts the components with everything already set.
            scene = new GameObject("Ember Rail");
            scene.SetActive(false);
            controller = scene.AddComponent<PrototypeController>();
            scene.AddComponent<PrototypeHUD>();
            scene.AddComponent<PrototypeWorldView>();
            controller.config = ScriptableObject.CreateInstance<GameConfig>();
            controller.config.tutorialMode = true;
            controller.config.maps = TutorialRoute.Load();
            controller.art = PlaceholderArt.Create();
            PlaceholderAudio.Register();
            Host.IsPlaying = true;
            scene.SetActive(true);

            string line;
            while (!Host.QuitRequested && (line = Console.In.ReadLine()) != null) Execute(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            while (!Host.QuitRequested) Host.RunFrame();
            Host.Shutdown();
            Console.Out.Flush();
            // Host decides the exit code, so a quit command ending the loop gives the code it
            // passed to Application.Quit.
            return Host.ExitCode;
        }

        /// <summary>
        /// Stops early once a quit is requested. For example, "wait 100" when the game quits on the
        /// third frame runs only three frames.
        /// </summary>
        static void Frames(int count) { for (int i = 0; i < count && !Host.QuitRequested; i++) Host.RunFrame(); }
        /// <summary>
        /// A missing word gives the fallback. Parsing uses the invariant culture, so "1.5" reads
        /// the same in any locale. A malformed number throws FormatException, which nothing here
        /// catches.
        /// </summary>
        static float Number(string[] words, int index, float fallback) { return words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : fallback; }

        /// <summary>key NAME [N], click X Y [B], drag X1 Y1 X2 Y2 [B], scroll DY, wait N, screen, state, world, audio, quit.</summary>
        static void Execute(string[] words)
        {
            // A blank line splits to no words, because empty entries are removed, so it does
            // nothing.
            if (words.Length == 0) return;
            switch (words[0])
            {
                case "key":
                    // Enum.Parse is case-sensitive here, so the name must match a KeyCode member
                    // exactly; any other name throws.
                    var key = Enum.Parse<KeyCode>(words[1]);
                    Input.QueueKey(key, true);
                    // The key is held for N frames (default 1). The release is only queued, so it
                    // reaches the game on the first frame that a later command runs.
                    Frames((int)Number(words, 2, 1));
                    Input.QueueKey(key, false);
                    break;
                case "click":
                    Input.QueueMove(Number(words, 1, 0), Number(words, 2, 0));
                    // A click is a move followed by a press and release of button B (default 0),
                    // which takes two frames in all.
                    Press((int)Number(words, 3, 0), () => { });
                    break;
                case "drag":
                    float x1 = Number(words, 1, 0), y1 = Number(words, 2, 0), x2 = Number(words, 3, 0), y2 = Number(words, 4, 0);
                    Input.QueueMove(x1, y1);
                    // Moves in ten equal steps, one frame each, while the button is held. For
                    // example, dragging from 0,0 to 100,50 reaches 30,15 at step 3 and ends
                    // exactly on 100,50.
                    Press((int)Number(words, 5, 0), () => { for (int i = 1; i <= 10; i++) { Input.QueueMove(x1 + (x2 - x1) * i / 10f, y1 + (y2 - y1) * i / 10f); Frames(1); } });
                    break;
                case "scroll": Input.QueueScroll(Number(words, 1, 1)); Frames(1); break;
                case "wait": Frames((int)Number(words, 1, 1)); break;
                // Multi-line replies end with an "end ..." marker so a reader knows where the
                // block stops. Each reply is flushed at once so a process reading through a pipe
                // gets it without waiting.
                case "screen": Console.Out.Write(GUI.Describe()); Console.Out.WriteLine("end screen"); Console.Out.Flush(); break;
                case "state": Console.Out.WriteLine(State()); Console.Out.Flush(); break;
                case "world": Console.Out.Write(DescribeWorld()); Console.Out.WriteLine("end world"); Console.Out.Flush(); break;
                case "quit": Application.Quit(0); break;
                case "audio": Console.Out.Write(DescribeAudio()); Console.Out.WriteLine("end audio"); Console.Out.Flush(); break;
                // Unknown commands go to standard error so standard output keeps only replies.
                default: Console.Error.WriteLine("Unknown command: " + string.Join(" ", words)); break;
            }
        }

        /// <summary>A few public facts of the controller and the simulation, one line.</summary>
        static string State()
        {
            var c = controller;
            SimSnapshot s = c.Simulation.State;
            var robots = new StringBuilder();
            // Each robot appears as Kind#id followed by its upgrades in brackets, comma-separated,
            // for example Kind#4[A,B].
            foreach (RobotState r in s.robots) robots.Append(r.kind).Append('#').Append(r.id).Append('[').Append(string.Join(",", r.upgrades)).Append("] ");
            var cards = new StringBuilder();
            // An upgrade card shows its upgrade and a command card its command; any other card
            // shows its kind.
            foreach (CardState card in s.cards) cards.Append(card.id).Append(':').Append(card.kind == CardKind.Upgrade ? card.upgrade.ToString() : card.kind == CardKind.Command ? card.command.ToString() : card.kind.ToString()).Append(' ');
            var nodes = new StringBuilder();
            // Only nodes that want a command other than Empty, or want the reward, are listed. A
            // node 3 with the reward and no command shows as 3:Empty+carrot.
            foreach (BrainNode n in s.robot.brain.nodes) if (n.desiredCommand != CommandKind.Empty || n.desiredReward) nodes.Append(n.id).Append(':').Append(n.desiredCommand).Append(n.desiredReward ? "+carrot " : " ");
            // The format 0.# keeps at most one decimal, so fuel 12.34 prints 12.3 and 12.0 prints
            // 12.
            return string.Format(CultureInfo.InvariantCulture,
                "state phase={0} mode={1} stop={2} status={3} paused={4} network={5} workshop={6} settings={7} robot={8} preset={9} card={10} fuel={11:0.#} hull={12} actions={13} cars={14} kit={15} offers={16} robots={17} cards={18} nodes={19}",
                c.Phase, c.CurrentMode, s.stopIndex, s.status, c.Paused, c.NetworkVisible, c.WorkshopOpen, c.SettingsOpen, s.selectedRobotIndex, s.robot.activePreset, c.SelectedCardId,
                s.TotalFuel, s.hull, s.wagonActionsUsed, s.passengerCars, s.recoveryKitUsed, string.Join(",", s.constructionOffers), robots.ToString().Trim(), cards.ToString().Trim(), nodes.ToString().Trim());
        }

        /// <summary>Each AudioSource of the scene (name, clip, playing, volume, loop, tab-separated) and
        /// the public counters of PrototypeAudio and PrototypeMusic.</summary>
        static string DescribeAudio()
        {
            var text = new StringBuilder();
            var sound = UnityEngine.Object.FindFirstObjectByType<PrototypeAudio>();
            var music = UnityEngine.Object.FindFirstObjectByType<PrototypeMusic>();
            // Unity's bool test on an Object is false for null and for a destroyed object, so a
            // missing audio or music component just leaves its lines out.
            if (sound)
            {
                // Only sources under the PrototypeAudio object are listed one by one; music
                // appears only through its counters.
                foreach (AudioSource source in sound.GetComponentsInChildren<AudioSource>())
                    text.AppendLine(string.Join("\t", "source", source.name, source.clip ? source.clip.name : "-", source.isPlaying,
                        source.volume.ToString("0.#####", CultureInfo.InvariantCulture), source.loop));
                text.AppendLine(FormattableString.Invariant($"sound played={sound.PlayedCues} dropped={sound.DroppedCues} active={sound.ActiveVoices} sources={sound.SourceCount} movement={sound.MovementBlend:0.###}"));
            }
            if (music)
                text.AppendLine(FormattableString.Invariant($"music context={music.PlaybackContext} ready={music.PlaybackReady} journey={music.JourneyWeight:0.###} stop={music.StopWeight:0.###} starts={music.Starts} loops={music.Loops}"));
            return text.ToString();
        }

        /// <summary>The camera, the selected robot, the count of live meshes, the state's robots, enemies, trees and rocks, and each
        /// visual of the world view's simulation visuals: active, position, the top of its renderers and
        /// the screen point (from the top left) of their middle.</summary>
        static string DescribeWorld()
        {
            var text = new StringBuilder();
            // Local helper that formats each line with the invariant culture so numbers always use
            // a dot.
            void Line(string format, params object[] values) { text.AppendLine(string.Format(CultureInfo.InvariantCulture, format, values)); }
            var camera = Camera.main;
            if (camera) Line("camera {0:0.###} {1:0.###} {2:0.###} {3:0.###} {4:0.###} {5:0.###}", camera.transform.position.x, camera.transform.position.y, camera.transform.position.z, camera.transform.forward.x, camera.transform.forward.y, camera.transform.forward.z);
            var state = controller.Simulation?.State;
            // Before the simulation exists, only the camera line is written.
            if (state == null) return text.ToString();
            // Prints -1 when no robot is selected, whatever the selected index holds.
            Line("phase {0} selected {1}", controller.Phase, controller.RobotSelected ? state.selectedRobotIndex : -1);
            Line("meshes {0}", Host.Live<Mesh>());
            for (int i = 0; i < state.robots.Count; i++) Line("robot {0} {1} {2} {3} {4}", i, state.robots[i].id, state.robots[i].position.x, state.robots[i].position.y, state.robots[i].displayName);
            foreach (var enemy in state.enemies) Line("enemy {0} {1} {2} {3}", enemy.id, enemy.position.x, enemy.position.y, enemy.alive);
            foreach (var tree in state.trees) Line("tree {0} {1} {2} {3}", tree.id, tree.position.x, tree.position.y, tree.alive);
            foreach (var rock in state.rocks) Line("rock {0} {1}", rock.x, rock.y);
            // Only direct children of the scene named "Simulation visuals" are searched, and only
            // their direct children are listed as actors.
            foreach (Transform root in scene.transform)
            {
                if (!root || root.gameObject.name != "Simulation visuals") continue;
                foreach (Transform actor in root)
                {
                    if (!actor) continue;
                    Vector3 middle = actor.position, top = actor.position;
                    var renderers = actor.GetComponentsInChildren<Renderer>();
                    if (renderers.Length > 0)
                    {
                        // The bounds start from the first renderer and grow to hold all of them.
                        // An actor without renderers keeps its own position as both middle and
                        // top.
                        var bounds = renderers[0].bounds;
                        foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
                        middle = bounds.center; top = bounds.max;
                    }
                    Vector3 screen = camera ? camera.WorldToScreenPoint(middle) : Vector3.zero;
                    // Screen y is flipped so it counts from the top. For example, with a screen
                    // 720 high, a middle at screen y 200 prints 520. Without a camera the screen
                    // point is zero.
                    Line("actor {0} {1:0.###} {2:0.###} {3:0.###} {4:0.###} {5:0} {6:0} {7}", actor.gameObject.activeInHierarchy, actor.position.x, actor.position.y, actor.position.z, top.y, screen.x, Screen.height - screen.y, actor.gameObject.name);
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// The button goes down for one frame, then whileHeld runs, which may run frames of its
        /// own, then the button is released and one more frame runs so the release is seen.
        /// </summary>
        static void Press(int button, Action whileHeld)
        {
            Input.QueueButton(button, true);
            Frames(1);
            whileHeld();
            Input.QueueButton(button, false);
            Frames(1);
        }
    }
}
