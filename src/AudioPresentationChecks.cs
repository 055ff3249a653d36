/*
 * Runs an interactive acceptance pass over the live audio mix when the process is started with the
 * --jam-audio-check argument, and otherwise disables itself. Start is a coroutine that saves the
 * listener volume, three volume groups, the settings panel and network visibility, forces known
 * levels, then steps through simulation sound checks, the loop inventory, a whistle, every cue and
 * robot kind, a crowd burst, per-group mutes and a master mute. While monitoring is set, Update
 * samples the listener output each frame and keeps the peak, RMS, muted-peak and source counters
 * that Start reads later. A failing Check goes to Finish, which restores the saved state once,
 * logs a tagged result and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EmberRail
{
    // Interactive-only audio acceptance.
    [DefaultExecutionOrder(300)]
    public sealed class AudioPresentationChecks : MonoBehaviour
    {
        /// <summary>
        /// Evaluated on each access by scanning the command line, so it needs no instance and no
        /// cached state.
        /// </summary>
        public static bool Requested => Array.Exists(Environment.GetCommandLineArgs(), arg => arg == "--jam-audio-check");
        PrototypeController controller;
        PrototypeAudio audioView;
        /// <summary>
        /// Reused for each channel read in Update; its 1024 entries are the window that each RMS
        /// value is averaged over.
        /// </summary>
        readonly float[] output = new float[1024];
        /// <summary>
        /// Values of the three volume properties from before the check; Restore writes them back
        /// and then clears the dictionary.
        /// </summary>
        readonly Dictionary<string, float> previousGroups = new Dictionary<string, float>();
        float originalListenerVolume, began;
        /// <summary>
        /// mutedPeak collects samples only while muted is set, and maximumPeak and maximumRms only
        /// the others, so the master-mute window neither lowers the stress figures nor hides
        /// leftover output.
        /// </summary>
        float maximumPeak, maximumRms, mutedPeak;
        /// <summary>
        /// samples counts channel reads, which is two per monitored frame.
        /// </summary>
        int samples, maxSources, maxActive;
        /// <summary>
        /// finished makes Finish act only once; settingsWereOpen and networkWasVisible hold what
        /// Restore puts back.
        /// </summary>
        bool monitoring, muted, finished, settingsWereOpen, networkWasVisible;
        string directory;

        IEnumerator Start()
        {
            // Without the flag the component stays inert: monitoring is never set, so Update
            // returns at once.
            if (!Requested) { enabled = false; yield break; }
            controller = GetComponent<PrototypeController>();
            audioView = GetComponent<PrototypeAudio>();
            // For example, version 1.2.3 gives the folder Logs/audio-v123 under the working
            // directory.
            directory = Path.Combine(Environment.CurrentDirectory, "Logs", "audio-v" + Application.version.Replace(".", ""));
            Directory.CreateDirectory(directory);
            began = Time.realtimeSinceStartup;
            originalListenerVolume = AudioListener.volume;
            settingsWereOpen = controller.SettingsOpen;
            networkWasVisible = controller.NetworkVisible;
            string[] groups = { "MasterVolume", "EffectsVolume", "AmbienceVolume" };
            // Each old value is stored before it is overwritten, and setters are fetched with
            // nonPublic true so private setters also work; master goes to .8 and the other two to
            // 1, so the level thresholds below run against the same mix.
            foreach (string name in groups)
            {
                PropertyInfo property = typeof(PrototypeController).GetProperty(name);
                previousGroups[name] = (float)property.GetValue(controller);
                property.GetSetMethod(true).Invoke(controller, new object[] { name == "MasterVolume" ? .8f : 1f });
            }
            AudioListener.volume = .8f;
            controller.ShowSettings(false);
            // Two frames pass so the audio component can set up its palette and sources before
            // they are inspected.
            yield return null; yield return null;
            if (!Check(audioView && audioView.enabled && audioView.palette, "Audio component/palette did not initialize")) yield break;
            if (!Check(controller.Phase == JourneyPhase.MainMenu, "Audio check should begin on the real moving menu")) yield break;

            string simulationReport = null;
            // A thrown regression becomes Fail, which sets finished; the test after the catch then
            // ends the coroutine before the null report is logged.
            try { simulationReport = SimulationChecks.RunAudio(controller.config); }
            catch (Exception exception) { Fail("Simulation sound regression: " + exception.Message); }
            if (finished) yield break;
            Debug.Log(simulationReport);

            // From here Update samples output and counts sources, and its 45 second limit,
            // measured from began, starts to apply.
            monitoring = true;
            Debug.Log("EMBER_RAIL_AUDIO_BEGIN: real mixer, menu train, all cues, six footsteps, crowd/mute/settings");
            yield return new WaitForSecondsRealtime(2f);
            if (!Check(audioView.MovementBlend > .05f, "Moving-menu train did not activate its motion layers")) yield break;
            int continuous = 0;
            // Exactly two looping sources may exist, and each must play either the train rumble or
            // the furnace clip.
            foreach (AudioSource source in GetComponentsInChildren<AudioSource>()) if (source.loop)
            {
                continuous++;
                if (!Check(source.clip == audioView.palette.trainRumble || source.clip == audioView.palette.furnace, "A continuous noise layer returned to the mix")) yield break;
            }
            if (!Check(continuous == 2, "Only mechanical contacts and embers should loop")) yield break;

            audioView.Whistle();
            // The .12 s wait lets the whistle source start before isPlaying is read.
            yield return new WaitForSecondsRealtime(.12f);
            bool whistlePlaying = false;
            foreach (AudioSource source in GetComponentsInChildren<AudioSource>()) if (source.isPlaying && source.clip == audioView.palette.whistle) whistlePlaying = true;
            if (!Check(whistlePlaying, "Train whistle did not play")) yield break;
            yield return new WaitForSecondsRealtime(2.5f);

            int playedBefore = audioView.PlayedCues;
            // Network visibility is forced on through its private setter before the auditions;
            // Restore returns the saved value.
            typeof(PrototypeController).GetProperty("NetworkVisible").GetSetMethod(true).Invoke(controller, new object[] { true });
            SimSnapshot snapshot = controller.Simulation.State;
            RobotState primary = snapshot.robot;
            // One audition per cue, then one Step per robot kind, all at the primary robot's id,
            // position and current tick; finished is tested after every wait because Update can
            // fail the run in the meantime.
            foreach (GameSoundCue cue in Enum.GetValues(typeof(GameSoundCue)))
            {
                audioView.Audition(new SimulationSoundEvent(cue, primary.id, primary.kind, primary.position, snapshot.tick));
                yield return new WaitForSecondsRealtime(.45f);
                if (finished) yield break;
            }
            foreach (RobotKind kind in Enum.GetValues(typeof(RobotKind)))
            {
                audioView.Audition(new SimulationSoundEvent(GameSoundCue.Step, primary.id, kind, primary.position, snapshot.tick));
                yield return new WaitForSecondsRealtime(.4f);
                if (finished) yield break;
            }
            // PlayedCues must grow by at least the cue count plus the kind count; with, for
            // example, 10 cues and 6 kinds, 16 new plays are needed.
            if (!Check(audioView.PlayedCues - playedBefore >= Enum.GetValues(typeof(GameSoundCue)).Length + Enum.GetValues(typeof(RobotKind)).Length, "Some action/role sounds did not reach the mixer")) yield break;

            int sourcesBefore = audioView.SourceCount, dropsBefore = audioView.DroppedCues;
            // Four frames of 160 auditions, 640 in all, cycle through cues by index modulo the cue
            // count; the pool must end at its old size and DroppedCues must rise, showing the
            // surplus was throttled.
            for (int frame = 0; frame < 4; frame++)
            {
                for (int audition = 0; audition < 160; audition++)
                    audioView.Audition(new SimulationSoundEvent((GameSoundCue)(audition % Enum.GetValues(typeof(GameSoundCue)).Length), primary.id, primary.kind, primary.position, snapshot.tick));
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1.5f);
            if (!Check(audioView.SourceCount == sourcesBefore && audioView.DroppedCues > dropsBefore, "Crowd burst escaped voice limits or was not throttled")) yield break;
            // RMS above .0003 and peak above .003 show sound reached the listener; the next check
            // treats a peak of .98 or more as clipping.
            if (!Check(maximumRms > .0003f && maximumPeak > .003f, "Mixer output is silent; run this check with an active Windows audio device")) yield break;
            if (!Check(maximumPeak < .98f, "Mixer clipped during the train/action stress test: " + maximumPeak)) yield break;

            // With ambience at zero, every looping source must be below .0001 after 1.25 s, yet a
            // fresh interface shot must still play above .001.
            SetLiveVolume("AmbienceVolume", 0f);
            yield return new WaitForSecondsRealtime(1.25f);
            foreach (AudioSource source in GetComponentsInChildren<AudioSource>()) if (source.loop && !Check(source.volume < .0001f, "Ambience mute left a continuous layer audible")) yield break;
            audioView.InterfaceCue(GameSoundCue.Shot);
            yield return new WaitForSecondsRealtime(.07f);
            bool effectsStillPlaying = false;
            foreach (AudioSource source in GetComponentsInChildren<AudioSource>()) if (!source.loop && source.isPlaying && source.volume > .001f) effectsStillPlaying = true;
            if (!Check(effectsStillPlaying, "Ambience mute also silenced SFX")) yield break;
            // The reverse case: with effects muted and ambience back at 1, every one-shot source
            // must be silent while at least one loop stays above .001.
            SetLiveVolume("EffectsVolume", 0f);
            SetLiveVolume("AmbienceVolume", 1f);
            yield return new WaitForSecondsRealtime(1.25f);
            bool ambienceStillLooping = false;
            foreach (AudioSource source in GetComponentsInChildren<AudioSource>())
            {
                if (!source.loop && !Check(source.volume < .0001f, "SFX mute left a transient or whistle audible")) yield break;
                if (source.loop && source.volume > .001f) ambienceStillLooping = true;
            }
            if (!Check(ambienceStillLooping, "SFX mute also silenced ambience")) yield break;
            SetLiveVolume("EffectsVolume", 1f);

            AudioListener.volume = 0f;
            // The .25 s gap before muted is set keeps output from before the listener mute out of
            // mutedPeak; the .4 s that follow must peak below .0001.
            yield return new WaitForSecondsRealtime(.25f);
            muted = true;
            yield return new WaitForSecondsRealtime(.4f);
            muted = false;
            if (!Check(mutedPeak < .0001f, "Master mute left audible mixer output: " + mutedPeak)) yield break;
            AudioListener.volume = .8f;
            controller.ShowSettings(true);
            yield return new WaitForSecondsRealtime(.35f);
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, "settings-audio.png"));
            yield return new WaitForSecondsRealtime(.5f);
            // The pool must never have grown, and active voices must have stayed at least three
            // under its size; for example, 24 sources allow at most 21 active.
            if (!Check(maxSources == sourcesBefore && maxActive <= sourcesBefore - 3, "Unexpected source growth or polyphony overflow")) yield break;
            Finish(true, "sources=" + maxSources + " active=" + maxActive + " played=" + audioView.PlayedCues + " dropped=" + audioView.DroppedCues + " peak=" + maximumPeak.ToString("F5") + " rmsMax=" + maximumRms.ToString("F5") + " mutedPeak=" + mutedPeak.ToString("F7") + " samples=" + samples + "; independent SFX/ambience mute");
        }

        void Update()
        {
            if (!monitoring || finished) return;
            // Fail sets finished, so the guard above stops all sampling from the next frame on.
            if (Time.realtimeSinceStartup - began > 45f) { Fail("Audio check exceeded45seconds"); return; }
            if (audioView) { maxSources = Mathf.Max(maxSources, audioView.SourceCount); maxActive = Mathf.Max(maxActive, audioView.ActiveVoices); }
            for (int channel = 0; channel < 2; channel++)
            {
                AudioListener.GetOutputData(output, channel);
                double sum = 0;
                foreach (float sample in output)
                {
                    // A NaN or infinite sample fails at once and skips the rest of both channels.
                    if (float.IsNaN(sample) || float.IsInfinity(sample)) { Fail("Non-finite mixer output"); return; }
                    float magnitude = Mathf.Abs(sample);
                    if (muted) mutedPeak = Mathf.Max(mutedPeak, magnitude); else maximumPeak = Mathf.Max(maximumPeak, magnitude);
                    sum += sample * sample;
                }
                // Square root of the mean square over 1024 samples; a constant signal of .01 gives
                // .01.
                if (!muted) maximumRms = Mathf.Max(maximumRms, (float)Math.Sqrt(sum / output.Length));
                samples++;
            }
        }

        /// <summary>
        /// Returns the condition so callers can write if (!Check(...)) yield break.
        /// </summary>
        bool Check(bool condition, string reason) { if (!condition) Fail(reason); return condition; }
        void SetLiveVolume(string property, float value) => typeof(PrototypeController).GetProperty(property).GetSetMethod(true).Invoke(controller, new object[] { value });
        void Fail(string reason) => Finish(false, reason);
        /// <summary>
        /// Only the first call acts; a later one, such as the timeout after a failure, returns
        /// without logging or quitting again.
        /// </summary>
        void Finish(bool success, string message)
        {
            if (finished) return;
            finished = true; Restore();
            Debug.Log((success ? "EMBER_RAIL_AUDIO_OK " : "EMBER_RAIL_AUDIO_FAILED ") + message);
            Application.Quit(success ? 0 : 1);
        }
        /// <summary>
        /// Listener volume is restored even when the controller is gone; the groups, network
        /// visibility and settings panel need it. Clearing previousGroups keeps a second call from
        /// touching the groups again.
        /// </summary>
        void Restore()
        {
            AudioListener.volume = originalListenerVolume;
            if (!controller) return;
            foreach (KeyValuePair<string, float> entry in previousGroups) typeof(PrototypeController).GetProperty(entry.Key).GetSetMethod(true).Invoke(controller, new object[] { entry.Value });
            typeof(PrototypeController).GetProperty("NetworkVisible").GetSetMethod(true).Invoke(controller, new object[] { networkWasVisible });
            controller.ShowSettings(settingsWereOpen); previousGroups.Clear();
        }
        /// <summary>
        /// Puts settings back when the object is destroyed before Finish has run, for example when
        /// the run is stopped mid-check.
        /// </summary>
        void OnDestroy() { if (Requested && !finished) Restore(); }
    }
}
