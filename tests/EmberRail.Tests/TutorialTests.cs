using System.IO;
using System.Linq;
using Xunit;

namespace EmberRail.Tests
{
    /// <summary>The tutorial's five stops, played through the start.</summary>
    public class TutorialTests
    {
        /// <summary>Runs frames until the screen shows this text (at most about a minute of game time).</summary>
        static Start.Item Until(Start start, string text)
        {
            for (int i = 0; i < 120; i++)
            {
                Start.Item item = start.Find(text);
                if (item != null) return item;
                start.Send("wait 30");
            }
            Assert.Fail("The screen never read \"" + text + "\".\n" + start.Tail());
            return null;
        }

        [Fact]
        public void MenuStartsTheTutorialWithItsLessons()
        {
            using var start = new Start();
            start.Send("wait 5").Click("ОБУЧЕНИЕ");
            // The first stop opens on the guide's first step, with time stopped at the full two minutes.
            Until(start, "Печь почти остыла. Нужны дрова. Сначала возьми карту морковки.");
            Assert.Contains("EMBER_RAIL_ARRIVED stop=0", start.Output);
            Assert.NotNull(start.Find("Время остановлено"));
            Assert.NotNull(start.Find("02:00"));
            // Taking the carrot card moves the guide to its next step; skipping closes it and time runs.
            start.Click("Морковка");
            Until(start, "Поставь морковку сюда.");
            start.Click("ПРОПУСТИТЬ УРОК").Send("wait 2");
            Assert.Null(start.Find("Поставь морковку сюда."));
            // The first wood brings the first-cargo popup; ДАЛЬШЕ closes it.
            Until(start, "Первые дрова есть.");
            start.Click("ДАЛЬШЕ").Send("wait 2");
            Assert.Null(start.Find("Первые дрова есть."));
            // The stop's nest sends an enemy: the guide's combat lesson.
            Until(start, "У вагона враг!");
            start.Send("quit").End();
            Assert.Equal(0, start.ExitCode);
        }

        [Fact]
        public void TutorialCheckPlaysTheFiveStops()
        {
            Start start = Start.Run("", "--jam-tutorial-check");
            Assert.True(start.ExitCode == 0 && start.Output.Contains("EMBER_RAIL_TUTORIAL_OK five stops"), start.Tail());
            // The bot captures each popup it closes: the route's stops bring the narration's lessons.
            string[] shots = Directory.GetFiles(Path.Combine(start.Home, "Logs", "tutorial-v096")).Select(Path.GetFileName).ToArray();
            foreach (string lesson in new[] { "lesson-0-fuel", "lesson-1-network", "lesson-1-world", "lesson-2-roster", "lesson-4-fuel", "third-stop-passenger-event", "complete" })
                Assert.Contains(lesson + "-ui.png", shots);
        }

        [Fact]
        public void GuideCheckHoldsTheFirstLesson()
        {
            Start start = Start.Run("wait 300\nquit", "--jam-tutorial-guide-check");
            Assert.True(start.ExitCode == 0 && start.Output.Contains("EMBER_RAIL_GUIDE_HOLD"), start.Tail());
            Assert.DoesNotContain("EMBER_RAIL_GUIDE_FAILED", start.Errors);
        }
    }
}
