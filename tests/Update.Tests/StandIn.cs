/*
 * Provides the shared test helpers. StandIn runs the Python device script as its own process with
 * a fresh record folder. Forms builds the update form the way Program does and reaches its private
 * fields and methods by reflection. Tests share the current folder, the COM7 name,
 * Environment.ExitCode and the program's serial port, so parallel test runs are switched off for
 * the whole assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Update.Tests
{
    /// <summary>
    /// Runs stubs/device.py on the link COM7 in a new working folder, which becomes the
    /// current folder, so that the program's port "COM7" is the stand-in.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        /// <summary>
        /// This is the folder where the script writes what it received. Recorded and Log read their
        /// files from here.
        /// </summary>
        public readonly string Record;
        private readonly Process process;

        public StandIn(params string[] options)
        {
            // Each instance gets a new GUID-named folder, so files recorded by one test never show
            // up in the next.
            string dir = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Record = Path.Combine(dir, "record");
            process = Process.Start(new ProcessStartInfo("python3",
                Quote(Path.Combine(Repo, "stubs", "device.py")) + " COM7 --record " + Quote(Record) + " " + string.Join(" ", options))
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            });
            Environment.CurrentDirectory = dir;
            // The script creates a COM7 entry in its working folder. The constructor fails the
            // test if that entry does not appear within 10 seconds.
            Assert.True(Forms.WaitFor(() => File.Exists(Path.Combine(dir, "COM7")), 10), "the stand-in did not start");
        }

        public static string Repo
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "device.py")))
                {
                    // BaseDirectory ends with a slash, and GetDirectoryName on a path with a
                    // trailing slash only strips the slash. Trimming it first makes each pass move
                    // one folder up.
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return dir;
            }
        }

        private static string Quote(string s)
        {
            return "\"" + s + "\"";
        }

        public byte[] Recorded(string name)
        {
            string path = Path.Combine(Record, name);
            // A missing file reads as empty, so tests can use Assert.Empty for boards that never
            // received data.
            return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
        }

        public string Log
        {
            get { return System.Text.Encoding.ASCII.GetString(Recorded("log.txt")); }
        }

        /// <summary>SIGUSR1: the stand-in answers nothing from now on.</summary>
        public void SwitchOff()
        {
            // WaitForExit waits only for the kill command to finish, not for the script to act on
            // the signal.
            Process.Start("kill", "-USR1 " + process.Id).WaitForExit();
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(5000);
            // Lets the protocol's receive thread see the closed line before the next test.
            Thread.Sleep(300);
        }
    }

    /// <summary>Opens the form as Program does and reaches its controls.</summary>
    static class Forms
    {
        public static UpdateForm Open(params string[] args)
        {
            UpdateForm form = Program.CreateForm(args);
            form.Show();
            // Pumps pending window messages so the form finishes showing before a test reads its
            // controls.
            Application.DoEvents();
            return form;
        }

        public static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        /// <summary>Puts the stand-in's COM7 into the port list, as Windows would, and selects it.</summary>
        public static void SelectStandIn(UpdateForm form)
        {
            ComboBox ports = Get<ComboBox>(form, "cbComPort");
            ports.Items.Add("COM7");
            ports.SelectedItem = "COM7";
        }

        public static string Info(UpdateForm form)
        {
            return Get<TextBox>(form, "tbInfo").Text;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Polls every 20 ms and pumps messages in between, so changes the update thread posts
            // to the form are applied before the next check. Returns false once the deadline has
            // passed.
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Close(UpdateForm form)
        {
            form.Dispose();
            // The program reports its outcome in Environment.ExitCode, which tests assert.
            // Resetting it keeps one test's code out of the next.
            Environment.ExitCode = 0;
        }
    }
}
