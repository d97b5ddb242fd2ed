/*
 * Checks the flash file path end to end, along with the coding helpers it uses. SendFile writes
 * Source to a file, calls an update method of an open UpdateForm by name and waits for the success
 * text. It then compares what the StandIn recorded with the expected bytes and checks the size
 * line in its log. The other tests round-trip RleCompressor one chunk at a time and pin
 * NumericCoding's base-64 results and length helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DeviceControl;
using DrabeLix;
using Xunit;

namespace Update.Tests
{
    public class FlashFileTests
    {
        /// <summary>Runs of equal bytes longer than 254 between other bytes.</summary>
        private static byte[] Source()
        {
            // 40 + 600 + 30 + 300 = 970 bytes, and i * 7 wraps in the byte cast from i = 37, which
            // gives 3.
            return Enumerable.Range(0, 40).Select(i => (byte)(i * 7))
                .Concat(Enumerable.Repeat((byte)0x00, 600))
                .Concat(Enumerable.Range(0, 30).Select(i => (byte)(0x81 + i)))
                .Concat(Enumerable.Repeat((byte)0x3C, 300)).ToArray();
        }

        private static void SendFile(UpdateForm form, StandIn device, string method, string suffix, char name, byte[] expected)
        {
            string path = Path.Combine(Environment.CurrentDirectory, "file" + suffix);
            File.WriteAllBytes(path, Source());
            Forms.Get<TextBox>(form, "tbInfo").Text = "";
            Forms.Call(form, method, path);
            // The failure message shows the form's info text, and the limit of 60 leaves time for
            // a whole upload.
            Assert.True(Forms.WaitFor(() => Forms.Info(form) == string.Format(Properties.Resources.updateSuccessfulStr, 1, 1), 60), Forms.Info(form));
            Assert.Equal(expected, device.Recorded("flash_" + name + ".bin"));
            // The size is announced in six hex digits, so 970 bytes appear as 0003ca.
            Assert.Contains("?WS" + expected.Length.ToString("x6") + name + "\n", device.Log);
        }

        private static byte Reverse(byte b)
        {
            int r = 0;
            for (int i = 0; i < 8; i++)
            {
                // Bit i moves to bit 7 - i, so 0x01 becomes 0x80 and 0x03 becomes 0xC0.
                r |= ((b >> i) & 1) << (7 - i);
            }
            return (byte)r;
        }

        [Fact]
        public void FpgaThenFontsFileThroughOneFormAndOneDevice()
        {
            using (StandIn device = new StandIn())
            {
                UpdateForm form = Forms.Open();
                try
                {
                    Forms.SelectStandIn(form);
                    // The FPGA file must reach the device with the bits of every byte mirrored,
                    // while the fonts file arrives unchanged.
                    SendFile(form, device, "UpdateFPGA", ".rbf", 'F', Source().Select(Reverse).ToArray());
                    SendFile(form, device, "UpdateFonts", ".bin", 'A', Source());
                    // After both uploads, announced.txt must hold the same line twice.
                    Assert.Equal("08\n08\n", System.Text.Encoding.ASCII.GetString(device.Recorded("announced.txt")));
                }
                finally
                {
                    Forms.Close(form);
                }
            }
        }

        [Fact]
        public void RunLengthCodingGivesBackTheSource()
        {
            byte[][] sources = {
                new byte[] { 1, 2, 2, 3, 3, 3, 4, 4, 4, 4, 5 },
                Enumerable.Repeat((byte)9, 700).Concat(new byte[] { 1 }).ToArray(),
                Source() };
            foreach (byte[] source in sources)
            {
                foreach (uint chunk in new uint[] { 32, 5, 3 })
                {
                    byte[] decoded = new byte[source.Length + 256];
                    int read = 0, written = 0;
                    while (read < source.Length)
                    {
                        string text;
                        // EncodeData returns how many source bytes it consumed, along with a text
                        // of 1 to chunk characters. Each text is decoded at once, and read must
                        // equal written, so every chunk must decode on its own, even with a
                        // 3-character limit inside runs of 600.
                        read += RleCompressor.EncodeData(out text, source, read, chunk);
                        Assert.InRange(text.Length, 1, (int)chunk);
                        written += RleCompressor.DecodeData(decoded, written, text, 0, text.Length);
                        Assert.Equal(read, written);
                    }
                    Assert.Equal(source, decoded.Take(written).ToArray());
                }
            }
        }

        [Fact]
        public void NumericCodingBase64()
        {
            Assert.Equal("0g", NumericCoding.encode_bytes_base_64(new byte[] { 0x01 }, 0, 1));
            Assert.Equal("0g8", NumericCoding.encode_bytes_base_64(new byte[] { 0x01, 0x02 }, 0, 2));
            Assert.Equal("0g83", NumericCoding.encode_bytes_base_64(new byte[] { 0x01, 0x02, 0x03 }, 0, 3));
            // Offset 1 with count 4 skips the leading 0x00.
            Assert.Equal("//*G0g", NumericCoding.encode_bytes_base_64(new byte[] { 0x00, 0xff, 0xfe, 0xa4, 0x01 }, 1, 4));
            byte[] value = new byte[4];
            NumericCoding.decode_bytes_base_64(value, 4, "//*G0g");
            Assert.Equal(new byte[] { 0xff, 0xfe, 0xa4, 0x01 }, value);
            // Two bytes take three characters and six characters give four bytes, which matches
            // the strings above.
            Assert.Equal(3, NumericCoding.encodedBase64Length(2));
            Assert.Equal(4, NumericCoding.decodedBase64Length(6));
            string id;
            NumericCoding.encode_base_64_2(65, out id);
            Assert.Equal("11", id);
        }
    }
}
