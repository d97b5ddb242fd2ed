/*
 * Runs a selected set of update entries against serial-connected target boards on a worker thread,
 * and reports through a state event and a per-entry info array. Start stores the configuration,
 * selection and stream, then launches Task. Task opens the port, puts the targets into bootloader
 * mode and walks the selection in order. For each entry, its type flags choose between an id
 * handshake plus streamed length-prefixed blocks, and a flash file handed to a protocol object
 * after a one-time device reboot. Every assignment to updateState fires UpdateStateEvent on the
 * assigning thread. Cancel only sets a flag that the loops poll between serial exchanges.
 */
using System;

using System.IO;
using System.Threading;

using DeviceControl;
using DrabeLix;

namespace Update
{
    /// <summary>
    /// Start reassigns the shared fields that a running Task reads and writes without locking, so
    /// one instance drives one run at a time.
    /// </summary>
    public class UpdateThread
    {
        #region UpdateState event

        /// <summary>
        /// Raised synchronously by the updateState setter on the thread that assigns it, which in
        /// Task is the worker thread; handlers run in subscription order, so the constructor's own
        /// handler runs before any added later.
        /// </summary>
        public event UpdateStateHandler UpdateStateEvent;
        /// <summary>
        /// Display data for one selection slot, read by listeners after each state event;
        /// listViewIdx is the row Task assigns or -1 when the entry has no row of its own, and
        /// Progress is a percentage written by SetProgressUpdate.
        /// </summary>
        public struct UpdateInfo
        {
            public string ApplInfo;
            public string ApplInfo2;
            public ulong Progress;
            public int listViewIdx;
            public string StatusMsg;

            private UpdateInfo(string applInfo)
            {
                ApplInfo = applInfo;
                ApplInfo2 = "";
                Progress = 0;
                StatusMsg = "";
                listViewIdx = -1;
            }
        }

        /// <summary>
        /// Stateful Update Result
        /// </summary>
        public UpdateResult Result
        {
            // Starts as NotStarted, is set to CancelledByUser or Error by the updateState setter,
            // and becomes Success only at the end of Task, so a run that neither errs nor fully
            // succeeds keeps its earlier value.
            get { return result; }
        }

        /// <summary>
        /// Stateful data, indicates state of update progress
        /// </summary>
        private UpdateState _updateState;
        public UpdateState updateState
        {
            get
            {
                return _updateState;
            }
            set
            {
                _updateState = value;
                // Only cancellation and error states change result; Started, Running and Finished
                // leave it alone, so an error reported during a run survives the final Finished.
                switch(_updateState) 
                {
                    case UpdateState.Cancelled:
                        result = UpdateResult.CancelledByUser; break;
                    case UpdateState.Error:
                    case UpdateState.CrcError:
                    case UpdateState.OtherError:
                    case UpdateState.TargetNotResponding:
                        result = UpdateResult.Error; break;
                }
                if (UpdateStateEvent != null) 
                {
                    UpdateStateEvent(value);
                }
            }
        }

        #endregion UpdateState event

        #region private data

        /// <summary>
        /// Communication adress for DeviceControl
        /// </summary>
        private QuavinoProtocol.DevCommAddr ownDevCommAddr = new QuavinoProtocol.DevCommAddr("Update",
                QuavinoProtocol.CommIDAddrs.COMM_ID_ADDR_NONE, QuavinoProtocol.CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL);

        /// <summary>
        /// One entry per slot of the selection, and ResetUpdateInfo clears them all. Every applIdx
        /// used must stay below MAX_NR_OF_UPDATES_FOR_EACH_FIRMWARE.
        /// </summary>
        public UpdateInfo[] m_UpdateInfo  = new UpdateInfo[UpdateConfig.MAX_NR_OF_UPDATES_FOR_EACH_FIRMWARE];


        /// <summary>
        /// Set once the first flash-file entry has switched the devices to protocol operation; it
        /// decides whether the end of Task sends CMD_END on the raw port or stops the protocol, and
        /// whether a failed block transfer also stops the protocol.
        /// </summary>
        private bool rebootDone = false;

        #endregion private data


        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public UpdateThread()
        {
            // Added before any outside subscriber can be, so the port is closed before other
            // handlers see Cancelled or Finished.
            UpdateStateEvent += new UpdateStateHandler(MyUpdateStateHandler);
            // Gives every slot empty texts and listViewIdx -1 before any run; Task repeats this at
            // its start.
            ResetUpdateInfo();
        }

        #endregion Constructors


        #region Private and protected members

        /// <summary>
        /// Created lazily by UpdateFlashFile on the serial port singleton and kept for later
        /// entries and later runs.
        /// </summary>
        private QuavinoProtocol protocol = null;


        private UpdateResult result = UpdateResult.NotStarted;

        public int activeUpdateIdx = 0;
        #endregion Private and protected members


        #region Public members

        /// <summary>
        /// Used to publish the progress of the update.
        /// </summary>
        public ulong NrOfUpdatedTargets;
        /// <summary>
        /// Grows by one row's target count each time Task moves on to a new list-view row; the end
        /// of Task declares Success only if NrOfUpdatedTargets equals it.
        /// </summary>
        public ulong NrOfTargetsToUpdate;
        /// <summary>
        /// Board count reported for the current entry; 1 for entries that do not query it, and 0
        /// when the AVR count query fails, which the counters then treat as one target.
        /// </summary>
        public ulong NrOfIdenticalTargets;
        /// <summary>
        /// Thread that will process the update.
        /// </summary>
        private Thread task;
        
        /// <summary>
        /// Shared with the caller: Task writes each entry's Status back into config.m_Updates, and
        /// AVRApplicationUpdatedSuccessfully reads those statuses later in the same run.
        /// </summary>
        UpdateConfig config;

        /// <summary>
        /// Idx maps selection positions 0 to Nr-1 onto indices in config.m_Updates, and its order
        /// is the order in which Task processes the entries.
        /// </summary>
        UpdateConfig.UpdateIdxStruct selUpd;
       

        /// <summary>
        /// Update Entry point: starts the update thread.
        /// </summary>
        /// <param name="comPortNum">Number of the serial port.</param>
        /// <param name="stream">Stream holding the update file.</param>
        public bool Start(int comPortNum, UpdateConfig config, UpdateConfig.UpdateIdxStruct selUpd, int applIdx, MemoryStream stream)
        //-------------------------------******************************************----------------------------------------------------
        {
            // All state is stored before the thread starts so Task sees it; the method returns
            // true without waiting, and the port is opened inside Task, which retries until it
            // succeeds or is cancelled.
            updateStream = stream;

            this.config = config;
            this.selUpd = selUpd;
            this.applIdx = applIdx;
            serialDevicePort.Instance.ComPort = comPortNum;
            task = new Thread(Task);
            // Cleared before the thread exists, so a cancel left from an earlier run cannot abort
            // the new one at once.
            bCancel = false;
            task.Start();
            return true;
        }


        /// <summary>
        /// Cancel operation, update thread will abort with UpdateState "Cancelled" if Update in progress.
        /// </summary>
        public void Cancel()
        {
            // Because Started is the enum's zero value, the flag can also be set before the first
            // run, but Start clears it again; the loops in Task poll it and leave with Cancelled.
            if ((updateState == UpdateState.Running) || (updateState == UpdateState.Started)) bCancel = true;
        }


        #endregion Public members


        #region private methods and data

        /// <summary>
        /// Polled by every waiting loop and passed by reference into the flash-file write, so that
        /// code can observe a cancel mid-transfer.
        /// </summary>
        bool bCancel;
        /// <summary>
        /// Index into the selection and into m_UpdateInfo for the entry being processed;
        /// SetProgressUpdate, TestTargetAnswer and RebootDevices write to the slot it selects.
        /// </summary>
        int applIdx;

        /// <summary>
        /// Bit flags tested against UpdatesStruct.Flags; after masking, Task requires exactly one
        /// of the AVR, XSVF and flash-file flags, while ZippedFlag only changes how ReadUpdateByte
        /// decodes the stream.
        /// </summary>
        private const int AVRApplication_Flag = UpdateConfig.AVR;
        private const int XSVFApplication_Flag = UpdateConfig.XSVF;
        private const int ZippedFlag = UpdateConfig.COMPRESS;
        private const int FlashFileFlag = UpdateConfig.FLASH_FILE;

        /// <summary>
        /// Single-byte commands sent to the targets; CMD_APPL_ID, CMD_GET_NR_OF_BOARDS_TO_UPDATE
        /// and CMD_FWFLASH_UPDATE are followed by argument bytes.
        /// </summary>
        private enum UPLINK_CMDS
        {
            CMD_APPL_ID            =0xA0,
            CMD_WAIT               =0xA1,
            CMD_END                =0xA2,
            CMD_ACTIVATE           =0xA3,
            CMD_BOOTLOADERSTART    =0xA4,
            CMD_GET_NR_OF_BOARDS_TO_UPDATE    =0xA5,
            CMD_FWFLASH_UPDATE     =0xA6,
        }

        /// <summary>
        /// Single-byte replies from the targets; the helpers also return ERR_CANCEL_UPDATE
        /// internally to tell Task that the run must stop.
        /// </summary>
        private enum DOWNLINK_ANSWERS
        {
            ERR_OK              =0x11,
            ERR_CRC             =0x22,
            ERR_WAIT            =0x33,
            ERR_END             =0x44,
            ERR_READY           =0x88,
            ERR_EVALUATE        =0x99,
            ERR_CANCEL_UPDATE   =0x9A
        }

        public enum UpdateResult
        {
            Success = 0,
            SucessButOther,
            NotStarted,
            CancelledByUser,
            Error,
            InvalidCmd
        }

        /// <summary>
        /// Only Cancelled and Finished make the constructor's handler close the port; the error
        /// states leave it open, so code that stops after one of them closes the port itself.
        /// </summary>
        public enum UpdateState
        {
            Started = 0,
            Running,
            Error,
            CrcError,
            OtherError,
            Cancelled,
            TargetNotResponding,
            Finished
        }

        public delegate void UpdateStateHandler(UpdateState actualState);


        /// <summary>
        /// Brings the targets into bootloader command mode in three phases and reports one of three
        /// outcomes. ERR_READY means the bootloader answered CMD_ACTIVATE, and ERR_OK means it did
        /// not answer within the allowed reads. ERR_CANCEL_UPDATE means a cancel, or, when
        /// IsStartUpdate is false, about 1.5 s without five acknowledgements. Task calls it only
        /// with true.
        /// </summary>
        private DOWNLINK_ANSWERS SetDeviceBootloaderToCmdStatus(bool IsStartUpdate) 
        //-------------------------------***************************************************----------------------------------------------------
        {
            byte[] buf = new byte[10];
            byte[] nbuf = new byte[10];

            int RxTokens=0;
            int AnswerCntr=0;
 
            // With a very short read timeout, bytes already on the line are drained first, for at
            // most about 1000 ms of TickCount time, so stale bytes cannot be counted as
            // acknowledgements.
            serialDevicePort.Instance.Timeout = 1;
            int StartTime = System.Environment.TickCount;
            while (serialDevicePort.Instance.Read(buf,1) == 1)
            {
                if (bCancel) return (DOWNLINK_ANSWERS.ERR_CANCEL_UPDATE);
                if (System.Environment.TickCount - StartTime > 1000)
                    break;

            }
            StartTime = System.Environment.TickCount;
            buf[0]=(byte)UPLINK_CMDS.CMD_BOOTLOADERSTART;
            // CMD_BOOTLOADERSTART is resent after each read, and only five consecutive ERR_OK
            // bytes end the loop; any other byte restarts the count, e.g. OK, OK, 0x00 needs five
            // more. With IsStartUpdate true there is no time limit, so only a cancel or five
            // acknowledgements leave the loop.
            do
            {
                serialDevicePort.Instance.Write(buf, 1);
                if (serialDevicePort.Instance.Read(nbuf,1) == 1)
                {
                    if (nbuf[0]==(byte)DOWNLINK_ANSWERS.ERR_OK)
                        RxTokens++;
                    else
                        RxTokens=0;
                }  
                if (bCancel)
                {
                    return (DOWNLINK_ANSWERS.ERR_CANCEL_UPDATE);
                }
                if (!IsStartUpdate && (System.Environment.TickCount - StartTime > 1500)) return (DOWNLINK_ANSWERS.ERR_CANCEL_UPDATE);
            }
            while(RxTokens<5);
            // Preset so a byte left over from the acknowledgement loop is not taken as the answer;
            // a read that times out leaves it unchanged.
            nbuf[0]=(byte)DOWNLINK_ANSWERS.ERR_OK;
            AnswerCntr=0;
 
            // A longer timeout is used for the single ready byte expected after CMD_ACTIVATE.
            serialDevicePort.Instance.Timeout = 150;

            buf[0]=(byte)UPLINK_CMDS.CMD_ACTIVATE;
            serialDevicePort.Instance.Write(buf,1);
            do
            {
                serialDevicePort.Instance.Read(nbuf,1);
                if (bCancel)
                {
                    return (DOWNLINK_ANSWERS.ERR_CANCEL_UPDATE);
                }
                AnswerCntr++;
                // Because && binds tighter than ||, this reads as two separate limits: more than 3
                // reads without ERR_READY when IsStartUpdate is false, more than 35 when it is
                // true.
                if (!IsStartUpdate && AnswerCntr > 3 || IsStartUpdate && AnswerCntr > 35)
                {
                    // we received no ready token within the timeout, the AVR is no longer in bootloader. return
                    return (DOWNLINK_ANSWERS.ERR_OK);
                }
            } while (nbuf[0]!=(byte)DOWNLINK_ANSWERS.ERR_READY);
            return (DOWNLINK_ANSWERS.ERR_READY);
        }

        /// <summary>
        /// Sends CMD_GET_NR_OF_BOARDS_TO_UPDATE with the board id and a zero byte, and takes the
        /// single reply byte as the count. With NrOfRepetitions 2 it asks once more through
        /// recursion and accepts the count only if both replies agree. A missing or differing reply
        /// returns false with the out value left at 0.
        /// </summary>
        private bool GetNrOfBoardsToUpdate(
                            int  ApplId,
                            out ulong NrOfBoardsToUpdate,
                            int NrOfRepetitions)
        //-------------------------------------------------------------------------
        {
            byte[] buf  = new byte[10];
            byte[] nbuf = new byte[10];

            NrOfBoardsToUpdate = 0;

            buf[0] = (byte)UPLINK_CMDS.CMD_GET_NR_OF_BOARDS_TO_UPDATE;
            buf[1] = (byte)ApplId;
            buf[2] = 0;
            serialDevicePort.Instance.Write(buf, 3);
            if (serialDevicePort.Instance.Read(nbuf, 1) != 1)
            {
                return false;
            }
            else
            {
                if (NrOfRepetitions > 1)
                {
                    ulong compareValue;
                    if (!GetNrOfBoardsToUpdate(ApplId, out compareValue, NrOfRepetitions - 1))
                        return false;
                    // Example: replies 3 and 3 give true and 3; replies 3 and 2 give false and 0.
                    if (nbuf[0] != compareValue)
                    {
                        return false;
                    }
                }
                NrOfBoardsToUpdate = nbuf[0];
                return true;
            }
        }


        /// <summary>
        /// Per-entry read state. m_BytesRead counts bytes taken from the stream since the entry's
        /// Startpos, and m_AllBytesRead turns true when that count reaches Size. m_ReadBuf,
        /// m_BytesInReadBuf and m_ReadBufPos hold the decoded run of a compressed entry. Task
        /// resets the first three before each entry.
        /// </summary>
        MemoryStream updateStream;
         ulong m_BytesRead;
         ulong m_BytesInReadBuf;
         bool m_AllBytesRead;
         UpdateConfig.UpdatesStruct m_pActiveUpdate;
         byte[] m_ReadBuf = new byte[256];
         int m_ReadBufPos;


        /// <summary>
        /// Returns the next payload byte of m_pActiveUpdate, or false once m_AllBytesRead is set or
        /// a compressed header cannot be used. It never seeks, so Task must position updateStream
        /// at the entry's Startpos and reset the counters first.
        /// </summary>
        private bool ReadUpdateByte(out byte data) 
        //-------------------------------****************************************----------------------------------------------------
        {
            byte[] pBuf;
            data = 0;
            if (m_AllBytesRead) return false;

            if ((m_pActiveUpdate.Flags & ZippedFlag) != 0) // read update file stream bytes sequence
            {                                   // read bytes in a zipped manner: Byte(1)= Number_of_Bytes then Byte_1,...,Byte_Number_of_Bytes
                pBuf = m_ReadBuf;
                ulong n = 0;


                if (m_BytesInReadBuf == 0)          // buffer is empty: read the next sequence from the file stream
                {

                    int read = updateStream.ReadByte();
                    m_BytesInReadBuf = (byte)read;
                    // Example: header 0x83 then 0x41 decodes to three 0x41 bytes and consumes two
                    // stream bytes; header 0x03 then three bytes copies those bytes as they are
                    // and consumes four.
                    if ((m_BytesInReadBuf & 0x80) != 0)         // message to decode is zipped
                    {
                        m_BytesInReadBuf &= 0x7F;

                        if (m_BytesInReadBuf > 0x7F) return false;

                        read = updateStream.ReadByte();

                        for (long i = 0; i < (int)m_BytesInReadBuf; i++) pBuf[n++] = (byte)read;
                        m_BytesRead += 2;
                    }
                    else
                    {
                        /* process message with literal bytes */
                        if (m_BytesInReadBuf > 0x7F) return false;
                        for (long i = 0; i < (int)m_BytesInReadBuf; i++)
                        {
                            read = updateStream.ReadByte();
                            pBuf[n++] = (byte)read;
                        }
                        m_BytesRead += (1 + m_BytesInReadBuf);
                    }
                    m_ReadBufPos = 0;
                }
                // The post-decrement returns false for a header announcing zero bytes; otherwise
                // it counts down the bytes still to be handed out from pBuf.
                if (m_BytesInReadBuf-- == 0) return false;
                // The end is reached only when the stream count equals Size and the current run is
                // used up, so the last byte of the last run still returns true while setting
                // m_AllBytesRead.
                if ((long)m_BytesRead == m_pActiveUpdate.Size && m_BytesInReadBuf == 0) m_AllBytesRead = true;
                data = pBuf[m_ReadBufPos++];
            }
            else // read byte from update file
            {
                // Uncompressed entries map one stream byte to one payload byte, so reading ends
                // exactly Size bytes after Startpos.
                int read = updateStream.ReadByte();
                m_BytesRead++;
                if ((long)m_BytesRead == m_pActiveUpdate.Size) m_AllBytesRead = true;
                data = (byte)read;
            }
            return true;
        }

        /// <summary>
        /// Counts consecutive unexpected answers across calls; it is shared by every caller of
        /// TestTargetAnswer and reset only by good answers and at the start of Task.
        /// </summary>
        private ulong retries=0;
        /// <summary>
        /// Reads one reply byte and turns it into a decision for the caller: ERR_WAIT to keep
        /// waiting, ERR_OK, ERR_END or ERR_READY as received, ERR_CRC to resend, and
        /// ERR_CANCEL_UPDATE to stop. TimeoutCnt is owned by the caller and counts consecutive
        /// silent reads; any received byte resets it.
        /// </summary>
        private DOWNLINK_ANSWERS TestTargetAnswer(ref ulong TimeoutCnt)
        //-------------------------------*******************************************************----------------------------------------------------
        {
            byte[] nbuf = new byte[10];

            if (serialDevicePort.Instance.Read(nbuf,1)==1)
            {
                TimeoutCnt=0;
                switch((DOWNLINK_ANSWERS)nbuf[0])
                {
                    case DOWNLINK_ANSWERS.ERR_WAIT:
                        return DOWNLINK_ANSWERS.ERR_WAIT;
                    case DOWNLINK_ANSWERS.ERR_OK:
                    case DOWNLINK_ANSWERS.ERR_END:
                    case DOWNLINK_ANSWERS.ERR_READY:
                        retries=0;
                        return (DOWNLINK_ANSWERS)nbuf[0];
                    default:
                        // Example: the first three unexpected bytes each return ERR_CRC so the
                        // caller resends; the fourth sets CrcError if it was ERR_CRC and
                        // OtherError otherwise, and either also sets result to Error.
                        if (++retries>3)
                        {
                            if(nbuf[0] == (byte)DOWNLINK_ANSWERS.ERR_CRC)
                            {
                                updateState=UpdateState.CrcError;
                            }
                            else
                            {
                                updateState=UpdateState.OtherError;
                            }
                            return DOWNLINK_ANSWERS.ERR_CANCEL_UPDATE;
                        }   
                        return DOWNLINK_ANSWERS.ERR_CRC;
                }
            }
            else
            {
                // timeout
                TimeoutCnt++;
                // Up to 19 silent reads in a row come back as ERR_WAIT; the 20th marks the target
                // as not responding, which does not close the port.
                if(TimeoutCnt<20) return DOWNLINK_ANSWERS.ERR_WAIT;
                m_UpdateInfo[applIdx].StatusMsg = Properties.Resources.notSuccessfulStr;
                updateState=UpdateState.TargetNotResponding;

                return DOWNLINK_ANSWERS.ERR_CANCEL_UPDATE;
            }
            
        }
            
        /// <summary>
        /// True when any selected AVR or flash-file entry with the same board id has status
        /// SUCCESS; Task marks the current entry PENDING before calling it, so the entry never
        /// counts itself.
        /// </summary>
        private bool AVRApplicationUpdatedSuccessfully(int ApplId)
        {
            bool retVal = false;
            for (int i = 0; i < selUpd.Nr; i++)
            {
                if ((config.m_Updates[selUpd.Idx[i]].Flags & (AVRApplication_Flag | FlashFileFlag)) != 0 && config.m_Updates[selUpd.Idx[i]].BoardID == ApplId)
                {
                    if (config.m_Updates[selUpd.Idx[i]].Status == UpdateConfig.UPDATE_STATUS.UPDATE_STATUS_SUCCESS)
                    {
                        retVal = true;
                    }
                }
            }
            return retVal;
        }



        /// <summary>
        /// task: process all selected updates.
        /// </summary>
        private void Task() 
        //------------------------------*************************************-----------------------------------------------------
        {

            // Every return sets a state first: Finished after a normal end, a format error or a
            // cancel while opening the port; Cancelled on other cancels; TargetNotResponding when
            // the bootloader stays silent. A failed block transfer keeps the error state that
            // TestTargetAnswer set and closes the port itself.
            int blockLength,j;
            ulong TimeoutCnt;
            bool bProcCompleted;
            DOWNLINK_ANSWERS procAnswer;
            UpdateConfig.APPLICATIONTYPS currAppId;
            // The 1000-byte buffer caps one AVR block, including its two length bytes.
            byte[] buf = new byte[1000];



            ResetUpdateInfo();
            // Raising Started before the port loop lets Cancel take effect while the port is still
            // being opened.
            updateState = UpdateState.Started;


            // The port is retried every 100 ms until it opens or the run is cancelled, with no
            // other limit.
            while (!bCancel)
            {
                if (serialDevicePort.Instance.openPort())
                {
                    break;
                }
                Thread.Sleep(100);
            }
            if (bCancel)
            {
                updateState = UpdateState.Finished;
                return;
            }

            buf[0] = (byte)UPLINK_CMDS.CMD_BOOTLOADERSTART;
            NrOfUpdatedTargets = 0;
            NrOfTargetsToUpdate = 0;

            // Per-run counters and flags are reset here so a reused instance starts from zero.
            applIdx = 0;
            retries = 0;
            rebootDone = false;
            bCancel = false;

            // If the first update is not a flash file, the device has to be set in the bootloader before an update can occur.
            // The bus is flushed, then '0xa4' is sent repeatedly until the target acknowledges with five '0x11'.
            if ((config.m_Updates[selUpd.Idx[applIdx]].Flags & FlashFileFlag) == 0)        // if active update is not a flash file
            {
                // ERR_READY is the only outcome that continues; ERR_OK means the bootloader never
                // answered CMD_ACTIVATE, and the port is closed here because TargetNotResponding
                // does not close it.
                switch (SetDeviceBootloaderToCmdStatus(true))
                {
                    case DOWNLINK_ANSWERS.ERR_CANCEL_UPDATE:
                        updateState = UpdateState.Cancelled;
                        return;
                    case DOWNLINK_ANSWERS.ERR_OK:
                        serialDevicePort.Instance.closePort();
                        updateState = UpdateState.TargetNotResponding;
                        return;
                    default:
                        break;
                }
            }

            updateState = UpdateState.Running;



            TimeoutCnt = 0;





            // All later answer reads through TestTargetAnswer use this timeout.
            serialDevicePort.Instance.Timeout = 150;


            // List-view row position; an entry and the alternative that stands in for it share one
            // row, so this can lag behind applIdx.
            int listViewPos=0;

            for(;;)
            {

                if (applIdx < selUpd.Nr) m_UpdateInfo[applIdx].listViewIdx = listViewPos;
                // After the last entry the targets are released: without a reboot a raw CMD_END is
                // sent, while after a flash-file reboot the protocol session is ended instead.
                if (applIdx == selUpd.Nr)
                {
                    if (!rebootDone)
                    {
                        buf[0] = (byte)UPLINK_CMDS.CMD_END;
                        serialDevicePort.Instance.Write(buf,1);
                    }
                    else
                    {
                        protocol.StopFlashUpdate();
                        protocol.Stop();
                    }
                    break;
                }

                m_pActiveUpdate = config.m_Updates[selUpd.Idx[applIdx]];
                // Marked PENDING before processing, so AVRApplicationUpdatedSuccessfully cannot
                // count this entry as already successful.
                config.m_Updates[selUpd.Idx[applIdx]].Status = UpdateConfig.UPDATE_STATUS.UPDATE_STATUS_PENDING;
                //here start new update
                var appId = m_pActiveUpdate.BoardID;

                //Recognize the  Application Type
                switch (m_pActiveUpdate.Flags & (AVRApplication_Flag | XSVFApplication_Flag | FlashFileFlag))
                {
                
                // Exactly one type flag must survive the mask; a combination such as AVR plus
                // flash file, or no flag at all, falls to default and ends the run with a format
                // error.
                case AVRApplication_Flag:                    // AVR
                    currAppId = UpdateConfig.APPLICATIONTYPS.AVR_APPLICATION;
                    break;
                case XSVFApplication_Flag:                       // XSVF
                    currAppId = UpdateConfig.APPLICATIONTYPS.XSVF_APPLICATION;
                    break;
                case FlashFileFlag:                       // flash file
                    currAppId = UpdateConfig.APPLICATIONTYPS.FLASH_FILE_APPLICATION;
                    break;
                default:
                    ErrorFileformatCancelUpdate();
                    return;
                }

                // Each entry is read from its own Startpos, so entries may sit anywhere in the
                // shared stream.
                updateStream.Seek(m_pActiveUpdate.Startpos, SeekOrigin.Begin);
                procAnswer = DOWNLINK_ANSWERS.ERR_END;

                // Get Number of boards for update

                NrOfIdenticalTargets = 1;
                switch(currAppId)
                {
                case UpdateConfig.APPLICATIONTYPS.AVR_APPLICATION:          // for the AVR and XSVF Application Id's is sent to the
                case UpdateConfig.APPLICATIONTYPS.XSVF_APPLICATION:         // device to check the existance of such a board
                    if (currAppId == UpdateConfig.APPLICATIONTYPS.AVR_APPLICATION)
                    {
                        // Only AVR entries ask for the board count, twice for agreement; the
                        // return value is ignored, so a failed query leaves NrOfIdenticalTargets
                        // at 0.
                        GetNrOfBoardsToUpdate(appId, out NrOfIdenticalTargets, 2);
                    }
                    // The id is sent with its bitwise complement, e.g. id 0x05 goes out as 0x05,
                    // 0xFA, and the pair is resent for as long as TestTargetAnswer asks for a
                    // resend.
                    buf[0] = (byte)UPLINK_CMDS.CMD_APPL_ID;
                    serialDevicePort.Instance.Write(buf,1);
                    buf[0] = (byte)appId;
                    buf[1] = (byte)~appId;
                    do
                    {
                        serialDevicePort.Instance.Write(buf,2);
                        if (bCancel)
                        {
                            updateState = UpdateState.Cancelled;
                            return;
                        }
                    } while ((procAnswer=TestTargetAnswer(ref TimeoutCnt))==DOWNLINK_ANSWERS.ERR_CRC);
                    // XSVF entries also send the application type as a big-endian 16-bit value,
                    // e.g. 258 becomes 0x01, 0x02, and one further answer decides the outcome.
                    if (currAppId != UpdateConfig.APPLICATIONTYPS.AVR_APPLICATION && procAnswer == DOWNLINK_ANSWERS.ERR_OK)
                    {
                        buf[0] = (byte) ((int) currAppId / 256);
                        buf[1] = (byte) ((int) currAppId % 256);
                        serialDevicePort.Instance.Write(buf,2);
                        procAnswer = TestTargetAnswer(ref TimeoutCnt);
                    }
                    
                    break;
                // Flash files skip the handshake here; their targets are reached later through the
                // protocol in UpdateFlashFile.
                case UpdateConfig.APPLICATIONTYPS.FLASH_FILE_APPLICATION:
                    procAnswer = DOWNLINK_ANSWERS.ERR_OK;
                    break;
                default:
                    currAppId = UpdateConfig.APPLICATIONTYPS.UNKNOWN_APPLICATIONTYP;
                    break;
                }
                // Only ERR_OK lets the entry proceed; ERR_END and other answers mark it failed and
                // switch currAppId to UNKNOWN so nothing is transferred, but the loop goes on with
                // the next entry.
                switch(procAnswer)
                {
                    case DOWNLINK_ANSWERS.ERR_OK:
                        if (NrOfIdenticalTargets > 1)
                        {
                            // Example: three identical boards give the text "3 *  "; raising
                            // Running lets listeners show it.
                            m_UpdateInfo[applIdx].ApplInfo2 = String.Format("{0:d} *  ", NrOfIdenticalTargets );
                            updateState=UpdateState.Running;
                        }

                        break;
                    case DOWNLINK_ANSWERS.ERR_CANCEL_UPDATE:
                        updateState = UpdateState.Cancelled;
                        return;
                    case DOWNLINK_ANSWERS.ERR_END:
                        if (currAppId == UpdateConfig.APPLICATIONTYPS.UNKNOWN_APPLICATIONTYP)
                        {
                            m_UpdateInfo[applIdx].StatusMsg = Properties.Resources.unkownApplicationStr;
                        }
                        else
                        {
                            m_UpdateInfo[applIdx].StatusMsg = Properties.Resources.missingTargetStr;
                        }
                        config.m_Updates[selUpd.Idx[applIdx]].Status = UpdateConfig.UPDATE_STATUS.UPDATE_STATUS_ERROR;
                        currAppId = UpdateConfig.APPLICATIONTYPS.UNKNOWN_APPLICATIONTYP;
                        updateState = UpdateState.Running;
                        break;
                    default:
                        m_UpdateInfo[applIdx].StatusMsg = Properties.Resources.notSuccessfulStr;
                        updateState=UpdateState.Running;
                        currAppId = UpdateConfig.APPLICATIONTYPS.UNKNOWN_APPLICATIONTYP;
                        break;
                }

                // Reader state is reset for each entry; m_ReadBufPos needs no reset because
                // ReadUpdateByte sets it whenever it refills the buffer.
                bProcCompleted = false;
                m_BytesRead = 0;
                m_BytesInReadBuf = 0;
                m_AllBytesRead = false;

                switch(currAppId)
                {
                case UpdateConfig.APPLICATIONTYPS.FLASH_FILE_APPLICATION:               
                    // A flash file is written only if an AVR or flash-file entry for the same
                    // board already succeeded, or if it is the first selected entry; otherwise it
                    // is recorded as a missing target.
                    if (AVRApplicationUpdatedSuccessfully(m_pActiveUpdate.BoardID) || applIdx == 0)
                    {
                        if (!UpdateFlashFile(m_pActiveUpdate))
                        {
                            m_UpdateInfo[applIdx].StatusMsg = Properties.Resources.notSuccessfulStr;
                            updateState = UpdateState.Error;
                        }
                        else
                        {
                            bProcCompleted = true;
                        }
                    }
                    else
                    {
                        m_UpdateInfo[applIdx].StatusMsg = Properties.Resources.missingTargetStr;
                        updateState = UpdateState.Error;
                        config.m_Updates[selUpd.Idx[applIdx]].Status = UpdateConfig.UPDATE_STATUS.UPDATE_STATUS_ERROR;
                    }
                    break;
                case UpdateConfig.APPLICATIONTYPS.AVR_APPLICATION:
                    // Each block in the stream is a two-byte big-endian length n followed by n
                    // bytes, and the length bytes are sent too, so blockLength is n + 2; e.g.
                    // 0x01, 0x00 gives 258, and anything over the 1000-byte buffer ends the run as
                    // a format error.
                    blockLength=0;
                    procAnswer = DOWNLINK_ANSWERS.ERR_OK;
                    do
                    {
                        if (bCancel)
                        {
                            updateState = UpdateState.Cancelled;
                            return;
                        }
                        // A new block is read only after ERR_OK. After ERR_CRC the same buf and
                        // blockLength are sent again.
                        if (procAnswer==DOWNLINK_ANSWERS.ERR_OK)
                        {
                            for(j=0;j<2;j++)
                            {
                                if (!ReadUpdateByte(out buf[j]))
                                {
                                    ErrorFileformatCancelUpdate();
                                    return;
                                }
                       
                            }
                            blockLength = 256*buf[0] + buf[1] + 2;
                            if (blockLength > buf.Length)
                            {
                                ErrorFileformatCancelUpdate();
                                return;
                            }
                            for(j=2;j<blockLength;j++)
                            {
                                if (!ReadUpdateByte(out buf[j]))
                                {
                                    ErrorFileformatCancelUpdate();
                                    return;
                                }
                            }
                            // Progress is reported once per block, after the whole block has been
                            // read.
                            SetProgressUpdate(m_BytesRead);
                        }

                        serialDevicePort.Instance.Write(buf,blockLength);
                        // ERR_WAIT, including each single silent read, keeps the loop waiting;
                        // only a cancel or TestTargetAnswer's own limits end the wait.
                        while((procAnswer=TestTargetAnswer(ref TimeoutCnt))==DOWNLINK_ANSWERS.ERR_WAIT)
                        {
                            if (bCancel)
                            {
                                updateState=UpdateState.Cancelled;
                                return;
                            }
                        } 

                        // ERR_CRC resends the same block, and ERR_OK finishes the entry only when
                        // the stream is used up. ERR_END counts as success after the last byte and
                        // as failure before it. In both cases the loop condition stops on ERR_END.
                        switch(procAnswer)
                        {
                            case DOWNLINK_ANSWERS.ERR_CRC:
                                break;
                            case DOWNLINK_ANSWERS.ERR_OK:
                                bProcCompleted = m_AllBytesRead;
                                break;
                            case DOWNLINK_ANSWERS.ERR_END:
                                if (!m_AllBytesRead)
                                {
                                    m_UpdateInfo[applIdx].StatusMsg = Properties.Resources.notSuccessfulStr;
                                    updateState = UpdateState.Error;
                                }
                                else bProcCompleted = true;
                                break;
                            // TestTargetAnswer has already set an error state, which does not
                            // close the port, so the port and any protocol session are shut down
                            // here before leaving.
                            case DOWNLINK_ANSWERS.ERR_CANCEL_UPDATE:
                                if (rebootDone) protocol.Stop();
                                serialDevicePort.Instance.closePort();
                                return;
                        }
                    }
                    while(procAnswer!=DOWNLINK_ANSWERS.ERR_END && !bProcCompleted);

                    break;
                case UpdateConfig.APPLICATIONTYPS.UNKNOWN_APPLICATIONTYP:
                    break;
                }

                // A NrOfIdenticalTargets of 0, from a failed count query, is counted as one target
                // here and below.
                if(bProcCompleted)
                {
                    m_UpdateInfo[applIdx].Progress = 100;
                    if (NrOfIdenticalTargets!=0) NrOfUpdatedTargets+=NrOfIdenticalTargets;
                    else NrOfUpdatedTargets++;
                    updateState=UpdateState.Running;
                    config.m_Updates[selUpd.Idx[applIdx]].Status = UpdateConfig.UPDATE_STATUS.UPDATE_STATUS_SUCCESS;
                }
                else config.m_Updates[selUpd.Idx[applIdx]].Status = UpdateConfig.UPDATE_STATUS.UPDATE_STATUS_ERROR;
                applIdx++;
                // An entry whose identicalWithId is not -1 is an alternative to the entry before
                // it. With A followed by its alternative B: if A succeeded, B is skipped, its row
                // hidden and one row's targets counted. If A failed, A's row is hidden and B is
                // tried next on the same list-view row.
                if (applIdx == selUpd.Nr || config.m_Updates[selUpd.Idx[applIdx]].identicalWithId == -1)
                {
                    listViewPos++;
                    if (NrOfIdenticalTargets!=0) NrOfTargetsToUpdate+=NrOfIdenticalTargets;
                    else NrOfTargetsToUpdate++;
                }
                else
                {
                    if (bProcCompleted)
                    {
                        m_UpdateInfo[applIdx].listViewIdx = -1;
                        applIdx++; listViewPos++;
                        if (NrOfIdenticalTargets!=0) NrOfTargetsToUpdate+=NrOfIdenticalTargets;
                        else NrOfTargetsToUpdate++;
                    }
                    else
                    {
                        m_UpdateInfo[applIdx-1].listViewIdx = -1;
                    }

                }
            }
            // Success needs at least one updated target and a count equal to the targets counted
            // per row; otherwise result keeps Error, CancelledByUser or NotStarted.
            if (NrOfUpdatedTargets > 0 && (NrOfUpdatedTargets == NrOfTargetsToUpdate))
            {
                result = UpdateResult.Success;
            }
            updateState = UpdateState.Finished;

        }


        #region update flash file

        /// <summary>
        /// Clears every slot, not only the selected ones, so texts from a previous run do not
        /// linger.
        /// </summary>
        private void ResetUpdateInfo()
        {
            for(int i=0;i<UpdateConfig.MAX_NR_OF_UPDATES_FOR_EACH_FIRMWARE;i++)
            {
                m_UpdateInfo[i].Progress = 0;
                m_UpdateInfo[i].StatusMsg = "";
                m_UpdateInfo[i].ApplInfo = "";
                m_UpdateInfo[i].ApplInfo2 = "";
                m_UpdateInfo[i].listViewIdx = -1;
            }
        }

        /// <summary>
        /// Sends one flash-file entry through the protocol object, rebooting the devices first on
        /// the run's first flash file. rebootDone is set before that, so the reboot is tried once
        /// per run whatever its outcome. The entry holds a 16-byte header whose first byte becomes
        /// the suffix character, then Size - 16 data bytes; e.g. Size 1040 gives 1024 data bytes.
        /// </summary>
        private bool UpdateFlashFile(UpdateConfig.UpdatesStruct update)
        //------------------------------*************s************************-----------------------------------------------------
        {
            if (protocol == null)
            {
                protocol = new QuavinoProtocol(serialDevicePort.Instance);
            }
            if (!rebootDone)
            {
                rebootDone = true;
                if (!RebootDevices())
                {
                }
            }
            byte[] data = new byte[update.Size - 16];
            updateStream.Seek(update.Startpos, SeekOrigin.Begin);
            char suffix = (char)updateStream.ReadByte();
            updateStream.Seek(update.Startpos + 16, SeekOrigin.Begin);
            updateStream.Read(data, 0, (int)(update.Size - 16));
            return protocol.WriteFlashFile(suffix, data, new QuavinoProtocol.ProgressHandler(MyProgressHandler), ref bCancel);
        }

        /// <summary>
        /// Asks each flash-file target to prepare through SendFWFlashUpdates, ends bootloader mode
        /// with CMD_END and waits 3 s. It then hands the port to the protocol object and polls the
        /// device type up to 20 times, 200 ms apart, each with a 1000 timeout. Returns true when a
        /// device answered before a cancel.
        /// </summary>
        private bool RebootDevices()
        {
            QuavinoProtocol.ComDevices myDeviceType;
            int cntr = 0 ;
            m_UpdateInfo[applIdx].StatusMsg = Properties.Resources.rebootingDevicesStr;
            updateState = UpdateState.Running;
            SendFWFlashUpdates();
            SendCmdEnd();
            // wait 3 sec
            Thread.Sleep(3000);

            // The raw port session is closed before protocol.Start reuses
            // serialDevicePort.Instance.
            serialDevicePort.Instance.close();
            protocol.Start(ownDevCommAddr);
            protocol.DisableSendRetry();
            for(;(cntr++<20)&&!bCancel;Thread.Sleep(200))
            {
                if (protocol.CmdGetDeviceType(out myDeviceType, 1000, true))
                {
                    break;
                }
            }
            // cntr ends at the attempt number when a poll succeeds, e.g. 1 on the first try, but
            // at 21 after twenty failures because the last loop test still increments it, so cntr
            // <= 20 means a device answered.
            if (cntr <= 20 && !bCancel)
            {
                m_UpdateInfo[applIdx].StatusMsg = "";
                return true;
            }
            return false;
        }


        /// <summary>
        /// Send an end command to all targets, to be ready for normal operation
        /// </summary>
        private void SendCmdEnd()
        {
            byte[] buf = new byte[2];
            buf[0]=(byte)UPLINK_CMDS.CMD_END;
            serialDevicePort.Instance.Write(buf,1);
        }

        /// <summary>
        /// Sends CMD_FWFLASH_UPDATE with the board id of every selected flash-file entry and stops
        /// with false at the first answer other than ERR_OK. A single silent read comes back as
        /// ERR_WAIT and so also stops it.
        /// </summary>
        private bool SendFWFlashUpdates()
        {
            DOWNLINK_ANSWERS procAnswer;
            ulong TimeoutCnt = 0;
            int i=0;
            byte[] buf = new byte[3];
            buf[0]=(byte)UPLINK_CMDS.CMD_FWFLASH_UPDATE;
            for(i = 0; i < selUpd.Nr; i++)
            {
                if ((config.m_Updates[selUpd.Idx[i]].Flags & FlashFileFlag) != 0)
                {
                    buf[1] = (byte)config.m_Updates[selUpd.Idx[i]].BoardID;
                    serialDevicePort.Instance.Write(buf,2);

                    procAnswer = TestTargetAnswer(ref TimeoutCnt);
                    if (procAnswer != DOWNLINK_ANSWERS.ERR_OK)
                    {
                        return false;
                    }
                }
            }
            return true;

        }

        #endregion update flash file

        #endregion private methods and data




        #region NotifyStateHandler

        /// <summary>
        /// Closes the port when a run ends through Cancelled or Finished; exceptions from closing
        /// are caught, so the state event still reaches later subscribers.
        /// </summary>
        private void MyUpdateStateHandler(UpdateState actualState)
        //------------------------------*************s************************-----------------------------------------------------
        {
            if ((actualState == UpdateState.Cancelled) || (actualState == UpdateState.Finished))
            {
                try
                {
                    serialDevicePort.Instance.closePort();
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion NotifyStateHandler


        /// <summary>
        /// Forwards the protocol's progress value to SetProgressUpdate, which treats it as a byte
        /// count against the active entry's Size.
        /// </summary>
        private void MyProgressHandler(int progress)
        //------------------------------*************s************************-----------------------------------------------------
        {
           SetProgressUpdate((ulong)progress);
        }

        /// <summary>
        /// Turns bytes read into a percentage for the current slot with integer division, e.g. 500
        /// of 2000 bytes gives 25, and raises Running so listeners refresh.
        /// </summary>
        private void SetProgressUpdate(ulong bytesRead){
            m_UpdateInfo[applIdx].Progress=100*bytesRead/(ulong)m_pActiveUpdate.Size;
            updateState=UpdateState.Running;
        }

        /// <summary>
        /// Error records result as Error, then Finished closes the port through the constructor's
        /// handler; every caller returns right after.
        /// </summary>
        private void ErrorFileformatCancelUpdate()
            //------------------------------*************s************************-----------------------------------------------------
        {
            m_UpdateInfo[applIdx].StatusMsg = Properties.Resources.updateErrorWrongFormatStr;
            updateState = UpdateState.Error;
            updateState = UpdateState.Finished;

        }
    }
}
