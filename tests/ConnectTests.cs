/*
 * Checks BlePlxDevice.Connect and BleComm against simulated peripherals. Each test uses its own
 * device ids, because the peripheral registry is static and a repeated id replaces the earlier
 * peripheral. The first test maps link situations to DeviceErrorId values, and the second reads
 * characteristics and times a disconnect. The third reads back the communication log.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BleStandIn;
using PulseOxBLE.Ascent.Common.Enums;
using PulseOxBLE.Ascent.Device.Comm.BluetoothLE;
using Xunit;

namespace PulseOxBLE.Ascent.Device.Tests {

public class ConnectTests {
	[Fact]
	public void ConnectAnswersWhatTheLinkFinds() {
		Oximeter.Create( "Connect-ok" );
		// Has Generic Access but no Pulse Oximeter service, which Connect must answer with
		// UnsupportedDevice.
		new SimulatedPeripheral( "Connect-noplx" ).SetValue( BleIds.GenericAccessServiceId, BleIds.DeviceNameCharacteristicId, Oximeter.Name );
		// Out of range, every GATT call answers Unreachable, which Connect must report as
		// DeviceUnreachable.
		Oximeter.Create( "Connect-away" ).InRange = false;

		Assert.Equal( DeviceErrorId.NoError, Connect( "Connect-ok", CancellationToken.None ) );
		// No peripheral is registered under this id, so FromIdAsync yields null.
		Assert.Equal( DeviceErrorId.DeviceNotFound, Connect( "Connect-nobody", CancellationToken.None ) );
		Assert.Equal( DeviceErrorId.UnsupportedDevice, Connect( "Connect-noplx", CancellationToken.None ) );
		// An already cancelled token must give OperationCancelled even though the device is
		// present.
		Assert.Equal( DeviceErrorId.OperationCancelled, Connect( "Connect-ok", new CancellationToken( true ) ) );
		Assert.Equal( DeviceErrorId.DeviceUnreachable, Connect( "Connect-away", CancellationToken.None ) );
	}

	[Fact]
	public async Task ReadCharacteristicReturnsDataOrTheUnsupportedPartAndTheLinkIsReleased() {
		string folder = Oximeter.LogFolder();
		Oximeter.Create( "Read" );
		using( BleComm comm = new BleComm( "Read", "Read", folder, null ) ) {
			Assert.Equal( DeviceErrorId.NoError, await comm.ConnectAsync( CancellationToken.None ) );
			Assert.Equal( Oximeter.Name, ( await comm.ReadCharacteristicAsync( BleIds.GenericAccessServiceId, BleIds.DeviceNameCharacteristicId ) ).Data );
			// A fresh random GUID is a service the peripheral lacks.
			Assert.Equal( DeviceErrorId.UnsupportedService, ( await comm.ReadCharacteristicAsync( Guid.NewGuid(), BleIds.DeviceNameCharacteristicId ) ).Error );
			// The measurement characteristic lives under the Pulse Oximeter service, so asking for
			// it under Generic Access must fail.
			Assert.Equal( DeviceErrorId.UnsupportedCharacteristic, ( await comm.ReadCharacteristicAsync( BleIds.GenericAccessServiceId, BleIds.PulseOxMeasurementCharacteristicId ) ).Error );

			// With a notification on, the disconnect ends at once, not after the lock's 10 s timeout.
			Assert.Equal( DeviceErrorId.NoError, await comm.SetupNotificationAsync( BleIds.PulseOxServiceId, BleIds.PulseOxMeasurementCharacteristicId, packet => { } ) );
			Task disconnect = comm.DisconnectAsync();
			// Task.WhenAny hands back whichever task ends first, so Assert.Same passes only when
			// the disconnect beats the 5 s delay.
			Assert.Same( disconnect, await Task.WhenAny( disconnect, Task.Delay( 5000 ) ) );
			// Left connected, the link is released by Dispose.
			Assert.Equal( DeviceErrorId.NoError, await comm.ConnectAsync( CancellationToken.None ) );
		}
		// Read after the using block, so it checks the last line written once Dispose has run.
		Assert.EndsWith( "Disconnected from device.", File.ReadAllText( Path.Combine( folder, "ReadComm.log" ) ).TrimEnd() );
	}

	[Fact]
	public void CommLogHoldsServicesReadAndNotification() {
		string folder = Oximeter.LogFolder();
		SimulatedPeripheral oximeter = Oximeter.Create( "Log" );
		using( BlePlxDevice device = new BlePlxDevice( "Log", folder ) ) {
			device.Connect( CancellationToken.None );
			device.StartSampling( ( packetNum, hr, spO2, unused ) => { } );
			oximeter.Notify( BleIds.PulseOxMeasurementCharacteristicId, new byte[] { 0x00, 0x62, 0x00, 0x48, 0x00 } );
		}

		string log = File.ReadAllText( Path.Combine( folder, "BlePlxComm.log" ) );
		// Expects service names as ServiceIdToString gives them, each on its own indented line
		// after a CRLF.
		Assert.Contains( "Supported services:\r\n   Generic Access\r\n   Pulse Oximeter", log );
		// The device name bytes appear as hex and the characteristic GUID in lowercase.
		Assert.Contains( "Read service Generic Access, characteristic 00002a00-0000-1000-8000-00805f9b34fb: 4F 78", log );
		Assert.Contains( "00 62 00 48 00", log );
	}

	private static DeviceErrorId Connect( string deviceId, CancellationToken cancelToken ) {
		using( BlePlxDevice device = new BlePlxDevice( deviceId, Oximeter.LogFolder() ) ) {
			DeviceErrorId error = device.Connect( cancelToken );
			// IsConnected must be true exactly when Connect answered NoError.
			Assert.Equal( error == DeviceErrorId.NoError, device.IsConnected );
			return error;
		}
	}
} // class
} // namespace
