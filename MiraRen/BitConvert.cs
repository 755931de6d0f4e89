/*
 * Converts primitive values to and from byte arrays in a fixed byte order, whatever the host's
 * order. Each method runs the matching BitConverter call and reverses the bytes only when the
 * host's order differs from the class's order. Little-endian methods reverse on big-endian hosts,
 * and big-endian methods reverse on little-endian hosts, so the same bytes decode to the same
 * number on any machine.
 */
using System;

namespace MiraRen
{
	public static class LittleEndianBitConverter
	{
		/// <summary>
		/// Finds the BitConverter.GetBytes overload whose parameter type is exactly fromMe's
		/// runtime type, so a boxed int yields four bytes; a null argument, or a type with no such
		/// overload, makes the lookup or the call throw.
		/// </summary>
		public static byte[] GetBytes(object fromMe)
		{
			byte[] bytes = (byte[])typeof(BitConverter).GetMethod("GetBytes",
				new Type[] { fromMe.GetType() }).Invoke(null, new object[] { fromMe });

			if (!BitConverter.IsLittleEndian)
				Array.Reverse(bytes);

			return bytes;
		}
		public static ulong ToUInt64(byte[] value, int startIndex)
		{
			// The reversal works on a clone, so the caller's array keeps its bytes; startIndex
			// plus eight must fit within the array or the reversal throws.
			byte[] bytes = (byte[])value.Clone();

			if (!BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(ulong));

			return BitConverter.ToUInt64(bytes, startIndex);
		}
		public static long ToInt64(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			if (!BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(long));

			return BitConverter.ToInt64(bytes, startIndex);
		}
		public static uint ToUInt32(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			if (!BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(uint));

			return BitConverter.ToUInt32(bytes, startIndex);
		}
		public static int ToInt32(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			if (!BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(int));

			return BitConverter.ToInt32(bytes, startIndex);
		}
		public static ushort ToUInt16(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			if (!BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(ushort));

			return BitConverter.ToUInt16(bytes, startIndex);
		}
		public static short ToInt16(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			if (!BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(short));

			return BitConverter.ToInt16(bytes, startIndex);
		}
	}
	public static class BigEndianBitConverter
	{
		/// <summary>
		/// Uses the same lookup as the little-endian version, but reverses on little-endian hosts
		/// so the most significant byte comes first.
		/// </summary>
		public static byte[] GetBytes(object fromMe)
		{
			byte[] bytes = (byte[])typeof(BitConverter).GetMethod("GetBytes",
				new Type[] { fromMe.GetType() }).Invoke(null, new object[] { fromMe });

			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes);

			return bytes;
		}
		public static ulong ToUInt64(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();

			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(ulong));

			return BitConverter.ToUInt64(bytes, startIndex);
		}
		public static long ToInt64(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(long));

			return BitConverter.ToInt64(bytes, startIndex);
		}
		public static uint ToUInt32(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(uint));

			return BitConverter.ToUInt32(bytes, startIndex);
		}
		public static int ToInt32(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			// Example on a little-endian host: bytes 00 00 01 02 at index 0 are reversed to 02 01
			// 00 00, which BitConverter reads as 0x00000102, that is 258.
			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(int));

			return BitConverter.ToInt32(bytes, startIndex);
		}
		public static ushort ToUInt16(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(ushort));

			return BitConverter.ToUInt16(bytes, startIndex);
		}
		public static short ToInt16(byte[] value, int startIndex)
		{
			byte[] bytes = (byte[])value.Clone();
			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes, startIndex, sizeof(short));

			return BitConverter.ToInt16(bytes, startIndex);
		}
	}
}
