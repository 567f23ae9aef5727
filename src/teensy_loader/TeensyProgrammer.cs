/*
 * Writes a flash image to a Teensy in its HalfKay bootloader over USB HID. Program finds the HID
 * device by serial number, splits the image into 1024-byte blocks, sends each as one report with a
 * 24-bit address and data at offset 64, and can end with a reboot report; the Progress callbacks
 * get Start, one Inc per block, then Done. BatchExtensions chunks a sequence into fixed-size
 * arrays, and PjrcProgramer closes a running PJRC Teensy loader window through user32 calls.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using ZENTATOR;

namespace ZENTATOR {
	internal static class BatchExtensions {
		public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(this IEnumerable<TSource> source, int size) {
			return Batch(source, size, x => x);
		}

		public static IEnumerable<TResult> Batch<TSource, TResult>(this IEnumerable<TSource> source, int size, Func<IEnumerable<TSource>, TResult> resultSelector) {
			if (source == null) throw new ArgumentNullException("source");
			if (size <= 0) throw new ArgumentOutOfRangeException("size");
			if (resultSelector == null) throw new ArgumentNullException("resultSelector");
			return BatchImpl(source, size, resultSelector);
		}

		/// <summary>
		/// Each full chunk is a new array; a trailing partial chunk is trimmed with Array.Resize,
		/// so 10 items in chunks of 4 give 4, 4 and 2, and an empty source yields nothing.
		/// </summary>
		static IEnumerable<TResult> BatchImpl<TSource, TResult>(this IEnumerable<TSource> source, int size, Func<IEnumerable<TSource>, TResult> resultSelector) {
			Debug.Assert(source != null);
			Debug.Assert(size > 0);
			Debug.Assert(resultSelector != null);

			var array = default(TSource[]);
			int bucketSize = 0;

			using (var iter = source.GetEnumerator()) {
				while (iter.MoveNext()) {
					if (array == null) {
						array = new TSource[size];
					}

					array[bucketSize] = iter.Current;
					bucketSize += 1;

					if (bucketSize == size) {
						yield return resultSelector(array);
						bucketSize = 0;
						array = null;
					}
				}
			}

			if (array != null && bucketSize > 0) {
				Array.Resize(ref array, bucketSize);
				yield return resultSelector(array);
			}
		}
	}
}

namespace ZENTATOR {

	public static class TeensyProgrammer {
		public class Progress {
			public delegate void StartDelegate(int max);

			public delegate void IncDelegate();

			public delegate void DoneDelegate();

			public StartDelegate Start { get; private set; }

			public IncDelegate Inc { get; private set; }

			public DoneDelegate Done { get; private set; }

			public Progress(StartDelegate start, IncDelegate inc, DoneDelegate done) {
				this.Start = start;
				this.Inc = inc;
				this.Done = done;
			}
		}

		public enum Result {
			Unknown,
			NoDevice,
			WriteFailed,
			Success
		}

		public static Result Program(Teensy.Device dvc, Teensy.FlashImage img, Progress prog, bool reboot) {
			var hidDvc = FindHidDevice(dvc.Sernum);
			if (null == hidDvc) {
				return Result.NoDevice;
			}

			// The maximum is NumBlocks because Inc runs once per block, whether written or
			// skipped.
			prog.Start(Teensy.FlashImage.NumBlocks);

			int addr = 0;
			foreach (var block in MoreEnumerable.Batch(img.Data, Teensy.FlashImage.BlockSize)) {
				// Only write blocks non-empty blocks, except the first, since the state is unknown
				if (block.Any(d => d != 0xFF) || 0 == addr) {
					var rep = _preparePgmReport(addr, block.ToArray());

					// A failed write is retried once after 10 ms before the whole run stops with
					// WriteFailed.
					if (!hidDvc.WriteReport(rep)) {
						Thread.Sleep(10);
						if (!hidDvc.WriteReport(rep)) {
							return Result.WriteFailed;
						}
					}
					Thread.Sleep(0 == addr ? 100 : 1);
				}

				addr += Teensy.FlashImage.BlockSize;
				prog.Inc();
			}

			prog.Done();

			if (reboot) {
				_reboot(hidDvc);
			}
			return Result.Success;
		}

		private static void _reboot(HidLibrary.HidDevice hidDvc) {
			var report = hidDvc.CreateReport();
			// The three address bytes set to 0xFF, the positions that hold a block address in
			// programming reports, form the reboot request.
			report.Data[0] = 0xFF;
			report.Data[1] = 0xFF;
			report.Data[2] = 0xFF;
			hidDvc.WriteReport(report);
		}

		public static void Reboot(Teensy.Device dvc) {
			var hidDvc = FindHidDevice(dvc.Sernum);
			if (null != hidDvc) {
				_reboot(hidDvc);
			}
		}

		private static uint _getSerialNumber(HidLibrary.HidDevice device) {
			byte[] serial;
			device.ReadSerialNumber(out serial);
			var snStr = Encoding.Unicode.GetString(serial).TrimEnd("\0".ToArray());
			// The HID serial is a UTF-16 hex string; multiplied by 10 it matches Device.Sernum,
			// e.g. "1E240" gives 1234560.
			return System.Convert.ToUInt32(snStr, 16)*10;
		}

		private static HidLibrary.HidReport _preparePgmReport(int addr, byte[] data) {
			// 65 + 1024 = 1089 bytes: address in bytes 0 to 2, then block data from DataOffset 64
			// through byte 1087.
			var report = new HidLibrary.HidReport(65 + Teensy.FlashImage.BlockSize);
			report.ReportId = 0;
			// On a little-endian machine BitConverter puts the low byte first, so address 0x400
			// becomes 00 04 00.
			Teensy.FlashImage.AddrCopy(report.Data, BitConverter.GetBytes(addr));
			data.CopyTo(report.Data, Teensy.FlashImage.DataOffset);

			return report;
		}

		public static HidLibrary.HidDevice FindHidDevice(uint sernum) {
			var dvc = default(HidLibrary.HidDevice);

			var start = DateTime.Now;
			// Polls every 500 ms for about 3 seconds and returns null if no HalfKay device reports
			// the serial number.
			while (DateTime.Now < (start + TimeSpan.FromSeconds(3))) {
				var devs = HidLibrary.HidDevices.Enumerate((int) Teensy.UsbDefs.VID, new int[] { (int) Teensy.UsbDefs.HalfkayPID });
				dvc = devs.FirstOrDefault(x => _getSerialNumber(x) == sernum);
				if (null != dvc) {
					break;
				}
				Thread.Sleep(500);
			}

			return dvc;
		}



		/// <summary>
		/// Finds the window of the PJRC Teensy loader in order to close it.
		/// </summary>
		public static class PjrcProgramer {
			[DllImport("user32.dll")]
			static extern IntPtr FindWindow(string sClassname, string sAppName);

			[DllImport("user32.dll", CharSet = CharSet.Auto)]
			static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

			[DllImport("user32.dll")]
			internal static extern IntPtr SetForegroundWindow(IntPtr hWnd);


			/// <summary>
			/// Looks up a top-level window with class wxWindowClassNR and title Teensy; IntPtr.Zero
			/// means none was found.
			/// </summary>
			public static IntPtr _findWindow() {
				return FindWindow("wxWindowClassNR", "Teensy");
			}

			public static bool IsRunning() {
				var wnd = _findWindow();
				return wnd != IntPtr.Zero;
			}

			private static UInt32 WM_CLOSE = 0x0010;
			public static void Close() {
				var wnd = _findWindow();

				if (wnd != IntPtr.Zero) {
					SetForegroundWindow(wnd);
					SendMessage(wnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
					SetForegroundWindow(wnd);
					// Wait for it to close
					for (int i = 0; wnd != IntPtr.Zero && i < 5; i++) {
						wnd = _findWindow();
						if (wnd != IntPtr.Zero) {
							Thread.Sleep(1000);
						}
					}
				}
			}
		} // PjrcProgrammer
	} // TeensyProgrammer
}
