/*
 * Shared test setup. Entorno starts the SqlServer.dll built under stubs on port 1433 with the
 * Total.sql schema, then starts the program under mono, and kills both when disposed. As an xUnit
 * collection fixture it is created once for the "Programa" collection, whose tests do not run in
 * parallel. Dispositivo plays a device over TCP, and Base runs SQL with the connection string from
 * Total.xml.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace TCP___Dalnolix.Tests
{
    // El sustituto de SQL Server de stubs/ con el esquema de src/BaseDatos, y el programa arrancado
    // como dice el README, escuchando en el puerto de Settings.
    public class Entorno : IDisposable
    {
        /// <summary>
        /// Must match the port in the program's config; Arranque rewrites this value to 8001 in its
        /// own copy.
        /// </summary>
        public const int PUERTO = 8000; // Puerto de Settings (src/App.config)
        readonly Process sqlServer, programa;

        public Entorno()
        {
            string carpeta = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), raiz = carpeta;
            // Walks up from the output folder to the folder that holds the solution file.
            while (!File.Exists(Path.Combine(raiz, "TCP - Dalnolix.slnx"))) { raiz = Path.GetDirectoryName(raiz); }
            // When several build folders contain SqlServer.dll, the most recently written one is
            // used.
            string stub = Directory.GetFiles(Path.Combine(raiz, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            sqlServer = Iniciar("dotnet", "\"" + stub + "\" 1433 \"" + Path.Combine(raiz, "src", "BaseDatos", "Total.sql") + "\"", carpeta);
            // Waits for the stub's first output line before the program is started.
            sqlServer.StandardOutput.ReadLine();

            programa = Iniciar("mono", "\"TCP - Dalnolix.exe\"", carpeta);
            Esperar(PUERTO);
        }

        public static void Esperar(int puerto)
        {
            // Up to 100 probes 100 ms apart, about 10 s in all. It returns quietly on timeout, so
            // a program that never listens shows up as failed connections in the tests.
            for (int i = 0; i < 100 && !Escuchando(puerto); i++) { Thread.Sleep(100); }
        }

        public static Process Iniciar(string comando, string argumentos, string carpeta)
        {
            // UseShellExecute must be false for RedirectStandardOutput to work.
            return Process.Start(new ProcessStartInfo(comando, argumentos) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = carpeta });
        }

        static bool Escuchando(int puerto)
        {
            try { using (new TcpClient("127.0.0.1", puerto)) { return true; } }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            // The program is stopped before the database it uses.
            programa.Kill();
            sqlServer.Kill();
        }
    }

    [CollectionDefinition("Programa")]
    public class ColeccionPrograma : ICollectionFixture<Entorno> { }

    // lo que un dispositivo y la base ven
    public static class Dispositivo
    {
        public static string[] Enviar(string linea, int respuestas, int puerto = Entorno.PUERTO)
        {
            using (TcpClient cliente = new TcpClient("127.0.0.1", puerto))
            {
                // Each ReadLine waits up to 30 s, and a timeout surfaces as an IOException.
                cliente.ReceiveTimeout = 30000;
                NetworkStream flujo = cliente.GetStream();
                StreamReader lector = new StreamReader(flujo, new UTF8Encoding(false));
                // The request is sent as UTF-8 without a BOM, since payloads carry ¿ and ¡, and a
                // newline is added after the whole line.
                byte[] datos = new UTF8Encoding(false).GetBytes(linea + "\n");
                flujo.Write(datos, 0, datos.Length);
                // Reads exactly respuestas lines; any later lines are ignored, and a closed
                // connection yields null entries.
                return Enumerable.Range(0, respuestas).Select(i => lector.ReadLine()).ToArray();
            }
        }
    }

    public static class Base
    {
        static string Cadena()
        {
            // The connection string is the value attribute of the first add element in the
            // Total.xml beside the test binaries.
            return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Total.xml")).Descendants("add").First().Attribute("value").Value;
        }

        public static void Ejecutar(string sql)
        {
            using (SqlConnection con = new SqlConnection(Cadena()))
            {
                con.Open();
                new SqlCommand(sql, con).ExecuteNonQuery();
            }
        }

        public static List<object[]> Consultar(string sql)
        {
            List<object[]> filas = new List<object[]>();
            using (SqlConnection con = new SqlConnection(Cadena()))
            {
                con.Open();
                using (SqlDataReader dr = new SqlCommand(sql, con).ExecuteReader())
                {
                    while (dr.Read())
                    {
                        object[] fila = new object[dr.FieldCount];
                        dr.GetValues(fila);
                        filas.Add(fila);
                    }
                }
            }
            return filas;
        }
    }
}
