using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using ScriptHookVDotNet3;
using Xunit;

namespace ChiliadTimerScript.Tests
{
    public class ScriptTests : GameTest
    {
        [Fact]
        public void StartUpReadsTheConfigAndAnnouncesTheMenuKey()
        {
            Start("jeton");

            // The expected path is the config file inside this test's own game folder.
            Assert.Contains($"Configuration chargée depuis : {Path.Combine(gameFolder, "Scripts", "WinStreamConfig.txt")}", Host.Notifications);
            // Last() requires the menu-key announcement to come after every other startup
            // notification.
            Assert.Equal("Chiliad Timer prêt. Menu : F10", Host.Notifications.Last());
        }

        [Fact]
        public void TeleportKeysMoveThePlayer()
        {
            Start("jeton");
            // The start distance is the baseline: F2 is expected to bring the player 100 m closer
            // and F3 to move them back. Precision 1 compares both values rounded to one decimal.
            float start = Player.Position.DistanceTo(Chiliad);

            Type("F2");
            Assert.Equal(start - 100f, Player.Position.DistanceTo(Chiliad), 1);
            Type("F3");
            Assert.Equal(start, Player.Position.DistanceTo(Chiliad), 1);
            Type("F9");
            Assert.Equal(0f, Player.Position.DistanceTo(Chiliad), 2);
            Assert.Contains("Téléporté au Mont Chiliad.", Host.Notifications);
        }

        [Fact]
        public void MenuReopensAfterEscapeAndTeleportsToTheAirport()
        {
            Start("jeton");

            // F10 then Escape opens and closes the menu, so the next F10 checks that it opens
            // again.
            Type("F10", "Escape");
            Assert.DoesNotContain("Menu GarsaLor", Texts);
            Type("F10");
            Assert.Contains("Menu GarsaLor", Texts);
            Type("Down");
            // Down moves the "> " marker to the airport entry, and Enter applies it.
            Assert.Contains("> TP Aéroport", Texts);
            Type("Enter");
            Assert.Equal(0f, Player.Position.DistanceTo(Airport), 2);
        }

        [Fact]
        public void DancesQueueKeepPlayingAndStopOnTheStopKey()
        {
            Start("jeton");

            // Two F3 presses are expected to leave one dance in the queue. The 3.5 real seconds
            // that follow check that it keeps playing without the early-end notice.
            Type("F3", "F3");
            Assert.Contains("En train de danser... (File: 1)", Texts);
            TickFor(3.5);
            Assert.Contains("En train de danser... (File: 1)", Texts);
            Assert.DoesNotContain("Danse terminée prématurément - Chaînage à la suivante", Host.Notifications);

            Type("Delete");
            Assert.Contains("Toutes les danses arrêtées !", Host.Notifications);
            Assert.DoesNotContain(Texts, t => t.StartsWith("En train de danser"));
        }

        [Fact]
        public void WebhookShowsCommentsAndRunsActions()
        {
            // This is a second free port for the script's own webhook listener, separate from
            // serverPort.
            int port = FreePort();
            Start("jeton", "WEBHOOK_ENABLED=TRUE", $"WEBHOOK_PORT={port}", "COMMENT_POSITION_Y=0.5");
            float start = Player.Position.DistanceTo(Chiliad);

            using (var client = new WebClient())
            {
                // The body is form-encoded, so "+" decodes to a space, giving "bob: Salut le
                // live".
                client.UploadString($"http://localhost:{port}/webhook/", "username=bob&content=Salut+le+live");
                client.DownloadString($"http://localhost:{port}/action/?action=tpfarther&param=50");
            }
            // Host.Type ignores an empty line, so this only runs one Tick, in which the webhook
            // message and the action are expected to show.
            Type("");

            Assert.Contains(Host.Frame, t => t.Text == "bob: Salut le live" && t.X == 0.5f && t.Y == 0.5f);
            Assert.Equal(start + 50f, Player.Position.DistanceTo(Chiliad), 1);
        }

        [Fact]
        public void KeyBindingsReadTheConfigAndKeepDefaultsForBadValues()
        {
            // No Start has run, so the fresh Scripts folder has no config file yet.
            var bindings = new KeyBindings();
            bindings.Load();
            Assert.Contains("Fichier de configuration manquant", Host.Notifications.Last());

            File.WriteAllLines("Scripts/WinStreamConfig.txt", new[] { "TP_KEY=f7", "STOP_DANCE_KEY=End", "TP_DISTANCE_METERS=50.5", "NB_POLICIERS=beaucoup", "BONUS_VALEUR=0", "COMMENT_POSITION_Y=0.5" });
            CultureInfo culture = CultureInfo.CurrentCulture;
            // fr-FR uses a comma as the decimal separator, so reading "50.5" as 50.5 shows that
            // parsing does not follow the current culture. The finally block restores the culture
            // for later tests.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try { bindings.Load(); }
            finally { CultureInfo.CurrentCulture = culture; }

            Assert.Equal(Keys.F7, bindings.TpKey);
            Assert.Equal(Keys.End, bindings.StopDanceKey);
            Assert.Equal(50.5f, bindings.TpDistanceMeters);
            // "beaucoup" is not a number and a bonus value of 0 is rejected, so both are expected
            // to keep their defaults, 3 and 2.
            Assert.Equal(3, bindings.NbPoliciers);
            Assert.Equal(2, bindings.BonusValeur);
            Assert.Equal(0.5f, bindings.CommentPositionY);
        }

        [Fact]
        public void BonusHudCountsTheMinutesPastAnHour()
        {
            // Two F11 presses with a 3600 s duration come to about 7200 s. The expected "119:59"
            // shows minutes counting past 60 instead of rolling into hours.
            Start("jeton", "BONUS_DURATION=3600");

            Type("F11", "F11");
            Assert.Contains("x4  119:59", Texts);
        }

        [Fact]
        public void EachDeathIsCountedOnceOnTheHud()
        {
            Start("jeton");

            // Each "die" is followed by a second Tick while still dead. A count that grew on every
            // tick would show more than 2.
            Type("die", "", "revive", "die", "");

            string[] texts = Texts;
            // The count is the text drawn just after the "MORTS:" label.
            Assert.Equal("2", texts[Array.IndexOf(texts, "MORTS:") + 1]);
        }
    }
}
