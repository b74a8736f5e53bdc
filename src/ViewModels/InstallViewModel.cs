/*
 * Drives the user interface of a WiX Burn bootstrapper. The view model subscribes to the engine's
 * detect, plan, apply and shutdown events and turns them into bindable properties and an
 * InstallState, which the WPF view reads through INotifyPropertyChanged. Construction fills the
 * settings in layers: built-in defaults, then values read from an existing installation's MSI
 * features and registry, then command-line properties, so each later layer overrides the one
 * before it. Detect events choose between install, upgrade, maintenance and failure. Plan events
 * map the UI choices to package and MSI feature request states, and apply events report progress,
 * honour cancellation and work out whether a restart is needed. Many properties write straight
 * through to the shared ViewClientBA.Model, which the plan and apply steps read back.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Input;
using System.Windows;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvteTo.ViewClient.Commands;
using EvteTo.ViewClient.Models;
using EvteTo.ViewClient.Properties;
using EvteTo.ViewClient.Utilities;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Registry = EvteTo.ViewClient.Utilities.Registry;

namespace EvteTo.ViewClient.ViewModels
{
    /// <summary>
    /// Several engine callbacks take lock(this) around reading State and setting e.Result, so that
    /// a Cancelled state is turned into a Cancel result consistently across caching, execution and
    /// MSI messages.
    /// </summary>
    public class InstallViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only when a non-empty INSTALLDIR comes from the command line.
        /// ChangeToDefaultInstallPathRequired then keeps the user's directory instead of moving a
        /// legacy default path to the current default.
        /// </summary>
        private bool isInstallDirByCLI = false;
        /// <summary>
        /// Screen state of the installer. The State setter reacts to most values by toggling the
        /// *Enabled flags the view binds to. Initializing and Repair have no case there; Repair is
        /// only compared against in ExecutePackageBegin, to pick the progress message.
        /// </summary>
        public enum InstallState
        {
            Initializing,
            Present,
            Absent,
            Applying,
            Cancelled,
            Repair,
            Finish,
            FinishRestart,
            Failed,
            Maintained
        }

        private enum MaintenanceOption
        {
            Repair,
            Remove
        }

        private const int ENABLE_FEATURE = 1;

        private const int DISABLE_FEATURE = 0;

        /// <summary>
        /// Upgrade codes searched by SetUpgradeForWswc. A product found under any of them counts
        /// only if its name equals WswcProductName exactly, so an unrelated product registered
        /// under one of these codes does not start an upgrade.
        /// </summary>
        private static readonly string[] wswcUpgradeCodes = new string[]
        {
            "{EEE31E96-60D9-11E2-B8EA-7AC56088709B}",
            "{B0377CD4-2766-49BF-ADDE-A007433C179D}",
            "{ABE805B8-FE70-4141-8EA4-241C5C4FA30D}",
            "{88D54DBB-2833-4D84-B535-44F2F61BDE20}",
            "{AFFF25D1-A59B-4028-B226-A7B1DD0BFFFA}",
            "{CB7D0A32-5812-4E2F-B5D8-FD8F9127A457}",
            "{FB96EFF0-D7A1-477E-8EEC-474193C376AF}"
        };

        /// <summary>
        /// Backing field for HTML5MMRSelected. PlanPackageBegin reads it to decide the request for
        /// the HTML5MMRx64 package and to record the choice in the registry for the next run.
        /// </summary>
        private bool html5mmrSelected;

        /// <summary>
        /// Backing field for TeamsRedirSelected, which decides in PlanPackageBegin how
        /// TEAMSREDIRx64 is requested and which "1" or "0" value is written under the bundle's
        /// provider key.
        /// </summary>
        private bool teamsRedirSelected = true;

        /// <summary>
        /// Backing field for HznProtectSelected; the property setter stores false on systems where
        /// Compatibility reports hznprotect as unsupported.
        /// </summary>
        private bool hznprotectSelected;

        private bool logoEnabled;

        private bool installEnabled;

        /// <summary>
        /// Set to Resources.Install when State becomes Absent. Detection runs in the order
        /// DetectBegin, related bundles, DetectComplete, so the upgrade methods that run later
        /// replace it with Resources.Upgrade.
        /// </summary>
        private string installButtonText;

        private bool uninstallEnabled;

        private bool cancelEnabled;

        private bool finishEnabled;

        private bool failureEnabled;

        private bool launchEnabled;

        private bool exitEnabled;

        private bool progressEnabled;

        /// <summary>
        /// Status text under the progress bar; its setter raises a notification only when the text
        /// actually changes.
        /// </summary>
        private string message;

        private bool customEnabled;

        private bool usbEnabled;

        private bool tssoEnabled;

        /// <summary>
        /// Whether URL redirection is offered at all. It becomes true only from the installer
        /// registry flag or from the URL_FILTERING_ENABLED command-line property, and in both cases
        /// the option is selected as well.
        /// </summary>
        private bool urlAvaliable;

        /// <summary>
        /// Whether UNC redirection is offered, set the same way as the URL flag from
        /// ENABLE_UNC_REDIRECTION in the registry or on the command line.
        /// </summary>
        private bool uncAvaliable;

        private bool ipv4Enabled;

        private bool ipv6Enabled;

        private bool dualEnabled;

        /// <summary>
        /// True only when the system FIPS check reports FIPS mode on. It gates both the registry
        /// read and the command-line handling of VDM_FIPS_ENABLED.
        /// </summary>
        private bool fipsAvaliable;

        private bool fipsEnabled;

        private bool loginMenuEnabled;

        private bool loginDefaultEnabled;

        // Set to false to disable ThinPrint install by default.
        private bool installThinprint = true;

        // Set to false to disable Scanner install by default.
        private bool installScanner = true;

        // Set to false to disable VMwScannerRedir install by default.
        private bool installVmwScannerRedir = true;

        // Set to false to disable FolderRedirection install by default.
        private bool installFolderRedirection = true;

        // Set to false to disable SerialPort install by default.
        private bool installSerialPort = true;

        // Set to false to disable DEEM Agent install by default.
        // Skip installing it on Windows on ARM by default.
        private bool installDeemAgent = !Compatibility.IsArmArch;

        /// <summary>
        /// Cache percentage, 0 to 100. It is added to executeProgress and divided by progressPhases
        /// to produce Progress.
        /// </summary>
        private int cacheProgress;

        /// <summary>
        /// Highest execute percentage seen; while not cancelled it only ever rises.
        /// </summary>
        private int executeProgress;

        /// <summary>
        /// Number of apply phases reported by ApplyPhaseCount, used as the divisor of the combined
        /// progress.
        /// </summary>
        private int progressPhases;

        private int progress;

        /// <summary>
        /// Last error text reported by the engine's Error event.
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Collected from package results, from the vmwprotect device check and from the hznprotect
        /// service check in ApplyComplete. It chooses FinishRestart and answers the engine's
        /// RestartRequired and Shutdown events.
        /// </summary>
        public bool RestartRequired = false;

        /// <summary>
        /// Set in PopulateExistingConfiguration when the URLRedirection Origin registry value
        /// equals "Agent" exactly.
        /// </summary>
        public bool URLRedirectionAlreadyInstalledByViewAgent = false;

        /// <summary>
        /// Set in PopulateExistingConfiguration when the UNCRedirection Origin registry value
        /// equals "Agent" exactly.
        /// </summary>
        public bool UNCRedirectionAlreadyInstalledByViewAgent = false;

        /// <summary>
        /// True only when the Secure Boot state value in the registry reads "1".
        /// </summary>
        public bool SecureBootEnabled = false;

        /// <summary>
        /// Raw version string of the installed client from the registry; empty when none was found.
        /// </summary>
        public string PreviousClientVersion = "";

        /// <summary>
        /// Display name of the package currently executing, taken from the model's bootstrapper
        /// data.
        /// </summary>
        private string installingPackage;

        private bool maintenanceEnabled;

        private bool restartEnabled;

        /// <summary>
        /// True when an installed client or related bundle is not newer than this one. It switches
        /// the message to Upgrading, removes the related bundle at plan time, forces some packages
        /// Present on 64-bit Windows, and triggers a repair of the old bundle after a cancelled
        /// apply.
        /// </summary>
        private bool upgrade;

        /// <summary>
        /// Product code of the related bundle found by DetectRelatedBundle. Empty means none was
        /// found, which lets DetectComplete fall back to scanning installed MSI products. It also
        /// names the Uninstall key used to repair the old bundle.
        /// </summary>
        private string relatedBundleId = "";

        /// <summary>
        /// Set when an installed client or related bundle is newer than this bundle.
        /// </summary>
        public bool downgrade = false;

        /// <summary>
        /// Upgrade code queried for installed client products by SetUpgradeForClient and
        /// PopulateExistingConfiguration.
        /// </summary>
        private const string ClientUpgradeCode = "{5BCBA8F7-2FC0-417E-9574-2C2AC26AB7CE}";

        /// <summary>
        /// Product names are compared with == against these constants, so the match is exact and
        /// case-sensitive.
        /// </summary>
        private const string WswcProductName = "EvteTo Horizon View Client";

        private const string EvteToClientProductName = "EvteTo Horizon Client";

        private const string RenvivanClientProductName = "Renvivan Horizon Client";

        /// <summary>
        /// The registry paths come in pairs. Each setting is looked up with both paths of a pair,
        /// and the second one is passed as the legacy argument of ReadRegistryValueWithLegacy.
        /// </summary>
        private const string EvteToVdmRegPath = "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM";

        private const string RenvivanVdmRegPath = "SOFTWARE\\Renvivan\\Horizon";

        private const string EvteToVdmClientRegPath = "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM\\Client";

        private const string RenvivanVdmClientRegPath = "SOFTWARE\\Renvivan\\Horizon\\Client";

        /// <summary>
        /// Installer key. New values such as INSTALLED_HTML5MMR_SUPPORT are written only under this
        /// path, while reads also try the paired path.
        /// </summary>
        private const string RenvivanInstallerRegPath = "SOFTWARE\\Renvivan\\Horizon\\Client\\Installer";

        private const string EvteToInstallerRegPath = "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM\\Client\\Installer";

        /// <summary>
        /// Registry value that holds the HTML5 MMR choice as "1" or "0".
        /// </summary>
        private const string InstalledHTML5MMRSupportRegValue = "INSTALLED_HTML5MMR_SUPPORT";

        /// <summary>
        /// Registry value for the TEAMSREDIRx64 choice, stored under the installer key plus the
        /// bundle provider key.
        /// </summary>
        private const string InstalledTeamsRedirSupportRegValue = "INSTALLED_TEAMS_REDIR_SUPPORT";

        /// <summary>
        /// Set after ExtractFiles.Extract has run for a /X or /EXTRACT argument.
        /// </summary>
        public bool Extracting = false;

        /// <summary>
        /// Backing field for State. PlanRelatedBundle reads it directly; it always holds the same
        /// value as State.
        /// </summary>
        private InstallState state;

        /// <summary>
        /// Each command is created once in SetupCustomCommands; the private setters keep the view
        /// from replacing them.
        /// </summary>
        public ICommand InstallCommand { get; private set; }

        public ICommand UninstallCommand { get; private set; }

        public ICommand LaunchCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand FinishCommand { get; private set; }

        public ICommand CustomizeInstallCommand { get; private set; }

        public ICommand PromptForRestartCommand { get; private set; }

        public ICommand RepairCommand { get; private set; }

        public ICommand RebootPromptRebootCommand { get; private set; }

        public ICommand RebootPromptCancelCommand { get; private set; }

        /// <summary>
        /// The load order matters: defaults first, then the existing installation, then the command
        /// line, so each source overrides the one before it. Commands are created last.
        /// </summary>
        public InstallViewModel(Model model)
        {
            // Initializing is the enum's first value and so the field's default, which means the
            // setter sees no change and raises nothing.
            State = InstallState.Initializing;
            SetupBootstrapperApplicationEventHandlers();
            InitializeDefaultValues();
            // Runs after the defaults so that values found on the machine replace them. It also
            // relies on FIPSAvailable, which InitializeDefaultValues has already set.
            PopulateExistingConfiguration();
            // Runs after the registry load, so command-line properties win over stored settings.
            ParseCommandLine();
            SetupCustomCommands();
        }

        /// <summary>
        /// Attaches every handler to the single Bootstrapper instance held by ViewClientBA.Model;
        /// this class never detaches them.
        /// </summary>
        public void SetupBootstrapperApplicationEventHandlers()
        {
            BootstrapperApplication baRef = ViewClientBA.Model.Bootstrapper;
            baRef.DetectBegin += Bootstrapper_DetectBegin;
            baRef.DetectRelatedBundle += Bootstrapper_DetectRelatedBundle;
            baRef.DetectPackageBegin += Bootstrapper_DetectPackageBegin;
            baRef.DetectPackageComplete += Bootstrapper_DetectPackageComplete;
            baRef.DetectComplete += Bootstrapper_DetectComplete;
            baRef.PlanRelatedBundle += Bootstrapper_PlanRelatedBundle;
            baRef.PlanPackageBegin += Bootstrapper_PlanPackageBegin;
            baRef.PlanMsiFeature += Bootstrapper_PlanMsiFeature;
            baRef.PlanComplete += Bootstrapper_PlanComplete;
            baRef.ApplyBegin += Bootstrapper_ApplyBegin;
            baRef.Progress += Bootstrapper_Progress;
            baRef.ApplyComplete += Bootstrapper_ApplyComplete;
            baRef.ExecutePackageBegin += Bootstrapper_ExecutePackageBegin;
            baRef.ExecutePackageComplete += Bootstrapper_ExecutePackageComplete;
            baRef.LaunchApprovedExeComplete += Bootstrapper_LaunchApprovedExeComplete;

            baRef.ExecuteProgress += Bootstrapper_ExecuteProgress;
            baRef.CacheAcquireProgress += Bootstrapper_CacheAcquireProgress;
            baRef.CacheComplete += Bootstrapper_CacheComplete;
            baRef.ExecuteMsiMessage += Bootstrapper_ExecuteMsiMessage;
            baRef.RestartRequired += Bootstrapper_RestartRequired;
            baRef.Shutdown += Bootstrapper_Shutdown;
            baRef.ResolveSource += Bootstrapper_ResolveSource;
            baRef.Error += Bootstrapper_Error;
            baRef.ApplyPhaseCount += Bootstrapper_ApplyPhaseCount;
        }

        /// <summary>
        /// Logs the failing package, the error code and the message, and exposes the message
        /// through ErrorMessage. It does not change State or e.Result.
        /// </summary>
        private void Bootstrapper_Error(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            ViewClientBA.LogMessage(string.Format("Pacakge {0} encountered an error: ({1}) {2}",
                e.PackageId, e.ErrorCode, e.ErrorMessage), ViewClientBA.GetMethodName());
            // The setter raises ErrorMessage so a bound view refreshes.
            ErrorMessage = e.ErrorMessage;
        }

        private void SetupCustomCommands()
        {
            CancelCommand = new ExecuteCancelCommand();
            CustomizeInstallCommand = new ExecuteCustomizeInstallCommand();
            FinishCommand = new ExecuteFinishCommand();
            InstallCommand = new ExecuteInstallCommand();
            LaunchCommand = new ExecuteLaunchCommand();
            PromptForRestartCommand = new ExecutePromptForRestartCommand();
            RebootPromptCancelCommand = new ExecuteRebootPromptCancelCommand();
            RebootPromptRebootCommand = new ExecuteRebootPromptRebootCommand();
            RepairCommand = new ExecuteRepairCommand();
            UninstallCommand = new ExecuteUninstallCommand();
        }

        /// <summary>
        /// Returns true, and marks the run as an upgrade, on the first installed product under any
        /// legacy upgrade code whose name equals WswcProductName; the remaining codes are not
        /// queried. Returns false when no such product is found, which lets DetectComplete go on to
        /// SetUpgradeForClient.
        /// </summary>
        private bool SetUpgradeForWswc()
        {
            foreach (string upgradeCode in wswcUpgradeCodes)
            {
                // GetRelatedProducts yields the installed MSI products registered under this
                // upgrade code.
                IEnumerable<ProductInstallation> relatedProducts = ProductInstallation.GetRelatedProducts(upgradeCode);
                foreach (ProductInstallation relatedProduct in relatedProducts)
                {
                    if (relatedProduct.ProductName == WswcProductName)
                    {
                        ViewClientBA.LogMessage("Setting upgrade = true for WSWC: " + upgradeCode, ViewClientBA.GetMethodName());
                        upgrade = true;
                        InstallButtonText = Resources.Upgrade;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Scans installed products under ClientUpgradeCode. For each product with one of the two
        /// client names, a version not newer than this bundle marks an upgrade and a newer one
        /// marks a downgrade. With several matching products both flags can end up set, and no
        /// product stops the loop.
        /// </summary>
        private void SetUpgradeForClient()
        {
            IEnumerable<ProductInstallation> relatedProducts = ProductInstallation.GetRelatedProducts(ClientUpgradeCode);
            foreach (ProductInstallation relatedProduct in relatedProducts)
            {
                ViewClientBA.LogMessage("Related Product: " + relatedProduct.ProductName, ViewClientBA.GetMethodName());
                ViewClientBA.LogMessage("Related ProductCode: " + relatedProduct.ProductCode, ViewClientBA.GetMethodName());
                ViewClientBA.LogMessage("Related ProductVersion: " + relatedProduct.ProductVersion, ViewClientBA.GetMethodName());
                if (relatedProduct.ProductName == EvteToClientProductName || relatedProduct.ProductName == RenvivanClientProductName)
                {
                    // CompareProductVersions returns 1 or 0 when the installed version is lower
                    // than or equal to the bundle's by major.minor.build, so > -1 means install
                    // over it. Example: installed 8.5.0 against bundle 8.6.0 gives 1, an upgrade;
                    // installed 8.7.0 gives -1, a downgrade.
                    if (CompareProductVersions(relatedProduct.ProductVersion, ViewClientBA.Model.Version) > -1)
                    {
                        ViewClientBA.LogMessage("Setting upgrade = true", ViewClientBA.GetMethodName());
                        upgrade = true;
                        InstallButtonText = Resources.Upgrade;
                    }
                    else
                    {
                        // Only the flag is set here; unlike DetectRelatedBundle, this path neither
                        // sets a final result nor cancels.
                        ViewClientBA.LogMessage("Setting downgrade = true", ViewClientBA.GetMethodName());
                        downgrade = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sets every bindable option to its default. Several setters write through to
        /// ViewClientBA.Model, so the model holds these values too.
        /// </summary>
        private void InitializeDefaultValues()
        {
            // The default location may later be replaced by the registry's ClientInstallPath and
            // then by INSTALLDIR from the command line.
            INSTALLDIR = ViewClientBA.Model.DefaultLocation;
            USBEnabled = true;
            TSSOEnabled = true;
            URLRedirectionAvailable = false;
            URLRedirectionEnabled = false;
            UNCRedirectionAvailable = false;
            UNCRedirectionEnabled = false;
            IPv4Enabled = true;
            IPv6Enabled = false;
            DualEnabled = false;
            LoginMenuEnabled = true;
            LoginDefaultEnabled = false;
            // FIPS is offered only when the system check reports it on; FIPSEnabled still starts
            // false either way.
            if(FIPS.Check_FIPS_On_System() == false)
            {
                FIPSAvailable = false;
            }
            else
            {
                FIPSAvailable = true;
            }
            FIPSEnabled = false;
            // Clears the model's server through the property, so only a registry or command-line
            // value fills it.
            Server = null;
            // HTML5 MMR starts selected; a stored choice or INSTALL_HTML5MMR can turn it off.
            HTML5MMRSelected = true;
            TeamsRedirSelected = true;
            // Starts unselected. An auto-start hznprotect service or KEYLOGGER_BLOCKING_ENABLED=1
            // can turn it on.
            HznProtectSelected = false;
            FailureEnabled = false;
        }

        /// <summary>
        /// Reads the state of an existing installation. Installed MSI feature states can only turn
        /// features off. Registry values then set the directory, IP protocol, server, the two
        /// login-as-current-user options, FIPS, redirection availability, Secure Boot, the previous
        /// version, HTML5 MMR and hznprotect. A value missing from the registry leaves the default
        /// in place.
        /// </summary>
        private void PopulateExistingConfiguration()
        {
            string stringValue;
            IEnumerable<ProductInstallation> relatedProducts = ProductInstallation.GetRelatedProducts(ClientUpgradeCode);
            foreach (ProductInstallation relatedProduct in relatedProducts)
            {
                if (relatedProduct.ProductName == EvteToClientProductName || relatedProduct.ProductName == RenvivanClientProductName)
                {
                    // Features of every installed product with a matching client name are checked;
                    // when there are several, any of them reporting Absent turns the option off.
                    foreach (FeatureInstallation installedFeature in relatedProduct.Features)
                    {
                        // Only an Absent feature changes anything; present or unknown features
                        // keep the defaults.
                        if ("USB" == installedFeature.FeatureName && installedFeature.State == Microsoft.Deployment.WindowsInstaller.InstallState.Absent)
                        {
                            USBEnabled = false;
                        }
                        if ("TSSO" == installedFeature.FeatureName && installedFeature.State == Microsoft.Deployment.WindowsInstaller.InstallState.Absent)
                        {
                            TSSOEnabled = false;
                        }
                        if ("URLRedirection" == installedFeature.FeatureName && installedFeature.State == Microsoft.Deployment.WindowsInstaller.InstallState.Absent)
                        {
                            URLRedirectionEnabled = false;
                        }
                        if ("UNCRedirection" == installedFeature.FeatureName && installedFeature.State == Microsoft.Deployment.WindowsInstaller.InstallState.Absent)
                        {
                            UNCRedirectionEnabled = false;
                        }
                    }
                }
            }
            // ClientInstallPath is looked up under the first path and, through the helper, under
            // the second.
            stringValue = Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, RenvivanVdmRegPath, EvteToVdmRegPath, "ClientInstallPath");
            if (stringValue != null)
            {
                ViewClientBA.LogMessage("ClientInstallPath = " + stringValue, ViewClientBA.GetMethodName());
                // A recorded legacy default directory is replaced by the current default directory
                // string, so an upgrade moves out of the old folder, while any other path is kept.
                // The comparison is exact, trailing backslash included.
                if (stringValue == "C:\\Program Files\\EvteTo\\EvteTo Horizon View Client\\")
                {
                    stringValue = "C:\\Program Files\\Renvivan\\Renvivan Horizon Client\\";
                }
                INSTALLDIR = stringValue;
            }
            // IpProtocolUsage must equal "IPv4", "IPv6" or "Dual" exactly, case included; any
            // other value leaves the IPv4 default.
            stringValue = Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, RenvivanVdmClientRegPath, EvteToVdmClientRegPath, "IpProtocolUsage");
            if (stringValue != null)
            {
                ViewClientBA.LogMessage("IpProtocolUsage = " + stringValue, ViewClientBA.GetMethodName());
                if ("IPv4" == stringValue)
                {
                    IPv4Enabled = true;
                    IPv6Enabled = false;
                    DualEnabled = false;
                }
                else if ("IPv6" == stringValue)
                {
                    IPv4Enabled = false;
                    IPv6Enabled = true;
                    DualEnabled = false;
                }
                else if ("Dual" == stringValue)
                {
                    IPv4Enabled = false;
                    IPv6Enabled = false;
                    DualEnabled = true;
                }
            }
            // MRBroker becomes the default server through the Server property, which stores it in
            // the model.
            stringValue = Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, RenvivanVdmClientRegPath, EvteToVdmClientRegPath, "MRBroker");
            if (stringValue != null)
            {
                ViewClientBA.LogMessage("MRBroker = " + stringValue, ViewClientBA.GetMethodName());
                Server = stringValue;
            }
            // Exactly "1" turns the option on; any other value present turns it off, and a missing
            // value keeps the default.
            stringValue = Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, "SOFTWARE\\Renvivan\\Horizon\\Client\\Security", "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM\\Client\\Security", "LogInAsCurrentUser_Default");
            if (stringValue != null)
            {
                ViewClientBA.LogMessage("LogInAsCurrentUser_Default = " + stringValue, ViewClientBA.GetMethodName());
                if ("1" == stringValue)
                {
                    LoginDefaultEnabled = true;
                }
                else
                {
                    LoginDefaultEnabled = false;
                }
            }
            stringValue = Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, "SOFTWARE\\Renvivan\\Horizon\\Client\\Security", "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM\\Client\\Security", "LogInAsCurrentUser_Display");
            if (stringValue != null)
            {
                ViewClientBA.LogMessage("LogInAsCurrentUser_Display = " + stringValue, ViewClientBA.GetMethodName());
                if ("1" == stringValue)
                {
                    LoginMenuEnabled = true;
                }
                else
                {
                    LoginMenuEnabled = false;
                }
            }
            // Read only when FIPS is available, so a stored VDM_FIPS_ENABLED=1 is ignored on a
            // system without FIPS mode.
            if (FIPSAvailable)
            {
                stringValue = Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, RenvivanInstallerRegPath, EvteToInstallerRegPath, "VDM_FIPS_ENABLED");
                if (stringValue != null)
                {
                    ViewClientBA.LogMessage("VDM_FIPS_ENABLED = " + stringValue, ViewClientBA.GetMethodName());
                    if ("1" == stringValue)
                    {
                        FIPSEnabled = true;
                    }
                    else
                    {
                        FIPSEnabled = false;
                    }
                }
            }
            // check installer property if URLRedirection feature was installed on this machine.
            stringValue = Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, RenvivanInstallerRegPath, EvteToInstallerRegPath, "URL_FILTERING_ENABLED");
            // A flag of "1" makes URL redirection both offered and selected; any other value
            // leaves it hidden and off.
            if (stringValue != null)
            {
                if ("1" == stringValue)
                {
                    URLRedirectionAvailable = true;
                    URLRedirectionEnabled = true;
                }
            }
            // check if URLRedirection be installed by View Agent.
            if (Environment.Is64BitOperatingSystem)
            {
                // The Origin value is read from the 64-bit registry view on 64-bit Windows and
                // from the 32-bit view otherwise, first under the first key and then under the
                // second.
                stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, "SOFTWARE\\Renvivan\\Horizon\\URLRedirection", "Origin");
                if (stringValue == null)
                {
                    stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM\\URLRedirection", "Origin");
                }
            }
            else
            {
                stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry32, "SOFTWARE\\Renvivan\\Horizon\\URLRedirection", "Origin");
                if (stringValue == null)
                {
                    stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry32, "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM\\URLRedirection", "Origin");
                }
            }
            if (stringValue != null)
            {
                // Only the exact value "Agent" counts; other origins leave the flag false.
                if ("Agent" == stringValue)
                {
                    URLRedirectionAlreadyInstalledByViewAgent = true;
                }
            }
            // check installer property if UNCRedirection feature was installed on this machine.
            stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry32, RenvivanInstallerRegPath, "ENABLE_UNC_REDIRECTION");
            // Unlike the URL flag, the UNC flag is read explicitly from the 32-bit view, trying
            // each installer path in turn.
            if (stringValue == null)
            {
                stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry32, EvteToInstallerRegPath, "ENABLE_UNC_REDIRECTION");
            }
            if (stringValue != null)
            {
                if ("1" == stringValue)
                {
                    UNCRedirectionAvailable = true;
                    UNCRedirectionEnabled = true;
                }
            }
            // check if UNCRedirection be installed by View Agent.
            if (Environment.Is64BitOperatingSystem)
            {
                // Same Origin lookup as for URL redirection: the 64-bit or 32-bit view chosen by
                // the OS bitness, with the first key tried before the second.
                stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, "SOFTWARE\\Renvivan\\Horizon\\UNCRedirection", "Origin");
                if (stringValue == null)
                {
                    stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM\\UNCRedirection", "Origin");
                }
            }
            else
            {
                stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry32, "SOFTWARE\\Renvivan\\Horizon\\UNCRedirection", "Origin");
                if (stringValue == null)
                {
                    stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry32, "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM\\UNCRedirection", "Origin");
                }
            }
            if (stringValue != null)
            {
                if ("Agent" == stringValue)
                {
                    UNCRedirectionAlreadyInstalledByViewAgent = true;
                }
            }
            // Secure Boot counts as on only when UEFISecureBootEnabled reads "1"; a missing or
            // different value leaves it false.
            stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Default, "SYSTEM\\CurrentControlSet\\Control\\SecureBoot\\State", "UEFISecureBootEnabled");
            if (stringValue != null)
            {
                if ("1" == stringValue)
                {
                    SecureBootEnabled = true;
                }
            }

            // check existing client version.
            stringValue = Registry.ReadRegistryValueWithLegacy(RegistryHive.LocalMachine, RenvivanVdmClientRegPath, EvteToVdmClientRegPath, "Version");
            // Kept as the raw string; nothing in this class compares it.
            if (stringValue != null)
            {
                PreviousClientVersion = stringValue;
            }

            // The HTML5 MMR choice recorded by PlanPackageBegin during the previous install is
            // read first from the installer key, trying each path in turn.
            stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Default, RenvivanInstallerRegPath, InstalledHTML5MMRSupportRegValue);
            if (stringValue == null)
            {
                stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Default, EvteToInstallerRegPath, InstalledHTML5MMRSupportRegValue);
            }
            if (stringValue != null)
            {
                if ("1" == stringValue)
                {
                    HTML5MMRSelected = true;
                }
                else
                {
                    HTML5MMRSelected = false;
                }
            }
            else
            {
                // When no top-level value exists, each subkey of the second installer key is
                // searched in the 64-bit view, and the first subkey holding the value wins. If
                // none holds it, HTML5 MMR stays selected from the defaults.
                const string EvteToInstallerBaseRegPath = EvteToInstallerRegPath + "\\";
                string[] subKeyNames = Registry.GetSubKeyNames(RegistryHive.LocalMachine, RegistryView.Registry64, EvteToInstallerRegPath);
                foreach (string subKey in subKeyNames)
                {
                    Dictionary<string, string> subKeyValues = new Dictionary<string, string>();
                    // Subkeys for which GetAllKeyValues returns false are skipped.
                    if (Registry.GetAllKeyValues(RegistryHive.LocalMachine, RegistryView.Registry64, EvteToInstallerBaseRegPath + subKey, subKeyValues))
                    {
                        if (subKeyValues.ContainsKey(InstalledHTML5MMRSupportRegValue))
                        {
                            // Only "1" selects; any other stored string unselects.
                            HTML5MMRSelected = "1" == subKeyValues[InstalledHTML5MMRSupportRegValue];
                            ViewClientBA.LogMessage(InstalledHTML5MMRSupportRegValue + " found in " + EvteToInstallerBaseRegPath + subKey + ", HTML5 MMR will be " + (HTML5MMRSelected ? "selected" : "unselected"), ViewClientBA.GetMethodName());
                            // Stops at the first subkey that has the value, so later subkeys
                            // cannot override it.
                            break;
                        }
                    }
                }
            }

            // The service's Start value decides the preselection: "1" selects, anything else
            // unselects, and a missing value keeps the default of unselected.
            if (HznProtectCanSelect)
            {
                stringValue = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, "SYSTEM\\CurrentControlSet\\Services\\hznprotect\\", "Start");
                if (stringValue != null)
                {
                    if (stringValue == "1")
                    {
                        ViewClientBA.LogMessage("Existing hznprotect is auto-start.", ViewClientBA.GetMethodName());
                        HznProtectSelected = true;
                    }
                    else
                    {
                        ViewClientBA.LogMessage("Existing hznprotect is not auto-start.", ViewClientBA.GetMethodName());
                        HznProtectSelected = false;
                    }
                }
                else
                {
                    ViewClientBA.LogMessage("hznprotect not installed.", ViewClientBA.GetMethodName());
                }
            }
            else
            {
                ViewClientBA.LogMessage("hznprotect not supported.", ViewClientBA.GetMethodName());
            }
        }

        /// <summary>
        /// Applies each command-line argument in order, so a later occurrence of a property
        /// overrides an earlier one. Names are matched case-insensitively. Values are compared
        /// case-sensitively, except the ADDLOCAL and REMOVE lists and the ALL keyword, which are
        /// upper-cased first. Unrecognised names are logged and ignored.
        /// </summary>
        private void ParseCommandLine()
        {
            foreach (string argument in ViewClientBA.Model.Command.GetCommandLineArgs())
            {
                // Splits at the first '=' only, so a value may itself contain '='. Example:
                // "VDM_SERVER=a=b" yields the name VDM_SERVER and the value "a=b".
                string[] splittedArgument = argument.Split(new char[] { '=' }, 2);
                switch (splittedArgument[0].ToUpper())
                {
                    case "/X":
                    case "/EXTRACT":
                        ViewClientBA.LogMessage("Extracting bundle contents", ViewClientBA.GetMethodName());
                        // Extraction runs at once, while parsing, and Extracting records that it
                        // ran.
                        ExtractFiles.Extract(ViewClientBA.Model.Bootstrapper);
                        Extracting = true;
                        break;
                    case "INSTALLDIR":
                        {
                            // Surrounding quotes are trimmed. An empty result keeps the earlier
                            // directory and leaves isInstallDirByCLI false.
                            string dir = splittedArgument[1].Trim('"');
                            if (!string.IsNullOrEmpty(dir))
                            {
                                INSTALLDIR = dir;
                                isInstallDirByCLI = true;
                            }
                            break;
                        }
                    case "VDM_IP_PROTOCOL_USAGE":
                        // Values are matched with exact case, so "ipv6" changes nothing; unknown
                        // values leave the current protocol flags untouched.
                        if ("IPv6" == splittedArgument[1])
                        {
                            IPv4Enabled = false;
                            IPv6Enabled = true;
                            DualEnabled = false;
                        }
                        else if ("IPv4" == splittedArgument[1])
                        {
                            IPv4Enabled = true;
                            IPv6Enabled = false;
                            DualEnabled = false;
                        }
                        else if ("Dual" == splittedArgument[1])
                        {
                            IPv4Enabled = false;
                            IPv6Enabled = false;
                            DualEnabled = true;
                        }
                        break;
                    case "VDM_FIPS_ENABLED":
                        // Without FIPS mode on the system the property is logged and ignored,
                        // whatever its value.
                        if (FIPSAvailable == false)
                        {
                            ViewClientBA.LogMessage("WARNING: FIPS cryptography is not enabled on this machine", ViewClientBA.GetMethodName());
                            break;
                        }
                        // Only "1" and "0" change the flag; other values keep the registry or
                        // default choice.
                        if ("1" == splittedArgument[1])
                        {
                            FIPSEnabled = true;
                        }
                        else if ("0" == splittedArgument[1])
                        {
                            FIPSEnabled = false;
                        }
                        break;
                    // Taken verbatim, including an empty value, and stored in the model through
                    // Server.
                    case "VDM_SERVER":
                        Server = splittedArgument[1];
                        break;
                    case "LOGINASCURRENTUSER_DISPLAY":
                        {
                            // Only exact "1" or "0" change the menu option; anything else is
                            // ignored.
                            if ("1" == splittedArgument[1])
                            {
                                LoginMenuEnabled = true;
                            }
                            else if ("0" == splittedArgument[1])
                            {
                                LoginMenuEnabled = false;
                            }
                            break;
                        }
                    case "LOGINASCURRENTUSER_DEFAULT":
                        {
                            if (splittedArgument[1] == "1")
                            {
                                LoginDefaultEnabled = true;
                            }
                            else if ("0" == splittedArgument[1])
                            {
                                LoginDefaultEnabled = false;
                            }
                            break;
                        }
                    // ADDLOCAL is a complete list: USB and TSSO are first turned off, then ALL or
                    // each named feature turns them back on. Example: "ADDLOCAL=usb" leaves USB on
                    // and TSSO off, and any other name is only logged.
                    case "ADDLOCAL":
                        USBEnabled = false;
                        TSSOEnabled = false;

                        if ("ALL" == splittedArgument[1].ToUpper())
                        {
                            USBEnabled = true;
                            TSSOEnabled = true;
                        }
                        else
                        {
                            string[] feature = splittedArgument[1].Split(',');
                            for (int i = 0; i < feature.Length; i++)
                            {
                                if (feature[i].ToUpper() == "USB")
                                {
                                    USBEnabled = true;
                                }
                                else if (feature[i].ToUpper() == "TSSO")
                                {
                                    TSSOEnabled = true;
                                }
                                else
                                {
                                    ViewClientBA.LogMessage("Unrecognized feature \"" + feature[i] + "\"", ViewClientBA.GetMethodName());
                                }
                            }
                        }
                        break;
                    // REMOVE only turns features off, and names not listed keep their flags.
                    // Example: "REMOVE=ThinPrint,Scanner" clears installThinprint and
                    // installScanner, which PlanPackageBegin and PlanMsiFeature then read.
                    case "REMOVE":
                        {
                            // To be compatible with below arguments.
                            //    REMOVE=VMwScannerRedir
                            //    REMOVE=ThinPrint
                            //    REMOVE=Scanner
                            //    REMOVE=FolderRedirection
                            string[] categories = splittedArgument[1].Split(',');
                            for (int i = 0; i < categories.Length; i++)
                            {
                                switch (categories[i].ToUpper())
                                {
                                    case "THINPRINT":
                                        installThinprint = false;
                                        break;
                                    case "SCANNER":
                                        installScanner = false;
                                        break;
                                    case "VMWSCANNERREDIR":
                                        installVmwScannerRedir = false;
                                        break;
                                    case "FOLDERREDIRECTION":
                                        installFolderRedirection = false;
                                        break;
                                    case "SERIALPORT":
                                        installSerialPort = false;
                                        break;
                                    case "DEEMAGENT":
                                        installDeemAgent = false;
                                        // Besides the local flag, the Burn string variable named
                                        // by Model.INSTALL_DEEM_AGENT is set to "0", so the engine
                                        // also sees the choice.
                                        ViewClientBA.Model.Bootstrapper.Engine.StringVariables[Model.INSTALL_DEEM_AGENT] = "0";
                                        break;
                                    default:
                                        ViewClientBA.LogMessage("Unrecognized feature \"" + categories[i] + "\"", ViewClientBA.GetMethodName());
                                        break;
                                }
                            }
                            break;
                        }
                    // Only "0" is acted on; other values keep the model's setting.
                    case "VDM_INSTALLER_CHECKS":
                        if ("0" == splittedArgument[1])
                        {
                            ViewClientBA.Model.VdmInstallerChecks = 0;
                        }
                        break;
                    case "URL_FILTERING_ENABLED":
                        if ("1" == splittedArgument[1])
                        {
                            // Writes the model value directly and then the same value again
                            // through URLRedirectionEnabled, which also raises the change
                            // notification; availability is turned on so the option is shown.
                            ViewClientBA.Model.URLRedirection = 1;
                            URLRedirectionAvailable = true;
                            URLRedirectionEnabled = true;
                        }
                        break;
                    case "ENABLE_UNC_REDIRECTION":
                        if ("1" == splittedArgument[1])
                        {
                            // Same as the URL case: the model, availability and selection all
                            // become on.
                            ViewClientBA.Model.UNCRedirection = 1;
                            UNCRedirectionAvailable = true;
                            UNCRedirectionEnabled = true;
                        }
                        break;
                    // Any value other than "0" turns the shortcut on.
                    case "DESKTOP_SHORTCUT":
                        if ("0" == splittedArgument[1])
                        {
                            ViewClientBA.Model.DesktopShortcut = 0;
                        }
                        else
                        {
                            ViewClientBA.Model.DesktopShortcut = 1;
                        }
                        break;
                    case "STARTMENU_SHORTCUT":
                        if ("0" == splittedArgument[1])
                        {
                            ViewClientBA.Model.StartMenuShortcut = 0;
                        }
                        else
                        {
                            ViewClientBA.Model.StartMenuShortcut = 1;
                        }
                        break;
                    // Any value other than "1" stores "0", so the variable is always one of the
                    // two strings.
                    case "SKIP_DOTNET_RUNTIME_INSTALL":
                        if ("1" == splittedArgument[1])
                        {
                            // Set to "1" as the value of Burn variable "SKIP_DOTNET_RUNTIME_INSTALL".
                            ViewClientBA.Model.SkipDotnetRuntimeInstall = "1";
                        }
                        else
                        {
                            ViewClientBA.Model.SkipDotnetRuntimeInstall = "0";
                        }
                        break;
                    // Stored as the strings "true" and "false"; only "0" disables.
                    case "AUTO_UPDATE_ENABLED":
                        if ("0" == splittedArgument[1])
                        {
                            ViewClientBA.Model.AutoUpdateEnabled = "false";
                        }
                        else
                        {
                            ViewClientBA.Model.AutoUpdateEnabled = "true";
                        }
                        break;
                    // The display language changes only when the value exactly matches an entry of
                    // Model.SupportedLanguages; otherwise the argument is ignored without a log
                    // line.
                    case "TRANSFORMS":
                        string[] languages = Model.SupportedLanguages;
                        for (int i = 0; i < languages.Length; ++i)
                        {
                            if (languages[i].Equals(splittedArgument[1]))
                            {
                                ViewClientBA.LogMessage("Changing display language to: " + splittedArgument[1], ViewClientBA.GetMethodName());
                                ViewClientBA.Model.UILanguage = splittedArgument[1];
                            }
                        }
                        break;
                    // Any value other than "1" unselects, overriding the choice read from the
                    // registry.
                    case "INSTALL_HTML5MMR":
                        if ("1" == splittedArgument[1])
                        {
                            HTML5MMRSelected = true;
                        }
                        else
                        {
                            HTML5MMRSelected = false;
                        }
                        break;
                    // Routed through HznProtectSelected, whose setter keeps it false on
                    // unsupported systems even for "1".
                    case "KEYLOGGER_BLOCKING_ENABLED":
                        if ("1" == splittedArgument[1])
                        {
                            HznProtectSelected = true;
                        }
                        else
                        {
                            HznProtectSelected = false;
                        }
                        break;
                    // The name is logged upper-cased, as it was matched.
                    default:
                        ViewClientBA.LogMessage("Cannot recognize property \"" + splittedArgument[0].ToUpper() + "\"", ViewClientBA.GetMethodName());
                        break;
                }
            }
        }

        private static int CompareProductVersions(Version v1, Version v2)
        {
            // Return 1 if v1 < v2
            // Return 0 if v1 = v2
            // Return -1 if v1 > v2
            if (v1.Major < v2.Major || (v1.Major == v2.Major && v1.Minor < v2.Minor) || (v1.Major == v2.Major && v1.Minor == v2.Minor && v1.Build < v2.Build))
            {
                // Lower major, or the same major with a lower minor, or the same major and minor
                // with a lower build.
                return 1;
            }
            else if (v1.Major == v2.Major && v1.Minor == v2.Minor && v1.Build == v2.Build)
            {
                return 0;
            }
            else
            {
                // Reached when v1 is higher in the first of the three parts that differs.
                return -1;
            }
        }

        // Installation from old client version (v8.5.0 or below) requires default installation path switching on win64 environment.
        private bool ChangeToDefaultInstallPathRequired(Version installedVersion)
        {
            // Moving a legacy default path applies only to 64-bit installs.
            if (!ViewClientBA.Model.IsWin64)
            {
                return false;
            }
            // -installdir for custom install path is not specified.
            if (isInstallDirByCLI)
            {
                // An explicit command-line directory is never overridden.
                return false;
            }
            // Installed version is 8.6.0. or above.
            if (installedVersion >= new Version(8, 6))
            {
                // Example: an installed 8.5.0 is below new Version(8, 6) and goes on to the path
                // check, while 8.6.0 stops here.
                return false;
            }
            // Previous install location is the default installation path for legacy.
            return INSTALLDIR.TrimEnd('\\') == ViewClientBA.Model.LegacyDefaultLocation.TrimEnd('\\');
        }

        /// <summary>
        /// Replaces any directory taken from the registry with the model's default. In this class
        /// it is called only from DetectRelatedBundle, after ChangeToDefaultInstallPathRequired
        /// returns true.
        /// </summary>
        private void ChangeToDefaultInstallPath()
        {
            INSTALLDIR = ViewClientBA.Model.DefaultLocation;
            ViewClientBA.LogMessage("Change to default installation path " + INSTALLDIR, ViewClientBA.GetMethodName());
        }

        /// <summary>
        /// First detect callback, which sets the requested action and the initial screen. An
        /// installed bundle leads to Present for an uninstall command and to Maintained for
        /// anything else. When nothing is installed, uninstall, modify and repair fail, and any
        /// other action plans a fresh install with state Absent.
        /// </summary>
        private void Bootstrapper_DetectBegin(object sender, DetectBeginEventArgs e)
        {
            if (e.Installed)
            {
                if (LaunchAction.Uninstall == ViewClientBA.Model.Command.Action)
                {
                    ViewClientBA.Model.RequestedAction = LaunchAction.Uninstall;
                    State = InstallState.Present;
                }
                else
                {
                    // No action is chosen yet; the Maintained state turns on MaintenanceEnabled
                    // instead.
                    ViewClientBA.Model.RequestedAction = LaunchAction.Unknown;
                    State = InstallState.Maintained;
                }
            }
            else
            {
                if (LaunchAction.Uninstall == ViewClientBA.Model.Command.Action ||
                    LaunchAction.Modify == ViewClientBA.Model.Command.Action ||
                    LaunchAction.Repair == ViewClientBA.Model.Command.Action)
                {
                    ViewClientBA.LogMessage("ERROR: Can't uninstall or change the product if it isn't already installed.", ViewClientBA.GetMethodName());
                    // Outside full display, the Failed setter shuts the dispatcher down at once.
                    State = InstallState.Failed;
                }
                else
                {
                    // Install must be set here, because DetectRelatedBundle does nothing unless
                    // RequestedAction is Install.
                    ViewClientBA.Model.RequestedAction = LaunchAction.Install;
                    State = InstallState.Absent;
                }
            }
        }

        /// <summary>
        /// Runs for each related bundle the engine finds, and only while installing. An Upgrade
        /// relation whose version is not above this bundle's marks an upgrade and remembers its id.
        /// A higher version is a downgrade: it is recorded as ERROR_PRODUCT_VERSION and cancels
        /// detection unless the display is full.
        /// </summary>
        private void Bootstrapper_DetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            if (LaunchAction.Install != ViewClientBA.Model.RequestedAction)
            {
                ViewClientBA.LogMessage("Not attempting an install or upgrade, skipping.", ViewClientBA.GetMethodName());
                return;
            }
            if (RelationType.Upgrade == e.RelationType)
            {
                if (CompareProductVersions(e.Version, ViewClientBA.Model.Version) > -1)
                {
                    upgrade = true;
                    relatedBundleId = e.ProductCode;
                    InstallButtonText = Resources.Upgrade;
                    // Uses the related bundle's version to decide whether a legacy default
                    // directory must move to the current default.
                    if (ChangeToDefaultInstallPathRequired(e.Version))
                    {
                        ChangeToDefaultInstallPath();
                    }
                }
                else
                {
                    downgrade = true;
                    ViewClientBA.LogMessage("ERROR: Downgrade detected, exiting the install.", ViewClientBA.GetMethodName());
                    // Stored as the final result; a later ApplyComplete would overwrite it with
                    // the engine's status.
                    ViewClientBA.Model.FinalResult = Model.ERROR_PRODUCT_VERSION;
                    // In full display, State and e.Result are left unchanged and only the flag and
                    // final result are set.
                    if (Display.Full != ViewClientBA.Model.Command.Display)
                    {
                        State = InstallState.Cancelled;
                        e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                    }
                }
            }
        }

        /// <summary>
        /// For the .NET Windows Desktop Runtime package, finds the highest installed patch of the
        /// model's runtime major version and stores it in Model.DotnetRuntimePatch, -1 when none
        /// exists. Other packages are ignored. Any exception, such as dotnet.exe being absent, is
        /// logged and leaves the patch unchanged.
        /// </summary>
        private void Bootstrapper_DetectPackageBegin(object sender, DetectPackageBeginEventArgs e)
        {
            if (e.PackageId == "DotNetWindowsDesktopRuntime")
            {
                try
                {
                    // Log the instruction to skip the integrated .NET Windows Desktop Runtime installation.
                    if (ViewClientBA.Model.SkipDotnetRuntimeInstall == "1")
                    {
                        ViewClientBA.LogMessage("SKIP_DOTNET_RUNTIME_INSTALL is set to 1, integrated .NET runtime is deliberately skipped.", ViewClientBA.GetMethodName());
                    }

                    // Find the install location of the .NET runtime.
                    string dotnetHome = Registry.ReadRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry32,
                        @"SOFTWARE\dotnet\Setup\InstalledVersions\x64", "InstallLocation");
                    // The x64 install location is read from the 32-bit registry view; an absent or
                    // empty value falls back to the dotnet folder under Model.ProgramFiles.
                    if (string.IsNullOrEmpty(dotnetHome))
                    {
                        // Use default %ProgramFiles%\dotnet.
                        dotnetHome = Path.Combine(ViewClientBA.Model.ProgramFiles, "dotnet");
                    }
                    // Folder whose version-named subdirectories confirm that a runtime listed by
                    // dotnet.exe is really on disk.
                    string targetRuntimePath = Path.Combine(dotnetHome, "shared", "Microsoft.WindowsDesktop.App");

                    // Execute dotnet --list-runtimes to list runtimes.
                    string dotnet = Path.Combine(dotnetHome, "dotnet.exe");
                    string arguments = "--list-runtimes";
                    // Standard output is redirected, which needs UseShellExecute false; the window
                    // stays hidden.
                    ProcessStartInfo startInfo = new ProcessStartInfo(dotnet, arguments)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    string stdout;
                    using (Process process = Process.Start(startInfo))
                    {
                        stdout = process.StandardOutput.ReadToEnd();
                        // WaitForExit is called only after stdout has been fully read. Reading first
                        // avoids a deadlock on a full output pipe, but a process that never closes
                        // stdout will block ReadToEnd before the 5 second limit applies. One still
                        // running after the limit is ended.
                        if (!process.WaitForExit(5000))
                        {
                            process.Kill();
                            ViewClientBA.LogMessage(dotnet + " " + arguments + " took longer than 5 seconds", ViewClientBA.GetMethodName());
                            // Returning here leaves DotnetRuntimePatch at its earlier value.
                            return;
                        }
                    }

                    // Empty result could mean 'dotnet.exe' returned something wrong or failed.
                    if (string.IsNullOrEmpty(stdout))
                    {
                        // An empty listing also returns early, without touching
                        // DotnetRuntimePatch.
                        ViewClientBA.LogMessage(dotnet + " " + arguments + " has no result", ViewClientBA.GetMethodName());
                        return;
                    }

                    // List all runtimes installed.
                    ViewClientBA.LogMessage(dotnet + " " + arguments + ":\r\n" + stdout, ViewClientBA.GetMethodName());

                    int dotnetRuntimeMajorVer = ViewClientBA.Model.DotnetRuntimeMajorVer;
                    // -1 marks that no matching runtime was found.
                    int detectedRuntimePatch = -1;

                    // Check if the target runtime is already installed.
                    string installedVersionPattern = string.Format(@"Microsoft\.WindowsDesktop\.App\s{0}\.0\.(\d+)", dotnetRuntimeMajorVer);
                    // With a major of 8, for example, the pattern matches
                    // "Microsoft.WindowsDesktop.App 8.0.12" and captures 12. Only x.0.patch
                    // versions of that major match, so 8.1.0 or 9.0.1 are skipped.
                    foreach (Match match in Regex.Matches(stdout, installedVersionPattern))
                    {
                        if (match.Groups.Count >= 2)
                        {
                            int runtimePatchCandidate;
                            if (int.TryParse(match.Groups[1].Value, out runtimePatchCandidate))
                            {
                                // A listed patch counts only when its folder, such as
                                // shared\Microsoft.WindowsDesktop.App\8.0.12, exists.
                                if (Directory.Exists(Path.Combine(targetRuntimePath, string.Format("{0}.0.{1}", dotnetRuntimeMajorVer, runtimePatchCandidate))))
                                {
                                    ViewClientBA.LogMessage(string.Format("{0} installed for x86.", match.Groups[0]), ViewClientBA.GetMethodName());
                                    // Keeps the highest patch. Example: matches for 8.0.5 and
                                    // 8.0.12 with both folders present give 12.
                                    detectedRuntimePatch = Math.Max(detectedRuntimePatch, runtimePatchCandidate);
                                }
                            }
                        }
                    }
                    // Stays -1 when nothing matches or no matching folder exists.
                    ViewClientBA.Model.DotnetRuntimePatch = detectedRuntimePatch;
                }
                catch (Exception ex)
                {
                    ViewClientBA.LogMessage(ex.Message, ViewClientBA.GetMethodName());
                }
            }
        }

        /// <summary>
        /// Copies each detected package state onto the matching entry of the model's bootstrapper
        /// data; PlanPackageBegin and PlanMsiFeature read it later.
        /// </summary>
        private void Bootstrapper_DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            foreach (BootstrapperApplicationData.Package package in ViewClientBA.Model.baData.Data.Packages)
            {
                if (package.Id == e.PackageId)
                {
                    package.State = e.State;
                    // Stops at the first matching Id, so a duplicate entry keeps its old state.
                    break;
                }
            }
        }

        /// <summary>
        /// After detection, a fresh install with no related bundle falls back to scanning installed
        /// MSI products: the legacy upgrade codes first, then the current client code only if none
        /// of them matched.
        /// </summary>
        private void Bootstrapper_DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            if ((InstallState.Absent == State) && (LaunchAction.Install == ViewClientBA.Model.Command.Action))
            {
                if (string.IsNullOrEmpty(relatedBundleId) && !SetUpgradeForWswc())
                {
                    SetUpgradeForClient();
                }
            }
        }

        /// <summary>
        /// Adjusts each package's requested state from the UI and command-line choices. Optional
        /// packages that are turned off get a request cast from their detected PackageState. The
        /// remaining packages record the planned request in the model, so PlanMsiFeature can tell
        /// which packages are being removed.
        /// </summary>
        private void Bootstrapper_PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // A cancel raised during detection stops planning at the first package.
            if (State == InstallState.Cancelled)
            {
                ViewClientBA.LogMessage("installation canceled", ViewClientBA.GetMethodName());
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                return;
            }
            // Registry writes made during planning go to the 64-bit view.
            RegistryView installView = RegistryView.Registry64;

            foreach (BootstrapperApplicationData.Package package in ViewClientBA.Model.baData.Data.Packages)
            {
                if (package.Id == e.PackageId)
                {
                    if (e.PackageId == "HTML5MMRx64")
                    {
                        if (!HTML5MMRSelected)
                        {
                            // Unselected: the request becomes the detected state cast to
                            // RequestState, replacing the engine's default request.
                            e.State = (RequestState)package.State;
                        }
                        // The choice is written at plan time for an install so that a later run's
                        // PopulateExistingConfiguration can restore it; an uninstall deletes it
                        // instead.
                        if (ViewClientBA.Model.RequestedAction == LaunchAction.Install)
                        {
                            Registry.WriteRegistryValue(RegistryHive.LocalMachine, installView, RenvivanInstallerRegPath,
                                    InstalledHTML5MMRSupportRegValue, HTML5MMRSelected ? "1" : "0");
                        }
                        if (ViewClientBA.Model.RequestedAction == LaunchAction.Uninstall)
                        {
                            Registry.DeleteRegistryValue(RegistryHive.LocalMachine, installView, RenvivanInstallerRegPath,
                                        InstalledHTML5MMRSupportRegValue);
                        }
                    }
                    else if (e.PackageId == "TEAMSREDIRx64")
                    {
                        if (!TeamsRedirSelected)
                        {
                            e.State = (RequestState)package.State;
                        }
                        if (ViewClientBA.Model.RequestedAction == LaunchAction.Install)
                        {
                            // Stored per bundle, under the provider-key subkey, unlike the HTML5
                            // MMR value; Shutdown deletes that subkey after an uninstall.
                            Registry.WriteRegistryValue(RegistryHive.LocalMachine, installView, RenvivanInstallerRegPath + "\\" + ViewClientBA.Model.WixBundleProviderKey,
                                        InstalledTeamsRedirSupportRegValue, TeamsRedirSelected ? "1" : "0");
                        }
                        if (ViewClientBA.Model.RequestedAction == LaunchAction.Uninstall)
                        {
                            Registry.DeleteRegistryValue(RegistryHive.LocalMachine, installView, RenvivanInstallerRegPath + "\\" + ViewClientBA.Model.WixBundleProviderKey,
                                                            InstalledTeamsRedirSupportRegValue);
                        }
                    }
                    else if (e.PackageId == "ThinPrintx64")
                    {
                        // Only a None request is overridden, so an explicit request for these
                        // optional packages stands.
                        if (e.State == RequestState.None && !installThinprint)
                        {
                            e.State = (RequestState)package.State;
                        }
                    }
                    else if (e.PackageId == "ScannerRedirx64")
                    {
                        if (e.State == RequestState.None && !installScanner)
                        {
                            e.State = (RequestState)package.State;
                        }
                    }
                    else if (e.PackageId == "VMwScannerRedirx64")
                    {
                        if (e.State == RequestState.None && !installVmwScannerRedir)
                        {
                            e.State = (RequestState)package.State;
                        }
                    }
                    else if (e.PackageId == "FolderRedirectionx64")
                    {
                        if (e.State == RequestState.None && !installFolderRedirection)
                        {
                            e.State = (RequestState)package.State;
                        }
                    }
                    else if (e.PackageId == "SerialPortx64")
                    {
                        if (e.State == RequestState.None && !installSerialPort)
                        {
                            e.State = (RequestState)package.State;
                        }
                    }
                    else if (e.State == RequestState.Absent)
                    {
                        package.State = PackageState.Absent;
                    }
                    else if (e.State == RequestState.Present)
                    {
                        package.State = PackageState.Present;
                    }
                    else
                    {
                        package.State = PackageState.Unknown;
                        // During an upgrade on 64-bit Windows, the listed packages that reach this
                        // branch get a Present request in both the model and the engine, even when
                        // the engine planned no change.
                        if (upgrade && Environment.Is64BitOperatingSystem)
                        {
                            if (e.PackageId == "ViewClientx64" || e.PackageId == "MediaEnginex64" || e.PackageId == "HTML5MMRx64" || e.PackageId == "TEAMSREDIRx64"
                                || e.PackageId == "HelpDeskToolx64")
                            {
                                package.State = PackageState.Present;
                                e.State = RequestState.Present;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets each MSI feature's request. A package marked Absent in the model, by detection or
        /// planning, gets all its features Absent. Otherwise each known feature follows its UI or
        /// command-line flag, and any other feature is installed locally.
        /// </summary>
        private void Bootstrapper_PlanMsiFeature(object sender, PlanMsiFeatureEventArgs e)
        {
            // A feature of an absent package stays absent.
            foreach (BootstrapperApplicationData.Package package in ViewClientBA.Model.baData.Data.Packages)
            {
                // Matched by package Id; the first matching Absent package ends the lookup.
                if (package.Id == e.PackageId && package.State == PackageState.Absent)
                {
                    e.State = FeatureState.Absent;
                    return;
                }
            }
            // Set feature state as selected on UI.
            switch (e.FeatureId)
            {
                // Feature ids are compared with exact case in this switch.
                case "TSSO":
                    if (TSSOEnabled)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                        break;
                case "USB":
                    if (USBEnabled)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                        break;
                case "URLRedirection":
                    if (URLRedirectionEnabled)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                        break;
                case "UNCRedirection":
                    if (UNCRedirectionEnabled)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                    break;
                case "ThinPrint":
                    if (installThinprint)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                    break;
                case "VMWScannerRedir":
                    if (installVmwScannerRedir)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                    break;
                case "Scanner":
                    if (installScanner)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                    break;
                case "FolderRedirection":
                    if (installFolderRedirection)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                    break;
                case "SerialPort":
                    if (installSerialPort)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                    break;
                // The TelemetryPlugin feature follows installDeemAgent, so both REMOVE=DEEMAGENT
                // and the ARM default turn it off.
                case "TelemetryPlugin":
                    if (installDeemAgent)
                        e.State = FeatureState.Local;
                    else
                        e.State = FeatureState.Absent;
                    break;
                // Features without a flag of their own are always requested Local.
                default:
                    e.State = FeatureState.Local;
                    break;
            }
        }

        /// <summary>
        /// A cancel raised during planning shuts the dispatcher down instead of applying; otherwise
        /// the model starts the apply step.
        /// </summary>
        private void Bootstrapper_PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            if (State == InstallState.Cancelled)
            {
                ViewClientBA.BootstrapperDispatcher.InvokeShutdown();
                return;
            }
            // Apply runs only after planning has finished, so every request set in the plan
            // handlers is in effect.
            ViewClientBA.Model.ApplyAction();
        }

        /// <summary>
        /// Switching to Applying shows the progress view and disables the install and uninstall
        /// buttons through the State setter.
        /// </summary>
        private void Bootstrapper_ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            State = InstallState.Applying;
        }

        /// <summary>
        /// Runs before each package. It cancels the package when the state is Cancelled or the
        /// engine already reports Error, then picks the status text and shows the package's display
        /// name.
        /// </summary>
        private void Bootstrapper_ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            lock (this)
            {
                // The lock pairs with the other cancel checks, so the state is read and the result
                // set together.
                if (State == InstallState.Cancelled || e.Result == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Error)
                {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                }
            }

            // The message is chosen in order: cancelling, then the Repair state, then upgrade,
            // then the requested action. When nothing matches, the previous message stays.
            if (State == InstallState.Cancelled)
            {
                Message = Resources.Cancelling;
            }
            else if (State == InstallState.Repair)
            {
                Message = Resources.Repairing;
            }
            else
            {
                if (upgrade)
                {
                    Message = Resources.Upgrading;
                }
                else if (LaunchAction.Install == ViewClientBA.Model.RequestedAction)
                {
                    Message = Resources.Installing;
                }
                else if (LaunchAction.Repair == ViewClientBA.Model.RequestedAction)
                {
                    Message = Resources.Repairing;
                }
                else if (LaunchAction.Uninstall == ViewClientBA.Model.RequestedAction)
                {
                    Message = Resources.Uninstalling;
                }
            }

            // All packages are checked, so with duplicate ids the last match wins.
            foreach (var pkg in ViewClientBA.Model.baData.Data.Packages)
            {
                if (pkg.Id.Equals(e.PackageId, StringComparison.Ordinal))
                {
                    InstallingPackage = pkg.DisplayName;
                }
            }

            // ShouldExecute false means the engine is running this package as rollback; only a log
            // line is written.
            if (!e.ShouldExecute)
            {
                ViewClientBA.LogMessage("Rolling back package " + e.PackageId, ViewClientBA.GetMethodName());
            }
        }

        // Executed after the install of every package.
        // A failed VC140 runtime package is reported, and the other packages are still installed.
        private void Bootstrapper_ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {
            // The whole check and update run under the lock shared with the other cancel handlers.
            lock (this)
            {
                bool vcFailed = false;
                // The uint is cast to int in the comparison, turning it into the negative signed
                // value that Status holds, so the bit patterns compare equal.
                uint productVersionError = 0x80070666;

                // Only this status on the vc_14_nonredist_x64 package is treated as non-fatal: a
                // warning is shown and the apply continues with the other packages.
                if (e.Status == (int)productVersionError && e.PackageId == "vc_14_nonredist_x64")
                {
                    vcFailed = true;
                    string caption = RenvivanClientProductName;
                    string runtimeName = "Renvivan-Internal VC140 release and debug x64 runtimes";
                    // The resource string is formatted with the runtime name, and the client
                    // product name is used as the caption.
                    ShowVCRuntimeWarning(string.Format(Resources.VCRuntimeFailedToInstall, runtimeName), caption);
                }

                // Any other non-zero status, an Error result or an earlier cancel sets Cancelled
                // and cancels. ExecutePackageBegin then cancels the later packages, and during an
                // upgrade ApplyComplete repairs the old bundle.
                if (!vcFailed)
                {
                    if (State == InstallState.Cancelled ||
                        e.Result == Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Error ||
                        e.Status != 0)
                    {
                        State = InstallState.Cancelled;
                        e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                        return;
                    }
                }

                // A cancelled package never gets here because of the return above, so its restart
                // request is not recorded.
                if (e.Restart == ApplyRestart.RestartRequired)
                {
                    RestartRequired = true;
                }
            }
        }

        // The warning is kept out of Bootstrapper_ExecutePackageComplete so that the callback's
        // cancel and restart bookkeeping runs where WPF can't be loaded (runs without a full UI).
        private void ShowVCRuntimeWarning(string message, string caption)
        {
            // MessageBox.Show blocks this engine callback until the user closes the box.
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Final step of apply. It repairs the old bundle if an upgrade was cancelled, checks the
        /// vmwprotect device and the hznprotect service for a needed restart, and starts hznprotect
        /// when selected. It then stores the status and moves to Failed, FinishRestart or Finish.
        /// </summary>
        private void Bootstrapper_ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            if (State == InstallState.Cancelled && upgrade)
            {
                Message = Resources.Repairing;
                // The related bundle's Uninstall key is looked up in the 32-bit view first, then
                // in the 64-bit view.
                string uninstallKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + relatedBundleId;
                RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(uninstallKeyPath)
                                ?? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(uninstallKeyPath);
                if (key != null)
                {
                    ViewClientBA.LogMessage("Repairing bundle " + relatedBundleId, ViewClientBA.GetMethodName());
                    // BundleCachePath names the cached copy of the old bundle, which is run with
                    // silent, repair and no-restart switches.
                    string bundleCachePath = key.GetValue("BundleCachePath").ToString();
                    key.Close();
                    Process p = new Process()
                    {
                        StartInfo =
                        {
                            FileName = bundleCachePath,
                            Arguments = "-silent -repair -norestart",
                            UseShellExecute = false,
                            Verb = "runas"
                        }
                    };
                    p.Start();
                    // Waits with no timeout, so the final state is set only after the repair ends.
                    p.WaitForExit();
                }
            }
            // Only the error code of the open matters; the handle is closed at once if it opened.
            SafeFileHandle vmwprotectHandle = PInvoke.CreateFile("\\\\.\\Global\\vmwprotect", 0xC0000000u, 3u, IntPtr.Zero, 3u, 128, IntPtr.Zero);
            // Read straight after CreateFile, before any other call can change the last error.
            int lastError = Marshal.GetLastWin32Error();
            if (!vmwprotectHandle.IsInvalid)
            {
                vmwprotectHandle.Close();
            }
            // Error 2 is the only code that leaves RestartRequired alone. Code 5 and every other
            // code, a successful open included, set it; 5 simply gets its own log text.
            if (lastError != 2)
            {
                if (lastError == 5)
                {
                    ViewClientBA.LogMessage("Find old version of vmwprotect driver, restart is required.", ViewClientBA.GetMethodName());
                    RestartRequired = true;
                }
                else
                {
                    ViewClientBA.LogMessage("Open old version of vmwprotect driver returns " + lastError, ViewClientBA.GetMethodName());
                    RestartRequired = true;
                }
            }
            // Service checks run only where hznprotect is supported.
            if (HznProtectCanSelect)
            {
                ServiceController hznprotectCtrl = new ServiceController("hznprotect");
                try
                {
                    // Reading Status of a service that does not exist throws
                    // InvalidOperationException, which the outer catch logs.
                    var status = hznprotectCtrl.Status;
                    // A service still starting or stopping means a restart is required.
                    if (status.Equals(ServiceControllerStatus.StopPending) || status.Equals(ServiceControllerStatus.StartPending))
                    {
                        ViewClientBA.LogMessage("hznprotect driver status is " + hznprotectCtrl.Status.ToString() + ", restart is required.", ViewClientBA.GetMethodName());
                        RestartRequired = true;
                    }
                    if (HznProtectSelected)
                    {
                        // Start=1 is written before starting, matching the value
                        // PopulateExistingConfiguration treats as selected on the next run.
                        Registry.WriteRegistryValue(RegistryHive.LocalMachine, RegistryView.Registry64, @"SYSTEM\CurrentControlSet\Services\hznprotect\", "Start", 1);
                        try
                        {
                            // A failed start is logged only; the install result is unchanged.
                            hznprotectCtrl.Start();
                        }
                        catch (InvalidOperationException startException)
                        {
                            ViewClientBA.LogMessage("Failed to start hznprotect with error: " + startException.Message, ViewClientBA.GetMethodName());
                        }
                    }
                }
                catch (InvalidOperationException ex)
                {
                    ViewClientBA.LogMessage(ex.Message + " (feature not selected or fail to install)", ViewClientBA.GetMethodName());
                }
                finally
                {
                    // Disposed in finally, so the controller is released even when Status throws.
                    hznprotectCtrl.Dispose();
                }
            }
            // The engine's status becomes the final result, replacing any ERROR_PRODUCT_VERSION
            // set during detection.
            ViewClientBA.Model.FinalResult = e.Status;
            if (e.Status != 0)
            {
                State = InstallState.Failed;
            }
            else if (RestartRequired && (Display.Full == ViewClientBA.Model.Command.Display))
            {
                // FinishRestart is chosen only in full display; other modes go to Finish, whose
                // setter case shuts the dispatcher down.
                State = InstallState.FinishRestart;
            }
            else
            {
                State = InstallState.Finish;
            }
        }

        /// <summary>
        /// Lets MSI messages continue unless the install has been cancelled.
        /// </summary>
        private void Bootstrapper_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            lock (this)
            {
                if(State == InstallState.Cancelled)
                {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                }
                else
                {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
                }
            }
        }


        /// <summary>
        /// Stored for the progress formula in the cache and execute handlers.
        /// </summary>
        private void Bootstrapper_ApplyPhaseCount(object sender, ApplyPhaseCountArgs e)
        {
            progressPhases = e.PhaseCount;
        }

        /// <summary>
        /// Updates the overall progress during caching and turns a cancel into a Cancel result.
        /// </summary>
        private void Bootstrapper_CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            lock (this)
            {
                Message = Resources.Caching;
                cacheProgress = e.OverallPercentage;
                // Progress averages the two phase percentages with integer division. Example: with
                // 2 phases, cache 100 and execute 40 give (100 + 40) / 2 = 70.
                Progress = (cacheProgress + executeProgress) / progressPhases;
                if (State == InstallState.Cancelled)
                {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                }
                else
                {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
                }
            }
        }

        private void Bootstrapper_CacheComplete(object sender, CacheCompleteEventArgs e)
        {
            lock (this)
            {
                // Caching counts as complete even if the last progress event reported less.
                cacheProgress = 100;
                Progress = (cacheProgress + executeProgress) / progressPhases;
            }
        }

        /// <summary>
        /// Updates the overall progress during execution, forwards it in embedded mode and turns a
        /// cancel into a Cancel result.
        /// </summary>
        private void Bootstrapper_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            lock (this)
            {
                if (State == InstallState.Cancelled)
                {
                    // While cancelling, the bar follows the engine's overall percentage directly
                    // and may go down.
                    Progress = e.OverallPercentage;
                }
                else if (executeProgress < e.OverallPercentage)
                {
                    // Execution progress jumps around when slipstreaming updates. We'll update the
                    // progress text but leave the progress bar alone if the progress percentage goes down.
                    executeProgress = e.OverallPercentage;
                    // Example: with 2 phases, a finished cache and execute 60 give (100 + 60) / 2
                    // = 80.
                    Progress = (cacheProgress + executeProgress) / progressPhases;
                }

                // In embedded mode the parent process receives the package percentage and the
                // combined overall value.
                if (ViewClientBA.Model.Command.Display == Display.Embedded)
                {
                    ViewClientBA.Model.Bootstrapper.Engine.SendEmbeddedProgress(e.ProgressPercentage, Progress);
                }

                if (State == InstallState.Cancelled)
                {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                }
                else
                {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
                }
            }
        }

        /// <summary>
        /// General progress events only turn a cancel into a Cancel result; the percentage comes
        /// from the cache and execute handlers.
        /// </summary>
        private void Bootstrapper_Progress(object sender, ProgressEventArgs e)
        {
            lock (this)
            {
                if (State == InstallState.Cancelled)
                {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
                }
                else
                {
                    e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
                }
            }
        }

        /// <summary>
        /// Asks the engine to download a payload only when the local file is missing and a download
        /// source is known; otherwise the engine's default result stands.
        /// </summary>
        private void Bootstrapper_ResolveSource(object sender, ResolveSourceEventArgs e)
        {
            if (!File.Exists(e.LocalSource) && !string.IsNullOrEmpty(e.DownloadSource))
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Download;
                return;
            }

        }

        /// <summary>
        /// During an upgrade, removes the old bundle found by DetectRelatedBundle, and cancels
        /// planning if the state is Cancelled.
        /// </summary>
        private void Bootstrapper_PlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            if (e.BundleId == relatedBundleId && upgrade)
            {
                e.State = RequestState.Absent;
            }
            // Reads the backing field, which holds the same value as State.
            if (state == InstallState.Cancelled )
            {
                ViewClientBA.LogMessage("install canceled", ViewClientBA.GetMethodName());
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Cancel;
            }
        }

        private void Bootstrapper_LaunchApprovedExeComplete(object sender, LaunchApprovedExeCompleteArgs e)
        {
            // Waits for the launched program to exit before showing the final screen.
            try
            {
                // Blocks this callback, with no timeout, until the launched process ends.
                Process installerProcess = Process.GetProcessById(e.ProcessId);
                installerProcess.WaitForExit();
            }
            catch (ArgumentException)
            {
                // GetProcessById throws when the program has already exited: nothing to wait for.
            }

            // Uses the same final-state rule as ApplyComplete.
            if (RestartRequired && (Display.Full == ViewClientBA.Model.Command.Display))
            {
                State = InstallState.FinishRestart;
            }
            else
            {
                State = InstallState.Finish;
            }
        }

        /// <summary>
        /// Decides whether the engine restarts on exit and cleans up registry keys. A Never restart
        /// option forces Ok, Always forces Restart, and otherwise RestartRequired decides.
        /// </summary>
        private void Bootstrapper_Shutdown(object sender, ShutdownEventArgs e)
        {
            // Overwrite return value based on command line.
            if (ViewClientBA.Model.Bootstrapper.Command.Restart == Restart.Never)
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
            }
            else if (ViewClientBA.Model.Bootstrapper.Command.Restart == Restart.Always)
            {
                e.Result = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart;
            }
            else
            {
                e.Result = RestartRequired ? Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Restart : Microsoft.Tools.WindowsInstallerXml.Bootstrapper.Result.Ok;
            }

            // Deletes the bundle's Uninstall subkey ending in .RebootRequired, in the 32-bit view,
            // on every shutdown.
            Registry.DeleteRegistryKey(RegistryHive.LocalMachine, RegistryView.Registry32,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                ViewClientBA.Model.WixBundleProviderKey + ".RebootRequired");

            // After an uninstall, the per-bundle installer subkeys under both paths are removed,
            // including the TEAMSREDIRx64 value stored there.
            if (LaunchAction.Uninstall == ViewClientBA.Model.RequestedAction)
            {
                Registry.DeleteRegistryKey(RegistryHive.LocalMachine, RegistryView.Default, RenvivanInstallerRegPath,
                    ViewClientBA.Model.WixBundleProviderKey);
                Registry.DeleteRegistryKey(RegistryHive.LocalMachine, RegistryView.Default, EvteToInstallerRegPath,
                    ViewClientBA.Model.WixBundleProviderKey);
            }
        }

        private void Bootstrapper_RestartRequired(object sender, RestartRequiredEventArgs e)
        {
            ViewClientBA.LogMessage("executing...", ViewClientBA.GetMethodName());
            // Reports the flag collected from package results and the checks in ApplyComplete.
            e.Restart = RestartRequired;
        }

        /// <summary>
        /// Always true.
        /// </summary>
        public bool LACUVisible
        {
            get
            {
                return true;
            }
        }

        public bool HTML5MMRSelected
        {
            get
            {
                return html5mmrSelected;
            }
            set
            {
                html5mmrSelected = value;
                NotifyPropertyChanged("HTML5MMRSelected");
            }
        }

        public bool TeamsRedirSelected
        {
            get
            {
                return teamsRedirSelected;
            }
            set
            {
                teamsRedirSelected = value;
            }
        }

        /// <summary>
        /// Asks Compatibility again on every read rather than caching the answer.
        /// </summary>
        public bool HznProtectCanSelect
        {
            get
            {
                return Compatibility.IsHznProtectSupported();
            }
        }

        public bool HznProtectSelected
        {
            get
            {
                return hznprotectSelected;
            }
            set
            {
                // On an unsupported system the field stays false whatever is assigned.
                hznprotectSelected = value && Compatibility.IsHznProtectSupported();
                NotifyPropertyChanged("HznProtectSelected");
            }
        }

        public bool LogoEnabled
        {
            get
            {
                return logoEnabled;
            }
            set
            {
                logoEnabled = value;
                NotifyPropertyChanged("LogoEnabled");
            }
        }

        public bool InstallEnabled
        {
            get
            {
                return installEnabled;
            }
            set
            {
                installEnabled = value;
                NotifyPropertyChanged("InstallEnabled");
            }
        }

        public string InstallButtonText
        {
            get
            {
                return installButtonText;
            }
            set
            {
                installButtonText = value;
                NotifyPropertyChanged("InstallButtonText");
            }
        }

        public bool UninstallEnabled
        {
            get
            {
                return uninstallEnabled;
            }
            set
            {
                uninstallEnabled = value;
                NotifyPropertyChanged("UninstallEnabled");
            }
        }

        public bool CancelEnabled
        {
            get
            {
                return cancelEnabled;
            }
            set
            {
                cancelEnabled = value;
                NotifyPropertyChanged("CancelEnabled");
            }
        }

        public bool FinishEnabled
        {
            get
            {
                return finishEnabled;
            }
            set
            {
                finishEnabled = value;
                NotifyPropertyChanged("FinishEnabled");
            }
        }

        public bool FailureEnabled
        {
            get
            {
                return failureEnabled;
            }
            set
            {
                failureEnabled = value;
                NotifyPropertyChanged("FailureEnabled");
            }
        }

        public bool LaunchEnabled
        {
            get
            {
                return launchEnabled;
            }
            set
            {
                launchEnabled = value;
                NotifyPropertyChanged("LaunchEnabled");
            }
        }

        public bool ExitEnabled
        {
            get
            {
                return exitEnabled;
            }
            set
            {
                exitEnabled = value;
                NotifyPropertyChanged("ExitEnabled");
            }
        }

        public bool ProgressEnabled
        {
            get
            {
                return progressEnabled;
            }
            set
            {
                progressEnabled = value;
                NotifyPropertyChanged("ProgressEnabled");
            }
        }

        /// <summary>
        /// Notifies only on a real change, so repeated progress events that set the same text raise
        /// nothing.
        /// </summary>
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                if (message != value)
                {
                    message = value;
                    NotifyPropertyChanged("Message");
                }
            }
        }

        public bool CustomEnabled
        {
            get
            {
                return customEnabled;
            }
            set
            {
                customEnabled = value;
                NotifyPropertyChanged("CustomEnabled");
            }
        }

        public bool USBEnabled
        {
            get
            {
                return usbEnabled;
            }
            set
            {
                usbEnabled = value;
                NotifyPropertyChanged("USBEnabled");
            }
        }

        public bool TSSOEnabled
        {
            get
            {
                return tssoEnabled;
            }
            set
            {
                tssoEnabled = value;
                NotifyPropertyChanged("TSSOEnabled");
            }
        }

        public bool URLRedirectionAvailable
        {
            get
            {
                return urlAvaliable;
            }
            set
            {
                urlAvaliable = value;
                NotifyPropertyChanged("URLRedirectionAvailable");
            }
        }

        /// <summary>
        /// Backed by Model.URLRedirection: 1 reads as true and any other value as false.
        /// </summary>
        public bool URLRedirectionEnabled
        {
            get
            {
                if (1 == ViewClientBA.Model.URLRedirection)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // Writes 1 or 0 into the model, which the plan step reads for the URLRedirection
            // feature.
            set
            {
                if (value)
                {
                    ViewClientBA.Model.URLRedirection = 1;
                }
                else
                {
                    ViewClientBA.Model.URLRedirection = 0;
                }
                NotifyPropertyChanged("URLRedirectionEnabled");
            }
        }

        public bool UNCRedirectionAvailable
        {
            get
            {
                return uncAvaliable;
            }
            set
            {
                uncAvaliable = value;
                NotifyPropertyChanged("UNCRedirectionAvailable");
            }
        }

        /// <summary>
        /// Backed by Model.UNCRedirection: 1 reads as true, and the setter stores 1 or 0.
        /// </summary>
        public bool UNCRedirectionEnabled
        {
            get
            {
                return 1 == ViewClientBA.Model.UNCRedirection;
            }
            set
            {
                ViewClientBA.Model.UNCRedirection = value ? 1 : 0;
                NotifyPropertyChanged("UNCRedirectionEnabled");
            }
        }

        /// <summary>
        /// Setting true also writes "IPv4" into Model.IP, while setting false leaves Model.IP
        /// alone. The callers therefore set all three protocol flags together, with exactly one of
        /// them true.
        /// </summary>
        public bool IPv4Enabled
        {
            get
            {
                return ipv4Enabled;
            }
            set
            {
                ipv4Enabled = value;
                if (value)
                {
                    ViewClientBA.Model.IP = "IPv4";
                }
                NotifyPropertyChanged("IPv4Enabled");
            }
        }

        public bool IPv6Enabled
        {
            get
            {
                return ipv6Enabled;
            }
            set
            {
                ipv6Enabled = value;
                if (value)
                {
                    ViewClientBA.Model.IP = "IPv6";
                }
                NotifyPropertyChanged("IPv6Enabled");
            }
        }

        public bool DualEnabled
        {
            get
            {
                return dualEnabled;
            }
            set
            {
                dualEnabled = value;
                if (value)
                {
                    ViewClientBA.Model.IP = "Dual";
                }
                NotifyPropertyChanged("DualEnabled");
            }
        }

        public bool FIPSAvailable
        {
            get
            {
                return fipsAvaliable;
            }
            set
            {
                fipsAvaliable = value;
                NotifyPropertyChanged("FIPSAvailable");
            }
        }

        /// <summary>
        /// Mirrors the flag into Model.FIPS as 1 or 0.
        /// </summary>
        public bool FIPSEnabled
        {
            get
            {
                return fipsEnabled;
            }
            set
            {
                fipsEnabled = value;
                if (fipsEnabled)
                {
                    ViewClientBA.Model.FIPS = 1;
                }
                else
                {
                    ViewClientBA.Model.FIPS = 0;
                }
                NotifyPropertyChanged("FIPSEnabled");
            }
        }

        /// <summary>
        /// Backed by Model.Server; it notifies only when the value changes.
        /// </summary>
        public string Server
        {
            get
            {
                return ViewClientBA.Model.Server;
            }
            set
            {
                if (ViewClientBA.Model.Server != value)
                {
                    ViewClientBA.Model.Server = value;
                    NotifyPropertyChanged("Server");
                }
            }
        }

        /// <summary>
        /// Mirrors the flag into Model.LoginMenu as 1 or 0.
        /// </summary>
        public bool LoginMenuEnabled
        {
            get
            {
                return loginMenuEnabled;
            }
            set
            {
                loginMenuEnabled = value;
                if (loginMenuEnabled)
                {
                    ViewClientBA.Model.LoginMenu = 1;
                }
                else
                {
                    ViewClientBA.Model.LoginMenu = 0;
                }
                NotifyPropertyChanged("LoginMenuEnabled");
            }
        }

        /// <summary>
        /// Mirrors the flag into Model.LoginDefault as 1 or 0.
        /// </summary>
        public bool LoginDefaultEnabled
        {
            get
            {
                return loginDefaultEnabled;
            }
            set
            {
                loginDefaultEnabled = value;
                if (loginDefaultEnabled)
                {
                    ViewClientBA.Model.LoginDefault = 1;
                }
                else
                {
                    ViewClientBA.Model.LoginDefault = 0;
                }
                NotifyPropertyChanged("LoginDefaultEnabled");
            }
        }

        /// <summary>
        /// Backed by Model.InstallDirectory and notifies only on change, so assigning the same path
        /// again is silent.
        /// </summary>
        public string INSTALLDIR
        {
            get
            {
                return ViewClientBA.Model.InstallDirectory;
            }
            set
            {
                if (ViewClientBA.Model.InstallDirectory != value)
                {
                    ViewClientBA.Model.InstallDirectory = value;
                    NotifyPropertyChanged("INSTALLDIR");
                }
            }
        }

        public string YYMMVersion
        {
            get
            {
                return ViewClientBA.Model.YYMMVersion;
            }
        }

        public string GeneralTermsURL
        {
            get
            {
                return ViewClientBA.Model.GeneralTermsURL;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
            set
            {
                errorMessage = value;
                NotifyPropertyChanged("ErrorMessage");
            }
        }

        /// <summary>
        /// Major, minor and build of the bundle, for example "8.6.0"; the revision is dropped.
        /// </summary>
        public string Version
        {
            get
            {
                return ViewClientBA.Model.Version.Major.ToString() + "." + ViewClientBA.Model.Version.Minor.ToString() + "." + ViewClientBA.Model.Version.Build.ToString();
            }
        }

        public string UILanguage
        {
            get
            {
                return ViewClientBA.Model.UILanguage;
            }
        }

        /// <summary>
        /// Overall percentage computed by the cache and execute progress handlers.
        /// </summary>
        public int Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
                NotifyPropertyChanged("Progress");
            }
        }

        public string InstallingPackage
        {
            get
            {
                return installingPackage;
            }
            set
            {
                installingPackage = value;
                NotifyPropertyChanged("InstallingPackage");
            }
        }

        public bool MaintenanceEnabled
        {
            get
            {
                return maintenanceEnabled;
            }
            set
            {
                maintenanceEnabled = value;
                NotifyPropertyChanged("MaintenanceEnabled");
            }
        }

        public bool RestartEnabled
        {
            get
            {
                return restartEnabled;
            }
            set
            {
                restartEnabled = value;
                NotifyPropertyChanged("RestartEnabled");
            }
        }

        /// <summary>
        /// Drives the screen. A change of value sets the flags the view binds to for the new state
        /// and then raises State itself; assigning the current value does nothing.
        /// </summary>
        public InstallState State
        {
            get
            {
                return state;
            }
            set
            {
                if (state != value)
                {
                    state = value;
                    switch (state)
                    {
                        // Present shows the uninstall screen.
                        case InstallState.Present:
                            UninstallEnabled = true;
                            CancelEnabled = true;
                            LogoEnabled = false;
                            InstallEnabled = false;
                            ProgressEnabled = false;
                            FinishEnabled = false;
                            Message = Resources.Uninstalling;
                            break;
                        // Absent shows the install screen and resets the button text, which the
                        // upgrade checks may then replace.
                        case InstallState.Absent:
                            LogoEnabled = true;
                            InstallEnabled = true;
                            InstallButtonText = Resources.Install;
                            CancelEnabled = true;
                            UninstallEnabled = false;
                            ProgressEnabled = false;
                            FinishEnabled = false;
                            Message = Resources.Installing;
                            break;
                        // Applying shows progress and hides the start and maintenance controls.
                        case InstallState.Applying:
                            ProgressEnabled = true;
                            CancelEnabled = true;
                            InstallEnabled = false;
                            UninstallEnabled = false;
                            FinishEnabled = false;
                            LogoEnabled = false;
                            MaintenanceEnabled = false;
                            Message = Resources.Applying;
                            break;
                        // Only the message changes; the engine handlers read Cancelled to cancel
                        // further work.
                        case InstallState.Cancelled:
                            Message = Resources.Cancelling;
                            break;
                        case InstallState.Failed:
                            // Outside full display there is no screen to show, so Failed and
                            // Finish shut the bootstrapper dispatcher down.
                            if(ViewClientBA.Model.Command.Display != Display.Full)
                                ViewClientBA.BootstrapperDispatcher.InvokeShutdown();
                            else
                            {
                                FailureEnabled = true;
                                ProgressEnabled = false;
                            }
                            break;
                        case InstallState.Finish:
                            if (ViewClientBA.Model.Command.Display != Display.Full)
                                ViewClientBA.BootstrapperDispatcher.InvokeShutdown();
                            else
                            {
                                FinishEnabled = true;
                                LogoEnabled = false;
                                InstallEnabled = false;
                                UninstallEnabled = false;
                                ProgressEnabled = false;
                                CancelEnabled = false;
                                // After an install the launch option is offered; after any other
                                // action only exit is shown.
                                if (ViewClientBA.Model.RequestedAction == LaunchAction.Install)
                                {
                                    ExitEnabled = false;
                                    LaunchEnabled = true;
                                }
                                else
                                {
                                    ExitEnabled = true;
                                }
                            }
                            break;
                        // Has no display check because, in this class, ApplyComplete and
                        // LaunchApprovedExeComplete choose FinishRestart only in full display.
                        case InstallState.FinishRestart:
                            FinishEnabled = true;
                            RestartEnabled = true;
                            LogoEnabled = false;
                            InstallEnabled = false;
                            UninstallEnabled = false;
                            ProgressEnabled = false;
                            CancelEnabled = false;
                            ExitEnabled = false;
                            break;
                        // Maintained shows the maintenance choices without the install or
                        // uninstall buttons.
                        case InstallState.Maintained:
                            LogoEnabled = true;
                            InstallEnabled = false;
                            UninstallEnabled = false;
                            MaintenanceEnabled = true;
                            break;
                    }
                    // Raised after the per-state flags, so observers of State see the updated
                    // flags.
                    NotifyPropertyChanged("State");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged synchronously with the given name; nothing happens when there are
        /// no subscribers.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
