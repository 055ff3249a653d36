/*
 * Declares the shared enumerations and the IRailSimulation contract through which callers drive
 * the simulation. Callers read Config and the State snapshot, advance time with Step, and change
 * the run through bool-returning actions. Many actions have a matching Can... query that returns
 * the same yes-or-no answer with a reason string, so a UI can explain a refusal before attempting
 * the action. Sounds reach listeners only through the SoundEmitted event.
 */
using System;
using System.Collections.Generic;

namespace EmberRail
{
    public enum RunMode
    {
        Tutorial,
        Roguelike,
        MapPreview
    }

    public enum RobotKind
    {
        Worker,
        Miner,
        Hauler,
        Crawler,
        Cultivator,
        Roller
    }

    public enum ResourceKind
    {
        Wood,
        Coal
    }

    public enum CardKind
    {
        Carrot,
        Command,
        Upgrade
    }

    /// <summary>
    /// Command cards and robot actions share this one list, so inserting a member shifts the
    /// numeric values of every member after it.
    /// </summary>
    public enum CommandKind
    {
        Start,
        WorkTarget,
        EnemyTarget,
        Move,
        Work,
        Melee,
        Empty,
        Ranged,
        SealNest,
        PushTrain,
        Charge,
        BreakRock,
        TrainHeadStep,
        TrainTailStep,
        CrawlerShot,
        PlantCarrot,
        PlantTree,
        Contemplate,
        AimNorth,
        AimEast,
        AimSouth,
        AimWest,
        Roll,
        RollContinue,
        RollReturn,
        Dash,
        Sweep
    }

    public enum TargetKind
    {
        None,
        Tree,
        Furnace,
        Enemy,
        Nest,
        TrainRear,
        ChargeLane,
        Rock,
        Planting,
        Carrot
    }

    public enum UpgradeKind
    {
        ExpandedPack,
        EfficientAxe,
        LongLens,
        LearningModule
    }

    public enum RunStatus
    {
        Playing,
        Won,
        Lost
    }

    public enum PlantKind
    {
        Carrot,
        Tree
    }

    public enum MapObjectKind
    {
        Tree,
        Coal,
        Nest,
        Enemy,
        Rock,
        Carrot
    }

    public enum JourneyPhase
    {
        Arrival,
        Stop,
        Departure,
        Travel,
        Complete,
        MainMenu,
        Preparation,
        FuelEmergency,
        FuelFailure,
        JourneyEvent
    }

    public enum GameSoundCue
    {
        Step,
        Network,
        Reward,
        Wood,
        Coal,
        Melee,
        Shot,
        Unload,
        RockBreak,
        SealNest,
        PushTrain,
        Charge,
        Roll,
        Plant,
        HarvestCarrot,
        Contemplate,
        Boarding,
        HullHit,
        RobotLost,
        Whistle,
        Card,
        Preset
    }

    public interface IRailSimulation
    {
        /// <summary>
        /// Raised with a SimulationSoundEvent describing a cue; subscribers must be attached before
        /// the actions whose sounds they want.
        /// </summary>
        event Action<SimulationSoundEvent> SoundEmitted;

        GameConfig Config { get; }
        /// <summary>
        /// The workshop check assigns fields on the returned snapshot directly before calling
        /// actions, so this is an object callers can mutate.
        /// </summary>
        SimSnapshot State { get; }

        void Step();
        /// <summary>
        /// Each bool action reports whether it was carried out; a false result is the caller's only
        /// failure signal.
        /// </summary>
        bool SetCarrot(int nodeId, bool enabled);
        void Whistle();
        void Whistle(int robotIndex);
        bool Depart();
        void Restart(int seed);
        bool PlayCard(int cardId, int nodeId);
        bool RemoveCommand(int nodeId);
        bool RemoveUpgrade(int slot);
        bool CompleteTravel();

        // Phase management
        bool BeginPreparation();
        /// <summary>
        /// Queries with an out reason pair with the action of the same name, such as BuildRobot
        /// here and RepairPassengerCar below.
        /// </summary>
        bool CanBuildRobot(RobotKind kind, out string reason);
        bool CanRepairPassengerCar(out string reason);
        bool BuildRobot(RobotKind kind);
        bool RepairPassengerCar();
        bool CanUseRecoveryKit(out string reason);
        bool CanUseRecoveryKit(int replaceRobotId, out string reason);
        /// <summary>
        /// The default of -1 lets callers omit the robot id and reach the same method.
        /// </summary>
        bool UseRecoveryKit(int replaceRobotId = -1);
        bool CanSalvageRobot(int robotId, out string reason);
        bool SalvageRobot(int robotId);
        bool LoseRobot(int robotId, string reason);
        bool EvaluateRecoveryState();
        /// <summary>
        /// The workshop check compares two captured strings for equality to show that a refused
        /// build left no trace.
        /// </summary>
        string CaptureCheckpoint();
        bool RestoreCheckpoint(string checkpoint);
        bool SelectRobot(int index);
        bool SelectPreset(int index);
        List<CardState> GetAvailableCards();

        int CargoCapacity { get; }
        float CargoHeat { get; }
        float TravelCost { get; }
        float DepartureCost { get; }
        float RobotTravelCost(RobotKind kind);
        float FuelCapacity { get; }
        /// <summary>
        /// The workshop check resets wagonActionsUsed and wagonActionUsed on the snapshot before
        /// each build it expects to succeed.
        /// </summary>
        int WagonActionsRemaining { get; }
        bool IsRoguelike { get; }
        /// <summary>Three-slot roll of constructible robots.</summary>
        List<RobotKind> ConstructionOffers { get; }
        bool CanBurnRobot(int robotId, out string reason);
        bool BurnRobot(int robotId);
        bool AbortFuelEmergency();
        bool CanAttachPassengerCar(out string reason);
        bool AttachPassengerCar();
        bool ResolveJourneyEvent(bool accept);
        bool CanExpandFuelCapacity(out string reason);
        bool ExpandFuelCapacity();
    }
}
