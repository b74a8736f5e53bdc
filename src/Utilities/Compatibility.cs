/*
 * Answers setup-time questions about the machine: whether an agent release is registered, whether
 * a version string is older than 4.7, whether the OS and CPU architecture are supported, and which
 * setup-related directories are, or sit under, reparse points. The native architecture is found
 * through IsWow64Process2, or through GetNativeSystemInfo if that call throws. It is cached in a
 * static field that IsSupportedOS, IsSupportedArch, IsArmArch and IsHznProtectSupported all read.
 * Junction detection expands a fixed set of roots to every subdirectory and walks each path up to
 * its root.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace EvteTo.ViewClient.Utilities
{
    class Compatibility
    {
        /// <summary>
        /// Registry key under HKLM from which both the install path and the product version are
        /// read.
        /// </summary>
        private const string VDM_REG_KEY = "SOFTWARE\\EvteTo, Inc.\\EvteTo VDM";
        /// <summary>
        /// Compared as a float after the version string is cut to three characters, so only
        /// major.minor with single digits compares meaningfully.
        /// </summary>
        private const float MIN_VERSION_FOR_SECURE_BOOT_URL_REDIRECTION = 4.7f;
        // https://learn.microsoft.com/en-us/windows/win32/api/winnt/ns-winnt-osversioninfoexa
        private const byte VER_NT_WORKSTATION = 0x0000001;
        /// <summary>
        /// Of the product types, only the workstation value is compared, in IsWin10.
        /// </summary>
        private const byte VER_NT_DOMAIN_CONTROLLER = 0x0000002;
        private const byte VER_NT_SERVER = 0x0000003;
        // https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/ns-sysinfoapi-system_info
        private const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        /// <summary>
        /// SYSTEM_INFO architecture codes, mapped in the fallback branch of GetOSArchitecture; any
        /// other code leaves the result UNKNOWN.
        /// </summary>
        private const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        private const ushort PROCESSOR_ARCHITECTURE_ARM = 5;
        private const ushort PROCESSOR_ARCHITECTURE_ARM64 = 12;
        // https://learn.microsoft.com/en-us/windows/win32/sysinfo/image-file-machine-constants
        private const ushort IMAGE_FILE_MACHINE_UNKNOWN = 0x0000;
        /// <summary>
        /// Machine codes reported by IsWow64Process2; they double as the Architecture values, so a
        /// reported code found among them converts by a plain cast.
        /// </summary>
        private const ushort IMAGE_FILE_MACHINE_I386 = 0x014c;
        private const ushort IMAGE_FILE_MACHINE_AMD64 = 0x8664;
        private const ushort IMAGE_FILE_MACHINE_ARM = 0x01c0;
        private const ushort IMAGE_FILE_MACHINE_ARM64 = 0xaa64;
        /// <summary>
        /// Backed by ushort so each IMAGE_FILE_MACHINE code fits exactly and matches the native
        /// machine value bit for bit.
        /// </summary>
        public enum Architecture : ushort
        {
            UNKNOWN = IMAGE_FILE_MACHINE_UNKNOWN,
            X86 = IMAGE_FILE_MACHINE_I386,
            X64 = IMAGE_FILE_MACHINE_AMD64,
            Arm = IMAGE_FILE_MACHINE_ARM,
            Arm64 = IMAGE_FILE_MACHINE_ARM64,
        }

        // https://learn.microsoft.com/en-us/windows/win32/devnotes/rtlgetversion
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct OSVERSIONINFOEX
        {
            /// <summary>
            /// Must hold the marshaled size of this struct before RtlGetVersion is called, as
            /// IsSupportedOS sets it.
            /// </summary>
            internal int dwOSVersionInfoSize;
            internal int dwMajorVersion;
            internal int dwMinorVersion;
            internal int dwBuildNumber;
            internal int dwPlatformId;

            /// <summary>
            /// Fixed 128-character inline buffer, matching the native service-pack string field so
            /// the fields after it line up.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string szCSDVersion;
            internal UInt16 wServicePackMajor;
            internal UInt16 wServicePackMinor;
            internal UInt16 wSuiteMask;
            /// <summary>
            /// Compared against VER_NT_WORKSTATION in IsWin10.
            /// </summary>
            internal Byte wProductType;
            internal Byte wReserved;
        };

        /// <summary>
        /// Returns an NTSTATUS where zero means success; IsSupportedOS treats any other status as
        /// unsupported.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// Only nativeMachine is used; the process machine output is discarded by the caller.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool IsWow64Process2(IntPtr hProcess, out ushort processMachine, out ushort nativeMachine);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr GetCurrentProcess();


        /// <summary>
        /// Fallback source of the processor architecture, used only when calling IsWow64Process2
        /// throws.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_INFO
        {
            // inner union as well
            public UInt16 processorArchitecture;
            /// <summary>
            /// Second half of the native union that begins with processorArchitecture, kept so
            /// pageSize and later fields sit at the right offsets.
            /// </summary>
            UInt16 reserved;
            public UInt32 pageSize;
            public IntPtr minimumApplicationAddress;
            public IntPtr maximumApplicationAddress;
            public IntPtr activeProcessorMask;
            public UInt32 numberOfProcessors;
            public UInt32 processorType;
            public UInt32 allocationGranularity;
            public UInt16 processorLevel;
            public UInt16 processorRevision;
        }


        /// <summary>
        /// Reads from the 64-bit registry view on a 64-bit OS and from the 32-bit view otherwise.
        /// Returns true only when the install path exists and the trimmed ProductVersion begins
        /// with "7.1.", e.g. " 7.1.3" gives true and "7.10.0" gives false. A null read counts as
        /// absent.
        /// </summary>
        public static bool Is_View_Agent_71_Installed()
        {
            string viewAgentInstallPath;
            if (Environment.Is64BitOperatingSystem)
            {
                viewAgentInstallPath = Registry.ReadRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, VDM_REG_KEY, "AgentInstallPath");
            }
            else
            {
                viewAgentInstallPath = Registry.ReadRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32, VDM_REG_KEY, "AgentInstallPath");
            }
            if (viewAgentInstallPath != null)
            {
                string viewAgentVersion;
                if (Environment.Is64BitOperatingSystem)
                {
                    viewAgentVersion = Registry.ReadRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64, VDM_REG_KEY,
                        "ProductVersion");
                }
                else
                {
                    viewAgentVersion = Registry.ReadRegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32, VDM_REG_KEY,
                        "ProductVersion");
                }
                if (viewAgentVersion != null && viewAgentVersion.Trim().StartsWith("7.1."))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the version's first three characters (all of a shorter one) parse below 4.7,
        /// e.g. "4.6.2" gives true and "5.0.0" gives false. Null, empty or unparsable input gives
        /// false.
        /// </summary>
        public static bool IncompatibleWithOldClient(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            // Only the first three characters are parsed, so "10.2" becomes "10.", which parses to
            // 10 and gives false.
            version = version.Substring(0, Math.Min(3, version.Length));
            float ver;
            // Exactly 4.7 counts as compatible, because 4.7f is not less than the constant.
            if ((float.TryParse(version, NumberStyles.Float, CultureInfo.InvariantCulture, out ver)) && (ver < MIN_VERSION_FOR_SECURE_BOOT_URL_REDIRECTION))
                return true;
            return false;
        }

        // check whether the OS is Windows 10 or later
        public static bool IsSupportedOS()
        {
            var os = new OSVERSIONINFOEX();
            os.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            // A nonzero status returns false instead of guessing a version.
            if (RtlGetVersion(ref os) != 0)
            {
                return false;
            }
            // Needs major version 10 or later, but rejects ARM machines running a Windows 10
            // workstation build. For example, Arm64 with workstation build 19045 gives false,
            // while Arm64 with build 22000, or with a server product type, gives true.
            return os.dwMajorVersion >= 10 && os.dwMinorVersion >= 0 && !(IsArmArch && IsWin10(os.wProductType, os.dwBuildNumber));
        }

        public static bool IsWin10(byte productType, int buildNumber)
        {
            // Workstation builds 10240 through 21999 count as Windows 10; build 22000 and above,
            // and any server or domain controller product type, do not.
            return productType == VER_NT_WORKSTATION && buildNumber >= 10240 && buildNumber < 22000;
        }

        // Return the underlying OS arch.
        // Reference: https://repost.aws/knowledge-center/windows-detect-nt-architecture
        private static Architecture GetOSArchitecture()
        {
            // Stays UNKNOWN if IsWow64Process2 returns false or reports a code outside the enum;
            // only a thrown exception, such as EntryPointNotFoundException when kernel32 lacks the
            // export, reaches the fallback.
            var arch = Architecture.UNKNOWN;
            try
            {
                var currProc = GetCurrentProcess();
                if (IsWow64Process2(currProc, out _, out ushort nativeMachine))
                {
                    // Checks membership before the cast, so an unlisted machine code is logged and
                    // left UNKNOWN instead of becoming an undefined enum value.
                    if (Array.Exists((Architecture[])Enum.GetValues(typeof(Architecture)), (e) => (ushort)e == nativeMachine))
                    {
                        arch = (Architecture)nativeMachine;
                        ViewClientBA.LogMessage($"The native machine type 0x{nativeMachine:x} indicates {arch} arch.", ViewClientBA.GetMethodName());
                    }
                    else
                    {
                        ViewClientBA.LogMessage($"The native machine type 0x{nativeMachine:x} not in arch list.", ViewClientBA.GetMethodName());
                    }
                }
            }
            catch (Exception)
            {
                // fallback to old API but fail to differentiate ARM-related arch.
                var si = new SYSTEM_INFO();
                GetNativeSystemInfo(ref si);
                var procArch = si.processorArchitecture;
                ViewClientBA.LogMessage($"The processor arch is 0x{procArch:x}", ViewClientBA.GetMethodName());

                // Codes outside these four cases leave arch UNKNOWN, which IsSupportedArch
                // rejects.
                switch (procArch)
                {
                    case PROCESSOR_ARCHITECTURE_INTEL:
                        arch = Architecture.X86;
                        break;
                    case PROCESSOR_ARCHITECTURE_AMD64:
                        arch = Architecture.X64;
                        break;
                    case PROCESSOR_ARCHITECTURE_ARM:
                        arch = Architecture.Arm;
                        break;
                    case PROCESSOR_ARCHITECTURE_ARM64:
                        arch = Architecture.Arm64;
                        break;
                }
            }
            return arch;
        }

        /// <summary>
        /// Null means not yet computed. Even an UNKNOWN result is stored, so the native calls run
        /// only on the first read.
        /// </summary>
        private static Architecture? osArchitecture = null;
        public static Architecture OSArchitecture
        {
            get
            {
                if (osArchitecture == null)
                {
                    osArchitecture = GetOSArchitecture();
                }

                // After the assignment above the fallback is never taken; it only converts the
                // nullable to the enum.
                return osArchitecture ?? Architecture.UNKNOWN;
            }
        }

        public static bool IsSupportedArch
        {
            get
            {
                var arch = OSArchitecture;
                // X64, Arm and Arm64 pass; X86 and UNKNOWN fail.
                return arch != Architecture.X86 && arch != Architecture.UNKNOWN;
            }
        }

        public static bool IsArmArch
        {
            get
            {
                var arch = OSArchitecture;
                // Read by IsSupportedOS to reject ARM devices on Windows 10 builds.
                return arch == Architecture.Arm64 || arch == Architecture.Arm;
            }
        }

        public static bool IsHznProtectSupported()
        {
            // Needs x64 and a major version of at least 10. The version here comes from
            // Environment.OSVersion, not RtlGetVersion as in IsSupportedOS.
            var arch = OSArchitecture;
            if (arch != Architecture.X64)
            {
                return false;
            }

            var os = Environment.OSVersion;
            if (os.Version.Major < 10)
            {
                return false;
            }

            return true;
        }

        #region Check whether any target dirs is junction directory.
        /// <summary>
        /// Collects the fixed roots, all their subdirectories and every ancestor of those, and
        /// returns the ones that are reparse points. An empty list means none were found; null
        /// means the scan threw, for example on a directory that could not be enumerated.
        /// </summary>
        public static List<string> FindInvolvedJunctionLinkDirectory()
        {
            try
            {
                var involvedDirectoryList = new List<string>()
                {
                    Path.Combine(Path.GetTempPath(), $"renvivan-{Environment.UserName}"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Renvivan"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Renvivan"),
                    ViewClientBA.Model.InstallDirectory,
                };
                // Roots that do not exist yield no subdirectories and are still checked, together
                // with their ancestors, below.
                var subDirectories = GetSubDirectoriesOfInvolvedDirectoryList(involvedDirectoryList);
                if (subDirectories.Any())
                {
                    involvedDirectoryList.AddRange(subDirectories);
                }
                return GetJunctionLinkPath(involvedDirectoryList);
            }
            catch (Exception ex)
            {
                ViewClientBA.LogMessage($"Fail to determine whether junction directory is involved: {ex.Message}", ViewClientBA.GetMethodName());
                return null;
            }
        }

        private static List<string> GetSubDirectoriesOfInvolvedDirectoryList(List<string> involvedDirectoryList)
        {
            var subDirectories = new List<string>();
            foreach (var involvedDirectory in involvedDirectoryList)
            {
                var subDirectory = GetSubDirectories(involvedDirectory);
                if (subDirectory != null)
                {
                    subDirectories.AddRange(subDirectory);
                }
            }
            return subDirectories;
        }

        private static List<string> GetJunctionLinkPath(List<string> involvedPathList)
        {
            var junctionDirectories = new List<string>();
            foreach (var involvedPath in involvedPathList)
            {
                if (IsJunctionDirectory(involvedPath))
                {
                    junctionDirectories.Add(involvedPath);
                }

                // Climbs until GetParent returns null at the root, e.g. C:\a\b checks C:\a and
                // then C:\. Ancestors already recorded are skipped, so a junction shared by many
                // paths appears once.
                var parentDirectoryInfo = Directory.GetParent(involvedPath);
                while (parentDirectoryInfo != null)
                {
                    var parentDirectory = parentDirectoryInfo.FullName;
                    if (IsJunctionDirectory(parentDirectory) && !junctionDirectories.Contains(parentDirectory))
                    {
                        junctionDirectories.Add(parentDirectory);
                    }

                    parentDirectoryInfo = Directory.GetParent(parentDirectory);
                }
            }
            return junctionDirectories;
        }

        private static string[] GetSubDirectories(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return null;
            }
            // Enumerates the whole tree at once; an access error here propagates up to
            // FindInvolvedJunctionLinkDirectory, which then returns null.
            return Directory.GetDirectories(directory, "*", SearchOption.AllDirectories);
        }

        private static bool IsJunctionDirectory(string directory)
        {
            // Any directory reparse point matches, including directory symbolic links. A path that
            // does not exist returns false before its attributes are read.
            return Directory.Exists(directory) && File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint);
        }
        #endregion
    }
}
