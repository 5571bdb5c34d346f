using System;

namespace PulseOxBLE.Ascent.Device.Comm.BluetoothLE
{
    /// <summary>
    /// Service and characteristic UUIDs on the Bluetooth base UUID 0000xxxx-0000-1000-8000-00805F9B34FB.
    /// </summary>
    public static class BleIds
    {
        public static readonly Guid GenericAccessServiceId = new Guid("00001800-0000-1000-8000-00805F9B34FB");
        public static readonly Guid DeviceNameCharacteristicId = new Guid("00002A00-0000-1000-8000-00805F9B34FB");
        public static readonly Guid PulseOxServiceId = new Guid("00001822-0000-1000-8000-00805F9B34FB");
        // PLX Continuous Measurement: a flags byte, then SpO2 and pulse rate as SFLOATs.
        public static readonly Guid PulseOxMeasurementCharacteristicId = new Guid("00002A5F-0000-1000-8000-00805F9B34FB");
    }
}
