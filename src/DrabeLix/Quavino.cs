using System;
using System.Collections;
using System.Collections.Generic;

namespace DrabeLix
{
	/// <summary>
	/// Output digits are always lowercase. GetHex accepts both cases on input.
	/// </summary>
	internal static class HexEncoding
	{
		private static char[] HexToAscii = {
			'0', '1', '2', '3', '4',
			'5', '6', '7', '8', '9',
			'a', 'b', 'c', 'd', 'e', 'f' };

		/// <summary>Convert a byte value to an ASCII string of two characters with the hexadecimal value</summary>
		/// <param name="val">The byte to convert</param>
		/// <param name="szAscii">The ASCII string</param>
		public static void Hex2Ascii (byte val, char[] szAscii, int offset)
		{
			// The high nibble comes first, so 0x3C becomes '3','c'. The caller must provide two
			// slots starting at offset.
			szAscii [offset] = HexToAscii [(val & 0xf0) >> 4];
			szAscii [offset + 1] = HexToAscii [(val & 0x0f)];
		}

		/// <summary>Convert a byte value to an ASCII string of two characters with the hexadecimal value</summary>
		/// <param name="val">The byte to convert</param>
		/// <returns>The ASCII string</returns>
		public static string Hex2String (byte val)
		{
			string szAscii = new string (HexToAscii[(val & 0xf0) >> 4], 1);
			szAscii += HexToAscii[(val & 0x0f)];
			return szAscii;
		}


		/// <summary>Get the numerc value of the hex char.</summary>
		/// <param name="Val">The hex char to convert</param>
		/// <returns>The numeric value of the hex char or 0 for undefined char</returns>
		public static byte GetHex (char Val)
		{
			// Any non-hex character decodes as 0, so "zz" cannot be told apart from "00".
			if ((Val >= '0') && (Val <= '9')) {
				// is a digit from 0 .. 9
				return (byte)(Val - '0');
			}

			if ((Val >= 'a') && (Val <= 'f')) {
				// is a digit from 0 .. f
				return (byte)(Val - 'a' + 10);
			}

			if ((Val >= 'A') && (Val <= 'F')) {
				// is a digit from 0 .. F
				return (byte)(Val - 'A' + 10);
			}

			// error, no hexadecimal
			return 0;
		}


		/// <summary>Convert an ASCII string of two characters with a hexadecimal value to a numerical one</summary>
		/// <param name="szVal">The ASCII string</param>
		/// <returns>The converted value</returns>
		public static byte Ascii2Hex (char[] szVal, int offset)
		{
			// The first character supplies the high nibble, so "3c" gives 0x3C.
			byte Val = (byte)(GetHex (szVal [offset]) << 4);

			Val |= GetHex (szVal [offset + 1]);
			return Val;
		}

		/// <summary>Find the message terminator and return the length of the message</summary>
		/// <param name="msg">The message characters</param>
		/// <param name="offset">The start of the message</param>
		/// <returns>The length of the string </returns>
		public static int GetMsgLength (char[] msg, int offset)
		{
			int count = 0;

			// Stops at CR, LF, NUL or the end of the array, so an offset that sits on a terminator
			// gives 0.
			while (offset + count < msg.Length && msg[offset + count] != '\r' && msg[offset + count] != '\n' && msg[offset + count] != 0) {
				++count;
			}

			return count;
		}

		/// <summary>
		/// Unlike the char[] overload, this one does not look for terminators. It counts every
		/// remaining character.
		/// </summary>
		public static int GetMsgLength (string msg, int offset)
		{
			return msg.Length - offset;
		}
	}

/// <summary>
/// Insert runs on the producing side and Get on the consuming side. The manual-reset event wakes a
/// waiting Get.
/// </summary>
internal class MsgQueue
{
	private bool loop;
	private Queue RecvQueue = new Queue();
	private System.Threading.ManualResetEvent RecvEvent = new System.Threading.ManualResetEvent(false);



	public void Insert (string msg)
	{
		// Empty strings are neither stored nor signalled.
		if (msg.Length > 0) {
			lock (RecvQueue) {
				// When more than 1000 messages are held, the oldest one is dropped first, so the
				// queue never holds more than 1001.
				if (RecvQueue.Count > 1000) {
					RecvQueue.Dequeue ();
				}
				RecvQueue.Enqueue (msg);
			}
			// The event stays set until Get resets it, so a message inserted before Get starts
			// waiting is not missed.
			RecvEvent.Set ();
		}
	}

	/// <summary>Read the next message from incoming queue.</summary>
	/// <returns>True if a message was available, false if none has arrived within the given timeout range</returns>
	public bool Get (int timeout, out string msg)
	{
		msg = "";

		// Get sets the flag on entry, so a Stop issued before Get starts has no effect.
		loop = true;

		while (loop == true) {

			lock (RecvQueue) {
				if (RecvQueue.Count > 0) {
					msg = (string)RecvQueue.Dequeue ();
					return true;
				}
			}
			// The timeout starts over on every wake. Stop takes effect only after the current wait
			// returns, and then Get returns false.
			if (RecvEvent.WaitOne (timeout, false)) {
				// is the event set ?
				RecvEvent.Reset ();
			} else
				return false;
		}
		return loop;
	}
	public void Stop()
	{
		loop = false;
	}
}
}
