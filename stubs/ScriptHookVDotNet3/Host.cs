// Stand-in for the host part of ScriptHookVDotNet v3 (GTA V cannot run here):
//   mono ScriptHookVDotNet3.exe chemin/vers/Script.dll
// run from the game folder (which holds Scripts/), loads the script assembly, creates each Script in it,
// then about every 50 ms raises KeyDown for each line typed on standard input (a Keys name) and Tick.
// A few words stand for what happens in the game: die, revive, car, exit, pos; quit ends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace ScriptHookVDotNet3
{
    public class DrawnText
    {
        public string Text;
        public float X;
        public float Y;
    }

    public static class Host
    {
        private static readonly List<Script> scripts = new List<Script>();
        private static List<DrawnText> drawing = new List<DrawnText>();
        private static string lastPrintedFrame = "";

        public static List<string> Notifications { get; } = new List<string>();
        public static List<DrawnText> Frame { get; private set; } = new List<DrawnText>();

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage : mono ScriptHookVDotNet3.exe chemin/vers/ChiliadTimerScript.dll");
                return;
            }
            Load(args[0]);

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.Add("quit");
            }) { IsBackground = true }.Start();

            while (true)
            {
                while (lines.TryTake(out string line))
                {
                    if (line.Trim().ToLower() == "quit") Environment.Exit(0);
                    Type(line);
                }
                Tick();
                Thread.Sleep(50);
            }
        }

        // Lance une partie neuve et y charge les scripts de l'assemblage.
        public static void Load(string assemblyPath)
        {
            scripts.Clear();
            Notifications.Clear();
            Frame = new List<DrawnText>();
            lastPrintedFrame = "";
            Function.Reset();
            Game.Player = new Player();

            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            foreach (System.Type type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
            {
                scripts.Add((Script)Activator.CreateInstance(type));
            }
        }

        // Une ligne tapée : un nom de touche, ou un mot qui tient lieu de ce qui arrive dans le jeu.
        public static void Type(string line)
        {
            Ped player = Game.Player.Character;
            switch (line.Trim().ToLower())
            {
                case "":
                    break;
                case "die":
                    player.IsDead = true;
                    break;
                case "revive":
                    player.IsDead = false;
                    break;
                case "car":
                    player.CurrentVehicle = new Vehicle { Position = player.Position, Model = new Model("blista") };
                    break;
                case "exit":
                    player.CurrentVehicle = null;
                    break;
                case "pos":
                    Console.WriteLine("Position : " + player.Position);
                    break;
                default:
                    if (Enum.TryParse(line.Trim(), true, out Keys key))
                    {
                        foreach (Script script in scripts.ToArray()) script.RaiseKeyDown(key);
                    }
                    else
                    {
                        Console.WriteLine("Touche inconnue : " + line.Trim());
                    }
                    break;
            }
        }

        public static void Tick()
        {
            drawing = new List<DrawnText>();
            foreach (Script script in scripts.ToArray()) script.RaiseTick();
            Frame = drawing;

            string frameText = string.Join(" | ", Frame.Select(t => t.Text));
            if (frameText != lastPrintedFrame)
            {
                Console.WriteLine("[écran] " + frameText);
                lastPrintedFrame = frameText;
            }
        }

        internal static void Notify(string message)
        {
            Notifications.Add(message);
            Console.WriteLine(message);
        }

        internal static void Draw(string text, float x, float y)
        {
            drawing.Add(new DrawnText { Text = text, X = x, Y = y });
        }
    }
}
