/*
 * Serializable records of a run's mutable state, with SimSnapshot gathering cards, robots and
 * their brain graphs, trees, plants, enemies, nests, rocks and train counters into one object.
 * TrainLayout holds the stateless geometry of the train on one rail row: passenger cars, then a
 * four-cell platform, then a four-cell locomotive. Every TrainLayout method takes an offset that
 * is added to each x, so the whole train shifts as trainOffset grows. Its results depend only on
 * GameConfig's width, height, trainStartX, railY and passengerCars, not on
 * SimSnapshot.passengerCars.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail {

[System.Serializable]
public sealed class CardState {
public int id;public CardKind kind;public CommandKind command=CommandKind.Empty;public UpgradeKind upgrade;public int earnedAtTick;public bool carrotUsed;public int ownerRobotId=-1;
}

[System.Serializable]
public sealed class BrainNode {
/// <summary>
/// next starts as an empty array rather than null, so a freshly created node can be iterated
/// without a null check. The three card id fields start at -1.
/// </summary>
public int id,column,row;public bool authoredLayout;public Vector2 layoutPosition;public string label;public CommandKind command=CommandKind.Empty;public bool reward;public bool desiredReward;public bool fixedCommand;public bool editableCommand;public CommandKind desiredCommand=CommandKind.Empty;public string sourceId="";public string designNotes="";public int[] next=System.Array.Empty<int>();public int rewardCardId=-1;public int commandCardId=-1;public int appliedRewardCardId=-1;
}

[System.Serializable]
public sealed class BrainState {
/// <summary>
/// Unity's serializer does not store Dictionary fields, so edgeMemory is not kept by JsonUtility or
/// inspector serialization even though the class is marked serializable.
/// </summary>
public string name="I";public int activeNode;public int cycles;public bool replaying;public bool pendingChanges;public List<BrainNode> nodes=new();public List<int> currentPath=new();public List<int> rememberedPath=new();public List<int> plannedPath=new();public Dictionary<string,float> edgeMemory=new();public string explanation="Готов к запуску";
}

[System.Serializable]
public sealed class RobotState {
/// <summary>
/// rollerDirection starts at Vector2Int.right, crawlerDirection at 1 and lastShotTick at -1.
/// </summary>
public int id;public RobotKind kind=RobotKind.Worker;public string displayName="Работяга";public Vector2Int position;public int cargo, cargoCoal;public int experience;public int delivered;public float deliveredHeat;public List<BrainState> presets=new();public int activePreset;public bool evacuating, boarded, lost, recoveryBuilt;public int nodeCooldown;public List<UpgradeKind> upgrades=new();public Vector2Int rollerDirection=Vector2Int.right;public bool rollerReturning;public int crawlerDirection=1;public int lastShotTick=-1;public Vector2Int lastShotTarget;public TargetKind targetKind;public Vector2Int targetPosition;public int targetId=-1;public string action="Ожидает";public BrainState brain=new();
}

[System.Serializable]public sealed class TreeState{public int id;public Vector2Int position;public ResourceKind resource;public int health=1;public int yieldAmount=1;public bool alive=true;}
[System.Serializable]public sealed class EnemyState{public int id;public Vector2Int position;public int health=1;public bool alive=true;}
[System.Serializable]public sealed class PlantState{public int id;public Vector2Int position;public PlantKind kind;public int plantedTick;public int readyTick;public int amount=1;public int planterRobotId=-1;public bool alive=true;}
[System.Serializable]public sealed class NestState{public int id;public Vector2Int position;public bool open;public bool sealedPermanently;public int nextSpawnTick;public bool enabled=true;}

[System.Serializable]
public sealed class SimSnapshot {
public RunMode runMode;public int runSeed;public int wagonActionsUsed;public int constructionRevision;public float fuelCapacityBonus;public bool fuelEmergency;public bool journeyEventPending;public bool journeyEventResolved;public RunStatus status=RunStatus.Playing;public int tick, timeLeft, hull;public int trainOffset, carrotsAvailable, felledTrees, enemiesDefeated, collapsedColumns;
/// <summary>
/// TotalFuel sums heat and bonusFuel only, leaving out recoveredFuel and fuelCapacityBonus. Because
/// it is a property, it is not serialized with the fields.
/// </summary>
public float heat;public float bonusFuel;public float recoveredFuel;public float TotalFuel=>heat+bonusFuel;public float lastTravelCost;public bool departing;public bool journeyReady;public bool preparing,wagonActionUsed,firstMinerBuilt,tutorialPackGranted,travelPaid,recoveryKitUsed,recoveryKitUnlocked;public int robotsLost;public int passengerCars=1;public List<RobotKind> constructionOffers=new();public int stopIndex,cardsEarned,selectedRobotIndex;public string stopName="Стоянка";public List<CardState> cards=new();public string resultTitle="",resultReason="",lastEvent="";
public RobotState robot=new();public List<RobotState> robots=new();public List<RobotState> lostRobots=new();public List<TreeState> trees=new();public List<PlantState> plants=new();public List<EnemyState> enemies=new();public NestState nest=new();public List<NestState> nests=new();public List<Vector2Int> rocks=new();public Vector2Int furnace,boarding;public List<string> events=new();
}

public static class TrainLayout {
public static int RailY(GameConfig c){return c.railY<0?c.height/2:c.railY;}
public static int StartX(GameConfig c){return c.trainStartX<0?c.width/2-6:c.trainStartX;}
/// <summary>
/// Extra cars extend the train toward lower x: with StartX 8 and three cars, the passenger section
/// begins at 8-8 = 0, plus offset.
/// </summary>
public static int PassengerStart(GameConfig c,int offset=0){return StartX(c)-4*(Mathf.Max(1,c.passengerCars)-1)+offset;}
/// <summary>
/// Cell count, independent of offset: four per passenger car plus the platform and locomotive, so
/// one car gives 12 and three give 20.
/// </summary>
public static int Length(GameConfig c){return 12+4*(Mathf.Max(1,c.passengerCars)-1);}
/// <summary>
/// With StartX 8 and offset 0, the platform covers columns 12–15 and the locomotive 16–19.
/// </summary>
public static int PlatformStart(GameConfig c,int offset=0){return StartX(c)+4+offset;}public static int LocomotiveStart(GameConfig c,int offset=0){return StartX(c)+8+offset;}
/// <summary>
/// In the default layout, Furnace is the first locomotive cell (16,7) and Boarding is the second
/// platform cell (13,7). RearHitch is the cell just behind the rearmost passenger car.
/// </summary>
public static Vector2Int Furnace(GameConfig c,int offset=0){return new Vector2Int(LocomotiveStart(c,offset),RailY(c));}
public static Vector2Int Boarding(GameConfig c,int offset=0){return new Vector2Int(PlatformStart(c,offset)+1,RailY(c));}
public static Vector2Int RearHitch(GameConfig c,int offset=0){return new Vector2Int(PassengerStart(c,offset)-1,RailY(c));}
public static bool IsPlatform(GameConfig c,Vector2Int p,int offset=0){return p.y==RailY(c)&&p.x>=PlatformStart(c,offset)&&p.x<PlatformStart(c,offset)+4;}
/// <summary>
/// The end bound StartX+12 is the locomotive's end, and the start includes any extra cars: columns
/// 8–19 for one car and 0–19 for three, all on the rail row.
/// </summary>
public static bool IsTrain(GameConfig c,Vector2Int p,int offset=0){return p.y==RailY(c)&&p.x>=PassengerStart(c,offset)&&p.x<StartX(c)+12+offset;}
}
}
