/*
 * Finds attached Teensy boards with a WMI query over Plug and Play entities carrying the Teensy
 * vendor ID and turns each into a Device with mode, COM port and serial number. Serial-mode and
 * HalfKay-mode entries map to the same serial number, so Device.Update can follow a board after it
 * reboots and copy the mode and port of the matching entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using ZENTATOR.Common;
using ZENTATOR;

namespace ZENTATOR {
	public partial class Teensy {
		public enum Modes {
			Unknown = 0,
			UsbSerial = 1,
			HalfKay = 2
		}

		public class UsbDefs {
			public static uint VID = 0x16C0;
			public static uint SerialPID = 0x0483;
			public static uint HalfkayPID = 0x478;
		}

		public class Finder {
			/// <summary>
			/// In WQL LIKE an underscore is a wildcard, so [_] matches a literal one; the vendor ID
			/// is formatted as 16C0.
			/// </summary>
			private static string _vidStr = $"'%USB_VID[_]{UsbDefs.VID:X}%'";

			public static IEnumerable<Device> FindTeensys() {
				var deviceList = new List<Device>();
				using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE " + _vidStr)) {
					foreach (ManagementBaseObject queryObj in searcher.Get())
					{
						var device = _makeDevice(queryObj);
						if (device != null) {
							deviceList.Add(device);
						}
					}
				}

				return deviceList;
			}

			private static Device _makeDevice(ManagementBaseObject mgmtObj) {
				var device = default(Device);

				try {
					var idParts = ((string) mgmtObj["PNPDeviceID"]).Split("\\".ToArray());
					if (3 == idParts.Length && idParts[0] == "USB") {
						var pidLoc = idParts[1].IndexOf("PID_");
						if (pidLoc >= 0) {
							pidLoc += 4;
							var pid = System.Convert.ToUInt32(idParts[1].Substring(pidLoc, 4), 16);
							if (pid == UsbDefs.SerialPID) {
								var id = System.Convert.ToUInt32(idParts[2]);
								// A caption such as "USB Serial Device (COM5)" split on the
								// parentheses yields "COM5" at index 1.
								var port = ((string) mgmtObj["Caption"]).Split("()".ToArray())[1];

								device = new Device {
									Mode = Modes.UsbSerial,
									Port = port,
									Sernum = id
								};

							} else if (pid == UsbDefs.HalfkayPID) {
								// The HalfKay instance ID is hexadecimal and multiplied by 10 to
								// equal the decimal serial-mode ID, e.g. 1E240 gives 1234560.
								var id = (System.Convert.ToUInt32(idParts[2],16) * 10);
								if (id < 0xFF000000u) {
									device = new Device {
										Mode = Modes.HalfKay,
										Port = "",
										Sernum = id
									};
								}
							}
						}
					}
				}
				catch {
				}

				return device;
			}
		}


		public class Device {
			public Modes Mode;

			public uint Sernum { get; set; }
			public string Port { get; set; }

			public int PortNumber {
				get { return Port.Replace("COM", "").toI32(); }
			}

			public void StartBootloader() {
				if (Mode != Modes.HalfKay) {
					using (var port = new System.IO.Ports.SerialPort(Port)) {
						port.Open();
						port.BaudRate = 134; // Teensy Softreboot baud
					}
				}
			}

		    public bool IsConnected => Mode == Modes.HalfKay || Mode == Modes.UsbSerial;

		    public void Update() {
				// Cleared first, so a board that is no longer found reads as Unknown and
				// IsConnected turns false.
				Mode = Modes.Unknown;
				Port = "";

				var devices = Finder.FindTeensys();
				var device = devices.Where(d => d.Sernum == Sernum).FirstOrDefault();
				if (device != null) {
					Mode = device.Mode;
					Port = device.Port;
				}
			}
		}
	}
}
