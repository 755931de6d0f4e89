/*
 * Reads values from data laid out as a 16-byte plain initialization vector followed by
 * AES-decrypted content, using BinaryReader's primitive reads on the decrypted stream. Each
 * nullable read first takes a boolean presence flag: false yields null and consumes nothing more,
 * true is followed by the value itself. Decode wraps one encrypted byte array, builds a reader
 * over it and reads a single value of the requested type, in the layout AESWriter.Encode produces
 * for the same type and nullable setting.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MiraRen {
	public class AESReader : BinaryReader {
		public static AESReader CreateAESReader(Stream inputStream, RijndaelManaged rij, Encoding encoding = null) {
			// The IV must be read and assigned before the constructor runs, because
			// CreateDecryptor in the base constructor call takes the key and IV as they are at
			// that moment.
			Byte[] iv = new Byte[16];
			inputStream.Read(iv, 0, 16);
			rij.IV = iv;
			// Strings default to Encoding.Unicode, the same default AESWriter uses, so both sides
			// must pass the same encoding when overriding it.
			return new AESReader(inputStream, rij, encoding ?? Encoding.Unicode);
		}

		private AESReader(Stream inputStream, RijndaelManaged rij, Encoding encoding) : base(new CryptoStream(inputStream, rij.CreateDecryptor(), CryptoStreamMode.Read), encoding) {
		}

		/// <summary>
		/// Same flag-then-value layout as every nullable read below: a single false flag byte means
		/// null.
		/// </summary>
		public bool? ReadNullableBoolean() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadBoolean();
		}

		/// <summary>
		/// Reads a 4-byte length prefix and then that many bytes, as AESWriter.Write(buffer, true,
		/// ...) writes them; ReadBytes returns fewer bytes if the stream ends early.
		/// </summary>
		public Byte[] ReadVariableByteArray() {
			return ReadBytes(ReadInt32());
		}

		public Byte[] ReadNullableVariableByteArray() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadVariableByteArray();
		}

		public byte? ReadNullableByte() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadByte();
		}

		public short? ReadNullableInt16() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadInt16();
		}

		public ushort? ReadNullableUInt16() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadUInt16();
		}

		public int? ReadNullableInt32() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadInt32();
		}

		public uint? ReadNullableUInt32() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadUInt32();
		}

		public long? ReadNullableInt64() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadInt64();
		}

		public ulong? ReadNullableUInt64() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadUInt64();
		}

		public float? ReadNullableSingle() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadSingle();
		}

		public double? ReadNullableDouble() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadDouble();
		}

		public decimal? ReadNullableDecimal() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadDecimal();
		}

		/// <summary>
		/// Ticks are counted from DateTime.MinValue, so the result's Kind is always Unspecified
		/// whatever Kind was written.
		/// </summary>
		public DateTime ReadDateTime() {
			return new DateTime().AddTicks(ReadInt64());
		}

		public DateTime? ReadNullableDateTime() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadDateTime();
		}

		public string ReadNullableString() {
			if (ReadBoolean() == false)
				return null;
			else
				return ReadString();
		}

		public static object Decode(byte[] value, Type valueType, bool nullable, RijndaelManaged rij, Encoding encoding = null) {
			if (value == null)
				throw new ArgumentNullException("value");

			if (valueType == null)
				throw new ArgumentNullException("valueType");

			if (rij == null)
				throw new ArgumentNullException("rij");

			using (MemoryStream memStream = new MemoryStream(value)) {
				using (AESReader stm = CreateAESReader(memStream, rij, encoding)) {
					// The flag is read only when nullable is true; a true flag falls through to
					// the typed read of the value that follows it.
					if (nullable && (stm.ReadBoolean() == false)) {
						return null;
					} else if (valueType.Equals(typeof(DateTime))) {
						return stm.ReadDateTime();
					} else if (valueType.Equals(typeof(bool))) {
						return stm.ReadBoolean();
					} else if (valueType.Equals(typeof(byte)) || valueType.IsEnum) {
						return stm.ReadByte();
					} else if (valueType.Equals(typeof(short))) {
						return stm.ReadInt16();
					} else if (valueType.Equals(typeof(ushort))) {
						return stm.ReadUInt16();
					} else if (valueType.Equals(typeof(int))) {
						return stm.ReadInt32();
					} else if (valueType.Equals(typeof(uint))) {
						return stm.ReadUInt32();
					} else if (valueType.Equals(typeof(long))) {
						return stm.ReadInt64();
					} else if (valueType.Equals(typeof(ulong))) {
						return stm.ReadUInt64();
					} else if (valueType.Equals(typeof(double))) {
						return stm.ReadDouble();
					} else if (valueType.Equals(typeof(float))) {
						return stm.ReadSingle();
					} else if (valueType.Equals(typeof(decimal))) {
						return stm.ReadDecimal();
					} else if (valueType.Equals(typeof(byte[]))) {
						// Byte arrays carry no length prefix, so every remaining decrypted byte is
						// collected until ReadByte throws at the end; if no byte follows, the
						// first ReadByte throws and an empty array is returned.
						using (MemoryStream tempnStm = new MemoryStream()) {
							try {
								byte t = stm.ReadByte();
								while (true) {
									tempnStm.WriteByte(t);
									t = stm.ReadByte();
								}
							} catch (EndOfStreamException) {
								return tempnStm.ToArray();
							}
						}
					} else if (valueType.Equals(typeof(string))) {
						return stm.ReadString();
					} else {
						throw new NotImplementedException("AESReader's Decode function is not implemented to handle the " + valueType.FullName + " data type");
					}
				}
			}
		}

		public static object Decode(Byte[] value, Type valueType, bool nullable, Byte[] key, Encoding encoding = null) {
			if (value == null)
				throw new ArgumentNullException("value");

			if (valueType == null)
				throw new ArgumentNullException("valueType");

			if (key == null)
				throw new ArgumentNullException("key");

			// The key is cloned before being handed to Misc.GetRijndael, and the Rijndael object
			// is disposed once decoding is done; the IV comes from the start of value.
			using (RijndaelManaged rij = Misc.GetRijndael(key.Clone() as byte[], null)) {
				return Decode(value, valueType, nullable, rij, encoding);
			}
		}
	}
}
