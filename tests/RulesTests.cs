/*
 * Checks the helper rules directly: registry reads with a fallback to the legacy key, tolerant
 * deletes, the old-client version cutoff, the Windows 10 build range, the supported OS check, link
 * detection under an install folder, and window centring. The registry and link tests use a
 * throwaway Machine. Registry values are written through one Probe domain and read through a
 * second, fresh one so the reads see the writes. The other tests call the rules in the test's own
 * domain.
 */
using System;
using System.IO;
using System.Windows;
using EvteTo.ViewClient.Utilities;
using Microsoft.Win32;
using Xunit;
using Registry = EvteTo.ViewClient.Utilities.Registry;

namespace ViewClient.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public class RulesTests
    {
        private const string NewKey = @"SOFTWARE\Renvivan\Horizon\Client";
        private const string LegacyKey = @"SOFTWARE\EvteTo, Inc.\EvteTo VDM\Client";

        [Fact]
        public void RegistryReadsFallBackToTheLegacyKeyAndToleratesWhatIsMissing()
        {
            using (Machine machine = new Machine())
            {
                Probe setup = machine.Fresh();
                setup.Write(LegacyKey, "MRBroker", "legacy");
                setup.Write(LegacyKey, "Version", "legacy");
                setup.Write(NewKey, "Version", "new");
                setup.Write(NewKey + @"\Installer\{A}", "Value", "1");
                setup.Write(NewKey + @"\Installer\{B}", "Value", "1");
                setup.Write(NewKey + @"\Installer\{B}\Child", "Value", "1");
                setup.Write(NewKey, "Binary", new byte[] { 1, 2 });

                // A second fresh domain, so these reads see what setup wrote and not keys cached
                // earlier.
                Probe probe = machine.Fresh();
                // MRBroker exists only under the legacy key, so the read falls back to it; Version
                // exists under both keys, and the new key wins.
                Assert.Equal("legacy", probe.Call(() => Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, NewKey, LegacyKey, "MRBroker")));
                Assert.Equal("new", probe.Call(() => Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, NewKey, LegacyKey, "Version")));
                Assert.Null(probe.Call(() => Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Missing", "Version")));
                // The byte array { 1, 2 } comes back as text: "1", a NUL character, then "2".
                Assert.Equal("1\02", probe.Call(() => Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, NewKey, "Binary")));
                Assert.Empty(probe.Call(() => Registry.GetSubKeyNames(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Missing")));
                // Only the direct sub keys are listed, so Child under {B} does not appear.
                string[] subKeys = probe.Call(() => Registry.GetSubKeyNames(RegistryHive.LocalMachine, RegistryView.Registry64, NewKey + @"\Installer"));
                Array.Sort(subKeys);
                // The names come back lower-cased, "{A}" as "{a}"; the sort before this makes the
                // comparison independent of enumeration order.
                Assert.Equal(new[] { "{a}", "{b}" }, subKeys);
                // A missing key or value is nothing to delete; a key goes with its child keys.
                Assert.True(probe.Call(() => Registry.DeleteRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Missing", "Version")));
                Assert.True(probe.Call(() => Registry.DeleteRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, NewKey, "Missing")));
                // Deleting {B} also removes its Child key, as the Exists check below confirms.
                Assert.True(probe.Call(() => Registry.DeleteRegistryKey(RegistryHive.LocalMachine, RegistryView.Registry64, NewKey + @"\Installer", "{B}")));
                Assert.False(probe.Exists(NewKey + @"\Installer\{B}"));
                // Deleting a key that is already gone still reports success.
                Assert.True(probe.Call(() => Registry.DeleteRegistryKey(RegistryHive.LocalMachine, RegistryView.Registry64, NewKey + @"\Installer", "{B}")));
            }
        }

        [Fact]
        public void OldClientsBelow47AreIncompatible()
        {
            Assert.True(Compatibility.IncompatibleWithOldClient("4.6.2"));
            Assert.False(Compatibility.IncompatibleWithOldClient("4.7.0"));
            // An empty version counts as compatible.
            Assert.False(Compatibility.IncompatibleWithOldClient(""));
        }

        [Fact]
        public void Windows10IsAWorkstationFromBuild10240To21999()
        {
            Assert.False(Compatibility.IsWin10(1, 10239));
            Assert.True(Compatibility.IsWin10(1, 10240));
            Assert.True(Compatibility.IsWin10(1, 21999));
            // The range ends at build 21999, so build 22000 fails even with the first argument at
            // 1.
            Assert.False(Compatibility.IsWin10(1, 22000));
            // A build inside the range still fails when the first argument is 3.
            Assert.False(Compatibility.IsWin10(3, 19045));
        }

        [Fact]
        public void SupportedWindowsStartsAt10()
        {
            try
            {
                // The stub reads this variable; the finally block clears it so later tests see no
                // forced version.
                Environment.SetEnvironmentVariable("WIN32_STUB_WINDOWS_VERSION", "6.3.9600");
                Assert.False(Compatibility.IsSupportedOS());
                Environment.SetEnvironmentVariable("WIN32_STUB_WINDOWS_VERSION", "10.0.22631");
                Assert.True(Compatibility.IsSupportedOS());
            }
            finally
            {
                Environment.SetEnvironmentVariable("WIN32_STUB_WINDOWS_VERSION", null);
            }
        }

        [Fact]
        public void ALinkedFolderBelowTheInstallFolderIsFound()
        {
            using (Machine machine = new Machine())
            {
                string installDir = Directory.CreateDirectory(Path.Combine(machine.Root, "client", "bin")).Parent.FullName;
                // Creates a symbolic link client/bin/plugins inside the folder passed as
                // INSTALLDIR below.
                string link = machine.Link(Path.Combine("client", "bin", "plugins"));

                RunResult run = machine.Run("/quiet", "INSTALLDIR=" + installDir);

                // The quiet install fails with 1603 and logs the link under the junctions heading.
                Assert.Equal(1603, run.ExitCode);
                Assert.Contains("junctions or symbolic links:\n" + link + "\n", run.Log);
            }
        }

        [Fact]
        public void WindowsAreCentredOnWholePixels()
        {
            // (100 - 40) / 2 = 30 and (100 - 20) / 2 = 40 give the centred origin; an infinite
            // width leaves the rectangle unchanged.
            Assert.Equal(new Rect(30, 40, 40, 20), new Rect(0, 0, 100, 100).Center(40, 20));
            Assert.Equal(new Rect(0, 0, 100, 100), new Rect(0, 0, 100, 100).Center(double.PositiveInfinity, 20));
            // Halves round away from zero, so 2.5 gives 3 and -2.5 gives -3.
            Assert.Equal(3, 2.5.ToInt32());
            Assert.Equal(-3, (-2.5).ToInt32());
            Assert.Equal(2, 2.4.ToInt32());
        }
    }
}
