/*
 * Logs setup progress to a file through BasicLogger, with no display. Each step call passes only
 * its message to AddNote. SetSteps and ConcludeAsync do nothing, and SetInclusions and ShowMessage
 * throw NotSupportedException. Dispose flushes the buffered notes.
 */
using System;
using System.Threading.Tasks;

namespace MiraRen;

public class SilentSetup : ISetup, IDisposable {

	private readonly BasicLogger SetupLogger;

	/// <summary>
	/// A blank or whitespace path leaves SetupLogger null, so every later AddNote does nothing.
	/// </summary>
	public SilentSetup(string notePath) {
		if (!string.IsNullOrWhiteSpace(notePath)) {
			SetupLogger = new BasicLogger(notePath);
			AddNote("------------- {0:yyyy-MM-dd HH:mm:ss.fffffff}", DateTime.Now);
		}
	}

	public void Dispose() {
		if (SetupLogger != null) {
			SetupLogger.FlushNotes();
		}
	}

	public void SetSteps(params string[] steps) {
	}

	public void FinishStep(string message, bool wasSuccessful) {
		AddNote(message);
	}

	public void UpdateStep(string message, bool? wasSuccessful) {
		AddNote(message);
	}

	public void UpdateStep(int stepIndex, string message, bool? wasSuccessful) {
		AddNote(message);
	}

	public void SetInclusions(string text, params SetupInclusion[] inclusions) {
		throw new NotSupportedException();
	}

	public void ShowMessage(string text, params object[] args) {
		throw new NotSupportedException();
	}

	public void AddNote(string message, params object[] args) {
		SetupLogger?.AddNote(message, args);
	}

	public Task ConcludeAsync() {
		return Task.CompletedTask;
	}
}
