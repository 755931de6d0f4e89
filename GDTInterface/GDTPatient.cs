using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GDTInterface
{
	public enum Sex
	{
		Indeterminate,
		Male,
		Female,
	}

	/// <summary>
	/// The GDT record type that a file carries; each value is its record type number.
	/// </summary>
	public enum CommandType
	{
		/// <summary>The patient's master data.</summary>
		SendData = 6301,
	}

	/// <summary>
	/// A patient written as one record of a GDT file, the German device data exchange format.
	/// </summary>
	public class GDTPatient
	{
		public string ID { get; }
		public string FirstName { get; }
		public string LastName { get; }
		public DateTime BirthDate { get; }
		public Sex Sex { get; }
		/// <summary>Height in centimetres.</summary>
		public decimal? Height { get; set; }
		/// <summary>Weight in kilograms.</summary>
		public decimal? Weight { get; set; }
		public string Version { get; set; }
		/// <summary>The path last written to.</summary>
		public string FilePath { get; private set; }

		public GDTPatient(string id, string firstName, string lastName, DateTime birthDate, Sex sex)
		{
			ID = id;
			FirstName = firstName;
			LastName = lastName;
			BirthDate = birthDate;
			Sex = sex;
		}

		public void WriteFile(string path)
		{
			WriteFile(path, CommandType.SendData);
		}

		/// <summary>
		/// Each line is a 3-digit length (of the whole line, CR LF included), a 4-digit field id
		/// and the content. Field 8100 holds the length of the whole record.
		/// </summary>
		public void WriteFile(string path, CommandType command)
		{
			FilePath = path;
			var fields = new List<KeyValuePair<string, string>>
			{
				Field("9218", Version),
				Field("3000", ID),
				Field("3101", LastName),
				Field("3102", FirstName),
				Field("3103", BirthDate.ToString("ddMMyyyy", CultureInfo.InvariantCulture)),
			};
			if (Sex != Sex.Indeterminate)
				fields.Add(Field("3110", Sex == Sex.Male ? "1" : "2"));
			if (Height.HasValue)
				fields.Add(Field("3622", Height.Value.ToString(CultureInfo.InvariantCulture)));
			if (Weight.HasValue)
				fields.Add(Field("3623", Weight.Value.ToString(CultureInfo.InvariantCulture)));

			var encoding = Encoding.GetEncoding("ISO-8859-1");
			var body = new StringBuilder();
			foreach (var field in fields)
				body.Append(Line(field.Key, field.Value));
			string recordType = Line("8000", ((int)command).ToString());
			int length = encoding.GetByteCount(recordType) + 14 + encoding.GetByteCount(body.ToString());
			File.WriteAllText(path, recordType + Line("8100", length.ToString("D5")) + body, encoding);
		}

		private static KeyValuePair<string, string> Field(string id, string content) => new KeyValuePair<string, string>(id, content ?? string.Empty);

		private static string Line(string fieldId, string content)
		{
			return (3 + 4 + content.Length + 2).ToString("D3") + fieldId + content + "\r\n";
		}
	}
}
