// Stand-in for the GTA V world as ScriptHookVDotNet v3 shows it (GTA V cannot run here):
// a player, peds and vehicles that hold their state, with no physics, AI nor rendering.
using System.Diagnostics;
using GTA.Math;

namespace GTA
{
    public static class Game
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static Player Player { get; internal set; } = new Player();
        public static int GameTime => (int)clock.ElapsedMilliseconds;
        public static float TimeScale { get; set; } = 1.0f;
    }

    public class Player
    {
        // Le joueur apparaît au centre de Los Santos.
        public Ped Character { get; } = new Ped { Model = new Model("player_zero"), Position = new Vector3(0f, 0f, 71f) };
        public bool IsAlive => Character.IsAlive;
    }

    public class Entity
    {
        private bool deleted;

        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public bool IsDead { get; internal set; }
        public bool IsAlive => !IsDead;
        public bool IsInvincible { get; set; }
        public Model Model { get; internal set; }

        public bool Exists()
        {
            return !deleted;
        }

        public void Delete()
        {
            deleted = true;
        }
    }

    public class Ped : Entity
    {
        internal string Animation;

        public bool IsEnemy { get; set; }
        public Vehicle CurrentVehicle { get; internal set; }
        public TaskInvoker Task => new TaskInvoker();

        public bool IsInVehicle()
        {
            return CurrentVehicle != null;
        }
    }

    public class TaskInvoker
    {
        // Pas d'IA dans le monde de remplacement : l'ordre est accepté sans effet.
        public void FightAgainst(Ped target)
        {
        }
    }

    public enum VehicleClass
    {
        Compacts,
        Cycles
    }

    public class Vehicle : Entity
    {
        public VehicleClass ClassType { get; internal set; }
        public float Speed => Velocity.Length();
    }

    public class Model
    {
        private readonly string name;

        public Model(int hash)
        {
            Hash = hash;
        }

        public Model(string name)
        {
            this.name = name;
            Hash = Native.Function.Call<int>(Native.Hash.GET_HASH_KEY, name);
        }

        public int Hash { get; }

        public override string ToString()
        {
            return name ?? Hash.ToString();
        }
    }

    public static class World
    {
        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            return new Ped { Model = model, Position = position };
        }
    }

    // Pas de rendu ici : le message plein écran n'est pas dessiné.
    public class Scaleform
    {
        public Scaleform(string name)
        {
        }

        public void CallFunction(string function, params object[] arguments)
        {
        }

        public void Render2D()
        {
        }
    }
}
