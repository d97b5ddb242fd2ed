using System;
using System.IO.Ports;

using DrabeLix;

namespace DeviceControl
{
	/// <summary>
	/// Summary description for serialDevicePort.
	/// </summary>
	public class serialDevicePort : ICommunicationInterface
	{
		private static serialDevicePort _instance = null;

		private SerialPort serialPort;
		private string com_port = null;
		private int baudrate = 0;

		static System.Threading.ManualResetEvent hRecvdDataEvent = new System.Threading.ManualResetEvent (false);

		private serialDevicePort ()
		{
			serialPort = new System.IO.Ports.SerialPort ();
		}

		private serialDevicePort (int ComPort)
		{
			this.ComPort = ComPort;
			serialPort = new System.IO.Ports.SerialPort ();
		}



		/// <summary>
		/// Created lazily with no port. Set ComPort and BaudRate before openPort.
		/// </summary>
		public static serialDevicePort Instance {
			get {
				if (_instance == null) _instance = new serialDevicePort ();
				return _instance;
			}
		}


		public int Timeout
		{
			get {	return serialPort.ReadTimeout;}
			set {	serialPort.ReadTimeout = value;}
		}

		private void setSerialParams ()
		{
			// A baud rate of 0 means unset and selects 57600.
			if (baudrate == 0) {
				serialPort.BaudRate = 57600;	// use 19200, 9600, 38400, 57600, 115200
			}
			else {
				serialPort.BaudRate = baudrate;	// use 19200, 9600, 38400, 57600, 115200
			}

			// lines that are not needed for control
			serialPort.RtsEnable = false;
			serialPort.DtrEnable = false ;

			// standard communications protocol werte
			serialPort.Handshake = Handshake.None;
			serialPort.Parity = Parity.None;
			serialPort.DataBits = 8; // 7, 8
			serialPort.StopBits = StopBits.One; // StopBits.One, StopBits.Two

			// This defines \r\n as the new line terminator
			serialPort.NewLine = "\r\n";

			// This defines how long a communications may take
			serialPort.ReadTimeout = 60000;
		}

		public bool openPort ()
		{
			try {
				if (com_port == null) {
					// Falls back to COM1 when no port was set.
					com_port = string.Format ("COM{0:d}", 1);
				}

				serialPort.PortName = com_port;
				// Parameters are applied on each open, so BaudRate changes take effect at the next
				// open.
				setSerialParams ();
				serialPort.Open ();
			}
			catch (Exception) {
				// Any failure to open, such as a missing or busy port, is reported as false.
				return false;
			}
			return true;
		}

		public bool open ()
		{
			return openPort ();
		}

		public void closePort ()
		{
			if (serialPort.IsOpen == true) {
				serialPort.Close ();
			}
		}

		public void close ()
		{
			closePort ();
		}

		private static void OnDataReceived (object sender, SerialDataReceivedEventArgs args)
		{
		}

		private int ReadAnswer ()
		{
			// Starting with '\n' forces at least one read. Leftover CR/LF bytes are skipped, and
			// -1 is returned after a 3 s timeout. The caller's Timeout is restored.
			int b = '\n'; // without the char, CR and LF are not recognized
			int timeout = serialPort.ReadTimeout;

			// wait for end of line (allow double \n for the rare case CR+LF are not recognized)
			while (b == '\n' || b == '\r') {
				try {
					serialPort.ReadTimeout = 3000;
					b = serialPort.ReadByte ();
				}
				catch (TimeoutException) {
					serialPort.ReadTimeout = timeout;
					return -1;
				}
			}
			serialPort.ReadTimeout = timeout;
			return	b;
		}

		/// <summary>Read a line until the next end-of-line.</summary>
		/// <param name="timeout">The read timeout in milliseconds</param>
		/// <returns>Returns the line read or an empty string on timeout</returns>
		public string ReadLine (int timeout)
		{
			string line = null;
			try {
				serialPort.ReadTimeout = timeout;
				// The returned line excludes the "\r\n" terminator. A timeout gives "".
				line = serialPort.ReadLine ();
			}
			catch (TimeoutException) {
				return "";
			}
			return line;
		}


		public string ReadLine ()
		{
			string line = null;
			int timeout = serialPort.ReadTimeout;
			try {
				// On a 3 s timeout the result is null. Other exceptions propagate. The caller's
				// Timeout is restored.
				serialPort.ReadTimeout = 3000;
				line = serialPort.ReadLine ();
			}
			catch (TimeoutException)
			{}
			finally {
				serialPort.ReadTimeout = timeout;
			}

			return line;
		}

		// -----------------------------


		private string ConvertByte (int b)
		{
			string msg = "";

			// 0xBB maps to a fixed string, and every other byte maps to the char with the same
			// code.
			switch (b) {
				case 0xbb:
					msg = "…";
					break;

				default:
					msg += Convert.ToChar (b);
					break;
			}

			return msg;
		}

		public string ReadLineConvertBytes (int timeout)
		{
			string line = "";
			try {
				serialPort.ReadTimeout = timeout;
				while (true) {
					int b = serialPort.ReadByte ();
					line += ConvertByte (b); // without the char, CR and LF are not recognized
					if (b == '\n')
						break;
				}
			}
			catch (Exception) {
				// Any error, including a timeout, returns the characters collected so far.
				return line;
			}
			// Strips a trailing "\r\n" or "\n". A lone "\n" is returned unchanged.
			if (line.Length > 1) {
				if (line[line.Length - 2] == '\r')
					return line.Substring (0, line.Length - 2);
				else
					return line.Substring (0, line.Length - 1);
			}
			else
				return line;
		}
		// -----------------------------

		private bool isReverseByteOrder (short chip_id)
		{
			// A chip_id below 20 selects the alternate header and reversed byte order.
			return (chip_id < 20) ;			// we use this mode for tdc serial hardware directly
		}

		private string bufferHeader (char msg, short chip_id, byte chip_no, ushort reg_no, byte len)
		{
			string buffer;

			// With chip_id 25, reg 0x1A and len 4 the header is "W2501a4". With chip_no 3 and
			// chip_id 7 it is "WI030701a4". A len above 9 takes two digits.
			if (isReverseByteOrder (chip_id) == false)
				buffer = msg + string.Format ("{0:d2}{1:x3}", chip_id, reg_no) + NumericCoding.encode_base_64 (len) ;
			else
				buffer = msg + string.Format ("I{0:d2}{1:d2}{2:x3}{3:d1}", chip_no, chip_id, reg_no, len) ;

			return buffer;
		}

		private sbyte bufferIndex (short chip_id, byte len, sbyte K)
		{
			// In reversed order, value[len-1] goes on the wire first.
			if (isReverseByteOrder (chip_id) == true)
				return (sbyte)(len - 1 - K) ;
			else
				return K ;
		}

		public bool setReg (short chip_id, byte chip_no, ushort reg_no, byte len, byte[ ] value)
		{
			// set registers
			string buffer = bufferHeader ('W', chip_id, chip_no, reg_no, len);

			for (sbyte K = 0; K < len; K++) {
				// Each byte is sent as two lowercase hex digits.
				buffer += string.Format ("{0:x2}", value[bufferIndex(chip_id, len, K)]);
			}

			serialPort.WriteLine (buffer);

			// The device acknowledges with 'A'. Any other byte or a timeout (-1) gives false.
			if (ReadAnswer () == 'A')
				return true;
			else
				return false;
		}


		public void WriteLine (string text)
		{
			serialPort.WriteLine (text);
		}

		public void Write (byte[ ] buffer, int offset, int count)
		{
			serialPort.Write (buffer, offset, count);
		}

		public void Write (byte[ ] buffer, int count)
		{
			Write (buffer, 0, count) ;
		}

		public int Read (byte[ ] buffer, int count)
		{
			try {
				// Any exception, including a timeout, is reported as 0 bytes read.
				return serialPort.Read (buffer, 0, count);
			}
			catch (Exception) {
				return 0 ;
			}
		}

		private bool TryHexParse (string hex_str, out byte hex_value)
		{
			short value = 0;
			// Only the first two characters are parsed, and an empty string fails.
			bool parse_result = (hex_str != string.Empty &&
				short.TryParse (hex_str.Substring (0, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out value));
			hex_value = (byte)value;
			return parse_result;
		}

		public bool getReg (byte chip_id, byte chip_no, ushort reg_no, byte len, byte[ ] value)
		{
			// read registers
			string buffer = bufferHeader ('R', chip_id, chip_no, reg_no, len);
			int header_len = buffer.Length;
			serialPort.WriteLine (buffer);
			string line = ReadLine ();
			// ReadAnswer leaves the line end of its answer behind.
			while (line == "")
				line = ReadLine ();
			if (line != null) {
				// The reply must echo the request header and then carry exactly 2*len hex digits,
				// such as "R2501a4" plus 8 digits for len 4.
				if (len <= value.Length && line.Length == header_len + 2 * len && line.Substring(0,header_len) == buffer.Substring(0,header_len)) {
					for (sbyte K = 0; K < len; K++) {
						if (TryHexParse (line.Substring (header_len + 2 * K, 2), out value[bufferIndex(chip_id, len,  K)]) == false)
							return false;
					}
					return true;
				}
			}
			return false;
		}

		public int ComPort {
			set {
				com_port = string.Format ("COM{0:d}", value);
			}
		}

		public int BaudRate {
			set {
				baudrate = value;
			}
		}
	}
}
