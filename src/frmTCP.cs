/*
 * Runs a line-based TCP server inside the form. On load it creates the database connection and a
 * listener on the configured port, and a background thread then serves one device at a time. Each
 * received line "TRABAJO|cadena" is split into a job name and a payload; the payload is stored in
 * a shared field, and the matching sync method reads it and replies through ResponderDebidamente
 * as "TIPO|respuesta". Because jobs communicate through form fields and one writer, requests must
 * be handled strictly one after another. Failures go to timestamped text files beside the
 * executable.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TCP___Dalnolix.Properties;

namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {
        /// <summary>
        /// Shared state for the job methods: con is the single database connection and
        /// STR_CADENA_A_OPERAR the request payload. STR_RESPUESTA and STR_TIPO_RESPUESTA hold the
        /// reply body and type sent by ResponderDebidamente.
        /// </summary>
        SqlConnection con;
        string STR_CADENA_A_OPERAR = "";
        string STR_RESPUESTA = "";
        string STR_TIPO_RESPUESTA = "";

        TcpListener TCP_SERVIDOR;
        /// <summary>
        /// Replaced for every accepted connection, so replies always go to the device currently
        /// being served.
        /// </summary>
        StreamWriter TCP_ESCRITOR;

        public frmTCP()
        {
            InitializeComponent();
        }

        private void frmTCP_Load(object sender, EventArgs e)
        {
            con = new SqlConnection(MisFunciones.IniciarCONEXION().ConnectionString);

            int INT_PUERTO = Settings.Default.Puerto;
            // Lists only the IPv4 addresses, joined by ", ", for display; the listener itself
            // binds every interface through IPAddress.Any.
            string STR_IPS = string.Join(", ", Dns.GetHostAddresses(Dns.GetHostName())
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).Select(ip => ip.ToString()));
            lblIP.Text = "IP: " + STR_IPS + "    Puerto: " + INT_PUERTO;

            TCP_SERVIDOR = new TcpListener(IPAddress.Any, INT_PUERTO);
            TCP_SERVIDOR.Start();
            // A background thread does not keep the process alive after the form closes.
            new Thread(EscucharDispositivos) { IsBackground = true }.Start();
        }

        private void frmTCP_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stopping the listener makes the pending AcceptTcpClient throw, which ends the accept
            // loop.
            TCP_SERVIDOR.Stop();
        }

        //ATIENDE UN DISPOSITIVO POR VEZ: LOS TRABAJOS COMPARTEN LOS CAMPOS DEL FORMULARIO
        private void EscucharDispositivos()
        {
            while (true)
            {
                TcpClient cliente;
                try { cliente = TCP_SERVIDOR.AcceptTcpClient(); }
                catch (Exception) { return; } //servidor detenido

                using (cliente)
                {
                    NetworkStream flujo = cliente.GetStream();
                    // Both directions use UTF-8 without a byte-order mark. AutoFlush sends each
                    // reply line at once, and NewLine "\n" ends it with a bare line feed.
                    StreamReader lector = new StreamReader(flujo, new UTF8Encoding(false));
                    TCP_ESCRITOR = new StreamWriter(flujo, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    try
                    {
                        string linea;
                        // ReadLine returns null when the device closes its side, which ends this
                        // connection and goes back to accepting the next one.
                        while ((linea = lector.ReadLine()) != null)
                        {
                            AtenderSolicitud(linea);
                        }
                    }
                    catch (IOException) { } //el dispositivo corto la conexion
                }
            }
        }

        //LINEA: TRABAJO|cadena
        private void AtenderSolicitud(string linea)
        {
            // Example: "PLANILLA|CE?5]…" gives the job "PLANILLA" and the payload "CE?5]…". A line
            // without '|' is taken whole as the job name with an empty payload.
            int separador = linea.IndexOf('|');
            string trabajo = separador < 0 ? linea : linea.Substring(0, separador);
            STR_CADENA_A_OPERAR = separador < 0 ? "" : linea.Substring(separador + 1);
            STR_RESPUESTA = "";
            MostrarEnPantalla(DateTime.Now.ToString() + "  " + trabajo);

            try
            {
                switch (trabajo)
                {
                    case "COBRANZAS": SincronizarCobranzas_Proceso(); break;
                    case "VENTAS": SincronizarVentas_Proceso(); break;
                    case "PEDIDOS": SincronizarPedidos_Proceso(); break;
                    case "PRODUCTOS": SincronizarProductos_Proceso(); break;
                    case "PROVEEDORES": SincronizarProveedores_Proceso(); break;
                    case "TIPOLISTA": SincronizarTipoLista_Proceso(); break;
                    case "BANCOS": SincronizarBancos_Proceso(); break;
                    case "TIPOTARJETA": SincronizarTipoTarjeta_Proceso(); break;
                    case "PROMOCIONES": SincronizarPromociones_Proceso(); break;
                    case "TIPOCOMPROBANTE": SincronizarTipoComprobante_Proceso(); break;
                    case "TIPOFORMACOBRO": SincronizarTipoFormaCobro_Proceso(); break;
                    case "TIPORUBRO": SincronizarTipoRubro_Proceso(); break;
                    case "TIPOLINEA": SincronizarTipoLinea_Proceso(); break;
                    case "TIPOFAMILIA": SincronizarTipoFamilia_Proceso(); break;
                    case "TIPOIVA": SincronizarTipoIva_Proceso(); break;
                    case "UNIDADMEDIDAS": SincronizarUnidadMedidas_Proceso(); break;
                    case "ESTADOPRODUCTOS": SincronizarEstadoProductos_Proceso(); break;
                    case "TIPONOTIFICACIONES": SincronizarTipoNotificaciones_Proceso(); break;
                    case "CUENTAS": SincronizarCuentas_Proceso(); break;
                    case "CLIENTES": SincronizarClientes_Proceso(); break;
                    case "PLANILLA": SincronizarPlanilla_Proceso(); break;
                    // Unknown names, like any exception escaping a job, land in the catch below
                    // and are answered with "ERROR|" plus the message.
                    default: throw new InvalidOperationException("Trabajo desconocido: " + trabajo);
                }
            }
            catch (Exception ex)
            {
                EscribirTXT_titulado3("ERROR_", ex.Message, linea, "AtenderSolicitud()");
                STR_TIPO_RESPUESTA = "ERROR";
                STR_RESPUESTA = ex.Message;
                ResponderDebidamente();
            }
        }

        private void ResponderDebidamente()
        {
            TCP_ESCRITOR.WriteLine(STR_TIPO_RESPUESTA + "|" + STR_RESPUESTA);
            MostrarEnPantalla("    " + STR_TIPO_RESPUESTA);
        }

        private void MostrarEnPantalla(string texto)
        {
            // Called from the listener thread, so the list is changed on the UI thread;
            // BeginInvoke queues the change without waiting for it.
            BeginInvoke((Action)(() => lstSolicitudes.Items.Add(texto)));
        }

        //--- 25/12/2026 03:15:00 p.m.  ==>  25/12/2026 15:15:00 p.m.
        private void CorregirHora_PM(ref string fecha)
        {
            // Example: "d 03:15:00 p.m." turns hour 3 into 15. Only hours below 12 change, and the
            // a.m./p.m. part is not examined. A string without a second space-separated part
            // containing ':' is left as it is.
            string[] partes = fecha.Split(' ');
            if (partes.Length < 2 || !partes[1].Contains(":")) { return; }
            int hora = Convert.ToInt32(partes[1].Substring(0, partes[1].IndexOf(':')));
            if (hora < 12)
            {
                partes[1] = (hora + 12) + partes[1].Substring(partes[1].IndexOf(':'));
            }
            fecha = string.Join(" ", partes);
        }

        private void EscribirTXT(string texto)
        {
            EscribirTXT_titulado3("ERROR_", texto);
        }

        private void EscribirTXT_titulado(string titulo, string texto)
        {
            EscribirTXT_titulado3(titulo, texto);
        }

        private void EscribirTXT_titulado2(string titulo, string texto)
        {
            EscribirTXT_titulado3(titulo, texto);
        }

        private void EscribirTXT_titulado3(string prefijo, string mensaje, string consulta = "", string metodo = "")
        {
            // The name uses the current date and time with '/' and ':' turned into '.', so entries
            // written within the same second append to one file.
            string _nombreArchivo = AppDomain.CurrentDomain.BaseDirectory + prefijo + DateTime.Now.ToString().Replace("/", ".").Replace(":", ".") + ".txt";
            try
            {
                // Each entry is the method, message and query on separate lines; any write failure
                // is swallowed, so logging never throws into the caller.
                File.AppendAllText(_nombreArchivo, metodo + Environment.NewLine + mensaje + Environment.NewLine + consulta + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
