/*
 * Loads Intel HEX lines into Teensy.FlashImage through a temporary file and checks where bytes
 * land, and checks TeensyProgrammer's answer when no board is attached.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZENTATOR.Tests {
	public class TeensyTests {
		private static byte[] _load(params string[] lines) {
			var path = Path.GetTempFileName();
			File.WriteAllLines(path, lines);
			try {
				return Teensy.FlashImage.Load(path).Data.ToArray();
			} finally {
				File.Delete(path);
			}
		}

		[Fact]
		public void LoadPutsHexDataIntoFlashImage() {
			// One 4-byte data record at 0x0010; the bytes around it keep the 0xFF fill.
			var img = _load(":0400100001020304E2", ":00000001FF");
			Assert.Equal(Teensy.FlashImage.FlashSize, img.Length);
			Assert.Equal(new byte[] { 0xFF, 1, 2, 3, 4, 0xFF }, img.Skip(0x0F).Take(6));
		}

		[Fact]
		public void LoadOffsetsDataAfterExtendedAddressRecords() {
			// A type 04 record sets base 0x10000, so 0x0020 lands at 0x10020; a type 02 record
			// with 0x1000 gives 0x1000 × 16, the same base.
			var img = _load(":020000040001F9", ":02002000ABCD66", ":020000021000EC", ":01000500EE0C");
			Assert.Equal(new byte[] { 0xAB, 0xCD }, img.Skip(0x10020).Take(2));
			Assert.Equal(0xEE, img[0x10005]);
			Assert.Equal(0xFF, img[0x20]);
		}

		[Fact]
		public void MalformedLineFailsTheLoad() {
			// A truncated record throws, and so does a 10-byte image buffer.
			Assert.Throws<Exception>(() => _load(":0400100001020304E2", ":04001000010203"));
			Assert.Throws<Exception>(() => new Teensy.FlashImage(new byte[10]));
		}

		[Fact]
		public void ProgramAnswersNoDeviceWithoutTeensy() {
			var started = false;
			var prog = new TeensyProgrammer.Progress(max => started = true, () => { }, () => { });
			// With no matching device, Program returns NoDevice before the start callback runs.
			var rc = TeensyProgrammer.Program(new Teensy.Device { Sernum = 12340 }, new Teensy.FlashImage(), prog, true);
			Assert.Equal(TeensyProgrammer.Result.NoDevice, rc);
			Assert.False(started);
		}
	}
}
