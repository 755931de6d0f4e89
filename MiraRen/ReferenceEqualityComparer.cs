/*
 * Treats two objects as equal only when they are the same instance, and hashes by identity, so
 * overridden Equals and GetHashCode are ignored; use the shared Instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MiraRen
{
	public sealed class ReferenceEqualityComparer : EqualityComparer<Object>
	{
		public static ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
		ReferenceEqualityComparer()
		{
		}

		public override bool Equals(Object x, Object y)
		{
			return ReferenceEquals(x, y);
		}
		public override int GetHashCode(Object obj)
		{
			return RuntimeHelpers.GetHashCode(obj);
		}
	}
}
