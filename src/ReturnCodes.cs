/*
 * Status values shared by the native declarations and Ergometer. Ergometer itself produces
 * ConcurrencyError from its weight read-back and InvalidLaneNumber from its lane checks.
 */
namespace AldeVik.Handshake
{
	public enum ReturnCodes
	{
		Success					= 0,
		DeviceNotFound			= 0xFF,
		InvalidHandle			= 1,
		ReadError				= 2,
		RxQueueNotReady			= 3,
		WriteError				= 4,
		ResetError				= 5,
		InvalidParameter		= 6,
		InvalidRequestLength	= 7,
		DeviceIOFailed			= 8,
		InvalidBaudrate			= 9,
		FunctionNotSpported		= 10,
		GlobalDataError			= 11,
		SystemErrorCode			= 12,
		ReadTimedOut			= 13,
		WriteTimedOut			= 14,
		IOPending				= 15,
		
		ConcurrencyError		= 16,
		InvalidLaneNumber		= 17,
	}
}
