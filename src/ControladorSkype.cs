/*
 * Acts as the answering end of a text command protocol carried in Windows messages, replying to a
 * client application on behalf of a USB phone. inicializarControlador must run first to store the
 * local window handle, because activarAPI, enviarAttach and both send methods pass it as the
 * sender. enviarAttach records the client window that enviarMensaje and enviarNotificacion
 * address. procesarPeticion parses each incoming command string, replies through enviarMensaje
 * with a copy-data payload, and returns a numeric code telling the caller which phone action, if
 * any, the command maps to.
 */
using System;
using System.Windows.Forms;
using System.Timers;
using System.Runtime.InteropServices;

namespace DriverUSBPhone1
{
    /// <summary>
    /// Holds two pieces of shared state, the local window handle and the client handle, which each
    /// post and send below reads.
    /// </summary>
    class ControladorSkype
    {
        /// <summary>
        /// Local window handle stored as an int; 0 means no handle has been set, and activarAPI and
        /// enviarAttach then return 1 without posting.
        /// </summary>
        int hWnd = 0;

        /// <summary>
        /// The Win32 broadcast window handle, so a post to it goes to every top-level window rather
        /// than to one target.
        /// </summary>
        int broadcast = 0xFFFF;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// Both ids are registered when the instance is constructed; the same string yields the
        /// same message id in every process, which is how both sides agree on the number.
        /// </summary>
        public int intSkypeControlAPIDiscover = RegisterWindowMessage("SkypeControlAPIDiscover");
        public int intSkypeControlAPIAttach = RegisterWindowMessage("SkypeControlAPIAttach");

        [DllImport("User32.dll")]
        public static extern int PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("User32.dll")]
        public static extern int PostMessage(int hWnd, int Msg, int wParam, int lParam);

        [DllImport("User32.dll")]
        public static extern int PostMessage(int hWnd, int Msg, int wParam, ref Plataforma.CopyDataStruct2 lParam);

        [DllImport("User32.dll", EntryPoint = "PostMessage")]
        public static extern int PostMessage2(IntPtr hWnd, int Msg, int wParam, ref Plataforma.CopyDataStruct2 lParam);

        public const int WM_USER = 0xC2AA;

        public static readonly uint WM_COPYDATA = 0x4A;
        /// <summary>
        /// Message id used by both send paths; it starts as WM_COPYDATA but is a public field, so a
        /// caller can change the id for all later replies.
        /// </summary>
        public uint MensajeCustom = WM_COPYDATA;

        /// <summary>
        /// Set only by enviarAttach; until that runs it stays IntPtr.Zero and replies are addressed
        /// to that zero handle.
        /// </summary>
        IntPtr aplicacionCliente;

        /// <summary>
        /// Only stores the handle and returns 1 whatever the value; passing 0 leaves the controller
        /// in its unset state.
        /// </summary>
        public int inicializarControlador(int ventana)
        {
            hWnd = ventana;
            return 1;
        }

        MessageHelper enviadorMensajes = new MessageHelper();

        /// <summary>
        /// Announces this window to all top-level windows with the attach message, passing the
        /// local handle as wParam so receivers know where to answer; returns 0 after posting and 1
        /// when no handle is set, ignoring PostMessage's own result.
        /// </summary>
        public int activarAPI()
        {
            if (hWnd != 0)
            {
                ControladorSkype.PostMessage(broadcast, intSkypeControlAPIAttach, hWnd, 0x00008001);

                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Stores ventanaDestino as the reply target before posting, so later replies from
        /// procesarPeticion reach it; the two attach posts go out in order with lParam 1 then 0.
        /// Returns 0 if posted, or 1 without storing anything when no local handle is set.
        /// </summary>
        public int enviarAttach(IntPtr ventanaDestino)
        {
            if (hWnd != 0)
            {
                aplicacionCliente = ventanaDestino;
                ControladorSkype.PostMessage(ventanaDestino, intSkypeControlAPIAttach, hWnd, 1);
                ControladorSkype.PostMessage(ventanaDestino, intSkypeControlAPIAttach, hWnd, 0);
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Wraps the text in a CopyDataStruct and sends it synchronously to the client, waiting at
        /// most 100 ms; the send's outcome is discarded and 0 is always returned.
        /// </summary>
        private int enviarMensaje(String mensaje)
        {
            Plataforma.CopyDataStruct cds = new Plataforma.CopyDataStruct();
            cds.dwData = IntPtr.Zero;
            cds.Data = mensaje;
            // Counts one extra for the terminating null, so for "PONG" cbData is 5.
            cds.cbData = cds.Data.Length + 1;

            IntPtr result;
            Plataforma.SendMessageTimeout(aplicacionCliente, MensajeCustom, hWnd, ref cds, Plataforma.SendMessageTimeoutFlags.SMTO_NORMAL, 100, out result);


            return 0;

        }

        /// <summary>
        /// Public counterpart of enviarMensaje for pushing unprompted notifications to the client;
        /// it builds the same payload and also always returns 0.
        /// </summary>
        public int enviarNotificacion(String notificacion)
        {
            Plataforma.CopyDataStruct cds = new Plataforma.CopyDataStruct();
            cds.dwData = IntPtr.Zero;
            cds.Data = notificacion;
            //Doblar el cbData (como requiere Skype) crea problemas en llamadas hostiles. POR ESO SE DISMINUYO este valor
            cds.cbData = cds.Data.Length + 1;

            IntPtr result;
            Plataforma.SendMessageTimeout(aplicacionCliente, MensajeCustom, hWnd, ref cds, Plataforma.SendMessageTimeoutFlags.SMTO_NORMAL, 100, out result);


            return 0;
        }

        /// <summary>
        /// Dispatches one command string by prefix in the order written, so the first matching
        /// branch wins. Returns 1 for null, 0 for handled or unknown commands, and phone action
        /// codes otherwise: 20 to 29 for digit keys, 31 to 37 for other keys, 55 for an
        /// unrecognised key, 38 for HOOK OFF and 39 for call.
        /// </summary>
        public int procesarPeticion(String peticion)
        {
            if (peticion != null)
            {
                // Any exception inside, such as a Substring past the end of the string, is
                // swallowed and the method falls through to return 0.
                try
                {
                    String tonos;
                    int retTonos;
                    if ((peticion.Length >= 12) && (peticion.Substring(0, 12).Equals("BTN_RELEASED")))
                    {
                        // The button event is echoed to the client before its key code is decoded.
                        enviarMensaje(peticion);

                        // Reads the single character after "BTN_RELEASED" and its separator; a
                        // bare "BTN_RELEASED" of length 12 throws here and ends up returning 0
                        // through the outer catch.
                        tonos = peticion.Substring(13, 1);
                        if (tonos.Equals("N")) { //Novena tecla
                            return 31;
                        }
                        if (tonos.Equals("S"))
                        { //Octava tecla
                            return 32;
                        }
                        if (tonos.Equals("U"))
                        { //Sexta tecla
                            return 33;
                        }
                        if (tonos.Equals("D"))
                        { //Quinta tecla
                            return 34;
                        }
                        if (tonos.Equals("#"))
                        { //#
                            return 35;
                        }
                        if (tonos.Equals("*"))
                        { //*
                            return 36;
                        }
                        if (tonos.Equals("+"))
                        { //Tecla Program
                            return 37;
                        }


                        try
                        {
                            // Example: "BTN_RELEASED 7" yields "7", which parses as 7 and returns
                            // 27.
                            retTonos = Int32.Parse(tonos);
                            //20,21,...,29 son tonos de teléfono 0..9 //sumarle 20 y retornar
                            retTonos += 20;
                            return retTonos;
                        }
                        catch (Exception)
                        {
                            // Any character that is neither one of the symbols above nor a digit
                            // lands here, for example "BTN_RELEASED X".
                            return 55;
                        }
                    }
                    // These three commands must match exactly with no trailing text; PING is
                    // answered with PONG.
                    if (peticion.Equals("PROTOCOL 5"))
                    {
                        //Autoriza uso del protocolo 5

                        enviarMensaje("PROTOCOL 5");

                        return 0;
                    }
                    if (peticion.Equals("FOCUS"))
                    {
                        //Da enfoque principal al telefono

                        enviarMensaje("FOCUS");

                        return 0;
                    }
                    if (peticion.Equals("PING"))
                    {
                        //Avisa que el telefono esta conectado

                        enviarMensaje("PONG");

                        return 0;
                    }
                    // The audio, ringer and user status branches forward the command without its
                    // four-character verb prefix, so "SET RINGER LOUD" is sent back as "RINGER
                    // LOUD".
                    if (peticion.Length >= 12)
                    {
                        if (peticion.Substring(0, 12).Equals("SET AUDIO_IN"))
                        {
                            enviarMensaje(peticion.Substring(4));

                            return 0;
                        }
                    }
                    if (peticion.Length >= 13)
                    {
                        if (peticion.Substring(0, 13).Equals("SET AUDIO_OUT"))
                        {
                            enviarMensaje(peticion.Substring(4));

                            return 0;
                        }
                    }
                    if (peticion.Length >= 13)
                    {
                        if (peticion.Substring(0, 13).Equals("GET AUDIO_OUT"))
                        {
                            enviarMensaje(peticion.Substring(4));

                            return 0;
                        }
                    }
                    if (peticion.Length >= 12)
                    {
                        if (peticion.Substring(0, 12).Equals("GET AUDIO_IN"))
                        {
                            enviarMensaje(peticion.Substring(4));

                            return 0;
                        }
                    }

                    if (peticion.Length >= 10)
                    {
                        if (peticion.Substring(0, 10).Equals("SET RINGER"))
                        {
                            enviarMensaje(peticion.Substring(4));

                            return 0;
                        }
                    }
                    if (peticion.Length >= 10)
                    {
                        if (peticion.Substring(0, 10).Equals("GET RINGER"))
                        {
                            enviarMensaje(peticion.Substring(4));

                            return 0;
                        }
                    }
                    if (peticion.Length >= 14)
                    {
                        if (peticion.Substring(0, 14).Equals("SEARCH FRIENDS"))
                        {
                            // Answers with a fixed reply rather than looking anything up.
                            enviarMensaje("USERS no, te, los, digo");

                            return 0;
                        }
                    }
                    // Must stay ahead of the GET USER check below, since "GET USERSTATUS" also
                    // starts with "GET USER" and would otherwise get a display-name reply.
                    if (peticion.Length >= 14)
                    {
                        if (peticion.Substring(0, 14).Equals("GET USERSTATUS"))
                        {
                            enviarMensaje("USERSTATUS ONLINE");

                            return 0;
                        }
                    }
                    if (peticion.Length >= 14)
                    {
                        if (peticion.Substring(0, 14).Equals("SET USERSTATUS"))
                        {
                            enviarMensaje(peticion.Substring(4));

                            return 0;
                        }
                    }
                    if (peticion.Length >= 12)
                    {
                        if (peticion.Substring(0, 12).Equals("SEARCH CALLS"))
                        {
                            // Fixed reply naming call 102, the same call id used in the reply to
                            // call below.
                            enviarMensaje("CALLS 102");

                            return 0;
                        }
                    }
                    if (peticion.Length >= 8)
                    {
                        // Example: "GET USER bob" is answered with "USER bob DISPLAYNAME no".
                        if (peticion.Substring(0, 8).Equals("GET USER"))
                        {
                            enviarMensaje(peticion.Substring(4) + " DISPLAYNAME no");

                            return 0;
                        }
                    }
                    if (peticion.Length >= 4)
                    {
                        // Any command starting with NAME is acknowledged with OK, whatever
                        // follows.
                        if (peticion.Substring(0, 4).Equals("NAME"))
                        {
                            enviarMensaje("OK");

                            return 0;
                        }
                    }
                    if (peticion.Length >= 16)
                    {
                        // Fixed version reply, independent of the request text after the prefix.
                        if (peticion.Substring(0, 16).Equals("GET SKYPEVERSION"))
                        {
                            enviarMensaje("SKYPEVERSION 1.3.0.28");

                            return 0;
                        }
                    }
                    if (peticion.Length >= 14)
                    {
                        if (peticion.Substring(0, 14).Equals("GET CONNSTATUS"))
                        {
                            enviarMensaje("CONNSTATUS ONLINE");

                            return 0;
                        }
                    }
                    if (peticion.Length >= 4)
                    {
                        // The comparison is case-sensitive, so only a lowercase prefix matches;
                        // the client gets a fixed unplaced status for call 102 and the caller gets
                        // 39.
                        if (peticion.Substring(0, 4).Equals("call"))
                        {
                            enviarMensaje("CALL 102 STATUS UNPLACED");

                            //Pide hacer llamada (En Protocolo 5 esto ocurrirá cuando se levante el teléfono)
                            return 39;
                        }
                    }
                    if (peticion.Length >= 11)
                    {
                        if (peticion.Substring(0, 11).Equals("BTN_PRESSED"))
                        {
                            // Pressed events are only echoed; unlike released events, no key code
                            // is decoded and 0 is returned.
                            enviarMensaje(peticion);

                            return 0;
                        }
                    }
                    if (peticion.Length >= 13)
                    {
                        if (peticion.Substring(0, 13).Equals("GET PRIVILEGE"))
                        {
                            // This drops the verb and appends " TRUE" to the rest.
                            enviarMensaje(peticion.Substring(4) + " TRUE");

                            return 0;
                        }
                    }
                    // Must match exactly; the command is echoed back and 38 returned.
                    if (peticion.Equals("HOOK OFF"))
                    {
                        enviarMensaje(peticion);

                        return 38;
                    }
                }
                catch (Exception)
                {
                }


                // Reached by unknown commands and by any exception caught above, so the caller
                // cannot tell them apart from handled ones.
                return 0;

            }
            else
            {
                // Null input is the only case that returns 1.
                return 1;
            }
        }

    }
}
