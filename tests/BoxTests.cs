/*
 * Drives ZENTATOR.Box over TCP against a StandIn server that StandInFixture starts once for the
 * class, on a temporary folder it seeds with CAL, DIAG and DIAG2 files and deletes afterwards.
 * Each test opens and authenticates a Box through _open, plants or inspects raw values in
 * StandIn.Store, and disconnects. Store and the listener are shared by every test, so tests that
 * change seeded keys, the refused key or the listener put them back in finally blocks.
 * Box.ShowMessage feeds _messages, so tests can demand silence or one particular message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoxStandIn;
using Xunit;
using ZENTATOR.Common;

namespace ZENTATOR.Tests
{
	// Starts the box stand-in before the Box tests and stops it after them
	public class StandInFixture : IDisposable
	{
		/// <summary>
		/// A random name under the temp folder keeps each run's files apart, and Dispose removes
		/// the whole tree.
		/// </summary>
		public readonly string SdFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		public readonly StandIn StandIn;

		public StandInFixture()
		{
			// StandIn lists each top-level folder followed by its files and byte lengths; cal.txt
			// holds three bytes, which gives the "\tcal.txt\t3\n" line that
			// ListsAndDownloadsSdFiles looks for.
			Directory.CreateDirectory(Path.Combine(SdFolder, "CAL"));
			Directory.CreateDirectory(Path.Combine(SdFolder, "DIAG"));
			File.WriteAllText(Path.Combine(SdFolder, "CAL", "cal.txt"), "cal");
			File.WriteAllText(Path.Combine(SdFolder, "DIAG", "run1.txt"), "flow ok\n");
			// A second folder whose name also begins with DIAG lets catDiagFiles be checked for
			// picking up more than one folder while CAL's file stays out.
			Directory.CreateDirectory(Path.Combine(SdFolder, "DIAG2"));
			File.WriteAllText(Path.Combine(SdFolder, "DIAG2", "run2.txt"), "pump ok\n");
			StandIn = new StandIn(SdFolder);
			// Start binds the loopback address on StandIn.Port and serves each client on its own
			// background thread, which is what Box.Open("localhost") reaches.
			StandIn.Start();
		}

		public void Dispose()
		{
			StandIn.Stop();
			// The delete must be recursive because the folder holds subfolders and files.
			Directory.Delete(SdFolder, true);
		}
	}

	/// <summary>
	/// xUnit builds one StandInFixture for all tests here but a new BoxTests for each test, so
	/// _messages starts empty every time while Store carries over between tests.
	/// </summary>
	public class BoxTests : IClassFixture<StandInFixture>
	{
		private readonly StandInFixture _fx;
		private readonly List<string> _messages = new List<string>();

		public BoxTests(StandInFixture fx)
		{
			_fx = fx;
		}

		/// <summary>
		/// Fails the test at once if either connecting or the identity check goes wrong, so later
		/// assertions never run against a half-open box.
		/// </summary>
		private Box _open()
		{
			var box = new Box { ShowMessage = _messages.Add };
			Assert.True(box.Open("localhost"));
			Assert.Equal(Box.AUTHSTATES.VALID, box.Authenticate());
			return box;
		}

		// Runs act while the stand-in stores value under key, then puts the old value back
		private void _withStored(string key, string value, Action act)
		{
			// The indexer throws for a missing key, so only keys the StandIn constructor seeds,
			// such as "#", "x" and "+u", can be swapped this way.
			string old = _fx.StandIn.Store[key];
			_fx.StandIn.Store[key] = value;
			try
			{
				act();
			}
			finally
			{
				// Restoring in finally keeps a failed assertion inside act from leaving a changed
				// value behind for later tests.
				_fx.StandIn.Store[key] = old;
			}
		}

		/// <summary>
		/// The max and progress callbacks do nothing and the increment callback returns true;
		/// CalibrationTransferStopsWhenAborted swaps in one returning false and expects the
		/// transfer to fail, so returning true lets it run to its end.
		/// </summary>
		private static Box.XferProgress _progress(Box.XferProgress.DoneDelegate done)
		{
			return new Box.XferProgress(max => { }, prog => true, inc => true, done);
		}

		[Fact]
		public void OpensAuthenticatesDisconnectsAndReopens()
		{
			Box box = _open();
			Assert.StartsWith("LightLab", box.VerStr);
			Assert.Equal("localhost", box.Port);
			box.Disconnect();
			Assert.False(box.IsOpen);
			// Reopen takes no port and relies on the one kept from Open, checked above as
			// localhost; identity is checked again on the new connection.
			Assert.True(box.Reopen());
			Assert.Equal(Box.AUTHSTATES.VALID, box.Authenticate());
			box.Disconnect();
		}

		[Fact]
		public void OpenWhereNothingListensSaysWhy()
		{
			// Stopping the shared listener makes the connection refused; the finally restarts it
			// with a fresh TcpListener so later tests can still connect.
			_fx.StandIn.Stop();
			try
			{
				var box = new Box { ShowMessage = _messages.Add };
				Assert.False(box.Open("localhost"));
				Assert.False(box.IsOpen);
				// The failure reason arrives through ShowMessage rather than an exception, so it
				// lands in _messages.
				Assert.NotEmpty(_messages);
			}
			finally
			{
				_fx.StandIn.Start();
			}
		}

		[Fact]
		public void AuthenticateFailsOnForeignId()
		{
			// StandIn answers the "#" query from this entry, seeded with the text VerStr was
			// checked against above; any other text makes Authenticate give FAIL.
			_withStored("#", "SomeOtherBox", () =>
			{
				var box = new Box();
				Assert.True(box.Open("localhost"));
				Assert.Equal(Box.AUTHSTATES.FAIL, box.Authenticate());
				box.Disconnect();
			});
		}

		[Fact]
		public void ReadsFirmwareVersionAndFeatures()
		{
			Box box = _open();
			// The revision, feature support and ShiftWidth expected here all follow from the
			// "1.3.150" that StandIn seeds under "v".
			Assert.Equal("1.3.150", box.fwVersion);
			Assert.Equal(3150, box.svnRevision);
			Assert.True(box.SupportsFeature(Box.Feature.SvnRevHack));
			Assert.Equal(60, box.ShiftWidth);
			box.Disconnect();
		}

		[Fact]
		public void OlderFirmwareRefusesNewerMembersAndNegativeDarkBaselines()
		{
			Box box = _open();
			// After forcing the Hemp feature's version, the first read of MoistureCorrectionOn
			// throws naming revision 3120, and the next read returns false instead of throwing.
			box.ForceSupportedFeatureVersion(Box.Feature.Hemp);
			var ex = Assert.Throws<Exception>(() => box.MoistureCorrectionOn);
			Assert.Contains("3120", ex.Message);
			Assert.False(box.MoistureCorrectionOn);

			// A negative DarkBaseline230 passes at the seeded firmware but is refused once the
			// version is forced to CalDarkBaseline275's.
			var cal = new Calibration { DarkBaseline230 = -1 };
			box.TestCalibrationCompatability(cal);
			box.ForceSupportedFeatureVersion(Box.Feature.CalDarkBaseline275);
			Assert.Throws<Exception>(() => box.TestCalibrationCompatability(cal));
			box.Disconnect();
		}

		[Fact]
		public void ValidatesAnalyteIndexesAgainstTheBox()
		{
			Box box = _open();
			// The seeded map puts CBD, CBDA, CBN, D9THC, CBC and THCA at 0 to 5 and passes;
			// swapping the first two indexes fails, and so does a map that names only two
			// analytes.
			box.ValidateAnalyteIndexes();
			_withStored("x", "CBDA=0,CBD=1,CBN=2,D9=3,CBC=4,THCA=5", () => Assert.Throws<Exception>(() => box.ValidateAnalyteIndexes()));
			_withStored("x", "CBD=0,CBDA=1", () => Assert.Throws<Exception>(() => box.ValidateAnalyteIndexes()));
			box.Disconnect();
		}

		[Fact]
		public void ReportsPowerOnSelfTest()
		{
			Box box = _open();
			Box.PostInfo post = box.Post;
			// 15 matches the number of comma-separated entries StandIn seeds under "o".
			Assert.Equal(15, post.ItemStatuses.Count());
			Assert.All(post.ItemStatuses, item => Assert.Equal(Box.PostInfo.PostStatus.Ok, item.Status));
			box.Disconnect();
		}

		[Fact]
		public void SettingsAndStatusRoundTrip()
		{
			// Each setter sends a "`key=value" line that StandIn stores and acknowledges, and each
			// getter's query gets the stored text back, so every value below must survive
			// formatting and parsing in both directions.
			Box box = _open();
			box.Serialnum = "LL0042";
			box.wifiSsid = "lab";
			box.wifiPasswd = "secret";
			box.rtcTime = 1700000000;
			box.rtcTzOffsetMinutes = -300;
			box.Options = Box.OptionFlags.Hemp;
			box.debugMode = true;
			box.UiMode = Box.UiModes.PowerUser;
			box.TestsRemaining = 25;
			box.TestsOnCal = 7;
			box.MoistureCorrectionOn = true;
			box.HackSvnRev = 3200;
			box.calValid = true;
			// batteryVoltage and isCharging are only read, so their replies are planted in Store
			// directly.
			_fx.StandIn.Store["b"] = "3.5";
			_fx.StandIn.Store["c"] = "1";

			Assert.Equal("LL0042", box.Serialnum);
			Assert.Equal("lab", box.wifiSsid);
			Assert.Equal("secret", box.wifiPasswd);
			Assert.Equal(1700000000u, box.rtcTime);
			Assert.Equal(-300, box.rtcTzOffsetMinutes);
			Assert.Equal(Box.OptionFlags.Hemp, box.Options);
			Assert.True(box.debugMode);
			Assert.Equal(Box.UiModes.PowerUser, box.UiMode);
			Assert.Equal(25, box.TestsRemaining);
			Assert.Equal(7u, box.TestsOnCal);
			Assert.True(box.MoistureCorrectionOn);
			Assert.Equal(3200, box.HackSvnRev);
			Assert.True(box.calValid);
			Assert.Equal(3.5f, box.batteryVoltage);
			Assert.True(box.isCharging);
			box.WipeForShipment();
			// WipeForShipment is checked by what it left in Store, the raw text "w" under "W".
			Assert.Equal("w", _fx.StandIn.Store["W"]);
			Assert.Empty(_messages);
			box.Disconnect();
		}

		[Fact]
		public void ControlsLedsPumpFanUvLedsAdcAndFlow()
		{
			Box box = _open();
			box.ledRun = true;
			Assert.True(box.ledRun);
			// ledLoad is never set in this test, and StandIn answers any key it doesn't hold with
			// "0", which reads as false.
			Assert.False(box.ledLoad);
			box.pumpState = Box.PumpStates.Reverse;
			Assert.Equal(Box.PumpStates.Reverse, box.pumpState);
			box.specEngFanOn = true;
			Assert.True(box.specEngFanOn);
			// "+u" is seeded as "0,0", for which DualLed is true; SingleLedBoxRefuses310Led swaps
			// in "1".
			Assert.True(box.DualLed);
			box.specEngUvled310On = true;
			Assert.True(box.specEngUvled310On);
			Assert.False(box.specEngUvled230On);
			_fx.StandIn.Store["+B"] = "12,34";
			// With "+B" at "12,34", the 310 burn time is taken from the second field, 34.
			Assert.Equal(34u, box.specEngUvled310BurnSeconds);
			_fx.StandIn.Store["a"] = "-5";
			Assert.Equal(-5, box.specEngAdc);
			// The flow reply holds raw and scaled values split by a semicolon: "120;1.5" gives 120
			// and 1.5.
			_fx.StandIn.Store["w"] = "120;1.5";
			Assert.Equal(120, box.specEngFlow.Raw);
			Assert.Equal(1.5, box.specEngFlow.Scaled);
			box.Disconnect();
		}

		[Fact]
		public void SingleLedBoxRefuses310Led()
		{
			_withStored("+u", "1", () =>
			{
				Box box = _open();
				Assert.False(box.DualLed);
				Assert.True(box.specEngUvled230On);
				// On a single-LED box, turning the 310 LED on throws.
				Assert.Throws<Exception>(() => box.specEngUvled310On = true);
				box.Disconnect();
			});
		}

		[Fact]
		public void ReadsValvePositionVoltageAndCalibration()
		{
			Box box = _open();
			// The valve position comes from a one-letter reply: "w" gives Low and "r" gives Run.
			_fx.StandIn.Store["Vp"] = "w";
			Assert.Equal(Box.ValvePos.Low, box.ValvePosition);
			_fx.StandIn.Store["Vp"] = "r";
			Assert.Equal(Box.ValvePos.Run, box.ValvePosition);
			_fx.StandIn.Store["Vv"] = "2.5";
			Assert.Equal(2.5f, box.ValvePositionVoltage);
			// Reading again under a comma culture must still give 2.5, so the reply is parsed
			// without regard to culture.
			CommonTests.InCommaDecimalCulture(() => Assert.Equal(2.5f, box.ValvePositionVoltage));
			// The calibration is written and read back; ToCsv prints each of the four values with
			// two decimals.
			box.ValvePositionCal = ValvePosCal.Parse("0.5,1,2,3");
			Assert.Equal("0.50,1.00,2.00,3.00", box.ValvePositionCal.ToCsv());
			box.Disconnect();
		}

		[Fact]
		public void WritesCalibrationAndReadsItBack()
		{
			var cal = new Calibration
			{
				CalSerial = "LL0042-20200102a",
				ScalingFactors = AnalyteSet.Parse("1,2,3,4,5,6"),
				Concentrations = AnalyteSet.Parse("0.5,0,1.5,2.5,0,3.5"),
				FlowTarget = 500,
				FlowRange = 20,
				FlowSlope = 1.25,
				AdcGain = (AdcGain)'2',
				HempFit = HempFitValues.Parse("11,22"),
			};
			cal.SetFullRangeValues(90, 10, 45);
			cal.SetThresholds(0.1, 0.9, 0.4);
			// The order is sample start, sample end, zero start, zero end, as the 1u to 4u in the
			// final comparison show.
			cal.SetBaselines(1, 2, 3, 4);
			cal.SetPseudoinverseRange(10, 900);
			cal.SetOverRangeValue(99);
			cal.SetDarkBaseline(-3, 4);
			// Only odd rows get values, leaving even rows all zero; such rows go out as "=z" (see
			// "`Cp0=z" below) and StandIn stores "z" for these keys as six zeros, so both row
			// forms are round-tripped.
			for (int i = 1; i < Calibration.NumPoints; i += 2)
			{
				cal.SetPseudoInverseRow(i, AnalyteSet.Parse(i + ",0,-1," + i * 0.001 + ",2,3"));
				cal.Chrom.Rows[i] = AnalyteSet.Parse("0,1," + i + ",0,0,0.25");
			}

			Box box = _open();
			box.TestCalibrationCompatability(cal);
			bool written = false;
			// Writing under a comma culture checks that numbers go out with a point; a comma
			// decimal would break the comma-separated rows, and the read-back below would not
			// match.
			CommonTests.InCommaDecimalCulture(() => box.WriteCalibration(cal, _progress(ok => written = ok)));
			Assert.True(written);
			Assert.True(box.calValid);
			// ReadCalibration fills the Calibration it is given and returns it, or null when
			// aborted.
			Calibration back = box.ReadCalibration(new Calibration(), _progress(ok => { }));
			box.Disconnect();

			Assert.Empty(_messages);
			for (int i = 0; i < Calibration.NumPoints; i++)
			{
				// IsSimilarTo tolerates the small floating-point differences of a text round trip,
				// so rows are not compared exactly.
				Assert.True(cal.GetPseudoInverseRow(i, Analytes.All).IsSimilarTo(back.GetPseudoInverseRow(i, Analytes.All)));
				Assert.True(cal.Chrom.Rows[i].IsSimilarTo(back.Chrom.Rows[i]));
			}
			Assert.Equal(cal.CalSerial, back.CalSerial);
			Assert.True(cal.ScalingFactors.IsSimilarTo(back.ScalingFactors));
			Assert.True(cal.Concentrations.IsSimilarTo(back.Concentrations));
			// Assert.Equal compares these arrays element by element with Equals, so each literal's
			// type (double, uint, int, AdcGain) must match the property's type as well as its
			// value.
			Assert.Equal(new object[] { 90.0, 10.0, 45.0, 0.1, 0.9, 0.4, 1u, 2u, 3u, 4u, 10u, 900u, 99.0, -3, 4, 500u, 20u, 1.25, (AdcGain)'2', "11,22" },
				new object[] { back.FullRangeValueHi, back.FullRangeValueLo, back.FullRangeValueHemp, back.ThresholdLo, back.ThresholdHi, back.ThresholdHemp,
					back.BaselineSampleStart, back.BaselineSampleEnd, back.BaselineZeroStart, back.BaselineZeroEnd, back.PseudoinverseFirst, back.PseudoinverseLast,
					back.OverRangeValue, back.DarkBaseline230, back.DarkBaseline275, back.FlowTarget, back.FlowRange, back.FlowSlope, back.AdcGain, back.HempFit.ToString() });
		}

		[Fact]
		public void CalibrationTransferStopsWhenAborted()
		{
			Box box = _open();
			bool? written = null;
			// The increment callback returning false stops the write: done gets false and calValid
			// stays false.
			box.WriteCalibration(new Calibration(), new Box.XferProgress(max => { }, prog => true, inc => false, ok => written = ok));
			Assert.False(written);
			Assert.False(box.calValid);
			Box.XferProgress read = _progress(ok => { });
			// Setting abort before the read starts makes ReadCalibration return null.
			read.SetAbort();
			Assert.Null(box.ReadCalibration(new Calibration(), read));
			box.Disconnect();
		}

		[Fact]
		public void CalibrationWriteFailsAndStaysInvalidWhenTheBoxRefusesACommand()
		{
			Box box = _open();
			bool? written = null;
			// StandIn answers NAK to any "`Cm=" set until the finally clears it, so later tests
			// are not refused.
			_fx.StandIn.RefusedKey = "Cm";
			try
			{
				box.WriteCalibration(new Calibration(), _progress(ok => written = ok));
			}
			finally
			{
				_fx.StandIn.RefusedKey = null;
			}
			Assert.False(written);
			Assert.False(box.calValid);
			// Contains looks for a list element equal to "NAK", so the refusal must be reported as
			// exactly that message.
			Assert.Contains("NAK", _messages);
			box.Disconnect();
		}

		[Fact]
		public void CalWriteCommandsLeaveOutWhatOlderFirmwareLacks()
		{
			var cal = new Calibration { CalSerial = "LL0042-20200102a" };
			// BuildCalWriteCommands is static and takes the firmware revision, so the lists are
			// built without a box; 2300 leaves out the CF, CD and Cq commands, and 3150 yields six
			// more commands in all.
			string[] older = Box.BuildCalWriteCommands(2300, cal);
			string[] current = Box.BuildCalWriteCommands(3150, cal);
			Assert.DoesNotContain(older, cmd => cmd.StartsWith("`CF=") || cmd.StartsWith("`CD=") || cmd.StartsWith("`Cq="));
			Assert.Equal(older.Length + 6, current.Length);
			Assert.Contains("`Cp0=z", current);
			// "`Cv=1" comes after all the data, matching calValid staying false when a write stops
			// early.
			Assert.Equal("`Cv=1", current.Last());
		}

		[Fact]
		public void SingleCalibrationFieldsRoundTrip()
		{
			Box box = _open();
			box.SetCalSerialnum("LL0042-20201231c");
			box.CalBaselineZeroStart = 11;
			box.CalBaselineZeroEnd = 12;
			box.CalBaselineSampleStart = 13;
			box.CalBaselineSampleEnd = 14;
			box.CalFlowTarget = 500;
			box.CalFlowRange = 30;
			// The slope is set under a comma culture and must still read back as 1.5 below.
			CommonTests.InCommaDecimalCulture(() => box.CalFlowSlope = 1.5);
			box.CalOverRangeValue = 99;
			box.CalAdcGain = (AdcGain)'4';
			box.CalDarkBaseline230 = -7;
			box.CalDarkBaseline275 = 8;
			box.CalThresholdLo = 0.1;
			box.CalThresholdHi = 0.9;
			box.CalThresholdHemp = 0.3;
			box.CalFullRangeValueHemp = 40;
			box.CalHempFitValues = HempFitValues.Parse("5,6");
			box.SetStashedSlope(2.25);
			// The stash holds target and range together and is written and read as one struct.
			box.SetStashedTargetAndRange(new Box.StashedFlowTargetAndRange { Target = 400, Range = 25 });

			Assert.Equal("LL0042-20201231c", box.ReadCalSerialnum());
			Assert.Equal(new object[] { 11u, 12u, 13u, 14u, 500u, 30u, 1.5, 99.0, (AdcGain)'4', -7, 8, 0.1, 0.9, 0.3, 40.0, "5,6", 2.25 },
				new object[] { box.CalBaselineZeroStart, box.CalBaselineZeroEnd, box.CalBaselineSampleStart, box.CalBaselineSampleEnd, box.CalFlowTarget,
					box.CalFlowRange, box.CalFlowSlope, box.CalOverRangeValue, box.CalAdcGain, box.CalDarkBaseline230, box.CalDarkBaseline275, box.CalThresholdLo,
					box.CalThresholdHi, box.CalThresholdHemp, box.CalFullRangeValueHemp, box.CalHempFitValues.ToString(), box.GetStashedSlope() });
			Box.StashedFlowTargetAndRange tar = box.GetStashedTargetAndRange();
			Assert.Equal(400u, tar.Target);
			Assert.Equal(25u, tar.Range);
			box.Disconnect();
		}

		[Fact]
		public void ListsAndDownloadsSdFiles()
		{
			Box box = _open();
			// Only the files under DIAG and DIAG2 are returned, as paths from the card root; CAL's
			// file is left out.
			Assert.Equal(new[] { "/DIAG/run1.txt", "/DIAG2/run2.txt" }, box.catDiagFiles());
			Assert.Contains("CAL/\n\tcal.txt\t3\n", box.catSystemSd());
			// StandIn serves "`Ss" and "`Su" from the same folder and ends the reply with ETB; the
			// result equals the file's text alone.
			Assert.Equal("flow ok\n", box.downloadSdFile(true, "/DIAG/run1.txt"));
			box.Disconnect();
		}
	}
}
