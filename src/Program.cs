/*
 * Runs a Cli console mode when any argument is given. Otherwise it starts the main window on an
 * STA thread.
 */
using System;
using System.Windows.Forms;

namespace ChromeTranslateHosts
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0) { Cli.Run(args); return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
