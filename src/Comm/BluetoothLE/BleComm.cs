/*
 * Manages one Bluetooth LE device, found by DeviceId, behind a single semaphore. ConnectAsync
 * opens the log and loads the GATT service list. Reads and notification setups check the service
 * and characteristic, and fetch a service's characteristics on first use. DisconnectAsync tears
 * everything down. Each operation method and both WinRT event handlers take _lockSem, and the
 * private Do*, check and validation methods expect it to be held already. A device disconnect
 * event drops the link and stamps a time; a later read or notification setup reconnects once 20
 * seconds have passed since that stamp.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using PulseOxBLE.Ascent.Common.Enums;

namespace PulseOxBLE.Ascent.Device.Comm.BluetoothLE
{
    public class BleComm : IDisposable
    {
        /// <summary>
        /// Only stores settings; no log file is opened and no device is touched until ConnectAsync
        /// runs.
        /// </summary>
        public BleComm(string deviceId, string deviceName, string logFilePath, int? maxLogEntries)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
            _logFilePath = logFilePath;
            _maxLogEntries = maxLogEntries;
        }

        /// <summary>
        /// Null until the first ConnectAsync, then reused across every later disconnect and
        /// reconnect; only Dispose closes it.
        /// </summary>
        private BleCommLog _commLog;
        public string DeviceId { get; }
        public string DeviceName { get; }
        private readonly string _logFilePath;
        private readonly int? _maxLogEntries;
        private BluetoothLEDevice _device;
        /// <summary>
        /// Filled by DoConnectAsync with every service the device reports, keyed by service UUID,
        /// and set to null on disconnect.
        /// </summary>
        private Dictionary<Guid, GattDeviceService> _deviceServices;
        /// <summary>
        /// Per-service characteristic maps, added only when a service is first validated, so a
        /// service can be present in _deviceServices but missing here.
        /// </summary>
        private Dictionary<Guid, Dictionary<Guid, GattCharacteristic>> _deviceCharacteristics;
        /// <summary>
        /// Keyed by characteristic UUID to the owning service UUID and handler; the service UUID is
        /// kept so DoDisconnectAsync can turn each notification off again.
        /// </summary>
        private Dictionary<Guid, Tuple<Guid, Action<byte[]>>> _notifyCharacteristics;

        /// <summary>
        /// Reads _device without the lock and only means a device object is held, not that its
        /// ConnectionStatus is Connected.
        /// </summary>
        public bool IsConnected => _device != null;
        private readonly SemaphoreLockWrapper _lockSem = new SemaphoreLockWrapper("BleComm");

        public async Task<DeviceErrorId> ConnectAsync(CancellationToken cancelToken)
        {
            // A wait that does not succeed is reported as OperationCancelled, with no lock held
            // and so no Release.
            if (!await _lockSem.WaitAsync(cancelToken))
            {
                return DeviceErrorId.OperationCancelled;
            }

            try
            {
                // The log is opened once, on the first connect, in a file named from DeviceName
                // followed by "Comm".
                if (_commLog == null)
                {
                    _commLog = new BleCommLog {MaxEntries = _maxLogEntries};
                    _commLog.Open(_logFilePath, $"{DeviceName}Comm");
                }

                // A connect while connected first releases the old device.
                if (_device != null)
                {
                    await DoDisconnectAsync();
                }

                // DoConnectAsync catches its own exceptions, so the handlers below see only
                // failures from the earlier steps, such as opening the log or releasing the old
                // device.
                return await DoConnectAsync(cancelToken);
            }
            catch (OperationCanceledException)
            {
                _commLog?.LogEntry("Cancelled!");
                await DoDisconnectAsync();
                return DeviceErrorId.OperationCancelled;
            }
            catch (Exception ex)
            {
                _commLog?.LogEntry($"Exception: {ex}");
                await DoDisconnectAsync();
                return DeviceErrorId.CommunicationError;
            }
            finally
            {
                _lockSem.Release();
            }
        }

        public async Task DisconnectAsync()
        {
            if (! await _lockSem.WaitAsync())
            {
                return;
            }

            try
            {
                await DoDisconnectAsync();
            }
            finally
            {
                _lockSem.Release();
            }
        }

        /// <summary>
        /// Zero means no disconnect is pending a retry; otherwise it holds the UTC ticks of the
        /// last disconnect or reconnect attempt.
        /// </summary>
        private long _deviceDisconnectTicksUtc;
        /// <summary>
        /// Retries a dropped link at most once per 20 seconds. Example: disconnect at 0 s, read at
        /// 5 s gives DeviceNotConnected; read at 25 s restamps 25 s and calls DoConnectAsync; if
        /// that fails, the next try is allowed from 45 s.
        /// </summary>
        private async Task<DeviceErrorId> CheckDeviceConnectionAsync(CancellationToken cancelToken)
        {
            if (_device != null && _device.ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                return DeviceErrorId.NoError;
            }

            if (_deviceDisconnectTicksUtc <= 0 ||
                DateTime.UtcNow.Ticks - _deviceDisconnectTicksUtc < TimeSpan.FromSeconds(20).Ticks)
            {
                return DeviceErrorId.DeviceNotConnected;
            }

            _deviceDisconnectTicksUtc = DateTime.UtcNow.Ticks;
            return await DoConnectAsync(cancelToken);
        }

        public bool HasService(Guid serviceId)
        {
            // Synchronous wait, unlike the other entry points; a failed wait answers false.
            if (!_lockSem.Wait())
            {
                return false;
            }

            try
            {
                // The check on _device comes first so _deviceServices, which is null whenever no
                // device is held, is never read.
                return _device != null && _deviceServices.ContainsKey(serviceId);
            }
            finally
            {
                _lockSem.Release();
            }
        }

        public async Task<BleReadCharacteristicResult> ReadCharacteristicAsync(Guid serviceId, Guid characteristicId)
        {
            if (!await _lockSem.WaitAsync())
            {
                return new BleReadCharacteristicResult {Error = DeviceErrorId.OperationCancelled};
            }

            try
            {
                BleReadCharacteristicResult result = new BleReadCharacteristicResult();
                // The token is None, so a reconnect here cannot be cancelled by the caller.
                result.Error = await CheckDeviceConnectionAsync(CancellationToken.None);

                if (result.Error != DeviceErrorId.NoError)
                {
                    return result;
                }

                result.Error = await ValidateCharacteristicAsync(serviceId, characteristicId);

                if (result.Error != DeviceErrorId.NoError)
                {
                    return result;
                }

                // Uncached makes the value come from the device rather than the system's GATT
                // cache; a status other than Success is mapped rather than thrown.
                var readResult = await _deviceCharacteristics[serviceId][characteristicId].ReadValueAsync(BluetoothCacheMode.Uncached);
                if (readResult.Status != GattCommunicationStatus.Success)
                {
                    result.Error = GattCommunicationsStatusToFennolioError(readResult.Status);
                    _commLog.LogError(result.Error, "ReadValue", serviceId, characteristicId);
                    return result;
                }

                result.Data = BufferToBytes(readResult.Value);
                _commLog.LogRead(serviceId, characteristicId, result.Data);
                return result;
            }
            finally
            {
                _lockSem.Release();
            }
        }

        public async Task<DeviceErrorId> SetupNotificationAsync(Guid serviceId, Guid characteristicId, Action<byte[]> handler)
        {
            if (!await _lockSem.WaitAsync())
            {
                return DeviceErrorId.OperationCancelled;
            }

            try
            {
                // Passing a null handler turns the notification off and forgets its handler.
                return await DoSetupNotificationAsync(serviceId, characteristicId, handler);
            }
            finally
            {
                _lockSem.Release();
            }
        }

        /// <summary>
        /// Connection state is checked again here because DoConnectAsync returns NoError before a
        /// reconnected link reports Connected is not guaranteed.
        /// </summary>
        private async Task<DeviceErrorId> ValidateCharacteristicAsync(Guid serviceId, Guid characteristicId)
        {
            DeviceErrorId error = DeviceErrorId.NoError;

            // Make sure that we're connected, and that the service and characteristic are supported
            if (_device == null || _device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            {
                error = DeviceErrorId.DeviceNotConnected;
            }
            else if (!_deviceServices.ContainsKey(serviceId))
            {
                error = DeviceErrorId.UnsupportedService;
            }
            else
            {
                if (!_deviceCharacteristics.ContainsKey(serviceId))
                {
                    // First use of a service loads and caches its characteristics; a failure
                    // leaves nothing cached, so the next call tries again.
                    error = await GetServiceCharacteristicsAsync(_deviceServices[serviceId]);
                }
                if (error == DeviceErrorId.NoError && !_deviceCharacteristics[serviceId].ContainsKey(characteristicId))
                {
                    error = DeviceErrorId.UnsupportedCharacteristic;
                }
            }

            // Every outcome, NoError included, is handed to LogError.
            _commLog.LogError(error, "Validating", serviceId, characteristicId);
            return error;
        }

        /// <summary>
        /// Expects _lockSem to be held; both SetupNotificationAsync and DoDisconnectAsync call it
        /// that way.
        /// </summary>
        private async Task<DeviceErrorId> DoSetupNotificationAsync(Guid serviceId, Guid characteristicId, Action<byte[]> handler)
        {
            // Make sure that we're connected, and that the service and characteristic are supported
            DeviceErrorId error = await CheckDeviceConnectionAsync(CancellationToken.None);
            if (error != DeviceErrorId.NoError)
            {
                return error;
            }

            error = await ValidateCharacteristicAsync(serviceId, characteristicId);
            if (error != DeviceErrorId.NoError)
            {
                return error;
            }

            var characteristic = _deviceCharacteristics[serviceId][characteristicId];
            // Writing the client configuration descriptor is what makes the device start or stop
            // sending notifications; None turns them off, Notify turns them on.
            GattCommunicationStatus status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                                                                                  handler == null
                                                                                      ? GattClientCharacteristicConfigurationDescriptorValue.None
                                                                                      : GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status != GattCommunicationStatus.Success)
            {
                error = GattCommunicationsStatusToFennolioError(status);
                _commLog.LogError(error, "SetupNotification", serviceId, characteristicId);
                return error;
            }

            if (handler == null)
            {
                // All characteristics share one handler method, which finds the right callback by
                // the sender's UUID.
                characteristic.ValueChanged -= OnCharacteristicValueChangedAsync;
                _notifyCharacteristics.Remove(characteristicId);
            }
            else
            {
                characteristic.ValueChanged += OnCharacteristicValueChangedAsync;
                // Dictionary.Add throws if this characteristic already has a handler, so an
                // existing handler must be cleared with null before a new one is set.
                _notifyCharacteristics.Add(characteristicId, new Tuple<Guid, Action<byte[]>>(serviceId, handler));
            }
            return DeviceErrorId.NoError;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // A link still held is released, then the log that ConnectAsync opened is flushed and
            // closed.
            if (disposing)
            {
                if (IsConnected)
                {
                    AsyncHelper.RunSync(() => DisconnectAsync());
                }
                _commLog?.Close();
            }
        }

        /// <summary>
        /// Uncached asks the device for its characteristics rather than the system's cache.
        /// </summary>
        private async Task<DeviceErrorId> GetServiceCharacteristicsAsync(GattDeviceService service)
        {
            try
            {
                GattCharacteristicsResult getResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                if (getResult.Status != GattCommunicationStatus.Success)
                {
                    var error = GattCommunicationsStatusToFennolioError(getResult.Status);
                    _commLog.LogError(error, "GetCharacteristics", service.Uuid);
                    return error;
                }

                var characteristics = new Dictionary<Guid, GattCharacteristic>();
                foreach (var characteristic in getResult.Characteristics)
                {
                    // Add throws on a repeated UUID, which the catch below turns into
                    // CommunicationError with nothing stored.
                    characteristics.Add(characteristic.Uuid, characteristic);
                }
                _deviceCharacteristics.Add(service.Uuid, characteristics);
                return DeviceErrorId.NoError;
            }
            catch (Exception e)
            {
                _commLog.LogException(e, "GetCharacteristics", service.Uuid);
                return DeviceErrorId.CommunicationError;
            }
        }

        /// <summary>
        /// Runs on a WinRT event thread as async void, so it takes the lock itself and must not let
        /// exceptions escape from the lookup.
        /// </summary>
        private async void OnCharacteristicValueChangedAsync(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] bufferBytes = BufferToBytes(args.CharacteristicValue);
            _commLog.LogNotification(sender.Uuid, bufferBytes);

            Action<byte[]> handler = null;
            if (!await _lockSem.WaitAsync())
            {
                return;
            }

            try
            {
                if (_notifyCharacteristics != null && _notifyCharacteristics.ContainsKey(sender.Uuid))
                {
                    // A notification that arrives after its entry was removed, or after disconnect
                    // set the dictionary to null, finds no handler and is dropped.
                    handler = _notifyCharacteristics[sender.Uuid].Item2;
                }
            }
            finally
            {
                _lockSem.Release();
            }

            // Called after Release, so the handler runs without holding _lockSem.
            handler?.Invoke(bufferBytes);
        }

        /// <summary>
        /// Raised by the device object that DoConnectAsync subscribed to; returning early when
        /// _device is null ignores events after a disconnect.
        /// </summary>
        private async void OnConnectStatusChangeAsync(BluetoothLEDevice device, object argsObj)
        {
            if (!await _lockSem.WaitAsync())
            {
                return;
            }

            try
            {
                if (_device == null)
                {
                    return;
                }

                if (_device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    // Clears the pending-retry stamp so CheckDeviceConnectionAsync will not
                    // reconnect on its own.
                    _deviceDisconnectTicksUtc = 0;
                    return;
                }

                _commLog.LogEntry("Device has disconnected!");
                // Stamping before the teardown keeps the CheckDeviceConnectionAsync calls made
                // while turning notifications off inside the 20-second window, so they return
                // DeviceNotConnected instead of reconnecting.
                _deviceDisconnectTicksUtc = DateTime.UtcNow.Ticks;
                await DoDisconnectAsync();
            }
            finally
            {
                _lockSem.Release();
            }
        }

        /// <summary>
        /// Expects _lockSem to be held and _commLog to be open. The token is checked only between
        /// the WinRT calls, which are not given it.
        /// </summary>
        private async Task<DeviceErrorId> DoConnectAsync(CancellationToken cancelToken)
        {
            try
            {
                _commLog.LogEntry($"Connecting to {DeviceId}");
                BluetoothLEDevice device = await BluetoothLEDevice.FromIdAsync(DeviceId);
                if (device == null)
                {
                    _commLog.LogEntry("Device not found!");
                    return DeviceErrorId.DeviceNotFound;
                }

                // _device is set before the services are fetched, so each failure path below can
                // release it through DoDisconnectAsync.
                device.ConnectionStatusChanged += OnConnectStatusChangeAsync;
                _device = device;
                cancelToken.ThrowIfCancellationRequested();

                GattDeviceServicesResult getResult = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                if (getResult.Status != GattCommunicationStatus.Success)
                {
                    _commLog.LogEntry($"Getting services resulted in {getResult.Status}");
                    var errId = GattCommunicationsStatusToFennolioError(getResult.Status);
                    await DoDisconnectAsync();
                    return errId;
                }

                // The three dictionaries are replaced together, so after a successful connect
                // _device non-null means _deviceServices and _deviceCharacteristics exist.
                _deviceServices = new Dictionary<Guid, GattDeviceService>();
                String serviceList = "Supported services:\r\n";
                foreach (var service in getResult.Services)
                {
                    _deviceServices.Add(service.Uuid, service);
                    serviceList += "   " + _commLog.ServiceIdToString(service.Uuid) + "\r\n";
                }

                _deviceCharacteristics = new Dictionary<Guid, Dictionary<Guid, GattCharacteristic>>();
                _notifyCharacteristics = new Dictionary<Guid, Tuple<Guid, Action<byte[]>>>();

                _commLog.LogEntry(serviceList);
                // A cancel here still undoes the finished connect through the catch below.
                cancelToken.ThrowIfCancellationRequested();
                return DeviceErrorId.NoError;
            }
            catch (OperationCanceledException)
            {
                _commLog.LogEntry("Cancelled!");
                await DoDisconnectAsync();
                return DeviceErrorId.OperationCancelled;
            }
            catch (Exception e)
            {
                _commLog.LogEntry($"Exception: {e}");
                await DoDisconnectAsync();
                return DeviceErrorId.CommunicationError;
            }
        }

        private async Task DoDisconnectAsync()
        {
            // Notifications are turned off while the device is still held, so a live link resets
            // each descriptor. A copy is walked because turning one off removes its entry.
            if (_notifyCharacteristics != null)
            {
                foreach(var entry in new Dictionary<Guid, Tuple<Guid, Action<byte[]>>>(_notifyCharacteristics))
                {
                    await DoSetupNotificationAsync(entry.Value.Item1, entry.Key, null);
                }
                // Setting the dictionary to null makes late notifications find no handler.
                _notifyCharacteristics = null;
            }

            // Releases the device after the descriptors are reset, then drops the cached services
            // and characteristics with it.
            _device?.Dispose();
            _device = null;

            _deviceCharacteristics = null;
            _deviceServices = null;

            _commLog?.LogEntry("Disconnected from device.");
        }

        /// <summary>
        /// Success maps to NoError and three statuses map to matching errors; every other status
        /// becomes CommunicationError.
        /// </summary>
        private static DeviceErrorId GattCommunicationsStatusToFennolioError(GattCommunicationStatus status)
        {
            switch (status)
            {
                case GattCommunicationStatus.Success:
                    return DeviceErrorId.NoError;
                case GattCommunicationStatus.AccessDenied:
                    return DeviceErrorId.AccessDenied;
                case GattCommunicationStatus.ProtocolError:
                    return DeviceErrorId.ProtocolError;
                case GattCommunicationStatus.Unreachable:
                    return DeviceErrorId.DeviceUnreachable;
                default:
                    return DeviceErrorId.CommunicationError;
            }
        }
        /// <summary>
        /// Copies all buffer.Length bytes into a new array; an empty buffer gives an empty array.
        /// </summary>
        private static byte[] BufferToBytes(IBuffer buffer)
        {
            byte[] retValue = new byte[buffer.Length];
            DataReader dataReader = DataReader.FromBuffer(buffer);
            dataReader.ReadBytes(retValue);
            return retValue;
        }
    }
}
