/*
 * Holds one box's calibration: a pseudo-inverse vector per analyte and a chromatogram, each
 * NumPoints long, plus scalar settings stored through the Set methods or properties.
 * Pseudo-inverse data is kept as one column per analyte, and the row methods transpose it to and
 * from AnalyteSets in an analyte order the caller chooses. Nested Revision and Serialnumber parse
 * and order identifiers of the form BOXSERIAL-YYYYMMDDr with an optional _suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENTATOR.Common;

namespace ZENTATOR
	{
	public class Calibration
		{
		/// <summary>
		/// Read when PseudoInverse and Chromatogram instances are built, so a change affects only
		/// instances created afterwards.
		/// </summary>
		public static int NumPoints = 960;

		PseudoInverse[] _pis;

		public string CalSerial { get; set; }
		public string BoxSerial { get; set; }
		public string CalRevision { get; set; }
		public Chromatogram Chrom { get; private set; }
		public Common.AnalyteSet ScalingFactors { get; set; }
		public Common.AnalyteSet Concentrations { get; set; }
		public uint ShiftWidth { get; set; }
		public double FullRangeValueLo { get; set; }
		public double FullRangeValueHi { get; set; }
		public double FullRangeValueHemp { get; set; }
		public uint PseudoinverseFirst { get; set; }
		public uint PseudoinverseLast { get; set; }
		public uint BaselineZeroStart { get; set; }
		public uint BaselineZeroEnd { get; set; }
		public uint BaselineSampleStart { get; set; }
		public uint BaselineSampleEnd { get; set; }
		public uint FlowTarget { get; set; }
		public uint FlowRange { get; set; }
		public double FlowSlope { get; set; }
		public double OverRangeValue { get; set; }
		public Common.AdcGain AdcGain { get; set; }
		public int DarkBaseline230 { get; set;}
		public int DarkBaseline275 { get; set;}
		public Common.HempFitValues HempFit { get; set; }
		public double ThresholdLo { get; set; }
		public double ThresholdHi { get; set; }
		public double ThresholdHemp { get; set; }

		public Calibration()
			{   
			// One vector per Analyte value; GetPseudoInverse finds them by An and returns null for
			// an analyte that has none.
			_pis = new PseudoInverse[]
				{
				new PseudoInverse(Common.Analyte.CBD),
				new PseudoInverse(Common.Analyte.CBDA),
				new PseudoInverse(Common.Analyte.CBN),
				new PseudoInverse(Common.Analyte.D9THC),
				new PseudoInverse(Common.Analyte.CBC),
				new PseudoInverse(Common.Analyte.THCA),
				};

			Chrom = new Chromatogram();
			ScalingFactors = new Common.AnalyteSet();
			Concentrations = new Common.AnalyteSet();
			HempFit = new Common.HempFitValues();
			}

		public class Revision :IComparable
			{
			public class CalDate : IComparable
				{
				public int Year;
				public int Month;
				public int Day;

				public bool Valid
					{
					// Only a lower year bound is checked; month and day just need to be positive.
					get { return Year >= 2016 && Month > 0 && Day > 0; }
					}

				public int Combined
					{
					// 7 March 2019 gives 20190307, so comparing these integers orders by date.
					get { return Year * 10000 + Month * 100 + Day; }
					}

				public override string ToString()
					{
					return Year.ToString("0000") + Month.ToString("00") + Day.ToString("00");
					}

				public DateTime ToDateTime()
					{
					return new DateTime(Year, Month, Day);
					}

				public CalDate()
					{}

				public CalDate(int value)
					{
					// Splits the packed form back apart: 20190307 gives Year 2019, leaving 307,
					// then Month 3, leaving Day 7.
					Year = value /10000; value-= Year *10000;
					Month = value /100; value-= Month *100;
					Day = value;
					}

				public CalDate(string str)
					{
					// Uses fixed YYYYMMDD positions; a non-numeric field becomes 0, and a string
					// shorter than eight characters throws.
					Year  = str.Substring(0, 4).toI16();
					Month = str.Substring(4, 2).toI16();
					Day   = str.Substring(6, 2).toI16();
					}

				public CalDate(DateTime dt)
					: this(dt.ToString("yyyyMMdd"))
					{}

				public CalDate(int yr, int mo, int dy)
					{
					Year = yr;
					Month = mo;
					Day = dy;
					}

				public int CompareTo(object that)
					{
					int rc = 0;
					CalDate that_as_caldate = that as CalDate;
					// Anything that is not a CalDate, null included, compares as equal.
					if (that_as_caldate != null)
						{
						rc = Combined.CompareTo(that_as_caldate.Combined);
						}
					return rc;
					}
				}

			public readonly CalDate Date;
			public readonly char RevChar;
			public readonly string Extra;

			public bool Valid
				{
				get { return Date != null && Date.Valid && RevChar >= 'a' && RevChar <= 'z'; }
				}

			public Revision()
				{
				Date = new CalDate();
				RevChar = '\0';
				Extra = "";
				}

			public Revision(string str, bool throwExceptions) : this()
				{
				// Anything after '_' is a hidden suffix kept in Extra
				int pos = str.IndexOf('_');
				// pos > 0, so a leading '_' is not treated as a separator.
				if (pos > 0)
					{
					Extra = str.Substring(pos +1);
					str = str.Substring(0, pos);
					}

				// "20190307b_x" leaves "20190307b" here, giving date 2019-03-07, RevChar 'b' and
				// Extra "x". Any other length keeps the default invalid revision unless
				// throwExceptions is set.
				if (str.Length == 9)
					{
					Date = new CalDate(str.Substring(0, 8));
					// Lowercased so that Valid's 'a' to 'z' check accepts upper-case input.
					RevChar = char.ToLower(str[8]);

					if (!Valid && throwExceptions)
						{
						throw new Exception(str + " is not a valid CALDATE string.\r\nMust be in the format YYYYMMDDn");
						}
					}
				else if (throwExceptions)
					{
					throw new Exception("Invalid Cal filename format.\r\nDATE component has wrong format");
					}
				}

			public Revision(DateTime caldate, char revchar) : this()
				{
				Date = new CalDate(caldate);
				RevChar = revchar;
				}

			public Revision(int year, int month, int day, char revchar) : this()
				{
				Date = new CalDate(year, month, day);
				RevChar = revchar;
				}

			public override string ToString()
				{
				return ToString(false);
				}

			public string ToString(bool extra)
				{
				string rc = Date.ToString() + RevChar;

				// With extra set, this rebuilds the parsed form including the suffix; the plain
				// ToString drops the suffix.
				if (extra && !Extra.IsNullOrEmpty())
					{
					rc += "_";
					rc += Extra;
					}
				return rc;
				}

			public int CompareTo(object that)
				{
				int rc = 0;

				Revision that_as_rev = that as Revision;
				if (that_as_rev != null)
					{
					// Orders by date, then by revision letter, so 20190307b sorts after 20190307a;
					// Extra is not compared.
					rc = Date.CompareTo(that_as_rev.Date);
					if (rc == 0)
						{
						rc = RevChar.CompareTo(that_as_rev.RevChar);
						}
					}

				return rc;
				}
			}

		public class Serialnumber : IComparable
			{
			public readonly string BoxSerial;
			public readonly Revision Rev;

			public bool Valid
				{
				get { return !BoxSerial.IsNullOrEmpty() && Rev.Valid; }
				}

			public string Serial
				{
				// Holds only the revision part, without the box serial; ToString gives both.
				get { return Valid ? Rev.ToString() : "NOTVALID"; }
				}

			public Serialnumber()
				{
				BoxSerial = ""; 
				Rev = new Revision();
				}

			public Serialnumber(string str, bool throwExceptions) : this()
				{
				string[] flds = str.Split('-');

				// Needs exactly one '-', as in "BOX1-20190307a". A box serial containing its own
				// '-' gives more fields, so it throws, or without throwExceptions keeps the empty
				// defaults.
				if (flds.Length == 2)
					{
					BoxSerial = flds[0];
					Rev = new Revision(flds[1], throwExceptions);
					}
				else if (throwExceptions)
					{
					throw new Exception("Invalid Cal filename format.\r\nMust be BOXSERIAL-CALDATE");
					}
				}

			public Serialnumber(string str) : this(str, false)
				{}

			public Serialnumber(string boxserial, DateTime caldate, char revchar)
				: this()
				{
				BoxSerial = boxserial;
				Rev = new Revision(caldate, revchar);
				}

			public Serialnumber(string boxserial, int year, int month, int day, char revchar)
				: this()
				{
				BoxSerial = boxserial;
				Rev = new Revision(year, month, day, revchar);
				}

			public int CompareTo(object that)
				{
				int rc = 0;
				Serialnumber that_as_serial = that as Serialnumber;
				if (that_as_serial != null)
					{
					// Ordering ignores BoxSerial and compares revisions only.
					rc = Rev.CompareTo(that_as_serial.Rev);
					}
				return rc;
				}

			public override string ToString()
				{
				return BoxSerial + "-" + Rev.ToString();
				}
			}

		public class PseudoInverse
			{
			public Common.Analyte An { get; private set; }
			public double[] Points { get; private set; }

			public PseudoInverse(Common.Analyte an)
				{
				An = an;
				Points = new double[NumPoints];
				}

			public void SetPtVal(int idx, double val)
				{
				Points[idx] = val;
				}
			}

		public class Chromatogram
			{
			/// <summary>
			/// Equals the highest Analyte value plus one, which is the width of each row.
			/// </summary>
			public static int RowWidth = Common.Analytes.Count;
			public Common.AnalyteSet[] Rows { get; private set; }

			public Chromatogram()
				{
				Rows = new Common.AnalyteSet[NumPoints];
				for (int ptIdx = 0; ptIdx < NumPoints; ptIdx++)
					{
					// One AnalyteSet per point, in enum order.
					Rows[ptIdx] = new Common.AnalyteSet(Common.Analytes.All);
					}
				}
			}

		public PseudoInverse GetPseudoInverse(Common.Analyte an)
			{
			return _pis
				.Where((pi)=> pi.An == an)
				.FirstOrDefault();
			}

		public Common.AnalyteSet GetPseudoInverseRow(int row, IEnumerable<Common.Analyte> anu)
			{
			// Each value is taken from position 'row' of that analyte's vector, in anu's order, so
			// anu must name only analytes that have a vector.
			Common.AnalyteSet pis = new Common.AnalyteSet(anu);
			foreach (Common.Analyte an in anu )
				{
				PseudoInverse pi = GetPseudoInverse(an);
				pis[an] = pi.Points[row];
				}
			return pis;
			}

		public void SetPseudoInverseRow(int r, Common.AnalyteSet aset)
			{
			foreach (var an in aset.Enumerator)
				{
				PseudoInverse pi = GetPseudoInverse(an);
				// Writes each value of aset into position r of its analyte's vector, the reverse
				// of GetPseudoInverseRow.
				pi.Points[r] = aset[an];
				}
			}

		/// <summary>
		/// Takes hi before lo, unlike SetThresholds, which takes lo first.
		/// </summary>
		public void SetFullRangeValues(double hi, double lo, double hemp)
			{
			FullRangeValueLo = lo;
			FullRangeValueHi = hi;
			FullRangeValueHemp = hemp;
			}

		public void SetOverRangeValue(double orv)
			{
			OverRangeValue = orv;
			}

		public void SetAdcGain(Common.AdcGain gain)
			{
			AdcGain = gain;
			}

		public void SetDarkBaseline(int db230, int db275)
			{
			DarkBaseline230 = db230;
			DarkBaseline275 = db275;
			}

		public Common.AnalyteSet GetChromatogramSet(int row, IEnumerable<Common.Analyte> anu)
			{
			// Returns a new set in anu's order; the stored row is left unchanged.
			return Chrom.Rows[row].OrderBy(anu);
			}

		public void SetPseudoinverseRange(uint first, uint last)
			{
			PseudoinverseFirst = first;
			PseudoinverseLast = last;
			}

		public void SetBaselines(uint sampleStart, uint sampleEnd, uint zeroStart, uint zeroEnd)
			{
			BaselineSampleStart = sampleStart;
			BaselineSampleEnd = sampleEnd;
			BaselineZeroStart = zeroStart;
			BaselineZeroEnd = zeroEnd;
			}

		public void SetFlowTarget(uint t)
			{
			FlowTarget = t;
			}

		public void SetFlowRange(uint r)
			{
			FlowRange = r;
			}

		public void SetFlowSlope(double m)
			{
			FlowSlope = m;
			}

		public void SetThresholds(double lo, double hi, double hemp)
			{
			ThresholdLo = lo;
			ThresholdHi = hi;
			ThresholdHemp = hemp;
			}
		}
	}
