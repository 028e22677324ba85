using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ChiliadTimerScript;
using GTA;
using GTA.Math;
using ScriptHookVDotNet3;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChiliadTimerScript.Tests
{
    // Un dossier de jeu neuf (Scripts/) par test, où l'hôte de remplacement charge Main comme en jeu.
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// Tests measure teleports as the player's distance to this point and to Airport below.
        /// </summary>
        protected static readonly Vector3 Chiliad = new Vector3(501.77f, 5602.96f, 798.92f);
        protected static readonly Vector3 Airport = new Vector3(-1388.6f, -3111.61f, 13.94f);
        /// <summary>
        /// The "N" format gives a Guid without hyphens, so every test instance gets its own folder.
        /// </summary>
        protected readonly string gameFolder = Path.Combine(Path.GetTempPath(), "chiliad-" + Guid.NewGuid().ToString("N"));
        // Le serveur GarsaLor est attendu sur ce port de la machine (rien n'y écoute sans ServerTests).
        protected readonly int serverPort = FreePort();

        protected GameTest()
        {
            Directory.CreateDirectory(Path.Combine(gameFolder, "Scripts"));
            // Relative paths resolve against this folder, such as "Scripts/..." in Start and
            // "gta_version.txt" in ServerTests.
            Directory.SetCurrentDirectory(gameFolder);
        }

        protected static Ped Player => Game.Player.Character;
        protected static string[] Texts => Host.Frame.Select(t => t.Text).ToArray();

        /// <summary>
        /// A null token writes no token file, which is how the missing-token case is tested. Extra
        /// config lines are appended after the two default lines.
        /// </summary>
        protected void Start(string token, params string[] config)
        {
            File.WriteAllLines("Scripts/WinStreamConfig.txt", new[] { "WEBHOOK_ENABLED=FALSE", $"SERVER_URL=http://127.0.0.1:{serverPort}" }.Concat(config));
            if (token != null) File.WriteAllText("Scripts/GarsaLorToken.txt", token);
            // Host.Load clears the notifications and the frame, creates a new Player, and
            // instantiates each non-abstract Script subclass found in the assembly.
            Host.Load(typeof(Main).Assembly.Location);
        }

        // Chaque ligne tapée est suivie d'une image du jeu.
        protected static void Type(params string[] lines)
        {
            // Each line gets one Tick, so Host.Frame shows what the scripts drew after that key.
            foreach (string line in lines)
            {
                Host.Type(line);
                Host.Tick();
            }
        }

        /// <summary>
        /// The loop uses real time with a Tick about every 50 ms, and Game.GameTime follows a
        /// Stopwatch. Script timers therefore advance by wall-clock time, so TickFor(23) takes
        /// about 23 seconds.
        /// </summary>
        protected static void TickFor(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                Host.Tick();
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port. The listener is stopped before
        /// returning, so the port is only free at that moment.
        /// </summary>
        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The current directory is moved out first so the folder being deleted is no longer the
        /// process's working directory.
        /// </summary>
        public virtual void Dispose()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(gameFolder, true);
        }
    }
}
