/*
 * Holds the music setup as an editor-created asset: a main track and a stop track, their volumes
 * in the range 0 to 1, and fade durations of at least 0.1 seconds.
 */
using UnityEngine;

namespace EmberRail
{
    [CreateAssetMenu(menuName = "Ember Rail/Music Palette")]
    public sealed class MusicPalette : ScriptableObject
    {
        public AudioClip track;
        public AudioClip stopTrack;
        [Range(0f, 1f)] public float gain = 0.72f;
        [Range(0f, 1f)] public float stopGain = 0.20f;
        [Min(0.1f)] public float transitionFadeSeconds = 3.5f;
        [Min(0.1f)] public float loopFadeSeconds = 3.5f;
        [Min(0.1f)] public float focusFadeSeconds = 3.5f;
    }
}
