/*
 * Runs a tick-based grid simulation of a train stop and the journeys between stops, keeping the
 * whole run in State plus a few private counters, the per-brain runtimes and the legacy rider set.
 * Step advances one tick: column collapse, plant growth, train movement once departing, one brain
 * node or evacuation step per robot, enemy spawning and attacks, then the departure and
 * end-of-stop checks. Each robot's brain is an acyclic node graph: BeginCycle plans a path by
 * carrots, edge memory and seeded random ties, BrainStep runs one node per tick, and EndCycle
 * learns from rewarded paths. Between stops, BeginPreparation pays for travel and opens wagon
 * actions, cards and upgrades edit brains, and CompleteTravel calls LoadStop for the next map.
 * CaptureCheckpoint and RestoreCheckpoint round-trip all of this through JsonUtility, validating
 * and migrating saved data before it replaces State.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    public sealed partial class RailSimulation : IRailSimulation
    {
        /// <summary>
        /// Adjacency table indexed by node id. Entry i lists the exact next array that node i of a
        /// Worker brain must have for IsLegacyWorkerGraph to match. Its length of eleven must also
        /// equal the brain's node count. MigrateLegacyWorkerGraph rewires matching brains to the
        /// current authored Worker graph, which uses the same eleven ids.
        /// </summary>
        static readonly int[][] LegacyWorkerLinks =
        {
            new[] { 1, 2, 3 }, new[] { 4, 5 }, new[] { 4, 10, 6 }, new[] { 10, 9 },
            new[] { 5, 6 }, new[] { 7 }, new[] { 7, 8 }, Array.Empty<int>(),
            Array.Empty<int>(), new[] { 8 }, new[] { 6, 9 }
        };

        /// <summary>
        /// Xorshift state that NextRandom reads and advances to break ties between equally good
        /// brain edges. Restart replaces a zero seed with 119 because the shifts would map zero to
        /// zero forever, and ValidCheckpoint rejects a saved zero for the same reason. It is saved
        /// and restored, so a resumed run draws the same ties.
        /// </summary>
        int randomState;
        /// <summary>
        /// Last enemy id handed out. Ids are pre-incremented, so the first enemy at a stop gets 1.
        /// LoadStop resets this to zero, so enemy ids are unique only within one stop.
        /// </summary>
        int enemySerial;
        /// <summary>
        /// Last card id handed out by NewCard, pre-incremented so ids start at 1, which
        /// ValidCheckpoint requires. LoadStop never resets it, so card ids stay unique for the
        /// whole run, and a restored checkpoint continues the sequence.
        /// </summary>
        int cardSerial;
        /// <summary>
        /// Config values captured once in the constructor. LoadStop overwrites
        /// Config.enemySpawnTicks and Config.maxEnemies with a map's own values, so these copies
        /// are what a map without overrides falls back to. They are saved in checkpoints for the
        /// same reason.
        /// </summary>
        int baseEnemySpawnTicks;
        int baseMaxEnemies;
        /// <summary>
        /// Ids of robots whose role has more members than its berth limit (four platform riders,
        /// one Hauler, RoofCapacity Crawlers). BoardingAlliesBlock lets two such robots share a
        /// boarding cell when the one already there is a passenger. RememberLegacyCapacity rebuilds
        /// the set in LoadStop and RestoreCheckpoint, and Restart clears it.
        /// </summary>
        readonly HashSet<int> legacySharedRiders = new HashSet<int>();
        /// <summary>
        /// Per-brain execution state that is kept outside BrainState, keyed by the BrainState
        /// instance. Runtime creates entries lazily, ArchiveRobot drops a lost robot's entries, and
        /// RestoreCheckpoint replaces the whole map with the saved runtimes.
        /// </summary>
        readonly Dictionary<BrainState, BrainRuntime> runtimes = new Dictionary<BrainState, BrainRuntime>();
        /// <summary>
        /// Stop maps in visiting order; entry i is the map for stopIndex i. Outside roguelike mode
        /// Restart fills it from Config.maps, skipping nulls; in roguelike mode EnsureRogueMap
        /// fills it with generated maps. LoadStop uses the fallback map when the index runs past
        /// the end.
        /// </summary>
        readonly List<MapDefinition> itinerary = new List<MapDefinition>();
        /// <summary>
        /// Maps created by RogueMapGenerator for this run. They also sit in itinerary, and
        /// ReleaseGeneratedMaps removes and destroys exactly these, never the config's authored
        /// maps.
        /// </summary>
        readonly List<MapDefinition> generatedMaps = new List<MapDefinition>();
        /// <summary>
        /// Seed for roguelike map generation, with 119 replacing zero as in Restart.
        /// CarryRoguelikeState copies it into State.runSeed, and RestoreRoguelikeItinerary reads it
        /// back from there.
        /// </summary>
        int rogueRunSeed;

        /// <summary>
        /// Raised through Sound for each audible simulation moment. The event carries the cue, the
        /// robot's id and kind, a cell and the tick.
        /// </summary>
        public event Action<SimulationSoundEvent> SoundEmitted;

        /// <summary>
        /// Builds and raises one sound event. Without a robot, the event uses id -1,
        /// RobotKind.Worker and, unless a cell is given, the furnace cell. Listener exceptions are
        /// logged through Debug.LogException and swallowed, so a failing listener cannot abort the
        /// tick that raised the sound.
        /// </summary>
        void Sound(GameSoundCue cue, RobotState robot, Vector2Int? position = null)
        {
            // Reads the delegate once, so the null check and the call see the same subscriber
            // list.
            var sound = SoundEmitted;
            if (sound == null) return;
            var evt = new SimulationSoundEvent(cue, robot == null ? -1 : robot.id,
                robot == null ? RobotKind.Worker : robot.kind,
                position ?? (robot == null ? State.furnace : robot.position), State.tick);
            try { sound(evt); }
            catch (Exception exception) { Debug.LogException(exception); }
        }

        /// <summary>
        /// Moves a robot one cell and plays a step sound. A "move" to the robot's own cell, which
        /// path searches return when the robot should wait, is silent.
        /// </summary>
        void WalkTo(RobotState robot, Vector2Int next)
        {
            if (next == robot.position) return;
            robot.position = next;
            Sound(GameSoundCue.Step, robot);
        }

        /// <summary>
        /// Plans the next step for a robot trying to catch the departing train. It runs a
        /// breadth-first search over (x, y, ticks ahead) states. For each future tick it predicts
        /// the train offset, the collapsed columns and where riding allies will be, so the robot
        /// can walk or wait toward a cell that will become its boarding cell. firsts records, for
        /// every state, the first step taken from the start, and that step is what gets returned.
        /// Returns false, with next at the robot's cell, when the train is not departing or no
        /// meeting is reachable within the horizon.
        /// </summary>
        bool FindBoardingIntercept(RobotState robot, out Vector2Int next)
        {
            next = robot.position;
            if (!State.departing) return false;
            // Search horizon in ticks. For example, width 30, PassengerStart at offset 0 equal to
            // 10 and trainOffset 5 give 30 - 10 - 5 + 1 = 16. Math.Max keeps at least 1, and in
            // that case only the immediate neighbours are tested.
            int maximumTicks = Math.Max(1, Config.width - TrainLayout.PassengerStart(Config, 0) - State.trainOffset + 1);
            var frontier = new Queue<Vector3Int>();
            var firsts = new Dictionary<Vector3Int, Vector2Int>();
            var start = new Vector3Int(robot.position.x, robot.position.y, 0);
            frontier.Enqueue(start);
            firsts.Add(start, robot.position);
            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();
                int time = current.z;
                // While departing, the train advances one column per tick, so `time` ticks ahead
                // it sits at trainOffset + time.
                int offset = State.trainOffset + time;
                Vector2Int cell = new Vector2Int(current.x, current.y);
                // Predicted collapsed column count at that future tick. It follows
                // AdvanceCollapse's tick - stopTicks rule but never drops below today's value.
                // With tick 100, stopTicks 98 and time 3 it is 5, so columns 0 to 4 count as gone.
                int collapse = Math.Max(State.collapsedColumns, Mathf.Clamp(State.tick + time - Config.stopTicks, 0, Config.width));
                bool currentInTrain = TrainLayout.IsPlatform(Config, cell, offset - 1) || BoardingCellAt(robot, cell, offset - 1);
                // Drops a future state in a collapsed column unless that cell was a platform or
                // the robot's boarding cell one tick earlier.
                if (time > 0 && cell.x < collapse && !currentInTrain) continue;
                // If, after at least one tick, the train has brought a free boarding cell to the
                // robot's predicted spot, the recorded first step leads there.
                if (time > 0 && BoardingCellAt(robot, cell, offset) && !BoardingBlockedAt(robot, cell, offset, time, collapse) && !BoardingAlliesBlock(robot, cell, offset, time))
                {
                    next = firsts[current]; return true;
                }
                foreach (var neighbour in BoardingNeighbours(robot, cell, offset))
                {
                    if (BoardingBlockedAt(robot, neighbour, offset, time, collapse)) continue;
                    // From the start, the first step is the neighbour itself, or the robot's own
                    // cell when it waits. Deeper states inherit the first step of the state they
                    // grew from.
                    var first = time == 0 ? neighbour : firsts[current];
                    // Reaching a free boarding cell by this move ends the search. Breadth-first
                    // order makes this a plan with the fewest ticks.
                    if (BoardingCellAt(robot, neighbour, offset) && !BoardingAlliesBlock(robot, neighbour, offset, time)) { next = first; return true; }
                    // States past the horizon are never queued, which ends the search.
                    if (time + 1 >= maximumTicks) continue;
                    var candidate = new Vector3Int(neighbour.x, neighbour.y, time + 1);
                    // The key includes the tick, so the same cell can be revisited at a later
                    // time; this is how waiting in place is represented.
                    if (!firsts.ContainsKey(candidate)) { firsts.Add(candidate, first); frontier.Enqueue(candidate); }
                }
            }
            return false;
        }

        /// <summary>
        /// Candidate moves for the intercept search: the four orthogonal cells plus staying put, so
        /// the search can wait for the train.
        /// </summary>
        IEnumerable<Vector2Int> BoardingNeighbours(RobotState robot, Vector2Int position, int offset)
        {
            foreach (var direction in Directions) yield return position + direction;
            yield return position;
            if (robot.kind != RobotKind.Hauler) yield break;
            var hitch = TrainLayout.RearHitch(Config, offset);
            if (Inside(hitch)) yield break;
            // Only when a Hauler's hitch lies outside the grid, the Hauler may move diagonally
            // between the hitch and the in-grid cells one column to its right and one row above or
            // below. WalkNeighbours gives the same link for ordinary walking.
            foreach (int row in new[] { -1, 1 })
            {
                var diagonal = hitch + new Vector2Int(1, row);
                if (position == diagonal && Inside(diagonal)) yield return hitch;
                else if (position == hitch && Inside(diagonal)) yield return diagonal;
            }
        }

        /// <summary>
        /// Which cell counts as boarding for this robot at a given train offset: the rear hitch for
        /// Haulers (even off the grid), any roof cell for Crawlers, and an in-grid platform cell
        /// for every other kind.
        /// </summary>
        bool BoardingCellAt(RobotState robot, Vector2Int cell, int offset)
        {
            if (robot.kind == RobotKind.Hauler) return cell == TrainLayout.RearHitch(Config, offset);
            if (robot.kind == RobotKind.Crawler) return IsRoof(cell, offset);
            return Inside(cell) && TrainLayout.IsPlatform(Config, cell, offset);
        }

        /// <summary>
        /// Tells whether a robot is barred from a cell at a predicted offset, tick and collapse.
        /// Off-grid cells are open only when they are the robot's boarding cell, and collapsed
        /// cells only when they are a boarding or platform cell. Train cells that are not platform
        /// block every kind except Crawlers.
        /// </summary>
        bool BoardingBlockedAt(RobotState robot, Vector2Int cell, int offset, int time, int collapse)
        {
            bool target = BoardingCellAt(robot, cell, offset);
            bool train = TrainLayout.IsTrain(Config, cell, offset);
            bool platform = TrainLayout.IsPlatform(Config, cell, offset);
            if ((!Inside(cell) && !target) || (cell.x < collapse && !target && !platform)) return true;
            bool crawler = robot.kind == RobotKind.Crawler;
            bool roller = robot.kind == RobotKind.Roller;
            if (train && !platform && !crawler) return true;
            // Nests, rocks and living trees block non-Rollers, except a Crawler standing on the
            // train. Inside this branch a Roller is never blocked, which matches CrushAndRoll
            // smashing such contents.
            if (!(crawler && train) && !(roller && target))
            {
                if (!roller && State.nests.Exists(n => n.position == cell)) return true;
                if (!roller && (State.rocks.Contains(cell) || State.trees.Exists(t => t.alive && t.position == cell && cell.x >= collapse))) return true;
            }
            // Living enemies beyond the collapse block every robot except a Roller entering a cell
            // that is not its boarding cell.
            if (!roller || target)
                if (State.enemies.Exists(e => e.alive && e.position == cell && cell.x >= collapse)) return true;
            // Crawlers are never blocked by allies here; allies on a Crawler's target roof are
            // checked separately when the search accepts a boarding cell.
            return !crawler && BoardingAlliesBlock(robot, cell, offset, time);
        }

        /// <summary>
        /// Predicts where an ally will stand ticksAhead from now. Robots riding the train (boarded,
        /// a Crawler on a train cell, or an evacuee already on its boarding cell) move right one
        /// column per tick; all others are assumed to stay put. A boarded robot at (12, 5) with
        /// ticksAhead 3 is predicted at (15, 5).
        /// </summary>
        Vector2Int BoardingOccupantPosition(RobotState robot, int ticksAhead)
        {
            bool aboard = robot.boarded || (robot.kind == RobotKind.Crawler && TrainLayout.IsTrain(Config, robot.position, State.trainOffset)) ||
                (robot.evacuating && BoardingCellAt(robot, robot.position, State.trainOffset));
            return robot.position + (aboard ? Vector2Int.right * ticksAhead : Vector2Int.zero);
        }

        /// <summary>
        /// An ally already travelling as a passenger: boarded, or evacuating while standing on its
        /// boarding cell.
        /// </summary>
        bool BoardablePassenger(RobotState robot) { return robot.boarded || (robot.evacuating && BoardingCellAt(robot, robot.position, State.trainOffset)); }

        /// <summary>
        /// Tells whether another living robot is predicted to hold a cell ticksAhead from now. A
        /// null robot counts as blocked. Crawlers compete only for their own boarding roofs.
        /// </summary>
        internal bool BoardingAlliesBlock(RobotState robot, Vector2Int cell, int offset, int ticksAhead = 0)
        {
            if (robot == null) return true;
            bool target = BoardingCellAt(robot, cell, offset);
            if (robot.kind == RobotKind.Crawler && !target) return false;
            foreach (var other in State.robots)
            {
                if (other.id == robot.id || other.lost) continue;
                // Non-Crawlers ignore Crawlers, except a Roller testing a cell that is not its
                // boarding cell.
                if (other.kind == RobotKind.Crawler && robot.kind != RobotKind.Crawler && (robot.kind != RobotKind.Roller || target)) continue;
                if (BoardingOccupantPosition(other, ticksAhead) != cell) continue;
                // Two legacy shared riders may stack on a boarding cell when the one already there
                // is a passenger, so over-limit crews can still all board.
                if (target && legacySharedRiders.Contains(robot.id) && legacySharedRiders.Contains(other.id) && BoardablePassenger(other)) continue;
                return true;
            }
            return false;
        }

        public RailSimulation(GameConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            // The base spawn values are read before Restart, because LoadStop inside Restart
            // overwrites those Config fields with the first map's values.
            baseEnemySpawnTicks = config.enemySpawnTicks; baseMaxEnemies = config.maxEnemies;
            Restart(config.randomSeed);
        }

        /// <summary>
        /// The config is shared and mutated. LoadStop, AttachPassengerCar, RestoreCheckpoint and
        /// the roguelike helpers write stop dimensions, spawn values, passenger cars, maps, mode
        /// and seed into it.
        /// </summary>
        public GameConfig Config { get; }
        /// <summary>
        /// LoadStop and RestoreCheckpoint replace the whole snapshot, so a reference kept across
        /// those calls points at an old stop.
        /// </summary>
        public SimSnapshot State { get; private set; }
        /// <summary>
        /// Both read the selected robot, which has id -1 when the crew is empty.
        /// </summary>
        public int CargoCapacity => Capacity(State.robot);
        public float CargoHeat => HeatOf(State.robot);

        /// <summary>
        /// Builds the authored brain graph for a robot kind. Each node gets its id, an authoring
        /// id, label, notes, command, a normalised layout position and its outgoing edges. Node 0
        /// is the Start node, and nodes without edges are final actions. An unknown kind throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static BrainState CreateAuthoredBrain(RobotKind kind, string name)
        {
            var brain = new BrainState { name = name };
            switch (kind)
            {
                case RobotKind.Crawler:
                    brain.nodes.Add(AuthoredNode(0, "105b9be5aa0e44e5816ab85b738da464", "СТАРТ", "Пассивка у этого автоматона - он может свободно двигаться по клеткам поезда и других автоматонов. Может ехать на поезде находясь на любой клетке поезда. То есть он выполняет роль такой турели, которая не приносит ресурсов, но делает защите поезда горазло легче.", CommandKind.Start, 0f, 0.48005486f, 3, 8, 2));
                    brain.nodes.Add(AuthoredNode(1, "b2deddde43e84f4c96666c77599c1ac3", "Стрельба в ближайшего", "", CommandKind.CrawlerShot, 1f, 0.48224792f));
                    brain.nodes.Add(AuthoredNode(2, "cfecb076f7ef46d7a3ab742d569654bb", "К голове поезда", "Движение к началу поезда на 1 клетку", CommandKind.TrainHeadStep, 0.25436655f, 0, 4, 5));
                    brain.nodes.Add(AuthoredNode(3, "7ba8a3723d0845b2b7027eaf369131a5", "Пустой слот", "Пустая нода под действие", CommandKind.Empty, 0.25334594f, 0.490991f, 4));
                    brain.nodes.Add(AuthoredNode(4, "7c48259dddf4429899de62023320436c", "Стрельба в ближайшего", "", CommandKind.CrawlerShot, 0.49216726f, 0.49999994f, 6, 7, 5));
                    brain.nodes.Add(AuthoredNode(5, "5ace21ad90d446538d7def55ebdc9d25", "К голове поезда", "Движение к началу поезда на 1 клетку", CommandKind.TrainHeadStep, 0.7391534f, 0.009009f, 1));
                    brain.nodes.Add(AuthoredNode(6, "d22b576908a64245bc77eae7cf5bdaf3", "Пустой слот", "Пустая нода под действие", CommandKind.Empty, 0.7391534f, 0.4774775f, 1));
                    brain.nodes.Add(AuthoredNode(7, "d101bce44a1f46c0b09b8b1ee606d803", "К хвосту поезда", "Движение к концу поезда на 1 клетку", CommandKind.TrainTailStep, 0.7432358f, 0.99549544f, 1));
                    brain.nodes.Add(AuthoredNode(8, "eae9ea6aac584c47865b97d73c537f71", "К хвосту поезда", "Движение к концу поезда на 1 клетку", CommandKind.TrainTailStep, 0.25232533f, 1f, 4, 7));
                    break;
                // The Worker graph uses each node's own id as its authoring id, which
                // IsLegacyWorkerGraph also requires when it recognises saved Worker brains.
                case RobotKind.Worker:
                    brain.nodes.Add(AuthoredNode(0, "0", "СТАРТ", "Начало цикла", CommandKind.Start, 0f, 0.5f, 1, 2, 3));
                    brain.nodes.Add(AuthoredNode(1, "1", "Шаг к цели", "Один шаг к цели конечного действия", CommandKind.Move, 0.24111089f, 0.015020884f, 4));
                    brain.nodes.Add(AuthoredNode(2, "2", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.24822134f, 0.49519232f, 4, 10, 6));
                    brain.nodes.Add(AuthoredNode(3, "3", "Шаг к цели", "Один шаг к цели конечного действия", CommandKind.Move, 0.23241107f, 1f, 10));
                    brain.nodes.Add(AuthoredNode(4, "4", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.49011856f, 0.019230768f, 5, 6));
                    brain.nodes.Add(AuthoredNode(5, "5", "Шаг к цели", "Один шаг к цели конечного действия", CommandKind.Move, 0.7249012f, 0, 7));
                    brain.nodes.Add(AuthoredNode(6, "6", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.7320158f, 0.4591346f, 7, 8));
                    brain.nodes.Add(AuthoredNode(7, "7", "Дерево / печь", "Рубить дерево; если рюкзак полон — сдавать груз в печь", CommandKind.Work, 0.9897233f, 0.028846154f));
                    brain.nodes.Add(AuthoredNode(8, "8", "Ближний бой", "Атаковать выбранного врага в ближнем бою", CommandKind.Melee, 1f, 0.9855769f));
                    brain.nodes.Add(AuthoredNode(9, "9", "Шаг к цели", "Один шаг к цели конечного действия", CommandKind.Move, 0.7351779f, 0.9807692f, 8));
                    brain.nodes.Add(AuthoredNode(10, "10", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.48695654f, 0.9783653f, 6, 9));
                    break;
                case RobotKind.Cultivator:
                    brain.nodes.Add(AuthoredNode(0, "36fd7df538d645b9877a96b6e2183d19", "СТАРТ", "Выполняет роль фармильщика ресурсов для команды. Добрый такой, в своей сути как подсолнух из плентс виз зомбис. Пассиавка может быть такой, что высаженные им растения дают в два раза больше ресурсов при сборе. Не собирает морковку сам, даже если ходит по ней.", CommandKind.Start, 0f, 0.5387488f, 4, 5, 8));
                    brain.nodes.Add(AuthoredNode(1, "8e472bba99ec476c9516d5f9072e5bcb", "Посадить морковь", "сажает морковку на ближайшей свободной клетке (морковка вырастет через 20 тактов, если ходить по ней, то она уничтожается и собирается)", CommandKind.PlantCarrot, 0.9999197f, 0));
                    brain.nodes.Add(AuthoredNode(2, "e1fe0cea82a34ceeb5cbf76c5be3f1eb", "Посадить дерево", "Забирает из печки 1 ресурс жара и садит дерево в ближайшей клетке, которое вырастет через 30 тактов.", CommandKind.PlantTree, 1f, 0.5034164f));
                    brain.nodes.Add(AuthoredNode(3, "726ff4481db34ad5a3ed1493af3aeb33", "Созерцание", "Отдыхает рядом с ближайшей морковкой. +1 xp, еще +1 за каждую морковку по соседству.", CommandKind.Contemplate, 0.99968266f, 0.9765486f));
                    brain.nodes.Add(AuthoredNode(4, "e0566042db934ff9b8dc8e34a089dc7a", "Пустой слот", "Пустая", CommandKind.Empty, 0.24538669f, 0.06556867f, 6));
                    brain.nodes.Add(AuthoredNode(5, "6ee12be5ca52434091ca358e387eef50", "Пустой слот", "Пустая", CommandKind.Empty, 0.24709669f, 0.5387488f, 6, 7));
                    brain.nodes.Add(AuthoredNode(6, "37fb37e8a17f42a3ac3ba4e6d24e6e86", "Движение на 1 клетку", "", CommandKind.Move, 0.42921293f, 0.06556867f, 9, 7));
                    brain.nodes.Add(AuthoredNode(7, "d2efbd57bef743ae9958c747298b5afb", "Движение на 1 клетку", "", CommandKind.Move, 0.6229276f, 0.52773774f, 11, 12, 10));
                    brain.nodes.Add(AuthoredNode(8, "5181d519e1044f4d8ed6e273cf7ed1a0", "Пустой слот", "Пустая", CommandKind.Empty, 0.24709669f, 1f, 12));
                    brain.nodes.Add(AuthoredNode(9, "f0a64f78544e4ad68ec4558973018694", "Движение на 1 клетку", "", CommandKind.Move, 0.6181692f, 0.06159236f, 10, 11));
                    brain.nodes.Add(AuthoredNode(10, "74ff789c33a242fb93b499b55b445336", "Пустой слот", "", CommandKind.Empty, 0.7988855f, 0.06606493f, 1, 2));
                    brain.nodes.Add(AuthoredNode(11, "dd368c957096440eb5727e35899f8145", "Пустой слот", "", CommandKind.Empty, 0.80093235f, 0.5198017f, 2, 1, 3));
                    brain.nodes.Add(AuthoredNode(12, "796e04357bd24de8b6dd4f70a86a2011", "Пустой слот", "", CommandKind.Empty, 0.8036614f, 0.99257624f, 3, 2));
                    break;
                case RobotKind.Hauler:
                    brain.nodes.Add(AuthoredNode(0, "0", "СТАРТ", "Начало цикла", CommandKind.Start, 0f, 0f, 1, 2));
                    brain.nodes.Add(AuthoredNode(1, "1", "Тяжёлый шаг", "Один шаг к цели конечного действия", CommandKind.Move, 0.23153555f, 0.00224431f, 3, 4));
                    brain.nodes.Add(AuthoredNode(2, "2", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.23153555f, 1f, 3, 4));
                    brain.nodes.Add(AuthoredNode(3, "3", "Тяжёлый шаг", "Один шаг к цели конечного действия", CommandKind.Move, 0.42055225f, 0.00224431f, 5, 6));
                    brain.nodes.Add(AuthoredNode(4, "4", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.42055225f, 1f, 5, 6));
                    brain.nodes.Add(AuthoredNode(5, "5", "Тяжёлый шаг", "Один шаг к цели конечного действия", CommandKind.Move, 0.60956895f, 0.00224431f, 9));
                    brain.nodes.Add(AuthoredNode(6, "6", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.60956895f, 1f, 8, 9));
                    brain.nodes.Add(AuthoredNode(7, "7", "Толкнуть поезд", "С задней сцепки толкнуть поезд на одну клетку", CommandKind.PushTrain, 1f, 0.00888438f));
                    brain.nodes.Add(AuthoredNode(8, "8", "Таран", "Таран по прямой до четырёх клеток; собрать сбитые ресурсы", CommandKind.Charge, 0.99863976f, 0.97792846f));
                    brain.nodes.Add(AuthoredNode(9, "0e937f2829cf48cfbbc3a70a33ce9c8c", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.81017053f, 0.00723309f, 7, 8));
                    break;
                case RobotKind.Roller:
                    brain.nodes.Add(AuthoredNode(0, "992cf849b4a24d7aa1b25aef0c81adf7", "СТАРТ", "Шарообразный автоматон. Не делает шаги, а перекатывается, уничтожая содежимое клетки, если там ресурс - собирает его. Имеет целых 4 пресета.", CommandKind.Start, 0f, 0.4015585f, 1, 2, 3, 4));
                    brain.nodes.Add(AuthoredNode(1, "1e7c53db7f464cc98ab4a7ae0108b4df", "Прицел: север", "Прицеливается на север", CommandKind.AimNorth, 0.26587254f, 0f, 5, 6));
                    brain.nodes.Add(AuthoredNode(2, "be1501276e5c4871825f543b87e0c6b5", "Прицел: восток", "прицеливается на восток", CommandKind.AimEast, 0.26646182f, 0.32211536f, 5, 6));
                    brain.nodes.Add(AuthoredNode(3, "10fe0941b4e94bc9b998f7d1d710ce7b", "Прицел: юг", "прицеливается на юг", CommandKind.AimSouth, 0.26646182f, 0.66586536f, 5, 6));
                    brain.nodes.Add(AuthoredNode(4, "798cca6ad48646ccb33ce5403a772f7b", "Прицел: запад", "прицеливается на запад", CommandKind.AimWest, 0.26528323f, 1f, 5, 6));
                    brain.nodes.Add(AuthoredNode(5, "cfc8b7d64890461699cf1020006ea782", "Перекат", "перекатывается на 1 клетку", CommandKind.Roll, 0.46103826f, 0.21599847f, 7, 9));
                    brain.nodes.Add(AuthoredNode(6, "07c0db49c5ab48d9a3f9b5371e807fe2", "Пустой слот", "", CommandKind.Empty, 0.46686974f, 0.6815542f, 7, 9));
                    brain.nodes.Add(AuthoredNode(7, "6f05e6beb8dc4116b0ddf05745b5f227", "Перекат", "перекатывается на 1 клетку", CommandKind.Roll, 0.6341151f, 0.21517766f, 8, 10));
                    brain.nodes.Add(AuthoredNode(8, "c407b06129d04a99aa6200ad0a52652c", "Перекат", "перекатывается на 1 клетку", CommandKind.Roll, 0.81385654f, 0.22115345f, 12, 11));
                    brain.nodes.Add(AuthoredNode(9, "38b993d22f5b4d6bb0c3e8cbe5a3178a", "Пустой слот", "", CommandKind.Empty, 0.64411193f, 0.6671404f, 10, 8));
                    brain.nodes.Add(AuthoredNode(10, "78a08951c44144d28e5409f249904fca", "Пустой слот", "", CommandKind.Empty, 0.8171889f, 0.64932853f, 12, 11));
                    brain.nodes.Add(AuthoredNode(11, "f1b4a9ea63ac4a8f879ab7819a2bf429", "Продолжить", "Продолжает движение в сторону выбранной стороны света. ", CommandKind.RollContinue, 0.9960359f, 0.18034425f));
                    brain.nodes.Add(AuthoredNode(12, "6156587748924eb69f66b9ca3a752cf8", "Вернуться к печи", "Игнорирует следующие прицеливание и прицеливается к поезду, чтобы сдать ресурсы", CommandKind.RollReturn, 1f, 0.64507914f));
                    break;
                case RobotKind.Miner:
                    brain.nodes.Add(AuthoredNode(0, "0", "СТАРТ", "Начало цикла", CommandKind.Start, 0f, 0f, 1, 2, 8));
                    brain.nodes.Add(AuthoredNode(1, "1", "Шаг к цели", "Один шаг к цели конечного действия", CommandKind.Move, 0.33333334f, 0, 3, 4));
                    brain.nodes.Add(AuthoredNode(2, "2", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.33333334f, 0.49627793f, 3, 4));
                    brain.nodes.Add(AuthoredNode(3, "3", "Шаг к цели", "Один шаг к цели конечного действия", CommandKind.Move, 0.6666667f, 0, 5, 6, 7));
                    brain.nodes.Add(AuthoredNode(4, "4", "Пустой слот", "Пустое гнездо для действия", CommandKind.Empty, 0.6666667f, 0.49627793f, 5, 6, 7));
                    brain.nodes.Add(AuthoredNode(5, "5", "Уголь / печь", "Добывать уголь; если рюкзак полон — сдавать груз в печь", CommandKind.Work, 1f, 0));
                    brain.nodes.Add(AuthoredNode(6, "6", "Завалить логово", "Навсегда завалить логово", CommandKind.SealNest, 1f, 0.49627793f));
                    brain.nodes.Add(AuthoredNode(7, "7", "Разбить скалу", "Разбить скалу; +1 XP за разрушение", CommandKind.BreakRock, 1f, 0.99255586f));
                    brain.nodes.Add(AuthoredNode(8, "603e163777ac42bbb661f426603412f2", "Шаг к цели", "Один шаг к цели конечного действия", CommandKind.Move, 0.32903227f, 1f, 7, 4));
                    break;
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
            // Sorting by id makes nodes[i].id equal i, which ValidCheckpoint demands and every
            // nodes[id] lookup relies on.
            brain.nodes.Sort((a, b) => a.id.CompareTo(b.id)); return brain;
        }
        /// <summary>
        /// Creates one authored node. Empty nodes are editable slots for command cards; nodes with
        /// no outgoing edges and a real command are fixed final actions. Column and row are the
        /// layout position scaled by 5 and 3 and rounded: x 0.7391534 and y 0.4774775 give column 4
        /// (from 3.70) and row 1 (from 1.43).
        /// </summary>
        static BrainNode AuthoredNode(int id, string sourceId, string label, string notes, CommandKind command, float x, float y, params int[] next)
        {
            return new BrainNode { id = id, sourceId = sourceId, label = label, designNotes = notes, command = command, desiredCommand = command, next = next,
                authoredLayout = true, layoutPosition = new Vector2(x, y), column = Mathf.RoundToInt(x * 5f), row = Mathf.RoundToInt(y * 3f),
                fixedCommand = next.Length == 0 && command != CommandKind.Empty, editableCommand = command == CommandKind.Empty };
        }

        /// <summary>
        /// Departure price: the base travel heat, plus robotTravelHeatCost for each non-Worker,
        /// plus extraPassengerTravelHeatCost for each passenger car beyond the first, with each
        /// config value floored at zero. With 5, 2 and 3 respectively, a Worker, Miner and Hauler
        /// crew on two cars costs 5 + 4 + 3 = 12.
        /// </summary>
        public float TravelCost => Math.Max(0f, Config.travelHeatCost) + CrewTravelCost + PassengerTravelCost;
        public float DepartureCost => TravelCost;

        public float RobotTravelCost(RobotKind kind)
        {
            // Workers travel free; negative config values count as zero.
            return kind == RobotKind.Worker ? 0f : Math.Max(0f, Config.robotTravelHeatCost);
        }

        /// <summary>
        /// Sums RobotTravelCost over the crew, skipping any robot flagged lost.
        /// </summary>
        float CrewTravelCost
        {
            get
            {
                float total = 0f;
                foreach (var robot in State.robots)
                    if (!robot.lost) total += RobotTravelCost(robot.kind);
                return total;
            }
        }

        float PassengerTravelCost
        {
            get
            {
                return Math.Max(0, State.passengerCars - 1) * Math.Max(0f, Config.extraPassengerTravelHeatCost);
            }
        }

        public int WagonActionsRemaining
        {
            // One action per passenger car (counting at least one car) minus the actions used,
            // never negative. Two cars with one action used leave 1.
            get { return Math.Max(0, Math.Max(1, State.passengerCars) - State.wagonActionsUsed); }
        }

        /// <summary>
        /// Charges TravelCost once per journey. travelPaid makes repeat calls free, so
        /// BeginPreparation and CompleteTravel can both call it. On a shortfall nothing is spent
        /// and fuelEmergency is set, which opens BurnRobot and AbortFuelEmergency.
        /// </summary>
        bool PayTravel()
        {
            if (State.travelPaid) return true;
            float cost = TravelCost;
            // The 0.001 margin lets fuel that equals the cost up to float rounding still pay.
            if (State.TotalFuel + 0.001f < cost)
            {
                State.fuelEmergency = true;
                Event("Не хватает жара для перегона. Можно сжечь автоматона и спасти состав.");
                return false;
            }
            SpendFuel(cost);
            State.lastTravelCost = cost;
            State.travelPaid = true;
            State.fuelEmergency = false;
            return true;
        }

        /// <summary>
        /// Removes fuel from the combined total and splits the remainder again: the furnace takes
        /// up to FuelCapacity and the rest is kept as bonus fuel. With a total of 25, capacity 20
        /// and a cost of 3, heat becomes 20 and bonusFuel 2. Negative amounts spend nothing, and
        /// the total never drops below zero.
        /// </summary>
        void SpendFuel(float amount)
        {
            float total = Math.Max(0f, State.TotalFuel - Math.Max(0f, amount));
            State.heat = Math.Min(FuelCapacity, total);
            State.bonusFuel = Math.Max(0f, total - FuelCapacity);
        }

        /// <summary>
        /// Enters the between-stops phase after the train has left. Returns false during a stop or
        /// when travel cannot be paid. Returns true without charging again if already preparing.
        /// Otherwise the result is EvaluateRecoveryState's, so false can also mean the run has just
        /// been lost.
        /// </summary>
        public bool BeginPreparation()
        {
            if (State.status != RunStatus.Playing || !State.journeyReady) return false;
            if (State.preparing) return true;
            if (!PayTravel()) return false;
            State.preparing = true;
            // Each journey starts with all wagon actions unused.
            State.wagonActionsUsed = 0;
            State.wagonActionUsed = false;
            // Order matters: Crawlers are settled on roofs and offers are rolled before
            // PrepareRogueJourney. That method rolls offers only if none exist, then decides the
            // journey event.
            PreferCrawlerRoofs();
            RefreshConstructionOffers();
            PrepareRogueJourney();
            // The tutorial grants one ExpandedPack upgrade card on its first journey, once.
            if (Config.tutorialMode && State.stopIndex == 0 && !State.tutorialPackGranted)
            {
                State.cards.Add(NewCard(CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack));
                State.tutorialPackGranted = true;
            }
            ReleaseUnusedCards(); SyncCardCount();
            Event("Перегон оплачен. Действий пассажирских вагонов: " + WagonActionsRemaining + ".");
            return EvaluateRecoveryState();
        }

        /// <summary>
        /// Shared gate for wagon actions: allowed only while preparing, after any journey event is
        /// decided, and while actions remain. reason carries the player-facing text.
        /// </summary>
        bool WagonAvailable(out string reason)
        {
            reason = "";
            if (State.status != RunStatus.Playing || !State.preparing || !State.journeyReady) { reason = "Доступно между остановками"; return false; }
            if (State.journeyEventPending) { reason = "Сначала решите событие в пути"; return false; }
            if (WagonActionsRemaining <= 0) { reason = "Вагоны уже выполнили свои действия"; return false; }
            return true;
        }

        /// <summary>
        /// True while the tutorial's first stop still owes its free Miner.
        /// </summary>
        bool FreeMinerKit => Config.tutorialMode && State.stopIndex == 0 && !State.firstMinerBuilt;

        /// <summary>
        /// Checks every rule for building a robot and reports the first failure in reason. The free
        /// tutorial Miner skips WagonAvailable, so neither a pending journey event nor spent
        /// actions block it, and it costs no fuel.
        /// </summary>
        public bool CanBuildRobot(RobotKind kind, out string reason)
        {
            bool kit = FreeMinerKit && kind == RobotKind.Miner;
            if (kit)
            {
                reason = "";
                if (State.status != RunStatus.Playing || !State.preparing || !State.journeyReady) { reason = "Доступно между остановками"; return false; }
            }
            else if (!WagonAvailable(out reason)) return false;
            // Kinds outside the 0 to Roller range are rejected before any other check.
            if ((int)kind < 0 || (int)kind > (int)RobotKind.Roller) { reason = "Неизвестный автоматон"; return false; }
            if (!HasCrewSpace(kind, -1, out reason)) return false;
            if (!IsConstructionOffered(kind)) { reason = "Этой модели нет среди доступных чертежей на перегоне"; return false; }
            // Whether this build would give the crew its first gatherer suited to the relevant
            // stop's resources.
            bool compatibleAfterBuild = !HasCompatibleFuelRobot() && CompatibleFuelRole(kind);
            // While the kit is pending, only the Miner, or a kind that would restore a missing
            // gatherer, may be built.
            if (FreeMinerKit && kind != RobotKind.Miner && !compatibleAfterBuild)
            { reason = "В первом комплекте — шахтёр"; return false; }
            // With no suitable gatherer aboard, a paid build must be one; otherwise nobody could
            // work the next stop.
            if (!kit && !HasCompatibleFuelRobot() && !CompatibleFuelRole(kind)) { reason = "Сначала восстановите добытчика для следующей остановки"; return false; }
            // Even the free Miner is refused when another stop follows, no suitable gatherer
            // exists, the Miner would not suit either, and the recovery kit cannot supply a
            // Worker.
            if (kit && !NoFurtherStop && !HasCompatibleFuelRobot() && !CompatibleFuelRole(kind) &&
                !CanUseRecoveryKit(out _))
            { reason = "Сначала восстановите Работягу: шахтёр не добывает дерево"; return false; }
            // A free berth for the kind must exist; BuildRobot relies on this check having passed.
            if (!TryBuildBerth(kind, out _)) { reason = "Посадочная клетка занята"; return false; }
            if (!kit && State.TotalFuel + 0.001f < Math.Max(0, Config.robotCost)) { reason = "Не хватает жара: нужно " + Math.Max(0, Config.robotCost); return false; }
            return true;
        }

        bool TryBuildBerth(RobotKind kind, out Vector2Int position)
        {
            return TryCrewBerth(kind, -1, out position);
        }

        /// <summary>
        /// Builds a robot once CanBuildRobot agrees, so the berth lookup cannot fail. The robot
        /// starts boarded on its berth, and its id comes from NextRobotId, so lost robots' ids are
        /// not reused.
        /// </summary>
        public bool BuildRobot(RobotKind kind)
        {
            if (!CanBuildRobot(kind, out _)) return false;
            bool kit = FreeMinerKit && kind == RobotKind.Miner;
            TryBuildBerth(kind, out var position);
            var robot = CreateRobot(NextRobotId(), kind, RobotName(kind));
            robot.position = position; robot.boarded = true; robot.action = "Готов к следующей остановке";
            // Haulers act only every haulerNodeTicks ticks, because BrainStep counts nodeCooldown
            // down before each node. With haulerNodeTicks 3 the cooldown starts at 2, so the
            // Hauler waits two ticks and acts on the third.
            robot.nodeCooldown = kind == RobotKind.Hauler ? Math.Max(1, Config.haulerNodeTicks) - 1 : 0;
            // The kit Miner is free; every other build costs robotCost.
            if (!kit) SpendFuel(Math.Max(0, Config.robotCost));
            State.robots.Add(robot);
            if (kit)
            {
                State.firstMinerBuilt = true;
                // Building the kit Miner also adds tutorialMinerCarrots carrot cards to the shared
                // hand.
                for (int i = 0; i < Math.Max(0, Config.tutorialMinerCarrots); i++)
                    State.cards.Add(NewCard(CardKind.Carrot, CommandKind.Empty, UpgradeKind.ExpandedPack));
            }
            // The kit build still consumes a wagon action and rerolls the offers.
            UseWagonAction(); EnsureSelectedRobot(); SyncCardCount();
            Event(robot.displayName + (kit ? " собран из стартового комплекта." : " собран. Потрачено жара: " + Math.Max(0, Config.robotCost) + "."));
            return true;
        }

        /// <summary>
        /// Repair needs a wagon action, the kit Miner already built, missing hull, and repairCost
        /// in fuel. When another stop follows, it also needs a suitable gatherer or a usable
        /// recovery kit.
        /// </summary>
        public bool CanRepairPassengerCar(out string reason)
        {
            if (!WagonAvailable(out reason)) return false;
            if (FreeMinerKit) { reason = "Сначала соберите шахтёра из комплекта"; return false; }
            if (State.hull >= Config.initialHull) { reason = "Вагон уже цел"; return false; }
            if (State.TotalFuel + 0.001f < Math.Max(0, Config.repairCost)) { reason = "Не хватает жара: нужно " + Math.Max(0, Config.repairCost); return false; }
            if (!NoFurtherStop && !HasCompatibleFuelRobot() && !CanUseRecoveryKit(out _)) { reason = "Сначала восстановите добытчика для следующей остановки"; return false; }
            return true;
        }

        public bool RepairPassengerCar()
        {
            if (!CanRepairPassengerCar(out _)) return false;
            SpendFuel(Math.Max(0, Config.repairCost));
            // Restores at least one point and never goes above initialHull.
            State.hull = Math.Min(Config.initialHull, State.hull + Math.Max(1, Config.repairAmount));
            UseWagonAction();
            Event("Пассажирский вагон отремонтирован. Прочность: " + State.hull + ".");
            return true;
        }

        /// <summary>
        /// Counts one wagon action, capped at the car count, and recomputes the older single flag
        /// wagonActionUsed. Offers are rerolled after every action, so each action presents a fresh
        /// blueprint set.
        /// </summary>
        void UseWagonAction()
        {
            State.wagonActionsUsed = Math.Min(Math.Max(1, State.passengerCars), State.wagonActionsUsed + 1);
            State.wagonActionUsed = WagonActionsRemaining == 0;
            RefreshConstructionOffers();
        }

        /// <summary>
        /// Handles card-only commands before ExecuteSpecialist and the standard switch. Dash runs
        /// two Move commands in one tick and harvests ready carrots after each. Sweep strikes every
        /// living, uncollapsed enemy in the eight surrounding cells. Returns false for any other
        /// command, so Execute continues.
        /// </summary>
        internal bool ExecuteExtendedCommand(RobotState robot, CommandKind command)
        {
            if (command == CommandKind.Dash)
            {
                var start = robot.position; Execute(robot, CommandKind.Move); CollectPlantAt(robot);
                Execute(robot, CommandKind.Move); CollectPlantAt(robot);
                if (robot.position != start) robot.action = "Рывок · " + robot.action;
                return true;
            }
            if (command == CommandKind.Sweep)
            {
                int hit = 0, killed = 0;
                foreach (var enemy in State.enemies)
                    if (enemy.alive && !Collapsed(enemy.position) && MeleeAdjacent(robot.position, enemy.position))
                    {
                        // Each hit deals at least one damage, even with attackDamage 0.
                        hit++; enemy.health -= Math.Max(1, Config.attackDamage);
                        if (enemy.health <= 0) { enemy.alive = false; killed++; State.enemiesDefeated++; }
                    }
                robot.action = hit > 0 ? "Круговой удар · целей: " + hit : "Круговой удар · рядом нет врагов";
                if (hit > 0) Sound(GameSoundCue.Melee, robot);
                if (killed > 0) Event(robot.displayName + ": круговым ударом уничтожено врагов: " + killed + ".");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serialises the running stop to JSON, or returns an empty string when there is no state
        /// or the run has ended. Besides State, it stores the private counters, the Config fields
        /// that LoadStop changes per map, and each brain runtime, because runtimes live outside
        /// State. Runtimes are saved per robot id and preset index, which is how RestoreCheckpoint
        /// maps them back onto the deserialised brains.
        /// </summary>
        public string CaptureCheckpoint()
        {
            if (State == null || State.status != RunStatus.Playing) return "";
            // carrotUseVersion 1 marks that the saved carrotUsed flags and applied reward ids are
            // meaningful.
            var saved = new Checkpoint { state = State, carrotUseVersion = 1,
                randomState = randomState, enemySerial = enemySerial, cardSerial = cardSerial,
                width = Config.width, height = Config.height, trainStartX = Config.trainStartX,
                railY = Config.railY, stopTicks = Config.stopTicks, enemySpawnTicks = Config.enemySpawnTicks,
                maxEnemies = Config.maxEnemies, baseEnemySpawnTicks = baseEnemySpawnTicks,
                baseMaxEnemies = baseMaxEnemies };
            foreach (var robot in State.robots)
            {
                for (int preset = 0; preset < robot.presets.Count; preset++)
                {
                    var brain = robot.presets[preset]; var runtime = Runtime(brain);
                    var entry = new SavedBrainRuntime { robotId = robot.id, preset = preset,
                        cursor = runtime.cursor, begin = runtime.begin, rewarded = runtime.rewarded,
                        lastRewarded = runtime.lastRewarded, intention = runtime.intention,
                        appliedCards = new List<int>(runtime.appliedCards) };
                    // JsonUtility does not serialise dictionaries, so edge memory is flattened
                    // into key/value pairs.
                    foreach (var item in brain.edgeMemory) entry.edges.Add(new SavedEdge { key = item.Key, value = item.Value });
                    saved.brains.Add(entry);
                }
            }
            return JsonUtility.ToJson(saved);
        }

        /// <summary>
        /// Replaces the current run with a saved one. The live State is untouched until validation
        /// passes and every runtime entry is rebuilt; any failure returns false with the current
        /// run intact. Afterwards Config, counters, itinerary, legacy riders and runtimes are all
        /// brought in line with the restored state.
        /// </summary>
        public bool RestoreCheckpoint(string checkpoint)
        {
            if (string.IsNullOrEmpty(checkpoint)) return false;
            Checkpoint saved;
            // Malformed JSON makes JsonUtility throw, which is treated as an invalid checkpoint.
            try { saved = JsonUtility.FromJson<Checkpoint>(checkpoint); }
            catch (Exception) { return false; }
            // Version 2 saves lack the roguelike and multi-car fields. They get one car, empty
            // offers, a wagon action count taken from the single flag, and the current config's
            // mode, with roguelike mapped to tutorial.
            if (saved != null && saved.version == 2 && saved.state != null)
            {
                saved.state.runMode = Config.runMode == RunMode.Roguelike ? RunMode.Tutorial : Config.runMode;
                saved.state.runSeed = Config.randomSeed; saved.state.passengerCars = 1;
                saved.state.wagonActionsUsed = saved.state.wagonActionUsed ? 1 : 0;
                saved.state.constructionOffers = new List<RobotKind>();
            }
            if (!ValidCheckpoint(saved)) return false;

            // Saves marked 0 did not track carrot use, so every carrot becomes unused and each
            // node's applied reward is taken from its current reward setting.
            if (saved.carrotUseVersion == 0)
            {
                foreach (var card in saved.state.cards) card.carrotUsed = false;
                foreach (var restored in saved.state.robots)
                    foreach (var brain in restored.presets)
                        foreach (var node in brain.nodes)
                            node.appliedRewardCardId = node.reward ? node.rewardCardId : -1;
            }

            var restoredRuntimes = new Dictionary<BrainState, BrainRuntime>();
            foreach (var entry in saved.brains)
            {
                // ValidCheckpoint has already checked that this robot exists and that the preset
                // index is in range.
                var robot = saved.state.robots.Find(r => r.id == entry.robotId);
                var brain = robot.presets[entry.preset];
                // Two entries for the same brain reject the save.
                if (restoredRuntimes.ContainsKey(brain)) return false;
                // The saved edges replace whatever memory the deserialised brain carried.
                brain.edgeMemory = new Dictionary<string, float>();
                foreach (var edge in entry.edges)
                {
                    // An empty key or a non-finite weight rejects the save.
                    if (edge == null || string.IsNullOrEmpty(edge.key) ||
                        float.IsNaN(edge.value) || float.IsInfinity(edge.value)) return false;
                    brain.edgeMemory[edge.key] = edge.value;
                }
                var runtime = new BrainRuntime
                {
                    begin = entry.begin, rewarded = entry.rewarded,
                    lastRewarded = entry.lastRewarded, cursor = entry.cursor,
                    intention = entry.intention
                };
                foreach (var id in entry.appliedCards) runtime.appliedCards.Add(id);
                restoredRuntimes.Add(brain, runtime);
            }
            // Saved Worker brains still wired like LegacyWorkerLinks are rewired. Lost robots have
            // no runtimes, so they get null.
            foreach (var robot in saved.state.robots)
                MigrateLegacyWorkerGraph(robot, restoredRuntimes);
            foreach (var robot in saved.state.lostRobots)
                MigrateLegacyWorkerGraph(robot, null);
            // Restores each brain reference from the active preset, whose index ValidSavedRobot
            // has checked.
            foreach (var robot in saved.state.robots) robot.brain = robot.presets[robot.activePreset];
            foreach (var robot in saved.state.lostRobots) robot.brain = robot.presets[robot.activePreset];
            // selectedRobotIndex was validated against the robot count; an empty crew is handled
            // by EnsureSelectedRobot below.
            if (saved.state.robots.Count > 0) saved.state.robot = saved.state.robots[saved.state.selectedRobotIndex];
            // State.nest points at the first nest, or at a disabled NestState when there are none.
            saved.state.nest = saved.state.nests.Count > 0 ? saved.state.nests[0] :
                new NestState { enabled = false };
            State = saved.state;
            randomState = saved.randomState;
            enemySerial = saved.enemySerial;
            cardSerial = saved.cardSerial;
            // Config returns to the saved stop's dimensions and spawn values, which LoadStop had
            // originally taken from the map.
            Config.width = saved.width;
            Config.height = saved.height;
            Config.trainStartX = saved.trainStartX;
            Config.railY = saved.railY;
            Config.stopTicks = saved.stopTicks;
            Config.enemySpawnTicks = saved.enemySpawnTicks;
            Config.maxEnemies = saved.maxEnemies;
            baseEnemySpawnTicks = saved.baseEnemySpawnTicks;
            baseMaxEnemies = saved.baseMaxEnemies;
            // Runs after State is replaced because it reads mode, seed and passenger cars from
            // State and may regenerate roguelike maps.
            RestoreRoguelikeItinerary();
            // Over-limit crews in the save keep sharing boarding cells.
            legacySharedRiders.Clear(); RememberLegacyCapacity();
            runtimes.Clear();
            foreach (var item in restoredRuntimes) runtimes.Add(item.Key, item.Value);
            // Runs after cardSerial is restored, so cards returned from extra upgrade slots get
            // fresh ids.
            MigrateUpgradeSlots();
            EnsureSelectedRobot(); SyncCardCount();
            return true;
        }

        /// <summary>
        /// Recognises a Worker brain whose eleven nodes have ids and authoring ids equal to their
        /// index, an authored layout, and exactly the edges in LegacyWorkerLinks, in order.
        /// </summary>
        static bool IsLegacyWorkerGraph(BrainState brain)
        {
            if (brain == null || brain.nodes == null || brain.nodes.Count != LegacyWorkerLinks.Length) return false;
            for (int id = 0; id < LegacyWorkerLinks.Length; id++)
            {
                var node = brain.nodes[id];
                int[] links = LegacyWorkerLinks[id];
                if (node == null || node.id != id || node.sourceId != id.ToString() || !node.authoredLayout ||
                    node.next == null || node.next.Length != links.Length) return false;
                for (int i = 0; i < links.Length; i++) if (node.next[i] != links[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that a remembered path (the node ids visited after Start) is still a complete
        /// route. Starting at node 0, each node must be an edge of the one before it, and the last
        /// must have no edges. With the current Worker graph, [1, 4, 5, 7] passes: 0→1, 1→4, 4→5
        /// and 5→7 are edges, and node 7 is a leaf. An empty path fails.
        /// </summary>
        static bool SavedPathUsesCurrentLinks(BrainState brain, List<int> path)
        {
            if (path == null || path.Count == 0) return false;
            int previous = 0;
            foreach (int node in path)
            {
                // An id outside the node list fails before it is used as an index.
                if (node < 0 || node >= brain.nodes.Count || Array.IndexOf(brain.nodes[previous].next, node) < 0) return false;
                previous = node;
            }
            return brain.nodes[previous].next.Length == 0;
        }

        /// <summary>
        /// Rewires legacy Worker presets to the current authored graph. Edges, layout, grid cell
        /// and notes come from a fresh preview brain by node id; commands, labels and cards stay.
        /// Edge memory for vanished edges is pruned, a remembered path survives only if
        /// SavedPathUsesCurrentLinks accepts it, and the planned cycle is cleared. A restored
        /// runtime restarts on the next tick and keeps lastRewarded only for a surviving path, so
        /// replay never follows a removed edge.
        /// </summary>
        static void MigrateLegacyWorkerGraph(RobotState robot, Dictionary<BrainState, BrainRuntime> restoredRuntimes)
        {
            if (robot.kind != RobotKind.Worker) return;
            for (int preset = 0; preset < robot.presets.Count; preset++)
            {
                var brain = robot.presets[preset];
                if (!IsLegacyWorkerGraph(brain)) continue;
                var current = PreviewBrain(RobotKind.Worker);
                foreach (var node in brain.nodes)
                {
                    var replacement = current.nodes[node.id];
                    node.next = (int[])replacement.next.Clone();
                    node.layoutPosition = replacement.layoutPosition;
                    node.column = replacement.column;
                    node.row = replacement.row;
                    node.designNotes = replacement.designNotes;
                }
                if (brain.edgeMemory == null) brain.edgeMemory = new Dictionary<string, float>();
                var allowed = new HashSet<string>();
                foreach (var node in brain.nodes) foreach (int next in node.next) allowed.Add(EdgeKey(node.id, next));
                foreach (var key in new List<string>(brain.edgeMemory.Keys)) if (!allowed.Contains(key)) brain.edgeMemory.Remove(key);
                bool pathStillWorks = SavedPathUsesCurrentLinks(brain, brain.rememberedPath);
                if (!pathStillWorks) brain.rememberedPath.Clear();
                brain.currentPath.Clear(); brain.plannedPath.Clear(); brain.activeNode = 0;
                brain.replaying = false; brain.explanation = "Сеть обновлена · новый цикл на следующем такте";
                if (restoredRuntimes != null && restoredRuntimes.TryGetValue(brain, out var runtime))
                {
                    runtime.begin = true; runtime.cursor = 0; runtime.rewarded = false;
                    runtime.lastRewarded = runtime.lastRewarded && pathStillWorks;
                    runtime.intention = CommandKind.Work;
                }
                // Only the active preset's robot target is cleared; the robot holds one target for
                // its active brain.
                if (preset == robot.activePreset)
                {
                    robot.targetKind = TargetKind.None; robot.targetId = -1; robot.targetPosition = robot.position;
                    if (!robot.boarded && !robot.evacuating && !robot.lost) robot.action = "Сеть обновлена · ожидание нового цикла";
                }
            }
        }

        /// <summary>
        /// Structural validation of a deserialised checkpoint, so RestoreCheckpoint's indexing
        /// cannot fail. It checks header fields, flags that must agree, list presence, value ranges
        /// and finite fuel. It then checks every robot, preset graph, card, plant and tree, and
        /// finally that there is exactly one runtime entry per preset.
        /// </summary>
        static bool ValidCheckpoint(Checkpoint saved)
        {
            // Only versions 2 and 3 load. A zero random state would freeze NextRandom, and widths
            // below 12 or stops shorter than one tick are refused.
            if (saved == null || (saved.version != 2 && saved.version != 3) || saved.state == null ||
                saved.randomState == 0 || saved.width < 12 || saved.height < 1 ||
                saved.stopTicks < 1 || saved.brains == null || saved.carrotUseVersion < 0 ||
                saved.carrotUseVersion > 1) return false;
            var state = saved.state;
            // An empty crew must have index -1; otherwise the index must point at a robot.
            // Preparing implies the journey is ready and paid.
            if (state.status != RunStatus.Playing || state.robots == null || state.lostRobots == null ||
                (state.robots.Count == 0 ? state.selectedRobotIndex != -1 :
                state.selectedRobotIndex < 0 || state.selectedRobotIndex >= state.robots.Count) ||
                state.cards == null || state.trees == null || state.plants == null ||
                state.enemies == null || state.nests == null || state.rocks == null || state.events == null ||
                float.IsNaN(state.heat) || float.IsNaN(state.bonusFuel) || float.IsInfinity(state.heat) ||
                float.IsInfinity(state.bonusFuel) || state.heat < 0f || state.bonusFuel < 0f ||
                (state.preparing && (!state.journeyReady || !state.travelPaid)) || state.robotsLost < 0 ||
                state.robotsLost > state.lostRobots.Count || (state.recoveryKitUsed && !state.recoveryKitUnlocked)) return false;
            // Version 3 rules: at most two passenger cars, no more actions used than cars, at most
            // three offers, and a pending journey event only while preparing after payment and
            // before it is resolved.
            if (state.runMode < RunMode.Tutorial || state.runMode > RunMode.MapPreview || state.stopIndex < 0 ||
                state.passengerCars < 1 || state.passengerCars > 2 || state.wagonActionsUsed < 0 ||
                state.wagonActionsUsed > state.passengerCars || state.constructionOffers == null || state.constructionOffers.Count > 3 || state.constructionRevision < 0 ||
                (state.journeyEventPending && (state.journeyEventResolved || !state.preparing || !state.travelPaid)) ||
                (float.IsNaN(state.fuelCapacityBonus) || float.IsInfinity(state.fuelCapacityBonus) || state.fuelCapacityBonus < 0f)) return false;
            // Offers must be distinct kinds in the Worker to Roller range.
            var offered = new HashSet<RobotKind>();
            foreach (var kind in state.constructionOffers) if (kind < RobotKind.Worker || kind > RobotKind.Roller || !offered.Add(kind)) return false;

            // Robot ids are collected in one set across active and lost robots, so an id may
            // appear only once in the whole save.
            int presetCount = 0; var robotIds = new HashSet<int>();
            foreach (var robot in state.robots)
            {
                if (!ValidSavedRobot(robot, false, robotIds)) return false;
                foreach (var brain in robot.presets)
                {
                    presetCount++;
                    if (brain == null || brain.nodes == null || brain.nodes.Count == 0 ||
                        brain.currentPath == null || brain.rememberedPath == null || brain.plannedPath == null) return false;
                    // Every node must sit at its own index, have in-range edges, and have commands
                    // between Start and Sweep.
                    for (int i = 0; i < brain.nodes.Count; i++)
                    {
                        var node = brain.nodes[i];
                        if (node == null || node.id != i || node.next == null || node.command < CommandKind.Start || node.command > CommandKind.Sweep ||
                            node.desiredCommand < CommandKind.Start || node.desiredCommand > CommandKind.Sweep) return false;
                        foreach (int next in node.next) if (next < 0 || next >= brain.nodes.Count || brain.nodes[next] == null) return false;
                    }
                    // Cycles are rejected; BeginCycle's planning assumes routes end.
                    if (!AcyclicSavedBrain(brain)) return false;
                    foreach (int id in brain.currentPath) if (id < 0 || id >= brain.nodes.Count) return false;
                    foreach (int id in brain.rememberedPath) if (id < 0 || id >= brain.nodes.Count) return false;
                    foreach (int id in brain.plannedPath) if (id < 0 || id >= brain.nodes.Count) return false;
                }
            }
            // At most one recovery Worker may exist, active or lost, and only after the kit was
            // used.
            int recoveryBuiltCount = state.robots.FindAll(r => r.recoveryBuilt).Count;
            foreach (var robot in state.lostRobots)
            {
                if (!ValidSavedRobot(robot, true, robotIds)) return false;
                if (robot.recoveryBuilt) recoveryBuiltCount++;
            }
            if (recoveryBuiltCount > 1 || (recoveryBuiltCount > 0 && !state.recoveryKitUsed)) return false;
            // Card ids must be unique and at least 1, and an owner must be an active robot.
            var cardIds = new HashSet<int>();
            foreach (var card in state.cards)
            {
                if (card == null || card.id < 1 || !cardIds.Add(card.id) ||
                    card.kind < CardKind.Carrot || card.kind > CardKind.Upgrade ||
                    (card.ownerRobotId >= 0 && !state.robots.Exists(r => r.id == card.ownerRobotId))) return false;
            }
            var plantIds = new HashSet<int>();
            foreach (var plant in state.plants)
            {
                if (plant == null || plant.id < 0 || !plantIds.Add(plant.id) || plant.kind < PlantKind.Carrot || plant.kind > PlantKind.Tree ||
                    plant.plantedTick < 0 || plant.readyTick < plant.plantedTick || plant.amount < 1 ||
                    plant.position.x < 0 || plant.position.x >= saved.width || plant.position.y < 0 || plant.position.y >= saved.height) return false;
            }
            foreach (var tree in state.trees)
            {
                if (tree == null || tree.yieldAmount < 1 || tree.resource < ResourceKind.Wood || tree.resource > ResourceKind.Coal) return false;
            }
            // One runtime entry per preset; duplicate entries are caught in RestoreCheckpoint. A
            // cursor equal to the planned path length marks a finished cycle, so it is allowed.
            if (saved.brains.Count != presetCount) return false;
            foreach (var entry in saved.brains)
            {
                if (entry == null || entry.edges == null || entry.appliedCards == null) return false;
                var robot = state.robots.Find(r => r.id == entry.robotId);
                if (robot == null || entry.preset < 0 || entry.preset >= robot.presets.Count ||
                    entry.cursor < 0 || entry.cursor > robot.presets[entry.preset].plannedPath.Count) return false;
            }
            return true;
        }

        /// <summary>
        /// Per-robot checks: a unique id; a lost flag matching the list the robot came from; a
        /// known kind; four presets for Rollers and two for others, as CreateRobot makes; a valid
        /// active preset; coal within cargo; a recovery flag only on Workers; a unit roll direction
        /// for Rollers; and a direction of ±1 for Crawlers.
        /// </summary>
        static bool ValidSavedRobot(RobotState robot, bool archived, HashSet<int> ids)
        {
            if (robot == null || robot.id < 0 || !ids.Add(robot.id) || robot.lost != archived ||
                robot.upgrades == null || robot.kind < RobotKind.Worker || robot.kind > RobotKind.Roller ||
                robot.presets == null || robot.presets.Count != (robot.kind == RobotKind.Roller ? 4 : 2) ||
                robot.activePreset < 0 || robot.activePreset >= robot.presets.Count ||
                robot.presets.Exists(b => b == null) || robot.cargo < 0 || robot.cargoCoal < 0 || robot.cargoCoal > robot.cargo ||
                (robot.recoveryBuilt && robot.kind != RobotKind.Worker)) return false;
            if (robot.kind == RobotKind.Roller && Math.Abs(robot.rollerDirection.x) + Math.Abs(robot.rollerDirection.y) != 1) return false;
            if (robot.kind == RobotKind.Crawler && robot.crawlerDirection != -1 && robot.crawlerDirection != 1) return false;
            return true;
        }

        /// <summary>
        /// Kahn's topological sort: count incoming edges, repeatedly take nodes with none left, and
        /// accept only if every node was taken. For 0→1 and 1→0, both nodes start with one incoming
        /// edge, so nothing is taken and the brain is rejected. Duplicate edges are counted and
        /// removed one by one, so they do not cause false rejections.
        /// </summary>
        static bool AcyclicSavedBrain(BrainState brain)
        {
            var inbound = new int[brain.nodes.Count];
            foreach (var node in brain.nodes) foreach (int next in node.next) inbound[next]++;
            var ready = new Queue<int>();
            for (int i = 0; i < inbound.Length; i++) if (inbound[i] == 0) ready.Enqueue(i);
            int visited = 0;
            while (ready.Count > 0)
            {
                var node = brain.nodes[ready.Dequeue()]; visited++;
                foreach (int next in node.next) if (--inbound[next] == 0) ready.Enqueue(next);
            }
            return visited == brain.nodes.Count;
        }

        /// <summary>
        /// Robots that ride on platform cells: every kind except Haulers, which ride the rear
        /// hitch, and Crawlers, which ride roofs.
        /// </summary>
        static bool PlatformRole(RobotKind kind)
        {
            return kind != RobotKind.Hauler && kind != RobotKind.Crawler;
        }

        /// <summary>
        /// Roof places for Crawlers: four fewer than the train length, so a length of 12 gives 8.
        /// </summary>
        int RoofCapacity => TrainLayout.Length(Config) - 4;

        /// <summary>
        /// A roof is a train cell that is not platform.
        /// </summary>
        bool IsRoof(Vector2Int cell, int offset)
        {
            return TrainLayout.IsTrain(Config, cell, offset) && !TrainLayout.IsPlatform(Config, cell, offset);
        }

        /// <summary>
        /// Enforces berth limits by role: four platform riders, one Hauler, and RoofCapacity
        /// Crawlers. exceptId leaves one robot out of the count, so a robot being replaced frees
        /// its place.
        /// </summary>
        bool HasCrewSpace(RobotKind kind, int exceptId, out string reason)
        {
            reason = "";
            int platform = 0, roof = 0, rear = 0;
            foreach (var robot in State.robots)
            {
                if (robot.lost || robot.id == exceptId) continue;
                if (robot.kind == RobotKind.Hauler) rear++;
                else if (robot.kind == RobotKind.Crawler) roof++;
                else platform++;
            }
            if (PlatformRole(kind) && platform >= 4)
            { reason = "Платформа заполнена: " + platform + " / 4"; return false; }
            if (kind == RobotKind.Hauler && rear >= 1) { reason = "Задняя сцепка занята"; return false; }
            if (kind == RobotKind.Crawler && roof >= RoofCapacity)
            { reason = "На крышах нет свободных мест: " + roof + " / " + RoofCapacity; return false; }
            return true;
        }

        /// <summary>
        /// Lists candidate berths in preference order for TryCrewBerth. Haulers get the rear hitch;
        /// Crawlers get the roof cells on the rail row from PassengerStart up to StartX + 12 +
        /// offset; everyone else gets four consecutive rail cells from PlatformStart.
        /// </summary>
        IEnumerable<Vector2Int> CrewBerths(RobotKind kind, int offset)
        {
            int rail = TrainLayout.RailY(Config);
            if (kind == RobotKind.Hauler) { yield return TrainLayout.RearHitch(Config, offset); yield break; }
            if (kind == RobotKind.Crawler)
            {
                for (int x = TrainLayout.PassengerStart(Config, offset);
                     x < TrainLayout.StartX(Config) + 12 + offset; x++)
                {
                    var cell = new Vector2Int(x, rail);
                    if (IsRoof(cell, offset)) yield return cell;
                }
                yield break;
            }
            for (int i = 0; i < 4; i++)
                yield return new Vector2Int(TrainLayout.PlatformStart(Config, offset) + i, rail);
        }

        /// <summary>
        /// Finds the first free berth for a new or replacement robot; on failure position is
        /// State.boarding. Cells held by another living robot are skipped. During a stop, cells
        /// that are off the grid, collapsed or hold a living enemy are also skipped.
        /// </summary>
        bool TryCrewBerth(RobotKind kind, int exceptId, out Vector2Int position)
        {
            position = State.boarding;
            if (!HasCrewSpace(kind, exceptId, out _)) return false;
            foreach (var cell in CrewBerths(kind, State.trainOffset))
            {
                if (State.robots.Exists(r => !r.lost && r.id != exceptId && r.position == cell)) continue;
                if (!State.preparing && !State.journeyReady &&
                    (!Inside(cell) || Collapsed(cell))) continue;
                if (!State.preparing && !State.journeyReady && State.enemies.Exists(e => e.alive && e.position == cell)) continue;
                position = cell; return true;
            }
            return false;
        }

        /// <summary>
        /// Moves Crawlers that are off the roofs, or that share a roof cell with an earlier
        /// Crawler, onto the first roof berth no Crawler holds. A Crawler left without a free berth
        /// stays where it is.
        /// </summary>
        void PreferCrawlerRoofs()
        {
            var occupied = new HashSet<Vector2Int>();
            var movable = new List<RobotState>();
            foreach (var robot in State.robots)
            {
                if (robot.lost || robot.kind != RobotKind.Crawler) continue;
                if (!IsRoof(robot.position, State.trainOffset) || !occupied.Add(robot.position)) movable.Add(robot);
            }
            foreach (var robot in movable)
                foreach (var cell in CrewBerths(RobotKind.Crawler, State.trainOffset))
                    if (occupied.Add(cell)) { robot.position = cell; break; }
        }

        /// <summary>
        /// Puts every living robot of an over-limit role into legacySharedRiders; for example, all
        /// five platform riders when five are aboard. Roles within their limits add nobody.
        /// </summary>
        void RememberLegacyCapacity()
        {
            int platform = State.robots.FindAll(r => !r.lost && PlatformRole(r.kind)).Count;
            int roof = State.robots.FindAll(r => !r.lost && r.kind == RobotKind.Crawler).Count;
            int rear = State.robots.FindAll(r => !r.lost && r.kind == RobotKind.Hauler).Count;
            foreach (var robot in State.robots)
                if (!robot.lost && ((PlatformRole(robot.kind) && platform > 4) ||
                    (robot.kind == RobotKind.Crawler && roof > RoofCapacity) ||
                    (robot.kind == RobotKind.Hauler && rear > 1)))
                    legacySharedRiders.Add(robot.id);
        }

        /// <summary>
        /// Returns a brain's runtime, creating one on first use. A new runtime has begin set, so
        /// its first BrainStep plans a cycle.
        /// </summary>
        BrainRuntime Runtime(BrainState brain)
        {
            if (!runtimes.TryGetValue(brain, out var runtime)) runtimes[brain] = runtime = new BrainRuntime();
            return runtime;
        }

        /// <summary>
        /// Starts a new run with the given seed (zero means 119) and loads stop 0. It clears
        /// runtimes, legacy riders and the itinerary, and resets roguelike maps before LoadStop,
        /// which generates them when needed. The starting hand gets carrot cards; a non-roguelike
        /// tutorial uses the larger of the tutorial and normal amounts.
        /// </summary>
        public void Restart(int seed)
        {
            randomState = seed == 0 ? 119 : seed;
            enemySerial = cardSerial = 0;
            legacySharedRiders.Clear();
            runtimes.Clear();
            itinerary.Clear();
            ResetRoguelike(seed);
            // Authored itineraries come straight from Config.maps; roguelike ones are generated by
            // EnsureRogueMap.
            if (!IsRoguelike && Config.maps != null) foreach (var map in Config.maps) if (map != null) itinerary.Add(map);
            LoadStop(0, null);
            int startingCarrots = Config.tutorialMode && !IsRoguelike ? Math.Max(0, Math.Max(Config.tutorialCarrotCount, Config.carrotCount)) : Math.Max(0, Config.carrotCount);
            for (int i = 0; i < startingCarrots; i++) State.cards.Add(NewCard(CardKind.Carrot));
            SyncCardCount();
            Event("Автоматоны готовы. Карты общие, сборки сохраняются отдельно.");
        }

        /// <summary>
        /// Builds the State for stop index. With previous null it starts a fresh run with a new
        /// crew; otherwise crew, cards, counters and fuel carry over. Robots return to their old
        /// train-relative berths when those still fit the new layout, else to role fallbacks, and
        /// every preset restarts its cycle. Then the map, Haulers and cards are settled.
        /// </summary>
        void LoadStop(int index, SimSnapshot previous)
        {
            // Berths are captured against the old layout, before the new map's settings overwrite
            // Config.
            var journeyBerths = CaptureJourneyBerths(previous);
            EnsureRogueMap(index, previous == null ? 1 : previous.passengerCars);
            Config.passengerCars = previous == null ? 1 : Math.Max(1, previous.passengerCars);
            var map = index < itinerary.Count ? itinerary[index] : null;
            // A map's spawn interval overrides the base when positive, and its enemy cap when zero
            // or more; otherwise the values captured at construction apply.
            Config.enemySpawnTicks = map != null && map.enemySpawnTicks > 0 ? map.enemySpawnTicks : baseEnemySpawnTicks;
            Config.maxEnemies = map != null && map.maxEnemies >= 0 ? map.maxEnemies : baseMaxEnemies;
            if (map != null) { Config.width = map.width; Config.height = map.height;
                Config.trainStartX = map.trainStartX; Config.railY = map.railY; Config.stopTicks = map.stopTicks; }
            // Enemy ids restart at 1 for each stop.
            enemySerial = 0;
            // A fresh run fills the furnace up to maxHeat and keeps the rest of initialHeat as
            // bonus fuel: initialHeat 30 and maxHeat 20 give heat 20 and bonusFuel 10. Later stops
            // carry both values over.
            State = new SimSnapshot {
                status = RunStatus.Playing, heat = previous == null ? Math.Min(Config.maxHeat, Math.Max(0f, Config.initialHeat)) : previous.heat,
                bonusFuel = previous == null ? Math.Max(0f, Config.initialHeat - Config.maxHeat) : previous.bonusFuel,
                hull = previous == null ? Config.initialHull : previous.hull, timeLeft = Config.stopTicks,
                furnace = TrainLayout.Furnace(Config, 0), boarding = TrainLayout.Boarding(Config, 0),
                stopIndex = index, stopName = map != null ? map.title : "Лесная стоянка", nest = new NestState { enabled = false }
            };
            // A fresh crew always has a Worker with id 0. A Miner (id 1) and, optionally, a Hauler
            // (id 2) join only outside tutorial and roguelike runs.
            if (previous == null)
            {
                State.robots.Add(CreateRobot(0, RobotKind.Worker, "Работяга"));
                if (!Config.tutorialMode && !IsRoguelike) State.robots.Add(CreateRobot(1, RobotKind.Miner, "Шахтёр"));
                if (!Config.tutorialMode && !IsRoguelike && Config.includeHauler) State.robots.Add(CreateRobot(2, RobotKind.Hauler, "Тягач"));
            }
            else
            {
                // The same list objects move into the new snapshot, so cards and robots are
                // shared, not copied.
                State.cards = previous.cards; State.cardsEarned = previous.cardsEarned;
                State.recoveredFuel = previous.recoveredFuel;
                State.lastTravelCost = previous.lastTravelCost; State.fuelCapacityBonus = previous.fuelCapacityBonus;
                State.enemiesDefeated = previous.enemiesDefeated; State.felledTrees = previous.felledTrees;
                State.robots = previous.robots; State.selectedRobotIndex = previous.selectedRobotIndex;
                State.firstMinerBuilt = previous.firstMinerBuilt; State.tutorialPackGranted = previous.tutorialPackGranted;
            }
            CarryRecoveryState(previous);
            CarryRoguelikeState(previous);
            MigrateUpgradeSlots();
            int settled = 0;
            // With more than three platform riders, fallback berths start at PlatformStart so four
            // consecutive cells can hold them; smaller crews start at the boarding cell.
            var platformBerth = State.robots.FindAll(
                r => r.kind != RobotKind.Hauler && r.kind != RobotKind.Crawler).Count > 3
                ? new Vector2Int(TrainLayout.PlatformStart(Config, 0), TrainLayout.RailY(Config))
                : State.boarding;
            for (int i = 0; i < State.robots.Count; i++)
            {
                var robot = State.robots[i];
                // Fallbacks: the rear hitch for Haulers, the rail cell after PassengerStart for
                // Crawlers, or the next of four platform cells for others, cycling with settled %
                // 4.
                var fallback = robot.kind == RobotKind.Hauler ? TrainLayout.RearHitch(Config, 0) :
                    robot.kind == RobotKind.Crawler ? new Vector2Int(TrainLayout.PassengerStart(Config, 0) + 1, TrainLayout.RailY(Config)) :
                    platformBerth + new Vector2Int(settled++ % 4, 0);
                // A robot that ended the journey on a valid berth returns to the same offset from
                // the train start, so a relative (3, 0) lands at (StartX + 3, RailY). If that cell
                // is no longer a berth for its kind, the fallback is used.
                robot.position = journeyBerths.TryGetValue(robot.id, out var relative) ? new Vector2Int(TrainLayout.StartX(Config), TrainLayout.RailY(Config)) + relative : fallback;
                if (!IsJourneyBerth(robot, robot.position, 0)) robot.position = fallback;
                // The Hauler cooldown restarts, as in BuildRobot.
                robot.nodeCooldown = robot.kind == RobotKind.Hauler ? Math.Max(1, Config.haulerNodeTicks) - 1 : 0;
                // Every robot begins the stop off the train and without a target.
                robot.evacuating = robot.boarded = false; robot.rollerReturning = false;
                robot.targetKind = TargetKind.None; robot.targetId = -1; robot.action = "Готов к работе";
                foreach (var brain in robot.presets)
                {
                    brain.currentPath.Clear(); brain.plannedPath.Clear(); brain.activeNode = 0; brain.replaying = false;
                    // Every preset, not only the active one, restarts with a fresh plan.
                    Runtime(brain).begin = true; Runtime(brain).rewarded = false; Runtime(brain).cursor = 0;
                    brain.explanation = previous == null ? "Конечное действие определит цель" : "Новая стоянка · сборки сохранены";
                }
                robot.brain = robot.presets[robot.activePreset];
            }
            // Runs after positions are settled and before Crawlers are moved to roofs. The set is
            // rebuilt for each stop, so a crew that shrank within its limits stops sharing cells.
            legacySharedRiders.Clear(); RememberLegacyCapacity();
            // Crawlers are then spread onto distinct roofs.
            PreferCrawlerRoofs();
            EnsureSelectedRobot();
            // The map loads after robots are placed. PlaceHaulersAtStop runs after it because it
            // needs the map's obstacles to judge whether a Hauler's cell is usable.
            if (map != null) LoadAuthoredMap(map); else LoadFallbackMap();
            PlaceHaulersAtStop();
            ReleaseUnusedCards(); SyncCardCount();
        }

        RobotState CreateRobot(int id, RobotKind kind, string name)
        {
            var robot = new RobotState { id = id, kind = kind, displayName = name };
            var names = new[] { "I", "II", "III", "IV" };
            for (int i = 0; i < (kind == RobotKind.Roller ? 4 : 2); i++) robot.presets.Add(CreateBrain(kind, names[i]));
            robot.brain = robot.presets[0];
            return robot;
        }

        /// <summary>
        /// A fresh authored brain for a kind; MigrateLegacyWorkerGraph uses it as the reference
        /// layout.
        /// </summary>
        public static BrainState PreviewBrain(RobotKind kind) { return CreateBrain(kind, "I"); }

        static BrainState CreateBrain(RobotKind kind, string name)
        {
            return CreateAuthoredBrain(kind, name);
        }

        /// <summary>
        /// Builds a node placed directly on the grid, without an authored layout. Work, Melee,
        /// SealNest, PushTrain, Charge and BreakRock nodes are fixed; Empty nodes accept command
        /// cards.
        /// </summary>
        static BrainNode Node(int id, int column, int row, string label, CommandKind command, params int[] next)
        {
            return new BrainNode { id = id, column = column, row = row, label = label, command = command,
                desiredCommand = command, next = next,
                fixedCommand = command == CommandKind.Work || command == CommandKind.Melee ||
                    command == CommandKind.SealNest || command == CommandKind.PushTrain ||
                    command == CommandKind.Charge || command == CommandKind.BreakRock,
                editableCommand = command == CommandKind.Empty
            };
        }

        /// <summary>
        /// Places a map's objects. Null entries are skipped. An object outside the grid, on the
        /// train at offset 0, or on a cell already used throws ArgumentException naming the map and
        /// cell. Tree and coal objects become TreeState with the matching resource, ids follow list
        /// order, and carrots are ready to harvest at once.
        /// </summary>
        void LoadAuthoredMap(MapDefinition map)
        {
            var occupied = new HashSet<Vector2Int>();
            foreach (var obj in map.objects)
            {
                if (obj == null) continue;
                var p = obj.position;
                if (!Inside(p) || TrainLayout.IsTrain(Config, p, 0) || !occupied.Add(p))
                    throw new ArgumentException("Недопустимое размещение на карте «" + map.title + "»: " + p.x + "," + p.y);
                switch (obj.kind)
                {
                    case MapObjectKind.Tree:
                    case MapObjectKind.Coal: State.trees.Add(new TreeState { id = State.trees.Count, position = p, resource = obj.kind == MapObjectKind.Coal ? ResourceKind.Coal : ResourceKind.Wood }); break;
                    case MapObjectKind.Enemy: State.enemies.Add(new EnemyState { id = ++enemySerial, position = p, health = Math.Max(1, Config.enemyHealth) }); break;
                    case MapObjectKind.Nest: AddNest(p); break;
                    case MapObjectKind.Rock: State.rocks.Add(p); break;
                    case MapObjectKind.Carrot: State.plants.Add(new PlantState { id = State.plants.Count, position = p, kind = PlantKind.Carrot, readyTick = 0, amount = 1 }); break;
                }
            }
        }

        /// <summary>
        /// Adds a nest whose id is its list index; the first one also becomes State.nest.
        /// </summary>
        void AddNest(Vector2Int position)
        {
            var nest = new NestState { id = State.nests.Count, position = position };
            State.nests.Add(nest);
            if (State.nests.Count == 1) State.nest = nest;
        }

        /// <summary>
        /// Builds a default stop when the itinerary has no map: a nest three cells in from the far
        /// corner, ten resources around the platform start and rail row, and a ring of wood around
        /// the nest. The ring keeps the nest closed until one neighbour is cleared, because
        /// NestSealBroken opens a nest only when a neighbouring cell is free.
        /// </summary>
        void LoadFallbackMap()
        {
            AddNest(new Vector2Int(Config.width - 3, Config.height - 3));
            int platformStart = TrainLayout.PlatformStart(Config, 0);
            int railY = TrainLayout.RailY(Config);
            var points = new[] { new Vector2Int(platformStart + 2, railY - 2), new Vector2Int(platformStart, railY - 3),
                new Vector2Int(platformStart + 5, railY - 2), new Vector2Int(platformStart + 7, railY + 1),
                new Vector2Int(platformStart + 4, railY + 3), new Vector2Int(platformStart - 2, railY + 3),
                new Vector2Int(Config.width - 6, Config.height - 5), new Vector2Int(Config.width - 5, Config.height - 4),
                new Vector2Int(platformStart - 5, railY - 3), new Vector2Int(platformStart - 7, railY + 3) };
            // Points 2 and 4 are coal; the rest are wood.
            for (int i = 0; i < points.Length; i++) AddTree(points[i], i == 2 || i == 4 ? ResourceKind.Coal : ResourceKind.Wood);
            foreach (var delta in Directions) AddTree(State.nest.position + delta, ResourceKind.Wood);
        }

        /// <summary>
        /// Adds a tree unless the cell is off the grid, on the train, a nest or already a tree;
        /// invalid cells are skipped silently.
        /// </summary>
        void AddTree(Vector2Int p, ResourceKind resource = ResourceKind.Wood)
        {
            if (!Inside(p) || TrainLayout.IsTrain(Config, p, 0) || State.nests.Exists(n => n.position == p) ||
                State.trees.Exists(t => t.position == p)) return;
            State.trees.Add(new TreeState { id = State.trees.Count, position = p, resource = resource });
        }

        /// <summary>
        /// Selects a crew member by index; an index outside the crew returns false and changes
        /// nothing.
        /// </summary>
        public bool SelectRobot(int index)
        {
            if (index < 0 || index >= State.robots.Count) return false;
            State.selectedRobotIndex = index; State.robot = State.robots[index]; SyncCardCount(); return true;
        }

        /// <summary>
        /// Switches the selected robot's active preset while editing is allowed. Both the old and
        /// new brains are interrupted, so each restarts cleanly and cards held only by the old
        /// cycle are released. Selecting the preset that is already active succeeds without change.
        /// </summary>
        public bool SelectPreset(int index)
        {
            var robot = State.robot;
            if (!CanEdit(robot) || index < 0 || index >= robot.presets.Count) return false;
            if (index == robot.activePreset) return true;
            Interrupt(robot.brain);
            robot.activePreset = index; robot.brain = robot.presets[index];
            Interrupt(robot.brain);
            robot.targetKind = TargetKind.None; robot.targetId = -1;
            robot.action = "Сборка " + robot.brain.name + " · запуск на следующем такте";
            robot.brain.explanation = "Сборка переключена · маршрут будет выбран на следующем такте";
            ReleaseUnusedCards(); SyncCardCount();
            Event(robot.displayName + ": включена сборка " + robot.brain.name + ".");
            return true;
        }

        /// <summary>
        /// Resets a brain's runtime to plan a new cycle and clears applied cards and applied reward
        /// ids, so ReleaseUnusedCards can return cards that only this cycle held.
        /// </summary>
        void Interrupt(BrainState brain)
        {
            var runtime = Runtime(brain);
            runtime.begin = true; runtime.rewarded = false; runtime.cursor = 0; runtime.appliedCards.Clear();
            foreach (var node in brain.nodes) node.appliedRewardCardId = -1;
            brain.activeNode = 0; brain.currentPath.Clear(); brain.plannedPath.Clear(); brain.replaying = false;
        }

        /// <summary>
        /// Lists the cards the selected robot may place. Carrots are a shared pool: a carrot is
        /// available if unused, unowned, bound to no preset of any robot, and held by no active
        /// cycle. Other cards are available if unowned, or owned by this robot and not bound in its
        /// active brain.
        /// </summary>
        public List<CardState> GetAvailableCards()
        {
            var result = new List<CardState>();
            foreach (var card in State.cards)
            {
                if (card.kind == CardKind.Carrot)
                {
                    if (!card.carrotUsed && card.ownerRobotId < 0 &&
                        !State.robots.Exists(robot => robot.presets.Exists(brain => Bound(brain, card.id)) ||
                        ActiveCarrotReference(robot, card.id))) result.Add(card);
                }
                else if (card.ownerRobotId < 0 || card.ownerRobotId == State.robot.id)
                {
                    if (!Bound(State.robot.brain, card.id)) result.Add(card);
                }
            }
            return result;
        }

        /// <summary>
        /// A card is bound when a node wants it as its reward carrot or as its non-empty command.
        /// </summary>
        static bool Bound(BrainState brain, int cardId)
        {
            return brain.nodes.Exists(n =>
                (n.desiredReward && n.rewardCardId == cardId) ||
                (n.desiredCommand != CommandKind.Empty && n.commandCardId == cardId));
        }

        /// <summary>
        /// Toggles a carrot on a node of the selected robot's active brain; node 0, the Start node,
        /// never takes one. Enabling plays the first available carrot through PlayCard. Disabling
        /// only clears the wish, and the applied reward lasts until BeginCycle starts the next
        /// cycle.
        /// </summary>
        public bool SetCarrot(int nodeId, bool enabled)
        {
            var robot = State.robot;
            if (!CanEdit(robot) || nodeId <= 0 || nodeId >= robot.brain.nodes.Count) return false;
            var node = robot.brain.nodes[nodeId];
            if (node.desiredReward == enabled) return true;
            if (enabled)
            {
                var available = GetAvailableCards().Find(c => c.kind == CardKind.Carrot);
                if (available == null) { Event("Свободных морковок нет."); return false; }
                return PlayCard(available.id, nodeId);
            }
            node.desiredReward = false; node.rewardCardId = -1;
            RefreshPending(robot.brain); ReleaseUnusedCards(); SyncCardCount();
            Event("Морковка снята. Изменение маршрута — со следующего цикла.");
            return true;
        }

        /// <summary>
        /// Places a card from the available set on the selected robot. Upgrade cards go to
        /// InstallUpgrade, where nodeId means the upgrade slot, and are not subject to CanEdit.
        /// Carrots need a node without a wished reward. Command cards need an editable, non-fixed
        /// node and must be Move, Ranged, Dash or Sweep. Node 0 is never a target. The card becomes
        /// owned by the robot and takes effect next cycle.
        /// </summary>
        public bool PlayCard(int cardId, int nodeId = -1)
        {
            var robot = State.robot;
            if (robot == null || robot.id < 0 || robot.lost) return false;
            var card = GetAvailableCards().Find(c => c.id == cardId);
            if (card == null) return false;
            if (card.kind == CardKind.Upgrade) return InstallUpgrade(robot, card, nodeId);
            if (!CanEdit(robot)) return false;
            if (nodeId <= 0 || nodeId >= robot.brain.nodes.Count) return false;
            var node = robot.brain.nodes[nodeId];
            if (card.kind == CardKind.Carrot)
            {
                if (node.desiredReward) return false;
                node.desiredReward = true; node.rewardCardId = card.id;
            }
            else if (card.kind == CardKind.Command)
            {
                if (!node.editableCommand || node.fixedCommand) return false;
                if (card.command != CommandKind.Move && card.command != CommandKind.Ranged &&
                    card.command != CommandKind.Dash && card.command != CommandKind.Sweep) return false;
                node.desiredCommand = card.command; node.commandCardId = card.id;
            }
            else return false;
            card.ownerRobotId = robot.id;
            RefreshPending(robot.brain); ReleaseUnusedCards(); SyncCardCount();
            Event("Карта установлена в сборку " + robot.brain.name + ". Изменения — со следующего цикла.");
            return true;
        }

        /// <summary>
        /// Clears a command-card wish from an editable slot; the node keeps its current command
        /// until the next cycle.
        /// </summary>
        public bool RemoveCommand(int nodeId)
        {
            var robot = State.robot;
            if (!CanEdit(robot) || nodeId <= 0 || nodeId >= robot.brain.nodes.Count) return false;
            var node = robot.brain.nodes[nodeId];
            if (!node.editableCommand || node.fixedCommand || node.desiredCommand == CommandKind.Empty) return false;
            node.desiredCommand = CommandKind.Empty; node.commandCardId = -1;
            RefreshPending(robot.brain); ReleaseUnusedCards(); SyncCardCount();
            Event("Команда снята. Слот освободится на следующем цикле.");
            return true;
        }

        /// <summary>
        /// Brains may be edited between stops, or at a stop before departure while the robot is
        /// still out working.
        /// </summary>
        bool CanEdit(RobotState robot)
        {
            return robot != null && robot.id >= 0 && !robot.lost && State.status == RunStatus.Playing &&
                   (State.preparing || (!State.departing && !State.journeyReady &&
                   !robot.evacuating && !robot.boarded));
        }

        /// <summary>
        /// Marks whether any node's desired reward or command differs from the one in use.
        /// </summary>
        static void RefreshPending(BrainState brain)
        {
            brain.pendingChanges = brain.nodes.Exists(n =>
                n.reward != n.desiredReward || n.command != n.desiredCommand);
        }

        /// <summary>
        /// Counts the carrots the selected robot could place; refreshed after every card change.
        /// </summary>
        void SyncCardCount()
        {
            State.carrotsAvailable = GetAvailableCards().FindAll(c => c.kind == CardKind.Carrot).Count;
        }

        /// <summary>
        /// Releases owned cards that nothing holds any more. A card stays owned while any preset of
        /// its owner binds it, or while the owner's active runtime uses it (carrots through
        /// ActiveCarrotReference, other cards through appliedCards). Cards whose owner is no longer
        /// in the crew are always released. Used carrots are deleted instead of returned.
        /// </summary>
        void ReleaseUnusedCards()
        {
            // Iterates a copy because used carrots are removed from State.cards.
            var cards = State.cards.ToArray();
            foreach (var card in cards)
            {
                if (card.ownerRobotId < 0) continue;
                var owner = State.robots.Find(r => r.id == card.ownerRobotId);
                if (owner != null && (owner.presets.Exists(b => Bound(b, card.id)) ||
                    (card.kind == CardKind.Carrot ? ActiveCarrotReference(owner, card.id) :
                    Runtime(owner.brain).appliedCards.Contains(card.id))))
                    continue;
                if (card.kind == CardKind.Carrot && card.carrotUsed) State.cards.Remove(card);
                else card.ownerRobotId = -1;
            }
        }

        /// <summary>
        /// A carrot counts as held by a running cycle only while its robot is out working at a stop
        /// and that cycle applied it.
        /// </summary>
        bool ActiveCarrotReference(RobotState owner, int cardId)
        {
            var runtime = Runtime(owner.brain);
            return !owner.evacuating && !owner.boarded && !State.preparing && !runtime.begin &&
                runtime.appliedCards.Contains(cardId);
        }

        /// <summary>
        /// A carrot still in use by its owner's current cycle although no preset binds it any more.
        /// </summary>
        bool CarrotAwaitingRelease(CardState card)
        {
            if (card.kind != CardKind.Carrot || card.ownerRobotId < 0) return false;
            var robot = State.robots.Find(r => r.id == card.ownerRobotId);
            return robot != null && !robot.presets.Exists(b => Bound(b, card.id)) &&
                ActiveCarrotReference(robot, card.id);
        }

        /// <summary>
        /// Card ids come from cardSerial, starting at 1; earnedAtTick records the current tick.
        /// </summary>
        CardState NewCard(CardKind kind, CommandKind command = CommandKind.Empty, UpgradeKind upgrade = UpgradeKind.ExpandedPack)
        {
            return new CardState { id = ++cardSerial, kind = kind, command = command, upgrade = upgrade, earnedAtTick = State.tick };
        }

        int UpgradeCount(RobotState robot, UpgradeKind kind) { return robot.upgrades.FindAll(u => u == kind).Count; }
        /// <summary>
        /// Backpack size: the kind's base capacity, at least 1, plus one per ExpandedPack. A Worker
        /// with base 3 and two packs holds 5.
        /// </summary>
        int Capacity(RobotState robot) { return Math.Max(1, robot.kind == RobotKind.Hauler ? Config.haulerBackpackCapacity : robot.kind == RobotKind.Roller ? Config.rollerBackpackCapacity : Config.backpackCapacity) + UpgradeCount(robot, UpgradeKind.ExpandedPack); }
        /// <summary>
        /// Heat a robot carries: wood units (cargo minus coal) at woodHeat plus coal units at
        /// coalHeat. Cargo 5 with 2 coal, woodHeat 1 and coalHeat 3 carries 3 + 6 = 9.
        /// </summary>
        float HeatOf(RobotState robot) { return (robot.cargo - robot.cargoCoal) * Math.Max(0f, Config.woodHeat) + robot.cargoCoal * Math.Max(0f, Config.coalHeat); }

        /// <summary>
        /// Adds experience and grants one shared card per xpPerCard threshold crossed. With
        /// xpPerCard 5, going from 4 to 11 XP moves the count of thresholds from 0 to 2 and grants
        /// two cards. Card kinds follow a fixed cycle of twelve driven by the run-wide cardsEarned
        /// count; slots 5, 8 and 11 fall to the default carrot.
        /// </summary>
        void GainExperience(RobotState robot, int amount)
        {
            int every = Math.Max(1, Config.xpPerCard); int before = robot.experience / every;
            robot.experience += Math.Max(0, amount);
            int awarded = robot.experience / every - before;
            for (int i = 0; i < awarded; i++)
            {
                CardState card;
                switch (State.cardsEarned % 12)
                {
                    case 0: card = NewCard(CardKind.Command, CommandKind.Move); break;
                    case 1: card = NewCard(CardKind.Upgrade); break;
                    case 2: card = NewCard(CardKind.Carrot); break;
                    case 3: card = NewCard(CardKind.Command, CommandKind.Ranged); break;
                    case 4: card = NewCard(CardKind.Upgrade, upgrade: UpgradeKind.EfficientAxe); break;
                    case 6: card = NewCard(CardKind.Command, CommandKind.Dash); break;
                    case 7: card = NewCard(CardKind.Upgrade, upgrade: UpgradeKind.LongLens); break;
                    case 9: card = NewCard(CardKind.Command, CommandKind.Sweep); break;
                    case 10: card = NewCard(CardKind.Upgrade, upgrade: UpgradeKind.LearningModule); break;
                    default: card = NewCard(CardKind.Carrot); break;
                }
                State.cards.Add(card); State.cardsEarned++;
                Event(robot.displayName + ": новая общая карта за " + every + " XP!");
            }
            SyncCardCount();
        }

        public void Whistle() { Whistle(State.selectedRobotIndex); }

        /// <summary>
        /// Recalls one robot. The call is ignored once the train has left or for an index outside
        /// the crew; a robot already boarded or evacuating raises no event.
        /// </summary>
        public void Whistle(int robotIndex)
        {
            if (State.status != RunStatus.Playing || State.journeyReady || robotIndex < 0 || robotIndex >= State.robots.Count) return;
            var robot = State.robots[robotIndex];
            if (Recall(robot)) { ReleaseUnusedCards(); SyncCardCount(); Event(robot.displayName + ": свисток! Груз зачтётся после входа на платформу."); }
        }

        /// <summary>
        /// Sets a robot evacuating. Returns false if it is already boarded or evacuating, so
        /// callers report only real changes.
        /// </summary>
        static bool Recall(RobotState robot)
        {
            if (robot.boarded || robot.evacuating) return false;
            robot.evacuating = true; robot.action = "СВИСТОК: к посадке!";
            robot.brain.explanation = "Аварийный отзыв: работа и обучение приостановлены";
            return true;
        }

        public void WhistleAll()
        {
            if (State.status != RunStatus.Playing || State.journeyReady) return;
            bool any = false;
            foreach (var robot in State.robots) any |= Recall(robot);
            if (any) { ReleaseUnusedCards(); SyncCardCount(); Event("Свисток! Все автоматоны возвращаются. Груз зачтётся после посадки."); }
        }

        /// <summary>
        /// Recalls the whole crew and starts departure. The train only starts moving on the next
        /// Step, because Step moves it only when departing was already set as the tick began.
        /// </summary>
        public bool Depart()
        {
            if (State.status != RunStatus.Playing || State.departing || State.journeyReady) return false;
            WhistleAll(); State.departing = true;
            Event("Поезд тронулся! Автоматоны ещё могут успеть на платформу.");
            return true;
        }

        /// <summary>
        /// Advances one tick at a stop and does nothing once the train has left. The order is
        /// fixed: time and collapse, plant growth, then (on departing ticks) boarding and one
        /// column of train movement, then each unboarded robot acts, then enemies, hull loss,
        /// automatic departure at time-out, and the leave-stop check.
        /// </summary>
        public void Step()
        {
            if (State.status != RunStatus.Playing || State.journeyReady) return;
            // Captured before this tick's actions, so a departure triggered during the tick moves
            // the train only from the next tick.
            bool departingBefore = State.departing;
            State.tick++;
            State.timeLeft = Math.Max(0, Config.stopTicks - State.tick);
            AdvanceCollapse();
            if (State.status != RunStatus.Playing) return;
            TickPlants();

            if (departingBefore)
            {
                // Evacuees already on a boarding cell board before the train moves away beneath
                // them.
                foreach (var robot in State.robots)
                    if (robot.evacuating && !robot.boarded) Board(robot);
                var movingRiders = new HashSet<int>();
                // Crawlers on train cells ride along even without having boarded; the set is taken
                // before trainOffset changes.
                foreach (var robot in State.robots)
                    if (robot.kind == RobotKind.Crawler && TrainLayout.IsTrain(Config, robot.position, State.trainOffset)) movingRiders.Add(robot.id);
                State.trainOffset++;
                State.furnace = TrainLayout.Furnace(Config, State.trainOffset);
                State.boarding = TrainLayout.Boarding(Config, State.trainOffset);
                // Riders shift with the train, so they keep their cell relative to it.
                foreach (var robot in State.robots)
                    if (robot.boarded || movingRiders.Contains(robot.id)) robot.position += Vector2Int.right;
            }

            // Boarded robots are passengers and do nothing. Others either evacuate or run one
            // brain node, then harvest any ready carrot under them.
            foreach (var robot in State.robots)
            {
                if (robot.boarded) continue;
                if (robot.evacuating) EvacuateStep(robot); else BrainStep(robot);
                CollectPlantAt(robot);
            }
            TickThreats();
            RefreshTrackedEnemies();
            if (State.hull <= 0) { Finish(false, "Вагон разрушен", "Враги добрались до пассажиров. Усильте защиту или завалите логова."); return; }
            // When the stop timer runs out, the train departs on its own.
            if (!State.departing && State.timeLeft <= 0) Depart();
            // Once the passenger start has passed the grid's right edge, every robot not boarded
            // is lost and the journey becomes ready. departingBefore ensures the train has moved
            // on this tick.
            if (State.departing && departingBefore && TrainLayout.PassengerStart(Config, State.trainOffset) >= Config.width)
            {
                foreach (var robot in State.robots.ToArray())
                    if (!robot.boarded) LoseRobot(robot.id, "Не успел на уходящий поезд");
                State.journeyReady = true;
                Event("Поезд ушёл со стоянки. На борту автоматонов: " + State.robots.Count + ".");
            }
            EvaluateRecoveryState();
        }

        /// <summary>
        /// After stopTicks, removes one column per tick from the left: with stopTicks 60 at tick
        /// 63, columns 0 to 2 are gone. Trees and enemies there die, nests there close for good,
        /// and robots there are lost unless riding the train.
        /// </summary>
        void AdvanceCollapse()
        {
            State.collapsedColumns = Mathf.Clamp(State.tick - Config.stopTicks, 0, Config.width);
            if (State.collapsedColumns == 0) return;
            foreach (var tree in State.trees) if (Collapsed(tree.position)) tree.alive = false;
            foreach (var enemy in State.enemies) if (Collapsed(enemy.position)) enemy.alive = false;
            foreach (var nest in State.nests) if (Collapsed(nest.position)) { nest.enabled = false; nest.open = false; nest.nextSpawnTick = int.MaxValue; }
            // Iterates a copy because LoseRobot removes robots from the list.
            foreach (var robot in State.robots.ToArray())
                if (!IsTrainRider(Config, State, robot) && Collapsed(robot.position)) LoseRobot(robot.id, "Остался на исчезнувшей клетке");
        }

        /// <summary>Pay to leave the currently visible stop and enter the journey generated by the next visit.</summary>
        public bool CompleteTravel()
        {
            // Only valid once the train has left the stop.
            if (State.status != RunStatus.Playing || !State.journeyReady) return false;
            // The tutorial will not leave its first stop until the kit Miner is built, as long as
            // another stop exists.
            if (Config.tutorialMode && State.stopIndex == 0 && !State.firstMinerBuilt && State.stopIndex + 1 < itinerary.Count) return false;
            // Usually BeginPreparation has already paid, in which case PayTravel charges nothing.
            if (!PayTravel()) return false;
            // Captured before LoadStop replaces State.
            float paid = State.lastTravelCost, left = State.TotalFuel;
            State.journeyReady = false; State.preparing = false;
            int next = State.stopIndex + 1;
            EnsureRogueMap(next, State.passengerCars);
            if (next < itinerary.Count)
            {
                var previous = State; LoadStop(next, previous);
                Event("Стоянка «" + State.stopName + "». Перегон стоил " + paid + "; осталось " + left + ".");
                return true;
            }
            // With no stop left the run is won; the method returns false because no new stop was
            // loaded.
            Finish(true, "Не дали погаснуть", "Поезд прошёл маршрут. Осталось топлива: " + left + ".");
            return false;
        }

        /// <summary>
        /// Runs at most one node of a robot's active brain per tick. A new cycle is planned first
        /// when begin is set, and an empty plan does nothing. Each visited node's command runs, not
        /// only the final one, and a node carrying a carrot consumes it and grants 1 XP. Finishing
        /// the plan ends the cycle.
        /// </summary>
        void BrainStep(RobotState robot)
        {
            if (robot.kind == RobotKind.Hauler)
            {
                // Haulers skip ticks while their cooldown runs, then reset it, as set up in
                // BuildRobot.
                if (robot.nodeCooldown > 0) { robot.nodeCooldown--; return; }
                robot.nodeCooldown = Math.Max(1, Config.haulerNodeTicks) - 1;
            }
            var brain = robot.brain;
            var runtime = Runtime(brain);
            if (runtime.begin) BeginCycle(robot);
            if (runtime.cursor >= brain.plannedPath.Count) return;

            int id = brain.plannedPath[runtime.cursor++];
            brain.activeNode = id; brain.currentPath.Add(id);
            var node = brain.nodes[id];
            runtime.rewarded |= node.reward;
            Sound(node.reward ? GameSoundCue.Reward : GameSoundCue.Network, robot);
            // The carrot is only flagged used. It stays with its node while bound, and
            // ReleaseUnusedCards deletes it once nothing binds or holds it.
            if (node.reward) { var card = State.cards.Find(c => c.kind == CardKind.Carrot && c.id == node.appliedRewardCardId); if (card != null) card.carrotUsed = true; GainExperience(robot, 1); }
            Execute(robot, node.command);
            if (runtime.cursor == brain.plannedPath.Count) EndCycle(robot);
        }

        /// <summary>
        /// Plans one cycle. Pending edits are applied here: rewards and commands take their wished
        /// values, and the cards in use are recorded. A command change clears the remembered path
        /// and edge memory, so learning restarts under the new commands. The planner replays the
        /// remembered path when the last cycle was rewarded and no remembered node now carries a
        /// carrot; otherwise it picks each edge with ChooseNext until it reaches a leaf.
        /// </summary>
        void BeginCycle(RobotState robot)
        {
            var brain = robot.brain; var runtime = Runtime(brain);
            bool changed = false; runtime.appliedCards.Clear();
            foreach (var node in brain.nodes)
            {
                node.reward = node.desiredReward;
                node.appliedRewardCardId = node.reward ? node.rewardCardId : -1;
                if (node.reward && node.rewardCardId >= 0) runtime.appliedCards.Add(node.rewardCardId);
                if (node.desiredCommand != CommandKind.Empty && node.commandCardId >= 0) runtime.appliedCards.Add(node.commandCardId);
                if (node.command != node.desiredCommand)
                {
                    node.command = node.desiredCommand;
                    node.label = node.command == CommandKind.Move ? "Шаг к цели" : node.command == CommandKind.Ranged ? "Попутный выстрел" : node.command == CommandKind.Dash ? "Рывок" : node.command == CommandKind.Sweep ? "Круговой удар" : "Пустой слот";
                    changed = true;
                }
            }
            if (changed) { runtime.lastRewarded = false; brain.rememberedPath.Clear(); brain.edgeMemory.Clear(); }
            brain.pendingChanges = false;
            brain.currentPath.Clear(); brain.plannedPath.Clear(); brain.activeNode = 0; runtime.cursor = 0;
            runtime.rewarded = false; runtime.begin = false;
            bool rememberedReward = brain.rememberedPath.Exists(id => brain.nodes[id].reward);
            brain.replaying = runtime.lastRewarded && brain.rememberedPath.Count > 0 && !rememberedReward;
            int from = 0, rememberedIndex = 0;
            // The step bound equals the node count; no path in an acyclic graph is longer.
            for (int step = 0; step < brain.nodes.Count; step++)
            {
                int next = -1;
                if (brain.replaying && rememberedIndex < brain.rememberedPath.Count)
                {
                    int remembered = brain.rememberedPath[rememberedIndex++];
                    // A remembered step is followed only while it is still an edge from the
                    // current node and no sibling carries a carrot. The first mismatch ends replay
                    // for the rest of the plan.
                    if (Array.IndexOf(brain.nodes[from].next, remembered) >= 0 && IsConfiguredNode(brain, remembered) && !HasRewardedAlternative(brain, from, remembered)) next = remembered;
                    else brain.replaying = false;
                }
                if (next < 0) next = ChooseNext(brain, from);
                if (next < 0) break;
                brain.plannedPath.Add(next); from = next; if (brain.nodes[next].next.Length == 0) break;
            }
            if (brain.plannedPath.Count > 0)
            {
                // The final node's command becomes the intention that Move steps head for, and its
                // target is chosen now.
                runtime.intention = brain.nodes[brain.plannedPath[brain.plannedPath.Count - 1]].command;
                SelectIntentTarget(robot, runtime.intention);
                brain.explanation = (brain.replaying ? "Повтор по памяти · " : "Маршрут: ") + brain.nodes[from].label;
            }
            ReleaseUnusedCards(); SyncCardCount();
        }

        /// <summary>
        /// Picks the next node from a node's edges: a carrot node first, then the higher edge
        /// memory (clamped to 0..memoryWeight), then a seeded random choice among ties. From node 0
        /// with edges 1, 2 and 3: a carrot on 2 picks 2; with no carrot and memory only on 0:1 it
        /// picks 1; with all equal it picks one of the three at random. Returns -1 when there is no
        /// edge.
        /// </summary>
        int ChooseNext(BrainState brain, int from)
        {
            var best = new List<int>(); int bestReward = -1; float bestMemory = -1f;
            foreach (int next in brain.nodes[from].next)
            {
                if (!IsConfiguredNode(brain, next)) continue;
                int reward = brain.nodes[next].reward ? 1 : 0;
                brain.edgeMemory.TryGetValue(EdgeKey(from, next), out float memory);
                memory = Mathf.Clamp(memory, 0f, Math.Max(0f, Config.memoryWeight));
                if (reward > bestReward || (reward == bestReward && memory > bestMemory))
                {
                    best.Clear(); best.Add(next); bestReward = reward; bestMemory = memory;
                }
                else if (reward == bestReward && memory == bestMemory) best.Add(next);
            }
            if (best.Count == 0) return -1;
            return best.Count == 1 ? best[0] : best[NextRandom(best.Count)];
        }

        /// <summary>
        /// Only checks that the id indexes the node list.
        /// </summary>
        static bool IsConfiguredNode(BrainState brain, int id)
        {
            return id >= 0 && id < brain.nodes.Count;
        }

        /// <summary>
        /// True when the remembered node has no carrot but another edge from the same node does, so
        /// replay gives way to the carrot.
        /// </summary>
        static bool HasRewardedAlternative(BrainState brain, int from, int remembered)
        {
            if (brain.nodes[remembered].reward) return false;
            foreach (int next in brain.nodes[from].next)
                if (next != remembered && IsConfiguredNode(brain, next) && brain.nodes[next].reward) return true;
            return false;
        }

        /// <summary>
        /// Closes a cycle. Edge memory is rebuilt from scratch: a rewarded cycle stores its path as
        /// rememberedPath and gives each edge on it, starting from node 0, the full memoryWeight;
        /// an unrewarded cycle forgets everything. Every cycle grants 1 XP plus one per
        /// LearningModule, and begin makes the next BrainStep plan again.
        /// </summary>
        void EndCycle(RobotState robot)
        {
            var brain = robot.brain; var runtime = Runtime(brain);
            brain.cycles++;
            brain.edgeMemory.Clear(); runtime.lastRewarded = runtime.rewarded;
            if (runtime.rewarded)
            {
                brain.rememberedPath = new List<int>(brain.currentPath);
                int from = 0;
                foreach (int to in brain.currentPath)
                {
                    brain.edgeMemory[EdgeKey(from, to)] = Math.Max(0f, Config.memoryWeight);
                    from = to;
                }
            }
            else brain.rememberedPath.Clear();
            runtime.begin = true;
            GainExperience(robot, 1 + UpgradeCount(robot, UpgradeKind.LearningModule));
            ReleaseUnusedCards(); SyncCardCount();
        }

        /// <summary>
        /// Edge memory key: 4:7 for the edge from node 4 to node 7.
        /// </summary>
        static string EdgeKey(int from, int to) { return from + ":" + to; }

        /// <summary>
        /// Runs one command for a robot: card commands first, then kind-specific commands, then the
        /// shared ones. Move re-picks its target on every step toward the cycle's intention,
        /// reports when already in range, and otherwise takes one breadth-first step.
        /// </summary>
        void Execute(RobotState robot, CommandKind command)
        {
            if (ExecuteExtendedCommand(robot, command)) return;
            if (ExecuteSpecialist(robot, command)) return;
            switch (command)
            {
                case CommandKind.Empty: robot.action = "Пустая нода · ожидание"; break;
                case CommandKind.Move:
                    if (robot.kind == RobotKind.Hauler) { MoveHauler(robot); break; }
                    SelectIntentTarget(robot, Runtime(robot.brain).intention);
                    if (robot.targetKind == TargetKind.None) { robot.action = "Нет доступной цели"; break; }
                    if (InTargetRange(robot, robot.position))
                    {
                        // A robot at the furnace whose cargo cannot fit reports why it waits.
                        robot.action = robot.targetKind == TargetKind.Furnace && robot.cargo > 0 && !CargoFitsFurnace(robot) ? FurnaceWaitingReason() : "У цели · жду действия";
                        break;
                    }
                    if (!FindStep(robot.position, p => InTargetRange(robot, p), robot.id, -1, out var step)) { robot.action = "Путь перекрыт"; break; }
                    WalkTo(robot, step); robot.action = robot.targetKind == TargetKind.Furnace ? "Шаг к печи" : robot.targetKind == TargetKind.Tree ? "Шаг к ресурсу" : robot.targetKind == TargetKind.Nest ? "Шаг к логову" : robot.targetKind == TargetKind.Rock ? "Шаг к скале" : "Шаг к врагу";
                    break;
                case CommandKind.Work: Work(robot); break;
                case CommandKind.Melee: Melee(robot); break;
                case CommandKind.Ranged: Ranged(robot); break;
                case CommandKind.SealNest: SealNest(robot); break;
                case CommandKind.PushTrain: PushTrain(robot); break;
                case CommandKind.Charge: Charge(robot); break;
                case CommandKind.BreakRock: BreakRock(robot); break;
            }
        }

        /// <summary>
        /// Chooses the target a Move should approach for an intention. Specialists and Haulers use
        /// their own rules; others target work, a melee enemy, the nearest nest or the nearest
        /// rock.
        /// </summary>
        void SelectIntentTarget(RobotState robot, CommandKind intention)
        {
            if (SelectSpecialistTarget(robot, intention)) return;
            if (robot.kind == RobotKind.Hauler) { SelectHaulerTarget(robot, intention); return; }
            if (intention == CommandKind.Work) { SelectWorkTarget(robot); return; }
            if (intention == CommandKind.Melee) { SelectMeleeTarget(robot); return; }
            if (intention == CommandKind.SealNest) { var nest = FindNest(robot); SetTarget(robot, nest == null ? TargetKind.None : TargetKind.Nest, nest == null ? -1 : nest.id, nest == null ? robot.position : nest.position); return; }
            if (intention == CommandKind.BreakRock) { var rock = FindRock(robot); SetTarget(robot, rock == null ? TargetKind.None : TargetKind.Rock, -1, rock ?? robot.position); }
        }

        /// <summary>
        /// Work target: the furnace when the backpack is full; else the nearest reachable resource
        /// of the robot's type; else the furnace if carrying anything; else none.
        /// </summary>
        void SelectWorkTarget(RobotState robot)
        {
            if (robot.cargo >= Capacity(robot)) { SetTarget(robot, TargetKind.Furnace, -1, State.furnace); return; }
            var tree = FindResource(robot);
            if (tree != null) { SetTarget(robot, TargetKind.Tree, tree.id, tree.position); return; }
            SetTarget(robot, robot.cargo > 0 ? TargetKind.Furnace : TargetKind.None, -1, State.furnace);
        }

        static void SetTarget(RobotState robot, TargetKind kind, int id, Vector2Int position)
        {
            robot.targetKind = kind; robot.targetId = id; robot.targetPosition = position;
        }

        /// <summary>
        /// Miners gather coal and every other kind gathers wood. The nearest reachable tree wins.
        /// Unreachable trees score int.MaxValue and are never chosen, and ties keep the earlier
        /// tree.
        /// </summary>
        TreeState FindResource(RobotState robot)
        {
            var resource = robot.kind == RobotKind.Miner ? ResourceKind.Coal : ResourceKind.Wood;
            var distances = ReachableDistances(robot);
            TreeState chosen = null; int best = int.MaxValue;
            foreach (var tree in State.trees)
            {
                if (!tree.alive || tree.resource != resource || Collapsed(tree.position)) continue;
                int distance = ApproachDistance(distances, tree.position);
                if (distance < best) { best = distance; chosen = tree; }
            }
            return chosen;
        }

        /// <summary>
        /// Nearest enemy by walking distance to its own cell or any of its eight neighbours.
        /// </summary>
        EnemyState FindEnemy(RobotState robot)
        {
            var distances = ReachableDistances(robot);
            EnemyState chosen = null; int best = int.MaxValue;
            foreach (var enemy in State.enemies)
            {
                if (!enemy.alive || Collapsed(enemy.position)) continue;
                int distance = MeleeApproachDistance(distances, enemy.position);
                if (distance < best) { best = distance; chosen = enemy; }
            }
            return chosen;
        }

        /// <summary>
        /// Keeps the current enemy target while it lives and is not in a collapsed column; only
        /// then looks for the nearest.
        /// </summary>
        EnemyState SelectMeleeTarget(RobotState robot)
        {
            var current = robot.targetKind == TargetKind.Enemy
                ? State.enemies.Find(e => e.id == robot.targetId && e.alive && !Collapsed(e.position))
                : null;
            var chosen = current ?? FindEnemy(robot);
            SetTarget(robot, chosen == null ? TargetKind.None : TargetKind.Enemy,
                chosen == null ? -1 : chosen.id, chosen == null ? robot.position : chosen.position);
            return chosen;
        }

        /// <summary>
        /// After enemies move, each robot chasing one follows its new cell, or drops the target if
        /// the enemy is gone. Evacuating and boarded robots are left alone.
        /// </summary>
        void RefreshTrackedEnemies()
        {
            foreach (var robot in State.robots)
            {
                if (robot.targetKind != TargetKind.Enemy || robot.evacuating || robot.boarded) continue;
                var enemy = State.enemies.Find(e => e.id == robot.targetId && e.alive && !Collapsed(e.position));
                if (enemy != null) robot.targetPosition = enemy.position;
                else SetTarget(robot, TargetKind.None, -1, robot.position);
            }
        }

        /// <summary>
        /// Enemies count as in range from all eight neighbours; other targets only from the four
        /// orthogonal neighbours or the target cell itself.
        /// </summary>
        static bool InTargetRange(RobotState robot, Vector2Int position)
        {
            return robot.targetKind == TargetKind.Enemy
                ? MeleeAdjacent(position, robot.targetPosition)
                : Adjacent(position, robot.targetPosition);
        }

        static bool MeleeAdjacent(Vector2Int a, Vector2Int b)
        {
            return Math.Max(Math.Abs(a.x - b.x), Math.Abs(a.y - b.y)) <= 1;
        }

        /// <summary>
        /// Minimum walking distance to the target or any of its eight neighbours, or int.MaxValue
        /// if none is reachable.
        /// </summary>
        static int MeleeApproachDistance(Dictionary<Vector2Int, int> distances, Vector2Int target)
        {
            int best = int.MaxValue;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (distances.TryGetValue(target + new Vector2Int(dx, dy), out int distance))
                        best = Math.Min(best, distance);
            return best;
        }

        NestState FindNest(RobotState robot)
        {
            var distances = ReachableDistances(robot); NestState chosen = null; int best = int.MaxValue;
            foreach (var nest in State.nests)
            {
                if (!nest.enabled || nest.sealedPermanently || Collapsed(nest.position)) continue;
                int distance = ApproachDistance(distances, nest.position);
                if (distance < best) { best = distance; chosen = nest; }
            }
            return chosen;
        }

        /// <summary>
        /// Breadth-first distances from the robot to every cell it can walk to. The start cell is
        /// always present with 0, even if something else stands there.
        /// </summary>
        Dictionary<Vector2Int, int> ReachableDistances(RobotState robot)
        {
            var result = new Dictionary<Vector2Int, int> { [robot.position] = 0 };
            var frontier = new Queue<Vector2Int>(); frontier.Enqueue(robot.position);
            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();
                foreach (var next in WalkNeighbours(current, robot.id))
                {
                    if (result.ContainsKey(next) || Blocked(next, robot.id, -1)) continue;
                    result[next] = result[current] + 1; frontier.Enqueue(next);
                }
            }
            return result;
        }

        /// <summary>
        /// Walking distance to stand on or beside a target. Because trees, rocks and nests block
        /// walking, usually only the orthogonal neighbours count.
        /// </summary>
        static int ApproachDistance(Dictionary<Vector2Int, int> distances, Vector2Int target)
        {
            int best = int.MaxValue;
            if (distances.TryGetValue(target, out int inside)) best = inside;
            foreach (var delta in Directions)
                if (distances.TryGetValue(target + delta, out int outside)) best = Math.Min(best, outside);
            return best;
        }

        /// <summary>
        /// One Work action: unload at the furnace or strike the target resource, both from an
        /// orthogonal neighbour. A resource is felled once its health reaches zero, and its yield
        /// fills the backpack up to capacity.
        /// </summary>
        void Work(RobotState robot)
        {
            SelectWorkTarget(robot);
            if (robot.targetKind == TargetKind.None) { robot.action = "Доступные ресурсы закончились"; return; }
            if (!Adjacent(robot.position, robot.targetPosition)) { robot.action = robot.targetKind == TargetKind.Furnace ? "Печь далеко" : "Ресурс далеко"; return; }
            if (robot.targetKind == TargetKind.Furnace) { UnloadFurnace(robot); return; }
            var tree = State.trees.Find(t => t.id == robot.targetId); if (tree == null || !tree.alive) return;
            tree.health -= Math.Max(1, Config.attackDamage);
            Sound(tree.resource == ResourceKind.Coal ? GameSoundCue.Coal : GameSoundCue.Wood, robot, tree.position);
            robot.action = tree.resource == ResourceKind.Coal ? "Добываю уголь" : "Удар по дереву";
            if (tree.health > 0) return;
            tree.alive = false;
            // Yield, multiplied by one plus the number of EfficientAxe upgrades for wood only, is
            // cut to the free space. With yield 2, one axe, capacity 5 and cargo 2, the robot
            // gains min(3, 4) = 3; the rest is lost.
            int amount = Math.Min(Capacity(robot) - robot.cargo, Math.Max(1, tree.yieldAmount) * (tree.resource == ResourceKind.Coal ? 1 : 1 + UpgradeCount(robot, UpgradeKind.EfficientAxe)));
            robot.cargo += Math.Max(0, amount);
            if (tree.resource == ResourceKind.Coal) robot.cargoCoal += Math.Max(0, amount); else State.felledTrees++;
            robot.action = (tree.resource == ResourceKind.Coal ? "Уголь добыт" : "Дерево добыто") + " · " + robot.cargo + "/" + Capacity(robot);
            SelectWorkTarget(robot);
        }

        /// <summary>
        /// True if at least one whole unit of coal or wood fits, with a 0.001 rounding margin.
        /// </summary>
        bool CargoFitsFurnace(RobotState robot)
        {
            float space = FuelCapacity - State.heat + 0.001f;
            return robot.cargoCoal > 0 && Math.Max(0f, Config.coalHeat) <= space ||
                   robot.cargo > robot.cargoCoal && Math.Max(0f, Config.woodHeat) <= space;
        }

        string FurnaceWaitingReason()
        {
            return State.heat + 0.001f >= FuelCapacity ? "Печь заполнена · груз сохранён" : "В печи мало места · груз сохранён";
        }

        /// <summary>
        /// Unloads whole units, coal before wood, while each unit's heat fits. With capacity 20,
        /// heat 15, coalHeat 3, woodHeat 1 and cargo 4 including 2 coal: one coal fits (18), the
        /// second does not, then two wood fit (20). So 3 units and 5 heat go in, and one coal stays
        /// aboard. Afterwards Haulers re-target their charge and other non-Rollers their work.
        /// </summary>
        void UnloadFurnace(RobotState robot)
        {
            if (robot.cargo <= 0) { robot.action = "Рюкзак пуст"; return; }
            int delivered = 0;
            float heat = 0f;
            while (robot.cargoCoal > 0)
            {
                float space = FuelCapacity - State.heat + 0.001f;
                float value = Math.Max(0f, Config.coalHeat);
                if (value > space) break;
                robot.cargoCoal--; robot.cargo--; delivered++;
                heat += value; State.heat += value;
            }
            while (robot.cargo > robot.cargoCoal)
            {
                float space = FuelCapacity - State.heat + 0.001f;
                float value = Math.Max(0f, Config.woodHeat);
                if (value > space) break;
                robot.cargo--; delivered++;
                heat += value; State.heat += value;
            }
            // Clamps any overshoot allowed by the rounding margin.
            State.heat = Math.Min(FuelCapacity, State.heat);
            robot.delivered += delivered; robot.deliveredHeat += heat;
            robot.action = delivered > 0 ? "В печь: +" + heat + " топлива" : FurnaceWaitingReason();
            if (delivered > 0)
            {
                Sound(GameSoundCue.Unload, robot, State.furnace);
                Event(robot.displayName + ": в печь добавлено " + heat + " топлива.");
            }
            if (robot.kind == RobotKind.Hauler) SelectHaulerTarget(robot, CommandKind.Charge);
            else if (robot.kind != RobotKind.Roller) SelectWorkTarget(robot);
        }

        /// <summary>
        /// Only Miners look for rocks; the nearest reachable one wins.
        /// </summary>
        Vector2Int? FindRock(RobotState robot)
        {
            if (robot.kind != RobotKind.Miner) return null;
            var distances = ReachableDistances(robot); Vector2Int? chosen = null; int best = int.MaxValue;
            foreach (var rock in State.rocks)
            {
                if (Collapsed(rock)) continue;
                int distance = ApproachDistance(distances, rock);
                if (distance < best) { best = distance; chosen = rock; }
            }
            return chosen;
        }

        /// <summary>
        /// Breaks the nearest rock when orthogonally adjacent, granting rockExperience.
        /// </summary>
        void BreakRock(RobotState robot)
        {
            var rock = FindRock(robot);
            if (rock == null) { SetTarget(robot, TargetKind.None, -1, robot.position); robot.action = "Доступных скал нет"; return; }
            SetTarget(robot, TargetKind.Rock, -1, rock.Value);
            if (!Adjacent(robot.position, rock.Value)) { robot.action = "Скала далеко"; return; }
            if (!State.rocks.Remove(rock.Value)) return;
            Sound(GameSoundCue.RockBreak, robot, rock.Value);
            GainExperience(robot, Math.Max(0, Config.rockExperience));
            SetTarget(robot, TargetKind.None, -1, robot.position);
            robot.action = "Скала разбита";
            Event("Шахтёр разбил скалу и освободил проход.");
        }

        /// <summary>
        /// Xorshift step with shifts 13, 17 and 5 on the state read as unsigned, then a value in
        /// 0..count-1. count must be positive; ChooseNext calls this only with two or more ties.
        /// </summary>
        int NextRandom(int count)
        {
            unchecked
            {
                uint v = (uint)randomState; v ^= v << 13; v ^= v >> 17; v ^= v << 5;
                randomState = (int)v; return (int)(v % (uint)count);
            }
        }

        /// <summary>
        /// Strikes the target enemy from any of the eight neighbouring cells, for at least one
        /// damage.
        /// </summary>
        void Melee(RobotState robot)
        {
            var enemy = SelectMeleeTarget(robot);
            if (enemy == null) { robot.action = "Врагов нет"; return; }
            if (!MeleeAdjacent(robot.position, enemy.position)) { robot.action = "Враг далеко"; return; }
            enemy.health -= Math.Max(1, Config.attackDamage);
            robot.action = "Удар по врагу";
            Sound(GameSoundCue.Melee, robot, enemy.position);
            if (enemy.health <= 0) { enemy.alive = false; State.enemiesDefeated++; robot.action = "Враг повержен"; SetTarget(robot, TargetKind.None, -1, robot.position); Event("Работяга уничтожил врага."); }
        }

        /// <summary>
        /// Shoots the closest living enemy within 3 cells of Manhattan distance, plus one per
        /// LongLens, for one damage, without changing the robot's target.
        /// </summary>
        void Ranged(RobotState robot)
        {
            int range = 3 + UpgradeCount(robot, UpgradeKind.LongLens);
            // Starting best at range + 1 makes range the largest accepted distance.
            EnemyState chosen = null; int best = range + 1;
            foreach (var enemy in State.enemies)
            {
                if (!enemy.alive) continue; int distance = Distance(robot.position, enemy.position);
                if (distance < best) { best = distance; chosen = enemy; }
            }
            if (chosen == null) { robot.action = "Выстрел: враг вне радиуса " + range; return; }
            robot.lastShotTick = State.tick; robot.lastShotTarget = chosen.position;
            Sound(GameSoundCue.Shot, robot);
            chosen.health--;
            robot.action = "Попутный выстрел";
            if (chosen.health <= 0) { chosen.alive = false; State.enemiesDefeated++; Event("Попутный выстрел уничтожил врага. Основная цель сохранена."); }
        }

        /// <summary>
        /// Seals the nearest reachable nest for good when orthogonally adjacent; a sealed nest
        /// never opens again.
        /// </summary>
        void SealNest(RobotState robot)
        {
            var nest = FindNest(robot);
            if (nest == null) { SetTarget(robot, TargetKind.None, -1, robot.position); robot.action = "Доступных логов нет"; return; }
            SetTarget(robot, TargetKind.Nest, nest.id, nest.position);
            if (!Adjacent(robot.position, nest.position)) { robot.action = "Логово далеко"; return; }
            nest.sealedPermanently = true; nest.open = false; nest.nextSpawnTick = int.MaxValue;
            Sound(GameSoundCue.SealNest, robot, nest.position);
            SetTarget(robot, TargetKind.None, -1, robot.position);
            robot.action = "Логово завалено навсегда";
            Event("Шахтёр завалил логово. Новые враги из него больше не выйдут.");
        }

        /// <summary>
        /// Runs nests and enemies for one tick. A closed nest opens when a neighbouring cell is
        /// freed, with its first spawn delayed. An open nest spawns on schedule while below
        /// maxEnemies and with a free neighbour. Enemies next to the passenger car attack on ticks
        /// that are multiples of enemyAttackTicks; the rest move one step toward the car on
        /// multiples of enemyMoveTicks.
        /// </summary>
        void TickThreats()
        {
            foreach (var nest in State.nests)
            {
                if (!nest.enabled || nest.sealedPermanently) continue;
                // The first spawn comes after half the spawn interval, but at least 3 ticks:
                // enemySpawnTicks 10 gives 5.
                if (!nest.open && NestSealBroken(nest)) { nest.open = true; nest.nextSpawnTick = State.tick + Math.Max(3, Config.enemySpawnTicks / 2); Event("Открылось логово! Первый враг через " + (nest.nextSpawnTick - State.tick) + " тактов."); }
                // No enemies spawn while departing, but the timer below still advances.
                if (nest.open && State.tick >= nest.nextSpawnTick && !State.departing)
                {
                    if (State.enemies.FindAll(e => e.alive).Count < Config.maxEnemies && FindSpawn(nest, out var spawn))
                    { State.enemies.Add(new EnemyState { id = ++enemySerial, position = spawn, health = Math.Max(1, Config.enemyHealth) }); Event("Из логова вышел враг."); }
                    // The next attempt is scheduled even when this spawn failed.
                    nest.nextSpawnTick = State.tick + Math.Max(1, Config.enemySpawnTicks);
                }
            }
            foreach (var enemy in State.enemies)
            {
                if (!enemy.alive) continue;
                if (BesidePassenger(enemy.position))
                {
                    if (State.tick % Math.Max(1, Config.enemyAttackTicks) == 0)
                    {
                        int previous = State.hull;
                        // Hull never goes below zero, and the hit sound plays only when hull
                        // actually fell.
                        State.hull = Math.Max(0, State.hull - Config.enemyDamage);
                        if (State.hull < previous) Sound(GameSoundCue.HullHit, null, enemy.position);
                        Event("Враг бьёт пассажирский вагон: −" + Config.enemyDamage + ".");
                    }
                    continue;
                }
                if (State.tick % Math.Max(1, Config.enemyMoveTicks) != 0) continue;
                if (FindStep(enemy.position, BesidePassenger, -1, enemy.id, out var step)) enemy.position = step;
            }
        }

        /// <summary>
        /// A nest opens once any orthogonal neighbour inside the grid is free of static obstacles;
        /// robots and enemies there do not keep it closed.
        /// </summary>
        bool NestSealBroken(NestState nest)
        {
            foreach (var delta in Directions)
            {
                var p = nest.position + delta;
                if (Inside(p) && !StaticBlocked(p, false)) return true;
            }
            return false;
        }

        /// <summary>
        /// First free orthogonal cell in Directions order. When all are blocked, position is left
        /// at the last candidate.
        /// </summary>
        bool FindSpawn(NestState nest, out Vector2Int position)
        {
            position = nest.position;
            foreach (var delta in Directions)
            {
                position = nest.position + delta;
                if (!Blocked(position, -1, -1)) return true;
            }
            return false;
        }

        /// <summary>
        /// One evacuation step. Specialists use their own rules and Haulers head for the hitch.
        /// Other robots board when on a platform; otherwise they try to meet the departing train,
        /// and failing that walk toward any platform cell. That walk is the only option before
        /// departure, because the intercept search needs the train to be departing.
        /// </summary>
        void EvacuateStep(RobotState robot)
        {
            if (TrySpecialistEvacuation(robot)) return;
            if (robot.kind == RobotKind.Hauler) { EvacuateHauler(robot); return; }
            if (OnPlatform(robot.position)) { Board(robot); return; }
            if (!FindBoardingIntercept(robot, out var next))
            {
            if (!FindStep(robot.position, OnPlatform, robot.id, -1, out next)) { robot.action = "Не могу добраться до платформы"; return; }
            }
            robot.action = next == robot.position ? "Жду подхода свободной платформы" : "Бегу к посадке!";
            WalkTo(robot, next);
            if (OnPlatform(robot.position)) Board(robot);
        }

        /// <summary>
        /// Turns a robot on a free boarding cell into a passenger. Carried cargo is credited
        /// straight to bonus fuel and recoveredFuel, so the furnace's free space does not limit it,
        /// and the backpack empties.
        /// </summary>
        void Board(RobotState robot)
        {
            if (robot.boarded || !BoardingCellAt(robot, robot.position, State.trainOffset) ||
                BoardingAlliesBlock(robot, robot.position, State.trainOffset)) return;
            float heat = HeatOf(robot); int delivered = robot.cargo;
            robot.boarded = true;
            State.bonusFuel += heat;
            State.recoveredFuel += heat;
            robot.delivered += delivered; robot.deliveredHeat += heat;
            robot.cargo = robot.cargoCoal = 0;
            robot.action = "На борту";
            Sound(GameSoundCue.Boarding, robot);
            Event(robot.displayName + (robot.kind == RobotKind.Hauler ? " на задней сцепке!" : " на платформе!") + (heat > 0 ? " В резерв добавлено " + heat + " топлива." : ""));
        }

        bool OnPlatform(Vector2Int p) { return Inside(p) && TrainLayout.IsPlatform(Config, p, State.trainOffset); }

        /// <summary>
        /// True when a cell is on or orthogonally next to an in-grid rail cell between
        /// PassengerStart and PlatformStart; enemies there attack.
        /// </summary>
        bool BesidePassenger(Vector2Int p)
        {
            for (int x = TrainLayout.PassengerStart(Config, State.trainOffset);
                 x < TrainLayout.PlatformStart(Config, State.trainOffset); x++)
                if (x >= 0 && x < Config.width && Adjacent(p, new Vector2Int(x, TrainLayout.RailY(Config)))) return true;
            return false;
        }

        /// <summary>
        /// Breadth-first search for the first step of a shortest path to any goal cell. A start
        /// already at a goal returns true with next equal to start. Otherwise the path is walked
        /// back through cameFrom to the cell right after start.
        /// </summary>
        bool FindStep(Vector2Int start, Predicate<Vector2Int> isGoal, int robotId, int enemyId, out Vector2Int next)
        {
            next = start;
            if (isGoal(start)) return true;
            var frontier = new Queue<Vector2Int>(); var cameFrom = new Dictionary<Vector2Int, Vector2Int>();
            frontier.Enqueue(start); cameFrom[start] = start;
            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();
                foreach (var candidate in WalkNeighbours(current, robotId))
                {
                    if (cameFrom.ContainsKey(candidate) || Blocked(candidate, robotId, enemyId)) continue;
                    cameFrom[candidate] = current;
                    if (isGoal(candidate))
                    {
                        next = candidate;
                        while (cameFrom[next] != start) next = cameFrom[next];
                        return true;
                    }
                    frontier.Enqueue(candidate);
                }
            }
            return false;
        }

        /// <summary>
        /// forRobot = true lets robots stand on platform cells, even collapsed ones or ones that are
        /// part of the train.
        /// </summary>
        bool StaticBlocked(Vector2Int p, bool forRobot)
        {
            // Off-grid cells block everyone.
            if (!Inside(p)) return true;
            // Collapsed cells and train cells block, except platform cells when testing for a
            // robot.
            if (Collapsed(p) && (!forRobot || !TrainLayout.IsPlatform(Config, p, State.trainOffset))) return true;
            if (TrainLayout.IsTrain(Config, p, State.trainOffset) &&
                (!forRobot || !TrainLayout.IsPlatform(Config, p, State.trainOffset))) return true;
            // Rocks, nests and living trees always block.
            if (State.rocks.Contains(p) || State.nests.Exists(n => n.position == p)) return true;
            return State.trees.Exists(t => t.alive && t.position == p);
        }

        /// <summary>
        /// Full walking test for a robot (robotId 0 or more) or an enemy (robotId -1, enemyId set).
        /// Living Crawlers pass wherever CrawlerCanOccupy agrees. A Hauler may enter the rear hitch
        /// even when it is off the grid or collapsed. Living enemies block, except the one moving.
        /// An evacuee's own boarding cell is judged by BoardingAlliesBlock alone. Otherwise any
        /// other robot blocks, but robots walk through Crawlers, while enemies are blocked by
        /// Crawlers too.
        /// </summary>
        bool Blocked(Vector2Int p, int robotId, int enemyId)
        {
            if (CrawlerCanOccupy(robotId, p)) return false;
            if (!(IsHaulerId(robotId) && p == TrainLayout.RearHitch(Config, State.trainOffset) &&
                (!Inside(p) || Collapsed(p))) && StaticBlocked(p, robotId >= 0)) return true;
            if (State.enemies.Exists(e => e.alive && e.id != enemyId && e.position == p)) return true;
            var evacuating = State.robots.Find(r => r.id == robotId && r.evacuating && !r.lost);
            if (evacuating != null && BoardingCellAt(evacuating, p, State.trainOffset))
                return BoardingAlliesBlock(evacuating, p, State.trainOffset);
            return State.robots.Exists(r => r.id != robotId && r.position == p &&
                (robotId < 0 || r.kind != RobotKind.Crawler));
        }

        bool Inside(Vector2Int p) { return p.x >= 0 && p.y >= 0 && p.x < Config.width && p.y < Config.height; }
        bool Collapsed(Vector2Int p) { return p.x < State.collapsedColumns; }
        /// <summary>
        /// Manhattan distance; Adjacent also accepts the same cell.
        /// </summary>
        static int Distance(Vector2Int a, Vector2Int b) { return Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y); }
        static bool Adjacent(Vector2Int a, Vector2Int b) { return Distance(a, b) <= 1; }

        /// <summary>
        /// Keeps the newest five messages, newest first, and the latest one in lastEvent.
        /// </summary>
        void Event(string message)
        {
            State.lastEvent = message; State.events.Insert(0, message);
            if (State.events.Count > 5) State.events.RemoveAt(State.events.Count - 1);
        }

        /// <summary>
        /// Ends the run; Step and most actions check status and stop afterwards.
        /// </summary>
        void Finish(bool won, string title, string reason)
        {
            State.status = won ? RunStatus.Won : RunStatus.Lost;
            State.resultTitle = title; State.resultReason = reason; Event(reason);
        }

        /// <summary>
        /// Furnace capacity: maxHeat plus the bought bonus, each floored at zero. It can be read
        /// before State exists.
        /// </summary>
        public float FuelCapacity { get { return Math.Max(0f, Config.maxHeat) + Math.Max(0f, State == null ? 0f : State.fuelCapacityBonus); } }

        /// <summary>
        /// Burning is allowed only in a fuel emergency after leaving the stop, before travel is
        /// paid, while fuel is still short, and only for a boarded crew member.
        /// </summary>
        public bool CanBurnRobot(int robotId, out string reason)
        {
            reason = "";
            if (State.status != RunStatus.Playing || !State.journeyReady || !State.fuelEmergency || State.travelPaid)
            { reason = "Аварийное топливо доступно после ухода со стоянки"; return false; }
            if (State.TotalFuel + 0.001f >= TravelCost) { reason = "Топлива уже достаточно"; return false; }
            if (State.robots.Find(r => r.id == robotId && !r.lost && r.boarded) == null)
            { reason = "Автоматон не успел на поезд"; return false; }
            return true;
        }

        /// <summary>
        /// Archives the robot as an actual loss, then adds salvageHeat and re-splits fuel.
        /// TravelCost in the message is recomputed without the robot.
        /// </summary>
        public bool BurnRobot(int robotId)
        {
            if (!CanBurnRobot(robotId, out _)) return false;
            var robot = State.robots.Find(r => r.id == robotId);
            ArchiveRobot(robot, "Сожжён ради спасения состава", true);
            float total = State.TotalFuel + SalvageValue;
            State.heat = Math.Min(FuelCapacity, total);
            State.bonusFuel = Math.Max(0f, total - FuelCapacity);
            Event(robot.displayName + " сожжён: +" + SalvageValue + " жара. Теперь перегон стоит " + TravelCost + ".");
            return true;
        }

        /// <summary>
        /// Gives up on a fuel emergency, which ends the run as lost.
        /// </summary>
        public bool AbortFuelEmergency()
        {
            if (State.status != RunStatus.Playing || !State.journeyReady || !State.fuelEmergency || State.travelPaid) return false;
            State.fuelEmergency = false;
            Finish(false, "Путешествие окончено", "Жара не хватило. Последний свет состава растворился во тьме.");
            return true;
        }

        /// <summary>
        /// A car can be attached only in roguelike or tutorial runs, during a paid journey with a
        /// pending journey event, when another stop follows and fewer than two cars are attached.
        /// The first condition groups as (not roguelike and not tutorial) or the rest, because
        /// &amp;&amp; binds tighter than ||.
        /// </summary>
        public bool CanAttachPassengerCar(out string reason)
        {
            reason = "";
            if (!IsRoguelike && !Config.tutorialMode || State.status != RunStatus.Playing || !State.preparing || !State.travelPaid)
            { reason = "Новый вагон можно принять только в пути"; return false; }
            if (!State.journeyEventPending || NoFurtherStop) { reason = "Поблизости нет пассажирского вагона"; return false; }
            if (State.passengerCars >= 2) { reason = "В составе уже два пассажирских вагона"; return false; }
            return true;
        }

        /// <summary>
        /// Adds a second car. Boarded robots shift by the change in PlatformStart, and a boarded
        /// Hauler snaps to the new rear hitch. Furnace and boarding cells are recomputed, and the
        /// extra car brings one more wagon action.
        /// </summary>
        public bool AttachPassengerCar()
        {
            if (!CanAttachPassengerCar(out _)) return false;
            int oldStart = TrainLayout.PlatformStart(Config, State.trainOffset);
            State.passengerCars = Math.Max(1, State.passengerCars) + 1;
            Config.passengerCars = State.passengerCars;
            int delta = TrainLayout.PlatformStart(Config, State.trainOffset) - oldStart;
            foreach (var robot in State.robots)
                if (robot.boarded) robot.position = robot.kind == RobotKind.Hauler ? TrainLayout.RearHitch(Config, State.trainOffset) : robot.position + Vector2Int.right * delta;
            State.furnace = TrainLayout.Furnace(Config, State.trainOffset);
            State.boarding = TrainLayout.Boarding(Config, State.trainOffset);
            State.wagonActionUsed = WagonActionsRemaining == 0;
            Event("Прицеплен пассажирский вагон: ещё одно действие и +" + Config.extraPassengerTravelHeatCost + " жара к следующим перегонам.");
            return true;
        }

        public bool CanExpandFuelCapacity(out string reason)
        {
            if (!WagonAvailable(out reason)) return false;
            if (FreeMinerKit) { reason = "Сначала соберите шахтёра из комплекта"; return false; }
            if (State.TotalFuel + 0.001f < Math.Max(0, Config.fuelCapacityUpgradeCost)) { reason = "Не хватает жара: нужно " + Config.fuelCapacityUpgradeCost; return false; }
            if (!NoFurtherStop && !HasCompatibleFuelRobot() && !CanUseRecoveryKit(out _))
            { reason = "Сначала восстановите добытчика для следующей остановки"; return false; }
            return true;
        }

        /// <summary>
        /// Spends the upgrade cost, raises capacity by at least one, and re-splits fuel so bonus
        /// fuel fills the larger furnace.
        /// </summary>
        public bool ExpandFuelCapacity()
        {
            if (!CanExpandFuelCapacity(out _)) return false;
            SpendFuel(Math.Max(0, Config.fuelCapacityUpgradeCost));
            State.fuelCapacityBonus += Math.Max(1, Config.fuelCapacityUpgradeAmount);
            float total = State.TotalFuel;
            State.heat = Math.Min(FuelCapacity, total);
            State.bonusFuel = Math.Max(0f, total - FuelCapacity);
            UseWagonAction();
            Event("Вместимость топливного отсека увеличена до " + FuelCapacity + ".");
            return true;
        }

        bool IsHaulerId(int id) { return State.robots.Exists(r => r.id == id && r.kind == RobotKind.Hauler); }

        bool IsHaulerOnHitch(RobotState robot)
        {
            return robot.kind == RobotKind.Hauler && robot.position == TrainLayout.RearHitch(Config, State.trainOffset);
        }

        /// <summary>
        /// At a new stop, each Hauler stays put if it stands on a usable rear hitch or on any
        /// unblocked cell. A usable hitch is off-grid, collapsed, or free of static obstacles, with
        /// no enemy and no platform rider there. Otherwise the Hauler moves to the nearest free
        /// non-train cell by Manhattan distance to the hitch. The scan runs by row then column, so
        /// ties go to the lowest y, then the lowest x. Throws when no such cell exists.
        /// </summary>
        void PlaceHaulersAtStop()
        {
            foreach (var robot in State.robots)
            {
                if (robot.kind != RobotKind.Hauler) continue;
                if ((robot.position == TrainLayout.RearHitch(Config, State.trainOffset) && (!Inside(robot.position) || Collapsed(robot.position) || !StaticBlocked(robot.position, true)) &&
                    !State.enemies.Exists(e => e.alive && e.position == robot.position) &&
                    !State.robots.Exists(r => r.id != robot.id && !r.lost && r.kind != RobotKind.Hauler &&
                        r.kind != RobotKind.Crawler && r.position == robot.position)) || !Blocked(robot.position, robot.id, -1)) continue;
                var anchor = TrainLayout.RearHitch(Config, State.trainOffset);
                Vector2Int chosen = anchor; int best = int.MaxValue;
                for (int y = 0; y < Config.height; y++)
                    for (int x = 0; x < Config.width; x++)
                    {
                        var candidate = new Vector2Int(x, y); int distance = Distance(candidate, anchor);
                        if (distance >= best ||
                            TrainLayout.IsTrain(Config, candidate, State.trainOffset) ||
                            Blocked(candidate, robot.id, -1)) continue;
                        chosen = candidate; best = distance;
                    }
                if (best == int.MaxValue)
                    throw new ArgumentException("Для тягача нет свободной задней сцепки или клетки рядом с поездом.");
                robot.position = chosen;
                robot.action = "Сцепка занята · стою рядом";
            }
        }

        /// <summary>
        /// Walking moves: the four orthogonal cells. Haulers also get a diagonal link between an
        /// off-grid rear hitch and the in-grid cells one column right of it and one row up or down.
        /// </summary>
        IEnumerable<Vector2Int> WalkNeighbours(Vector2Int cell, int robotId)
        {
            foreach (var delta in Directions) yield return cell + delta;
            if (!IsHaulerId(robotId)) yield break;
            var hitch = TrainLayout.RearHitch(Config, State.trainOffset);
            if (Inside(hitch)) yield break;
            foreach (int sign in new[] { -1, 1 })
            {
                var diagonal = hitch + new Vector2Int(1, sign);
                if (cell == hitch && Inside(diagonal)) yield return diagonal;
                else if (cell == diagonal) yield return hitch;
            }
        }

        /// <summary>
        /// Hauler targets. PushTrain targets the hitch. Charge targets the furnace when full, else
        /// the launch cell of the best charge plan, else the furnace if carrying anything, else
        /// nothing. Other intentions leave no target.
        /// </summary>
        void SelectHaulerTarget(RobotState robot, CommandKind intention)
        {
            if (intention == CommandKind.PushTrain)
            {
                SetTarget(robot, TargetKind.TrainRear, -1, TrainLayout.RearHitch(Config, State.trainOffset)); return;
            }
            if (intention == CommandKind.Charge && robot.cargo >= Capacity(robot))
            { SetTarget(robot, TargetKind.Furnace, -1, State.furnace); return; }
            var plan = intention == CommandKind.Charge ? FindChargePlan(robot) : null;
            if (plan == null && intention == CommandKind.Charge && robot.cargo > 0)
            { SetTarget(robot, TargetKind.Furnace, -1, State.furnace); return; }
            SetTarget(robot, plan == null ? TargetKind.None : TargetKind.ChargeLane,
                plan == null ? -1 : plan.TargetId, plan == null ? robot.position : plan.launch);
        }

        /// <summary>
        /// Moves a Hauler one step: next to the furnace for deliveries, and exactly onto the hitch
        /// or launch cell otherwise.
        /// </summary>
        void MoveHauler(RobotState robot)
        {
            SelectHaulerTarget(robot, Runtime(robot.brain).intention);
            if (robot.targetKind == TargetKind.None)
            { robot.action = "Нет линии для тарана"; return; }
            bool furnace = robot.targetKind == TargetKind.Furnace;
            if (furnace ? Adjacent(robot.position, robot.targetPosition) : robot.position == robot.targetPosition)
            {
                robot.action = furnace ? CargoFitsFurnace(robot) ? "У печи · жду разгрузки" : FurnaceWaitingReason() :
                    robot.targetKind == TargetKind.TrainRear ? "У сцепки · готов толкать" : "На линии тарана";
                return;
            }
            if (!FindStep(robot.position, p => furnace ? Adjacent(p, robot.targetPosition) : p == robot.targetPosition, robot.id, -1, out var next))
            { robot.action = "Путь перекрыт"; return; }
            WalkTo(robot, next);
            robot.action = furnace ? "Шаг к печи" : robot.targetKind == TargetKind.TrainRear ? "Шаг к задней сцепке" : "Шаг на линию тарана";
        }

        /// <summary>
        /// Lets a Hauler on the rear hitch shove the train one column during a stop. The rail cell
        /// at StartX + trainOffset + 12 must be inside the grid, not collapsed, and free of rocks,
        /// nests, living trees, living enemies and robots. All current riders move with the train;
        /// departure timing and travel cost stay the same.
        /// </summary>
        void PushTrain(RobotState robot)
        {
            if (robot.kind != RobotKind.Hauler || State.departing || State.journeyReady) return;
            SelectHaulerTarget(robot, CommandKind.PushTrain);
            if (!IsHaulerOnHitch(robot)) { robot.action = "Сначала к задней сцепке"; return; }
            var front = new Vector2Int(TrainLayout.StartX(Config) +
                State.trainOffset + 12, TrainLayout.RailY(Config));
            if (!Inside(front)) { robot.action = "Дальше — только отправление"; return; }
            if (Collapsed(front) || State.rocks.Contains(front) ||
                State.nests.Exists(n => n.position == front) ||
                State.trees.Exists(t => t.alive && t.position == front) ||
                State.enemies.Exists(e => e.alive && e.position == front) ||
                State.robots.Exists(r => r.position == front)) { robot.action = "Путь поезда перекрыт"; return; }
            var movingRiders = State.robots.FindAll(r => IsTrainRider(Config, State, r));
            State.trainOffset++;
            foreach (var rider in movingRiders) rider.position += Vector2Int.right;
            State.furnace = TrainLayout.Furnace(Config, State.trainOffset);
            State.boarding = TrainLayout.Boarding(Config, State.trainOffset);
            SelectHaulerTarget(robot, CommandKind.PushTrain);
            robot.action = "Поезд сдвинут на клетку";
            Sound(GameSoundCue.PushTrain, robot);
            Event("Тягач передвинул поезд. Отправление и стоимость перегона не изменились.");
        }

        /// <summary>
        /// Cells that end a charge: off-grid, collapsed, train, another robot, or a nest. Trees,
        /// enemies and rocks do not end it, since Charge clears them from its path.
        /// </summary>
        bool ChargeBlocked(Vector2Int cell, int robotId)
        {
            return !Inside(cell) || Collapsed(cell) || TrainLayout.IsTrain(Config, cell, State.trainOffset) ||
                State.robots.Exists(r => r.id != robotId && r.position == cell) ||
                State.nests.Exists(n => n.position == cell);
        }

        /// <summary>
        /// Checks that a charge from launch along direction reaches target within
        /// haulerChargeDistance cells, without hitting a blocker or felling more trees than the
        /// backpack has room for. With one free slot, the first tree on the lane leaves 0 and
        /// passes; a second makes it -1 and fails.
        /// </summary>
        bool ChargeReaches(RobotState robot, Vector2Int launch, Vector2Int direction, Vector2Int target)
        {
            int free = Capacity(robot) - robot.cargo;
            for (int distance = 1; distance <= Math.Max(1, Config.haulerChargeDistance); distance++)
            {
                var cell = launch + direction * distance;
                if (ChargeBlocked(cell, robot.id)) return false;
                if (State.trees.Exists(t => t.alive && t.position == cell) && --free < 0) return false;
                if (cell == target) return true;
            }
            return false;
        }

        /// <summary>
        /// Picks a charge. Any reachable plan against an enemy beats every plan against a tree.
        /// Within each group the shortest walk to the launch cell wins, and the first found wins
        /// ties. A full Hauler gets no plan.
        /// </summary>
        ChargePlan FindChargePlan(RobotState robot)
        {
            if (robot.cargo >= Capacity(robot)) return null;
            var distances = ReachableDistances(robot); ChargePlan best = null;
            foreach (var enemy in State.enemies)
            {
                if (!enemy.alive || Collapsed(enemy.position)) continue;
                foreach (var direction in Directions)
                    for (int distance = 1; distance <= Math.Max(1, Config.haulerChargeDistance); distance++)
                    {
                        var launch = enemy.position - direction * distance;
                        if (!distances.TryGetValue(launch, out int walking)) continue;
                        // Skips candidates no closer than the current best before testing their
                        // lane.
                        if (best != null && walking >= best.walkingDistance) continue;
                        if (!ChargeReaches(robot, launch, direction, enemy.position)) continue;
                        best = new ChargePlan { launch = launch, direction = direction, enemy = enemy, walkingDistance = walking };
                    }
            }
            if (best != null) return best;
            foreach (var tree in State.trees)
            {
                if (!tree.alive || Collapsed(tree.position)) continue;
                foreach (var direction in Directions)
                    for (int distance = 1; distance <= Math.Max(1, Config.haulerChargeDistance); distance++)
                    {
                        var launch = tree.position - direction * distance;
                        if (!distances.TryGetValue(launch, out int walking)) continue;
                        if (best != null && walking >= best.walkingDistance) continue;
                        if (!ChargeReaches(robot, launch, direction, tree.position)) continue;
                        best = new ChargePlan { launch = launch, direction = direction, resource = tree, walkingDistance = walking };
                    }
            }
            return best;
        }

        /// <summary>
        /// Executes a charge from the launch cell: up to haulerChargeDistance steps along the plan,
        /// stopping at the first blocker, or at a tree when full. Each step kills enemies, fells a
        /// tree into the backpack up to capacity, removes rocks and harvests ready carrots. A full
        /// or plan-less Hauler instead unloads at the furnace or reports that no lane exists.
        /// </summary>
        void Charge(RobotState robot)
        {
            if (robot.kind != RobotKind.Hauler) return;
            SelectHaulerTarget(robot, CommandKind.Charge);
            if (robot.targetKind == TargetKind.Furnace)
            {
                if (Adjacent(robot.position, State.furnace)) { UnloadFurnace(robot); return; }
                robot.action = "Печь далеко"; return;
            }
            var plan = FindChargePlan(robot);
            if (plan == null)
            { SetTarget(robot, TargetKind.None, -1, robot.position); robot.action = "Нет линии для тарана"; return; }
            SetTarget(robot, TargetKind.ChargeLane, plan.TargetId, plan.launch);
            if (robot.position != plan.launch) { robot.action = "Сначала выйти на линию тарана"; return; }
            int moved = 0;
            for (int step = 0; step < Math.Max(1, Config.haulerChargeDistance); step++)
            {
                var next = robot.position + plan.direction;
                if (ChargeBlocked(next, robot.id)) break;
                var tree = State.trees.Find(t => t.alive && t.position == next);
                if (tree != null && robot.cargo >= Capacity(robot)) break;
                foreach (var enemy in State.enemies)
                    if (enemy.alive && enemy.position == next) { enemy.alive = false; enemy.health = 0; State.enemiesDefeated++; }
                if (tree != null)
                {
                    tree.alive = false; tree.health = 0;
                    int amount = Math.Min(Capacity(robot) - robot.cargo, Math.Max(1, tree.yieldAmount));
                    robot.cargo += amount;
                    if (tree.resource == ResourceKind.Coal) robot.cargoCoal += amount; else State.felledTrees++;
                }
                State.rocks.RemoveAll(p => p == next);
                robot.position = next;
                CollectPlantAt(robot);
                moved++;
            }
            SelectHaulerTarget(robot, CommandKind.Charge);
            robot.action = "Таран · " + moved + " кл.";
            if (moved > 0) Sound(GameSoundCue.Charge, robot);
            // The event is raised even when no cell was crossed.
            Event("Тягач пробил проход. Собрано в рюкзак: " + robot.cargo + "/" + Capacity(robot) + ".");
        }

        /// <summary>
        /// Evacuation for Haulers: board if on the hitch; otherwise intercept the departing train
        /// or walk to the hitch, and board if the step lands on it.
        /// </summary>
        void EvacuateHauler(RobotState robot)
        {
            if (IsHaulerOnHitch(robot)) { Board(robot); return; }
            var rear = TrainLayout.RearHitch(Config, State.trainOffset);
            if (!FindBoardingIntercept(robot, out var next) && !FindStep(robot.position, p => p == rear, robot.id, -1, out next))
            { robot.action = "Не могу добраться до сцепки"; return; }
            robot.action = next == robot.position ? "Жду подхода задней сцепки" : "К задней сцепке!";
            WalkTo(robot, next);
            if (IsHaulerOnHitch(robot)) Board(robot);
        }

        /// <summary>
        /// Where a robot may ride: Haulers only on the hitch, Crawlers on any train cell, others on
        /// platform cells.
        /// </summary>
        bool IsJourneyBerth(RobotState robot, Vector2Int cell, int offset)
        {
            if (robot.kind == RobotKind.Hauler) return cell == TrainLayout.RearHitch(Config, offset);
            if (robot.kind == RobotKind.Crawler) return TrainLayout.IsTrain(Config, cell, offset);
            return TrainLayout.IsPlatform(Config, cell, offset);
        }

        /// <summary>
        /// Records each rider's berth relative to the train's start on the rail row. A robot at
        /// (StartX + offset + 3, RailY) is stored as (3, 0). Robots not on a valid berth are left
        /// out.
        /// </summary>
        Dictionary<int, Vector2Int> CaptureJourneyBerths(SimSnapshot previous)
        {
            var result = new Dictionary<int, Vector2Int>();
            if (previous == null) return result;
            var anchor = new Vector2Int(TrainLayout.StartX(Config) + previous.trainOffset, TrainLayout.RailY(Config));
            foreach (var robot in previous.robots)
                if (!robot.lost && IsJourneyBerth(robot, robot.position, previous.trainOffset))
                    result.Add(robot.id, robot.position - anchor);
            return result;
        }

        /// <summary>
        /// Recovery kit flags, the loss count and the lost robots carry over to the next stop; a
        /// fresh run keeps the defaults.
        /// </summary>
        void CarryRecoveryState(SimSnapshot previous)
        {
            if (previous == null) return;
            State.recoveryKitUsed = previous.recoveryKitUsed;
            State.recoveryKitUnlocked = previous.recoveryKitUnlocked;
            State.robotsLost = previous.robotsLost;
            State.lostRobots = previous.lostRobots;
        }

        /// <summary>
        /// Keeps the selection valid. With no robots it installs a robot record with id -1, flagged
        /// lost, boarded and evacuating, which CanEdit, PlayCard and CanEditUpgrades all reject.
        /// </summary>
        void EnsureSelectedRobot()
        {
            if (State.robots.Count == 0)
            {
                State.selectedRobotIndex = -1; State.robot = CreateRobot(-1, RobotKind.Worker, "Нет автоматонов");
                State.robot.lost = State.robot.boarded = State.robot.evacuating = true;
                State.robot.action = "Нужен новый добытчик";
                return;
            }
            State.selectedRobotIndex = Mathf.Clamp(State.selectedRobotIndex, 0, State.robots.Count - 1);
            State.robot = State.robots[State.selectedRobotIndex];
        }

        /// <summary>
        /// One more than the highest id among active and lost robots, so a lost robot's id is never
        /// reused. An empty history gives 0.
        /// </summary>
        int NextRobotId()
        {
            int next = 0;
            foreach (var robot in State.robots) next = Math.Max(next, robot.id + 1);
            foreach (var robot in State.lostRobots) next = Math.Max(next, robot.id + 1);
            return next;
        }

        /// <summary>
        /// Fuel gatherers are the Worker, Miner, Hauler and Roller; the support roles are the
        /// Crawler and Cultivator.
        /// </summary>
        static bool FuelRole(RobotKind kind) { return kind == RobotKind.Worker || kind == RobotKind.Miner || kind == RobotKind.Hauler || kind == RobotKind.Roller; }
        static bool SupportRole(RobotKind kind) { return kind == RobotKind.Crawler || kind == RobotKind.Cultivator; }
        static string RobotName(RobotKind kind)
        {
            switch (kind)
            {
                case RobotKind.Worker: return "Работяга";
                case RobotKind.Miner: return "Шахтёр";
                case RobotKind.Hauler: return "Тягач";
                case RobotKind.Crawler: return "Ползун";
                case RobotKind.Cultivator: return "Созерцатель";
                case RobotKind.Roller: return "Шарик";
                default: return "Автоматон";
            }
        }

        /// <summary>
        /// Which resources the relevant stop offers. Between stops or while departing, it looks at
        /// the next stop's map objects. During a stop, it looks at the current map's objects plus
        /// the current trees and growing tree plants. If nothing is found, both are reported true,
        /// so no gatherer is judged useless.
        /// </summary>
        void RecoveryResources(out bool wood, out bool coal)
        {
            wood = coal = false;
            bool preview = State.preparing || State.journeyReady || State.departing;
            int index = State.stopIndex + (preview ? 1 : 0);
            EnsureRogueMap(index, State.passengerCars);
            if (index < itinerary.Count)
                foreach (var obj in itinerary[index].objects) { wood |= obj.kind == MapObjectKind.Tree; coal |= obj.kind == MapObjectKind.Coal; }
            if (!preview)
            {
                foreach (var tree in State.trees) { wood |= tree.resource == ResourceKind.Wood; coal |= tree.resource == ResourceKind.Coal; }
                foreach (var plant in State.plants) wood |= plant.alive && plant.kind == PlantKind.Tree;
            }
            if (!wood && !coal) { wood = coal = true; }
        }

        /// <summary>
        /// Workers need wood, Miners need coal, and Haulers and Rollers accept either.
        /// </summary>
        bool CompatibleFuelRole(RobotKind kind)
        {
            RecoveryResources(out bool wood, out bool coal);
            return (kind == RobotKind.Worker && wood) || (kind == RobotKind.Miner && coal) ||
                ((kind == RobotKind.Hauler || kind == RobotKind.Roller) && (wood || coal));
        }

        /// <summary>
        /// Whether any living robot, optionally excluding one, suits the relevant stop's resources.
        /// </summary>
        bool HasCompatibleFuelRobot(int exceptId = -1)
        {
            return State.robots.Exists(r => r.id != exceptId && !r.lost && CompatibleFuelRole(r.kind));
        }

        /// <summary>
        /// True at the last stop: rogueStopCount stops in roguelike runs, the itinerary length
        /// otherwise.
        /// </summary>
        bool NoFurtherStop
        {
            get
            {
                return State.stopIndex + 1 >= (IsRoguelike ? Math.Max(1, Config.rogueStopCount) : itinerary.Count);
            }
        }

        /// <summary>
        /// Moves a robot from the crew to lostRobots, emptying its cargo, dropping its runtimes and
        /// releasing its cards. Actual losses count toward robotsLost, and losing a gatherer
        /// unlocks the recovery kit. The selection follows the same robot id if it is still in the
        /// crew.
        /// </summary>
        void ArchiveRobot(RobotState robot, string reason, bool actualLoss)
        {
            int selectedId = State.robot.id;
            robot.lost = true; robot.action = reason; robot.cargo = robot.cargoCoal = 0;
            robot.targetKind = TargetKind.None; robot.targetId = -1;
            foreach (var brain in robot.presets) runtimes.Remove(brain);
            State.robots.Remove(robot); State.lostRobots.Add(robot); ReleaseUnusedCards();
            if (actualLoss)
            {
                State.robotsLost++;
                if (FuelRole(robot.kind)) State.recoveryKitUnlocked = true;
            }
            State.selectedRobotIndex = State.robots.FindIndex(r => r.id == selectedId);
            EnsureSelectedRobot(); SyncCardCount();
        }

        /// <summary>
        /// Loses a robot during play; returns false if the run is over or the id is not in the
        /// crew.
        /// </summary>
        public bool LoseRobot(int robotId, string reason)
        {
            if (State.status != RunStatus.Playing) return false;
            var robot = State.robots.Find(r => r.id == robotId);
            if (robot == null) return false;
            ArchiveRobot(robot, reason, true);
            Sound(GameSoundCue.RobotLost, robot);
            Event(robot.displayName + " потерян. " + reason);
            return true;
        }

        public bool CanUseRecoveryKit(out string reason)
        {
            if (!RecoveryKitAvailable(out reason)) return false;
            if (!HasCrewSpace(RobotKind.Worker, -1, out reason)) return false;
            if (!TryRecoveryBerth(-1, out _)) { reason = "Нет безопасной клетки для сборки"; return false; }
            return true;
        }

        /// <summary>
        /// Common kit rules: the run is on, there is no fuel emergency, the single kit is unlocked
        /// and unused, no suitable gatherer exists, a Worker would suit the stop, and the train is
        /// not mid-departure at a stop.
        /// </summary>
        bool RecoveryKitAvailable(out string reason)
        {
            reason = "";
            if (State.status != RunStatus.Playing) { reason = "Забег завершён"; return false; }
            if (State.fuelEmergency) { reason = "Сначала решите вопрос с топливом"; return false; }
            if (State.recoveryKitUsed) { reason = "Аварийный комплект уже использован"; return false; }
            if (!State.recoveryKitUnlocked) { reason = "Комплект предназначен для замены потерянного добытчика"; return false; }
            if (HasCompatibleFuelRobot()) { reason = "Добытчик для этой остановки уже есть"; return false; }
            if (!CompatibleFuelRole(RobotKind.Worker)) { reason = "Аварийному Работяге нужны деревья на этой остановке"; return false; }
            if (State.departing && !State.preparing && !State.journeyReady) { reason = "Сборка доступна после посадки или на стоянке"; return false; }
            return true;
        }

        /// <summary>
        /// Kit check when the kit may replace a crew member. Only a Crawler or Cultivator can be
        /// replaced, and its berth counts as free.
        /// </summary>
        public bool CanUseRecoveryKit(int replaceRobotId, out string reason)
        {
            if (!RecoveryKitAvailable(out reason)) return false;
            if (replaceRobotId >= 0)
            {
                var replaced = State.robots.Find(r => r.id == replaceRobotId);
                if (replaced == null || !SupportRole(replaced.kind))
                { reason = "Заменить можно только Ползуна или Созерцателя"; return false; }
            }
            if (!HasCrewSpace(RobotKind.Worker, replaceRobotId, out reason)) return false;
            if (!TryRecoveryBerth(replaceRobotId, out _)) { reason = "Нет безопасной клетки для сборки"; return false; }
            return true;
        }

        bool TryRecoveryBerth(int replacedId, out Vector2Int berth)
        {
            return TryCrewBerth(RobotKind.Worker, replacedId, out berth);
        }

        /// <summary>
        /// Builds the recovery Worker. The berth is found before the replaced robot is archived,
        /// with that robot excluded, so its cell can be reused. The Worker is boarded if built
        /// between stops, becomes selected, and gets a carrot when none is available. No fuel or
        /// wagon action is spent.
        /// </summary>
        public bool UseRecoveryKit(int replaceRobotId = -1)
        {
            if (!CanUseRecoveryKit(replaceRobotId, out _)) return false;
            TryRecoveryBerth(replaceRobotId, out var berth);
            if (replaceRobotId >= 0) ArchiveRobot(State.robots.Find(r => r.id == replaceRobotId), "Заменён аварийным Работягой", false);
            var robot = CreateRobot(NextRobotId(), RobotKind.Worker, "Работяга");
            robot.recoveryBuilt = true; robot.position = berth; robot.boarded = State.preparing || State.journeyReady;
            robot.action = "Собран из аварийного комплекта";
            State.robots.Add(robot); State.recoveryKitUsed = true; State.selectedRobotIndex = State.robots.Count - 1;
            EnsureSelectedRobot();
            if (!GetAvailableCards().Exists(c => c.kind == CardKind.Carrot)) State.cards.Add(NewCard(CardKind.Carrot));
            SyncCardCount();
            Event("Аварийный Работяга готов. Единственный комплект использован; жар и действие вагона сохранены.");
            return true;
        }

        float SalvageValue { get { return Math.Max(0, Config.salvageHeat); } }

        /// <summary>
        /// Whether the crew could still rebuild a gatherer after salvaging robot removedId between
        /// stops. The free kit Miner suffices if a Miner suits the stop. Otherwise a wagon action
        /// must remain, and the fuel after also salvaging every other empty, non-recovery robot
        /// must cover robotCost. afterFuel 4, two such robots, salvageHeat 3 and robotCost 9 give
        /// 10, which is enough.
        /// </summary>
        bool CanRebuildAfterSalvage(int removedId, float afterFuel)
        {
            if (!State.preparing || !State.journeyReady) return false;
            if (FreeMinerKit && CompatibleFuelRole(RobotKind.Miner)) return true;
            if (WagonActionsRemaining <= 0) return false;
            float projected = afterFuel;
            foreach (var robot in State.robots)
                if (robot.id != removedId && !robot.recoveryBuilt && robot.cargo == 0) projected += SalvageValue;
            return projected + 0.001f >= Math.Max(0, Config.robotCost);
        }

        /// <summary>
        /// Salvage rules between stops: no cargo, not the recovery Worker, and either another
        /// suitable gatherer remains or a rebuild stays possible.
        /// </summary>
        public bool CanSalvageRobot(int robotId, out string reason)
        {
            reason = "";
            if (State.status != RunStatus.Playing || !State.preparing || !State.journeyReady)
            { reason = "Разбор доступен только в пути"; return false; }
            var robot = State.robots.Find(r => r.id == robotId);
            if (robot == null) { reason = "Автоматона нет в составе"; return false; }
            // On the tutorial's first stop the crew must keep a Worker with an ExpandedPack. A
            // Worker cannot be salvaged if it is the only Worker, or if it is the only one with
            // the pack.
            if (Config.tutorialMode && State.stopIndex == 0 && robot.kind == RobotKind.Worker)
            {
                bool anotherWorker = State.robots.Exists(r => r.id != robotId && r.kind == RobotKind.Worker);
                bool expandedWorker = State.robots.Exists(r => r.id != robotId && r.kind == RobotKind.Worker && r.upgrades.Contains(UpgradeKind.ExpandedPack));
                if (!anotherWorker || robot.upgrades.Contains(UpgradeKind.ExpandedPack) && !expandedWorker)
                { reason = "Для завершения первого урока нужен Работяга с расширенным рюкзаком"; return false; }
            }
            if (robot.recoveryBuilt) { reason = "Аварийного Работягу нельзя разбирать на топливо"; return false; }
            if (robot.cargo > 0) { reason = "Сначала верните груз в поезд"; return false; }
            if (!HasCompatibleFuelRobot(robotId) && !CanRebuildAfterSalvage(robotId, State.TotalFuel + SalvageValue))
            { reason = "После разбора некому добывать топливо и не хватит на замену"; return false; }
            return true;
        }

        /// <summary>
        /// Archives the robot without counting a loss, adds salvageHeat and rerolls the offers; no
        /// wagon action is used.
        /// </summary>
        public bool SalvageRobot(int robotId)
        {
            if (!CanSalvageRobot(robotId, out _)) return false;
            var robot = State.robots.Find(r => r.id == robotId);
            ArchiveRobot(robot, "Разобран в пассажирском вагоне", false);
            float total = State.TotalFuel + SalvageValue;
            State.heat = Math.Min(FuelCapacity, total);
            State.bonusFuel = Math.Max(0f, total - FuelCapacity);
            RefreshConstructionOffers();
            Event(robot.displayName + " разобран: +" + SalvageValue + " жара. Действие вагона сохранено.");
            return true;
        }

        /// <summary>
        /// Ends the run as lost when, between stops, nothing can restore fuel or a gatherer.
        /// Outside preparation, or during a fuel emergency, it only reports true while playing. Any
        /// of these keeps the run going: the last stop, enough fuel, a suitable gatherer, carried
        /// cargo that would cover the cost, the kit with or without replacing someone, or a
        /// salvage-and-rebuild route.
        /// </summary>
        public bool EvaluateRecoveryState()
        {
            if (State.status != RunStatus.Playing) return false;
            if (!State.preparing || State.fuelEmergency) return true;
            float needed = DepartureCost;
            if (State.preparing && NoFurtherStop || State.journeyReady && NoFurtherStop && (State.travelPaid || State.TotalFuel + 0.001f >= needed)) return true;
            if (State.TotalFuel + 0.001f >= needed || State.departing && !State.preparing) return true;
            if (HasCompatibleFuelRobot()) return true;
            float potential = State.TotalFuel;
            // The potential also counts the heat that robots still carry.
            foreach (var robot in State.robots) potential += HeatOf(robot);
            if (potential + 0.001f >= needed) return true;
            if (CanUseRecoveryKit(out _)) return true;
            foreach (var robot in State.robots) if (CanUseRecoveryKit(robot.id, out _)) return true;
            if (State.preparing && CanRebuildAfterSalvage(-1, State.TotalFuel)) return true;
            Finish(false, "Некому добывать топливо", "Подходящий добытчик потерян, а восстановить его уже нечем. Попробуйте остановку снова.");
            return false;
        }

        public bool IsRoguelike { get { return Config.runMode == RunMode.Roguelike; } }

        /// <summary>
        /// Reading this property may roll offers when preparing and none exist, and may insert a
        /// Worker into them.
        /// </summary>
        public List<RobotKind> ConstructionOffers
        {
            get
            {
                if (State.preparing && (State.constructionOffers == null || State.constructionOffers.Count == 0)) PrepareRogueJourney();
                EnsureRecoveryOffer();
                return State.constructionOffers;
            }
        }

        /// <summary>
        /// Forgets generated maps and, in roguelike mode, empties Config.maps.
        /// </summary>
        void ResetRoguelike(int seed)
        {
            rogueRunSeed = seed == 0 ? 119 : seed;
            ReleaseGeneratedMaps();
            if (IsRoguelike) Config.maps = Array.Empty<MapDefinition>();
        }

        /// <summary>
        /// Removes generated maps from the itinerary and destroys them, using Destroy in play mode
        /// and DestroyImmediate in the editor, where Destroy is not allowed.
        /// </summary>
        public void ReleaseGeneratedMaps()
        {
            foreach (var map in generatedMaps)
            {
                itinerary.Remove(map);
                if (Application.isPlaying) UnityEngine.Object.Destroy(map);
                else UnityEngine.Object.DestroyImmediate(map);
            }
            generatedMaps.Clear();
        }

        /// <summary>
        /// In roguelike mode, generates maps until the itinerary holds rogueStopCount entries, each
        /// from the run seed, its stop index and the current passenger cars. It then mirrors the
        /// itinerary into Config.maps. Maps already generated are kept.
        /// </summary>
        void EnsureRogueMap(int index, int passengerCars)
        {
            if (!IsRoguelike) return;
            int required = Math.Max(1, Config.rogueStopCount);
            while (itinerary.Count < required)
            {
                var map = RogueMapGenerator.Generate(Config, rogueRunSeed, itinerary.Count, passengerCars);
                generatedMaps.Add(map);
                itinerary.Add(map);
            }
            Config.maps = itinerary.ToArray();
        }

        /// <summary>
        /// Copies run mode, seed and car count into the new State, and keeps construction offers
        /// and their revision across stops. Roguelike runs start with the recovery kit unlocked.
        /// </summary>
        void CarryRoguelikeState(SimSnapshot previous)
        {
            State.runMode = Config.runMode;
            State.runSeed = rogueRunSeed;
            State.passengerCars = previous == null ? 1 : Math.Max(1, previous.passengerCars);
            Config.passengerCars = State.passengerCars;
            if (previous != null)
            {
                State.constructionRevision = previous.constructionRevision;
                State.constructionOffers = new List<RobotKind>(previous.constructionOffers);
            }
            if (IsRoguelike && previous == null) State.recoveryKitUnlocked = true;
        }

        /// <summary>
        /// Prepares a journey in roguelike and tutorial runs: offers exist, a Worker is offered if
        /// needed, and the journey event is decided once.
        /// </summary>
        void PrepareRogueJourney()
        {
            if (!IsRoguelike && !Config.tutorialMode) return;
            if (State.constructionOffers == null) State.constructionOffers = new List<RobotKind>();
            if (State.constructionOffers.Count == 0) RefreshConstructionOffers();
            EnsureRecoveryOffer();
            if (!State.journeyEventResolved && !State.journeyEventPending)
            {
                // A second car may appear while only one is attached and another stop follows. In
                // roguelike runs this is after every rogueEventInterval-th stop (interval 3 gives
                // stop indices 2, 5, 8); in the tutorial it is after stop index 2.
                bool available = State.passengerCars < 2 && !NoFurtherStop &&
                    (IsRoguelike ? (State.stopIndex + 1) % Math.Max(1, Config.rogueEventInterval) == 0 : State.stopIndex == 2);
                State.journeyEventPending = available;
                State.journeyEventResolved = !available;
            }
        }

        /// <summary>
        /// Offers three distinct models drawn from the run's seed and the construction revision,
        /// which it advances; the simulation's random state is left alone, so a restored checkpoint
        /// repeats the same offers. A new set always holds a model that the replaced set lacked.
        /// While the tutorial's free Miner kit stands, the Miner is the only offer.
        /// </summary>
        void RefreshConstructionOffers()
        {
            var previous = State.constructionOffers ?? new List<RobotKind>();
            State.constructionRevision++;
            if (FreeMinerKit) { State.constructionOffers = new List<RobotKind> { RobotKind.Miner }; return; }
            // Seed from the run seed and the revision; unchecked lets the products wrap instead of
            // throwing.
            var random = new System.Random(unchecked(State.runSeed * 7919 + State.constructionRevision * 104729));
            var pool = new List<RobotKind>();
            for (var kind = RobotKind.Worker; kind <= RobotKind.Roller; kind++) pool.Add(kind);
            List<RobotKind> offers;
            do
            {
                // Fisher–Yates shuffle of the whole pool; the first three kinds are then offered.
                for (int i = pool.Count - 1; i > 0; i--) { int j = random.Next(i + 1); (pool[i], pool[j]) = (pool[j], pool[i]); }
                offers = pool.GetRange(0, 3);
            } while (previous.Count > 0 && offers.TrueForAll(previous.Contains));
            State.constructionOffers = offers;
        }

        /// <summary>
        /// Outside roguelike and tutorial runs every kind may be built. Reading ConstructionOffers
        /// may fill the offers first.
        /// </summary>
        bool IsConstructionOffered(RobotKind kind)
        {
            if (!IsRoguelike && !Config.tutorialMode) return true;
            return ConstructionOffers != null && State.constructionOffers.Contains(kind);
        }

        /// <summary>
        /// While preparing with offers and no suitable gatherer, makes sure a Worker is offered: it
        /// replaces the first of three offers or is appended to a shorter list.
        /// </summary>
        void EnsureRecoveryOffer()
        {
            if ((!IsRoguelike && !Config.tutorialMode) || !State.preparing || State.constructionOffers == null || State.constructionOffers.Count == 0) return;
            if (!HasCompatibleFuelRobot() && State.constructionOffers != null && !State.constructionOffers.Contains(RobotKind.Worker))
            {
                if (State.constructionOffers.Count == 3) State.constructionOffers[0] = RobotKind.Worker;
                else State.constructionOffers.Add(RobotKind.Worker);
            }
        }

        /// <summary>
        /// Accepts or declines the journey's second car. If the car cannot be attached, accepting
        /// fails and the event stays pending.
        /// </summary>
        public bool ResolveJourneyEvent(bool accept)
        {
            if ((!IsRoguelike && !Config.tutorialMode) || State.status != RunStatus.Playing || !State.preparing || !State.travelPaid || !State.journeyEventPending) return false;
            if (accept && !AttachPassengerCar()) return false;
            State.journeyEventPending = false; State.journeyEventResolved = true;
            Event(accept ? "Второй пассажирский вагон присоединён. Новые пассажиры помогут в пути." : "Поезд оставил найденный вагон позади.");
            return true;
        }

        /// <summary>
        /// After a restore, aligns Config with the saved mode, car count and seed. Tutorial mode
        /// survives only if both the save and the config use it. Roguelike maps are discarded and
        /// regenerated from the restored seed.
        /// </summary>
        void RestoreRoguelikeItinerary()
        {
            Config.runMode = State.runMode;
            Config.tutorialMode = State.runMode == RunMode.Tutorial && Config.tutorialMode;
            Config.passengerCars = Math.Max(1, State.passengerCars);
            rogueRunSeed = State.runSeed == 0 ? Config.randomSeed : State.runSeed;
            Config.randomSeed = rogueRunSeed;
            if (!IsRoguelike) return;
            itinerary.Clear();
            ReleaseGeneratedMaps();
            EnsureRogueMap(State.stopIndex, State.passengerCars);
        }

        /// <summary>
        /// Target rules for Rollers, Crawlers and Cultivators; returns false for every other kind.
        /// Rollers target the furnace only while returning, and Crawlers never hold a target.
        /// Cultivators keep a planting cell while it stays plantable, otherwise pick a new one, or
        /// pick the nearest carrot to contemplate.
        /// </summary>
        internal bool SelectSpecialistTarget(RobotState robot, CommandKind intention)
        {
            if (robot.kind == RobotKind.Roller)
            {
                SetTarget(robot, robot.rollerReturning ? TargetKind.Furnace : TargetKind.None,
                    -1, robot.rollerReturning ? State.furnace : robot.position);
                return true;
            }
            if (robot.kind == RobotKind.Crawler)
            {
                SetTarget(robot, TargetKind.None, -1, robot.position);
                return true;
            }
            if (robot.kind != RobotKind.Cultivator) return false;
            if (intention == CommandKind.PlantCarrot || intention == CommandKind.PlantTree)
            {
                var cell = robot.targetKind == TargetKind.Planting && CanPlantAt(robot.targetPosition)
                    ? robot.targetPosition : FindPlantingCell(robot);
                SetTarget(robot, cell == null ? TargetKind.None : TargetKind.Planting, -1, cell ?? robot.position);
            }
            else if (intention == CommandKind.Contemplate)
            {
                var carrot = FindContemplationCarrot(robot);
                SetTarget(robot, carrot == null ? TargetKind.None : TargetKind.Carrot,
                    carrot == null ? -1 : carrot.id, carrot == null ? robot.position : carrot.position);
            }
            else SetTarget(robot, TargetKind.None, -1, robot.position);
            return true;
        }

        /// <summary>
        /// Kind-specific commands; returns false when the command is not special for the kind.
        /// Crawlers walk along or back to the train (head +1, tail -1) and shoot. Cultivators plant
        /// and contemplate. Rollers aim, roll and return, and aiming is skipped while a Roller is
        /// returning. Move, Roll and RollContinue all roll one cell, but only RollContinue counts
        /// as a final action that may unload.
        /// </summary>
        internal bool ExecuteSpecialist(RobotState robot, CommandKind command)
        {
            if (robot.kind == RobotKind.Crawler)
            {
                if (command == CommandKind.TrainHeadStep || command == CommandKind.TrainTailStep)
                { robot.crawlerDirection = command == CommandKind.TrainHeadStep ? 1 : -1; MoveCrawler(robot); return true; }
                if (command == CommandKind.Move) { MoveCrawler(robot); return true; }
                if (command == CommandKind.CrawlerShot || command == CommandKind.Ranged)
                { FireCrawler(robot); return true; }
            }
            if (robot.kind == RobotKind.Cultivator)
            {
                if (command == CommandKind.PlantCarrot || command == CommandKind.PlantTree)
                { Plant(robot, command == CommandKind.PlantCarrot ? PlantKind.Carrot : PlantKind.Tree); return true; }
                if (command == CommandKind.Contemplate)
                { Contemplate(robot); return true; }
            }
            if (robot.kind == RobotKind.Roller)
            {
                if (command == CommandKind.AimNorth || command == CommandKind.AimEast ||
                    command == CommandKind.AimSouth || command == CommandKind.AimWest)
                {
                    if (robot.rollerReturning)
                    {
                        robot.action = "Возврат к печи · прицеливание пропущено";
                        return true;
                    }
                    robot.rollerDirection = command == CommandKind.AimNorth ? Vector2Int.up :
                        command == CommandKind.AimEast ? Vector2Int.right : command == CommandKind.AimSouth ?
                        Vector2Int.down : Vector2Int.left;
                    robot.action = command == CommandKind.AimNorth ? "Прицел: север" :
                        command == CommandKind.AimEast ? "Прицел: восток" :
                        command == CommandKind.AimSouth ? "Прицел: юг" : "Прицел: запад";
                    return true;
                }
                if (command == CommandKind.Roll || command == CommandKind.Move || command == CommandKind.RollContinue)
                { RollOne(robot, command == CommandKind.RollContinue); return true; }
                if (command == CommandKind.RollReturn)
                {
                    robot.rollerReturning = true;
                    SetTarget(robot, TargetKind.Furnace, -1, State.furnace);
                    if (Adjacent(robot.position, State.furnace)) FinishRollerDelivery(robot);
                    else robot.action = "Возврат к печи включён до разгрузки";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A living robot that is on the train: boarded, on a platform cell, a Hauler on the hitch,
        /// or a Crawler on any train cell.
        /// </summary>
        public static bool IsTrainRider(GameConfig config, SimSnapshot state, RobotState robot)
        {
            return robot != null && !robot.lost &&
                (robot.boarded || TrainLayout.IsPlatform(config, robot.position, state.trainOffset) ||
                 (robot.kind == RobotKind.Hauler && robot.position == TrainLayout.RearHitch(config, state.trainOffset)) ||
                 (robot.kind == RobotKind.Crawler && TrainLayout.IsTrain(config, robot.position, state.trainOffset)));
        }

        /// <summary>
        /// Lets a living Crawler enter any train cell without a living enemy, even one held by
        /// another robot. Other cells follow the robot rules of StaticBlocked.
        /// </summary>
        internal bool CrawlerCanOccupy(int robotId, Vector2Int cell)
        {
            var robot = State.robots.Find(r => r.id == robotId && r.kind == RobotKind.Crawler && !r.lost);
            if (robot == null || State.enemies.Exists(e => e.alive && e.position == cell)) return false;
            if (TrainLayout.IsTrain(Config, cell, State.trainOffset)) return true;
            return !StaticBlocked(cell, true);
        }

        /// <summary>
        /// On the train, a Crawler steps one cell along the rail, stopping at the train's end or
        /// where CrawlerCanOccupy refuses. Off the train, it walks to the head cell (StartX +
        /// trainOffset + 11) or the PassengerStart cell, depending on its direction.
        /// </summary>
        void MoveCrawler(RobotState robot)
        {
            int direction = robot.crawlerDirection < 0 ? -1 : 1;
            if (TrainLayout.IsTrain(Config, robot.position, State.trainOffset))
            {
                var next = robot.position + Vector2Int.right * direction;
                if (!TrainLayout.IsTrain(Config, next, State.trainOffset)) { robot.action = "Край состава"; return; }
                if (!CrawlerCanOccupy(robot.id, next)) { robot.action = "Путь по составу перекрыт"; return; }
                WalkTo(robot, next);
                robot.action = direction > 0 ? "Шаг к голове поезда" : "Шаг к хвосту поезда";
                return;
            }
            var destination = new Vector2Int(direction > 0 ?
                TrainLayout.StartX(Config) +
                State.trainOffset + 11 : TrainLayout.PassengerStart(Config, State.trainOffset),
                TrainLayout.RailY(Config));
            if (FindStep(robot.position, p => p == destination, robot.id, -1, out var step))
            { WalkTo(robot, step); robot.action = "Возвращаюсь на состав"; return; }
            robot.action = "Путь к составу перекрыт";
        }

        /// <summary>
        /// Like Ranged, but the reach is crawlerShotRange (at least 1) plus LongLens upgrades, the
        /// damage is crawlerShotDamage, and collapsed enemies are ignored.
        /// </summary>
        void FireCrawler(RobotState robot)
        {
            EnemyState chosen = null;
            int range = Math.Max(1, Config.crawlerShotRange) + UpgradeCount(robot, UpgradeKind.LongLens), best = range + 1;
            foreach (var enemy in State.enemies)
            {
                if (!enemy.alive || Collapsed(enemy.position)) continue;
                int distance = Distance(robot.position, enemy.position);
                if (distance < best) { best = distance; chosen = enemy; }
            }
            if (chosen == null) { robot.action = "Выстрел: враг вне радиуса " + range; return; }
            robot.lastShotTick = State.tick; robot.lastShotTarget = chosen.position;
            Sound(GameSoundCue.Shot, robot);
            chosen.health -= Math.Max(1, Config.crawlerShotDamage);
            robot.action = "Выстрел по ближайшему врагу";
            if (chosen.health <= 0) { chosen.alive = false; State.enemiesDefeated++; Event("Ползун уничтожил врага."); }
        }

        /// <summary>
        /// Evacuation for Rollers and Crawlers; returns false for other kinds. A Roller boards on a
        /// platform; otherwise it intercepts the train or rolls toward a free platform, crushing
        /// whatever stands on non-platform cells. A Crawler boards on a free roof. A Crawler
        /// already on the train, or one that cannot intercept, walks to the nearest free roof
        /// instead.
        /// </summary>
        internal bool TrySpecialistEvacuation(RobotState robot)
        {
            if (robot.kind == RobotKind.Roller)
            {
                if (OnPlatform(robot.position)) { Board(robot); return true; }
                if (!FindBoardingIntercept(robot, out var next) &&
                    !FindRollerStep(robot, OnPlatform, true, out next)) { robot.action = "Не могу перекатиться к свободной платформе"; return true; }
                if (next == robot.position) robot.action = "Жду подхода свободной платформы";
                else if (OnPlatform(next))
                {
                    robot.position = next;
                    Sound(GameSoundCue.Roll, robot);
                }
                else { CrushAndRoll(robot, next); robot.action = "К поезду · " + robot.action; }
                if (OnPlatform(robot.position)) Board(robot);
                return true;
            }
            if (robot.kind != RobotKind.Crawler) return false;
            if (IsRoof(robot.position, State.trainOffset) && !BoardingAlliesBlock(robot, robot.position, State.trainOffset))
            { Board(robot); return true; }
            if ((TrainLayout.IsTrain(Config, robot.position, State.trainOffset) || !FindBoardingIntercept(robot, out var interceptWalk)) &&
                !FindStep(robot.position, p => IsRoof(p, State.trainOffset) &&
                    !BoardingAlliesBlock(robot, p, State.trainOffset), robot.id, -1,
                out interceptWalk)) { robot.action = "Не могу добраться до состава"; return true; }
            robot.action = interceptWalk == robot.position ? "Жду подхода состава" : "К ближайшему вагону!";
            WalkTo(robot, interceptWalk);
            if (IsRoof(robot.position, State.trainOffset)) Board(robot);
            return true;
        }

        /// <summary>
        /// A plantable cell is in the grid, not collapsed, not train, and free of rocks, nests,
        /// trees, plants, enemies and robots.
        /// </summary>
        bool CanPlantAt(Vector2Int cell)
        {
            return Inside(cell) && !Collapsed(cell) && !TrainLayout.IsTrain(Config, cell, State.trainOffset) &&
                !State.rocks.Contains(cell) && !State.nests.Exists(n => n.position == cell) &&
                !State.trees.Exists(t => t.alive && t.position == cell) && !State.plants.Exists(p => p.alive && p.position == cell) &&
                !State.enemies.Exists(e => e.alive && e.position == cell) && !State.robots.Exists(r => !r.lost && r.position == cell);
        }

        /// <summary>
        /// Nearest plantable cell by walking approach distance, then by Manhattan distance; the
        /// row-then-column scan settles any remaining ties.
        /// </summary>
        Vector2Int? FindPlantingCell(RobotState robot)
        {
            var distances = ReachableDistances(robot);
            Vector2Int? chosen = null; int best = int.MaxValue; int bestDistance = int.MaxValue;
            for (int y = 0; y < Config.height; y++)
                for (int x = 0; x < Config.width; x++)
                {
                    var cell = new Vector2Int(x, y);
                    if (!CanPlantAt(cell)) continue;
                    int approach = ApproachDistance(distances, cell), distance = Distance(robot.position, cell);
                    if (approach == int.MaxValue || approach > best) continue;
                    if (approach == best && distance >= bestDistance) continue;
                    best = approach; bestDistance = distance; chosen = cell;
                }
            return chosen;
        }

        /// <summary>
        /// Plants on the target cell from an orthogonal neighbour. A planter limit counts the
        /// robot's living plants, and trees cost treePlantHeat fuel. Plant ids are one more than
        /// the highest existing id. A plant is ready carrotGrowTicks or treeGrowTicks after
        /// planting, and at least one tick later.
        /// </summary>
        void Plant(RobotState robot, PlantKind kind)
        {
            SelectSpecialistTarget(robot, kind == PlantKind.Carrot ? CommandKind.PlantCarrot : CommandKind.PlantTree);
            if (robot.targetKind != TargetKind.Planting) { robot.action = "Нет свободной земли для посадки"; return; }
            if (!Adjacent(robot.position, robot.targetPosition)) { robot.action = "Место посадки далеко"; return; }
            if (Config.cultivatorPlantLimit > 0 && State.plants.FindAll(
                    p => p.alive && p.planterRobotId == robot.id).Count >= Config.cultivatorPlantLimit)
            { robot.action = "Предел посадок · дождитесь урожая"; return; }
            float cost = kind == PlantKind.Tree ? Math.Max(0f, Config.treePlantHeat) : 0f;
            if (State.TotalFuel + 0.001f < cost) { robot.action = "Для дерева не хватает жара: " + cost; return; }
            if (!CanPlantAt(robot.targetPosition)) { robot.action = "Место посадки занято"; return; }
            int id = 0; foreach (var plant in State.plants) id = Math.Max(id, plant.id + 1);
            if (cost > 0f) SpendFuel(cost);
            State.plants.Add(new PlantState { id = id, planterRobotId = robot.id, position = robot.targetPosition, kind = kind,
                plantedTick = State.tick, readyTick = State.tick + Math.Max(1, kind == PlantKind.Carrot ? Config.carrotGrowTicks : Config.treeGrowTicks),
                amount = Math.Max(1, Config.cultivatedYield) });
            robot.action = kind == PlantKind.Carrot ? "Посажена морковь" : "Посажено дерево · −" + cost + " жара";
            Sound(GameSoundCue.Plant, robot, robot.targetPosition);
            SetTarget(robot, TargetKind.None, -1, robot.position);
        }

        PlantState FindContemplationCarrot(RobotState robot)
        {
            var distances = ReachableDistances(robot); PlantState chosen = null; int best = int.MaxValue;
            foreach (var plant in State.plants)
            {
                if (!plant.alive || plant.kind != PlantKind.Carrot || Collapsed(plant.position)) continue;
                int distance = ApproachDistance(distances, plant.position);
                if (distance < best) { best = distance; chosen = plant; }
            }
            return chosen;
        }

        /// <summary>
        /// Grants XP beside a carrot: contemplationExperience plus contemplationPerCarrot for each
        /// carrot in the eight surrounding cells, counting at most contemplationNeighbourCap
        /// carrots. With values 1 and 1 and a cap of 3, five neighbouring carrots give 4 XP.
        /// </summary>
        void Contemplate(RobotState robot)
        {
            SelectSpecialistTarget(robot, CommandKind.Contemplate);
            if (robot.targetKind != TargetKind.Carrot || !Adjacent(robot.position, robot.targetPosition))
            { robot.action = "Для созерцания нужна морковь рядом"; return; }
            int neighbours = 0;
            foreach (var plant in State.plants)
                if (plant.alive && plant.kind == PlantKind.Carrot && !Collapsed(plant.position) &&
                    plant.position != robot.position && MeleeAdjacent(robot.position, plant.position)) neighbours++;
            int gained = Math.Max(0, Config.contemplationExperience) + Math.Min(neighbours, Math.Max(0, Config.contemplationNeighbourCap)) * Math.Max(0, Config.contemplationPerCarrot);
            GainExperience(robot, gained);
            robot.action = "Созерцание · +" + gained + " XP";
            Sound(GameSoundCue.Contemplate, robot);
        }

        /// <summary>
        /// Each tick, kills plants in collapsed columns and turns ready tree saplings into wood
        /// trees, using the plant's amount as yield, once their cell holds no train, robot, enemy
        /// or tree. Carrots stay plants until harvested.
        /// </summary>
        internal void TickPlants()
        {
            foreach (var plant in State.plants)
            {
                if (!plant.alive) continue;
                if (Collapsed(plant.position)) { plant.alive = false; continue; }
                if (plant.kind != PlantKind.Tree || State.tick < plant.readyTick ||
                    TrainLayout.IsTrain(Config, plant.position, State.trainOffset) || State.robots.Exists(r => !r.lost && r.position == plant.position) ||
                    State.enemies.Exists(e => e.alive && e.position == plant.position) || State.trees.Exists(t => t.alive && t.position == plant.position)) continue;
                int id = 0; foreach (var tree in State.trees) id = Math.Max(id, tree.id + 1);
                State.trees.Add(new TreeState { id = id, position = plant.position, resource = ResourceKind.Wood, yieldAmount = Math.Max(1, plant.amount) });
                plant.alive = false; Event("Посаженное дерево выросло.");
            }
        }

        /// <summary>
        /// Harvests a ready carrot under a living, unboarded robot, adding `amount` carrot cards to
        /// the shared hand. Cultivators never harvest.
        /// </summary>
        internal void CollectPlantAt(RobotState robot)
        {
            if (robot.lost || robot.boarded || robot.kind == RobotKind.Cultivator) return;
            foreach (var plant in State.plants)
            {
                if (!plant.alive || plant.kind != PlantKind.Carrot || plant.position != robot.position || State.tick < plant.readyTick || Collapsed(plant.position)) continue;
                plant.alive = false;
                int count = Math.Max(1, plant.amount);
                for (int i = 0; i < count; i++) State.cards.Add(NewCard(CardKind.Carrot));
                SyncCardCount();
                Sound(GameSoundCue.HarvestCarrot, robot, plant.position);
                Event(robot.displayName + " собрал морковь: +" + count + " в общую руку.");
            }
        }

        /// <summary>
        /// One roll. A returning Roller rolls toward the furnace and unloads only on a final action
        /// next to it. Otherwise it rolls one cell in its aimed direction, resetting an invalid
        /// direction to the right.
        /// </summary>
        void RollOne(RobotState robot, bool finalAction)
        {
            if (robot.rollerReturning)
            {
                SetTarget(robot, TargetKind.Furnace, -1, State.furnace);
                if (Adjacent(robot.position, State.furnace))
                {
                    if (finalAction) FinishRollerDelivery(robot);
                    else robot.action = "У печи · жду конечного действия для разгрузки";
                    return;
                }
                if (!FindRollerReturnStep(robot, out var returnStep))
                { robot.action = "Возврат к печи перекрыт"; return; }
                CrushAndRoll(robot, returnStep);
                if (finalAction && Adjacent(robot.position, State.furnace)) FinishRollerDelivery(robot);
                return;
            }
            var direction = robot.rollerDirection;
            if (Math.Abs(direction.x) + Math.Abs(direction.y) != 1) direction = robot.rollerDirection = Vector2Int.right;
            var next = robot.position + direction;
            if (RollerBlocked(next, robot.id)) { robot.action = "Перекат остановлен препятствием"; return; }
            CrushAndRoll(robot, next);
        }

        /// <summary>
        /// Rollers are stopped only by the grid edge, collapse, the train and other living robots.
        /// </summary>
        bool RollerBlocked(Vector2Int cell, int robotId)
        {
            return !Inside(cell) || Collapsed(cell) || TrainLayout.IsTrain(Config, cell, State.trainOffset) ||
                State.robots.Exists(r => !r.lost && r.id != robotId && r.position == cell);
        }

        bool FindRollerReturnStep(RobotState robot, out Vector2Int next)
        {
            return FindRollerStep(robot, p => Adjacent(p, State.furnace), false, out next);
        }

        /// <summary>
        /// While boarding, platform cells are judged by ally and enemy occupancy instead.
        /// </summary>
        bool RollerPathBlocked(Vector2Int cell, int robotId, bool boarding)
        {
            if (boarding && OnPlatform(cell))
                return BoardingAlliesBlock(State.robots.Find(r => r.id == robotId), cell, State.trainOffset) ||
                    State.enemies.Exists(e => e.alive && e.position == cell);
            return RollerBlocked(cell, robotId);
        }

        /// <summary>
        /// Breadth-first first step for a Roller over the four directions. Unlike FindStep, the
        /// start itself never counts as a goal.
        /// </summary>
        bool FindRollerStep(RobotState robot, Predicate<Vector2Int> isGoal, bool boarding, out Vector2Int next)
        {
            next = robot.position;
            var frontier = new Queue<Vector2Int>();
            var cameFrom = new Dictionary<Vector2Int, Vector2Int> { [robot.position] = robot.position };
            frontier.Enqueue(robot.position);
            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();
                foreach (var direction in Directions)
                {
                    var candidate = current + direction;
                    if (cameFrom.ContainsKey(candidate) || RollerPathBlocked(candidate, robot.id, boarding)) continue;
                    cameFrom[candidate] = current;
                    if (isGoal(candidate))
                    {
                        next = candidate;
                        while (cameFrom[next] != robot.position) next = cameFrom[next];
                        return true;
                    }
                    frontier.Enqueue(candidate);
                }
            }
            return false;
        }

        /// <summary>
        /// Rolls into a cell and wrecks its contents. Enemies die; trees are felled into the
        /// backpack, with any overflow reported as wasted; rocks and nests vanish; tree saplings
        /// die, while carrots survive to be harvested.
        /// </summary>
        void CrushAndRoll(RobotState robot, Vector2Int next)
        {
            foreach (var enemy in State.enemies)
                if (enemy.alive && enemy.position == next) { enemy.alive = false; enemy.health = 0; State.enemiesDefeated++; }
            int wasted = 0;
            foreach (var tree in State.trees)
            {
                if (!tree.alive || tree.position != next) continue;
                tree.alive = false; tree.health = 0;
                int yield = Math.Max(1, tree.yieldAmount), amount = Math.Max(0, Math.Min(Capacity(robot) - robot.cargo, yield));
                robot.cargo += amount; if (tree.resource == ResourceKind.Coal) robot.cargoCoal += amount; else State.felledTrees++;
                wasted += yield - amount;
            }
            State.rocks.RemoveAll(p => p == next);
            // Removing a nest re-points State.nest to the first remaining nest, or to a disabled
            // NestState.
            if (State.nests.RemoveAll(n => n.position == next) > 0)
            {
                State.nest = State.nests.Count > 0 ? State.nests[0] : new NestState { enabled = false };
                Event("Шарик уничтожил логово. Проход свободен.");
            }
            foreach (var plant in State.plants)
                if (plant.alive && plant.position == next && plant.kind == PlantKind.Tree) plant.alive = false;
            robot.position = next;
            Sound(GameSoundCue.Roll, robot);
            CollectPlantAt(robot);
            robot.action = wasted > 0 ? "Перекат · потеряно ресурсов: " + wasted : "Перекат · груз " + robot.cargo + "/" + Capacity(robot);
        }

        /// <summary>
        /// Unloads, and keeps the Roller returning while cargo remains because the furnace was
        /// full.
        /// </summary>
        void FinishRollerDelivery(RobotState robot)
        {
            UnloadFurnace(robot);
            robot.rollerReturning = robot.cargo > 0;
            SetTarget(robot, robot.rollerReturning ? TargetKind.Furnace : TargetKind.None, -1,
                robot.rollerReturning ? State.furnace : robot.position);
            if (!robot.rollerReturning)
                robot.action = "Разгружен · прицеливание вернётся в следующем цикле";
        }

        /// <summary>
        /// Unlike CanEdit, this allows upgrade changes at a stop even while the robot evacuates or
        /// is boarded, until departure.
        /// </summary>
        bool CanEditUpgrades(RobotState robot)
        {
            return robot != null && robot.id >= 0 && !robot.lost && State.status == RunStatus.Playing &&
                   (State.preparing || (!State.departing && !State.journeyReady));
        }

        /// <summary>
        /// Installs an upgrade card. Slot -1, or the slot right after the last, appends while free
        /// slots remain. An occupied slot is replaced, and the old upgrade returns as a new card
        /// with a fresh id. ExpandedPack is refused for Crawlers and Cultivators, and EfficientAxe
        /// for every kind but Workers.
        /// </summary>
        bool InstallUpgrade(RobotState robot, CardState card, int slot)
        {
            if (!CanEditUpgrades(robot) || slot < -1 || slot > robot.upgrades.Count ||
                slot >= Math.Max(0, Config.upgradeSlots)) return false;
            if (card.upgrade < UpgradeKind.ExpandedPack || card.upgrade > UpgradeKind.LearningModule) return false;
            if (card.upgrade == UpgradeKind.ExpandedPack && (robot.kind == RobotKind.Crawler || robot.kind == RobotKind.Cultivator)) return false;
            if (card.upgrade == UpgradeKind.EfficientAxe && robot.kind != RobotKind.Worker) return false;
            bool replacing = slot >= 0 && slot < robot.upgrades.Count;
            if (!replacing && robot.upgrades.Count >= Math.Max(0, Config.upgradeSlots)) return false;
            int previousCapacity = Capacity(robot);
            if (replacing)
            {
                var old = robot.upgrades[slot]; robot.upgrades[slot] = card.upgrade; State.cards.Remove(card);
                State.cards.Add(NewCard(CardKind.Upgrade, upgrade: old));
            }
            else { robot.upgrades.Add(card.upgrade); State.cards.Remove(card); }
            RefreshAfterUpgrade(robot, previousCapacity); SyncCardCount();
            Event(robot.displayName + ": улучшение " + (replacing ? "заменено." : "установлено."));
            return true;
        }

        public bool RemoveUpgrade(int slot)
        {
            var robot = State.robot;
            if (!CanEditUpgrades(robot) || slot < 0 || slot >= robot.upgrades.Count) return false;
            int previousCapacity = Capacity(robot);
            var removed = robot.upgrades[slot]; robot.upgrades.RemoveAt(slot);
            State.cards.Add(NewCard(CardKind.Upgrade, upgrade: removed));
            RefreshAfterUpgrade(robot, previousCapacity); SyncCardCount();
            Event(robot.displayName + ": улучшение возвращено в руку.");
            return true;
        }

        /// <summary>
        /// When backpack size changed at a stop, re-aims a working robot, so a larger pack resumes
        /// gathering and a now-full one heads to the furnace.
        /// </summary>
        void RefreshAfterUpgrade(RobotState robot, int previousCapacity)
        {
            if (Capacity(robot) == previousCapacity || robot.evacuating || robot.boarded || State.preparing) return;
            if (Runtime(robot.brain).intention == CommandKind.Work)
            {
                SelectWorkTarget(robot);
                if (robot.targetKind == TargetKind.Tree)
                { robot.action = "Рюкзак изменён · продолжаю добычу"; return; }
                if (robot.targetKind == TargetKind.Furnace)
                { robot.action = "Рюкзак заполнен · к печи"; return; }
            }
            else if (robot.kind == RobotKind.Hauler && Runtime(robot.brain).intention == CommandKind.Charge)
            {
                SelectHaulerTarget(robot, CommandKind.Charge);
                if (robot.targetKind == TargetKind.ChargeLane)
                    robot.action = "Рюкзак изменён · готов к тарану";
            }
        }

        /// <summary>
        /// Returns upgrades beyond upgradeSlots to the hand as new cards, keeping the first slots.
        /// </summary>
        void MigrateUpgradeSlots()
        {
            int limit = Math.Max(0, Config.upgradeSlots);
            foreach (var robot in State.robots)
                while (robot.upgrades.Count > limit)
                {
                    var removed = robot.upgrades[limit];
                    robot.upgrades.RemoveAt(limit);
                    State.cards.Add(NewCard(CardKind.Upgrade, upgrade: removed));
                }
        }

        /// <summary>
        /// Order +x, +y, -x, -y. Breadth-first searches and FindSpawn try neighbours in this order,
        /// which settles ties.
        /// </summary>
        static readonly Vector2Int[] Directions =
        {
            new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(-1, 0), new Vector2Int(0, -1)
        };

        /// <summary>
        /// Serializable forms for JsonUtility.
        /// </summary>
        [Serializable] sealed class SavedEdge { public string key; public float value; }
        /// <summary>
        /// One preset's runtime in a checkpoint, identified by robot id and preset index.
        /// </summary>
        [Serializable] sealed class SavedBrainRuntime
        {
            public int robotId, preset, cursor;
            public bool begin, rewarded, lastRewarded;
            public CommandKind intention;
            public List<int> appliedCards = new List<int>();
            public List<SavedEdge> edges = new List<SavedEdge>();
        }

        [Serializable] sealed class Checkpoint
        {
            /// <summary>
            /// New checkpoints carry version 3; RestoreCheckpoint upgrades version 2 saves.
            /// </summary>
            public int version = 3, carrotUseVersion;
            public SimSnapshot state;
            public int randomState, enemySerial, cardSerial, width, height, trainStartX,
                       railY, stopTicks, enemySpawnTicks, maxEnemies, baseEnemySpawnTicks, baseMaxEnemies;
            public List<SavedBrainRuntime> brains = new List<SavedBrainRuntime>();
        }

        /// <summary>
        /// Per-cycle execution state: the cursor into plannedPath, whether this cycle and the last
        /// were rewarded, the final command's intention, and the card ids the cycle applied. begin
        /// starts true, so a new runtime plans on its first step.
        /// </summary>
        sealed class BrainRuntime
        {
            public bool rewarded, lastRewarded, begin = true;
            public int cursor;
            public CommandKind intention = CommandKind.Work;
            public readonly HashSet<int> appliedCards = new HashSet<int>();
        }

        /// <summary>
        /// A chosen charge: launch cell, direction, target, and the walking distance to the launch
        /// cell.
        /// </summary>
        sealed class ChargePlan
        {
            public Vector2Int launch, direction;
            public EnemyState enemy;
            public TreeState resource;
            public int walkingDistance;
            /// <summary>
            /// The enemy's id when charging an enemy, otherwise the tree's.
            /// </summary>
            public int TargetId { get { return enemy == null ? resource.id : enemy.id; } }
        }
    }
}
