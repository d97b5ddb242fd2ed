using System.Text;
using DeviceControl;


namespace DrabeLix
{
	/// <summary>
	/// Summary description for RleCompressor.
	/// </summary>
	public static class RleCompressor
	{
		//*************************************************************************
		//		 RLE Compression and Decompression using Ascii transfer compression       *
		//*************************************************************************

		private const int RL_LENGTH = 8;

		public const int RLE_KEY = 1 ;

		private const int EOF = -1 ;

		private const int RLE_MAX_LENGTH = 254;

		#region DataEncoding
		/// <summary>
		/// dwMaxCount is the number of base-64 characters the receiver accepts. 100 characters
		/// allow 75 bytes of RLE output. The return value counts the source bytes consumed, which
		/// runs can make larger than the output.
		/// </summary>
		public static int EncodeData (out string buf, byte[] pSrcData, int offset, uint dwMaxCount)	// pointer to data to be sent
		{
			byte[] endBuf;
			int toEncode;
			int encodedBytes = 0;

			// calculate the maximum number of bytes consumable by the available base64
			// length reported from the equipment

			int maxCount = NumericCoding.decodedBase64Length ((int)dwMaxCount);				// raw buffer to work with

			// limit to the remaining source data
			if (offset + maxCount > pSrcData.Length) {
				maxCount = pSrcData.Length - offset;
			}

			// With no source left, the encoder still writes nothing and the result is "".
			if (maxCount == 0)
				maxCount = 1;

			buf = "";

			toEncode = EncodeRle (out endBuf, pSrcData, offset, maxCount, out encodedBytes);

			buf = NumericCoding.encode_bytes_base_64 (endBuf, 0, toEncode);

			return encodedBytes;
		}

		/******************************************************
		*				      RLE ENCODING		              *
		******************************************************/

		/// <summary>A repeated byte is followed by the count of its further repetitions.</summary>
		private static int EncodeRle (
			out byte[] endBuf,
			byte[] buf,
			int offset,
			int maxCount,
			out int consumed)
		{
			// A byte seen twice in a row is followed by a count of further repeats. AAAAB becomes
			// A A 2 B.
			int ch, lastC;
			int nRead, nWritten;
			int availableBytes;
			int repetitions = 0;

			nRead = 0;
			nWritten = 0;
			availableBytes = buf.Length - offset;

			endBuf = new byte[maxCount];

			lastC = EOF;

			while ( nWritten < maxCount && nRead < availableBytes) {

				ch = buf[offset + nRead++];
				endBuf[nWritten++] = (byte)ch;

				if (ch == lastC)	/* suspected run */ {
					repetitions = 0 ;

					// Ends the block when fewer than two output slots remain for the count and the
					// next byte.
					if (nWritten > maxCount - 2) // good chance to break here !!
						break;

					while ( nWritten < maxCount && nRead < availableBytes) {

						ch = buf[offset + nRead++];

						if (ch == lastC) {
							repetitions++;

							// Capping the count at 254 keeps it within a byte. Clearing lastC
							// makes the next equal byte start a new pair instead of extending this
							// one.
							if (repetitions == RLE_MAX_LENGTH || nRead >= availableBytes - 1) {
								endBuf[nWritten++] = (byte)repetitions;
								lastC = EOF;
								break;
							}
						}
						else {
							endBuf[nWritten++] = (byte)(repetitions);  /* end of run, store the count */
							endBuf[nWritten++] = (byte)ch;   /* and then the current char */
							lastC = ch;
							break;
						}
					}
				}
				else {
					lastC = ch;
				}

				if (ch == EOF) {
					endBuf[nWritten++] = (byte)repetitions;
					break;
				}
			}

			// Can exceed nWritten when runs were compressed.
			consumed = nRead;
			return nWritten;
		}
		#endregion

		/******************************************************
		*			START OF ADDITIONAL FOR RLE                  *
		******************************************************/

		/// <summary>Decode the data from a string to the target buffer.</summary>
		public static int DecodeData (byte[] buf, int destOffset, string str, int srcOffset, int count)
		{
			// count is in base-64 characters. The extra 10 zeroed bytes keep a count read just
			// past b64Len inside the array, where it reads as 0.
			int b64Len = NumericCoding.decodedBase64Length (count);
			byte[] base64 = new byte[b64Len + 10];
			NumericCoding.decode_bytes_base_64 (base64, b64Len, 0, str, srcOffset);
			count = DecodeRLE (buf, destOffset, base64, 0, b64Len) ;
			return count ;
		}

		/// <summary>Decode the RLE data from a buffer into a second buffer</summary>
		private static int DecodeRLE (byte[] buf, int dstOffset, byte[] srcBuf, int srcOffset, int maxCount)
		{
			int ch, lastC;
			int i, j;

			int nRepeats;

			i = 0;
			j = 0;
			lastC = EOF;

			while (i < maxCount) {
				ch = srcBuf[srcOffset + i++];
				buf[dstOffset + j++] = (byte)ch;

				if (ch == lastC)	/* suspected run */ {
					nRepeats = srcBuf[srcOffset + i++] ;		/* read the repeat count */
					while (nRepeats > 0)	{
						buf[dstOffset + j++] = (byte)ch;
						nRepeats--;
					}
					// Mirrors the encoder: after a run, the next byte starts a new pair.
					lastC = EOF;
				}
				else
					lastC = ch;
			}
			return j;
		}
	}
}
