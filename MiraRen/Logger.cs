/*
 * Log queues lines from any thread, and a timer and Flush append them to the file in the order
 * they were queued.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace MiraRen
{
	/// <summary>
	/// Buffers lines and appends them to the file at most every flushMilliseconds, or at Flush.
	/// </summary>
	public class Logger
	{
		private readonly string FilePath;
		private readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
		private readonly Timer FlushTimer;
		private readonly object FileLock = new object();

		public Logger(string path, int flushMilliseconds)
		{
			FilePath = path;
			// The first tick comes flushMilliseconds after construction and the next ones follow
			// at that same interval.
			FlushTimer = new Timer(state => Flush(), null, flushMilliseconds, flushMilliseconds);
		}

		public void Log(string format, params object[] args)
		{
			// With no args, format is kept as it is, so braces in it are never read as
			// placeholders.
			Lines.Enqueue(args == null || args.Length == 0 ? format : string.Format(format, args));
		}

		public void Flush()
		{
			// The lock stops a timer tick and a direct Flush from writing to the file at the same
			// time.
			lock (FileLock)
			{
				if (Lines.IsEmpty) return;
				using (var writer = new StreamWriter(FilePath, true))
				{
					while (Lines.TryDequeue(out var line))
						writer.WriteLine(line);
				}
			}
		}
	}
}
