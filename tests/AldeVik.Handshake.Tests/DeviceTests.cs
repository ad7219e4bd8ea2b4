/*
 * Exercises Communicate and Ergometer against a devices file that each test writes in the working
 * directory. In that file each "link" line gives a bridge's serial and description, and each
 * "unit" line gives a machine with the fields listed above Kayak. Most tests open the first bridge
 * through Open, which leaves the handle in Ergometer's static ELinkHandle. They then drive that
 * one handle through raw Communicate calls and through per-machine Ergometer objects. Dispose
 * closes the static link after every test, and handlers added to the static TargetSet and ReadySet
 * events are removed in finally blocks, so no state carries into the next test.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using AldeVik.Handshake;
using Xunit;

// The tests share one process and one driver stand-in, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AldeVik.Handshake.Tests
{
	/// <summary>
	/// Each test writes the devices file of the stand-in SiUSBXp.dll (stubs/SiUSBXp.c) and opens
	/// the first bridge through Ergometer, as a race program does.
	/// </summary>
	public class DeviceTests : IDisposable
	{
		// unit SERIAL PRODUCT LANE YEAR WEEK VERSION WEIGHT DRAG STATE BATTERY_LOW STROKE_FINISH
		//      DISTANCE TIME HEART_RATE STROKES STROKE_RATE SPEED STROKE_LENGTH
		private const string Kayak = "unit 4660 1 3 24 17 1.05 76 0 3 1 1 1234.5 12:34.5 150 300 32 3.00 1.500";
		/// <summary>
		/// Canoe differs from Kayak in serial, product, lane, year, week and version, and has zero
		/// distance, time, heart rate and strokes with a speed of 2.50.
		/// </summary>
		private const string Canoe = "unit 4661 2 5 25 2 2.10 76 0 1 0 0 0.0 0:00.0 0 0 0 2.50 0.000";

		private static void WriteDevices(string text)
		{
			File.WriteAllText("SiUSBXp.devices", text);
		}

		private static IntPtr Open(params string[] units)
		{
			// The bridge with serial 10001 is always written first, so index 0 opens it, followed
			// by the given unit lines.
			WriteDevices("link 10001 E-Link bridge\n" + string.Join("\n", units) + "\n");
			// Asserting here ends a test at a failed open, before any machine call runs on a zero
			// handle.
			Assert.Equal(ReturnCodes.Success, Ergometer.ELinkOpen(0));
			return Ergometer.ELinkHandle;
		}

		public void Dispose()
		{
			Ergometer.ELinkClose();
		}

		[Fact]
		public void DetectListsEachBridgeAsDescriptionAndSerial()
		{
			WriteDevices("# two bridges\nlink 10001 E-Link bridge A\nlink 10002 E-Link bridge B\n");
			StringCollection usbXpressDevices = new StringCollection();
			Assert.Equal(ReturnCodes.Success, Communicate.UsbXpressDeviceDetect(usbXpressDevices));
			// Each entry is the description, two spaces, then the serial; the line starting with #
			// adds no entry, and a null collection is InvalidParameter.
			Assert.Equal(new[] { "E-Link bridge A  10001", "E-Link bridge B  10002" }, usbXpressDevices.Cast<string>());
			Assert.Equal(ReturnCodes.InvalidParameter, Communicate.UsbXpressDeviceDetect(null));
		}

		[Fact]
		public void BridgeSerialIsReadAsANumber()
		{
			WriteDevices("link 10001 E-Link bridge A\nlink 10002 E-Link bridge B\n");
			int iSerial = 0;
			Assert.Equal(ReturnCodes.Success, Communicate.UsbXpressDeviceDetect(new StringCollection()));
			// Index 1 is the second link line, so the serial read is 10002, returned as a number.
			Assert.Equal(ReturnCodes.Success, Communicate.GetElinkSerial(1, ref iSerial));
			Assert.Equal(10002, iSerial);
		}

		[Fact]
		public void LinkOpensAndCloses()
		{
			WriteDevices("link 10001 E-Link bridge\n");
			IntPtr hElink = IntPtr.Zero;
			Assert.Equal(ReturnCodes.Success, Communicate.ELinkOpen(0, ref hElink));
			Assert.NotEqual(IntPtr.Zero, hElink);
			Assert.Equal(ReturnCodes.Success, Communicate.ELinkClose(hElink));
			// Closing the same handle twice is InvalidHandle, and opening index 1 when only one
			// bridge exists is DeviceNotFound and sets the ref handle to zero.
			Assert.Equal(ReturnCodes.InvalidHandle, Communicate.ELinkClose(hElink));
			Assert.Equal(ReturnCodes.DeviceNotFound, Communicate.ELinkOpen(1, ref hElink));
			Assert.Equal(IntPtr.Zero, hElink);

			// Ergometer keeps the handle itself: ELinkHandle is non-zero while open and zero again
			// after ELinkClose.
			Assert.Equal(ReturnCodes.Success, Ergometer.ELinkOpen(0));
			Assert.NotEqual(IntPtr.Zero, Ergometer.ELinkHandle);
			Assert.Equal(ReturnCodes.Success, Ergometer.ELinkClose());
			Assert.Equal(IntPtr.Zero, Ergometer.ELinkHandle);
		}

		[Fact]
		public void SetLaneMovesTheMachineAndChecksItAnswers()
		{
			// The unit starts in lane 0; after SetLane(3) it answers ProductValidate in lane 3,
			// while the absent serial 4661 is DeviceNotFound.
			IntPtr hElink = Open("unit 4660 1 0 24 17 1.05 76 0 1 0 0 0.0 0:00.0 0 0 0 0.00 0.000");
			Ergometer clsErgometer = new Ergometer(4660);
			Assert.Equal(ReturnCodes.Success, clsErgometer.SetLane(3));
			Assert.Equal(3, clsErgometer.LaneNumber);
			Assert.Equal(ReturnCodes.Success, clsErgometer.ProductValidate());
			Assert.Equal(ReturnCodes.DeviceNotFound, Communicate.SetLane(hElink, 4661, 4));
		}

		[Fact]
		public void ProductRequestAndValidateIdentifyTheMachine()
		{
			IntPtr hElink = Open(Kayak, Canoe);
			// The byte cast picks the lane-only constructor, since an int argument is taken as a
			// serial; ProductRequest then fills serial and product from the unit in lane 3.
			Ergometer clsKayak = new Ergometer((byte)3);
			Assert.Equal(ReturnCodes.Success, clsKayak.ProductRequest());
			Assert.Equal(4660, clsKayak.SerialNumber);
			Assert.Equal(ProductTypes.Kayak, clsKayak.ProductType);
			Ergometer clsCanoe = new Ergometer(4661, 5);
			Assert.Equal(ReturnCodes.Success, clsCanoe.ProductValidate());
			Assert.Equal(ProductTypes.Canoe, clsCanoe.ProductType);
			// Validation matches serial and lane together: 4660 exists, but in lane 3, so lane 5
			// fails.
			Assert.Equal(ReturnCodes.DeviceNotFound, Communicate.ProductValidate(hElink, 4660, 5));
			Assert.Equal(ReturnCodes.DeviceNotFound, new Ergometer(4660, 5).ProductValidate());
		}

		[Fact]
		public void SysInformationGivesYearWeekAndVersion()
		{
			Open(Kayak, Canoe);
			Ergometer clsErgometer = new Ergometer(4661, 5);
			Assert.Equal(ReturnCodes.Success, clsErgometer.SysInformationRequest());
			Assert.Equal(25, clsErgometer.Year);
			Assert.Equal(2, clsErgometer.WorkWeek);
			// The unit's 2.10 comes back as "02.10", with the whole part padded to two digits.
			Assert.Equal("02.10", clsErgometer.Version);
		}

		[Fact]
		public void RemoteButtonsReachTheMachines()
		{
			IntPtr hElink = Open(Kayak);
			Ergometer clsErgometer = new Ergometer(4660, 3);
			// TurnOff and TurnON act on the whole link; the switch state shows only after the next
			// DistanceRequest.
			Assert.Equal(ReturnCodes.Success, Communicate.TurnOff(hElink));
			Assert.Equal(ReturnCodes.Success, clsErgometer.DistanceRequest());
			Assert.False(clsErgometer.IsSwitchON);
			Assert.Equal(ReturnCodes.Success, Communicate.TurnON(hElink));
			Assert.Equal(ReturnCodes.Success, clsErgometer.DistanceRequest());
			Assert.True(clsErgometer.IsSwitchON);
			Assert.Equal(ReturnCodes.Success, Communicate.PressMod(hElink));
			Assert.Equal(ReturnCodes.Success, Communicate.PressSet(hElink));
			Assert.Equal(ReturnCodes.Success, Communicate.PressDig(hElink));
			Assert.Equal(ReturnCodes.Success, Communicate.PressDsp(hElink));
		}

		[Fact]
		public void RaceTargetIsSetForAllAndReadBack()
		{
			IntPtr hElink = Open(Kayak, Canoe);
			object senderSeen = null;
			EventHandler onTargetSet = (sender, e) => senderSeen = sender;
			Ergometer.TargetSet += onTargetSet;
			try
			{
				Ergometer clsCanoe = new Ergometer(4661, 5);
				Assert.Equal(ReturnCodes.Success, Ergometer.SetDistance(hElink, 500));
				// TargetSet passes the target as sender: a boxed int for a distance, and the same
				// Time object for a time.
				Assert.Equal(500, senderSeen);
				Assert.Equal(ReturnCodes.Success, clsCanoe.TargetRequest());
				Assert.Equal(Modes.Distance, clsCanoe.Mode);
				Assert.Equal(500.0, clsCanoe.TargetDistance);

				Time clsTarget = new Time(2, 30);
				Assert.Equal(ReturnCodes.Success, Ergometer.SetTime(hElink, clsTarget));
				Assert.Same(clsTarget, senderSeen);
				Ergometer clsKayak = new Ergometer(4660, 3);
				Assert.Equal(ReturnCodes.Success, clsKayak.TargetRequest());
				Assert.Equal(Modes.Time, clsKayak.Mode);
				// The later time target replaces the distance target on every machine, so Mode is
				// Time and TargetDistance reads 0.
				Assert.Equal("002:30.0", clsKayak.TargetTime);
				Assert.Equal(0.0, clsKayak.TargetDistance);
			}
			finally
			{
				Ergometer.TargetSet -= onTargetSet;
			}
		}

		[Fact]
		public void PaddlerWeightIsWrittenAndReadBack()
		{
			IntPtr hElink = Open(Kayak);
			Ergometer clsErgometer = new Ergometer(4660, 3);
			Assert.Equal(ReturnCodes.Success, clsErgometer.SetWeight(80));
			// SetWeight updates PaddlerWeight locally, and the raw WeightRequest shows that the
			// machine holds 80 as well.
			Assert.Equal(80, clsErgometer.PaddlerWeight);
			byte byWeight = 0;
			Assert.Equal(ReturnCodes.Success, Communicate.WeightRequest(hElink, 3, ref byWeight));
			Assert.Equal(80, byWeight);
		}

		[Fact]
		public void SetReadyPutsEveryMachineInReady()
		{
			IntPtr hElink = Open(Kayak, Canoe);
			int iReadySet = 0;
			EventHandler onReadySet = (sender, e) => iReadySet++;
			Ergometer.ReadySet += onReadySet;
			try
			{
				Assert.Equal(ReturnCodes.Success, Ergometer.SetReady(hElink));
			}
			finally
			{
				Ergometer.ReadySet -= onReadySet;
			}
			// ReadySet fires once per SetReady call, not once per machine, although both machines
			// move to Ready.
			Assert.Equal(1, iReadySet);
			foreach(Ergometer clsErgometer in new[] { new Ergometer(4660, 3), new Ergometer(4661, 5) })
			{
				Assert.Equal(ReturnCodes.Success, clsErgometer.DistanceRequest());
				Assert.Equal(RunningStates.Ready, clsErgometer.RunningState);
			}
		}

		[Fact]
		public void RaceStatusIsPolled()
		{
			IntPtr hElink = Open(Kayak);
			Ergometer clsErgometer = new Ergometer(4660, 3);
			Assert.Equal(ReturnCodes.Success, clsErgometer.DistanceRequest());
			Assert.Equal(RunningStates.Race, clsErgometer.RunningState);
			// The Kayak's BATTERY_LOW and STROKE_FINISH of 1 set these flags, and IsSwitchON is
			// true without any TurnON call.
			Assert.True(clsErgometer.IsLowBattery && clsErgometer.IsStrokeFinish && clsErgometer.IsSwitchON);
			Assert.Equal(Modes.Distance, clsErgometer.Mode);
			Assert.Equal(1234.5, clsErgometer.CurrentDistance);
			Assert.Equal(ReturnCodes.Success, clsErgometer.RaceDataRequest());
			// RaceDataRequest reads the same distance and also takes Speed from the unit's SPEED
			// field.
			Assert.Equal(1234.5, clsErgometer.CurrentDistance);
			Assert.Equal(3.0, clsErgometer.Speed);

			Assert.Equal(ReturnCodes.Success, Communicate.SetTime(hElink, new Time(1, 0)));
			bool bIsLowBattery = false, bIsStrokeFinish = false, bIsSwitchON = false;
			byte byMode = 0, byRunningStatus = 0;
			double dblDistance = 0, dblSpeed = 0;
			// The raw call returns mode and state as bytes: after a time target the mode byte is
			// 1, and the state byte is the Kayak's STATE 3, which DistanceRequest reports as Race.
			Assert.Equal(ReturnCodes.Success, Communicate.RaceRequest(hElink, 3, ref bIsLowBattery, ref bIsStrokeFinish, ref bIsSwitchON, ref byMode, ref byRunningStatus, ref dblDistance, ref dblSpeed));
			Assert.Equal(1, byMode);
			Assert.Equal(3, byRunningStatus);
		}

		[Fact]
		public void TimeAndHeartRateArePolled()
		{
			Open(Kayak);
			Ergometer clsErgometer = new Ergometer(4660, 3);
			Assert.Equal(ReturnCodes.Success, clsErgometer.TimeRequest());
			// The unit's 12:34.5 is padded to three minute digits.
			Assert.Equal("012:34.5", clsErgometer.CurrentTime);
			Assert.Equal(150, clsErgometer.HeartRate);
		}

		[Fact]
		public void StrokeAndSpeedArePolled()
		{
			Open(Kayak);
			Ergometer clsErgometer = new Ergometer(4660, 3);
			Assert.Equal(ReturnCodes.Success, clsErgometer.StrokeRequest());
			Assert.Equal(300, clsErgometer.StrokeNumber);
			Assert.Equal(32, clsErgometer.StrokeRate);
			Assert.Equal(0, clsErgometer.DragCoefficient);
			Assert.Equal(1.5, clsErgometer.StrokeLength);
			Assert.Equal(3.0, clsErgometer.Speed);
			// Watts is 2.8 times speed cubed: 2.8 × 3³ = 75.6, compared to 9 decimal places.
			Assert.Equal(75.6, clsErgometer.Watts, 9);
		}

		[Fact]
		public void NewRaceClearsValuesAndFinishedFiresOnceARace()
		{
			Open("unit 4660 1 3 24 17 1.05 76 0 5 0 0 500.0 1:50.2 160 120 40 3.00 1.500");
			Ergometer clsErgometer = new Ergometer(4660, 3);
			int iFinished = 0;
			clsErgometer.Finished += (sender, e) => iFinished++;
			Assert.Equal(ReturnCodes.Success, clsErgometer.DistanceRequest());
			Assert.Equal(ReturnCodes.Success, clsErgometer.RaceDataRequest());
			Assert.Equal(ReturnCodes.Success, clsErgometer.TimeRequest());
			Assert.Equal(ReturnCodes.Success, clsErgometer.StrokeRequest());
			// Four polls that all see the finished unit raise Finished only once.
			Assert.Equal(1, iFinished);
			Assert.True(clsErgometer.IsFinish);

			// RaceInitialize resets the local race values and IsFinish, so the next poll that sees
			// the finish raises Finished a second time.
			clsErgometer.RaceInitialize();
			Assert.False(clsErgometer.IsFinish);
			Assert.Equal(0.0, clsErgometer.CurrentDistance);
			Assert.Equal("000:00.0", clsErgometer.CurrentTime);
			Assert.Equal(0, clsErgometer.HeartRate + clsErgometer.StrokeNumber + clsErgometer.StrokeRate);
			Assert.Equal(0.0, clsErgometer.Speed + clsErgometer.StrokeLength);
			Assert.Equal(ReturnCodes.Success, clsErgometer.RaceDataRequest());
			Assert.Equal(2, iFinished);
		}

		[Fact]
		public void NoBridgeIsDeviceNotFound()
		{
			File.Delete("SiUSBXp.devices");
			StringCollection usbXpressDevices = new StringCollection { "stale" };
			// With no devices file, detection is DeviceNotFound and also empties the collection,
			// dropping the stale entry.
			Assert.Equal(ReturnCodes.DeviceNotFound, Communicate.UsbXpressDeviceDetect(usbXpressDevices));
			Assert.Empty(usbXpressDevices);
			Assert.Equal(ReturnCodes.DeviceNotFound, Ergometer.ELinkOpen(0));
			Assert.Equal(IntPtr.Zero, Ergometer.ELinkHandle);
		}

		[Fact]
		public void NonNumericBridgeSerialIsReadError()
		{
			WriteDevices("link EL-10001 E-Link bridge\n");
			int iSerial = 0;
			Assert.Equal(ReturnCodes.Success, Communicate.UsbXpressDeviceDetect(new StringCollection()));
			Assert.Equal(ReturnCodes.ReadError, Communicate.GetElinkSerial(0, ref iSerial));
			// A bridge serial that is not all digits gives ReadError and sets the ref value to -1.
			Assert.Equal(-1, iSerial);
		}

		[Fact]
		public void EmptyLaneIsDeviceNotFound()
		{
			IntPtr hElink = Open(Kayak);
			int iSerial = 0;
			byte byProduct = 9;
			Assert.Equal(ReturnCodes.DeviceNotFound, Communicate.ProductRequest(hElink, 9, ref iSerial, ref byProduct));
			// A lane with no unit is DeviceNotFound, and the ref serial becomes -1.
			Assert.Equal(-1, iSerial);
			Ergometer clsErgometer = new Ergometer(4660, 9);
			Assert.Equal(ReturnCodes.DeviceNotFound, clsErgometer.DistanceRequest());
			// A failed poll also sets RunningState to Error.
			Assert.Equal(RunningStates.Error, clsErgometer.RunningState);
		}

		[Fact]
		public void LaneAbove15IsRefused()
		{
			IntPtr hElink = Open(Kayak);
			// Lane 16 is refused: raw Communicate calls answer InvalidParameter, while Ergometer
			// calls answer InvalidLaneNumber, even for polls after the failed SetLane.
			Assert.Equal(ReturnCodes.InvalidParameter, Communicate.SetLane(hElink, 4660, 16));
			Assert.Equal(ReturnCodes.InvalidParameter, Communicate.ProductValidate(hElink, 4660, 16));
			byte byWeight = 0;
			Assert.Equal(ReturnCodes.InvalidParameter, Communicate.WeightRequest(hElink, 16, ref byWeight));
			Ergometer clsErgometer = new Ergometer(4660);
			Assert.Equal(ReturnCodes.InvalidLaneNumber, clsErgometer.SetLane(16));
			Assert.Equal(ReturnCodes.InvalidLaneNumber, clsErgometer.DistanceRequest());
			Assert.Equal(ReturnCodes.InvalidLaneNumber, clsErgometer.StrokeRequest());
		}

		[Fact]
		public void TargetRules()
		{
			IntPtr hElink = Open(Kayak);
			Ergometer clsErgometer = new Ergometer(4660, 3);
			// Before any target has been set, TargetRequest is ReadError and Mode stays Unknown.
			Assert.Equal(ReturnCodes.ReadError, clsErgometer.TargetRequest());
			Assert.Equal(Modes.Unknown, clsErgometer.Mode);
			// 0 and 100000 are refused, while 99999 is accepted and read back as 99999.0.
			Assert.Equal(ReturnCodes.InvalidParameter, Communicate.SetDistance(hElink, 0));
			Assert.Equal(ReturnCodes.InvalidParameter, Communicate.SetDistance(hElink, 100000));
			Assert.Equal(ReturnCodes.Success, Communicate.SetDistance(hElink, 99999));
			Assert.Equal(ReturnCodes.Success, clsErgometer.TargetRequest());
			Assert.Equal(99999.0, clsErgometer.TargetDistance);
		}

		[Fact]
		public void WeightOutOfRangeIsConcurrencyError()
		{
			Open(Kayak);
			Ergometer clsErgometer = new Ergometer(4660, 3);
			// 19 and 101 are refused with ConcurrencyError and leave PaddlerWeight at the unit's
			// 76, while 20 is accepted.
			Assert.Equal(ReturnCodes.ConcurrencyError, clsErgometer.SetWeight(101));
			Assert.Equal(76, clsErgometer.PaddlerWeight);
			Assert.Equal(ReturnCodes.ConcurrencyError, clsErgometer.SetWeight(19));
			Assert.Equal(ReturnCodes.Success, clsErgometer.SetWeight(20));
		}

		[Fact]
		public void DistanceChangedOnlyOnAChange()
		{
			IntPtr hElink = Open(Kayak);
			Ergometer clsErgometer = new Ergometer(4660, 3);
			int iChanged = 0;
			clsErgometer.DistanceChanged += (sender, e) => iChanged++;
			Assert.Equal(ReturnCodes.Success, clsErgometer.DistanceRequest());
			Assert.Equal(ReturnCodes.Success, clsErgometer.DistanceRequest());
			Assert.Equal(ReturnCodes.Success, clsErgometer.RaceDataRequest());
			// Of three polls that all return 1234.5, only the first raises DistanceChanged.
			Assert.Equal(1, iChanged);
			Assert.Equal(ReturnCodes.Success, Communicate.SetLane(hElink, 4660, 4));
			// Moving the unit to lane 4 leaves lane 3 empty, and the failed poll raises no change.
			Assert.Equal(ReturnCodes.DeviceNotFound, clsErgometer.DistanceRequest());
			Assert.Equal(1, iChanged);
		}

		[Fact]
		public void SpeedIsCorrectedForWeightAndDragFromTheFirstPoll()
		{
			Open("unit 4660 1 3 24 17 1.05 60 10 3 0 0 0.0 0:00.0 0 0 0 3.00 1.500");
			Ergometer clsErgometer = new Ergometer(4660, 3);
			// Reading weight 60 before the first stroke poll lets that first speed be corrected:
			// 3.0 × 27 / 26 ≈ 3.115 m/s.
			Assert.Equal(ReturnCodes.Success, clsErgometer.WeightRequest());
			Assert.Equal(ReturnCodes.Success, clsErgometer.StrokeRequest());
			// Drag 10: standard factor (int)26.9575 = 26; weight 60: (int)27.4215 = 27.
			double dblSpeed = 3.0 * 27 / 26;
			Assert.Equal(dblSpeed, clsErgometer.Speed, 9);
			Assert.Equal(2.8 * Math.Pow(dblSpeed, 3), clsErgometer.Watts, 9);
			Assert.Equal(ReturnCodes.Success, clsErgometer.StrokeRequest());
			// A second poll gives the same speed, so the correction is not applied on top of the
			// earlier one.
			Assert.Equal(dblSpeed, clsErgometer.Speed, 9);
		}

		[Fact]
		public void SpeedRequestAndRaceRequestAgree()
		{
			IntPtr hElink = Open(Canoe);
			double dblSpeed = 0, dblStrokeLength = 0;
			Assert.Equal(ReturnCodes.Success, Communicate.SpeedRequest(hElink, 5, ref dblSpeed, ref dblStrokeLength));
			Ergometer clsErgometer = new Ergometer(4661, 5);
			Assert.Equal(ReturnCodes.Success, clsErgometer.RaceDataRequest());
			// The raw SpeedRequest and RaceDataRequest's Speed agree at 2.5 for the Canoe line.
			Assert.Equal(2.5, dblSpeed);
			Assert.Equal(dblSpeed, clsErgometer.Speed);
		}
	}
}
