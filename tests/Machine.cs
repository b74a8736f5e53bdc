using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Burn;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ViewClient.Tests
{
    /// <summary>
    /// A machine of the test's own: a registry (MONO_REGISTRY_PATH), program files and temp
    /// folders, all removed afterwards. Mono reads the registry path once per domain and caches
    /// keys, so every run and every registry look-up gets a domain of its own.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public const string BundleId = "{3E1C4D8A-6B2F-4F0E-9C7D-1A2B3C4D5E6F}";
        public const string UpgradeCode = "{8A7B6C5D-4E3F-4A1B-9C8D-7E6F5A4B3C2D}";
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        public const string InstallerKey = @"SOFTWARE\Renvivan\Horizon\Client\Installer";

        private readonly List<AppDomain> domains = new List<AppDomain>();

        public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "viewclient-" + Guid.NewGuid().ToString("N"))).FullName;

        public string ProgramFiles => Path.Combine(Root, "pf", "Program Files") + Path.DirectorySeparatorChar;

        /// <summary>The bundle data the stand-in engine reads; a test may change it.</summary>
        public XDocument Bundle { get; } = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bundle.xml"));

        public Machine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("BURN_PROGRAM_FILES", Path.Combine(Root, "pf"));
            Environment.SetEnvironmentVariable("WIN32_STUB_MSI_PRODUCTS", null);
            Environment.SetEnvironmentVariable("WIN32_STUB_WINDOWS_VERSION", null);
        }

        /// <summary>Plays the bundle exe with these arguments; the user, if given, acts after the
        /// named callback.</summary>
        public RunResult Run(params string[] arguments)
        {
            return Run(null, null, arguments);
        }

        public RunResult Run(string actAfter, CrossAppDomainDelegate user, params string[] arguments)
        {
            string bundlePath = Path.Combine(Root, "bundle.xml");
            Bundle.Save(bundlePath);
            AppDomain domain = NewDomain();
            var engine = (BurnEngine)domain.CreateInstanceAndUnwrap(typeof(BurnEngine).Assembly.FullName, typeof(BurnEngine).FullName,
                false, 0, null, new object[] { bundlePath }, null, null);
            engine.UserActsAfter = actAfter;
            engine.UserAction = user;
            // An exception that escapes the application leaves the test host waiting for a Quit
            // that never comes: a run gets a minute.
            int exitCode = 0;
            Thread thread = new Thread(() => exitCode = engine.Run(arguments)) { IsBackground = true };
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "The run did not end:\n" + engine.LogText);
            return new RunResult(exitCode, engine.LogText, engine.Planned, engine.PackageProperties, engine.ShutdownResult);
        }

        /// <summary>A fresh domain that sees this machine's registry as it is now.</summary>
        public Probe Fresh()
        {
            return (Probe)NewDomain().CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
        }

        public void RegisterBundle(string id, string version, string cachePath = "")
        {
            Probe probe = Fresh();
            probe.Write(UninstallKey + id, "BundleUpgradeCode", new[] { UpgradeCode });
            probe.Write(UninstallKey + id, "BundleVersion", version);
            probe.Write(UninstallKey + id, "BundleCachePath", cachePath);
        }

        /// <summary>The products that the msi stand-in reports, one a line (stubs/win32/win32.c).</summary>
        public void InstallProducts(params string[] products)
        {
            string path = Path.Combine(Root, "products.txt");
            File.WriteAllLines(path, products);
            Environment.SetEnvironmentVariable("WIN32_STUB_MSI_PRODUCTS", path);
        }

        /// <summary>A symbolic link to a new folder, which Windows would call a junction.</summary>
        public string Link(string name)
        {
            string target = Directory.CreateDirectory(Path.Combine(Root, name + "-target")).FullName;
            string link = Path.Combine(Root, name);
            System.Diagnostics.Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit();
            return link;
        }

        /// <summary>An executable shell script of the test's machine.</summary>
        public string Script(string name, string body)
        {
            string path = Path.Combine(Root, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        private AppDomain NewDomain()
        {
            AppDomain domain = AppDomain.CreateDomain("machine", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            domains.Add(domain);
            return domain;
        }

        public void Dispose()
        {
            foreach (AppDomain domain in domains)
            {
                AppDomain.Unload(domain);
            }
            Directory.Delete(Root, true);
        }
    }

    public class RunResult
    {
        public RunResult(int exitCode, string log, Dictionary<string, string> planned, Dictionary<string, string> properties, Result shutdown)
        {
            ExitCode = exitCode;
            Log = log;
            Planned = planned;
            Properties = properties;
            Shutdown = shutdown;
        }

        public int ExitCode { get; }

        public string Log { get; }

        /// <summary>What the application requested: package, package/feature and related bundle ids.</summary>
        public Dictionary<string, string> Planned { get; }

        /// <summary>The MSI properties the packages received, as "package/NAME".</summary>
        public Dictionary<string, string> Properties { get; }

        public Result Shutdown { get; }
    }

    /// <summary>Runs in a fresh domain of the test's machine.</summary>
    public class Probe : MarshalByRefObject
    {
        public object Read(string key, string name, RegistryView view = RegistryView.Registry64)
        {
            using (RegistryKey opened = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(key))
            {
                return opened?.GetValue(name);
            }
        }

        public bool Exists(string key)
        {
            using (RegistryKey opened = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(key))
            {
                return opened != null;
            }
        }

        public void Write(string key, string name, object value)
        {
            using (RegistryKey created = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(key))
            {
                created.SetValue(name, value);
            }
        }

        /// <summary>Calls code of the application here; the function must capture nothing.</summary>
        public T Call<T>(Func<T> function)
        {
            return function();
        }
    }
}
