// Stand-in for the maker's cloud SQL gateway (cloud3.php), which can't be had here. It speaks
// CloudSqlCommand's protocol: a form POST with action=SQL, code, argNames, argValues0..n,
// directions and types (b/s, upper case for NULL, binary in Base64). It binds each @name argument
// as a MariaDB session variable, runs the code, reads the output arguments back and replies with
// the XML that CloudSql's ResultXSD describes. A GET answers 200, as the connection checks want.
// Usage: CloudGateway <pfx path> (MariaDB at the connection string in CLOUD_DB, or the default).
using System.Data;
using System.Text;
using System.Xml;
using MySqlConnector;

const string Ns = "https://cloud.gartetro.com.au";
string connectionString = Environment.GetEnvironmentVariable("CLOUD_DB")
	?? "Server=localhost;Database=cloud;User ID=cloud;Password=cloud;AllowUserVariables=true;TreatTinyAsBoolean=false";

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(options =>
{
	options.Listen(System.Net.IPAddress.Loopback, 80);
	options.Listen(System.Net.IPAddress.Loopback, 443, listen => listen.UseHttps(args[0], ""));
});
var app = builder.Build();

app.MapGet("/{**path}", () => Results.Text("cloud gateway stand-in"));
app.MapPost("/{**path}", async (HttpRequest request) =>
{
	// The client percent-encodes single-byte (ANSI) text, so the body is decoded as Latin-1.
	string body = await new StreamReader(request.Body, Encoding.Latin1).ReadToEndAsync();
	return Results.Content(await RunAsync(System.Web.HttpUtility.ParseQueryString(body, Encoding.Latin1)), "text/xml", Encoding.ASCII);
});
app.Run();

async Task<string> RunAsync(System.Collections.Specialized.NameValueCollection form)
{
	var recordSets = new List<(List<(string Name, Type Type)> Fields, List<object[]> Rows)>();
	var outputs = new List<(string Name, object Value)>();
	int rowsAffected = 0;
	string error = null;
	try
	{
		if (form["action"] != "SQL")
			throw new InvalidOperationException("Unknown action");
		string[] names = Split(form["argNames"]);
		string[] directions = Split(form["directions"]);
		string types = form["types"];

		await using var connection = new MySqlConnection(connectionString);
		await connection.OpenAsync();
		for (int i = 0; i < names.Length; i++)
		{
			await using var set = new MySqlCommand($"SET {names[i]} = @__value", connection);
			object value = char.IsUpper(types[i]) ? DBNull.Value
				: types[i] == 'b' ? Convert.FromBase64String(form["argValues" + i]) : (object)form["argValues" + i];
			set.Parameters.AddWithValue("@__value", value);
			await set.ExecuteNonQueryAsync();
		}

		await using (var command = new MySqlCommand(form["code"], connection))
		await using (var reader = await command.ExecuteReaderAsync())
		{
			do
			{
				if (reader.FieldCount == 0)
					continue;
				var fields = Enumerable.Range(0, reader.FieldCount).Select(i => (reader.GetName(i), reader.GetFieldType(i))).ToList();
				var rows = new List<object[]>();
				while (await reader.ReadAsync())
				{
					var row = new object[reader.FieldCount];
					reader.GetValues(row);
					rows.Add(row);
				}
				recordSets.Add((fields, rows));
			} while (await reader.NextResultAsync());
			rowsAffected = Math.Max(reader.RecordsAffected, 0);
		}

		for (int i = 0; i < names.Length; i++)
		{
			if (directions[i] == ((int)ParameterDirection.Input).ToString())
				continue;
			await using var get = new MySqlCommand($"SELECT {names[i]}", connection);
			outputs.Add((names[i], await get.ExecuteScalarAsync()));
		}
	}
	catch (Exception e) when (e is MySqlException or InvalidOperationException or FormatException)
	{
		error = e.Message;
	}

	var output = new StringBuilder();
	using (var xml = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true }))
	{
		xml.WriteStartElement("c", "cloud", Ns);
		if (error != null)
			xml.WriteElementString("c", "error", Ns, Escape(error));
		else
		{
			xml.WriteAttributeString("c", "rows_affected", Ns, rowsAffected.ToString());
			foreach (var (fields, rows) in recordSets)
				WriteRecordSet(xml, fields, rows);
			foreach (var (name, value) in outputs)
			{
				xml.WriteStartElement("c", "parameter", Ns);
				xml.WriteAttributeString("c", "name", Ns, name);
				WriteValue(xml, value);
				xml.WriteEndElement();
			}
		}
		xml.WriteEndElement();
	}
	return output.ToString();
}

static string[] Split(string list) => string.IsNullOrEmpty(list) ? Array.Empty<string>() : list.Split(';');

static void WriteRecordSet(XmlWriter xml, List<(string Name, Type Type)> fields, List<object[]> rows)
{
	xml.WriteStartElement("c", "record_set", Ns);
	for (int i = 0; i < fields.Count; i++)
	{
		var type = fields[i].Type;
		xml.WriteStartElement("c", "field", Ns);
		xml.WriteAttributeString("c", "name", Ns, fields[i].Name);
		xml.WriteAttributeString("c", "ord", Ns, i.ToString());
		xml.WriteAttributeString("c", "type", Ns, MysqliType(type));
		xml.WriteAttributeString("c", "binary", Ns, type == typeof(byte[]) ? "true" : "false");
		xml.WriteAttributeString("c", "unsigned", Ns, type == typeof(byte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong) ? "true" : "false");
		xml.WriteEndElement();
	}
	foreach (var row in rows)
	{
		xml.WriteStartElement("c", "record", Ns);
		for (int i = 0; i < fields.Count; i++)
		{
			xml.WriteStartElement("c", "datum", Ns);
			xml.WriteAttributeString("c", "name", Ns, Escape(fields[i].Name));
			WriteValue(xml, row[i]);
			xml.WriteEndElement();
		}
		xml.WriteEndElement();
	}
	xml.WriteEndElement();
}

static void WriteValue(XmlWriter xml, object value)
{
	if (value is null or DBNull)
		xml.WriteAttributeString("c", "isNull", Ns, "true");
	else
		xml.WriteString(Text(value));
}

// The names that CloudSql's MysqliTypeEnum and Field.Type know.
static string MysqliType(Type type) =>
	type == typeof(long) || type == typeof(ulong) ? "Int64"
	: type == typeof(int) || type == typeof(uint) ? "Int32"
	: type == typeof(short) || type == typeof(ushort) ? "Int16"
	: type == typeof(sbyte) || type == typeof(byte) ? "Byte"
	: type == typeof(DateTime) ? "DateTime"
	: type == typeof(byte[]) ? "Blob"
	: "VarChar";

static string Text(object value) => value switch
{
	byte[] bytes => Convert.ToBase64String(bytes),
	DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss"),
	_ => Escape(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)),
};

// The second escaping layer that CloudSqlCommand's UnescapeXML removes; characters past ASCII go
// as ~#n; because the reply is read as ASCII.
static string Escape(string text)
{
	var escaped = new StringBuilder();
	foreach (char c in text)
		escaped.Append(c switch
		{
			'&' => "&amp;",
			'"' => "&quot;",
			'<' => "&lt;",
			'>' => "&gt;",
			'\'' => "&#039;",
			'~' => "~tilde;",
			_ when c > 127 && c < 256 => $"~#{(int)c};",
			_ when c >= 256 => "?",
			_ => c.ToString(),
		});
	return escaped.ToString();
}
