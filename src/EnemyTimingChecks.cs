/*
 * Builds a copy of the game config and a one-enemy map, runs a real RailSimulation, and checks
 * that EnemyAttackTiming's tick forecast and progress bar match the hull damage the simulation
 * actually deals. After twelve stepped ticks it edits the snapshot and config in place (enemy
 * position, wagon count, train offset, tick, departure, collapse, death, interval, tick length,
 * stop timer, preparation) and asserts the ticks left, or -1 for no hit. Any mismatch throws
 * through Require; otherwise a summary line is returned, and the finally block releases generated
 * maps and destroys the copies in either play or edit mode.
 */
using System;
using UnityEngine;

namespace EmberRail
{
    public static class EnemyTimingChecks
    {
        public static string Run(GameConfig source)
        {
            // source is left untouched; the copy and the new map are the only objects changed, and
            // both are destroyed in finally.
            GameConfig config = UnityEngine.Object.Instantiate(source);
            MapDefinition map = ScriptableObject.CreateInstance<MapDefinition>();
            RailSimulation simulation = null;
            try
            {
                config.runMode = RunMode.MapPreview;
                config.tutorialMode = false;
                config.includeHauler = false;
                config.passengerCars = 1;
                // Fixed numbers keep the arithmetic checkable: an attack every 4 ticks for 4
                // damage against 100 hull.
                config.enemyAttackTicks = 4;
                config.enemyMoveTicks = 3;
                config.initialHeat = config.maxHeat = 20;
                config.enemyDamage = 4; config.initialHull = 100; config.maxEnemies = 0;
                map.title = "Enemy attack clock check"; map.stopTicks = 1000;
                map.width = 28; map.height = 15; map.trainStartX = 8; map.railY = 7;
                // One enemy directly above the train's start column, at (8,6) with the rail on row
                // 7.
                map.objects.Add(new MapPlacement(MapObjectKind.Enemy, 8, 6));
                config.maps = new[] { map };
                simulation = new RailSimulation(config);

                SimSnapshot state = simulation.State;
                foreach (RobotState crew in state.robots) crew.boarded = true;
                EnemyState enemy = state.enemies[0];
                // Twelve ticks cover three attack cycles. The forecast must be 4 - tick % 4, so 4
                // at tick 0 and 1 at tick 3, and only a step taken at 1 costs enemyDamage.
                // Progress half a tick in must equal 1 - (remaining - .5) / 4, e.g. .125 when 4
                // remain.
                for (int check = 0; check < 12; check++)
                {
                    int remaining = EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy);
                    Require(remaining == 4 - state.tick % 4, "Completed-tick attack forecast is off by one");
                    Require(Mathf.Abs(EnemyAttackTiming.Progress(simulation.Config, state, enemy, .5f) - (1 - (remaining - .5f) / 4)) < .0001f, "Attack bar diverged from integer countdown");
                    int hullBefore = state.hull; simulation.Step();
                    Require(state.hull == hullBefore - (remaining == 1 ? config.enemyDamage : 0), "Forecast does not match the real simulation hit");
                }
                // (7,6) touches the train only diagonally and must give -1, while (7,7) on the
                // rail row behind it must keep a clock.
                enemy.position = new Vector2Int(7, 6);
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == -1, "Diagonal/walking enemy falsely advertises an imminent hit");
                enemy.position = new Vector2Int(7, 7);
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) > 0, "Cardinal rear approach lost its attack clock");
                SimSnapshot displayed = state;
                simulation.Config.passengerCars = 2; displayed.passengerCars = 2;
                // (4,6) lies beside the second wagon only after passengerCars becomes 2; shifting
                // trainOffset by 2 moves it out of range, and (6,6) is back in.
                enemy.position = new Vector2Int(4, 6);
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) > 0, "Second passenger wagon is missing from range");
                state.trainOffset = 2;
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == -1, "Clock remains at the old train position");
                enemy.position = new Vector2Int(6, 6);
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) > 0, "Moved rear wagon has no clock");
                // With interval 4, tick 15 gives 4 - 15 % 4 = 1.
                state.tick = 15;
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == 1, "Final attack tick is not shown as1");
                state.departing = true;
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == -1, "Clock promises a hit after the train leaves its range");
                state.departing = false; state.collapsedColumns = 7;
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == -1, "Clock survives a removed cell");
                state.collapsedColumns = 0; enemy.alive = false;
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == -1, "Dead enemy keeps an attack warning");
                enemy.alive = true; simulation.Config.enemyAttackTicks = 0;
                // An interval of 0 must be forecast the same as an interval of 1.
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == 1, "Zero interval does not match the simulation minimum of1");
                // The forecast is in ticks, so every tick length must leave it at 1.
                foreach (float tickSeconds in new[] { .5f, 1f, 2f, 3f }) { simulation.Config.tickSeconds = tickSeconds; Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == 1, "Forecast counts seconds instead of ticks"); }
                // With stopTicks 14, tick 13 and one unit of time left, the stop ends on its own;
                // the forecast must follow the moved train, so (6,6) gets -1 and (10,6) gets 3.
                simulation.Config.enemyAttackTicks = 4; simulation.Config.stopTicks = 14; state.tick = 13; state.timeLeft = 1;
                enemy.position = new Vector2Int(6, 6);
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == -1, "Last stop tick promises a hit after automatic departure moves the train away");
                enemy.position = new Vector2Int(10, 6); // beside the new rear car, not the old one
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == 3, "Automatic departure hides an enemy which remains beside the moving passenger car");
                enemy.position = new Vector2Int(6, 6);
                // Three real steps with the enemy at (6,6) must leave hull unchanged, matching the
                // -1 forecast.
                int futureHull = state.hull; simulation.Step(); simulation.Step(); simulation.Step();
                Require(state.hull == futureHull, "Automatic departure forecast differs from actual next attack tick");
                state.preparing = true;
                Require(EnemyAttackTiming.TicksRemaining(simulation.Config, state, enemy) == -1, "Frozen preparation still advertises an attack");
                return "EMBER_RAIL_ENEMY_TIMING_OK: actual hits/global tick, cardinal range, two wagons, offset/departure, dead/collapsed hide, speed-independent ticks";
            }
            finally
            {
                // simulation stays null if construction threw, hence the null-conditional call.
                simulation?.ReleaseGeneratedMaps();
                // Destroy is deferred and meant for play mode; outside it DestroyImmediate is
                // used.
                if (Application.isPlaying) { UnityEngine.Object.Destroy(config); UnityEngine.Object.Destroy(map); }
                else { UnityEngine.Object.DestroyImmediate(config); UnityEngine.Object.DestroyImmediate(map); }
            }
        }

        static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException("Enemy attack indicator: " + message); }
    }
}
