using System;
using System.Linq;

namespace ColorTuner;

internal static class Program
{
    // Main names no WPF type, so the headless self-test also runs where WPF is missing.
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Contains("--selftest")) { SelfTest.Run(args); return; }
        App.Run(args);
    }
}
