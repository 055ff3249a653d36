/*
 * Drives the controller through the menu, a roguelike stop, pause, game speeds, a dialogue,
 * settings, a forced loop, a stop deadline, a menu return and run completion. At each step it
 * checks PrototypeMusic's sources, crossfade weights, gains and Starts/Loops counters. Start is
 * one coroutine of waits and Check calls. Each Check logs PASS or FAIL with a Snapshot, and a
 * failing Check calls Finish, which quits with exit code 1. The finished flag is the shared stop
 * signal, tested after every waiting loop and every ObserveContinuous call; the listener stays
 * muted and Update caps the run at 90 real seconds.
 */
using System;
using System.Collections;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// Order 350 runs this component's Start and Update after components with lower order values.
    /// </summary>
    [DefaultExecutionOrder(350)]
    public sealed class MusicPlaybackChecks : MonoBehaviour
    {
        private PrototypeController controller;
        private PrototypeMusic music;
        private float began;
        /// <summary>
        /// Set only in Finish; once true, every loop in Start exits on its next test.
        /// </summary>
        private bool finished;

        public static bool Requested
        {
            get
            {
                // True only when a command-line argument exactly equals "--jam-music-check".
                return Array.Exists(
                    Environment.GetCommandLineArgs(),
                    delegate(string a) { return a == "--jam-music-check"; });
            }
        }

        private void Awake()
        {
            // Output is muted from the start; Update and Finish set it to zero again.
            AudioListener.volume = 0f;
        }

        private IEnumerator Start()
        {
            began = Time.realtimeSinceStartup;
            controller = GetComponent<PrototypeController>();
            music = GetComponent<PrototypeMusic>();
            // Waits until the music is ready and its active source has played at least 0.02 s, so
            // later position checks measure real progress.
            while (!music ||
                   !music.PlaybackReady ||
                   !music.ActiveSource ||
                   PrototypeMusic.SourcePosition(music.ActiveSource) < 0.02f)
            {
                if (finished) yield break;
                yield return null;
            }

            // A position under 1 s and a journey weight under 0.25 show that the menu track has
            // just started and is still fading in.
            if (!Check(
                music.PlaybackContext == "Menu" &&
                music.ActiveSource.clip == music.palette.track &&
                PrototypeMusic.SourcePosition(music.ActiveSource) < 1f &&
                music.JourneyWeight < 0.25f,
                "menu starts at zero and fades in")) yield break;

            // Waits the full fade plus a 0.2 s margin; the volume must then equal MusicVolume ×
            // gain within 0.001, for example 0.8 × 0.5 = 0.4.
            yield return new WaitForSecondsRealtime(
                music.palette.transitionFadeSeconds + 0.2f);
            if (!Check(
                Mathf.Abs(music.JourneySource.volume -
                          controller.MusicVolume * music.palette.gain) < 0.001f,
                "journey reaches its configured gain")) yield break;

            // Quick arrival and travel, but a long stop of 600 ticks × 0.2 s = 120 s at speed 1,
            // with no enemies and 120 fuel, so the stop cannot end or fail during the checks.
            controller.StartRoguelike();
            IRailSimulation sim = controller.Simulation;
            sim.Config.arrivalSeconds = 0.1f;
            sim.Config.travelSeconds = 0.1f;
            sim.Config.tickSeconds = 0.2f;
            sim.Config.stopTicks = 600;
            sim.State.timeLeft = 600;
            sim.Config.maxEnemies = 0;
            sim.State.heat = 20f;
            sim.State.bonusFuel = 100f;
            sim.State.enemies.Clear();

            // Both the controller phase and the music context must reach Stop before the crossfade
            // is measured.
            while (controller.Phase != JourneyPhase.Stop ||
                   !music.PlaybackReady ||
                   music.PlaybackContext != "Stop")
            {
                if (finished) yield break;
                yield return null;
            }
            // 0.65 s into the crossfade, both voices must play, with the stop weight still below
            // one half and the journey weight above it.
            yield return new WaitForSecondsRealtime(0.65f);
            AudioSource journeySource = music.JourneySource;
            AudioSource stopSource = music.StopSource;
            if (!Check(
                journeySource && stopSource &&
                journeySource.isPlaying && stopSource.isPlaying &&
                stopSource.clip == music.palette.stopTrack &&
                music.StopWeight > 0f && music.StopWeight < 0.5f &&
                music.JourneyWeight > 0.5f,
                "both phrases overlap during the 3.5 second transition"))
                yield break;

            int startsBeforeReverse = music.Starts;
            float stopWeightBeforeReverse = music.StopWeight;
            float journeyWeightBeforeReverse = music.JourneyWeight;
            // Phase is set straight back through its setter. After 0.3 s, the weights must have
            // moved back toward the journey while keeping the same two sources and the same start
            // count.
            SetProperty("Phase", JourneyPhase.Preparation);
            yield return new WaitForSecondsRealtime(0.3f);
            if (!Check(
                music.JourneySource == journeySource &&
                music.StopSource == stopSource &&
                music.Starts == startsBeforeReverse &&
                music.JourneyWeight > journeyWeightBeforeReverse &&
                music.StopWeight < stopWeightBeforeReverse &&
                music.StopWeight > 0f,
                "a quick phase reversal continues the existing voices without a restart"))
                yield break;

            // Returning to Stop and waiting out the full fade must release the journey source and
            // settle the stop source at MusicVolume × stopGain.
            SetProperty("Phase", JourneyPhase.Stop);
            yield return new WaitForSecondsRealtime(
                music.palette.transitionFadeSeconds + 0.2f);
            if (!Check(
                music.JourneySource == null && music.StopSource == stopSource &&
                stopSource.isPlaying &&
                Mathf.Abs(stopSource.volume -
                          controller.MusicVolume * music.palette.stopGain) < 0.001f &&
                music.palette.stopGain < music.palette.gain,
                "the stop track settles at its quieter gain and the old voice stops"))
                yield break;

            // Paused game: ObserveContinuous also requires the simulation tick to stay the same.
            if (!controller.Paused) controller.TogglePause();
            yield return ObserveContinuous(
                "game pause leaves the song running", 0.6f, true);
            if (finished) yield break;
            controller.TogglePause();

            // At each game speed, pitch must stay 1 and playback must keep pace with real time.
            float[] speeds = new float[] { 0.5f, 1f, 2f, 3f };
            for (int i = 0; i < speeds.Length; i++)
            {
                controller.SetSpeed(speeds[i]);
                yield return ObserveContinuous(
                    "game speed " + speeds[i] +
                    " leaves music at pitch1", 1f, false);
                if (finished) yield break;
            }
            controller.SetSpeed(1f);

            // TutorialVisible has a non-public setter, so it is written through the reflective
            // SetProperty.
            SetProperty("TutorialVisible", true);
            yield return ObserveContinuous(
                "a dialogue does not pause or restart music", 0.5f, true);
            if (finished) yield break;
            SetProperty("TutorialVisible", false);
            controller.ShowSettings(true);
            yield return ObserveContinuous(
                "settings keep the same continuous phrase", 0.5f, true);
            if (finished) yield break;
            // After one frame the stop volume must equal stopGain × 0.25; with stopGain 0.4 that
            // is 0.1.
            SetProperty("MusicVolume", 0.25f);
            yield return new WaitForEndOfFrame();
            if (!Check(
                Mathf.Abs(music.StopSource.volume -
                          music.palette.stopGain * 0.25f) < 0.001f,
                "the slider controls the actual stop gain without hidden settings attenuation"))
                yield break;
            controller.ShowSettings(false);
            yield return ObserveContinuous(
                "closing settings neither seeks nor changes pitch", 0.4f, false);
            if (finished) yield break;

            // Pausing keeps the stop phase from ending while the loop is forced.
            if (!controller.Paused) controller.TogglePause();
            AudioSource tailSource = music.StopSource;
            int startsBeforeLoop = music.Starts;
            int loopsBefore = music.Loops;
            // Seeks to loopFadeSeconds + 0.2 s before the clip end, in samples: a 60 s clip at
            // 44100 Hz with a 2 s fade lands at 57.8 × 44100 = 2,548,980.
            tailSource.timeSamples = Mathf.RoundToInt(
                (tailSource.clip.length - music.palette.loopFadeSeconds - 0.2f) *
                tailSource.clip.frequency);
            // 0.6 s is past the 0.2 s lead-in, so exactly one loop and one start must have
            // happened, with a new source taking over while the old one is still audible.
            yield return new WaitForSecondsRealtime(0.6f);
            if (!Check(
                music.Loops == loopsBefore + 1 &&
                music.Starts == startsBeforeLoop + 1 &&
                music.StopSource != tailSource &&
                tailSource.isPlaying && tailSource.volume > 0f &&
                music.StopSource.isPlaying && music.StopSource.volume > 0f,
                "the ending overlaps the new beginning once",
                "startsBefore=" + startsBeforeLoop + " loopsBefore=" + loopsBefore))
                yield break;
            // After the fade plus 0.25 s, the old voice must be stopped and silent, and the new
            // voice must be under 6 s in, which shows no further seek happened.
            yield return new WaitForSecondsRealtime(
                music.palette.loopFadeSeconds + 0.25f);
            if (!Check(
                !tailSource.isPlaying && tailSource.volume == 0f &&
                music.Loops == loopsBefore + 1 &&
                music.Starts == startsBeforeLoop + 1 &&
                music.StopSource.isPlaying &&
                PrototypeMusic.SourcePosition(music.StopSource) < 6f,
                "the loop finishes without repeated seeks or a leftover old voice"))
                yield break;

            // Sets the stop one tick before its deadline, runs at speed 3 and unpauses, so the
            // stop ends on the next tick.
            AudioSource leavingStopSource = music.StopSource;
            sim.State.tick = sim.Config.stopTicks - 1;
            sim.State.timeLeft = 1;
            controller.SetSpeed(3f);
            controller.TogglePause();
            while (controller.Phase == JourneyPhase.Stop)
            {
                if (finished) yield break;
                yield return null;
            }
            // Right after the phase leaves Stop, the stop layer must still be playing with a
            // weight above 0.8.
            yield return new WaitForEndOfFrame();
            if (!Check(
                leavingStopSource.isPlaying && leavingStopSource.volume > 0f &&
                music.StopWeight > 0.8f,
                "the deadline starts a fade instead of stopping the song"))
                yield break;
            // Once Preparation is reached and the fade is over, the journey weight must be exactly
            // 1 and the stop layer released.
            while (controller.Phase != JourneyPhase.Preparation)
            {
                if (finished) yield break;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(
                music.palette.transitionFadeSeconds + 0.2f);
            if (!Check(
                music.JourneySource && music.JourneySource.isPlaying &&
                music.StopSource == null && music.JourneyWeight == 1f,
                "the journey takes over and the stop layer is released"))
                yield break;

            journeySource = music.JourneySource;
            int startsBeforeMenu = music.Starts;
            // Returning to the menu from preparation must keep the same journey source without a
            // new start.
            controller.ReturnToMenu();
            yield return new WaitForSecondsRealtime(0.2f);
            if (!Check(
                music.JourneySource == journeySource &&
                music.Starts == startsBeforeMenu && music.JourneyWeight == 1f,
                "menu and preparation share a continuous journey phrase"))
                yield break;

            // Moving to the last rogue stop makes CompleteTravel report no next stop and a won
            // run.
            sim.State.stopIndex = sim.Config.rogueStopCount - 1;
            bool hasNextStop = sim.CompleteTravel();
            if (!Check(
                !hasNextStop && sim.State.status == RunStatus.Won,
                "the fixture reaches a real terminal journey state"))
                yield break;
            // In the Complete phase, after 0.4 s no source is selected, but the old journey voice
            // must still be fading out above zero.
            SetProperty("Phase", JourneyPhase.Complete);
            yield return new WaitForSecondsRealtime(0.4f);
            if (!Check(
                music.ActiveSource == null && journeySource.isPlaying &&
                journeySource.volume > 0f && music.JourneyWeight < 1f,
                "leaving music fades the current phrase without a stale selected source"))
                yield break;
            // After a full fade, every source reference must be cleared, and neither voice kept
            // from earlier steps may still be playing.
            yield return new WaitForSecondsRealtime(
                music.palette.transitionFadeSeconds + 0.2f);
            if (!Check(
                music.JourneySource == null && music.StopSource == null &&
                !journeySource.isPlaying && !leavingStopSource.isPlaying,
                "all voices stop after the fade to silence"))
                yield break;
            Finish(true,
                "listener0; two authored assets; quiet stop; continuous pause/dialogue/settings; pitch1 at all game speeds; reversible fades; one soft loop; no deadline cut; no leftover voices");
        }

        /// <summary>
        /// Records the active source, start count, tick, playback position and real time, waits,
        /// and then compares. Playback must advance within 0.18 s of the real time elapsed: 1.0 s
        /// elapsed with 0.9 s advanced passes, but 0.8 s fails.
        /// </summary>
        private IEnumerator ObserveContinuous(
            string message, float seconds, bool frozenGame)
        {
            AudioSource source = music.ActiveSource;
            int starts = music.Starts;
            int tick = controller.Simulation.State.tick;
            float position = PrototypeMusic.SourcePosition(source);
            float time = Time.realtimeSinceStartup;
            yield return new WaitForSecondsRealtime(seconds);
            float elapsed = Time.realtimeSinceStartup - time;
            float advanced =
                PrototypeMusic.SourcePosition(source) - position;
            // BackendRate returns -1 when there is no active source, which fails the rate test.
            float backendRate = BackendRate();
            float backendPosition = BackendPosition();
            // The result is not used here; callers test finished after this coroutine.
            Check(
                source && source == music.ActiveSource && source.isPlaying &&
                music.Starts == starts && source.pitch == 1f &&
                Mathf.Abs(advanced - elapsed) < 0.18f &&
                Mathf.Abs(backendRate - 1f) < 0.001f &&
                Mathf.Abs(backendPosition -
                          PrototypeMusic.SourcePosition(source)) < 0.15f &&
                (!frozenGame || controller.Simulation.State.tick == tick),
                message,
                "elapsed=" + elapsed.ToString("F4") +
                " advance=" + advanced.ToString("F4") +
                " backendRate=" + backendRate.ToString("F4") +
                " backendPosition=" + backendPosition.ToString("F4") +
                " startsBefore=" + starts +
                " tickBefore=" + tick);
        }

        private void SetProperty(string name, object value)
        {
            // GetSetMethod(true) also returns a non-public setter, so private controller setters
            // can be written.
            typeof(PrototypeController).GetProperty(name)
                .GetSetMethod(true)
                .Invoke(controller, new object[] { value });
        }

        private float BackendRate()
        {
            return !music.ActiveSource ? -1f : music.ActiveSource.pitch;
        }

        private float BackendPosition()
        {
            return PrototypeMusic.SourcePosition(music.ActiveSource);
        }

        /// <summary>
        /// Muting is repeated every frame. The limit counts from Start, so it includes the wait
        /// before playback is ready.
        /// </summary>
        private void Update()
        {
            AudioListener.volume = 0f;
            if (!finished && Time.realtimeSinceStartup - began > 90f)
                Finish(false, "Music check exceeded90seconds including browser unlock");
        }

        /// <summary>
        /// Builds the diagnostic line added to every check and to the final result; it returns a
        /// fixed notice when the music or controller is missing.
        /// </summary>
        private string Snapshot()
        {
            if (!music || !controller) return "music/controller not initialized";
            AudioSource active = music.ActiveSource;
            string source = active ?
                "source=" + active.name +
                " playing=" + active.isPlaying +
                " position=" + PrototypeMusic.SourcePosition(active).ToString("F5") +
                " rawTime=" + active.time.ToString("F5") +
                " pitch=" + active.pitch.ToString("F3") +
                " gain=" + active.volume.ToString("F5") :
                "source=none";
            return
                "phase=" + controller.Phase +
                " context=" + music.PlaybackContext +
                " ready=" + music.PlaybackReady +
                " paused=" + controller.Paused +
                " settings=" + controller.SettingsOpen +
                " journeyWeight=" + music.JourneyWeight.ToString("F4") +
                " stopWeight=" + music.StopWeight.ToString("F4") +
                " starts=" + music.Starts +
                " loops=" + music.Loops +
                " listener=" + AudioListener.volume.ToString("F2") +
                " " + source;
        }

        /// <summary>
        /// Every check is logged, passing or not. A failure ends the run, and the returned value
        /// lets Start stop with yield break.
        /// </summary>
        private bool Check(bool condition, string message, string details = "")
        {
            Debug.Log("EMBER_RAIL_MUSIC_CHECK " + (condition ? "PASS" : "FAIL") +
                      " " + message + "; " + details + " " + Snapshot());
            if (!condition) Finish(false, message);
            return condition;
        }

        /// <summary>
        /// Only the first call acts, so a later failure cannot change an exit code that has already
        /// been chosen.
        /// </summary>
        private void Finish(bool success, string message)
        {
            if (finished) return;
            finished = true;
            AudioListener.volume = 0f;
            Debug.Log("EMBER_RAIL_MUSIC_PLAYBACK_" +
                      (success ? "OK " : "FAILED ") + message + "; " + Snapshot());
            Application.Quit(success ? 0 : 1);
        }
    }
}
