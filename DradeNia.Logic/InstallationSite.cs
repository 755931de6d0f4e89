/*
 * Collects the details of an installation site (contact person, site name, OS, hardware id,
 * machine name and install time) and registers the site or this device with a remote SQL service
 * through CloudSql commands. The device is identified to the server by the SHA-512 hash of the
 * bytes from Misc.GetComputerId(false), a site licence by the hash of its hex2bin conversion, and
 * an email by the hash of its UTF-8 bytes. The registration methods call stored procedures and
 * turn the sbyte output code into a return or an exception, through CheckResult or an inline
 * switch. Methods that read the licence from SettingsConfig.Settings refresh the settings first
 * with CheckSettings and LoadSettings. RegisterInstallationSite falls back to
 * RegisterDeviceWithSite when the site already exists, and CheckIfDeviceIsRegistered wraps
 * RegisterDeviceWithSite and records the outcome in SettingsConfig.IsRegistered.
 */
using System;
using System.Threading.Tasks;

using System.Text;
using System.Security.Cryptography;

using System.Data;
using Microsoft.VisualBasic.Devices;			// PC Performance Information

using CloudSql;
using MiraRen;
using static MiraRen.Misc;
using System.Text.RegularExpressions;

namespace DradeNia.Logic
{
    /// <summary>
    /// Records installation site details such as contact person details, registration date, machine name, OS and hardware id.
    /// </summary>
    public class InstallationSite
    {
        #region Nested Exception Class(es)

        /// <summary>
        /// InstallationSite-specific exception.
        /// </summary>
        public class InstallationSiteException : Exception
        {
            /// <summary>
            /// Default constructor.
            /// </summary>
            public InstallationSiteException()
            {
            }

            /// <summary>
            /// Message-initializing constructor.
            /// </summary>
            public InstallationSiteException(string message) : base(message)
            {
            }

            /// <summary>
            /// Message- and inner exception-initializing constructor.
            /// </summary>
            public InstallationSiteException(string message, Exception inner) : base(message, inner)
            {
            }
        }

        #endregion Nested Exception Class(es)


        #region Constructors

        /// <summary>
        /// Builds an empty placeholder with DateInstalled at DateTime.MinValue; nothing is
        /// validated or read from the machine, and SiteLicence stays null.
        /// </summary>
        public InstallationSite()
        {
            ContactDetails = new Contact();
            MachineName = "";
            OS = "";
            HardwareID = "";
            SiteName = "";
            DateInstalled = DateTime.MinValue;
        }

        /// <summary>
        /// Validation runs before any machine data is read: the Contact constructor throws
        /// ArgumentException for bad names or email, then the site name is checked, and only when
        /// both pass are the OS, hardware id, time and machine name filled in.
        /// </summary>
        public InstallationSite(
            string firstName, string surname, string phone, string sitename, string email)
        {
            ContactDetails = new Contact(
                firstName, surname, phone, email);  // will handle validation

            try
            {
                ValidateSiteName(sitename);

                SiteName = sitename;
            }
            catch (ArgumentException e)
            {
                throw e;
            }

            // These machine values are captured once at construction, so later changes on the
            // machine are not reflected in this instance.
            OS = GetOS();
            HardwareID = GetHardwareID();
            // Stored in UTC. The registration methods send their own fresh UtcNow, not this value.
            DateInstalled = DateTime.UtcNow;
            MachineName = GetMachineName();
        }

        #endregion Constructors

        #region Properties

        public Contact ContactDetails { get; }
        public string MachineName { get; }
        public string OS { get; }
        /// <summary>
        /// The internal setter lets code in this assembly replace the id after construction;
        /// outside callers can only read it.
        /// </summary>
        public string HardwareID { get; internal set; }
        public string SiteName { get; }
        public DateTime DateInstalled { get; }
        /// <summary>
        /// Null until SetLicence is called; neither constructor sets it, and the registration
        /// methods do not read it.
        /// </summary>
        public string SiteLicence { get; private set; }

        #endregion Properties

        #region Methods

        private static void ValidateSiteName(string sitename)
        {
            // The pattern matches any character that is not an ASCII letter or a space, so "Green
            // Valley" passes while "St. Mary" fails on the '.' and "Site 2" fails on the digit.
            Regex regex = new Regex(@"[^A-Z a-z]");
            // Null and empty are rejected first, so IsMatch is never handed a null string.
            if (string.IsNullOrEmpty(sitename))
            {
                throw new System.ArgumentException("Sitename cannot be null.");
            }
            if (regex.IsMatch(sitename))
            {
                throw new System.ArgumentException("Sitename must only contain alphabetic characters.");
            }
        }

        private static string GetOS()
        {
            // ComputerInfo comes from Microsoft.VisualBasic.Devices; OSFullName gives the full
            // display name of the operating system.
            return new ComputerInfo().OSFullName;
        }

        public static string GetUserName()
        {
            return System.Environment.UserName;
        }

        private static string GetHardwareID()
        {
            // The raw id bytes are read as UTF-8 text. The registration methods hash the same
            // bytes instead, so this HardwareID string is not what the server receives.
            return new UTF8Encoding().GetString(Misc.GetComputerId(false));
        }

        public static string GetMachineName()
        {
            // For a domain account the result has the form "DOMAIN\MACHINE", for example
            // "CORP\PC01"; for a local account UserDomainName equals the machine name, so only
            // "PC01" is returned.
            if (Environment.UserDomainName != Environment.MachineName)
            {
                return Environment.UserDomainName + @"\" + Environment.MachineName;
            }
            else return Environment.MachineName;
        }

        public void SetLicence(string sitelicence)
        {
            SiteLicence = sitelicence;
        }

        /// <summary>
        /// Asks the server's IsBPDeviceRegistered function about this device's hash and returns its
        /// result, narrowed to sbyte and widened to int. Errors from the query propagate to the
        /// caller.
        /// </summary>
        public static async Task<int> DeviceAlreadyRegisteredAsync()
        {
            // A new connection is built on every call from the service address and two null
            // arguments.
            CloudSqlConnection conn = new CloudSqlConnection("https://online.service.example/", null, null);

            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = conn,
                CommandText = "SELECT `IsBPDeviceRegistered`(@pDeviceHash)"
            };

            using SHA512 hash = new SHA512CryptoServiceProvider();

            byte[] computerId = Misc.GetComputerId(false);

            // The size 64 is the SHA-512 digest length in bytes (512 bits / 8).
            cmd.Parameters.Add(new CloudSqlParameter(
                "@pDeviceHash",
                CloudSqlDbType.Binary,
                64)
            {
                Value = hash.ComputeHash(computerId)
            });

            try
            {
                // ExecuteScalar is synchronous; Task.Run moves it off the calling thread. The
                // unboxing cast needs the scalar to arrive as an sbyte, otherwise an
                // InvalidCastException is thrown.
                return await Task.Run(() => (sbyte)cmd.ExecuteScalar());
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The same query as DeviceAlreadyRegisteredAsync, but run on the calling thread.
        /// </summary>
        public static int DeviceAlreadyRegistered()
        {
            CloudSqlConnection conn = new CloudSqlConnection("https://online.service.example/", null, null);

            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = conn,
                CommandText = "SELECT `IsBPDeviceRegistered`(@pDeviceHash)"
            };

            using SHA512 hash = new SHA512CryptoServiceProvider();

            byte[] computerId = Misc.GetComputerId(false);

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pDeviceHash",
                CloudSqlDbType.Binary,
                64)
            {
                Value = hash.ComputeHash(computerId)
            });

            try
            {
                return (sbyte)cmd.ExecuteScalar();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Links this device to the site named by the licence, taken from the argument or, when
        /// that is null, from the settings. Settings are checked and reloaded before anything else,
        /// even when a licence is passed.
        /// </summary>
        public static async Task RegisterDeviceWithSiteAsync(string sitelicence = null)
        {
            // settings validation
            SettingsConfig.CheckSettings();
            if (SettingsConfig.SettingsChanged == true)
            {
                SettingsConfig.LoadSettings();
            }

            CloudSqlConnection conn = new CloudSqlConnection("https://online.service.example/", null, null);

            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = conn,
                CommandText = "CALL `RegisterBPDevice` (@pDeviceHash, @pSiteLicenceHash, @pSuccess)"
            };

            using SHA512 hash = new SHA512CryptoServiceProvider();

            // device id = sha512 hash of computer_UID from hw.dat
            byte[] computerId = Misc.GetComputerId(false);

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pDeviceHash",
                CloudSqlDbType.Binary,
                64)
            {
                Value = hash.ComputeHash(computerId)
            });

            // site licence = sha512 hash of hex-converted site licence string
            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSiteLicenceHash",
                CloudSqlDbType.Binary,
                64));

            // With no argument the licence must come from settings; if it is missing, an
            // InstallationSiteException is thrown before any query is sent.
            if (sitelicence == null)
            {
                object sl;


                SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.SiteLicence, out sl);

                if (sl != null)
                {
                    // The stored value is turned into text, converted by hex2bin and hashed, so
                    // only the hash reaches the server.
                    cmd.Parameters[1].Value = hash.ComputeHash(hex2bin(sl.ToString()));
                }
                else
                {
                    throw new InstallationSiteException("DradeNia site licence not found.");
                }
            }
            else
            {
                cmd.Parameters[1].Value = hash.ComputeHash(hex2bin(sitelicence));
            }

            // Output parameter read back after execution by index 2; the indices 0, 1 and 2 follow
            // the order of the Add calls.
            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSuccess",
                CloudSqlDbType.Bit,
                8)
            {
                Direction = ParameterDirection.Output,
                Value = 0
            });


            try
            {
                await Task.Run(() => cmd.ExecuteNonQuery());
            }
            catch
            {
                throw;
            }


            // The unboxing cast needs the provider to return the output value as an sbyte.
            sbyte result = (sbyte)cmd.Parameters[2].Value;


            // analyse result code from registration stored procedure
            try { CheckResult(result); }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Accepts only strings of exactly 64 characters drawn from 0-9 and lowercase a-f; "ABCD…"
        /// fails the hex check because uppercase letters are outside the class. Failures throw
        /// InstallationSiteException rather than ArgumentException.
        /// </summary>
        private static void ValidateSiteLicence(string sitelicence)
        {
            Regex hexOnly = new Regex(@"[^0-9a-f]");
            if (sitelicence.Length != 64 && sitelicence != null)
            {
                throw new InstallationSiteException("Invalid site licence. Licence must be 64 characters long.");
            }
            if (hexOnly.IsMatch(sitelicence) && sitelicence != null)
            {
                throw new InstallationSiteException("Invalid site licence. Licence must be a valid hex string.");
            }
        }

        /// <summary>
        /// Like RegisterDeviceWithSite, but it only uses the licence stored in settings. When none
        /// is stored it returns without contacting the server; server result codes still go through
        /// CheckResult and can throw.
        /// </summary>
        public static void TryRegisterDevice()
        {
            // settings validation
            SettingsConfig.CheckSettings();
            if (SettingsConfig.SettingsChanged == true)
            {
                SettingsConfig.LoadSettings();
            }

            CloudSqlConnection conn = new CloudSqlConnection("https://online.service.example/", null, null);

            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = conn,
                CommandText = "CALL `RegisterBPDevice` (@pDeviceHash, @pSiteLicenceHash, @pSuccess)"
            };

            using SHA512 hash = new SHA512CryptoServiceProvider();

            // device id = sha512 hash of computer_UID from hw.dat
            byte[] computerId = Misc.GetComputerId(false);

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pDeviceHash",
                CloudSqlDbType.Binary,
                64)
            {
                Value = hash.ComputeHash(computerId)
            });

            // site licence = sha512 hash of hex-converted site licence string
            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSiteLicenceHash",
                CloudSqlDbType.Binary,
                64));

            object sl;
            SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.SiteLicence, out sl);
            if (sl != null)
            {
                cmd.Parameters[1].Value = hash.ComputeHash(hex2bin(sl.ToString()));
            }
            else
            {
                // A missing licence is treated as nothing to do, not as an error.
                return;
            }


            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSuccess",
                CloudSqlDbType.Bit,
                8)
            {
                Direction = ParameterDirection.Output,
                Value = 0
            });


            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }


            sbyte result = (sbyte)cmd.Parameters[2].Value;


            // analyse result code from registration stored procedure
            try { CheckResult(result); }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// A licence passed in is validated before any connection is built; the settings are
        /// checked and reloaded only when no licence is passed.
        /// </summary>
        public static void RegisterDeviceWithSite(string sitelicence = null)
        {
            if (sitelicence != null)
            {
                ValidateSiteLicence(sitelicence);
            }

            CloudSqlConnection conn = new CloudSqlConnection("https://online.service.example/", null, null);

            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = conn,
                CommandText = "CALL `RegisterBPDevice` (@pDeviceHash, @pSiteLicenceHash, @pSuccess)"
            };

            using SHA512 hash = new SHA512CryptoServiceProvider();

            // device id = sha512 hash of computer_UID from hw.dat
            byte[] computerId = Misc.GetComputerId(false);

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pDeviceHash",
                CloudSqlDbType.Binary,
                64)
            {
                Value = hash.ComputeHash(computerId)
            });

            // site licence = sha512 hash of hex-converted site licence string
            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSiteLicenceHash",
                CloudSqlDbType.Binary,
                64));


            if (sitelicence == null)
            {
                // settings validation
                SettingsConfig.CheckSettings();
                if (SettingsConfig.SettingsChanged == true)
                {
                    SettingsConfig.LoadSettings();
                }

                object sl;


                SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.SiteLicence, out sl);

                if (sl != null)
                {
                    cmd.Parameters[1].Value = hash.ComputeHash(hex2bin(sl.ToString()));
                }
                else
                {
                    // Raised before the query runs, so the server is not contacted when no licence
                    // is available.
                    throw new InstallationSiteException(
                        "DradeNia site licence not found. Please check you have entered your site details correctly.");
                }
            }
            else
            {
                cmd.Parameters[1].Value = hash.ComputeHash(hex2bin(sitelicence));
            }


            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSuccess",
                CloudSqlDbType.Bit,
                8)
            {
                Direction = ParameterDirection.Output,
                Value = 0
            });


            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }


            sbyte result = (sbyte)cmd.Parameters[2].Value;


            // analyse result code from registration stored procedure
            try { CheckResult(result); }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Maps the RegisterBPDevice output code: 1 returns, 0 throws CloudSqlException, -1 (site
        /// not found) and -2 (device on another site) throw InstallationSiteException, and any
        /// other value throws a plain Exception. The sbyte from the callers is widened to int.
        /// </summary>
        internal static void CheckResult(int result)
        {
            switch (result)
            {
                case 0: throw new CloudSqlException("Failed to execute stored procedure: RegisterBPDevice"); // failure

                case -1: throw new InstallationSiteException("The installation site could not be found, please check you have the right site licence code."); // installation site not found

                case -2: throw new InstallationSiteException("This device is already registered to a different installation site."); // device already registered

                case 1: return; // success

                default: throw new Exception("something went wrong");
            }
        }

        /// <summary>
        /// Sends this instance's site and contact details to the AddBPSite procedure. Parameters
        /// are added in a fixed order and then filled by index 0 to 7, so reordering the Add calls
        /// would shift every value into the wrong slot.
        /// </summary>
        public async Task RegisterInstallationSiteAsync()
        {
            CloudSqlConnection conn = new CloudSqlConnection("https://online.service.example/", null, null);

            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = conn,
                CommandText = "CALL `AddBPSite`(@pDeviceHash, @pEmail, @pPracticeName, @pContactName, @pPhone, @pRegistrationDate, @pRegistrationDateOffset, @pSuccess)"
            };

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pDeviceHash",
                CloudSqlDbType.Binary,
                64));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pEmail",
                CloudSqlDbType.VarChar,
                256));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pPracticeName",
                CloudSqlDbType.VarChar,
                256));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pContactName",
                CloudSqlDbType.VarChar,
                256));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pPhone",
                CloudSqlDbType.VarChar,
                256));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pRegistrationDate",
                CloudSqlDbType.DateTime,
                8));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pRegistrationDateOffset",
                CloudSqlDbType.SmallInt,
                8));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSuccess",
                CloudSqlDbType.Bit,
                8)
            {
                Direction = ParameterDirection.Output,
                Value = 0
            });


            using SHA512 hash = new SHA512CryptoServiceProvider();

            // device id = sha512 hash of computer_UID from hw.dat
            byte[] computerId = Misc.GetComputerId(false);

            // The same device hash used by the device registration methods, so the server can
            // match this site to the device later.
            cmd.Parameters[0].Value = hash.ComputeHash(computerId);

            cmd.Parameters[1].Value = ContactDetails.Email;
            cmd.Parameters[2].Value = SiteName;
            // First name and surname joined by one space, for example "Ann" and "Lee" become "Ann
            // Lee".
            cmd.Parameters[3].Value = ContactDetails.FirstName + " " + ContactDetails.Surname;
            cmd.Parameters[4].Value = ContactDetails.Phone;
            // The current UTC time at the call, not DateInstalled.
            cmd.Parameters[5].Value = DateTime.UtcNow;
            // The offset comes from a separate DateTime.UtcNow call, which can differ by a tick
            // from the date above.
            cmd.Parameters[6].Value = CloudSqlMisc.GetDateTimeOffset(DateTime.UtcNow);


            try
            {
                await Task.Run(() => cmd.ExecuteNonQuery());
            }
            catch
            {
                throw;
            }


            // In this async version, code -1 (site already registered under the email) throws,
            // while RegisterInstallationSite falls back to registering the device instead.
            switch ((sbyte)cmd.Parameters[7].Value)
            {
                case 0: throw new CloudSqlException("Failed to execute stored procedure: AddBPSite"); // failure

                case -1: throw new CloudSqlException("A site is already registered under the specified email address."); // site already exists

                case -2: throw new InstallationSiteException("Machine ID already registered to another installation site."); // machine id already registered (with a different sitename)

                case 1: return; // success ("SITE_ADDED")

                default: throw new Exception("something went wrong");
            }
        }



        /// <summary>
        /// The synchronous form of RegisterInstallationSite; it differs in handling code -1.
        /// </summary>
        public void RegisterInstallationSite()
        {
            CloudSqlConnection conn = new CloudSqlConnection("https://online.service.example/", null, null);

            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = conn,
                CommandText = "CALL `AddBPSite`(@pDeviceHash, @pEmail, @pPracticeName, @pContactName, @pPhone, @pRegistrationDate, @pRegistrationDateOffset, @pSuccess)"
            };

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pDeviceHash",
                CloudSqlDbType.Binary,
                64));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pEmail",
                CloudSqlDbType.VarChar,
                256));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pPracticeName",
                CloudSqlDbType.VarChar,
                256));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pContactName",
                CloudSqlDbType.VarChar,
                256));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pPhone",
                CloudSqlDbType.VarChar,
                256));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pRegistrationDate",
                CloudSqlDbType.DateTime,
                8));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pRegistrationDateOffset",
                CloudSqlDbType.SmallInt,
                8));

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSuccess",
                CloudSqlDbType.Bit,
                8)
            {
                Direction = ParameterDirection.Output,
                Value = 0
            });


            using SHA512 hash = new SHA512CryptoServiceProvider();

            // device id = sha512 hash of computer_UID from hw.dat
            byte[] computerId = Misc.GetComputerId(false);

            cmd.Parameters[0].Value = hash.ComputeHash(computerId);

            cmd.Parameters[1].Value = ContactDetails.Email;
            cmd.Parameters[2].Value = SiteName;
            cmd.Parameters[3].Value = ContactDetails.FirstName + " " + ContactDetails.Surname;
            cmd.Parameters[4].Value = ContactDetails.Phone;
            cmd.Parameters[5].Value = DateTime.UtcNow;
            cmd.Parameters[6].Value = CloudSqlMisc.GetDateTimeOffset(DateTime.UtcNow);


            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }


            switch ((sbyte)cmd.Parameters[7].Value)
            {
                case 0: throw new CloudSqlException("Failed to execute stored procedure: AddBPSite"); // failure

                // A site with this email already exists, so the device is joined to it through
                // RegisterDeviceWithSite using the licence from settings; any exception from that
                // call propagates.
                case -1: /* site already exists; try registering device instead*/ RegisterDeviceWithSite(); return;

                case -2: throw new InstallationSiteException("Machine ID already registered to another installation site."); // machine id already registered (with a different sitename)

                case 1: return; // success ("SITE_ADDED")

                default: throw new Exception("something went wrong");
            }
        }

        /// <summary>
        /// Fetches the stored password bytes for a site, identified by the SHA-512 hashes of the
        /// email and of the hex-converted licence. The email is hashed exactly as given, so a
        /// change in case or spacing gives a different hash. A null or DBNull result throws
        /// InstallationSiteException.
        /// </summary>
        public static async Task<byte[]> GetDradeNiaPasswordAsync(string email, string sitelicence)
        {
            if (sitelicence != null)
            {
                ValidateSiteLicence(sitelicence);
            }

            CloudSqlConnection conn = new CloudSqlConnection("https://online.service.example/", null, null);

            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = conn,
                CommandText = "SELECT `GetDradeNiaPassword` (@pEmailHash, @pSiteLicenceHash)"
            };

            // The email is UTF-8 encoded before hashing; the licence uses hex2bin instead.
            UTF8Encoding encoder = new UTF8Encoding();
            using SHA512 hash = new SHA512CryptoServiceProvider();

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pEmailHash",
                CloudSqlDbType.Binary,
                64)
            {
                Value = hash.ComputeHash(encoder.GetBytes(email))
            });

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSiteLicenceHash",
                CloudSqlDbType.Binary,
                64)
            {
                Value = hash.ComputeHash(hex2bin(sitelicence))
            });

            object pass;

            try
            {
                // Task.Run with an async delegate unwraps the inner Task, so the await yields the
                // scalar object itself.
                pass =
                    await Task.Run(() => cmd.ExecuteScalarAsync());
            }
            catch
            {
                throw;
            }

            // A non-null result must be a byte array, otherwise the cast throws
            // InvalidCastException.
            if (pass != null && pass != DBNull.Value) return (byte[])pass;
            throw new InstallationSiteException(
                "Unable to retrieve database password. Please ensure your site licence and site email are entered correctly.");
        }

        /// <summary>
        /// The synchronous counterpart of GetDradeNiaPasswordAsync, with the same hashing and
        /// result rules.
        /// </summary>
        public static byte[] GetDradeNiaPassword(string email, string sitelicence)
        {
            if (sitelicence != null)
            {
                ValidateSiteLicence(sitelicence);
            }

            CloudSqlConnection conn = new CloudSqlConnection("https://online.service.example/", null, null);

            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = conn,
                CommandText = "SELECT `GetDradeNiaPassword` (@pEmailHash, @pSiteLicenceHash)"
            };

            UTF8Encoding encoder = new UTF8Encoding();
            using SHA512 hash = new SHA512CryptoServiceProvider();

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pEmailHash",
                CloudSqlDbType.Binary,
                64)
            {
                Value = hash.ComputeHash(encoder.GetBytes(email))
            });

            cmd.Parameters.Add(new CloudSqlParameter(
                "@pSiteLicenceHash",
                CloudSqlDbType.Binary,
                64)
            {
                Value = hash.ComputeHash(hex2bin(sitelicence))
            });

            object pass;

            try
            {
                pass =
                    cmd.ExecuteScalar();
            }
            catch
            {
                throw;
            }

            if (pass != null && pass != DBNull.Value) return (byte[])pass;
            throw new InstallationSiteException(
                "Unable to retrieve database password. Please ensure your site licence and site email are entered correctly.");
        }

        /// <summary>
        /// Checks registration by running RegisterDeviceWithSite with the stored licence. Success
        /// sets SettingsConfig.IsRegistered to true; any exception sets it to false and is shown in
        /// a message box, not rethrown.
        /// </summary>
        public static void CheckIfDeviceIsRegistered()
        {
            Logging.SendNote("Verifying site licence");

            try
            {
                RegisterDeviceWithSite();

                Logging.SendNote("Site verified successfully.");

                SettingsConfig.IsRegistered = true;
            }
            catch (Exception e)
            {
                SettingsConfig.IsRegistered = false;

                Logging.SendNote("Site verification failed");

                // When an inner exception exists, its message is added on a new line so the
                // underlying cause is also visible to the user.
                if (e.InnerException != null)
                    System.Windows.Forms.MessageBox.Show(e.Message + "\n" + e.InnerException.Message + "\n", "DradeNia");
                else
                    System.Windows.Forms.MessageBox.Show(e.Message, "DradeNia");
            }
        }

        #endregion Methods
    }
}
