using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace Update
{
	/// <summary>
	/// Read the firmware update file from the mdeia.
	/// </summary>
	class UpdateFile
	{
		public enum UPDATEFILE_VERSION
		{
			V1_00 = 0,
			V1_01 = 1,
			V1_02 = 2,
			NR_OF_VALID_VERSIONS
		}

		private struct _ValidUpdatefileVersions
		{
			public UPDATEFILE_VERSION Version;
			public string Name;
			public _ValidUpdatefileVersions(UPDATEFILE_VERSION version, string name)
			{
				Version = version;
				Name = name;
			}
		};
		//Door V1.00 												-----------------------------------
		//!!---------------- GEEN WIJZIGINGEN IN DE UPDATEFILE-SPEC MET DIE VERSIE-------------------

		//Door V1.01												-----------------------------------
		//- Toevoeging van het schijven van een flashdisk image op het S-cat systeem 
		//  (d.m.v. een flash-file-updatefile). 
		//- De compressie flag IS het processor type.

		//Door V1.02												-----------------------------------
		//+ UPDATE-stuct in file wordt van 20 op 40 chars gebracht. Kan ook met vorige spec.
		//+ niet gebruikte booleans worden nu tot "Fals" gevuld om leesbaar te houden.
		//  Kan ook met vorige spec.
		//-------------------------------------------------------------------------------------------

		private static _ValidUpdatefileVersions[] ValidUpdatefileVersions =
			new _ValidUpdatefileVersions[] {
				new _ValidUpdatefileVersions(UPDATEFILE_VERSION.V1_00, "V1.00"),
				new _ValidUpdatefileVersions(UPDATEFILE_VERSION.V1_01, "V1.01"),
				new _ValidUpdatefileVersions(UPDATEFILE_VERSION.V1_02, "V1.02"),
				new _ValidUpdatefileVersions(UPDATEFILE_VERSION.NR_OF_VALID_VERSIONS, "")};

		private const string UPDATEFILE_ID = "Firmwareupdate-Fileformat-";

		private MemoryStream stream;

		private UPDATEFILE_VERSION fileVersion = UPDATEFILE_VERSION.NR_OF_VALID_VERSIONS;

		private enum ApplStatusFlags
		{
			COMPRESSION_FLAG = 0
		};

		public UpdateFile(byte[] fileBytes)
		{
			stream = new MemoryStream(fileBytes);
		}
		/// <summary>
		/// Runs over the whole stream from offset 0 and leaves the position at the end. Call it
		/// before or after parsing, not in between.
		/// </summary>
		public ulong GetCRC()
		{
			int ch;
			ulong crcValue = 0;

			stream.Position = 0;
			while ((ch = stream.ReadByte()) != -1)
			{
				crcValue = crc(Convert.ToByte(ch), (UInt16)crcValue);
			}
			return crcValue;

		}
		public bool GetFileVersion(out string version, out UPDATEFILE_VERSION updatefileVersion)
		{
			int ret = 0;
			int versionLength;
			byte[] Buffer = new byte[300];
			byte[] Buffer2 = new byte[100];

			version = "";
			updatefileVersion = UPDATEFILE_VERSION.NR_OF_VALID_VERSIONS;

			//Firmwareupdate-Fileformat-Vx.xx<CR>
			stream.Seek(0, SeekOrigin.Begin);
			// The header is read in one block of up to 80 bytes. Buffer needs one extra byte for
			// the terminator.
			ret = ReadAndEvaluateLine(Buffer, 0, 80, UPDATEFILE_ID);
			if (ret < 0 || ret > stream.Length) return false;

			// The version text starts right after the ID and runs up to the CR, e.g. "V1.02".
			stream.Seek(UPDATEFILE_ID.Length, SeekOrigin.Begin);
			if (GetChunk(Buffer2, '\r', out versionLength))
			{
				version = Encoding.UTF8.GetString(Buffer2, 0, versionLength);
			}
			// An unknown version string still returns true. updatefileVersion then stays
			// NR_OF_VALID_VERSIONS.
			int i = 0;
			while (ValidUpdatefileVersions[i].Version != UPDATEFILE_VERSION.NR_OF_VALID_VERSIONS)
			{
				if (version.Equals(ValidUpdatefileVersions[i].Name))
				{
					updatefileVersion = ValidUpdatefileVersions[i].Version;
					break;
				}
				i++;
			}
			// Skips the byte after the CR so the next read starts on the following line.
			stream.Seek(1, SeekOrigin.Current);
			fileVersion = updatefileVersion;
			return true;
		}

		public ulong GetNrOfAppl()
		{
			return ReadHexVal(2);
		}
		public ulong GetBoardId()
		{
			return ReadHexVal(2);
		}
		public bool ReadUpdateStruct(ref UpdateConfig.UpdatesStruct update)
		{
			ulong ulVal;
			int length;
			byte[] Buffer = new byte[200];

			//Boardid, 2
			if ((ulVal = ReadHexVal(2)) == 0) return false;

			if (!GetChunk(Buffer, '\r', out length)) return false;
			update.BoardID = (int)ulVal;
			update.Description = Encoding.UTF8.GetString(Buffer, 0, length);
			// NULs are trimmed before spaces, so space padding followed by NUL padding is removed.
			update.Description = update.Description.TrimEnd('\0');
			//Schakelt niet aan chr direct werden er af en toe een spatie toegevoegd.
			update.Description = update.Description.TrimEnd(' ');
			stream.Seek(1, SeekOrigin.Current);
			return true;
		}
		public bool ReadUpdatePosition(ref UpdateConfig.UpdatesStruct update)
		{
			int ID;
			ulong ulVal;

			if ((ID = (int)ReadHexVal(2)) == 0) return false;

			if (update.BoardID != ID) return false;

			// V1.00 files have no status or type fields, so every entry there is treated as AVR.
			if (fileVersion == UPDATEFILE_VERSION.V1_00)
			{
				update.Flags = UpdateConfig.AVR;
			}
			else
			{
				//application_status
				ulVal = ReadHexVal(4);
				if (fileVersion == UPDATEFILE_VERSION.V1_01)
				{
					if ((ulVal & (UInt32)(1 << (int)ApplStatusFlags.COMPRESSION_FLAG)) != 0)
						update.Flags |= UpdateConfig.COMPRESS;
				}

				// From V1.02 the flags are not derived here. The entry's existing flags must
				// already include COMPRESS when the file sets the compression bit.
				if (((ulVal & (UInt32)(1 << (int)ApplStatusFlags.COMPRESSION_FLAG)) != 0) &&
					((update.Flags & UpdateConfig.COMPRESS) != UpdateConfig.COMPRESS))
					return false;

				//Processortype
				UpdateConfig.APPLICATIONTYPS ApplType = (UpdateConfig.APPLICATIONTYPS)(int)ReadHexVal(4);
				if (fileVersion == UPDATEFILE_VERSION.V1_01)
				{
					//Convert to new format
					if (ApplType == UpdateConfig.APPLICATIONTYPS.AVR_APPLICATION)
						update.Flags |= UpdateConfig.AVR;
					else if (ApplType == UpdateConfig.APPLICATIONTYPS.XSVF_APPLICATION)
						update.Flags |= UpdateConfig.XSVF;
					else if (ApplType == UpdateConfig.APPLICATIONTYPS.FLASH_FILE_APPLICATION)
						update.Flags |= UpdateConfig.FLASH_FILE;
					else
						return false;
				}
				if ((ApplType == UpdateConfig.APPLICATIONTYPS.AVR_APPLICATION) &&
					((update.Flags & UpdateConfig.AVR) != UpdateConfig.AVR))
					return false;
				if ((ApplType == UpdateConfig.APPLICATIONTYPS.XSVF_APPLICATION) &&
					((update.Flags & UpdateConfig.XSVF) != UpdateConfig.XSVF))
					return false;
				if ((ApplType == UpdateConfig.APPLICATIONTYPS.FLASH_FILE_APPLICATION) &&
					((update.Flags & UpdateConfig.FLASH_FILE) != UpdateConfig.FLASH_FILE))
					return false;
			}
			//Size
			long sixteenbit_length = (int)ReadHexVal(8);
			if (sixteenbit_length < 0) return false;

			//Add this length convers 2 byte to 4 bytes.
			long payloadLength = (fileVersion == UPDATEFILE_VERSION.V1_00) ? 2 * sixteenbit_length : sixteenbit_length;
			// The payload must fit in the rest of the stream. With V1.00, a count of 0x100 needs
			// 0x200 bytes.
			if (payloadLength > stream.Length - stream.Position) return false;

			update.Size = sixteenbit_length;
			update.Startpos = stream.Position;

			// Skips the payload so the next read starts at the following entry.
			stream.Seek(payloadLength, SeekOrigin.Current);
			return true;
		}

		public MemoryStream GetStream()
		{
			return stream;
		}

		#region private
		private UInt16 crc(byte ch, UInt16 oldCRC)

		{
			int i;

			UInt64 new_crc64 = ((UInt64)oldCRC << 8) | ch;
			// Polynomial 0x8005 sits in bits 8..23, and bit 24 is the bit shifted out. Higher bits
			// are dropped by the shift and cast below.
			for (i = 0; i < 8; ++i) if (((new_crc64 <<= 1) & 0x01000000) != 0) new_crc64 ^= 0x00800500;
			return (UInt16)(new_crc64 >> 8);
		}

		/// <summary>
		/// Reads from the update file.
		/// </summary>
		/// <returns> the number of bytes read.</returns>
		/// <param name='Buffer'>thereinafter the values read from the stream are stored.</param>
		/// <param name='NrOfBytesRead'>The number of bytes read.</param>
		/// <param name='EvaluateStr'>Evaluate string.</param>
		private int ReadAndEvaluateLine(byte[] Buffer, int offset, int NrOfBytesRead, string EvaluateStr)
		{
			int lenght;
			if ((lenght = stream.Read(Buffer, 0, NrOfBytesRead)) == -1)
			{
				return -1;
			}
			Buffer[lenght] = 0;
			string str = System.Text.Encoding.UTF8.GetString(Buffer);
			// Returns the index of EvaluateStr in what was read, or -1 when absent.
			return str.IndexOf(EvaluateStr);
		}

		/// <summary>
		/// Gets something from the Firmware update file.
		/// </summary>
		/// <returns><c>true</c>, if chunk was gotten, <c>false</c> otherwise.</returns>
		/// <param name="dst">Destination.</param>
		/// <param name="val">Value.</param>
		/// <param name="length">Length.</param>
		private bool GetChunk(byte[] dst, char val, out int length)
		{
			length = 0;
			int i;
			int readByte = -1;
			// Stops at the delimiter or at end of stream, storing at most dst.Length - 1 bytes.
			// The delimiter is consumed but not stored.
			for (i = 0; i < dst.Length - 1; i++)
			{
				readByte = stream.ReadByte();
				if (readByte == -1 || readByte == (byte)val) break;
				dst[i] = (byte)readByte;
			}
			length = i;
			dst[i] = 0;
			// False only at end of stream. A full buffer without a delimiter still returns true
			// with the rest unread.
			return readByte != -1;
		}
		private ulong ReadHexVal(int length)
		{
			ulong result = 0;
			byte[] buffer = new byte[length];
			if (stream.Read(buffer, 0, length) == -1)
			{
				return 0;
			}

			String strVal = System.Text.Encoding.UTF8.GetString(buffer);
			// Fixed-width hex field, e.g. "1A" gives 26. A failed parse leaves result at 0.
			ulong.TryParse(strVal, NumberStyles.HexNumber, null, out result);

			return result;
		}
		#endregion //private
	}
}
