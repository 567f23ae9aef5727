/*
 * Defines the analyte enum whose order indexes every analyte-ordered array, plus a parser for a
 * two-field hemp-fit pair.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ZENTATOR.Common {
	public enum Analyte { CBD, CBDA, CBN, D9THC, CBC, THCA }

	// The gain character the box sends
	public enum AdcGain { }

	public static class Analytes {
		public static Analyte[] All {
			get { return (Analyte[])Enum.GetValues(typeof(Analyte)); }
		}

		public static int Count {
			// Highest enum value plus one; with the current contiguous values this is 6.
			get { return (int)All.Max() + 1; }
		}
	}
	
	public class HempFitValues {
		public UInt32 D9;
		public UInt32 THCA;

		public static HempFitValues Parse(string s) {
			var rc = new HempFitValues();
			var toks = s.Split(',');
			if (!(toks.Length == 2)) throw new Exception("HempFitValues expected 2 flds, got " + toks.Length);
			// "a,b" must give two positive integers; a zero or unparsable field throws.
			rc.D9 = toks[0].toU32(); if (rc.D9 == 0) throw new Exception("Invalid value for HempFitValues.D9");
			rc.THCA = toks[1].toU32(); if (rc.THCA == 0) throw new Exception("Invalid value for HempFitValues.THCA");

			return rc;
		}

		public override string ToString() {
			return D9.ToString() + "," + THCA.ToString();
		}
	}
	}
