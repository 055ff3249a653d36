/*
 * Two components turn simulation and controller state into sound: PrototypeAudio mixes two
 * ambience loops, a whistle and a fixed pool of one-shot voices, and PrototypeMusic fades between
 * a journey track and a stop track chosen from the journey phase. Simulation events reach
 * PrototypeAudio through SoundEmitted, wait in a queue, and are sorted by cue priority and played
 * during LateUpdate, which then recomputes every voice volume with ducking and a shared bus limit.
 * Each music layer loops by alternating two non-looping sources with a crossfade near the clip
 * end. Both components do nothing in LateUpdate until Start has built their sources. Both force
 * the listener volume to zero on every frame when the silent command-line flag is present.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// Order 120 places this component's Start and LateUpdate after components with lower order
    /// values and before PrototypeMusic at 130.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class PrototypeAudio : MonoBehaviour
    {
        /// <summary>
        /// Pooled one-shot slot: the volume target each frame is gain times spatialGain times a
        /// group gain. Train voices are the two wheel-joint slots used only by TrainClip. Critical
        /// voices are withheld from cues whose Unity priority number is above 35.
        /// </summary>
        private sealed class Voice
        {
            public AudioSource source;
            public float gain;
            public bool train;
            public bool network;
            public bool critical;
            public float spatialGain = 1f;
        }
        public SoundPalette palette;
        private PrototypeController controller;
        private IRailSimulation observed;
        private SimSnapshot observedState;
        /// <summary>
        /// Action voices come first and the two train voices last, and lookups take the first idle
        /// match in this order.
        /// </summary>
        private readonly List<Voice> voices = new List<Voice>();
        private AudioSource rumble;
        private AudioSource fire;
        private AudioSource horn;
        private JourneyPhase lastPhase;
        /// <summary>
        /// Previous VisualTrainOffset, used to derive train speed between frames.
        /// </summary>
        private float lastOffset;
        /// <summary>
        /// Smoothed 0..1 motion amount that drives rumble level, rumble pitch, rail-clack rate and
        /// steam puffs.
        /// </summary>
        private float travelBlend;
        /// <summary>
        /// Motion amount frozen when the settings panel opens, so motion sounds hold steady while
        /// it is open.
        /// </summary>
        private float settingsMotionBlend;
        private float railClock;
        /// <summary>
        /// Seconds of qualifying movement since the last periodic steam puff.
        /// </summary>
        private float puffClock;
        /// <summary>
        /// Starts far in the past so the first Whistle call passes the 1.4 s cooldown.
        /// </summary>
        private float hornClock = -100f;
        /// <summary>
        /// Ambience and train-voice multiplier that dips to 0.38 while the horn plays and returns
        /// to 1 afterwards.
        /// </summary>
        private float duck = 1f;
        private int railVariation;
        /// <summary>
        /// Time each cue kind last played, checked against the cue's minInterval; variations holds
        /// a per-kind round-robin counter, and lastStep holds the last step time per robot id.
        /// </summary>
        private readonly Dictionary<GameSoundCue, float> lastCue = new();
        private readonly Dictionary<GameSoundCue, int> variations = new();
        private readonly Dictionary<int, float> lastStep = new();
        /// <summary>
        /// Events queued by OnSound between frames, capped at 128.
        /// </summary>
        private readonly List<SimulationSoundEvent> pending = new();
        /// <summary>
        /// Frame number and count used to cap how many cues can start in one frame.
        /// </summary>
        private int emittedFrame;
        private int perFrame;
        private bool initialized;
        private bool focused = true;
        private bool readinessLogged;
        private bool settingsWereOpen;
        /// <summary>
        /// Evaluated once when the class is initialised; either flag silences all audio.
        /// </summary>
        private static readonly bool commandLineSilent = Array.Exists(Environment.GetCommandLineArgs(),
                                                                      arg => arg == "--jam-silent" || arg == "--jam-audio-gain-check");
        public static bool SilentRequested => commandLineSilent;
        public int PlayedCues { get; private set; }
        public int DroppedCues { get; private set; }
        public float MovementBlend => travelBlend;
        /// <summary>
        /// Counts pool voices only; the rumble, furnace and horn sources are not included.
        /// </summary>
        public int ActiveVoices
        {
            get
            {
                int count = 0;
                foreach (Voice voice in voices)
                    if (voice.source.isPlaying)
                        count++;
                return count;
            }
        }
        /// <summary>
        /// Adds the three dedicated sources (rumble, furnace, horn) to the pool size.
        /// </summary>
        public int SourceCount => voices.Count + 3;

        private void Awake()
        {
            if (SilentRequested)
                AudioListener.volume = 0f;
        }

        /// <summary>
        /// Resolves the palette and disables the component when none is found, then builds the
        /// loops, the horn and the voice pool. It copies the current phase and offset so the first
        /// LateUpdate sees neither a phase change nor a speed jump, and then subscribes to the
        /// simulation.
        /// </summary>
        private void Start()
        {
            if (SilentRequested)
                AudioListener.volume = 0f;
            controller = GetComponent<PrototypeController>();
            // The check flags keep the component treated as focused even when the window has no
            // focus.
            focused = Application.isFocused || AudioPresentationChecks.Requested || AudioGainPresentationChecks.Requested;
            if (!palette)
                palette = Resources.Load<SoundPalette>("Audio/SoundPalette");
            if (!palette)
            {
                Debug.LogWarning("Ember Rail: SoundPalette missing; audio disabled.");
                enabled = false;
                return;
            }
            // Adds a listener to this object only when the scene has none.
            if (!FindFirstObjectByType<AudioListener>())
                gameObject.AddComponent<AudioListener>();
            rumble = Loop("Dry carriage contacts", palette.trainRumble);
            fire = Loop("Warm furnace", palette.furnace);
            horn = Source("Locomotive whistle", 10);
            // Pool size is held between 8 and 24, and the last two are critical: maxOneShots 30
            // gives 24 voices with indices 22 and 23 critical, and 4 gives 8 voices with 6 and 7
            // critical.
            int pool = Mathf.Clamp(palette.maxOneShots, 8, 24);
            for (int index = 0; index < pool; index++)
                voices.Add(new Voice { source = Source($"Action {index}", 100), critical = index >= pool - 2 });
            for (int index = 0; index < 2; index++)
                voices.Add(new Voice { source = Source($"Wheel joint {index}", 60), train = true });
            lastPhase = controller.Phase;
            lastOffset = controller.VisualTrainOffset;
            ObserveSimulation();
            initialized = true;
        }

        /// <summary>
        /// Creates a child object holding a non-spatial, Doppler-free source that starts at volume
        /// 0 so LateUpdate can fade it in.
        /// </summary>
        private AudioSource Source(string label, int priority)
        {
            GameObject child = new("Sound · " + label);
            child.transform.SetParent(transform, false);
            AudioSource source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            source.priority = priority;
            source.volume = 0f;
            return source;
        }

        /// <summary>
        /// Starts the loop only if its clip is already loaded; otherwise SetLoop starts it on a
        /// later frame once the clip is ready.
        /// </summary>
        private AudioSource Loop(string label, AudioClip clip)
        {
            AudioSource source = Source(label, 80);
            source.clip = clip;
            source.loop = true;
            if (Ready(clip))
                source.Play();
            return source;
        }

        /// <summary>
        /// Called from Start and from every LateUpdate. When the controller exposes a different
        /// simulation, the handler moves from the old one to the new one. When the state object
        /// changes, queued events, cooldowns and step times are cleared and every pool voice is
        /// stopped. lastOffset is also reset so the jump in offset is not read as speed.
        /// </summary>
        private void ObserveSimulation()
        {
            if (!ReferenceEquals(observed, controller.Simulation))
            {
                if (observed != null)
                    observed.SoundEmitted -= OnSound;
                observed = controller.Simulation;
                if (observed != null)
                    observed.SoundEmitted += OnSound;
            }
            if (observed != null && !ReferenceEquals(observedState, observed.State))
            {
                observedState = observed.State;
                pending.Clear();
                lastCue.Clear();
                lastStep.Clear();
                foreach (Voice voice in voices)
                    voice.source.Stop();
                lastOffset = controller.VisualTrainOffset;
            }
        }

        /// <summary>
        /// Only queues the event, and playback happens in LateUpdate; once 128 are waiting, further
        /// events are counted as dropped.
        /// </summary>
        private void OnSound(SimulationSoundEvent sound)
        {
            if (pending.Count < 128)
                pending.Add(sound);
            else
                DroppedCues++;
        }

        private void LateUpdate()
        {
            if (SilentRequested)
                AudioListener.volume = 0f;
            if (!initialized)
                return;
            ObserveSimulation();
            // Unscaled time keeps fades running while the game is paused; the 0.1 s cap bounds how
            // far one long frame moves fades and clocks.
            float dt = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            JourneyPhase phase = controller.Phase;
            // Pausing mutes motion only in these four phases; a pause in any other phase leaves
            // targetBlend to speed alone.
            bool stopped = controller.Paused && (phase == JourneyPhase.Stop || phase == JourneyPhase.Departure ||
                                                 phase == default(JourneyPhase) || phase == JourneyPhase.Travel);
            bool quiet = controller.TutorialVisible || stopped;
            bool settingsOpen = controller.SettingsOpen;
            // On the frame the panel opens, the current motion amount is saved for the whole time
            // it stays open.
            if (settingsOpen && !settingsWereOpen)
                settingsMotionBlend = travelBlend;
            float offset = controller.VisualTrainOffset;
            bool phaseChanged = phase != lastPhase;
            // Speed is zero on a phase-change frame, where the offset may jump. Example: 0.04
            // units moved in 0.02 s gives 2 units/s, so targetBlend is 2 / 2.4 ≈ 0.83.
            float speed = phaseChanged || dt < 0.0001f ? 0f : Mathf.Abs(offset - lastOffset) / dt;
            float targetBlend = phase is JourneyPhase.Stop or JourneyPhase.Complete
                ? 0f : Mathf.Clamp01(speed / 2.4f);
            if (stopped)
                targetBlend = 0f;
            // Rises at 1.5 per second and falls at 2.2 per second, so 0 to 1 takes about 0.67 s
            // and 1 to 0 about 0.45 s.
            travelBlend = settingsOpen ? settingsMotionBlend
                : Mathf.MoveTowards(travelBlend, targetBlend, dt * (targetBlend > travelBlend ? 1.5f : 2.2f));
            settingsWereOpen = settingsOpen;
            if (phaseChanged)
            {
                if (phase == JourneyPhase.Departure)
                    Whistle();
                // This puff plays only when Stop is entered directly from the default phase.
                if (phase == JourneyPhase.Stop && lastPhase == default(JourneyPhase))
                    SteamPuff(0.65f);
                // Entering these phases drops queued events and cuts action voices, while train
                // voices are left to finish.
                if (phase == JourneyPhase.MainMenu || phase == default(JourneyPhase) || phase == JourneyPhase.Complete)
                {
                    pending.Clear();
                    foreach (Voice voice in voices)
                        if (!voice.train)
                            voice.source.Stop();
                }
                lastPhase = phase;
            }
            lastOffset = offset;

            // Ascending palette priority means lower numbers play first and claim voices and the
            // per-frame slots before the others; cues missing from the palette sort as 100.
            pending.Sort((a, b) => CuePriority(a.cue).CompareTo(CuePriority(b.cue)));
            // Events are played only while focused and with settings closed; otherwise the Clear
            // below discards them.
            foreach (SimulationSoundEvent sound in pending)
                if (focused && !controller.SettingsOpen)
                    PlaySound(sound);
            pending.Clear();

            // The clock advances 0.55 to 2.9 cycles per second as travelBlend goes from 0 to 1,
            // and one rail clack plays per wrap; at travelBlend 0.5 that is 1.725 per second.
            railClock += dt * Mathf.Lerp(0.55f, 2.9f, travelBlend);
            if (railClock >= 1f)
            {
                railClock %= 1f;
                if (travelBlend > 0.035f)
                    TrainClip(palette.railClacks, palette.railLevel * Mathf.Sqrt(travelBlend), -0.12f, 0.96f + 0.025f * (railVariation++ % 3));
            }
            // The puff clock only accumulates while moving and not quiet, so the 16 s count pauses
            // rather than resets at stops.
            if (!quiet && travelBlend > 0.2f)
            {
                puffClock += dt;
                if (puffClock > 16f)
                {
                    puffClock = 0f;
                    SteamPuff(0.16f + travelBlend * 0.1f);
                }
            }
            // Falls at 6 per second (about 0.1 s to reach 0.38) while the horn plays, and recovers
            // at 1.6 per second (about 0.39 s).
            duck = Mathf.MoveTowards(duck, horn.isPlaying ? 0.38f : 1f, dt * (horn.isPlaying ? 6f : 1.6f));
            float wantedGain = focused ? 1f : 0f;
            // Multiplies the loops, horn and train voices; it is scaled to 0.32 in the Complete
            // phase.
            float lowerGain = controller.FailureLight * (phase == JourneyPhase.Complete ? 0.32f : 1f);
            // Fuel fraction is clamped to 0..1, with capacity floored at 1 so a zero capacity
            // cannot divide by zero; no state means 0.
            float fuel = observedState == null ? 0f : Mathf.Clamp01(observedState.TotalFuel / Mathf.Max(1f, observed.FuelCapacity));
            float ambienceGain = palette.trainGain * controller.AmbienceVolume * wantedGain * lowerGain;
            SetLoop(rumble, palette.rumbleLevel * travelBlend * ambienceGain * duck, Mathf.Lerp(0.86f, 1.05f, travelBlend), dt);
            // Furnace level spans 0.48 to 1 over the square root of fuel: fuel 0.25 gives sqrt 0.5
            // and 0.74 of furnaceLevel.
            SetLoop(fire, palette.furnaceLevel * Mathf.Lerp(0.48f, 1f, Mathf.Sqrt(fuel)) * ambienceGain * duck, 1f, dt);
            // The horn volume is set directly every frame with no fade, which replaces the value
            // Whistle set.
            horn.volume = palette.whistleLevel * palette.trainGain * controller.EffectsVolume * wantedGain * lowerGain;
            // Logs once, when both loops are running, and only under the check flag or a "qa=1"
            // URL parameter.
            if (!readinessLogged && rumble.isPlaying && fire.isPlaying)
            {
                readinessLogged = true;
                if (AudioPresentationChecks.Requested || Array.Exists(Application.absoluteURL.Split('?', '&', '#'), p => p == "qa=1"))
                    Debug.Log("EMBER_RAIL_AUDIO_LOOPS_READY: two loaded sparse ambience clips playing; " +
                              "no steam/darkness noise sources; bounded action pool=" + voices.Count);
            }

            // Sums the requested level of playing action voices. A total of 2.2 gives busLimit
            // 0.5, while a total of 0.8 gives 1.1 / 0.8, which Min caps at 1. The 0.01 floor
            // avoids dividing by zero when nothing plays.
            float requested = 0f;
            foreach (Voice voice in voices)
                if (!voice.train && voice.source.isPlaying)
                    requested += voice.gain * voice.spatialGain;
            float busLimit = Mathf.Min(1f, 1.1f / Mathf.Max(0.01f, requested));
            foreach (Voice voice in voices)
            {
                // Train voices use the train gain, lowerGain and ducking; action voices use the
                // effects gain and the bus limit; both use effects volume and focus.
                float groupGain = voice.train ? palette.trainGain * lowerGain : palette.effectsGain;
                groupGain *= controller.EffectsVolume * wantedGain;
                if (voice.network)
                    groupGain *= palette.networkGain;
                float target = voice.gain * voice.spatialGain * groupGain * (voice.train ? duck : busLimit);
                // A rate of 9 per second takes each voice from its start volume in PlayCue or
                // TrainClip to this target within roughly a tenth of a second.
                voice.source.volume = Mathf.MoveTowards(voice.source.volume, target, dt * 9f);
            }
        }

        /// <summary>
        /// Starts a loop once its clip has loaded, then moves the clamped volume at 0.65 per second
        /// and the pitch at 0.2 per second so changes stay gradual.
        /// </summary>
        private static void SetLoop(AudioSource source, float volume, float pitch, float dt)
        {
            if (Ready(source.clip) && !source.isPlaying)
                source.Play();
            source.volume = Mathf.MoveTowards(source.volume, Mathf.Clamp01(volume), dt * 0.65f);
            source.pitch = Mathf.MoveTowards(source.pitch, pitch, dt * 0.2f);
        }

        /// <summary>
        /// Filters network and reward cues to the selected robot's own events while the network
        /// view is shown, and throttles steps per robot. It chooses step clips by kind, derives pan
        /// and level from the camera view, and adds a steam puff after an unload cue.
        /// </summary>
        private void PlaySound(SimulationSoundEvent sound)
        {
            bool network = sound.cue is GameSoundCue.Network or GameSoundCue.Reward;
            if (network && (observedState == null || !controller.NetworkVisible || !controller.RobotSelected ||
                observedState.robot == null || sound.robotId != observedState.robot.id))
                return;
            if (sound.cue == GameSoundCue.Step)
            {
                // A second step from the same robot within 0.14 s is skipped without counting as
                // dropped, and the timestamp advances only for accepted steps.
                if (lastStep.TryGetValue(sound.robotId, out float step) && Time.unscaledTime - step < 0.14f)
                    return;
                lastStep[sound.robotId] = Time.unscaledTime;
            }
            SoundCueClips cue = palette.Find(sound.cue);
            if (cue == null)
                return;
            AudioClip[] clips = sound.cue == GameSoundCue.Step ? palette.StepClips(sound.kind) : cue.clips;
            float pan = 0f;
            float spatial = 1f;
            // Only events with a robot id of 0 or more, and only when a main camera exists, get
            // positional pan; the rest play centred at full level.
            if (!network && sound.robotId >= 0 && Camera.main)
            {
                // The event's 2D position maps to world x and z at height 0.55.
                Vector3 viewport = Camera.main.WorldToViewportPoint(new Vector3(sound.position.x, 0.55f, sound.position.y));
                // Viewport x of 0.9 gives pan 0.44, and 1.2 would give 0.77, clamped to 0.65.
                // Behind the camera (z below 0) the level is 0.18; otherwise at x 0.9 the blend
                // factor 0.48 gives a level of 0.664.
                pan = Mathf.Clamp((viewport.x - 0.5f) * 1.1f, -0.65f, 0.65f);
                spatial = viewport.z < 0f ? 0.18f : Mathf.Lerp(1f, 0.3f, Mathf.Clamp01(Mathf.Abs(viewport.x - 0.5f) * 1.2f));
            }
            PlayCue(sound.cue, clips, cue.gain, cue.minInterval, cue.priority, cue.pitchVariation, pan, spatial, network);
            if (sound.cue == GameSoundCue.Unload)
                SteamPuff(0.24f);
        }

        /// <summary>
        /// Gates run in order: clips present and focused, per-kind interval, per-frame cap, a free
        /// action voice, then a loaded clip. An unloaded clip returns without counting a drop or
        /// advancing the counters, so the same clip is tried next time.
        /// </summary>
        private void PlayCue(GameSoundCue kind, AudioClip[] clips, float gain, float interval, int priority,
                             float variation, float pan, float spatial, bool network)
        {
            if (clips == null || clips.Length == 0 || !focused)
                return;
            float now = Time.unscaledTime;
            if (lastCue.TryGetValue(kind, out float lastPlayed) && now - lastPlayed < interval)
            {
                DroppedCues++;
                return;
            }
            // The per-frame counter restarts on the first cue of each new frame.
            if (emittedFrame != Time.frameCount)
            {
                emittedFrame = Time.frameCount;
                perFrame = 0;
            }
            // The palette's per-frame limit is held between 2 and 12.
            if (perFrame >= Mathf.Clamp(palette.maxEventsPerFrame, 2, 12))
            {
                DroppedCues++;
                return;
            }
            // Takes the first idle action voice; critical voices are eligible only when the cue
            // priority is 35 or lower.
            Voice voice = voices.Find(v => !v.train && !v.source.isPlaying && !(v.critical && priority > 35));
            if (voice == null)
            {
                DroppedCues++;
                return;
            }
            // Each cue kind steps through its clips in turn: the third play of a 2-clip cue uses
            // index 2 % 2 = 0.
            int index = variations.TryGetValue(kind, out int value) ? value : 0;
            AudioClip clip = clips[index % clips.Length];
            if (!Ready(clip))
                return;
            variations[kind] = index + 1;
            lastCue[kind] = now;
            perFrame++;
            voice.gain = gain;
            voice.spatialGain = spatial;
            voice.network = network;
            voice.source.clip = clip;
            voice.source.panStereo = pan;
            // (index * 7 % 11) / 5 - 1 ranges from -1 to 1 in steps of 0.2, scaled by variation:
            // index 0 gives 1 - variation, index 1 gives 1 + 0.4 variation, and index 3 gives 1 +
            // variation.
            voice.source.pitch = 1f + ((index * 7 % 11) / 5f - 1f) * variation;
            // Unity accepts source priorities from 0 to 256.
            voice.source.priority = Mathf.Clamp(priority, 0, 256);
            // Starts at 0.6 of the group level without the bus limit; LateUpdate then moves it to
            // the full target.
            voice.source.volume = gain * spatial * palette.effectsGain * controller.EffectsVolume * (network ? palette.networkGain : 1f) * 0.6f;
            voice.source.Play();
            PlayedCues++;
        }

        /// <summary>
        /// Plays on one of the two train voices if either is idle, choosing the clip by
        /// railVariation so clacks and puffs share that counter. The start volume includes ducking
        /// but not lowerGain, which the next LateUpdate applies.
        /// </summary>
        private void TrainClip(AudioClip[] clips, float gain, float pan, float pitch)
        {
            if (!focused || clips == null || clips.Length == 0)
                return;
            Voice voice = voices.Find(voice => voice.train && !voice.source.isPlaying);
            if (voice == null)
                return;
            voice.gain = gain;
            voice.spatialGain = 1f;
            voice.network = false;
            AudioClip clip = clips[railVariation % clips.Length];
            if (!Ready(clip))
                return;
            voice.source.clip = clip;
            voice.source.panStereo = pan;
            voice.source.pitch = pitch;
            voice.source.volume = gain * palette.trainGain * controller.EffectsVolume * duck;
            voice.source.Play();
        }

        /// <summary>
        /// Steam puffs sit slightly right of centre at pitch 0.98.
        /// </summary>
        private void SteamPuff(float gain) => TrainClip(palette.steamPuffs, gain, 0.16f, 0.98f);

        /// <summary>
        /// Skipped before Start, while the clip is unloaded, while the horn is already sounding,
        /// within 1.4 s of the last whistle, or when unfocused. A whistle also triggers ducking in
        /// LateUpdate.
        /// </summary>
        public void Whistle()
        {
            if (!initialized || !Ready(palette.whistle) || horn.isPlaying || Time.unscaledTime - hornClock < 1.4f || !focused)
                return;
            hornClock = Time.unscaledTime;
            horn.clip = palette.whistle;
            horn.pitch = 1f;
            horn.volume = palette.whistleLevel * palette.trainGain * controller.EffectsVolume;
            horn.Play();
        }

        /// <summary>
        /// Plays centred at full level and skips the queue, sorting and settings check, but PlayCue
        /// still applies the focus, interval, frame and voice limits.
        /// </summary>
        public void InterfaceCue(GameSoundCue cue)
        {
            if (!initialized)
                return;
            SoundCueClips entry = palette.Find(cue);
            if (entry == null)
                return;
            PlayCue(cue, entry.clips, entry.gain, entry.minInterval, entry.priority, entry.pitchVariation, 0f, 1f, false);
        }

        /// <summary>
        /// Plays one event at once, skipping the queue and sort but keeping PlaySound's network and
        /// step filters.
        /// </summary>
        internal void Audition(SimulationSoundEvent sound)
        {
            if (initialized)
                PlaySound(sound);
        }

        private static bool Ready(AudioClip clip) => clip && clip.loadState == AudioDataLoadState.Loaded;
        /// <summary>
        /// Cues missing from the palette sort as 100.
        /// </summary>
        private int CuePriority(GameSoundCue cue) => palette.Find(cue)?.priority ?? 100;

        /// <summary>
        /// Losing focus drops queued events and zeros every child source at once; after focus
        /// returns, LateUpdate fades volumes back up.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            focused = hasFocus || AudioPresentationChecks.Requested || AudioGainPresentationChecks.Requested;
            if (focused)
                return;
            pending.Clear();
            foreach (AudioSource source in GetComponentsInChildren<AudioSource>())
                source.volume = 0f;
        }

        /// <summary>
        /// Unsubscribes from the simulation and stops every child source.
        /// </summary>
        private void OnDisable()
        {
            if (observed != null)
                observed.SoundEmitted -= OnSound;
            foreach (AudioSource source in GetComponentsInChildren<AudioSource>())
                source.Stop();
        }
    }

    /// <summary>
    /// Order 130 places this component's Start and LateUpdate after PrototypeAudio at 120.
    /// </summary>
    [DefaultExecutionOrder(130)]
    public sealed class PrototypeMusic : MonoBehaviour
    {
        /// <summary>
        /// A voice stays silent in ApplyGain until ready. anchorPending records whether the voice's
        /// current start is the one to accept once playback advances.
        /// </summary>
        private sealed class Voice
        {
            public AudioSource source;
            public bool ready;
            public bool anchorPending;
        }

        /// <summary>
        /// One music track. weight fades the whole layer in or out on phase changes, and its two
        /// voices take turns looping the clip. active is the sounding voice, outgoing is the voice
        /// fading out during a loop crossfade, and loopBlend is that crossfade's 0..1 progress.
        /// </summary>
        private sealed class Layer
        {
            public AudioClip clip;
            public float weight;
            public readonly Voice[] voices = new Voice[2];
            public int active = -1;
            public int outgoing = -1;
            public float loopBlend = 1f;
            public AudioSource ActiveSource => active >= 0 ? voices[active].source : null;
            public bool Ready => active >= 0 && voices[active].ready;
        }

        public MusicPalette palette;
        private PrototypeController controller;
        /// <summary>
        /// Index 0 is the journey track and index 1 the stop track.
        /// </summary>
        private readonly Layer[] layers = { new(), new() };
        private bool initialized;
        private bool focused = true;
        private bool focusPaused;
        private bool audioUnlocked;
        private bool readinessLogged;
        private float focusWeight = 1f;
        /// <summary>
        /// Layer chosen by ResolveLayer, where -1 means no music.
        /// </summary>
        private int wantedLayer;
        public int Starts { get; private set; }
        public int Loops { get; private set; }
        public AudioSource ActiveSource => wantedLayer >= 0 ? layers[wantedLayer].ActiveSource : null;
        public AudioSource JourneySource => layers[0].ActiveSource;
        public AudioSource StopSource => layers[1].ActiveSource;
        public float JourneyWeight => layers[0].weight;
        public float StopWeight => layers[1].weight;
        public bool PlaybackReady => initialized && wantedLayer >= 0 && layers[wantedLayer].Ready;
        public bool FocusPaused => focusPaused;
        public string PlaybackContext { get; private set; } = "None";

        private void Awake()
        {
            if (PrototypeAudio.SilentRequested)
                AudioListener.volume = 0f;
        }

        /// <summary>
        /// Disables the component unless both tracks are assigned, requests audio data for unloaded
        /// clips, and creates two silent, non-looping, non-spatial sources per layer; looping is
        /// done by UpdateLayer's crossfade.
        /// </summary>
        private void Start()
        {
            controller = GetComponent<PrototypeController>();
            if (!palette)
                palette = Resources.Load<MusicPalette>("Audio/MusicPalette");
            if (!palette || !palette.track || !palette.stopTrack)
            {
                Debug.LogWarning("Ember Rail: both music tracks must be assigned in MusicPalette.");
                enabled = false;
                return;
            }
            focused = Application.isFocused || MusicPlaybackChecks.Requested;
            layers[0].clip = palette.track;
            layers[1].clip = palette.stopTrack;
            for (int index = 0; index < layers.Length; index++)
            {
                if (layers[index].clip.loadState == AudioDataLoadState.Unloaded)
                    layers[index].clip.LoadAudioData();
                for (int voiceIndex = 0; voiceIndex < 2; voiceIndex++)
                {
                    GameObject child = new("Music · " + (index == 0 ? "Journey" : "Stop") + " · " + (voiceIndex == 0 ? "A" : "B"));
                    child.transform.SetParent(transform, false);
                    AudioSource source = child.AddComponent<AudioSource>();
                    source.clip = layers[index].clip;
                    source.playOnAwake = false;
                    source.loop = false;
                    source.pitch = 1f;
                    source.volume = 0f;
                    source.priority = 30;
                    source.spatialBlend = 0f;
                    source.dopplerLevel = 0f;
                    layers[index].voices[voiceIndex] = new Voice { source = source };
                }
            }
            initialized = true;
        }

        /// <summary>
        /// Each frame this resolves the wanted layer, fades the focus weight, and unpauses on
        /// refocus. It then advances the layers unless paused, applies gains, and pauses every
        /// source once an unfocused fade reaches zero.
        /// </summary>
        private void LateUpdate()
        {
            if (PrototypeAudio.SilentRequested)
                AudioListener.volume = 0f;
            if (!initialized)
                return;
            // Unlike PrototypeAudio, the delta here is not capped, so a long frame can finish a
            // fade at once.
            float dt = Mathf.Max(0f, Time.unscaledDeltaTime);
            wantedLayer = ResolveLayer();
            // focusFadeSeconds is floored at 0.1: a value of 0.5 fades fully in or out in 0.5 s.
            focusWeight = Mathf.MoveTowards(focusWeight, focused ? 1f : 0f,
                                            dt / Mathf.Max(0.1f, palette.focusFadeSeconds));
            if (focused && focusPaused)
            {
                foreach (Layer layer in layers)
                    foreach (Voice voice in layer.voices)
                        voice.source.UnPause();
                focusPaused = false;
            }
            if (!focusPaused)
                for (int index = 0; index < layers.Length; index++)
                    UpdateLayer(layers[index], index == wantedLayer,
                                wantedLayer >= 0 && !layers[wantedLayer].Ready, dt);
            ApplyGain(layers[0], palette.gain);
            ApplyGain(layers[1], palette.stopGain);
            if (!focused && focusWeight <= 0f && !focusPaused)
            {
                foreach (Layer layer in layers)
                    foreach (Voice voice in layer.voices)
                        voice.source.Pause();
                focusPaused = true;
            }
            // The readiness flag is set only inside the check branch, so without the check flag or
            // "qa=1" this test repeats each frame without logging.
            if (!readinessLogged && PlaybackReady && SourcePosition(ActiveSource) > 0.01f)
            {
                if (MusicPlaybackChecks.Requested || Array.Exists(Application.absoluteURL.Split('?', '&', '#'), p => p == "qa=1"))
                {
                    readinessLogged = true;
                    Debug.Log("EMBER_RAIL_MUSIC_READY context=" + PlaybackContext +
                              " position=" + SourcePosition(ActiveSource).ToString("F3") +
                              " pitch=1 silent=" + PrototypeAudio.SilentRequested);
                }
            }
        }

        /// <summary>
        /// Stop selects the stop track, and Complete and FuelFailure select none. MainMenu and
        /// every other phase select the journey track; the phase also sets the context label.
        /// </summary>
        private int ResolveLayer()
        {
            switch (controller.Phase)
            {
                case JourneyPhase.Stop:
                    PlaybackContext = "Stop";
                    return 1;
                case JourneyPhase.Complete:
                case JourneyPhase.FuelFailure:
                    PlaybackContext = "None";
                    return -1;
                case JourneyPhase.MainMenu:
                    PlaybackContext = "Menu";
                    return 0;
                default:
                    PlaybackContext = "Journey";
                    return 0;
            }
        }

        /// <summary>
        /// Waits until the clip has loaded and starts voice 0 only when the layer is wanted and
        /// focused. It then fades the layer weight, stops the layer once unwanted and silent, and
        /// otherwise manages the loop crossfade.
        /// </summary>
        private void UpdateLayer(Layer layer, bool wanted, bool awaitingIncoming, float delta)
        {
            if (layer.clip.loadState != AudioDataLoadState.Loaded)
                return;
            if (layer.active < 0 && wanted && focused)
                BeginVoice(layer, 0);
            if (layer.active < 0)
                return;
            ConfirmStart(layer.voices[layer.active]);
            // A wanted layer aims for 1 once ready or while a loop crossfade runs. An unwanted
            // layer holds its weight while the incoming layer is unready, and otherwise aims for
            // 0.
            float targetWeight = wanted ? (layer.Ready || layer.outgoing >= 0 ? 1f : 0f)
                                        : (awaitingIncoming ? layer.weight : 0f);
            layer.weight = Mathf.MoveTowards(layer.weight, targetWeight,
                                             delta / Mathf.Max(0.1f, palette.transitionFadeSeconds));
            if (!wanted && layer.weight <= 0f)
            {
                StopLayer(layer);
                return;
            }
            // Overlap is held between 0.1 s and a quarter of the clip: a 60 s clip with
            // loopFadeSeconds 3 overlaps 3 s, and an 8 s clip overlaps 2 s.
            float overlap = Mathf.Clamp(palette.loopFadeSeconds, 0.1f, layer.clip.length * 0.25f);
            if (layer.outgoing >= 0)
            {
                // Crossfade progress advances only after the new voice is confirmed, so the old
                // voice keeps sounding until then.
                if (layer.Ready)
                    layer.loopBlend = Mathf.MoveTowards(layer.loopBlend, 1f, delta / overlap);
                if (layer.loopBlend >= 1f)
                {
                    StopVoice(layer.voices[layer.outgoing]);
                    layer.outgoing = -1;
                }
                // Returning here stops a new loop from starting while a crossfade is still
                // running.
                return;
            }
            // A new loop starts when the active voice enters the overlap or has stopped. With a 60
            // s clip and 3 s overlap, the other voice starts at 57 s, and ApplyGain fades it in as
            // the old one fades out.
            if (layer.Ready && (SourcePosition(layer.ActiveSource) >= layer.clip.length - overlap ||
                                !layer.ActiveSource.isPlaying))
            {
                int previous = layer.active;
                BeginVoice(layer, 1 - previous);
                layer.outgoing = previous;
                layer.loopBlend = 0f;
                Loops++;
            }
        }

        /// <summary>
        /// Stopping first clears ready and anchor state, and the start position is reset to sample
        /// zero just after Play.
        /// </summary>
        private void BeginVoice(Layer layer, int index)
        {
            Voice voice = layer.voices[index];
            StopVoice(voice);
            // Before any start has been confirmed, anchorPending begins false, so ConfirmStart
            // will restart this voice once before accepting it.
            voice.anchorPending = audioUnlocked;
            voice.source.pitch = 1f;
            voice.source.Play();
            voice.source.timeSamples = 0;
            layer.active = index;
            Starts++;
        }

        /// <summary>
        /// Waits until the source is playing and more than 0.005 s in. On an unanchored start it
        /// replays from sample zero once and waits again; the next advance marks it ready. Either
        /// path marks audio as unlocked.
        /// </summary>
        private void ConfirmStart(Voice voice)
        {
            if (voice.ready || !voice.source.isPlaying)
                return;
            if (SourcePosition(voice.source) <= 0.005f)
                return;
            if (!voice.anchorPending)
            {
                voice.source.Stop();
                voice.source.Play();
                voice.source.timeSamples = 0;
                voice.anchorPending = true;
                audioUnlocked = true;
                Starts++;
                return;
            }
            voice.ready = true;
            audioUnlocked = true;
        }

        /// <summary>
        /// Example: music volume 0.8, track gain 0.5, weight 1, focus 1 and loopBlend 0.25 give mix
        /// 0.4, so the active voice plays at 0.1 and the outgoing voice at 0.3.
        /// </summary>
        private void ApplyGain(Layer layer, float trackGain)
        {
            float mix = Mathf.Clamp01(controller.MusicVolume * trackGain) * layer.weight * focusWeight;
            for (int index = 0; index < layer.voices.Length; index++)
            {
                Voice voice = layer.voices[index];
                float fade = index == layer.active ? layer.loopBlend : index == layer.outgoing ? 1f - layer.loopBlend : 0f;
                voice.source.volume = voice.ready ? mix * fade : 0f;
            }
        }

        private static void StopVoice(Voice voice)
        {
            voice.source.Stop();
            voice.source.volume = 0f;
            voice.ready = voice.anchorPending = false;
        }

        /// <summary>
        /// Resets loopBlend to 1 so the layer's next start plays at full level with no crossfade.
        /// </summary>
        private static void StopLayer(Layer layer)
        {
            foreach (Voice voice in layer.voices)
                StopVoice(voice);
            layer.outgoing = layer.active = -1;
            layer.weight = 0f;
            layer.loopBlend = 1f;
        }

        /// <summary>
        /// Converts sample position to seconds, with frequency floored at 1: 88200 samples at 44100
        /// Hz is 2 s. A missing source or clip gives 0.
        /// </summary>
        public static float SourcePosition(AudioSource source)
        {
            if (!source || !source.clip)
                return 0f;
            return source.timeSamples / (float)Mathf.Max(1, source.clip.frequency);
        }

        /// <summary>
        /// The music check flag keeps this treated as focused.
        /// </summary>
        private void OnApplicationFocus(bool value) => focused = value || MusicPlaybackChecks.Requested;

        /// <summary>
        /// Stops and resets both layers, but only after Start has built them.
        /// </summary>
        private void OnDisable()
        {
            if (!initialized)
                return;
            foreach (Layer layer in layers)
                StopLayer(layer);
        }
    }
}
