/*
 * Runs a scripted, silent audio test, and only when the command-line flag is present. It mutes the
 * listener and forces known volume settings through the controller's setters by reflection. It
 * then walks the prototype from the moving menu through settings, a roguelike arrival and a paused
 * stop, comparing live AudioSource volumes against gains recomputed from the sound palette. Start
 * is a coroutine that advances phase by phase and stops at the first failed Check, while Update
 * keeps the listener at zero and enforces a 30-second real-time limit. Both paths end in Finish,
 * which restores the saved volumes once, logs a pass or fail marker and quits with exit code 0 or
 * 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EmberRail
{
    /// <summary>
    /// Order 300 runs this component's Start and Update after scripts with lower execution-order
    /// values in each frame.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class AudioGainPresentationChecks : MonoBehaviour
    {
        /// <summary>
        /// Drives the train audio through menu, arrival and paused-stop
        /// phases while the listener itself remains muted, checking that
        /// settings, gameplay and pause share one live volume mapping.
        /// </summary>
        public static bool Requested => Array.Exists(Environment.GetCommandLineArgs(), a => a == "--jam-audio-gain-check");
        /// <summary>
        /// Both are fetched from this same GameObject in Start, and every check and reflection call
        /// goes through them.
        /// </summary>
        private PrototypeController controller;
        private PrototypeAudio audioView;
        /// <summary>
        /// Settings values captured before the test overwrites them; Finish writes each one back.
        /// </summary>
        private readonly Dictionary<string, float> originalVolumes = new();
        /// <summary>
        /// Real-time start compared against the 30-second limit in Update; realtimeSinceStartup
        /// keeps counting when the time scale is frozen.
        /// </summary>
        private float began;
        /// <summary>
        /// Set only by Finish; it blocks a second Finish and lets Start's wait loops exit after a
        /// timeout.
        /// </summary>
        private bool finished;

        System.Collections.IEnumerator Start()
        {
            // Without the flag the component disables itself, which also stops Update from being
            // called.
            if (!Requested) { enabled = false; yield break; }
            // Listener volume does not change AudioSource.volume, so the gains under test stay
            // readable while nothing is heard.
            AudioListener.volume = 0;
            began = Time.realtimeSinceStartup;
            controller = GetComponent<PrototypeController>();
            audioView = GetComponent<PrototypeAudio>();
            foreach (var key in new[] { "MasterVolume", "EffectsVolume", "AmbienceVolume" })
            {
                // The getter is read publicly, but SetLiveVolume uses GetSetMethod(true), so the
                // setter may be non-public; the baseline is master 0.8 and the other two at 1.
                originalVolumes[key] = (float)typeof(PrototypeController).GetProperty(key).GetValue(controller);
                SetLiveVolume(key, key == "MasterVolume" ? .8f : 1);
            }
            controller.ShowSettings(false);
            yield return null;
            // Waits until the menu train is fully in motion and the private duck field is about 1;
            // if audioView is missing the loop ends and the next Check fails.
            while (audioView && audioView.enabled && audioView.palette && (audioView.MovementBlend < .9999f || ReadAudio<float>("duck") < .9999f)) { if (finished) yield break; yield return null; }
            if (!Check(audioView && audioView.enabled && audioView.palette && controller.Phase == JourneyPhase.MainMenu, "Silent gain check needs initialized audio on the moving menu")) yield break;
            yield return new WaitForEndOfFrame();
            // Loops are found by clip, so they must be looping child sources using the palette's
            // rumble and furnace clips.
            var rumble = FindLoop(audioView.palette.trainRumble); var fire = FindLoop(audioView.palette.furnace);
            if (!Check(rumble && fire && rumble.isPlaying && fire.isPlaying && rumble.volume > .001f && fire.volume > .001f,
                "The two source loops did not reach their audible source gains (listener remains muted): rumble=" + (rumble ? rumble.volume + "/" + rumble.isPlaying : "missing") +
                " fire=" + (fire ? fire.volume + "/" + fire.isPlaying : "missing") + " movement=" + audioView.MovementBlend)) yield break;

            // Opening settings must not preview, duck, or otherwise change
            // the menu volume.
            float rumbleBefore = rumble.volume, fireBefore = fire.volume, motionBefore = audioView.MovementBlend, hornBefore = FindWhistle().volume;
            // Adding the integer variation count to the fractional rail clock gives one continuous
            // phase value whose difference measures advance.
            int rhythmBefore = ReadAudio<int>("railVariation"); float phaseBefore = rhythmBefore + ReadAudio<float>("railClock");
            controller.ShowSettings(true);
            // Accumulate the expected per-frame cadence over a one-second
            // real-time window while settings are open.
            float observationStart = Time.realtimeSinceStartup;
            float expectedPhaseAdvance = 0f;
            while (Time.realtimeSinceStartup - observationStart < 1f)
            {
                yield return new WaitForEndOfFrame();
                // Each frame adds unscaled delta, capped at 0.1 s, times a rate lerped from 0.55
                // at rest to 2.9 at full motion; at blend 1 and 60 fps, one second gives about 60
                // × 0.0167 × 2.9 ≈ 2.9.
                expectedPhaseAdvance += Mathf.Min(.1f, Time.unscaledDeltaTime) * Mathf.Lerp(.55f, 2.9f, motionBefore);
            }
            // The measured advance must match that sum within 0.01 and be positive, so the cadence
            // kept running on unscaled time with settings open.
            float phaseAdvance = ReadAudio<int>("railVariation") + ReadAudio<float>("railClock") - phaseBefore;
            if (!Check(Close(rumble.volume, rumbleBefore) && Close(fire.volume, fireBefore) && Close(FindWhistle().volume, hornBefore) && Close(audioView.MovementBlend, motionBefore) &&
                Mathf.Abs(phaseAdvance - expectedPhaseAdvance) < .01f && phaseAdvance > 0,
                "Opening settings changed menu volume or wheel cadence: rumble=" + rumbleBefore + "/" + rumble.volume + " fire=" + fireBefore + "/" + fire.volume + " horn=" + hornBefore + "/" + FindWhistle().volume + " motion=" + motionBefore + "/" + audioView.MovementBlend + " rhythm=" + phaseAdvance + "/" + expectedPhaseAdvance)) yield break;

            // The sliders scale the live source gains even while settings are open.
            SetLiveVolume("AmbienceVolume", .25f); SetLiveVolume("EffectsVolume", .4f);
            yield return new WaitForSecondsRealtime(1.0f);
            // Rumble and furnace follow the ambience slider and the whistle follows effects; from
            // baselines of 1, the expected values are 0.25 and 0.4 of the recorded gains.
            if (!Check(Close(rumble.volume, rumbleBefore * .25f) && Close(fire.volume, fireBefore * .25f) && Close(FindWhistle().volume, hornBefore * .4f), "Sliders do not control the normal source gains in settings")) yield break;
            audioView.InterfaceCue(GameSoundCue.Shot);
            yield return new WaitForSecondsRealtime(.12f);
            // ShotVolume returns -1 when no playing source uses a shot clip, which fails the
            // comparison below.
            float shotInSettings = ShotVolume();
            // Expected volume is cue gain × effectsGain × the 0.4 slider; for example 0.5 × 0.85 ×
            // 0.4 = 0.17.
            if (!Check(Close(shotInSettings, audioView.palette.Find(GameSoundCue.Shot).gain * audioView.palette.effectsGain * .4f), "Effects slider previews a reduced action gain in settings")) yield break;
            controller.ShowSettings(false);
            yield return new WaitForSecondsRealtime(.5f);
            // Closing must keep the scaled gains rather than return to the unscaled values.
            if (!Check(Close(rumble.volume, rumbleBefore * .25f) && Close(fire.volume, fireBefore * .25f) && Close(FindWhistle().volume, hornBefore * .4f), "Closing settings made the adjusted mix louder")) yield break;
            audioView.InterfaceCue(GameSoundCue.Shot); yield return new WaitForSecondsRealtime(.12f);
            // A shot outside settings must play at the same gain that was previewed inside them.
            if (!Check(Close(ShotVolume(), shotInSettings), "Actions are louder after leaving settings")) yield break;
            // Sliders go back to 1 so the arrival and stop formulas below need no slider factor.
            SetLiveVolume("AmbienceVolume", 1); SetLiveVolume("EffectsVolume", 1);

            // A time-scaled arrival must have actual motion.
            controller.StartRoguelike();
            // Sets an 8-second arrival on the live config right after the run starts.
            controller.Simulation.Config.arrivalSeconds = 8;
            while (controller.Phase == JourneyPhase.Arrival && controller.TransitionProgress < .18f) yield return null;
            // Arrival must pass 18% progress with a movement blend above 0.1 before settings are
            // opened.
            if (!Check(controller.Phase == JourneyPhase.Arrival && audioView.MovementBlend > .1f, "Moving arrival fixture did not develop a movement mix")) yield break;
            float arrivalMotion = audioView.MovementBlend, arrivalProgress = controller.TransitionProgress;
            // With settings open, blend and progress must stay frozen while the rail variation
            // counter keeps increasing.
            rhythmBefore = ReadAudio<int>("railVariation"); controller.ShowSettings(true);
            yield return new WaitForSecondsRealtime(1.2f);
            // Expected rumble is rumbleLevel × frozen blend × trainGain; for example 0.38 × 0.5 ×
            // 0.85 ≈ 0.1615.
            float expected = audioView.palette.rumbleLevel * arrivalMotion * audioView.palette.trainGain;
            if (!Check(Close(audioView.MovementBlend, arrivalMotion) && Close(controller.TransitionProgress, arrivalProgress) &&
                Close(rumble.volume, expected) && ReadAudio<int>("railVariation") > rhythmBefore,
                "Settings froze the world but lost its current train sound or rhythm")) yield break;
            controller.ShowSettings(false);
            // Waits one frame plus end of frame so audio gets an update after closing.
            yield return null; yield return new WaitForEndOfFrame();
            // Blend must stay above 80% of its frozen value, showing that motion resumed rather
            // than ramping from zero.
            if (!Check(audioView.MovementBlend > arrivalMotion * .8f, "Closing settings restarted movement audio from silence")) yield break;
            // Wait until the train reaches the stop.
            while (controller.Phase != JourneyPhase.Stop)
            {
                // A timeout from Update ends the coroutine here instead of waiting forever for the
                // stop.
                if (finished) yield break;
                yield return null;
            }

            // Pausing at the stop must not reduce the furnace volume, and
            // opening settings there must not change it either.
            controller.TogglePause();
            // Waits one real second so the paused furnace gain settles before it is sampled.
            yield return new WaitForSecondsRealtime(1f);
            fireBefore = fire.volume;
            // Fuel fraction is clamped to 0–1, and Max(1, capacity) keeps the divisor nonzero.
            float fuelAmount = Mathf.Clamp01(controller.Simulation.State.TotalFuel / Mathf.Max(1, controller.Simulation.FuelCapacity));
            // Expected furnace is furnaceLevel × lerp(0.48, 1, √fuel) × trainGain; at quarter fuel
            // √0.25 = 0.5 gives 0.74, so 0.32 × 0.74 × 0.85 ≈ 0.2013.
            expected = audioView.palette.furnaceLevel * Mathf.Lerp(.48f, 1, Mathf.Sqrt(fuelAmount)) * audioView.palette.trainGain;
            if (!Check(Close(fireBefore, expected), "Pause applies a hidden volume reduction before the settings preview")) yield break;
            controller.ShowSettings(true);
            yield return new WaitForSecondsRealtime(.5f);
            // A blend under 0.0001 confirms that no wheel motion is reported while stopped.
            if (!Check(Close(fire.volume, fireBefore) && audioView.MovementBlend < .0001f, "Paused-stop settings changed the furnace volume or invented moving wheels")) yield break;
            SetLiveVolume("AmbienceVolume", .5f);
            yield return new WaitForSecondsRealtime(.6f);
            controller.ShowSettings(false);
            controller.TogglePause();
            yield return new WaitForSecondsRealtime(.3f);
            // After unpausing, the furnace must sit at exactly half the paused value, the 0.5
            // ambience slider and nothing else.
            if (!Check(Close(fire.volume, fireBefore * .5f), "Returning from stop settings changed the selected volume")) yield break;
            Finish(true, "listener0 throughout; menu/arrival/paused-stop; open/close gains unchanged; ambience/effects scaling; frozen-world cadence retained; no preferences written");
        }
        void Update()
        {
            // Listener volume is reset to zero every frame, so the run stays silent whatever else
            // sets it.
            if (finished || !Requested) return; AudioListener.volume = 0;
            if (Time.realtimeSinceStartup - began > 30) Finish(false, "Silent gain check exceeded30seconds");
        }
        /// <summary>
        /// Returns the first looping child source playing the clip, or null.
        /// </summary>
        AudioSource FindLoop(AudioClip clip) { foreach (var source in GetComponentsInChildren<AudioSource>()) if (source.loop && source.clip == clip) return source; return null; }
        /// <summary>
        /// The whistle is matched by its exact GameObject name.
        /// </summary>
        AudioSource FindWhistle() { foreach (var source in GetComponentsInChildren<AudioSource>()) if (source.name == "Sound · Locomotive whistle") return source; return null; }
        float ShotVolume() { var clips = audioView.palette.Find(GameSoundCue.Shot).clips; foreach (var source in GetComponentsInChildren<AudioSource>()) if (source.isPlaying && Array.IndexOf(clips, source.clip) >= 0) return source.volume; return -1; }
        /// <summary>
        /// A wrong field name makes GetField return null, and the call then throws.
        /// </summary>
        T ReadAudio<T>(string name) => (T)typeof(PrototypeAudio).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(audioView);
        void SetLiveVolume(string name, float value) => typeof(PrototypeController).GetProperty(name).GetSetMethod(true).Invoke(controller, new object[] { value });
        /// <summary>
        /// Absolute tolerance of 0.001, used for both volumes and blend values.
        /// </summary>
        static bool Close(float a, float b) => Mathf.Abs(a - b) < .001f;
        /// <summary>
        /// Returns the condition so callers can write if (!Check(...)) yield break.
        /// </summary>
        bool Check(bool condition, string reason) { if (!condition) Finish(false, reason); return condition; }
        void Finish(bool success, string reason)
        {
            // The guard makes repeat calls, from a timeout racing a failed check, do nothing.
            if (finished) return; finished = true;
            foreach (var pair in originalVolumes) SetLiveVolume(pair.Key, pair.Value);
            AudioListener.volume = 0;
            Debug.Log((success ? "EMBER_RAIL_AUDIO_GAIN_OK " : "EMBER_RAIL_AUDIO_GAIN_FAILED ") + reason);
            // Exit code 0 or 1 reports the result to whatever launched the player; Unity ignores
            // Application.Quit inside the editor.
            Application.Quit(success ? 0 : 1);
        }
    }
}
