/*
 * Each test changes the registry or moves files on the machine the tests run in, runs the IE
 * analysis through a fresh window, and reads the log it leaves. AssertStopsAt pairs each change
 * with its undo, running the undo in a finally so that a failed or timed-out analysis still puts
 * the machine back. It then checks that the gate's messages, followed by "Analysis done", appear
 * in order, and that a message from a later step is absent. ExtensionRegistrationIsRepaired
 * instead damages the extension's registration and expects the program itself to mend it. The
 * assembly disables parallel tests, which these need because they share one machine.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static CnxTester.Tests.FormDriver;

namespace CnxTester.Tests
{
    /// <summary>
    /// The gates the IE analysis rests on, each met by changing the stand-in machine for one run
    /// and putting it back after.
    /// </summary>
    public class GateTests
    {
        /// <summary>
        /// HKLM key whose InstallPath value the installation tests delete, redirect and restore.
        /// </summary>
        const string WebAiiKey = @"SOFTWARE\ArtOfTest\Frameworks\WebAii 1.1";
        const string DotNet35Key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";
        const string HelperKey = "ArtOfTest.InternetExplorer.BrowserHelper.ArtOfTestBrowserHelper";
        const string ServerKey = @"CLSID\{5B23D628-97DA-4D5A-8FA5-F73806727587}\InprocServer32";
        const string BhoKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{5b23d628-97da-4d5a-8fa5-f73806727587}";
        const string DisabledKey = @"software\microsoft\windows\currentversion\ext\settings\{5B23D628-97DA-4D5A-8FA5-F73806727587}";
        const string WebAiiGacFile = @"C:\Windows\assembly\GAC_MSIL\ArtOfTest.WebAii\1.1.900.0__4fd5f65be123776c\ArtOfTest.WebAii.dll";
        const string ShDocVwGacFile = @"c:\Windows\assembly\GAC_MSIL\ArtOfTest.ShDocVw\1.0.200.0__2c87ddee179cbcea\ArtOfTest.ShDocVw.dll";

        /// <summary>
        /// The original install path, which RestoreInstallPath writes back and from which the
        /// checked bin file paths are built.
        /// </summary>
        static readonly string InstallPath = (string)Registry.LocalMachine.OpenSubKey(WebAiiKey).GetValue("InstallPath");

        [Fact]
        public void MissingInstallationStopsTheRun()
        {
            // The GAC check follows the installation checks in a full run, so its absence proves
            // the run stopped at the installation gate.
            string notReached = "Checking ArtOfTest.WebAii 1.1 in GAC.";
            // Deleting the whole key, deleting only its value, and pointing the value elsewhere
            // must each give their own message; the restore recreates the key through
            // CreateSubKey, so it works even after the tree was deleted.
            AssertStopsAt(() => Registry.LocalMachine.DeleteSubKeyTree(WebAiiKey), RestoreInstallPath, notReached,
                "WebAii 1.1 not found in registry. Please install WebAii 1.1 first.");
            AssertStopsAt(() => Registry.LocalMachine.OpenSubKey(WebAiiKey, true).DeleteValue("InstallPath"), RestoreInstallPath, notReached,
                "WebAii 1.1 registry install path is missing. Please install WebAii 1.1 first.");
            AssertStopsAt(() => SetInstallPath(InstallPath + " gone"), RestoreInstallPath, notReached,
                "WebAii 1.1 install path is missing. Please install WebAii 1.1 first.");

            string aspNet = Path.Combine(InstallPath, @"bin\ArtOfTest.WebAii.AspNet.dll");
            string logging = Path.Combine(InstallPath, @"bin\WebAii_Logging.js");
            // Both files are moved in one change, and the log must name both in this order, so the
            // check reports every missing file rather than only the first.
            AssertStopsAt(() => { MoveAway(aspNet); MoveAway(logging); }, () => { MoveBack(aspNet); MoveBack(logging); }, notReached,
                "Important WebAii 1.1 file is missing: " + aspNet, "Important WebAii 1.1 file is missing: " + logging);
        }

        [Fact]
        public void MissingGacFileStopsTheRun()
        {
            // Without the framework's GAC copy the run must stop before OS detection; in the
            // second case it passes that check and must stop at ShDocVw, before the next GAC
            // check.
            AssertStopsAt(() => MoveAway(WebAiiGacFile), () => MoveBack(WebAiiGacFile), "Detected OS: ",
                "Checking ArtOfTest.WebAii 1.1 in GAC.", "ArtOfTest.WebAii.dll missing in GAC. Please reinstall WebAii 1.1");
            AssertStopsAt(() => MoveAway(ShDocVwGacFile), () => MoveBack(ShDocVwGacFile), "Checking ArtOfTest.InternetExplorer 1.1 in GAC.",
                "ArtOfTest.ShDocVw.dll missing in GAC. Please reinstall WebAii 1.1");
        }

        [Fact]
        public void MissingDotNet35StopsTheRun()
        {
            // With Version at 2.0.50727 the log reports that version and then that 3.5 is missing;
            // the restore writes back the version the passing run expects.
            AssertStopsAt(() => Registry.LocalMachine.OpenSubKey(DotNet35Key, true).SetValue("Version", "2.0.50727"),
                () => Registry.LocalMachine.OpenSubKey(DotNet35Key, true).SetValue("Version", "3.5.30729.01"), "Process running: ",
                ".NET framework 2.0.50727 SP 1 installed",
                ".NET framework 3.5 is missing. Please install .NET Framework version 3.5 from",
                "http://www.microsoft.com/downloads/details.aspx?FamilyID=ab99342f-5d1a-413d-8319-81da479ab0d7&displaylang=en");
        }

        [Fact]
        public void ExtensionRegistrationIsRepaired()
        {
            // Four breakages: the helper key removed (false means no throw if it is already gone),
            // ThreadingModel set to Apartment, NoExplorer set to 0, and the disable key created
            // under HKCU; the asserts below read the registry to prove each one was repaired.
            Registry.ClassesRoot.DeleteSubKeyTree(HelperKey, false);
            Registry.ClassesRoot.CreateSubKey(ServerKey).SetValue("ThreadingModel", "Apartment");
            Registry.LocalMachine.CreateSubKey(BhoKey).SetValue("NoExplorer", 0);
            Registry.CurrentUser.CreateSubKey(DisabledKey);

            AssertInOrder(Analyse(), "Repairing missing key: HKCR\\" + HelperKey,
                "Repairing incorrect value for HKCR\\" + ServerKey, "Repairing incorrect value for HKLM\\" + BhoKey,
                "WebAii 1.1 Test Execution Extension is disabled. Enabling the extension.",
                "Internet Explorer connection successful");
            Assert.Equal(HelperKey, Registry.ClassesRoot.OpenSubKey(HelperKey).GetValue(null));
            Assert.Equal("Both", Registry.ClassesRoot.OpenSubKey(ServerKey).GetValue("ThreadingModel"));
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(BhoKey).GetValue("NoExplorer"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(DisabledKey));
        }

        [Fact]
        public void ExtensionErrorIsShownWithItsException()
        {
            // An empty BHO key leaves NoExplorer without a value; the log must show the resulting
            // NullReferenceException with its source and method name. The restore sets NoExplorer
            // back to 1.
            AssertStopsAt(() => { Registry.LocalMachine.DeleteSubKeyTree(BhoKey, false); Registry.LocalMachine.CreateSubKey(BhoKey); },
                () => Registry.LocalMachine.OpenSubKey(BhoKey, true).SetValue("NoExplorer", 1), "Starting connection server",
                "Error checking BHO installation", "Object reference not set to an instance of an object",
                "Exception source: CnxTester", "CheckHKLMKeyValue");
        }

        /// <summary>
        /// Runs the analysis on the changed machine, puts it back, and checks that the run showed
        /// the gate's messages, then "Analysis done", and did not go on.
        /// </summary>
        static void AssertStopsAt(Action change, Action restore, string notReached, params string[] messages)
        {
            string log;
            // The change runs outside the try, so if it throws, nothing is restored.
            change();
            try
            {
                log = Analyse();
            }
            finally
            {
                // Runs even when Analyse throws, for example on PumpUntil's 60-second timeout.
                restore();
            }
            // Appending "Analysis done" requires the run to finish after the gate's messages.
            AssertInOrder(log, messages.Concat(new[] { "Analysis done" }).ToArray());
            Assert.DoesNotContain(notReached, log);
        }

        static void SetInstallPath(string path)
        {
            // CreateSubKey opens the key or creates it anew.
            Registry.LocalMachine.CreateSubKey(WebAiiKey).SetValue("InstallPath", path);
        }

        static void RestoreInstallPath()
        {
            SetInstallPath(InstallPath);
        }

        static void MoveAway(string file)
        {
            // The ".away" suffix is shared with MoveBack, which needs the moved file to exist.
            File.Move(file, file + ".away");
        }

        static void MoveBack(string file)
        {
            File.Move(file + ".away", file);
        }
    }
}
