using System;
using System.IO;

namespace PulseOxBLE.Ascent.Device {

/// <summary>
/// A log holds at most one backup generation. After MaxEntries is exceeded, the current file is
/// emptied rather than rotated.
/// </summary>
public class FileLogger {
	public string LogFilePath { get; private set; }
	public int? MaxEntries { get; set; }
	public int NumEntries { get; private set; }
	public bool IsOpen { get; private set; }

	public void Open( string folderPath, string logName ) {
		lock( this._lockObj ) {
			// A log that is still open is closed first, so its file can become the backup.
			this.Close();
			// For logName "BlePlx": the old "BlePlx1.log" is deleted, "BlePlx.log" becomes
			// "BlePlx1.log", and a new "BlePlx.log" is started.
			string bakFilePath = Path.Combine( folderPath, logName + "1.log" );
			this.LogFilePath = Path.Combine( folderPath, logName + ".log" );
			this.IsOpen = true;
			this.NumEntries = 0;

			try {
				if( File.Exists( bakFilePath ) ) {
					File.Delete( bakFilePath );
				}
				if( File.Exists( this.LogFilePath ) ) {
					File.Move( this.LogFilePath, bakFilePath );
				}
				_writer = new StreamWriter( this.LogFilePath, false );
			} catch( Exception ex ) when( ex is IOException || ex is UnauthorizedAccessException ) { // eg. Directory not found or not writable
				// While closed, every write, flush and truncate does nothing.
				this.IsOpen = false;
			}
		}
	}
	public void Close() {
		lock( this._lockObj ) {
			if( !IsOpen ) {
				return;  // noop
			}
			this.Flush();
			_writer.Close();
			this.IsOpen = false;
		}
	}
	public void LogEntry( string entry, bool flush = false ) {
		lock( this._lockObj ) {
			if( !this.IsOpen ) {
				return;  // noop
			}

			if( this.MaxEntries.HasValue ) {
				// This triggers on the entry after MaxEntries. With 10000, a file reaches 10000
				// lines and then restarts empty.
				if( this.NumEntries >= this.MaxEntries.Value ) {
					this.Truncate();
				}
			}
			_writer.WriteLine( entry );
			++this.NumEntries;

			if( flush ) {
				this.Flush();
			}
		}
	}
	public void LogEntry( long ticks, string entry, bool flush = false ) {
		// Continuation lines are indented 13 spaces, the width of the "HH:mm:ss.fff " prefix.
		entry = entry.Replace( "\r\n", "\r\n             " );

		string text = new DateTime( ticks ).ToString( "HH\\:mm\\:ss\\.fff" ) + " " + entry;
		this.LogEntry( text, flush );
	}
	public void Flush() {
		lock( this._lockObj ) {
			if( !this.IsOpen ) {
				return;  // noop
			}
			_writer.Flush();
		}
	}
	public void Truncate() {
		lock( this._lockObj ) {
			if( !this.IsOpen ) {
				return;  // noop
			}

			_writer.Close();
			_writer = new StreamWriter( this.LogFilePath, false );
			this.NumEntries = 0;
		}
	}

	#region Fields
	private readonly object _lockObj = new object();
	private TextWriter _writer;
	#endregion
} // class
} // namespace
