/*
 * Exercises QuavinoProtocol, serialDevicePort and WaitableQueue against a StandIn device that
 * records every line it receives in Log. Most tests run through WithProtocol, which points the
 * shared serialDevicePort.Instance at port 7, starts a protocol and stops it before the StandIn is
 * disposed. The assertions compare return values with the StandIn's answers and pin the exact text
 * the device was sent. Options passed to StandIn change those answers, such as the device type,
 * rejected commands or an address. The port is one shared instance, so WithProtocol closes it
 * before use and the direct-port test closes it in a finally block.
 */
using System;
using System.Linq;
using System.Threading;
using DeviceControl;
using DrabeLix;
using Xunit;

namespace Update.Tests
{
    public class DeviceLibraryTests
    {
        /// <summary>
        /// Sender address with no device address, used by every test except AddressedFrames, which
        /// sends as a setup address.
        /// </summary>
        private static readonly QuavinoProtocol.DevCommAddr Own = new QuavinoProtocol.DevCommAddr("Test",
            QuavinoProtocol.CommIDAddrs.COMM_ID_ADDR_NONE, QuavinoProtocol.CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL);

        /// <summary>Starts the protocol on the stand-in's port as UpdateThread does.</summary>
        private static void WithProtocol(Action<QuavinoProtocol, StandIn> job, QuavinoProtocol.DevCommAddr own, params string[] options)
        {
            using (StandIn device = new StandIn(options))
            {
                // Closing the singleton first lets a port left open by an earlier test be reopened
                // on port 7, and ComPort is set before the protocol is built on the instance.
                serialDevicePort.Instance.closePort();
                serialDevicePort.Instance.ComPort = 7;
                QuavinoProtocol protocol = new QuavinoProtocol(serialDevicePort.Instance);
                // A failed start fails the test before job runs, so job never works with a
                // protocol that did not start.
                Assert.True(protocol.Start(own));
                try
                {
                    job(protocol, device);
                }
                finally
                {
                    // Stopping in finally keeps a failing assertion from leaving the protocol
                    // running while the using block disposes the StandIn.
                    protocol.Stop();
                }
            }
        }

        [Fact]
        public void Identification()
        {
            WithProtocol((protocol, device) =>
            {
                QuavinoProtocol.ComDevices type;
                // With no options the StandIn answers as a Mk2 quad, so the type and release
                // checks below rest on its defaults.
                Assert.True(protocol.CmdGetDeviceType(out type, 1000, true));
                Assert.Equal(QuavinoProtocol.ComDevices.VSwitchQuadDev, type);
                Assert.Equal(QuavinoProtocol.QuadRelease.isQuadMk2, protocol.getQuadRelease());
                string version = "", bootLoader = "";
                Assert.True(protocol.CmdGetVBoardVersion(ref version, ref bootLoader, 1000));
                Assert.Equal("312/105", version + "/" + bootLoader);
                Assert.True(protocol.CmdGetC9Version(ref version, 1000));
                Assert.Equal("201", version);
                QuavinoProtocol.C9VersionInfo info = new QuavinoProtocol.C9VersionInfo();
                Assert.True(protocol.CmdGetC9VersionInfo(ref info, 1000));
                Assert.Equal("312 105 201", info.IOBoardVersion + " " + info.BootLdrVersion + " " + info.C9Version);
                byte layout;
                Assert.True(protocol.CmdGetEepromLayoutVersion(out layout, 1000));
                Assert.Equal(3, layout);
                string serial;
                Assert.True(protocol.CmdSetSerialNumber("SN4711", 1000));
                Assert.True(protocol.CmdGetSerialNumber(out serial, 1000));
                Assert.Equal("SN4711", serial);
                // The set line must be followed directly by the get line, which proves both were
                // sent in that order with nothing in between.
                Assert.Contains("MTSSSN4711\nMTSG\n", device.Log);
            }, Own);

            // Each answer passed with --type maps to one device type, and an answer that matches
            // none gives DeviceUnkown; none of these is a quad, so the release reports that no
            // quad is connected.
            foreach (string answer in new[] { "VMA", "VM9", "XYZ" })
            {
                WithProtocol((protocol, device) =>
                {
                    QuavinoProtocol.ComDevices type;
                    Assert.True(protocol.CmdGetDeviceType(out type, 1000, true));
                    Assert.Equal(answer == "VMA" ? QuavinoProtocol.ComDevices.VMatchMainDev
                        : answer == "VM9" ? QuavinoProtocol.ComDevices.VMatchC9 : QuavinoProtocol.ComDevices.DeviceUnkown, type);
                    Assert.Equal(QuavinoProtocol.QuadRelease.isNoQuadConnected, protocol.getQuadRelease());
                }, Own, "--type", answer);
            }

            // A device that rejects the serial number and an old Quad without a version answer
            WithProtocol((protocol, device) =>
            {
                // Rejecting the set command makes CmdSetSerialNumber return false, and rejecting
                // the version command gives Mk1 instead of Mk2.
                Assert.False(protocol.CmdSetSerialNumber("SN4711", 1000));
                Assert.Equal(QuavinoProtocol.QuadRelease.isQuadMk1, protocol.getQuadRelease());
            }, Own, "--reject", "MTSS,MTVV");
        }

        [Fact]
        public void Registers()
        {
            WithProtocol((protocol, device) =>
            {
                byte[] value = new byte[2];
                // The same register is written at two addresses, 5 with subaddress 1 and 25 with
                // subaddress 0, and each read must return what was just written; the log below
                // shows that the two addresses are framed differently.
                Assert.True(protocol.CmdWriteRegister(5, 1, 0x1a, 2, new byte[] { 0x12, 0x34 }));
                Assert.True(protocol.CmdReadRegister(5, 1, 0x1a, 2, value));
                Assert.Equal(new byte[] { 0x12, 0x34 }, value);
                Assert.True(protocol.CmdWriteRegister(25, 0, 0x1a, 2, new byte[] { 0x56, 0x78 }));
                Assert.True(protocol.CmdReadRegister(25, 0, 0x1a, 2, value));
                Assert.Equal(new byte[] { 0x56, 0x78 }, value);
                // A one-byte buffer is too short for the two bytes requested, so the read reports
                // failure.
                Assert.False(protocol.CmdReadRegister(25, 0, 0x1a, 2, new byte[1]));
                // The exact log text pins the wire format of the write and read commands for both
                // addresses.
                Assert.Contains("WI010501a23412\nRI010501a2\nW2501a25678\nR2501a2\n", device.Log);
            }, Own);

            // This half drives serialDevicePort directly through openPort, setReg and getReg,
            // without a protocol, and closePort in finally leaves the shared instance closed for
            // the next test.
            using (StandIn device = new StandIn())
            {
                serialDevicePort port = serialDevicePort.Instance;
                port.ComPort = 7;
                Assert.True(port.openPort());
                try
                {
                    byte[] value = new byte[3];
                    Assert.True(port.setReg(7, 3, 0x1a, 3, new byte[] { 1, 2, 3 }));
                    Assert.True(port.getReg(7, 3, 0x1a, 3, value));
                    Assert.Equal(new byte[] { 1, 2, 3 }, value);
                    // Address 30 with register 0x100 and a single byte checks a second framing,
                    // which the log below also pins.
                    Assert.True(port.setReg(30, 0, 0x100, 1, new byte[] { 0xab }));
                    Assert.True(port.getReg(30, 0, 0x100, 1, value));
                    Assert.Equal(0xab, value[0]);
                    Assert.Contains("WI030701a3030201\nRI030701a3\nW301001ab\nR301001\n", device.Log);
                }
                finally
                {
                    port.closePort();
                }
            }
        }

        [Fact]
        public void FlashFiles()
        {
            // data is 500 bytes, 0 to 99 followed by 400 of 0xee; snapshot is 303 bytes, 300 of
            // 0x20 followed by 1, 2, 3.
            byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).Concat(Enumerable.Repeat((byte)0xee, 400)).ToArray();
            byte[] snapshot = Enumerable.Repeat((byte)0x20, 300).Concat(new byte[] { 1, 2, 3 }).ToArray();
            WithProtocol((protocol, device) =>
            {
                bool cancel = false;
                int progress = 0;
                byte[] read;
                Assert.True(protocol.WriteFlashFile('L', data, p => progress = p, ref cancel));
                // The last progress value must equal the byte count, 500, so the callback has seen
                // the whole file.
                Assert.Equal(data.Length, progress);
                Assert.True(protocol.ReadFlashFile('L', out read, null));
                Assert.Equal(data, read);
                // Configuration data is written reversed so that it differs from the snapshot
                // written next, and each read must return its own bytes.
                Assert.True(protocol.WriteConfigurationData(snapshot.Reverse().ToArray(), null, ref cancel));
                Assert.True(protocol.ReadConfigurationData(out read, null));
                Assert.Equal(snapshot.Reverse().ToArray(), read);
                Assert.True(protocol.WriteFlashFile('S', snapshot, null, ref cancel));
                Assert.True(protocol.ReadOSDSnapshotData(out read, null, ref cancel));
                Assert.Equal(snapshot, read);
                // The log opens with the size announcement of the first file: 500 in six hex
                // digits is 0001f4, followed by the file name L.
                Assert.StartsWith("?WS0001f4L\n?WN", device.Log);
                // These three fragments pin the order of commands after each write ends, for the
                // flash file read, the configuration data and the snapshot read.
                Assert.Contains("?WE\n?RSL\n?RN\n", device.Log);
                Assert.Contains("?WE\n:R\n:W\n?RST\n", device.Log);
                Assert.Contains("?WE\n:S\n?RST\n", device.Log);
            }, Own);
        }

        [Fact]
        public void PresetsAndLines()
        {
            WithProtocol((protocol, device) =>
            {
                string answer;
                Assert.True(protocol.CmdActivatePreset(3, 1));
                Assert.True(protocol.CmdGetC9Presets("P?"));
                Assert.True(protocol.SendLine("HELLO", out answer));
                Assert.Equal("A", answer);
                Assert.True(protocol.SendLine("BYE"));
                // SendLine without an answer can return before the device has logged the line, so
                // the test polls for it before comparing the whole log.
                Assert.True(Forms.WaitFor(() => device.Log.EndsWith("BYE\n"), 5));
                // The exact log shows that these four lines, and nothing else, reached the device.
                Assert.Equal("PR031\nP?\nHELLO\nBYE\n", device.Log);
            }, Own);
        }

        [Fact]
        public void OsdAndKeys()
        {
            WithProtocol((protocol, device) =>
            {
                int height, width;
                string key = null;
                ManualResetEvent handled = new ManualResetEvent(false);
                Assert.True(protocol.CmdSwitchKBoardExtern());
                Assert.True(protocol.CmdCloseDeviceOSD());
                Assert.True(protocol.CmdKeyboardEvent("1", 1000, null));
                // The handler runs off the test thread, so it stores the message and sets the
                // event that the next line waits on for up to 3000 ms.
                Assert.True(protocol.CmdKeyboardEvent("2", 1000, msg => { key = msg; handled.Set(); return true; }));
                Assert.True(handled.WaitOne(3000));
                Assert.Equal("A", key);
                protocol.SendAck();
                protocol.SendNAck();
                // The send thread writes them; a raw byte written at the same time fails under Mono
                // on Linux (EAGAIN on a non-blocking terminal), where Windows queues it.
                Assert.True(Forms.WaitFor(() => device.Log.EndsWith("A\nN\n"), 5));
                // Opening the OSD reports failure with the StandIn, yet two lines are still sent,
                // as the final exact log shows.
                Assert.False(protocol.CmdOpenDeviceOSD(Own, false, out height, out width));
                Assert.True(Forms.WaitFor(() => device.Log.EndsWith("CDRM\n"), 5));
                Assert.Equal("CDX\nCDK1\nCDK2\nA\nN\nCDX\nCDRM\n", device.Log);
            }, Own);
        }

        [Fact]
        public void TelegramHandlers()
        {
            WithProtocol((protocol, device) =>
            {
                string seen = null;
                QuavinoProtocol.TelegramHandler handler = msg => { seen = msg; return true; };
                string version = "", bootLoader = "";
                Assert.True(protocol.RegisterTelegramHandler("AMT", handler));
                // A second registration of the same prefix is refused, just as a second
                // unregistration is below.
                Assert.False(protocol.RegisterTelegramHandler("AMT", handler));
                // While the handler holds the prefix, the version reply goes to it instead of the
                // command, so the command fails and the handler receives the whole reply line.
                Assert.False(protocol.CmdGetVBoardVersion(ref version, ref bootLoader, 1000));
                Assert.Equal("AMTVV312/105", seen);
                Assert.True(protocol.UnregisterTelegramHandler("AMT", handler));
                Assert.False(protocol.UnregisterTelegramHandler("AMT", handler));
                // After the handler is unregistered, the same reply reaches the command again and
                // it succeeds.
                Assert.True(protocol.CmdGetVBoardVersion(ref version, ref bootLoader, 1000));
                Assert.Equal("312", version);
            }, Own);
        }

        [Fact]
        public void AddressedFrames()
        {
            QuavinoProtocol.DevCommAddr own = new QuavinoProtocol.DevCommAddr("Setup",
                QuavinoProtocol.CommIDAddrs.COMM_ID_ADDR_SETUP, QuavinoProtocol.CommIDSubaddrs.COMM_ID_SUBADDR_LOCAL);
            QuavinoProtocol.DevCommAddr quad = new QuavinoProtocol.DevCommAddr("Quad",
                QuavinoProtocol.CommIDAddrs.COMM_ID_ADDR_VSQ, QuavinoProtocol.CommIDSubaddrs.COMM_ID_SUBADDR_VSQ_V);
            WithProtocol((protocol, device) =>
            {
                string version = "", bootLoader = "";
                // The StandIn is given the quad's address with --address, and making the quad the
                // destination puts an address prefix before the command text, which the log pins
                // exactly.
                protocol.SetDestCommAddr(quad);
                Assert.True(protocol.CmdGetVBoardVersion(ref version, ref bootLoader, 1000));
                Assert.Equal("312", version);
                Assert.Equal("0k0cMTVV\n", device.Log);
            }, own, "--address", quad.CommIdBase64);
        }

        [Fact]
        public void WaitableQueueAcrossThreads()
        {
            WaitableQueue<string> queue = new WaitableQueue<string>();
            string received = null;
            // The consumer waits up to 5000 ms; the 100 ms sleep lets it block first, and a join
            // within 3000 ms shows that Enqueue woke it rather than the timeout.
            Thread consumer = new Thread(() => received = queue.Wait(5000));
            consumer.Start();
            Thread.Sleep(100);
            queue.Enqueue("telegram");
            Assert.True(consumer.Join(3000));
            Assert.Equal("telegram", received);

            // Resetting to the empty string lets Assert.Null show that the consumer really
            // assigned the null which Signal makes Wait return.
            received = "";
            consumer = new Thread(() => received = queue.Wait(5000));
            consumer.Start();
            Thread.Sleep(100);
            queue.Signal();
            Assert.True(consumer.Join(3000));
            Assert.Null(received);
            // A later short Wait also returns null, so Signal put nothing into the queue.
            Assert.Null(queue.Wait(50));
        }
    }
}
