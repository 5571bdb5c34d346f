/*
 * Checks what BlePlxDevice.StartSampling hands its callback: packet numbers counting from 1, with
 * HR and SpO2, at one sample per second. The id "Dummy", which no test registers, must still
 * connect and yield samples in fixed ranges. With a simulated oximeter, decoded notifications must
 * be numbered, bad values held and silent seconds filled with the last values. Numbering must also
 * carry on after the link drops and returns. The timings rest on sleeps of several seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BleStandIn;
using PulseOxBLE.Ascent.Common.Enums;
using PulseOxBLE.Ascent.Device.Comm.BluetoothLE;
using Xunit;

namespace PulseOxBLE.Ascent.Device.Tests {

/// <summary>
/// These wait on BlePlxDevice's one-second timer.
/// </summary>
public class SamplingTests {
	[Fact]
	public void DummySamplesOnceASecondUntilStopped() {
		List<string> samples = new List<string>();
		using( BlePlxDevice device = new BlePlxDevice( "Dummy", Oximeter.LogFolder() ) ) {
			Assert.Equal( DeviceErrorId.NoError, device.Connect( CancellationToken.None ) );
			device.StartSampling( Oximeter.Collect( samples ) );
			Thread.Sleep( 3500 );
			device.StopSampling();
			// Copied right after StopSampling so the later sleep can show that no sample arrives
			// after the stop.
			string[] sampled = samples.ToArray();
			Thread.Sleep( 1500 );

			Assert.Equal( sampled, samples );
			// 3.5 s at one sample a second gives 3, or 4 depending on where the ticks fall.
			Assert.InRange( sampled.Length, 3, 4 );
			for( int i = 0; i < sampled.Length; ++i ) {
				int[] sample = sampled[i].Split( ' ' ).Select( int.Parse ).ToArray();
				Assert.Equal( i + 1, sample[0] );
				// Dummy values must stay within HR 75 to 85 and SpO2 94 to 99.
				Assert.InRange( sample[1], 75, 85 );
				Assert.InRange( sample[2], 94, 99 );
			}
			device.Disconnect();
			Assert.False( device.IsConnected );
		}
	}

	[Fact]
	public void NotificationsAreDecodedNumberedHeldAndFilled() {
		SimulatedPeripheral oximeter = Oximeter.Create( "Sampling" );
		List<string> samples = new List<string>();
		using( BlePlxDevice device = new BlePlxDevice( "Sampling", Oximeter.LogFolder() ) ) {
			Assert.Equal( DeviceErrorId.NoError, device.Connect( CancellationToken.None ) );
			device.StartSampling( Oximeter.Collect( samples ) );
			// Before the first packet the timer reports nothing.
			Thread.Sleep( 1500 );
			Assert.Empty( samples );

			// After the flags byte come little-endian SFLOATs with exponent 0: 0x0062 = 98 is SpO2
			// and 0x0048 = 72 is the pulse rate.
			Notify( oximeter, 0x00, 0x62, 0x00, 0x48, 0x00 ); // SpO2 98, HR 72
			Notify( oximeter, 0x00, 0xFF, 0x07, 0x58, 0x02 ); // SpO2 NaN, HR 600: both held
			Notify( oximeter, 0x00, 0x61, 0x00 );             // too short: ignored
			Notify( oximeter, 0x00, 0x61, 0x00, 0x4B, 0x00 ); // SpO2 97, HR 75
			// 7 s after the first of 3 packets: 7 - 3 = 4 missed, 2 filled, lag 2 tolerated.
			Thread.Sleep( 7500 );
			Notify( oximeter, 0x00, 0x60, 0x00, 0x50, 0x00 ); // SpO2 96, HR 80
			device.StopSampling();
			// Sent after StopSampling, this packet must not appear.
			Notify( oximeter, 0x00, 0x5F, 0x00, 0x51, 0x00 );
		}
		// Packets 98/72, held and 97/75 number 1 to 3, with the short one adding nothing; fillers
		// 4 and 5 repeat 75 97, and the notification before StopSampling is 6.
		Assert.Equal( new[] { "1 72 98", "2 72 98", "3 75 97", "4 75 97", "5 75 97", "6 80 96" }, samples );
	}

	[Fact]
	public void SilentLinkIsFilledAndSamplesResumeAfterReconnect() {
		SimulatedPeripheral oximeter = Oximeter.Create( "Silent" );
		List<string> samples = new List<string>();
		using( BlePlxDevice device = new BlePlxDevice( "Silent", Oximeter.LogFolder() ) ) {
			Assert.Equal( DeviceErrorId.NoError, device.Connect( CancellationToken.None ) );
			device.StartSampling( Oximeter.Collect( samples ) );
			for( int i = 0; i < 3; ++i ) {
				Notify( oximeter, 0x00, 0x62, 0x00, 0x48, 0x00 );
				Thread.Sleep( 1000 );
			}
			// Out of range, GATT calls answer Unreachable and the device gets
			// ConnectionStatusChanged.
			oximeter.InRange = false;
			Thread.Sleep( 11000 );
			// 3 packets, then 10 fillers that hold the last values after 10 silent seconds.
			Assert.Equal( Enumerable.Range( 1, 13 ).Select( n => $"{n} 72 98" ), samples.ToArray() );

			oximeter.InRange = true;
			DateTime deadline = DateTime.UtcNow.AddSeconds( 25 );
			// Sends 0x0061 = 97 SpO2 and 0x0050 = 80 HR once a second until such a sample appears,
			// giving the device up to 25 s to recover.
			while( !samples.ToArray().Any( sample => sample.EndsWith( " 80 97" ) ) && DateTime.UtcNow < deadline ) {
				Notify( oximeter, 0x00, 0x61, 0x00, 0x50, 0x00 );
				Thread.Sleep( 1000 );
			}
		}
		Assert.EndsWith( " 80 97", samples.Last() );
		// Numbering must run 1, 2, 3 and on, with no gap or repeat across the outage and
		// reconnect.
		Assert.Equal( Enumerable.Range( 1, samples.Count ), samples.Select( sample => int.Parse( sample.Split( ' ' )[0] ) ) );
	}

	private static void Notify( SimulatedPeripheral oximeter, params byte[] packet ) {
		oximeter.Notify( BleIds.PulseOxMeasurementCharacteristicId, packet );
	}
} // class
} // namespace
