/*
 * Wraps the Burn engine's string, numeric and version variables in typed properties. Each setter
 * writes straight into the engine. Getters read back on each call, except Version and YYMMVersion,
 * which are cached once read. A missing variable yields a fixed fallback (null, -1, "true" or "0")
 * instead of an engine lookup. The constructor publishes a feature-support flag right away.
 * Installing then takes a fixed order: SetWindowHandle, then PlanAction, then ApplyAction, which
 * passes the stored handle to Engine.Apply.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using EvteTo.ViewClient.Utilities;
using System.IO;

namespace EvteTo.ViewClient.Models
{
    public class Model
    {
        /// <summary>
        /// Parent window handle for Engine.Apply. It stays IntPtr.Zero until SetWindowHandle is
        /// called.
        /// </summary>
        private IntPtr hwnd;

        /// <summary>
        /// Engine variable names that are used only inside this class.
        /// </summary>
        private const string BurnWixBundleProviderKey = "WixBundleProviderKey";
        private const string BurnBundleVersionVariable = "WixBundleVersion";
        private const string BurnProgramFiles = "ProgramFilesFolder";
        private const string BurnProgramFiles64 = "ProgramFiles64Folder";
        private const string BurnDefaultFolder = "DefaultFolder";
        private const string BurnProgramName = "ProgramName";
        private const string BurnYYMMVersion = "YYMMVersion";

        /// <summary>
        /// Engine variable names shared with other code; the properties below read and write the
        /// matching engine variables.
        /// </summary>
        public const string CLIENT_INSTALLDIR = "INSTALLDIR";
        public const string CLIENT_VDM_IP_PROTOCOL_USAGE = "VDM_IP_PROTOCOL_USAGE";
        public const string CLIENT_VDM_SERVER = "VDM_SERVER";
        public const string CLIENT_LOGINASCURRENTUSER_DISPLAY = "LOGINASCURRENTUSER_DISPLAY";
        public const string CLIENT_LOGINASCURRENTUSER_DEFAULT = "LOGINASCURRENTUSER_DEFAULT";
        public const string CLIENT_VDM_FIPS_ENABLED = "VDM_FIPS_ENABLED";
        public const string CLIENT_ADDLOCAL = "ADDLOCAL";
        public const string CLIENT_VDM_INSTALLER_CHECKS = "VDM_INSTALLER_CHECKS";
        public const string TRANSFORMS = "TRANSFORMS";
        public const string CLIENT_REMOVE = "REMOVE";
        /// <summary>
        /// The C# name and the engine variable string differ here; anything matching engine
        /// variables must use the string value.
        /// </summary>
        public const string CLIENT_HZNPROTECT_ENABLED = "KEYLOGGER_BLOCKING_ENABLED";
        public const string CLIENT_URL_FILTERING_ENABLED = "URL_FILTERING_ENABLED";
        public const string CLIENT_ENABLE_UNC_REDIRECTION = "ENABLE_UNC_REDIRECTION";
        public const string CLIENT_HTML5MMR_SUPPORT = "INSTALL_HTML5MMR";
        public const string CLIENT_TEAMS_REDIRECTION_SUPPORT = "INSTALL_TEAMS_REDIRECTION";
        public const string CLIENT_HZNPROTECT_SUPPORTED = "KEYLOGGER_BLOCKING_SUPPORTED";
        public const string CLIENT_DESKTOP_SHORTCUT = "DESKTOP_SHORTCUT";
        public const string CLIENT_STARTMENU_SHORTCUT = "STARTMENU_SHORTCUT";
        public const string CLIENT_AUTO_UPDATE_ENABLED = "AUTO_UPDATE_ENABLED";
        public const string DOTNET_RUNTIME_PATCH = "DOTNET_RUNTIME_PATCH";
        public const string SKIP_DOTNET_RUNTIME_INSTALL = "SKIP_DOTNET_RUNTIME_INSTALL";

		/// <summary>
		/// No property in this class reads or writes this variable; it appears only in the
		/// Properties list.
		/// </summary>
		public const string INSTALL_DEEM_AGENT = "INSTALL_DEEM_AGENT";

        /// <summary>
        /// Lazy caches for Version and YYMMVersion, plus an optional UI language override.
        /// </summary>
        private Version version;
        private string yymmversion;
        private string uiLanguage;

        /// <summary>
        /// Holds 21 of the 22 public variable-name constants above; CLIENT_HZNPROTECT_ENABLED is
        /// the one left out.
        /// </summary>
        public static string[] Properties = new string[]
        { CLIENT_INSTALLDIR,
          CLIENT_VDM_IP_PROTOCOL_USAGE,
          CLIENT_VDM_SERVER,
          CLIENT_LOGINASCURRENTUSER_DISPLAY,
          CLIENT_LOGINASCURRENTUSER_DEFAULT,
          CLIENT_VDM_FIPS_ENABLED,
          CLIENT_ADDLOCAL,
          CLIENT_REMOVE,
          CLIENT_VDM_INSTALLER_CHECKS,
          TRANSFORMS,
          CLIENT_URL_FILTERING_ENABLED,
          CLIENT_ENABLE_UNC_REDIRECTION,
          CLIENT_HTML5MMR_SUPPORT ,
          CLIENT_TEAMS_REDIRECTION_SUPPORT ,
          CLIENT_DESKTOP_SHORTCUT ,
          CLIENT_STARTMENU_SHORTCUT ,
          CLIENT_HZNPROTECT_SUPPORTED ,
          CLIENT_AUTO_UPDATE_ENABLED,
          DOTNET_RUNTIME_PATCH,
          SKIP_DOTNET_RUNTIME_INSTALL,
          INSTALL_DEEM_AGENT
        };

        /// <summary>
        /// Language IDs are stored as decimal strings so they can be compared as text with the
        /// string that UILanguage returns.
        /// </summary>
        public static string[] SupportedLanguages = new string[]
        { "1033", //English
          "1031", //German (Germany)
          "1034", //Spanish (Spain)
          "1036", //French (France)
          "1041", //Japanese (Japan)
          "1042", //Korean
          "2052", //Simplified Chinese
          "1028"  //Traditional Chinese
        };

        public BootstrapperApplication Bootstrapper { get; set; }
        /// <summary>
        /// Set only by PlanAction, after Engine.Plan has been called.
        /// </summary>
        public LaunchAction RequestedAction { get; set; }

        /// <summary>
        /// Bootstrapper must be non-null, because the constructor reaches Bootstrapper.Engine at
        /// once. The support flag is always written as exactly 1 or 0, so the variable exists
        /// before any plan is made.
        /// </summary>
        public Model(BootstrapperApplication bootstrapper)
        {
            hwnd = IntPtr.Zero;
            Bootstrapper = bootstrapper;
            baData = new BootstrapperApplicationData();
            if (Compatibility.IsHznProtectSupported())
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_HZNPROTECT_SUPPORTED] = 1;
            }
            else
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_HZNPROTECT_SUPPORTED] = 0;
            }
         }

        /// <summary>
        /// Returns null rather than reading an unset variable; the setter creates or overwrites the
        /// variable.
        /// </summary>
        public string WixBundleProviderKey
        {
            get
            {
                if (!Bootstrapper.Engine.StringVariables.Contains(BurnWixBundleProviderKey))
                    return null;
                return Bootstrapper.Engine.StringVariables[BurnWixBundleProviderKey];
            }
            set
            {
                Bootstrapper.Engine.StringVariables[BurnWixBundleProviderKey] = value;
            }
        }

        /// <summary>
        /// This tests only that ProgramFiles64Folder is defined, not what it holds.
        /// </summary>
        public Boolean IsWin64
        {
            get
            {
                return Bootstrapper.Engine.StringVariables.Contains(BurnProgramFiles64);
            }
        }

        /// <summary>
        /// This picks the 64-bit folder whenever IsWin64 is true, and otherwise reads
        /// ProgramFilesFolder. That variable is then assumed to exist, because there is no Contains
        /// check on this branch.
        /// </summary>
        public string ProgramFiles
        {
            get
            {
                if (IsWin64)
                    return Bootstrapper.Engine.StringVariables[BurnProgramFiles64];
                else
                    return Bootstrapper.Engine.StringVariables[BurnProgramFiles];
            }
        }

        public string InstallDirectory
        {
            get
            {
                if (!Bootstrapper.Engine.StringVariables.Contains(Model.CLIENT_INSTALLDIR))
                    return null;

                return Bootstrapper.Engine.StringVariables[Model.CLIENT_INSTALLDIR];
            }
            set
            {
                Bootstrapper.Engine.StringVariables[Model.CLIENT_INSTALLDIR] = value;
            }
        }

        /// <summary>
        /// Like the other string properties here, the getter returns null when the variable is
        /// unset, so callers can tell "unset" from an empty string.
        /// </summary>
        public string IP{
            get
            {
                if (!Bootstrapper.Engine.StringVariables.Contains(Model.CLIENT_VDM_IP_PROTOCOL_USAGE))
                    return null;

                return Bootstrapper.Engine.StringVariables[Model.CLIENT_VDM_IP_PROTOCOL_USAGE];
            }
            set
            {
                Bootstrapper.Engine.StringVariables[Model.CLIENT_VDM_IP_PROTOCOL_USAGE] = value;
            }
        }

        public string Server{
            get
            {
                if (!Bootstrapper.Engine.StringVariables.Contains(Model.CLIENT_VDM_SERVER))
                    return null;

                return Bootstrapper.Engine.StringVariables[Model.CLIENT_VDM_SERVER];
            }
            set
            {
                Bootstrapper.Engine.StringVariables[Model.CLIENT_VDM_SERVER] = value;
            }
        }

       

        /// <summary>
        /// Numeric properties return -1 for an unset variable, so "not set" stays distinct from a
        /// real 0 or 1.
        /// </summary>
        public long LoginMenu{
            get
            {
                if(!Bootstrapper.Engine.NumericVariables.Contains(Model.CLIENT_LOGINASCURRENTUSER_DISPLAY))
                    return -1;

                return Bootstrapper.Engine.NumericVariables[Model.CLIENT_LOGINASCURRENTUSER_DISPLAY];
            }
            set
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_LOGINASCURRENTUSER_DISPLAY] = value;
            }
        }

        public long LoginDefault{
            get
            {
                if(!Bootstrapper.Engine.NumericVariables.Contains(Model.CLIENT_LOGINASCURRENTUSER_DEFAULT))
                    return -1;

                return Bootstrapper.Engine.NumericVariables[Model.CLIENT_LOGINASCURRENTUSER_DEFAULT];
            }
            set
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_LOGINASCURRENTUSER_DEFAULT] = value;
            }
        }

        public long FIPS{
            get
            {
                if(!Bootstrapper.Engine.NumericVariables.Contains(Model.CLIENT_VDM_FIPS_ENABLED))
                    return -1;

                return Bootstrapper.Engine.NumericVariables[Model.CLIENT_VDM_FIPS_ENABLED];
            }
            set
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_VDM_FIPS_ENABLED] = value;
            }
        }

        public long VdmInstallerChecks
        {
            get
            {
                if (!Bootstrapper.Engine.NumericVariables.Contains(Model.CLIENT_VDM_INSTALLER_CHECKS))
                    return -1;

                return Bootstrapper.Engine.NumericVariables[Model.CLIENT_VDM_INSTALLER_CHECKS];
            }
            set
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_VDM_INSTALLER_CHECKS] = value;
            }
        }

        public long URLRedirection
        {
            get
            {
                if (!Bootstrapper.Engine.NumericVariables.Contains(Model.CLIENT_URL_FILTERING_ENABLED))
                    return -1;

                return Bootstrapper.Engine.NumericVariables[Model.CLIENT_URL_FILTERING_ENABLED];
            }
            set
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_URL_FILTERING_ENABLED] = value;
            }
        }

        public long UNCRedirection
        {
            get
            {
                if (!Bootstrapper.Engine.NumericVariables.Contains(Model.CLIENT_ENABLE_UNC_REDIRECTION))
                    return -1;

                return Bootstrapper.Engine.NumericVariables[Model.CLIENT_ENABLE_UNC_REDIRECTION];
            }
            set
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_ENABLE_UNC_REDIRECTION] =value;
            }
        }

        /// <summary>
        /// Read from the engine on first access and then cached. A later change to WixBundleVersion
        /// in the engine is not seen, although a null result would be fetched again on the next
        /// read.
        /// </summary>
        public Version Version
        {
            get
            {
                if (null == version)
                    version = Bootstrapper.Engine.VersionVariables[BurnBundleVersionVariable];
                return version;
            }
        }

        /// <summary>
        /// Cached only once a non-null value has been read, in the same way as Version.
        /// </summary>
        public string YYMMVersion
        {
            get
            {
                if (yymmversion == null)
                    yymmversion = Bootstrapper.Engine.StringVariables[BurnYYMMVersion];
                return yymmversion;
            }
        }

        /// <summary>
        /// The explicit override wins. Otherwise the engine's UserLanguageID is read on each call
        /// without caching, and setting null brings that fallback back.
        /// </summary>
        public string UILanguage
        {
            get
            {
                if (uiLanguage == null)
                    return Bootstrapper.Engine.StringVariables["UserLanguageID"];
                else
                    return uiLanguage;
            }
            set
            {
                uiLanguage = value;
            }
        }

        /// <summary>
        /// A constant, not tied to any engine variable.
        /// </summary>
        public string GeneralTermsURL
        {
            get
            {
                return "https://static.vendor.example/uploads/general-terms.pdf";
            }
        }

        /// <summary>
        /// The folder is combined with the architecture-appropriate Program Files path. For
        /// example, ProgramFiles64Folder "C:\Program Files\" plus DefaultFolder "Folder" gives
        /// "C:\Program Files\Folder". If DefaultFolder is rooted, Path.Combine returns it
        /// unchanged.
        /// </summary>
        public string DefaultLocation
        {
            get
            {
                return Path.Combine(ProgramFiles, Bootstrapper.Engine.StringVariables[BurnDefaultFolder]);
            }
        }

        /// <summary>
        /// This always uses ProgramFilesFolder. On hosts where IsWin64 is false it equals
        /// DefaultLocation; otherwise it points at the other Program Files tree.
        /// </summary>
        public string LegacyDefaultLocation
        {
            get
            {
                return Path.Combine(Bootstrapper.Engine.StringVariables[BurnProgramFiles], Bootstrapper.Engine.StringVariables[BurnDefaultFolder]);
            }
        }

        public string ProgramName
        {
            get
            {
                return Bootstrapper.Engine.StringVariables[BurnProgramName];
            }
        }
        
        /// <summary>
        /// The -1 default means the shortcut choice has not been set yet; setting it writes
        /// straight through to the engine.
        /// </summary>
        public long DesktopShortcut
        {
            get
            {
                if (!Bootstrapper.Engine.NumericVariables.Contains(Model.CLIENT_DESKTOP_SHORTCUT))
                    return -1;

                return Bootstrapper.Engine.NumericVariables[Model.CLIENT_DESKTOP_SHORTCUT];
            }
            set
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_DESKTOP_SHORTCUT] =value;
            }
        }

        public long StartMenuShortcut
        {
            get
            {
                if (!Bootstrapper.Engine.NumericVariables.Contains(Model.CLIENT_STARTMENU_SHORTCUT))
                    return -1;

                return Bootstrapper.Engine.NumericVariables[Model.CLIENT_STARTMENU_SHORTCUT];
            }
            set
            {
                Bootstrapper.Engine.NumericVariables[Model.CLIENT_STARTMENU_SHORTCUT] = value;
            }
        }

        /// <summary>
        /// Unlike the other string properties, an unset variable reads as the text "true", not
        /// null.
        /// </summary>
        public string AutoUpdateEnabled
        {
            get
            {
                if (!Bootstrapper.Engine.StringVariables.Contains(Model.CLIENT_AUTO_UPDATE_ENABLED))
                {
                    return "true";
                }
                return Bootstrapper.Engine.StringVariables[Model.CLIENT_AUTO_UPDATE_ENABLED];
            }
            set
            {
                Bootstrapper.Engine.StringVariables[Model.CLIENT_AUTO_UPDATE_ENABLED] = value;
            }
        }
        /// <summary>
        /// A fixed major version, not read from any engine variable.
        /// </summary>
        public int DotnetRuntimeMajorVer
        {
            get
            {
                return 8;
            }
        }

        /// <summary>
        /// Returns -1 when DOTNET_RUNTIME_PATCH is unset, so a missing patch number is distinct
        /// from patch 0.
        /// </summary>
        public long DotnetRuntimePatch
        {
            get
            {
                if (!Bootstrapper.Engine.NumericVariables.Contains(Model.DOTNET_RUNTIME_PATCH))
                    return -1;

                return Bootstrapper.Engine.NumericVariables[Model.DOTNET_RUNTIME_PATCH];
            }
            set
            {
                Bootstrapper.Engine.NumericVariables[Model.DOTNET_RUNTIME_PATCH] = value;
            }
        }

        /// <summary>
        /// An unset variable reads as the string "0", not as null or -1.
        /// </summary>
        public string SkipDotnetRuntimeInstall
        {
            get
            {
                if (!Bootstrapper.Engine.StringVariables.Contains(Model.SKIP_DOTNET_RUNTIME_INSTALL))
                    return "0";

                return Bootstrapper.Engine.StringVariables[Model.SKIP_DOTNET_RUNTIME_INSTALL];
            }
            set
            {
                Bootstrapper.Engine.StringVariables[Model.SKIP_DOTNET_RUNTIME_INSTALL] = value;
            }
        }

        /// <summary>
        /// Created fresh in the constructor, so it is non-null unless something later replaces it.
        /// </summary>
        public BootstrapperApplicationData baData { get; set; }

        /// <summary>
        /// Passes through the bootstrapper's launch command unchanged.
        /// </summary>
        public Command Command
        {
            get { return Bootstrapper.Command; }
        }

        /// <summary>
        /// Result code set by other code; the ERROR_ constants below name the values used with it.
        /// </summary>
        public Int32 FinalResult { get; set;}

        /// <summary>
        /// Named result codes; 0 means success.
        /// </summary>
        public const Int32 ERROR_SUCCESS = 0;
        public const Int32 ERROR_INSTALL_FAILURE = 1603;
        public const Int32 ERROR_PRODUCT_VERSION = 1638;
        public const Int32 ERROR_USER_CANCELED = 2322;

        /// <summary>
        /// WindowInteropHelper.Handle is IntPtr.Zero until the window's Win32 handle exists, so
        /// call this after the window has been created and before ApplyAction.
        /// </summary>
        public void SetWindowHandle(Window view)
        {
            hwnd = new WindowInteropHelper(view).Handle;
        }

        /// <summary>
        /// Engine.Plan starts planning, and Burn reports completion through its plan-complete
        /// callback. RequestedAction only records what was asked for, not whether planning
        /// succeeded.
        /// </summary>
        public void PlanAction(LaunchAction action)
        {
            Bootstrapper.Engine.Plan(action);
            RequestedAction = action;
        }

        /// <summary>
        /// Burn applies the last completed plan, so PlanAction's planning must have finished first.
        /// The stored hwnd is passed as the engine's parent window.
        /// </summary>
        public void ApplyAction()
        {
            Bootstrapper.Engine.Apply(hwnd);
        }
    }
}
