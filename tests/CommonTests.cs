/*
 * Checks the parsing, printing and ordering rules of the ZENTATOR.Common value types that Box
 * relies on, mostly through small worked inputs and expected strings. InCommaDecimalCulture, also
 * called from BoxTests, switches the current thread to de-DE so that the same checks prove numbers
 * print and parse with a point whatever the culture.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZENTATOR.Common;

namespace ZENTATOR.Tests
{
	public class CommonTests
		{
		// Runs act where the decimal separator is a comma, then puts the culture back
		internal static void InCommaDecimalCulture(Action act)
			{
			// de-DE uses a comma as decimal separator; the old culture is put back in finally so a
			// failed assertion doesn't leave it on the thread.
			CultureInfo old = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
				{
				act();
				}
			finally
				{
				Thread.CurrentThread.CurrentCulture = old;
				}
			}

		[Fact]
		public void AnalyteSetParsesPrintsReordersAndCompares()
			{
			var set = AnalyteSet.Parse("1.5,0,2,3,4,5");
			Assert.Equal(1.5, set[Analyte.CBD]);
			// Fields map to analytes with CBD first and THCA last; ToCsv(2) prints a zero as "0"
			// but other values with two decimals, so 1.5 becomes "1.50".
			Assert.Equal("1.50,0,2.00,3.00,4.00,5.00", set.ToCsv(2));
			// OrderBy picks fields in the given order, THCA then CBD, giving "5.0,1.5".
			Assert.Equal("5.0,1.5", set.OrderBy(new[] { Analyte.THCA, Analyte.CBD }).ToCsv(1));
			// A difference of 1e-10 counts as similar, but one of 0.1 doesn't.
			Assert.True(set.IsSimilarTo(AnalyteSet.Parse("1.5000000001,0,2,3,4,5")));
			Assert.False(set.IsSimilarTo(AnalyteSet.Parse("1.5,0,2,3,4,5.1")));
			Assert.False(set.IsAllZeroes);
			Assert.True(new AnalyteSet().IsAllZeroes);
			InCommaDecimalCulture(() =>
				{
				Assert.Equal("1.50,0,2.00,3.00,4.00,5.00", set.ToCsv(2));
				Assert.True(set.IsSimilarTo(AnalyteSet.Parse(set.ToCsv())));
				});
			}

		[Fact]
		public void AnalyteSetParseRefusesWrongFieldCount()
			{
			var ex = Assert.Throws<Exception>(() => AnalyteSet.Parse("1,2,3"));
			// Parse demands exactly six fields and names both counts in the error.
			Assert.Contains("expected 6 flds, got 3", ex.Message);
			}

		[Fact]
		public void AnalyteMapMapsBothWays()
			{
			var map = new AnalyteMap();
			Assert.Equal(Analytes.All, map.Enumerator);
			Assert.Equal(3, map[Analyte.D9THC]);
			// Moving THCA to index 0 also updates the reverse lookup, and the map keeps all six
			// entries.
			map[Analyte.THCA] = 0;
			Assert.Equal(Analyte.THCA, map[0]);
			Assert.Equal(0, map[Analyte.THCA]);
			Assert.Equal(6, map.Length);
			}

		[Fact]
		public void StringsParseToNumbersAnalytesAndBools()
			{
			Assert.Equal(Analyte.D9THC, "D9".toAnalyte());
			Assert.Equal(Analyte.CBDA, "CBDA".toAnalyte());
			Assert.True("1".toBool(false));
			Assert.False("false".toBool(true));
			// Text that parses as neither value returns the default passed in, here true.
			Assert.True("maybe".toBool(true));
			Assert.Equal(-12, "-12".toI32());
			// Bad or out-of-range text gives 0: "x12" as int, and "-1" as uint rather than a
			// wrapped value.
			Assert.Equal(0, "x12".toI32());
			Assert.Equal(0u, "-1".toU32());
			Assert.Equal(2.5, "2.5".toDouble());
			Assert.Equal('\0', "".FirstChar());
			var dt = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			// The time_t conversion round-trips a UTC time to the second.
			Assert.Equal(dt, dt.toTime_t().toDateTime());
			}

		[Fact]
		public void FwRevReadsDottedAndOlderSingleFieldForms()
			{
			Assert.Equal("1.3.150", new FwRev("1.3.150").ToString());
			// A single-field revision such as "2245" is read as 1.2.2245.
			Assert.Equal("1.2.2245", new FwRev("2245").ToString());
			// Fields compare left to right, so 1.3.1 outranks 1.2.999 despite the larger last
			// field.
			Assert.True(new FwRev("1.3.1").CompareTo(new FwRev("1.2.999")) > 0);
			Assert.True(new FwRev("1.3.1").CompareTo(new FwRev("1.3.2")) < 0);
			}

		[Fact]
		public void HempFitValuesRoundTripAndRefuseZero()
			{
			Assert.Equal("12,34", HempFitValues.Parse("12,34").ToString());
			// A zero first value or a lone value is refused.
			Assert.Throws<Exception>(() => HempFitValues.Parse("0,34"));
			Assert.Throws<Exception>(() => HempFitValues.Parse("12"));
			}

		[Fact]
		public void ValvePosCalParsesAndValidatesOrder()
			{
			var cal = ValvePosCal.Parse("1,2,3,4");
			Assert.True(cal.IsValid);
			Assert.Equal("1.00,2.00,3.00,4.00", cal.ToCsv());
			InCommaDecimalCulture(() => Assert.Equal("0.50,1.00,2.00,3.00", ValvePosCal.Parse(ValvePosCal.Parse("0.5,1,2,3").ToCsv()).ToCsv()));
			// Values must rise and the first must not be zero; "1,3,2,4" and "0,2,3,4" parse but
			// are invalid, while three values throw.
			Assert.False(ValvePosCal.Parse("1,3,2,4").IsValid);
			Assert.False(ValvePosCal.Parse("0,2,3,4").IsValid);
			Assert.Throws<Exception>(() => ValvePosCal.Parse("1,2,3"));
			}

		[Fact]
		public void CalibrationRowsChromatogramAndSetters()
			{
			var cal = new Calibration();
			cal.SetPseudoInverseRow(7, AnalyteSet.Parse("1,2,3,4,5,6"));
			// Row 7 holds one value per analyte, so the D9THC column's point 7 is the row's fourth
			// field, 4.
			Assert.Equal(4.0, cal.GetPseudoInverse(Analyte.D9THC).Points[7]);
			Assert.Equal("6,1", cal.GetPseudoInverseRow(7, new[] { Analyte.THCA, Analyte.CBD }).ToCsv(0));
			cal.Chrom.Rows[3][Analyte.CBN] = 9;
			Assert.Equal("9,0", cal.GetChromatogramSet(3, new[] { Analyte.CBN, Analyte.CBD }).ToCsv(0));
			// Giving 1,2,3,4 puts 3 in BaselineZeroStart and 2 in BaselineSampleEnd, so the order
			// is sample start, sample end, zero start, zero end.
			cal.SetBaselines(1, 2, 3, 4);
			Assert.Equal(3u, cal.BaselineZeroStart);
			Assert.Equal(2u, cal.BaselineSampleEnd);
			cal.SetFullRangeValues(10, 5, 7);
			// SetFullRangeValues takes the high value before the low.
			Assert.Equal(10, cal.FullRangeValueHi);
			Assert.Equal(5, cal.FullRangeValueLo);
			}

		[Fact]
		public void CalSerialNamesParseAndPrint()
			{
			var sn = new Calibration.Serialnumber("BOX12-20200102B_hidden");
			Assert.True(sn.Valid);
			// Text before '-' is the box serial; the date and letter after it form Serial with the
			// letter lowercased, and the "_hidden" suffix shows only in Rev.ToString(true).
			Assert.Equal("BOX12", sn.BoxSerial);
			Assert.Equal("20200102b", sn.Serial);
			Assert.Equal("BOX12-20200102b", sn.ToString());
			Assert.Equal("20200102b_hidden", sn.Rev.ToString(true));
			Assert.Equal(new DateTime(2020, 1, 2), sn.Rev.Date.ToDateTime());
			}

		[Fact]
		public void CalSerialNamesThrowOnBadNameOnlyWhenAsked()
			{
			// Without the throw flag, a bad name gives Serial "NOTVALID" or Valid false, and a
			// 2015 date counts as bad; passing true makes each throw.
			Assert.Equal("NOTVALID", new Calibration.Serialnumber("BOX12").Serial);
			Assert.False(new Calibration.Serialnumber("BOX12-20150102a").Valid);
			Assert.Throws<Exception>(() => new Calibration.Serialnumber("BOX12", true));
			Assert.Throws<Exception>(() => new Calibration.Serialnumber("BOX12-2020010", true));
			Assert.Throws<Exception>(() => new Calibration.Serialnumber("BOX12-20150102a", true));
			}

		[Fact]
		public void CalRevisionsCompareByDateThenLetter()
			{
			var rev = new Calibration.Revision("20200102b", true);
			// Revisions compare by date first, then by letter.
			Assert.True(rev.CompareTo(new Calibration.Revision(2020, 1, 2, 'a')) > 0);
			Assert.True(rev.CompareTo(new Calibration.Revision(2020, 1, 3, 'a')) < 0);
			Assert.Equal(0, rev.CompareTo(new Calibration.Revision(new DateTime(2020, 1, 2), 'b')));
			// X-20210101a sorts after Y-20201231z even though X precedes Y, so the revision
			// decides.
			Assert.True(new Calibration.Serialnumber("X-20210101a").CompareTo(new Calibration.Serialnumber("Y-20201231z")) > 0);
			}

		[Fact]
		public void SvnRevAddsBuildVersionToWindowTitle()
			{
			using (var frm = new Form { Text = "Tool" })
				{
				// AddVersionToTitle appends " v", Ver, a dot and Rev to the form's text and
				// returns the values it used.
				SvnRev rev = SvnRev.AddVersionToTitle(frm);
				Assert.Equal("Tool v" + rev.Ver + "." + rev.Rev, frm.Text);
				}
			}
		}
}
