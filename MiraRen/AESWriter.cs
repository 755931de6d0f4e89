/*
 * Writes values as a 16-byte plain initialization vector followed by AES-encrypted BinaryWriter
 * output, mirroring AESReader. The nullable overloads write a boolean presence flag only when
 * asked to and write the value only when it is not null. Encode turns one object into a complete
 * encrypted byte array by choosing a write by the object's exact runtime type, and the key
 * overload first gives it a freshly generated IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MiraRen {
	public class AESWriter : BinaryWriter {
		public static AESWriter CreateAESWriter(Stream outputStream, RijndaelManaged rij, Encoding encoding = null) {
			// The IV is written unencrypted before the CryptoStream is attached, so a reader can
			// take it back from the first 16 bytes.
			outputStream.Write(rij.IV, 0, 16);
			return new AESWriter(outputStream, rij, encoding ?? Encoding.Unicode);
		}

		private AESWriter(Stream outputStream, RijndaelManaged rij, Encoding encoding) : base(new CryptoStream(outputStream, rij.CreateEncryptor(), CryptoStreamMode.Write), encoding) {
		}

		/// <summary>
		/// With both flags true, {1, 2} becomes flag 1, a 4-byte length 2 and the bytes 1 and 2,
		/// seven bytes before encryption; with nullable false and a null buffer nothing is written.
		/// </summary>
		public void Write(Byte[] buffer, bool variableLength, bool nullable) {
			if (nullable)
				Write(buffer != null);

			if (buffer != null) {
				if (variableLength)
					Write(buffer.Length);
				// This resolves to BinaryWriter.Write(byte[]), which writes the raw bytes with no
				// length of its own.
				Write(buffer);
			}
		}

		// Nullable Methods

		public void Write(bool? value, bool nullable) {
			// When nullable is false and value is null, nothing at all is written, so a reader
			// must learn of the absence by other means.
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((bool)value);
		}

		public void Write(byte? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((byte)value);
		}

		public void Write(short? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((short)value);
		}

		public void Write(ushort? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((ushort)value);
		}

		public void Write(int? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((int)value);
		}

		public void Write(uint? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((uint)value);
		}

		public void Write(long? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((long)value);
		}

		public void Write(ulong? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((ulong)value);
		}

		public void Write(DateTime? value, bool nullable) {
			if (nullable)
				Write(value != null);

			// Only Ticks are stored, so the DateTime's Kind is not kept.
			if (value != null)
				Write(((DateTime)value).Ticks);
		}

		// Other Nullable Methods

		public void Write(string value, bool nullable) {
			if (nullable)
				Write(value != null);

			// This resolves to BinaryWriter.Write(string), which writes a 7-bit-encoded byte
			// length and then the string's bytes in the writer's encoding.
			if (value != null)
				Write(value);
		}

		public void Write(double? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((double)value);
		}

		public void Write(float? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((float)value);
		}

		public void Write(decimal? value, bool nullable) {
			if (nullable)
				Write(value != null);

			if (value != null)
				Write((decimal)value);
		}

		/// <summary>
		/// A boxed nullable arrives as its underlying type or as null, so one type check covers
		/// both.
		/// </summary>
		public static Byte[] Encode(object value, bool nullable, RijndaelManaged rij, Encoding encoding = null) {
			if (!nullable && value == null)
				throw new ArgumentNullException("value");

			if (rij == null)
				throw new ArgumentNullException("rij");

			using (MemoryStream memStream = new MemoryStream()) {

				using (AESWriter stm = CreateAESWriter(memStream, rij, encoding)) {
					if (!nullable && value == null) {
						throw new ArgumentNullException("value", "'value' cannot be null if 'nullable' = false");
					} else if (value == null) {
						stm.Write(false);
					} else if (value.GetType().Equals(typeof(DateTime))) {
						if (nullable)
							stm.Write(true);
						stm.Write(((DateTime)value).Ticks);
					} else if (value.GetType().Equals(typeof(bool))) {
						if (nullable)
							stm.Write(true);
						stm.Write((bool)value);
					} else if (value.GetType().Equals(typeof(byte)) || value.GetType().IsEnum) {
						if (nullable)
							stm.Write(true);
						stm.Write((byte)value);
					} else if (value.GetType().Equals(typeof(short))) {
						if (nullable)
							stm.Write(true);
						stm.Write((short)value);
					} else if (value.GetType().Equals(typeof(ushort))) {
						if (nullable)
							stm.Write(true);
						stm.Write((ushort)value);
					} else if (value.GetType().Equals(typeof(int))) {
						if (nullable)
							stm.Write(true);
						stm.Write((int)value);
					} else if (value.GetType().Equals(typeof(uint))) {
						if (nullable)
							stm.Write(true);
						stm.Write((uint)value);
					} else if (value.GetType().Equals(typeof(long))) {
						if (nullable)
							stm.Write(true);
						stm.Write((long)value);
					} else if (value.GetType().Equals(typeof(ulong))) {
						if (nullable)
							stm.Write(true);
						stm.Write((ulong)value);
					} else if (value.GetType().Equals(typeof(double))) {
						if (nullable)
							stm.Write(true);
						stm.Write((double)value);
					} else if (value.GetType().Equals(typeof(float))) {
						if (nullable)
							stm.Write(true);
						stm.Write((float)value);
					} else if (value.GetType().Equals(typeof(decimal))) {
						if (nullable)
							stm.Write(true);
						stm.Write((decimal)value);
					} else if (value.GetType().Equals(typeof(string))) {
						if (nullable)
							stm.Write(true);
						stm.Write(value as string);
					} else if (value.GetType().Equals(typeof(byte[]))) {
						if (nullable)
							stm.Write(true);
						// Written without a length prefix, matching AESReader.Decode, which reads
						// a byte array up to the end of the data.
						stm.Write(value as Byte[], false, false);
					} else if (value is Stream) {
						if (nullable)
							stm.Write(true);
						Stream temp = value as Stream;
						int t = temp.ReadByte();
						while (t > -1) {
							stm.Write((byte)t);
							t = temp.ReadByte();
						}
					} else {
						throw new NotImplementedException(string.Format("AESWriter's Encode function is not implemented to handle the {0} data type", value.GetType().FullName));
					}
				}
				// ToArray runs after the writer is disposed, because disposing the CryptoStream
				// writes the final padded block; an earlier call would leave that block out.
				return memStream.ToArray();
			}
		}

		public static Byte[] Encode(object value, bool nullable, byte[] key, Encoding encoding = null) {
			if (!nullable && value == null)
				throw new ArgumentNullException("value");

			if (key == null)
				throw new ArgumentNullException("key");

			using (RijndaelManaged rij = Misc.GetRijndael(key.Clone() as byte[], null)) {
				// A new IV is generated on each call, so encoding the same value with the same key
				// gives different bytes each time.
				rij.GenerateIV();
				return Encode(value, nullable, rij, encoding);
			}
		}
	}
}
