/*
 * Wraps a remote SQL service reached over HTTP, and reports connection failures and diagnostics
 * for it. CloudSqlMisc offers one-shot helpers that build a CloudSqlCommand, load its parameters
 * and SQL, run it and close its connection. It also probes the service, parses text values into
 * typed values, and appends timestamped notes to a log file. CloudSqlParameter converts typed
 * values to and from text for sending, Field maps result column metadata to .NET types, and
 * CloudSqlDataReader steps through result sets already held in memory. Failures are turned into
 * short readable messages by CloudSqlException.Distill.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Data;
using System.Net;
using System.IO;
using System.Security.Cryptography;

namespace CloudSql
{
	#region CloudSqlMisc

	public static class CloudSqlMisc
	{

		public const string DEFAULT_CLOUD_PHP = "cloud3.php";
		public const string DEFAULT_CLOUD_SERVER = "https://service.example/";

		public static string CloudServer = DEFAULT_CLOUD_SERVER;
		public static string CloudPHP = DEFAULT_CLOUD_PHP;

		public static string CloudURL
		{
			// The two parts are joined as they are, so CloudServer needs a trailing slash for the
			// result to be a usable path.
			get { return CloudServer + CloudPHP; }
		}



		internal static readonly Regex rgxWordForm = new Regex (@"^\w{1,50}$");
		/// <summary>
		/// Captures the procedure name after CALL, allowing one opening backtick, up to 50 word
		/// characters.
		/// </summary>
		internal static readonly Regex rgxCall = new Regex(@"^CALL `?(\w{1,50})", RegexOptions.IgnoreCase);
		/// <summary>
		/// Captures the function name in a statement of the form SELECT name( with optional
		/// backticks around the name.
		/// </summary>
		internal static readonly Regex rgxFunction = new Regex(@"^SELECT `?(\w{1,50})`?\(", RegexOptions.IgnoreCase);
		internal static readonly Regex rgxWord = new Regex(@"^(\w{1,10})");



		/// <summary>
		/// One HttpClient is shared by every probe and connection attempt in this file.
		/// </summary>
		internal static readonly HttpClient Client = new HttpClient ();
		static CloudSqlMisc()
		{
			// OR-ing adds TLS 1.2 to whatever protocols are already enabled rather than replacing
			// them.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
		}



		static string _DiagnosticOutputDirectory = null;
		public static string DiagnosticOutputDirectory
		{
			get
			{
				return _DiagnosticOutputDirectory;
			}

			// A path that cannot be created, including null, turns diagnostics off by storing
			// null, so AddNote then writes nothing.
			set
			{
				try
				{
					Directory.CreateDirectory(value);
					_DiagnosticOutputDirectory = value;
				}
				catch
				{
					_DiagnosticOutputDirectory = null;
				}
			}
		}

		internal static long DailyRequestCount = 0;
		internal static DateTime CurrentDiagnosticDate = DateTime.MinValue;
		internal static string DiagnosticCloudCommunicationOutputPath = null;

		/// <summary>
		/// Appends one timestamped line to CloudSqlNote.txt in the diagnostic directory, with
		/// content used as a composite format for args. Any I/O or format error is swallowed, so
		/// logging can never break the caller.
		/// </summary>
		internal static void AddNote(string content, params object[] args)
		{
			if (!(DiagnosticOutputDirectory is null))
			{
				try
				{
					using (var sw = new StreamWriter(Path.Combine(DiagnosticOutputDirectory, "CloudSqlNote.txt"), true))
					{
						sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff") + ": " + content, args);
					}
				}
				catch
				{
					//Literally do nothing.
				}
			}
		}


		/// <summary>
		/// Shared body of the reader helpers: it replaces any earlier parameters, sets the SQL,
		/// runs it, and closes the connection only when doClose is set.
		/// </summary>
		static async Task<CloudSqlDataReader> OpenRecordSetAsync(string sql, CloudSqlCommand cmd, bool doClose, params CloudSqlParameter[] parameters)
		{
			cmd.Parameters.Clear();
			cmd.Parameters.AddRange(parameters);

			cmd.CommandText = sql;

			CloudSqlDataReader reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);

			// The reader's rows sit in in-memory lists, so it can still be read after the
			// connection is closed here.
			if (doClose)
				cmd.Connection.Close();

			return reader;
		}

		public static Task<CloudSqlDataReader> OpenRecordSetAsync(string sql, string webConnection, params CloudSqlParameter[] parameters)
		{
			var cmd = new CloudSqlCommand(webConnection, null);
			return OpenRecordSetAsync(sql, cmd, true, parameters);
		}

		/// <summary>
		/// Blocks on the async version; failures arrive wrapped in an AggregateException. The
		/// helper awaits use ConfigureAwait(false), which keeps their continuations off the
		/// caller's synchronization context.
		/// </summary>
		public static CloudSqlDataReader OpenRecordSet(string sql, string webConnection, params CloudSqlParameter[] parameters)
		{
			return OpenRecordSetAsync(sql, webConnection, parameters).Result;
		}



		static Task<int> OpenNonQueryAsync(string sql, CloudSqlCommand cmd, params CloudSqlParameter[] parameters)
		{
			cmd.Parameters.Clear();
			cmd.Parameters.AddRange(parameters);

			cmd.CommandText = sql;

			return cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Creates a command for the given connection string and closes its connection in finally,
		/// whether the statement succeeds or throws.
		/// </summary>
		public static async Task<int> OpenNonQueryAsync(string sql, string webConnection, params CloudSqlParameter[] parameters)
		{
			CloudSqlCommand cmd = null;
			try
			{
				cmd = new CloudSqlCommand(webConnection, null);
				return await OpenNonQueryAsync(sql, cmd, parameters).ConfigureAwait(false);
			}
			finally
			{
				if (!(cmd is null))
					cmd.Connection.Close();
			}
		}

		public static int OpenNonQuery(string sql, string webConnection, params CloudSqlParameter[] parameters)
		{
			return OpenNonQueryAsync(sql, webConnection, parameters).Result;
		}



		/// <summary>
		/// Same preparation as the reader and non-query helpers, but it returns the command's
		/// single scalar result.
		/// </summary>
		static Task<object> OpenScalarAsync(string sql, CloudSqlCommand cmd, params CloudSqlParameter[] parameters)
		{
			cmd.Parameters.Clear();
			cmd.Parameters.AddRange(parameters);

			cmd.CommandText = sql;

			return cmd.ExecuteScalarAsync();
		}

		public static async Task<object> OpenScalarAsync(string sql, string webConnection, params CloudSqlParameter[] parameters)
		{
			CloudSqlCommand cmd = null;
			try
			{
				cmd = new CloudSqlCommand(webConnection, null);
				return await OpenScalarAsync(sql, cmd, parameters).ConfigureAwait(false);
			}
			finally
			{
				if (!(cmd is null))
					cmd.Connection.Close();
			}
		}

		public static object OpenScalar(string sql, string webConnection, params CloudSqlParameter[] parameters)
		{
			return OpenScalarAsync(sql, webConnection, parameters).Result;
		}



		/// <summary>
		/// Any HTTP response, including an error status, counts as active because GetAsync throws
		/// only on transport failure or cancellation. timeout is in milliseconds, and the reason
		/// for a failure goes to the diagnostic note.
		/// </summary>
		public static async Task<bool> IsConnectionActiveAsync(int timeout)
		{
			try
			{
				using (var tokenSource = new CancellationTokenSource(timeout))
				{
					await Client.GetAsync(CloudSqlMisc.CloudURL, tokenSource.Token).ConfigureAwait(false);
					return true;
				}
			}
			catch (Exception e)
			{
				AddNote("{0}\n{1}", CloudSqlMisc.CloudURL, e.ToString());
				return false;
			}
		}

		/// <summary>
		/// Returns null when the address answered at all, otherwise a short message: a fixed text
		/// for cancellation, the distilled text when Distill recognises the error, or the full
		/// exception text.
		/// </summary>
		async static Task<string> CheckConnectionAsync(string webAddress, CancellationToken token = default(CancellationToken))
		{
			try
			{
				await Client.GetAsync(webAddress, token).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				if (e is TaskCanceledException)
					return "task was cancelled";

				var distilled = CloudSqlException.Distill(e);
				if (!(distilled == null))
					return distilled;

				return e.ToString();
			}
			return null;
		}

		/// <summary>
		/// Gives the central URL ten seconds. On failure the message is prefixed with the server
		/// name minus trailing slashes, except for the unresolved-name message, which is returned
		/// bare. A null result means the server answered.
		/// </summary>
		public static async Task<string> CheckConnectionsAsync()
		{
			using (var cts = new CancellationTokenSource(10000))
			{
				var s = await CheckConnectionAsync(CloudURL, cts.Token).ConfigureAwait(false);
				if (!(s is null))
				{
					if (s.Equals("Could not connect to the server"))
					{
						return s;
					}
					
					return CloudServer.TrimEnd(new[] {'/'}) + ": " + s;
				}
			}

			return null;
		}






		/// <summary>
		/// Converts server text to the requested CLR type; null text gives null, and unsupported
		/// types throw NotImplementedException.
		/// </summary>
		internal static object TypeParse(string stringValue, Type Type)
		{
			if (stringValue == null)
				return null;

			if (Type.Equals(typeof(String))) { return stringValue; }
			if (Type.Equals(typeof(byte[]))) { return Convert.FromBase64String(stringValue); }
			if (Type.Equals(typeof(ulong))) { return ulong.Parse(stringValue); }
			if (Type.Equals(typeof(long))) { return long.Parse(stringValue); }
			if (Type.Equals(typeof(uint))) { return uint.Parse(stringValue); }
			if (Type.Equals(typeof(int))) { return int.Parse(stringValue); }
			if (Type.Equals(typeof(ushort))) { return ushort.Parse(stringValue); }
			if (Type.Equals(typeof(short))) { return short.Parse(stringValue); }
			if (Type.Equals(typeof(byte))) { return byte.Parse(stringValue); }
			if (Type.Equals(typeof(sbyte))) { return sbyte.Parse(stringValue); }
			if (Type.Equals(typeof(DateTime)))
			{
				// Text made only of an integer is read as DateTime ticks; anything else goes to
				// DateTime.Parse with the current culture.
				if (long.TryParse(stringValue, out long datetimeTicks))
					return new DateTime(datetimeTicks);
				return DateTime.Parse(stringValue);
			}

			throw new NotImplementedException("TypeParse does not yet work with the " + Type.Name + " type");
		}

		/// <summary>
		/// Creates an empty file at the first free name and returns that name. For a taken log.txt
		/// it tries log1.txt, then log2.txt, and so on.
		/// </summary>
		internal static string GetAvailableFilePathCreate(string oldFilePath)
		{
			string newFilePath;

			if (!File.Exists(oldFilePath))
			{
				try
				{
					// CreateNew fails if the file already exists, so creating the file also claims
					// the name. An IOException saying the file exists means another process took
					// it first, and any other IOException is rethrown.
					File.Open(oldFilePath, FileMode.CreateNew).Dispose();
					return oldFilePath;
				}
				catch (IOException e)
				{
					if (!e.Message.Contains("already exists"))
						throw;
				}
			}

			var dotLastIndex = oldFilePath.LastIndexOf('.');
			string oldFileExt = "";
			string idFilePath;
			// Only a dot after the first character counts as an extension separator, so ".env" is
			// treated as having no extension and becomes ".env1".
			if (dotLastIndex > 0)
			{
				oldFileExt = oldFilePath.Substring(dotLastIndex);
				idFilePath = oldFilePath.Substring(0, dotLastIndex);
			}
			else
				idFilePath = oldFilePath;

			string oldFileBase = idFilePath;

			int i = 1;
			while (true)
			{
				if (File.Exists(idFilePath + oldFileExt))
				{
					// Numbering always starts from the original base, so the names tried are
					// base1, base2 and so on, never base12.
					idFilePath = oldFileBase + i;
					i++;
					continue;
				}
				try
				{
					File.Open(idFilePath + oldFileExt, FileMode.CreateNew).Dispose();
					newFilePath = idFilePath + oldFileExt;
					break;
				}
				catch (IOException e)
				{
					if (!e.Message.Contains("already exists"))
						throw;
				}
			}

			return newFilePath;
		}

		/// <summary>
		/// Runs SELECT 1 over plain http against the given path and reports whether it returned a
		/// positive number. The caught exception is handed back through possibleException rather
		/// than thrown.
		/// </summary>
		public static bool IsValidServerPath(string serverPath, out Exception possibleException)
		{
			var connection = new CloudSqlConnection(serverPath) { UseSSL = false };
			var validator = new CloudSqlCommand
			{
				Connection = connection,
				CommandText = "SELECT 1;"
			};

			try
			{
				possibleException = null;
				var result = validator.ExecuteScalar();
				// The scalar may come back as int or long, so both are accepted before comparing
				// with zero.
				var success = result is int ? (int)result > 0 : (long)result > 0;

				if (!success)
					AddNote(
					"IsValidServerPath(\"{0}\") returned false", serverPath);

				return success;
			}
			catch (Exception e)
			{

				possibleException = e;

				AddNote(
					"IsValidServerPath(\"{0}\") returned false (with exception)", serverPath);
				AddNote(possibleException.ToString());

				return false;
			}
			finally
			{
				connection?.Close();
			}

		}

		/// <summary>
		/// Returns the local zone's UTC offset in minutes at the given instant, so daylight saving
		/// is included; for example UTC+02:00 gives 120. Unspecified input is read as UTC, and
		/// Local input throws ArgumentException.
		/// </summary>
		public static int GetDateTimeOffset(DateTime utcDateTime)
		{
			if (utcDateTime.Kind == DateTimeKind.Unspecified)
				utcDateTime = DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);
			else
				if (utcDateTime.Kind == DateTimeKind.Local)
				throw new ArgumentException(
					"Expects the argument to be either UTC or Unspecified (at which point it assumes UTC)",
					nameof(utcDateTime));

			// Then return the offset in minutes
			return (int)TimeZoneInfo.Local.GetUtcOffset(utcDateTime).TotalMinutes;

		}

		/// <summary>
		/// Fetches the server's public RSA key through the GetPublicCentral procedure and encrypts
		/// the bytes with OAEP padding. When no command is passed, it makes one on CloudServer and
		/// closes only that self-made connection.
		/// </summary>
		public static async Task<byte[]> RSAEncryptBytesAsync(CloudSqlCommand cmd, byte[] encryptMe)
		{
			CloudSqlConnection cnn = null;
			if (cmd == null)
			{
				cnn = new CloudSqlConnection(CloudServer);
				cmd = new CloudSqlCommand { Connection = cnn };
			}

			cmd.CommandText = "CALL `GetPublicCentral`();";

			// The generated key is replaced by the imported public key, so only the modulus from
			// the server sets the size limit. Under OAEP with SHA-1 the input may be at most the
			// modulus length in bytes minus 42, which is 470 bytes for a 4096-bit modulus.
			var rsa = new RSACryptoServiceProvider(4096);

			try
			{
				var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
				// No row from the key procedure is treated as a communication failure.
				if (!reader.Read())
					throw new CloudSqlException("RSAEncryptBytes: cloud communication failed");

				var publicCentral = new RSAParameters
				{
					Exponent = (byte[])reader["Exponent"],
					Modulus = (byte[])reader["Modulus"],
				};

				rsa.ImportParameters(publicCentral);

				return rsa.Encrypt(encryptMe, true);
			}
			finally
			{
				cnn?.Close();
			}
		}

	}

	#endregion // CloudSqlMisc

	#region CloudSqlException

	public class CloudSqlException : Exception
	{

		private static Regex StatusCodeMessageRegex = new Regex(@"Returned status code of \d+");

		public CloudSqlException(string message)
			: base(message)
		{
		}
		public CloudSqlException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Maps known network and TLS error texts, searched anywhere in the exception chain's
		/// ToString output, to short messages. It returns null when nothing matches, so callers
		/// fall back to the raw text.
		/// </summary>
		public static string Distill(Exception e)
		{
			var err = e.ToString();

			//Can't access the internet
			if (err.Contains("No connection could be made because the target machine actively refused it"))
			{
				// The offset skips the matched phrase plus one character, and end stops one
				// character before the newline, so only the address or detail after the phrase is
				// kept.
				var begin = err.IndexOf("refused it")+11;
				var end = err.IndexOf("\n", begin) - 1;
				return string.Format("Proxy wouldn't let it through ({0})", err.Substring(begin, end - begin));
			}
			//No response because the server is not set up right
			if (err.Contains("after a period of time, or established connection"))
			{
				var begin = err.IndexOf("failed to respond")+18;
				var end = err.IndexOf("\n", begin) - 1;
				return string.Format("No response from host ({0})", err.Substring(begin, end - begin));
			}
			//No connection to server (host is not online)
			if (err.Contains("socket operation was attempted to an unreachable host"))
			{
				var begin = err.IndexOf("unreachable host")+17;
				var end = err.IndexOf("\n", begin) - 1;
				return string.Format("The host was unreachable ({0})", err.Substring(begin, end - begin));
			}
			//Server (host is online), but cut off the connection
			if (err.Contains("expected to be kept alive was closed by the server"))
			{
				return "Server closed off the connection";
			}
			//Remote server could not be found
			if (err.Contains("The remote name could not be resolved"))
			{
				return "Could not connect to the server";
			}
			//SSL trust relationnship could not be authenticated
			if (err.Contains("trust relationship for the SSL/TLS secure channel"))
			{
				return "The security certificate is invalid";
			}
			if (err.Contains("Could not create SSL/TLS secure channel"))
			{
				return "Could not create SSL connection";
			}
			//Code that isn't helpful
			if (err.Contains("Returned status code of"))
			{
				var match = StatusCodeMessageRegex.Match(err);
				if (!match.Success)
					return null;
				return match.Value;
			}


			return null;
		}

		public string Distill()
		{
			return Distill(this);
		}

	}

	#endregion // CloudSqlException

	#region CloudSqlParameter

	public class CloudSqlParameter
	{

		public string Name;
		public static readonly Regex rgxName = new Regex(@"@\w+");
		static readonly Regex rgxIsParameter = new Regex(@"^@\w+$");
		public ParameterDirection Direction;
		public CloudSqlDbType MysqlType;
		public int Size;
		public string ErrorMessage;

		/// <summary>
		/// Null is stored internally while DBNull.Value is exposed, so both spellings of "no value"
		/// are interchangeable for callers.
		/// </summary>
		object _Value = null;
		public object Value
		{
			get
			{
				if (_Value is null)
					return DBNull.Value;
				else
					return _Value;
			}
			set
			{
				if (value == DBNull.Value)
					_Value = null;
				else
					_Value = value;
			}
		}


		/// <summary>
		/// Exact integer and DateTime kinds are matched first. Other kinds are classed by their
		/// enum name: Binary or Blob gives byte[], Char or Text gives string, and anything else
		/// throws.
		/// </summary>
		public Type Type
		{
			get
			{
				switch (MysqlType)
				{
					case CloudSqlDbType.UByte: return typeof(byte);
					case CloudSqlDbType.Byte: return typeof(sbyte);
					case CloudSqlDbType.UInt16: return typeof(ushort);
					case CloudSqlDbType.Int16: return typeof(short);
					case CloudSqlDbType.UInt32: return typeof(uint);
					case CloudSqlDbType.Int32: return typeof(int);
					case CloudSqlDbType.UInt64: return typeof(ulong);
					case CloudSqlDbType.Int64: return typeof(long);
					case CloudSqlDbType.DateTime: return typeof(DateTime);
				}

				// ReSharper disable once LocalizableElement
				if (MysqlType.ToString().Contains("Binary") ||
					MysqlType.ToString().Contains("Blob"))
					return typeof(byte[]);
				if (MysqlType.ToString().Contains("Char") ||
					MysqlType.ToString().Contains("Text"))
					return typeof(string);

				// ReSharper disable once LocalizableElement
				throw new NotImplementedException("CloudSqlParameter is not yet implemented to handle " + MysqlType.ToString());
			}
		}


		/// <summary>
		/// Gives a one-letter code: "b" or "B" for binary and "s" or "S" for everything else,
		/// uppercase when the value is null.
		/// </summary>
		public string MySqliType
		{
			get
			{
				if (Type.Equals(typeof(byte[])))
				{
					return _Value is null ? "B" : "b";
				}
				else
				{
					return _Value is null ? "S" : "s";
				}
			}
		}

		/// <summary>
		/// Text form used for sending: base64 for byte arrays, "yyyy-MM-dd HH:mm:ss" for DateTime,
		/// ToString for the rest, and null for no value.
		/// </summary>
		public string StringValue
		{
			get
			{
				if (Value == DBNull.Value)
					return null;

				if (Type.Equals(typeof(byte[])))
					return Convert.ToBase64String((byte[])Value);

				if (Type.Equals(typeof(DateTime)))
					return ((DateTime)Value).ToString("yyyy-MM-dd HH:mm:ss");

				return Value.ToString();
			}
			// Reverses the getter. Base64 and the fixed date pattern are parsed here, and other
			// types go to TypeParse, so an unsupported MysqlType throws NotImplementedException.
			set
			{
				if (Type is null)
					// ReSharper disable once LocalizableElement
					throw new InvalidOperationException("CloudSqlParameter must have a non-null Type in order to set StringValue");

				if (value is null)
				{
					Value = null;
					return;
				}

				if (Type.Equals(typeof(byte[])))
				{
					Value = Convert.FromBase64String(value);
					return;
				}

				if (Type.Equals(typeof(DateTime)))
				{
					Value = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
					return;
				}

				Value = CloudSqlMisc.TypeParse(value, Type);
			}
		}

		/// <summary>
		/// Checks that the value fits Size for Binary and Char kinds, then converts it to Type in
		/// place. For example, a long 5 on an Int32 parameter becomes int 5. ErrorMessage is set
		/// when false is returned.
		/// </summary>
		public bool IsValid()
		{
			if (_Value is null)
				return true;

			try
			{
				if (MysqlType.ToString().Contains("Binary"))
				{
					if (((byte[])_Value).Length > Size)
					{
						ErrorMessage = string.Format("Byte array of {0} bytes will not fit in requested {1} byte parameter ({2})", ((byte[])_Value).Length, Size, Name);
						return false;
					}
				}
				if (MysqlType.ToString().Contains("Char"))
				{
					if (((string)_Value).Length > Size)
					{
						ErrorMessage = string.Format("string of {0} characters will not fit in requested {1} character parameter ({2})", ((string)_Value).Length, Size, Name);
						return false;
					}
				}
				// Only InvalidCastException is turned into false; other conversion errors, such as
				// an out-of-range number, propagate to the caller.
				if (!Type.Equals(Value.GetType()))
					_Value = Convert.ChangeType(_Value, Type);
			}
			catch (InvalidCastException)
			{
				ErrorMessage = string.Format("Cannot cast {0} ({1}) from {2} to {3}", Name, StringValue, Value.GetType().Name, Type.Name);
				return false;
			}

			return true;
		}

		/// <summary>
		/// The name must be "@" followed by word characters only, and Size defaults to 8.
		/// </summary>
		public CloudSqlParameter(string name, CloudSqlDbType mysqlType, int size = 8)
		{
			if (name == null)
				throw new ArgumentNullException(nameof(name));
			if (!rgxIsParameter.IsMatch(name))
				throw new ArgumentException("Argument 'name' must be /@\\w+/");
			Name = name;
			Direction = ParameterDirection.Input;
			MysqlType = mysqlType;
			Size = size;
			_Value = null;
			ErrorMessage = string.Empty;
		}

	}

	#endregion // CloudSqlParameter

	#region Field
	public class Field
	{

		public string Name;
		public int Ord;
		internal MysqliTypeEnum HttpType;
		public bool IsBinary;
		public bool IsUnsigned;

		Type _Type = null;
		/// <summary>
		/// A Type set explicitly wins. Otherwise it is derived from the wire type and flags:
		/// integer kinds become signed or unsigned types through IsUnsigned, and text and blob
		/// kinds become byte[] or string through IsBinary.
		/// </summary>
		public Type Type
		{
			get
			{
				if (!(_Type is null))
					return _Type;

				switch (HttpType)
				{
					case MysqliTypeEnum.Int64:
						if (IsUnsigned)
							return typeof(ulong);
						else
							return typeof(long);
					case MysqliTypeEnum.Int32:
						if (IsUnsigned)
							return typeof(uint);
						else
							return typeof(int);
					case MysqliTypeEnum.Int16:
						if (IsUnsigned)
							return typeof(ushort);
						else
							return typeof(short);
					case MysqliTypeEnum.Byte:
						if (IsUnsigned)
							return typeof(byte);
						else
							return typeof(sbyte);
					case MysqliTypeEnum.MediumBlob:
						if (IsBinary)
							return typeof(byte[]);
						else
							return typeof(String);
					case MysqliTypeEnum.Blob:
						if (IsBinary)
							return typeof(byte[]);
						else
							return typeof(String);
					case MysqliTypeEnum.TinyBlob:
						if (IsBinary)
							return typeof(byte[]);
						else
							return typeof(String);
					case MysqliTypeEnum.StringOrBinary:
						if (IsBinary)
							return typeof(byte[]);
						else
							return typeof(String);
					case MysqliTypeEnum.VarChar:
						if (IsBinary)
							return typeof(byte[]);
						else
							return typeof(String);
					case MysqliTypeEnum.DateTime:
						return typeof(DateTime);
					default:
						throw new NotImplementedException(string.Format("Data type {0} is not implemented by the Field class yet", HttpType));
				}
			}
			set { _Type = value; }
		}

		public Field()
		{
			IsBinary = false;
			IsUnsigned = false;
		}

	}
	#endregion // Field

	#region CloudSqlConnection

	public class CloudSqlConnection
	{

		static readonly Regex URLRegex = new Regex(@"^https?://");

		internal string Password;
		internal string Username;

		string _WebAddress;
		/// <summary>
		/// Each read rewrites the stored scheme to match UseSSL and keeps the result, so changing
		/// UseSSL after construction still takes effect.
		/// </summary>
		internal string WebAddress
		{
			get
			{
				if (_WebAddress is null)
					return _WebAddress;

				var low = _WebAddress.ToLower();
				if (UseSSL && low.StartsWith("http://"))
				{
					_WebAddress = "https://" + _WebAddress.Substring(7);
				}
				else if (!UseSSL && low.StartsWith("https://"))
				{
					_WebAddress = "http://" + _WebAddress.Substring(8);
				}
				return _WebAddress;
			}
			set
			{
				if (value != null && !URLRegex.IsMatch(value))
					throw new ArgumentException("WebAddress value must begin with http:// or https://", nameof(value));
				_WebAddress = value;
			}
		}

		public bool UseSSL = true;

		public CloudSqlConnection(string webAddress, string password = null, string username = null)
		{
			if (webAddress == null)
				throw new ArgumentNullException(nameof(webAddress));

			int lastSlashLocation = webAddress.LastIndexOf('/');
			if (lastSlashLocation == -1)
			{
				webAddress = webAddress + "/";
			}
			else
			{
				webAddress = webAddress.Substring(0, lastSlashLocation + 1);
			}

			WebAddress = webAddress + CloudSqlMisc.CloudPHP;
			Password = password;
			Username = username;
		}



		/// <summary>
		/// Sends a GET to the address with a ten-second timeout, and a timeout becomes
		/// TimeoutException. With retries on, failed attempts 0, 1 and 2 each wait five seconds, so
		/// there are at most four tries before CloudSqlException is thrown.
		/// </summary>
		public async Task OpenAsync(bool tryRepeatedly = true)
		{
			bool justQuit = false;
			for (int i = 0; ; i++)
			{
				try
				{
					var cts = new CancellationTokenSource(10 * 1000);
					var asyncTask = CloudSqlMisc.Client.GetAsync(WebAddress, cts.Token);
					try
					{
						await asyncTask.ConfigureAwait(false);
						return;
					}
					catch (TaskCanceledException)
					{
						throw new TimeoutException("Webrequest has timed out");
					}
				}
				catch (Exception e)
				{
					if (tryRepeatedly)
					{
						// Certificate trust, 404 and refused connections are treated as permanent,
						// so they end the retries at once.
						justQuit =
							e.ToString().Contains("Could not establish trust relationship") ||
							e.ToString().Contains("error: (404) Not Found") ||
							e.ToString().Contains("because the target machine actively refused it");
					}
					if (tryRepeatedly && !justQuit && i < 3)
					{
						await Task.Delay(5 * 1000).ConfigureAwait(false);
					}
					else
					{
						throw new CloudSqlException("Could not create connection", e);
					}
				}
			}



		}

		public void Open(bool tryRepeatedly = true)
		{
			OpenAsync(tryRepeatedly).Wait();
		}

		public void Close()
		{
		}

	}
	#endregion // CloudSqlConnection

	#region CloudSqlDataReader

	public class CloudSqlDataReader
	{

		/// <summary>
		/// Each result set is a list of rows, and each row is a dictionary keyed by object, so the
		/// same row can be looked up by column position or by name.
		/// </summary>
		readonly List<List<Dictionary<object, object>>> Results;
		public readonly List<Dictionary<object, Field>> Fields;

		int RecordSetIndex;
		int RecordIndex;

		/// <summary>
		/// Both indexers read the current row of the current set, so Read must have returned true
		/// first; a key the row lacks throws KeyNotFoundException.
		/// </summary>
		public object this[int index] => Results[RecordSetIndex][RecordIndex][index];

		public object this[string index] => Results[RecordSetIndex][RecordIndex][index];

		internal CloudSqlDataReader(List<List<Dictionary<object, object>>> results, List<Dictionary<object, Field>> fields)
		{
			Results = results;
			Fields = fields;
			RecordIndex = -1;
			RecordSetIndex = 0;
		}

		/// <summary>
		/// Moves to the next row of the current set only. For a set of two rows, Read returns true,
		/// true, then false and does not move on to the next set.
		/// </summary>
		public bool Read()
		{
			if (RecordSetIndex < Results.Count && RecordIndex < Results[RecordSetIndex].Count - 1)
			{
				++RecordIndex;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Moves to the next result set and resets the row position to before its first row, so
		/// Read must be called again before using the indexers.
		/// </summary>
		public bool MoveNext()
		{
			if (RecordSetIndex < Results.Count - 1)
			{
				++RecordSetIndex;
				RecordIndex = -1;
				return true;
			}

			return false;
		}

	}

	#endregion CloudSqlDataReader
}
