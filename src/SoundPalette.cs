/*
 * Holds the game's audio setup as a Unity asset. It stores per-cue clip sets with gain, rate
 * limit, priority and pitch spread, footstep sets per robot kind, the train loop clips, and mix
 * gains and layer levels that callers multiply together. Find and StepClips look up entries by cue
 * or robot kind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    [Serializable]
    public sealed class SoundCueClips
    {
        public GameSoundCue cue; public AudioClip[] clips = Array.Empty<AudioClip>();
        /// <summary>
        /// Per-cue gain; the gain check expects a played shot at gain × effectsGain × the effects
        /// slider.
        /// </summary>
        [Range(0, 1)] public float gain = .5f;
        [Min(0)] public float minInterval = .08f;
        [Tooltip("Lower values take priority when the available voices are busy."), Range(0, 100)] public int priority = 50;
        [Range(0, .2f)] public float pitchVariation = .05f;
    }
    [Serializable] public sealed class RobotStepClips { public RobotKind kind; public AudioClip[] clips = Array.Empty<AudioClip>(); }
    [CreateAssetMenu(menuName = "Ember Rail/Sound Palette")]
    public sealed class SoundPalette : ScriptableObject
    {
        [Header("Train: mechanical contacts, embers and short events")]
        public AudioClip trainRumble, furnace, whistle;
        /// <summary>
        /// Returns the first non-null entry for the cue, or null when there is none.
        /// </summary>
        public SoundCueClips Find(GameSoundCue cue) => cues.Find(entry => entry != null && entry.cue == cue);
        /// <summary>
        /// Falls back to the generic Step cue's clips when the kind has no non-empty set, and to an
        /// empty array when that cue is missing too.
        /// </summary>
        public AudioClip[] StepClips(RobotKind kind) { var steps = footsteps.Find(item => item != null && item.kind == kind); return steps != null && steps.clips != null && steps.clips.Length > 0 ? steps.clips : Find(GameSoundCue.Step)?.clips ?? Array.Empty<AudioClip>(); }
        public AudioClip[] railClacks = Array.Empty<AudioClip>(); public AudioClip[] steamPuffs = Array.Empty<AudioClip>();
        [Header("Relative mix gains (SFX / ambience controls are in settings)")]
        [Range(0, 1)] public float trainGain = .85f;
        [Range(0, 1)] public float effectsGain = .85f;
        [Range(0, 1)] public float networkGain = .45f;
        [Header("Layer levels")]
        [Range(0, 1)] public float rumbleLevel = .38f; [Range(0, 1)] public float furnaceLevel = .32f;
        [Range(0, 1)] public float railLevel = .48f; [Range(0, 1)] public float whistleLevel = .65f;
        [Header("Crowd control")]
        [Range(4, 32)] public int maxOneShots = 16; [Range(1, 16)] public int maxEventsPerFrame = 8;
        [Header("Successful actions")]
        public List<SoundCueClips> cues = new();

        /// <summary>
        /// Entries are matched by kind in StepClips; null entries are skipped.
        /// </summary>
        public List<RobotStepClips> footsteps = new();
    }
}
