using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DriverUSBPhone1
{
    /// <summary>
    /// The driver's main window: the platform the phone plugs into. Its handle is the one the
    /// controller hands the phone's software in every message.
    /// </summary>
    class Plataforma : Form
    {
        /// <summary>
        /// Windows' COPYDATASTRUCT. cbData counts Data.Length + 1, so Data goes as an ANSI string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Data;
        }

        /// <summary>
        /// Only named in ControladorSkype's PostMessage signatures, which nothing calls.
        /// </summary>
        public struct CopyDataStruct2
        {
        }

        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0
        }

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, int wParam, ref CopyDataStruct lParam, SendMessageTimeoutFlags fuFlags, uint uTimeout, out IntPtr lpdwResult);

        internal ControladorSkype controlador = new ControladorSkype();
        internal ListBox listaPeticiones = new ListBox { Dock = DockStyle.Fill };
        internal TextBox textoNotificacion = new TextBox { Dock = DockStyle.Top };
        internal Button botonNotificar = new Button { Dock = DockStyle.Top, Text = "Enviar notificación" };

        public Plataforma()
        {
            Controls.Add(listaPeticiones);
            Controls.Add(botonNotificar);
            Controls.Add(textoNotificacion);
            botonNotificar.Click += (sender, e) => controlador.enviarNotificacion(textoNotificacion.Text);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            controlador.inicializarControlador(Handle.ToInt32());
            controlador.activarAPI();
        }

        /// <summary>
        /// A client that asks for the driver is attached; each text it sends is answered by the
        /// controller and listed with the code it returns.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == controlador.intSkypeControlAPIDiscover)
            {
                controlador.enviarAttach(m.WParam);
            }
            else if (m.Msg == ControladorSkype.WM_COPYDATA)
            {
                string peticion = ((CopyDataStruct)m.GetLParam(typeof(CopyDataStruct))).Data;
                listaPeticiones.Items.Add(peticion + " -> " + controlador.procesarPeticion(peticion));
            }
            base.WndProc(ref m);
        }
    }
}
