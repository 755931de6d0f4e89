/*
 * Opens an authenticated connection to a remote disk share through the Windows WNet API in
 * mpr.dll, either briefly to check credentials or for the lifetime of an instance. The constructor
 * connects and throws on any nonzero error code. Dispose cancels that same connection by the
 * address kept in RemoteAddress, so the pair fits a using block.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace MiraRen
{
	public class NetworkAccess : IDisposable
	{
		/// <summary>
		/// Declared as a class with sequential layout so the marshaller passes it by reference, as
		/// the pointer WNetUseConnection takes; the fields not set stay zero or empty.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class NETRESOURCE
		{
			public ResourceScope dwScope = 0;
			public ResourceType dwType = 0;
			public ResourceDisplayType dwDisplayType = 0;
			public ResourceUsage dwUsage = 0;
			public string lpLocalName = "";
			public string lpRemoteName = "";
			public string lpComment = "";
			public string lpProvider = "";
		}

		public enum ResourceScope
		{
			CONNECTED = 1,
			GLOBALNET,
			REMEMBERED,
		}

		public enum ResourceType
		{
			ANY = 0,
			DISK = 1,
			PRINT = 2,
		}

		public enum ResourceDisplayType
		{
			GENERIC = 0x0,
			DOMAIN = 0x01,
			SERVER = 0x02,
			SHARE = 0x03,
			FILE = 0x04,
			GROUP = 0x05,
			NETWORK = 0x06,
			ROOT = 0x07,
			SHAREADMIN = 0x08,
			DIRECTORY = 0x09,
			TREE = 0x0a,
			NDSCONTAINER = 0x0a,
		}

		[Flags]
		public enum ResourceUsage
		{
			CONNECTABLE = 0x00000001,
			CONTAINER = 0x00000002,
			NOLOCALDEVICE = 0x00000004,
			SIBLING = 0x00000008,
			ATTACHED = 0x00000010,
		}

		[Flags]
		public enum Connect
		{
			UPDATE_PROFILE = 0x00000001,
			INTERACTIVE = 0x00000008,
			PROMPT = 0x00000010,
			REDIRECT = 0x00000080,
			LOCALDRIVE = 0x00000100,
			COMMANDLINE = 0x00000800,
			CMD_SAVECRED = 0x00001000,
		}

		[DllImport("mpr.dll")]
		static extern int WNetUseConnection(
			[In] IntPtr hwndOwner,
			[In] NETRESOURCE lpNetResource,
			[In] string lpPassword,
			[In] string lpUserID,
			[In] Connect dwFlags,
			[In] string lpAccessName,
			[In] string lpBufferSize,
			[In] string lpResult
			);

		[DllImport("mpr.dll")]
		static extern int WNetCancelConnection2(
			[In] string lpName,
			[In] Connect dwFlags,
			[In] bool bForce
			);

		public static int TestCredentials(string remoteAddress, string username, string password)
		{
			/* This is a public, static helper method that will attempt
			 * to connect to a remote address with the supplied credentials,
			 * doing so with some cleanup at the end.  An integer is returned,
			 * where 0 means that the supplied credentials were acceptable.
			 */
			NETRESOURCE nr = new NETRESOURCE();
			nr.dwType = ResourceType.DISK;
			nr.lpRemoteName = remoteAddress;

			// Zero means the credentials opened the connection; any other value is a Win32 error
			// code handed back to the caller unchanged.
			int ret = WNetUseConnection(IntPtr.Zero, nr, password, username, 0, null, null, null);

			// Only a successful test is cancelled again, so a check leaves no connection open.
			if (ret == 0)
				WNetCancelConnection2(remoteAddress, Connect.UPDATE_PROFILE, false);

			return ret;
		}

		string RemoteAddress;
		public NetworkAccess(string remoteAddress, string username, string password)
		{
			NETRESOURCE nr = new NETRESOURCE();
			nr.dwType = ResourceType.DISK;
			nr.lpRemoteName = remoteAddress;
			this.RemoteAddress = remoteAddress;

			int ret = WNetUseConnection(IntPtr.Zero, nr, password, username, 0, null, null, null);

			// Win32Exception turns the error code into its system message text.
			if (ret != 0)
				throw new Win32Exception(ret);
		}

		public void Dispose()
		{
			// Cancels by the remote name given to the constructor, without forcing, and throws
			// Win32Exception if the cancel call reports an error.
			int ret = WNetCancelConnection2(RemoteAddress, Connect.UPDATE_PROFILE, false);

			if (ret != 0)
				throw new Win32Exception(ret);
		}
	}
}
