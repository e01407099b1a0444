// Stand-in for the script hook's Script, Game and GTA.UI.Notification, and the host side that the
// script hook itself plays in the game: the host program and the tests drive the world through Host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public abstract class Script
    {
        // A script registers itself, so the host can raise its events.
        protected Script() { Host.Scripts.Add(this); }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
    }

    public sealed class Player
    {
        public int Handle => 0;
        public Ped Character { get; internal set; }
        public int WantedLevel { get; set; }
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();

        // Milliseconds; each frame adds 16.
        public static int GameTime { get; internal set; }

        // True for the keys pressed since the frame before this one.
        public static bool IsKeyPressed(Keys key) => Host.FrameKeys.Contains(key);
    }

    public static class Host
    {
        internal static readonly List<Script> Scripts = new List<Script>();
        internal static readonly List<Keys> FrameKeys = new List<Keys>();
        private static readonly List<Keys> PressedKeys = new List<Keys>();
        internal static readonly HashSet<string> RequestedAnimSets = new HashSet<string>();
        internal static readonly HashSet<string> LoadedAnimSets = new HashSet<string>();

        static Host() { Reset(); }

        public static IEnumerable<Ped> Peds => World.All.OfType<Ped>().ToList();

        public static Ped Find(int handle) => World.Find(handle) as Ped;

        // An empty world with the player on foot at the origin, in its own relationship group.
        public static void Reset()
        {
            World.Clear();
            Scripts.Clear();
            FrameKeys.Clear();
            PressedKeys.Clear();
            RequestedAnimSets.Clear();
            LoadedAnimSets.Clear();
            GTA.UI.Notification.Posted.Clear();
            Game.GameTime = 0;
            Game.Player.WantedLevel = 0;
            Game.Player.Character = new Ped(new Model("player_zero"), Vector3.Zero, (PedType)0)
            {
                RelationshipGroup = World.AddRelationshipGroup("PLAYER")
            };
        }

        // Creates every Script class of the assembly, as the script hook does with a scripts assembly.
        public static int Start(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract).ToList();
            foreach (Type type in types) Activator.CreateInstance(type);
            return types.Count;
        }

        public static Ped AddPed(string model, Vector3 position, int pedType) =>
            new Ped(new Model(model), position, (PedType)pedType);

        public static Vehicle AddVehicle(string model, Vector3 position, int passengerSeats) =>
            new Vehicle(new Model(model), position, passengerSeats);

        public static bool Seat(Ped ped, Vehicle vehicle, int seat) => vehicle.Seat(ped, seat);

        public static void Unseat(Ped ped) => Vehicle.Unseat(ped);

        // The ped fights the player and shoots.
        public static void Attack(Ped ped)
        {
            Function.Call(Hash.TASK_COMBAT_PED, ped.Handle, Game.Player.Character.Handle, 0, 16);
            ped.IsShooting = true;
        }

        public static void Frame()
        {
            Game.GameTime += 16;
            FrameKeys.Clear();
            FrameKeys.AddRange(PressedKeys);
            PressedKeys.Clear();
            LoadedAnimSets.UnionWith(RequestedAnimSets);
            foreach (Script script in Scripts.ToList()) script.RaiseTick();
        }

        // KeyDown reaches every script now; Game.IsKeyPressed sees the key in the next frame.
        public static void PressKey(Keys key)
        {
            PressedKeys.Add(key);
            foreach (Script script in Scripts.ToList()) script.RaiseKeyDown(key);
        }
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        public static readonly List<string> Posted = new List<string>();

        public static void PostTicker(string message, bool isImportant, bool cacheMessage = true)
        {
            Posted.Add(message);
            Console.WriteLine("ticker: " + message);
        }
    }
}
