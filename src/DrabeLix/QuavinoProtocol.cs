/*
 * Implements a line-based command and answer protocol over one shared ICommunicationInterface. A
 * single static receive thread (RecvProc) reads lines from the port. It uses each line's
 * two-character address to pick the MsgQueue of a started instance from a static table. Each
 * started instance runs two threads: MsgRecvProc wakes the command waiting for an acknowledgment,
 * calls registered telegram handlers, or passes the line to RecvQueue, and SendProc writes queued
 * telegrams and retries until acknowledged. The public Cmd methods format a telegram, queue it and
 * then block on RecvQueue for the next answer line, so Start must succeed before any command and
 * Stop unregisters the instance.
 */
namespace DrabeLix
{
  using DeviceControl;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Text;
  using System.Threading;
  
    /// <summary>
    /// Instances share the static port, receive thread, routing table and default address, while
    /// each instance owns its own address, send queue, events and worker threads. The constructor
    /// overwrites the static port, so every instance uses whichever interface was passed most
    /// recently.
    /// </summary>
    public class QuavinoProtocol : IDisposable
    {
      // global defines
      // length of a single flash file write message without RLE data string
      private const int FLASH_FILE_MAX_SEND_LENGTH = 42;
      // maximum length of a received message without RLE data string
      private const int FLASH_FILE_ANSWER_BUFFER_LENGTH = 32;
      // maximum number of bytes encoded by RLE data string
      private const int FLASH_FILE_MAX_PAYLOAD = 32;
      // Retry Timeout in ms after sending a command
      private const int DefaultSendRetryTimeout = 1000;

      // length of an encoded communication id
      private const int CommIDLen = 2;
      // length of an encoded communication address
      private const int CommAddrLen = 2;
      // number of bits used for the subaddress in a communication id
      private const int CommIDSubAddrLen = 2;

      // global constants
      public static string NewLineStr = "\r\n";
      /// <summary>
      /// Single-character strings; AckStr[0] is the value compared against SendObj.CmdResult in
      /// MsgRecvProc and SendProc to decide whether a telegram was accepted.
      /// </summary>
      public static string AckStr = "A";
      public static string NAckStr = "N";
      private const char ACK = 'A';
      private const char NACK = 'N';

      // global variables
      public static LogMsgHandler logHandler = null;
      /// <summary>
      /// Maps the two-character CommIdBase64 of each started instance to that instance's receive
      /// queue. Start adds entries and Stop removes them, and RecvProc reads the table to route
      /// lines, always under a lock on the table. Because it is sorted, RecvProc's fallback loop
      /// picks the queue with the lowest key under the default string comparer.
      /// </summary>
      private static SortedDictionary<string, MsgQueue> recvQueueTable = new SortedDictionary<string, MsgQueue>();
      /// <summary>
      /// Set by RecvProc once it is running; Start spins on it, and Stop clears it when the last
      /// instance shuts down.
      /// </summary>
      private static bool bRecvStarted = false;
      /// <summary>
      /// Counts instances that have started a MsgRecvProc thread; Stop decrements it and shuts down
      /// the shared receive thread when it reaches zero.
      /// </summary>
      private static int MsgRecvTaskCount = 0;
      /// <summary>
      /// Loop condition of RecvProc; true from the first successful Start until the last Stop, and
      /// also the guard that opens the port only once.
      /// </summary>
      private static bool bProtocolStarted = false;
      private static Thread RecvTask = null;
      /// <summary>
      /// Port shared by all instances; set by the constructor, opened by the first Start, read by
      /// RecvProc, written by SendProc and by SendCommand's raw-byte branch.
      /// </summary>
      private static ICommunicationInterface ComObj;

      // local types
      public enum ComDevices
      {
        PCConfDev,       // reserved
        VSwitchQuadDev,  // Video Quad Device VCS-V-Quad or VM-QR
        VMatchMainDev,   // VM-X2x2 in extended mode with QuadBoardMk2
        VMatchC9,        // C9 board type VM-X2x2
        DeviceUnkown     // reserved, undefined in PC software
      }

      /// <summary>
      /// Receives each "Rx:", "Tx:" and "Debug:" text from LogMsg, called from whichever thread
      /// produced it.
      /// </summary>
      public delegate void LogMsgHandler(string param);

      /// <summary>
      /// Called with the number of bytes transferred so far: WriteFlashFile passes bytes consumed
      /// from the input, ReadFlashFile bytes decoded into the output.
      /// </summary>
      public delegate void ProgressHandler(int progress);

      /// <summary>
      /// An address is shifted left by CommIDSubAddrLen (2) bits and combined with a subaddress in
      /// DevCommAddr.COMM_ID to form the 16-bit communication id.
      /// </summary>
      public enum CommIDAddrs
      {
        COMM_ID_ADDR_NONE = 0,
        /// <summary>
        /// The local value is the same as none; FormatMsg adds no address header for it and
        /// RemoveHeader never strips one for an instance at this address.
        /// </summary>
        COMM_ID_ADDR_LOCAL = COMM_ID_ADDR_NONE,
        COMM_ID_ADDR_VCS = 1,
        COMM_ID_ADDR_SETUP = 3,
        // Address code field for devices
        COMM_ID_ADDR_VSQ = 5, // hex 01 01, it is VSQ1
        COMM_ID_ADDR_VMATCH_CONTROL = 0x06,
        // Address code for VM-X2x2 main device with QuadBoardMk2
        COMM_ID_ADDR_V_MATCH_MAIN = 0x220, // hex 02 20, it is VM-X2x2
        // Address code for VM-X2x2 C9 device
        COMM_ID_ADDR_V_MATCH_C9 = 0x07, // hex 00 07, it is C9 for VM-X2x2
      }

      /// <summary>
      /// Only two bits are reserved for the subaddress, so valid values are 0 to 3; several names
      /// deliberately share 0 and 1.
      /// </summary>
      public enum CommIDSubaddrs
      {
        COMM_ID_SUBADDR_LOCAL = 0,
        COMM_ID_SUBADDR_VCS = COMM_ID_SUBADDR_LOCAL,
        COMM_ID_SUBADDR_VMATCH_CONTROL = 0,
        COMM_ID_SUBADDR_VSQ_V = 0,
        COMM_ID_SUBADDR_VSQ_K = 1,
        // Address for VM-X2x2 mainboard
        COMM_ID_SUBADDR_V_MATCH_BOARD_A = 0, // hex 00, board A of VM-X2x2
        COMM_ID_SUBADDR_V_MATCH_BOARD_B = 1, // hex 01, board B of VM-X2x2
        // Address for VM-X2x2 daughter board
        COMM_ID_SUBADDR_V_MATCH_C9_BOARD_A = 0, // hex 00, C9 board plugged to board A at VM-X2x2
        COMM_ID_SUBADDR_V_MATCH_C9_BOARD_B = 1  // hex 01, C9 board plugged to board B at VM-X2x2
      }

      /// <summary>
      /// CmdToStr maps each id to its text prefix. Ids below SwitchExternId are sent as text
      /// telegrams, and SwitchExternId alone is written as a raw byte by SendCommand.
      /// </summary>
      public enum CmdIds
      {
        AckId = 0,
        NAckId,
        ConfigureDeviceId,
        ReadRegId,
        WriteRegId,
        QueryDeviceTypeId,
        QueryVBoardVersion,
        QueryC9Version,

        GetC9PresetsId,
        ActivatePresetId,

        SendLineId,

        WriteFlashId,
        ReadFlashId,
        EndFlashUpdateId,

        QueryEepromLayoutVersion,

        ReadDeviceConfigurationId,
        WriteDeviceConfigurationId,
        WriteOSDSnapshotId,

        QuerySerialNumber,
        ProgSerialNumber,

        /// <summary>
        /// Its numeric value matters: SendCommand writes this value itself as the single
        /// transmitted byte.
        /// </summary>
        SwitchExternId = 0xa5
      }

      // VCS setup protocol commands
      public delegate bool TelegramHandler(string MsgStr);

      /// <summary>
      /// One queued outgoing telegram. With a handler, SendProc reads the answer itself and passes
      /// it on; without one, MsgRecvProc records the reply in CmdResult and sets waitEvent so
      /// SendProc can stop retrying.
      /// </summary>
      private class SendObj
      {
        public TelegramHandler handler;
        public string data;
        public int timeout;
        public ManualResetEvent waitEvent;
        /// <summary>
        /// Starts as '\0', which IsCmdAck rejects, so a telegram that never got an 'A', 'N' or 'U'
        /// reply produces no synthetic answer after its retries run out.
        /// </summary>
        public char CmdResult;
        public bool AnswerRequired;
      }

      /// <summary>
      /// Milliseconds SendProc waits per attempt for an acknowledgment; SendCommandAndWaitForAnswer
      /// also waits twice this long for an answer by default. The configuration and snapshot
      /// transfers raise it temporarily and set it back to DefaultSendRetryTimeout, not to the
      /// earlier value.
      /// </summary>
      public int SendRetryTimeout
      {
        get
        {
          return this.sendRetryTimeout;
        }
        set
        {
          this.sendRetryTimeout = value;
        }
      }

      /// <summary>
      /// Restores the per-attempt wait to 1000 ms, which makes the default answer wait 2000 ms.
      /// </summary>
      public void ResetSendRetryTimeout()
      {
        this.sendRetryTimeout = DefaultSendRetryTimeout;
      }

      /// <summary>
      /// Set by Start; it is the source in every formatted header, the key of this instance in
      /// recvQueueTable and the address RemoveHeader compares against, so it is null until Start
      /// runs.
      /// </summary>
      private DevCommAddr OwnCommAddr;
      /// <summary>
      /// Only its CommIdAddr is read, in RemoveHeader, to tell whether this instance runs at the
      /// headerless local address.
      /// </summary>
      private DevCommAddr LocalCommAddr = new DevCommAddr("Local", CommIDAddrs.COMM_ID_ADDR_NONE, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL);

      // Device Communications   
      private int SendRetryCount = 2;
      /// <summary>
      /// Queue the blocking command methods read answers from through RecvTelegram. MsgRecvProc
      /// fills it with lines no handler consumed, SendProc adds a synthetic 'N' or 'U' after failed
      /// retries, and Stop inserts an empty entry.
      /// </summary>
      private MsgQueue RecvQueue = new MsgQueue();
      /// <summary>
      /// Created by Start and registered in recvQueueTable; RecvProc inserts raw lines with their
      /// headers and MsgRecvProc consumes them.
      /// </summary>
      private MsgQueue MyRecvQueue = null;
      private Thread MsgRecvTask = null;
      /// <summary>
      /// Loop condition of SendProc and MsgRecvProc; Stop clears it before waking both threads so
      /// they leave their loops.
      /// </summary>
      private bool bInstanceRunning;
      /// <summary>
      /// Telegram SendProc is currently writing; MsgRecvProc reads it without a lock to match
      /// replies, and SendProc sets it to null between telegrams.
      /// </summary>
      private SendObj PendingCmd;

      /// <summary>
      /// Maps a header of up to three characters to a handler; SearchAndCallHandler checks every
      /// incoming line against it before the line can reach RecvQueue.
      /// </summary>
      private Dictionary<string, TelegramHandler> handlerTable = new Dictionary<string, TelegramHandler>();

      /// <summary>
      /// Only stores the interface in the static field; nothing is opened until Start, and a later
      /// construction replaces the port for all existing instances.
      /// </summary>
      public QuavinoProtocol(ICommunicationInterface ComObj)
        {

          QuavinoProtocol.ComObj = ComObj;

        }
      /// <summary>
      /// Start first replaces the address and the static DefaultCommAddress (the same address with
      /// subaddress 0). The first successful call opens the port and starts RecvProc, then this
      /// instance's queue is registered and its two threads start. It returns false when the port
      /// fails to open or the address is already registered; no thread of this instance starts
      /// then, but OwnCommAddr and MyRecvQueue have already been replaced.
      /// </summary>
      public bool Start(DevCommAddr SrcCommAddr)
        {

            OwnCommAddr = SrcCommAddr;

            // Set a valid destination id
            DefaultCommAddress = new DevCommAddr(SrcCommAddr.DevCommName, SrcCommAddr.CommIdAddr, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL);

            // Only the first instance opens the port; later instances reuse the running receive
            // thread.
            if (!bProtocolStarted)
            {
                if (!ComObj.open())
                {
                    return false;
                }

                // open the serial transformation task
                bProtocolStarted = true;
                // The receive thread is static and shared; Start polls every 20 ms until RecvProc
                // sets bRecvStarted, so the queue is registered only after the reader runs.
                RecvTask = new Thread(new ThreadStart(RecvProc));
                RecvTask.Start();
                // ensure it is running
                while (!bRecvStarted) 
                { 
                    Thread.Sleep(20);
                }
            }

            // A fresh queue per Start; it is registered only when no other instance already owns
            // the same two-character id.
            MyRecvQueue = new MsgQueue();

            lock (recvQueueTable)
            {
                if (!recvQueueTable.ContainsKey(SrcCommAddr.CommIdBase64))
                {
                    recvQueueTable[SrcCommAddr.CommIdBase64] = MyRecvQueue;
                }
                else
                {
                    return false;
                }
            }

            // Must be set before the threads start, because both worker loops exit at once while
            // it is false.
            bInstanceRunning = true;

            SendTask = new Thread(new ThreadStart(SendProc));
            SendTask.Start();

            MsgRecvTask = new Thread(new ThreadStart(MsgRecvProc));
            MsgRecvTask.Start();
            // Incremented without a lock; Stop relies on it to know whether this instance started
            // a MsgRecvProc.
            MsgRecvTaskCount++;

            return true;
        }
      /// <summary>
      /// Shutdown order matters: the running flag is cleared first, then SendEvent wakes SendProc
      /// from its wait and an empty entry is inserted into RecvQueue for any reader waiting on it.
      /// Joins use short limits (200, 500 and 300 ms), and every exception is swallowed, so Stop
      /// returns even when a thread has not finished.
      /// </summary>
      public void Stop()
        {
            try
            {
                bInstanceRunning = false;
                SendEvent.Set();
                QueueRecvTelegram("");

                // SendProc sees bInstanceRunning false after SendEvent wakes it; the 200 ms limit
                // keeps Stop from hanging on a blocked write.
                SendTask.Join(200);

                lock (recvQueueTable)
                {
                    if (recvQueueTable.ContainsKey(OwnCommAddr.CommIdBase64))
                    {
                        recvQueueTable.Remove(OwnCommAddr.CommIdBase64);
                    }
                }

                // Skipped for an instance whose Start failed before its threads were created.
                if (MsgRecvTaskCount > 0)
                {
                    // free threads waiting for events non-blocking
                    MyRecvQueue.Stop();

                    MsgRecvTaskCount--;
                    if (MsgRecvTask.IsAlive) MsgRecvTask.Join(500);

                    // The last instance clears both static flags so RecvProc leaves its loop at
                    // its next check, and a later Start opens the port again. The port is closed
                    // only when the receive thread was still alive at the check.
                    if (MsgRecvTaskCount == 0)
                    {
                        bRecvStarted = false;
                        if (bProtocolStarted)
                        {
                            bProtocolStarted = false;

                            if (RecvTask.IsAlive)
                            {
                                RecvTask.Join(300);

                                if (RecvTask.IsAlive)
                                {
                                }

                                ComObj.close();
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }
      /// <summary>
      /// Allows one handler per header: registering a second handler for the same header returns
      /// false and keeps the first. Headers longer than three characters never match, because
      /// SearchAndCallHandler tries at most three.
      /// </summary>
      public bool RegisterTelegramHandler(string MsgHeader, TelegramHandler handler)
        {

            lock (handlerTable)
            {
                if (!handlerTable.ContainsKey(MsgHeader))
                {
                    handlerTable[MsgHeader] = handler;
                    return true;
                }
                return false;
            }

        }
      /// <summary>
      /// Removes whatever handler is registered for the header; the handler argument is not
      /// compared.
      /// </summary>
      public bool UnregisterTelegramHandler(string MsgHeader, TelegramHandler handler)
        {

            lock (handlerTable)
            {
                if (handlerTable.ContainsKey(MsgHeader))
                {
                    handlerTable.Remove(MsgHeader);
                    return true;
                }
                return false;
            }

        }
      public void DisableSendRetry()
        {
            // The send message is attempted once without retries. If this attempt fails, the sending thread is blocked for a period set in SendRetryTimeout.
            this.SendRetryCount = 1;
        }
      /// <summary>
      /// Queued with AnswerRequired false, so SendProc writes it once and moves on without waiting
      /// for a reply.
      /// </summary>
      public void SendAck()
        {

            string TxStr = FormatMsg(DestCommAddr, CmdIds.AckId, "");
            QueueSendTelegram(TxStr, 0, null, false);

        }
      public void SendNAck()
        {

            string TxStr = FormatMsg(DestCommAddr, CmdIds.NAckId, "");
            QueueSendTelegram(TxStr, 0, null, false);

        }
      /// <summary>
      /// SwitchExternId takes the raw-byte branch of SendCommand, so the single byte is written
      /// straight to the port, bypassing the send queue, formatting and retries. The method then
      /// waits on RecvQueue and returns true only for the exact answer "ALLCMDEXTSWITCHED".
      /// </summary>
      public bool CmdSwitchKBoardExtern()
        {

            string RxStr;
            string Data = "";

            if (SendCommandAndWaitForAnswer(DestCommAddr,
                                            CmdIds.SwitchExternId,
                                            Data, out RxStr))
            {
                if (RxStr == "ALLCMDEXTSWITCHED") return true;
            }

            return false;

        }
      /// <summary>
      /// With no handler, it blocks and returns true for any answer line. With a handler, it
      /// returns true as soon as the telegram is queued, and SendProc later passes the next
      /// RecvQueue line to the handler or retries when none arrives within timeout.
      /// </summary>
      public bool CmdKeyboardEvent(string KeyData, int timeout, TelegramHandler handler)
        {

            // Sent as ConfigureDevice, so the telegram reads "CDK" followed by the key data, after
            // an address header when the destination is not local.
            KeyData = "K" + KeyData;

            if (handler == null)
            {
                // wait for answer
                string answer;
                return SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.ConfigureDeviceId, KeyData, out answer);
            }
            else
            {
                return SendCommand(DestCommAddr, CmdIds.ConfigureDeviceId, KeyData,
                                   timeout, handler, true);
            }
        }

      /// <summary>
      /// Switches the destination for every later command. For a local destination it first sends
      /// the raw extended-mode switch. It then closes any open display ("CDX") and sends "CDRM", or
      /// "CDRT" for the test display. The open request is queued without reading its answer, so
      /// that answer goes to RecvQueue for the next reader; the result is always false with both
      /// sizes 0.
      /// </summary>
      public bool CmdOpenDeviceOSD(DevCommAddr dest, bool bTestOSD, out int heigth, out int width)
        {
            // OSD display requested
            string MsgStr;

            if (!bTestOSD)
            {
                MsgStr = "RM";
            }
            else
            {
                MsgStr = "RT";
            }

            // DestCommAddr is an instance field, so this changes the target of all later Cmd
            // methods until SetDestCommAddr or another open.
            DestCommAddr = dest;

            if (DestCommAddr.CommIdAddr == CommIDAddrs.COMM_ID_ADDR_NONE)
            {
                // connected to single device, switch into extended mode 
                CmdSwitchKBoardExtern();
            }

            CmdCloseDeviceOSD();

            // return size  
            heigth = width = 0;
            // tell the device to display/request the OSD table
            SendCommand(DestCommAddr, CmdIds.ConfigureDeviceId, MsgStr);
            return false;
        }

      /// <summary>
      /// Sends "CDX" and treats any answer line as success; the content is not checked.
      /// </summary>
      public bool CmdCloseDeviceOSD()
        {
            // on screen display
            string RxStr;

            if (SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.ConfigureDeviceId, "X",
                                            out RxStr))
            {
                return true;
            }
            return false;
        }

      /// <summary>
      /// The loop body runs once, because retry++ &lt; 1 holds only for retry 0. The device must
      /// answer "A" followed by the "MTDT" prefix and a type code. With useLocalAddr the query is
      /// sent without an address header. On failure the result is false and DeviceType stays
      /// VSwitchQuadDev.
      /// </summary>
      public bool CmdGetDeviceType(out ComDevices DeviceType, int timeout, bool useLocalAddr)
        {
            // get the device type
            string RxStr = "";
            int retry = 0;
            DeviceType = ComDevices.VSwitchQuadDev;
            while (retry++ < 1)
            {
                if (SendCommandAndWaitForAnswer(
                  useLocalAddr ? new DevCommAddr("local", CommIDAddrs.COMM_ID_ADDR_NONE, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL) : DestCommAddr,
                  CmdIds.QueryDeviceTypeId,
                  "", out RxStr)
                 )
                {
                    // "AMTDTVMA" maps to VMatchMainDev and "AMTDTVM9" to VMatchC9. Any other
                    // "AMTDT" reply yields DeviceUnkown but still returns true.
                    if (RxStr.Length > 1 && RxStr.StartsWith("AMTDT"))
                    {
                        if (RxStr.Equals("AMTDTVSQ"))
                        {
                            DeviceType = ComDevices.VSwitchQuadDev;
                        }
                        else if (RxStr.Equals("AMTDTVMA"))
                        {
                            DeviceType = ComDevices.VMatchMainDev;
                        }
                        else if (RxStr.Equals("AMTDTVM9"))
                        {
                            DeviceType = ComDevices.VMatchC9;
                        }
                        else
                        {
                            DeviceType = ComDevices.DeviceUnkown;
                        }
                        return true;
                    }
                    // give the microcontroller time to establish a link, if USB was plugged and could not handshake
                    Thread.Sleep(500);
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("Device type unknown");
                }
            }
            return false;
        }

      /// <summary>
      /// Expects "A" + "MTVV" + firmware version + "/" + boot loader version; for example
      /// "AMTVV312/105" gives Version "312" and BootLdrVersion "105". Version is cleared on entry,
      /// while BootLdrVersion changes only on success.
      /// </summary>
      public bool CmdGetVBoardVersion(ref string Version, ref string BootLdrVersion, int timeout)
        {
            string RxStr = "";

            // get the IO Board Version
            Version = "";

            if (SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.QueryVBoardVersion,
                                            "", out RxStr))
            {
                if (RxStr.Length > 0)
                {
                    string FwPattern = 'A' + CmdToStr(CmdIds.QueryVBoardVersion);
                    if (RxStr.StartsWith(FwPattern))
                    {
                        RxStr = RxStr.Substring(FwPattern.Length);
                        // Exactly one '/' is required; an answer with none or several returns
                        // false and leaves Version empty.
                        string[] versions = RxStr.Split('/');
                        if (versions.Length != 2) {
                          return false;
                        }
                        Version = versions[0];
                        BootLdrVersion = versions[1];
                        return true;
                    }
                }
            }
            return false;
        }

      /// <summary>
      /// Expects "A" + "MTEL" followed by the version; version stays 0 unless the prefix matches.
      /// </summary>
      public bool CmdGetEepromLayoutVersion(out byte version, int timeout)
        {
            string RxStr = "";

            version = 0;
      
            // get the EEPROM memory layout version
            if (SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.QueryEepromLayoutVersion,
                                            "", out RxStr))
            {
                if (RxStr.Length > 0)
                {
                    string FwPattern = 'A' + CmdToStr(CmdIds.QueryEepromLayoutVersion);
                    if (RxStr.StartsWith(FwPattern))
                    {
                        RxStr = RxStr.Substring(FwPattern.Length);
                        // The two characters after the prefix are read as one hex byte, the same
                        // pairing ReadFlashFile uses at offsets 0, 2 and 4.
                        version = HexEncoding.Ascii2Hex(RxStr.ToCharArray(), 0);
                        return true;
                    }
                }
            }
            
            return false;
        }

      /// <summary>
      /// Expects "A" + "MTSG" + serial; a bare prefix still returns true with serial left empty.
      /// </summary>
      public bool CmdGetSerialNumber(out string serial, int timeout)
      {
        string answer;
        serial = "";
        if (SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.QuerySerialNumber,
                                        "", out answer))
        {
          if (answer.Length > 0)
          {
            string fwPattern = 'A' + CmdToStr(CmdIds.QuerySerialNumber);
            if (answer.StartsWith(fwPattern))
            {
              answer = answer.Substring(fwPattern.Length);
              if (answer.Length > 0)
              {
                serial = answer;
              }
              return true;
            }
          }
        }

        return false;
      }

      /// <summary>
      /// Sends "MTSS" followed by the serial text and returns true only when the answer starts with
      /// 'A'.
      /// </summary>
      public bool CmdSetSerialNumber(string serial, int timeout)
      {
        string answer;
        if (SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.ProgSerialNumber,
                                        serial, out answer))
        {
          if (answer.Length > 0)
          {
            // A single 'N' or 'U' rejects the serial number.
            return answer[0] == ACK;
          }
        }

        return false;
      }

      /// <summary>
      /// Expects "A" + "MTV9"; everything after the prefix becomes Version, which is cleared on
      /// entry.
      /// </summary>
      public bool CmdGetC9Version(ref string Version, int timeout)
        {
            string RxStr = "";

            // get the C9 Version
            Version = "";
      
            if (SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.QueryC9Version, "", out RxStr))
            {
                if (RxStr.Length > 0)
                {
                    string FwPattern = AckStr + CmdToStr(CmdIds.QueryC9Version);
                    if (RxStr.StartsWith(FwPattern))
                    {
                        Version = RxStr.Substring(FwPattern.Length);
                        return true;
                    }
                }
            }
            return false;
        }
      /// <summary>
      /// The struct is passed by ref, so its fields are filled in place; a failed board query
      /// returns false before the C9 query is sent, leaving C9Version untouched.
      /// </summary>
      public bool CmdGetC9VersionInfo(ref C9VersionInfo VersionInfo, int timeout)
        {
            if (!CmdGetVBoardVersion(ref VersionInfo.IOBoardVersion, ref VersionInfo.BootLdrVersion, timeout))
            {
                return false;
            }
            return CmdGetC9Version(ref VersionInfo.C9Version, timeout);
        }
      public bool CmdActivatePreset(int preset, int subPreset)
        {
            string RxStr = "";
            // The preset is zero-padded to two digits and the subpreset is appended in decimal;
            // preset 3, subpreset 1 gives "031" and the telegram "PR031".
            string Data = String.Format("{0:D2}{1:D}", preset, subPreset);

            if (!SendCommandAndWaitForAnswer(DestCommAddr,
                                             CmdIds.ActivatePresetId, Data, out RxStr))
            {
                return false;
            }
            else if (RxStr == "U" || RxStr == "N")
            {
                // invalid preset / already active with the same subpreset / preset missing
                return false;
            }

            return true;
        }
      /// <summary>
      /// CmdToStr returns "" for this id, so the query text is sent as is. It waits 8000 ms instead
      /// of the default, reads only the first answer line, and fails only on a timeout or an exact
      /// "U" or "N".
      /// </summary>
      public bool CmdGetC9Presets(string Query)
        {
            string RxStr = "";

            // get device presets
            if (!SendCommandAndWaitForAnswer(DestCommAddr,
                                             CmdIds.GetC9PresetsId, Query, out RxStr, 8000))
            {
                return false;
            }
            else if (RxStr == "U" || RxStr == "N")
            {
                return false;
            }

            return true;
        }
      /// <summary>
      /// Sends the line without a command prefix, because CmdToStr maps SendLineId to "". It
      /// returns true only for the exact answer "A" and hands back whatever line arrived.
      /// </summary>
      public bool SendLine(string line, out string RxStr)
        {
            if (!SendCommandAndWaitForAnswer(DestCommAddr,
                                             CmdIds.SendLineId, line, out RxStr))
            {
                return false;
            }
            else if (RxStr != "A")
            {
                return false;
            }
            else
            {
                return true;
            }
        }
      /// <summary>
      /// Queued without waiting for an answer, so SendProc writes it once; the result is true as
      /// soon as the line is queued.
      /// </summary>
      public bool SendLine(string line)
        {
            if (!SendCommand(DestCommAddr, CmdIds.SendLineId, line,
                             0, null, false))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

      public enum QuadRelease
      {
        isNoDeviceConnected,
        isNoQuadConnected,
        isQuadMk1,
        isQuadMk2,
        isQuadXP
      };

      /// <summary>
      /// Uses the local address with no header. The board version only distinguishes Quad boards:
      /// an empty version or a first character below '3' means Mk1 (for example "21"), '3' means
      /// Mk2 (for example "312"), and any higher character code means XP.
      /// </summary>
      public QuadRelease getQuadRelease()
      {
        ComDevices deviceType;
        if (CmdGetDeviceType(out deviceType, 2000, true))
        {
          if (deviceType == ComDevices.VSwitchQuadDev)
          {
            // Quad board detected, try to detect version of PCB 
            string q_ver = ""; 
            string q_BootLdrVer = "" ;
            // The result of the version query is not checked; q_ver stays empty when it fails,
            // which the test below treats as Mk1.
            CmdGetVBoardVersion(ref q_ver, ref q_BootLdrVer, 2000);
            // Mk1 has two-digit version number, Mk2 has three-digit version number; no version
            // answer also means the old Mk1 firmware
            if (q_ver.Length == 0 || q_ver[0] < '3')
              return QuadRelease.isQuadMk1;
            else if (q_ver[0] == '3')
              return QuadRelease.isQuadMk2;

            return QuadRelease.isQuadXP;
          }
          else
          {
            // No Quad attached
            return QuadRelease.isNoQuadConnected;
          }
        }
        else
        {
          // No device connected
          return QuadRelease.isNoDeviceConnected;
        }
      }

      /// <summary>
      /// The answer must echo the header after one leading character and then carry two hex digits
      /// per byte. For chip_id 5, chip_no 1, reg 0x1a, len 2 the header is "I010501a2" (9
      /// characters), so the answer must be 14 characters long. Characters 10–11 go to value[1] and
      /// 12–13 to value[0], because chips below 20 use reverse byte order.
      /// </summary>
      public bool CmdReadRegister(byte chip_id, byte chip_no, ushort reg_no, byte len, byte[] value)
        {
            // build prefix text
          string Data = bufferHeader(chip_id, chip_no, reg_no, len);

      string RxStr;
      // One character is added for the leading character of the answer before the echoed header.
      int prefixLen = Data.Length + 1/*'A'|'R'*/;

            if (!SendCommandAndWaitForAnswer(DestCommAddr,
                                        CmdIds.ReadRegId, Data, out RxStr) )
            {
                return false;
            }

            else
            {
                if ( RxStr.Length > 0 )
                {
                  // A buffer shorter than len, or an answer of any other length, fails without
                  // writing to value.
                  if (len <= value.Length &&
                      RxStr.Length == prefixLen + 2 * len)
                  {
                    // A parse failure returns false with the earlier bytes already stored in
                    // value.
                    for (sbyte K = 0; K < len; K++)
                    {
                      if (!TryHexParse(RxStr.Substring(prefixLen + 2 * K, 2),
                                       out value[bufferIndex(chip_id, len, K)]))
                        return false;
                    }
                    return true;
                  }
                }

                return false;
            }
        }

      /// <summary>
      /// The data is the same header followed by two lowercase hex digits per byte. For chips below
      /// 20 the bytes are taken from the end of value, so value {0x12, 0x34} with len 2 is sent as
      /// "3412". The result is true only for the exact answer "A".
      /// </summary>
      public bool CmdWriteRegister(short chip_id, byte chip_no, ushort reg_no, byte len, byte[] value)
        {
            string RxStr;

            // build prefix text
            string Data = bufferHeader(chip_id, chip_no, reg_no, len);
            // build hex data text
            for (sbyte K = 0; K < len; K++)
            {
                // bufferIndex reverses the order for chips below 20, matching the order
                // CmdReadRegister stores them in.
                Data += String.Format("{0:x2}", value[bufferIndex(chip_id, len, K)]);
            }
            if (!SendCommandAndWaitForAnswer(DestCommAddr,
                                        CmdIds.WriteRegId, Data, out RxStr) )
            {
                return false;
            }
            else if (RxStr == "A")
            {
                return true;
            }

            return false;
        }

      /// <summary>
      /// All steps are "?W" telegrams. "S" announces the length and the one-character file name,
      /// each "N" carries one RLE chunk and "E" ends the transfer. cancel is passed by ref so
      /// another thread can set it between chunks. A cancelled transfer still sends "E" but returns
      /// false, because progress stays below rest. Empty data sends only "S" and "E" and returns
      /// true.
      /// </summary>
      public bool WriteFlashFile(char name, byte[] data, ProgressHandler handler, ref bool cancel)
        {

            string TxStr, RxStr, RleStr;
            int rest = data.Length;

            // enter flashing mode
            TxStr = "S";
            RxStr = "  ";
      
            // Only the low 24 bits of the length are sent, as three hex bytes from high to low;
            // 1000 bytes become the bytes 0x00, 0x03 and 0xE8.
            TxStr += HexEncoding.Hex2String((byte)((rest & 0x00FF0000) >> 16));
            TxStr += HexEncoding.Hex2String((byte)((rest & 0x0000FF00) >> 8));
            TxStr += HexEncoding.Hex2String((byte)((rest & 0x000000FF)));
      
            TxStr += name;

            // Discards stale lines in RecvQueue until one 500 ms wait brings nothing, so an old
            // reply cannot be taken as the answer to "S"; each empty wait logs "Rx: timeout".
            while (RecvTelegram(out RxStr, 500))
            {
                Thread.Sleep(10);
            }

            if (!SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.WriteFlashId, TxStr, out RxStr))
            {
                return false;
            }
            // A first answer that is not an acknowledgment gets one more chance: the next line
            // within 1000 ms must start with 'A'.
            if (RxStr[0] != 'A')
            {
                if (!RecvTelegram(out RxStr, DefaultSendRetryTimeout) || RxStr[0] != 'A')
                    return false;
            }

            int progress = 0;
            while (progress < rest && ! cancel)
            {
                // The chunk limit passed to the RLE encoder is the smaller of NumericCoding's
                // encoded length for the remaining bytes and FLASH_FILE_MAX_PAYLOAD (32).
                int max_len = Math.Min(NumericCoding.encodedBase64Length(rest - progress),
                                       FLASH_FILE_MAX_PAYLOAD);

                TxStr = "N";

                // The encoder returns how many input bytes the chunk consumed, which advances
                // progress regardless of the encoded string's length.
                int count = RleCompressor.EncodeData(out RleStr, data, progress, (uint)max_len);
                progress += count;

                // An encoded chunk over 32 characters aborts the transfer before sending it, and
                // no "E" is sent.
                if (RleStr.Length > FLASH_FILE_MAX_PAYLOAD)
                {
                    return false;
                }

                TxStr += RleStr;

                if (!SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.WriteFlashId, TxStr, out RxStr))
                {
                    return false;
                }

                if (RxStr[0] != 'A')
                {
                    return false;
                }

                if (handler != null)
                    handler(progress);
            }

            // end mode
            TxStr = "E";
            // "E" is sent after the last chunk and also after a cancel.
            if (!SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.WriteFlashId, TxStr, out RxStr))
            {
                return false;
            }
            else if (RxStr[0] != 'A')
            {
                return false;
            }

            // Pass only, when all logo data has been written
            return progress >= rest;
        }

      /// <summary>
      /// Reads file name through "?R" telegrams. "S" plus the name is repeated every 100 ms until
      /// the answer carries more than five characters after its first one. "N" is then repeated
      /// until the announced size has been decoded. There is no cancel; only a missing answer or a
      /// one-character chunk answer ends early with false.
      /// </summary>
      public bool ReadFlashFile(char name, out byte[] data, ProgressHandler handler)
        {

            data = null;

            string TxStr, RxStr;

            // get total size of the file data
            TxStr = "S";
            TxStr += name;

            // clear queue
            while (RecvTelegram(out RxStr, 500))
            {
                Thread.Sleep(10);
            }

            int totalsize;
            // Short answers are retried without a limit; only a missing answer leaves this loop
            // with false.
            while (true)
            {
              if (!SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.ReadFlashId, TxStr, out RxStr))
              {
                  return false;
              }
              RxStr = RxStr.Substring(1);
              if (RxStr.Length > 5)
              {
                // The six characters after the first one are three hex bytes from high to low;
                // "A0003E8" gives 0x00 << 16 | 0x03 << 8 | 0xE8 = 1000.
                totalsize = HexEncoding.Ascii2Hex(RxStr.ToCharArray(), 0) << 16;
                totalsize |= HexEncoding.Ascii2Hex(RxStr.ToCharArray(), 2) << 8;
                totalsize |= HexEncoding.Ascii2Hex(RxStr.ToCharArray(), 4);
                break;
              }
              Thread.Sleep(100);
            }

            data = new byte[totalsize];

            int readsize = 0;
            // read data
            TxStr = "N";

            // Each answer's first character is dropped and the rest is RLE-decoded into data at
            // readsize; the decoder's return value is the byte count written.
            while (readsize < totalsize)
            {

                if (!SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.ReadFlashId, TxStr, out RxStr))
                {
                    return false;
                }

                // An empty answer adds nothing and the same "N" request is sent again.
                if (RxStr.Length > 0)
                {
                    RxStr = RxStr.Substring(1);

                    if (RxStr.Length > 0)
                        readsize += RleCompressor.DecodeData(data, readsize, RxStr, 0, RxStr.Length); 
                    else
                        return false;

                    if (handler != null)
                        handler(readsize);
                }
            }

            return true;
        }
      
      /// <summary>
      /// Data is null, and appending null to a string adds nothing, so the telegram is just "?X"
      /// after any address header.
      /// </summary>
      public bool StopFlashUpdate()
      {
        string anwser;
        return SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.EndFlashUpdateId, null, out anwser);
      }

      /// <summary>
      /// Uploads the data as file 'T' and then sends ":R" to have it stored. Any failure, including
      /// a cancel, returns false.
      /// </summary>
      public bool WriteConfigurationData(byte[]  data, ProgressHandler handler, ref bool cancel)
        {
            bool ret = false;
            string RxStr;

            // A 3000 ms per-attempt wait makes the default answer wait 6000 ms for every step of
            // the transfer.
            SendRetryTimeout = 3000;

            // transfer the data
            if (WriteFlashFile('T', data, handler, ref cancel))
            {

                // instruct router to write it to non volatile memory
                if (SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.ReadDeviceConfigurationId,
                                                "", out RxStr))
                {
                    if (RxStr[0] == 'A')
                    {
                        ret = true;
                    }
                }
            }

            SendRetryTimeout = DefaultSendRetryTimeout;

            return ret;
        }
      /// <summary>
      /// Sends ":W" first so the device loads its configuration, then reads it back as file 'T';
      /// data stays null on failure.
      /// </summary>
      public bool ReadConfigurationData(out byte[] data, ProgressHandler handler)
        {
            string RxStr;
            bool ret = false;

            data = null;

            // Raised to 3000 ms for the whole read and then set back to the default.
            SendRetryTimeout = 3000;

            // let router load the data
            if (SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.WriteDeviceConfigurationId,
                                            "", out RxStr))
            {
                if (RxStr[0] == 'A')
                {
                    // read the data
                    if (ReadFlashFile('T', out data, handler))
                    {
                        ret = true;
                    }
                }

            }

            SendRetryTimeout = DefaultSendRetryTimeout;

            return ret;

        }
      /// <summary>
      /// Sends ":S", waits one second and then reads the result as file 'T'. The 13000 ms
      /// per-attempt wait makes each default answer wait 26 seconds.
      /// </summary>
      public bool ReadOSDSnapshotData(out byte[] data, ProgressHandler handler, ref bool cancel)
        {
            string RxStr;
            bool ret = false;

            data = null;

            // Applies to every telegram of this instance until it is reset below, including any
            // sent from other threads meanwhile.
            SendRetryTimeout = 13000;

            // let router load the data
            if (SendCommandAndWaitForAnswer(DestCommAddr, CmdIds.WriteOSDSnapshotId,
                                            "", out RxStr))
            {
                if (RxStr[0] == 'A')
                {
                    // wait for device to prepare the data
                    Thread.Sleep(DefaultSendRetryTimeout);

                    // read the data
                    if (ReadFlashFile('T', out data, handler))
                    {
                        ret = true;
                    }
                }
            }

            SendRetryTimeout = DefaultSendRetryTimeout;

            return ret;
        }

      /// <summary>
      /// Every Cmd method targets DestCommAddr; until this or CmdOpenDeviceOSD sets it, the
      /// destination is the headerless local address.
      /// </summary>
      public void SetDestCommAddr(DevCommAddr destAddr)
        {
            DestCommAddr = destAddr;
        }
      /// <summary>
      /// Static and overwritten by every Start. RecvProc uses it as the routing key for lines that
      /// are too short or carry an unregistered address.
      /// </summary>
      private static QuavinoProtocol.DevCommAddr DefaultCommAddress;

      // Send out a command and poll the response
      private bool SendCommandAndWaitForAnswer(DevCommAddr destAddr, CmdIds cmdId,
                                               string Data, out string RxStr)
        {
            // Waits twice the per-attempt time, so with the default of 1000 ms the caller waits
            // 2000 ms, enough for SendProc's two attempts.
            return SendCommandAndWaitForAnswer(destAddr, cmdId, Data, out RxStr,
                                               2 * sendRetryTimeout);
        }

      /// <summary>
      /// The answer is simply the next line in RecvQueue, not one matched to this command. It may
      /// be the device's reply, a synthetic "N" or "U" queued by SendProc after failed retries, or
      /// a stale line. SendCommand always returns true here, so false means only that nothing
      /// arrived within timeout.
      /// </summary>
      private bool SendCommandAndWaitForAnswer(DevCommAddr destAddr, CmdIds cmdId,
                                               string Data, out string RxStr, int timeout)
        {
            RxStr = "";

            if (SendCommand(destAddr, cmdId, Data))
            {
                if (RecvTelegram(out RxStr, timeout))
                {
                    return true;
                }
            }
            return false;
        }

      /// <summary>
      /// Always requires an acknowledgment, so SendProc retries until it sees one or runs out of
      /// attempts.
      /// </summary>
      private bool SendCommand(DevCommAddr destAddr, CmdIds cmdId, string Data)
        {
            return SendCommand(destAddr, cmdId, Data, 0, null, true);
        }

      /// <summary>
      /// Ids below SwitchExternId are formatted and queued for SendProc. SwitchExternId is written
      /// at once as a single byte on the calling thread, bypassing the queue, retries and
      /// acknowledgment wait. The result is true in every case.
      /// </summary>
      private bool SendCommand(DevCommAddr destAddr, CmdIds cmdId, string Data,
                               int timeout, TelegramHandler handler, bool AnswerRequired)
        {
            string TxStr;

            // test if log messages
            if (cmdId < CmdIds.SwitchExternId) // Log message (Quad commands are all below 0xa5)
            {
                // The address header is added only for a destination other than local.
                TxStr = FormatMsg(destAddr, cmdId, Data);
                QueueSendTelegram(TxStr, timeout, handler, AnswerRequired);
            }
            else
            {
                // send switch kbd ext
                byte[] TxBuf = new byte[1];
                // The enum value is the byte on the wire, so for SwitchExternId the byte 0xa5 is
                // written.
                TxBuf[0] = (byte)cmdId;

                // just send the data
                ComObj.Write(TxBuf, 0, 1);

                // fake keyboard loopback messages
                TxStr = System.Text.Encoding.UTF8.GetString(TxBuf);
            }

            return true;
        }

      /// <summary>
      /// Reads RecvQueue, the queue of lines MsgRecvProc did not consume, and logs every timeout.
      /// </summary>
      private bool RecvTelegram(out string RxStr, int timeout)
        {
            RxStr = "";

            if (!RecvQueue.Get(timeout, out RxStr))
            {
                LogMsg("Rx: timeout");
                return false;
            }
            return true;
        }

      /// <summary>
      /// A one-character message counts when it is 'A', 'N' or 'U'; a longer one only when it
      /// starts with 'A'. "N" is true, "NX" is false and "AMTDTVSQ" is true. The message must not
      /// be empty; MsgRecvProc only passes non-empty lines.
      /// </summary>
      private bool IsMsgCmdAck(string msg)
        {

            if (msg.Length == 1)
            {
                return IsCmdAck(msg[0]);
            }
            else
            {
                if (msg[0] == ACK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

      /// <summary>
      /// 'N' and 'U' also count as replies, but only 'A' means success.
      /// </summary>
      private bool IsCmdAck(char ack)
        {
            switch (ack)
            {
                case ACK:
                case NACK:
                case 'U':   // this is used by the old firmware
                    return true;
                default:
                    return false;
            }
        }

      /// <summary>
      /// Tries the message's first three characters, then two, one and finally the empty prefix, so
      /// the longest registered header wins and a handler registered for "" receives everything.
      /// The first match decides: its return value, or false when it throws, is the result, and
      /// shorter headers are not tried. The handler runs while handlerTable is locked, so other
      /// threads registering handlers wait until it returns.
      /// </summary>
      private bool SearchAndCallHandler(string msg)
        {
            // search maximum weight header
            for (int headerlen = msg.Length < 3 ? msg.Length : 3; headerlen >= 0; headerlen--)
            {
                // A message shorter than three characters starts the search at its own length.
                TelegramHandler handler;

                lock (handlerTable)
                {
                    if (handlerTable.ContainsKey(msg.Substring(0, headerlen)))
                    {
                        handler = handlerTable[msg.Substring(0, headerlen)];
                        try
                        {
                            // Returning true consumes the message; false lets MsgRecvProc pass it
                            // to RecvQueue.
                            return handler(msg);
                        }
                        catch (System.Exception)
                        {
                            return false;
                        }

                    }
                }
            }
            return false;
        }

      private void QueueSendTelegram(string msg, int timeout, TelegramHandler handler,
                                     bool answerRequired)
        {
            SendObj sendobj = new SendObj();

            sendobj.data = msg;
            sendobj.handler = handler;
            sendobj.timeout = timeout;
            sendobj.AnswerRequired = answerRequired;
            // Every telegram of this instance shares the same event, which SendProc resets before
            // each write.
            sendobj.waitEvent = waitAnswEvent;

            lock (SendQueue)
            {
                SendQueue.Enqueue(sendobj);
            }

            // Wakes SendProc when it is waiting for work; the event stays set until SendProc
            // resets it, so a Set made before the wait is not lost.
            SendEvent.Set();
        }

      /// <summary>
      /// Only RecvQueue is filled here, not the routed MyRecvQueue.
      /// </summary>
      private void QueueRecvTelegram(string data)
        {
            RecvQueue.Insert(data);
        }

      // Remove address headers from incomming message
      private string RemoveHeader(string msg, bool recvMsg)
        {
            // Received lines carry the destination first, so offset 0 is compared. Sent telegrams
            // carry destination then source, so offset 2 skips to the source, which is this
            // instance's own address. For example a sent "xxSSMTDT", with SS the own id, becomes
            // "MTDT".
            int offset;
            // get offset for source 
            if (recvMsg)
            {
                // VSQ telegram
                offset = 0;
            }
            else
            {
                // HSQ Telegram, need to skip the destination (the source is always our own address).
                offset = CommIDLen;
            }

            // Only lines longer than the four-character header are stripped. An instance at the
            // local address never strips, since its telegrams carry no header.
            if (msg.Length > CommAddrLen * 2)
            {
                if (OwnCommAddr.CommIdAddr != LocalCommAddr.CommIdAddr && msg.Substring(offset, CommIDLen).Equals(OwnCommAddr.CommIdBase64))
                {
                    msg = msg.Substring(CommAddrLen * 2, msg.Length - CommAddrLen * 2);
                }
            }
            return msg;
        }

      /// <summary>
      /// Builds destination id + own id (two characters each) + command prefix + data.
      /// ConfigureDevice with data "X" becomes "DDSSCDX" for an addressed destination and just
      /// "CDX" for the local one.
      /// </summary>
      private string FormatMsg(DevCommAddr destAddr, CmdIds cmdId, string Data)
        {
            string TxStr = "";

            // if addr is none, use pcconf-local instead of adding header
            if (destAddr.CommIdAddr != CommIDAddrs.COMM_ID_ADDR_NONE)
            {
                // The destination comes first, which is why RecvProc routes by the first two
                // characters and RemoveHeader reads the source at offset 2.
                TxStr = destAddr.CommIdBase64;
                TxStr += OwnCommAddr.CommIdBase64;
            }

            TxStr += CmdToStr(cmdId);
            TxStr += Data;

            return TxStr;
        }

      /// <summary>
      /// Queries the device type at the local address; the answer is not used and the result is
      /// always true.
      /// </summary>
      private bool DetectDirectConnectedDevicType()
        {
            string RxStr = "";
            if (SendCommandAndWaitForAnswer(new DevCommAddr("local", CommIDAddrs.COMM_ID_ADDR_NONE, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL),
                                            CmdIds.QueryDeviceTypeId,
                                            "", out RxStr))
            {
                if (RxStr.Length > 0)
                {
                    if (RxStr.Equals("AMTDTVSQ"))
                    {
                    }
                    else
                    {
                    }
                }
            }
            return true;
        }
      /// <summary>
      /// Returns the text prefix of each command. Send-line and preset queries map to "", so their
      /// data is sent raw, and any unlisted id, including SwitchExternId, also yields "". The query
      /// methods expect answers that start with "A" followed by this same prefix.
      /// </summary>
      private string CmdToStr(CmdIds cmdId)
        {
            switch (cmdId)
            {
                case CmdIds.AckId:
                    return "A";
                case CmdIds.NAckId:
                    return "N";
                case CmdIds.ConfigureDeviceId:
                    return "CD";
                case CmdIds.ReadRegId:
                    return "R";
                case CmdIds.WriteRegId:
                    return "W";
                case CmdIds.QueryDeviceTypeId:
                    return "MTDT";
                case CmdIds.GetC9PresetsId:
                    return "";
                case CmdIds.SendLineId:
                    return "";
                case CmdIds.ActivatePresetId:
                    return "PR";
                case CmdIds.QueryVBoardVersion:
                    return "MTVV";
                case CmdIds.QueryC9Version:
                    return "MTV9";
                case CmdIds.QueryEepromLayoutVersion:
                    return "MTEL";
                case CmdIds.QuerySerialNumber:
                    return "MTSG";
                case CmdIds.ProgSerialNumber:
                    return "MTSS";
                case CmdIds.WriteFlashId:
                    return "?W";
                case CmdIds.ReadFlashId:
                    return "?R";
                case CmdIds.EndFlashUpdateId:
                    return "?X";
                case CmdIds.WriteDeviceConfigurationId:
                    return ":W";
                case CmdIds.ReadDeviceConfigurationId:
                    return ":R";
                case CmdIds.WriteOSDSnapshotId:
                    return ":S";
            }

            return "";
        }
      /// <summary>
      /// Chip ids below 20 use the "I" header format in bufferHeader and reversed byte order in
      /// bufferIndex.
      /// </summary>
      private bool isReverseByteOrder(short chip_id)
        {
            // Big endian representation is needed, otherwise the least significant
            // bit in a bit-field is always on the left side of the screen.
            // The VID API on VM-X2x2 is being called with reverse order telegrams
            return chip_id < 20;
        }
      /// <summary>
      /// Chips below 20 produce "I" + two-digit chip_no + two-digit chip_id + three hex digits of
      /// the register + decimal len; chip 5, number 1, register 0x1a, len 2 give "I010501a2". Other
      /// chips produce two-digit chip_id + three hex digits of the register + NumericCoding's
      /// encoding of len. The widths are minimums, so a larger value widens the header.
      /// </summary>
      private string bufferHeader(short chip_id, byte chip_no, ushort reg_no, byte len)    
      {
        if (isReverseByteOrder(chip_id))
          return string.Format("I{0:d2}{1:d2}{2:x3}{3:d1}", chip_no, chip_id, reg_no, len);
        else
          return String.Format("{0:d2}{1:x3}", chip_id, reg_no) +
                            NumericCoding.encode_base_64(len);
      }

      /// <summary>
      /// Parses the first two characters as hex into a byte; an empty string gives false, and a
      /// failed parse leaves hex_value 0. The string must hold at least two characters;
      /// CmdReadRegister always passes exactly two.
      /// </summary>
      private bool TryHexParse(string hex_str, out byte hex_value)
        {
            short tmp = 0;

            // AllowHexSpecifier accepts digits and a–f or A–F without a "0x" prefix.
            bool success = hex_str != String.Empty &&
                           Int16.TryParse(hex_str.Substring(0, 2),
                                          NumberStyles.AllowHexSpecifier, null, out tmp);
            hex_value = (byte)tmp;

            return success;
        }
      /// <summary>
      /// For reversed chips, position K maps to len - 1 - K, so with len 4 index 0 becomes 3 and 3
      /// becomes 0; otherwise it is unchanged.
      /// </summary>
      private sbyte bufferIndex(short chip_id, byte len, sbyte K)
        {
            return isReverseByteOrder(chip_id) ? (sbyte)(len - 1 - K) : K;
        }

      /// <summary>
      /// Static so the static RecvProc can log too; the handler runs on whichever thread logs.
      /// </summary>
      private static void LogMsg(string msg)
        {
            if (logHandler != null)
            {
                logHandler(msg);
            }
        }
      // thread that handles incomming telegrams
      private void MsgRecvProc()
        {

            // Each instance's reader thread. It waits up to one second at a time on MyRecvQueue,
            // so it rechecks bInstanceRunning at least once per second. Each line has its header
            // removed and may end the wait of the telegram SendProc is sending. It then goes to a
            // registered handler, or else to RecvQueue for the blocking Cmd methods.
            string RxStr;
            bool IsLogMsg;

            IsLogMsg = true;

            while (bInstanceRunning)
            {

                // Entries are raw lines as inserted by RecvProc.
                if (!MyRecvQueue.Get(DefaultSendRetryTimeout, out RxStr))
                {
                    continue;
                }

                // Lines that become empty are dropped without touching PendingCmd or the handlers.
                RxStr = RemoveHeader(RxStr, true);

                if (RxStr.Length > 0)
                {

                    IsLogMsg = true;

                    // A command sent without a handler waits on its waitEvent. Any reply seen here
                    // can end that wait, whichever command it answers. SendProc may reset
                    // PendingCmd meanwhile, so it is read once.
                    SendObj pendingCmd = PendingCmd;
                    if (pendingCmd != null)
                    {
                        if (pendingCmd.handler == null)
                        {
                            string TxStr = pendingCmd.data;

                            TxStr = RemoveHeader(TxStr, false);

                            // A reply counts when it is an acknowledgment or shares the first
                            // character of the sent telegram after its header. "AMTDTVSQ"
                            // answering "MTDT" is taken as 'A'; a plain "N" is taken as 'N'.
                            if (IsMsgCmdAck(RxStr) || RxStr[0] == TxStr[0])
                            {
                                // Any other matching reply counts as success, so a reply starting
                                // like the command still stops the retries.
                                pendingCmd.CmdResult = IsMsgCmdAck(RxStr) ? RxStr[0] : AckStr[0];
                                if (pendingCmd.CmdResult != AckStr[0])
                                {
                                    IsLogMsg = false;
                                }

                                pendingCmd.waitEvent.Set();

                            }
                        }
                    }

                    // Handlers see every line, including the acknowledgments that just woke
                    // SendProc.
                    if (SearchAndCallHandler(RxStr))
                    {
                        continue;
                    }

                    // An 'N' or 'U' answer to a waiting command stays out of RecvQueue; SendProc
                    // retries instead and queues the result itself only when its attempts run out.
                    if (IsLogMsg)
                    {
                        QueueRecvTelegram(RxStr);
                    }
                }
            }
        }
      // thread that handles incoming data 
      private static void RecvProc()
        {

            // The single static reader for all instances. It blocks on ReadLineConvertBytes(-1),
            // skips empty lines and logs the rest. Each line is routed by its first two characters
            // when it is longer than four and that id is registered. Otherwise it goes to
            // DefaultCommAddress's queue, or when that is missing to the first queue in the table.
            // Lines are dropped while no instance is registered. Lines are inserted with their
            // header, which MsgRecvProc removes.
            MsgQueue MyQueueObj;
            // Setting this lets Start's polling loop continue.
            bRecvStarted = true;

            while (bProtocolStarted)
            {
                MyQueueObj = null;

                string RxStr;

                // The loop condition is checked only after this read returns, so a stopped
                // protocol still waits for one more line or for the port to end the read.
                RxStr = ComObj.ReadLineConvertBytes(-1);
                if (RxStr.Length == 0)
                {
                    continue;
                }

                if (RxStr.Length > 0)
                {
                    LogMsg("Rx: " + RxStr);
                }

                string key;

                lock (recvQueueTable)
                {
                    // Leaving the lock through continue releases it before the next read.
                    if (recvQueueTable.Count == 0) continue;

                    // A line of four characters or fewer cannot carry both two-character ids, so
                    // it goes to the default address.
                    if (RxStr.Length > CommAddrLen * 2)
                    {
                        // accept only well-known adresses, otherwise treat as LOCAL
                        key = RxStr.Substring(0, CommIDLen);
                        if (!recvQueueTable.ContainsKey(key)) key = DefaultCommAddress.CommIdBase64;
                    }
                    else
                    {
                        key = DefaultCommAddress.CommIdBase64;
                    }

                    // A default address whose instance was stopped is no longer in the table; the
                    // line then goes to the first non-null queue in the table.
                    if (recvQueueTable.ContainsKey(key))
                    {
                        MyQueueObj = recvQueueTable[key];
                    }
                    else
                    {
                        // send message to anyone that can accept it
                        foreach (KeyValuePair<string, MsgQueue> queue in recvQueueTable)
                        {
                            if (queue.Value != null)
                            {
                                MyQueueObj = queue.Value;
                                break;
                            }
                        }
                    }

                    try
                    {
                        if (MyQueueObj != null)
                            MyQueueObj.Insert(RxStr);
                    }
                    catch (System.Exception)
                    {

                    }
                }
            }
        }

      // thread that forwards commands to the instance that sent them
      private void SendProc()
        {
            // Each instance's sender thread. It takes one telegram at a time from SendQueue and
            // writes it up to SendRetryCount times. It stops early when a handler got an answer,
            // when no answer is required, or when MsgRecvProc reported 'A'. With an empty queue it
            // sleeps on SendEvent.
            while (bInstanceRunning)
            {
                // Cleared before each dequeue, so MsgRecvProc never matches a reply against a
                // telegram that has already been finished.
                PendingCmd = null;

                lock (SendQueue)
                {
                    if (SendQueue.Count > 0)
                    {
                        PendingCmd = (SendObj)SendQueue.Dequeue();
                    }
                    else
                    {
                        PendingCmd = null;
                    }
                }

                if (PendingCmd != null)
                {

                    int i = 0;
                    // A write that throws also uses up an attempt, after a 20 ms pause.
                    while (i++ < SendRetryCount)
                    {
                        // Reset before writing, so a Set from an earlier telegram's reply does not
                        // end this wait; a reply that arrives before WaitOne still leaves the
                        // event set.
                        PendingCmd.waitEvent.Reset();
                        try
                        {
                            ComObj.WriteLine(PendingCmd.data);
                        }
                        catch (System.Exception)
                        {
                            LogMsg("Tx: Error in WriteLine()");
                            Thread.Sleep(20);
                            continue;
                        }
                        LogMsg("Tx: " + PendingCmd.data);

                        // A command with a handler takes its answer straight from RecvQueue,
                        // competing with any other reader of that queue.
                        if (PendingCmd.handler != null)
                        {
                            string RxStr = "";

                            if (RecvTelegram(out RxStr, PendingCmd.timeout))
                            {
                                try
                                {
                                    PendingCmd.handler(RxStr);
                                }
                                catch (System.Exception)
                                {
                                }
                                break;
                            }
                            else
                            {
                                LogMsg("Debug: send retry(3)");
                            }
                        }
                        else
                        {
                            // Waits at most SendRetryTimeout for MsgRecvProc; an 'N' or 'U' reply
                            // or a timeout leads to the next attempt.
                            if (!PendingCmd.AnswerRequired)
                            {
                                break;
                            }
                            else if (PendingCmd.waitEvent.WaitOne(SendRetryTimeout, false))
                            {
                                if (PendingCmd.CmdResult == AckStr[0])
                                {
                                    break;
                                }
                                else
                                {
                                    LogMsg("Debug: send retry(2)");
                                }
                            }
                            else
                            {
                                LogMsg("Debug: send retry(1)");
                            }
                        }
                    }

                    // i ends at the attempt number on a break, or at SendRetryCount + 1 when
                    // attempts ran out. With the default of two attempts, success on the second
                    // also enters this block, and the test below then queues nothing because the
                    // result is 'A'.
                    if (i >= SendRetryCount)
                    {
                        // timeout when waiting for response
                        if (IsCmdAck(PendingCmd.CmdResult) && PendingCmd.CmdResult != AckStr[0])
                        {
                            // Turns a final 'N' or 'U' into a one-character line in RecvQueue, so
                            // a caller in SendCommandAndWaitForAnswer gets that rejection instead
                            // of waiting for its timeout.
                            QueueRecvTelegram(String.Format("{0:c}", PendingCmd.CmdResult));
                        }
                    }
                }
                else
                {
                    // avoid loosing an Set() event due to race condition between 
                    // previous Reset() and WaitOne()
                    SendEvent.WaitOne();
                    SendEvent.Reset();
                }
            }
        }

      /// <summary>
      /// Starts at the headerless local address, so commands go out without address headers until a
      /// destination is set.
      /// </summary>
      private DevCommAddr DestCommAddr = new DevCommAddr("Local", CommIDAddrs.COMM_ID_ADDR_NONE, CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL); 
      /// <summary>
      /// Set by QueueSendTelegram and Stop, reset by SendProc after waking; closed by Dispose.
      /// </summary>
      private ManualResetEvent SendEvent = new ManualResetEvent(false);
      /// <summary>
      /// Shared by all SendObj instances of this protocol object, since only one telegram is in
      /// flight at a time.
      /// </summary>
      private ManualResetEvent waitAnswEvent = new ManualResetEvent(false);
      private Thread SendTask = null;
      /// <summary>
      /// Non-generic queue of SendObj, locked by both QueueSendTelegram and SendProc.
      /// </summary>
      private Queue SendQueue = new Queue();
      private int sendRetryTimeout = DefaultSendRetryTimeout;

      /// <summary>
      /// A device address packed into a 16-bit id (address &lt;&lt; 2 | subaddress) and kept as the
      /// two-character string from NumericCoding.encode_base_64_2. That string is what headers
      /// carry and what recvQueueTable is keyed by.
      /// </summary>
      public class DevCommAddr
      {
        public CommIDAddrs CommIdAddr;
        public CommIDSubaddrs CommIdSubaddr;
        public string DevCommName;

        /// <summary>
        /// Kept only to build CommIdBase64 in the constructors.
        /// </summary>
        private ushort CommId
        {
          get;set;
        }
      
        /// <summary>
        /// Two characters long (CommIDLen), the length RemoveHeader and RecvProc read from incoming
        /// lines.
        /// </summary>
        public string CommIdBase64
        {
          get;set;
        }

        /// <summary>
        /// Packs the enum values into the id; COMM_ID_ADDR_VCS (1) with subaddress 0 gives 1
        /// &lt;&lt; 2 = 4.
        /// </summary>
        public DevCommAddr(string DevCommName, CommIDAddrs CommIdAddr, CommIDSubaddrs CommIdSubaddr)
            {
                this.DevCommName = DevCommName;
                this.CommIdAddr = CommIdAddr;
                this.CommIdSubaddr = CommIdSubaddr;

                // The (byte) cast keeps only the low eight bits of the address, so 0x220
                // contributes 0x20, and with subaddress 1 the id becomes (0x20 << 2) | 1 = 0x81.
                CommId = COMM_ID((byte)this.CommIdAddr, (byte)this.CommIdSubaddr);
                string base64;
                NumericCoding.encode_base_64_2(CommId, out base64);
                CommIdBase64 = base64;
            }

        /// <summary>
        /// Unpacks an existing id instead; 0x15 gives address 5 and subaddress 1, and the full
        /// 16-bit id is encoded without truncation.
        /// </summary>
        public DevCommAddr(string DevCommName, ushort CommId)
            {
                this.DevCommName = DevCommName;
                this.CommId = CommId;
                CommIdAddr = COMM_ID_ADDR(this.CommId);
                CommIdSubaddr = COMM_ID_SUBADDR(this.CommId);

                string base64;
                NumericCoding.encode_base_64_2(CommId, out base64);
                CommIdBase64 = base64;
            }
      
        /// <summary>
        /// The subaddress is not masked, so it must stay below 4 or it spills into the address
        /// bits.
        /// </summary>
        public ushort COMM_ID(byte addr, byte subaddr)
        {
            return (ushort)((addr << CommIDSubAddrLen) | subaddr);
        }
        
        /// <summary>
        /// The reverse of COMM_ID for the address: a shift right by 2 bits.
        /// </summary>
        public CommIDAddrs COMM_ID_ADDR(ushort comm_id)
        {
          return (CommIDAddrs)(comm_id >> CommIDSubAddrLen);
        }

        /// <summary>
        /// The mask 0x3 matches the two subaddress bits of CommIDSubAddrLen.
        /// </summary>
        public CommIDSubaddrs COMM_ID_SUBADDR(ushort comm_id)
        {
          return (CommIDSubaddrs)(comm_id & 0x3);
        }
  
        public override string ToString()
        {
          return DevCommName + " - " + CommIdBase64;
        }
      }

      /// <summary>
      /// Filled field by field by CmdGetC9VersionInfo through ref arguments.
      /// </summary>
      public struct C9VersionInfo
      {
        public string BootLdrVersion;
        public string IOBoardVersion;
        public string C9Version;
      }

      #region IDisposable Member
      /// <summary>
      /// Only the two events are released. The threads started by Start wait on SendEvent and
      /// waitAnswEvent, so Stop belongs before Dispose.
      /// </summary>
      public void Dispose()
        {
          Dispose(true);
        }

      /// <summary>
      /// The disposed flag makes repeated calls do nothing; both events are closed whether or not
      /// disposing is true.
      /// </summary>
      protected virtual void Dispose(bool disposing)
        {
          if (!this.disposed)
          {
            // If disposing equals true, dispose all managed
            // and unmanaged resources.
            if (disposing)
            {
              // Dispose managed resources.
            }

            // Dispose unmanaged managed resources.
            if (SendEvent != null)
            {
              SendEvent.Close();
              SendEvent = null;
            }
            if (waitAnswEvent != null)
            {
              waitAnswEvent.Close();
              waitAnswEvent = null;
            }

            disposed = true;
          }
        }

      private bool disposed = false;

      #endregion
    }
}
