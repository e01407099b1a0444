// Stands in for the script hook's loader: creates every Script class of PedSelector.dll, then runs
// frames and key presses on the stand-in world from typed lines, one command a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace ScriptHost
{
    public static class Program
    {
        private const string Usage = "commands: tick [N] | key NAME | player X Y Z | car | walk | ped MODEL X Y Z [TYPE] | attack H | hit H N | wanted N | status";

        public static void Main()
        {
            // Loads only PedSelector.dll from this program's own folder, whereas the script hook's
            // loader picks up script assemblies from its scripts folder.
            Host.Start(Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PedSelector.dll")));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try { Run(words); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
        }

        private static void Run(string[] w)
        {
            Ped player = Game.Player.Character;
            switch (w[0] + "/" + w.Length)
            {
                case "tick/1": Host.Frame(); break;
                case "tick/2": for (int i = int.Parse(w[1]); i > 0; i--) Host.Frame(); break;
                case "key/2": Host.PressKey((Keys)Enum.Parse(typeof(Keys), w[1], true)); Host.Frame(); break;
                case "player/4": Host.Unseat(player); player.Position = Position(w, 1); break;
                case "car/1": Host.Seat(player, Host.AddVehicle("car", player.Position, 3), -1); break;
                case "walk/1": Host.Unseat(player); break;
                case "ped/5":
                case "ped/6":
                    Console.WriteLine("ped " + Host.AddPed(w[1], Position(w, 2), w.Length == 6 ? int.Parse(w[5]) : 4).Handle);
                    break;
                case "attack/2": Host.Attack(PedOf(w[1])); break;
                case "hit/3": PedOf(w[1]).Health -= int.Parse(w[2]); break;
                case "wanted/2": Game.Player.WantedLevel = int.Parse(w[1]); break;
                case "status/1":
                    foreach (Ped ped in Host.Peds) Console.WriteLine(Status(ped));
                    break;
                default: Console.WriteLine(Usage); break;
            }
        }

        private static Ped PedOf(string word) => Host.Find(int.Parse(word)) ?? throw new ArgumentException("no ped " + word);

        private static Vector3 Position(string[] w, int at) =>
            new Vector3(Number(w[at]), Number(w[at + 1]), Number(w[at + 2]));

        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        private static string Status(Ped ped) => string.Format(CultureInfo.InvariantCulture,
            "{0} {1} at {2} health {3}/{4} armor {5} weapon {6} accuracy {7} seat {8} task {9}({10}) clipset {11}",
            ped.Handle, ped.Model, ped.Position, ped.Health, ped.MaxHealth, ped.Armor, ped.Weapons.Current.Hash,
            ped.Accuracy, ped.IsInVehicle() ? ped.SeatIndex.ToString() : "-", ped.LastTask ?? "-",
            string.Join(", ", ped.LastTaskArguments.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))),
            ped.MovementClipset ?? "-");
    }
}
