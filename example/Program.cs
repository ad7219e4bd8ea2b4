/*
 * Detects USBXpress bridges and opens the first E-Link bridge. It then gives each serial number on
 * the command line a lane equal to its argument position, checks that machine, and reads its
 * system information and weight. Machines that pass every step are kept. The race distance and the
 * ready state are then sent once over the shared link handle, and each kept machine is polled once
 * for target, distance, time and stroke data. Run stops a step list at its first failure and
 * reports which step failed, with its code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using AldeVik.Handshake;

namespace AldeVik.Handshake.Example
{
	/// <summary>
	/// Sets up a race on the first E-Link bridge and polls each machine once.
	/// Arguments: a target distance, then one machine serial number or more.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			// Exit code 2 means too few arguments; exit code 1 means no bridge was found or the
			// first bridge could not be opened.
			if(args.Length < 2)
			{
				Console.WriteLine("usage: DISTANCE SERIAL...");
				return 2;
			}

			StringCollection usbXpressDevices = new StringCollection();
			ReturnCodes lRC = Communicate.UsbXpressDeviceDetect(usbXpressDevices);
			if(!lRC.Equals(ReturnCodes.Success))
			{
				Console.WriteLine("UsbXpressDeviceDetect: " + lRC);
				return 1;
			}
			foreach(string strDevice in usbXpressDevices)
			{	Console.WriteLine("bridge: " + strDevice);	}

			lRC = Ergometer.ELinkOpen(0);
			if(!lRC.Equals(ReturnCodes.Success))
			{
				Console.WriteLine("ELinkOpen: " + lRC);
				return 1;
			}

			List<Ergometer> ergometers = new List<Ergometer>();
			for(int index = 1; index < args.Length; index++)
			{
				Ergometer clsErgometer = new Ergometer(int.Parse(args[index]));
				// The lane follows the argument position, so the first serial gets lane 1 and the
				// second lane 2; from the sixteenth serial on, SetLane answers InvalidLaneNumber.
				byte byLaneNumber = (byte)index;
				// SetLane needs an argument, so it is wrapped in a lambda; the other steps fit
				// Func<ReturnCodes> as method groups, and names must stay in the same order as the
				// steps.
				string strFailed = Run(out lRC, new[] { "SetLane", "ProductValidate", "SysInformationRequest", "WeightRequest" },
										() => clsErgometer.SetLane(byLaneNumber), clsErgometer.ProductValidate, clsErgometer.SysInformationRequest, clsErgometer.WeightRequest);
				if(strFailed != null)
				{	Console.WriteLine("lane {0}: serial {1}: {2} {3}", byLaneNumber, args[index], strFailed, lRC);	}
				else
				{
					Console.WriteLine("lane {0}: serial {1}: {2}, version {3}", clsErgometer.LaneNumber, clsErgometer.SerialNumber, clsErgometer.ProductType, clsErgometer.Version);
					ergometers.Add(clsErgometer);
				}
			}

			int iTargetDistance = int.Parse(args[0]);
			// Distance and ready go once to the whole link through the static handle, after every
			// lane has been assigned.
			Console.WriteLine("SetDistance({0}): {1}", iTargetDistance, Ergometer.SetDistance(Ergometer.ELinkHandle, iTargetDistance));
			Console.WriteLine("SetReady: " + Ergometer.SetReady(Ergometer.ELinkHandle));

			foreach(Ergometer clsErgometer in ergometers)
			{
				string strFailed = Run(out lRC, new[] { "TargetRequest", "DistanceRequest", "TimeRequest", "StrokeRequest" },
										clsErgometer.TargetRequest, clsErgometer.DistanceRequest, clsErgometer.TimeRequest, clsErgometer.StrokeRequest);
				if(strFailed != null)
				{	Console.WriteLine("lane {0}: {1} {2}", clsErgometer.LaneNumber, strFailed, lRC);	}
				else
				{
					Console.WriteLine("lane {0}: {1}, target {2:0.0} m, distance {3:0.0} m, time {4}, heart rate {5}, strokes {6} at {7}/min, speed {8:0.00} m/s, {9:0.0} W",
						clsErgometer.LaneNumber, clsErgometer.RunningState, clsErgometer.TargetDistance, clsErgometer.CurrentDistance, clsErgometer.CurrentTime,
						clsErgometer.HeartRate, clsErgometer.StrokeNumber, clsErgometer.StrokeRate, clsErgometer.Speed, clsErgometer.Watts);
				}
			}

			Ergometer.ELinkClose();
			return 0;
		}

		/// <summary>
		/// Runs the named steps in order and returns the name of the first that fails, or null.
		/// </summary>
		private static string Run(out ReturnCodes lRC, string[] names, params Func<ReturnCodes>[] steps)
		{
			// With no steps, the loop never runs, so Run returns null and lRC stays Success.
			lRC = ReturnCodes.Success;
			for(int index = 0; index < steps.Length; index++)
			{
				lRC = steps[index]();
				if(!lRC.Equals(ReturnCodes.Success))
				{	return names[index];	}
			}
			return null;
		}
	}
}
