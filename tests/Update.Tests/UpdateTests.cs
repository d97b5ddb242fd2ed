using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GlacialComponents.Controls;
using Xunit;

namespace Update.Tests
{
    public class UpdateTests
    {
        /// <summary>The package entry's payload as the file holds it.</summary>
        private static byte[] Payload(UpdateConfig.UpdatesStruct update)
        {
            return Properties.Resources.UpdateFile.Skip((int)update.Startpos).Take((int)update.Size).ToArray();
        }

        /// <summary>The zipped form: 0x80|n, b gives n times b; n, then n literal bytes.</summary>
        private static byte[] Unzip(byte[] zipped)
        {
            MemoryStream output = new MemoryStream();
            for (int i = 0; i < zipped.Length; )
            {
                int n = zipped[i] & 0x7F;
                if ((zipped[i++] & 0x80) != 0)
                {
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
            Forms.SelectStandIn(form);
            Forms.Get<Button>(form, "btnStart").PerformClick();
        }

        [Fact]
        public void UpdatesThePackageWithTheAlternativeBoard()
        {
            using (StandIn device = new StandIn("--boards 11,12"))
            {
                UpdateForm form = Forms.Open();
                try
                {
                    Start(form);
                    Assert.True(Forms.WaitFor(() => Forms.Info(form) == string.Format(Properties.Resources.updateSuccessfulStr, 3, 3), 60), Forms.Info(form));
                    Assert.Equal(0, Environment.ExitCode);
                    Assert.True(Forms.Get<Button>(form, "btnStart").Enabled);
                    Assert.False(Forms.Get<Button>(form, "btnCancel").Enabled);

                    UpdateConfig.UpdatesStruct[] updates = Forms.Get<UpdateConfig>(form, "m_UpdateConfig").m_Updates;
                    Assert.Empty(device.Recorded("board_0A.bin"));
                    Assert.Equal(Payload(updates[1]), device.Recorded("board_0C.bin"));
                    Assert.Equal(Unzip(Payload(updates[2])), device.Recorded("board_0B.bin"));
                    Assert.Equal(Payload(updates[3]).Skip(16).ToArray(), device.Recorded("flash_D.bin"));

                    UpdateThread.UpdateInfo[] info = Forms.Get<UpdateThread>(form, "updateThread").m_UpdateInfo;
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
    }
}
