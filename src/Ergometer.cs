/*
 * Models one paddling ergometer on a shared connector handle. Each request method checks the lane,
 * asks Communicate for raw values, and copies them into protected fields only when Communicate
 * returns Success, so the read-only properties keep the last good reading after a failed call.
 * ELinkOpen must succeed first, because the overloads without a handle argument pass the static
 * handle it stores. A lane from 0 to 15 must be known before the lane-addressed requests work.
 * Polling DistanceRequest or RaceDataRequest drives the running state and raises DistanceChanged
 * and Finished, and RaceInitialize re-arms Finished between races.
 */
using System;

namespace AldeVik.Handshake
{
	/// <summary>
	/// Setup through Finish take 1 to 5 implicitly, matching the running-status byte the poll
	/// methods map. Error is 0, stands for any other byte, and is also the state before the first
	/// successful poll.
	/// </summary>
	public enum RunningStates
	{
		Setup  = 1,
		Ready,
		Race,
		Pause,
		Finish,
		Error  = 0,
	}

	/// <summary>
	/// Time is 1 and Distance 2, the same codes TargetRequest and the race polls read from the
	/// device mode byte.
	/// </summary>
	public enum Modes
	{
		Unknown = 0,
		Distance = 2,
		Time = 1,
	}

	/// <summary>
	/// Values match the product ID byte reported by the device; IDs with no member here are stored
	/// as AldeVikProduct.
	/// </summary>
	public enum ProductTypes
	{
		AldeVikProduct = 0,
		/// <summary>
		/// Kayak and Canoe take 1 and 2 implicitly, and DragonBoat and RowingBoat follow
		/// MultiStroke as 6 and 7. Bytes 3 and 4 have no member and fall to the default branch.
		/// </summary>
		Kayak,
		Canoe,
		MultiStroke = 5,
		DragonBoat,
		RowingBoat,
	}

	public class Ergometer : Communicate
	{
		protected int serial_Number;
		/// <summary>
		/// Lane 255 from the serial-only constructor is outside 0 to 15, so the lane-guarded
		/// methods return InvalidLaneNumber until SetLane succeeds.
		/// </summary>
		protected byte lane_Number;
		protected ProductTypes type_;
		protected byte year_;
		protected byte work_Week;
		protected string version_;
		protected RunningStates running_State;
		protected Modes mode_;
		protected byte setting_Bit;
		/// <summary>
		/// After a successful TargetRequest, only one of target_Distance and target_Time holds a
		/// value, because the target for the mode not in use is cleared.
		/// </summary>
		protected double target_Distance;
		protected Time target_Time;
		protected bool is_Low_Battery;
		protected bool is_Stroke_Finish;
		protected bool is_Switch_On;
		protected double current_Distance;
		protected Time current_Time;
		protected byte heart_Rate;
		protected int stroke_Number;
		protected byte stroke_Rate;
		protected double speed_;
		protected double watts_;
		protected double stroke_Length;
		/// <summary>
		/// Latch for the Finished event. It is set on the first Finish poll and cleared only by
		/// RaceInitialize, so Finished fires once per race.
		/// </summary>
		protected bool is_Finish;
		protected byte drag_Coefficient;
		/// <summary>
		/// StrokeRequest uses this to scale speed. It stays 0 with the first two constructors until
		/// WeightRequest succeeds, while the two-argument constructor starts it at 76.
		/// </summary>
		protected byte paddler_Weight;

		/// <summary>
		/// Static, so every Ergometer shares the one link opened by ELinkOpen. IntPtr.Zero means no
		/// link is open.
		/// </summary>
		protected static IntPtr connector_handle  = IntPtr.Zero;

		public virtual int SerialNumber
		{
			get { return serial_Number; }
		}

		public virtual byte LaneNumber
		{
			get { return lane_Number; }
		}

		public virtual ProductTypes ProductType
		{
			get { return type_; }
		}

		public virtual byte Year
		{
			get { return year_; }
		}

		public virtual byte WorkWeek
		{
			get { return work_Week; }
		}

		public virtual string Version
		{
			get { return version_; }
		}

		public virtual RunningStates RunningState
		{
			get { return running_State; }
		}

		public virtual Modes Mode
		{
			get { return mode_; }
		}

		public virtual byte SettingBit
		{
			get { return setting_Bit; }
		}

		public virtual double TargetDistance
		{
			get { return target_Distance; }
		}

		/// <summary>
		/// The field behind this is reset in place by TargetRequest and never replaced after
		/// construction.
		/// </summary>
		public virtual string TargetTime
		{
			get { return target_Time.ToString(); }
		}

		public virtual bool IsLowBattery
		{
			get { return is_Low_Battery; }
		}

		public virtual bool IsStrokeFinish
		{
			get { return is_Stroke_Finish; }
		}

		public virtual bool IsSwitchON
		{
			get { return is_Switch_On; }
		}

		public virtual double CurrentDistance
		{
			get { return current_Distance; }
		}

		public virtual string CurrentTime
		{
			get { return current_Time.ToString(); }
		}

		public virtual byte HeartRate
		{
			get { return heart_Rate;  }
		}

		public virtual int StrokeNumber
		{
			get { return stroke_Number; }
		}

		public virtual byte StrokeRate
		{
			get { return stroke_Rate; }
		}

		public virtual double Speed
		{
			get { return speed_; }
		}

		public virtual double Watts
		{
			get { return watts_; }
		}

		public virtual double StrokeLength
		{
			get { return stroke_Length; }
		}

		public virtual bool IsFinish
		{
			get { return is_Finish; }
		}

		public virtual byte DragCoefficient
		{
			get { return drag_Coefficient; }
		}

		public virtual byte PaddlerWeight
		{
			get { return paddler_Weight; }
		}

		/// <summary>
		/// The polling methods raise these with this ergometer as sender.
		/// </summary>
		public virtual event EventHandler DistanceChanged;
		public virtual event EventHandler Finished;
		/// <summary>
		/// Static events. ReadySet passes a null sender, and TargetSet passes the target itself as
		/// sender: an int distance or a Time.
		/// </summary>
		public static  event EventHandler ReadySet;
		public static  event EventHandler TargetSet;

		public static IntPtr ELinkHandle
		{
			get { return connector_handle; }
		}

		/// <summary>
		/// Running state starts as Error until a poll reads a valid status.
		/// </summary>
		public Ergometer(int dSerialNumber)
		{
			serial_Number = dSerialNumber;
			lane_Number = 255;
			mode_ = Modes.Unknown;
			type_ = ProductTypes.AldeVikProduct;
			running_State = RunningStates.Error;
			target_Time = new Time();
			current_Time = new Time();
		}
		
		/// <summary>
		/// serial_Number stays 0 here. ProductRequest adopts the serial reported on this lane,
		/// after which ProductValidate can match it.
		/// </summary>
		public Ergometer(byte byLaneNumber)
		{
			lane_Number = byLaneNumber;
			mode_ = Modes.Unknown;
			type_ = ProductTypes.AldeVikProduct;
			running_State = RunningStates.Error;
			target_Time = new Time();
			current_Time = new Time();
		}

		/// <summary>
		/// The only constructor that sets a starting paddler weight.
		/// </summary>
		public Ergometer(int serialNumber, byte laneNumber)
		{
			serial_Number = serialNumber;
			lane_Number = laneNumber;
			mode_ = Modes.Unknown;
			type_ = ProductTypes.AldeVikProduct;
			running_State = RunningStates.Error;
			target_Time = new Time();
			current_Time = new Time();
			paddler_Weight = 76;
		}

		/// <summary>
		/// Addresses the device by serial number rather than by lane, so it works while lane_Number
		/// is still unassigned. The new lane is stored only if the device accepts it. Example: 16
		/// returns InvalidLaneNumber without any device call.
		/// </summary>
		public virtual ReturnCodes SetLane(IntPtr eLinkHandle, byte byLaneNumber)
		{
			if(byLaneNumber > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			ReturnCodes Result = Communicate.SetLane(eLinkHandle, serial_Number, byLaneNumber);
			if(Result.Equals(ReturnCodes.Success)) { lane_Number = byLaneNumber; }

			return Result;
		}

		public ReturnCodes SetLane(byte byLaneNumber)
		{
			return this.SetLane(ELinkHandle, byLaneNumber);
		}

		/// <summary>
		/// Writes the weight, then reads it back through WeightRequest, which overwrites
		/// paddler_Weight with the device's value. If that value differs from byWeight, the result
		/// becomes ConcurrencyError. A failed write skips the read-back and leaves paddler_Weight
		/// unchanged.
		/// </summary>
		public virtual ReturnCodes SetWeight(IntPtr eLinkHandle, byte byWeight)
		{
			ReturnCodes Result = Communicate.SetWeight(eLinkHandle, lane_Number, byWeight);
			if(Result.Equals(ReturnCodes.Success))
			{
				Result = this.WeightRequest(eLinkHandle);
				if(Result.Equals(ReturnCodes.Success))
				{
					if(paddler_Weight != byWeight)
					{
						Result = ReturnCodes.ConcurrencyError;
					}
				}
			}
			return Result;
		}

		public ReturnCodes SetWeight(byte byWeight)
		{
			return this.SetWeight(ELinkHandle, byWeight);
		}

		/// <summary>
		/// Confirms that the device answering on this lane has the expected serial. On a mismatch
		/// the result becomes DeviceNotFound and type_ is left as it was.
		/// </summary>
		public virtual ReturnCodes ProductValidate(IntPtr eLinkHandle)
		{
			if(lane_Number > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			int dSerialNumber = -1;
			byte byProductID = 0xFF;
			ReturnCodes Result = Communicate.ProductRequest(eLinkHandle, lane_Number, ref dSerialNumber, ref byProductID);

			if(Result.Equals(ReturnCodes.Success))
			{
				if(serial_Number == dSerialNumber)
				{
					switch(byProductID)
					{
						case (byte)ProductTypes.Kayak:
							type_ = ProductTypes.Kayak;
							break;
						case (byte)ProductTypes.Canoe:
							type_ = ProductTypes.Canoe;
							break;
						case (byte)ProductTypes.MultiStroke:
							type_ = ProductTypes.MultiStroke;
							break;
						case (byte)ProductTypes.DragonBoat:
							type_ = ProductTypes.DragonBoat;
							break;
						case (byte)ProductTypes.RowingBoat:
							type_ = ProductTypes.RowingBoat;
							break;
						default :
							type_ = ProductTypes.AldeVikProduct;
							break;
					}
				}
				else
				{	Result = ReturnCodes.DeviceNotFound;	}
			}

			return Result;
		}

		public ReturnCodes ProductValidate()
		{
			return this.ProductValidate(ELinkHandle);
		}

		/// <summary>
		/// Unlike ProductValidate, this adopts whatever serial the lane reports. It is how an
		/// ergometer built from a lane number learns its serial.
		/// </summary>
		public virtual ReturnCodes ProductRequest(IntPtr eLinkHandle)
		{
			if(lane_Number > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			int dSerialNumber = -1;
			byte byProductID = 0xFF;
			ReturnCodes Result = Communicate.ProductRequest(eLinkHandle, lane_Number, ref dSerialNumber, ref byProductID);

			if(Result.Equals(ReturnCodes.Success))
			{
				serial_Number = dSerialNumber;
				switch(byProductID)
				{
					case (byte)ProductTypes.Kayak:
						type_ = ProductTypes.Kayak;
						break;
					case (byte)ProductTypes.Canoe:
						type_ = ProductTypes.Canoe;
						break;
					case (byte)ProductTypes.MultiStroke:
						type_ = ProductTypes.MultiStroke;
						break;
					case (byte)ProductTypes.DragonBoat:
						type_ = ProductTypes.DragonBoat;
						break;
					case (byte)ProductTypes.RowingBoat:
						type_ = ProductTypes.RowingBoat;
						break;
					default :
						type_ = ProductTypes.AldeVikProduct;
						break;
				}
			}

			return Result;
		}

		public ReturnCodes ProductRequest()
		{
			return this.ProductRequest(ELinkHandle);
		}

		/// <summary>
		/// The version is read as five chars, and all five are kept in the string, including any
		/// still '\0' from the new array.
		/// </summary>
		public virtual ReturnCodes SysInformationRequest(IntPtr eLinkHandle)
		{
			if(lane_Number > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			byte byYear = byte.MaxValue;
			byte byWorkWeek = byte.MaxValue;
			char[] arrbyVersion = new char[5];
			ReturnCodes Result = Communicate.SysInformationRequest(eLinkHandle, lane_Number, ref byYear, ref byWorkWeek, arrbyVersion);

			if(Result.Equals(ReturnCodes.Success))
			{
				year_ = byYear;
				work_Week = byWorkWeek;
				version_ = new string(arrbyVersion);
			}

			return Result;
		}

		public ReturnCodes SysInformationRequest()
		{
			return this.SysInformationRequest(ELinkHandle);
		}

		/// <summary>
		/// Static and link-wide, taking no lane. ReadySet is raised whatever Result is, so a
		/// subscriber learns of the attempt, not of its success.
		/// </summary>
		public static ReturnCodes SetReady(IntPtr eLinkHandle)
		{
			ReturnCodes Result = Communicate.SetReady(eLinkHandle);

			if(ReadySet != null) { ReadySet(null, new EventArgs()); }

			return Result;
		}

		/// <summary>
		/// As with SetReady, TargetSet is raised even when the write fails, with the distance boxed
		/// as sender.
		/// </summary>
		public static ReturnCodes SetDistance(IntPtr hElink, int iTargetDistance)
		{
			ReturnCodes Result = Communicate.SetDistance(hElink, iTargetDistance);

			if(TargetSet != null) { TargetSet(iTargetDistance, new EventArgs()); }

			return Result;
		}
	
		/// <summary>
		/// Subscribers receive the Time object itself as sender and can tell it from a distance
		/// target by its type.
		/// </summary>
		public static ReturnCodes SetTime(IntPtr hElink, Time clsTargetTime)
		{
			ReturnCodes Result = Communicate.SetTime(hElink, clsTargetTime);

			if(TargetSet != null) { TargetSet(clsTargetTime, new EventArgs()); }

			return Result;
		}

		/// <summary>
		/// Mode byte 1 keeps the time and zeroes the distance, and 2 keeps the distance and zeroes
		/// the time. Any other byte clears both, sets mode Unknown and turns Success into
		/// ReadError. setting_Bit is stored in all three cases once the call succeeds.
		/// </summary>
		public virtual ReturnCodes TargetRequest(IntPtr eLinkHandle)
		{
			if(lane_Number > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			byte byTargetMode = byte.MaxValue;
			byte bySettingBit = byte.MaxValue;
			double dDistance = -1.0;
			Time clsTime = new Time();
			ReturnCodes Result = Communicate.TargetRequest(eLinkHandle, lane_Number, ref byTargetMode, ref bySettingBit, ref dDistance, clsTime);

			if(Result.Equals(ReturnCodes.Success))
			{
				switch(byTargetMode)
				{
					case 1:
						mode_ = Modes.Time;
						target_Distance = 0.0;
						target_Time.Reset(clsTime.Minute, clsTime.Second, clsTime.DecimusSecond);
						break;
					case 2:
						mode_ = Modes.Distance;
						target_Distance = dDistance;
						target_Time.Reset(0, 0, 0);
						break;
					default :
						mode_ = Modes.Unknown;
						target_Distance = 0.0;
						target_Time.Reset(0, 0, 0);
						Result = ReturnCodes.ReadError;
						break;
				}
				setting_Bit = bySettingBit;
			}

			return Result;
		}

		public ReturnCodes TargetRequest()
		{
			return this.TargetRequest(ELinkHandle);
		}

		public virtual ReturnCodes DistanceRequest(IntPtr eLinkHandle)
		{
			if(lane_Number > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			bool bIsLowBattery = false;
			bool bIsStrokeFinish = false;
			bool bIsSwitchON = false;
			byte byRunningStatus = byte.MaxValue;
			byte byCurrentMode = byte.MaxValue;
			double dCurrentDistance = -1.0;
			ReturnCodes Result = Communicate.DistanceRequest(eLinkHandle, lane_Number, ref bIsLowBattery, ref bIsStrokeFinish, ref bIsSwitchON, ref byCurrentMode, ref byRunningStatus, ref dCurrentDistance);

			if(Result.Equals(ReturnCodes.Success))
			{
				// Status bytes 1 to 5 map to Setup through Finish. Any other byte gives Error, and
				// the branch below then reports ReadError and skips the mode, flag and distance
				// updates, though running_State already holds Error.
				switch(byRunningStatus)
				{
					case 1:
						running_State = RunningStates.Setup;
						break;
					case 2:
						running_State = RunningStates.Ready;
						break;
					case 3:
						running_State = RunningStates.Race;
						break;
					case 4:
						running_State = RunningStates.Pause;
						break;
					case 5:
						running_State = RunningStates.Finish;
						// Finished is raised only on the first Finish poll of a race, because
						// later polls find is_Finish already set. Example: statuses 3, 5, 5 raise
						// it once.
						if(! is_Finish)
						{
							is_Finish = true;
							if(Finished != null) { Finished(this, new EventArgs()); }
						}

						is_Finish = true;
						break;
					default:
						running_State = RunningStates.Error;
						break;
				}

				if(running_State.Equals(RunningStates.Error))
				{	Result = ReturnCodes.ReadError;	}
				else
				{
					// A mode byte other than 1 or 2 leaves mode_ as it was rather than marking it
					// Unknown.
					if(byCurrentMode == 2)
					{	mode_ = Modes.Distance;	}
					else if(byCurrentMode == 1)
					{	mode_ = Modes.Time;	}
					is_Low_Battery = bIsLowBattery;
					is_Stroke_Finish = bIsStrokeFinish;
					is_Switch_On = bIsSwitchON;
					// This is an exact double comparison, so DistanceChanged fires on any change
					// and not on repeated identical readings.
					if(current_Distance != dCurrentDistance)
					{	current_Distance = dCurrentDistance;
						if(DistanceChanged != null) { DistanceChanged(this, new EventArgs()); }
					}
				}
			}
			
			return Result;
		}

		public ReturnCodes DistanceRequest()
		{
			return this.DistanceRequest(ELinkHandle);
		}

		/// <summary>
		/// Copies into the existing current_Time with Reset, so the field keeps the same Time
		/// instance across polls. Heart rate comes from the same reply.
		/// </summary>
		public virtual ReturnCodes TimeRequest(IntPtr eLinkHandle)
		{
			if(lane_Number > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			byte byHeartRate = byte.MaxValue;
			Time clsTime = new Time();
			ReturnCodes Result = Communicate.TimeRequest(eLinkHandle, lane_Number, clsTime, ref byHeartRate);

			if(Result.Equals(ReturnCodes.Success))
			{
				current_Time.Reset(clsTime.Minute, clsTime.Second, clsTime.DecimusSecond);
				heart_Rate = byHeartRate;
			}

			return Result;
		}

		public ReturnCodes TimeRequest()
		{
			return this.TimeRequest(ELinkHandle);
		}

		/// <summary>
		/// Makes two device calls, stroke data and then speed, and stores nothing unless both
		/// succeed, so the stroke fields and speed come from the same poll.
		/// </summary>
		public virtual ReturnCodes StrokeRequest(IntPtr eLinkHandle)
		{
			if(lane_Number > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			byte byStrokeRate = byte.MaxValue;
			byte byDragCoeff  = byte.MaxValue;
			int dStrokeNumber = -1;
			ReturnCodes Result = Communicate.StrokeRequest(eLinkHandle, lane_Number, ref dStrokeNumber, ref byStrokeRate, ref byDragCoeff);

			if(Result.Equals(ReturnCodes.Success))
			{
				double dSpeed = -1.0;
				double dStrokeLength = -1.0;
				Result = Communicate.SpeedRequest(eLinkHandle, lane_Number, ref dSpeed, ref dStrokeLength);

				if(Result.Equals(ReturnCodes.Success))
				{
					stroke_Number = dStrokeNumber;
					stroke_Rate = byStrokeRate;

					drag_Coefficient = byDragCoeff;
					// The quadratic is evaluated on the drag coefficient just read. Example with
					// coefficient 0: 0.0005*45^2 - 0.045 + 25.5 = 26.4675, truncated to 26.
					int iStandardCoefficient = (int)(0.0005 * Math.Pow(drag_Coefficient + 45, 2) - 0.001 * (drag_Coefficient + 45) + 25.5);
					int iWeightCoefficient = (int)(0.0005 * Math.Pow((drag_Coefficient + 45) + 38 - paddler_Weight / 2.0, 2) - 0.001 * ((drag_Coefficient + 45) + 38 - paddler_Weight / 2.0) + 25.5);

					// Speed is scaled by the ratio of the two truncated coefficients. With drag 0
					// and weight 76, the weight term is 45 + 38 - 38 = 45, so both give 26 and
					// speed is unchanged. With weight 0 the term is 83, giving 28 and a factor of
					// 28/26.
					speed_ = dSpeed * iWeightCoefficient / iStandardCoefficient;
					// Power rises with the cube of the scaled speed: speed 2.0 gives 2.8 × 8 =
					// 22.4 watts.
					watts_ = 2.8 * Math.Pow(speed_, 3);
					stroke_Length = dStrokeLength;
					// The flag stays false until the next DistanceRequest or RaceDataRequest reads
					// it from the device again.
					is_Stroke_Finish = false;
				}
			}

			return Result;
		}

		public ReturnCodes StrokeRequest()
		{
			return this.StrokeRequest(ELinkHandle);
		}

		/// <summary>
		/// SetWeight calls this for its read-back. On success it replaces paddler_Weight, which the
		/// next StrokeRequest uses for scaling.
		/// </summary>
		public virtual ReturnCodes WeightRequest(IntPtr eLinkHandle)
		{
			if(lane_Number > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			byte byWeight = byte.MaxValue;
			ReturnCodes Result = Communicate.WeightRequest(eLinkHandle, lane_Number, ref byWeight);
			if(Result.Equals(ReturnCodes.Success)) { paddler_Weight = byWeight; }

			return Result;
		}

		public ReturnCodes WeightRequest()
		{
			return this.WeightRequest(ELinkHandle);
		}

		/// <summary>
		/// Returns the DistanceRequest fields plus a speed value in one call, and applies the same
		/// status, Finished and DistanceChanged rules.
		/// </summary>
		public virtual ReturnCodes RaceDataRequest(IntPtr eLinkHandle)
		{
			if(lane_Number > 15)
			{	return ReturnCodes.InvalidLaneNumber;	}

			bool bIsLowBattery = false;
			bool bIsStrokeFinish = false;
			bool bIsSwitchON = false;
			byte byRunningStatus = byte.MaxValue;
			byte byCurrentMode = byte.MaxValue;
			double dCurrentDistance = -1.0;
			double dSpeed = -1.0;
			ReturnCodes Result = Communicate.RaceRequest(eLinkHandle, lane_Number, ref bIsLowBattery, ref bIsStrokeFinish, ref bIsSwitchON, ref byCurrentMode, ref byRunningStatus, ref dCurrentDistance, ref dSpeed);

			if(Result.Equals(ReturnCodes.Success))
			{
				switch(byRunningStatus)
				{
					case 1:
						running_State = RunningStates.Setup;
						break;
					case 2:
						running_State = RunningStates.Ready;
						break;
					case 3:
						running_State = RunningStates.Race;
						break;
					case 4:
						running_State = RunningStates.Pause;
						break;
					case 5:
						running_State = RunningStates.Finish;
						if(! is_Finish) 
						{
							is_Finish = true;
							if(Finished != null) { Finished(this, new EventArgs()); }
						}
						is_Finish = true;
						break;
					default:
						running_State = RunningStates.Error;
						break;
				}

				if(running_State.Equals(RunningStates.Error))
				{	Result = ReturnCodes.ReadError;	}
				else
				{
					if(byCurrentMode == 2)
					{	mode_ = Modes.Distance;	}
					else if(byCurrentMode == 1)
					{	mode_ = Modes.Time;	}
					is_Low_Battery = bIsLowBattery;
					is_Stroke_Finish = bIsStrokeFinish;
					is_Switch_On = bIsSwitchON;
					if(current_Distance != dCurrentDistance)
					{	current_Distance = dCurrentDistance;
						if(DistanceChanged != null) { DistanceChanged(this, new EventArgs()); }
					}
					// Stored as reported, without the weight scaling StrokeRequest applies, and
					// watts_ is not recomputed. Speed therefore shows the value from whichever of
					// the two methods ran last.
					speed_ = dSpeed;
				}
			}
			return Result;
		}

		public ReturnCodes RaceDataRequest()
		{
			return this.RaceDataRequest(ELinkHandle);
		}

		/// <summary>
		/// Clears per-race readings and re-arms Finished. Target, mode, running state, flags, drag
		/// coefficient, weight and watts_ are kept.
		/// </summary>
		public virtual void RaceInitialize()
		{
			current_Distance = 0.0;
			current_Time.Reset(0, 0, 0);
			heart_Rate = 0;
			stroke_Number = 0;
			stroke_Rate = 0;
			speed_ = 0.0;
			stroke_Length = 0.0;
			is_Finish = false;
		}

		/// <summary>
		/// Stores the handle only on success, so a failed open leaves any earlier handle in place.
		/// </summary>
		public static ReturnCodes ELinkOpen(int dDeviceIndex)
		{
			IntPtr hLink = IntPtr.Zero;
			ReturnCodes Result = Communicate.ELinkOpen(dDeviceIndex, ref hLink);

			if(Result.Equals(ReturnCodes.Success))
			{	connector_handle = hLink;	}

			return Result;
		}

		/// <summary>
		/// Clears the shared handle even when the native close fails, so later calls through the
		/// handle-less overloads pass IntPtr.Zero.
		/// </summary>
		public static ReturnCodes ELinkClose()
		{
			ReturnCodes Result = Communicate.ELinkClose(ELinkHandle);
			connector_handle = IntPtr.Zero;

			return Result;
		}
	}
}
