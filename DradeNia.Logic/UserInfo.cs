/*
 * Sends device-scoped and user-scoped updates to a remote SQL service through three
 * stored-procedure calls, each built the same way. A CloudSqlCommand is given positional
 * parameters and the machine id from Misc.GetComputerId is hashed with SHA-512. For user-scoped
 * calls the user name is both hashed and passed through AESWriter.Encode with the SiteLicence
 * setting. The command runs on a thread-pool task, and then the @pSuccess output parameter is read
 * by its index and mapped to a return of 1 or an exception. Each method creates its own connection
 * and command and shares no state beyond SettingsConfig.Settings.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using CloudSql;

using System.Security.Cryptography;
using MiraRen;
using System.Data;

namespace DradeNia.Logic
{
    /// <summary>
    /// No fields or state. Every method either returns 1 or throws, so callers can treat a
    /// completed await as success.
    /// </summary>
    public static class UserInfo
    {
        public static async Task<int> UpdateEncryptedBPSettingAsync(SettingsConfig.SettingsEnum setting, string value)
        {
            bool isDeviceSetting = true;
            if(setting == SettingsConfig.SettingsEnum.PreferredX || setting == SettingsConfig.SettingsEnum.PreferredY)
            {
                isDeviceSetting = false;
            }

            CloudSqlConnection cnn = new CloudSqlConnection("https://online.service.example/");
            CloudSqlCommand cmd = new CloudSqlCommand() {
                Connection = cnn,
                CommandText = 
                    "CALL `UpdateEncryptedBPSetting`(@pDeviceHash, @pUserHash, @pUser, @pSetting, @pValue, @pHash, @pDateTime, @pDateTimeOffset, @pSuccess)" };
            UTF8Encoding encoding = new UTF8Encoding();
            using SHA512 hasher = new SHA512CryptoServiceProvider();

            // SHA-512 always yields 64 bytes, which matches the fixed Binary size of 64 used here
            // and for the user and setting hashes.
            cmd.Parameters.Add(new CloudSqlParameter("@pDeviceHash",CloudSqlDbType.Binary, 64) {
                Value = hasher.ComputeHash(Misc.GetComputerId(false))
            });
            // Added without a value so the parameter positions stay fixed whether or not the user
            // branch below fills it in.
            cmd.Parameters.Add(new CloudSqlParameter("@pUserHash", CloudSqlDbType.Binary, 64));
            // 48*6 declares a size of 288 bytes for the encoded user name.
            cmd.Parameters.Add(new CloudSqlParameter("@pUser", CloudSqlDbType.VarBinary, 48*6));
            // isDeviceSetting is false only for the two per-user settings, and only then are
            // @pUserHash and @pUser given values.
            if (!isDeviceSetting)
            {
                // Indexes 1 and 2 are @pUserHash and @pUser only because of the Add order above;
                // inserting a parameter before them would fill the wrong ones.
                cmd.Parameters[1].Value = hasher.ComputeHash(encoding.GetBytes(InstallationSite.GetUserName()));
                // Here and for @pValue, the SiteLicence setting converted by Misc.hex2bin is the
                // third argument to AESWriter.Encode, so both are encoded with the same value.
                cmd.Parameters[2].Value = AESWriter.Encode(encoding.GetBytes(InstallationSite.GetUserName()), false, Misc.hex2bin(SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence].ToString()));
            }
            cmd.Parameters.Add(new CloudSqlParameter("@pSetting", CloudSqlDbType.VarChar, 15) { Value = setting.ToString() });
            // A null value is encoded as the empty string rather than throwing.
            cmd.Parameters.Add(new CloudSqlParameter("@pValue",CloudSqlDbType.VarBinary,48*6) { Value = AESWriter.Encode(encoding.GetBytes(value ?? string.Empty), false, Misc.hex2bin(SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence].ToString())) });
            cmd.Parameters.Add(new CloudSqlParameter("@pHash", CloudSqlDbType.Binary, 64) { Value = hasher.ComputeHash(encoding.GetBytes(setting.ToString())) });
            cmd.Parameters.Add(new CloudSqlParameter("@pDateTime", CloudSqlDbType.DateTime, 8) { Value = DateTime.UtcNow });
            // DateTime.UtcNow is read again here, so this offset and @pDateTime come from two
            // separate clock reads.
            cmd.Parameters.Add(new CloudSqlParameter("@pDateTimeOffset", CloudSqlDbType.SmallInt, 8) { Value = CloudSqlMisc.GetDateTimeOffset(DateTime.UtcNow) });
            // The procedure's status comes back through this output parameter, which is read after
            // execution.
            cmd.Parameters.Add(new CloudSqlParameter("@pSuccess", CloudSqlDbType.Bit, 8) { Direction = ParameterDirection.Output, Value = 0 });

            try
            {
                // ExecuteNonQuery is synchronous, so it runs on a thread-pool task; its row count
                // is discarded and the outcome is taken only from @pSuccess.
                await Task.Run(delegate () {
                    return cmd.ExecuteNonQuery();
                });
            }
            catch
            {
                throw;
            }

            // Index 8 is @pSuccess, the ninth parameter added. The unboxing cast needs the
            // provider to return a boxed sbyte; any other boxed type raises InvalidCastException.
            // Status 1 returns 1, 0 and -1 raise CloudSqlException, and anything else raises a
            // plain Exception.
            switch ((sbyte)cmd.Parameters[8].Value)
            {
                case 0:
                    throw new CloudSqlException("The supplied parameters were invalid");
                case -1:
                    throw new CloudSqlException("The current device is not registered");
                case 1:
                    return 1;
                default:
                    throw new Exception("something went wrong");
            }
        }

        public static async Task<int> UpdateBPSettingAsync(SettingsConfig.SettingsEnum setting, string value)
        {
            bool isDeviceSetting = true;
            if (setting == SettingsConfig.SettingsEnum.PreferredX || setting == SettingsConfig.SettingsEnum.PreferredY)
            {
                isDeviceSetting = false;
            }

            CloudSqlConnection cnn = new CloudSqlConnection("https://online.service.example/");
            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = cnn,
                CommandText =
                    "CALL `UpdateBPSetting`(@pDeviceHash, @pUserHash, @pUser, @pSetting, @pValue, @pDateTime, @pDateTimeOffset, @pSuccess)"
            };
            UTF8Encoding encoding = new UTF8Encoding();
            using SHA512 hasher = new SHA512CryptoServiceProvider();

            cmd.Parameters.Add(new CloudSqlParameter("@pDeviceHash", CloudSqlDbType.Binary, 64)
            {
                Value = hasher.ComputeHash(Misc.GetComputerId(false))
            });
            cmd.Parameters.Add(new CloudSqlParameter("@pUserHash", CloudSqlDbType.Binary, 64));
            cmd.Parameters.Add(new CloudSqlParameter("@pUser", CloudSqlDbType.VarBinary, 48 * 6));
            if (!isDeviceSetting)
            {
                cmd.Parameters[1].Value = hasher.ComputeHash(encoding.GetBytes(InstallationSite.GetUserName()));
                cmd.Parameters[2].Value = AESWriter.Encode(encoding.GetBytes(InstallationSite.GetUserName()), false, Misc.hex2bin(SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence].ToString()));
            }
            cmd.Parameters.Add(new CloudSqlParameter("@pSetting", CloudSqlDbType.VarChar, 15) { Value = setting.ToString() });
            // The declared size here is 9 bytes, compared with 288 for the encoded value; a null
            // value makes Encoding.GetBytes throw ArgumentNullException before any call is made.
            cmd.Parameters.Add(new CloudSqlParameter("@pValue", CloudSqlDbType.VarBinary, 9) { Value = encoding.GetBytes(value) });
            cmd.Parameters.Add(new CloudSqlParameter("@pDateTime", CloudSqlDbType.DateTime, 8) { Value = DateTime.UtcNow });
            cmd.Parameters.Add(new CloudSqlParameter("@pDateTimeOffset", CloudSqlDbType.SmallInt, 8) { Value = CloudSqlMisc.GetDateTimeOffset(DateTime.UtcNow) });
            cmd.Parameters.Add(new CloudSqlParameter("@pSuccess", CloudSqlDbType.Bit, 8) { Direction = ParameterDirection.Output, Value = 0 });

            try
            {
                await Task.Run(delegate () {
                    return cmd.ExecuteNonQuery();
                });
            }
            catch
            {
                throw;
            }

            // Without @pHash, @pSuccess is the eighth parameter, at index 7.
            switch ((sbyte)cmd.Parameters[7].Value)
            {
                case 0:
                    throw new CloudSqlException("The supplied parameters were invalid");
                case -1:
                    throw new CloudSqlException("The current device is not registered");
                case 1:
                    return 1;
                default:
                    throw new Exception("Something went wrong");
            }
        }

        /// <summary>
        /// Records a click for the current device and user; unlike the setting methods, it always
        /// supplies the user hash and the encoded user name.
        /// </summary>
        public static async Task<int> AddDradeNiaClickAsync()
        {
            CloudSqlConnection cnn = new CloudSqlConnection("https://online.service.example/");
            CloudSqlCommand cmd = new CloudSqlCommand()
            {
                Connection = cnn,
                CommandText =
                    "CALL `AddDradeNiaClick`(@pDeviceHash, @pUserHash, @pUser, @pDateTime, @pDateTimeOffset, @pSuccess)"
            };
            UTF8Encoding encoding = new UTF8Encoding();
            using SHA512 hasher = new SHA512CryptoServiceProvider();

            cmd.Parameters.Add(new CloudSqlParameter("@pDeviceHash", CloudSqlDbType.Binary, 64)
            {
                Value = hasher.ComputeHash(Misc.GetComputerId(false))
            });
            cmd.Parameters.Add(new CloudSqlParameter("@pUserHash", CloudSqlDbType.Binary, 64) { Value = hasher.ComputeHash(encoding.GetBytes(InstallationSite.GetUserName())) });
            cmd.Parameters.Add(new CloudSqlParameter("@pUser", CloudSqlDbType.VarBinary, 48 * 6) { Value = AESWriter.Encode(encoding.GetBytes(InstallationSite.GetUserName()), false, Misc.hex2bin(SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence].ToString())) });
            cmd.Parameters.Add(new CloudSqlParameter("@pDateTime", CloudSqlDbType.DateTime, 8) { Value = DateTime.UtcNow });
            cmd.Parameters.Add(new CloudSqlParameter("@pDateTimeOffset", CloudSqlDbType.SmallInt, 8) { Value = CloudSqlMisc.GetDateTimeOffset(DateTime.UtcNow) });
            cmd.Parameters.Add(new CloudSqlParameter("@pSuccess", CloudSqlDbType.Bit, 8) { Direction = ParameterDirection.Output, Value = 0 });

            try
            {
                await Task.Run(delegate () {
                    return cmd.ExecuteNonQuery();
                });
            }
            catch
            {
                throw;
            }

            // @pSuccess is at index 5 here. Besides the shared codes, -2 raises a
            // CloudSqlException saying a click was already recorded for this machine and user at
            // the given datetime.
            switch ((sbyte)cmd.Parameters[5].Value)
            {
                case 0:
                    throw new CloudSqlException("The supplied parameters were invalid");
                case -1:
                    throw new CloudSqlException("The current device is not registered");
                case -2:
                    throw new CloudSqlException("A click on the machine and user already occurred at the specified datetime");
                case 1:
                    return 1;
                default:
                    throw new Exception("something went wrong");
            }
        }
    }
}
