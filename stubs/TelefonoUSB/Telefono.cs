// Stand-in for the USB phone's own software, the API's client, which can't be had here. It finds
// the driver with SkypeControlAPIDiscover, prints each SkypeControlAPIAttach status and each text
// it receives, and once attached sends each line of its standard input to the driver by
// WM_COPYDATA; at the end of its input it waits a moment for the last replies and ends.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TelefonoUSB
{
    class Telefono : Form
    {
        [StructLayout(LayoutKind.Sequential)]
        struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Data;
        }

        [DllImport("user32.dll")]
        static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        static extern int PostMessage(int hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, int wParam, ref CopyDataStruct lParam, uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

        const int WM_COPYDATA = 0x4A;
        const int HWND_BROADCAST = 0xFFFF;
        int intDiscover = RegisterWindowMessage("SkypeControlAPIDiscover");
        int intAttach = RegisterWindowMessage("SkypeControlAPIAttach");
        Thread lector;

        [STAThread]
        static void Main()
        {
            Application.Run(new Telefono());
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            PostMessage(HWND_BROADCAST, intDiscover, Handle.ToInt32(), 0);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == intAttach)
            {
                Console.WriteLine("SkypeControlAPIAttach " + m.LParam);
                if (m.LParam.ToInt32() == 0x8001)
                {
                    PostMessage(HWND_BROADCAST, intDiscover, Handle.ToInt32(), 0);
                }
                else if (m.LParam.ToInt32() == 0 && lector == null)
                {
                    IntPtr driver = m.WParam;
                    int propia = Handle.ToInt32();
                    lector = new Thread(() => enviarEntrada(driver, propia));
                    lector.Start();
                }
            }
            else if (m.Msg == WM_COPYDATA)
            {
                Console.WriteLine(((CopyDataStruct)Marshal.PtrToStructure(m.LParam, typeof(CopyDataStruct))).Data);
            }
            base.WndProc(ref m);
        }

        static void enviarEntrada(IntPtr driver, int propia)
        {
            string linea;
            while ((linea = Console.ReadLine()) != null)
            {
                CopyDataStruct cds = new CopyDataStruct { Data = linea, cbData = linea.Length + 1 };
                IntPtr resultado;
                SendMessageTimeout(driver, WM_COPYDATA, propia, ref cds, 0, 100, out resultado);
            }
            Thread.Sleep(1000);
            Environment.Exit(0);
        }
    }
}
