// Stand-in for a Bluetooth LE peripheral (such as a pulse oximeter) behind the stand-in of Windows'
// Bluetooth LE API in this folder. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleStandIn {

/// <summary>
/// A simulated peripheral that BluetoothLEDevice.FromIdAsync finds under its device id. Each device
/// that FromIdAsync returns gets its own service and characteristic objects until it is disposed.
/// </summary>
public class SimulatedPeripheral {
	public SimulatedPeripheral( string deviceId ) {
		lock( _peripherals ) {
			_peripherals[deviceId] = this;
		}
	}

	/// <summary>
	/// Setting it raises ConnectionStatusChanged on every live device. While false, every GATT call
	/// answers Unreachable.
	/// </summary>
	public bool InRange {
		get { return _inRange; }
		set {
			_inRange = value;
			foreach( BluetoothLEDevice device in Snapshot( () => _devices.Keys.ToList() ) ) {
				device.RaiseConnectionStatusChanged();
			}
		}
	}

	/// <summary>
	/// The peripheral has that service and characteristic, and a read returns value.
	/// </summary>
	public void SetValue( Guid serviceId, Guid characteristicId, byte[] value ) {
		lock( _lockObj ) {
			if( !_values.ContainsKey( serviceId ) ) {
				_values[serviceId] = new Dictionary<Guid, byte[]>();
			}
			_values[serviceId][characteristicId] = value;
		}
	}

	/// <summary>
	/// Raises ValueChanged on every live device's characteristic whose configuration descriptor was
	/// last written Notify.
	/// </summary>
	public void Notify( Guid characteristicId, byte[] value ) {
		// Raised outside the lock, since a handler may wait on a thread that calls into this peripheral.
		foreach( GattCharacteristic characteristic in Snapshot( () => _devices.Values.SelectMany( list => list ).Where( c => c.Uuid == characteristicId && c.IsNotifying ).ToList() ) ) {
			characteristic.RaiseValueChanged( value );
		}
	}

	#region Stand-in internals
	internal GattCommunicationStatus Status => _inRange ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable;

	internal static SimulatedPeripheral Find( string deviceId ) {
		lock( _peripherals ) {
			return _peripherals.TryGetValue( deviceId, out SimulatedPeripheral peripheral ) ? peripheral : null;
		}
	}
	internal BluetoothLEDevice Attach() {
		BluetoothLEDevice device = new BluetoothLEDevice( this );
		lock( _lockObj ) {
			_devices[device] = new List<GattCharacteristic>();
		}
		return device;
	}
	internal void Detach( BluetoothLEDevice device ) {
		lock( _lockObj ) {
			_devices.Remove( device );
		}
	}
	internal List<Guid> ServiceIds() {
		return Snapshot( () => _values.Keys.ToList() );
	}
	internal List<GattCharacteristic> CreateCharacteristics( BluetoothLEDevice device, Guid serviceId ) {
		lock( _lockObj ) {
			List<GattCharacteristic> characteristics = _values[serviceId].Keys.Select( id => new GattCharacteristic( this, serviceId, id ) ).ToList();
			if( _devices.ContainsKey( device ) ) {
				_devices[device].AddRange( characteristics );
			}
			return characteristics;
		}
	}
	internal byte[] GetValue( Guid serviceId, Guid characteristicId ) {
		return Snapshot( () => _values[serviceId][characteristicId] );
	}

	private T Snapshot<T>( Func<T> read ) {
		lock( _lockObj ) {
			return read();
		}
	}
	#endregion

	#region Fields
	private static readonly Dictionary<string, SimulatedPeripheral> _peripherals = new Dictionary<string, SimulatedPeripheral>();
	private readonly object _lockObj = new object();
	private readonly Dictionary<Guid, Dictionary<Guid, byte[]>> _values = new Dictionary<Guid, Dictionary<Guid, byte[]>>();
	private readonly Dictionary<BluetoothLEDevice, List<GattCharacteristic>> _devices = new Dictionary<BluetoothLEDevice, List<GattCharacteristic>>();
	private volatile bool _inRange = true;
	#endregion
} // class
} // namespace
