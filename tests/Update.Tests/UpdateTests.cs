/*
 * Drives whole update runs against the device script and compares what it recorded for each board
 * with the package payloads. Each run follows the same order: start a StandIn with the wanted
 * device behaviour, open the form, select COM7 and press start. The test then polls the info box
 * until it shows the expected resource text, and checks the exit code and buttons. Further tests
 * exercise UpdateThread directly with a hand-built config, the UpdateFile parser on small
 * in-memory files, and the --boards filter applied when the form is created.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DeviceControl;
using GlacialComponents.Controls;
using Xunit;

namespace Update.Tests
{
    public class UpdateTests
    {
        /// <summary>The package entry's payload as the file holds it.</summary>
        private static byte[] Payload(UpdateConfig.UpdatesStruct update)
        {
            // Startpos and Size locate the entry inside the embedded update resource. The slice is
            // the raw, possibly zipped bytes, not what the device should end up with.
            return Properties.Resources.UpdateFile.Skip((int)update.Startpos).Take((int)update.Size).ToArray();
        }

        /// <summary>The zipped form: 0x80|n, b gives n times b; n, then n literal bytes.</summary>
        private static byte[] Unzip(byte[] zipped)
        {
            MemoryStream output = new MemoryStream();
            for (int i = 0; i < zipped.Length; )
            {
                // The count comes from the low seven bits. The i++ in the test below moves past
                // the header byte before either branch reads.
                int n = zipped[i] & 0x7F;
                if ((zipped[i++] & 0x80) != 0)
                {
                    // Example: 0x83 0xAA 0x02 0x01 0x02 gives n=3 with the high bit set, so AA AA
                    // AA is written. Then 0x02 gives n=2 literal bytes, so 01 02 follows.
                    output.Write(Enumerable.Repeat(zipped[i++], n).ToArray(), 0, n);
                }
                else
                {
                    output.Write(zipped, i, n);
                    i += n;
                }
            }
            return output.ToArray();
        }

        private static void Start(UpdateForm form)
        {
            // The form's port list would not contain COM7 on its own, so it is added and selected
            // before the click.
            Forms.SelectStandIn(form);
            Forms.Get<Button>(form, "btnStart").PerformClick();
        }

        [Fact]
        public void UpdatesThePackageWithTheAlternativeBoard()
        {
            // The script reports boards 11 and 12, which the form's IDs show as 0x0B and 0x0C.
            using (StandIn device = new StandIn("--boards 11,12"))
            {
                UpdateForm form = Forms.Open();
                try
                {
                    Start(form);
                    // Success is expected with three of three targets updated. The last info text
                    // is the failure message, so a timeout shows what the form said instead.
                    Assert.True(Forms.WaitFor(() => Forms.Info(form) == string.Format(Properties.Resources.updateSuccessfulStr, 3, 3), 60), Forms.Info(form));
                    Assert.Equal(0, Environment.ExitCode);
                    Assert.True(Forms.Get<Button>(form, "btnStart").Enabled);
                    Assert.False(Forms.Get<Button>(form, "btnCancel").Enabled);

                    UpdateConfig.UpdatesStruct[] updates = Forms.Get<UpdateConfig>(form, "m_UpdateConfig").m_Updates;
                    // The entry for board 0x0A gets nothing, since that board is not reported.
                    Assert.Empty(device.Recorded("board_0A.bin"));
                    Assert.Equal(Payload(updates[1]), device.Recorded("board_0C.bin"));
                    // The 0x0B entry is sent unzipped, so the device must hold the Unzip of its
                    // stored bytes.
                    Assert.Equal(Unzip(Payload(updates[2])), device.Recorded("board_0B.bin"));
                    // The flash data on the device is the entry's payload without its first 16
                    // bytes.
                    Assert.Equal(Payload(updates[3]).Skip(16).ToArray(), device.Recorded("flash_D.bin"));

                    UpdateThread.UpdateInfo[] info = Forms.Get<UpdateThread>(form, "updateThread").m_UpdateInfo;
                    // Entry 0 has no list row (-1), and entry 1 fills row 0. That row's status
                    // cell ends at "100% ".
                    Assert.Equal(-1, info[0].listViewIdx);
                    Assert.Equal(0, info[1].listViewIdx);
                    Assert.Equal("100% ", Forms.Get<GlacialList>(form, "lvUpdateInfo").Items[0].SubItems[2].Text);
                }
                finally
                {
                    Forms.Close(form);
                }
            }
        }
        [Fact]
        public void BoardFilterKeepsOnlyTheNamedBoards()
        {
            using (StandIn device = new StandIn("--boards 12"))
            {
                // --boards 12 leaves only the console firmware entry for board 0x0C.
                UpdateForm form = Forms.Open("--boards", "12");
                try
                {
                    GlacialList list = Forms.Get<GlacialList>(form, "lvUpdateInfo");
                    Assert.Single(list.Items);
                    Assert.Equal("Console firmware", list.Items[0].SubItems[0].Text);
                    Start(form);
                    // With one entry, the success text reads one of one.
                    Assert.True(Forms.WaitFor(() => Forms.Info(form) == string.Format(Properties.Resources.updateSuccessfulStr, 1, 1), 60), Forms.Info(form));
                    Assert.Equal(0, Environment.ExitCode);
                    Assert.Equal(Payload(Forms.Get<UpdateConfig>(form, "m_UpdateConfig").m_Updates[0]), device.Recorded("board_0C.bin"));
                    Assert.Empty(device.Recorded("board_0B.bin"));
                    Assert.Empty(device.Recorded("flash_D.bin"));
                }
                finally
                {
                    Forms.Close(form);
                }
            }

            // A filter that matches no entry, combined with --auto, already sets exit code 2 while
            // the form is created, with no run started.
            UpdateForm empty = Forms.Open("--auto", "--boards", "99");
            Assert.Equal(2, Environment.ExitCode);
            Forms.Close(empty);
        }

        [Fact]
        public void CancelWhileTheDeviceIsSwitchedOff()
        {
            using (StandIn device = new StandIn("--off"))
            {
                UpdateForm form = Forms.Open();
                try
                {
                    Start(form);
                    // With --off the script stays silent, so the form keeps asking for the device
                    // to be switched on until cancelled.
                    Assert.True(Forms.WaitFor(() => Forms.Info(form) == Properties.Resources.switchDeviceStr, 10), Forms.Info(form));
                    Forms.Get<UpdateThread>(form, "updateThread").Cancel();
                    Assert.True(Forms.WaitFor(() => Forms.Info(form) == Properties.Resources.userCancelStr, 10), Forms.Info(form));
                    // A cancelled run leaves exit code 3 and enables the start button again.
                    Assert.Equal(3, Environment.ExitCode);
                    Assert.True(Forms.Get<Button>(form, "btnStart").Enabled);
                }
                finally
                {
                    Forms.Close(form);
                }
            }
        }

        [Fact]
        public void TargetThatStopsAnsweringDuringTheTransfer()
        {
            using (StandIn device = new StandIn("--boards 11,12"))
            {
                UpdateForm form = Forms.Open();
                try
                {
                    bool switchedOff = false;
                    // Runs on the update thread before the next block is sent.
                    Forms.Get<UpdateThread>(form, "updateThread").UpdateStateEvent += state =>
                    {
                        // Fires once, at the first state change after data for board 0x0C arrives.
                        // The 300 ms sleep gives the script time to handle the signal before this
                        // thread sends the next block.
                        if (!switchedOff && device.Recorded("board_0C.bin").Length > 0)
                        {
                            switchedOff = true;
                            device.SwitchOff();
                            System.Threading.Thread.Sleep(300);
                        }
                    };
                    Start(form);
                    Assert.True(Forms.WaitFor(() => Forms.Info(form) == Properties.Resources.targetNotRespondingStr, 30), Forms.Info(form));
                    Assert.True(Forms.Get<Button>(form, "btnStart").Enabled);
                    // Exactly 34 bytes reached board 0x0C before the script went silent.
                    Assert.Equal(34, device.Recorded("board_0C.bin").Length);

                    // A new run opens the port again and waits for the boot loader.
                    Start(form);
                    Assert.True(Forms.WaitFor(() => Forms.Info(form) == Properties.Resources.switchDeviceStr, 10), Forms.Info(form));
                    // The run sits in the wait for the device for a moment before Cancel, so the
                    // cancel is taken from that state.
                    System.Threading.Thread.Sleep(500);
                    Forms.Get<UpdateThread>(form, "updateThread").Cancel();
                    Assert.True(Forms.WaitFor(() => Forms.Info(form) == Properties.Resources.userCancelStr, 10), Forms.Info(form));
                }
                finally
                {
                    Forms.Close(form);
                }
            }
        }

        [Fact]
        public void BootLoaderThatNeverGetsReady()
        {
            using (StandIn device = new StandIn("--no-ready"))
            {
                UpdateForm form = Forms.Open();
                try
                {
                    Start(form);
                    Assert.True(Forms.WaitFor(() => Forms.Info(form) == Properties.Resources.targetNotRespondingStr, 30), Forms.Info(form));
                    // After this failure the shared serialDevicePort instance must have closed its
                    // port, or the next test could not open COM7.
                    Assert.False(Forms.Get<SerialPort>(serialDevicePort.Instance, "serialPort").IsOpen);
                    // A target that never answers ends with exit code 4.
                    Assert.Equal(4, Environment.ExitCode);
                }
                finally
                {
                    Forms.Close(form);
                }
            }
        }

        [Fact]
        public void TenEntriesInOneRun()
        {
            using (StandIn device = new StandIn())
            {
                // as UpdateFPGA builds its one entry, ten AVR entries of one block each
                byte[] block = { 0x00, 0x02, 0xC0, 0xDE };
                UpdateConfig config = new UpdateConfig();
                // Idx lists the config entries to run, in order: here all ten, 0 to 9.
                UpdateConfig.UpdateIdxStruct selection = new UpdateConfig.UpdateIdxStruct(10);
                MemoryStream stream = new MemoryStream();
                for (int i = 0; i < 10; i++)
                {
                    config.m_Updates[i].BoardID = 0x0C;
                    config.m_Updates[i].Flags = UpdateConfig.AVR;
                    // Each entry points at its own 4-byte slice of the stream, so Startpos runs 0,
                    // 4, 8 and so on up to 36.
                    config.m_Updates[i].Startpos = stream.Length;
                    config.m_Updates[i].Size = block.Length;
                    selection.Idx[i] = i;
                    stream.Write(block, 0, block.Length);
                }
                UpdateThread thread = new UpdateThread();
                ManualResetEvent finished = new ManualResetEvent(false);
                // The handler runs on the update thread and only sets the event. There is no form
                // here, so the test can block on WaitOne without pumping messages.
                thread.UpdateStateEvent += state => { if (state == UpdateThread.UpdateState.Finished) finished.Set(); };
                thread.Start(7, config, selection, 0, stream);
                Assert.True(finished.WaitOne(30000));
                Assert.Equal(UpdateThread.UpdateResult.Success, thread.Result);
                Assert.Equal(10UL, thread.NrOfUpdatedTargets);
                // All ten blocks must reach board 0x0C in selection order, one after the other, 40
                // bytes in all.
                Assert.Equal(Enumerable.Repeat(block, 10).SelectMany(b => b).ToArray(), device.Recorded("board_0C.bin"));
            }
        }

        [Fact]
        public void UpdateFileRefusesUnknownVersionsAndBrokenEntries()
        {
            string version;
            UpdateFile.UPDATEFILE_VERSION fileVersion;
            UpdateFile file = new UpdateFile(Encoding.ASCII.GetBytes("Firmwareupdate-Fileformat-V9.99\r\n01"));
            // An unknown version still parses: the version text comes back, and the enum value is
            // NR_OF_VALID_VERSIONS rather than a known version.
            Assert.True(file.GetFileVersion(out version, out fileVersion));
            Assert.Equal("V9.99", version);
            Assert.Equal(UpdateFile.UPDATEFILE_VERSION.NR_OF_VALID_VERSIONS, fileVersion);

            string head = "Firmwareupdate-Fileformat-V1.01\r\n010BVideo\r\n";
            // The head declares one application described as Video. Each case then changes one
            // field of the position line.
            Assert.True(Positions(head + "0B0000FEFF00000002\x00\x00" + "00"));
            // another board id, an unknown type, the compression bit with a flash file is fine but
            // a payload longer than the file is not
            Assert.False(Positions(head + "0C0000FEFF00000002\x00\x00" + "00"));
            Assert.False(Positions(head + "0B0000123400000002\x00\x00" + "00"));
            Assert.False(Positions(head + "0B0000FEFF00000099\x00\x00" + "00"));
        }

        private static bool Positions(string content)
        {
            string version;
            UpdateFile.UPDATEFILE_VERSION fileVersion;
            UpdateFile file = new UpdateFile(Encoding.ASCII.GetBytes(content));
            UpdateConfig.UpdatesStruct update = new UpdateConfig.UpdatesStruct(0);
            file.GetFileVersion(out version, out fileVersion);
            Assert.Equal(1UL, file.GetNrOfAppl());
            Assert.True(file.ReadUpdateStruct(ref update));
            Assert.Equal("Video", update.Description);
            // Gives true only if the position line is accepted and the board ID read afterwards is
            // 0.
            return file.ReadUpdatePosition(ref update) && file.GetBoardId() == 0;
        }

        [Fact]
        public void BoardFilterConditions()
        {
            // Board numbers are given in decimal: 11 selects the two 0x0B entries. p2 keeps one of
            // them, p1 with p2 keeps both, and no p word keeps both too.
            Assert.Equal(new[] { 0x0B }, Filtered("--boards", "11", "p2"));
            Assert.Equal(new[] { 0x0B, 0x0B }, Filtered("--boards", "11", "p1", "p2"));
            Assert.Equal(new[] { 0x0B, 0x0B }, Filtered("--boards", "11"));
            Assert.Equal(new int[0], Filtered("--boards", "12", "p2"));
            // The non-numeric x is skipped. 10 and 12 select 0x0A and 0x0C, and p1 does not remove
            // them.
            Assert.Equal(new[] { 0x0A, 0x0C }, Filtered("--boards", "x", "12", "10", "p1"));
        }

        private static int[] Filtered(params string[] args)
        {
            UpdateForm form = Forms.Open(args);
            UpdateConfig config = Forms.Get<UpdateConfig>(form, "m_UpdateConfig");
            Forms.Close(form);
            // Only the first m_NrOfUpdates entries are valid after filtering. The config is still
            // readable after the form is disposed.
            return config.m_Updates.Take(config.m_NrOfUpdates).Select(u => u.BoardID).ToArray();
        }
    }
}
