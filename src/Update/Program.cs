using System;
using System.Windows.Forms;

namespace Update
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application. The process exit code is the
        /// Environment.ExitCode the form sets.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(CreateForm(args));
        }

        /// <summary>
        /// --port=COM3 preselects port 3, --auto starts the update at once, --autoend closes the
        /// form when it has finished, --boards 11 p1 12 updates only those boards.
        /// </summary>
        internal static UpdateForm CreateForm(string[] args)
        {
            CmdLineArguments arguments = new CmdLineArguments(args);
            int comPort = -1;
            if (arguments["port"] != null)
            {
                comPort = Int16.Parse(arguments["port"][0].Substring(3));
            }
            return new UpdateForm(null, comPort, arguments["auto"] != null, arguments["autoend"] != null, arguments["boards"]);
        }
    }
}
