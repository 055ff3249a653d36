/*
 * Immutable record of one simulation sound: its cue, the robot id and kind that caused it, its
 * grid position and tick, with tick passed last to the constructor.
 */
using UnityEngine;

namespace EmberRail
{
    public readonly struct SimulationSoundEvent
    {
        public readonly GameSoundCue cue;
        public readonly int robotId;
        public readonly int tick;
        public readonly RobotKind kind;
        public readonly Vector2Int position;

        public SimulationSoundEvent(GameSoundCue cue, int robotId, RobotKind kind, Vector2Int position, int tick)
        {
            this.cue = cue;
            this.robotId = robotId;
            this.kind = kind;
            this.position = position;
            this.tick = tick;
        }
    }
}
