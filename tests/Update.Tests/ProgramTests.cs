/*
 * Checks the updater's entry points without a device: the built executable run under mono, the
 * form's package list, the progress cell it draws in a row, and the command-line parser. The form
 * tests always dispose the form through Forms.Close in a finally block, which also resets
 * Environment.ExitCode for the next test.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using GlacialComponents.Controls;
using Xunit;

namespace Update.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartedWithAMissingPortInAutomaticModeEndsWithExitCode5()
        {
            string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Update.exe");
            // COM99 names a port that is not there, and --auto with --autoend make the program end
            // by itself. The test allows 60 seconds before it fails.
            Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --port=COM99 --auto --autoend") { UseShellExecute = false });
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(5, process.ExitCode);
        }

        [Fact]
        public void FormListsThePackageRows()
        {
            UpdateForm form = Forms.Open();
            try
            {
                GlacialList list = Forms.Get<GlacialList>(form, "lvUpdateInfo");
                // The built-in update file yields three visible rows, one for each package entry
                // that is shown.
                Assert.Equal(3, list.Items.Count);
                Assert.Equal(new[] { "Console firmware", "Video firmware", "Video flash disk" },
                    new[] { list.Items[0].SubItems[0].Text, list.Items[1].SubItems[0].Text, list.Items[2].SubItems[0].Text });
                // Before any run, the info box holds the prompt to press the update button.
                Assert.Equal(Properties.Resources.pressUpdateButtonStr, Forms.Info(form));
            }
            finally
            {
                Forms.Close(form);
            }
        }

        [Fact]
        public void ListLineShowsStatusAndProgressInsideItsCell()
        {
            UpdateForm form = Forms.Open();
            try
            {
                GlacialList list = Forms.Get<GlacialList>(form, "lvUpdateInfo");
                // UpdateListViewLine is private, so it is called by reflection with row 1, a
                // status text and percent 42.
                Forms.Call(form, "UpdateListViewLine", 1, "running", 42);
                Assert.Equal("running", list.Items[1].SubItems[2].Text);
                ProgressBar bar = (ProgressBar)list.Items[1].SubItems[1].Control;
                Assert.Equal(42, bar.Value);
                Assert.Same(list, bar.Parent);
                // Row 1 starts one header height plus one item height down, and column 1 starts
                // after the width of column 0. The bar must lie inside that cell, with one pixel
                // of slack on the bottom and right edges.
                int top = list.HeaderHeight + list.ItemHeight;
                int left = list.Columns[0].Width;
                Assert.InRange(bar.Top, top, top + list.ItemHeight);
                Assert.InRange(bar.Bottom, top, top + list.ItemHeight + 1);
                Assert.InRange(bar.Left, left, left + list.Columns[1].Width);
                Assert.InRange(bar.Right, left, left + list.Columns[1].Width + 1);
            }
            finally
            {
                Forms.Close(form);
            }
        }

        [Fact]
        public void CommandLineArgumentsRules()
        {
            // Keys may start with --, - or / and take a value after = or :, or from the words that
            // follow. "stray" comes before any key and is dropped. -boards collects both 11 and
            // the still-quoted "p1". Keys with no value read as "true", and the single quotes
            // around x y are removed.
            CmdLineArguments arguments = new CmdLineArguments(new[] { "--port=COM3", "stray", "-boards", "11", "\"p1\"", "/auto", "--autoend", "--name:'x y'", "--file", "C:\\fpga.rbf" });
            Assert.Equal(new List<string> { "COM3" }, arguments["port"]);
            Assert.Equal(new List<string> { "11", "\"p1\"" }, arguments["boards"]);
            Assert.Equal(new List<string> { "true" }, arguments["auto"]);
            Assert.Equal(new List<string> { "true" }, arguments["autoend"]);
            Assert.Equal(new List<string> { "x y" }, arguments["name"]);
            Assert.Equal(new List<string> { "C:\\fpga.rbf" }, arguments["file"]);
            Assert.Null(arguments["stray"]);
            // Lookups are case-sensitive, and an absent key gives null rather than an empty list.
            Assert.Null(arguments["Port"]);
        }
    }
}
