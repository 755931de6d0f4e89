/*
 * Builds a plain-text error report from an exception, the current user, machine and process, plus
 * caller-supplied header/value pairs. The pairs and the optional device ID are formatted first
 * into their own strings, which fill placeholders {10} and {9} of one template, so leaving them
 * out just drops those lines.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using static MiraRen.Win32;

namespace MiraRen {
	public static class ErrorLog {
		/// <summary>
		/// appInformation is read as header/value pairs; an unpaired trailing item is ignored, and
		/// pairs with a null value are skipped.
		/// </summary>
		public static string GetErrorInformation(Exception e, string deviceID, params String[] appInformation) {

			String others = "";
			for (int i = 0; i + 1 < appInformation.Length; i += 2) {
				if (appInformation[i + 1] != null) {
					string header = appInformation[i];
					// Headers are cut to 12 characters so, with the colon, they fit the 14-wide
					// left-aligned column.
					if (header.Length > 12)
						header = header.Substring(0, 12);
					others += String.Format("{0,-14}{1}\n", header + ":", appInformation[i + 1]);
				}
			}

			string user;
			try {
				// If this throws IdentityNotMappedException, the report falls back to the bare
				// user name instead of failing.
				user = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
			} catch (System.Security.Principal.IdentityNotMappedException) {
				user = System.Environment.UserName;
			}

			string machine = "";
			if (!String.IsNullOrEmpty(deviceID)) {
				machine = String.Format("Device ID:    {0}\n", deviceID);
			}

			// Process is disposable, so the handle is released once the report string is built.
			using (Process proc = Process.GetCurrentProcess()) {
				// {9} and {10} are passed last although they appear earlier in the template, so
				// arguments must follow index, not position.
				return String.Format(
						"Environment Information\n" +
						"-----------------------\n" +
						"UTC Time:     {0}\n" +
						"{9}" +
						"User:         {1}\n" +
						"Computer:     {2}\n" +
						"OS:           {3}\n" +
						"Culture:      {4}\n" +
						"Framework:    {5}\n" +
						"\n" +
						"Application Information\n" +
						"-----------------------\n" +
						"Program:      {6}\n" +
						"{10}" +
						"Program ID:   {7}\n" +
						"Exception:    {8}\n",
						DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
						user,
						System.Environment.MachineName,
						OSVersionInfoEx.CurrentOS,
						CultureInfo.CurrentCulture.Name,
						System.Environment.Version,
						proc.MainModule.FileName,
						proc.Id,
						e.ToString(),
						machine,
						others
						);
			}
		}
	}
}
