/*
 * Runs a PeatTestApplication form as the main window of a Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace PeatTestApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PeatTestApplication());
        }
    }
}
