using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace MiraRen
{
	public static class Misc
	{
		/// <summary>
		/// AES with the given key; a null iv leaves the generated one in place.
		/// </summary>
		public static RijndaelManaged GetRijndael(byte[] key, byte[] iv)
		{
			var rij = new RijndaelManaged { Key = key, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };
			if (iv != null)
				rij.IV = iv;
			return rij;
		}

		public static GraphicsPath CreateRoundedRectangle(int x, int y, int width, int height, int radius)
		{
			int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(width, height)));
			var path = new GraphicsPath();
			path.AddArc(x, y, diameter, diameter, 180, 90);
			path.AddArc(x + width - diameter, y, diameter, diameter, 270, 90);
			path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0, 90);
			path.AddArc(x, y + height - diameter, diameter, diameter, 90, 90);
			path.CloseFigure();
			return path;
		}

		/// <summary>
		/// Sets a grey-scale colour matrix on the attributes and returns them.
		/// </summary>
		public static ImageAttributes DrawAsBlackAndWhite(ImageAttributes attributes)
		{
			attributes.SetColorMatrix(new ColorMatrix(new[]
			{
				new float[] { 0.3f, 0.3f, 0.3f, 0, 0 },
				new float[] { 0.59f, 0.59f, 0.59f, 0, 0 },
				new float[] { 0.11f, 0.11f, 0.11f, 0, 0 },
				new float[] { 0, 0, 0, 1, 0 },
				new float[] { 0, 0, 0, 0, 1 },
			}));
			return attributes;
		}

		public static Image GetBlackAndWhiteOfImage(Image image)
		{
			var result = new Bitmap(image.Width, image.Height);
			using (var g = Graphics.FromImage(result))
			using (var attributes = DrawAsBlackAndWhite(new ImageAttributes()))
			{
				g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
			}
			return result;
		}

		/// <summary>
		/// The monitor's brightness in percent, through WMI.
		/// </summary>
		public static byte Brightness
		{
			get
			{
				using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness"))
					foreach (ManagementObject monitor in searcher.Get())
						return (byte)monitor["CurrentBrightness"];
				return 100;
			}
			set
			{
				using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorBrightnessMethods"))
					foreach (ManagementObject monitor in searcher.Get())
						monitor.InvokeMethod("WmiSetBrightness", new object[] { uint.MaxValue, value });
			}
		}

		/// <summary>
		/// Reads one whole message from the pipe as UTF-8.
		/// </summary>
		public static string GetPipeReply(PipeStream pipe)
		{
			var buffer = new byte[4096];
			using (var message = new MemoryStream())
			{
				do
				{
					int read = pipe.Read(buffer, 0, buffer.Length);
					if (read == 0) throw new IOException("Pipe closed");
					message.Write(buffer, 0, read);
				} while (!pipe.IsMessageComplete);
				return Encoding.UTF8.GetString(message.ToArray());
			}
		}

		/// <summary>
		/// Sends a message to a named pipe server and, with waitForReply, returns its answer.
		/// </summary>
		public static string SendNamedPipeRequest(string message, bool waitForReply, string pipeName)
		{
			using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
			{
				pipe.Connect(1000);
				var bytes = Encoding.UTF8.GetBytes(message);
				pipe.Write(bytes, 0, bytes.Length);
				pipe.WaitForPipeDrain();
				return waitForReply ? GetPipeReply(pipe) : null;
			}
		}

		public static string bin2hex(byte[] bytes)
		{
			return string.Concat(bytes.Select(b => b.ToString("x2")));
		}

		public static byte[] hex2bin(string hex)
		{
			var bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return bytes;
		}

		/// <summary>
		/// This machine's id (computer_UID), kept in hw.dat in the common data folder so that it
		/// stays the same across runs; renew makes a new one.
		/// </summary>
		public static byte[] GetComputerId(bool renew)
		{
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MiraRen", "hw.dat");
			if (renew || !File.Exists(path))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, Guid.NewGuid().ToString("N"));
			}
			return Encoding.UTF8.GetBytes(File.ReadAllText(path).Trim());
		}

		/// <summary>
		/// Shows a message to the user.
		/// </summary>
		public static void Note(string format, params object[] args)
		{
			MessageBox.Show(args == null || args.Length == 0 ? format : string.Format(format, args), "Note");
		}

		public static int GetProcessCountForCurrentUser(string processName)
		{
			int sessionId;
			using (var current = Process.GetCurrentProcess())
				sessionId = current.SessionId;
			var processes = Process.GetProcessesByName(processName);
			int count = processes.Count(p => p.SessionId == sessionId);
			foreach (var p in processes)
				p.Dispose();
			return count;
		}

		/// <summary>
		/// The folder that holds path, ending in '\'.
		/// </summary>
		public static string GetParentDirectory(string path)
		{
			return Path.GetDirectoryName(path).AddSlash();
		}

		public static string AddSlash(this string path)
		{
			return path.EndsWith(@"\") ? path : path + @"\";
		}
	}

	public static class WinMisc
	{
		/// <summary>
		/// The screen's scale, 1 at 96 dots per inch.
		/// </summary>
		public static float GetDPI()
		{
			using (var g = Graphics.FromHwnd(IntPtr.Zero))
				return g.DpiX / 96f;
		}
	}
}
