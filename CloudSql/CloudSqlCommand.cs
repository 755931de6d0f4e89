using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.IO;

namespace CloudSql
{
    /// <summary>
    /// CloudSqlCommand class.
    /// This implements the Gartetro CloudSqlI protocol (version 1.0).
    /// 
    /// This class is intended to be as compatible as possible with the System.Data.SqlClient.SqlCommand class.
    /// </summary>
    public class CloudSqlCommand
    {
        /// <summary>
        /// This provides what essentially is a database context and information to communicate with the cloud.
        /// </summary>
        private CloudSqlConnection _Connection;

        /// <summary>
        /// The CloudSqlParameters that will be included with this communication.
        /// </summary>
        public List<CloudSqlParameter> Parameters;

        /// <summary>
        /// The text of the MySQL command being communicated.
        /// </summary>
        public string CommandText;
                
        /// <summary>
        /// Sets up Parameters.
        /// </summary>
        private void Construction()
        {
            Parameters = new List<CloudSqlParameter>();
        }

        /// <summary>
        /// Base constructor.
        /// </summary>
        public CloudSqlCommand()
        {
            Construction();
        }

        /// <summary>
        /// Full constructor.
        /// </summary>
        /// <param name="webAddress">Is used to initialize Connection's WebAddress.</param>
        /// <param name="password">Is used to initialize Connection's Password.</param>
        public CloudSqlCommand(string webAddress, string password = null)
        {
            Construction();
            Connection = new CloudSqlConnection(webAddress, null, null)
            {
                Password = password
            };
            // Must stay after the assignment above. The Connection setter sets isOwnConnection to
            // false for any non-null value, so this line restores it and makes each execute open
            // and close the connection it created.
            isOwnConnection = true;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="cnn">Is set to Connection.</param>
        public CloudSqlCommand(CloudSqlConnection cnn)
        {
            Construction();
            Connection = cnn;
        }

        /// <summary>
        /// This is used to keep track of whether the CloudSqlConnection was created automatically or passed in.
        /// The reason the CloudSqlConnection is automatically created is that the user simply set WebAddress.
        /// </summary>
        private bool isOwnConnection = false;

        /// <summary>
        /// Both locks are static, so they serialize every command in the process, not just one
        /// instance.
        /// </summary>
        private static SemaphoreSlim CounterSemaphore = new SemaphoreSlim(1, 1); // To ensure only one thread accesses request increment/filename at once
        private static SemaphoreSlim FileSemaphore = new SemaphoreSlim(1, 1); // To ensure only one thread writes to each file at once

        /// <summary>
        /// Connection information.
        /// Cannot be null when actually interacting with the cloud.
        /// </summary>
        public CloudSqlConnection Connection
        {
            get
            {
                return _Connection;
            }
            set
            {
                _Connection = value;
                // A non-null connection is treated as the caller's and is never opened or closed
                // by this command. Assigning null marks it as own, but a non-null connection must
                // be set before executing because the SSL check dereferences it unconditionally.
                isOwnConnection = _Connection == null;
            }
        }

        /// <summary>
        /// The result from the cloud.
        /// </summary>
        private class SQLResult {
            /// <summary>
            /// Number of rows affected.
            /// </summary>
            public int RowsAffected = 0;

            /// <summary>
            /// The result as a List of List of Dictionary of object to object.
            /// 
            /// In detail:
            /// First, each record set is represented in a List (since there may be many records in the result).
            ///     (For example, "SELECT * FROM `results`" would produce one record set)
            /// Second, each record is represented in a Dictionary from object to object.
            /// Third, each Dictionary<object, object> maps the data-index (either an int or a string) to the data.
            ///   (For example, the index 0 or the string "id" would map to the id for that record in the results)
            /// </summary>
            public List<List<Dictionary<object, object>>> Results = new List<List<Dictionary<object, object>>>();

            /// <summary>
            /// Holds field information for each returned record set.
            /// </summary>
            public List<Dictionary<object, Field>> Fields = new List<Dictionary<object, Field>>();
        }

        /// <summary>
        /// Options for a stored procedure or query.
        /// </summary>
        private enum SqlClientCommandType
        {
            ExecuteReader = 0,
            ExecuteScalar = 1,
            ExecuteNonQuery = 2
        }

        /// <summary>
        /// Executes the procedure or query asyncronously and returns the result.
        /// </summary>
        /// <returns></returns>
        public async Task<object> ExecuteScalarAsync()
        {
            SQLResult result = await ExecuteHttpAsync().ConfigureAwait(false);
            if (result.Results != null && result.Results.Count > 0 && result.Results[0].Count > 0 && result.Results[0][0].Count > 0) {
                // Returns the datum stored under ordinal key 0 of the first record of the first
                // set. null means nothing came back, while a SQL NULL comes back as DBNull.Value.
                return result.Results[0][0][0];
            }
            return null;
        }

        /// <summary>
        /// Executes the procedure or query synchronously and returns the result.
        /// </summary>
        /// <returns></returns>
        public object ExecuteScalar()
        {
            // Blocks on the async call, so failures arrive wrapped in AggregateException.
            return ExecuteScalarAsync().Result;
        }

        /// <summary>
        /// Executes the procedure or query asynchronously
        /// </summary>
        /// <returns>The number of rows affected.</returns>
        public async Task<int> ExecuteNonQueryAsync()
        {
            SQLResult result = await ExecuteHttpAsync().ConfigureAwait(false);
            // 0 when the reply carried no rows_affected attribute.
            return result.RowsAffected;
        }


        /// <summary>
        /// Executes the procedure or query synchronously
        /// </summary>
        /// <returns>Number of rows affected</returns>
        public int ExecuteNonQuery()
        {
            // Blocks like ExecuteScalar; failures arrive wrapped in AggregateException.
            return ExecuteNonQueryAsync().Result;
        }

        /// <summary>
        /// Executes the procedure or query and returns a CloudSqlDataReader.
        /// </summary>
        /// <returns>A CloudSqlDataReader.</returns>
        public async Task<CloudSqlDataReader> ExecuteReaderAsync()
        {
            SQLResult result = await ExecuteHttpAsync().ConfigureAwait(false);
            // The reader gets the parallel Results and Fields lists, one entry per record set.
            return new CloudSqlDataReader(result.Results, result.Fields);
        }

        /// <summary>
        /// Executes the procedure or query and returns a CloudSqlDataReader.
        /// </summary>
        /// <returns>A CloudSqlDataReader.</returns>
        public CloudSqlDataReader ExecuteReader()
        {
            // Blocks like ExecuteScalar; failures arrive wrapped in AggregateException.
            return ExecuteReaderAsync().Result;
        }

        /// <summary>
        /// Helper object for escaping strings in URLs.
        /// </summary>
        private static readonly Regex rgxNeedURLEncoding = new Regex(@"[^a-zA-Z0-9]");

        /// <summary>
        /// Helper method for escaping strings in URLs.
        /// </summary>
        /// <param name="adjustMe"></param>
        /// <returns></returns>
        private static string TurnMatchToURLEncoding(Match adjustMe)
        {

            // Code page 1252 is single-byte, so byte [0] is the whole character: "&" becomes
            // "%26", a space "%20" and "é" "%E9".
            return "%" + Encoding.GetEncoding(1252).GetBytes(adjustMe.Value)[0].ToString("X2"); // This 1252 is to get everything to ANSI as the server expects
        }

        /// <summary>
        /// This generates a urlEncodedString from the given postdata dictionary.
        /// </summary>
        /// <param name="postdata">A mapping is needed (a dictionary), because URLs are essentially a GET of values
        ///                         postdata["myname"]="myvalue" is turned to ?myname=myvalue&foo=bar
        /// </param>
        /// <returns>The urlEncodedString representing the the provided postdata</returns>
        private static string PostDataToString(Dictionary<string, string> postdata, bool forDiag = false)
        {
            // Written from https://msdn.microsoft.com/en-us/library/zdtaw1bw(v=vs.110).aspx
            // To handle null cases and provide diagnostic truncation

            if (postdata == null) throw new ArgumentNullException("postdata");
            string postString = "";
            bool firstEntry = true;
            foreach (KeyValuePair<string, string> kvp in postdata) {
                // A null key throws, while a null value is sent as an empty string, so key "a"
                // with null becomes "a=".
                if (kvp.Key == null) throw new ArgumentException("The keys for postdata must be non-null", "postdata");

                if (!firstEntry) postString += "&";
                firstEntry = false;

                string value;
                if (kvp.Value == null) {
                    value = String.Empty;
                } else {
                    value = kvp.Value;
                }

                // Diagnostic text only: the password is masked and nothing is percent-encoded, so
                // a logged line cannot be replayed as a body.
                if (forDiag && kvp.Key == "password") {
                    value = "***";
                }

                // For example, a 300-char value is logged as its first 256 chars plus "...".
                if (forDiag && value.Length > 256) {
                    value = value.Substring(0, 256) + "...";
                }

                if (forDiag) {
                    postString += String.Format("{0}={1}", kvp.Key, value);
                } else {
                    // Both keys and values are encoded, and every char other than an ASCII letter
                    // or digit is escaped, including '-', '_' and '.'.
                    postString += String.Format("{0}={1}", rgxNeedURLEncoding.Replace(kvp.Key, TurnMatchToURLEncoding), rgxNeedURLEncoding.Replace(value, TurnMatchToURLEncoding));
                }
            }
            return postString;
        }
        
        /// <summary>
        /// Communicates the procedure or query with the cloud.
        /// </summary>
        /// <returns>Returns an SQLResult object containing the cloud's response.</returns>
        private async Task<SQLResult> ExecuteHttpAsync()
        {

            // The counter, date rollover and log path are updated together under one static lock.
            // This gives concurrent commands distinct request numbers and the same day's file, and
            // the lock is released before any network or file work.
            await CounterSemaphore.WaitAsync().ConfigureAwait(false);
            long currentRequestNumber;
            string diagnosticPath;
            try {
                // Update diagnostic file name if needed for rollover at midnight
                if (CloudSqlMisc.CurrentDiagnosticDate != DateTime.Today) {
                    // The first request after the date changes resets the count, so it becomes
                    // number 1 of the new day.
                    CloudSqlMisc.CurrentDiagnosticDate = DateTime.Today;
                    CloudSqlMisc.DailyRequestCount = 0;
                    if (CloudSqlMisc.DiagnosticOutputDirectory != null) {
                        // The file name is the date as yyyy-MM-dd followed by
                        // cloudcommunications.txt.
                        CloudSqlMisc.DiagnosticCloudCommunicationOutputPath = Path.Combine(CloudSqlMisc.DiagnosticOutputDirectory, String.Format("{0:yyyy-MM-dd}cloudcommunications.txt", CloudSqlMisc.CurrentDiagnosticDate));
                    }
                }
                CloudSqlMisc.DailyRequestCount++;
                // Copied to locals under the lock so a request and its response are logged with
                // the same number and file, even if another request rolls the date over meanwhile.
                currentRequestNumber = CloudSqlMisc.DailyRequestCount;
                diagnosticPath = CloudSqlMisc.DiagnosticCloudCommunicationOutputPath;
            } finally {
                CounterSemaphore.Release();
            }
            SQLResult returnValue = new SQLResult();

            // This is just for tracking what function is being worked on.
            string methodName = "sql";

            // construct the CloudSql I object.
            string postArgNames = "";
            string postDirections = "";
            string postTypes = "";
            string postCode = CommandText;
            List<string> postArgValues = new List<string>();

            // If the CommandText is not set
            if (postCode == null) throw new InvalidOperationException("ExecuteHttpAsync cannot be run when CommandText isn't set");
            
            // If the CommandText looks like a procedure, we should always format it the same way
            if (CloudSqlMisc.rgxWordForm.IsMatch(postCode)) {
                // Simplify tracking what is posted
                methodName = postCode;

                // Write a call line
                postCode = String.Format("CALL `{0}`(", postCode);
                // Arguments follow the order of the Parameters list. For CommandText proc with
                // Parameters named a and b the text becomes "CALL `proc`(a, b);", and with none it
                // is "CALL `proc`();".
                for (int i = 0; i < Parameters.Count; i++) {
                    postCode += Parameters[i].Name;
                    if (i < Parameters.Count - 1)
                        postCode += ", ";
                }
                postCode += ");";
            } else {
                // Otherwise, find a name for tracking.
                Match rgx_mtch = CloudSqlMisc.rgxCall.Match(postCode);
                // methodName only labels log entries and notes; if the call, function and word
                // patterns all fail it stays "sql".
                if (rgx_mtch.Success) {
                    methodName = rgx_mtch.Groups[1].Value;
                } else {
                    rgx_mtch = CloudSqlMisc.rgxFunction.Match(postCode);
                    if (rgx_mtch.Success) {
                        methodName = rgx_mtch.Groups[1].Value;
                    } else {
                        rgx_mtch = CloudSqlMisc.rgxWord.Match(postCode);
                        if (rgx_mtch.Success) {
                            methodName = rgx_mtch.Groups[1].Value;
                        }
                    }
                }
            }

            // Track the Parameters used in the query.
            Dictionary<string, CloudSqlParameter> uploadingParameterList = new Dictionary<string, CloudSqlParameter>();
            // Only parameters whose names rgxName finds in the final text are sent, each once
            // however often it appears. Entries in Parameters that the text never mentions are not
            // uploaded. This same dictionary later receives output values by name.
            foreach (Match m in CloudSqlParameter.rgxName.Matches(postCode)) {
                // Ignore this match until we find a parameter for it
                if (!uploadingParameterList.ContainsKey(m.Value)) {

                    // Look for the options within the list that match this parameter.
                    CloudSqlParameter lookedupValue = null;
                    for (int i = 0; i < Parameters.Count; i++) {
                        // Names are compared ordinally and case-sensitively, so a Parameter named
                        // "id" does not satisfy "Id" in the text.
                        if (m.Value.Equals(Parameters[i].Name)) {
                            if (lookedupValue == null) {
                                lookedupValue = Parameters[i];
                            } else {
                                // If two parameters exist with the same name, we should throw an exception.
                                throw new InvalidOperationException("Only one parameter of each parameter name should be added to the CloudSqlCommand.");
                            }
                        }
                    }

                    // Store found parameter as a value in the dictionary, and ensure clients add the parameter they need.
                    uploadingParameterList[m.Value] = lookedupValue ?? throw new InvalidOperationException(String.Format("No CloudSqlParameter is included for {0}", m.Value));
                }
            }

            // Form the argNames and parameters to send to the cloud.
            int j = 0;
            // argNames and directions are ';'-separated and follow the same order as the values.
            // Each value goes in its own field (argValues0, argValues1, ...), so a value may
            // itself contain ';'.
            foreach (KeyValuePair<string, CloudSqlParameter> kvp in uploadingParameterList) {
                // Every referenced parameter is validated before anything is sent, so one bad
                // parameter aborts the whole request with its ErrorMessage.
                if (!kvp.Value.IsValid()) {
                    // Throw exceptions for bad data
                    throw new CloudSqlException(kvp.Value.ErrorMessage);
                }

                // Forming the argNames
                if (j > 0) {
                    postArgNames += ";"; // Forming a semi-colon seperated list
                    postDirections += ";";
                }
                postTypes += kvp.Value.MySqliType;
                postArgNames += kvp.Value.Name;
                postArgValues.Add(kvp.Value.StringValue);
                postDirections += (int)kvp.Value.Direction;
                j++;
            }

            // If the query attempts to communicate without using SSL, we should throw an exception unless it's a system time query.
            if (!Connection.UseSSL && !CommandText.Equals("SELECT UTC_TIMESTAMP();") && !CommandText.Equals("SELECT 1;")) {
                // Without SSL, only the exact texts "SELECT UTC_TIMESTAMP();" and "SELECT 1;" may
                // be sent, and the match is case- and whitespace-sensitive. This runs before the
                // connection is opened, so a refused request opens nothing.
                throw new CloudSqlException($"Made a non-SSL request with `{CommandText}`");
            }

            // Here we'll try to catch Http response errors.
            try {
               
                // Only a connection this command created is opened here and then closed in the
                // finally below; a caller's connection is used in whatever state it is.
                if (isOwnConnection) {
                    await Connection.OpenAsync(true).ConfigureAwait(false);
                }
                                

                // Put the query in a dictionary.
                Dictionary<string, string> postdata = new Dictionary<string, string>{
                    {"action", "SQL" },
                    {"code" , postCode },
                    {"argNames", postArgNames },
                };
                for (int i = 0; i < postArgValues.Count; i++) {
                    // The suffix is the value's position in argNames, starting at 0.
                    postdata.Add("argValues" + i.ToString(), postArgValues[i]);
                }
                postdata.Add("directions", postDirections);
                postdata.Add("types", postTypes);

                // Send password if set, and only over SSL
                if (Connection.Password != null && Connection.UseSSL) {
                    // Password and username are left out entirely when null, not sent empty.
                    postdata.Add("password", Connection.Password);
                }

                // Optionally send username
                if (Connection.Username != null) {
                    postdata.Add("username", Connection.Username);
                }

                // Request and response are separate entries, each written under the static file
                // lock. Entries from other requests can fall between them, which is why both carry
                // the request number.
                if (diagnosticPath != null) {
                    await FileSemaphore.WaitAsync().ConfigureAwait(false);
                    try {
                        using (StreamWriter sw = new StreamWriter(diagnosticPath, true)) {
                            await sw.WriteAsync($"Request ({methodName}, {currentRequestNumber}, {Connection.WebAddress}):\n").ConfigureAwait(false);
                            await sw.WriteAsync(PostDataToString(postdata, true) + "\n\n");
                        }
                    } finally {
                        FileSemaphore.Release();
                    }
                }

                // Transform the query into a urlencoded string
                //   This also does the work to escape characters that have meaning
                //   within the http part of the URL.
                HttpResponseMessage result = null;
                try {
                    // PostDataToString leaves only ASCII, so the UTF-8 content encoding does not
                    // change the body.
                    result = await CloudSqlMisc.Client.PostAsync(Connection.WebAddress, new StringContent(PostDataToString(postdata), Encoding.UTF8, "application/x-www-form-urlencoded")).ConfigureAwait(false);
                } catch (UriFormatException e) {
                    // The address is appended so the message shows which WebAddress could not be
                    // parsed.
                    throw new CloudSqlException(e.Message + "\nuri: " + Connection.WebAddress, e);
                } catch (HttpRequestException e) {
                    // Only these two dropped-connection messages get one more attempt with the
                    // same fields. A second failure, or any other HttpRequestException, reaches
                    // the outer catch and becomes a CloudSqlException.
                    if (e.Message.Contains("closed unexpectedly") || e.Message.Contains("expected to be kept alive was closed by the server")) {
                        result = await CloudSqlMisc.Client.PostAsync(Connection.WebAddress, new StringContent(PostDataToString(postdata), Encoding.UTF8, "application/x-www-form-urlencoded")).ConfigureAwait(false);
                    } else {
                        throw;
                    }
                }

                if (result == null) throw new CloudSqlException("Returned result is null");
                // Any status other than 200, including other 2xx codes, is noted and then fails
                // the call.
                if (result.StatusCode != HttpStatusCode.OK) {
                    // Store notes about this status code.
                    CloudSqlMisc.AddNote("Returned status code of " + ((int)result.StatusCode).ToString());
                }

                // If there is an HTTP error, deal with it.
                if (result.StatusCode != HttpStatusCode.OK) throw new CloudSqlException("Returned status code of "+((int)result.StatusCode).ToString());

                // The raw bytes are kept so the log shows exactly what arrived. The parse below
                // decodes them as ASCII, where bytes above 127 become '?', so other characters
                // must arrive as ~#n; escapes.
                byte[] byteResult = await result.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                if (diagnosticPath != null) {
                    await FileSemaphore.WaitAsync().ConfigureAwait(false);
                    try {
                        using (FileStream fsIn = new FileStream(diagnosticPath, FileMode.Append, FileAccess.Write)) {
                            // Write the results
                            byte[] dhead = Encoding.UTF8.GetBytes($"Response ({methodName}, {currentRequestNumber})\n");
                            await fsIn.WriteAsync(dhead, 0, dhead.Length).ConfigureAwait(false);
                            await fsIn.WriteAsync(byteResult, 0, byteResult.Length).ConfigureAwait(false);
                            dhead = Encoding.UTF8.GetBytes("\n\n");
                            await fsIn.WriteAsync(dhead, 0, dhead.Length).ConfigureAwait(false);
                        }
                    } finally {
                        FileSemaphore.Release();
                    }
                }

                // Read the results.
                using (StringReader sr = new StringReader(Encoding.ASCII.GetString(byteResult))) {
                    XmlSchemaSet sc = new XmlSchemaSet();
                    using (StringReader xsd = new StringReader(global::CloudSql.Properties.Resources.ResultXSD)) {
                        using (XmlReader xsdReader = XmlReader.Create(xsd)) {
                            // This namespace must equal the targetNamespace of the ResultXSD
                            // resource, otherwise Add throws.
                            sc.Add("https://cloud.gartetro.com.au", xsdReader);
                            XmlReaderSettings settings = new XmlReaderSettings {
                                ValidationType = ValidationType.Schema,
                                Schemas = sc
                            };
                            // Throwing here aborts the read at the first schema violation, and the
                            // message carries the whole reply as text.
                            settings.ValidationEventHandler += delegate (object s, ValidationEventArgs e) {
                                throw new CloudSqlException("Invalid response received:\n\"" + Encoding.ASCII.GetString(byteResult) + "\"", e.Exception);
                            };
                            try {
                                using (XmlReader reader = XmlReader.Create(sr/* The result string*/, settings)) {
                                                                        
                                    // When a parameter or datum element has no text, the extra
                                    // Read has already moved onto the next node. This flag makes
                                    // the loop examine that node without reading again; otherwise
                                    // that node, often the next datum or record, would be skipped.
                                    bool mustMoveNext = false;
                                    // Read through the XML document
                                    while (mustMoveNext || reader.Read()) {
                                        mustMoveNext = false;

                                        // Only check for Element type nodes.
                                        if (reader.NodeType == XmlNodeType.Element) {
                                            // cloud?
                                            if (reader.LocalName.Equals("cloud")) {
                                                // Read the attributes for <cloud>
                                                while (reader.MoveToNextAttribute()) {
                                                    // rows_affected?
                                                    if (reader.LocalName.Equals("rows_affected")) {
                                                        // Stays 0 when the attribute is absent; a
                                                        // non-integer value makes int.Parse throw.
                                                        returnValue.RowsAffected = int.Parse(reader.Value);
                                                    }
                                                }
                                                reader.MoveToElement(); // Go back to <cloud>
                                            } else     // error?
                                            if (reader.LocalName.Equals("error")) {
                                                    // An error element always ends the call with its
                                                    // text, after one more escape layer is removed; an
                                                    // empty error gives "Error unknown".
                                                    reader.Read();
                                                    if (reader.NodeType == XmlNodeType.Text) {
                                                        throw new CloudSqlException(UnescapeXML(reader.Value));
                                                    } else {
                                                        throw new CloudSqlException("Error unknown");
                                                    }
                                            } else // parameter?
                                                if (reader.LocalName.Equals("parameter")) {
                                                // The output value is written back to the uploaded
                                                // CloudSqlParameter of that name; a name that was
                                                // not uploaded throws KeyNotFoundException. Both a
                                                // missing text and isNull="true" give null.
                                                string parameterValue = null;
                                                string parameterName = null;
                                                bool isNull = false;
                                                while (reader.MoveToNextAttribute()) {
                                                    if (reader.LocalName.Equals("name")) {
                                                        parameterName = reader.Value;
                                                    }
                                                    if (reader.LocalName.Equals("isNull") && reader.Value.Equals("true")) {
                                                        isNull = true;
                                                    }
                                                    
                                                }
                                                reader.MoveToElement();
                                                reader.Read();
                                                if (reader.NodeType == XmlNodeType.Text) {
                                                    parameterValue = UnescapeXML(reader.Value);
                                                } else {
                                                    mustMoveNext = true;
                                                }
                                                if (isNull) {
                                                    parameterValue = null;
                                                }
                                                uploadingParameterList[parameterName].StringValue = parameterValue;
                                            } else // record_set?
                                                        if (reader.LocalName.Equals("record_set")) {
                                                // Fields and Results always grow together, so index
                                                // i in one describes the same record set in the
                                                // other.
                                                returnValue.Fields.Add(new Dictionary<object, Field>());
                                                returnValue.Results.Add(new List<Dictionary<object, object>>());
                                            } else // record?
                                                           if (reader.LocalName.Equals("record")) {
                                                // A record belongs to the latest record_set, so one
                                                // must already have been read.
                                                returnValue.Results[returnValue.Results.Count - 1].Add(new Dictionary<object, object>());
                                            } else // field?
                                                               if (reader.LocalName.Equals("field")) {
                                                Field f = new Field();
                                                while (reader.MoveToNextAttribute()) {
                                                    if (reader.LocalName.Equals("name")) {
                                                        f.Name = reader.Value;
                                                    } else if (reader.LocalName.Equals("binary")) {
                                                        f.IsBinary = reader.Value.Equals("true");
                                                    } else if (reader.LocalName.Equals("unsigned")) {
                                                        f.IsUnsigned = reader.Value.Equals("true");
                                                    } else if (reader.LocalName.Equals("ord")) {
                                                        f.Ord = int.Parse(reader.Value);
                                                    } else if (reader.LocalName.Equals("type")) {
                                                        // Enum.Parse accepts a member name or a number, so
                                                        // the server's value must map onto MysqliTypeEnum.
                                                        f.HttpType = (MysqliTypeEnum)Enum.Parse(typeof(MysqliTypeEnum), reader.Value);
                                                    }
                                                }
                                                reader.MoveToElement();
                                                // Each field is stored twice, under its name
                                                // (string) and its ord (int), so lookups work by
                                                // either key. A repeated name or ord within one
                                                // record set makes Add throw.
                                                returnValue.Fields[returnValue.Fields.Count - 1].Add(f.Name, f);
                                                returnValue.Fields[returnValue.Fields.Count - 1].Add(f.Ord, f);
                                            } else // datum?
                                                                   if (reader.LocalName.Equals("datum")) {
                                                // The datum's name must match a field of the current
                                                // record set; its ord and the cast type are both
                                                // looked up there.
                                                string datumIdentifier = null;
                                                object datumValue = null;
                                                bool isNull = false;
                                                while (reader.MoveToNextAttribute()) {
                                                    if (reader.LocalName.Equals("name")) {
                                                        datumIdentifier = UnescapeXML(reader.Value);
                                                    }
                                                    if (reader.LocalName.Equals("isNull") && reader.Value.Equals("true")) {
                                                        isNull = true;
                                                    }
                                                }
                                                reader.MoveToElement();
                                                reader.Read();
                                                if (reader.NodeType == XmlNodeType.Text) {
                                                    datumValue = CastFieldValue(returnValue.Fields, returnValue.Results.Count - 1, datumIdentifier, reader.Value);
                                                } else {
                                                    // For example, an empty string column keeps ""
                                                    // instead of turning into DBNull.
                                                    if (isNull==false) {
                                                        //This gets around cases where es:datum is empty, but DBNull versions aren't.
                                                        datumValue = CastFieldValue(returnValue.Fields, returnValue.Results.Count - 1, datumIdentifier, "");
                                                    }
                                                    mustMoveNext = true; // We have to move forward when there's no text!
                                                }
                                                // SQL NULL reaches callers as DBNull.Value, as in
                                                // ADO.NET.
                                                if (datumValue == null) {
                                                    datumValue = DBNull.Value;
                                                }
                                                // Added to the last record of the last set under
                                                // both the name and the field's ord, mirroring
                                                // Fields.
                                                returnValue.Results[returnValue.Results.Count - 1][returnValue.Results[returnValue.Results.Count - 1].Count - 1].Add(datumIdentifier, datumValue);
                                                returnValue.Results[returnValue.Results.Count - 1][returnValue.Results[returnValue.Results.Count - 1].Count - 1].Add(returnValue.Fields[returnValue.Fields.Count - 1][datumIdentifier].Ord, datumValue);
                                            }
                                        }
                                    }
                                }
                            } catch (XmlException e) {
                                // XmlException is noted and rethrown unwrapped, because the outer
                                // catch wraps only HttpRequestException.
                                CloudSqlMisc.AddNote("XmlException occurred for {0}: \"{1}\"", methodName, e.Message);
                                throw;
                            }
                        }
                    }
                }
            
            } catch (HttpRequestException e) {
                throw new CloudSqlException(e.Message, e);
            } finally {
                // Runs after success or any exception inside the try, so an own connection is
                // closed either way.
                if (isOwnConnection)
                    Connection.Close();
            }

            return returnValue;
        }

        private object CastFieldValue(List<Dictionary<object, Field>> fields, int recordSetIndex, object fieldIndex, string value)
        {
            // The conversion depends on the Type of the matching field, so fields must be read
            // before their data.
            Type fieldType = fields[recordSetIndex][fieldIndex].Type;
            if (fieldType.Equals(typeof(byte[]))) {
                // Base64 skips UnescapeXML because its alphabet has no '&' or '~'; invalid Base64
                // throws FormatException.
                return Convert.FromBase64String(value);
            }

            value = UnescapeXML(value);

            return CloudSqlMisc.TypeParse(value, fieldType);
        }

        /// <summary>
        /// Removes a second layer of escaping from text that XmlReader has already decoded once, so
        /// raw "&amp;amp;lt;" arrives here as "&amp;lt;" and becomes "&lt;". It also turns
        /// "~tilde;" into "~", and "~#n;" into the char with decimal code n (0 to 255), e.g.
        /// "~#65;" gives "A".
        /// </summary>
        private static string UnescapeXML(string escaped)
        {
            string rvalue = "";
            for (int i = 0; i < escaped.Length; i++) {
                string tnow = escaped.Substring(i);
                if (tnow.StartsWith("&amp;")) {
                    rvalue += "&";
                    // Each skip is the entity length minus one, since the loop's i++ adds the last
                    // step; "&amp;" is 5 chars, so i moves by 4.
                    i += 4;
                } else if (tnow.StartsWith("&quot;")) {
                    rvalue += "\"";
                    i += 5;
                } else if (tnow.StartsWith("&lt;")) {
                    rvalue += "<";
                    i += 3;
                } else if (tnow.StartsWith("&gt;")) {
                    rvalue += ">";
                    i += 3;
                } else if (tnow.StartsWith("&#039;")) {
                    rvalue += "'";
                    i += 5;
                } else if (tnow.StartsWith("~tilde;")) {
                    rvalue += "~";
                    i += 6;
                } else if (tnow.StartsWith("~#")) {
                    // safter is relative to tnow, so the digits start at i + 2 and are safter - 2
                    // chars long. For "~#65;" safter is 4, the digits are "65", and i += 4 plus
                    // the loop step lands just past the ';'. With no ';' the length goes negative
                    // and Substring throws; a number over 255 makes byte.Parse throw.
                    int safter = tnow.IndexOf(';');
                    rvalue += ((char)byte.Parse(escaped.Substring(i + 2, safter - 2))).ToString();
                    i += safter;
                } else {
                    rvalue += escaped.Substring(i, 1);
                }
            }
            return rvalue;
        }

    }
}
