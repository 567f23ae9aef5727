/*
 * Parses and orders box firmware revisions written as Major.Minor.Revision. "1.2.123" gives 1, 2,
 * 123; a single number such as "57" is read as 1.2.57; any other token count leaves 0.0.0.
 * CompareTo orders by major, then minor, then revision.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ZENTATOR.Common
{
	// Firmware (box) revision

	public class FwRev :IComparable
		{
		public readonly int Major;
		public readonly int Minor;
		public readonly int Revision;

		//ex: constant "1.2.123"
		public FwRev()
			{

			}
		public FwRev(string dotted)
			{
			Major = Minor = Revision = 0;
			string [] tok = dotted.Split('.');
			if(3 == tok.Length)
				{
				Major = tok[0].toI32();
				Minor = tok[1].toI32();
				Revision = tok[2].toI32();
				}
			else if(1 == tok.Length)
				{
				// allow responses from older fw that just return a single rev num
				Major = 1; Minor = 2;
				Revision = tok[0].toI32();
				}
			}

		public override string ToString()
			{
			return Major + "." + Minor + "." + Revision;
			}

		public int CompareTo(object obj)
			{
			// Casts directly, so the argument must be an FwRev.
			FwRev rhs = (FwRev)obj;
			int rc = Major.CompareTo(rhs.Major);
			if (rc == 0)
				{
				rc = Minor.CompareTo(rhs.Minor);
				if (rc == 0)
					{
					rc = Revision.CompareTo(rhs.Revision);
					}
				}
			return rc;
			}
		}
	}
