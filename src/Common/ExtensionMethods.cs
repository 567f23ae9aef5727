using System;
using System.Globalization;
using System.Linq;

namespace ZENTATOR.Common
	{
	/// <summary>
	/// ValvePos is CSV "minLoad,maxLoad,minRun,maxRun"
	/// </summary>
	public class ValvePosCal {
		public struct Range {public double Min; public double Max;}

		public Range Load;
		public Range Run;

		/// <summary>
		/// Each field must be positive, and the load range must lie wholly below the run range:
		/// 1,2,3,4 is valid, 1,3,2,4 is not. A NaN field fails the &gt; 0.0 test.
		/// </summary>
		public bool IsValid => 
			(Double.NaN != Load.Min && Double.NaN != Load.Max && Double.NaN != Run.Min && Double.NaN != Run.Max) &&
			(Load.Min > 0.0 && Load.Max > 0.0 && Run.Min > 0.0 && Run.Max > 0.0) && 
			(Load.Min < Load.Max && Load.Max < Run.Min && Run.Min < Run.Max);

		public static ValvePosCal Parse(string csv) {
			string[] flds = csv.Split(',');
			// Exactly four fields. An unparseable field becomes 0, which IsValid rejects.
			if(4 != flds.Length) throw new Exception("ValvePosCal expected 4 flds, got " + flds.Length);
			var rc = new ValvePosCal();
			rc.Load.Min = flds[0].toDouble();
			rc.Load.Max = flds[1].toDouble();
			rc.Run.Min = flds[2].toDouble();
			rc.Run.Max = flds[3].toDouble();
			return rc;
		}

		public string ToCsv() {
			// Two decimals, so 1.234 is written as "1.23" and reads back changed.
			return  Load.Min.ToString("F2", CultureInfo.InvariantCulture) + "," + 
					Load.Max.ToString("F2", CultureInfo.InvariantCulture) + "," + 
					Run.Min.ToString("F2", CultureInfo.InvariantCulture) + "," +
					Run.Max.ToString("F2", CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Static extension methods for awesome string manipulation
	/// </summary>
	public static class ExtensionMethods
		{
		/// <summary>
		/// Indicates whether a specified string is null or an empty string.
		/// </summary>
		public static bool IsNullOrEmpty(this string s)
			{
			return string.IsNullOrEmpty(s);
			}

		/// <summary>
		/// Convert string to Analyte
		/// </summary>
		public static Analyte toAnalyte(this string s)
			{
			// "D9" is accepted as D9THC. Any other name not in the enum throws from Enum.Parse.
			if ("D9" == s)
				{
				return Analyte.D9THC; // support deviant name in menu
				}
			return (Analyte)Enum.Parse(typeof(Analyte), s);
			}
		/// <summary>
		/// Convert "0/1", "true/false" to Bool
		/// </summary>
		///
		public static bool toBool(this string s, bool dflt)
			{
			// Case-sensitive, so "True" falls through to dflt.
			if (s == "1" || s == "true") return true;
			if (s == "0" || s == "false") return false;
			return dflt;
			}

		/// <summary>
		/// Convert string to single-float
		/// </summary>
		public static float toFloat(this string s)
			{
			return (float)s.toDouble();
			}

		/// <summary>
		/// Convert string to double
		/// </summary>
		public static double toDouble(this string s)
			{
			double dubul = 0.0;
			// Invariant culture with thousands allowed: "1,234.5" gives 1234.5. Failure gives 0,
			// which cannot be told apart from a real zero.
			if (!double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out dubul)) dubul = 0.0;
			return dubul;
			}

		/// <summary>
		/// Convert string to uint32
		/// </summary>
		public static uint toU32(this string s)
			{
			uint i = 0;
			// Negative, overflowing or non-numeric input gives 0.
			if (!uint.TryParse(s, out i)) i = 0;
			return i;
			}

		/// <summary>
		/// Convert string to int32
		/// </summary>
		public static int toI32(this string s)
			{
			int i = 0;
			if (!int.TryParse(s, out i)) i = 0;
			return i;
			}

		public static short toI16(this string s)
			{
			short i = 0;
			if (!short.TryParse(s, out i)) i = 0;
			return i;
			}

		public static ushort toU16(this string s)
			{
			ushort i = 0;
			if (!ushort.TryParse(s, out i)) i = 0;
			return i;
			}

		public static string ToDblStr(this double d)
			{
			// Uses the current culture, so the decimal separator may not be '.'.
			return d.ToString("0.000");
			}

		static DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static DateTime toDateTime(this UInt32 tt)
			{
			// Seconds since the Unix epoch. The result is UTC.
			return EPOCH.AddSeconds(tt);
			}

		public static UInt32 toTime_t(this DateTime dt)
			{
			// Local times are converted to UTC first. Spans before the epoch or beyond uint range
			// do not fit the cast.
			return (uint)(dt.ToUniversalTime() - EPOCH).TotalSeconds;
			}

		public static char FirstChar(this string s)
			{
			if (s.IsNullOrEmpty())
				return '\0';
			return s[0];
			}

		public static char Offset(this char ch, int i)
			{
			// No range check: 'a'.Offset(1) gives 'b'.
			return (char)(ch + i);
			}

		public static string NumStr(this Analyte an)
			{
			// Used in calblock for pi: eg P[0][1] 
			return ((int)an).ToString();
			}

		/// <summary>
		/// Since double-precision floating point arithmetic can produce
		/// surprising results, it's nice to have a method for comparing
		/// two such oddballs that will take tiny differences in stride.
		/// </summary>
		/// <param name="d">One member of the pair to compare</param>
		/// <param name="v">The other member</param>
		/// <returns>Boolean of an approximate equaliy comparison</returns>
		public static bool IsSimilarTo(this double d, double v)
			{
			// Fixed absolute tolerance whatever the magnitude. NaN is never similar to anything.
			var dif = Math.Abs(v - d);
			return (dif < 1E-6);
			}
		}
	}
