using System.IO;
using System.Xml.Linq;
using EvteTo.ViewClient;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace ViewClient.Tests
{
    /// <summary>
    /// The jobs of a run without a full UI, each through the bundle exe's stand-in.
    /// </summary>
    public class InstallTests
    {
        private const string OldBundleId = "{00000000-0000-0000-0000-000000000850}";
        /// <summary>
        /// 0x80070642 is the HRESULT form of Win32 error 1602, a user exit. The cast needs
        /// unchecked because the value is above int.MaxValue, so it wraps to the negative int the
        /// exit code carries.
        /// </summary>
        private const int StatusUserCancel = unchecked((int)0x80070642);

        /// <summary>
        /// The folder the bundle falls back to when no usable install folder is given or restored.
        /// The upgrade test and the empty INSTALLDIR test both compare INSTALLDIR against it.
        /// </summary>
        private static string DefaultLocation(Machine machine)
        {
            // Plain concatenation, so the expected string assumes machine.ProgramFiles already
            // ends with a separator.
            return machine.ProgramFiles + "Renvivan\\Renvivan Horizon Client\\";
        }

        [Fact]
        public void QuietInstallCarriesThePropertiesAndRegistersTheBundle()
        {
            using (Machine machine = new Machine())
            {
                string installDir = Path.Combine(machine.Root, "client");
                // Properties go in as NAME=value arguments, and the asserts below find each one
                // under the ViewClientx64/ prefix, the package they are passed to.
                RunResult run = machine.Run("/quiet", "INSTALLDIR=" + installDir, "VDM_SERVER=broker.example",
                    "VDM_IP_PROTOCOL_USAGE=IPv6", "LOGINASCURRENTUSER_DEFAULT=1", "DESKTOP_SHORTCUT=0");

                Assert.Equal(0, run.ExitCode);
                Assert.Equal(installDir, run.Properties["ViewClientx64/INSTALLDIR"]);
                Assert.Equal("broker.example", run.Properties["ViewClientx64/VDM_SERVER"]);
                Assert.Equal("IPv6", run.Properties["ViewClientx64/VDM_IP_PROTOCOL_USAGE"]);
                Assert.Equal("1", run.Properties["ViewClientx64/LOGINASCURRENTUSER_DEFAULT"]);
                Assert.Equal("0", run.Properties["ViewClientx64/DESKTOP_SHORTCUT"]);
                // The registry is read through a new Probe made after the run, so the value shows
                // what the run wrote under the bundle's uninstall entry.
                Assert.Equal("8.12.0.1234", machine.Fresh().Read(Machine.UninstallKey + Machine.BundleId, "BundleVersion"));
            }
        }

        /// <summary>
        /// Logs with the "test" category, which the log shows as a "test: " prefix that the asserts
        /// match. It dereferences InstallViewModel, so it must run at an event after the view model
        /// is created.
        /// </summary>
        internal static void LogState()
        {
            ViewClientBA.LogMessage("state " + ViewClientBA.InstallViewModel.State + ", action " + ViewClientBA.Model.RequestedAction, "test");
        }

        [Fact]
        public void AnInstalledBundleOpensMaintenanceAndChangesNothing()
        {
            using (Machine machine = new Machine())
            {
                machine.Run("/quiet");
                // The first run installed the bundle, so this second run detects it as present
                // before LogState logs at OnDetectBegin.
                RunResult run = machine.Run("OnDetectBegin", LogState, "/quiet");

                // A present bundle gives state Maintained with no action chosen yet, and the main
                // package is planned None, so nothing changes.
                Assert.Contains("test: state Maintained, action Unknown", run.Log);
                Assert.Equal("None", run.Planned["ViewClientx64"]);
            }
        }

        internal static void Customize()
        {
            // The command is executed with a null parameter, and the state is logged right after
            // it.
            ViewClientBA.InstallViewModel.CustomizeInstallCommand.Execute(null);
            LogState();
            ViewClientBA.LogMessage("logo " + ViewClientBA.InstallViewModel.LogoEnabled + ", custom " + ViewClientBA.InstallViewModel.CustomEnabled, "test");
        }

        [Fact]
        public void CustomizeLeavesTheWelcomePageForTheOptions()
        {
            using (Machine machine = new Machine())
            {
                RunResult run = machine.Run("OnDetectBegin", Customize, "/quiet");

                Assert.Contains("test: state Absent, action Install", run.Log);
                // After customizing, the logo part is off and the custom options are on, while the
                // state stays Absent with an Install action.
                Assert.Contains("test: logo False, custom True", run.Log);
            }
        }

        [Fact]
        public void RepairingAnAbsentBundleFailsWithoutPlanning()
        {
            using (Machine machine = new Machine())
            {
                // /repair on a machine where the bundle was never installed.
                RunResult run = machine.Run("/quiet", "/repair");

                Assert.Contains("ERROR: Can't uninstall or change the product if it isn't already installed.", run.Log);
                // The error comes before planning: no package is planned and no uninstall entry is
                // written.
                Assert.Empty(run.Planned);
                Assert.False(machine.Fresh().Exists(Machine.UninstallKey + Machine.BundleId));
            }
        }

        [Fact]
        public void AnOlderBundleIsUpgradedAndItsLegacyDefaultFolderSwitched()
        {
            using (Machine machine = new Machine())
            {
                machine.RegisterBundle(OldBundleId, "8.5.0.100");
                // The legacy folder sits under the machine's x86 Program Files root and is stored
                // as the earlier ClientInstallPath.
                string legacyLocation = Path.Combine(machine.Root, "pf", "Program Files (x86)") + "/Renvivan\\Renvivan Horizon Client\\";
                machine.Fresh().Write(@"SOFTWARE\Renvivan\Horizon", "ClientInstallPath", legacyLocation);

                RunResult run = machine.Run("/quiet");

                Assert.Equal(0, run.ExitCode);
                Assert.Equal("Absent", run.Planned[OldBundleId]);
                // Instead of keeping the legacy folder, INSTALLDIR switches to the default
                // location, and the old bundle is planned Absent and loses its uninstall entry.
                Assert.Equal(DefaultLocation(machine), run.Properties["ViewClientx64/INSTALLDIR"]);
                Probe registry = machine.Fresh();
                Assert.False(registry.Exists(Machine.UninstallKey + OldBundleId));
                Assert.True(registry.Exists(Machine.UninstallKey + Machine.BundleId));
            }
        }

        [Fact]
        public void ANewerBundleEndsTheRunWith1638()
        {
            using (Machine machine = new Machine())
            {
                machine.RegisterBundle(OldBundleId, "9.0.0.0");

                RunResult run = machine.Run("/quiet");

                // 1638 is the Windows Installer code for another version of the product already
                // being installed. The run logs the downgrade and plans nothing.
                Assert.Equal(1638, run.ExitCode);
                Assert.Contains("ERROR: Downgrade detected, exiting the install.", run.Log);
                Assert.Empty(run.Planned);
            }
        }

        [Fact]
        public void AnInstalledWswcProductMarksAnUpgrade()
        {
            using (Machine machine = new Machine())
            {
                // A pipe-separated product record. Its first field is the id the log names as
                // WSWC, and its last field holds feature states, left empty here.
                machine.InstallProducts("{B0377CD4-2766-49BF-ADDE-A007433C179D}|{11111111-1111-1111-1111-111111111111}|EvteTo Horizon View Client|5.4.0|");

                RunResult run = machine.Run("/quiet");

                Assert.Contains("Setting upgrade = true for WSWC: {B0377CD4-2766-49BF-ADDE-A007433C179D}", run.Log);
                Assert.Equal(0, run.ExitCode);
            }
        }

        [Fact]
        public void AnOlderClientProductMarksAnUpgradeAndKeepsItsAbsentFeatures()
        {
            using (Machine machine = new Machine())
            {
                // Here the last field carries Name=State pairs, and the asserts below show them
                // carried into the new plan.
                machine.InstallProducts("{5BCBA8F7-2FC0-417E-9574-2C2AC26AB7CE}|{22222222-2222-2222-2222-222222222222}|Renvivan Horizon Client|8.5.0|USB=Absent,TSSO=Local");

                RunResult run = machine.Run("/quiet");

                Assert.Contains("Related ProductVersion: 8.5.0", run.Log);
                Assert.Contains("Setting upgrade = true", run.Log);
                Assert.Equal("Absent", run.Planned["ViewClientx64/USB"]);
                // The absent USB feature stays Absent and the local TSSO feature stays Local, so
                // the older product's choices survive the upgrade.
                Assert.Equal("Local", run.Planned["ViewClientx64/TSSO"]);
            }
        }

        [Fact]
        public void AnInstalledDesktopRuntimeGivesItsPatch()
        {
            using (Machine machine = new Machine())
            {
                // Only a listed runtime whose folder exists counts.
                string dotnet = Directory.CreateDirectory(machine.ProgramFiles + "dotnet").FullName;
                // Only 8.0.7 gets a folder under shared\Microsoft.WindowsDesktop.App, although the
                // scripted dotnet.exe lists both 8.0.7 and 8.0.11.
                Directory.CreateDirectory(Path.Combine(dotnet, "shared", "Microsoft.WindowsDesktop.App", "8.0.7"));
                machine.Script(Path.Combine("pf", "Program Files", "dotnet", "dotnet.exe"),
                    "echo 'Microsoft.WindowsDesktop.App 8.0.7 [x]'; echo 'Microsoft.WindowsDesktop.App 8.0.11 [x]'");

                RunResult run = machine.Run("/quiet");

                // 8.0.11 is listed but has no folder, so the patch property takes 7 from 8.0.7.
                Assert.Equal("7", run.Properties["ViewClientx64/DOTNET_RUNTIME_PATCH"]);
            }
        }

        [Fact]
        public void EarlierSettingsAreRestoredFromTheRegistry()
        {
            using (Machine machine = new Machine())
            {
                Probe registry = machine.Fresh();
                // An install path under the old vendor folder. The assert below expects it
                // replaced by the matching Renvivan path on C:, not by machine.ProgramFiles.
                registry.Write(@"SOFTWARE\Renvivan\Horizon", "ClientInstallPath", "C:\\Program Files\\EvteTo\\EvteTo Horizon View Client\\");
                registry.Write(@"SOFTWARE\EvteTo, Inc.\EvteTo VDM\Client", "IpProtocolUsage", "Dual");
                registry.Write(@"SOFTWARE\Renvivan\Horizon\Client", "MRBroker", "broker.old");
                registry.Write(@"SOFTWARE\Renvivan\Horizon\Client\Security", "LogInAsCurrentUser_Default", "1");
                registry.Write(@"SOFTWARE\Renvivan\Horizon\Client\Security", "LogInAsCurrentUser_Display", "0");
                // Flags stored under InstallerKey come back as feature states, so both redirection
                // features are planned Local.
                registry.Write(Machine.InstallerKey, "URL_FILTERING_ENABLED", "1");
                registry.Write(Machine.InstallerKey, "ENABLE_UNC_REDIRECTION", "1");
                // A value of 0 under a subkey of the installer key turns the HTML5MMRx64 package
                // Absent.
                registry.Write(@"SOFTWARE\EvteTo, Inc.\EvteTo VDM\Client\Installer\{OLD}", "INSTALLED_HTML5MMR_SUPPORT", "0");
                registry.Write(@"SOFTWARE\EvteTo, Inc.\EvteTo VDM\Client\Installer\{OLD}", "Data", new byte[] { 1 });

                RunResult run = machine.Run("/quiet");

                Assert.Equal("C:\\Program Files\\Renvivan\\Renvivan Horizon Client\\", run.Properties["ViewClientx64/INSTALLDIR"]);
                Assert.Equal("Dual", run.Properties["ViewClientx64/VDM_IP_PROTOCOL_USAGE"]);
                Assert.Equal("broker.old", run.Properties["ViewClientx64/VDM_SERVER"]);
                Assert.Equal("1", run.Properties["ViewClientx64/LOGINASCURRENTUSER_DEFAULT"]);
                Assert.Equal("0", run.Properties["ViewClientx64/LOGINASCURRENTUSER_DISPLAY"]);
                Assert.Equal("Local", run.Planned["ViewClientx64/URLRedirection"]);
                Assert.Equal("Local", run.Planned["ViewClientx64/UNCRedirection"]);
                Assert.Equal("Absent", run.Planned["HTML5MMRx64"]);
            }
        }

        [Fact]
        public void CommandLinePropertiesChooseFeaturesAndLanguage()
        {
            using (Machine machine = new Machine())
            {
                // REMOVE lists a real feature (ThinPrint), a name handled as a property
                // (DEEMAgent, which sets INSTALL_DEEM_AGENT to 0) and an unknown name that is only
                // logged. TRANSFORMS=1031 changes the display language. A quoted empty INSTALLDIR
                // falls back to the default location, and FOO is logged as unrecognized.
                RunResult run = machine.Run("/quiet", "ADDLOCAL=USB", "REMOVE=ThinPrint,DEEMAgent,Bogus", "TRANSFORMS=1031", "INSTALLDIR=\"\"", "FOO=bar");

                Assert.Equal("Local", run.Planned["ViewClientx64/USB"]);
                // With this argument set, TSSO and TelemetryPlugin end Absent while Scanner stays
                // Local.
                Assert.Equal("Absent", run.Planned["ViewClientx64/TSSO"]);
                Assert.Equal("Absent", run.Planned["ViewClientx64/ThinPrint"]);
                Assert.Equal("Absent", run.Planned["ViewClientx64/TelemetryPlugin"]);
                Assert.Equal("Local", run.Planned["ViewClientx64/Scanner"]);
                Assert.Equal("0", run.Properties["ViewClientx64/INSTALL_DEEM_AGENT"]);
                Assert.Equal(DefaultLocation(machine), run.Properties["ViewClientx64/INSTALLDIR"]);
                Assert.Contains("Unrecognized feature \"Bogus\"", run.Log);
                Assert.Contains("Changing display language to: 1031", run.Log);
                Assert.Contains("Cannot recognize property \"FOO\"", run.Log);
            }
        }

        [Fact]
        public void FipsIsTakenOnlyWhereTheSystemRunsIt()
        {
            using (Machine machine = new Machine())
            {
                // No FIPS policy value is written, so the request is refused with a warning and
                // the property is forced to 0.
                RunResult off = machine.Run("/quiet", "VDM_FIPS_ENABLED=1");
                Assert.Contains("WARNING: FIPS cryptography is not enabled on this machine", off.Log);
                Assert.Equal("0", off.Properties["ViewClientx64/VDM_FIPS_ENABLED"]);
            }
            // A second Machine, so the policy value below starts from an untouched registry.
            using (Machine machine = new Machine())
            {
                // The integer overload writes the policy's Enabled value, and then the requested 1
                // is kept.
                machine.Fresh().Write(@"System\CurrentControlSet\Control\Lsa\FIPSAlgorithmPolicy", "Enabled", 1);
                RunResult on = machine.Run("/quiet", "VDM_FIPS_ENABLED=1");
                Assert.Equal("1", on.Properties["ViewClientx64/VDM_FIPS_ENABLED"]);
            }
        }

        [Fact]
        public void ExtractQuitsWithoutDetecting()
        {
            using (Machine machine = new Machine())
            {
                // /extract exits 0 and logs the extraction without any detect or plan.
                RunResult run = machine.Run("/quiet", "/extract");

                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Extracting bundle contents", run.Log);
                // The stand-in's exe is no bundle, so the unbinding fails and is logged.
                Assert.Contains("Extract: ERROR:", run.Log);
                Assert.DoesNotContain("Planned package", run.Log);
            }
        }

        [Fact]
        public void ALinkedFolderAboveTheInstallFolderStopsTheInstall()
        {
            using (Machine machine = new Machine())
            {
                // machine.Link returns the path of a linked folder. The install folder is placed
                // beneath it, so a parent of INSTALLDIR is the link.
                string link = machine.Link("link");

                RunResult run = machine.Run("/quiet", "INSTALLDIR=" + Path.Combine(link, "client"));

                // 1603 is the Windows Installer fatal-error code. The message names the linked
                // folder after a newline, and nothing is planned.
                Assert.Equal(1603, run.ExitCode);
                Assert.Contains("Setup cannot install into folders that are junctions or symbolic links:\n" + link, run.Log);
                Assert.Empty(run.Planned);
            }
        }

        [Fact]
        public void UrlRedirectionOfTheAgentStopsTheInstall()
        {
            using (Machine machine = new Machine())
            {
                // Marks URL redirection as coming from the agent. Asking for URL filtering then
                // ends the run with 1603 before planning.
                machine.Fresh().Write(@"SOFTWARE\Renvivan\Horizon\URLRedirection", "Origin", "Agent");

                RunResult run = machine.Run("/quiet", "URL_FILTERING_ENABLED=1");

                Assert.Equal(1603, run.ExitCode);
                Assert.Contains("URL content redirection is already installed by the agent.", run.Log);
                Assert.Empty(run.Planned);
            }
        }

        [Fact]
        public void UnselectedPackagesKeepTheirDetectedState()
        {
            using (Machine machine = new Machine())
            {
                // Turning HTML5MMR off plans its package Absent and records 0 under InstallerKey
                // for later runs.
                RunResult install = machine.Run("/quiet", "INSTALL_HTML5MMR=0");
                Assert.Equal("Absent", install.Planned["HTML5MMRx64"]);
                Assert.Equal("0", machine.Fresh().Read(Machine.InstallerKey, "INSTALLED_HTML5MMR_SUPPORT"));

                // Run again, the stand-in asks nothing of installed packages; a REMOVE'd one keeps its state.
                RunResult again = machine.Run("/quiet", "REMOVE=ThinPrint");
                Assert.Equal("Present", again.Planned["ThinPrintx64"]);
                // The scanner package is planned None on the second run because nothing is asked
                // of installed packages.
                Assert.Equal("None", again.Planned["ScannerRedirx64"]);
            }
        }

        /// <summary>Also the run of a bundle embedded in a parent bundle, which goes on by itself.</summary>
        [Fact]
        public void EmbeddedProgressAveragesCacheAndExecute()
        {
            using (Machine machine = new Machine())
            {
                // /embedded without /quiet, which still runs to the end on its own.
                RunResult run = machine.Run("/embedded");

                Assert.Equal(0, run.ExitCode);
                // The first of twelve packages: cache 100 and execute 8, over two phases.
                Assert.Contains("Embedded progress: 100% of the package, 54% overall", run.Log);
                // Once both phases reach 100, the overall figure is 100 too: (100 + 100) / 2.
                Assert.Contains("Embedded progress: 100% of the package, 100% overall", run.Log);
                // In the embedded run, the package's MSI message is answered Ok.
                Assert.Contains("MSI message of ViewClientx64 answered Ok", run.Log);
            }
        }

        [Fact]
        public void AFailingPackageFailsTheRunWithItsStatus()
        {
            using (Machine machine = new Machine())
            {
                // A Package element with an ExitCode makes MediaEnginex64 end with 1603.
                machine.Bundle.Root.Add(new XElement("Package", new XAttribute("Id", "MediaEnginex64"), new XAttribute("ExitCode", 1603)));

                RunResult run = machine.Run("/quiet");

                // 0x80070643 is the HRESULT of 1603, so the package's status becomes the run's
                // exit code, and the bundle is not registered.
                Assert.Equal(unchecked((int)0x80070643), run.ExitCode);
                Assert.Contains("Pacakge MediaEnginex64 encountered an error: (1603)", run.Log);
                Assert.False(machine.Fresh().Exists(Machine.UninstallKey + Machine.BundleId));
            }
        }

        internal static void Cancel()
        {
            // Executed with a null parameter. The test pairs it with OnExecuteProgress, which
            // happens while packages are being applied.
            ViewClientBA.InstallViewModel.CancelCommand.Execute(null);
        }

        [Fact]
        public void CancellingAnUpgradeRepairsTheOldBundle()
        {
            using (Machine machine = new Machine())
            {
                string output = Path.Combine(machine.Root, "repaired");
                // The old bundle's registered exe is a script that writes its arguments to the
                // output file, which shows how it was called.
                machine.RegisterBundle(OldBundleId, "8.5.0.100", machine.Script("old-bundle.exe", "echo \"$@\" > '" + output + "'"));

                RunResult run = machine.Run("OnExecuteProgress", Cancel, "/quiet");

                Assert.Equal(StatusUserCancel, run.ExitCode);
                // Cancelling the upgrade runs the old bundle again with these switches. The old
                // registration stays and the new bundle is not registered.
                Assert.Equal("-silent -repair -norestart\n", File.ReadAllText(output));
                Probe registry = machine.Fresh();
                Assert.True(registry.Exists(Machine.UninstallKey + OldBundleId));
                Assert.False(registry.Exists(Machine.UninstallKey + Machine.BundleId));
            }
        }

        internal static void RestartNow()
        {
            ViewClientBA.InstallViewModel.RebootPromptRebootCommand.Execute(null);
        }

        internal static void RestartLater()
        {
            ViewClientBA.InstallViewModel.RebootPromptCancelCommand.Execute(null);
        }

        internal static void Finish()
        {
            ViewClientBA.InstallViewModel.FinishCommand.Execute(null);
        }

        [Fact]
        public void TheFinishingCommandsDecideTheRestart()
        {
            using (Machine machine = new Machine())
            {
                // The package asks for a restart each time it runs: on the install, then on each repair.
                machine.Bundle.Root.Add(new XElement("Package", new XAttribute("Id", "MediaEnginex64"), new XAttribute("ExitCode", 3010)));

                // The three runs share one machine, so the first installs and the later two
                // repair, each time with the package's 3010 restart request. Restarting now and
                // Finish both give Restart, while RestartLater gives Ok.
                Assert.Equal(Result.Restart, machine.Run("OnApplyComplete", RestartNow, "/quiet").Shutdown);
                Assert.Equal(Result.Ok, machine.Run("OnApplyComplete", RestartLater, "/quiet", "/repair").Shutdown);
                Assert.Equal(Result.Restart, machine.Run("OnApplyComplete", Finish, "/quiet", "/repair").Shutdown);
            }
        }

        [Fact]
        public void RepairAndUninstallOfTheInstalledBundle()
        {
            using (Machine machine = new Machine())
            {
                // Installs first so that /repair and /uninstall find the bundle present.
                machine.Run("/quiet");

                RunResult repair = machine.Run("/quiet", "/repair");
                Assert.Equal(0, repair.ExitCode);
                Assert.Equal("Repair", repair.Planned["ViewClientx64"]);

                RunResult uninstall = machine.Run("/quiet", "/uninstall");
                Assert.Equal(0, uninstall.ExitCode);
                Assert.Equal("Absent", uninstall.Planned["ViewClientx64"]);
                Probe registry = machine.Fresh();
                Assert.False(registry.Exists(Machine.UninstallKey + Machine.BundleId));
                // Uninstall removes the uninstall entry, the bundle's subkey under InstallerKey
                // and the HTML5MMR value written on install.
                Assert.False(registry.Exists(Machine.InstallerKey + "\\" + Machine.BundleId));
                Assert.Null(registry.Read(Machine.InstallerKey, "INSTALLED_HTML5MMR_SUPPORT"));
            }
        }

        [Fact]
        public void ShutdownFollowsTheRestartSwitchesAndCleansUp()
        {
            using (Machine machine = new Machine())
            {
                // A pre-written RebootRequired marker key next to the bundle's uninstall entry.
                machine.Fresh().Write(Machine.UninstallKey + Machine.BundleId + ".RebootRequired", "Reason", "test");
                machine.Bundle.Root.Add(new XElement("Package", new XAttribute("Id", "MediaEnginex64"), new XAttribute("ExitCode", 3010)));

                // /norestart gives Ok despite the package's 3010 and deletes the marker, while
                // /forcerestart on the next run gives Restart.
                Assert.Equal(Result.Ok, machine.Run("/quiet", "/norestart").Shutdown);
                Assert.False(machine.Fresh().Exists(Machine.UninstallKey + Machine.BundleId + ".RebootRequired"));
                Assert.Equal(Result.Restart, machine.Run("/quiet", "/forcerestart").Shutdown);
            }
        }
    }
}
