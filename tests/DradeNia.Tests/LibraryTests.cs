/*
 * Tests the library classes the program builds on by calling each class directly with fixed inputs
 * and asserting exact outputs. They cover parameter validation and its error texts, encryption
 * round trips, the setup log and the inclusion text format, unit conversion, byte order, version
 * ordering, the batching task queue and value limits. The one test that changes the current
 * culture puts it back in a finally block.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using CloudSql;
using MiraRen;
using Xunit;

namespace DradeNia.Tests
{
	/// <summary>
	/// Each parameter takes a name, a type and sometimes a size, and is given its value either as
	/// an object through Value or as text through StringValue. IsValid then checks that value,
	/// leaving the reason for a failure in ErrorMessage.
	/// </summary>
	public class CloudSqlParameterTests
	{
		[Theory]
		[InlineData(CloudSqlDbType.Binary, "AAEC")]
		[InlineData(CloudSqlDbType.VarBinary, "AAEC")]
		[InlineData(CloudSqlDbType.VarChar, "Jane")]
		[InlineData(CloudSqlDbType.DateTime, "2024-01-31 13:45:00")]
		[InlineData(CloudSqlDbType.SmallInt, "-600")]
		[InlineData(CloudSqlDbType.Bit, "-1")]
		public void EveryCallersTypeValidatesAndRoundTrips(CloudSqlDbType type, string text)
		{
			// A size of 64 is large enough for every text in the cases, so none of them fails on
			// length.
			var parameter = new CloudSqlParameter("@p", type, 64) { StringValue = text };

			// ErrorMessage is passed as the assertion message, so a failing case reports why it
			// was rejected.
			Assert.True(parameter.IsValid(), parameter.ErrorMessage);
			// The text must read back unchanged, so the DateTime case keeps the form yyyy-MM-dd
			// HH:mm:ss and the Bit case reads back as -1.
			Assert.Equal(text, parameter.StringValue);
			// This check is the same in every case: a VarChar that holds a value reports the
			// lower-case type letter s.
			Assert.Equal("s", new CloudSqlParameter("@q", CloudSqlDbType.VarChar) { Value = "x" }.MySqliType);
		}

		[Fact]
		public void OutputCodesReadBackAsSignedBytes()
		{
			// A Bit parameter set to 0 validates, and the text -2 read back through Value casts to
			// the sbyte -2.
			var code = new CloudSqlParameter("@pSuccess", CloudSqlDbType.Bit) { Value = 0 };
			Assert.True(code.IsValid());
			code.StringValue = "-2";
			Assert.Equal((sbyte)-2, (sbyte)code.Value);
		}

		[Fact]
		public void OverSizeValuesFailWithTheirMessage()
		{
			// Each value is one unit over its size, 5 bytes for 4 and 4 characters for 3, and each
			// message names the parameter in brackets.
			var binary = new CloudSqlParameter("@pHash", CloudSqlDbType.Binary, 4) { Value = new byte[5] };
			var text = new CloudSqlParameter("@pName", CloudSqlDbType.VarChar, 3) { Value = "abcd" };

			Assert.False(binary.IsValid());
			Assert.Equal("Byte array of 5 bytes will not fit in requested 4 byte parameter (@pHash)", binary.ErrorMessage);
			Assert.False(text.IsValid());
			Assert.Equal("string of 4 characters will not fit in requested 3 character parameter (@pName)", text.ErrorMessage);
		}

		[Fact]
		public void NullValuesAreSentAsUpperCaseTypes()
		{
			// With no value set the type letter is upper case, B for VarBinary and S for VarChar;
			// once Binary holds a byte array it becomes lower-case b.
			Assert.Equal("B", new CloudSqlParameter("@a", CloudSqlDbType.VarBinary).MySqliType);
			Assert.Equal("S", new CloudSqlParameter("@b", CloudSqlDbType.VarChar).MySqliType);
			Assert.Equal("b", new CloudSqlParameter("@c", CloudSqlDbType.Binary) { Value = new byte[1] }.MySqliType);
		}
	}

	public class MiraRenTests
	{
		[Fact]
		public void AesWriterThenReaderRoundTrips()
		{
			var key = Misc.hex2bin("000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f");
			var data = Encoding.UTF8.GetBytes("Jane Citizen");

			// Each round trip passes Decode the same flag and key that Encode was given; the flag
			// is false here and true in the later round trips.
			var encoded = AESWriter.Encode(data, false, key);

			Assert.NotEqual(data, encoded);
			// Decode takes the result type as an argument and returns object, so the byte array is
			// cast back before comparing.
			Assert.Equal(data, (byte[])AESReader.Decode(encoded, typeof(byte[]), false, key));
			Assert.Equal(new byte[] { 0xDE, 0xAD }, AESReader.Decode(AESWriter.Encode(new byte[] { 0xDE, 0xAD }, true, key), typeof(byte[]), true, key));
			Assert.Equal("note", AESReader.Decode(AESWriter.Encode("note", true, key), typeof(string), true, key));
			// A null value encodes to something that decodes back to null as a string.
			Assert.Null(AESReader.Decode(AESWriter.Encode(null, true, key), typeof(string), true, key));
		}

		[Fact]
		public void ComputerIdStaysTheSame()
		{
			Assert.Equal(Misc.GetComputerId(false), Misc.GetComputerId(false));
			// hex2bin and bin2hex invert each other, and bin2hex writes lower-case digits, as 0aff
			// shows.
			Assert.Equal("0aff", Misc.bin2hex(Misc.hex2bin("0aff")));
		}

		[Fact]
		public void SilentSetupLogsNotesAndRefusesQuestions()
		{
			// The log goes to a fresh temporary file, which the test reads only after the using
			// block has disposed the setup.
			string log = Path.GetTempFileName();
			using (var setup = new SilentSetup(log))
			{
				setup.SetSteps("One", "Two");
				setup.FinishStep("Step one done", true);
				// SetInclusions and ShowMessage both throw NotSupportedException instead of
				// writing to the log.
				Assert.Throws<NotSupportedException>(() => setup.SetInclusions("Choose", new SetupInclusion("A", true)));
				Assert.Throws<NotSupportedException>(() => setup.ShowMessage("Hello"));
			}
			var lines = File.ReadAllLines(log);
			// The first line is a header starting with dashes and the second is the FinishStep
			// note, so no line comes between them.
			Assert.StartsWith("------------- ", lines[0]);
			Assert.Equal("Step one done", lines[1]);
		}

		[Fact]
		public void SetupInclusionsRoundTripThroughTheirText()
		{
			var tools = new SetupInclusion("Tools", true);
			tools.Add("Cube", false, false);
			tools.Children[0].Add("Share", true);
			var array = new[] { tools, new SetupInclusion("Docs", false) };

			string text = SetupInclusion.ArrayToString(array);
			var back = SetupInclusion.CreateFromString(text);

			// Each line is a sign, a letter and the name, with one tab per nesting level. Tools
			// (true) gives +o, Cube (false, false) gives -x, Share (true) gives +o and Docs
			// (false) gives +x, so the second argument picks o or x and the third, when given,
			// picks + or -.
			Assert.Equal("+oTools\n\t-xCube\n\t\t+oShare\n+xDocs", text);
			Assert.Equal(text, SetupInclusion.ArrayToString(back));
			// A child line sits one tab deeper than its parent; two tabs under a top-level line
			// throws ArgumentException.
			Assert.Throws<ArgumentException>(() => SetupInclusion.CreateFromString("+oA\n\t\t+oTooDeep"));
		}

		[Fact]
		public void ConversionRunsItsOperatorStrings()
		{
			// An int input gives an int result, so 1 inch, which is 2.54 cm, comes back as 3; the
			// double input further down keeps 2.54.
			Assert.Equal(3, Conversion.GetConversion(1, Conversion.UnitType.Inch, Conversion.UnitType.Centimetre));
			// FootPart and InchPart split inches into whole feet and the inches left over: 30
			// inches gives 2 and 6, and 36 gives 3.
			Assert.Equal(2, Conversion.GetConversion(30, Conversion.UnitType.Inch, Conversion.UnitType.FootPart));
			Assert.Equal(6, Conversion.GetConversion(30, Conversion.UnitType.Inch, Conversion.UnitType.InchPart));
			Assert.Equal(212, Conversion.GetConversion(100, Conversion.UnitType.Celsius, Conversion.UnitType.Fahrenheit));
			Assert.Equal(3, Conversion.GetConversion(36, Conversion.UnitType.Inch, Conversion.UnitType.FootPart));
			Assert.Equal(2.54, Conversion.GetConversion(1.0, Conversion.UnitType.Inch, Conversion.UnitType.Centimetre));
			var culture = CultureInfo.CurrentCulture;
			// de-DE writes decimals with a comma, so getting 212 again shows the conversion does
			// not depend on the current culture; the finally block restores the culture for later
			// tests.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try { Assert.Equal(212, Conversion.GetConversion(100, Conversion.UnitType.Celsius, Conversion.UnitType.Fahrenheit)); }
			finally { CultureInfo.CurrentCulture = culture; }
			// Units of different kinds, length to mass here, have no conversion and throw
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => Conversion.GetConversion(1, Conversion.UnitType.Inch, Conversion.UnitType.Kilogram));
		}

		[Fact]
		public void BitConvertersKeepTheirByteOrder()
		{
			// 0x01020304 is written lowest byte first by the little-endian converter and highest
			// byte first by the big-endian one.
			Assert.Equal(new byte[] { 0x04, 0x03, 0x02, 0x01 }, LittleEndianBitConverter.GetBytes(0x01020304));
			Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04 }, BigEndianBitConverter.GetBytes(0x01020304));
			var buffer = new byte[] { 9, 0x01, 0x02 };
			// Reading at offset 1 uses bytes 1 and 2 (0x01, 0x02) and skips the leading 9; the
			// last assertion checks that reading leaves the buffer untouched.
			Assert.Equal((ushort)0x0201, LittleEndianBitConverter.ToUInt16(buffer, 1));
			Assert.Equal((short)0x0102, BigEndianBitConverter.ToInt16(buffer, 1));
			Assert.Equal(new byte[] { 9, 0x01, 0x02 }, buffer);
		}

		[Fact]
		public void MultiPartVersionsCompareByParts()
		{
			// Parts compare as numbers, so 10 ranks above 9, and a version with fewer parts ranks
			// below one that adds a zero part.
			Assert.True(new MultiPartVersion("1.10").CompareTo("1.9") > 0);
			Assert.True(new MultiPartVersion("1.2").CompareTo("1.2.0") < 0);
			// A trailing (Build n) counts as one more part, so 1.2 (Build 7) equals 1.2.7; a part
			// of 70000 throws ArgumentException.
			Assert.Equal(new MultiPartVersion("1.2.7"), new MultiPartVersion("1.2 (Build 7)"));
			Assert.Throws<ArgumentException>(() => new MultiPartVersion("1.70000"));
		}

		[Fact]
		public void TaskQueueRunsQueuedTasksInOneBatch()
		{
			var done = new System.Collections.Concurrent.ConcurrentQueue<int>();
			int groups = 0;
			// DoTaskGroup receives a callback that runs the queued tasks with the state it is
			// given, here null. Because Flush has run both items before it returns, they come out
			// in order inside one group.
			var queue = new TaskQueue<int>
			{
				Delay = 50,
				DoTask = (item, state) => done.Enqueue(item),
				DoTaskGroup = run => { groups++; run(null); },
			};
			queue.AddTask(1);
			queue.AddTask(2);
			queue.Flush();

			Assert.Equal(new[] { 1, 2 }, done.ToArray());
			Assert.Equal(1, groups);
		}

		[Fact]
		public void LimitsTestAndFixValues()
		{
			// The limit allows lengths 2 to 4: abc passes, a is too short and null fails, and Fix
			// cuts abcdef down to its first four characters.
			var length = new LengthLimit(true, 2, 4);
			Assert.True(length.Test("abc"));
			Assert.False(length.Test("a"));
			Assert.False(length.Test((object)null));
			object tooLong = "abcdef";
			length.Fix(ref tooLong);
			Assert.Equal("abcd", tooLong);

			// Neither 0 nor 10 passes Test for this range; Fix moves 0 up to 1 and returns true,
			// while for 10 it returns false.
			var range = new RangeLimit<int>(false, 1, true, 10, false);
			object low = 0, edge = 10;
			Assert.True(range.Fix(ref low));
			Assert.Equal(1, low);
			Assert.False(range.Fix(ref edge));
			Assert.False(range.Test(0));
			Assert.False(range.Test(10));
			Assert.True(range.Test(5));
		}
	}
}
