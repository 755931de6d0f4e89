/*
 * Compares arrays element by element with SequenceEqual, treating two nulls as equal, and hashes
 * them as 17 then hash times 31 plus each element's default hash, wrapping on overflow.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace MiraRen
{
	public class ArrayEqualityComparer<T> : IEqualityComparer<T[]>
	{
		public bool Equals(T[] lhs, T[] rhs)
		{
			if (lhs == null || rhs == null)
				return lhs == rhs;
			return lhs.SequenceEqual(rhs);
		}
		public int GetHashCode(T[] fromMe)
		{
			if (fromMe == null)
				return 0;

			EqualityComparer<T> comparer = EqualityComparer<T>.Default;
			int retVal = 17;

			for (int i = 0; i < fromMe.Length; i++)
				retVal = unchecked(retVal * 31 + comparer.GetHashCode(fromMe[i]));

			return retVal;
		}
	}
}
