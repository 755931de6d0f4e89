using System;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;

namespace DradeNia.Logic
{
	/// <summary>
	/// Buffers log lines in memory and appends them to a per-day, per-process, per-user file in
	/// batches, so callers never block on file IO.
	/// </summary>
	public partial class Logging
	{
		private static Timer tmrTestLogs = null;
		private static readonly object TimerLock = new object();
		internal static ConcurrentQueue<string> tstLogs = new ConcurrentQueue<string>();

		/// <summary>
		/// This is a test note that writes a log to the file
		/// </summary>
		/// <param name="stuff">Any log text wanting to be stored</param>
		/// <param name="args">Additional objects that can be inserted into the log string</param>
		public static void TestLog(string stuff, params object[] args)
		{
			// Timestamp is taken at enqueue time, not write time, so lines keep their real order
			// and time even when flushed seconds later.
			stuff = string.Format("{0:yyyy-MM-dd HH:mm:ss.fffffff}\t{1}", DateTime.Now, string.Format(stuff, args));

			tstLogs.Enqueue(stuff);

			// Unlocked check keeps the common path cheap; TryEnter means a caller that loses the
			// race just skips, since the winner is already creating the one-shot timer.
			if (tmrTestLogs == null)
			{
				if (Monitor.TryEnter(TimerLock))
				{
					try
					{
						if (tmrTestLogs == null)
						{
							// One-shot timer: fires once after 4 seconds, so lines logged in that
							// window go out in a single file open.
							tmrTestLogs = new Timer(OutputTestLog, null, 4000, Timeout.Infinite);
						}
					}
					finally
					{
						Monitor.Exit(TimerLock);
					}
				}
			}
		}

		/// <summary>
		/// Gets the path of the current log file for this process
		/// </summary>
		public static string LoggingFilePath
		{
			get
			{
				string UserDomainName = Environment.UserName;
				try
				{
					if (Environment.UserDomainName != null)
						UserDomainName = Environment.UserDomainName + "-" + UserDomainName;
				}
				catch { }

				using (var p = System.Diagnostics.Process.GetCurrentProcess())
				{
					// Example: DATA_DIRECTORY\noteDradeNia2024-01-31DOMAIN-user.txt; the date comes
					// from DateTime.Today, so a new file starts each day.
					return string.Format(@"{0}\note{1}{2:yyyy-MM-dd}{3}.txt", SettingsConfig.DATA_DIRECTORY, Path.GetFileNameWithoutExtension(p.MainModule.FileName), DateTime.Today, UserDomainName);
				}
			}
		}

		private static void OutputTestLog(object state)
		{
			try
			{
				using (StreamWriter file = new StreamWriter(LoggingFilePath, true))
				{
					string txt = null;
					while (tstLogs.TryDequeue(out txt))
					{
						file.WriteLine(txt);
					}
				}
			}
			catch (IOException ex)
			{
				// A file held by another process is skipped silently; the lines stay queued and
				// the timer below is re-armed, so they are written on its next run.
				if (!ex.Message.EndsWith("because it is being used by another process."))
					throw;
			}

			// The timer is disposed and nulled so TestLog can arm a new one; it is re-armed only
			// if lines arrived during the write.
			if (Monitor.TryEnter(TimerLock))
			{
				try
				{
					if (tmrTestLogs != null)
					{
						tmrTestLogs.Dispose();
						tmrTestLogs = null;
					}
					if (!tstLogs.IsEmpty)
					{
						tmrTestLogs = new Timer(OutputTestLog, null, 4000, Timeout.Infinite);
					}
				}
				finally
				{
					Monitor.Exit(TimerLock);
				}
			}

		}

		/// <summary>
		/// This will add a log to the text log if the host process is being run with the "/diagnostic" flag
		/// </summary>
		public static void SendNote(string text, params object[] args)
		{
			SendNote(false, text, args);
		}

		/// <summary>
		/// This will add a log to the text log if the host process is being run with the "/diagnostic" flag.
		/// If alwaysSend is true, this will add the log regardless of the diagnostic flag's current status.
		/// </summary>
		public static void SendNote(bool alwaysSend, string text, params object[] args)
		{ 
			AddLog(alwaysSend, string.Format(text, args)); 
		}

		/// <summary>
		/// This will add a log to the text log if the host process is being run with the "/diagnostic" flag.
		/// If alwaysSend is true, this will add the log regardless of the diagnostic flag's current status.
		/// </summary>
		public static void SendNote(bool alwaysSend, string text)
		{
			AddLog(alwaysSend, text);
		}

		/// <summary>
		/// forces the notes for the logging to be written to the file
		/// </summary>
		public static void FlushNote()
		{
			// Runs on the caller's thread and can overlap a timer flush; both only dequeue, so
			// each line is still written once.
			OutputTestLog(null);
		}

		/// <summary>
		/// This will add a log to the text log if the host process is being run with the "/diagnostic" flag.
		/// If alwaysSend is true, this will add the log regardless of the diagnostic flag's current status.
		/// </summary>
		public static Action<bool, string> AddLog = (alwaysSend, text) =>
		{
			if (alwaysSend || SettingsConfig.IsDiagnostic)
			{
				TestLog("{0}", text);
			}
		};

	}
}
