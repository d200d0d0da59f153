using System;
using System.Windows.Forms;

namespace ILP4200_DriverInstaller
{
    static class Program
    {
        /// <summary>
        /// The command line options, read by the form when it loads.
        /// </summary>
        internal static string[] Arguments = new string[0];

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Arguments = args;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
