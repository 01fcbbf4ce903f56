/*
 * Diagnoses whether Internet Explorer can connect to the WebAii test framework, and reports every
 * step through the BackgroundWorker's ReportProgress. Start runs the checks in a fixed order: wait
 * for IE to be closed, check two framework assemblies and the browser helper registration, install
 * an analysis copy of the WebAii DLL, try a connection inside a throwaway AppDomain, restore the
 * production DLL, then try a normal connection. Each step clears the inherited _proceed flag on
 * failure, and Start returns as soon as that flag is false. The self-connection steps share state
 * through fields that the ClientConnected handler sets and through the inherited wait event.
 */
using System;
using System.Diagnostics;
using ArtOfTest.WebAii.Core;
using ArtOfTest.WebAii.Messaging.Process;
using ArtOfTest.WebAii;
using ArtOfTest.WebAii.EventsArgs;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CnxTester
{
    /// <summary>
    /// Marked serializable; Start passes an instance method of this object to AppDomain.DoCallBack,
    /// and that callback's target must cross the domain boundary.
    /// </summary>
    [Serializable]
    class IEConnectionTester : ConnectionTester
    {
        public IEConnectionTester()
            : base()
        {
        }

        /// <summary>
        /// Win32 SendMessage, used only to ask the connected IE window to close; it does not return
        /// until that window has handled the message.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// WM_SYSCOMMAND with SC_CLOSE as wParam has the same effect as choosing Close from the
        /// window's system menu.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_CLOSE = 0xF060;

        /// <summary>
        /// Process returned by Process.Start in LaunchIE; WaitForConnection checks HasExited on it
        /// before sending the close message.
        /// </summary>
        private Process _browserProc;
        /// <summary>
        /// Browser window handle taken from the ClientConnected event; it stays IntPtr.Zero unless
        /// a browser connected.
        /// </summary>
        private IntPtr _hwnd;


        public override void Start(BackgroundWorker worker)
        {
            // Stored first because every helper, including VerifyIENotRunning just below, reports
            // through _worker.
            _worker = worker;

            if (!_proceed) return;
            // Blocks until no iexplore process exists, so the launches and connection tests that
            // follow begin with no IE running.
            VerifyIENotRunning(true);
            base.Start(worker);

            // verify path to WebAii DLL
            if (!_proceed) return;
            // CheckShDocVw and CheckBHO each run all their checks and clear _proceed on any
            // failure, so one call can report several problems.
            CheckShDocVw();

            if (!_proceed) return;
            CheckBHO();


            // Place WebAii analysis DLL in GAC
            if (!_proceed) return;
            InstallAnalysisWebAiiDll();

            // create new appdomain and try connection to self
            // uses GAC'ed DLL (which is in analysis mode)
            AppDomain newDomain = AppDomain.CreateDomain("GACChecker");
            // No _proceed check sits between the install and this block: if the install cleared
            // the flag, TryIEConnectionToSelf returns at its first check, and the finally still
            // restores the production DLL.
            try
            {
                // The callback runs inside the new domain, so its result comes back through the
                // domain data slot "Proceed" that TryIEConnectionToSelf sets in its finally block,
                // not through this object's fields.
                newDomain.DoCallBack(TryIEConnectionToSelf);
                _proceed = (bool)newDomain.GetData("Proceed");
            }
            finally
            {
                AppDomain.Unload(newDomain);

                // Runs even when the analysis attempt failed or threw, so the production DLL goes
                // back into the GAC before any early return.
                RestoreProductionWebAiiDll();
            }
            // A failed self-connection or a failed restore both leave _proceed false, so the
            // production connection test runs only when both succeeded.
            if (!_proceed) return;

            CheckNormalConnection();
        }

        private void CheckShDocVw()
        {
            _worker.ReportProgress(0, new ProgressData("Checking ArtOfTest.ShDocVw 1.0 in GAC."));
            // Looks for the file at a fixed path under the Windows GAC folder; a missing file
            // clears _proceed but does not stop the load attempt below.
            if (!(File.Exists(@"c:\Windows\assembly\GAC_MSIL\ArtOfTest.ShDocVw\1.0.200.0__2c87ddee179cbcea\ArtOfTest.ShDocVw.dll")))
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("ArtOfTest.ShDocVw.dll missing in GAC. Please reinstall WebAii 1.1"));
            }

            // ReflectionOnlyLoad resolves the assembly by its full display name and loads metadata
            // only, so none of its code runs here; a failure is reported together with its
            // exception.
            try
            {
                // be sure issue with loading one dll doesn't wreck the other...
                Assembly.ReflectionOnlyLoad("ArtOfTest.ShDocVw, Version=1.0.200.0, Culture=neutral, PublicKeyToken=2c87ddee179cbcea, processorArchitecture=MSIL");
            }
            catch (Exception exp)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Unable to load ArtOfTest.ShDocVw.dll from GAC. Please reinstall WebAii 1.1", exp));
            }
        }

        private void CheckBHO()
        {
            _worker.ReportProgress(0, new ProgressData("Checking ArtOfTest.InternetExplorer 1.1 in GAC."));

            if (!(File.Exists(@"c:\Windows\assembly\GAC_MSIL\ArtOfTest.InternetExplorer\1.1.900.0__5339893a7cefe4d6\ArtOfTest.InternetExplorer.dll")))
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("ArtOfTest.InternetExplorer.dll missing in GAC. Please reinstall WebAii 1.1"));
            }

            try
            {
                Assembly.ReflectionOnlyLoad("ArtOfTest.InternetExplorer, Version=1.1.900.0, Culture=neutral, PublicKeyToken=5339893a7cefe4d6, processorArchitecture=MSIL");
            }
            catch (Exception exp)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Unable to load ArtOfTest.InternetExplorer.dll from GAC. Please reinstall WebAii 1.1", exp));
            }

            // All registry checks share one try block: an exception from any of them skips the
            // remaining checks and the re-enable step, and is reported once as a BHO error.
            try
            {
                // HKCR
                CheckHKCRKeyValue("ArtOfTest.InternetExplorer.BrowserHelper.ArtOfTestBrowserHelper", null, "ArtOfTest.InternetExplorer.BrowserHelper.ArtOfTestBrowserHelper");
                CheckHKCRKeyValue("ArtOfTest.InternetExplorer.BrowserHelper.ArtOfTestBrowserHelper\\CLSID", null, "5B23D628-97DA-4D5A-8FA5-F73806727587");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}", null, "WebAii 1.1 Test Execution Extension");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\InprocServer32", null, "mscoree.dll");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\InprocServer32", "Class", "ArtOfTest.InternetExplorer.BrowserHelper.ArtOfTestBrowserHelper");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\InprocServer32", "ThreadingModel", "Both");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\InprocServer32", "RuntimeVersion", "v2.0.50727");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\InprocServer32", "Assembly", "ArtOfTest.InternetExplorer, Version=1.1.900.0, Culture=neutral, PublicKeyToken=5339893a7cefe4d6");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\InprocServer32\\1.1.900.0", "Assembly", "ArtOfTest.InternetExplorer, Version=1.1.900.0, Culture=neutral, PublicKeyToken=5339893a7cefe4d6");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\InprocServer32\\1.1.900.0", "RuntimeVersion", "v2.0.50727");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\InprocServer32\\1.1.900.0", "Class", "ArtOfTest.InternetExplorer.BrowserHelper.ArtOfTestBrowserHelper");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\ProgId", null, "ArtOfTest.InternetExplorer.BrowserHelper.ArtOfTestBrowserHelper");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\Implemented Categories", null, "Implemented Categories");
                CheckHKCRKeyValue("CLSID\\{5B23D628-97DA-4D5A-8FA5-F73806727587}\\Implemented Categories\\{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}", null, "{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}");

                // HKLM
                CheckHKLMKeyValue("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Browser Helper Objects\\{5b23d628-97da-4d5a-8fa5-f73806727587}", "NoExplorer", 1);


                // A per-user ext\settings key for the same CLSID is treated as the extension being
                // disabled; the key is closed, then its whole subtree is deleted.
                RegistryKey theKey = Registry.CurrentUser.OpenSubKey("software\\microsoft\\windows\\currentversion\\ext\\settings\\{5B23D628-97DA-4D5A-8FA5-F73806727587}");
                if (theKey != null)
                {
                    theKey.Close();
                    _worker.ReportProgress(0, new ProgressData("WebAii 1.1 Test Execution Extension is disabled. Enabling the extension."));
                    Registry.CurrentUser.DeleteSubKeyTree("software\\microsoft\\windows\\currentversion\\ext\\settings\\{5B23D628-97DA-4D5A-8FA5-F73806727587}");
                }
            }
            catch (Exception exp)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Error checking BHO installation", exp));
            }
        }

        /// <summary>
        /// Runs in the GACChecker domain; the steps keep this order so that the RemoteUrl variable
        /// is set before IE is launched, and IE is running before the connection wait begins.
        /// </summary>
        private void TryIEConnectionToSelf()
        {
            try
            {
                if (!_proceed) return;
                LaunchBrowserServer(); // starts browser server and sets remote URL env

                // launch browser process, but block this thread until the process is started
                if (!_proceed) return;
                LaunchIE();

                // now just wait until the process is really running IE (in .NET process is running, but in a secondary core/thread, IE may not yet be running)
                if (!_proceed) return;
                WaitForIERunning();

                // wait until IE connects to remote process
                if (!_proceed) return;
                WaitForConnection();
            }
            finally
            {
                // Waits, without the GUI flag, for IE to exit after WaitForConnection asked it to
                // close; the domain data is then set even when a step throws.
                VerifyIENotRunning(false);
                AppDomain.CurrentDomain.SetData("Proceed", _proceed); // signal IEConnectionTester to proceed to next step
            }
        }

        private void VerifyIENotRunning(bool DisplayGUI)
        {
            // Polls by process name, so any iexplore instance counts, not only one this tester
            // started; the loop has no time limit.
            Process[] procs = Process.GetProcessesByName("iexplore");
            if (procs.Length > 0)
            {
                // The IE_WaitingForClose report carries DisplayGUI in its Switch property and is
                // sent only when IE is found running.
                _worker.ReportProgress(0, new ProgressData(ProgressData.Step.IE_WaitingForClose, DisplayGUI));
                while (procs.Length > 0)
                {
                    // DoEvents keeps the calling thread's message queue pumped between the 100 ms
                    // polls.
                    Application.DoEvents();
                    Thread.Sleep(100);
                    procs = Process.GetProcessesByName("iexplore");
                }
            }

            // irrespective, send "close" signal
            _worker.ReportProgress(0, new ProgressData(ProgressData.Step.IE_Closed));
            
        }

        private void LaunchBrowserServer()
        {
            try
            {
                _worker.ReportProgress(0, new ProgressData("Replacing GAC'ed WebAii.dll with analysis version"));

                // force new remote server connection, regardless of what the GAC'ed/production WebAii DLL thinks.
                Settings s = new Settings();

                _worker.ReportProgress(0, new ProgressData("Starting connection server"));
                BrowserRemoted _remote = new BrowserRemoted(1000 * 10); // 10 seconds for browser to connect...
                // The handler is attached before Start, so a browser that connects immediately
                // still raises ClientConnected into this object.
                _remote.ClientConnected += new EventHandler<ClientConnectedEventArgs>(_remote_ClientConnected);
                _remote.Start();
                // RemoteUrl is set on this process's environment before LaunchIE runs, so the IE
                // process started next is launched with it already in place.
                System.Environment.SetEnvironmentVariable("RemoteUrl", _remote.RemotedUrl);
            }
            catch (Exception exp)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Error starting browser server", exp));
            }
        }

        void _remote_ClientConnected(object sender, ClientConnectedEventArgs e)
        {
            // The fields are filled before _waitEvent.Set, so when WaitForConnection is released
            // it reads the connection time and window handle already stored.
            _connected = true;
            _connectTime = DateTime.Now;
            _hwnd = e.Hwnd;
            _waitEvent.Set();
        }

        private void LaunchIE()
        {
            try
            {
                _worker.ReportProgress(0, new ProgressData("About to start Internet Explorer"));
                ProcessStartInfo p = new ProcessStartInfo();

                // For example, when IsIE8 returns true the arguments are "-nomerge about:blank";
                // otherwise they are just "about:blank".
                p.Arguments = (IsIE8() ? "-nomerge " : string.Empty) + "about:blank";
                p.Verb = "open";
                p.WindowStyle = ProcessWindowStyle.Normal;
                p.ErrorDialog = false;
                p.FileName = "iexplore.exe";

                System.Environment.SetEnvironmentVariable("CanvasMode", string.Empty);

                // The start time is taken immediately before Process.Start, so the elapsed time
                // that WaitForConnection reports includes process startup.
                _startTime = DateTime.Now;
                _browserProc = Process.Start(p);
                _worker.ReportProgress(0, new ProgressData("Started Internet Explorer process"));
                
            }
            catch (Exception exp)
            {
                // Launch failures clear _proceed, so TryIEConnectionToSelf skips both waits.
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Error launching IE process.", exp));
            }
        }

        private void WaitForIERunning()
        {
            // Counts 100 ms polls: 100 iterations x 100 ms gives the 10 seconds named in the
            // failure message.
            int timeout = 100;

            _worker.ReportProgress(0, new ProgressData("Waiting for Internet Explorer to start running"));
            // Any iexplore process satisfies the wait; it is checked once before the loop, so an
            // IE that is already running skips the loop entirely.
            Process[] procs = Process.GetProcessesByName("iexplore");

            while ((procs.Length == 0) && timeout > 0)
            {
                timeout--;
                Application.DoEvents();
                Thread.Sleep(100);
                procs = Process.GetProcessesByName("iexplore");
            }

            if (procs.Length > 0)
            {
                _worker.ReportProgress(0, new ProgressData("Internet Explorer started"));
            }
            else
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Internet Explorer not detected running after 10 seconds"));
            }

        }

        private void WaitForConnection()
        {
            _worker.ReportProgress(0, new ProgressData("Waiting for browser connection to server"));
            // WaitOne returns after at most 5000 ms; its result is ignored, and _connected, set by
            // the ClientConnected handler, decides success.
            _waitEvent.WaitOne(5000);
            if (_connected)
            {
                // Worked example: IE started at t and connected at t + 1.5 s gives a reported span
                // of 1.5 seconds.
                TimeSpan span = _connectTime - _startTime;
                _worker.ReportProgress(0, new ProgressData("Browser connected.", span));
            }
            else
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Browser failed to connect after 5 seconds"));
            }

            // The close message goes to the window handle from the connection event and is sent
            // whether or not the connection succeeded, as long as the launched process is still
            // alive.
            if (!_browserProc.HasExited)
            {
                // close...
                SendMessage(_hwnd, WM_SYSCOMMAND, (IntPtr)SC_CLOSE, IntPtr.Zero);
            }
        }

        private void RestoreProductionWebAiiDll()
        {
            try
            {
                _worker.ReportProgress(0, new ProgressData("Restoring production copy of ArtOfTest.WebAii.dll to GAC"));

                // Overwrites the GAC copy with the file at WebAiiFilePath; a failure clears
                // _proceed, which stops Start before CheckNormalConnection.
                File.Copy(WebAiiFilePath, WebAiiGACPath, true);
            }
            catch (Exception exp)
            {
                _proceed = false;
                _worker.ReportProgress(0, new ProgressData("Error restoring production copy of ArtOfTest.WebAii.dll to GAC", exp));
            }
        }

        private void CheckNormalConnection()
        {
            // A budget in milliseconds, reduced by 100 on each sleep, so there are at most 50
            // polls of m.Browsers, about 5 seconds.
            int timeout = 5000;
            try
            {
                _worker.ReportProgress(0, new ProgressData("Trying new IE connection with production WebAii.dll"));

                // init a new manager to clear historical remote...
                Manager m = new Manager(false);
                m.Start();
                _worker.ReportProgress(0, new ProgressData("Manager started."));

                m.LaunchNewBrowser(BrowserType.InternetExplorer);

                while (m.Browsers.Count < 1 && timeout > 0)
                {
                    timeout -= 100;
                    Thread.Sleep(100);
                }

                // On success the first connected browser is closed; failures in this method are
                // only reported and never clear _proceed, since it is the last step of Start.
                if (m.Browsers.Count > 0)
                {
                    _worker.ReportProgress(0, new ProgressData("Internet Explorer connection successful"));
                    m.Browsers[0].Close();
                }
                else
                {
                    _worker.ReportProgress(0, new ProgressData("Internet Explorer connection failed after 5 second timeout"));
                }
            }
            catch (Exception exp)
            {
                _worker.ReportProgress(0, new ProgressData("Error trying to make Internet Explorer connection", exp));
            }
        }

        private static bool IsIE8()
        {
            // A missing key, a missing Version value or a non-numeric major part throws and is
            // caught, so IsIE8 returns false in each such case.
            try
            {
                // should work on both 32 and 64 bit systems...
                using (RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    string uiVersion = softwareKey.GetValue("Version").ToString();
                    // Only the major version counts: "8.0.6001" splits to "8" and returns true,
                    // while "7.0" returns false.
                    if (int.Parse(uiVersion.Split('.')[0]) == 8)
                        return true;
                }
            }
            catch
            {
                // ignore
            }
            return false;
        }

        
    }
}
