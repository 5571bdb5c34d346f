using System;

namespace PulseOxBLE.Ascent.Device {
public static class SFloat {
	/// <summary>
	/// The top 4 bits are a signed exponent and the low 12 bits a signed mantissa; value = mantissa
	/// × 10^exponent. Example: 0xF3D4 gives exponent -1 and mantissa 980, so 98.0.
	/// </summary>
	public static double ToDouble( ushort data ) {
		int mantissa = data & 0x0FFF; // mask MSD

		// check for special values
		if( mantissa >= 0x07FE && mantissa <= 0x0802 ) {  // 0x07FE: +INF, 0x07FF: NaN, 0x0800: NRes, 0x0801: Reserved for future use, 0x0802: -INF
			switch( mantissa ) {
				case 0x07FE: return double.PositiveInfinity;  // convert 0x07FE to +INF
				case 0x0802: return double.NegativeInfinity;  // convert 0x0802 to -INF
			}
			return double.NaN;
		}

		// Values 0x0800-0x0802 have already returned, so negatives handled here start at 0x0803.
		if( mantissa >= 0x0800 ) {  // sign extend if negative
			mantissa = -( 0x1000 - mantissa ); // ex. 0x0800 -> -2048
		}

		int exponent = ( data & 0xF000 ) >> 12; // bit shift MSDs
		if( exponent >= 0x0008 ) {  // sign extend if negative
			exponent = -( 0x0010 - exponent ); // ex. 0x0008 -> -8
		}

		double scalar = Math.Pow( 10.0, exponent );
		double value = mantissa * scalar;
		return value;
	}
} // class
} // namespace
