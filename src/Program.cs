/*
 * Starts the setup as a Windows Forms app, running one installer window on an STA thread until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace Torrirex.WebSetup
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new InstallerForm());
        }
    }
}
