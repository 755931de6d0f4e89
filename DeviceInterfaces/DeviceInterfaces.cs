/*
 * Holds the record of one spirometry test, an abstract base for device tests, and the enums both
 * use. Each class turns its data into a versioned binary: a leading version byte of 0, then fields
 * through a BlobWriter, and SpirometryTest reads them back in the same order with a BlobReader.
 * Test writes the PatientInfo binary first, then its own fields and its named data files.
 * Comparison orders tests by date and then ID. Test also compares serialized bytes as a final
 * tiebreak.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MiraRen;

namespace DeviceInterfaces
{
	public class SpirometryTest : IComparable<SpirometryTest>
	{
		#region Comparison value

		/// <summary>
		/// A missing value counts as zero, so FVC 3.2 with FEV1 null gives 3.2, and both null gives
		/// 0.
		/// </summary>
		public float ComparisonValue => FVC.GetValueOrDefault() + FEV1.GetValueOrDefault();

		#endregion

		// This is the session data.
		public   Spirometry               Session;
		/// <summary>
		/// Serialized as raw ticks and read back with DateTimeKind.Utc, so a local time comes back
		/// with the same clock reading but labelled as UTC.
		/// </summary>
		public   DateTime                 TestDate;
		public   SpirometryTestTypeEnum   Type;
		public   SpirometryTestPositionEnum Position;
		/// <summary>
		/// Stored as a single byte. Without checked arithmetic, 300 is written as 44, because only
		/// the low 8 bits are kept.
		/// </summary>
		public   int                      TestSequenceNumber;
		public   float?                   FVC;
		public   float?                   SVC;
		public   float?                   FEV1;
		public   float?                   FEV05;
		public   float?                   FEV3;
		public   float?                   FEV6;
		public   float?                   FEF25;
		public   float?                   FEF50;
		public   float?                   FEF75;
		public   float?                   FEF25_75;
		public   float?                   FIF50;
		public   float?                   FIF25_75;
		public   float?                   FIF2_1_2;
		public   float?                   FIVC;
		public   float?                   FIV05;
		public   float?                   FIV1;
		public   float?                   FIV3;
		public   float?                   PEFR;
		public   float?                   PEFT;
		public   float?                   PIFR;
		public   float?                   FET;
		public   float?                   EOTV;
		public   float?                   EXT_VOL;
		/// <summary>
		/// The six ratio fields from here down to FVC_FIVC are not written by ToBinary, read by
		/// PopulateFromBinary or printed by ToString.
		/// </summary>
		public   float?                   FEV1_FVC;
		public   float?                   FEV3_FVC;
		public   float?                   FEV1_FEV6;
		public   float?                   FIV1_FIVC;
		public   float?                   FIV3_FIVC;
		public   float?                   FVC_FIVC;
		public   float?                   RR;
		public   float?                   MVV;
		public   float?                   MTV;
		public   float?                   BTPS;
		public   string                   PhysicianName;
		public   string                   MouthpieceID;
		public   int?                     SamplesPerSecond;
		public   float?                   Temperature;
		public   float?                   O2Saturation;
		/// <summary>
		/// Written and read as a nullable byte block, and shown as Base64 by ToString.
		/// </summary>
		public   byte[]                   GraphData;

		#region Extra details

		/// <summary>
		/// Hook for subclasses: its result is written as the last block of the binary. The base
		/// returns null, and the base SetExtraDetails ignores what it is given.
		/// </summary>
		public virtual byte[] GetExtraDetails()
		{
			return null;
		}

		public virtual void SetExtraDetails(byte[] details)
		{
		}

		#endregion

		#region Binary serialization

		/// <summary>
		/// Fills the fields from a ToBinary result. Session is not part of the binary, so callers
		/// must set it before ToString or CompareTo, which read Session.ID. A null array makes the
		/// MemoryStream constructor throw.
		/// </summary>
		public virtual void PopulateFromBinary(byte[] binary)
		{
			using (var stream = new MemoryStream(binary))
			{
				// ReadByte returns -1 on an empty stream, so version 0 is the only value accepted
				// here.
				var version = stream.ReadByte();
				if (version > 0)
					throw new NotImplementedException($"The version of the SpirometryTest binary is version {version}, which has not been implemented here.");
				if (version < 0)
					throw new InvalidOperationException($"The SpirometryTest binary didn't have a version (the SpirometryTest binary is empty).");
				// The reads must follow exactly the write order in ToBinary. A field added to one
				// side and not the other shifts every later value.
				using (var reader = new BlobReader(0x22, stream, Encoding.UTF8, false))
				{
					TestDate             = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
					Type                 = (SpirometryTestTypeEnum) reader.ReadByte();
					Position             = (SpirometryTestPositionEnum) reader.ReadByte();
					TestSequenceNumber   = reader.ReadByte();
					FVC                  = reader.ReadNullableSingle();
					SVC                  = reader.ReadNullableSingle();
					FEV1                 = reader.ReadNullableSingle();
					FEV05                = reader.ReadNullableSingle();
					FEV3                 = reader.ReadNullableSingle();
					FEV6                 = reader.ReadNullableSingle();
					FEF25                = reader.ReadNullableSingle();
					FEF50                = reader.ReadNullableSingle();
					FEF75                = reader.ReadNullableSingle();
					FEF25_75             = reader.ReadNullableSingle();
					FIF50                = reader.ReadNullableSingle();
					FIF25_75             = reader.ReadNullableSingle();
					FIF2_1_2             = reader.ReadNullableSingle();
					FIVC                 = reader.ReadNullableSingle();
					FIV05                = reader.ReadNullableSingle();
					FIV1                 = reader.ReadNullableSingle();
					FIV3                 = reader.ReadNullableSingle();
					PEFR                 = reader.ReadNullableSingle();
					PEFT                 = reader.ReadNullableSingle();
					PIFR                 = reader.ReadNullableSingle();
					FET                  = reader.ReadNullableSingle();
					EOTV                 = reader.ReadNullableSingle();
					EXT_VOL              = reader.ReadNullableSingle();
					RR                   = reader.ReadNullableSingle();
					MVV                  = reader.ReadNullableSingle();
					MTV                  = reader.ReadNullableSingle();
					BTPS                 = reader.ReadNullableSingle();
					PhysicianName        = reader.ReadNullableString();
					MouthpieceID         = reader.ReadNullableString();
					SamplesPerSecond     = reader.ReadNullableInt32();
					Temperature          = reader.ReadNullableSingle();
					O2Saturation         = reader.ReadNullableSingle();
					GraphData            = reader.ReadNullableBytes();
					// The trailing block goes to SetExtraDetails, even when it is null, so
					// subclasses restore their own data after the base fields.
					SetExtraDetails( reader.ReadNullableBytes() );
				}
			}
		}

		/// <summary>
		/// Only version 0 exists, so any change to the layout needs a new version byte and a
		/// matching branch in PopulateFromBinary.
		/// </summary>
		public virtual byte[] ToBinary()
		{
			using (var stream = new MemoryStream())
			{
				// Written straight to the stream before the BlobWriter is created, so
				// PopulateFromBinary can read it with stream.ReadByte.
				stream.WriteByte(0); // version
				using (var writer = new BlobWriter(0x22, stream, Encoding.UTF8, false))
				{
					writer.Write(TestDate.Ticks);
					writer.Write((byte) Type);
					writer.Write((byte)Position);
					writer.Write((byte)TestSequenceNumber);
					writer.WriteNullable(FVC);
					writer.WriteNullable(SVC);
					writer.WriteNullable(FEV1);
					writer.WriteNullable(FEV05);
					writer.WriteNullable(FEV3);
					writer.WriteNullable(FEV6);
					writer.WriteNullable(FEF25);
					writer.WriteNullable(FEF50);
					writer.WriteNullable(FEF75);
					writer.WriteNullable(FEF25_75);
					writer.WriteNullable(FIF50);
					writer.WriteNullable(FIF25_75);
					writer.WriteNullable(FIF2_1_2);
					writer.WriteNullable(FIVC);
					writer.WriteNullable(FIV05);
					writer.WriteNullable(FIV1);
					writer.WriteNullable(FIV3);
					writer.WriteNullable(PEFR);
					writer.WriteNullable(PEFT);
					writer.WriteNullable(PIFR);
					writer.WriteNullable(FET);
					writer.WriteNullable(EOTV);
					writer.WriteNullable(EXT_VOL);
					writer.WriteNullable(RR);
					writer.WriteNullable(MVV);
					writer.WriteNullable(MTV);
					writer.WriteNullable(BTPS);
					writer.WriteNullable(PhysicianName);
					writer.WriteNullable(MouthpieceID);
					writer.WriteNullable(SamplesPerSecond);
					writer.WriteNullable(Temperature);
					writer.WriteNullable(O2Saturation);
					writer.WriteNullable(GraphData);
					// Disposing the writer at the end of this using block comes before
					// stream.ToArray, so anything the writer buffers is in the stream by then.
					writer.WriteNullable(GetExtraDetails());
				}
				return stream.ToArray();
			}
		}

		#endregion

		#region Overrides of Object

		/// <summary>
		/// Prints one "name: value" line per field that has a value. Enum fields print by name.
		/// </summary>
		public override string ToString()
		{
			// Null values are skipped, and a nullable float without a value boxes to null, so
			// unset measurements produce no line. DateTime values get a fixed format down to
			// ten-millionths of a second.
			Action<StringWriter, string, object> writeLine =
				(writer, name, value) =>
				{
					if (value == null)
						return;
					if (value is DateTime)
						writer.WriteLine("{0}: {1:yyyy-MM-dd HH:mm:ss.fffffff}", name, value);
					else
						writer.WriteLine("{0}: {1}", name, value);
				};
			using (var writer = new StringWriter())
			{
				// This is top-level info - kind of primary to a test.
				writeLine(writer, "ID",                Session.ID);
				writeLine(writer, "Session Date",      Session.TestDateTime);
				writeLine(writer, "Date",              TestDate);
				writeLine(writer, "Type",              Type);
				writeLine(writer, "Position",          Position);
				writeLine(writer, "Test Sequence Number", TestSequenceNumber);
				writeLine(writer, "FVC",               FVC);
				writeLine(writer, "SVC",               SVC);
				writeLine(writer, "FEV1",              FEV1);
				writeLine(writer, "FEV05",             FEV05);
				writeLine(writer, "FEV3",              FEV3);
				writeLine(writer, "FEV6",              FEV6);
				writeLine(writer, "FEF25",             FEF25);
				writeLine(writer, "FEF50",             FEF50);
				writeLine(writer, "FEF75",             FEF75);
				writeLine(writer, "FEF25_75",          FEF25_75);
				writeLine(writer, "FIF50",             FIF50);
				writeLine(writer, "FIF25_75",          FIF25_75);
				writeLine(writer, "FIF2_1_2",          FIF2_1_2);
				writeLine(writer, "FIVC",              FIVC);
				writeLine(writer, "FIV05",             FIV05);
				writeLine(writer, "FIV1",              FIV1);
				writeLine(writer, "FIV3",              FIV3);
				writeLine(writer, "PEFR",              PEFR);
				writeLine(writer, "PEFT",              PEFT);
				writeLine(writer, "PIFR",              PIFR);
				writeLine(writer, "FET",               FET);
				writeLine(writer, "EOTV",              EOTV);
				writeLine(writer, "EXT_VOL",           EXT_VOL);
				writeLine(writer, "RR",                RR);
				writeLine(writer, "MVV",               MVV);
				writeLine(writer, "MTV",               MTV);
				writeLine(writer, "BTPS",              BTPS);
				writeLine(writer, "PhysicianName",     PhysicianName);
				writeLine(writer, "MouthpieceID",      MouthpieceID);
				writeLine(writer, "SamplesPerSecond",  SamplesPerSecond);
				writeLine(writer, "Temperature",       Temperature);
				writeLine(writer, "O2Saturation",      O2Saturation);
				writeLine(writer, "Graph",             GraphData == null ? null : Convert.ToBase64String(GraphData));
				// WriteLine already ends every line, so the extra "\n" leaves a blank line after
				// the record.
				return writer.GetStringBuilder().ToString() + "\n";
			}
		}

		#endregion

		#region Implementation of IComparable<SpirometryTest>

		/// <summary>
		/// A null argument sorts before this test. Otherwise tests order by TestDate, and
		/// Session.ID breaks ties, so both tests need a Session.
		/// </summary>
		public int CompareTo(SpirometryTest rhs)
		{
			if (rhs == null)
				return +1;
			var result = TestDate.CompareTo(rhs.TestDate);
			if (result != 0)
				return result;
			result = Session.ID.CompareTo(rhs.Session.ID);
			return result;
		}

		#endregion
	}

	/// <summary>
	/// Base for device tests: subclasses supply state, software, type, review support,
	/// Perform/Review and extra details. This class stores the doctor, comments, a UTC test date
	/// and the named data files, and it adds them to the PatientInfo binary.
	/// </summary>
	public abstract class Test : PatientInfo, IComparable<Test>
	{
		#region Constructor

		protected Test()
		{
		}

		#endregion

		// test details

		public    string                       Doctor;
		public    string                       Comments;

		public enum StateEnum
		{
			NotDone,
			LikelyNotDone,
			Done,
			Error,
		}

		public abstract StateEnum      State    {  get;  }			// State of test
		public abstract DeviceSoftware Software {  get;  }			// Reference to software that handles this test

		public abstract TestTypeEnum TestType   {  get;  }
		public abstract bool         CanReview  {  get;  }

		public abstract byte[]       GetExtraDetails();
		public abstract void         SetExtraDetails(byte[] serializedExtraData);

		public abstract bool         Perform();
		public abstract bool         Review();

		/// <summary>
		/// Always stores UTC. An Unspecified value is taken to be UTC already, and a Local value is
		/// converted, so 10:00 local at UTC+2 is stored as 08:00 UTC.
		/// </summary>
		public DateTime              TestDateTime
		{
		    get { return _TestDateTime; }
			set
			{
				if ( value.Kind == DateTimeKind.Unspecified )
					value = DateTime.SpecifyKind( value, DateTimeKind.Utc );
				else
					value = value.ToUniversalTime();
				_TestDateTime = value;
			}
		}

		/// <summary>
		/// True once TestDateTime differs from MinValue. DateTime.Equals compares only ticks, so
		/// MinValue relabelled as UTC still counts as not performed.
		/// </summary>
		[Obsolete("Use the State property instead")]
		public virtual bool WasPerformed
		{
			get
			{
				var date = DateTime.MinValue;
				return !date.Equals(TestDateTime);
			}
		}


		private DateTime _TestDateTime = DateTime.MinValue;

		/// <summary>
		/// The layout is version byte 0, the base binary, the date ticks, doctor and comments, the
		/// file count as a single byte, then ID/content pairs, the TestType name and the extra
		/// details.
		/// </summary>
		protected override byte[] ToBinary()
		{
			using (var stream = new MemoryStream())
			{
				stream.WriteByte(0);	// version
				using (var writer = new BlobWriter(2, stream, Encoding.UTF8, false))
				{
					// The base class's own binary is embedded as one block, so its length and
					// format stay separate from the fields that follow.
					writer.Write        (         base .ToBinary()                );		// first, write our base class
					writer.Write        (         TestDateTime.Ticks              );
					writer.WriteNullable(         Doctor                          );
					writer.WriteNullable(         Comments                        );
					// Now write the dictionary of data files.
					writer.Write((byte) DataFiles.Count);
					// Sorting the IDs ordinally makes the output independent of dictionary order,
					// which CompareTo relies on when it compares serialized bytes. The count
					// before this is cast to byte, so more than 255 files would wrap.
					var ids = DataFiles.Keys.ToList();
					ids.Sort( string.CompareOrdinal );
					for ( var i = 0; i < ids.Count; ++i )
					{
						var id   = ids[i];
						var file = DataFiles[id];
						writer.Write( file.ID      );
						writer.Write( file.Content );		// this makes the delegate call its delegate and generate the content, if it hasn't already
					}
					// Stored by name, so renaming a TestTypeEnum member changes the serialized
					// text.
					writer.Write        (         TestType.ToString()             );
					writer.Write        (         GetExtraDetails()               );
				}
				return stream.ToArray();
			}
		}

		// DataFile interface
		public readonly Dictionary<string, DataFile> DataFiles = new Dictionary<string, DataFile>();

		public virtual string[] GetAvailableExportedFileTypes()
		{
			return null;
		}

		/// <summary>
		/// IDs are lower-cased, so "ECG" and "ecg" share one entry, and a later call for the same
		/// ID replaces the earlier file. The path must exist when this is called.
		/// </summary>
		public void AddFile(string fileID, string filePath)
		{
			if (fileID == null )
				throw new ArgumentNullException("fileID");
			if (filePath == null)
				throw new ArgumentNullException("filePath");
			if (!File.Exists(filePath))
				throw new ArgumentException("Must be an existing file", "filePath");
			fileID = fileID.ToLower();
			DataFiles[fileID] = new DataFile( fileID, filePath );
		}

		/// <summary>
		/// Same ID rules as the path overload, with the bytes held directly.
		/// </summary>
		public void AddFile(string fileID, byte[] content)
		{
			if (fileID == null)
				throw new ArgumentNullException("fileID");
			if (content == null)
				throw new ArgumentNullException("content");
			fileID = fileID.ToLower();
			DataFiles[fileID] = new DataFile( fileID, content );
		}

		/// <summary>
		/// Same ID rules. Content comes from the delegate when it is first needed, such as during
		/// ToBinary.
		/// </summary>
		public void AddFile(string fileID, Func<string, byte[]> contentDelegate)
		{
			if (fileID == null)
				throw new ArgumentNullException("fileID");
			if (contentDelegate == null)
				throw new ArgumentNullException("contentDelegate");
			fileID = fileID.ToLower();
			DataFiles[fileID] = new DataFile(fileID, contentDelegate);
		}

		#region Implementation of IComparable<Test>

		/// <summary>
		/// Orders by TestDateTime, then ID. As a last resort it compares the Base64 of both full
		/// serializations, so two tests compare equal only when their binaries match, and this can
		/// run content delegates.
		/// </summary>
		public int CompareTo(Test rhs)
		{
			if (rhs == null)
				return +1;
			var result = TestDateTime.CompareTo( rhs.TestDateTime );
			if (result != 0)
				return result;
			result = ID.CompareTo( rhs.ID );
			if (result != 0)
				return result;
			result = Convert.ToBase64String( ToBinary() ).CompareTo( Convert.ToBase64String( rhs.ToBinary() ) );
			return result;
		}

		#endregion

		#region Overrides of Object

		/// <summary>
		/// Adds lines to the PatientInfo text only for a set doctor, set comments and a date other
		/// than MinValue.
		/// </summary>
		public override string ToString()
		{
			var result = base.ToString();
			if (Doctor != null)
				result += "\nDoctor: " + Doctor;
			if (Comments != null)
				result += "\nComments: " + Comments;
			if (TestDateTime != DateTime.MinValue)
				result += string.Format("\nTestDateTime: {0:yyyy-MM-dd HH:mm:ss.fffffff}", TestDateTime);
			return result;
		}

		#endregion
	}

	/// <summary>
	/// Each member is a separate bit, so members combine with |. For example, Height | Weight is
	/// 0x30, and None (0) means no fields.
	/// </summary>
	[Flags]
	public enum DemographicEnum
	{
		None      = 0x0,
		ID        = 0x1,
		FirstName = 0x2,
		LastName  = 0x4,
		DOB       = 0x8,
		Height    = 0x10,
		Weight    = 0x20,
		Gender    = 0x40,
		Race      = 0x80,
		PackYears = 0x100,
		SmokingStatus = 0x200,
		Title     = 0x400,
	}

	public interface IRecorder
	{
		bool UsesIRecorder { get; }
		DateTime StartRecordingDateTime { get; set; }
		bool RecordingRetrievalRequiresExactSessionDetails { get; }
	}

	public enum ImageFormatEnum
	{
		Png,
		Svg,
		Jpeg
	}

	[Obsolete("Use a string or a custom enum instead.")]
	public enum NationalityEnum : byte
	{
		Asian,
		AfricanAmerican,
		Caucasian,
		Other,
		Hispanic,
		NorthEastAsian,
		SouthEastAsian,
		Mixed
	}

	public enum SexEnum : byte
	{
		Female,
		Male,
		Other
	}

	public enum SmokingEnum : byte
	{
		NonSmoker,
		Smoker,
		ExSmoker
	}

	/// <summary>
	/// SpirometryTest stores this and SpirometryTestTypeEnum as their numeric byte values, so
	/// reordering or inserting members changes the meaning of saved binaries.
	/// </summary>
	public enum SpirometryTestPositionEnum
	{
		Pre,
		Post,
	}

	public enum SpirometryTestTypeEnum
	{
		FVC,
		MVV,
		SVC,
	}

	/// <summary>
	/// Test.ToBinary writes these by name rather than by number.
	/// </summary>
	public enum TestTypeEnum
	{
		ECG,
		Spirometry,
		ABPM,
		ABI,
		BP
	}
}
