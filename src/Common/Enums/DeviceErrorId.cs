/*
 * Error codes for device operations; NoError, the zero value, means success, and BleCommLog skips
 * it.
 */
namespace PulseOxBLE.Ascent.Common.Enums {
public enum DeviceErrorId {
	NoError,
	OperationCancelled,
	CommunicationError,
	DeviceNotFound,
	DeviceNotConnected,
	DeviceUnreachable,
	UnsupportedDevice,
	UnsupportedService,
	UnsupportedCharacteristic,
	AccessDenied,
	ProtocolError
} // enum
} // namespace
