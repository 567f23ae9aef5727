// Stand-in for HidLibrary (Mike O'Brien's USB HID library, not served by NuGet):
// only the members TeensyProgrammer calls, handing the real work on to HidSharp.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HidLibrary {
	public static class HidDevices {
		public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds) {
			return HidSharp.DeviceList.Local.GetHidDevices(vendorId)
				.Where(d => productIds.Contains(d.ProductID))
				.Select(d => new HidDevice(d))
				.ToList();
		}
	}

	public class HidDevice {
		private readonly HidSharp.HidDevice _device;

		internal HidDevice(HidSharp.HidDevice device) {
			_device = device;
		}

		public HidReport CreateReport() {
			return new HidReport(_device.GetMaxOutputReportLength());
		}

		public bool WriteReport(HidReport report) {
			var bytes = new byte[1 + report.Data.Length];
			bytes[0] = report.ReportId;
			report.Data.CopyTo(bytes, 1);
			try {
				using (var stream = _device.Open()) {
					stream.Write(bytes);
				}
				return true;
			} catch {
				return false;
			}
		}

		// The serial number as UTF-16 bytes
		public bool ReadSerialNumber(out byte[] data) {
			try {
				data = Encoding.Unicode.GetBytes(_device.GetSerialNumber());
				return true;
			} catch {
				data = new byte[0];
				return false;
			}
		}
	}

	public class HidReport {
		public byte ReportId { get; set; }

		// The report less its ID byte
		public byte[] Data { get; set; }

		public HidReport(int reportSize) {
			Data = new byte[reportSize - 1];
		}
	}
}
