/*
 * A serial-port update dialog that loads the update package held in the application resources,
 * parses its header into an UpdateConfig, and hands the selected entries to an UpdateThread on the
 * chosen COM port. Load builds the port list and the three-column list view, then reads the
 * header, which fills m_UpdateConfig and m_SelUpd, adds one row per distinct description and, in
 * auto mode, starts the update at once. The thread reports back through UpdateStateEvent, whose
 * handler moves onto the UI thread and sets the status text, the button states, the per-row
 * progress bars and the process exit code. Two further buttons wrap a single user-chosen file
 * behind a 16-byte header and send it through the same thread. Callers can also pass a list of
 * board ids that narrows which package entries are offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;

namespace Update
{
    public partial class UpdateForm : Form
    {
        /// <summary>
        /// Marks "nothing chosen" both for the selection indices and for the identicalWithId row
        /// links between entries.
        /// </summary>
        private const int NOT_SELECTED = -1;
        private const int USE_ALL_BOARDS = 0;
        /// <summary>
        /// Set by GetFileVersion in OpenFileAndReadHeader; the value NR_OF_VALID_VERSIONS is
        /// rejected there as an unknown version.
        /// </summary>
        UpdateFile.UPDATEFILE_VERSION UpdatefileVersion;
        /// <summary>
        /// Parsed contents of the package; the same instance is passed to the thread by
        /// btnStart_Click.
        /// </summary>
        private UpdateConfig m_UpdateConfig = new UpdateConfig();
        /// <summary>
        /// Indices of the hardware configurations on offer; the header reader sets it to the single
        /// entry 0.
        /// </summary>
        private UpdateConfig.HwIdxStruct m_UsedHwConf = new UpdateConfig.HwIdxStruct(0);
        private int m_UsedHwConf_SelIdx = 0;
        private int m_SelFwConfIdx = 0;
        /// <summary>
        /// Indices into m_UpdateConfig.m_Updates chosen for the run; its Nr also bounds the loop in
        /// UpdateProgress.
        /// </summary>
        private UpdateConfig.UpdateIdxStruct m_SelUpd = new UpdateConfig.UpdateIdxStruct(0);
        private UpdateFile m_updateFile;
        private UpdateThread updateThread;
        /// <summary>
        /// When true, Load presses Start itself once the header is read.
        /// </summary>
        private bool autoUpdate = false;
        /// <summary>
        /// When true, the form closes itself after a finished update or when an auto start cannot
        /// proceed.
        /// </summary>
        private bool autoEnd = false;
        /// <summary>
        /// Port number from the caller, matched against the name "COM" plus that number;
        /// NOT_SELECTED falls back to the first listed port.
        /// </summary>
        private int comPort = NOT_SELECTED;
        /// <summary>
        /// Null means no filtering; otherwise FilterUpdates keeps only the entries whose board id
        /// is listed.
        /// </summary>
        private List<string> boardIds = null;
        /// <summary>
        /// Used only to decide whether the window centers on its parent or on the screen.
        /// </summary>
        private Form parent = null;
        
        // Constructors
        public UpdateForm()
        {
            // The designer layout is built before the thread is created, so every control exists
            // before any state event can reach the handler.
            InitializeComponent();
            updateThread = new UpdateThread();
            updateThread.UpdateStateEvent += new UpdateThread.UpdateStateHandler(updateThread_UpdateStateEvent);
        }

        /// <summary>
        /// Shorthand for the auto-mode caller: autoEnd is always true here and no board filter is
        /// set.
        /// </summary>
        public UpdateForm(Form parent, int comPort, bool autoUpdate)
            : this()
        {
            this.autoUpdate = autoUpdate;
            this.autoEnd = true;
            this.comPort = comPort;
            this.parent = parent;
        }

        /// <summary>
        /// Same as the constructor above, but the caller chooses autoEnd and may pass board ids for
        /// FilterUpdates.
        /// </summary>
        public UpdateForm(Form parent, int comPort, bool autoUpdate, bool autoEnd, List<string> boardIds)
            : this()
        {
            this.autoUpdate = autoUpdate;
            this.comPort = comPort;
            this.parent = parent;
            this.boardIds = boardIds;
            this.autoEnd = autoEnd;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="UpdateRunning"></param>
        private void EnableButtons(bool UpdateRunning)
        {
            // Cancel is enabled only while an update runs, and the FormClosing handler reads
            // btnCancel.Enabled to tell whether an update is in progress.
            btnCancel.Enabled = UpdateRunning;
            btnStart.Enabled = !UpdateRunning;
            btnExit.Enabled = !UpdateRunning;
            cbComPort.Enabled = !UpdateRunning;
        }

        /// <summary>
        /// 
        /// </summary>
        private void UpdateProgress()
        {
            // Copies each selected entry's progress and status from the thread's m_UpdateInfo into
            // the list view; entries whose listViewIdx is NOT_SELECTED have no row of their own
            // and are skipped. Example: progress 40 with status "Writing" shows "40% Writing" and
            // sets the bar to 40.
            for (int i = 0; i < m_SelUpd.Nr; i++)
            {
                if (updateThread.m_UpdateInfo[i].listViewIdx != NOT_SELECTED)
                {
                    UpdateListViewLine(updateThread.m_UpdateInfo[i].listViewIdx, String.Format("{0:d}% {1:s}", updateThread.m_UpdateInfo[i].Progress, updateThread.m_UpdateInfo[i].StatusMsg), (int)updateThread.m_UpdateInfo[i].Progress);
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        bool ReadUpdatePositions()
        {
            // Reads the stored position of each of the m_NrOfUpdates entries in order and stops at
            // the first failed read; it succeeds only when every read works and GetBoardId then
            // returns 0.
            int boardId;
            for (int i = 0; i < m_UpdateConfig.m_NrOfUpdates; i++)
            {
                if (!m_updateFile.ReadUpdatePosition(ref m_UpdateConfig.m_Updates[i]))
                {
                    return false;
                }
            }

            boardId = (int)m_updateFile.GetBoardId();
            if (boardId != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates the package version, reads every entry, links entries with equal descriptions,
        /// applies the board filter and builds a single hardware and firmware configuration that
        /// lists all entries. It returns false after showing an error, or after ending an auto run
        /// that has nothing to update. On success it shows the rows, leaving m_SelUpd ready for
        /// btnStart_Click.
        /// </summary>
        bool OpenFileAndReadHeader()
        {
            ulong _crc = 0;
            ulong NrOfAppl;
            ulong i;
            bool ok;
            string fileVersionOfFileInManifest = "";
            
            // The selection is cleared first, so a failed read leaves nothing for Start to send.
            m_SelUpd.Nr = 0;
            _crc = m_updateFile.GetCRC();

            ok = false;
            i = 0L;
            if (!m_updateFile.GetFileVersion(out fileVersionOfFileInManifest, out UpdatefileVersion))
            {
                ErrorFileformat();
                return false;
            }
            // The sentinel value of the version enum serves as the "not a known version" answer,
            // and the error text includes the version string read from the manifest.
            if (UpdatefileVersion != UpdateFile.UPDATEFILE_VERSION.NR_OF_VALID_VERSIONS)
            {
                ok = true;
            }
            if(!ok){
                String errorText = String.Format(Properties.Resources.wrongFileVersionStr, fileVersionOfFileInManifest);
                MessageBox.Show(this, errorText, "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            switch (UpdatefileVersion)
            {
                // Both known versions share the same layout and are parsed by the same code.
                case UpdateFile.UPDATEFILE_VERSION.V1_00:
                case UpdateFile.UPDATEFILE_VERSION.V1_01:
                    {
                        UpdateConfig.UpdatesStruct upd = new UpdateConfig.UpdatesStruct();
                        int j; //pointer to valid entries
                        // A package with no entries is treated as a format error.
                        if ((NrOfAppl = m_updateFile.GetNrOfAppl()) == 0)
                        {
                            ErrorFileformat();
                            return false;
                        }

                        j = 0;
                        for (i = 0; i < NrOfAppl; i++)
                        {
                            //read element i from file
                            if (!m_updateFile.ReadUpdateStruct(ref upd))
                            {
                                ErrorFileformat();
                                return false;
                            }
                            // An entry whose Description equals that of the entry just before it
                            // is linked to that entry's index; ShowUpdateInfo gives linked entries
                            // no row of their own. Example: descriptions "A", "A", "B" give links
                            // -1, 0, -1 and two rows. Because j always equals i here, m_Updates[i
                            // - 1] is the previously stored entry.
                            if (i != 0)
                            {
                                if (String.Compare(upd.Description, m_UpdateConfig.m_Updates[i - 1].Description) == 0)
                                {
                                    upd.identicalWithId = (int)(i - 1);
                                }
                                else
                                {
                                    upd.identicalWithId = NOT_SELECTED;
                                }
                            }
                            else
                            {
                                upd.identicalWithId = NOT_SELECTED;
                            }
                            m_UpdateConfig.m_Updates[j] = upd;
                            j++;
                        }
                        // m_NrOfUpdates must be set before ReadUpdatePositions, which loops up to
                        // it.
                        m_UpdateConfig.m_NrOfUpdates = j;

                        if (!ReadUpdatePositions())
                        {
                            ErrorFileformat();
                            return false;
                        }
                    }
                    // Positions were read for every entry before the filter runs, so the kept
                    // entries carry their positions along when FilterUpdates compacts them.
                    if (boardIds != null)
                    {
                        m_UpdateConfig.m_NrOfUpdates = FilterUpdates((int)NrOfAppl);
                    }
                    // An auto run with nothing left to update reports NotStarted as the exit code;
                    // the form stays open unless autoEnd is set.
                    if (m_UpdateConfig.m_NrOfUpdates == 0 && autoUpdate)
                    {
                        Environment.ExitCode = (int)UpdateThread.UpdateResult.NotStarted;
                        if (autoEnd)
                        {
                            Close();
                        }
                        return false;
                    }
                    //no firmware selection
                    m_UpdateConfig.m_NrOfHardwareconfigurations = 1;
                    // Every remaining entry goes into hardware configuration 0, firmware
                    // configuration 0, in package order, so IdxInUpdates[k] is k.
                    m_UpdateConfig.m_HWConf[0].NrOfFirmwarconfigurations = 1;
                    m_UpdateConfig.m_HWConf[0].FwConf[0].NrOfUpdates = m_UpdateConfig.m_NrOfUpdates;
                    for (i = 0; i < (ulong)m_UpdateConfig.m_NrOfUpdates; i++)
                    {
                        m_UpdateConfig.m_HWConf[0].FwConf[0].IdxInUpdates[i] = (int)i;
                    }
                    // With exactly one configuration and both selection indices at 0, the dispatch
                    // below always reaches ShowUpdateInfo with all updates shown.
                    m_UsedHwConf.Nr = 1;
                    m_UsedHwConf.Idx[0] = 0;
                    m_UsedHwConf_SelIdx = 0;
                    m_SelFwConfIdx = 0;
                    m_SelUpd.Nr = 0;

                    break;
            }

            //initiators methods
            if (m_UsedHwConf_SelIdx == NOT_SELECTED)
                ShowHardwareSelection();
            else if (m_SelFwConfIdx == NOT_SELECTED)
                ShowFirmwareSelection(m_UsedHwConf_SelIdx);
            else
            {
                // Passing true only when nothing is selected yet makes ShowUpdateInfo rebuild the
                // selection and the rows.
                ShowUpdateInfo(m_SelFwConfIdx, (m_SelUpd.Nr == 0));
            }

            return true;
        }

        /// <summary>
        /// Keeps only the updates whose BoardID appears as a numeric entry in boardIds, compacting
        /// m_Updates in place in original order and returning how many remain. An entry that does
        /// not parse as a number is never matched as an id. Example: with boardIds {"3", "p2",
        /// "5"}, an update for board 3 is kept only if Flags has FLASH_FILE set, an update for
        /// board 5 is always kept, and all others are dropped.
        /// </summary>
        private int FilterUpdates(int nrOfUpdates)
        {
            // lastUsedIdx holds the original index of the last kept entry, so the links, which
            // still use original indices, can be checked against it.
            int usedUpdates = 0;
            int lastUsedIdx = NOT_SELECTED;
            for (int i = 0; i < nrOfUpdates; i++)
            {
                for (int j = 0; j < boardIds.Count; j++)
                {
                    string boardIdString = boardIds[j];
                    int boardId = 0;
                    // Entries that do not parse as numbers, such as the "p" conditions, are passed
                    // over in this outer search.
                    if (Int32.TryParse(boardIdString, out boardId))
                    {
                        bool n2rAvailable = false;
                        if (boardId == m_UpdateConfig.m_Updates[i].BoardID)
                        {
                            // Entries of two or more characters starting with 'p' that directly
                            // follow the matched id are conditions on it. "p1" needs the AVR flag
                            // and "p2" the FLASH_FILE flag. Any one satisfied condition keeps the
                            // update, and with no 'p' entries the update is kept unconditionally.
                            int n2rInfoIndex = j + 1;
                            if (n2rInfoIndex < boardIds.Count && boardIds[n2rInfoIndex].Length > 1 && boardIds[n2rInfoIndex][0] == 'p')
                            {
                                // there is some n2r information in the package
                                while (!n2rAvailable && n2rInfoIndex < boardIds.Count && boardIds[n2rInfoIndex].Length > 1 && boardIds[n2rInfoIndex][0] == 'p')
                                {
                                    if (boardIds[n2rInfoIndex][1] == '1')
                                    {
                                        if ((m_UpdateConfig.m_Updates[i].Flags & UpdateConfig.AVR) == UpdateConfig.AVR)
                                        {
                                            n2rAvailable = true;
                                        }
                                    }
                                    else if (boardIds[n2rInfoIndex][1] == '2')
                                    {
                                        if ((m_UpdateConfig.m_Updates[i].Flags & UpdateConfig.FLASH_FILE) == UpdateConfig.FLASH_FILE)
                                        {
                                            n2rAvailable = true;
                                        }
                                    }
                                    n2rInfoIndex++;
                                }
                            }
                            else
                            {
                                n2rAvailable = true;
                            }
                            if (n2rAvailable)
                            {
                                if (i != usedUpdates)
                                {
                                    m_UpdateConfig.m_Updates[usedUpdates] = m_UpdateConfig.m_Updates[i];
                                }
                                // An alternative keeps its row link only when its predecessor was kept.
                                if (m_UpdateConfig.m_Updates[usedUpdates].identicalWithId != NOT_SELECTED)
                                {
                                    // Example: with originals 0 to 3 and 1 dropped, original 2
                                    // moves to 1 and loses a link to 1, while original 3 moves to
                                    // 2 and its link to 2 becomes 1.
                                    m_UpdateConfig.m_Updates[usedUpdates].identicalWithId = (m_UpdateConfig.m_Updates[usedUpdates].identicalWithId == lastUsedIdx) ? usedUpdates - 1 : NOT_SELECTED;
                                }
                                lastUsedIdx = i;
                                usedUpdates++;
                            }
                            // The search over boardIds ends at the first entry equal to this
                            // update's id, whether the update was kept or not.
                            break;
                        }
                    }
                }
            }
            return usedUpdates;
        }

        /// <summary>
        /// 
        /// </summary>
        private void ShowHardwareSelection()
        {
            // With one hardware configuration the choice is made at once; otherwise both
            // selections are cleared to NOT_SELECTED.
            if (m_UsedHwConf.Nr == 1)
            {
                ShowFirmwareSelection(0);

            }
            else
            {
                m_UsedHwConf_SelIdx = NOT_SELECTED;
                m_SelFwConfIdx = NOT_SELECTED;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="SelectedPossibleHWConfIndex"></param>
        private void ShowFirmwareSelection(int SelectedPossibleHWConfIndex)
        {
            // Recording the hardware choice first matters because GetSelHwConfIdx, used on the
            // next line, reads it.
            m_UsedHwConf_SelIdx = SelectedPossibleHWConfIndex;
            m_SelFwConfIdx = NOT_SELECTED;
            // A hardware configuration with exactly one firmware configuration moves on to showing
            // all of its updates.
            if (m_UpdateConfig.m_HWConf[GetSelHwConfIdx()].NrOfFirmwarconfigurations == 1)
            {
                ShowUpdateInfo(0, true);
            }

        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="SelectedFwConfIndex"></param>
        /// <param name="ShowAllUpdatesInFirmware"></param>
        private void ShowUpdateInfo(int SelectedFwConfIndex, bool ShowAllUpdatesInFirmware)
        {
            // Rebuilds m_SelUpd from the firmware configuration's IdxInUpdates in order and adds
            // one list row per entry that is not linked to its predecessor; linked entries are
            // still selected but share the row of the entry they follow.
            m_SelFwConfIdx = SelectedFwConfIndex;
            //----- Show all files in selected firmware -----
            if (ShowAllUpdatesInFirmware)
            {
                UpdateConfig.FirmwareconfigurationsStruct fw = m_UpdateConfig.m_HWConf[GetSelHwConfIdx()].FwConf[m_SelFwConfIdx];


                // Nr is reset before the loop, so rows are appended while the selection list is
                // rebuilt from scratch.
                m_SelUpd.Nr = 0;
                for (int i = 0; i < fw.NrOfUpdates; i++)
                {
                    m_SelUpd.Idx[m_SelUpd.Nr++] = fw.IdxInUpdates[i];
                    if (m_UpdateConfig.m_Updates[fw.IdxInUpdates[i]].identicalWithId == NOT_SELECTED) //not already shown
                    {
                        AddListViewItem(m_UpdateConfig.m_Updates[fw.IdxInUpdates[i]].Description);
                    }

                }
            }
            // Progress is refreshed even when no rows were added, so existing rows reflect the
            // thread's current state.
            UpdateProgress();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private int GetSelHwConfIdx()
        {
            // Maps the selection index through m_UsedHwConf.Idx to a real HWConf index;
            // m_UsedHwConf_SelIdx must not be NOT_SELECTED here, because -1 is not a valid array
            // index.
            return m_UsedHwConf.Idx[m_UsedHwConf_SelIdx];
        }


        /// <summary>
        /// 
        /// </summary>
        private void ErrorFileformat()
        {
            MessageBox.Show(this, Properties.Resources.wrongFileFormatStr, "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Overrides several designer settings (XP style, hot tracking) and adds the three columns;
        /// each call adds three more columns, so it runs once, from Load.
        /// </summary>
        private void InitListView()
        {
            GlacialComponents.Controls.GLColumn colApplication = new GlacialComponents.Controls.GLColumn();
            GlacialComponents.Controls.GLColumn colProgress = new GlacialComponents.Controls.GLColumn();
            GlacialComponents.Controls.GLColumn colStatus = new GlacialComponents.Controls.GLColumn();

            lvUpdateInfo.AllowColumnResize = false;
            lvUpdateInfo.AllowMultiselect = false;
            lvUpdateInfo.AlternateBackground = System.Drawing.Color.ForestGreen;
            lvUpdateInfo.AlternatingColors = false;
            lvUpdateInfo.AutoHeight = true;
            lvUpdateInfo.BackColor = System.Drawing.SystemColors.ControlLightLight;
            lvUpdateInfo.BackgroundStretchToFit = true;
            lvUpdateInfo.ControlStyle = GlacialComponents.Controls.GLControlStyles.XP;
            lvUpdateInfo.FullRowSelect = true;
            lvUpdateInfo.GridColor = System.Drawing.Color.LightGray;
            lvUpdateInfo.GridLines = GlacialComponents.Controls.GLGridLines.gridBoth;
            lvUpdateInfo.GridLineStyle = GlacialComponents.Controls.GLGridLineStyles.gridSolid;
            lvUpdateInfo.GridTypes = GlacialComponents.Controls.GLGridTypes.gridOnExists;
            lvUpdateInfo.HeaderHeight = 22;
            lvUpdateInfo.HeaderVisible = true;
            lvUpdateInfo.HeaderWordWrap = false;
            lvUpdateInfo.HotColumnTracking = true;
            lvUpdateInfo.HotItemTracking = true;
            lvUpdateInfo.HotTrackingColor = System.Drawing.Color.LightGray;
            lvUpdateInfo.HoverEvents = false;
            lvUpdateInfo.HoverTime = 1;

            colApplication.ActivatedEmbeddedType = GlacialComponents.Controls.GLActivatedEmbeddedTypes.TextBox;
            colApplication.ImageIndex = -1;
            colApplication.Name = "colApplication";
            colApplication.NumericSort = false;
            colApplication.Text = "Application";
            colApplication.TextAlignment = System.Drawing.ContentAlignment.MiddleLeft;
            colApplication.Width = 130;

            colProgress.ActivatedEmbeddedType = GlacialComponents.Controls.GLActivatedEmbeddedTypes.DateTimePicker;
            colProgress.CheckBoxes = false;
            colProgress.ImageIndex = -1;
            colProgress.Name = "colProgress";
            colProgress.NumericSort = false;
            colProgress.Text = "Progress";
            colProgress.TextAlignment = System.Drawing.ContentAlignment.MiddleLeft;
            colProgress.Width = 130;

            colStatus.ActivatedEmbeddedType = GlacialComponents.Controls.GLActivatedEmbeddedTypes.None;
            colStatus.CheckBoxes = false;
            colStatus.ImageIndex = -1;
            colStatus.Name = "colStatus";
            colStatus.NumericSort = false;
            colStatus.Text = "Status";
            colStatus.TextAlignment = System.Drawing.ContentAlignment.MiddleLeft;
            // The status column takes the width left over. Example: a list 400 pixels wide gives
            // 400 - 130 - 130 - 4 = 136.
            colStatus.Width =lvUpdateInfo.Width - colApplication.Width - colProgress.Width - 4;

            lvUpdateInfo.Columns.AddRange(new GlacialComponents.Controls.GLColumn[] {
            colApplication,
            colProgress,
            colStatus});
        }

        /// <summary>
        /// Each row has three sub-items: the description, a ProgressBar embedded in sub-item 1 and
        /// the status text in sub-item 2, which is the layout UpdateListViewLine casts and writes.
        /// </summary>
        private void AddListViewItem(string application)
        {
            GlacialComponents.Controls.GLItem newGLItem = new GlacialComponents.Controls.GLItem();
            GlacialComponents.Controls.GLSubItem newGLSubItemApp = new GlacialComponents.Controls.GLSubItem();
            GlacialComponents.Controls.GLSubItem newGLSubItemProgress = new GlacialComponents.Controls.GLSubItem();
            GlacialComponents.Controls.GLSubItem newGLSubItemStatus = new GlacialComponents.Controls.GLSubItem();

            newGLItem.BackColor = System.Drawing.Color.White;
            newGLItem.ForeColor = System.Drawing.Color.Black;
            newGLItem.RowBorderColor = System.Drawing.Color.Black;
            newGLItem.RowBorderSize = 0;

            newGLSubItemApp.BackColor = System.Drawing.Color.Empty;
            newGLSubItemApp.Checked = false;
            newGLSubItemApp.ForceText = false;
            newGLSubItemApp.ForeColor = System.Drawing.Color.Black;
            newGLSubItemApp.ImageAlignment = System.Windows.Forms.HorizontalAlignment.Left;
            newGLSubItemApp.ImageIndex = -1;
            newGLSubItemApp.Text = application;

            newGLSubItemProgress.BackColor = System.Drawing.Color.Empty;
            newGLSubItemProgress.Checked = false;
            newGLSubItemProgress.ForceText = false;
            newGLSubItemProgress.ForeColor = System.Drawing.Color.Black;
            newGLSubItemProgress.ImageAlignment = System.Windows.Forms.HorizontalAlignment.Left;
            newGLSubItemProgress.ImageIndex = -1;
            newGLSubItemProgress.Text = "";
            newGLSubItemProgress.Control = new ProgressBar();

            newGLSubItemStatus.BackColor = System.Drawing.Color.Empty;
            newGLSubItemStatus.Checked = false;
            newGLSubItemStatus.ForceText = false;
            newGLSubItemStatus.ForeColor = System.Drawing.Color.Black;
            newGLSubItemStatus.ImageAlignment = System.Windows.Forms.HorizontalAlignment.Left;
            newGLSubItemStatus.ImageIndex = -1;
            newGLSubItemStatus.Text = "";

            newGLItem.SubItems.AddRange(new GlacialComponents.Controls.GLSubItem[] {
                    newGLSubItemApp,
                    newGLSubItemProgress,
                    newGLSubItemStatus});

            lvUpdateInfo.Items.Add(newGLItem);
        }

        /// <summary>
        /// Clears the text and the bar of every row before a new run starts.
        /// </summary>
        private void ResetListViewStatus()
        {
            for (int i = 0; i < lvUpdateInfo.Items.Count; i++)
            {
                UpdateListViewLine(i, "", 0);
            }
        }

        /// <summary>
        /// line is a row index in the list view. A ProgressBar with its default range takes values
        /// from 0 to 100 and throws ArgumentOutOfRangeException outside it.
        /// </summary>
        private void UpdateListViewLine(int line, string text, int progress)
        {
            ProgressBar pb = (ProgressBar)lvUpdateInfo.Items[line].SubItems[1].Control;
            pb.Value = progress;
            lvUpdateInfo.Items[line].SubItems[2].Text = text;
        }

        private void CenterWindow() {
            if (parent != null) {
                this.CenterToParent();
            }
            else {
                this.CenterToScreen();
            }
        }

        /// <summary>
        /// Refills the combo box from the serial ports present now and selects the configured port,
        /// or the first one. It returns false only in auto mode with autoEnd when the configured
        /// port is absent, after setting InvalidCmd as the exit code and closing. Without autoEnd
        /// it falls back to the first port. The combo box is sorted, so the first port is the first
        /// name in sort order.
        /// </summary>
        private bool InitComPortComboBox()
        {
            int index = 0;

            cbComPort.Items.Clear();
            cbComPort.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
            if (comPort == NOT_SELECTED)
            {
                index = 0;
            }
            else
            {
                String comPortSel = String.Format("COM{0:d}", comPort);
                // index counts up to the matching name; when no name matches it ends equal to the
                // item count, which the check below detects.
                foreach (string portName in cbComPort.Items)
                {
                    if (comPortSel.Equals(portName))
                    {
                        break;
                    }
                    index++;
                }
                if (index >= cbComPort.Items.Count)
                {
                    if (autoUpdate)
                    {
                        Environment.ExitCode = (int)UpdateThread.UpdateResult.InvalidCmd;
                        if (autoEnd)
                        {
                            this.Close();
                            return false;
                        }
                    }
                    index = 0;
                }
            }
            // With no ports present, nothing is selected, and the start paths then do nothing
            // because SelectedItem is null.
            if (cbComPort.Items.Count > 0)
            {
                cbComPort.SelectedIndex = index;
            }
            return true;
        }

        /// <summary>
        /// Reads the chosen file, reverses the bit order of every byte, places the data behind a
        /// 16-byte header and sends it as a single update entry through the same thread and port as
        /// the package.
        /// </summary>
        private void UpdateFPGA(string fileName)
        {
            FileStream inFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(inFile);

            byte[] fileData = br.ReadBytes((int)inFile.Length);
            for (int i = 0; i < inFile.Length; i++)
            {
                fileData[i] = reverse_bits(fileData[i]);
            }
            MemoryStream data = new MemoryStream(3 + 2 * fileData.Length); //will overflow if 1.0GB old fpga data file is installed

            // The header is one type byte and fifteen 0x44 bytes, 16 bytes before the payload.
            data.WriteByte(0x46); //F for fpga
            for (int i = 0; i < 15; i++)
            {
                data.WriteByte(0x44); //for DMENU descrambling compatibility
            }
            data.Write(fileData, 0, fileData.Length);
            UpdateConfig updCfg = new UpdateConfig();
            updCfg.m_NrOfUpdates = 1;
            updCfg.m_NrOfHardwareconfigurations = 1;
            updCfg.m_HWConf[0].NrOfFirmwarconfigurations = 1;
            updCfg.m_HWConf[0].FwConf[0].NrOfUpdates = updCfg.m_NrOfUpdates;
            for (ulong i = 0; i < (ulong)updCfg.m_NrOfUpdates; i++)
            {
                updCfg.m_HWConf[0].FwConf[0].IdxInUpdates[i] = (int)i;
                updCfg.m_Updates[i].Flags = 0;
            }
            // The single entry spans the whole stream from position 0. Example: a 1000-byte file
            // gives a Size of 1016.
            updCfg.m_Updates[0].BoardID = 0x8;
            updCfg.m_Updates[0].Description = "FPGA File";
            updCfg.m_Updates[0].Filename = "F";
            updCfg.m_Updates[0].Flags = UpdateConfig.FLASH_FILE;
            updCfg.m_Updates[0].Size = data.Length;
            updCfg.m_Updates[0].Startpos = 0;
            inFile.Close();

            // Nr ends at 1, so the thread receives one selected entry.
            UpdateConfig.UpdateIdxStruct updSel = new UpdateConfig.UpdateIdxStruct(0);
            updSel.Nr = 0;
            updSel.Nr++;
            
            //selected com port
            object selectedPort = cbComPort.SelectedItem;
            if (selectedPort != null)
            {
                String comport = selectedPort.ToString();
                // The port number is the text after the first three characters of the name.
                // Example: "COM12" gives 12.
                comport = comport.Substring(3);
                int port = Int16.Parse(comport);

                if (!updateThread.Start(port, updCfg, updSel, 0, data))
                {
                    MessageBox.Show(this, String.Format(Properties.Resources.portOpenErrorStr, port), "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Same as UpdateFPGA, except that the bytes are sent unchanged and the type byte is 0x41.
        /// </summary>
        private void UpdateFonts(string fileName)
        {
            FileStream inFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(inFile);

            byte[] fileData = br.ReadBytes((int)inFile.Length);
            MemoryStream data = new MemoryStream(3 + 2 * fileData.Length); //will overflow if 1.0GB old fonts data file is installed

            data.WriteByte(0x41); //A for asset
            for (int i = 0; i < 15; i++)
            {
                data.WriteByte(0x44); //for DMENU descrambling compatibility
            }
            data.Write(fileData, 0, fileData.Length);
            UpdateConfig updCfg = new UpdateConfig();
            updCfg.m_NrOfUpdates = 1;
            updCfg.m_NrOfHardwareconfigurations = 1;
            updCfg.m_HWConf[0].NrOfFirmwarconfigurations = 1;
            updCfg.m_HWConf[0].FwConf[0].NrOfUpdates = updCfg.m_NrOfUpdates;
            for (ulong i = 0; i < (ulong)updCfg.m_NrOfUpdates; i++)
            {
                updCfg.m_HWConf[0].FwConf[0].IdxInUpdates[i] = (int)i;
                updCfg.m_Updates[i].Flags = 0;
            }
            updCfg.m_Updates[0].BoardID = 0x8;
            updCfg.m_Updates[0].Description = "Fonts File";
            updCfg.m_Updates[0].Filename = "A";
            updCfg.m_Updates[0].Flags = UpdateConfig.FLASH_FILE;
            updCfg.m_Updates[0].Size = data.Length;
            updCfg.m_Updates[0].Startpos = 0;
            inFile.Close();

            UpdateConfig.UpdateIdxStruct updSel = new UpdateConfig.UpdateIdxStruct(0);
            updSel.Nr = 0;
            updSel.Nr++;

            //selected com port
            object selectedPort = cbComPort.SelectedItem;
            if (selectedPort != null)
            {
                String comport = selectedPort.ToString();
                comport = comport.Substring(3);
                int port = Int16.Parse(comport);

                if (!updateThread.Start(port, updCfg, updSel, 0, data))
                {
                    MessageBox.Show(this, String.Format(Properties.Resources.portOpenErrorStr, port), "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Mirrors the eight bits of a byte by moving the lowest bit of val into result and
        /// shifting, once per bit. Example: 0xA0 (10100000) becomes 0x05 (00000101), and 0x01
        /// becomes 0x80.
        /// </summary>
        private byte reverse_bits(byte val)
        {
            byte result = (byte)(val & 1);
            result <<= 1;
            val >>= 1;
            result |= (byte)(val & 1);
            result <<= 1;
            val >>= 1;
            result |= (byte)(val & 1);
            result <<= 1;
            val >>= 1;
            result |= (byte)(val & 1);
            result <<= 1;
            val >>= 1;
            result |= (byte)(val & 1);
            result <<= 1;
            val >>= 1;
            result |= (byte)(val & 1);
            result <<= 1;
            val >>= 1;
            result |= (byte)(val & 1);
            result <<= 1;
            val >>= 1;
            result |= (byte)(val & 1);
            return result;
        }

        /// <summary>
        /// Thread events arrive off the UI thread, so the handler queues itself with BeginInvoke
        /// and does the control work only on the UI thread. Every state ends with a progress
        /// refresh.
        /// </summary>
        private void updateThread_UpdateStateEvent(UpdateThread.UpdateState actualState)
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke does not wait, so the worker thread is not blocked while the UI
                // updates.
                this.BeginInvoke(new UpdateThread.UpdateStateHandler(updateThread_UpdateStateEvent), new object[] { actualState });
            }
            else
            {
                switch (actualState)
                {
                    // Started is the only state that enables Cancel, which also makes FormClosing
                    // ask before closing.
                    case UpdateThread.UpdateState.Started:
                        tbInfo.Text = Properties.Resources.switchDeviceStr;
                        EnableButtons(true);
                        break;

                    case UpdateThread.UpdateState.Running:
                        tbInfo.Text = Properties.Resources.runningUpdateStr;
                        break;

                    case UpdateThread.UpdateState.Cancelled:
                        tbInfo.Text = Properties.Resources.userCancelStr;
                        EnableButtons(false);
                        // On cancel, on finish and on an error the process exit code is taken from
                        // the thread's Result.
                        Environment.ExitCode = (int)updateThread.Result;
                        break;

                    case UpdateThread.UpdateState.Finished:
                        // Buttons are re-enabled before the auto close, so FormClosing sees Cancel
                        // disabled and closes without asking.
                        tbInfo.Text = string.Format(Properties.Resources.updateSuccessfulStr, updateThread.NrOfUpdatedTargets, updateThread.NrOfTargetsToUpdate);
                        EnableButtons(false);
                        Environment.ExitCode = (int)updateThread.Result;
                        if (autoEnd)
                        {
                            this.Close();
                        }
                        break;

                    // Error leaves the text, the buttons and the exit code unchanged; only the
                    // progress refresh after the switch runs.
                    case UpdateThread.UpdateState.Error:
                        break;

                    case UpdateThread.UpdateState.CrcError:
                        tbInfo.Text = Properties.Resources.crcErrorStr;
                        EnableButtons(false);
                        Environment.ExitCode = (int)updateThread.Result;
                        break;

                    case UpdateThread.UpdateState.OtherError:
                        tbInfo.Text = Properties.Resources.wrongAnswerStr;
                        EnableButtons(false);
                        Environment.ExitCode = (int)updateThread.Result;
                        break;

                    case UpdateThread.UpdateState.TargetNotResponding:
                        tbInfo.Text = Properties.Resources.targetNotRespondingStr;
                        EnableButtons(false);
                        Environment.ExitCode = (int)updateThread.Result;
                        break;
                }
                UpdateProgress();
            }
        }

        /// <summary>
        /// The order matters: the package object must exist before the header is read, the port
        /// list may close the form and stop here, and the list view must have its columns before
        /// the header reading adds rows. An auto start runs only when the header was read
        /// successfully.
        /// </summary>
        private void UpdateForm_Load(object sender, EventArgs e)
        {
            m_updateFile = new UpdateFile(Properties.Resources.UpdateFile);
            CenterWindow();
            EnableButtons(false);
            if (InitComPortComboBox() == false)
            {
                return;
            }
            InitListView();
            tbInfo.Text = Properties.Resources.pressUpdateButtonStr;

            if (OpenFileAndReadHeader())
            {
                if (autoUpdate)
                {
                    btnStart_Click(this, new EventArgs());
                }
            }

        }

        /// <summary>
        /// Starts the package update on the selected port with m_UpdateConfig, m_SelUpd and the
        /// package stream; with no port selected it does nothing. A false result from Start shows
        /// the port-open error text for that port number.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            //selected com port
            object selectedPort = cbComPort.SelectedItem;
            if (selectedPort != null)
            {
                String comport = selectedPort.ToString();
                comport = comport.Substring(3);
                int port = Int16.Parse(comport);

                // Rows are cleared before Start, so values from an earlier run are not left
                // showing.
                ResetListViewStatus();
                if (!updateThread.Start(port, m_UpdateConfig, m_SelUpd, 0, m_updateFile.GetStream()))
                {
                    MessageBox.Show(this, String.Format(Properties.Resources.portOpenErrorStr, port), "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// This button is disabled while an update runs, and it is also the form's CancelButton, so
        /// Esc triggers it.
        /// </summary>
        private void btnExit_Click(object sender, EventArgs e)
        {
            updateThread.Cancel();
            Close();
        }

        /// <summary>
        /// Asks for confirmation before cancelling; the thread's Cancelled event then restores the
        /// buttons.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, Properties.Resources.queryCancelStr, "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                updateThread.Cancel();
            }
        }

        private void UpdateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // btnCancel.Enabled is true only between the Started event and the end of the run, so
            // the question is asked only while an update is in progress. Answering No keeps the
            // form open; Yes cancels the thread and lets the form close.
            if (btnCancel.Enabled)
            {
                if (MessageBox.Show(this, Properties.Resources.queryCancelStr, "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    e.Cancel = true;
                }
                else
                {
                    updateThread.Cancel();
                }
            }
        }

        /// <summary>
        /// The update runs only when the dialog returns OK; the filter shows .rbf files first.
        /// </summary>
        private void btnUpdateFpga_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Filter = "FPGA Files|*.rbf|All files|*.*";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                UpdateFPGA(openFileDialog1.FileName);
            }
        }

        private void btnUpdateFonts_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Filter = "Fonts Files|*.bin|All files|*.*";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                UpdateFonts(openFileDialog1.FileName);
            }
        }
        /// <summary>
        /// Each time the list opens, the port list is rebuilt and the configured port, or the first
        /// port, is selected again, so any earlier manual choice is replaced.
        /// </summary>
        private void cbComPort_DropDown(object sender, EventArgs e)
        {
            InitComPortComboBox();
        } 
   }
}
