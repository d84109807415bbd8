/*
 * Drives the running driver through real window messages. A recording client window and the
 * driver's Plataforma run on one background thread, and the tests post or send messages between
 * them and then wait for what the client records. Entorno is shared by every test in the class, so
 * most checks first take a count and read only messages that arrive after it. Esperar polls the
 * client's list, and Pedir sends a request the way the phone's software does. A controller built
 * without a window covers the calls that need no handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DriverUSBPhone1
{
    /// <summary>
    /// A window playing the phone's software: it records every message it receives.
    /// </summary>
    class VentanaCliente : Form
    {
        /// <summary>
        /// Filled on the window's thread and read from the test thread, so both sides lock on the
        /// list itself.
        /// </summary>
        public readonly List<Message> recibidos = new List<Message>();

        protected override void WndProc(ref Message m)
        {
            lock (recibidos)
            {
                recibidos.Add(m);
            }
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// The client window first, then the driver as Program starts it, both on one thread of windows.
    /// </summary>
    public class Entorno : IDisposable
    {
        internal VentanaCliente cliente = new VentanaCliente();
        internal Plataforma plataforma;
        internal IntPtr hCliente, hDriver;

        public Entorno()
        {
            // Program.Main blocks in Application.Run, so it gets its own thread; as a background
            // thread it doesn't keep the test process alive.
            new Thread(() =>
            {
                // The handle is first asked for here, so this thread owns the client window, and
                // the Application.Run inside Program.Main pumps the client's messages as well as
                // the driver's.
                hCliente = cliente.Handle;
                Program.Main();
            }) { IsBackground = true }.Start();
            // Polls for up to 10 seconds for the driver's form to be open with its handle made; if
            // that never happens, the Invoke below fails.
            SpinWait.SpinUntil(() => (plataforma = Application.OpenForms.OfType<Plataforma>().FirstOrDefault()) != null && plataforma.IsHandleCreated, 10000);
            hDriver = (IntPtr)plataforma.Invoke(new Func<IntPtr>(() => plataforma.Handle));
            // Attaches the client once, by posting the discover message straight to the driver
            // with the client's handle in wParam; Plataforma's WndProc answers it with
            // enviarAttach.
            ControladorSkype.PostMessage(hDriver, plataforma.controlador.intSkypeControlAPIDiscover, hCliente.ToInt32(), 0);
        }

        public void Dispose()
        {
            // Close has to run on the form's own thread, and closing the main form ends
            // Application.Run there.
            plataforma.Invoke(new Action(plataforma.Close));
        }
    }

    public class PlataformaTests : IClassFixture<Entorno>
    {
        readonly Entorno entorno;
        /// <summary>
        /// Never given a window handle; its registered message numbers are reused, and it serves
        /// the tests that call it directly.
        /// </summary>
        readonly ControladorSkype controladorSinVentana = new ControladorSkype();

        public PlataformaTests(Entorno entorno)
        {
            this.entorno = entorno;
        }

        /// <summary>
        /// Polls for up to 5 seconds until at least cuantos messages after index desde match; on
        /// timeout it returns whatever matched, and the caller's asserts report the shortfall.
        /// </summary>
        List<Message> Esperar(int desde, Func<Message, bool> condicion, int cuantos = 1)
        {
            List<Message> hallados = null;
            SpinWait.SpinUntil(() =>
            {
                lock (entorno.cliente.recibidos)
                {
                    // Copied under the lock because the window thread may still be adding
                    // messages.
                    hallados = entorno.cliente.recibidos.Skip(desde).Where(condicion).ToList();
                }
                return hallados.Count >= cuantos;
            }, 5000);
            return hallados;
        }

        static string Texto(Message m)
        {
            return ((Plataforma.CopyDataStruct)m.GetLParam(typeof(Plataforma.CopyDataStruct))).Data;
        }

        /// <summary>
        /// Sends the request as the phone's software does and gives the text of the first reply.
        /// </summary>
        string Pedir(string peticion, int mensaje = 0x4A)
        {
            // Taken before sending, so replies left from earlier tests are skipped.
            int desde = entorno.cliente.recibidos.Count;
            Plataforma.CopyDataStruct cds = new Plataforma.CopyDataStruct { Data = peticion, cbData = peticion.Length + 1 };
            IntPtr resultado;
            Plataforma.SendMessageTimeout(entorno.hDriver, ControladorSkype.WM_COPYDATA, entorno.hCliente.ToInt32(), ref cds, Plataforma.SendMessageTimeoutFlags.SMTO_NORMAL, 100, out resultado);
            // The reply is awaited by message number; 0x4A is WM_COPYDATA unless a test passes
            // another number.
            return Esperar(desde, m => m.Msg == mensaje).Select(Texto).FirstOrDefault();
        }

        [Fact]
        public void AlArrancarAvisaATodasLasVentanasQueLaApiEstaDisponible()
        {
            // Starts at index 0 because the notice may arrive before any test runs; exactly one
            // 0x8001 notice is expected, with the driver's handle in wParam.
            List<Message> avisos = Esperar(0, m => m.Msg == controladorSinVentana.intSkypeControlAPIAttach && m.LParam == (IntPtr)0x8001);
            Assert.Equal(entorno.hDriver, Assert.Single(avisos).WParam);
        }

        [Fact]
        public void SinVentanaNiSeActivaNiSeAdjunta()
        {
            // inicializarControlador was never called on this controller, and both calls are
            // expected to return 1.
            Assert.Equal(1, controladorSinVentana.activarAPI());
            Assert.Equal(1, controladorSinVentana.enviarAttach(entorno.hCliente));
        }

        [Fact]
        public void UnClienteQueBuscaAlDriverQuedaAdjunto()
        {
            int desde = entorno.cliente.recibidos.Count;
            // 0xFFFF is HWND_BROADCAST. Two attach replies are expected, in order with lParam 1
            // then 0, each from the driver.
            ControladorSkype.PostMessage(0xFFFF, controladorSinVentana.intSkypeControlAPIDiscover, entorno.hCliente.ToInt32(), 0);
            List<Message> attach = Esperar(desde, m => m.Msg == controladorSinVentana.intSkypeControlAPIAttach, 2);
            Assert.Equal(new[] { 1, 0 }, attach.Select(m => m.LParam.ToInt32()));
            Assert.All(attach, m => Assert.Equal(entorno.hDriver, m.WParam));
        }

        [Fact]
        public void UnaPeticionSeRespondeYSeListaConSuCodigo()
        {
            Assert.Equal("PONG", Pedir("PING"));
            ListBox lista = entorno.plataforma.listaPeticiones;
            // The list box belongs to the driver's thread, so its last item is read through
            // Invoke.
            Assert.Equal("PING -> 0", entorno.plataforma.Invoke(new Func<object>(() => lista.Items[lista.Items.Count - 1])));
        }

        [Fact]
        public void LaNotificacionLlegaAlCliente()
        {
            int desde = entorno.cliente.recibidos.Count;
            // The text box and button are touched on the driver's thread; PerformClick runs the
            // handler that passes the text to enviarNotificacion.
            entorno.plataforma.Invoke(new Action(() =>
            {
                entorno.plataforma.textoNotificacion.Text = "CALL 102 STATUS RINGING";
                entorno.plataforma.botonNotificar.PerformClick();
            }));
            Assert.Equal("CALL 102 STATUS RINGING", Texto(Assert.Single(Esperar(desde, m => m.Msg == ControladorSkype.WM_COPYDATA))));
        }

        [Theory]
        [InlineData("BTN_RELEASED 7", 27)]
        [InlineData("BTN_RELEASED N", 31)]
        [InlineData("BTN_RELEASED S", 32)]
        [InlineData("BTN_RELEASED U", 33)]
        [InlineData("BTN_RELEASED D", 34)]
        [InlineData("BTN_RELEASED #", 35)]
        [InlineData("BTN_RELEASED *", 36)]
        [InlineData("BTN_RELEASED +", 37)]
        [InlineData("BTN_RELEASED X", 55)]
        [InlineData("BTN_RELEASED ", 0)]
        [InlineData("HOOK OFF", 38)]
        [InlineData("call 102", 39)]
        [InlineData(null, 1)]
        public void CadaPeticionDaSuCodigo(string peticion, int codigo)
        {
            // Only the returned code is checked; for example, "BTN_RELEASED 7" expects 27 and a
            // null request expects 1.
            Assert.Equal(codigo, controladorSinVentana.procesarPeticion(peticion));
        }

        [Theory]
        [InlineData("GET SKYPEVERSION", "SKYPEVERSION 1.3.0.28")]
        [InlineData("SET AUDIO_IN 1", "AUDIO_IN 1")]
        [InlineData("GET AUDIO_OUT", "AUDIO_OUT")]
        [InlineData("GET USERSTATUS", "USERSTATUS ONLINE")]
        [InlineData("SET USERSTATUS ONLINE", "USERSTATUS ONLINE")]
        [InlineData("GET USER echo123", "USER echo123 DISPLAYNAME no")]
        [InlineData("GET PRIVILEGE SKYPEOUT", "PRIVILEGE SKYPEOUT TRUE")]
        [InlineData("call 102", "CALL 102 STATUS UNPLACED")]
        public void ElClienteRecibeLaRespuesta(string peticion, string respuesta)
        {
            Assert.Equal(respuesta, Pedir(peticion));
        }

        [Fact]
        public void MensajeCustomEnviaLasRespuestasBajoOtroMensaje()
        {
            // This controller belongs to the shared driver, so finally restores WM_COPYDATA even
            // when the assert fails.
            entorno.plataforma.controlador.MensajeCustom = ControladorSkype.WM_USER;
            try
            {
                Assert.Equal("PONG", Pedir("PING", ControladorSkype.WM_USER));
            }
            finally
            {
                entorno.plataforma.controlador.MensajeCustom = ControladorSkype.WM_COPYDATA;
            }
        }
    }
}
