// Stand-in for Windows' Bluetooth LE API (Windows.Devices.Bluetooth and its GenericAttributeProfile)
// with a simulated peripheral: only the members BleComm calls. Each object answers from its
// SimulatedPeripheral. See README.md.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BleStandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth {
public enum BluetoothConnectionStatus { Disconnected, Connected }
public enum BluetoothCacheMode { Cached, Uncached }

public class BluetoothLEDevice : IDisposable {
	internal BluetoothLEDevice( SimulatedPeripheral peripheral ) {
		_peripheral = peripheral;
	}

	/// <summary>
	/// Null for an id that no SimulatedPeripheral registered.
	/// </summary>
	public static Task<BluetoothLEDevice> FromIdAsync( string deviceId ) {
		return Task.FromResult( SimulatedPeripheral.Find( deviceId )?.Attach() );
	}
	public BluetoothConnectionStatus ConnectionStatus => _peripheral.InRange ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
	public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

	/// <summary>
	/// The cacheMode argument is ignored and the status comes only from InRange, whereas on Windows
	/// Uncached makes the system query the device.
	/// </summary>
	public Task<GattDeviceServicesResult> GetGattServicesAsync( BluetoothCacheMode cacheMode ) {
		GattDeviceServicesResult result = new GattDeviceServicesResult { Status = _peripheral.Status, Services = new List<GattDeviceService>() };
		if( result.Status == GattCommunicationStatus.Success ) {
			foreach( Guid serviceId in _peripheral.ServiceIds() ) {
				result.Services.Add( new GattDeviceService( this, _peripheral, serviceId ) );
			}
		}
		return Task.FromResult( result );
	}
	/// <summary>
	/// A disposed device gets no more events.
	/// </summary>
	public void Dispose() {
		_peripheral.Detach( this );
	}

	internal void RaiseConnectionStatusChanged() {
		ConnectionStatusChanged?.Invoke( this, null );
	}

	private readonly SimulatedPeripheral _peripheral;
} // class
} // namespace

namespace Windows.Devices.Bluetooth.GenericAttributeProfile {
public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }
/// <summary>
/// Lacks the Indicate value that Windows defines.
/// </summary>
public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

public class GattDeviceServicesResult {
	public GattCommunicationStatus Status { get; internal set; }
	public List<GattDeviceService> Services { get; internal set; }
} // class

public class GattCharacteristicsResult {
	public GattCommunicationStatus Status { get; internal set; }
	public List<GattCharacteristic> Characteristics { get; internal set; }
} // class

public class GattReadResult {
	public GattCommunicationStatus Status { get; internal set; }
	public IBuffer Value { get; internal set; }
} // class

public class GattValueChangedEventArgs {
	public IBuffer CharacteristicValue { get; internal set; }
} // class

public class GattDeviceService {
	internal GattDeviceService( BluetoothLEDevice device, SimulatedPeripheral peripheral, Guid uuid ) {
		_device = device;
		_peripheral = peripheral;
		Uuid = uuid;
	}
	public Guid Uuid { get; }

	public Task<GattCharacteristicsResult> GetCharacteristicsAsync( BluetoothCacheMode cacheMode ) {
		GattCharacteristicsResult result = new GattCharacteristicsResult { Status = _peripheral.Status, Characteristics = new List<GattCharacteristic>() };
		if( result.Status == GattCommunicationStatus.Success ) {
			result.Characteristics = _peripheral.CreateCharacteristics( _device, Uuid );
		}
		return Task.FromResult( result );
	}

	private readonly BluetoothLEDevice _device;
	private readonly SimulatedPeripheral _peripheral;
} // class

public class GattCharacteristic {
	internal GattCharacteristic( SimulatedPeripheral peripheral, Guid serviceId, Guid uuid ) {
		_peripheral = peripheral;
		_serviceId = serviceId;
		Uuid = uuid;
	}
	public Guid Uuid { get; }
	public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;
	internal bool IsNotifying { get; private set; }

	/// <summary>
	/// cacheMode is ignored here too, unlike Windows.
	/// </summary>
	public Task<GattReadResult> ReadValueAsync( BluetoothCacheMode cacheMode ) {
		GattReadResult result = new GattReadResult { Status = _peripheral.Status };
		if( result.Status == GattCommunicationStatus.Success ) {
			result.Value = new Windows.Storage.Streams.Buffer( _peripheral.GetValue( _serviceId, Uuid ) );
		}
		return Task.FromResult( result );
	}
	public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync( GattClientCharacteristicConfigurationDescriptorValue value ) {
		GattCommunicationStatus status = _peripheral.Status;
		if( status == GattCommunicationStatus.Success ) {
			IsNotifying = ( value == GattClientCharacteristicConfigurationDescriptorValue.Notify );
		}
		return Task.FromResult( status );
	}

	/// <summary>
	/// Handlers run synchronously on the thread that calls SimulatedPeripheral.Notify, whereas
	/// Windows raises ValueChanged on a thread of its own.
	/// </summary>
	internal void RaiseValueChanged( byte[] value ) {
		ValueChanged?.Invoke( this, new GattValueChangedEventArgs { CharacteristicValue = new Windows.Storage.Streams.Buffer( value ) } );
	}

	private readonly SimulatedPeripheral _peripheral;
	private readonly Guid _serviceId;
} // class
} // namespace
