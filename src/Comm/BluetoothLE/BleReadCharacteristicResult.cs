/*
 * Pairs a read's DeviceErrorId with its bytes; callers check Error before using Data.
 */
using PulseOxBLE.Ascent.Common.Enums;

namespace PulseOxBLE.Ascent.Device.Comm.BluetoothLE
{
    public class BleReadCharacteristicResult
    {
        public DeviceErrorId Error { get; set; }
        public byte[] Data { get; set; }
    }
}
