using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

namespace ZENTATOR.Common
{
	/// <summary>
	/// Build and subversion revision
	/// </summary>
	public class SvnRev
		{
		public readonly int Ver;
		public readonly int Rev;

		public SvnRev()
			{
			// Get the target exe path, since during debugging
			// that will be different than the entry point path
			Assembly assm = Assembly.GetEntryAssembly();

			FileVersionInfo info = FileVersionInfo.GetVersionInfo(assm.Location);

			// Only the major and minor parts are used, so file version 3.7.x.y shows as " v3.7".
			Ver = info.FileMajorPart;
			Rev = info.FileMinorPart;
			}

		public string Verstr
			{
			get { return " v" + Ver + "." + Rev; }
			}

		static public SvnRev AddVersionToTitle(Form frm)
			{
			SvnRev rc = new SvnRev();
			// Appends on every call, so calling twice doubles the suffix.
			frm.Text += rc.Verstr;
			return rc;
			}
		}
	}
