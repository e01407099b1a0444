using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PedSelector.Tests
{
    // Drives the script as the host does: an empty stand-in world, PedSelector.ini beside the
    // running assembly, then frames and key presses; what it printed is kept in Output.
    public abstract class HostTest
    {
        protected const int TaskPass = 35;
        protected static readonly string IniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PedSelector", "PedSelector.ini");
        protected readonly StringWriter Output = new StringWriter();

        protected HostTest()
        {
            Console.SetOut(Output);
            Host.Reset();
        }

        protected static Ped Player => Game.Player.Character;

        protected static void WriteIni(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
            File.WriteAllText(IniPath, text);
        }

        protected static void Start(string ini = "")
        {
            WriteIni(ini);
            Host.Start(typeof(Main).Assembly);
        }

        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Host.Frame();
        }

        protected static void Press(params Keys[] keys)
        {
            foreach (Keys key in keys) { Host.PressKey(key); Host.Frame(); }
        }

        // Spawns through the menu, then lets the guard's start-up delay pass.
        protected static Ped SpawnGuard()
        {
            Press(Keys.L, Keys.Return, Keys.L);
            Frames(50);
            return Guards().LastOrDefault();
        }

        protected static Ped[] Guards() => Host.Peds.Where(p => p.Model.ToString() == "s_m_m_highsec_01").ToArray();

        // Opens the first guard's menu, moves down to an item, steps its value to the right and
        // activates it if asked; then goes back up and closes, so the next call starts alike.
        protected static void SetGuardItem(int item, int steps, bool activate = false)
        {
            Press(Keys.L, Keys.Down, Keys.Return);
            for (int i = 0; i < item; i++) Press(Keys.Down);
            for (int i = 0; i < steps; i++) Press(Keys.Right);
            if (activate) Press(Keys.Return);
            for (int i = 0; i < item; i++) Press(Keys.Up);
            Press(Keys.Back, Keys.Up, Keys.L);
        }

        protected static Ped AddPed(string model, float x, float y, int pedType = 4) =>
            Host.AddPed(model, new Vector3(x, y, 0f), pedType);

        protected static bool Ticker(string part) => Notification.Posted.Any(t => t.Contains(part));

        protected static object Arg(Ped ped, int index) => ped.LastTaskArguments[index];
    }
}
