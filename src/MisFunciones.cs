/*
 * Static helpers that run raw SQL text against SQL Server and write log files next to the
 * executable. Each query method first calls IniciarCONEXION, which reads the connection string
 * from Total.xml and replaces the shared static connection. The method then opens that connection
 * if needed, runs the command and closes it again in its finally block. Exceptions from the
 * command are written to an ERROR_ text file and turned into a fallback result: "", 0 or null.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;
using System.IO;


namespace TCP___Dalnolix
{
    class MisFunciones
    {
        /// <summary>
        /// Shared connection that IniciarCONEXION overwrites at the start of every query method.
        /// </summary>
        static SqlConnection con;
        /// <summary>
        /// Returns the first column of the first row as a string. When no row comes back,
        /// ExecuteScalar gives null and ToString throws; the catch logs it and "" is returned.
        /// </summary>
        public static String ConsultarDatoRapido(String _consulta)
        {
            IniciarCONEXION();
            SqlCommand _cmd = new SqlCommand();
            _cmd.CommandType = CommandType.Text;
            _cmd.CommandText = _consulta;
            _cmd.Connection = con;
            if (con.State == ConnectionState.Closed)
            {
                // This Open is outside the try, so a failure to connect reaches the caller instead
                // of being logged.
                con.Open();
            }
            try
            {
                return _cmd.ExecuteScalar().ToString();
            }
            catch (Exception ex)
            {
                EscribirTXT(ex.Message);
            }
            finally 
            {
                if (con.State == System.Data.ConnectionState.Open)
	            {
		            con.Close();
	            }
            }
            return "";
        }
        /// <summary>
        /// Returns ExecuteNonQuery's affected-row count, or 0 after a logged exception.
        /// </summary>
        public static int EjecutarConsulta(String _consulta)
        {
            IniciarCONEXION();
            SqlCommand _cmd = new SqlCommand();
            _cmd.CommandType = CommandType.Text;
            _cmd.CommandText = _consulta;
            _cmd.Connection = con;
            if (con.State == ConnectionState.Closed)
            {
                con.Open();
            }
            try
            {
                return _cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                EscribirTXT(ex.Message);
            }
            finally 
            {
                if (con.State == System.Data.ConnectionState.Open)
	            {
		            con.Close();
	            }
            }
            return 0;
        }
        /// <summary>
        /// Returns null both when the query yields no rows and after a logged exception, so callers
        /// must check for null rather than an empty table.
        /// </summary>
        public static DataTable ExtraerTabla(String _consulta)
        {
            IniciarCONEXION();
            SqlCommand _Cmd = new SqlCommand();
            _Cmd.CommandType = System.Data.CommandType.Text;
            _Cmd.CommandText = _consulta;
            _Cmd.Connection = con;
            if (con.State == ConnectionState.Closed)
            {
                con.Open();
            }
            try
            {
                SqlDataReader _READ = _Cmd.ExecuteReader();
                DataTable _TABLA = new DataTable();
                if (_READ.HasRows)
                {
                    // The reader must be closed before the adapter runs the same command again on
                    // this connection, because an open reader blocks other commands on it.
                    _READ.Close();
                    SqlDataAdapter _ADAPT = new SqlDataAdapter(_Cmd);
                    // Fill leaves the connection open because it was already open, so the finally
                    // block still has to close it.
                    _ADAPT.Fill(_TABLA);
                    return _TABLA;
                }
                _READ.Close();
                return null;
            }
            catch (Exception ex)
            {
                EscribirTXT(ex.Message);
            }
            finally 
            {
                if (con.State == System.Data.ConnectionState.Open)
	            {
		            con.Close();
	            }
            }
            return null;
        }

        /// <summary>
        /// Loads Total.xml from the base directory and reads the value attribute of each add
        /// element under the first configuration element. Every non-empty value creates a new
        /// connection, so the last one wins. If no value is usable, the previous connection is
        /// returned, which is null on the first call.
        /// </summary>
        public static SqlConnection IniciarCONEXION()
        {
            string _ruta;
            _ruta = AppDomain.CurrentDomain.BaseDirectory;
            _ruta += "Total.xml";
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(_ruta);
            System.Xml.XmlNodeList _COLLECCION;
            System.Xml.XmlNodeList _listanode;//Nodo de lista.
            //Recuperar propiedades para la configuracion 
            _COLLECCION = doc.GetElementsByTagName("configuration");
            _listanode = ((System.Xml.XmlElement)_COLLECCION[0]).GetElementsByTagName("add");
            string _strsql;
            foreach (System.Xml.XmlElement _items in _listanode)
            {
                //Lectura de XML.
                _strsql = (_items.GetAttribute("value"));
                if (_strsql == "")
                {
                    MessageBox.Show("Error en la lectura del 'Total.xml'.." + Environment.NewLine + "Póngase en contacto con la empresa.", "Dalnolix & Asociados S.A.");
                }
                //Crear la conexion y asignarle los valores.
                else
                {
                    con = new SqlConnection();
                    //Agregar la cadena de conexion a la conexion.
                    con.ConnectionString = _strsql;
                }
            }
            return con;
        }

        public static void EscribirTXT_AUDITORIA(String _titulo, String _texto, String _carpeta)
        {
            // Backslashes in the folder name are converted to the platform separator, and the
            // folder is created on demand.
            String _rutaDeTrabajo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _carpeta.Replace('\\', Path.DirectorySeparatorChar));
            // The file name is built from the title and the current time with / and : turned into
            // dots. Calls with the same title within one second append to the same file.
            String _nombreArchivo = Path.Combine(_rutaDeTrabajo, _titulo + "_" + DateTime.Now.ToString().Replace("/", ".").Replace(":", ".") + ".txt");
            try
            {
                Directory.CreateDirectory(_rutaDeTrabajo);
                File.AppendAllText(_nombreArchivo, _texto + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Blank messages are skipped. No newline is appended, so errors logged within the same
        /// second run together in one file.
        /// </summary>
        private static void EscribirTXT(String _texto)
        {
            if (_texto.Trim()!="")
            {
                String _rutaDeTrabajo = AppDomain.CurrentDomain.BaseDirectory;
                String _nombreArchivo = _rutaDeTrabajo + "ERROR_" + DateTime.Now.ToString().Replace("/",".").Replace(":",".") + ".txt";
                try
                {
                    File.AppendAllText(_nombreArchivo, _texto);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
