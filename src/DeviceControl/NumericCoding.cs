using System;
using System.Text;
using DrabeLix;

namespace DeviceControl
{
	/// <summary>
	/// Encoding the base-64 numeric values.
	/// </summary>
	internal static class NumericCoding
	{
		/// <summary>
		/// A character's position in this table is its 6-bit value. There is no padding character.
		/// </summary>
		private const string base_64_digits = "0123456789abcdefghijklmnopqrstuvwxyzGHIJKLMNOPQRSTUVWXYZ()*+,-./";

		public static char encode_base_64 (int val)
		{
			// Only the low 6 bits are used, so 65 encodes as '1'.
			return (base_64_digits [val & 0x3f]);
		}

		public static int decode_base_64 (char ch)
		{
			int i;
			// Any character outside the table, including a standard Base64 padding '=', throws.
			for (i = (base_64_digits.Length - 1); i >= 0; i--) {
				if (base_64_digits [i] == ch) {
					return i;
				}
			}

			throw new IndexOutOfRangeException ("NumericCoding.decode_base_64 undefined");
		}

		/// <summary>Return the number of hex digits that belong to the number of bytes.</summary>
		/// <param name="decodedLength">number of bytes needed to present the value (no overflow bytes are considered for the Base64 encoding !)</param>
		public static int  encodedHexLength (int decodedLength)
		{
			return 2 * decodedLength;
		}

		/// <summary>Return the number of bytes that belong to the number of base64 characters.</summary>
		/// <param name="encodedLength">Number of base-64 characters available</param>
		public static int  decodedBase64Length (int encodedLength)
		{
			// Rounds down, so 4 characters give 3 bytes and 6 characters give 4 bytes.
			return 3 * encodedLength / 4;
		}

		/// <summary>Return the number of base64 characters that belong to the number of bytes.</summary>
		/// <param name="decodedLength">number of bytes needed to present the value (no overflow bytes are considered for the Base64 encoding !)</param>
		public static int  encodedBase64Length (int decodedLength)
		{
			// Rounds up to match the encoder's output: 1 byte needs 2 characters, 2 bytes need 3
			// and 3 bytes need 4.
			return (4 * decodedLength + 2) / 3;
		}

		/// <summary>
		/// Each group of 3 bytes becomes 4 characters, most significant bits first. A 1- or 2-byte
		/// tail becomes 2 or 3 characters with zero fill bits. For example, 0x01 encodes as "0g". A
		/// length of 0 or less gives "".
		/// </summary>
		public static string encode_bytes_base_64 (byte[ ] value, int offset, int value_length)
		{
			int i = 0;
			string buffer = "";

			while (value_length >= 1) {
				byte dt;				// temp for base-64 digit
				int nt;				// temp var for checksum nibbles
				dt = value[offset + i++];
				// nt carries the low bits of this byte up into the top of the next 6-bit digit.
				nt = (dt << 4) & 0x30;		// make checksum nibble while encoding
				dt >>= 2;
				buffer += (base_64_digits[dt & 0x3F]);

				if (value_length < 2) {
					buffer += (base_64_digits[nt]);
					break;						// last value
				}

				dt = value[offset + i++] ;
				buffer += (base_64_digits[nt | ((dt >> 4) & 0x0F)]);
				nt = (dt << 2) & 0x3C;		// make checksum nibble while encoding

				if (value_length < 3) {
					buffer += (base_64_digits[nt]);
					break;						// second last value
				}

				dt = value[offset + i++] ;
				buffer += (base_64_digits[nt | ((dt >> 6) & 0x03)]);
				buffer += (base_64_digits[dt & 0x3f]);

				value_length -= 3;
			}

			return buffer ;
		}


		/// <summary>Extracting the bytes base-64 coded. First byte input is in the MSB</summary>
		/// <param name="value">Target Byte Array</param>
		/// <param name="value_length">The numer of bytes to write into the array</param>
		public static void decode_bytes_base_64 (byte[ ] value, int value_length, string buffer)
		{
			int i = 0;
			int j = 0;

			while (value_length >= 1) {
				int dt_0;			// decoded digit 0
				int dt_1;			// decoded digit 1
				int val;			// assembler

				dt_0 = NumericCoding.decode_base_64(buffer[i++]) ;
				dt_1 = NumericCoding.decode_base_64(buffer[i++]) ;
				// Takes 6 bits from the first digit and the top 2 bits from the second.
				val = ((dt_0 << 2) | ((dt_1 >> 4) & 0x03));
				value[j++] = (byte)val;

				if (value_length < 2) {
					break;						// last value
				}
				else {
					int dt_2;

					dt_2 = NumericCoding.decode_base_64(buffer[i++]) ;
					val = ((dt_1 << 4) & 0xf0) | ((dt_2 >> 2) & 0x0f);
					value[j++] = (byte)val;

					if (value_length < 3) {
						break;						// second last value
					}
					else {
						int dt_3 ;

						dt_3 = NumericCoding.decode_base_64(buffer[i++]) ;
						val = ((dt_2 << 6) & 0xc0) | dt_3;
						value[j++] = (byte)val;
					}
				}
				value_length -= 3;

			}
		}

		/// <summary>
		/// Same as the overload above, with offsets added to both the target array and the source
		/// string.
		/// </summary>
		public static void decode_bytes_base_64 (byte[ ] value, int value_length, int dstOffset, string buffer, int srcOffset)
		{
			int i = 0;
			int j = 0;

			while (value_length >= 1) {
				int dt_0;			// decoded digit 0
				int dt_1;			// decoded digit 1
				int val;			// assembler

				dt_0 = NumericCoding.decode_base_64(buffer[srcOffset + i++]) ;
				dt_1 = NumericCoding.decode_base_64(buffer[srcOffset + i++]) ;
				val = ((dt_0 << 2) | ((dt_1 >> 4) & 0x03));
				value[dstOffset + j++] = (byte)val;

				if (value_length < 2) {
					break;						// last value
				}
				else {
					int dt_2;

					dt_2 = NumericCoding.decode_base_64(buffer[srcOffset + i++]) ;
					val = ((dt_1 << 4) & 0xf0) | ((dt_2 >> 2) & 0x0f);
					value[dstOffset + j++] = (byte)val;

					if (value_length < 3) {
						break;						// second last value
					}
					else {
						int dt_3 ;

						dt_3 = NumericCoding.decode_base_64(buffer[srcOffset + i++]) ;
						val = ((dt_2 << 6) & 0xc0) | dt_3;
						value[dstOffset + j++] = (byte)val;
					}
				}
				value_length -= 3;
			}
		}

		public static void encode_base_64_2 (ushort val, out string str)
		{
			str = "";
			// Packs a 12-bit value, high 6 bits first, so 65 becomes "11". Bits above 12 are
			// dropped.
			str += encode_base_64 (val >> 6);
			str += encode_base_64 (val);
		}



		/// <summary>Internal test routine for base64 array functions</summary>
		/// <param name="len">Number of bytes to convert</param>
		/// <param name="buffer_in">Input byte array len long.</param>
		/// <returns>The converter result</returns>
		private static byte[] test (byte len, byte[] buffer_in)
		{
			// Round trip: the returned bytes should equal the first len input bytes.
			string str = NumericCoding.encode_bytes_base_64 (buffer_in, 0, len);

			byte[] buffer = new byte[len];

			NumericCoding.decode_bytes_base_64 (buffer, len, str);

			return buffer;
		}

		public static void test_base_64 ()
		{
			byte[] r;
			byte[] setA = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b };
			byte[] setB = { 0x15, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x1b, 0x1c, 0x1d, 0x1e, 0x1f };
			byte[] setC = { 0x29, 0x2a, 0x2b, 0x2c, 0x2d, 0x2e, 0x2f, 0x30, 0x31, 0x32, 0x33 };

			// Lengths 0 to 9 cover every tail size of 0, 1 and 2 bytes.
			r = test (0, setC);
			r = test (1, setA);
			r = test (2, setB);
			r = test (3, setC);
			r = test (4, setA);
			r = test (5, setB);
			r = test (6, setC);
			r = test (7, setA);
			r = test (8, setB);
			r = test (9, setC);
		}
	}
}
