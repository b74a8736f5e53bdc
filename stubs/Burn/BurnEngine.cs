// Stand-in for Burn, WiX 3's native setup engine, which does not exist off Windows. It loads the
// bootstrapper application the way Burn's managed host does, keeps the bundle's variables, and
// runs Detect, Plan and Apply on its own thread with the callbacks in Burn's order. Packages are
// not really installed: Apply records the bundle and the packages it holds in the registry, where
// Burn registers a bundle, and Detect reads them back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Burn
{
    public class BurnEngine : MarshalByRefObject, IBootstrapperEngine
    {
        private const int S_OK = 0;
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int E_USERCANCEL = unchecked((int)0x80070642);
        private const int E_FILENOTFOUND = unchecked((int)0x80070002);
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private static readonly XNamespace DataNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        private readonly string directory = AppDomain.CurrentDomain.BaseDirectory;
        private readonly XElement bundle;
        private readonly XElement applicationData;
        private readonly string bundleId;
        private readonly string upgradeCode;
        private readonly Version version;
        private readonly List<string> packages;
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly StringBuilder log = new StringBuilder();
        private readonly Dictionary<string, PackageState> packageStates = new Dictionary<string, PackageState>();
        private readonly List<string> relatedBundles = new List<string>();
        private readonly Dictionary<string, RequestState> requested = new Dictionary<string, RequestState>();
        private readonly string bundlePath;
        private string[] heldPackages = new string[0];
        private LaunchAction plannedAction;
        private AppDomain applicationDomain;
        private IBootstrapperApplication application;
        private int exitCode;

        /// <summary>What the application asked for in the last plan: package, package/feature and related bundle ids.</summary>
        public Dictionary<string, string> Planned { get; } = new Dictionary<string, string>();

        /// <summary>The MSI properties each executed package received, as "package/NAME".</summary>
        public Dictionary<string, string> PackageProperties { get; } = new Dictionary<string, string>();

        public Result ShutdownResult { get; private set; }

        public bool Echo { get; set; }

        /// <summary>A test acting as the user: after the callback of this name, UserAction runs in the application's domain.</summary>
        public string UserActsAfter { get; set; }

        public CrossAppDomainDelegate UserAction { get; set; }

        public string LogText
        {
            get { lock (log) { return log.ToString(); } }
        }

        /// <summary>Reads the bundle: bundlePath (the bundle's id, version and variables) and the
        /// BootstrapperApplicationData.xml that Burn lays beside the application.</summary>
        public BurnEngine(string bundlePath)
        {
            this.bundlePath = bundlePath;
            bundle = XDocument.Load(bundlePath).Root;
            applicationData = XDocument.Load(Path.Combine(directory, "BootstrapperApplicationData.xml")).Root;
            XElement properties = applicationData.Element(DataNamespace + "WixBundleProperties");
            bundleId = (string)properties.Attribute("Id");
            upgradeCode = (string)properties.Attribute("UpgradeCode");
            version = new Version((string)bundle.Attribute("Version"));
            packages = applicationData.Elements(DataNamespace + "WixPackageProperties").Select(p => (string)p.Attribute("Package")).ToList();

            string programFiles = Environment.GetEnvironmentVariable("BURN_PROGRAM_FILES") ?? Path.Combine(Path.GetTempPath(), "burn-program-files");
            variables["WixBundleProviderKey"] = bundleId;
            variables["WixBundleVersion"] = version;
            variables["WixBundleOriginalSource"] = typeof(BurnEngine).Assembly.Location;
            variables["ProgramFilesFolder"] = Directory.CreateDirectory(Path.Combine(programFiles, "Program Files (x86)")).FullName + Path.DirectorySeparatorChar;
            if (Environment.Is64BitOperatingSystem)
            {
                variables["ProgramFiles64Folder"] = Directory.CreateDirectory(Path.Combine(programFiles, "Program Files")).FullName + Path.DirectorySeparatorChar;
            }
            variables["UserLanguageID"] = (long)System.Globalization.CultureInfo.CurrentUICulture.LCID;
            foreach (XElement variable in bundle.Elements("Variable"))
            {
                variables[(string)variable.Attribute("Name")] = (string)variable.Attribute("Value");
            }
        }

        /// <summary>Plays the bundle exe: Burn's switches become the command, and everything else
        /// reaches the application. Unlike Burn 3, NAME=value sets no variable here: the application
        /// clears VDM_SERVER with null, which Mono's Marshal.StringToCoTaskMemUni rejects once the
        /// variable exists.</summary>
        public int Run(string[] arguments)
        {
            LaunchAction action = LaunchAction.Install;
            Display display = Display.Full;
            Restart restart = Restart.Prompt;
            List<string> passed = new List<string>();
            foreach (string argument in arguments)
            {
                switch (argument.ToLowerInvariant().TrimStart('/', '-'))
                {
                    case "quiet": case "q": case "silent": display = Display.None; break;
                    case "passive": display = Display.Passive; break;
                    case "embedded": display = Display.Embedded; break;
                    case "uninstall": action = LaunchAction.Uninstall; break;
                    case "repair": action = LaunchAction.Repair; break;
                    case "modify": action = LaunchAction.Modify; break;
                    case "norestart": restart = Restart.Never; break;
                    case "forcerestart": restart = Restart.Always; break;
                    // Burn's own /log and /layout switches end up here and reach the application
                    // as plain arguments, whereas Burn itself would open the log file or lay out
                    // the bundle.
                    default:
                        passed.Add(Quote(argument));
                        break;
                }
            }

            object command = new Command();
            SetField(command, "action", action);
            SetField(command, "display", display);
            SetField(command, "restart", restart);
            SetField(command, "wzCommandLine", string.Join(" ", passed));

            // Burn's managed host: a domain of its own, configured by BootstrapperCore.config.
            applicationDomain = AppDomain.CreateDomain("BootstrapperApplication", null, new AppDomainSetup
            {
                ApplicationBase = directory,
                ConfigurationFile = Path.Combine(directory, "BootstrapperCore.config")
            });
            try
            {
                var factory = (BootstrapperApplicationFactory)applicationDomain.CreateInstanceAndUnwrap(
                    typeof(BootstrapperApplicationFactory).Assembly.FullName, typeof(BootstrapperApplicationFactory).FullName);
                Command unboxed = (Command)command;
                application = factory.Create(this, ref unboxed);
                application.OnStartup();
                foreach (Action item in work.GetConsumingEnumerable())
                {
                    item();
                }
                ShutdownResult = Call("OnShutdown", () => application.OnShutdown());
                Write("Shutdown: " + ShutdownResult + ", exit code " + exitCode);
            }
            finally
            {
                AppDomain.Unload(applicationDomain);
            }
            return exitCode;
        }

        private static void SetField(object command, string name, object value)
        {
            typeof(Command).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(command, value);
        }

        /// <summary>Windows' quoting, so CommandLineToArgvW gives the argument back whole.</summary>
        private static string Quote(string argument)
        {
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }

        private void Write(string line)
        {
            lock (log)
            {
                log.AppendLine(line);
            }
            if (Echo)
            {
                Console.WriteLine(line);
            }
        }

        /// <summary>Raises one callback. One that throws is logged and taken as its default result,
        /// so that a run reaches its end. Afterwards the test's user acts, if it asked to here, and
        /// the dispatcher is woken so that a shutdown asked for in the callback takes effect.</summary>
        private Result Call(string name, Func<Result> callback)
        {
            Result result;
            try
            {
                result = callback();
            }
            catch (Exception e)
            {
                Write(name + " failed: " + e.GetType().Name + ": " + e.Message);
                result = Result.None;
            }
            if (UserAction != null && name == UserActsAfter)
            {
                applicationDomain.DoCallBack(UserAction);
            }
            applicationDomain.DoCallBack(ApplicationDispatcher.Wake);
            return result;
        }

        private void Call(string name, Action callback)
        {
            Call(name, () => { callback(); return Result.None; });
        }

        private RegistryKey OpenUninstallKey()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(UninstallKey);
        }

        /// <summary>The registered bundles that share this bundle's upgrade code, with their
        /// versions and the packages each holds.</summary>
        private Dictionary<string, Tuple<Version, string[]>> ReadRegisteredBundles()
        {
            var bundles = new Dictionary<string, Tuple<Version, string[]>>(StringComparer.OrdinalIgnoreCase);
            using (RegistryKey uninstall = OpenUninstallKey())
            {
                foreach (string id in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey key = uninstall.OpenSubKey(id))
                    {
                        string[] codes = key.GetValue("BundleUpgradeCode") as string[];
                        if (codes == null || !codes.Contains(upgradeCode, StringComparer.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        string[] held = key.GetValue("BundlePackages") as string[] ?? new string[0];
                        bundles[id] = Tuple.Create(new Version((string)key.GetValue("BundleVersion")), held);
                    }
                }
            }
            return bundles;
        }

        private XElement BundlePackage(string package)
        {
            return bundle.Elements("Package").FirstOrDefault(p => (string)p.Attribute("Id") == package);
        }

        /// <summary>
        /// Raises fewer callbacks than Burn, which also reports forward-compatible bundles, update
        /// detection and each MSI feature. Every related bundle goes out with a fixed relation
        /// type, an empty tag and the per-machine flag set, whatever its registration holds.
        /// </summary>
        private void DoDetect()
        {
            var registered = ReadRegisteredBundles();
            Tuple<Version, string[]> self;
            heldPackages = registered.TryGetValue(bundleId, out self) ? self.Item2 : new string[0];
            int status = S_OK;
            if (Call("OnDetectBegin", () => application.OnDetectBegin(self != null, packages.Count)) == Result.Cancel)
            {
                status = E_USERCANCEL;
            }
            relatedBundles.Clear();
            foreach (var related in registered.Where(b => !string.Equals(b.Key, bundleId, StringComparison.OrdinalIgnoreCase)))
            {
                if (status != S_OK)
                {
                    break;
                }
                Version relatedVersion = related.Value.Item1;
                relatedBundles.Add(related.Key);
                RelatedOperation operation = relatedVersion < version ? RelatedOperation.MajorUpgrade
                    : relatedVersion > version ? RelatedOperation.Downgrade : RelatedOperation.None;
                if (Call("OnDetectRelatedBundle", () => application.OnDetectRelatedBundle(related.Key, RelationType.Upgrade, "", true, VersionToLong(relatedVersion), operation)) == Result.Cancel)
                {
                    status = E_USERCANCEL;
                }
            }
            foreach (string package in packages)
            {
                if (status != S_OK || Call("OnDetectPackageBegin", () => application.OnDetectPackageBegin(package)) == Result.Cancel)
                {
                    status = E_USERCANCEL;
                    break;
                }
                // Like an MSI, a package is on the machine while any registered bundle holds it.
                PackageState state = registered.Values.Any(b => b.Item2.Contains(package)) ? PackageState.Present : PackageState.Absent;
                packageStates[package] = state;
                Call("OnDetectPackageComplete", () => application.OnDetectPackageComplete(package, S_OK, state));
            }
            Call("OnDetectComplete", () => application.OnDetectComplete(status));
        }

        /// <summary>The stand-in's defaults: an install asks only for what is missing, and leaves a
        /// package that is already on the machine as it is; a repair repairs what is there.</summary>
        private static RequestState DefaultRequest(LaunchAction action, PackageState current)
        {
            switch (action)
            {
                case LaunchAction.Install:
                case LaunchAction.Modify:
                    return current == PackageState.Present ? RequestState.None : RequestState.Present;
                case LaunchAction.Repair:
                    return current == PackageState.Present ? RequestState.Repair : RequestState.None;
                case LaunchAction.Uninstall:
                    return RequestState.Absent;
                default:
                    return RequestState.None;
            }
        }

        private void DoPlan(LaunchAction action)
        {
            plannedAction = action;
            Planned.Clear();
            requested.Clear();
            int status = S_OK;
            if (Call("OnPlanBegin", () => application.OnPlanBegin(packages.Count)) == Result.Cancel)
            {
                status = E_USERCANCEL;
            }
            foreach (string related in relatedBundles)
            {
                // An install replaces the bundles it upgrades; other actions leave them alone.
                RequestState state = action == LaunchAction.Install ? RequestState.Absent : RequestState.None;
                if (status != S_OK || Call("OnPlanRelatedBundle", () => application.OnPlanRelatedBundle(related, ref state)) == Result.Cancel)
                {
                    status = E_USERCANCEL;
                    break;
                }
                requested[related] = state;
                Planned[related] = state.ToString();
            }
            foreach (string package in packages)
            {
                RequestState state = DefaultRequest(action, packageStates[package]);
                if (status != S_OK || Call("OnPlanPackageBegin", () => application.OnPlanPackageBegin(package, ref state)) == Result.Cancel)
                {
                    status = E_USERCANCEL;
                    break;
                }
                requested[package] = state;
                Planned[package] = state.ToString();
                Write("Planned package: " + package + ", state: " + packageStates[package] + ", requested: " + state);
                foreach (XElement info in applicationData.Elements(DataNamespace + "WixPackageFeatureInfo").Where(f => (string)f.Attribute("Package") == package))
                {
                    string feature = (string)info.Attribute("Feature");
                    FeatureState featureState = Removes(package) ? FeatureState.Absent : FeatureState.Local;
                    Call("OnPlanMsiFeature", () => application.OnPlanMsiFeature(package, feature, ref featureState));
                    Planned[package + "/" + feature] = featureState.ToString();
                }
                // Execute and rollback actions go out as None here, where Burn passes the actions
                // it computed for the package.
                Call("OnPlanPackageComplete", () => application.OnPlanPackageComplete(package, S_OK, packageStates[package], state, ActionState.None, ActionState.None));
            }
            Call("OnPlanComplete", () => application.OnPlanComplete(status));
        }

        private bool Removes(string id)
        {
            return requested[id] == RequestState.Absent || requested[id] == RequestState.ForceAbsent;
        }

        private bool Installs(string id)
        {
            return requested[id] == RequestState.Present || requested[id] == RequestState.Repair;
        }

        /// <summary>
        /// Burn also raises OnCacheBegin, OnCacheAcquireBegin and its complete, OnCacheVerifyBegin,
        /// OnExecuteBegin and OnRegisterBegin. None of these are raised here; caching raises only
        /// its progress and complete callbacks.
        /// </summary>
        private void DoApply()
        {
            int status = S_OK;
            ApplyRestart restart = ApplyRestart.None;
            List<string> caching = packages.Where(Installs).ToList();
            List<string> executing = packages.Where(p => Installs(p) || (Removes(p) && packageStates[p] == PackageState.Present)).ToList();
            if (Call("OnApplyBegin", () => application.OnApplyBegin()) == Result.Cancel)
            {
                status = E_USERCANCEL;
            }
            Call("OnApplyPhaseCount", () => application.OnApplyPhaseCount(caching.Count > 0 ? 2 : 1));
            if (status == S_OK && caching.Count > 0)
            {
                for (int i = 0; i < caching.Count && status == S_OK; i++)
                {
                    string package = caching[i];
                    int overall = (i + 1) * 100 / caching.Count;
                    status = Acquire(package);
                    if (status == S_OK && Call("OnCacheAcquireProgress", () => application.OnCacheAcquireProgress(package, package, 100, 100, overall)) == Result.Cancel)
                    {
                        status = E_USERCANCEL;
                    }
                }
                Call("OnCacheComplete", () => application.OnCacheComplete(status));
            }
            if (status == S_OK)
            {
                for (int i = 0; i < executing.Count && status == S_OK; i++)
                {
                    status = Execute(executing[i], (i + 1) * 100 / executing.Count, ref restart);
                }
                Call("OnExecuteComplete", () => application.OnExecuteComplete(status));
            }
            // Nothing is recorded unless everything went through, as if a failure rolled back.
            if (status == S_OK)
            {
                Register();
            }
            Call("OnApplyComplete", () => application.OnApplyComplete(status, restart));
        }

        /// <summary>A payload that is not beside the bundle data is fetched from its download
        /// source when the application says so.</summary>
        private int Acquire(string package)
        {
            string url = (string)BundlePackage(package)?.Attribute("DownloadUrl");
            string local = Path.Combine(Path.GetDirectoryName(bundlePath), package);
            if (url == null || File.Exists(local))
            {
                return S_OK;
            }
            Result result = Call("OnResolveSource", () => application.OnResolveSource(package, package, local, url));
            if (result != Result.Download)
            {
                return result == Result.Cancel ? E_USERCANCEL : E_FILENOTFOUND;
            }
            Write("Downloading " + url + " to " + local);
            using (WebClient client = new WebClient())
            {
                // The downloaded file is kept without a hash check, unlike Burn, which verifies
                // every acquired payload before caching it.
                client.DownloadFile(url, local);
            }
            return S_OK;
        }

        private int Execute(string package, int overall, ref ApplyRestart restart)
        {
            XElement data = BundlePackage(package);
            bool msi = applicationData.Elements(DataNamespace + "WixPackageProperties")
                .Any(p => (string)p.Attribute("Package") == package && (string)p.Attribute("PackageType") == "Msi");
            if (Call("OnExecutePackageBegin", () => application.OnExecutePackageBegin(package, true)) == Result.Cancel
                || Call("OnExecuteProgress", () => application.OnExecuteProgress(package, 100, overall)) == Result.Cancel
                || Call("OnProgress", () => application.OnProgress(100, overall)) == Result.Cancel)
            {
                return E_USERCANCEL;
            }
            if (msi)
            {
                // A single invented ActionStart message per MSI package, where Burn forwards the
                // messages Windows Installer sends during the real install.
                Result answer = Call("OnExecuteMsiMessage", () => application.OnExecuteMsiMessage(package, InstallMessage.ActionStart, 0, "Executing " + package, 0, new string[0], (int)Result.Ok));
                Write("MSI message of " + package + " answered " + answer);
                if (answer == Result.Cancel)
                {
                    return E_USERCANCEL;
                }
            }
            // What Burn formats into the package's MSI properties: the variables of the same name.
            foreach (XElement property in data?.Elements("MsiProperty") ?? Enumerable.Empty<XElement>())
            {
                string name = (string)property.Attribute("Name");
                PackageProperties[package + "/" + name] = FindVariable(name)?.ToString() ?? "";
            }
            // The package's exit code comes from its ExitCode attribute, not from running it. For
            // example, 3010 counts as success with a restart required, and 1603 becomes
            // 0x80070643.
            int code = (int?)data?.Attribute("ExitCode") ?? 0;
            int status = code == 0 || code == ERROR_SUCCESS_REBOOT_REQUIRED ? S_OK : unchecked((int)0x80070000) | code;
            if (status != S_OK)
            {
                Call("OnError", () => application.OnError(msi ? ErrorType.WindowsInstaller : ErrorType.ExePackage, package, code,
                    package + " failed with exit code " + code, 0, 0, new string[0], 0));
            }
            ApplyRestart packageRestart = code == ERROR_SUCCESS_REBOOT_REQUIRED ? ApplyRestart.RestartRequired : ApplyRestart.None;
            Result result = Call("OnExecutePackageComplete", () => application.OnExecutePackageComplete(package, status, packageRestart, 0));
            if (status != S_OK)
            {
                return status;
            }
            if (packageRestart == ApplyRestart.RestartRequired)
            {
                restart = ApplyRestart.RestartRequired;
            }
            return result == Result.Cancel ? E_USERCANCEL : S_OK;
        }

        /// <summary>Registers the bundle as Burn does, under Uninstall\{bundle id}, with the
        /// packages it now holds; an uninstall removes it, and the bundles it upgraded are gone.</summary>
        private void Register()
        {
            using (RegistryKey uninstall = OpenUninstallKey())
            {
                foreach (string related in relatedBundles.Where(Removes))
                {
                    uninstall.DeleteSubKeyTree(related, false);
                }
                if (plannedAction == LaunchAction.Uninstall)
                {
                    uninstall.DeleteSubKeyTree(bundleId, false);
                    return;
                }
                using (RegistryKey key = uninstall.CreateSubKey(bundleId))
                {
                    string[] held = heldPackages.Where(p => !Removes(p)).Union(packages.Where(Installs)).ToArray();
                    key.SetValue("DisplayName", (string)applicationData.Element(DataNamespace + "WixBundleProperties").Attribute("DisplayName"));
                    key.SetValue("BundleUpgradeCode", new[] { upgradeCode });
                    key.SetValue("BundleVersion", version.ToString());
                    key.SetValue("DisplayVersion", version.ToString());
                    key.SetValue("BundleProviderKey", bundleId);
                    key.SetValue("BundleCachePath", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Package Cache", bundleId, Path.GetFileName(typeof(BurnEngine).Assembly.Location)));
                    key.SetValue("BundlePackages", held);
                }
            }
        }

        #region IBootstrapperEngine

        public void GetPackageCount(out int pcPackages)
        {
            pcPackages = packages.Count;
        }

        private object FindVariable(string name)
        {
            lock (variables)
            {
                object value;
                return variables.TryGetValue(name, out value) ? value : null;
            }
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            pllValue = 0;
            object value = FindVariable(wzVariable);
            if (value == null)
            {
                return E_NOTFOUND;
            }
            if (value is string)
            {
                return long.TryParse((string)value, out pllValue) ? S_OK : E_INVALIDARG;
            }
            pllValue = value is Version ? VersionToLong((Version)value) : (long)value;
            return S_OK;
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            object value = FindVariable(wzVariable);
            if (value == null)
            {
                return E_NOTFOUND;
            }
            string text = value.ToString();
            // Too short a buffer gets the size the text needs, its terminator included.
            if (wzValue == IntPtr.Zero || pcchValue <= text.Length)
            {
                pcchValue = text.Length + 1;
                return E_MOREDATA;
            }
            Marshal.Copy((text + "\0").ToCharArray(), 0, wzValue, text.Length + 1);
            pcchValue = text.Length;
            return S_OK;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            pqwValue = 0;
            object value = FindVariable(wzVariable);
            if (value == null)
            {
                return E_NOTFOUND;
            }
            if (value is long)
            {
                pqwValue = (long)value;
                return S_OK;
            }
            Version parsed = value as Version;
            if (parsed == null && !Version.TryParse(value.ToString().TrimStart('v'), out parsed))
            {
                return E_INVALIDARG;
            }
            pqwValue = VersionToLong(parsed);
            return S_OK;
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            lock (variables)
            {
                variables[wzVariable] = llValue;
            }
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            lock (variables)
            {
                // A null value unsets the variable.
                if (wzValue == IntPtr.Zero)
                {
                    variables.Remove(wzVariable);
                }
                else
                {
                    variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
                }
            }
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            lock (variables)
            {
                variables[wzVariable] = new Version((int)(qwValue >> 48 & 0xffff), (int)(qwValue >> 32 & 0xffff), (int)(qwValue >> 16 & 0xffff), (int)(qwValue & 0xffff));
            }
        }

        private static long VersionToLong(Version value)
        {
            return ((long)value.Major << 48) | ((long)value.Minor << 32) | ((long)Math.Max(value.Build, 0) << 16) | (long)Math.Max(value.Revision, 0);
        }

        /// <summary>
        /// The level is ignored and every message is kept, unlike Burn, which writes only messages
        /// within its current log level.
        /// </summary>
        public void Log(LogLevel level, string wzMessage)
        {
            Write(wzMessage);
        }

        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult)
        {
            Write("Embedded progress: " + dwProgressPercentage + "% of the package, " + dwOverallProgressPercentage + "% overall");
            pnResult = (int)Result.Ok;
        }

        public void Detect(IntPtr hwndParent)
        {
            // The thread that detects runs the application's dispatcher.
            applicationDomain.DoCallBack(ApplicationDispatcher.Capture);
            work.Add(DoDetect);
        }

        public void Plan(LaunchAction action)
        {
            work.Add(() => DoPlan(action));
        }

        public void Apply(IntPtr hwndParent)
        {
            work.Add(DoApply);
        }

        /// <summary>
        /// Returns success without starting anything, unlike Burn, which launches an elevated
        /// companion process to do per-machine work.
        /// </summary>
        public int Elevate(IntPtr hwndParent)
        {
            return S_OK;
        }

        /// <summary>
        /// Empty here, unlike Burn, which closes the bundle's splash screen.
        /// </summary>
        public void CloseSplashScreen()
        {
        }

        public void Quit(int dwExitCode)
        {
            exitCode = dwExitCode;
            work.CompleteAdding();
        }

        // The application calls none of these.
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        /// <summary>
        /// Like FormatString above, each member from here down only throws NotImplementedException,
        /// while Burn implements all of them.
        /// </summary>
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotImplementedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotImplementedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotImplementedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotImplementedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotImplementedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotImplementedException(); }

        #endregion
    }

    /// <summary>Runs in the application's domain. Mono's Dispatcher notices an InvokeShutdown from
    /// another thread only at its next queued item, so the engine queues an empty one after each
    /// callback.</summary>
    public static class ApplicationDispatcher
    {
        private static Dispatcher dispatcher;

        public static void Capture()
        {
            dispatcher = Dispatcher.CurrentDispatcher;
        }

        public static void Wake()
        {
            if (dispatcher != null && !dispatcher.HasShutdownFinished)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { }));
            }
        }
    }
}
