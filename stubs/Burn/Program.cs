// Stand-in for a bundle's exe: plays it with the stand-in engine (BurnEngine.cs), prints the
// engine's log as it goes, and exits with the code the application quit with.
using System;
using System.IO;

namespace Burn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string bundlePath = Environment.GetEnvironmentVariable("BURN_BUNDLE")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bundle.xml");
            BurnEngine engine = new BurnEngine(bundlePath) { Echo = true };
            int exitCode = engine.Run(args);
            if (engine.ShutdownResult == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart)
            {
                Console.WriteLine("The bundle asks for a restart; this stand-in does not restart the machine.");
            }
            return exitCode;
        }
    }
}
