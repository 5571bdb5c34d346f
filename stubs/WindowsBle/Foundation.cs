// Stand-in for Windows' Bluetooth LE API (Windows.Foundation, Windows.Storage.Streams) with a
// simulated peripheral: only the members BleComm calls. See README.md.
using System;

namespace Windows.Foundation {
public delegate void TypedEventHandler<TSender, TResult>( TSender sender, TResult args );
} // namespace

namespace Windows.Storage.Streams {
public interface IBuffer {
	uint Length { get; }
} // interface

/// <summary>
/// Hands a copy of the peripheral's bytes to the reader.
/// </summary>
internal class Buffer : IBuffer {
	public Buffer( byte[] bytes ) {
		Bytes = (byte[])bytes.Clone();
	}
	public byte[] Bytes { get; }
	public uint Length => (uint)Bytes.Length;
} // class

public class DataReader {
	public static DataReader FromBuffer( IBuffer buffer ) {
		return new DataReader { _bytes = ( (Buffer)buffer ).Bytes };
	}
	/// <summary>
	/// Reads value.Length bytes from where the last read stopped.
	/// </summary>
	public void ReadBytes( byte[] value ) {
		Array.Copy( _bytes, _position, value, 0, value.Length );
		_position += value.Length;
	}

	private byte[] _bytes;
	private int _position;
} // class
} // namespace
