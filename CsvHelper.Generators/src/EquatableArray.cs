using System;
using System.Collections;
using System.Collections.Generic;

namespace CsvHelper.Generators
{
	/// <summary>
	/// An immutable array with value (element by element) equality.  Used in generator model objects so that
	/// incremental generators can tell when a model has not changed and skip regeneration.
	/// </summary>
	internal readonly struct EquatableArray<T> : IEquatable<EquatableArray<T>>, IEnumerable<T> where T : IEquatable<T>
	{
		/// <summary>
		/// The array can be null for default(EquatableArray&lt;T&gt;); Length and enumeration then
		/// act as if it were empty, but the indexer throws.
		/// </summary>
		private readonly T[] items;

		public EquatableArray(T[] items)
		{
			// The array is stored as given. Changing it afterwards changes this value's equality
			// and hash.
			this.items = items;
		}

		public static EquatableArray<T> Empty => new EquatableArray<T>(Array.Empty<T>());

		public int Length => items?.Length ?? 0;

		public T this[int index] => items[index];

		public bool Equals(EquatableArray<T> other)
		{
			if (Length != other.Length)
			{
				return false;
			}
			for (var i = 0; i < Length; i++)
			{
				// Elements are compared with their own Equals, so the models must have value
				// equality or the generator would rerun every time.
				if (!items[i].Equals(other.items[i]))
				{
					return false;
				}
			}
			return true;
		}

		public override bool Equals(object obj)
		{
			return obj is EquatableArray<T> other && Equals(other);
		}

		public override int GetHashCode()
		{
			// This is an order-sensitive hash, so {1,2} and {2,1} hash differently; it agrees with
			// Equals, which compares by position.
			var hash = 17;
			for (var i = 0; i < Length; i++)
			{
				hash = hash * 31 + items[i].GetHashCode();
			}
			return hash;
		}

		public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	internal static class EquatableArray
	{
		public static EquatableArray<T> ToEquatableArray<T>(this System.Collections.Generic.List<T> items) where T : IEquatable<T>
		{
			// The list is copied, so clearing or reusing it later does not affect the returned
			// array.
			return new EquatableArray<T>(items.ToArray());
		}
	}
}
