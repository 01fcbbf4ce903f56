using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AssemblyFixture(typeof(CnxTester.Tests.MachineFolder))]

namespace CnxTester.Tests
{
    /// <summary>
    /// The test runner moves to the test exe's folder; the program runs in the folder of the
    /// stand-in machine, where stubs/machine.sh started the tests.
    /// </summary>
    public class MachineFolder
    {
        public MachineFolder()
        {
            Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable("PWD"));
        }
    }

    /// <summary>
    /// Drives a MainForm as a user would: shown on a thread of its own, its buttons clicked and
    /// its messages pumped until the run is over. Every window lives on the same STA thread,
    /// since Mono posts the background worker's reports to the first UI thread there was.
    /// </summary>
    static class FormDriver
    {
        static readonly BlockingCollection<Action> _uiWork = new BlockingCollection<Action>();

        static FormDriver()
        {
            Thread ui = new Thread(() =>
            {
                foreach (Action work in _uiWork.GetConsumingEnumerable()) work();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public static void OnForm(Action<MainForm> steps)
        {
            ExceptionDispatchInfo failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                _uiWork.Add(() =>
                {
                    try
                    {
                        using (MainForm form = new MainForm())
                        {
                            form.Show();
                            Application.DoEvents();
                            steps(form);
                        }
                    }
                    catch (Exception e)
                    {
                        failure = ExceptionDispatchInfo.Capture(e);
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (failure != null) failure.Throw();
        }

        /// <summary>
        /// Clicks Start on a new window, pumps until Start is enabled again and returns the log.
        /// </summary>
        public static string Analyse()
        {
            string log = null;
            OnForm(form =>
            {
                Button start = Find<Button>(form, "btnStart");
                start.PerformClick();
                PumpUntil(() => start.Enabled);
                log = Find<TextBox>(form, "tbLog").Text;
            });
            return log;
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static void PumpUntil(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Not there after 60 seconds. The windows show:\n"
                        + string.Join("\n", Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.Cast<Control>()).Select(c => c.Text)));
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Each part stands in the log after the one before it.
        /// </summary>
        public static void AssertInOrder(string log, params string[] parts)
        {
            int at = 0;
            foreach (string part in parts)
            {
                int found = log.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "Not found in order: " + part + "\n" + log);
                at = found + part.Length;
            }
        }
    }
}
