/*
 * Turns errors, reads, notifications and exceptions of the Bluetooth link into entries through the
 * inherited LogEntry, each stamped with local-time ticks from DateTime.Now. The two known services
 * are written by name instead of UUID, and byte data is written as space-separated hex.
 */
using System;
using PulseOxBLE.Ascent.Common.Enums;

namespace PulseOxBLE.Ascent.Device.Comm.BluetoothLE
{
    /// <summary>
    /// The communication log of one BleComm. Each entry is timestamped, and data is written as hex
    /// bytes, e.g. "00 62 00 48 00".
    /// </summary>
    public class BleCommLog : FileLogger
    {
        /// <summary>
        /// NoError writes nothing, so callers may log the result of every check.
        /// </summary>
        public void LogError(DeviceErrorId error, string operation, Guid serviceId, Guid characteristicId = default(Guid))
        {
            if (error == DeviceErrorId.NoError)
            {
                return;
            }

            // Guid.Empty, the default, leaves the characteristic out, so a service-level failure
            // of an operation named GetServices reads "GetServices failed with DeviceUnreachable:
            // service Pulse Oximeter".
            string characteristic = characteristicId == Guid.Empty ? "" : $", characteristic {characteristicId}";
            LogEntry(DateTime.Now.Ticks, $"{operation} failed with {error}: service {ServiceIdToString(serviceId)}{characteristic}");
        }

        public void LogRead(Guid serviceId, Guid characteristicId, byte[] data)
        {
            LogEntry(DateTime.Now.Ticks, $"Read service {ServiceIdToString(serviceId)}, characteristic {characteristicId}: {BytesToHex(data)}");
        }

        public void LogNotification(Guid characteristicId, byte[] data)
        {
            LogEntry(DateTime.Now.Ticks, $"Notification from characteristic {characteristicId}: {BytesToHex(data)}");
        }

        public void LogException(Exception e, string operation, Guid serviceId)
        {
            // The exception's ToString carries type, message and stack trace, so one entry may
            // span several lines.
            LogEntry(DateTime.Now.Ticks, $"{operation} threw on service {ServiceIdToString(serviceId)}: {e}");
        }

        public string ServiceIdToString(Guid serviceId)
        {
            if (serviceId == BleIds.GenericAccessServiceId)
            {
                return "Generic Access";
            }
            if (serviceId == BleIds.PulseOxServiceId)
            {
                return "Pulse Oximeter";
            }
            // Other services fall back to the GUID's lowercase hyphenated form, the same form in
            // which characteristic ids are written.
            return serviceId.ToString();
        }

        private static string BytesToHex(byte[] data)
        {
            // BitConverter gives "00-62-00-48-00" and the dashes become spaces; an empty array
            // gives an empty string, while null throws ArgumentNullException.
            return BitConverter.ToString(data).Replace('-', ' ');
        }
    }
}
