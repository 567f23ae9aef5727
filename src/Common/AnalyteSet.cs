using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace ZENTATOR.Common
{
	/// <summary>
	/// Concentrations keyed by analyte. Values runs parallel to the analyte order given at
	/// construction.
	/// </summary>
	public class AnalyteSet
		{
		private Analyte[] _map;
		public double[] Values { get; private set; }

		/// <summary>
		/// Ordered list of analytes
		/// </summary>
		/// <returns>array of analytes</returns>
		public IEnumerable<Analyte> Enumerator
			{
			get { return _map; }
			}

		private int _anidx(Analyte an)
			{
			return Array.IndexOf(_map, an);
			}

		/// <summary>
		/// Conc of specified analyte
		/// </summary>
		/// <param name="an">The analyte</param>
		/// <returns>Conc value</returns>
		public double this[Analyte an]
			{
			get
				{
				// An analyte missing from this set gives index -1, which throws
				// IndexOutOfRangeException.
				return Values[_anidx(an)];
				}
			set
				{
				Values[_anidx(an)] = value;
				}
			}

		public bool IsAllZeroes
			{
			get
				{
				foreach (var val in Values)
					{
					// Exact comparison, so even a tiny nonzero value means the set is not all
					// zeroes.
					if (val != 0.0)
						{
						return false;
						}
					}
				return true;
				}
			}

		/// <summary>
		/// Create non-sorted AnalyteSet, current analytes
		/// </summary>
		public AnalyteSet()
			: this(Analytes.All)
			{
			}

		/// <summary>
		/// Create possibly sorted array, current analytes
		/// </summary>
		/// <param name="map"></param>
		public AnalyteSet(IEnumerable<Analyte> map)
			{
			_map = map.ToArray();
			Values = new double[_map.Length];
			}

		/// <summary>
		/// Order in same sort as other
		/// </summary>
		/// <param name="anu"></param>
		/// <returns></returns>
		public AnalyteSet OrderBy(IEnumerable<Analyte> anu)
			{
			var ordered = new AnalyteSet(anu);
			foreach (Analyte an in anu)
				{
				// Every analyte in anu must also be in this set, or the indexer throws.
				ordered[an] = this[an];
				}
			return ordered;
			}

		/// <summary>
		/// Analytes CSV as string
		/// </summary>
		/// <returns>"0,0,0,0,1.11"</returns>
		public string ToCsv(uint prec)
			{
			var r = "F" + prec;
			var list = new List<string>();
			foreach (var an in Enumerator)
				{
				var val = this[an];
				// Zero is written as "0" rather than padded to prec decimals. Invariant culture
				// keeps '.' as the separator so the text parses back on any locale.
				list.Add(val == 0.0 ? "0" : val.ToString(r, CultureInfo.InvariantCulture));
				}
			return string.Join(",", list.ToArray());
			}

		/// <summary>
		/// Analytes CSV as string
		/// </summary>
		/// <returns>"0,0,0,0,1.11"</returns>
		public string ToCsv()
			{
			return ToCsv(prec:9);
			}

		/// <summary>
		/// Reads numbers in analyte-order from CSV
		/// </summary>
		/// <param name="csv">"0,0,0,0,1.11"</param>
		/// <returns>AnalyteSet of values</returns>
		public static AnalyteSet Parse(string csv)
			{
			var allAnalytes = Analytes.All;

			string[] vals = csv.Split(',');
			if(vals.Length != allAnalytes.Length) throw new Exception("AnalyteSet expected " + allAnalytes.Length + " flds, got " + vals.Length);
			var rc = new AnalyteSet(allAnalytes);
			foreach (var an in allAnalytes)
				{
				// The field position is the enum's integer value, so the CSV must follow enum
				// order. A field that does not parse becomes 0.
				rc[an] = vals[(int)an].toDouble();
				}
			return rc;
			}

		public bool IsSimilarTo(AnalyteSet that)
			{
			// Both sets must hold every enum analyte, and each pair must be within 1E-6.
			foreach( var an in Analytes.All )
				{
				if( ! this[an].IsSimilarTo(that[an]))
					{
					return false;
					}
				}
			return true;
			}
		}
}
