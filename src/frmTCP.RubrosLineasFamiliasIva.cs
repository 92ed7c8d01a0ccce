/*
 * Answers sync requests for four lookup tables: RUBRO, LINEA, FAMILIA and IVA. Each method reads
 * the request from the shared field STR_CADENA_A_OPERAR and replies by setting STR_TIPO_RESPUESTA
 * and STR_RESPUESTA before each ResponderDebidamente call. After stripping a user prefix, a lone
 * "!" makes the method send the whole table; anything else is read as the client's list of
 * code*timestamp? pairs. From that list two parameterized queries run on the shared connection
 * con. Rows whose code is not in the list go out as an INSERTAR_ reply, and listed rows with a
 * later FECGRA follow 500 ms later as an ACTUALIZAR_ reply. Rows travel as fields joined by "*"
 * and ended by "?", and the four methods differ only in table, columns and reply tags.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {
        /// <summary>
        /// Serves the RUBRO table. The request is expected as two role characters, one more
        /// character, a user number closed by "]", then either "!" or a code*timestamp? list ending
        /// in "?!". STR_CADENA_A_OPERAR is rewritten in place, so after this runs it no longer
        /// holds the full request. Two replies always go out in order: INSERTAR_RUBROS first, then
        /// ACTUALIZAR_RUBROS.
        /// </summary>
        private void SincronizarTipoRubro_Proceso()
        {
            // The first two characters are kept as the role. This runs before any try block, so a
            // request shorter than two characters makes Substring throw here.
            String rolUsuario = STR_CADENA_A_OPERAR.Substring(0, 2),
                numeroUsuario = "";

            // Drops the two role characters and the one after them; for example "AB[12]!" becomes
            // "12]!". The request needs at least three characters.
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            //CAPTURA DE "[##]"
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    // Text before the first "]" is the user number. With "12]!" the number is
                    // "12", and the cut below leaves "!". If no "]" appears, the request stays
                    // unchanged and the number stays empty.
                    numeroUsuario = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    // Stops at the first "]", so any later "]" stays part of the list.
                    break;
                }
            //FIN CAPTURA DE "[##]"
            string querySQL = "SELECT * FROM RUBRO ";

            // A lone "!" means the client holds no rows yet. The whole table goes out as inserts
            // and the update reply is empty.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    String[] arrayparaResRec = new String[12];

                    // con is shared across requests. It is opened only when closed, and this block
                    // closes it again after reading.
                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    // Reset before reading so text from an earlier reply is not carried into this
                    // one.
                    STR_RESPUESTA = "";

                    SqlCommand cmd = new SqlCommand(querySQL, con);
                    SqlDataReader rdr = cmd.ExecuteReader();

                    // Reads every RUBRO row with no filter, in whatever order the server returns
                    // them.
                    while (rdr.Read())
                    {
                        // Values are read by column name, turned to text and trimmed. A NULL
                        // column becomes an empty field, because DBNull.ToString() returns an
                        // empty string.
                        arrayparaResRec[0] = rdr["codRUBRO"].ToString().Trim();
                        arrayparaResRec[1] = rdr["numRUBRO"].ToString().Trim();
                        arrayparaResRec[2] = rdr["desRUBRO"].ToString().Trim();
                        arrayparaResRec[3] = rdr["fecgra"].ToString().Trim();

                        // Each row becomes code*number*description*fecgra?. A "*" or "?" inside a
                        // value is changed to "-" so the receiver's splitting stays aligned; for
                        // example a description "A*B" is sent as "A-B".
                        STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    rdr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // Logs the message together with the query text and method name, then writes
                    // the full exception to the debug output. The reply below is still sent,
                    // carrying any rows appended before the failure.
                    EscribirTXT_titulado3("ERROR_", ex.Message, querySQL, "SincronizarTipoRubro_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    // Closing con here lets the next request's Closed check reopen it.
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_RUBROS";
                ResponderDebidamente();
                // Waits 500 ms between the two replies, so the insert reply is sent first.
                System.Threading.Thread.Sleep(500);
                        //Y ACA DEVOLVEMOS UNA SEGUNDA RESPUESTA, AHORA DE TIPO "ACTUALIZAR"
                        STR_TIPO_RESPUESTA = "ACTUALIZAR_RUBROS";
                        // The full table already went out as inserts, so the update reply has an
                        // empty body.
                        STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                // Both queries start from this prefix. querySQL will select listed codes that have
                // a newer FECGRA, and querySQLa will select codes that are not in the list.
                querySQL += "WHERE ";
                // The copy is taken after "WHERE " is appended, so both strings grow separately
                // from the same start.
                string querySQLa = querySQL;

                String STR_AUXILIAR_SINCRO;
                STR_AUXILIAR_SINCRO = "";
                // codigos[n] and fechas[n] hold the values for the placeholders @codn and @fecn.
                // Each placeholder index is the list count at the moment it is written, so names
                // and values stay paired.
                List<String> codigos = new List<String>(), fechas = new List<String>();

                // Characters gather in STR_AUXILIAR_SINCRO until a "*" ends a code or a "?" ends a
                // timestamp. For "A*t1?B*t2?!", querySQL ends as "WHERE (CODRUBRO = @cod0 AND
                // FECGRA > @fec0) OR (CODRUBRO = @cod1 AND FECGRA > @fec1)" and querySQLa as
                // "WHERE CODRUBRO != @cod0 AND CODRUBRO != @cod1".
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        // A "*" ends a code. It opens a parenthesized condition in querySQL, which
                        // the next "?" closes, and adds one exclusion to querySQLa.
                        querySQL = querySQL + "(CODRUBRO = @cod" + codigos.Count + " ";
                        querySQLa = querySQLa + "CODRUBRO != @cod" + codigos.Count + " AND ";
                        codigos.Add(STR_AUXILIAR_SINCRO);
                        STR_AUXILIAR_SINCRO = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        // A "?" ends a timestamp. The p.m. check has to run before the next line
                        // strips the markers, because afterwards nothing shows that the time was
                        // in the afternoon.
                        if (STR_AUXILIAR_SINCRO.Contains("pm") || STR_AUXILIAR_SINCRO.Contains("p.m.") || STR_AUXILIAR_SINCRO.Contains("PM") || STR_AUXILIAR_SINCRO.Contains("P.M."))
                            CorregirHora_PM(ref STR_AUXILIAR_SINCRO);

                        // Removes the am/pm marker together with its leading space, in each of the
                        // eight spellings, so the text sent to SQL carries no marker.
                        STR_AUXILIAR_SINCRO = STR_AUXILIAR_SINCRO.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");

                        querySQL = querySQL + "AND FECGRA > @fec" + fechas.Count + ") OR ";
                        // Appending ".999" makes the bound the last millisecond of the given
                        // second; for example a time ending ":30" becomes ":30.999". A row stamped
                        // within that same second is therefore not newer, and only later seconds
                        // satisfy FECGRA >.
                        fechas.Add(STR_AUXILIAR_SINCRO + ".999");
                        STR_AUXILIAR_SINCRO = "";
                    }
                    else
                        STR_AUXILIAR_SINCRO = STR_AUXILIAR_SINCRO + STR_CADENA_A_OPERAR.Substring(i, 1);

                    // "?!" marks the end of the list. The "?" has already closed the last
                    // timestamp above, and the loop stops here. The parser expects the list to end
                    // this way.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        // Cuts the dangling connector. ") OR " loses its last three characters and
                        // becomes ") ", while querySQLa drops "AND " and keeps its trailing space.
                        querySQL = querySQL.Substring(0, querySQL.Length - 3);
                        querySQLa = querySQLa.Substring(0, querySQLa.Length - 4);
                        break;
                    }
                }

                try
                {
                    String[] arrayparaResRec = new String[12];

                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    STR_RESPUESTA = "";

                    // First query: rows whose code is absent from the client's list, that is, rows
                    // the client lacks. Only the @cod parameters are bound, because querySQLa has
                    // no date placeholders.
                    SqlCommand cmd = new SqlCommand(querySQLa, con);
                    for (int c = 0; c < codigos.Count; c++)
                        cmd.Parameters.AddWithValue("@cod" + c, codigos[c]);
                    SqlDataReader rdr = cmd.ExecuteReader();
                    
                    while (rdr.Read())
                    {
                        arrayparaResRec[0] = rdr["codRUBRO"].ToString().Trim();
                        arrayparaResRec[1] = rdr["numRUBRO"].ToString().Trim();
                        arrayparaResRec[2] = rdr["desRUBRO"].ToString().Trim();
                        arrayparaResRec[3] = rdr["fecgra"].ToString().Trim();

                        // Uses the same row format as the full dump, so the receiver reads inserts
                        // the same way in both branches.
                        STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "?";
                    }

                    rdr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // Logs querySQLa, the statement this block ran.
                    EscribirTXT_titulado3("ERROR_", ex.Message, querySQLa, "SincronizarTipoRubro_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // Sends the missing rows as inserts. The update query below opens con again, since
                // this block closed it.
                STR_TIPO_RESPUESTA = "INSERTAR_RUBROS";
                ResponderDebidamente();
                // Pauses 500 ms before building and sending the update reply.
                System.Threading.Thread.Sleep(500);
                        //Y ACA DEVOLVEMOS UNA SEGUNDA RESPUESTA, AHORA DE TIPO "ACTUALIZAR"
                        try
                        {
                            String[] arrayparaResRec = new String[12];

                            if (con.State == ConnectionState.Closed)
                                con.Open();

                            STR_RESPUESTA = "";

                            // Second query: listed codes whose FECGRA is later than the client's
                            // timestamp. It binds both parameter lists, with @codn and @fecn
                            // paired by index n.
                            SqlCommand cmd = new SqlCommand(querySQL, con);
                            for (int c = 0; c < codigos.Count; c++)
                                cmd.Parameters.AddWithValue("@cod" + c, codigos[c]);
                            for (int f = 0; f < fechas.Count; f++)
                                cmd.Parameters.AddWithValue("@fec" + f, fechas[f]);
                            SqlDataReader rdr = cmd.ExecuteReader();
                            
                            // Only rows the client already holds but with an older stamp reach
                            // this loop; each is encoded like an insert row.
                            while (rdr.Read())
                            {
                                arrayparaResRec[0] = rdr["codRUBRO"].ToString().Trim();
                                arrayparaResRec[1] = rdr["numRUBRO"].ToString().Trim();
                                arrayparaResRec[2] = rdr["desRUBRO"].ToString().Trim();
                                arrayparaResRec[3] = rdr["fecgra"].ToString().Trim();

                                STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "?";
                            }
                            rdr.Close();
                            con.Close();
                        }
                        catch (Exception ex)
                        {
                            // On failure the update reply below is still sent, carrying the rows
                            // appended before the error.
                            EscribirTXT_titulado3("ERROR_", ex.Message, querySQL, "SincronizarTipoRubro_Proceso()");
                            System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                            con.Close();
                        }
                        // The update reply goes out right after the query, with no further pause.
                        STR_TIPO_RESPUESTA = "ACTUALIZAR_RUBROS";
                ResponderDebidamente();
            }
        }
        /// <summary>
        /// Serves the LINEA table with the same protocol as the RUBRO handler. It reads codLINEA,
        /// numLINEA, desLINEA and fecgra, and replies with INSERTAR_LINEAS and then
        /// ACTUALIZAR_LINEAS.
        /// </summary>
        private void SincronizarTipoLinea_Proceso()
        {
            // Keeps the two role characters; a shorter request makes Substring throw before any
            // try block.
            String rolUsuario = STR_CADENA_A_OPERAR.Substring(0, 2),
                numeroUsuario = "";
            // Drops the role and the character after it, which needs at least three characters.
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);
            //CAPTURA DE "[##]"
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    // Everything before the first "]" is the user number, and the request keeps
                    // only what follows it. Without a "]" the request is left as it was.
                    numeroUsuario = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            //FIN CAPTURA DE "[##]"

            string querySQL = "SELECT * FROM LINEA ";

            // "!" asks for the whole LINEA table as inserts, followed by an empty update reply.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    String[] arrayparaResRec = new String[12];

                    // Reuses con if it is already open, otherwise opens it; it is closed again
                    // after reading.
                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    STR_RESPUESTA = "";

                    SqlCommand cmd = new SqlCommand(querySQL, con);
                    SqlDataReader rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        arrayparaResRec[0] = rdr["codLINEA"].ToString().Trim();
                        arrayparaResRec[1] = rdr["numLINEA"].ToString().Trim();
                        arrayparaResRec[2] = rdr["desLINEA"].ToString().Trim();
                        arrayparaResRec[3] = rdr["fecgra"].ToString().Trim();

                        // Four fields per row joined by "*" and ended by "?", with "*" and "?"
                        // inside values replaced by "-".
                        STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    rdr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // Logs and continues, so the insert reply is still sent with whatever was
                    // read.
                    EscribirTXT_titulado3("ERROR_", ex.Message, querySQL, "SincronizarTipoLinea_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_LINEAS";
                ResponderDebidamente();
                // Keeps the two replies 500 ms apart.
                System.Threading.Thread.Sleep(500);
                        //Y ACA DEVOLVEMOS UNA SEGUNDA RESPUESTA, AHORA DE TIPO "ACTUALIZAR"
                        STR_TIPO_RESPUESTA = "ACTUALIZAR_LINEAS";
                        // Nothing is left to update after a full dump, so the body is cleared.
                        STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                // Both queries begin from "SELECT * FROM LINEA WHERE ".
                querySQL += "WHERE ";
                string querySQLa = querySQL;

                String STR_AUXILIAR_SINCRO;
                STR_AUXILIAR_SINCRO = "";
                // Parallel lists: index n of codigos and of fechas feed @codn and @fecn.
                List<String> codigos = new List<String>(), fechas = new List<String>();

                // Same pair parsing as the RUBRO handler, with CODLINEA as the key column; for
                // example "X*t?!" yields "(CODLINEA = @cod0 AND FECGRA > @fec0) " and "CODLINEA !=
                // @cod0 ".
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        querySQL = querySQL + "(CODLINEA = @cod" + codigos.Count + " ";
                        querySQLa = querySQLa + "CODLINEA != @cod" + codigos.Count + " AND ";
                        codigos.Add(STR_AUXILIAR_SINCRO);
                        STR_AUXILIAR_SINCRO = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        // Runs CorregirHora_PM while the p.m. marker is still present; the next
                        // line removes it.
                        if (STR_AUXILIAR_SINCRO.Contains("pm") || STR_AUXILIAR_SINCRO.Contains("p.m.") || STR_AUXILIAR_SINCRO.Contains("PM") || STR_AUXILIAR_SINCRO.Contains("P.M."))
                            CorregirHora_PM(ref STR_AUXILIAR_SINCRO);

                        STR_AUXILIAR_SINCRO = STR_AUXILIAR_SINCRO.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");

                        querySQL = querySQL + "AND FECGRA > @fec" + fechas.Count + ") OR ";
                        // The ".999" suffix puts the bound at the end of the given second, so rows
                        // from that same second are not treated as newer.
                        fechas.Add(STR_AUXILIAR_SINCRO + ".999");
                        STR_AUXILIAR_SINCRO = "";
                    }
                    else
                        STR_AUXILIAR_SINCRO = STR_AUXILIAR_SINCRO + STR_CADENA_A_OPERAR.Substring(i, 1);

                    // Ends on "?!", trimming the last " OR" connector from querySQL and the last
                    // "AND" connector from querySQLa.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        querySQL = querySQL.Substring(0, querySQL.Length - 3);
                        querySQLa = querySQLa.Substring(0, querySQLa.Length - 4);
                        break;
                    }
                }

                try
                {
                    String[] arrayparaResRec = new String[12];

                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    STR_RESPUESTA = "";

                    // Insert query: LINEA rows whose code is in none of the client's pairs.
                    SqlCommand cmd = new SqlCommand(querySQLa, con);
                    for (int c = 0; c < codigos.Count; c++)
                        cmd.Parameters.AddWithValue("@cod" + c, codigos[c]);
                    SqlDataReader rdr = cmd.ExecuteReader();
                    
                    while (rdr.Read())
                    {
                        arrayparaResRec[0] = rdr["codLINEA"].ToString().Trim();
                        arrayparaResRec[1] = rdr["numLINEA"].ToString().Trim();
                        arrayparaResRec[2] = rdr["desLINEA"].ToString().Trim();
                        arrayparaResRec[3] = rdr["fecgra"].ToString().Trim();

                        STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "?";
                    }

                    rdr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, querySQLa, "SincronizarTipoLinea_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // Sends the LINEA rows the client lacks.
                STR_TIPO_RESPUESTA = "INSERTAR_LINEAS";
                ResponderDebidamente();
                System.Threading.Thread.Sleep(500);
                        //Y ACA DEVOLVEMOS UNA SEGUNDA RESPUESTA, AHORA DE TIPO "ACTUALIZAR"
                        try
                        {
                            String[] arrayparaResRec = new String[12];

                            if (con.State == ConnectionState.Closed)
                                con.Open();

                            STR_RESPUESTA = "";

                            // Update query: listed LINEA codes whose FECGRA is past the client's
                            // timestamp, with codes and dates bound by matching index.
                            SqlCommand cmd = new SqlCommand(querySQL, con);
                            for (int c = 0; c < codigos.Count; c++)
                                cmd.Parameters.AddWithValue("@cod" + c, codigos[c]);
                            for (int f = 0; f < fechas.Count; f++)
                                cmd.Parameters.AddWithValue("@fec" + f, fechas[f]);
                            SqlDataReader rdr = cmd.ExecuteReader();
                            
                            while (rdr.Read())
                            {
                                arrayparaResRec[0] = rdr["codLINEA"].ToString().Trim();
                                arrayparaResRec[1] = rdr["numLINEA"].ToString().Trim();
                                arrayparaResRec[2] = rdr["desLINEA"].ToString().Trim();
                                arrayparaResRec[3] = rdr["fecgra"].ToString().Trim();

                                STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "?";
                            }
                            rdr.Close();
                            con.Close();
                        }
                        catch (Exception ex)
                        {
                            // Logs the update statement; the update reply is still sent.
                            EscribirTXT_titulado3("ERROR_", ex.Message, querySQL, "SincronizarTipoLinea_Proceso()");
                            System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                            con.Close();
                        }
                        // The second reply goes out right after the update query.
                        STR_TIPO_RESPUESTA = "ACTUALIZAR_LINEAS";
                ResponderDebidamente();
            }
        }
        /// <summary>
        /// Serves the FAMILIA table with the same protocol. It reads codFAMILIA, numFAMILIA,
        /// desFAMILIA and fecgra, and its reply tags are singular: INSERTAR_FAMILIA, then
        /// ACTUALIZAR_FAMILIA.
        /// </summary>
        private void SincronizarTipoFamilia_Proceso()
        {
            String rolUsuario = STR_CADENA_A_OPERAR.Substring(0, 2),
                numeroUsuario = "";

            // Removes the role and one following character; the request must have at least three
            // characters.
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            //CAPTURA DE "[##]"
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    // The user number runs up to the first "]". After this cut, the request holds
                    // only "!" or the pair list.
                    numeroUsuario = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            //FIN CAPTURA DE "[##]"

            string querySQL = "SELECT * FROM FAMILIA ";

            // "!" sends all FAMILIA rows as inserts and then an empty update.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    String[] arrayparaResRec = new String[12];

                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    STR_RESPUESTA = "";

                    SqlCommand cmd = new SqlCommand(querySQL, con);
                    SqlDataReader rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        arrayparaResRec[0] = rdr["codFAMILIA"].ToString().Trim();
                        arrayparaResRec[1] = rdr["numFAMILIA"].ToString().Trim();
                        arrayparaResRec[2] = rdr["desFAMILIA"].ToString().Trim();
                        arrayparaResRec[3] = rdr["fecgra"].ToString().Trim();

                        // Row format code*number*description*fecgra?, with separator characters
                        // inside values turned into "-".
                        STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    rdr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // Logs the failure with the query text; the insert reply still goes out.
                    EscribirTXT_titulado3("ERROR_", ex.Message, querySQL, "SincronizarTipoFamilia_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_FAMILIA";
                ResponderDebidamente();
                // Leaves 500 ms between the insert and update replies.
                System.Threading.Thread.Sleep(500);
                        //Y ACA DEVOLVEMOS UNA SEGUNDA RESPUESTA, AHORA DE TIPO "ACTUALIZAR"
                        STR_TIPO_RESPUESTA = "ACTUALIZAR_FAMILIA";
                        // The update body is cleared because every row was already sent as an
                        // insert.
                        STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                querySQL += "WHERE ";
                string querySQLa = querySQL;

                String STR_AUXILIAR_SINCRO;
                STR_AUXILIAR_SINCRO = "";
                // codigos and fechas stay index-aligned with the @cod and @fec placeholder names.
                List<String> codigos = new List<String>(), fechas = new List<String>();

                // Same parsing as the other tables, keyed on CODFAMILIA: "*" ends a code and "?"
                // ends a timestamp.
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        querySQL = querySQL + "(CODFAMILIA = @cod" + codigos.Count + " ";
                        querySQLa = querySQLa + "CODFAMILIA != @cod" + codigos.Count + " AND ";
                        codigos.Add(STR_AUXILIAR_SINCRO);
                        STR_AUXILIAR_SINCRO = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        // Converts p.m. times through CorregirHora_PM before the marker text is
                        // stripped.
                        if (STR_AUXILIAR_SINCRO.Contains("pm") || STR_AUXILIAR_SINCRO.Contains("p.m.") || STR_AUXILIAR_SINCRO.Contains("PM") || STR_AUXILIAR_SINCRO.Contains("P.M."))
                            CorregirHora_PM(ref STR_AUXILIAR_SINCRO);

                        STR_AUXILIAR_SINCRO = STR_AUXILIAR_SINCRO.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");

                        querySQL = querySQL + "AND FECGRA > @fec" + fechas.Count + ") OR ";
                        // The timestamp plus ".999" becomes the exclusive lower bound for FECGRA.
                        fechas.Add(STR_AUXILIAR_SINCRO + ".999");
                        STR_AUXILIAR_SINCRO = "";
                    }
                    else
                        STR_AUXILIAR_SINCRO = STR_AUXILIAR_SINCRO + STR_CADENA_A_OPERAR.Substring(i, 1);

                    // "?!" ends the list; the trims remove the trailing " OR" and "AND"
                    // connectors.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        querySQL = querySQL.Substring(0, querySQL.Length - 3);
                        querySQLa = querySQLa.Substring(0, querySQLa.Length - 4);
                        break;
                    }
                }

                try
                {
                    String[] arrayparaResRec = new String[12];

                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    STR_RESPUESTA = "";

                    // Insert query: FAMILIA rows whose codes are missing from the client's list.
                    SqlCommand cmd = new SqlCommand(querySQLa, con);
                    for (int c = 0; c < codigos.Count; c++)
                        cmd.Parameters.AddWithValue("@cod" + c, codigos[c]);
                    SqlDataReader rdr = cmd.ExecuteReader();
                    
                    while (rdr.Read())
                    {
                        arrayparaResRec[0] = rdr["codFAMILIA"].ToString().Trim();
                        arrayparaResRec[1] = rdr["numFAMILIA"].ToString().Trim();
                        arrayparaResRec[2] = rdr["desFAMILIA"].ToString().Trim();
                        arrayparaResRec[3] = rdr["fecgra"].ToString().Trim();

                        STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "?";
                    }

                    rdr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, querySQLa, "SincronizarTipoFamilia_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // Sends the missing FAMILIA rows.
                STR_TIPO_RESPUESTA = "INSERTAR_FAMILIA";
                ResponderDebidamente();
                System.Threading.Thread.Sleep(500);
                        //Y ACA DEVOLVEMOS UNA SEGUNDA RESPUESTA, AHORA DE TIPO "ACTUALIZAR"
                        try
                        {
                            String[] arrayparaResRec = new String[12];

                            if (con.State == ConnectionState.Closed)
                                con.Open();

                            STR_RESPUESTA = "";

                            // Update query: listed FAMILIA codes stamped after the client's
                            // timestamp.
                            SqlCommand cmd = new SqlCommand(querySQL, con);
                            for (int c = 0; c < codigos.Count; c++)
                                cmd.Parameters.AddWithValue("@cod" + c, codigos[c]);
                            for (int f = 0; f < fechas.Count; f++)
                                cmd.Parameters.AddWithValue("@fec" + f, fechas[f]);
                            SqlDataReader rdr = cmd.ExecuteReader();
                            
                            while (rdr.Read())
                            {
                                arrayparaResRec[0] = rdr["codFAMILIA"].ToString().Trim();
                                arrayparaResRec[1] = rdr["numFAMILIA"].ToString().Trim();
                                arrayparaResRec[2] = rdr["desFAMILIA"].ToString().Trim();
                                arrayparaResRec[3] = rdr["fecgra"].ToString().Trim();

                                STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "?";
                            }
                            rdr.Close();
                            con.Close();
                        }
                        catch (Exception ex)
                        {
                            // Logs the update statement; the update reply is still sent below.
                            EscribirTXT_titulado3("ERROR_", ex.Message, querySQL, "SincronizarTipoFamilia_Proceso()");
                            System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                            con.Close();
                        }
                        STR_TIPO_RESPUESTA = "ACTUALIZAR_FAMILIA";
                ResponderDebidamente();
            }
        }
        /// <summary>
        /// Serves the IVA table with the same protocol and reply tags INSERTAR_IVA and
        /// ACTUALIZAR_IVA. Unlike the other three tables, each row carries a fifth field,
        /// coheficiente, between the description and fecgra.
        /// </summary>
        private void SincronizarTipoIva_Proceso()
        {
            String rolUsuario = STR_CADENA_A_OPERAR.Substring(0, 2),
                numeroUsuario = "";

            // Drops the role and the next character, which needs at least three characters.
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            //CAPTURA DE "[##]"
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    // Takes the user number up to the first "]" and keeps only the rest of the
                    // request.
                    numeroUsuario = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            //FIN CAPTURA DE "[##]"

            string querySQL = "SELECT * FROM IVA ";

            // "!" sends the full IVA table as inserts, then an empty update reply.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    String[] arrayparaResRec = new String[12];

                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    STR_RESPUESTA = "";

                    SqlCommand cmd = new SqlCommand(querySQL, con);
                    SqlDataReader rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        arrayparaResRec[0] = rdr["codIVA"].ToString().Trim();
                        arrayparaResRec[1] = rdr["numIVA"].ToString().Trim();
                        arrayparaResRec[2] = rdr["desIVA"].ToString().Trim();
                        // coheficiente is read as text in the same way as the other columns, so it
                        // arrives in the server's default string form.
                        arrayparaResRec[3] = rdr["coheficiente"].ToString().Trim();
                        arrayparaResRec[4] = rdr["fecgra"].ToString().Trim();

                        // IVA rows have five fields, code*number*description*coheficiente*fecgra?,
                        // so the receiver splits them differently from the other tables.
                        STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[4].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    rdr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // Logs the error with the query and method name; the reply is still sent.
                    EscribirTXT_titulado3("ERROR_", ex.Message, querySQL, "SincronizarTipoIva_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_IVA";
                ResponderDebidamente();
                // A 500 ms gap separates the insert and update replies.
                System.Threading.Thread.Sleep(500);
                        //Y ACA DEVOLVEMOS UNA SEGUNDA RESPUESTA, AHORA DE TIPO "ACTUALIZAR"
                        STR_TIPO_RESPUESTA = "ACTUALIZAR_IVA";
                        // Clears the body for the update reply, since the full dump already sent
                        // every row.
                        STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                querySQL += "WHERE ";
                string querySQLa = querySQL;

                String STR_AUXILIAR_SINCRO;
                STR_AUXILIAR_SINCRO = "";
                List<String> codigos = new List<String>(), fechas = new List<String>();

                // Pair parsing keyed on CODIVA: "*" ends a code and "?" ends a timestamp, which is
                // bound as @fecn.
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        querySQL = querySQL + "(CODIVA = @cod" + codigos.Count + " ";
                        querySQLa = querySQLa + "CODIVA != @cod" + codigos.Count + " AND ";
                        codigos.Add(STR_AUXILIAR_SINCRO);
                        STR_AUXILIAR_SINCRO = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        // The p.m. check has to run before the stripping on the next line.
                        if (STR_AUXILIAR_SINCRO.Contains("pm") || STR_AUXILIAR_SINCRO.Contains("p.m.") || STR_AUXILIAR_SINCRO.Contains("PM") || STR_AUXILIAR_SINCRO.Contains("P.M."))
                            CorregirHora_PM(ref STR_AUXILIAR_SINCRO);

                        STR_AUXILIAR_SINCRO = STR_AUXILIAR_SINCRO.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");

                        querySQL = querySQL + "AND FECGRA > @fec" + fechas.Count + ") OR ";
                        // ".999" makes FECGRA > match only seconds after the client's timestamp.
                        fechas.Add(STR_AUXILIAR_SINCRO + ".999");
                        STR_AUXILIAR_SINCRO = "";
                    }
                    else
                        STR_AUXILIAR_SINCRO = STR_AUXILIAR_SINCRO + STR_CADENA_A_OPERAR.Substring(i, 1);

                    // The end marker "?!" stops the scan and trims the last connector from each
                    // query.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        querySQL = querySQL.Substring(0, querySQL.Length - 3);
                        querySQLa = querySQLa.Substring(0, querySQLa.Length - 4);
                        break;
                    }
                }

                try
                {
                    String[] arrayparaResRec = new String[12];

                    if (con.State == ConnectionState.Closed)
                        con.Open();

                    STR_RESPUESTA = "";

                    // Insert query: IVA codes that the client did not send.
                    SqlCommand cmd = new SqlCommand(querySQLa, con);
                    for (int c = 0; c < codigos.Count; c++)
                        cmd.Parameters.AddWithValue("@cod" + c, codigos[c]);
                    SqlDataReader rdr = cmd.ExecuteReader();

                    while (rdr.Read())
                    {
                        arrayparaResRec[0] = rdr["codIVA"].ToString().Trim();
                        arrayparaResRec[1] = rdr["numIVA"].ToString().Trim();
                        arrayparaResRec[2] = rdr["desIVA"].ToString().Trim();
                        arrayparaResRec[3] = rdr["coheficiente"].ToString().Trim();
                        arrayparaResRec[4] = rdr["fecgra"].ToString().Trim();

                        STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "*" +
                                         arrayparaResRec[4].Replace("*", "-").Replace("?", "-") + "?";
                    }

                    rdr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, querySQLa, "SincronizarTipoIva_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // Sends the IVA rows the client lacks, five fields each.
                STR_TIPO_RESPUESTA = "INSERTAR_IVA";
                ResponderDebidamente();
                System.Threading.Thread.Sleep(500);
                        //Y ACA DEVOLVEMOS UNA SEGUNDA RESPUESTA, AHORA DE TIPO "ACTUALIZAR"
                        try
                        {
                            String[] arrayparaResRec = new String[12];

                            if (con.State == ConnectionState.Closed)
                                con.Open();

                            STR_RESPUESTA = "";

                            // Update query: listed IVA codes whose FECGRA is newer than the
                            // client's timestamp, with @codn paired to @fecn.
                            SqlCommand cmd = new SqlCommand(querySQL, con);
                            for (int c = 0; c < codigos.Count; c++)
                                cmd.Parameters.AddWithValue("@cod" + c, codigos[c]);
                            for (int f = 0; f < fechas.Count; f++)
                                cmd.Parameters.AddWithValue("@fec" + f, fechas[f]);
                            SqlDataReader rdr = cmd.ExecuteReader();

                            while (rdr.Read())
                            {
                                arrayparaResRec[0] = rdr["codIVA"].ToString().Trim();
                                arrayparaResRec[1] = rdr["numIVA"].ToString().Trim();
                                arrayparaResRec[2] = rdr["desIVA"].ToString().Trim();
                                arrayparaResRec[3] = rdr["coheficiente"].ToString().Trim();
                                arrayparaResRec[4] = rdr["fecgra"].ToString().Trim();

                                // Update rows use the same five-field layout as the inserts.
                                STR_RESPUESTA += arrayparaResRec[0].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[1].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[2].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[3].Replace("*", "-").Replace("?", "-") + "*" +
                                                 arrayparaResRec[4].Replace("*", "-").Replace("?", "-") + "?";
                            }
                            rdr.Close();
                            con.Close();
                        }
                        catch (Exception ex)
                        {
                            // Logs the update failure; the reply below still goes out.
                            EscribirTXT_titulado3("ERROR_", ex.Message, querySQL, "SincronizarTipoIva_Proceso()");
                            System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                            con.Close();
                        }
                        // Tags the second reply as the IVA update set.
                        STR_TIPO_RESPUESTA = "ACTUALIZAR_IVA";
                ResponderDebidamente();
            }
        }
    }
}
