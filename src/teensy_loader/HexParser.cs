/*
 * Loads an Intel HEX text file into a fixed 256 × 1024 = 262144-byte flash image whose untouched
 * bytes stay 0xFF. FlashImage.Load fills a copy of a blank image through HexParser.ParseStream and
 * wraps the result, throwing if parsing fails. HexParser keeps the current base addresses in
 * static fields, so ParseStream resets them first and one parse must finish before another begins.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace ZENTATOR {
	public partial class Teensy {
		public class FlashImage {
			public const int NumBlocks = 256;
			public const int BlockSize = 1024;
			public const int FlashSize = NumBlocks * BlockSize;
			public const int DataOffset = 64;

			public IEnumerable<byte> Data { get; private set; }

			public FlashImage() {
				Data = Enumerable.Repeat((byte) 0xFF, FlashSize).ToArray();
			}

			public FlashImage(IEnumerable<byte> data) : this() {
				if (data.Count() == Data.Count()) {
					this.Data = data.ToArray();
				} else {
					throw new System.Exception("Invalid Image size; expected " + Data.Count() + " got " + data.Count());
				}
			}

			public static FlashImage Load(string hexpath) {
				var img = new FlashImage();

				using (var fs = File.OpenText(hexpath)) {
					var image = img.Data.ToArray();
					if (HexParser.ParseStream(fs, image)) {
						img = new FlashImage(image);
					} else {
						throw new System.Exception("Invalid hex file " + hexpath);
					}
					fs.Close();
				}

				return img;
			}

			/// <summary>
			/// Copies the low three bytes of addr into rep, where a programming report carries its
			/// block address.
			/// </summary>
			public static void AddrCopy(byte[] rep, byte[] addr) {
				rep[0] = addr[0];
				rep[1] = addr[1];
				rep[2] = addr[2];
			}
		}

		public class HexParser {
			private enum RecordType {
				Data = 0,
				EOF = 1,
				ExSegAdr = 2,
				StartSegAdr = 3,
				ExLinAdr = 4,
				StartLinAdr = 5
			}

			private static uint ULBA;
			private static uint SEGBA;

			public static bool ParseStream(TextReader r, byte[] Image) {
				ULBA = 0;
				SEGBA = 0;

				for (var line = r.ReadLine(); line != null; line = r.ReadLine()) {
					if (!ParseLine(line, Image))
						return false;
				}

				return true;
			}

			private static bool ParseLine(string line, byte[] FW_Image) {
				if (line.Length >= 11) {
					if (line[0] == ':') {
						byte numBytes = System.Convert.ToByte(line.Substring(1, 2), 16);
						uint addr = System.Convert.ToUInt16(line.Substring(3, 4), 16);
						var type = (RecordType) System.Convert.ToByte(line.Substring(7, 2));

						// A record's length is fixed by its count byte: colon, count, address,
						// type and checksum take 11 characters, plus two per data byte, so 16 data
						// bytes need exactly 43 characters; any other length fails the parse.
						if (line.Length == 11 + (numBytes * 2)) {
							var data = new byte[numBytes];
							for (int i = 0; i < numBytes; i++) {
								data[i] = System.Convert.ToByte(line.Substring(9 + (i * 2), 2), 16);
							}

							switch (type) {
							case RecordType.Data:
								uint index = ULBA + SEGBA + addr;
								data.CopyTo(FW_Image, index);
								break;
							case RecordType.ExLinAdr:
								SEGBA = 0;
								// Example: data 12 34 gives 0x1234 << 16 = 0x12340000 as the upper
								// base, and the segment base is cleared.
								ULBA = ((256U) * data[0]) + data[1];
								ULBA <<= 16;
								break;
							case RecordType.ExSegAdr:
								ULBA = 0;
								// Example: data 10 00 gives 0x1000 << 4 = 0x10000; EOF and
								// start-address records fall through and are accepted without
								// effect.
								SEGBA = ((256U) * data[0]) + data[1];
								SEGBA <<= 4;
								break;
							}
							return true;
						}
					}
				}
				return false;
			}
		}
	}
}
