/*
 * Drives the built player through Start, prints the scene's audio with the `audio` command, and
 * parses the block back into AudioState: tab-separated source lines become Source records, and
 * key=value words on sound and music lines become counters. Arrive, Slide and Settings move the
 * player to a stop or change the settings sliders between readings. The tests cover stop cues and
 * the whistle key, the effects and ambience sliders, the menu-to-stop music crossfade, and the
 * exit of the `--jam-audio-check` run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EmberRail.Tests
{
    /// <summary>Sound and music as a player meets them, read through the start's `audio` command.</summary>
    public class SoundTests
    {
        /// <summary>
        /// One `source` line, field by field in the order the parser reads them.
        /// </summary>
        record Source(string Name, string Clip, bool Playing, float Volume, bool Loop);
        record AudioState(List<Source> Sources, Dictionary<string, string> Counters)
        {
            /// <summary>
            /// Single throws when no source, or more than one, carries the name, so a renamed or
            /// duplicated source fails loudly.
            /// </summary>
            public Source this[string name] => Sources.Single(s => s.Name == name);
            /// <summary>
            /// Throws if the block printed no `played` counter.
            /// </summary>
            public int Played => int.Parse(Counters["played"]);
        }

        /// <summary>Prints the scene's audio with `audio` and reads it back (the `screen` after it
        /// makes sure the whole block has arrived).</summary>
        static AudioState Audio(Start start)
        {
            // The `screen` reply ends with `end screen`, and output arrives in order, so once
            // Screen returns the whole audio block is already in Output.
            start.Send("audio");
            start.Screen();
            string[] lines = start.Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            // Walks back from the last `end audio` over source, sound and music lines, so only the
            // newest block is read and older ones from earlier calls are ignored.
            int end = Array.LastIndexOf(lines, "end audio"), begin = end;
            while (begin > 0 && Regex.IsMatch(lines[begin - 1], "^(source\t|sound |music )")) begin--;
            var state = new AudioState(new List<Source>(), new Dictionary<string, string>());
            // The range stops before `end audio` itself.
            foreach (string line in lines[begin..end])
            {
                // Other lines give word=value pairs; a key seen twice keeps its last value.
                string[] f = line.Split('\t');
                // Invariant culture so the volume's decimal point parses whatever the machine's
                // locale.
                if (f[0] == "source") state.Sources.Add(new Source(f[1], f[2], bool.Parse(f[3]), float.Parse(f[4], CultureInfo.InvariantCulture), bool.Parse(f[5])));
                else foreach (Match m in Regex.Matches(line, @"(\w+)=(\S+)")) state.Counters[m.Groups[1].Value] = m.Groups[2].Value;
            }
            return state;
        }

        /// <summary>Waits until the train has arrived at the stop and its music is chosen.</summary>
        static AudioState Arrive(Start start)
        {
            // At most 40 rounds of `wait 30` before giving up.
            for (int i = 0; i < 40; i++)
            {
                AudioState state = Audio(start.Send("wait 30"));
                // The `context` counter reads Stop once the stop's music has been chosen.
                if (state.Counters["context"] == "Stop") return state;
            }
            throw new Xunit.Sdk.XunitException("The train did not arrive.\n" + start.Tail());
        }

        /// <summary>Clicks a settings slider's track: its left end is 0, its right end 1 (the HUD
        /// draws each track 200 px wide from x 790, 9 px under its label's top).</summary>
        static void Slide(Start start, string label, float value)
        {
            Start.Item item = start.Find(label);
            Assert.True(item != null, "No slider " + label + "\n" + start.Tail());
            // x is 790 plus 200 times the value, capped at 199 so a value of 1 lands on the
            // track's last pixel: 0 gives 790, 0.5 gives 890, 1 gives 989. y is 21 px below the
            // label's Y.
            start.Send(string.Format(CultureInfo.InvariantCulture, "click {0:0} {1:0}", 790 + Math.Min(199, 200 * value), item.Y + 21));
        }

        static void Settings(Start start, params (string label, float value)[] sliders)
        {
            // The short waits let the settings panel appear and close before the next click.
            start.Click("НАСТРОЙКИ").Send("wait 2");
            foreach (var (label, value) in sliders) Slide(start, label, value);
            start.Click("ГОТОВО").Send("wait 2");
        }

        [Fact]
        public void StopEventsBecomeCuesAndTheTrainSounds()
        {
            using var start = new Start();
            start.Send("wait 5").Click("СЛУЧАЙНЫЙ МАРШРУТ");
            // The played counter at arrival is the baseline; any cue in the next 300 frames raises
            // it.
            int arrived = Arrive(start).Played;
            AudioState state = Audio(start.Send("wait 300"));
            Assert.True(state.Played > arrived, "No cue played in the stop.\n" + start.Tail());
            // Each voice that played holds one of its cue's clips (a cue's, or a robot kind's steps).
            var cueClip = new Regex("^((" + string.Join("|", Enum.GetNames(typeof(GameSoundCue))) + ")|(" + string.Join("|", Enum.GetNames(typeof(RobotKind))) + ")-step)-[0-9]+$");
            // Action voices whose clip reads other than "-", i.e. those that have taken a clip.
            var voices = state.Sources.Where(s => s.Name.StartsWith("Sound · Action") && s.Clip != "-").ToList();
            Assert.NotEmpty(voices);
            Assert.All(voices, v => Assert.Matches(cueClip, v.Clip));
            // Sequence equality, so exactly these two looping Sound sources, in this order.
            Assert.Equal(new[] { "train-rumble-loop", "furnace-embers-loop" }, state.Sources.Where(s => s.Loop && s.Name.StartsWith("Sound")).Select(s => s.Clip));
            Assert.All(state.Sources.Where(s => s.Loop), s => Assert.True(s.Playing, s.Name));
            Assert.False(state["Sound · Locomotive whistle"].Playing);
            Source whistle = Audio(start.Send("key F\nwait 2"))["Sound · Locomotive whistle"];
            Assert.True(whistle.Playing && whistle.Clip == "locomotive-whistle", "F did not whistle.\n" + start.Tail());
        }

        [Fact]
        public void EffectsAndAmbienceVolumesReachTheSources()
        {
            using var start = new Start();
            Settings(start.Send("wait 60"), ("Окружение", 0f));
            AudioState menu = Audio(start.Send("wait 60"));
            // The ambience slider at 0 leaves the loops playing but silent, not stopped.
            Assert.All(menu.Sources.Where(s => s.Loop), s => Assert.True(s.Playing && s.Volume == 0f, s.Name + " " + s.Volume));
            Assert.True(menu["Sound · Locomotive whistle"].Volume > 0f);

            Settings(start, ("Окружение", 1f), ("Звуковые эффекты", 0f));
            start.Click("СЛУЧАЙНЫЙ МАРШРУТ");
            Arrive(start);
            AudioState stop = Audio(start.Send("wait 300\nkey F\nwait 2"));
            Assert.True(stop.Played > 0 && stop["Sound · Locomotive whistle"].Playing, start.Tail());
            // With effects at 0 every non-looping Sound source, the playing whistle included,
            // reads volume 0.
            Assert.All(stop.Sources.Where(s => s.Name.StartsWith("Sound") && !s.Loop), s => Assert.True(s.Volume == 0f, s.Name + " " + s.Volume));
            // The Warm furnace source keeps a volume above 0, so the effects slider leaves it
            // alone.
            Assert.True(stop["Sound · Warm furnace"].Volume > 0f);
        }

        [Fact]
        public void MenuPlaysTheJourneyTrackAndAStopCrossfadesToTheStopTrack()
        {
            using var start = new Start();
            AudioState menu = Audio(start.Send("wait 300"));
            Source journey = menu["Music · Journey · A"];
            Assert.True(menu.Counters["context"] == "Menu" && journey.Playing && journey.Volume > 0f, start.Tail());
            Assert.DoesNotContain(menu.Sources, s => s.Name.StartsWith("Music · Stop") && s.Playing);

            // The music slider scales the track: from its default to one half.
            Settings(start, ("Музыка", .5f));
            float louder = Audio(start)["Music · Journey · A"].Volume;
            // The track is expected to scale with the slider: a source at 0.6 with a default of
            // 0.75 should read 0.6 × 0.5 / 0.75 = 0.4, compared to three decimals.
            Assert.Equal(journey.Volume * .5f / PrototypeController.DefaultMusicVolume, louder, 3);

            start.Click("СЛУЧАЙНЫЙ МАРШРУТ");
            Arrive(start);
            // After 90 frames both tracks are audible at once; 240 frames later only the stop
            // track plays.
            AudioState fading = Audio(start.Send("wait 90"));
            Assert.True(fading["Music · Journey · A"].Volume > 0f && fading["Music · Stop · A"].Playing && fading["Music · Stop · A"].Volume > 0f, "No crossfade.\n" + start.Tail());
            AudioState stop = Audio(start.Send("wait 240"));
            Assert.True(stop["Music · Stop · A"].Playing && stop.Counters["stop"] == "1", start.Tail());
            Assert.DoesNotContain(stop.Sources, s => s.Name.StartsWith("Music · Journey") && s.Playing);
        }

        /// <summary>Without an audio device the mix is silence, so the check's mixer-level assertion
        /// fails; every step before it (loops, whistle, auditions, crowd burst) must have held.</summary>
        [Fact]
        public void AudioCheckFailsOnlyForWantOfAnAudioDevice()
        {
            // Empty input; Run waits for the process to exit.
            Start run = Start.Run("", "--jam-audio-check");
            var failures = run.Output.Split('\n').Where(l => l.StartsWith("EMBER_RAIL_AUDIO_FAILED")).ToList();
            // Exit code 1 and exactly one failure line, so only the silence check failed.
            Assert.True(run.ExitCode == 1 && failures.Count == 1, run.Tail());
            Assert.Equal("EMBER_RAIL_AUDIO_FAILED Mixer output is silent; run this check with an active Windows audio device", failures[0].TrimEnd('\r'));
        }
    }
}
