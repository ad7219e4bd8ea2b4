using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Threading;

namespace AldeVik.Handshake
{
	/// <summary>
	/// UsbXpressDeviceDetect
	/// SiOpen
	/// SiClose
	/// SiGetSerial
	/// LinCommand
	/// LinRequest
	/// ProductValidate
	/// ProductRequest
	/// SysInformationRequest
	/// TurnModeON
	/// TurnModeOff
	/// PressMod
	/// PressSet
	/// PressDig
	/// PressDsp
	/// SetLane
	/// SetDistance
	/// SetTime
	/// SetReady
	/// TargetRequest
	/// DistanceRequest
	/// TimeRequest
	/// StrokeRequest
	/// SpeedRequest
	/// WeightRequest
	/// RaceRequest
	/// </summary>
	public class Communicate
	{
		/// <summary>
		/// Constructor
		/// </summary>
		protected Communicate() {}

		/// <summary>
		/// UsbXpressDeviceDetect
		/// </summary>
		/// <param name="usbXpressDevices">Product String from USB</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes UsbXpressDeviceDetect(StringCollection usbXpressDevices)
		{
			// The collection is cleared and then refilled, one entry per device index, so list
			// position equals the index passed to ELinkOpen and GetElinkSerial.
			if(usbXpressDevices == null)
			{
				return(ReturnCodes.InvalidParameter);
			}

			ReturnCodes lRC;
			int devNum = 0;
			usbXpressDevices.Clear();			// clear contents of usbXpressDevices first
			lRC = NativeMethods.SiGetNumDevices(ref devNum);
			if(lRC.Equals(ReturnCodes.Success))
			{
				for(int devIndex=0; devIndex<devNum; devIndex++)
				{
					StringBuilder productStr = new StringBuilder(256);
					// Flag 1 asks for the description string and flag 0 for the serial string.
					// When the description cannot be read, a null entry is added so that later
					// positions still line up with device indices.
					lRC = NativeMethods.SiGetProductString(devIndex, productStr, 1);
					if(!lRC.Equals(ReturnCodes.Success))
					{
						usbXpressDevices.Add(null);
					}
					else
					{
						StringBuilder productSn = new StringBuilder(64);
						lRC = NativeMethods.SiGetProductString(devIndex, productSn, 0);
						if(lRC.Equals(ReturnCodes.Success))
						{
							// When the serial is readable it is appended after two spaces, for
							// example "desc  1234". When it is not, the description alone is
							// listed.
							productStr = productStr.Append("  " + productSn.ToString());
						}
						usbXpressDevices.Add(productStr.ToString());
					}
				}
				// With devNum 0 the list stays empty and DeviceNotFound is returned, even though
				// SiGetNumDevices succeeded.
				if(usbXpressDevices.Count < 1)			// no E-Link unit detected
				{
					lRC = ReturnCodes.DeviceNotFound;
				}
			}
			return(lRC);
		}

		/// <summary>
		/// SiOpen
		/// </summary>
		/// <param name="dDeviceIndex">device index</param>
		/// <param name="hElink">device handle</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes ELinkOpen(int dDeviceIndex, ref IntPtr hElink)
		{
			// Open, baud rate and timeouts are applied in that order. Any failure zeroes the
			// handle so callers can test it; when SiOpen succeeded, that handle is closed before.
			ReturnCodes	lRC = NativeMethods.SiOpen(dDeviceIndex, ref hElink);
			if(!lRC.Equals(ReturnCodes.Success))
			{
				hElink = IntPtr.Zero;
			}
			else
			{
				lRC = NativeMethods.SiSetBaudRate(hElink, 9600);
				if(!lRC.Equals(ReturnCodes.Success))
				{
					NativeMethods.SiClose(hElink);
					hElink = IntPtr.Zero;
				}
				else
				{
					// SiSetTimeouts takes no handle, so these 20 ms read/write timeouts apply to
					// every open device.
					lRC = NativeMethods.SiSetTimeouts(20, 20);
					if(!lRC.Equals(ReturnCodes.Success))
					{
						NativeMethods.SiClose(hElink);
						hElink = IntPtr.Zero;
					}
				}
			}

			return(lRC);
		}

		/// <summary>
		/// SiClose
		/// </summary>
		/// <param name="hElink">device handle</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes ELinkClose(IntPtr hElink)
		{
			ReturnCodes	lRC;
			lRC = NativeMethods.SiClose(hElink);

			return(lRC);
		}

		/// <summary>
		/// GetElinkSerial
		/// </summary>
		/// <param name="devIndex">device index</param>
		/// <param name="serialNumber">device serial number</param>
		/// <returns>ProductStr->serialNumber</returns>
		public static ReturnCodes GetElinkSerial(int devIndex, ref int serialNumber)
		{
			// serialNumber stays -1 unless the serial string parses as a base-10 int. Non-numeric,
			// empty or out-of-range text becomes ReadError.
			serialNumber = -1;
			ReturnCodes lRC;
			StringBuilder productSn = new StringBuilder(64);
			lRC = NativeMethods.SiGetProductString(devIndex, productSn, 0);
			if(lRC.Equals(ReturnCodes.Success))
			{
				try
				{
					string serialStr = productSn.ToString();
					serialNumber = System.Convert.ToInt32(serialStr, 10);
				}
				catch(OverflowException)
				{
					lRC = ReturnCodes.ReadError;
				}
				catch(FormatException)
				{
					lRC = ReturnCodes.ReadError;
				}
				catch(ArgumentException)
				{
					lRC = ReturnCodes.ReadError;
				}

			}

			return(lRC);
		}

		/// <summary>
		/// (internal) LinCommand
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byCommandCode">encoded data -> byte array[8]</param>
		/// <returns>ReturnCode</returns>
		internal static ReturnCodes LinCommand(IntPtr hElink, byte[] byCommandCode)
		{
			// Commands are always 8 bytes. Only the first 8 are written, so a longer array is
			// accepted and its extra bytes are ignored.
			if((byCommandCode == null) || (byCommandCode.GetLength(0) < 8)) 
			{																				//	byCommandCode is not valid -> return
				return(ReturnCodes.InvalidParameter);
			}
			
			ReturnCodes lRC;
			// Both directions are flushed before writing, so stale bytes from an earlier exchange
			// are not read as this command's reply.
			lRC = NativeMethods.SiFlushBuffers(hElink, 1, 1);				//	Purge USB Buffer
			if(!lRC.Equals(ReturnCodes.Success))
			{
				return(lRC);
			}

			byte[]	byRecvData = new byte[8];
			byte	bySum = 0;

			int nBytesWritten = 8;
			int	nBytesRead = 0;
			int nWanted = 8;
			int nBytesReceived = 0;

			// nBytesRead receives the count written. It is not checked, so a short write only
			// shows up later as a bad or short reply.
			lRC = NativeMethods.SiWrite(hElink, ref byCommandCode[0], nBytesWritten, ref nBytesRead, IntPtr.Zero);

			if(lRC.Equals(ReturnCodes.Success))								//	SiWrite success
			{
				// The 20 ms pause gives the unit time to answer before SiRead runs. Removing it
				// makes incomplete replies (ReadError) more likely.
				Thread.Sleep(20);											//	wait the E-Link to response
				lRC = NativeMethods.SiRead(hElink, ref byRecvData[0], nWanted, ref nBytesReceived, IntPtr.Zero);
				if(lRC.Equals(ReturnCodes.Success))							//	SiRead success
				{
					// Any reply other than exactly 8 bytes is reported as ReadError, even when
					// SiRead itself succeeded.
					if(nBytesReceived != 8)									//	Reponse incomplete
					{
						lRC = ReturnCodes.ReadError;
						return(lRC);
					}
					
					// The reply checksum covers bytes 3 to 6 and wraps modulo 256, the same rule
					// used to build outgoing commands. Example: 0x01+0xFF+0xFF+0xFF = 0x2FE, kept
					// as 0xFE.
					for(int index=3; index<7; index++)						//	sum the bytes begin from 4th byte
					{
						bySum = (byte)(bySum + byRecvData[index]);
					}
					// A checksum mismatch returns ConcurrencyError and sends nothing further.
					if(bySum != byRecvData[7])								//	Concurrency error
					{
						lRC = ReturnCodes.ConcurrencyError;
						return(lRC);
					}
					else if(byRecvData[7] == 0)								//	Communcation successful, E-Link requests 0xFF, CMD process complete
					{
						byte[] byTransmitData = new byte[]{0xFF};
						nBytesWritten = 1;
						lRC = NativeMethods.SiWrite(hElink, ref byTransmitData[0], nBytesWritten, ref nBytesRead, IntPtr.Zero);
					}
				}
			}								//	SiWrite fail ... or, end of SiWrite

			return(lRC);
		}

		/// <summary>
		/// (internal) LinRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byRequestCode">encoded data -> byte array[3]</param>
		/// <param name="byResponse">Response result from E-Link -> byte[4]</param>
		/// <returns>ReturnCode</returns>
		internal static ReturnCodes LinRequest(IntPtr hElink, byte[] byRequestCode, byte[] byResponse)
		{
			// The request is 3 bytes and the answer is 4 bytes; shorter buffers are rejected
			// before any I/O.
			if((byResponse == null) || (byResponse.GetLength(0) < 4) || (byRequestCode == null) || (byRequestCode.GetLength(0) < 3))
			{																					//	Buffer is not valid -> return
				return(ReturnCodes.InvalidParameter);
			}
			
			ReturnCodes lRC;
			lRC = NativeMethods.SiFlushBuffers(hElink, 1, 1);					//	Purge USB Buffer
			if(!lRC.Equals(ReturnCodes.Success))
			{
				return(lRC);
			}

			byte[]	byRecvData = new byte[8];
			byte bySum = 0;

			// Only 3 bytes are written, but a full 8-byte reply is expected, framed the same way
			// as in LinCommand.
			int nBytesWritten = 3;
			int nBytesRead = 0;
			int nWanted = 8;
			int nBytesReceived = 0;
			
			lRC = NativeMethods.SiWrite(hElink, ref byRequestCode[0], nBytesWritten, ref nBytesRead, IntPtr.Zero);
			if(lRC.Equals(ReturnCodes.Success))									//	SiWrite success
			{
				Thread.Sleep(20);												//	wait the E-Link to response
				lRC = NativeMethods.SiRead(hElink, ref byRecvData[0], nWanted, ref nBytesReceived, IntPtr.Zero);
				if(lRC.Equals(ReturnCodes.Success))								//	SiRead success
				{
					if(nBytesReceived != 8)										//	Response incomplete
					{
						// A 3-byte reply is treated as "no unit answered on this lane"
						// (DeviceNotFound) rather than a read error. Callers can use this to tell
						// an empty lane from a line fault.
						if(nBytesReceived == 3)
						{
							lRC = ReturnCodes.DeviceNotFound;					//	E-Link unit having no response in Select Lane Mode
						}
						else
						{
							lRC = ReturnCodes.ReadError;
						}
					}
					else
					{
						for(int index=3; index<7; index++)						//	sum the bytes begin from 4th byte
						{
							bySum = (byte)(bySum + byRecvData[index]);
						}
						if(bySum != byRecvData[7])								//	Concurrency error
						{
							lRC = ReturnCodes.ConcurrencyError;
						}
						else
						{
							// Reply bytes 3 to 6, the checksummed payload, become
							// byResponse[0..3]. byResponse is only filled when the checksum
							// matches, so on any error it keeps the caller's previous contents.
							for(int index=0; index<4; index++)
							{
								byResponse[index] = byRecvData[index+3];
							}
							// As in LinCommand, a zero checksum triggers the 0xFF acknowledgement.
							// The 3 ms pause follows it before the next exchange can flush the
							// buffers.
							if(byRecvData[7] == 0)								//	Communcation successful, Device requests FFh, Process Complete
							{
								byte[] byTransmitData = new byte[]{0xFF};
								nBytesWritten = 1;
								lRC = NativeMethods.SiWrite(hElink, ref byTransmitData[0], nBytesWritten, ref nBytesRead, IntPtr.Zero);
								Thread.Sleep(3);
							}
						}
					}
				}																//	SiRead fail
			}																	//	SiWrite fail ... or, end of SiWrite

			return(lRC);
		}

		/// <summary>
		/// ID & LaneNo validate
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="iSerialNumber">E-Link serial number</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes ProductValidate(IntPtr hElink, int iSerialNumber, byte byLaneNumber)
		{
			if(byLaneNumber > 0x0F)								//	Parameter should be 0-15
			{
				return(ReturnCodes.InvalidParameter);
			}

			// The lane is carried in the low nibble of the third byte, and the high nibble selects
			// the request: 0x10 identity, 0x20 system info, 0x30 target, up to 0x90 race. That is
			// why lanes above 15 are rejected.
			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x10 | byLaneNumber)};
			byte[] byResponse = new byte[4];
			ReturnCodes lRC;									//	LinRequest ReturnCode
			int devSerial;										//	devSerial -> E-Link Serial

			lRC = LinRequest(hElink, byRequestCode, byResponse);		//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))							//	LinRequest success
			{
				// The serial is big-endian across the first two reply bytes, 0x12 0x34 -> 4660, so
				// only 0 to 65535 can ever match iSerialNumber.
				devSerial = byResponse[0]*256 + byResponse[1];			//	result -> decimal value
				if(iSerialNumber != devSerial)							//	Verify E-Link ID
				{
					lRC = ReturnCodes.DeviceNotFound;				//	E-Link ID NOT correct
				}
			}

			return(lRC);							
		}

		/// <summary>
		/// ProductRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <param name="iSerialNumber">E-Link Serial->-1~65535</param>
		/// <param name="byProductType">PM3 Series->0~255</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes ProductRequest(IntPtr hElink, byte byLaneNumber, ref int iSerialNumber, ref byte byProductType)
		{
			if(byLaneNumber > 0x0F)								//	Parameter should be 0-15
			{
				return(ReturnCodes.InvalidParameter);
			}

			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x10 | byLaneNumber)};
			byte[] byResponse = new byte[4];
			ReturnCodes lRC;									//	LinRequest ReturnCode

			// The out values are preset to -1 and 0 so that any failure leaves them at these
			// sentinels.
			iSerialNumber = -1;
			byProductType = 0;
			
			lRC = LinRequest(hElink, byRequestCode, byResponse);		//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))							//	LinRequest success
			{
				iSerialNumber = byResponse[0]*256 + byResponse[1];		//	result -> decimal value
				byProductType = byResponse[3];
			}

			return(lRC);
		}

		/// <summary>
		/// SysInformationRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <param name="byYear">E-Link manufacture year</param>
		/// <param name="byWorkWeek">E-Link manufacture week</param>
		/// <param name="chVersion">E-Link firmware version</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes SysInformationRequest(IntPtr hElink, byte byLaneNumber, ref byte byYear, ref byte byWorkWeek, char[] chVersion)
		{
			// chVersion needs at least 5 chars for the form "d.d" of two digits each side, for
			// example 0x12,0x05 -> "12.05".
			if((byLaneNumber > 0x0F) || (chVersion == null) || (chVersion.GetLength(0) < 5))		//	Parameter should be 0~15
			{
				return(ReturnCodes.InvalidParameter);
			}

			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x20 | byLaneNumber)};
			byte[] byResponse = new byte[4];
			ReturnCodes lRC;										//	LinRequest ReturnCode

			byYear = 0xFF;
			byWorkWeek = 0xFF;
			
			lRC = LinRequest(hElink, byRequestCode, byResponse);	//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))						//	LinRequest success
			{
				byYear = byResponse[0];
				byWorkWeek = byResponse[1];
				chVersion[0] = CharacterConvert(byResponse[2], true);
				chVersion[1] = CharacterConvert(byResponse[2], false);
				chVersion[2] = '.';
				chVersion[3] = CharacterConvert(byResponse[3], true);
				chVersion[4] = CharacterConvert(byResponse[3], false);
			}

			return(lRC);
		}

		/// <summary>
		/// TurnModeON
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes TurnON(IntPtr hElink)
		{
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x01, 0x01, 0xFF, 0xFF, 0xFF, 0x00};
			int index;
			for(index=3; index<7; index++)							//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);	//	LinCommand process

			return(lRC);
		}

		/// <summary>
		/// TurnModeOff
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <returns>ReturnCode</returns>
		/// <remarks>boolean</remarks>
		public static ReturnCodes TurnOff(IntPtr hElink)
		{
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x01, 0x02, 0xFF, 0xFF, 0xFF, 0x00};
			int index;
			for(index=3; index<7; index++)							//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);	//	LinCommand process

			return(lRC);
		}

		/// <summary>
		///PressMod 
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes PressMod(IntPtr hElink)
		{
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x01, 0x03, 0xFF, 0xFF, 0xFF, 0x00};
			int index;
			for(index=3; index<7; index++)							//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);	//	LinCommand process

			return(lRC);
		}

		/// <summary>
		/// PressSet
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes PressSet(IntPtr hElink)
		{
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x01, 0x04, 0xFF, 0xFF, 0xFF, 0x00};
			int index;
			for(index=3; index<7; index++)							//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);	//	LinCommand process

			return(lRC);
		}

		/// <summary>
		/// PressDig
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes PressDig(IntPtr hElink)
		{
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x01, 0x05, 0xFF, 0xFF, 0xFF, 0x00};
			int index;
			for(index=3; index<7; index++)							//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);	//	LinCommand process

			return(lRC);
		}

		/// <summary>
		/// PressDsp
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes PressDsp(IntPtr hElink)
		{
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x01, 0x06, 0xFF, 0xFF, 0xFF, 0x00};
			int index;
			for(index=3; index<7; index++)							//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);	//	LinCommand process

			return(lRC);
		}

		/// <summary>
		/// SetLane
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="iSerialNumber">E-Link serial number->0~65535</param>
		/// <param name="byLaneNumber">E-Link lane number->0~15</param>
		/// <returns></returns>
		public static ReturnCodes SetLane(IntPtr hElink, int iSerialNumber, byte byLaneNumber)
		{
			if(byLaneNumber > 0x0F)									//	Parameter should be 0-15
			{
				return(ReturnCodes.InvalidParameter);
			}
			
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x02, 0x00, 0x00, 0x00, 0xFF, 0x00};
			// The serial is split big-endian, 4660 -> 0x12, 0x34. Values above 65535 or below 0
			// are truncated by the byte casts, with no check.
			byCommandCode[3] = (byte)(iSerialNumber / 256);
			byCommandCode[4] = (byte)(iSerialNumber % 256);
			byCommandCode[5] = byLaneNumber;
			int index;
			for(index=3; index<7; index++)							//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);	//	LinCommand process

			// After a successful assignment to a non-zero lane, the unit is queried on that lane
			// to confirm it now answers with the same serial. Lane 0 is not checked.
			if(lRC.Equals(ReturnCodes.Success) && (byLaneNumber != 0x00))
			{													//	LinCommand success, lane number is NOT zero
				lRC = ProductValidate(hElink, iSerialNumber, byLaneNumber);
			}

			return(lRC);
		}

		/// <summary>
		/// SetDistance
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="iTargetDistance">1-99999 -> Set Distance with value unit -> 0.1m</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes SetDistance(IntPtr hElink, int iTargetDistance)
		{
			if((iTargetDistance < 1) || (iTargetDistance > 99999))
			{
				return(ReturnCodes.InvalidParameter);								//	Parameter should be 1-99999
			}
			
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x03, 0x00, 0x00, 0x00, 0xFF, 0x00};
			// The distance is packed as BCD digits, two per byte, with the last digit in the high
			// nibble of byte 5. Example: 12345 -> 0x12, 0x34, 0x50. The range 1 to 99999 keeps it
			// within 5 digits.
			byCommandCode[3] = (byte)((iTargetDistance/10000)*16 + (iTargetDistance%10000)/1000);
			byCommandCode[4] = (byte)((iTargetDistance%1000/100)*16 + (iTargetDistance%100/10));
			byCommandCode[5] = (byte)(iTargetDistance%10*16);
			int index;
			for(index=3; index<7; index++)											//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);					//	LinCommand process

			return(lRC);
		}

		/// <summary>
		/// SetTIme
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="clsTargetTime">class Time -> Minute/Second/DecimusSecond</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes SetTime(IntPtr hElink, Time clsTargetTime)
		{
			if(clsTargetTime == null)
			{
				return(ReturnCodes.InvalidParameter);
			}
			
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x04, 0x00, 0x00, 0x00, 0xFF, 0x00};
			// The minutes take three BCD digits, then two for seconds and one for tenths. Example:
			// 123:45.6 -> 0x12, 0x34, 0x56. Values are not range-checked, so minutes above 999,
			// seconds above 59 or tenths above 9 spill into neighbouring nibbles.
			byCommandCode[3] = (byte)(clsTargetTime.Minute/100*16 + (clsTargetTime.Minute%100)/10);
			byCommandCode[4] = (byte)(clsTargetTime.Minute%10*16 + (clsTargetTime.Second)/10);
			byCommandCode[5] = (byte)(clsTargetTime.Second%10*16 + clsTargetTime.DecimusSecond);	//time is set
			int index;
			for(index=3; index<7; index++)											//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);	//	LinCommand process

			return(lRC);
		}

		/// <summary>
		/// SetWeight
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <param name="byWeight">weight->20~100</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes SetWeight(IntPtr hElink, byte byLaneNumber, byte byWeight)
		{
			if(byLaneNumber > 0x0F)								//	Parameter should be 0-15
			{
				return(ReturnCodes.InvalidParameter);
			}
			
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x06, 0xFF, 0xFF, 0xFF, 0xFF, 0x00};
			// The lane and weight are sent raw in bytes 3 and 4. Unlike the other lane-carrying
			// calls, this is a command and not a request, and the weight range is not validated.
			byCommandCode[3] = byLaneNumber;
			byCommandCode[4] = byWeight;
			int index;
			for(index=3; index<7; index++)										//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);				//	LinCommand process

			return(lRC);
		}

		/// <summary>
		/// SetReady
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes SetReady(IntPtr hElink)
		{
			byte[] byCommandCode = new byte[]{0x00, 0x55, 0x05, 0xFF, 0xFF, 0xFF, 0xFF, 0x00};
			int index;
			for(index=3; index<7; index++)										//	file the Checksum, Check bytes[8] =	bytes[3]+bytes[4]+bytes[5]+bytes[6]
			{
				byCommandCode[7] = (byte)(byCommandCode[7] + byCommandCode[index]);
			}
			ReturnCodes lRC = LinCommand(hElink, byCommandCode);				//	LinCommand process

			return(lRC);
		}

		/// <summary>
		/// TargeRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <param name="byMode">E-Link Mode->-1~5</param>
		/// <param name="bySettingBit">Setting Bit->-1~15</param>
		/// <param name="dblTargetDistance">Target Distance->-1, 100~9999.9</param>
		/// <param name="clsTargetTime">Target Time->Minute/Second/DecimusSecond</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes TargetRequest(IntPtr hElink, byte byLaneNumber, ref byte byMode, ref byte bySettingBit, ref double dblTargetDistance, Time clsTargetTime)
		{
			if((clsTargetTime == null) || (byLaneNumber > 0x0F))				//	Parameter should be 0~15
			{
				return(ReturnCodes.InvalidParameter);
			}

			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x30 |  byLaneNumber)};
			byte[] byResponse = new byte[4];
			byte[] byTempResponse;
			ReturnCodes lRC;													//	LinRequest ReturnCode

			byMode = 0xFF;														//	decimal 255 means error
			bySettingBit = 0xFF;
			dblTargetDistance = -1;

			lRC = LinRequest(hElink, byRequestCode, byResponse);				//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))									//	LinRequest success
			{
				// The high nibble of the first byte is the mode and the low nibble the setting
				// bits. Only modes 1 and 2 fill clsTargetTime or dblTargetDistance; other modes
				// leave them at the reset values.
				byMode = (byte)((byResponse[0] & 0xF0) >> 4);
				bySettingBit = (byte)(byResponse[0] & 0x0F);
				if(byMode == 1)															//	conditions: Time -> 1
				{
					clsTargetTime.Reset(byResponse);
				}
				else if(byMode == 2) 													//	conditions: Distance -> 2
				{
					byTempResponse = new byte[6];
					// Six BCD nibbles become a distance with one decimal. Example: 0x12 0x34 0x56
					// -> 12345.6. Nibbles above 9 are not rejected and simply add larger values.
					byTempResponse[0] = (byte)((byResponse[1] & 0xF0) >> 4);
					byTempResponse[1] = (byte)(byResponse[1] & 0x0F);
					byTempResponse[2] = (byte)((byResponse[2] & 0xF0) >> 4);
					byTempResponse[3] = (byte)(byResponse[2] & 0x0F);
					byTempResponse[4] = (byte)((byResponse[3] & 0xF0) >> 4);
					byTempResponse[5] = (byte)(byResponse[3] & 0x0F);
					dblTargetDistance = byTempResponse[0]*10000 + byTempResponse[1]*1000 + byTempResponse[2]*100 + byTempResponse[3]*10 + byTempResponse[4]
																												+byTempResponse[5]*0.1;

					// In mode 2 the target time is zeroed, so the caller never keeps a stale time
					// alongside a distance target.
					clsTargetTime.Reset(0, 0, 0);
				}
			}

			return(lRC);
		}

		/// <summary>
		/// DistanceRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <param name="bIsLowBattery">is Low Battery->-1~1</param>
		/// <param name="bIsStrokeFinish">is Stroke Finish->-1~1</param>
		/// <param name="bIsSwitchON">is SwitchON->-1~1</param>
		/// <param name="byMode">E-Link Mode->-1~5</param>
		/// <param name="byRunningStatus">E-Link Running Status->-1~8</param>
		/// <param name="dblCurrentDistance">E-Link Current Distance->-1, 0~9999.9</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes DistanceRequest(IntPtr hElink, byte byLaneNumber, ref bool bIsLowBattery, ref bool bIsStrokeFinish,
													ref bool bIsSwitchON, ref byte byMode, ref byte byRunningStatus, ref double dblCurrentDistance)
		{
			if(byLaneNumber > 0x0F)														//	Parameter should be 0~15
			{
				return(ReturnCodes.InvalidParameter);
			}

			bIsLowBattery = false;
			bIsStrokeFinish = false;
			bIsSwitchON = false;
			byMode = 0xFF;																//	decimal 255 means error
			byRunningStatus = 0xFF;
			dblCurrentDistance = -1;				

			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x40 |  byLaneNumber)};
			byte[] byResponse = new byte[4];
			byte[] byTempResponse;
			ReturnCodes lRC;															//	LinRequest ReturnCode

			lRC = LinRequest(hElink, byRequestCode, byResponse);						//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))											//	LinRequest success
			{
				if((byResponse[0] & 0x80) == 0x80)										//	bYTempResponse[0][7] = 1 -> bIsLowBattery
				{
					bIsLowBattery = true;
				}
				else
				{
					bIsLowBattery = false;
				}
				if((byResponse[0] & 0x40) == 0x40)										//	byTempResponse[0][6] = 1 -> bIsStrokeFinish
				{
					bIsStrokeFinish = true;
				}
				else
				{
					bIsStrokeFinish = false;
				}
				// Bit 5 set means bIsSwitchON is false, and bit 5 clear means true.
				if((byResponse[0] & 0x20) == 0x20)										//	byTempResponse[0][5] = 1 -> bIsSwitchON
				{
					bIsSwitchON = false;
				}
				else
				{
					bIsSwitchON = true;
				}
				// The mode is reduced to 1 or 2 from bit 4 alone, and bit 3 is not used. The
				// running status is the low 3 bits, 0 to 7.
				if((byResponse[0] & 0x10) == 0x10)										//	byTempResponse[0][4] = 1 -> byMode = 1
				{
					byMode = 1;
				}															
				else																	//	byTempResponse[0][4] = 0 -> byMode = 2
				{
					byMode = 2;
				}
				byRunningStatus = (byte)(byResponse[0] & 0x07);
				byTempResponse = new byte[6];
				byTempResponse[0] = (byte)((byResponse[1] & 0xF0) >> 4);
				byTempResponse[1] = (byte)(byResponse[1] & 0x0F);
				byTempResponse[2] = (byte)((byResponse[2] & 0xF0) >> 4);
				byTempResponse[3] = (byte)(byResponse[2] & 0x0F);
				byTempResponse[4] = (byte)((byResponse[3] & 0xF0) >> 4);
				byTempResponse[5] = (byte)(byResponse[3] & 0x0F);
				dblCurrentDistance = byTempResponse[0]*10000 + byTempResponse[1]*1000 + byTempResponse[2]*100 + byTempResponse[3]*10 + byTempResponse[4]
																													+ byTempResponse[5]*0.1;
			}
					
			return(lRC);
		}

		/// <summary>
		/// TimeRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <param name="clsCurrentTime">E-Link current time->Minute/Second/DecimusSecond</param>
		/// <param name="byHeartRate">E-Link heart rate</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes TimeRequest(IntPtr hElink, byte byLaneNumber, Time clsCurrentTime, ref byte byHeartRate)
		{
			if((clsCurrentTime == null) || (byLaneNumber > 0x0F))						//	Parameter should be 0~15
			{
				return(ReturnCodes.InvalidParameter);
			}

			// The heart rate is the first reply byte, and clsCurrentTime is filled from the whole
			// 4-byte reply by Time.Reset.
			byHeartRate = 0xFF;															//	decimal 255 means error
			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x50 |  byLaneNumber)};
			byte[] byResponse = new byte[4];
			ReturnCodes lRC;															//	LinRequest ReturnCode

			lRC = LinRequest(hElink, byRequestCode, byResponse);						//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))											//	LinRequest success
			{
				byHeartRate = byResponse[0];
				clsCurrentTime.Reset(byResponse);
			}

			return(lRC);
		}

		/// <summary>
		/// StrokeRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <param name="iStrokeNumber">E-Link Stroke number->-1~65535</param>
		/// <param name="byStrokeRate">E-Link Stroke rate</param>
		/// <param name="byDragCoefficient">E-Link Drag coefficient</param>
		/// <returns>ReturnCode</returns>

		public static ReturnCodes StrokeRequest(IntPtr hElink, byte byLaneNumber, ref int iStrokeNumber, ref byte byStrokeRate, ref byte byDragCoefficient)
		{
			if(byLaneNumber > 0x0F)														//	Parameter should be 0~15
			{
				return(ReturnCodes.InvalidParameter);
			}

			// byDragCoefficient is not preset, so on failure it keeps the caller's value.
			iStrokeNumber = -1;															//	-1 means error
			byStrokeRate = 0xFF;														//	decimal 255 means error

			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x60 |  byLaneNumber)};
			byte[] byResponse = new byte[4];
			ReturnCodes lRC;															//	LinRequest ReturnCode

			lRC = LinRequest(hElink, byRequestCode, byResponse);						//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))											//	LinRequest success
			{
				// The stroke count is big-endian, 0x01 0x2C -> 300.
				iStrokeNumber = byResponse[0]*256 + byResponse[1];
				byStrokeRate = byResponse[2];
				byDragCoefficient = byResponse[3];
			}

			return(lRC);
		}

		/// <summary>
		/// SpeedRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number-0~15</param>
		/// <param name="dblSpeed">E-Link moving speed</param>
		/// <param name="dblStrokeLength">E-Link stroke length</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes SpeedRequest(IntPtr hElink, byte byLaneNumber, ref double dblSpeed, ref double dblStrokeLength)
		{
			if(byLaneNumber > 0x0F)															//	Parameter should be 0~15
			{
				return(ReturnCodes.InvalidParameter);
			}

			dblSpeed = -1;																	//	-1 means error
			dblStrokeLength = -1;															//	-1 means error
			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x70 |  byLaneNumber)};
			byte[] byResponse = new byte[4];
			ReturnCodes lRC;																//	LinRequest ReturnCode

			lRC = LinRequest(hElink, byRequestCode, byResponse);							//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))												//	LinRequest success
			{
				// The speed is in hundredths. Example: 0x01 0x2C -> 300/100 = 3.00 m/s. Stroke
				// length 0x05DC -> 1.5 m.
				dblSpeed = ((byResponse[0]*256 + byResponse[1])/100.0);						//	unit -> m/sec
				dblStrokeLength = ((byResponse[2]*256 + byResponse[3])/1000.0);				//	unit -> m
			}

			return(lRC);
		}

		/// <summary>
		/// WeightRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <param name="byWeight">weight->-1, 20~100</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes WeightRequest(IntPtr hElink, byte byLaneNumber, ref byte byWeight)
		{
			if(byLaneNumber > 0x0F)															//	Parameter should be 0~15
			{
				return(ReturnCodes.InvalidParameter);
			}

			byWeight = 0xFF;																//	decimal 255 means error
			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x80 |  byLaneNumber)};
			byte[] byResponse = new byte[4];
			ReturnCodes lRC;																//	LinRequest ReturnCode

			lRC = LinRequest(hElink, byRequestCode, byResponse);							//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))												//	LinRequest success
			{
				byWeight = byResponse[0];
			}

			return(lRC);
		}

		/// <summary>
		/// RaceRequest
		/// </summary>
		/// <param name="hElink">E-Link handle</param>
		/// <param name="byLaneNumber">lane number->0~15</param>
		/// <param name="bIsLowBattery">is Low Battery->-1~1</param>
		/// <param name="bIsStrokeFinish">is Stroke Finish->-1~1</param>
		/// <param name="bIsSwitchON">is SwitchON->-1~1</param>
		/// <param name="byMode">E-Link Mode->-1~5</param>
		/// <param name="byRunningStatus">E-Link Running Status->-1~8</param>
		/// <param name="dblCurrentDistance">Current Distance->-1, 0~9999.9</param>
		/// <param name="dblSpeed">Speed->-1~15m/sec</param>
		/// <returns>ReturnCode</returns>
		public static ReturnCodes RaceRequest(IntPtr hElink, byte byLaneNumber, ref bool bIsLowBattery, ref bool bIsStrokeFinish,
														ref bool bIsSwitchON, ref byte byMode, ref byte byRunningStatus, ref double dblCurrentDistance, ref double dblSpeed)
		{
			if(byLaneNumber > 0x0F)															//	Parameter should be 0~15
			{
				return(ReturnCodes.InvalidParameter);
			}

			bIsLowBattery = false;
			bIsStrokeFinish = false;
			bIsSwitchON = false;
			byMode = 0xFF;																	//	decimal 255 means error
			byRunningStatus = 0xFF;
			dblCurrentDistance = -1;				
			dblSpeed = -1;

			byte[] byRequestCode = new byte[]{0x00, 0x55, (byte)(0x90 |  byLaneNumber)};
			byte[] byResponse = new byte[4];
			ReturnCodes lRC;																//	LinRequest ReturnCode
			int tempDist;
			int tempSpeed;

			lRC = LinRequest(hElink, byRequestCode, byResponse);							//	LinRequest process
			if(lRC.Equals(ReturnCodes.Success))												//	LinRequest success
			{
				if((byResponse[0] & 0x80) == 0x80)											//	bYTempResponse[0][7] = 1 -> bIsLowBattery
				{
					bIsLowBattery = true;
				}
				else
				{
					bIsLowBattery = false;
				}
				if((byResponse[0] & 0x40) == 0x40)											//	byTempResponse[0][6] = 1 -> bIsStrokeFinish
				{
					bIsStrokeFinish = true;
				}
				else
				{
					bIsStrokeFinish = false;
				}
				if((byResponse[0] & 0x20) == 0x20)											//	byTempResponse[0][5] = 1 -> bIsSwitchON
				{
					bIsSwitchON = false;
				}
				else
				{
					bIsSwitchON = true;
				}
				if((byResponse[0] & 0x10) == 0x10)											//	byTempResponse[0][4] = 1 -> byMode = 1
				{
					byMode = 1;			
				}												
				else																		//	byTempResponse[0][4] = 0 -> byMode = 2
				{
					byMode = 2;
				}			
				byRunningStatus = (byte)(byResponse[0] & 0x07);
				// Unlike DistanceRequest, this distance is binary, not BCD: 0x01 0x2C -> 30.0 m,
				// with a 6553.5 m maximum. Speed is a single byte in tenths, 45 -> 4.5 m/s, so at
				// most 25.5.
				tempDist = byResponse[1]*256 + byResponse[2];
				dblCurrentDistance = tempDist/10f;
				tempSpeed = byResponse[3];
				dblSpeed = tempSpeed/10f;
			}

			return(lRC);
		}

		/// <summary>
		/// CharacterConvert
		/// </summary>
		/// <param name="byInput">E-Link response version</param>
		/// <param name="bIsHigh">
		/// True	: high 4 bits of byInput
		/// False	: low 4 bits of byInput
		/// </param>
		/// <returns>Version result -> char</returns>
		private static char CharacterConvert(byte byInput, bool bIsHigh)
		{
			CultureInfo provider = new CultureInfo("en-US");
			byte temp;
			char ch;
			if(bIsHigh)
			{
				temp = (byte)((byInput & 0xF0) >> 4);
				// A nibble above 9 is shown as '0', so the version string always contains only
				// decimal digits.
				if(temp > 0x09)
				{
					temp = 0;
				}
				ch = char.Parse(temp.ToString("X", provider));
			}
			else
			{
				temp = (byte)(byInput & 0x0F);
				if(temp > 0x09)
				{
					temp = 0;
				}
				ch = char.Parse(temp.ToString("X", provider));
			}

			return(ch);
		}
	}
}
