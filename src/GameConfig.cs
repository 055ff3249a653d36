/*
 * Editor-created assets holding a run's tuning numbers and its map layouts. GameConfig collects
 * grid size, timing, heat and fuel costs, hull and enemy settings, robot abilities, tutorial
 * overrides and roguelike route scaling. MapPlacement pairs an object kind with a grid cell, and
 * MapDefinition describes one stop's size, train position, stop length and placed objects.
 * TrainLayout and EnemyAttackTiming read their grid and timing values from GameConfig.
 */
using UnityEngine;
using System.Collections.Generic;

namespace EmberRail {

[CreateAssetMenu(menuName="Ember Rail/Game Config")]
public sealed class GameConfig : ScriptableObject {
[Header("Tutorial and passenger wagon")]
public bool tutorialMode;public RunMode runMode;
public int rogueOpeningInitialEnemies;
[Header("Experimental hauler")]
public bool includeHauler;
[Min(0)]public int cultivatorPlantLimit;

/// <summary>
/// Negative trainStartX or railY make TrainLayout derive the value: a 28×15 grid gives rail row
/// 15/2 = 7 and start column 28/2-6 = 8.
/// </summary>
public int width=28,height=15,trainStartX=-1,railY=-1;
public MapDefinition[] maps=System.Array.Empty<MapDefinition>();
/// <summary>
/// stopTicks also enters EnemyAttackTiming's forward-limit and train-shift calculation for any
/// attack predicted after that tick.
/// </summary>
public float tickSeconds=1f,arrivalSeconds=5f,travelSeconds=4f;[Range(1f,6f)]public float departureSpeedMultiplier=3f;[Min(.1f)]public float departureAccelerationSeconds=3f;public int stopTicks=240;public int backpackCapacity=3;public int carrotCount=3,xpPerCard=12,upgradeSlots=2;
public float initialHeat=2f,woodHeat=1f,coalHeat=3f,departureHeat=10f,maxHeat=20f,travelHeatCost=10f;
[Min(0)]public float robotTravelHeatCost=1f;
/// <summary>
/// EnemyAttackTiming treats enemyAttackTicks below 1 as 1. The default 4 makes attacks land on
/// ticks 4, 8, 12 and so on.
/// </summary>
public int initialHull=100,enemyDamage=4,enemyMoveTicks=3,enemyAttackTicks=4,enemySpawnTicks=18,maxEnemies=3,attackDamage=1,enemyHealth=1,randomSeed=119;public float memoryWeight=3f;
/// <summary>
/// [Min] only limits values typed in the inspector; values set from code are not clamped.
/// </summary>
[Min(0)]public int tutorialCarrotCount=4;[Min(0)]public int tutorialMinerCarrots=2;[HideInInspector]public int maxRobots=3;[Min(0)]public int repairCost=4,robotCost=8,salvageHeat=4;[Min(1)]public int repairAmount=50;public int tutorialFirstStopTicks=120,tutorialFirstSpawnTicks=28,tutorialFirstMaxEnemies=1;
[Min(0)]public int rockExperience=1;
[Min(1)]public int haulerNodeTicks=2,haulerChargeDistance=4,haulerBackpackCapacity=4;
[Header("Crawler")][Min(1)]public int crawlerShotRange=4,crawlerShotDamage=1;
[Header("Cultivator")][Min(1)]public int carrotGrowTicks=20;
[Header("Cultivator")][Min(1)]public int treeGrowTicks=30;[Min(0)]public float treePlantHeat=1f;[Min(1)]public int cultivatedYield=2;[Min(0)]public int contemplationExperience=1, contemplationPerCarrot=1, contemplationNeighbourCap=8;
[Header("Roller")][Min(1)]public int rollerBackpackCapacity=4;
/// <summary>
/// TrainLayout reads this through Mathf.Max(1, …). Each car beyond the first adds four rail cells
/// and moves the passenger start four columns lower.
/// </summary>
[Min(1)]public int passengerCars=1;
[Min(0)]public float extraPassengerTravelHeatCost=4f;
[Min(0)]public int fuelCapacityUpgradeCost=4;
[Min(1)]public int fuelCapacityUpgradeAmount=5;
[Min(1)]public float fuelFailureSeconds=7f;
[Header("Roguelike route")]
[Min(1)]public int rogueStopCount=10;
public int rogueWidth=32,rogueHeight=17,rogueBaseStopTicks=240,rogueMinimumStopTicks=150,rogueTimeReductionPerStop=5,rogueBaseWood=18,rogueWoodPerStop=2,rogueBaseCoal=5,rogueCoalPerStop=1,rogueBaseEnemies=1,rogueBaseSpawnTicks=28,rogueMinimumSpawnTicks=9,rogueEventInterval=3;
public int rogueOpeningSpawnTicks=40,rogueOpeningMaxEnemies=1;
}

[System.Serializable] public sealed class MapPlacement {
public MapObjectKind kind;public Vector2Int position;
public MapPlacement(){}public MapPlacement(MapObjectKind kind,int x,int y){this.kind=kind;position=new Vector2Int(x,y);}
}

[CreateAssetMenu(menuName="Ember Rail/Map")]
public sealed class MapDefinition : ScriptableObject {
public string title="Новая стоянка";
/// <summary>
/// The defaults 8 and 7 match what TrainLayout derives for a 28×15 GameConfig whose start and rail
/// values are negative.
/// </summary>
public int width=28,height=15,trainStartX=8,railY=7,stopTicks=240;[Tooltip("0 — использовать общий интервал появления врагов")]public int enemySpawnTicks;[Tooltip("-1 — использовать общий предел одновременно живых врагов")]public int maxEnemies=-1;public List<MapPlacement> objects=new();
}
}
