/*
 * Startup and error checks against the running program. One test runs a second copy from a temp
 * folder on port 8001, with its database port set to 1, and expects empty INSERTAR/ACTUALIZAR
 * replies plus an ERROR_ file naming SincronizarBancos_Proceso(). The other sends an unknown job
 * before a known one. Both tests run in the "Programa" collection, so the fixture's copy on port
 * 8000 is already listening.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TCP___Dalnolix.Tests
{
    [Collection("Programa")]
    public class Arranque
    {
        [Fact]
        public void Sin_base_un_trabajo_responde_vacio_y_anota_el_error()
        {
            // otra copia del programa, en otro puerto y con la base en un puerto cerrado
            string carpeta = Path.Combine(Path.GetTempPath(), "dalnolix-sin-base");
            Directory.CreateDirectory(carpeta);
            // Old ERROR_ files are removed so the later Contains check can only match a file
            // written by this run.
            foreach (string archivo in Directory.GetFiles(carpeta, "ERROR_*")) { File.Delete(archivo); }
            foreach (string archivo in new[] { "TCP - Dalnolix.exe", "TCP - Dalnolix.exe.config", "Total.xml" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, archivo), Path.Combine(carpeta, archivo), true);
            }
            string config = Path.Combine(carpeta, "TCP - Dalnolix.exe.config"), total = Path.Combine(carpeta, "Total.xml");
            File.WriteAllText(config, File.ReadAllText(config).Replace("<value>8000</value>", "<value>8001</value>"));
            File.WriteAllText(total, File.ReadAllText(total).Replace("127.0.0.1,1433", "127.0.0.1,1"));

            using (Process programa = Entorno.Iniciar("mono", "\"TCP - Dalnolix.exe\"", carpeta))
            {
                Entorno.Esperar(8001);
                string[] r = Dispositivo.Enviar("BANCOS|CO[1]!", 2, 8001);
                // The copy is killed before the asserts, because disposing a Process object does
                // not stop the process.
                programa.Kill();

                Assert.Equal(new[] { "INSERTAR_BANCO|", "ACTUALIZAR_BANCO|" }, r);
                Assert.Contains(Directory.GetFiles(carpeta, "ERROR_*"), a => File.ReadAllText(a).Contains("SincronizarBancos_Proceso()"));
            }
        }

        [Fact]
        public void Un_trabajo_desconocido_responde_error_y_va_al_registro_de_errores()
        {
            // The second reply shows that the same connection still serves jobs after the unknown
            // one.
            string[] r = Dispositivo.Enviar("NADA|CO[1]!\nBANCOS|CO[1]!", 2);

            Assert.Equal("ERROR|Trabajo desconocido: NADA", r[0]);
            Assert.StartsWith("INSERTAR_BANCO|", r[1]);
            Assert.Contains(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "ERROR_*"), a => File.ReadAllText(a).Contains("Trabajo desconocido: NADA"));
        }
    }
}
