/*
 * Drives one BLE pulse oximeter, or a simulated one when the id contains "Dummy", and passes
 * readings to a caller's callback. Calls go Connect, StartSampling, StopSampling, Disconnect, and
 * each is a no-op when already in that state. Real packets arrive through a notification handler,
 * and a one-second timer fills gaps, makes dummy readings and restarts after silence. One lock
 * guards all counters and last readings.
 */
using System;
using System.Threading;
using PulseOxBLE.Ascent.Common.Enums;
using PulseOxBLE.Ascent.Device.Comm.BluetoothLE;
using PulseOxBLE.Ascent.Common.Utility;


namespace PulseOxBLE.Ascent.Device {
public class BlePlxDevice : IDisposable {

	public BlePlxDevice( string deviceId, string logFolderPath ) {
		DeviceId = deviceId;
		// Any id containing "Dummy" selects the simulator, so no BLE link is opened and readings
		// come from the timer.
		DeviceIsDummy = DeviceId.Contains( "Dummy" );
		LogFolderPath = logFolderPath;

		// Fires every second on a thread-pool thread; sampling start enables it, stop disables it,
		// and its handler takes the same lock as the rest of the class.
		_sampleTimer = new System.Timers.Timer() {
			AutoReset = true,
			Interval = 1000
		};
		_sampleTimer.Elapsed += SampleTimerElapsed;
	}

	#region Properties
	public string DeviceId { get; }
	public string LogFolderPath { get; }
	public bool IsConnected { get; private set; }
	public bool IsSampling { get; private set; }
	public bool DeviceIsDummy { get; }
	#endregion

	#region Methods
	public void Dispose() {
		this.Disconnect();
		_deviceComm?.Dispose();
		GC.SuppressFinalize( this );
	}
	public DeviceErrorId Connect( CancellationToken cancelToken ) {
		// The lock is held for the whole blocking BLE handshake, so other calls and incoming
		// packets wait until it finishes.
		lock( _deviceLock ) {
			if( IsConnected ) {
				// Already connected: noop
				return DeviceErrorId.NoError;
			}
			if( !DeviceIsDummy ) {
				if( _deviceComm == null ) {
					_deviceComm = new BleComm( deviceId: DeviceId, deviceName: "BlePlx", logFilePath: this.LogFolderPath, maxLogEntries: 10000 );
				}
				DeviceErrorId error = AsyncHelper.RunSync( () => _deviceComm.ConnectAsync( cancelToken ) );
				if( error != DeviceErrorId.NoError ) {
					return error;
				}
				// A device that connects but lacks the pulse-oximetry service is rejected before
				// IsConnected is set.
				if( !_deviceComm.HasService( BleIds.PulseOxServiceId ) ) {
					return DeviceErrorId.UnsupportedDevice;
				}
				// The device name is read only as a link check: its error is used and the value is
				// discarded.
				error = AsyncHelper.RunSync( () => _deviceComm.ReadCharacteristicAsync( BleIds.GenericAccessServiceId, BleIds.DeviceNameCharacteristicId ) ).Error;
				if( error != DeviceErrorId.NoError ) {
					return error;
				}
			}

			this.IsConnected = true;
			return DeviceErrorId.NoError;
		}
	}
	public DeviceErrorId StartSampling( Action<int, int, int, int> dataAction ) {
		lock( _deviceLock ) {
			return DoStartSampling( initSampleLoop: true, dataAction: dataAction );
		}
	}
	public DeviceErrorId StopSampling() {
		lock( _deviceLock ) {
			return DoStopSampling();
		}
	}
	public void Disconnect() {
		lock( _deviceLock ) {
			if( !IsConnected ) {
				// Already disconnected: noop
				return;
			}
			if( IsSampling ) {
				StopSampling();
			}
			if( !DeviceIsDummy ) {
				AsyncHelper.RunSync( () => _deviceComm.DisconnectAsync() );
			}

			this.IsConnected = false;
		}
	}

	#region Private methods
	private DeviceErrorId SetupNotification( Guid serviceId, Guid characteristicId, Action<byte[]> handler ) {
		return AsyncHelper.RunSync( () => _deviceComm.SetupNotificationAsync( serviceId, characteristicId, handler ) );
	}
	/// <summary>
	/// initSampleLoop is true for a caller's start and false for the timer's restart, which keeps
	/// counters and dummy readings.
	/// </summary>
	private DeviceErrorId DoStartSampling( bool initSampleLoop, Action<int, int, int, int> dataAction ) {
		if( IsSampling ) {
			// Already sampling: noop
			return DeviceErrorId.NoError;
		}

		DeviceErrorId error = DeviceErrorId.NoError;
		if( initSampleLoop ) {
			_numDataPackets = 0;
			_numInvalidSpO2Packets = 0;
			_numInvalidHrPackets = 0;
			_firstDataPacketTicksUtc = _lastDataPacketTicksUtc = DateTime.UtcNow.Ticks;
		}
		_dataAction = dataAction;

		if( DeviceIsDummy ) {
			if( initSampleLoop ) {
				_lastHr = 74;
				_lastSpO2 = 97;
			}
		} else {
			_lastHr = 0;
			_lastSpO2 = 0;
			error = this.SetupNotification( serviceId: BleIds.PulseOxServiceId, characteristicId: BleIds.PulseOxMeasurementCharacteristicId, handler: (byte[] packet) => ProcessPlxData( packet ) );
		}

		// On a restart the sampler stays active even if notification setup failed, so the timer
		// keeps emitting filler packets.
		IsSampling = ( error == DeviceErrorId.NoError ) || !initSampleLoop;
		_sampleTimer.Enabled = IsSampling || !initSampleLoop;

		return error;
	}
	private DeviceErrorId DoStopSampling() {
		if( !IsSampling ) {
			// Already stopped: noop
			return DeviceErrorId.NoError;
		}

		DeviceErrorId error = DeviceErrorId.NoError;
		_sampleTimer.Enabled = false;
		if( !DeviceIsDummy ) {
			error = this.SetupNotification( serviceId: BleIds.PulseOxServiceId, characteristicId: BleIds.PulseOxMeasurementCharacteristicId, handler: null );
		}

		IsSampling = false;

		return error;
	}
	private void ProcessPlxData( byte[] data ) {
		lock( _deviceLock ) {
			if( !IsSampling ) {
				// Sampling has been stopped: noop
				return;
			}
			// Packets shorter than 5 bytes cannot hold a leading byte plus two 2-byte values and
			// are dropped.
			if( data.Length < 5 ) {
				// Invalid packet length (probably nothing was returned, and a read/indicate happened): noop
				return;
			}

			long utcTicks = DateTime.UtcNow.Ticks;
			if( _numDataPackets <= 0 ) {
				_firstDataPacketTicksUtc = utcTicks;
				_numDataPackets = 1;
			} else {
				// One packet per second is expected since the first; e.g. a packet 6 s after the
				// first with _numDataPackets at 2 gives 4 missed, the loop emits 2 fillers, and
				// this packet becomes 5.
				int numMissedPackets = (int)( ( utcTicks - _firstDataPacketTicksUtc ) / TimeSpan.TicksPerSecond ) - _numDataPackets;
				int numInvalidPackets = 0;
				while( numMissedPackets > 2 ) {
					InvokeDataAction( ++_numDataPackets, _lastHr, _lastSpO2 );
					// After 15 fillers in one gap the held readings drop to 0, so a long outage
					// isn't reported as live.
					if( ++numInvalidPackets == 15 ) {
						// This shouldn't be needed, but just in case...
						_lastSpO2 = 0;
						_lastHr = 0;
					}

					--numMissedPackets;
				}

				++_numDataPackets;
			}
			_lastDataPacketTicksUtc = utcTicks;

			// Byte 0 is skipped; SpO2 is the SFloat at offsets 1-2 and heart rate at 3-4,
			// truncated to int.
			int offset = 1;
			int spO2 = (int)SFloat.ToDouble( (ushort)Blob.GetValue( data, offset, 2 ) );
			offset += 2;
			int hr = (int)SFloat.ToDouble( (ushort)Blob.GetValue( data, offset, 2 ) );
			offset += 2;

			InvokeDataAction( _numDataPackets, hr, spO2 );
		}
	}
	private void InvokeDataAction( int dataPacketNum, int hr, int spO2 ) {
		// Valid ranges are SpO2 1-100 and heart rate 1-500; invalid values repeat the last valid
		// one until 15 in a row, then 0.
		if( ( spO2 > 0 ) && ( spO2 <= 100 ) ) {
			_numInvalidSpO2Packets = 0;
			_lastSpO2 = spO2;
		} else {
			if( ++_numInvalidSpO2Packets >= 15 ) {
				_lastSpO2 = 0;
			}
		}
		if( ( hr > 0 ) && ( hr <= 500 ) ) {
			_numInvalidHrPackets = 0;
			_lastHr = hr;
		} else {
			if( ++_numInvalidHrPackets >= 15 ) {
				_lastHr = 0;
			}
		}
		_dataAction?.Invoke( arg1: dataPacketNum, arg2: _lastHr, arg3: _lastSpO2, arg4: 0 );
	}
	private void SampleTimerElapsed( object sender, System.Timers.ElapsedEventArgs e ) {
		lock( _deviceLock ) {
			if( !IsSampling ) {
				// Sampling has been stopped: noop
				return;
			}

			if( this.DeviceIsDummy ) {
				// Next(-1, +2) yields -1, 0 or 1, a random walk clamped to 75-85 and 94-99; the
				// initial 74 becomes 75.
				_lastHr = Math.Min( 85, Math.Max( 75, _lastHr + _rand.Next( -1, +2 ) ) );
				_lastSpO2 = Math.Min( 99, Math.Max( 94, _lastSpO2 + _rand.Next( -1, +2 ) ) );
				_dataAction?.Invoke( arg1: ++_numDataPackets, arg2: _lastHr, arg3: _lastSpO2, arg4: 0 );
			} else if( ( ( DateTime.UtcNow.Ticks - _lastDataPacketTicksUtc ) / TimeSpan.TicksPerSecond ) >= 10 ) {
				// Advancing by exactly the 10 s the fillers cover keeps packet numbers in step
				// with time; another 10 silent seconds repeat this.
				_lastDataPacketTicksUtc += 10 * TimeSpan.TicksPerSecond;

				for( int i = 1; i <= 10; ++i ) {
					InvokeDataAction( ++_numDataPackets, _lastHr, _lastSpO2 );
				}

				// The device appears to have disconnected: stop, reset state and start again
				this.StopSampling();
				DoStartSampling( false, _dataAction );
			}
		}
	}
	#endregion // Private methods

	#endregion

	#region Fields
	private readonly object _deviceLock = new object();
	private readonly System.Timers.Timer _sampleTimer;
	private readonly Random _rand = new Random( DateTime.Now.Millisecond );
	private Comm.BluetoothLE.BleComm _deviceComm = null;
	private Action<int, int, int, int> _dataAction;
	private int _numDataPackets;
	private int _numInvalidHrPackets;
	private int _numInvalidSpO2Packets;
	private long _firstDataPacketTicksUtc;
	private long _lastDataPacketTicksUtc;
	private int _lastHr;
	private int _lastSpO2;
	#endregion
} // class
} // namespace
