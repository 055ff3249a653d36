using System.IO;
using System.Linq;
using Xunit;

namespace EmberRail.Tests
{
    /// <summary>The command-line fixtures, each run from the start as its users ran it, without input.</summary>
    public class FixtureTests
    {
        static void Passes(string marker, params string[] flags)
        {
            Start run = Start.Run("", flags);
            Assert.True(run.ExitCode == 0 && run.Output.Contains(marker + " "), run.Tail());
            Assert.DoesNotContain("FAILED", run.Output);
            // Fixtures do not save: an untouched settings slider must not write the volumes either.
            Assert.False(File.Exists(Path.Combine(run.Home, ".config", "EmberRail", "PlayerPrefs.json")), run.Tail());
        }

        [Fact] public void Rogue() => Passes("EMBER_RAIL_JOURNEY_V09_OK", "--jam-rogue-check");
        [Fact] public void Patch() => Passes("EMBER_RAIL_PATCH_UI_OK", "--jam-patch-check");
        [Fact] public void Patch094() => Passes("EMBER_RAIL_PATCH094_UI_OK", "--jam-patch094-check");
        [Fact] public void Continuity() => Passes("EMBER_RAIL_CONTINUITY_OK", "--jam-continuity-check");
        [Fact] public void Workshop() => Passes("EMBER_RAIL_WORKSHOP_OK", "--jam-workshop-check");
        [Fact] public void Ui096() => Passes("EMBER_RAIL_UI096_OK", "--jam-ui096-check", "--jam-silent", "--jam-no-save");
        [Fact] public void Art() => Passes("EMBER_RAIL_ART_PRESENTATION_OK", "--jam-art-check", "--jam-silent", "--jam-no-save");
        [Fact] public void Specialist() => Passes("EMBER_RAIL_SPECIALIST_PRESENTATION_OK", "--jam-specialist-check");
        [Fact] public void AudioGain() => Passes("EMBER_RAIL_AUDIO_GAIN_OK", "--jam-audio-gain-check");
        [Fact] public void Music() => Passes("EMBER_RAIL_MUSIC_PLAYBACK_OK", "--jam-music-check");

        /// <summary>No renderer here: every capture is uniform (JourneyPresentationChecks.cs:435), so the
        /// runner's pixels stay 0 and the win check fails on them (:288). Every check before must pass, and the
        /// late-runner and boarding-jump captures show that the runner and its boarding were exercised.</summary>
        static void FailsOnlyOnPixels(string flag, params string[] captures)
        {
            Start run = Start.Run("", flag);
            const string Pixels = "JOURNEY_CHECK: Late runner visibility or smooth boarding was not exercised", Uniform = "JOURNEY_CHECK: Uniform or black rendered capture: ";
            Assert.True(run.ExitCode == 1, run.Tail());
            Assert.Equal("EMBER_RAIL_JOURNEY_FAILED " + Pixels + " failed captures=" + captures.Length,
                run.Output.Split('\n').Select(l => l.TrimEnd('\r')).Single(l => l.StartsWith("EMBER_RAIL_JOURNEY_FAILED ") || l.StartsWith("EMBER_RAIL_JOURNEY_OK ")));
            string[] checks = run.Errors.Split('\n').Where(l => l.Contains("JOURNEY_CHECK")).Select(l => l.TrimEnd('\r')).ToArray();
            Assert.Single(checks, l => l.EndsWith(Pixels));
            Assert.Equal(captures, checks.Where(l => !l.EndsWith(Pixels)).Select(l => l.Contains(Uniform) ? l.Substring(l.IndexOf(Uniform) + Uniform.Length) : l));
        }

        [Fact] public void Journey() => FailsOnlyOnPixels("--jam-journey-check", "0-Arrival", "0-Departure", "0-Travel", "1-Arrival", "late-runner", "boarding-jump", "1-Departure", "failure");
        [Fact] public void Hauler() => FailsOnlyOnPixels("--jam-hauler-check", "0-Arrival", "hauler-pushed", "0-Departure", "0-Travel", "1-Arrival", "late-runner", "boarding-jump", "1-Departure", "failure");
    }
}
