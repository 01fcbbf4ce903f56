using System;
using System.Windows.Forms;

namespace CnxTester
{
    /// <summary>
    /// Entry point; the whole diagnostic run is driven from MainForm.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
