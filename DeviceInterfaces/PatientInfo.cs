/*
 * Holds patient demographics and normalises values in the setters: empty strings become null,
 * birth dates must be date-only, placeholder race strings become null, and weight is stored in
 * kilograms with a pound view. Subclasses supply per-field Limit rules through the virtual
 * …Validation properties. Validate tests each field against its rule and tries to fix it, and
 * GetJSONValidationRules exposes the same rules as JSON. There are two binary forms. ToBinary
 * writes every field, ID and Title included, after a version byte, and feeds GetHash.
 * DemographicsToBinary and DemographicsFromBinary write and read a version 0 or 1 record that
 * leaves out ID and Title, and both must keep the same field order.
 */
using MiraRen;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace DeviceInterfaces {
    public class PatientInfo {
        /// <summary>
        /// Maps only the empty string to null, so the string setters store null for both null and
        /// "". Whitespace-only strings are kept as they are.
        /// </summary>
        private static string EmptyToNull(string value) {
            switch(value) {
                case "":
                    return null;
                default:
                    return value;
            }
        }

        private string _ID;
        public string ID {
            get { return _ID; }
            set { _ID = EmptyToNull(value); }
        }
        /// <summary>
        /// Each …Validation property returns null here, which Validate and GetJSONValidationRules
        /// treat as no rule for that field. Subclasses override them to add limits.
        /// </summary>
        protected virtual Limit<string> IDValidation {
            get { return null; }
        }
        private string _FirstName;
        public string FirstName {
            get { return _FirstName; }
            set { _FirstName = EmptyToNull(value); }
        }
        protected virtual Limit<string> FirstNameValidation {
            get { return null; }
        }
        private string _LastName;
        public string LastName {
            get { return _LastName; }
            set { _LastName = EmptyToNull(value); }
        }
        protected virtual Limit<string> LastNameValidation {
            get { return null; }
        }
        private string _Title;
        public string Title {
            get { return _Title; }
            set { _Title = EmptyToNull(value); }
        }
        protected virtual Limit<string> TitleValidation {
            get { return null; }
        }
        private DateTime? _BirthDate;
        public DateTime? BirthDate {
            get { return _BirthDate; }
            set {
                if(value == null) {
                    _BirthDate = null;
                    return;
                } else if(value != value.Value.Date) {
                    throw new ArgumentException("Birthdate must be a precise day", "value");
                }
                _BirthDate = value;
            }
        }
        public double? Height { get; set; }
        protected virtual Limit<double> HeightValidation {
            get { return null; }
        }
        public double? WeightKG { get; set; }
        protected virtual Limit<double> WeightKGValidation {
            get { return null; }
        }
        /// <summary>
        /// Derived from WeightKG rather than stored. Setting pounds overwrites WeightKG with the
        /// converted value, and setting null clears it.
        /// </summary>
        public double? WeightLB {
            get { return WeightKG == null ? (double?)null : Conversion.GetConversion(WeightKG.Value, Conversion.UnitType.KG, Conversion.UnitType.LB); }
            set { WeightKG = value == null ? (double?)null : Conversion.GetConversion(value.Value, Conversion.UnitType.LB, Conversion.UnitType.KG); }
        }
        protected virtual Limit<DateTime> BirthDateValidation {
            get { return null; }
        }
        public SmokingEnum? SmokingStatus { get; set; }
        protected virtual Limit<SmokingEnum> SmokingStatusValidation {
            get { return null; }
        }
        public int? PackYears { get; set; }
        protected virtual Limit<int> PackYearsValidation {
            get { return null; }
        }
        public SexEnum? Gender { get; set; }
        /// <summary>
        /// Limit built over Male and Female, which subclasses can return from GenderValidation.
        /// </summary>
        public static readonly Limit<SexEnum> SPECIFIC_GENDER = new EnumLimit<SexEnum>(true, new[] { SexEnum.Male, SexEnum.Female });
        protected virtual Limit<SexEnum> GenderValidation {
            get { return null; }
        }
        private string _Race;
        public string Race {
            get { return _Race; }
            set {
                // Null, empty, any string that parses as an int (such as "3") and "Unknown" in any
                // casing are stored as null. Other text is kept verbatim, spaces included.
                if(value == null || value.Length == 0 || int.TryParse(value, out int number) || string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase))
                    _Race = null;
                else
                    _Race = value;
            }
        }
        protected virtual Limit<string> RaceValidation {
            get { return null; }
        }

        /// <summary>
        /// Subclasses can override this to choose another layout version, which changes the bytes
        /// that GetHash digests.
        /// </summary>
        protected virtual byte[] ToBinary() => _ToBinary();
        /// <summary>
        /// Writes a version byte, then ID, names, title, birth ticks, height, weight, smoking, pack
        /// years and gender, then race. Only the race encoding differs between versions. Version 0
        /// writes the byte of the NationalityEnum that race parses to, or null if it does not
        /// parse, while version 1 writes the string as stored.
        /// </summary>
        protected byte[] _ToBinary(byte version = 1) {
            if(version != 0 && version != 1)
                throw new ArgumentException("'version' parameter must be 0 or 1", "version");

            byte[] returnValue;
            using(var ms = new MemoryStream()) {
                ms.WriteByte(version);
                using(var writer = new BlobWriter(BlobWriter.BlobEncoding.PatientInfoHash, ms, Encoding.UTF8, false)) {
                    writer.WriteNullable(ID);

                    writer.WriteNullable(FirstName);
                    writer.WriteNullable(LastName);
                    writer.WriteNullable(Title);

                    // A missing birth date and a DateTime of tick 0 produce identical bytes and
                    // therefore the same hash.
                    writer.Write(BirthDate == null ? 0 : BirthDate.Value.Ticks);
                    writer.WriteNullable(Height);
                    writer.WriteNullable(WeightKG);
                    writer.WriteNullable(SmokingStatus == null ? (byte?)null : (byte)SmokingStatus);
                    writer.WriteNullable(PackYears);
                    writer.WriteNullable(Gender == null ? (byte?)null : (byte)Gender.Value);
                    if(version == 0) {
                        byte? race = null;
                        if(Race != null && Enum.TryParse(Race, true, out NationalityEnum enumValue))
                            race = (byte)enumValue;
                        writer.WriteNullable(race);
                    } else if(version == 1) {
                        writer.WriteNullable(Race);
                    }
                    returnValue = ms.ToArray();
                }
            }
            return returnValue;
        }
        public void SetRace(Enum value) {
            // Stores the enum member's name, which then passes through the Race setter's
            // filtering, so a member named Unknown ends up as null.
            Race = value == null ? null : value.ToString();
        }

        /// <summary>
        /// A null Race maps back to the enum's Unknown member when TEnum defines one, and to null
        /// otherwise. Other values have spaces removed before a case-insensitive parse, so "native
        /// american" would match a member named NativeAmerican. Text with no matching member gives
        /// null.
        /// </summary>
        public TEnum? GetRace<TEnum>() where TEnum : struct, IConvertible {
            if(Race == null) {
                if(Enum.TryParse("Unknown", true, out TEnum ret))
                    return ret;
                else
                    return null;
            }

            if(Enum.TryParse(Race.Replace(" ", ""), true, out TEnum enumValue))
                return enumValue;

            return null;
        }

        /// <summary>
        /// SHA-512 of ToBinary, so every field ToBinary writes affects the 64-byte result, and
        /// instances with equal fields hash equally.
        /// </summary>
        public byte[] GetHash() {
            using(var sha512 = new SHA512Managed()) {
                return sha512.ComputeHash(ToBinary());
            }
        }

        /// <summary>
        /// Returns false when a field fails its rule and cannot be fixed. invalidFields collects
        /// every field that failed, even when a fix succeeded, so true can come back with flags
        /// set. Fields are changed in place.
        /// </summary>
        public virtual bool Validate(out DemographicEnum invalidFields) {
            var canProceed = true;
            invalidFields = DemographicEnum.None;

            // ID failures are only flagged and block proceeding, because no fix is attempted for
            // ID.
            if(IDValidation != null && !IDValidation.Test(ID)) {
                canProceed = false;
                invalidFields |= DemographicEnum.ID;
            }

            // A required but blank name is filled with a placeholder and flagged without clearing
            // canProceed. The general string check below then tests the placeholder again and may
            // still reject it.
            if(FirstNameValidation != null && FirstNameValidation.IsRequired && string.IsNullOrWhiteSpace(FirstName)) {
                FirstName = "STAT";
                invalidFields |= DemographicEnum.FirstName;
            }

            if(LastNameValidation != null && LastNameValidation.IsRequired && string.IsNullOrWhiteSpace(LastName)) {
                LastName = "TEST";
                invalidFields |= DemographicEnum.LastName;
            }

            // Local function that captures canProceed, so a failure in any field clears the
            // method's result. A failing value is flagged, then passed to Fix only if it is
            // non-null. A null failing value, or a failed fix, leaves the value unchanged and
            // blocks proceeding. Example: if Title fails and Fix rewrites it, Title gets the fixed
            // text and is flagged, and canProceed is untouched.
            string InvalidStrings_ProcessValidation(Limit<string> validation, string value, ref DemographicEnum changes, DemographicEnum change) {
                if(validation == null || validation.Test(value))
                    return value;

                var cantFix = true;
                changes |= change;
                if(value != null) {
                    var fix = value;
                    if(validation.Fix(ref fix)) {
                        value = fix;
                        cantFix = false;
                    }
                }
                if(cantFix)
                    canProceed = false;
                return value;
            }
            // Results go back through the property setters, so a fix that yields an empty string
            // is stored as null.
            FirstName = InvalidStrings_ProcessValidation(FirstNameValidation, FirstName, ref invalidFields, DemographicEnum.FirstName);
            LastName = InvalidStrings_ProcessValidation(LastNameValidation, LastName, ref invalidFields, DemographicEnum.LastName);
            Title = InvalidStrings_ProcessValidation(TitleValidation, Title, ref invalidFields, DemographicEnum.Title);

            // Same flow as the string helper, for nullable value-type fields. The fix works on the
            // unwrapped value, which is then rewrapped.
            TOther? Others_ProcessValidation<TOther>(Limit<TOther> validation, TOther? value, ref DemographicEnum changes, DemographicEnum change)
                    where TOther : struct {
                if(validation == null || validation.Test(value))
                    return value;

                var cantFix = true;
                changes |= change;
                if(value != null) {
                    var fix = value.Value;
                    if(validation.Fix(ref fix)) {
                        value = fix;
                        cantFix = false;
                    }
                }
                if(cantFix)
                    canProceed = false;
                return value;
            }

            Height = Others_ProcessValidation(HeightValidation, Height, ref invalidFields, DemographicEnum.Height);
            WeightKG = Others_ProcessValidation(WeightKGValidation, WeightKG, ref invalidFields, DemographicEnum.Weight);
            // Because this goes through the BirthDate setter, a fix that yields a time of day
            // makes Validate throw ArgumentException.
            BirthDate = Others_ProcessValidation(BirthDateValidation, BirthDate, ref invalidFields, DemographicEnum.DOB);
            SmokingStatus = Others_ProcessValidation(SmokingStatusValidation, SmokingStatus, ref invalidFields, DemographicEnum.SmokingStatus);
            PackYears = Others_ProcessValidation(PackYearsValidation, PackYears, ref invalidFields, DemographicEnum.PackYears);
            Gender = Others_ProcessValidation(GenderValidation, Gender, ref invalidFields, DemographicEnum.Gender);
            // Race is assigned through its setter, so a fixed race that is numeric or "Unknown" is
            // stored as null.
            Race = InvalidStrings_ProcessValidation(RaceValidation, Race, ref invalidFields, DemographicEnum.Race);

            return canProceed;
        }

        /// <summary>
        /// Appends "name":rule to the object under construction and skips fields with no rule. A
        /// comma is added only when ret already holds more than the opening brace, so rules for id
        /// and height alone give {"id":…,"height":…}.
        /// </summary>
        private static void GetJSONValidationRules_AddJSON(Limit limit, string text, ref string ret) {
            if(limit == null)
                return;
            if(ret.Length > 1)
                ret += ",";
            ret += $"\"{ text }\":{ limit.ToJSON() }";
        }
        /// <summary>
        /// Keys are fixed names rather than property names, for example WeightKG's rule is
        /// published as "weight" and SmokingStatus's as "smoking". With no rules at all the result
        /// is {}.
        /// </summary>
        public virtual string GetJSONValidationRules() {
            string ret = "{";
            GetJSONValidationRules_AddJSON(IDValidation, "id", ref ret);
            GetJSONValidationRules_AddJSON(FirstNameValidation, "firstName", ref ret);
            GetJSONValidationRules_AddJSON(LastNameValidation, "lastName", ref ret);
            GetJSONValidationRules_AddJSON(TitleValidation, "title", ref ret);
            GetJSONValidationRules_AddJSON(HeightValidation, "height", ref ret);
            GetJSONValidationRules_AddJSON(WeightKGValidation, "weight", ref ret);
            GetJSONValidationRules_AddJSON(BirthDateValidation, "birthDate", ref ret);
            GetJSONValidationRules_AddJSON(SmokingStatusValidation, "smoking", ref ret);
            GetJSONValidationRules_AddJSON(PackYearsValidation, "packYears", ref ret);
            GetJSONValidationRules_AddJSON(GenderValidation, "gender", ref ret);
            GetJSONValidationRules_AddJSON(RaceValidation, "race", ref ret);
            return ret + "}";
        }

        /// <summary>
        /// Builds a throwaway instance through a public parameterless constructor to read its
        /// overridden rules. Returns null when the type has no such constructor, and the cast
        /// throws InvalidCastException if the type does not derive from PatientInfo.
        /// </summary>
        public static string GetJSONValidationRules(Type patientInfoType) {
            var ctor = patientInfoType.GetConstructor(Type.EmptyTypes);
            return ctor == null ? null : ((PatientInfo)ctor.Invoke(new object[0])).GetJSONValidationRules();
        }

        /// <summary>Copies the information from the <paramref name="patientInfo"/> instance.</summary>
        public void PopulateFrom(PatientInfo patientInfo) {
            // Each value passes through this instance's setters, so the same normalisation
            // applies. A null argument throws NullReferenceException here.
            ID = patientInfo.ID;
            FirstName = patientInfo.FirstName;
            LastName = patientInfo.LastName;
            Title = patientInfo.Title;
            BirthDate = patientInfo.BirthDate;
            Gender = patientInfo.Gender;
            Race = patientInfo.Race;
            Height = patientInfo.Height;
            WeightKG = patientInfo.WeightKG;
            SmokingStatus = patientInfo.SmokingStatus;
            PackYears = patientInfo.PackYears;
        }

        /// <summary>
        /// Lists each present field on its own line, with no label on the ID line.
        /// </summary>
        public override string ToString() {
            string demographicInfo = string.Empty;
            if(ID != null)
                demographicInfo += ID + "\n";
            if(FirstName != null)
                demographicInfo += "First name: " + FirstName + "\n";
            if(LastName != null)
                demographicInfo += "Last name: " + LastName + "\n";
            if(Title != null)
                demographicInfo += "Title: " + Title + "\n";
            // DOB is always written, with 0001-01-01 for a missing date, so the string is never
            // empty and the Substring below cannot get a negative length.
            demographicInfo += "DOB: " + (BirthDate == null ? "0001-01-01" : BirthDate.Value.ToString("yyyy-MM-dd")) + "\n";
            if(Gender != null)
                demographicInfo += "Gender: " + Gender.ToString() + "\n";
            if(Race != null)
                demographicInfo += "Race: " + Race + "\n";
            if(Height != null)
                demographicInfo += "Height: " + Height.ToString() + "\n";
            if(WeightKG != null)
                demographicInfo += "Weight: " + WeightKG.ToString() + "\n";
            if(SmokingStatus != null)
                demographicInfo += "Smoking Status: " + SmokingStatus.Value.ToString() + "\n";
            if(PackYears != null)
                demographicInfo += "Pack years: " + PackYears.Value.ToString() + "\n";

            return demographicInfo.Substring(0, demographicInfo.Length - 1);//strip trailing newline
        }

        #region v0 to v1 conversions
        /// <summary>
        /// Encodes a value as tenths in a short, adding 0.5 before the truncating cast so positive
        /// values round to nearest. For example 172.36 becomes 1724.1 and is stored as 1724, while
        /// 172.34 becomes 1723.9 and is stored as 1723.
        /// </summary>
        protected short? ToTenthsShort(double? value) => (short?)(value == null ? (double?)null : ((value * 10) + 0.5));
        /// <summary>
        /// Reverses ToTenthsShort, so 1724 becomes 172.4.
        /// </summary>
        protected double? TenthsShortTo(short? value) => value == null ? (double?)null : value.Value / 10d;
        #endregion
        /// <summary>
        /// Reads a record written by DemographicsToBinary in either version and overwrites the
        /// demographic fields in the same order. ID and Title keep their current values.
        /// </summary>
        public void DemographicsFromBinary(Stream detailsStream) {
            if(!detailsStream.CanSeek) {
                // A non-seekable stream is first copied into a MemoryStream, because the version 0
                // path has to seek back.
                using(var ms = new MemoryStream(detailsStream.WringStream(2000))) {
                    DemographicsFromBinary(ms);
                }
                return;
            }

            // Version 1 records start with the version byte written twice, so the second byte read
            // gives the version. For version 0 the stream moves back two bytes so the BlobReader
            // starts at the record's beginning and reads the version itself.
            var version = detailsStream.ReadByte();
            version = detailsStream.ReadByte();
            if(version != 0 && version != 1)
                throw new InvalidOperationException($"Version must be 0 or 1; not {version}");
            if(version == 0)
                detailsStream.Seek(-2, SeekOrigin.Current);
            using(var reader = new BlobReader(version == 0 ? BlobWriter.BlobEncoding.PatientInfo_Old : BlobWriter.BlobEncoding.PatientInfo, detailsStream, Encoding.UTF8, false)) {
                if(version == 0)
                    reader.ReadByte();

                //Demographics
                if(version == 0) {
                    // Version 0 writes missing names as empty strings, and the setters turn them
                    // back into null.
                    FirstName = reader.ReadString();
                    LastName = reader.ReadString();
                    // Version 0 cannot hold a null birth date, so a stored 0 reads back as
                    // 0001-01-01 rather than null.
                    BirthDate = new DateTime(reader.ReadInt64());
                } else {
                    FirstName = reader.ReadNullableString();
                    LastName = reader.ReadNullableString();
                    var dob = reader.ReadNullableInt64();
                    if(dob != null)
                        BirthDate = new DateTime(dob.Value);
                    else
                        BirthDate = null;
                }
                var b = reader.ReadNullableByte();
                // The byte is cast without checking that it names a SexEnum member.
                Gender = b == null ? (SexEnum?)null : (SexEnum)b.Value;
                if(version == 0) {
                    // Version 0 stores whole units, so fractions were truncated when written, for
                    // example 172.9 was stored as 172.
                    Height = reader.ReadNullableInt16();
                    WeightKG = reader.ReadNullableInt16();
                } else {
                    Height = TenthsShortTo(reader.ReadNullableInt16());
                    WeightKG = TenthsShortTo(reader.ReadNullableInt16());
                }
                if(version == 1) {
                    Race = reader.ReadNullableString();
                } else {
                    // The version 0 race byte is converted back to its NationalityEnum name. A
                    // byte with no named member yields its number as text, which the Race setter
                    // stores as null.
                    b = reader.ReadNullableByte();
                    var r = b == null ? (NationalityEnum?)null : (NationalityEnum)b.Value;
                    if(r == null) {
                        Race = null;
                    } else {
                        Race = r.Value.ToString();
                    }
                }
                PackYears = reader.ReadNullableInt32();
                b = reader.ReadNullableByte();
                SmokingStatus = b == null ? (SmokingEnum?)null : (SmokingEnum)b.Value;
            }
        }
        /// <summary>
        /// Wraps the bytes in a seekable MemoryStream, so both versions are read without an extra
        /// copy.
        /// </summary>
        public void DemographicsFromBinary(byte[] binary) {
            using(var ms = new MemoryStream(binary)) {
                DemographicsFromBinary(ms);
            }
        }
        /// <summary>
        /// Writes the layout DemographicsFromBinary expects. Version 1 uses nullable fields and
        /// tenths, while version 0 uses the older layout with lossy conversions.
        /// </summary>
        public void DemographicsToBinary(Stream detailsStream, byte version = 1) {
            if(version != 0 && version != 1)
                throw new ArgumentException("Must be 0 or 1", "version");

            if(version == 1) {
                // The version byte is written twice before the BlobWriter takes over, and the
                // reader relies on the second copy to recognise version 1.
                detailsStream.Write(new byte[] { version }, 0, 1);
                detailsStream.Write(new byte[] { version }, 0, 1);
            }
            using(var writer = new BlobWriter(version == 0 ? BlobWriter.BlobEncoding.PatientInfo_Old : BlobWriter.BlobEncoding.PatientInfo, detailsStream, Encoding.UTF8, false)) {
                if(version == 0)
                    writer.Write(version);

                //Demographics
                if(version == 0) {
                    writer.Write(FirstName ?? string.Empty);
                    writer.Write(LastName ?? string.Empty);
                    writer.Write(BirthDate == null ? 0 : BirthDate.Value.Ticks);
                } else {
                    writer.WriteNullable(FirstName);
                    writer.WriteNullable(LastName);
                    writer.WriteNullable(BirthDate == null ? (long?)null : BirthDate.Value.Ticks);
                }
                writer.WriteNullable(Gender == null ? (byte?)null : (byte)Gender.Value);
                if(version == 0) {
                    writer.WriteNullable(Height == null ? (short?)null : (short)Height.Value);
                    writer.WriteNullable(WeightKG == null ? (short?)null : (short)WeightKG.Value);
                    NationalityEnum? race = null;
                    // A race that does not parse as a NationalityEnum name is written as null, so
                    // free-text race is lost in version 0.
                    if(Race != null && Enum.TryParse(Race, true, out NationalityEnum enumValue))
                        race = enumValue;
                    writer.WriteNullable(race == null ? (byte?)null : (byte)race.Value);
                } else {
                    writer.WriteNullable(ToTenthsShort(Height));
                    writer.WriteNullable(ToTenthsShort(WeightKG));
                    writer.WriteNullable(Race);
                }
                writer.WriteNullable(PackYears);
                writer.WriteNullable(SmokingStatus == null ? (byte?)null : (byte)SmokingStatus.Value);
            }
        }
        /// <summary>
        /// Returns the record as a byte array suitable for DemographicsFromBinary(byte[]).
        /// </summary>
        public byte[] DemographicsToBinary(byte version = 1) {
            using(var ms = new MemoryStream()) {
                DemographicsToBinary(ms, version);
                return ms.ToArray();
            }
        }
    }
}
