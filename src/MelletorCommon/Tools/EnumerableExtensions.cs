/*
 * Two LINQ-style helpers scan a sequence once and return the element itself, rather than its key,
 * that has the largest or smallest selector key.
 */
using System;
using System.Collections.Generic;

namespace Melletor.Common.Tools
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// The selector runs once per element. Only a strictly greater key replaces the current
		/// one, so ties keep the earliest element: keys 2, 5, 5 return the second element. A null
		/// source throws ArgumentNullException, and an empty one throws InvalidOperationException.
		/// </summary>
		public static T MaxObject<T, U>(this IEnumerable<T> source, Func<T, U> selector) where U : IComparable<U>
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			bool first = true;
			T maxObj = default(T);
			U maxKey = default(U);
			foreach (var item in source)
			{
				if (first)
				{
					maxObj = item;
					maxKey = selector(maxObj);
					first = false;
				}
				else
				{
					U currentKey = selector(item);
					if (currentKey.CompareTo(maxKey) > 0)
					{
						maxKey = currentKey;
						maxObj = item;
					}
				}
			}
			if (first)
			{
				throw new InvalidOperationException("Sequence is empty.");
			}

			return maxObj;
		}

		/// <summary>
		/// Mirrors MaxObject: only a strictly smaller key replaces the current one, so the first
		/// smallest element wins.
		/// </summary>
		public static T MinObject<T, U>(this IEnumerable<T> source, Func<T, U> selector) where U : IComparable<U>
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}

			bool first = true;
			T minObj = default(T);
			U minKey = default(U);
			foreach (var item in source)
			{
				if (first)
				{
					minObj = item;
					minKey = selector(minObj);
					first = false;
				}
				else
				{
					U currentKey = selector(item);
					if (currentKey.CompareTo(minKey) < 0)
					{
						minKey = currentKey;
						minObj = item;
					}
				}
			}
			if (first)
			{
				throw new InvalidOperationException("Sequence is empty.");
			}

			return minObj;
		}
	}
}
