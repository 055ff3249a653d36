/*
 * Builds a reproducible roguelike stop map from a seed and stop index. The pair selects one of six
 * layout patterns and seeds a System.Random, and config values scaled by index set the timers,
 * enemy caps and resource targets. Objects are placed by Fill passes over a shuffled list of free
 * cells, and the rail row plus a three-row band around the train are reserved and never filled.
 * Each Fill counts objects of its kind already placed, so a preferred-area pass followed by an
 * unrestricted pass tops up to one target. AccessibleWood flood-fills from beside the train to
 * count the trees reachable past blockers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    public static class RogueMapGenerator
    {
        /// <summary>
        /// Equals the Titles length, so Pattern's result always indexes Titles.
        /// </summary>
        public const int PatternCount = 6;
        private static readonly string[] Titles =
        {
            "Дальний уголь", "Открытая добыча", "Каменный лес", "Переплетение", "Опасное соседство", "Заросшие грядки"
        };
        /// <summary>
        /// Four-way steps for the AccessibleWood flood fill; diagonals are not followed.
        /// </summary>
        private static readonly Vector2Int[] Neighbours =
        {
            Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down
        };

        /// <summary>
        /// The seed is cast to uint before the modulo, so negative seeds still give 0–5; the index
        /// then rotates the pattern, so seed 10 at index 3 gives (4 + 3) % 6 = 1.
        /// </summary>
        public static int Pattern(int seed, int index) => ((int)((uint)seed % PatternCount) + Math.Max(0, index)) % PatternCount;
        public static MapDefinition Generate(GameConfig config, int seed, int index, int passengerCars = 1)
        {
            index = Math.Max(0, index);
            int pattern = Pattern(seed, index);
            // The generator depends only on seed and index, so the same pair reproduces the same
            // shuffle and layout.
            System.Random random = new(seed * 397 ^ index * 7919 ^ 0x54A18D);
            MapDefinition map = ScriptableObject.CreateInstance<MapDefinition>();
            // DontSave keeps this runtime-created asset out of saved scenes and assets.
            map.name = $"Rogue_{seed}_{index}"; map.hideFlags = HideFlags.DontSave;
            map.title = Titles[pattern];
            map.width = Math.Max(30, config.rogueWidth); map.height = Math.Max(15, config.rogueHeight);
            // Width 30 gives trainStartX 8, and height 15 gives railY 7.
            map.trainStartX = Math.Max(7, map.width / 2 - 7); map.railY = map.height / 2;
            // Each stop shortens time by the per-stop reduction, pattern 1 removes 25 more after
            // stop 0, and the minimum is the floor; base 300, reduction 10, index 3, pattern 1
            // gives 245.
            map.stopTicks = Math.Max(config.rogueMinimumStopTicks, config.rogueBaseStopTicks - index * Math.Max(0, config.rogueTimeReductionPerStop) - (index > 0 && pattern == 1 ? 25 : 0));
            map.enemySpawnTicks = Math.Max(config.rogueMinimumSpawnTicks, config.rogueBaseSpawnTicks - index * 2 - (pattern == 1 ? 3 : 0));
            map.maxEnemies = Math.Min(18, 3 + index / 2 + (pattern == 1 ? 2 : 0));
            // The opening stop can lengthen the spawn interval and lower the enemy cap to the
            // opening config.
            if (index == 0)
            {
                map.enemySpawnTicks = Math.Max(map.enemySpawnTicks, Math.Max(1, config.rogueOpeningSpawnTicks));
                map.maxEnemies = Math.Min(map.maxEnemies, Math.Max(1, config.rogueOpeningMaxEnemies));
            }
            HashSet<Vector2Int> occupied = new(), reserved = new();
            for (int x = 0; x < map.width; x++) reserved.Add(new(x, map.railY));
            // The band covers x from start−5 to start+12 on the rail row and one row either side.
            for (int x = map.trainStartX - 5; x <= map.trainStartX + 12; x++)
                for (int dy = -1; dy <= 1; dy++) reserved.Add(new(x, map.railY + dy));
            List<Vector2Int> cells = new();
            // Border rows and columns are never candidates for Fill.
            for (int y = 1; y < map.height - 1; y++)
                for (int x = 1; x < map.width - 1; x++)
                    if (!reserved.Contains(new(x, y))) cells.Add(new(x, y));
            // The shuffled order decides which cells every later Fill tries first.
            Shuffle(cells, random);
            int wood = Math.Min(52, Math.Max(16, config.rogueBaseWood) + index * Math.Max(0, config.rogueWoodPerStop));
            int coal = Math.Min(28, Math.Max(1, config.rogueBaseCoal) + index * Math.Max(0, config.rogueCoalPerStop));
            if (pattern == 1) { wood += 4; coal += 2; }
            if (pattern == 2) wood += 6;
            // Local wrapper returning 1 or 0; its result is discarded in the calls below.
            int add(MapObjectKind kind, Vector2Int p) => Add(map, occupied, reserved, kind, p) ? 1 : 0;
            List<Vector2Int> close = new();
            for (int dy = 2; dy <= 3; dy++)
                for (int x = map.trainStartX + 5; x <= map.trainStartX + 11; x++) { close.Add(new(x, map.railY + dy)); close.Add(new(x, map.railY - dy)); }
            Shuffle(close, random);
            // The first 16 shuffled close cells become trees, and these count toward the wood
            // target.
            for (int i = 0; i < 16; i++) add(MapObjectKind.Tree, close[i]);
            if (pattern == 2)
            {
                // Fills the 8×5 top-left block with a rock border and trees inside; cells already
                // taken by close trees are skipped.
                for (int y = 1; y <= 5; y++)
                    for (int x = 1; x <= 8; x++) add(x is 1 or 8 || y is 1 or 5 ? MapObjectKind.Rock : MapObjectKind.Tree, new(x, y));
            }
            // Pattern 0 prefers trees right of the train start, and pattern 5 prefers rows above
            // the rail.
            Fill(map, occupied, reserved, cells, MapObjectKind.Tree, wood, p => pattern switch { 0 => p.x >= map.trainStartX, 5 => p.y > map.railY, _ => true });
            // Pattern 0 puts coal left of the train, at least 4 rows off the rail; pattern 4 keeps
            // it within 4 rows.
            Fill(map, occupied, reserved, cells, MapObjectKind.Coal, coal, p => pattern switch { 0 => p.x < map.trainStartX - 2 && Math.Abs(p.y - map.railY) >= 4, 4 => Math.Abs(p.y - map.railY) <= 4, _ => true });
            Fill(map, occupied, reserved, cells, MapObjectKind.Tree, wood, _ => true); Fill(map, occupied, reserved, cells, MapObjectKind.Coal, coal, _ => true);
            int rocks = pattern == 2 ? 26 : pattern == 3 ? 16 : 5;
            rocks += Math.Min(12, index);
            // Rocks avoid x from start+3 to start+12, the stretch around the train.
            Fill(map, occupied, reserved, cells, MapObjectKind.Rock, rocks, p => p.x < map.trainStartX + 3 || p.x > map.trainStartX + 12);
            int carrotTarget = (pattern == 5 ? 7 : 3) + Math.Min(4, index / 3);
            Fill(map, occupied, reserved, cells, MapObjectKind.Carrot, carrotTarget, p => Math.Abs(p.y - map.railY) <= (pattern == 5 ? 5 : 3));
            Fill(map, occupied, reserved, cells, MapObjectKind.Carrot, carrotTarget, _ => true);
            int nests = Math.Min(6, 1 + index / 3 + (pattern == 1 ? 1 : 0));
            // Nests go at or left of start+3, at least 3 rows from the rail.
            Fill(map, occupied, reserved, cells, MapObjectKind.Nest, nests, p => p.x <= map.trainStartX + 3 && Math.Abs(p.y - map.railY) >= 3);
            int enemies = Math.Min(12, Math.Max(1, config.rogueBaseEnemies) + index / 2 + (pattern == 1 || pattern == 4 ? 1 : 0));
            // The opening stop may be capped down to zero initial enemies.
            if (index == 0) enemies = Math.Min(enemies, Math.Max(0, config.rogueOpeningInitialEnemies));
            Fill(map, occupied, reserved, cells, MapObjectKind.Enemy, enemies, p => p.x <= map.trainStartX + 3 && Math.Abs(p.y - map.railY) >= (pattern == 4 ? 2 : 4));
            // The second enemy pass relaxes only the column rule, keeping enemies at least 3 rows
            // off the rail.
            Fill(map, occupied, reserved, cells, MapObjectKind.Enemy, enemies, p => Math.Abs(p.y - map.railY) >= 3);
            return map;
        }
        private static void Shuffle(List<Vector2Int> cells, System.Random random)
        {
            // Fisher–Yates shuffle: each position swaps with a random index at or below it.
            for (int i = cells.Count - 1; i > 0; i--) { int j = random.Next(i + 1); (cells[i], cells[j]) = (cells[j], cells[i]); }
        }
        private static bool Add(MapDefinition map, HashSet<Vector2Int> occupied, HashSet<Vector2Int> reserved, MapObjectKind kind, Vector2Int p)
        {
            // Rejects cells out of bounds, reserved or taken; occupied.Add both tests for and
            // records the cell.
            if (p.x < 0 || p.y < 0 || p.x >= map.width || p.y >= map.height || reserved.Contains(p) || !occupied.Add(p)) return false;
            map.objects.Add(new(kind, p.x, p.y)); return true;
        }
        private static void Fill(MapDefinition map, HashSet<Vector2Int> occupied, HashSet<Vector2Int> reserved, List<Vector2Int> cells, MapObjectKind kind, int target, Predicate<Vector2Int> preferred)
        {
            // Counting existing objects of the kind makes a repeated call only top up to the
            // target.
            int count = map.objects.FindAll(p => p.kind == kind).Count;
            // If preferred cells run out before the target, fewer objects are placed.
            foreach (var c in cells) { if (count >= target) break; if (preferred(c) && Add(map, occupied, reserved, kind, c)) count++; }
        }

        public static int AccessibleWood(MapDefinition map)
        {
            // Trees are counted but passable; rock, coal and nests block, and carrots and enemies
            // do not.
            HashSet<Vector2Int> blocked = new(), woodCells = new();
            foreach (var o in map.objects)
            {
                if (o.kind == MapObjectKind.Tree) woodCells.Add(o.position);
                else if (o.kind is MapObjectKind.Rock or MapObjectKind.Coal or MapObjectKind.Nest) blocked.Add(o.position);
            }
            for (int x = map.trainStartX - 4; x < map.trainStartX + 12; x++)
                if (x < map.trainStartX + 4 || x >= map.trainStartX + 8) blocked.Add(new(x, map.railY));
            Queue<Vector2Int> open = new(); HashSet<Vector2Int> seen = new();
            Vector2Int start = new(map.trainStartX + 5, map.railY); open.Enqueue(start); seen.Add(start);
            int found = 0;
            while (open.Count > 0)
            {
                // Each cell is dequeued once, so each reachable tree counts once.
                var p = open.Dequeue(); if (woodCells.Contains(p)) found++;
                foreach (var d in Neighbours)
                {
                    var q = p + d;
                    // seen.Add skips cells already queued.
                    if (q.x < 0 || q.y < 0 || q.x >= map.width || q.y >= map.height || blocked.Contains(q) || !seen.Add(q)) continue;
                    open.Enqueue(q);
                }
            }
            return found;
        }
    }
}
