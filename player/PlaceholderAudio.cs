// Silent placeholders for the authored sound and music, which are not part of the project: every
// clip is made in memory with AudioClip.Create and holds only zeroed samples. The clips have
// plausible lengths so the game's timing logic (one-shots ending, loops wrapping, the music's
// cross-fades near a track's end) behaves as with the authored clips. The palettes keep the gains,
// levels, fades and crowd limits of their field initializers; the audio checks' own expectations
// (cue gain 0.5, effectsGain 0.85, rumbleLevel 0.38, furnaceLevel 0.32, trainGain 0.85, a 3.5 s
// music transition) agree with those defaults, so none is changed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail.Player
{
    public static class PlaceholderAudio
    {
        const int Rate = 44100;

        /// <summary>Builds the sound and music palettes and registers them where Resources.Load looks
        /// for them ("Audio/SoundPalette" and "Audio/MusicPalette").</summary>
        public static void Register()
        {
            Resources.Register("Audio/SoundPalette", Sounds());
            Resources.Register("Audio/MusicPalette", Music());
        }

        static AudioClip Silent(string name, float seconds, int channels)
        {
            return AudioClip.Create(name, Mathf.RoundToInt(seconds * Rate), channels, Rate, false);
        }

        static SoundPalette Sounds()
        {
            var palette = ScriptableObject.CreateInstance<SoundPalette>();
            palette.name = "SoundPalette";
            // The two ambience loops and the whistle (which must still sound 0.12 s after it starts).
            palette.trainRumble = Silent("train-rumble-loop", 2f, 2);
            palette.furnace = Silent("furnace-embers-loop", 2.5f, 2);
            palette.whistle = Silent("locomotive-whistle", 1.2f, 1);
            // Wheel clacks cycle through the array with the rail rhythm; puffs mark departures,
            // unloading and steady travel.
            palette.railClacks = new[] { Silent("rail-clack-1", .25f, 1), Silent("rail-clack-2", .25f, 1), Silent("rail-clack-3", .25f, 1) };
            palette.steamPuffs = new[] { Silent("steam-puff-1", .5f, 1), Silent("steam-puff-2", .5f, 1) };
            // One entry per cue, with the entry's default gain, interval, priority and pitch
            // variation. Each cue has two variations, which PlayCue alternates between.
            palette.cues = new List<SoundCueClips>();
            foreach (GameSoundCue cue in Enum.GetValues(typeof(GameSoundCue)))
            {
                float seconds = cue == GameSoundCue.Step ? .2f : .35f;
                palette.cues.Add(new SoundCueClips
                {
                    cue = cue,
                    clips = new[] { Silent(cue + "-1", seconds, 1), Silent(cue + "-2", seconds, 1) },
                });
            }
            // Each robot kind has its own footsteps; StepClips falls back to the Step cue's clips
            // only for a kind without any.
            palette.footsteps = new List<RobotStepClips>();
            foreach (RobotKind kind in Enum.GetValues(typeof(RobotKind)))
                palette.footsteps.Add(new RobotStepClips { kind = kind, clips = new[] { Silent(kind + "-step-1", .2f, 1), Silent(kind + "-step-2", .2f, 1) } });
            return palette;
        }

        static MusicPalette Music()
        {
            var music = ScriptableObject.CreateInstance<MusicPalette>();
            music.name = "MusicPalette";
            music.track = Silent("journey-theme", 60f, 2);
            music.stopTrack = Silent("stop-theme", 60f, 2);
            return music;
        }
    }
}
