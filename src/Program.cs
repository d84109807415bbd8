/*
 * Starts the driver by running its main window until that window closes.
 */
using System;
using System.Windows.Forms;

namespace DriverUSBPhone1
{
    static class Program
    {
        [STAThread]
        internal static void Main()
        {
            Application.Run(new Plataforma());
        }
    }
}
