/*
 * Wraps a Logger that is created on the first note and discarded by FlushNotes. A null path makes
 * every call do nothing, and a flush clears the path, so notes added after it are dropped.
 */
namespace MiraRen
{
	public class BasicLogger
	{
		private string LogFilePath;
		private Logger currentLogger;
		private readonly object LoggerLock = new object();
		public BasicLogger(string path)
		{
			LogFilePath = path;
		}
		private void _SetupLogger()
		{
			if (currentLogger != null || LogFilePath == null) { return; }
			lock (LoggerLock)
			{
				// Checked again under the lock so two threads that pass the first test create only
				// one Logger.
				if (currentLogger != null || LogFilePath == null) { return; }
				currentLogger = new Logger(LogFilePath, 4000);
			}
		}
		public void AddNote(string note, params object[] args)
		{
			if (LogFilePath == null) { return; }
			_SetupLogger();
			currentLogger?.Log(note, args);
		}
		public void FlushNotes()
		{
			if (currentLogger == null) { return; }
			lock (LoggerLock)
			{
				if (currentLogger == null) { return; }
				LogFilePath = null;
				currentLogger.Flush();
				currentLogger = null;
			}
		}
	}
}
