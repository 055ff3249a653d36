// Stand-in for Unity's engine, written for this project: audio bookkeeping (no audio device).
// A clip knows its sample count, channels and frequency; a source keeps its settings and its play
// position, which advances on the unscaled clock times its pitch. Nothing is mixed or heard, so the
// listener's output is silence.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioDataLoadState state = AudioDataLoadState.Unloaded;

        AudioClip() { }

        /// <summary>Sample frames per channel.</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds: samples / frequency.</summary>
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState => state;

        /// <summary>Marks the clip's data loaded and returns true, as a successful load does.</summary>
        public bool LoadAudioData()
        {
            state = AudioDataLoadState.Loaded;
            return true;
        }

        /// <summary>A clip made in memory; its samples are zero and it reports Loaded at once, as in
        /// Unity. Only the sample count is kept (the data would all be zero), so long clips cost
        /// nothing. As Unity does, bad sizes log an error and give null.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) { Debug.LogError("Length of created clip must be larger than 0"); return null; }
            if (channels <= 0) { Debug.LogError("Number of channels in created clip must be greater than 0"); return null; }
            if (frequency <= 0) { Debug.LogError("Frequency in created clip must be greater than 0"); return null; }
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                state = AudioDataLoadState.Loaded,
            };
        }
    }

    /// <summary>
    /// A source's position is computed when it is read: from the position and unscaled time at which
    /// playback last changed, times the pitch. A non-looping source stops (position 0) once it passes
    /// its clip's end; a looping one wraps. Stop resets the position to 0; Pause keeps it. A source
    /// that is not playing keeps the position it was given, so setting time and then calling Play
    /// starts there; Play on a source that is already playing restarts it from the beginning.
    /// Disabling the source, or deactivating its GameObject, stops it; enabling it plays its clip when
    /// playOnAwake is set.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        AudioClip currentClip;
        float volumeValue = 1f, pitchValue = 1f, spatialBlendValue, panStereoValue, dopplerLevelValue = 1f;
        int priorityValue = 128;
        bool loopValue;

        enum State { Stopped, Playing, Paused }
        State state;
        double position;   // seconds into the clip at anchorTime (or held while not playing)
        double anchorTime; // unscaled time at which position was taken

        public AudioClip clip
        {
            get { return currentClip; }
            set
            {
                Settle();
                if (ReferenceEquals(currentClip, value)) return;
                // As in Unity, giving a source another clip stops it.
                state = State.Stopped;
                position = 0;
                currentClip = value;
            }
        }
        public float volume { get { return volumeValue; } set { volumeValue = Mathf.Clamp01(value); } }
        /// <summary>Unity's range, -3 to 3. The position so far is kept; only later play runs at the new rate.</summary>
        public float pitch
        {
            get { return pitchValue; }
            set { Settle(); pitchValue = Mathf.Clamp(value, -3f, 3f); }
        }
        public bool loop { get { return loopValue; } set { Settle(); loopValue = value; } }
        public int priority { get { return priorityValue; } set { priorityValue = Mathf.Clamp(value, 0, 256); } }
        public float spatialBlend { get { return spatialBlendValue; } set { spatialBlendValue = Mathf.Clamp01(value); } }
        public float panStereo { get { return panStereoValue; } set { panStereoValue = Mathf.Clamp(value, -1f, 1f); } }
        public float dopplerLevel { get { return dopplerLevelValue; } set { dopplerLevelValue = Mathf.Clamp(value, 0f, 5f); } }
        public bool playOnAwake { get; set; } = true;

        public bool isPlaying { get { Settle(); return state == State.Playing; } }

        /// <summary>Seconds into the clip. Set while playing, it seeks; set while not playing, the next
        /// Play starts there. Held between 0 and the clip's length.</summary>
        public float time
        {
            get { Settle(); return (float)position; }
            set { Settle(); position = ClampPosition(value); anchorTime = Now; }
        }

        /// <summary>The position in sample frames of the clip.</summary>
        public int timeSamples
        {
            get
            {
                Settle();
                if (!currentClip) return 0;
                return (int)Math.Min(currentClip.samples, Math.Floor(position * currentClip.frequency + 1e-6));
            }
            set
            {
                Settle();
                position = currentClip && currentClip.frequency > 0 ? ClampPosition((double)value / currentClip.frequency) : 0;
                anchorTime = Now;
            }
        }

        public void Play()
        {
            Settle();
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (!currentClip || currentClip.length <= 0f) return;
            if (state == State.Playing) position = 0;
            state = State.Playing;
            anchorTime = Now;
        }

        public void Stop()
        {
            Settle();
            state = State.Stopped;
            position = 0;
        }

        public void Pause()
        {
            Settle();
            if (state == State.Playing) state = State.Paused;
        }

        public void UnPause()
        {
            Settle();
            if (state != State.Paused) return;
            state = State.Playing;
            anchorTime = Now;
        }

        const double EndTolerance = 1e-4;
        static double Now => Time.unscaledTime;

        double ClampPosition(double seconds)
        {
            double length = currentClip ? currentClip.length : 0f;
            return Math.Max(0, Math.Min(seconds, length));
        }

        /// <summary>Brings the position up to the current unscaled time, ending or wrapping at the clip's end.</summary>
        void Settle()
        {
            double now = Now;
            if (state != State.Playing) { anchorTime = now; return; }
            double length = currentClip ? currentClip.length : 0;
            double next = position + (now - anchorTime) * pitchValue;
            anchorTime = now;
            if (length <= 0) { state = State.Stopped; position = 0; return; }
            // The clock is a float sum of frame steps, so an end within EndTolerance counts as reached.
            if (next >= 0 && next < length - EndTolerance) { position = next; return; }
            if (loopValue) { position = Math.Max(0, next - Math.Floor((next + EndTolerance) / length) * length); return; }
            state = State.Stopped;
            position = 0;
        }

        // Script messages the stand-in's frame loop sends to this component.
        void OnEnable() { if (playOnAwake && currentClip) Play(); }
        void OnDisable() { Stop(); }
    }

    public sealed class AudioListener : Behaviour
    {
        static float volumeValue = 1f;

        /// <summary>The master volume, 0 to 1 (default 1).</summary>
        public static float volume { get { return volumeValue; } set { volumeValue = Mathf.Clamp01(value); } }

        /// <summary>There is no audio device, so the output is silence: the buffer is filled with zeros.</summary>
        public static void GetOutputData(float[] samples, int channel)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            Array.Clear(samples, 0, samples.Length);
        }
    }
}
