using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Threading;
using static DradeNia.SettingsConfig;


namespace DradeNia.Logic
{
    /// <summary>
    /// Logging and diagnostics manager.
    /// </summary>
    public class Logging
    {
        internal static ConcurrentQueue<string> tstLogs = new ConcurrentQueue<string>();
        static Timer tmrTestLogs = null;
        private static StreamWriter sw;
        private static readonly Object TimerLock = new Object();


        /// <summary>
        /// Lines are stamped with local time to seven decimal places, and text always goes through
        /// string.Format, so a literal brace must be doubled even when there are no args.
        /// </summary>
        public static void TestLog(string stuff, params object[] args)
        {
            // Prepend each line with date and time
            stuff =
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fffffff}\t{string.Format(stuff, args)}";
            tstLogs.Enqueue(stuff);

            // TryEnter does not block; if another thread holds the lock it is already scheduling a
            // flush, so this call just leaves its entry queued.
            if (tmrTestLogs == null && Monitor.TryEnter(TimerLock))
            {
                try
                {
                    // Checked again inside the lock because another thread may have created the
                    // timer between the first check and the lock.
                    if (tmrTestLogs == null)
                    {

                        // Restart output thread
                        tmrTestLogs =
                            new Timer(OutputTestLog, null, 4000, Timeout.Infinite);
                    }
                }
                finally
                {
                    Monitor.Exit(TimerLock);
                }
            }
        }

        /// <summary>
        /// Calls compile only when the symbol "Debug" is defined; it is case-sensitive and differs
        /// from DEBUG.
        /// </summary>
        [Conditional("Debug")]
        public static void SetStreamWriter(StreamWriter writer)
        {
            sw = writer;
        }

        public static string LoggingFilePath
        {
            get
            {
                var os = Environment.UserName;
                try
                {
                    if (Environment.UserDomainName != null)
                        os = Environment.UserDomainName + "-" + os;
                }
                catch { }

                // The file name joins "note", the executable name, today's date as yyyy-MM-dd and
                // domain-user, so each day starts a new file.
                using (var cp = Process.GetCurrentProcess())
                    return $@"{DATA_DIRECTORY}\note{Path.GetFileNameWithoutExtension(cp.MainModule.FileName)}{DateTime.Today:yyyy-MM-dd}{os}.txt";
            }
        }

        static void OutputTestLog(object state)
        {
            try
            {
                // The file is reopened in append mode on every flush, so nothing stays locked
                // between flushes.
                sw = new StreamWriter(LoggingFilePath, true);
                string item = null;
                var more = tstLogs.TryDequeue(out item);
                while (more)
                {
                    sw.WriteLine(item);
                    more = tstLogs.TryDequeue(out item);
                }
                sw.Close();
            }
            catch (IOException e)
            {
                // Drop message if something tries to write to log and there's a sharing violation
                if (e.Message.EndsWith("because it is being used by another process."))
                {
                    return;
                }

                throw;
            }
            if (Monitor.TryEnter(TimerLock))
            {
                try
                {
                    if (tmrTestLogs != null)
                    {
                        // Cleanup and free any resources the timer was using.
                        tmrTestLogs.Dispose();
                        tmrTestLogs = null;
                    }
                    // Entries that arrived during the write schedule another flush, so they are
                    // not left waiting for the next log call.
                    if (!tstLogs.IsEmpty)
                    {

                        // Restart output thread
                        tmrTestLogs =
                            new Timer(OutputTestLog, null, 4000, Timeout.Infinite);
                    }
                }
                finally
                {
                    Monitor.Exit(TimerLock);
                }
            }
        }



		public static void SendNote(string text, params object[] args)
		{
			SendNote(false, text, args);
		}

		public static void SendNote(bool alwaysSend, string text, params object[] args)
		{
			// Notes are written only in diagnostic mode unless alwaysSend is true.
			if (!alwaysSend && !IsDiagnostic) return;

			TestLog(text, args);
		}

		public static void SendNote(bool alwaysSend, string text)
		{
			if (!alwaysSend && !IsDiagnostic) return;

			TestLog(text);
		}

        public static void FlushNote()
        {
            // Writes on the caller's thread straight away instead of waiting for the timer.
            OutputTestLog(null);
        }
    }
}
