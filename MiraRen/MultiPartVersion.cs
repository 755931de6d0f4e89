using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace MiraRen
{
	/// <summary>
	/// This class seeks to handle versions that may contain at most 5 parts, each with a maximum
	/// value of <see cref="ushort.MaxValue"/>. If you need a system that handles more parts with
	/// larger version numbers (e.g. major.minor.build.rev), you may need to refactor this class.
	/// </summary>
	public class MultiPartVersion : IComparable, IComparable<MultiPartVersion>
	{
		/// <summary>
		/// Regular expression that allows us to determine if a
		/// version number string is simple (a sequence of
		/// 5 integer values, each of which must be less than
		/// <see cref="ushort.MaxValue"/>, separated by '.').
		/// The regular expression works by allowing for up to
		/// four instances of 1-5 digits followed by a period,
		/// then demanding one instance of 1-5 digits at the end.
		/// </summary>
		public static Regex rgxStrangeFileVersion = new Regex(@"^(\d{1,5}\.){0,4}(\d{1,5}) \(\w+ \d{1,5}\)$");
		/// <summary>
		/// Accepts one to five dot-separated groups of 1-5 digits, such as "1.2.3". A five-digit
		/// group can still exceed 65535.
		/// </summary>
		public static Regex rgxFileVersion = new Regex(@"^(\d{1,5}\.){0,4}(\d{1,5})$");
		static Regex rgxInteger = new Regex(@"\d+"); // Help to correct bad regex numbers
		/// <summary>
		/// Convert a string value into a <see cref="MultiPartVersion"/> object.
		/// </summary>
		/// <param name="version">Version string to parse.</param>
		/// <exception cref="ArgumentNullException">if <paramref name="version"/> is null.</exception>
		/// <exception cref="ArgumentException">
		/// if <paramref name="version"/> is not a simple version string.
		/// </exception>
		public MultiPartVersion(string version)
		{
			if (version == null)
				throw new ArgumentNullException("version");

			// The string must match either the plain form or the parenthesised form, such as
			// "1.2.3 (Build 45)". Anything else, including an empty string, throws.
			if (!rgxFileVersion.IsMatch(version)
				&& !rgxStrangeFileVersion.IsMatch(version))
				throw new ArgumentException("Invalid version string: " + version, "version");

			if (rgxFileVersion.IsMatch(version))
			{
				string[] parts = version.Split('.');
				if (parts.Length > 5)
					throw new ArgumentException("Please supply a string with a maximum of 5 version parts.", "version");

				// A group such as 70000 passes the regex but fails TryParse, so the constructor
				// throws.
				for (int i = 0; i < parts.Length; i++)
				{
					// Shouldn't have any problems, given that we already matched our regex
					if (!ushort.TryParse(parts[i], out ushort value))
						throw new ArgumentException("Invalid version string: " + version, "version");

					this.VersionParts.Add(value);
				}
			}
			else
			{
				// Every digit run becomes a part, including the one in parentheses, so "1.2 (Build
				// 7)" gives 1.2.7. This path can therefore produce up to six parts.
				MatchCollection col = rgxInteger.Matches(version);
				for (int i = 0; i < col.Count; i++)
				{
					if (!ushort.TryParse(col[i].Value, out ushort value))
						throw new ArgumentException("Invalid version string: " + version, "version");

					this.VersionParts.Add(value);
				}
			}
		}
		/// <summary>
		/// Parts are ordered most significant first. Equals, GetHashCode and CompareTo all read
		/// this list, so changing it alters the hash of an instance already used as a key.
		/// </summary>
		public List<ushort> VersionParts = new List<ushort>();
		/// <summary>
		/// Two versions are equal only when they have the same number of parts, so 1.0 and 1.0.0
		/// differ. CompareTo agrees and ranks 1.0 lower.
		/// </summary>
		public override bool Equals(object obj)
		{
			// If it's not a MultiPartVersion, we can only return false here
			var rhs = (obj as MultiPartVersion);
			if (rhs == null)
				return false;

			// First off, they can't be equal if the lengths are different
			if (this.VersionParts.Count != rhs.VersionParts.Count)
				return false;

			// If they are the same length, we can do a quick loop through
			// and we can stop as soon as we find a position where they're different
			for (int i = 0; i < this.VersionParts.Count; i++)
			{
				if (this.VersionParts[i] != rhs.VersionParts[i])
					return false;
			}

			return true;
		}
		public override int GetHashCode()
		{
			// We can make a pretty sloppy GetHashCode.  We just have to be sure
			// that two equal version numbers have the same hash code.
			// In this case, we'll just XOR all of the parts together.
			int retVal = 0;

			// UInt16.GetHashCode returns the value itself. So 1.2 and 2.1 both hash to 3, and 1.1
			// hashes to 0; equal versions still match.
			for (int i = 0; i < this.VersionParts.Count; i++)
			{
				retVal ^= this.VersionParts[i].GetHashCode();
			}

			return retVal;
		}
		/// <summary>
		/// Leading zeros are dropped, so "01.002" prints as "1.2". The parenthesised form prints as
		/// plain dotted parts.
		/// </summary>
		public override string ToString()
		{
			string retVal = string.Empty;

			for (int i = 0; i < this.VersionParts.Count; i++)
			{
				if (i != 0)
					retVal += ".";

				retVal += this.VersionParts[i].ToString();
			}

			return retVal;
		}
		/// <summary>
		/// Accepts a MultiPartVersion or a parsable string. Null and any other type throw
		/// ArgumentException, and a bad string throws from the constructor. The type check is
		/// exact, so a subclass instance is rejected.
		/// </summary>
		public int CompareTo(object rhs)
		{
			// Only the correct object types (and conversions from accepted strings)
			//  are valid here.
			if (rhs == null)
				throw new ArgumentException("Invalid object supplied");

			if (rhs.GetType() == typeof(string))
			{
				// If the string conversion fails, just let its exceptions ride
				try
				{
					rhs = new MultiPartVersion((string)rhs);
				}
				catch
				{
					throw;
				}
			}
			else if (rhs.GetType() != typeof(MultiPartVersion))
				throw new ArgumentException("Please supply either a valid MultiPartVersion object or a string value for comparison.",
					"rhs");

			// Now that we know it's the correct type to compare with, we do do a simple
			//  check that will let us know if our version or the passed in RHS version
			//  has fewer "parts"
			MultiPartVersion cast = (MultiPartVersion)rhs;
			// True when this version has fewer parts than cast.
			bool ourCntLarger = this.VersionParts.Count < cast.VersionParts.Count;

			// Now, run through a loop that will finish on one of two occasions:
			//  1) We find a version part that indicates these versions can't be equal
			//  2) We hit the smallest number of parts we have between this version
			//		and the RHS version (this helps to gracefully handle when this version
			//		and RHS don't have the same number of parts).

			int theMax = this.VersionParts.Count < cast.VersionParts.Count
				? this.VersionParts.Count : cast.VersionParts.Count;
			// Parts are compared as numbers up to the shorter length, and the first difference
			// decides. For example, 1.10 against 1.9 gives 1.
			for (int i = 0; i < theMax; i++)
			{
				if (this.VersionParts[i] < cast.VersionParts[i])
					return -1;

				if (this.VersionParts[i] != cast.VersionParts[i])
					if (this.VersionParts[i] > cast.VersionParts[i])
						return 1;

				/* If they're the same, that's fine; continue the loop */
			}

			// At this point, we've looped and no version parts that would result
			//  in a 1 or -1 return value.  So if we're here, all parts that we
			//  can compare up to theMax appear to equal.  So, if theMax is the
			//  parts count for this version, and the RHS version has additional
			//  parts, we can say our version is smaller.
			if (ourCntLarger)
				return -1;

			// Finally, the only thing that can cause these two versions to evaluate
			//  equal is if they're the same length
			if (this.VersionParts.Count != cast.VersionParts.Count)
				return 1;

			// Reached only when all parts match and the counts are equal. With a shared prefix the
			// longer version ranks higher: 1.2 < 1.2.0 < 1.2.0.1.
			return 0;
		}
		/// <summary>
		/// Create a MultiPartVersion from a given file.
		/// </summary>
		/// <param name="filepath">File for which we create the MultiPartVersion.</param>
		/// <returns>A MultiPartVersion populated with the file's version value.</returns>
		public static MultiPartVersion FromFile(string filepath)
		{
			// This method will use GetFileVersionString, but wraps up the result in a MultiPartVersion
			string vers = GetFileVersionString(filepath);

			// A missing file, or an XSD with no version attribute, gives null instead of throwing.
			// A version string that fits neither format still throws from the constructor.
			if (vers == null)
				return null;

			return new MultiPartVersion(vers);
		}
		public static string GetFileVersionString(string filepath)
		{
			if (filepath == null)
				return null;

			// This method must first determine type the passed-in file.  The big reason
			//  for this method is that some files that do not simply retrieve FileVersion
			//  from FileVersionInfo.
			string retVal = null;

			// If the file doesn't exist, just return null
			if (!File.Exists(filepath))
				return null;

			// XSD SCHEMAS:
			// For XSD files, we can read the first schema element of the XSD,
			//  and if it contains a version attribute, that version is our
			//  file's version.
			if (filepath.ToLower().EndsWith(".xsd"))
			{
				// Only the first element whose local name is schema is read, whatever its
				// namespace prefix. The extension test is case-insensitive because of ToLower.
				using (XmlReader reader = XmlReader.Create(filepath))
				{
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (reader.LocalName.Equals(@"schema"))
							{
								// Return the version value, or null, whichever is found
								while (reader.MoveToNextAttribute())
								{
									if (reader.LocalName.Equals(@"version"))
										retVal = reader.Value;
								}

								// As soon as we hit the first schema element, we're done
								// parsing the file
								return retVal;
							}
						}
					}
				}

				// If we get here, just return null
				return null;
			}

			// Anything that falls through to here is going to use a simple FileVersionInfo
			retVal = FileVersionInfo.GetVersionInfo(filepath).FileVersion;

			// Certain types of files have version strings that use commas instead of decimals,
			// such as e.g. 3,9,6,12. We modify the resulting string so that it's compatible
			// with our version comparison format.
			if (retVal != null)
				retVal = GetProperVersionString(retVal);

			// Null when the file has no version resource.
			return retVal;
		}
		static string GetProperVersionString(string fixMe)
		{
			if (fixMe == null)
				throw new ArgumentNullException("fixMe");

			// Replace any commas with periods, to conform to our version format
			fixMe = fixMe.Replace(", ", ".").Replace(',', '.').Trim();

			return fixMe;
		}

		/// <summary>
		/// Forwards to the object overload, so a null argument throws ArgumentException here too.
		/// </summary>
		public int CompareTo(MultiPartVersion other)
		{
			return this.CompareTo(((object)other));
		}
	}
}
