/*
 * Runs each simulation check in the test process on a freshly created default GameConfig, and
 * passes when the returned report begins with that check's success marker. The Engine collection
 * keeps xUnit from running these tests at the same time as each other.
 */
using EmberRail;
using UnityEngine;
using Xunit;

namespace EmberRail.Tests
{
    /// <summary>The public check calls that the code ships, each on a default GameConfig.</summary>
    [Collection("Engine")]
    public class SimulationCheckTests
    {
        /// <summary>
        /// A new instance on every call, so no check sees a config object that an earlier check
        /// changed.
        /// </summary>
        static GameConfig Config() => ScriptableObject.CreateInstance<GameConfig>();

        [Fact] public void Run() => Assert.StartsWith("PASS:", SimulationChecks.Run(Config()));
        [Fact] public void RunAudio() => Assert.StartsWith("EMBER_RAIL_AUDIO_EVENTS_OK", SimulationChecks.RunAudio(Config()));
        [Fact] public void RunCarrotConsumption() => Assert.StartsWith("EMBER_RAIL_CARROT_CONSUMPTION_OK", SimulationChecks.RunCarrotConsumption(Config()));
        [Fact] public void RunCommandEditing() => Assert.StartsWith("EMBER_RAIL_COMMAND_EDITING_OK", SimulationChecks.RunCommandEditing(Config()));
        [Fact] public void RunCrewCapacityOffers() => Assert.StartsWith("EMBER_RAIL_CREW_OFFERS_OK", SimulationChecks.RunCrewCapacityOffers(Config()));
        [Fact] public void RunEquipmentJourney() => Assert.StartsWith("EMBER_RAIL_EQUIPMENT_JOURNEY_OK", SimulationChecks.RunEquipmentJourney(Config()));
        [Fact] public void RunSpecialists() => Assert.StartsWith("EMBER_RAIL_SPECIALISTS_OK", SimulationChecks.RunSpecialists(Config()));
        /// <summary>
        /// These three checks live in their own classes, and the last two take no config at all.
        /// </summary>
        [Fact] public void EnemyTiming() => Assert.StartsWith("EMBER_RAIL_ENEMY_TIMING_OK", EnemyTimingChecks.Run(Config()));
        [Fact] public void JourneyMotion() => Assert.StartsWith("EMBER_RAIL_JOURNEY_MOTION_OK", JourneyMotionChecks.Run());
        [Fact] public void TutorialTiming() => Assert.StartsWith("EMBER_RAIL_TUTORIAL_TIMING_OK", TutorialTimingChecks.Run());
    }
}
