/*
 * Drives a setup progress interface from messages read over a named pipe. The pipe is either
 * opened in DisplayUI by name with a connect timeout or supplied by the caller. An optional
 * request string is sent first, then each reply is matched by prefix to an ISetup call until a
 * "Dispose" message or a pipe error ends the loop. Splash reports whether the connection and
 * request succeeded.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using System.Drawing;
using System.Windows.Forms;

namespace MiraRen
{
	public class SetupClientPipe : IDisposable
	{
		private readonly string PipeName;
		private readonly string RequestMessage;
		private readonly int InitialTimeout;

		private readonly bool DoDisposeBasePipeOnDispose;
		private NamedPipeClientStream BasePipe;

		private bool DidConnect;

		public SetupClientPipe(string pipeName, string request = null, int timeout = 1000)
		{
			this.PipeName = pipeName ?? throw new ArgumentNullException("pipeName");
			this.RequestMessage = request;
			this.InitialTimeout = timeout;
			this.DoDisposeBasePipeOnDispose = true;
		}
		/// <summary>
		/// With a supplied pipe, DisplayUI never connects, so InitialTimeout stays zero;
		/// keepPipeAlive leaves the pipe open after Dispose.
		/// </summary>
		public SetupClientPipe(NamedPipeClientStream pipe, string request = null, bool keepPipeAlive = false)
		{
			this.BasePipe = pipe ?? throw new ArgumentNullException("pipe");
			this.RequestMessage = request;
			this.DoDisposeBasePipeOnDispose = !keepPipeAlive;
		}


		public bool Splash(string title, string logFile, Image setupImage, Icon setupIcon = null)
		{
			this.DidConnect = false;

			using (ISetup setup = SetupForm.SplashAsync(title, logFile, setupImage, setupIcon))
			{
				this.DisplayUI(setup);
			}

			return this.DidConnect;
		}
		public bool Splash(ISetup performOnMe)
		{
			this.DidConnect = false;
			this.DisplayUI(performOnMe);
			return this.DidConnect;
		}

		private object _DisposeLock = new object();
		private bool _disposed = false;
		public void Dispose()
		{
			// A caller that finds the lock held returns at once, and the _disposed flag lets only
			// the first caller close the pipe.
			if (!Monitor.TryEnter(_DisposeLock)) return;

			try
			{
				if (_disposed)
					return;
				_disposed = true;
			}
			finally
			{
				Monitor.Exit(_DisposeLock);
			}

			if (this.DoDisposeBasePipeOnDispose && this.BasePipe != null)
			{
				this.BasePipe.Dispose();
				this.BasePipe = null;
			}
		}

		private void DisplayUI(ISetup visibleInterface)
		{
			visibleInterface.SetSteps(new[] { "Connect to service" });

			if (this.BasePipe == null)
			{
				NamedPipeClientStream pipe = new NamedPipeClientStream(this.PipeName);

				try
				{
					pipe.Connect(this.InitialTimeout);
					// Read mode is set after Connect because it needs a connected pipe; each read
					// then returns a whole message.
					pipe.ReadMode = PipeTransmissionMode.Message;

					this.BasePipe = pipe;
				}
				catch (TimeoutException) { pipe.Dispose(); }
				catch { pipe.Dispose(); throw; }

				// A timeout leaves BasePipe null and is reported in the interface; any other
				// connect error disposes the pipe and propagates.
				if (this.BasePipe == null)
				{
					visibleInterface.FinishStep("Couldn't connect to service", false);
					return;
				}
			}

			if (this.RequestMessage != null)
			{
				try
				{
					byte[] bytes = Encoding.UTF8.GetBytes(this.RequestMessage);
					this.BasePipe.Write(bytes, 0, bytes.Length);
					this.BasePipe.WaitForPipeDrain();
				}
				catch (IOException iox)
				{
					visibleInterface.AddNote(iox.Message);
					visibleInterface.FinishStep("Pipe request failed", false);
					return;
				}
			}

			// DidConnect becomes true once connected and the request is sent, even if later
			// messages fail.
			this.DidConnect = true;

			// Unrecognized messages are ignored; a malformed message returns without reading
			// further, while a pipe error breaks out.
			while (true)
			{
				string response;

				try
				{
					response = Misc.GetPipeReply(this.BasePipe);
				}
				catch (IOException iox)
				{
					visibleInterface.AddNote(iox.Message);
					visibleInterface.FinishStep("Pipe failed", false);
					break;
				}

				if (response.StartsWith("SetSteps:"))
				{
					string[] parts = response.Substring("SetSteps:".Length).Split(';');

					visibleInterface.SetSteps(parts);
				}
				else if (response.StartsWith("UpdateStep:"))
				{
					string[] parts = response.Substring("UpdateStep:".Length).Split(';');

					// UpdateStep carries index;text;success, where an empty success part passes
					// null and index -1 selects the overload without an index, e.g.
					// "UpdateStep:2;Copying;true" passes 2, "Copying" and true.
					if (parts.Length != 3)
					{
						visibleInterface.FinishStep("Invalid UpdateStep call (arg count)", false);
						return;
					}

					if (!int.TryParse(parts[0], out int index))
					{
						visibleInterface.FinishStep("Invalid UpdateStep call (index)", false);
						return;
					}

					bool? was = null;
					if (parts[2].Length > 0)
					{
						if (!bool.TryParse(parts[2], out bool temp))
						{
							visibleInterface.FinishStep("Invalid UpdateStep call (wasSuccessful)", false);
							return;
						}
						was = temp;
					}

					if (index == -1)
						visibleInterface.UpdateStep(parts[1], was);
					else
						visibleInterface.UpdateStep(index, parts[1], was);
				}
				else if (response.StartsWith("FinishStep:"))
				{
					string[] parts = response.Substring("FinishStep:".Length).Split(';');
					// FinishStep carries text;success, and the success part must parse as a bool.
					if (parts.Length != 2)
					{
						visibleInterface.FinishStep("Invalid FinishStep call (arg count)", false);
						return;
					}

					if (!bool.TryParse(parts[1], out bool was))
					{
						visibleInterface.FinishStep("Invalid FinishStep call (wasSuccessful)", false);
						return;
					}

					visibleInterface.FinishStep(parts[0], was);
				}
				else if (response.StartsWith("SetInclusions:"))
				{
					string[] parts = response.Substring("SetInclusions:".Length).Split(';');

					// Carries a first argument and a serialized inclusion list; the list is
					// serialized again after SetInclusions returns and written back as the reply.
					// A message with no ';' throws IndexOutOfRangeException here.
					SetupInclusion[] incs = SetupInclusion.CreateFromString(parts[1]);

					visibleInterface.SetInclusions(parts[0], incs);

					// Reply back with the user's response
					byte[] bytes = Encoding.UTF8.GetBytes(
						"SetInclusions:" + SetupInclusion.ArrayToString(incs));

					this.BasePipe.Write(bytes, 0, bytes.Length);
					this.BasePipe.WaitForPipeDrain();
				}
				else if (response.StartsWith("SendMessage:"))
				{
					visibleInterface.ShowMessage(response.Substring("SendMessage:".Length));
				}
				else if (response.StartsWith("AddLog:"))
				{
					visibleInterface.AddNote(response.Substring("AddLog:".Length));
				}
				else if (response.Equals("Conclude"))
				{
					// The interface's conclusion is awaited before "Conclude" is echoed back, so
					// the reply follows its completion.
					visibleInterface.ConcludeAsync().Wait();

					byte[] bytes = Encoding.UTF8.GetBytes("Conclude");
					this.BasePipe.Write(bytes, 0, bytes.Length);

					this.BasePipe.WaitForPipeDrain();
				}
				else if (response.StartsWith("Dispose"))
					break;
			}
		}
	}
}
