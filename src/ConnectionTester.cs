/*
 * Runs environment checks for the WebAii library and reports each finding as a ProgressData
 * message through the BackgroundWorker given to Start. Start chains the checks in order: the
 * install folder and files found through the registry, the GAC copy checked inside a temporary
 * AppDomain, the OS, and the installed .NET versions, and then it lists running processes. The
 * shared _proceed flag carries the verdict: a failing check clears it, and Start returns at its
 * next gate. The protected helpers that overwrite the GAC assembly or repair registry values
 * report what they change in the same way.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace CnxTester
{
    [Serializable]
    public abstract class ConnectionTester
    {
        /// <summary>
        /// These paths are relative to the registry install folder. Every entry is checked, so each
        /// missing file gets its own report line.
        /// </summary>
        readonly String[] WebAiiFiles = new String[] { @"bin\ArtOfTest.InternetExplorer.dll", 
            @"bin\ArtOfTest.WebAii.AspNet.dll", 
            @"bin\ArtOfTest.WebAii.dll",
            @"bin\WebAii_Logging.js" };

        /// <summary>
        /// Starts true and is cleared by a failing check; Start reads it between stages.
        /// </summary>
        protected bool _proceed = true;
        protected AutoResetEvent _waitEvent = new AutoResetEvent(false);
        protected bool _connected = false;

        private const int VER_NT_WORKSTATION = 1;
        private const int VER_NT_DOMAIN_CONTROLLER = 2;
        private const int VER_NT_SERVER = 3;

        protected BackgroundWorker _worker;

        protected ConnectionTester()
        {
        }

        /// <summary>
        /// Set by the install check to the main assembly's path under the install folder. It stays
        /// null if that check stops before reaching this step.
        /// </summary>
        public String WebAiiFilePath { get; private set; }
        /// <summary>
        /// The one exact assembly version the checks expect. The GAC check and
        /// InstallAnalysisWebAiiDll both use this location.
        /// </summary>
        public String WebAiiGACPath
        {
            get
            {
                return @"C:\Windows\assembly\GAC_MSIL\ArtOfTest.WebAii\1.1.900.0__4fd5f65be123776c\ArtOfTest.WebAii.dll";
            }
        }

        [DllImport("kernel32")]
        static extern Boolean GetVersionEx(ref OSVERSIONINFO osvi);

        protected DateTime _startTime;
        protected DateTime _connectTime;

        #region Start
        /// <summary>
        /// The worker must have progress reporting switched on, because every check calls
        /// ReportProgress. For example, a missing registry key ends the run before the GAC check.
        /// CheckOS only reports, so no gate follows it.
        /// </summary>
        public virtual void Start(BackgroundWorker worker)
        {
            this._worker = worker;
            CheckWebAiiInstalled();
            if (!_proceed) return;
            // Cant trust GAC, cant reload assembly if messed up for unit testing.
            AppDomain domain = AppDomain.CreateDomain("GACChecker");
            // The callback runs on a serialized copy of this object inside the new domain, so its
            // change to _proceed does not reach this instance. The result comes back through the
            // domain's "Proceed" data slot instead.
            domain.DoCallBack(CheckWebAiiInGAC);
            _proceed = (Boolean)domain.GetData("Proceed");
            AppDomain.Unload(domain);
            if (!_proceed) return;
            CheckOS();
            CheckDotNet35Installed();
            if (!_proceed) return;
            ListProcessesRunning();
        }

        /// <summary>
        /// A missing key, install value or folder clears _proceed and returns at once. Missing
        /// files clear it, but the loop keeps going so that all of them are listed.
        /// </summary>
        private void CheckWebAiiInstalled()
        {
            _worker.ReportProgress(0, new ProgressData("Checking WebAii 1.1 installation files."));
            RegistryKey machine = Registry.LocalMachine;
            RegistryKey webaii = machine.OpenSubKey("SOFTWARE\\ArtOfTest\\Frameworks\\WebAii 1.1");
            if (null == webaii)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("WebAii 1.1 not found in registry. Please install WebAii 1.1 first."));
                return;
            }

            String installPath = (String)webaii.GetValue("InstallPath");
            webaii.Close();
            if (null == installPath)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("WebAii 1.1 registry install path is missing. Please install WebAii 1.1 first."));
            }
            else
            {
                if (!Directory.Exists(installPath))
                {
                    _proceed = false;
                    _worker.ReportProgress(0, new ProgressData("WebAii 1.1 install path is missing. Please install WebAii 1.1 first."));
                    return;
                }

                foreach (String webAiiFile in WebAiiFiles )
                {
                    if (!File.Exists(Path.Combine(installPath, webAiiFile)))
                    {
                        _proceed = false;
                        _worker.ReportProgress(0, new ProgressData("Important WebAii 1.1 file is missing: " + Path.Combine(installPath, webAiiFile)));
                    }
                }

                // This is set even when files were reported missing. The Exists test below leaves
                // out the date and size lines when the assembly is absent.
                WebAiiFilePath = Path.Combine(installPath, @"bin\ArtOfTest.WebAii.dll");
                FileInfo info = new FileInfo(WebAiiFilePath);
                if (info.Exists)
                {
                    _worker.ReportProgress(0, new ProgressData("ArtOfTest.WebAii.dll is dated " + info.CreationTime.Year + "-" + info.CreationTime.Month + "-" + info.CreationTime.Day));
                    _worker.ReportProgress(0, new ProgressData("ArtOfTest.WebAii.dll size is " + info.Length));
                }
            }
        }

        /// <summary>
        /// Runs inside the temporary domain. It tries the load even when the file is missing, and
        /// it always stores the final flag in the current domain's data for Start to read.
        /// </summary>
        private void CheckWebAiiInGAC()
        {
            _worker.ReportProgress(0, new ProgressData("Checking ArtOfTest.WebAii 1.1 in GAC."));

            if (!File.Exists(WebAiiGACPath))
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("ArtOfTest.WebAii.dll missing in GAC. Please reinstall WebAii 1.1"));
            }

            try
            {
                // A reflection-only load by full name, version and token included, matches only
                // this exact identity and runs none of the assembly's code.
                Assembly.ReflectionOnlyLoad("ArtOfTest.WebAii, Version=1.1.900.0, Culture=neutral, PublicKeyToken=4fd5f65be123776c, processorArchitecture=MSIL");
            }
            catch (Exception e)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Unable to load ArtOfTest.WebAii.dll from GAC. Please reinstall WebAii 1.1", e));
            }

            AppDomain.CurrentDomain.SetData("Proceed", _proceed);
        }

        /// <summary>
        /// The switch key is major*10+minor, so version 6.1 gives 61. That picks Windows 7 for a
        /// workstation product type and the server name otherwise. An unlisted pair such as 6.2
        /// keeps "Unrecognized".
        /// </summary>
        protected void CheckOS()
        {
            String OS = "Unrecognized";
            OperatingSystem osinfo = Environment.OSVersion;
            OSVERSIONINFO output;
            output = new OSVERSIONINFO();
            // The native call reads this size to learn which structure layout it was given, so it
            // has to be set before the call.
            output.dwOSVersionInfoSize = (uint)Marshal.SizeOf(output);
            GetVersionEx(ref output);
            switch (osinfo.Version.Major * 10 + osinfo.Version.Minor)
            {
                case 50: OS = "Windows 2000"; break;
                case 51: OS = "Windows XP"; break;
                case 52: OS = output.wProductType == VER_NT_WORKSTATION ? "Windows XP" : "Windows Server 2003"; break;
                case 60: OS = output.wProductType == VER_NT_WORKSTATION ? "Windows Vista" : "Windows Server 2008"; break;
                case 61: OS = output.wProductType == VER_NT_WORKSTATION ? "Windows 7" : "Windows Server 2008 R2"; break;
                default:
                    break;
            }

            // IntPtr.Size*8 gives the bitness of this process, 32 or 64, not necessarily that of
            // the OS.
            _worker.ReportProgress(0,
                new ProgressData("Detected OS: " + OS + " x" + IntPtr.Size * 8 + " " + osinfo.VersionString + " Product type: " + output.wProductType));
        }

        /// <summary>
        /// Logs every subkey with its version and its service pack, which is 0 when absent. The
        /// check passes if any version starts with "3.5", and the verdict comes only after the
        /// whole list.
        /// </summary>
        protected void CheckDotNet35Installed()
        {
            bool net35Installed = false;
            Int32 servicePack;
            RegistryKey machine = Registry.LocalMachine;
            RegistryKey netsetup = machine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP");
            String[] versions = netsetup.GetSubKeyNames();
            foreach (String entry in versions)
            {
                RegistryKey version = netsetup.OpenSubKey(entry);
                String versionNumber = (String)version.GetValue("Version");
                servicePack = (Int32)version.GetValue("SP", 0);
                if (versionNumber != null && versionNumber.StartsWith("3.5"))
                {
                    net35Installed = true;
                }
                _worker.ReportProgress(0, new ProgressData(".NET framework " + versionNumber + " SP " + servicePack + " installed"));
                version.Close();
            }
            netsetup.Close();
            if (!net35Installed)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData(".NET framework 3.5 is missing. Please install .NET Framework version 3.5 from"));
                _worker.ReportProgress(0, new ProgressData("http://www.microsoft.com/downloads/details.aspx?FamilyID=ab99342f-5d1a-413d-8319-81da479ab0d7&displaylang=en"));
            }
        }

        protected void ListProcessesRunning()
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                _worker.ReportProgress(0, new ProgressData("Process running: " + process.ProcessName));
            }
        }

        /// <summary>
        /// Overwrites the GAC file with a copy found next to this executable, or else with one at a
        /// path relative to it. Any failure, such as a missing source or denied access, clears
        /// _proceed and is reported with its exception.
        /// </summary>
        protected void InstallAnalysisWebAiiDll()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                String folder = Path.GetDirectoryName(assembly.Location);
                if (File.Exists(Path.Combine(folder, "ArtOfTest.WebAii.dll")))
                    folder = Path.Combine(folder, "ArtOfTest.WebAii.dll");
                else
                    folder = Path.Combine(folder, @"..\..\..\ArtOfTest.WebAii\bin\debug\ArtOfTest.WebAii.dll");
                File.Copy(folder, WebAiiGACPath, true);
            }
            catch (Exception e)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Error installing analysis WebAii.dll", e));
            }
        }

        /// <summary>
        /// Returns true only when something was written; a missing key is created together with the
        /// value. A missing value reads as null, which differs from a non-null expected value and
        /// so gets rewritten.
        /// </summary>
        protected Boolean CheckHKCRKeyValue(string key, string name, string value)
        {
            RegistryKey handler;
            String currentValue;
            Boolean modified = false;
            handler = Registry.ClassesRoot.OpenSubKey(key, true);
            if (null == handler)
            {
                modified = true;
                _worker.ReportProgress(0, new ProgressData("Repairing missing key: HKCR\\" + key));
                handler = Registry.ClassesRoot.CreateSubKey(key);
                handler.SetValue(name, value, RegistryValueKind.String);
            }
            else
            {
                currentValue = (String)handler.GetValue(name);
                if (currentValue != value)
                {
                    modified = true;
                    _worker.ReportProgress(0, new ProgressData("Repairing incorrect value for HKCR\\" + key));
                    handler.SetValue(name, value);
                }
            }
            handler.Close();
            return modified;
        }

        /// <summary>
        /// The HKLM counterpart for DWORD values, with the same return rule.
        /// </summary>
        protected Boolean CheckHKLMKeyValue(string key, string name, Int32 value)
        {
            RegistryKey handler;
            Int32 currentValue;
            Boolean modified = false;
            handler = Registry.LocalMachine.OpenSubKey(key, true);
            if (null == handler)
            {
                modified = true;
                _worker.ReportProgress(0, new ProgressData("Repairing missing key: HKLM\\" + key));
                handler = Registry.LocalMachine.CreateSubKey(key);
                handler.SetValue(name, value, RegistryValueKind.DWord);
            }
            else
            {
                currentValue = (Int32)handler.GetValue(name);
                if (currentValue != value)
                {
                    modified = true;
                    _worker.ReportProgress(0, new ProgressData("Repairing incorrect value for HKLM\\" + key));
                    handler.SetValue(name, value);
                }
            }
            handler.Close();
            return modified;
        }

        /// <summary>
        /// Managed mirror of the native version structure that GetVersionEx fills. The field order
        /// and sizes must stay as they are so that the marshalled layout lines up.
        /// </summary>
        [Serializable]
        private struct OSVERSIONINFO
        {
            public UInt32 dwOSVersionInfoSize;
            public UInt32 dwMajorVersion;
            public UInt32 dwMinorVersion;
            public UInt32 dwBuildNumber;
            public UInt32 dwPlatformId;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public Int16 wServicePackMajor;
            public Int16 wServicePackMinor;
            public Int16 wSuiteMask;
            public Byte wProductType;
            public Byte wReserved;
        }
        #endregion

    }
}
