namespace PulseOxBLE.Ascent.Common.Utility {
public static class Blob {
	/// <summary>
	/// The unsigned little-endian (Bluetooth byte order) value of numBytes bytes at offset. Example:
	/// bytes 0x62 0x00 give 98.
	/// </summary>
	public static ulong GetValue( byte[] data, int offset, int numBytes ) {
		ulong value = 0;
		for( int i = numBytes - 1; i >= 0; --i ) {
			value = ( value << 8 ) | data[offset + i];
		}
		return value;
	}
} // class
} // namespace
