using System.IO;
using GarsaLorServer;
using ScriptHookVDotNet3;
using Xunit;

namespace ChiliadTimerScript.Tests
{
    // Main contre le serveur GarsaLor de remplacement, qui ne donne que la licence gratuite.
    public class ServerTests : GameTest
    {
        private readonly Server server;

        public ServerTests()
        {
            // The base constructor has already made the game folder current, so this is the
            // version file the server reads.
            File.WriteAllText("gta_version.txt", "5.0");
            server = new Server(serverPort, gameFolder);
            server.Start();
        }

        /// <summary>
        /// The Tokens indexer throws if the script never sent a request carrying "jeton".
        /// </summary>
        private Counters Counters => server.Tokens["jeton"];

        public override void Dispose()
        {
            // The listener is closed before the folder it serves is deleted.
            server.Stop();
            base.Dispose();
        }

        [Fact]
        public void ChallengeCountsAWinOnlyAfterTwentySecondsInTheCircle()
        {
            Start("jeton", "TIMER_SECONDS=5");
            Type("F9");
            Assert.Contains("Défi démarré ! Restez 20s dans le cercle.", Host.Notifications);
            TickFor(1.5);

            // 10 m off Chiliad is expected to be outside the circle: the challenge is cancelled
            // and no win reaches the server.
            Player.Position = Chiliad + new GTA.Math.Vector3(10f, 0f, 0f);
            Type("");
            Assert.Contains("Défi annulé. Sorti du cercle.", Host.Notifications);
            Assert.Equal(0, Counters.Wins);

            Type("F9");
            Assert.Contains("Temps restant : 20s", Texts);
            // 23 real seconds covers the 20 s hold with a margin. Wins reaching 1 shows the server
            // received the win.
            TickFor(23);
            Assert.Contains("Défi réussi ! Téléportation...", Host.Notifications);
            Assert.Equal(0f, Player.Position.DistanceTo(Airport), 2);
            Assert.Equal(1, Counters.Wins);
        }

        [Fact]
        public void BonusKeysSetTheLevelOnTheServer()
        {
            Start("jeton");

            // From level 1, two F11 presses are expected to give 4. F6 then gives 2, and
            // OemQuestion resets it to 1.
            Type("F11", "F11");
            Assert.Equal(4, Counters.Bonus);
            Assert.Contains("Bonus incrémenté : x 4, temps ajouté à 5m 00s !", Host.Notifications);
            Type("F6");
            Assert.Equal(2, Counters.Bonus);
            Type("OemQuestion");
            Assert.Equal(1, Counters.Bonus);
            Assert.Contains("~r~Bonus RESET ! Timer annulé.", Host.Notifications);
        }

        [Fact]
        public void MenuStatsSetTheObjectiveAndTheWins()
        {
            Start("jeton");

            // Arrow keys and Enter reach the stats entries, and digit keys D5, D1 and D2 type the
            // numbers 5 and 12.
            Type("F11", "F10", "Right", "Right", "Right", "Right", "Enter", "Down", "Enter", "D5", "Enter");
            Assert.Equal(5, Counters.Wins);
            Type("Up", "D1", "D2", "Enter");
            Assert.Equal(12, Counters.MaxWin);
            Type("F11");
            Assert.Equal(2, Counters.Bonus);
        }

        [Fact]
        public void MissingTokenRefusesTheChallenge()
        {
            Start(null);

            Type("F9");
            Assert.Contains("Token manquant. Impossible de démarrer.", Host.Notifications);
            Assert.DoesNotContain(Texts, t => t.StartsWith("Temps restant"));
        }

        [Fact]
        public void FreeLicenceRefusesPaidFeatures()
        {
            Start("jeton");
            Assert.Contains("Licence gratuite détectée.", Host.Notifications);
            Assert.Contains("Version à jour: 5.0", Host.Notifications);
            var before = Player.Position;

            Type("F12");
            Assert.Contains("Prison disponible uniquement avec licence payante.", Host.Notifications);
            // Vector3 has no Equals override, so the default struct comparison of X, Y and Z shows
            // the player did not move.
            Assert.Equal(before, Player.Position);
        }

        [Fact]
        public void NewerVersionOnTheServerShowsTheUpdateNotice()
        {
            // Answer reads the file on each request, so replacing it before Start makes the server
            // report 5.1.
            File.WriteAllText("gta_version.txt", "5.1");
            Start("jeton");

            Type("");
            Assert.Contains("Mise à jour disponible ! Version actuelle: 5.0, Nouvelle: 5.1", Host.Notifications);
            Assert.Contains("Garsalor.example Mise à jour disponible !", Texts);
        }
    }
}
