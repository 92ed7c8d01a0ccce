// SUSTITUTO DE SQL SERVER (stand-in), no es parte del programa que se entrega.
// Un servidor TDS pequeño que escucha en 127.0.0.1 para que System.Data.SqlClient (el de Mono)
// se conecte como a un SQL Server real, y que ejecuta cada sentencia T-SQL recibida sobre SQLite
// (ver Motor.cs). Solo lo que usa TCP - Dalnolix: PRELOGIN sin cifrado, LOGIN7, lotes SQL y
// sp_executesql con parametros.
// Uso: dotnet run --project stubs/SqlServer -- [puerto] [archivo.sql ...]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServer
{
    /// <summary>
    /// Starts a TDS listener on the loopback address. Main first runs any .sql files named on the
    /// command line through one shared Motor, then serves each client connection on its own
    /// background thread. Each Sesion rebuilds whole messages from TDS packets and answers
    /// PRELOGIN, LOGIN7, SQL batches and RPC calls. It writes its replies in packets of at most
    /// 4096 bytes, with Escritor building the reply tokens and Lector reading the RPC parameters.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            int puerto = args.Length > 0 ? int.Parse(args[0]) : 1433;
            Motor motor = new Motor();
            foreach (string archivo in args.Skip(1))
            {
                Resultado error = motor.EjecutarLote(File.ReadAllText(archivo), new Dictionary<string, object>()).FirstOrDefault(r => r.Error != null);
                if (error != null) { Console.Error.WriteLine(archivo + ": " + error.Error); Environment.Exit(1); }
            }
            TcpListener servidor = new TcpListener(IPAddress.Loopback, puerto);
            servidor.Start();
            Console.WriteLine("SQL Server (sustituto) escuchando en 127.0.0.1," + puerto);
            while (true)
            {
                TcpClient cliente = servidor.AcceptTcpClient();
                new Thread(() => new Sesion(cliente, motor).Atender()) { IsBackground = true }.Start();
            }
        }
    }

    class Sesion
    {
        const int TAMANO_PAQUETE = 4096;
        readonly TcpClient cliente;
        readonly NetworkStream flujo;
        readonly Motor motor;

        public Sesion(TcpClient cliente, Motor motor)
        {
            this.cliente = cliente;
            this.flujo = cliente.GetStream();
            this.motor = motor;
        }

        public void Atender()
        {
            try
            {
                byte tipo;
                byte[] datos;
                while ((datos = LeerMensaje(out tipo)) != null)
                {
                    switch (tipo)
                    {
                        case 0x12: Enviar(Prelogin()); break;
                        // The LOGIN7 contents are ignored: any user and password is accepted and
                        // the database is always reported as master. SQL Server checks the login.
                        case 0x10: Enviar(Login()); break;
                        case 0x01: Enviar(Respuesta(motor.EjecutarLote(TextoLote(datos), new Dictionary<string, object>()), false)); break;
                        case 0x03: Enviar(Rpc(datos)); break;
                        // An attention message gets a DONE with the attention flag, but nothing is
                        // cancelled, because the batch has already run to its end.
                        default: Enviar(Done(0xFD, tipo == 0x06 ? 0x20 : 0, 0, 0)); break;
                    }
                }
            }
            catch (IOException) { }
            finally { cliente.Close(); }
        }

        byte[] LeerMensaje(out byte tipo)
        {
            MemoryStream mensaje = new MemoryStream();
            byte[] cabecera = new byte[8];
            tipo = 0;
            while (true)
            {
                if (!Leer(cabecera)) { return null; }
                tipo = cabecera[0];
                byte[] datos = new byte[((cabecera[2] << 8) | cabecera[3]) - 8];
                if (!Leer(datos)) { return null; }
                mensaje.Write(datos, 0, datos.Length);
                if ((cabecera[1] & 0x01) != 0) { return mensaje.ToArray(); }
            }
        }

        bool Leer(byte[] destino)
        {
            int leidos = 0;
            while (leidos < destino.Length)
            {
                int n = flujo.Read(destino, leidos, destino.Length - leidos);
                if (n == 0) { return false; }
                leidos += n;
            }
            return true;
        }

        void Enviar(byte[] datos)
        {
            int desde = 0, numero = 1;
            do
            {
                int largo = Math.Min(TAMANO_PAQUETE - 8, datos.Length - desde);
                bool ultimo = desde + largo == datos.Length;
                byte[] paquete = new byte[largo + 8];
                paquete[0] = 0x04;
                paquete[1] = (byte)(ultimo ? 0x01 : 0x00);
                paquete[2] = (byte)(paquete.Length >> 8);
                paquete[3] = (byte)paquete.Length;
                paquete[6] = (byte)numero++;
                Array.Copy(datos, desde, paquete, 8, largo);
                flujo.Write(paquete, 0, paquete.Length);
                desde += largo;
            } while (desde < datos.Length);
        }

        static byte[] Prelogin()
        {
            // opciones: VERSION, ENCRYPTION = 2 (no soportado), INSTOPT, THREADID, MARS
            byte[][] valores = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            MemoryStream ms = new MemoryStream();
            int desplazamiento = valores.Length * 5 + 1;
            for (int i = 0; i < valores.Length; i++)
            {
                ms.Write(new byte[] { (byte)i, (byte)(desplazamiento >> 8), (byte)desplazamiento, 0, (byte)valores[i].Length });
                desplazamiento += valores[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] valor in valores) { ms.Write(valor); }
            return ms.ToArray();
        }

        static byte[] Login()
        {
            Escritor e = new Escritor();
            e.CambioEntorno(1, e.BVarchar("Total"), e.BVarchar("master"));
            e.CambioEntorno(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            e.CambioEntorno(4, e.BVarchar(TAMANO_PAQUETE.ToString()), e.BVarchar(TAMANO_PAQUETE.ToString()));
            byte[] programa = e.BVarchar("Microsoft SQL Server");
            e.Byte(0xAD); e.UShort(1 + 4 + programa.Length + 4);
            e.Byte(1); e.Bytes(new byte[] { 0x74, 0, 0, 0x04 }); e.Bytes(programa); e.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            e.Bytes(Done(0xFD, 0, 0, 0));
            return e.ToArray();
        }

        static string TextoLote(byte[] datos)
        {
            int cabeceras = BitConverter.ToInt32(datos, 0);
            return Encoding.Unicode.GetString(datos, cabeceras, datos.Length - cabeceras);
        }

        // sp_executesql: @stmt, @params y luego los valores de cada parametro
        byte[] Rpc(byte[] datos)
        {
            Lector l = new Lector(datos);
            l.Pos = BitConverter.ToInt32(datos, 0);
            int largoNombre = l.UShort();
            if (largoNombre == 0xFFFF) { l.UShort(); } else { l.Texto(largoNombre * 2); }
            l.UShort();
            List<KeyValuePair<string, object>> parametros = new List<KeyValuePair<string, object>>();
            while (l.Pos < datos.Length)
            {
                string nombre = l.Texto(l.Byte() * 2);
                l.Byte();
                parametros.Add(new KeyValuePair<string, object>(nombre, l.Valor()));
            }
            Dictionary<string, object> valores = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> p in parametros.Skip(2)) { valores[p.Key] = p.Value; }
            // The procedure name is skipped, so every RPC runs as sp_executesql with its first
            // parameter as the statement. SQL Server runs the procedure that is named.
            return Respuesta(motor.EjecutarLote(Convert.ToString(parametros[0].Value), valores), true);
        }

        static byte[] Respuesta(List<Resultado> resultados, bool rpc)
        {
            Escritor e = new Escritor();
            foreach (Resultado r in resultados)
            {
                if (r.Error != null)
                {
                    e.Error(r.Error);
                    e.Bytes(Done(rpc ? 0xFE : 0xFD, 0x02, 0, 0));
                    return e.ToArray();
                }
                if (r.Columnas != null) { e.Tabla(r); }
                e.Bytes(Done(rpc ? 0xFF : 0xFD, 0x11, r.Comando, r.Filas));
            }
            if (rpc) { e.Byte(0x79); e.Int(0); }
            e.Bytes(Done(rpc ? 0xFE : 0xFD, 0, 0, 0));
            return e.ToArray();
        }

        static byte[] Done(int token, int estado, int comando, long filas)
        {
            Escritor e = new Escritor();
            e.Byte(token); e.UShort(estado); e.UShort(comando); e.Bytes(BitConverter.GetBytes(filas));
            return e.ToArray();
        }
    }

    // tipos de columna que devuelve el sustituto
    enum TipoColumna { Entero, Real, Decimal, Fecha, Texto }

    class Escritor
    {
        static readonly byte[] COLACION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream ms = new MemoryStream();

        public byte[] ToArray() { return ms.ToArray(); }
        public void Byte(int b) { ms.WriteByte((byte)b); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }

        public byte[] BVarchar(string s)
        {
            return new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
        }

        public void CambioEntorno(int tipo, byte[] nuevo, byte[] anterior)
        {
            Byte(0xE3); UShort(1 + nuevo.Length + anterior.Length); Byte(tipo); Bytes(nuevo); Bytes(anterior);
        }

        public void Error(string mensaje)
        {
            byte[] texto = Encoding.Unicode.GetBytes(mensaje);
            byte[] servidor = BVarchar("Total");
            Byte(0xAA); UShort(4 + 1 + 1 + 2 + texto.Length + servidor.Length + 1 + 4);
            Int(50000); Byte(1); Byte(16); UShort(mensaje.Length); Bytes(texto); Bytes(servidor); Byte(0); Int(1);
        }

        public void Tabla(Resultado r)
        {
            Byte(0x81); UShort(r.Columnas.Count);
            foreach (Columna c in r.Columnas)
            {
                Int(0); UShort(0x0001);
                switch (c.Tipo)
                {
                    case TipoColumna.Entero: Byte(0x26); Byte(8); break;
                    case TipoColumna.Real: Byte(0x6D); Byte(8); break;
                    case TipoColumna.Decimal: Byte(0x6A); Byte(17); Byte(38); Byte(c.Escala); break;
                    case TipoColumna.Fecha: Byte(0x6F); Byte(8); break;
                    default: Byte(0xE7); UShort(8000); Bytes(COLACION); break;
                }
                Bytes(BVarchar(c.Nombre));
            }
            foreach (object[] fila in r.Datos)
            {
                Byte(0xD1);
                for (int i = 0; i < fila.Length; i++) { Valor(r.Columnas[i], fila[i]); }
            }
        }

        void Valor(Columna c, object v)
        {
            if (v == null)
            {
                if (c.Tipo == TipoColumna.Texto) { UShort(0xFFFF); } else { Byte(0); }
                return;
            }
            switch (c.Tipo)
            {
                case TipoColumna.Entero: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(v))); break;
                case TipoColumna.Real: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                case TipoColumna.Decimal:
                    decimal d = Math.Round((decimal)v, c.Escala, MidpointRounding.AwayFromZero);
                    System.Numerics.BigInteger entero = new System.Numerics.BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, c.Escala));
                    byte[] magnitud = new byte[16];
                    entero.ToByteArray().Take(16).ToArray().CopyTo(magnitud, 0);
                    Byte(17); Byte(d < 0 ? 0 : 1); Bytes(magnitud);
                    break;
                case TipoColumna.Fecha:
                    DateTime f = (DateTime)v;
                    Byte(8); Int((f.Date - new DateTime(1900, 1, 1)).Days); Int((int)Math.Round(f.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                default:
                    string s = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                    if (s.Length > 4000) { s = s.Substring(0, 4000); }
                    UShort(s.Length * 2); Bytes(Encoding.Unicode.GetBytes(s));
                    break;
            }
        }
    }

    class Lector
    {
        readonly byte[] datos;
        public int Pos;

        public Lector(byte[] datos) { this.datos = datos; }

        public int Byte() { return datos[Pos++]; }
        public int UShort() { Pos += 2; return BitConverter.ToUInt16(datos, Pos - 2); }
        public int Int() { Pos += 4; return BitConverter.ToInt32(datos, Pos - 4); }
        public byte[] Bytes(int n) { Pos += n; return datos.Skip(Pos - n).Take(n).ToArray(); }
        public string Texto(int bytes) { Pos += bytes; return Encoding.Unicode.GetString(datos, Pos - bytes, bytes); }

        // TYPE_INFO y valor de un parametro RPC: el programa solo manda textos (nvarchar, o ntext si es largo)
        public object Valor()
        {
            int tipo = Byte();
            if (tipo == 0x63)
            {
                Int(); Bytes(5);
                int largo = Int();
                return largo < 0 ? null : Texto(largo);
            }
            // Only nvarchar and ntext parameters are read, and any other type throws here. SQL
            // Server accepts parameters of any type.
            if (tipo != 0xE7) { throw new NotSupportedException("tipo de parametro no soportado: 0x" + tipo.ToString("X2")); }
            int maximo = UShort(); Bytes(5);
            if (maximo != 0xFFFF)
            {
                int n = UShort();
                return n == 0xFFFF ? null : Texto(n);
            }
            if (BitConverter.ToUInt64(datos, Pos) == ulong.MaxValue) { Pos += 8; return null; }
            Pos += 8;
            StringBuilder sb = new StringBuilder();
            for (int n = Int(); n != 0; n = Int()) { sb.Append(Texto(n)); }
            return sb.ToString();
        }
    }
}
