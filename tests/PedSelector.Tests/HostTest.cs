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
        protected static readonly string IniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PedSelector", "PedSelector.ini");
        protected readonly StringWriter Output = new StringWriter();

        protected HostTest()
        {
            Console.SetOut(Output);
            Host.Reset();
        }

        protected static void WriteIni(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IniPath));
            File.WriteAllText(IniPath, text);
        }

        protected static bool Ticker(string part) => Notification.Posted.Any(t => t.Contains(part));
    }
}
