using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EmberRail.Tests
{
    /// <summary>Runs of the game played through the HUD, as a player clicks it (issue 7).</summary>
    public class HudFlowTests
    {
        /// <summary>The start's `state` line, read after a screen so that it has been printed.</summary>
        static string State(Start game)
        {
            game.Send("state");
            game.Screen();
            return game.Output.Split('\n').Last(l => l.StartsWith("state "));
        }

        static string Fact(Start game, string name) => Regex.Match(State(game), name + "=(\\S*)").Groups[1].Value;

        /// <summary>How many nodes of the selected robot's network hold a command or a carrot.</summary>
        static int Nodes(Start game)
        {
            string state = State(game), nodes = state.Substring(state.IndexOf("nodes=") + 6);
            return nodes.Length == 0 ? 0 : nodes.Split(' ').Length;
        }

        /// <summary>A second home that holds a copy of this home's saved settings and run.</summary>
        static string CopyOf(string home, string suffix)
        {
            string copy = home + suffix;
            Directory.CreateDirectory(Path.Combine(copy, ".config", "EmberRail"));
            File.Copy(Path.Combine(home, ".config", "EmberRail", "PlayerPrefs.json"), Path.Combine(copy, ".config", "EmberRail", "PlayerPrefs.json"));
            return copy;
        }

        /// <summary>Clicks the middle of the drawn text that reads exactly this (a card's title).</summary>
        static Start ClickCard(Start game, string title)
        {
            Start.Item card = game.Screen().Last(i => i.Text == title);
            return game.Send($"click {card.CenterX:0} {card.CenterY:0}");
        }

        static Start Roguelike(string home = null, params string[] flags)
        {
            var game = new Start(home, flags);
            game.Send("wait 3");
            game.Click("СЛУЧАЙНЫЙ МАРШРУТ").Send("wait 300");
            Assert.Equal("Stop", Fact(game, "phase"));
            return game;
        }

        /// <summary>Plays at ×3 and puts carrots on nodes 1 and 5 of preset I, the route that leads
        /// the Worker to the trees and the furnace (the tutorial guide's wood route).</summary>
        static Start SteerToWood(Start game)
        {
            return Fast(game).Send("click 552 716").Send("click 980 714");
        }

        /// <summary>Clicks the ×3 speed button (the hand's stack counts read ×3 too).</summary>
        static Start Fast(Start game)
        {
            Start.Item fast = game.Screen().Last(i => i.Kind == "button" && i.Text == "×3");
            return game.Send($"click {fast.CenterX:0} {fast.CenterY:0}");
        }

        /// <summary>Runs the game in steps of these frames until the condition holds, at most this many steps.</summary>
        static void WaitFor(Start game, System.Func<bool> done, int frames, int steps = 60)
        {
            for (int i = 0; i < steps && !done(); i++) game.Send($"wait {frames}");
            Assert.True(done(), State(game) + "\n" + game.Tail());
        }

        static float Fuel(Start game) => float.Parse(Fact(game, "fuel"), System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The upgrade cards in the hand: their kind line reads МОДУЛЬ above the module slots.</summary>
        static System.Collections.Generic.List<Start.Item> Modules(Start game) => game.Screen().Where(i => i.Text == "МОДУЛЬ" && i.Y < 700).ToList();

        [Fact]
        public void NetworksAndCards()
        {
            using var game = Roguelike();
            Fast(game);
            for (int i = 0; i < 12 && !game.Screen().Exists(i => i.Text == "Шаг"); i++) game.Send("wait 300");
            game.Send("key Space");
            Assert.Contains("4:Move", State(game));

            ClickCard(game, "Шаг");                       // a command card, then an empty command slot
            Assert.Equal("4", Fact(game, "card"));
            Start.Item slot = game.Screen().Last(i => i.Text == "КАРТА");
            int before = Nodes(game);
            game.Send($"click {slot.CenterX:0} {slot.CenterY:0}");
            Assert.Equal("-1", Fact(game, "card"));
            Assert.Equal(before + 1, Nodes(game));                     // the slot now holds Move
            game.Send($"click {slot.CenterX:0} {slot.CenterY:0} 1");   // a right click takes it back
            Assert.Equal(before, Nodes(game));

            game.Send("click 552 716");                // no card: the node's carrot toggles
            Assert.Contains("1:Move+carrot", State(game));
            ClickCard(game, "Шаг").Send("key Escape");       // Escape drops the card, not opening settings
            Assert.Equal("-1", Fact(game, "card"));
            Assert.Equal("False", Fact(game, "settings"));
            game.Send("key Tab");
            Assert.Equal("False", Fact(game, "network"));
            Assert.Null(game.Find("СБОРКА"));
            game.Send("key Tab").Click("II");
            Assert.Equal("1", Fact(game, "preset"));
            Assert.Contains("СБОРКА II", game.Find("СБОРКА").Text);
        }

        [Fact]
        public void FuelEmergencyEndsTheJourney()
        {
            using var game = Roguelike();
            game.Click("СВИСТОК").Click("ОТПРАВИТЬ ПОЕЗД").Send("wait 600");
            Assert.NotNull(game.Find("НЕ ХВАТАЕТ ТОПЛИВА"));
            game.Click("ЗАВЕРШИТЬ ПУТЬ").Send("wait 900");
            Assert.NotNull(game.Find("КОНЕЦ ПУТЕШЕСТВИЯ"));
            game.Click("В ГЛАВНОЕ МЕНЮ").Send("wait 3");
            Assert.Equal("MainMenu", Fact(game, "phase"));
        }

        [Fact]
        public void RoguelikeAutosaveContinuesAfterRestart()
        {
            string home;
            using (var game = Roguelike())
            {
                home = game.Home;
                game.Send("key Space").Send("wait 700");   // over 10 s of configuring
                game.Send("click 552 716");               // a carrot on the first node
                game.Send("wait 700").Send("quit").End();
                Assert.Equal(0, game.ExitCode);
            }
            using (var again = new Start(home))
            {
                again.Send("wait 3").Click("ПРОДОЛЖИТЬ МАРШРУТ").Send("wait 5");
                string state = State(again);
                Assert.Contains("phase=Stop mode=Roguelike stop=0", state);
                Assert.Contains("1:Move+carrot", state);
            }
            using var unsaved = Roguelike(null, "--jam-no-save");
            unsaved.Send("key Space").Send("wait 700").Send("quit").End();
            Assert.False(File.Exists(Path.Combine(unsaved.Home, ".config", "EmberRail", "PlayerPrefs.json")));
        }

        [Fact]
        public void SettingsAreKeptAndQuit()
        {
            string home;
            using (var game = new Start())
            {
                home = game.Home;
                game.Send("wait 3").Click("НАСТРОЙКИ");
                game.Click("ВЫКЛЮЧЕНО").Click("ВЫКЛЮЧЕН");
                game.Send("click 800 201").Send("click 980 253").Send("click 890 305").Send("drag 800 357 990 357");
                var screen = game.Screen().Select(i => i.Text).ToList();
                Assert.Equal(new[] { "5%", "95%", "50%", "100%" }, screen.Where(t => t.EndsWith("%")));
                Assert.Contains("ВКЛЮЧЁН", screen);
                game.Click("ГОТОВО");
                Assert.Equal("False", Fact(game, "settings"));
                game.Click("СЛУЧАЙНЫЙ МАРШРУТ").Send("wait 300").Click("МЕНЮ").Click("В ГЛАВНОЕ МЕНЮ").Send("wait 3");
                Assert.Equal("MainMenu", Fact(game, "phase"));
                game.Send("quit").End();
            }
            using var again = new Start(home);
            again.Send("wait 3").Click("НАСТРОЙКИ");
            var kept = again.Screen().Select(i => i.Text).ToList();
            Assert.Equal(new[] { "5%", "95%", "50%", "100%" }, kept.Where(t => t.EndsWith("%")));
            Assert.Contains("ВКЛЮЧЕНО", kept);
            Assert.Contains("ВКЛЮЧЁН", kept);
            again.Click("ВЫХОД ИЗ ИГРЫ").End(60);
            Assert.Equal(0, again.ExitCode);
        }
        [Fact]
        public void ModulesInstallRemoveAndReplace()
        {
            using var game = SteerToWood(Roguelike());
            WaitFor(game, () => Modules(game).Count >= 2, 60);
            game.Send("key Space");
            string Title(Start.Item card) => game.Screen().First(i => i.X == card.X && i.Y > card.Y && i.Y < 640).Text;
            string first = Title(Modules(game)[0]), second = Title(Modules(game)[1]);
            Start Pick(int index) => game.Send($"click {Modules(game)[index].CenterX:0} {Modules(game)[index].CenterY + 20:0}");
            Pick(0).Send("click 84 859");                          // the card, then the first module slot
            string installed = Fact(game, "robots");
            Assert.Matches("^Worker#0\\[\\w+\\]$", installed);
            Assert.Equal(new[] { second }, Modules(game).Select(Title));
            game.Send("click 84 859 1");                           // a right click takes it off
            Assert.Equal("Worker#0[]", Fact(game, "robots"));
            Assert.Equal(2, Modules(game).Count);
            Pick(Modules(game).FindIndex(m => Title(m) == first)).Send("click 84 859");
            Assert.Equal(installed, Fact(game, "robots"));
            Pick(0).Send("click 84 859");                          // the other card replaces it
            Assert.NotEqual(installed, Fact(game, "robots"));
            Assert.Equal(new[] { first }, Modules(game).Select(Title));
        }

        [Fact]
        public void DepartureAndPassengerWorkshop()
        {
            using var game = SteerToWood(Roguelike());
            WaitFor(game, () => Fuel(game) >= 14, 120);
            game.Click("СВИСТОК");
            Assert.NotNull(game.Find("ВОЗВРАЩАЕТСЯ"));
            game.Click("ОТПРАВИТЬ ПОЕЗД");
            WaitFor(game, () => Fact(game, "phase") == "Preparation", 60, 30);
            float fuel = Fuel(game);
            game.Click("ДЕЙСТВИЯ ВАГОНА");
            Assert.Equal("True", Fact(game, "workshop"));
            game.Click("РАЗОБРАТЬ").Click("РАЗОБРАТЬ АВТОМАТОНА");  // salvage keeps the action
            Assert.Equal("", Fact(game, "robots"));
            Assert.Equal(fuel + 4, Fuel(game));
            game.Click("СОЗДАТЬ").Click("Работяга").Click("СОЗДАТЬ АВТОМАТОНА");
            Assert.Equal("Worker#1[]", Fact(game, "robots"));
            Assert.Equal(fuel - 4, Fuel(game));
            Assert.Equal("1", Fact(game, "actions"));
            game.Click("ПОЧИНИТЬ");                                  // the one action is spent
            Assert.False(game.Find("ПОЧИНИТЬ ·").Enabled);
            game.Click("‹ ДЕЙСТВИЯ").Click("РАСШИРИТЬ ПЕЧЬ");
            Assert.False(game.Find("РАСШИРИТЬ ·").Enabled);
            game.Click("ЗАКРЫТЬ");
            Assert.Equal("False", Fact(game, "workshop"));
            game.Click("ПРОДОЛЖИТЬ ПУТЬ");
            WaitFor(game, () => State(game).Contains("phase=Stop mode=Roguelike stop=1"), 60, 30);
        }

        [Fact]
        public void BurningTheRobotPaysTheFareAndTheKitReplacesIt()
        {
            using var game = SteerToWood(Roguelike());
            WaitFor(game, () => Fuel(game) >= 6, 60);                 // short of the fare of 10 by less than a burn's 4
            game.Click("ОТПРАВИТЬ ПОЕЗД");
            WaitFor(game, () => Fact(game, "phase") != "Stop" && Fact(game, "phase") != "Departure", 60, 30);
            Assert.Equal("FuelEmergency", Fact(game, "phase"));
            game.Click("СЖЕЧЬ");
            WaitFor(game, () => Fact(game, "phase") == "Preparation", 60, 30);
            Assert.Equal("", Fact(game, "robots"));
            game.Click("АВАРИЙНЫЙ КОМПЛЕКТ");
            Assert.Equal("Worker#1[]", Fact(game, "robots"));
            Assert.Equal("True", Fact(game, "kit"));
            Assert.Null(game.Find("АВАРИЙНЫЙ КОМПЛЕКТ"));              // once a run
        }
        /// <summary>Runs the game until the screen reads this text, then clicks the points given.</summary>
        static Start Until(Start game, string text, params string[] clicks)
        {
            WaitFor(game, () => game.Find(text) != null, 30, 200);
            foreach (string point in clicks) game.Send("click " + point);
            return game.Send("wait 2");
        }

        /// <summary>Plays the tutorial's first three stops as its guide asks (the moves of the tutorial
        /// check's bot), up to the passenger wagon event on the leg after stop index 2, and quits there.</summary>
        static string TutorialToTheWagonEvent()
        {
            using var game = new Start();
            game.Send("wait 3").Click("ОБУЧЕНИЕ");
            Until(game, "Сначала возьми карту морковки", "552 716", "980 714");    // wood: carrots on nodes 1 and 5
            Fast(game);
            Until(game, "ДАЛЬШЕ").Click("ДАЛЬШЕ");
            Until(game, "на сборку II", "1352 763", "544 838", "989 836");          // combat: preset II, nodes 3 and 9
            Until(game, "Верни сборку I", "1352 711");
            Until(game, "Жми свисток").Click("СВИСТОК");
            Until(game, "Отправляй поезд").Click("ОТПРАВИТЬ ПОЕЗД");
            Until(game, "Открой действия").Click("ДЕЙСТВИЯ ВАГОНА");
            Until(game, "Собери Шахтёра").Click("СОБРАТЬ ИЗ КОМПЛЕКТА");
            ClickCard(Until(game, "Возьми рюкзак"), "Рюкзак +1").Send("click 84 859");
            ClickCard(game, "Острый топор").Send("click 200 859");
            game.Click("ШАХТЁР");
            ClickCard(game, "Рюкзак +1").Send("click 84 859").Click("ПРОДОЛЖИТЬ ПУТЬ");
            Until(game, "Уголь даёт три жара").Click("ДАЛЬШЕ");
            Until(game, "Видишь грядки").Click("ДАЛЬШЕ");
            // The Miner: carrots on nodes 1, 3 and coal (5) in preset I, 1, 3 and the nest (6) in preset II.
            game.Send("click 634 714").Send("click 928 714").Send("click 1221 711");
            game.Send("click 1352 763").Send("click 634 714").Send("click 928 714").Send("click 1221 773").Send("click 1352 711");
            void Board()
            {
                WaitFor(game, () => Fuel(game) >= 20, 120);
                game.Click("СВИСТОК").Send("click 140 177");                          // the Miner, then the Worker's В ПОЕЗД
                WaitFor(game, () => game.Screen().Count(i => i.Text == "На борту") == 2, 120);
                game.Click("ОТПРАВИТЬ ПОЕЗД");
            }
            Board();
            Until(game, "На перегоне у вагона").Click("ДАЛЬШЕ").Click("ПРОДОЛЖИТЬ ПУТЬ");
            Until(game, "Пусти Шахтёра").Click("ДАЛЬШЕ").Send("click 1221 711").Send("click 1221 834");  // the Miner breaks the rocks
            Board();
            Until(game, "ЕЩЁ ОДИН ВАГОН");
            Assert.Contains("phase=JourneyEvent mode=Tutorial stop=2", State(game));
            game.Send("quit").End();
            return game.Home;
        }

        [Fact]
        public void JourneyEventAttachesOrPassesTheWagon()
        {
            string home = TutorialToTheWagonEvent(), copy = CopyOf(home, "-pass");
            foreach (var (start, choice, cars) in new[] { (home, "ПРИЦЕПИТЬ ВАГОН", "2"), (copy, "ПРОЕХАТЬ МИМО", "1") })
            {
                using var game = new Start(start);
                game.Send("wait 3").Click("ПРОДОЛЖИТЬ ОБУЧЕНИЕ").Send("wait 5");
                Assert.Equal("JourneyEvent", Fact(game, "phase"));
                game.Click(choice).Send("wait 5");
                Assert.Equal("Preparation", Fact(game, "phase"));
                Assert.Equal(cars, Fact(game, "cars"));
            }
        }

        [Fact]
        public void TutorialResultRetriesTheStopOrGoesToTheMenu()
        {
            using var game = new Start();
            game.Send("wait 3").Click("ОБУЧЕНИЕ");
            Until(game, "Сначала возьми карту морковки");
            string arrival = State(game);
            foreach (string choice in new[] { "ПОВТОРИТЬ СТОЯНКУ", "В ГЛАВНОЕ МЕНЮ" })
            {
                game.Send("click 552 716").Click("ОТПРАВИТЬ ПОЕЗД");      // a carrot, then a departure short of the fare
                Until(game, "НЕ ХВАТАЕТ ТОПЛИВА").Click("ЗАВЕРШИТЬ ПУТЬ");
                WaitFor(game, () => game.Find(choice)?.Enabled == true, 30, 60);
                Assert.Contains("status=Lost", State(game));
                game.Click(choice);
                if (choice == "В ГЛАВНОЕ МЕНЮ") break;
                WaitFor(game, () => Fact(game, "phase") == "Stop", 30, 30);
                Assert.Equal(arrival, State(game));                       // the arrival's stop, fuel, hull and network
            }
            game.Send("wait 3");
            Assert.Equal("MainMenu", Fact(game, "phase"));
        }

        [Fact]
        public void WorkshopRepairsTheWagonOrExpandsTheStore()
        {
            string home, copy;
            using (var game = SteerToWood(Roguelike()))
            {
                WaitFor(game, () => Fuel(game) >= 14, 120);               // the enemies wear the hull meanwhile
                game.Click("ОТПРАВИТЬ ПОЕЗД");
                WaitFor(game, () => Fact(game, "phase") == "Preparation", 60, 30);
                game.Send("quit").End();
                home = game.Home; copy = CopyOf(home, "-expand");
            }
            using (var game = new Start(home))
            {
                game.Send("wait 3").Click("ПРОДОЛЖИТЬ МАРШРУТ").Send("wait 5");
                int hull = int.Parse(Fact(game, "hull"));
                float fuel = Fuel(game);
                Assert.True(hull < 100 && fuel >= 4, State(game));
                game.Click("ДЕЙСТВИЯ ВАГОНА").Click("ПОЧИНИТЬ").Click("ПОЧИНИТЬ ·");
                Assert.Equal(System.Math.Min(100, hull + 50).ToString(), Fact(game, "hull"));
                Assert.Equal(fuel - 4, Fuel(game));
                Assert.Equal("1", Fact(game, "actions"));          // the one wagon action is spent
            }
            using var other = new Start(copy);
            other.Send("wait 3").Click("ПРОДОЛЖИТЬ МАРШРУТ").Send("wait 5");
            Assert.EndsWith("/ 20", other.Find("ЖАР ").Text);
            other.Click("ДЕЙСТВИЯ ВАГОНА").Click("РАСШИРИТЬ ПЕЧЬ").Click("РАСШИРИТЬ ·").Click("ЗАКРЫТЬ");
            Assert.EndsWith("/ 25", other.Find("ЖАР ").Text);
            Assert.Equal("1", Fact(other, "actions"));
        }
    }
}
