using System;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace MiraRen;

/// <summary>
/// Setup notifier system meant to communicate setup progress via a pipe
/// </summary>
public class SetupServerPipe : ISetup, IDisposable {

	/// <summary>
	/// Every message is a raw UTF-8 write with no length prefix or terminator, so the reader must
	/// take each pipe message as one command.
	/// </summary>
	private NamedPipeServerStream BasePipe;
	private string LogFile;

	private readonly bool CloseBasePipeOnDispose;

	public SetupServerPipe(NamedPipeServerStream pipe, string logFile, bool closeBasePipeOnDispose = true) {
		BasePipe = pipe;
		CloseBasePipeOnDispose = closeBasePipeOnDispose;
		// A null or whitespace log path leaves LogFile null, which makes AddNote send nothing.
		if (!string.IsNullOrWhiteSpace(logFile)) {
			LogFile = logFile;
		}
	}

	public void SetSteps(params string[] steps) {
		// Step names are joined with ';', so a name containing ';' reads back as extra steps.
		var toSend = Encoding.UTF8.GetBytes("SetSteps:" + string.Join(";", steps));
		BasePipe.Write(toSend, 0, toSend.Length);
	}

	public void FinishStep(string message, bool wasSuccessful) {
		var toSend = Encoding.UTF8.GetBytes("FinishStep:" + string.Join(";", message, wasSuccessful.ToString()));
		BasePipe.Write(toSend, 0, toSend.Length);
	}

	/// <summary>
	/// A null wasSuccessful is sent as an empty third field, so the reader can tell "still running"
	/// apart from True/False.
	/// </summary>
	public void UpdateStep(int stepIndex, string message, bool? wasSuccessful) {
		var wasSuccessfulText = string.Empty;
		if (wasSuccessful.HasValue) {
			wasSuccessfulText = wasSuccessful.Value.ToString();
		}
		var toSend = Encoding.UTF8.GetBytes("UpdateStep:" + string.Join(";", stepIndex.ToString(), message, wasSuccessfulText));
		BasePipe.Write(toSend, 0, toSend.Length);
	}

	public void UpdateStep(string message, bool? wasSuccessful) {
		// -1 as the step index stands for "no explicit step".
		UpdateStep(-1, message, wasSuccessful);
	}

	public void SetInclusions(string text, params SetupInclusion[] inclusions) {
		var toSend = Encoding.UTF8.GetBytes("SetInclusions:" + text + ";" + SetupInclusion.ArrayToString(inclusions));
		BasePipe.Write(toSend, 0, toSend.Length);
		// This is the only call that waits for an answer, so the write must be drained before
		// reading the reply.
		BasePipe.WaitForPipeDrain();    // Wait for the client to read the message

		var pipeResult = Misc.GetPipeReply(BasePipe);

		if (!pipeResult.StartsWith("SetInclusions:")) { throw new Exception("Supposed to start with SetInclusions:"); }

		var returnedInclusions = SetupInclusion.CreateFromString(pipeResult.Substring("SetInclusions:".Length));

		// The reply must keep the same count and order as the request, because entries are paired
		// by position below.
		if (inclusions.Length != returnedInclusions.Length) { throw new Exception("Unexpected piped set of SetupInclusions"); }

		// Only IsEnabled and IsIncluded are taken from the reply. Everything else should stay the same.
		var currentValues = new System.Collections.Generic.Queue<SetupInclusion>(inclusions);
		var modifications = new System.Collections.Generic.Queue<SetupInclusion>(returnedInclusions);
		// Pairing is by position: entry 2 of the reply updates entry 2 of the request. Children,
		// text and depth must match, or the whole reply is rejected.
		while (modifications.Count > 0) {
			var current = currentValues.Dequeue();
			var toModify = modifications.Dequeue();
			if (current.Children.Count != toModify.Children.Count || //not same number of children
				!object.Equals(current.Text, toModify.Text) || //not same text
				current.Depth != toModify.Depth) { //not same depth
				throw new System.Exception("Unexpected piped set of SetupInclusions");
			}
			// The caller's own objects are changed in place, so the caller sees the chosen options
			// after this returns.
			current.IsEnabled = toModify.IsEnabled;
			current.IsIncluded = toModify.IsIncluded;
			// Children are paired the same way, after the entries of this level.
			foreach (var child in current.Children) currentValues.Enqueue(child);
			foreach (var child in toModify.Children) modifications.Enqueue(child);
		}
	}

	public void ShowMessage(string text, params object[] args) {
		// text is a composite format string, so literal braces must be doubled even when args is
		// empty.
		var toSend = Encoding.UTF8.GetBytes("SendMessage:" + string.Format(text, args));
		BasePipe.Write(toSend, 0, toSend.Length);
	}

	public void AddNote(string message, params object[] args) {
		if (LogFile == null) { return; }
		var toSend = Encoding.UTF8.GetBytes("AddLog:" + string.Format(message, args));
		BasePipe.Write(toSend, 0, toSend.Length);
	}

	public void Dispose() {
		var toSend = Encoding.UTF8.GetBytes("Dispose");
		// Dispose always announces "Dispose" to the client, even when the pipe itself stays open.
		try {
			BasePipe.Write(toSend, 0, toSend.Length);
			BasePipe.WaitForPipeDrain();    // Wait for the client to read the message
		} finally {
			if (CloseBasePipeOnDispose) {
				BasePipe.Dispose();
			}
		}
	}

	public async Task ConcludeAsync() {
		var toSend = Encoding.UTF8.GetBytes("Conclude");
		await BasePipe.WriteAsync(toSend, 0, toSend.Length).ConfigureAwait(false);
		await Task.Run(() => BasePipe.WaitForPipeDrain()).ConfigureAwait(false);    // Wait for the client to read the message

		// The reply is read into the 8-byte send buffer, and only the bytes read are compared, so
		// only a reply of exactly "Conclude" passes.
		int read = await BasePipe.ReadAsync(toSend, 0, toSend.Length).ConfigureAwait(false);
		var result = Encoding.UTF8.GetString(toSend, 0, read);

		if (!object.Equals(result, "Conclude")) {
			throw new InvalidOperationException($"Unexpected returned value: {result} ({Misc.bin2hex(toSend)}).");
		}
	}
}
