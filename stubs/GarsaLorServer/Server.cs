// Stand-in for the streamer's GarsaLor web server (garsalor.example cannot be reached from here):
//   mono GarsaLorServer.exe PORT     (run from this folder, which holds gta_version.txt)
// Per token it keeps the wins, the objective (maxwin) and the bonus level, and prints one line a request.
// getlicence.php never grants the paid licence: it answers "0" (free) to every token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace GarsaLorServer
{
    public class Counters
    {
        public int Wins;
        public int MaxWin;
        public int Bonus = 1;
    }

    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public Dictionary<string, Counters> Tokens { get; } = new Dictionary<string, Counters>();

        public Server(int port, string folder)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.folder = folder;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.WriteLine("Usage : mono GarsaLorServer.exe PORT");
                return;
            }
            new Server(port, Directory.GetCurrentDirectory()).Start();
            Console.WriteLine($"Serveur GarsaLor de remplacement sur http://127.0.0.1:{port}/ (Entrée pour arrêter)");
            Console.ReadLine();
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string answer;
                try
                {
                    answer = Answer(context.Request.Url);
                    if (answer == null) context.Response.StatusCode = 404;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{context.Request.Url.PathAndQuery} -> erreur : {ex.Message}");
                    answer = null;
                    context.Response.StatusCode = 500;
                }
                byte[] buffer = Encoding.UTF8.GetBytes(answer ?? "");
                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.Close();
            }
        }

        private string Answer(Uri url)
        {
            if (url.AbsolutePath == "/update/gta_version.txt")
            {
                string version = File.ReadAllText(Path.Combine(folder, "gta_version.txt"));
                Console.WriteLine($"{url.PathAndQuery} -> version {version.Trim()}");
                return version;
            }

            var query = HttpUtility.ParseQueryString(url.Query);
            string token = query["token"] ?? "";
            if (!Tokens.TryGetValue(token, out Counters counters))
            {
                Tokens[token] = counters = new Counters();
            }

            string answer = "OK";
            switch (url.AbsolutePath)
            {
                case "/gestion/getlicence.php":
                    answer = "0";
                    break;
                case "/addwinv2.php":
                    counters.Wins += int.Parse(query["win"]);
                    break;
                case "/removewin.php":
                    counters.Wins--;
                    break;
                case "/gestion/zerowin.php":
                    counters.Wins = 0;
                    break;
                case "/setmaxwin.php":
                    counters.MaxWin = int.Parse(query["maxwin"]);
                    break;
                case "/incrementbonus_gta_test.php":
                    counters.Bonus = int.Parse(query["bonus"]);
                    break;
                case "/bonus.php":
                case "/controller/Jeux/GTA/resetbonus.php":
                    counters.Bonus = 1;
                    break;
                default:
                    answer = null;
                    break;
            }
            Console.WriteLine($"{url.PathAndQuery} -> jeton {token} : victoires {counters.Wins}, objectif {counters.MaxWin}, bonus {counters.Bonus}");
            return answer;
        }
    }
}
