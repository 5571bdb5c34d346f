/*
 * Connects to the device id given on the command line and prints each sample that StartSampling
 * delivers, then stops sampling before the device is disposed. Given a packets file, it first
 * registers a SimulatedPeripheral under that id, with a device name and an empty PLX measurement
 * value. It then pushes each non-blank line of the file as one notification, about a second apart.
 * Without a file it simply samples for five seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BleStandIn;
using PulseOxBLE.Ascent.Common.Enums;
using PulseOxBLE.Ascent.Device.Comm.BluetoothLE;

namespace PulseOxBLE.Ascent.Device.Example {

/// <summary>
/// dotnet run --project example -- deviceId [packetsFile]. With a packets file, a simulated oximeter
/// answers under deviceId and sends one line of the file a second as a PLX measurement.
/// </summary>
public static class Program {
	public static int Main( string[] args ) {
		if( args.Length < 1 ) {
			Console.WriteLine( "usage: dotnet run --project example -- <deviceId> [packetsFile]" );
			// Exit codes are 2 for bad usage, 1 for a failed connect and 0 otherwise.
			return 2;
		}
		string[] packets = ( args.Length > 1 ) ? File.ReadAllLines( args[1] ) : null;
		SimulatedPeripheral oximeter = null;
		if( packets != null ) {
			// Created before Connect so that the id can be found; ConnectTests expects
			// DeviceNotFound for an id no peripheral registered.
			oximeter = new SimulatedPeripheral( args[0] );
			oximeter.SetValue( BleIds.GenericAccessServiceId, BleIds.DeviceNameCharacteristicId, Encoding.UTF8.GetBytes( "Simulated oximeter" ) );
			oximeter.SetValue( BleIds.PulseOxServiceId, BleIds.PulseOxMeasurementCharacteristicId, new byte[0] );
		}

		using( BlePlxDevice device = new BlePlxDevice( args[0], Directory.GetCurrentDirectory() ) ) {
			DeviceErrorId error = device.Connect( CancellationToken.None );
			if( error != DeviceErrorId.NoError ) {
				Console.WriteLine( $"Connect answered {error}" );
				return 1;
			}
			device.StartSampling( ( packetNum, hr, spO2, unused ) => Console.WriteLine( $"packet {packetNum}: HR {hr}, SpO2 {spO2}" ) );
			if( packets == null ) {
				Thread.Sleep( 5000 );
			} else {
				foreach( string line in packets ) {
					if( line.Trim().Length > 0 ) {
						// Each line holds hex bytes split on spaces, e.g. "00 62 00 48 00" gives {
						// 0x00, 0x62, 0x00, 0x48, 0x00 }, which the tests read as SpO2 98, HR 72;
						// Convert.ToByte throws FormatException on a token that is not hex.
						oximeter.Notify( BleIds.PulseOxMeasurementCharacteristicId, line.Split( ' ', StringSplitOptions.RemoveEmptyEntries ).Select( hex => Convert.ToByte( hex, 16 ) ).ToArray() );
					}
					// The sleep also runs for blank lines, so every line of the file takes one
					// second.
					Thread.Sleep( 1000 );
				}
				Thread.Sleep( 1000 );
			}
			device.StopSampling();
		}
		return 0;
	}
} // class
} // namespace
