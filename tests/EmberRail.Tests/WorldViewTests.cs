/*
 * Reads the world view through the `world` command, waiting for a fresh `end world` marker and
 * splitting each line of the newest block into words. The tests check that robot, enemy, tree and
 * rock visuals stand at their simulation cells and follow the ticks, that a click on a robot
 * selects it while a click on open ground keeps the selection, that the camera follows the
 * arriving train and then pans, turns, drags, zooms and resets in a stop, and that continuing a
 * saved run several times does not keep adding meshes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace EmberRail.Tests
{
    /// <summary>The world view through the start: its visuals (read with the `world` command), world
    /// clicks and the camera.</summary>
    public class WorldViewTests
    {
        /// <summary>One reading of the `world` command: each line split into words (an actor's name,
        /// the rest of its line, is the last word).</summary>
        sealed class World
        {
            /// <summary>
            /// Each line of the block, in the order printed, split by Read.
            /// </summary>
            public readonly List<string[]> Lines = new List<string[]>();
            public IEnumerable<string[]> Of(string kind) => Lines.Where(l => l[0] == kind);
            public string Phase => Of("phase").First()[1];
            /// <summary>
            /// Selected is the fourth word of the phase line.
            /// </summary>
            public int Selected => int.Parse(Of("phase").First()[3]);
            /// <summary>
            /// Six numbers: indices 0 to 2 act as the position and 3 to 5 as the forward axis.
            /// </summary>
            public float[] Camera => Of("camera").First().Skip(1).Select(F).ToArray();
            /// <summary>
            /// Heading from the forward axis's x and z parts, in degrees.
            /// </summary>
            public float Yaw => MathF.Atan2(Camera[3], Camera[5]) * 180f / MathF.PI;
            /// <summary>Camera to its look point, which lies at height 0.3 on its forward axis.</summary>
            public float Distance => (Camera[1] - 0.3f) / -Camera[4];
            /// <summary>
            /// The ninth word holds the whole name, spaces included, because Read limits actor
            /// lines to nine words.
            /// </summary>
            public string[] Actor(string name) => Of("actor").FirstOrDefault(a => a[8] == name);
        }

        static float F(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        static World Read(Start start)
        {
            // Counts the markers already printed, then polls every 100 ms, up to 1200 times (about
            // two minutes), until one more appears.
            int before = Count(start.Output);
            start.Send("world");
            for (int i = 0; i < 1200 && Count(start.Output) == before; i++) Thread.Sleep(100);
            string output = start.Output;
            int end = output.LastIndexOf("end world", StringComparison.Ordinal);
            Assert.True(end >= 0, start.Tail());
            // The block starts at the last camera line before the marker.
            int begin = output.LastIndexOf("\ncamera ", end, StringComparison.Ordinal) + 1;
            var world = new World();
            // Actor lines split into at most 9 words and robot lines into 6, so the last word
            // keeps its spaces.
            foreach (string line in output.Substring(begin, end - begin).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                world.Lines.Add(line.TrimEnd('\r').Split(' ', line.StartsWith("actor") ? 9 : line.StartsWith("robot") ? 6 : int.MaxValue));
            return world;
        }

        /// <summary>
        /// Counts every `end world` in the output, advancing one character past each hit.
        /// </summary>
        static int Count(string output) { int n = 0, i = 0; while ((i = output.IndexOf("end world", i, StringComparison.Ordinal)) >= 0) { n++; i++; } return n; }

        /// <summary>
        /// Words 6 and 7 of an actor line are its screen x and y.
        /// </summary>
        static string Click(string[] actor, int button = 0) => "click " + actor[6] + " " + actor[7] + " " + button;

        /// <summary>The Worker and the Miner in the preparation that the fixture's hold leaves open;
        /// ПРОДОЛЖИТЬ ПУТЬ goes on to the next stop.</summary>
        static Start TwoRobots() => new Start(null, "--jam-patch094-check", "--jam-ui-hold", "--jam-silent").Send("wait 300");

        static World WaitForStop(Start start)
        {
            World world = Read(start);
            // Up to 40 more readings, each after `wait 60`, until the phase reads Stop.
            for (int i = 0; i < 40 && world.Phase != "Stop"; i++) world = Read(start.Send("wait 60"));
            return world;
        }

        [Fact]
        public void StopVisualsStandAtTheirCellsAndFollowTheTicks()
        {
            using var start = new Start();
            start.Send("wait 3");
            start.Click("СЛУЧАЙНЫЙ МАРШРУТ");
            World first = null;
            bool moved = false, enemy = false, felled = false;
            var fallen = new HashSet<string>();
            for (int i = 0; i < 60 && !(moved && enemy && felled); i++)
            {
                start.Send("wait 45");
                var world = Read(start);
                if (world.Phase != "Stop") continue;
                // Alpha4 is pressed once, on the first stop reading only.
                if (first == null) start.Send("key Alpha4");
                first ??= world;
                foreach (var r in world.Of("robot"))
                {
                    // A robot's actor is named by the robot line's sixth word, a space and its
                    // third word.
                    var a = world.Actor(r[5] + " " + r[2]);
                    Assert.True(a != null && a[1] == "True", "No visual of robot " + r[2] + "\n" + start.Tail());
                    // A robot slides to its new cell over a quarter second.
                    Assert.True(MathF.Abs(F(a[2]) - F(r[3])) < 1f && MathF.Abs(F(a[4]) - F(r[4])) < 1f, string.Join(" ", a));
                    // Moved once any robot stands on a different cell than it did in the first
                    // stop reading.
                    moved |= first.Of("robot").Any(o => o[2] == r[2] && (o[3] != r[3] || o[4] != r[4]));
                }
                // Only enemy lines whose fifth word reads True need a visual.
                foreach (var e in world.Of("enemy").Where(e => e[4] == "True"))
                {
                    var a = world.Actor("Enemy " + e[1]);
                    Assert.True(a != null && a[1] == "True" && MathF.Abs(F(a[2]) - F(e[2])) < 1f && MathF.Abs(F(a[4]) - F(e[3])) < 1f, "Enemy " + e[1] + "\n" + start.Tail());
                    enemy = true;
                }
                foreach (var t in world.Of("tree"))
                {
                    // A tree line's visual may be named Tree or Coal.
                    var a = world.Actor("Tree " + t[1]) ?? world.Actor("Coal " + t[1]);
                    Assert.True(a != null && a[1] == "True" && a[2] == t[2] && a[4] == t[3], "Tree " + t[1] + "\n" + start.Tail());
                    // Standing art reaches above 0.5; a tree felled by the last reading has fallen
                    // (in under half a second) and left its stump.
                    if (t[4] == "True" || fallen.Contains(t[1])) Assert.True(F(a[5]) > 0.5f == (t[4] == "True"), string.Join(" ", a) + " alive " + t[4]);
                    // Set before adding, so felled needs a tree seen dead in an earlier reading
                    // and checked again in this one.
                    felled |= fallen.Contains(t[1]);
                    if (t[4] == "False") fallen.Add(t[1]);
                }
                foreach (var r in world.Of("rock"))
                {
                    var a = world.Actor("Rock obstacle (" + r[1] + ", " + r[2] + ")");
                    Assert.True(a != null && a[1] == "True" && a[2] == r[1] && a[4] == r[2], "Rock " + r[1] + "," + r[2]);
                }
                // Every stop reading must list at least one rock.
                Assert.NotEmpty(world.Of("rock"));
            }
            Assert.True(moved && enemy && felled, $"moved {moved} enemy {enemy} felled {felled}\n" + start.Tail());
        }

        [Fact]
        public void ClickOnARobotSelectsIt()
        {
            using var start = TwoRobots();
            start.Click("ПРОДОЛЖИТЬ ПУТЬ");
            WaitForStop(start);
            // Space pauses, so the robots stay put while they are clicked; selection starts at
            // robot 0.
            var world = Read(start.Send("key Space"));
            Assert.Equal(0, world.Selected);
            var robots = world.Of("robot").Select(r => world.Actor(r[5] + " " + r[2])).ToList();
            start.Send(Click(robots[1]));
            Assert.Equal(1, Read(start).Selected);
            // Ground far from both robots, within the world's part of the screen.
            var ground = new[] { (1000f, 300f), (500f, 450f), (1150f, 480f), (450f, 150f) }
                .First(p => robots.All(a => MathF.Abs(F(a[6]) - p.Item1) + MathF.Abs(F(a[7]) - p.Item2) > 150f));
            // The first candidate point more than 150 px (x plus y distance) from both robots;
            // First throws if none qualifies.
            start.Send(string.Format(CultureInfo.InvariantCulture, "click {0} {1} 0", ground.Item1, ground.Item2));
            // Clicking open ground keeps the selection.
            Assert.Equal(1, Read(start).Selected);
        }

        [Fact]
        public void CameraPansTurnsZoomsDragsAndResetsInAStopAndFollowsTheTrainOutside()
        {
            using var start = new Start();
            start.Send("wait 3");
            start.Click("СЛУЧАЙНЫЙ МАРШРУТ").Send("wait 30");
            // While the train pulls in the camera keeps its place by the train, keys or not.
            var arrival = Read(start);
            var later = Read(start.Send("key D 30"));
            Assert.NotEqual("Stop", later.Phase);
            Assert.NotEqual(arrival.Actor("Train")[2], later.Actor("Train")[2]);
            // The camera's x offset from the train stays the same, to one decimal place, even
            // while D is held.
            Assert.Equal(arrival.Camera[0] - F(arrival.Actor("Train")[2]), later.Camera[0] - F(later.Actor("Train")[2]), 1);

            var home = WaitForStop(start);
            Assert.Equal("Stop", home.Phase);
            // A stop opens with the camera 16 from its look point.
            Assert.Equal(16f, home.Distance, 1);
            start.Send("key D 30");
            var panned = Read(start);
            // D moves x by more than 3 and leaves z unchanged.
            Assert.True(panned.Camera[0] > home.Camera[0] + 3f && MathF.Abs(panned.Camera[2] - home.Camera[2]) < 0.01f, string.Join(" ", panned.Camera));
            start.Send("key E 300");
            // Holding E for 300 frames ends at 65°, and Q for 600 frames ends at −65°: the turn
            // stops at those angles.
            Assert.Equal(65f, Read(start).Yaw, 1);
            start.Send("key Q 600");
            Assert.Equal(-65f, Read(start).Yaw, 1);
            var turned = Read(start);
            start.Send("drag 800 400 700 300 1");
            var dragged = Read(start);
            Assert.True(MathF.Abs(dragged.Camera[0] - turned.Camera[0]) + MathF.Abs(dragged.Camera[2] - turned.Camera[2]) > 1f, string.Join(" ", dragged.Camera));
            start.Send("scroll -40");
            // Zoom stops at 9 when scrolled in and at 28 when scrolled out.
            Assert.Equal(9f, Read(start).Distance, 1);
            start.Send("scroll 80");
            Assert.Equal(28f, Read(start).Distance, 1);
            start.Send("key C");
            var reset = Read(start);
            // C restores all six camera numbers to their stop values, to two decimals.
            for (int i = 0; i < 6; i++) Assert.Equal(home.Camera[i], reset.Camera[i], 2);
        }

        [Fact]
        public void ContinuingASavedRunFreesTheMeshesOfTheVisualsItReplaces()
        {
            using var start = new Start();
            start.Send("wait 3");
            start.Click("СЛУЧАЙНЫЙ МАРШРУТ");
            WaitForStop(start);
            start.Send("key Space");
            var meshes = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                // Each round goes back to the main menu and continues the saved run, replacing the
                // stop's visuals.
                start.Click("МЕНЮ").Click("В ГЛАВНОЕ МЕНЮ").Send("wait 3").Click("ПРОДОЛЖИТЬ МАРШРУТ").Send("wait 5");
                meshes.Add(int.Parse(Read(start).Of("meshes").First()[1]));
            }
            // The second and third rounds end on the same mesh count, so repeated replacement does
            // not keep adding meshes; the first round may differ.
            Assert.Equal(meshes[1], meshes[2]);
        }
    }
}
