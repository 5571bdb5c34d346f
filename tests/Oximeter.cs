using System;
using System.Collections.Generic;
using System.IO;
using BleStandIn;
using PulseOxBLE.Ascent.Device.Comm.BluetoothLE;
using Xunit;

// Serial: BleComm's event handlers are async void. Raised on a test thread, they would post their
// continuations to xunit's parallel context, whose few threads the sleeping tests hold.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PulseOxBLE.Ascent.Device.Tests {

public static class Oximeter {
	// The device name "Ox", logged as 4F 78.
	public static readonly byte[] Name = { 0x4F, 0x78 };

	/// <summary>
	/// A simulated pulse oximeter with a device name and the PLX Continuous Measurement characteristic.
	/// </summary>
	public static SimulatedPeripheral Create( string deviceId ) {
		SimulatedPeripheral oximeter = new SimulatedPeripheral( deviceId );
		oximeter.SetValue( BleIds.GenericAccessServiceId, BleIds.DeviceNameCharacteristicId, Name );
		oximeter.SetValue( BleIds.PulseOxServiceId, BleIds.PulseOxMeasurementCharacteristicId, new byte[0] );
		return oximeter;
	}
	public static string LogFolder() {
		return Directory.CreateTempSubdirectory().FullName;
	}
	/// <summary>
	/// Collects each sample as "packet HR SpO2".
	/// </summary>
	public static Action<int, int, int, int> Collect( List<string> samples ) {
		return ( packetNum, hr, spO2, unused ) => {
			lock( samples ) {
				samples.Add( $"{packetNum} {hr} {spO2}" );
			}
		};
	}
} // class
} // namespace
