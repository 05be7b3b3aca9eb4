/*
 * Runs one Cove desktop window per Windows session: a named local mutex makes a second launch exit
 * at once, then the process sets its taskbar app ID and runs the main window at an address taken
 * from the arguments.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace Cove.Desktop
{
    static class Program
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string applicationId);

        [STAThread]
        static void Main(string[] args)
        {
            bool created;
            // The using block holds the mutex for the whole message loop, so the name stays
            // claimed until the window closes.
            using (Mutex instance = new Mutex(false, @"Local\Cove.Desktop.Running", out created))
            {
                if (!created) return;
                SetCurrentProcessExplicitAppUserModelID("Cove.Desktop");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (MainWindow window = new MainWindow(CoveLinks.StartAddress(args)))
                {
                    Application.Run(window);
                }
            }
        }
    }
}
