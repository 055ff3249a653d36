/*
 * Starts the built player through Start as a user would and checks the frame loop and menus: the
 * smoke flag's report and clean exit, the main menu's buttons, the stop clock under pause and
 * speed keys, the exit button, and Escape toggling settings on the menu and in a map preview.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EmberRail.Tests
{
    /// <summary>The start: the frame loop, the main menu, a stop's HUD, settings and quitting.</summary>
    public class StartTests
    {
        [Fact]
        public void SmokeRunsTheSimulationChecksAndQuits()
        {
            Start start = Start.Run("", "--jam-smoke");
            // The smoke run prints the ready marker, the simulation checks' PASS report and a
            // runtime marker, then exits with 0.
            Assert.Contains("EMBER_RAIL_READY version=0.9.6", start.Output);
            Assert.Contains("PASS: ", start.Output);
            Assert.Contains("EMBER_RAIL_RUNTIME_OK", start.Output);
            Assert.Equal(0, start.ExitCode);
        }

        [Fact]
        public void OpensOnTheMainMenu()
        {
            using var start = new Start();
            string[] buttons = start.Send("wait 3").Screen().Where(i => i.Kind == "button").Select(i => i.Text).ToArray();
            foreach (string text in new[] { "ОБУЧЕНИЕ", "СЛУЧАЙНЫЙ МАРШРУТ", "НАСТРОЙКИ", "ВЫХОД" }) Assert.Contains(text, buttons);
            // A fresh home has no saved run, so the continue button is absent.
            Assert.DoesNotContain("ПРОДОЛЖИТЬ МАРШРУТ", buttons);
        }

        static int Clock(Start start)
        {
            Start.Item clock = start.Screen().First(i => Regex.IsMatch(i.Text, @"^\d\d:\d\d$"));
            // MM:SS read as seconds: "01:45" gives 105.
            return int.Parse(clock.Text.Substring(0, 2)) * 60 + int.Parse(clock.Text.Substring(3));
        }

        [Fact]
        public void RoguelikeStopTicksPausesAndSpeedsUp()
        {
            using var start = new Start();
            start.Send("wait 3").Click("СЛУЧАЙНЫЙ МАРШРУТ").Send("wait 400");
            string[] texts = start.Screen().Select(i => i.Text).ToArray();
            foreach (string text in new[] { "СВИСТОК  ·  F", "ОТПРАВИТЬ ПОЕЗД", "РАБОТЯГА", "КАРТА" }) Assert.Contains(text, texts);
            int before = Clock(start.Send("wait 240"));
            int running = Clock(start.Send("wait 240"));
            // The clock counts down, so 240 frames take off between 3 and 5 seconds.
            Assert.InRange(before - running, 3, 5);
            // Space pauses: the clock stands still across the wait.
            int paused = Clock(start.Send("key Space\nwait 240"));
            Assert.Equal(running, paused);
            // Space resumes and Alpha3 speeds the clock up: the same wait now takes 7 to 9
            // seconds, about twice as much.
            int resumed = Clock(start.Send("key Space\nkey Alpha3\nwait 240"));
            Assert.InRange(paused - resumed, 7, 9);
        }

        [Fact]
        public void ExitOnTheMenuEndsTheProgram()
        {
            using var start = new Start();
            start.Send("wait 3").Click("ВЫХОД").End(60);
            Assert.Equal(0, start.ExitCode);
        }

        [Fact]
        public void EscapeOpensAndClosesSettingsOnTheMenu()
        {
            using var start = new Start();
            start.Send("wait 3\nkey Escape\nwait 2");
            Assert.NotNull(start.Find("ГОТОВО"));
            start.Send("key Escape\nwait 2");
            Assert.Null(start.Find("ГОТОВО"));
            // A map preview run (the journey fixture's) has no menu, and Escape closes its settings too.
            using var preview = new Start(null, "--jam-journey-check", "--jam-silent");
            preview.Send("wait 2\nkey Escape\nwait 2");
            Assert.NotNull(preview.Find("ГОТОВО"));
            preview.Send("key Escape\nwait 2");
            Assert.Null(preview.Find("ГОТОВО"));
        }
    }
}
