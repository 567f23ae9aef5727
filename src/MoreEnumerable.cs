using System.Collections.Generic;
using System.Diagnostics;

namespace ZENTATOR
	{
	/// <summary>
	/// https://code.google.com/p/morelinq/
	/// Provides a set of static methods for querying objects that implement IEnumerable(Of T). All standard
	/// query operators are available thorugh IntelliSense in Visual Studio when the System.Query namespace
	/// is imported.
	/// </summary>
	internal static class MoreEnumerable
		{
		public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(
			this IEnumerable<TSource> source, int size)
			{
			// The identity selector yields each batch array as is.
			return Batch(source, size, x => x);
			}

		public static IEnumerable<TResult> Batch<TSource, TResult>(
			this IEnumerable<TSource> source, int size,
			System.Func<IEnumerable<TSource>, TResult> resultSelector)
			{
			// Checked here because BatchImpl is an iterator, where checks would wait until
			// enumeration.
			if (source == null) throw new System.ArgumentNullException("source");
			if (size <= 0) throw new System.ArgumentOutOfRangeException("size");
			if (resultSelector == null) throw new System.ArgumentNullException("resultSelector");
			return BatchImpl(source, size, resultSelector);
			}

		private static IEnumerable<TResult> BatchImpl<TSource, TResult>(
			this IEnumerable<TSource> source, int size,
			System.Func<IEnumerable<TSource>, TResult> resultSelector)
			{
			Debug.Assert(source != null);
			Debug.Assert(size > 0);
			Debug.Assert(resultSelector != null);

			TSource[] bucket = null;
			var count = 0;

			using (var e = source.GetEnumerator())
				while (e.MoveNext())
					{
					// A fresh array per batch, so the selector may keep the reference.
					if (bucket == null)
						bucket = new TSource[size];

					bucket[count++] = e.Current;
					if (count != size)
						continue;

					yield return resultSelector(bucket);

					// 7 items with size 3 give batches of 3, 3 and 1.
					bucket = null;
					count = 0;
					}

			// Return the last bucket with all remaining elements
			if (bucket != null && count > 0)
				{
				// Trims the final partial batch to its real length.
				System.Array.Resize(ref bucket, count);
				yield return resultSelector(bucket);
				}
			}
		}
	}
