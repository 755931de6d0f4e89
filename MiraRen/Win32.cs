/*
 * Holds Windows message ids, message box flags and results, and the placement struct used by the
 * user32 calls declared here.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MiraRen
{
	/// <summary>
	/// The parts of the Windows API that the other classes call.
	/// </summary>
	public static class Win32
	{
		public enum WindowsMessage : uint
		{
			WM_KEYDOWN = 0x0100,
			WM_KEYUP = 0x0101,
			WM_LBUTTONDOWN = 0x0201,
			WM_LBUTTONUP = 0x0202,
			WM_LBUTTONDBLCLK = 0x0203,
			WM_RBUTTONDOWN = 0x0204,
			WM_RBUTTONUP = 0x0205,
			WM_MBUTTONDOWN = 0x0207,
			WM_MBUTTONUP = 0x0208,
			WM_TOUCH = 0x0240,
			WM_POINTERDOWN = 0x0246,
			WM_POINTERUP = 0x0247,
		}

		/// <summary>
		/// The values combine, so YesNo | TopMost gives 0x40004.
		/// </summary>
		[Flags]
		public enum MessageBoxType : uint
		{
			OK = 0x0,
			YesNo = 0x4,
			SetForeground = 0x10000,
			TopMost = 0x40000,
		}

		/// <summary>
		/// MessageBox returns an int, which the caller can compare against these values.
		/// </summary>
		public enum MessageBoxResult
		{
			OK = 1,
			Cancel = 2,
			Yes = 6,
			No = 7,
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct WINDOW_PLACEMENT
		{
			public int length;
			public int flags;
			public int showCmd;
			public Point ptMinPosition;
			public Point ptMaxPosition;
			public Rectangle rcNormalPosition;

			/// <summary>
			/// Windows expects length to hold the struct's size before GetWindowPlacement is
			/// called, and this helper fills it in.
			/// </summary>
			public static WINDOW_PLACEMENT CreateSized()
			{
				return new WINDOW_PLACEMENT { length = Marshal.SizeOf(typeof(WINDOW_PLACEMENT)) };
			}
		}

		[DllImport("user32.dll")]
		public static extern IntPtr GetForegroundWindow();

		/// <summary>
		/// With SetLastError set, Marshal.GetLastWin32Error returns the cause after a false result.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOW_PLACEMENT lpwndpl);

		/// <summary>
		/// MessageBoxW is the Unicode entry point, which matches CharSet.Unicode.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxW")]
		public static extern int MessageBox(IntPtr hWnd, string text, string caption, MessageBoxType type);

		public static class OSVersionInfoEx
		{
			/// <summary>
			/// Appends " 64-bit" or " 32-bit" to the system's version string.
			/// </summary>
			public static string CurrentOS => Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit");
		}
	}
}
