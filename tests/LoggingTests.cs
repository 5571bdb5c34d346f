/*
 * Checks the 16-bit SFLOAT decoder, then FileLogger's single backup, its entry limit and its
 * behaviour when the log file cannot be opened.
 */
using System.IO;
using Xunit;

namespace PulseOxBLE.Ascent.Device.Tests {

public class LoggingTests {
	[Fact]
	public void SFloatDecodesMantissaExponentAndSpecialValues() {
		// 0xF3D4 has exponent nibble 0xF = -1 and mantissa 0x3D4 = 980, so 980 × 10^-1 = 98; the
		// comparison is to 9 places since the result need not be exact.
		Assert.Equal( 98.0, SFloat.ToDouble( 0xF3D4 ), 9 );
		// Exponent 0 and mantissa 0xFFB, which is 4091 - 4096 = -5 in 12-bit two's complement.
		Assert.Equal( -5.0, SFloat.ToDouble( 0x0FFB ) );
		// Mantissas 0x7FE, 0x802, 0x7FF and 0x800 with exponent 0 are SFLOAT's reserved values;
		// both 0x7FF and 0x800 must decode to NaN.
		Assert.Equal( double.PositiveInfinity, SFloat.ToDouble( 0x07FE ) );
		Assert.Equal( double.NegativeInfinity, SFloat.ToDouble( 0x0802 ) );
		Assert.True( double.IsNaN( SFloat.ToDouble( 0x07FF ) ) );
		Assert.True( double.IsNaN( SFloat.ToDouble( 0x0800 ) ) );
	}

	[Fact]
	public void FileLoggerKeepsOneBackupAndAtMostMaxEntries() {
		string folder = Oximeter.LogFolder();
		FileLogger log = new FileLogger { MaxEntries = 3 };
		log.Open( folder, "Test" );
		log.LogEntry( "old" );
		log.Close();

		// Reopening must move the earlier Test.log, holding "old", to Test1.log and start Test.log
		// empty.
		log.Open( folder, "Test" );
		Assert.Equal( 0, new FileInfo( Path.Combine( folder, "Test.log" ) ).Length );
		for( int i = 1; i <= 4; ++i ) {
			log.LogEntry( i.ToString() );
		}
		log.Close();
		Assert.Equal( new[] { "old" }, File.ReadAllLines( Path.Combine( folder, "Test1.log" ) ) );
		// Four entries against MaxEntries 3 must leave only the fourth in the file.
		Assert.Equal( new[] { "4" }, File.ReadAllLines( Path.Combine( folder, "Test.log" ) ) );
	}

	[Fact]
	public void FileLoggerThatCannotWriteStaysClosed() {
		// A missing folder throws IOException. A log file name that a folder holds denies access.
		string folder = Oximeter.LogFolder();
		// A directory named Taken.log stands where the log file would be created.
		Directory.CreateDirectory( Path.Combine( folder, "Taken.log" ) );
		foreach( (string folderPath, string logName) place in new[] { ( Path.Combine( folder, "missing" ), "Test" ), ( folder, "Taken" ) } ) {
			FileLogger log = new FileLogger();
			log.Open( place.folderPath, place.logName );
			log.LogEntry( "lost" );
			log.Close();
			Assert.False( log.IsOpen );
		}
		// Open must not create a folder that does not exist.
		Assert.False( Directory.Exists( Path.Combine( folder, "missing" ) ) );
	}
} // class
} // namespace
