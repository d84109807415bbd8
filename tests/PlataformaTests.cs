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
            new Thread(() =>
            {
                hCliente = cliente.Handle;
                Program.Main();
            }) { IsBackground = true }.Start();
            SpinWait.SpinUntil(() => (plataforma = Application.OpenForms.OfType<Plataforma>().FirstOrDefault()) != null && plataforma.IsHandleCreated, 10000);
            hDriver = (IntPtr)plataforma.Invoke(new Func<IntPtr>(() => plataforma.Handle));
        }

        public void Dispose()
        {
            plataforma.Invoke(new Action(plataforma.Close));
        }
    }

    public class PlataformaTests : IClassFixture<Entorno>
    {
        readonly Entorno entorno;
        readonly ControladorSkype mensajes = new ControladorSkype();

        public PlataformaTests(Entorno entorno)
        {
            this.entorno = entorno;
        }

        List<Message> Esperar(int desde, Func<Message, bool> condicion, int cuantos = 1)
        {
            List<Message> hallados = null;
            SpinWait.SpinUntil(() =>
            {
                lock (entorno.cliente.recibidos)
                {
                    hallados = entorno.cliente.recibidos.Skip(desde).Where(condicion).ToList();
                }
                return hallados.Count >= cuantos;
            }, 5000);
            return hallados;
        }

        [Fact]
        public void AlArrancarAvisaATodasLasVentanasQueLaApiEstaDisponible()
        {
            List<Message> avisos = Esperar(0, m => m.Msg == mensajes.intSkypeControlAPIAttach && m.LParam == (IntPtr)0x8001);
            Assert.Equal(entorno.hDriver, Assert.Single(avisos).WParam);
        }

        [Fact]
        public void SinVentanaNiSeActivaNiSeAdjunta()
        {
            Assert.Equal(1, mensajes.activarAPI());
            Assert.Equal(1, mensajes.enviarAttach(entorno.hCliente));
        }
    }
}
