using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms, Program.mForm and BLUETOOTH_DEVICES are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenriMex.Tests
{
    internal static class Ui
    {
        /// <summary>Pumps this thread's messages, which the workers' Invoke calls wait for, until done or the timeout.</summary>
        public static void PumpUntil(Func<bool> done, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>Points the Bluetooth stand-in at a devices file with these lines.</summary>
        public static void DevicesInRange(params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", path);
        }
    }
}
