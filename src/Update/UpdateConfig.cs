/*
 * Holds a parsed firmware update description in fixed-capacity arrays: a list of updates and a
 * list of hardware configurations, each hardware configuration holding firmware configurations
 * that list update names and indices. The counter fields give how many leading slots of each array
 * are in use, and the constructors pre-fill every slot. The UpdateFile reader fills an
 * UpdatesStruct in two steps: ReadUpdateStruct, then ReadUpdatePosition.
 */
using System;

namespace Update
{
	public class UpdateConfig
	{
		/// <summary>
		/// ReadUpdateStruct sets BoardID and Description, and ReadUpdatePosition sets Flags, Size
		/// and Startpos. ReadUpdatePosition also rejects an entry whose board id differs from the
		/// BoardID already stored.
		/// </summary>
		public struct UpdatesStruct
		{
			public string Updatename;
			public string Filename;
			public int BoardID;
			public int Flags;
			public string Version;
			public string Description;
			/// <summary>
			/// Offset in the update file stream just after the size field, where the payload
			/// begins.
			/// </summary>
			public long Startpos;
			/// <summary>
			/// Raw count read from the file; for V1.00 files the payload spans twice this many
			/// bytes.
			/// </summary>
			public long Size;
			public int identicalWithId;
			public UPDATE_STATUS Status;

			public UpdatesStruct(long pos)
			{
				Startpos = pos;
				BoardID = 0;
				Flags = 0;
				Size = 0;
				identicalWithId = -1;
				Updatename = "";
				Filename = "";
				Version = "";
				Description = "";
				Status = UPDATE_STATUS.UPDATE_STATUS_PENDING;
			}
		}

		public struct FirmwareconfigurationsStruct
		{
			public string FWConfName;
			public string Description;
			public string FirmwareIdString;
			/// <summary>
			/// Number of used slots in Updatenames and IdxInUpdates, at most
			/// MAX_NR_OF_UPDATES_FOR_EACH_FIRMWARE (10).
			/// </summary>
			public int NrOfUpdates;
			public string[] Updatenames;
			public int[] IdxInUpdates;

			public FirmwareconfigurationsStruct(string fwConfName)
			{
				FWConfName = fwConfName;
				Description = "";
				FirmwareIdString = "";
				NrOfUpdates = 0;
				Updatenames = new string[MAX_NR_OF_UPDATES_FOR_EACH_FIRMWARE];
				IdxInUpdates = new int[MAX_NR_OF_UPDATES_FOR_EACH_FIRMWARE];
			}
		}

		public struct HardwareconfigurationsStruct
		{
			public string HWConfName;
			public string Description;
			public string HardwareIdString;
			public int NrOfBoardIDs;
			/// <summary>
			/// The boards Ids configured for this hardware configuration.
			/// </summary>
			public int[] BoardIds;
			public int NrOfFirmwarconfigurations;
			public FirmwareconfigurationsStruct[] FwConf;

			public HardwareconfigurationsStruct(string hwConfName)
			{
				HWConfName = hwConfName;
				Description = "";
				HardwareIdString = "";
				NrOfBoardIDs = 0;
				BoardIds = new int[MAX_NR_OF_BOARD_IDS_FOR_EACH_HW];
				NrOfFirmwarconfigurations = 0;
				FwConf = new FirmwareconfigurationsStruct[MAX_NR_OF_FW_CONF_FOR_EACH_HW];
				// Every slot is built explicitly so each entry owns its own arrays; a default
				// struct would hold null arrays.
				for (int i = 0; i < MAX_NR_OF_FW_CONF_FOR_EACH_HW; ++i)
				{
					FwConf[i] = new FirmwareconfigurationsStruct("");
				}
			}
		}

		public struct HwIdxStruct
		{
			public int Nr;
			public int[] Idx;

			public HwIdxStruct(int nr)
			{
				Nr = nr;
				Idx = new int[MAX_NR_OF_FW_CONF_FOR_EACH_HW];
			}
		}

		public struct UpdateIdxStruct
		{
			public int Nr;
			public int[] Idx;

			public UpdateIdxStruct(int nr)
			{
				Nr = nr;
				Idx = new int[MAX_NR_OF_UPDATES_FOR_EACH_FIRMWARE];
			}
		}
		private enum APPLICATION_IDS
		{
			VSQ_Console_ATMega64_DES = 0x01,
			VSQ_Video_ATMega64_DES = 0x02,
			VSQ_Video_ATMega128_DES = 0x03,
			T3X_ATMega64_DES = 0x04,
			T2X_ATMega64_DES = 0x05,
			VMA_ATMega128_DES = 0x06,
			VSQ_Console_ATMega2561_AES = 0x07,
			VSQ_Video_ATMega2561_AES = 0x08,
			VMA_C9_ATMega2560_AES = 0x09,
			VSQ_CONSOLE_MKII2561 = 0x0A,
			VSQ_VIDEO_MKII2560 = 0x0B,
			VSQ_CONSOLE_XP2561 = 0x0C,
			VSQ_VIDEO_XP2560 = 0x0D,
		};

		public enum APPLICATIONTYPS
		{
			/// <summary>
			/// Values of the four-hex-digit processor type field; for V1.01 files
			/// ReadUpdatePosition turns them into the AVR, XSVF or FLASH_FILE flag and rejects any
			/// other value.
			/// </summary>
			AVR_APPLICATION = 0xFEFF,
			XSVF_APPLICATION = 0xFF00,
			FLASH_FILE_APPLICATION = 0xFF01,
			UNKNOWN_APPLICATIONTYP = 0xFF02
		};

		public string HelpFileName = "";
		public string DeviceIdString = "";
		public int m_NrOfUpdates = 0;
		public int m_NrOfHardwareconfigurations = 0;
		/// <summary>
		/// The updates array. The size is limited to MAX_NR_OF_APPFILES (50).
		/// </summary>
		public UpdatesStruct[] m_Updates = new UpdatesStruct[MAX_NR_OF_APPFILES];
		/// <summary>
		/// The hardware configurations array. The size is limited to MAX_NR_OF_HARDWARECONFIGURATIONS (10).
		/// </summary>
		public HardwareconfigurationsStruct[] m_HWConf = new HardwareconfigurationsStruct[MAX_NR_OF_HARDWARECONFIGURATIONS];

		/// <summary>
		/// Initializes a new instance of the <see cref="Update.UpdateConfig"/> class.
		/// </summary>
		public UpdateConfig()
		{
			//Init values 
			for (int i = 0; i < MAX_NR_OF_APPFILES; ++i)
			{
				// All slots are pre-filled, so m_NrOfUpdates, not array length, tells how many
				// entries hold real data.
				m_Updates[i] = new UpdatesStruct(0);
			}
			for (int i = 0; i < MAX_NR_OF_HARDWARECONFIGURATIONS; ++i)
			{
				m_HWConf[i] = new HardwareconfigurationsStruct("");
			}
		}

		/// <summary>
		/// New updates start as pending via the UpdatesStruct constructor.
		/// </summary>
		public enum UPDATE_STATUS
		{
			UPDATE_STATUS_PENDING,
			UPDATE_STATUS_SUCCESS,
			UPDATE_STATUS_ERROR
		}

		public const int MAX_NR_OF_APPFILES = 50;
		public const int MAX_NR_OF_HARDWARECONFIGURATIONS = 10;
		public const int MAX_NR_OF_FW_CONF_FOR_EACH_HW = 10;
		public const int MAX_NR_OF_BOARD_IDS_FOR_EACH_HW = 5;
		public const int MAX_NR_OF_UPDATES_FOR_EACH_FIRMWARE = 10;

		/// <summary>
		/// Bit flags combined in UpdatesStruct.Flags, e.g. a compressed AVR update gives 0x01 |
		/// 0x04 = 0x05.
		/// </summary>
		public const int AVR = 0x01;
		public const int XSVF = 0x02;
		public const int COMPRESS = 0x04;
		public const int FLASH_FILE = 0x08;
	}
}
