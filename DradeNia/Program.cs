using DradeNia.Logic;
using MiraRen;
using System;
using System.Diagnostics;
using System.Windows.Forms;
using BraraTix.BestPracticeInterface;

namespace DradeNia
{
    public static class Program
    {
        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            Application.ThreadException += Application_ThreadException;

            // Counts only processes with this name for the current user, so other users on the
            // same machine can each run one copy.
            int thisProcessExeCount = Misc.GetProcessCountForCurrentUser(Process.GetCurrentProcess().ProcessName);

            // only 1 running process allowed; exit program if its already launched as a safety measure
            if (thisProcessExeCount > 1)
                return;

            // setup needed imports
            BestPractice.AddLog = Logging.SendNote;


            // load all settings
            if (!SettingsConfig.LoadSettings(true))
                return;

            // Run - open the main window
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FloatingIcon(null));
            // Flushes buffered log notes after the message loop ends.
            Logging.FlushNote();
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Logging.SendNote(true, e.Exception.ToString());
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logging.SendNote(true, e.ExceptionObject.ToString());
            // Flushed here because the process may terminate right after this handler returns.
            Logging.FlushNote();
        }
    }
}
