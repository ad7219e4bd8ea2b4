/*
 * Declares the enums and platform-invoke entry points that bind to SiUSBXp.dll, with each native
 * status returned as a ReturnCodes value. The functions cover device discovery, opening and
 * closing a handle, raw byte reads and writes with buffer flushing and queue checks, UART line
 * settings, latch and modem pins, and version queries. Most take the IntPtr handle filled in by
 * SiOpen. The device-count, product-string, open, timeout and version functions take none.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace AldeVik.Handshake
{
	internal enum InputPinCharacteristics
	{
		StatusInput		= 0,
		HandSharkLine	= 1,
		ReceiveFlowControl = 3,
	}

	internal enum OutputPinCharacteristics
	{
		HeldInactive			= 0,
		HeldActive				= 1,
		FirmwareControlled		= 2,
		TransmitActiveSignal	= 3,
	}

	/// <summary>
	/// Codes for the options argument of SiGetProductString, choosing which string it writes for a
	/// device index.
	/// </summary>
	internal enum ProductStringFlag
	{
		RetrunSerialNumber		= 0,
		ReturnDescription		= 1,
		ReturnLinkName			= 2,
		ReturnVID				= 3,
		ReturnPID				= 4,
	}

	/// <summary>
	/// RxNoOverrun and RxEmpty share the value 0, so compare a queue status by value; converting 0
	/// back to a name may give either.
	/// </summary>
	internal enum RxQueueStatus
	{
		RxNoOverrun				= 0,
		RxEmpty					= 0,
		RxOverrun				= 1,
		RxReady					= 2,
	}

	internal class NativeMethods
	{
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetNumDevices")]
		internal static extern ReturnCodes SiGetNumDevices(ref int numDevices);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetProductString")]
		internal static extern ReturnCodes SiGetProductString(int deviceNumber,	StringBuilder deviceString, int options);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_Open")]
		internal static extern ReturnCodes SiOpen(int deviceNumber, ref IntPtr handle);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_Close")]
		internal static extern ReturnCodes SiClose(IntPtr handle);

		/// <summary>
		/// buffer is passed by ref, so the native side gets the address of that byte and works on
		/// bytesToRead bytes from there. Callers pass the first element of an array at least that
		/// long.
		/// </summary>
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_Read")]
		internal static extern ReturnCodes SiRead(IntPtr handle, ref byte buffer, int bytesToRead, ref int bytesReturned, IntPtr flag);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_Write")]
		internal static extern ReturnCodes SiWrite(IntPtr handle, ref byte buffer, int bytesToWrite, ref int bytesWritten, IntPtr flag);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_FlushBuffers")]
		internal static extern ReturnCodes SiFlushBuffers(IntPtr handle, byte flushTransmit, byte flushReceive);
		
		/// <summary>
		/// There is no handle parameter, so these timeouts apply to the library as a whole, not to
		/// one device.
		/// </summary>
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetTimeouts")]
		internal static extern ReturnCodes SiSetTimeouts(int readTimeout, int writeTimeout);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetTimeouts")]
		internal static extern ReturnCodes SiGetTimeouts(ref int readTimeout, ref int writeTimeout);
		
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_CheckRXQueue")]
		internal static extern ReturnCodes SiCheckRXQueue(IntPtr handle, ref int numBytesInQueue, ref int queueStatus);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetBaudRate")]
		internal static extern ReturnCodes SiSetBaudRate(IntPtr handle, int baudRate);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetBaudDivisor")]
		internal static extern ReturnCodes SiSetBaudDivisor(IntPtr handle, int baudDivisor);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetLineControl")]
		internal static extern ReturnCodes SiSetLineControl(IntPtr handle, int lineControl);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetFlowControl")]
		internal static extern ReturnCodes SiSetFlowControl(IntPtr handle,	byte bCTS_MaskCode, byte bRTS_MaskCode, byte bDTR_MaskCode, byte bDSR_MaskCode, byte bDCD_MaksCode, byte bFlowXonXoff);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetModemStatus")]
		internal static extern ReturnCodes SiGetModemStatus(IntPtr handle, ref byte modemStatus);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_SetBreak")]
		internal static extern ReturnCodes SiSetBreak(IntPtr handle, byte breakStatus);
		
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_ReadLatch")]
		internal static extern ReturnCodes SiReadLatch(IntPtr handle, ref byte latch);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_WriteLatch")]
		internal static extern ReturnCodes SiWriteLatch(IntPtr handle, byte mask, byte latch);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetPartNumber")]
		internal static extern ReturnCodes SiGetPartNumber(IntPtr handle, ref byte partNumber);
		
		/// <summary>
		/// Both buffers are passed as the address of their first byte, as with SiRead and SiWrite.
		/// </summary>
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_DeviceIOControl")]
		internal static extern ReturnCodes SiDeviceIOControl(IntPtr handle,	int ioControlCode, ref byte inBuffer,
		int bytesToRead, ref byte outBuffer, int bytesToWrite, ref int bytesSucceeded);

		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetDLLVersion")]
		internal static extern ReturnCodes SiGetDLLVersion(ref int highVersion, ref int lowVersion);
		
		[DllImport("SiUSBXp.dll", EntryPoint = "SI_GetDriverVersion")]
		internal static extern ReturnCodes SiGetDriverVersion(ref int highVersion, ref int lowVersion);

		/// <summary>
		/// Private constructor: the class only groups static extern declarations and cannot be
		/// instantiated.
		/// </summary>
		private NativeMethods()
		{}
	}
}
