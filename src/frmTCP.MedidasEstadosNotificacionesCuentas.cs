/*
 * Serves sync requests for four kinds of data: unit-of-measure, product-state and
 * notification-type catalogs, plus a collector's open instalments. Each method reads its request
 * from the shared STR_CADENA_A_OPERAR. It takes a two-character prefix, skips one character, and
 * reads a code up to "]"; what remains is either "!" or a list of what the caller already holds.
 * The method then queries through the shared connection con. It serializes rows as "*"-separated
 * fields ending in "?" into STR_RESPUESTA. For each reply it sets STR_TIPO_RESPUESTA and calls
 * ResponderDebidamente, so these two fields must be set before each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Data.SqlClient;

namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {

        /// <summary>
        /// Answers a unit-of-measure sync. On "!" it sends every UNIDADMEDIDA row as inserts, then
        /// an empty update. Otherwise it sends the rows the caller lacks as inserts, then the rows
        /// it holds that have a newer FECGRA as updates.
        /// </summary>
        private void SincronizarUnidadMedidas_Proceso()
        {
            // The first two characters are kept as the role, and Substring(3) drops them plus one
            // separator. For example, "01-5]!" leaves "5]!" at this point.
            string ROL_USUARIO = STR_CADENA_A_OPERAR.Substring(0, 2);
            string NUM_COBRADOR = "";
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);
            // Cuts the text before the first "]" into NUM_COBRADOR and keeps only what follows, so
            // "5]!" gives "5" and "!". If there is no "]", the string is left as it is and
            // NUM_COBRADOR stays empty.
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    NUM_COBRADOR = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            }
            // The trailing space lets "WHERE " be appended directly in the incremental branch.
            string Consulta = "SELECT * FROM UNIDADMEDIDA ";

            // A remainder of exactly "!" means the caller holds nothing, so the whole table is
            // sent without a filter.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    string[] R = new string[12];
                    // con is shared by every method here and is opened only when closed. Each
                    // query path closes it again, both on success and in the catch block.
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    // Cleared only after the open succeeds. If Open throws, the reply below
                    // carries whatever STR_RESPUESTA held before.
                    STR_RESPUESTA = "";
                    SqlCommand cmd = new SqlCommand(Consulta, con);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codMEDIDA"].ToString().Trim();
                        R[1] = lector["numMEDIDA"].ToString().Trim();
                        R[2] = lector["desMEDIDA"].ToString().Trim();
                        R[3] = lector["fecgra"].ToString().Trim();

                        // One row is encoded as code*number*description*date? in reader order. Any
                        // "*" or "?" inside a value becomes "-", so a value cannot add a field or
                        // end a row early on the receiving side.
                        STR_RESPUESTA += R[0].Replace("*", "-").Replace("?", "-") + "*" + R[1].Replace("*", "-").Replace("?", "-") + "*" + R[2].Replace("*", "-").Replace("?", "-") + "*" + R[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    // The reader must be closed before the connection is closed or reused by the
                    // next query.
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // The failure is logged with the query text and method name, and then the
                    // connection is closed. The method does not return, so the replies below are
                    // still sent with whatever rows were gathered.
                    EscribirTXT_titulado3("ERROR_", ex.Message, Consulta, "SincronizarUnidadMedidas_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                // Two replies are sent in order. The insert reply carries the full table, and the
                // update reply follows.
                STR_TIPO_RESPUESTA = "INSERTAR_UNIDADMEDIDA";
                ResponderDebidamente();
                // A half-second pause separates the two ResponderDebidamente calls, which share
                // the same type and payload fields.
                System.Threading.Thread.Sleep(500);
                STR_TIPO_RESPUESTA = "ACTUALIZAR_UNIDADMEDIDA";
                // A full sync has nothing to update, so the update reply goes out with an empty
                // payload.
                STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                // The incremental branch builds two queries from one list of parameters. Consulta
                // finds known codes that changed, and ConsultaNuevos finds codes the caller does
                // not have.
                string ConsultaNuevos = "";
                Consulta += "WHERE ";
                // Both queries start from "SELECT * FROM UNIDADMEDIDA WHERE ", and each then grows
                // its own clauses while the loop below runs.
                ConsultaNuevos = Consulta;
                string ValorAcumulador = "";
                // Parameter @pN is Valores[N], so Valores.Count at the moment a clause is appended
                // is that clause's parameter number. Codes take even slots and dates take odd
                // slots, as long as every code is followed by a date.
                List<string> Valores = new List<string>();
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {

                    // A "*" ends a code. The code is added as a parameter to both queries, as
                    // equality inside an opening parenthesis in Consulta and as inequality joined
                    // by AND in ConsultaNuevos.
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        Consulta += "(CODMEDIDA = @p" + Valores.Count + " ";
                        ConsultaNuevos += "CODMEDIDA != @p" + Valores.Count + " AND ";
                        Valores.Add(ValorAcumulador);
                        ValorAcumulador = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        // A value with a pm marker is passed by reference to CorregirHora_PM,
                        // which may rewrite it before the suffixes are removed.
                        if (ValorAcumulador.Contains("pm") || ValorAcumulador.Contains("p.m.") || ValorAcumulador.Contains("PM") || ValorAcumulador.Contains("P.M."))
                            CorregirHora_PM(ref ValorAcumulador);
                        // Every spaced a.m./p.m. form is stripped in any of the listed spellings,
                        // so only the date and time text remains for the parameter.
                        ValorAcumulador = ValorAcumulador.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        // A "?" ends a date and closes the parenthesis opened by the code. The
                        // stored value gets ".999" appended, so "A*t?" becomes "(CODMEDIDA = @p0
                        // AND FECGRA > @p1) OR " with @p1 = "t.999".
                        Consulta += "AND FECGRA > @p" + Valores.Count + ") OR "; Valores.Add(ValorAcumulador + ".999"); ValorAcumulador = "";

                    }
                    else { ValorAcumulador += STR_CADENA_A_OPERAR.Substring(i, 1); }


                    // "?!" marks the end of the list. The check runs after the "?" at index i has
                    // already been handled, so the last date is in place before the queries are
                    // trimmed.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        // Removing 3 characters drops the final "OR " and removing 4 drops the
                        // final "AND ". For "A*t1?B*t2?!" the new-rows query ends up as "WHERE
                        // CODMEDIDA != @p0 AND CODMEDIDA != @p2 ".
                        Consulta = Consulta.Substring(0, Consulta.Length - 3);
                        ConsultaNuevos = ConsultaNuevos.Substring(0, ConsultaNuevos.Length - 4);
                        break;
                    }
                }
                try
                {
                    string[] R = new string[12];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    // This runs the new-rows query first, because its result is the insert reply
                    // sent before the update reply.
                    SqlCommand cmd = new SqlCommand(ConsultaNuevos, con);
                    // All parameters in Valores are bound, even though this query only refers to
                    // the code slots.
                    for (int v = 0; v < Valores.Count; v++) cmd.Parameters.AddWithValue("@p" + v, Valores[v]);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codMEDIDA"].ToString().Trim();
                        R[1] = lector["numMEDIDA"].ToString().Trim();
                        R[2] = lector["desMEDIDA"].ToString().Trim();
                        R[3] = lector["fecgra"].ToString().Trim();

                        STR_RESPUESTA += R[0].Replace("*", "-").Replace("?", "-") + "*" + R[1].Replace("*", "-").Replace("?", "-") + "*" + R[2].Replace("*", "-").Replace("?", "-") + "*" + R[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, ConsultaNuevos, "SincronizarUnidadMedidas_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // Sends the rows missing on the caller's side as inserts, then pauses before the
                // update query reuses STR_RESPUESTA.
                STR_TIPO_RESPUESTA = "INSERTAR_UNIDADMEDIDA";
                ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                // The second pass runs Consulta with the same parameter list, so it returns only
                // rows whose code the caller sent and whose FECGRA is later than the date sent
                // with that code.
                try
                {
                    string[] R = new string[12];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    // The same Valores drive this command, so both commands must keep the @pN
                    // numbering built by the parsing loop.
                    SqlCommand cmd = new SqlCommand(Consulta, con);
                    for (int v = 0; v < Valores.Count; v++) cmd.Parameters.AddWithValue("@p" + v, Valores[v]);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codMEDIDA"].ToString().Trim();
                        R[1] = lector["numMEDIDA"].ToString().Trim();
                        R[2] = lector["desMEDIDA"].ToString().Trim();
                        R[3] = lector["fecgra"].ToString().Trim();

                        STR_RESPUESTA += R[0].Replace("*", "-").Replace("?", "-") + "*" + R[1].Replace("*", "-").Replace("?", "-") + "*" + R[2].Replace("*", "-").Replace("?", "-") + "*" + R[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, Consulta, "SincronizarUnidadMedidas_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                // The update reply goes out even when empty or after a logged failure, so the
                // caller always receives both replies.
                STR_TIPO_RESPUESTA = "ACTUALIZAR_UNIDADMEDIDA";
                ResponderDebidamente();
            }
        }

        /// <summary>
        /// Follows the same request format, queries and two-reply order as the unit-of-measure
        /// sync, but uses ESTADOPRODUCTO. Its replies are typed INSERTAR_ESTADOPRODUCTOS and
        /// ACTUALIZAR_ESTADOPRODUCTOS.
        /// </summary>
        private void SincronizarEstadoProductos_Proceso()
        {
            string ROL_USUARIO = STR_CADENA_A_OPERAR.Substring(0, 2);
            string NUM_COBRADOR = "";
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    NUM_COBRADOR = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            }
            // A remainder of "!" after the prefix and "]" sends this whole table, followed by an
            // empty update reply.
            string Consulta = "SELECT * FROM ESTADOPRODUCTO ";

            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    string[] R = new string[12];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    SqlCommand cmd = new SqlCommand(Consulta, con);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codESTADOPRODUCTO"].ToString().Trim();
                        R[1] = lector["numESTADOPRODUCTO"].ToString().Trim();
                        R[2] = lector["desESTADOPRODUCTO"].ToString().Trim();
                        R[3] = lector["fecgra"].ToString().Trim();

                        STR_RESPUESTA += R[0].Replace("*", "-").Replace("?", "-") + "*" + R[1].Replace("*", "-").Replace("?", "-") + "*" + R[2].Replace("*", "-").Replace("?", "-") + "*" + R[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, Consulta, "SincronizarEstadoProductos_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                STR_TIPO_RESPUESTA = "INSERTAR_ESTADOPRODUCTOS";
                ResponderDebidamente();
                System.Threading.Thread.Sleep(500);
                STR_TIPO_RESPUESTA = "ACTUALIZAR_ESTADOPRODUCTOS";
                STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                string ConsultaNuevos = "";
                Consulta += "WHERE ";
                ConsultaNuevos = Consulta;
                string ValorAcumulador = "";
                List<string> Valores = new List<string>();
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {

                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        // Each code adds an equality clause to the changed-rows query and an
                        // inequality to the new-rows query, using the same @pN numbering as the
                        // unit-of-measure sync.
                        Consulta += "(CODESTADOPRODUCTO = @p" + Valores.Count + " ";
                        ConsultaNuevos += "CODESTADOPRODUCTO != @p" + Valores.Count + " AND ";
                        Valores.Add(ValorAcumulador);
                        ValorAcumulador = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        if (ValorAcumulador.Contains("pm") || ValorAcumulador.Contains("p.m.") || ValorAcumulador.Contains("PM") || ValorAcumulador.Contains("P.M."))
                            CorregirHora_PM(ref ValorAcumulador);
                        ValorAcumulador = ValorAcumulador.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        // Dates are cleaned of a.m./p.m. markers and stored with ".999" appended,
                        // as an exclusive lower bound on FECGRA for the code before it.
                        Consulta += "AND FECGRA > @p" + Valores.Count + ") OR "; Valores.Add(ValorAcumulador + ".999"); ValorAcumulador = "";

                    }
                    else { ValorAcumulador += STR_CADENA_A_OPERAR.Substring(i, 1); }


                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        Consulta = Consulta.Substring(0, Consulta.Length - 3);
                        ConsultaNuevos = ConsultaNuevos.Substring(0, ConsultaNuevos.Length - 4);
                        break;
                    }
                }
                try
                {
                    string[] R = new string[12];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    // New rows go out first, as the insert reply, encoded with "*" and "?" inside
                    // values replaced by "-".
                    SqlCommand cmd = new SqlCommand(ConsultaNuevos, con);
                    for (int v = 0; v < Valores.Count; v++) cmd.Parameters.AddWithValue("@p" + v, Valores[v]);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codESTADOPRODUCTO"].ToString().Trim();
                        R[1] = lector["numESTADOPRODUCTO"].ToString().Trim();
                        R[2] = lector["desESTADOPRODUCTO"].ToString().Trim();
                        R[3] = lector["fecgra"].ToString().Trim();

                        STR_RESPUESTA += R[0].Replace("*", "-").Replace("?", "-") + "*" + R[1].Replace("*", "-").Replace("?", "-") + "*" + R[2].Replace("*", "-").Replace("?", "-") + "*" + R[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, ConsultaNuevos, "SincronizarEstadoProductos_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_ESTADOPRODUCTOS";
                ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                try
                {
                    string[] R = new string[12];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    // Changed rows come from Consulta bound with the same parameters. Errors are
                    // logged, and the update reply is still sent afterwards.
                    SqlCommand cmd = new SqlCommand(Consulta, con);
                    for (int v = 0; v < Valores.Count; v++) cmd.Parameters.AddWithValue("@p" + v, Valores[v]);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codESTADOPRODUCTO"].ToString().Trim();
                        R[1] = lector["numESTADOPRODUCTO"].ToString().Trim();
                        R[2] = lector["desESTADOPRODUCTO"].ToString().Trim();
                        R[3] = lector["fecgra"].ToString().Trim();

                        STR_RESPUESTA += R[0].Replace("*", "-").Replace("?", "-") + "*" + R[1].Replace("*", "-").Replace("?", "-") + "*" + R[2].Replace("*", "-").Replace("?", "-") + "*" + R[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, Consulta, "SincronizarEstadoProductos_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                // A second reply with the update type completes the pair the caller expects for
                // this catalog.
                STR_TIPO_RESPUESTA = "ACTUALIZAR_ESTADOPRODUCTOS";
                ResponderDebidamente();
            }
        }

        /// <summary>
        /// Works the same way as the two previous methods, but for TIPONOTIFICACION. Its replies
        /// are INSERTAR_TIPONOTIFICACIONES and then ACTUALIZAR_TIPONOTIFICACIONES, with a
        /// half-second pause between them.
        /// </summary>
        private void SincronizarTipoNotificaciones_Proceso()
        {
            string ROL_USUARIO = STR_CADENA_A_OPERAR.Substring(0, 2);
            string NUM_COBRADOR = "";
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    NUM_COBRADOR = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            }
            // Four columns are read from each row: code, number, description and fecgra.
            string Consulta = "SELECT * FROM TIPONOTIFICACION ";

            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    string[] R = new string[12];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    SqlCommand cmd = new SqlCommand(Consulta, con);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codTIPONOTIFICACION"].ToString().Trim();
                        R[1] = lector["numTIPONOTIFICACION"].ToString().Trim();
                        R[2] = lector["desTIPONOTIFICACION"].ToString().Trim();
                        R[3] = lector["fecgra"].ToString().Trim();

                        STR_RESPUESTA += R[0].Replace("*", "-").Replace("?", "-") + "*" + R[1].Replace("*", "-").Replace("?", "-") + "*" + R[2].Replace("*", "-").Replace("?", "-") + "*" + R[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, Consulta, "SincronizarTipoNotificaciones_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                STR_TIPO_RESPUESTA = "INSERTAR_TIPONOTIFICACIONES";
                ResponderDebidamente();
                System.Threading.Thread.Sleep(500);
                STR_TIPO_RESPUESTA = "ACTUALIZAR_TIPONOTIFICACIONES";
                STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                string ConsultaNuevos = "";
                Consulta += "WHERE ";
                ConsultaNuevos = Consulta;
                string ValorAcumulador = "";
                List<string> Valores = new List<string>();
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {

                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        // Parsing follows the code*date? pairs ended by "?!", so "X*t?!" binds @p0
                        // = "X" and @p1 = "t.999".
                        Consulta += "(CODTIPONOTIFICACION = @p" + Valores.Count + " ";
                        ConsultaNuevos += "CODTIPONOTIFICACION != @p" + Valores.Count + " AND ";
                        Valores.Add(ValorAcumulador);
                        ValorAcumulador = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        if (ValorAcumulador.Contains("pm") || ValorAcumulador.Contains("p.m.") || ValorAcumulador.Contains("PM") || ValorAcumulador.Contains("P.M."))
                            CorregirHora_PM(ref ValorAcumulador);
                        ValorAcumulador = ValorAcumulador.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        // The closing parenthesis and " OR " written here are what the trim at
                        // "?!" removes from the end of the final clause.
                        Consulta += "AND FECGRA > @p" + Valores.Count + ") OR "; Valores.Add(ValorAcumulador + ".999"); ValorAcumulador = "";

                    }
                    else { ValorAcumulador += STR_CADENA_A_OPERAR.Substring(i, 1); }


                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        Consulta = Consulta.Substring(0, Consulta.Length - 3);
                        ConsultaNuevos = ConsultaNuevos.Substring(0, ConsultaNuevos.Length - 4);
                        break;
                    }
                }
                try
                {
                    string[] R = new string[12];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    // Sends notification types whose codes the caller did not list.
                    SqlCommand cmd = new SqlCommand(ConsultaNuevos, con);
                    for (int v = 0; v < Valores.Count; v++) cmd.Parameters.AddWithValue("@p" + v, Valores[v]);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codTIPONOTIFICACION"].ToString().Trim();
                        R[1] = lector["numTIPONOTIFICACION"].ToString().Trim();
                        R[2] = lector["desTIPONOTIFICACION"].ToString().Trim();
                        R[3] = lector["fecgra"].ToString().Trim();

                        STR_RESPUESTA += R[0].Replace("*", "-").Replace("?", "-") + "*" + R[1].Replace("*", "-").Replace("?", "-") + "*" + R[2].Replace("*", "-").Replace("?", "-") + "*" + R[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, ConsultaNuevos, "SincronizarTipoNotificaciones_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_TIPONOTIFICACIONES";
                ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                try
                {
                    string[] R = new string[12];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    // Sends listed notification types whose FECGRA is later than the caller's date
                    // for them.
                    SqlCommand cmd = new SqlCommand(Consulta, con);
                    for (int v = 0; v < Valores.Count; v++) cmd.Parameters.AddWithValue("@p" + v, Valores[v]);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codTIPONOTIFICACION"].ToString().Trim();
                        R[1] = lector["numTIPONOTIFICACION"].ToString().Trim();
                        R[2] = lector["desTIPONOTIFICACION"].ToString().Trim();
                        R[3] = lector["fecgra"].ToString().Trim();

                        STR_RESPUESTA += R[0].Replace("*", "-").Replace("?", "-") + "*" + R[1].Replace("*", "-").Replace("?", "-") + "*" + R[2].Replace("*", "-").Replace("?", "-") + "*" + R[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, Consulta, "SincronizarTipoNotificaciones_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                // Sent after the insert reply and the pause. STR_RESPUESTA now holds only this
                // second query's rows.
                STR_TIPO_RESPUESTA = "ACTUALIZAR_TIPONOTIFICACIONES";
                ResponderDebidamente();
            }
        }

        /////////////CONSULTAR CUENTA

        private void SincronizarCuentas_Proceso()
        {
            // Sends the open instalments of one collector, identified by the code read up to "]",
            // as a single INSERTAR_CUENTAS reply. Unlike the catalog syncs, the code is used: it
            // is bound as @COBRADOR.
            string ROL_USUARIO = STR_CADENA_A_OPERAR.Substring(0, 2);
            string NUM_COBRADOR = "";
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    NUM_COBRADOR = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            }
            // Joins instalments to their sale and the sale's client, and keeps rows with a
            // positive balance whose client has this collector. It also requires a due date on or
            // after a date string built from today's date parts at midnight. TOTAL is the rounded
            // sum of exempt, taxed and tax amounts minus the discount, and rows are ordered by
            // client.
            string VentasDeCobrador = "SELECT V.CODCLIENTE, V.NUMVENTA, ROUND((V.TOTALEXENTA + V.TOTALGRAVADA + V.TOTALIVA) - V.TOTALDESCUENTO,0) AS TOTAL, FC.CODNUMEROCUOTA, FC.CODVENTA, ROUND(FC.IMPORTECUOTA, 0) AS IMPORTECUOTA, ROUND(FC.SALDOCUOTA, 0) AS SALDOCUOTA, FC.FECHAVCTO FROM FACTURACOBRAR FC INNER JOIN VENTAS V ON V.CODVENTA = FC.CODVENTA INNER JOIN CLIENTES C ON C.CODCLIENTE = V.CODCLIENTE WHERE FC.SALDOCUOTA > 0 AND C.CODCOBRADOR = @COBRADOR AND FC.FECHAVCTO > = (SELECT RTRIM(CAST(YEAR(GETDATE()) AS CHAR(4))) + '-' + RTRIM(CAST(DAY(GETDATE()) AS CHAR(2))) + '-' + RTRIM(CAST(MONTH(GETDATE()) AS CHAR(2))) + ' 00:00:00.000' AS FECHA) ORDER BY V.CODCLIENTE ";

            // "!" means the caller holds no sales, so every matching instalment is sent with no
            // exclusions.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    string[] R = new string[10];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    SqlCommand cmd = new SqlCommand(VentasDeCobrador, con);
                    // NUM_COBRADOR is passed as a parameter, so the collector code is never pasted
                    // into the SQL text.
                    cmd.Parameters.AddWithValue("@COBRADOR", NUM_COBRADOR);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codventa"].ToString().Trim();
                        R[1] = lector["numventa"].ToString().Trim();
                        R[2] = lector["codcliente"].ToString().Trim();
                        R[3] = lector["total"].ToString().Trim();
                        R[4] = lector["codnumerocuota"].ToString().Trim();
                        R[5] = lector["importecuota"].ToString().Trim();
                        R[6] = lector["saldocuota"].ToString().Trim();
                        R[7] = lector["fechavcto"].ToString().Trim();

                        // Eight fields are written per instalment in this order: sale, sale
                        // number, client, total, instalment number, amount, balance and due date.
                        // Unlike the catalog syncs, "*" and "?" inside values are not replaced
                        // here.
                        STR_RESPUESTA += R[0] + "*" + R[1] + "*" + R[2] + "*" + R[3] + "*" + R[4] + "*" + R[5] + "*" + R[6] + "*" + R[7] + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, VentasDeCobrador, "SincronizarCuentas_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                // Only one reply is sent for accounts. There is no update phase and no pause.
                STR_TIPO_RESPUESTA = "INSERTAR_CUENTAS";
                ResponderDebidamente();
            }
            else
            {
                // Otherwise the remainder is a list of sale codes ended by "?", as in "12?15?!",
                // and every instalment of those sales is left out.
                string ValorAcumulador = "";
                List<string> VentasExcluidas = new List<string>();

                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        // Each "?" inserts "AND V.CODVENTA <> @vN" just before ORDER BY, so the
                        // filters stay inside the WHERE clause. For "12?15?!" this gives @v0 =
                        // "12" and @v1 = "15", and the ORDER BY stays last.
                        VentasDeCobrador = VentasDeCobrador.Replace("ORDER BY", "AND V.CODVENTA <> @v" + VentasExcluidas.Count + " ORDER BY");
                        VentasExcluidas.Add(ValorAcumulador);
                        ValorAcumulador = "";
                    }
                    else
                        ValorAcumulador += STR_CADENA_A_OPERAR.Substring(i, 1);


                    // The "?!" check comes after the "?" at index i has added its exclusion, so
                    // the last sale code is not lost when the loop stops.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                        break;
                }
                try
                {
                    string[] R = new string[10];
                    if (con.State == System.Data.ConnectionState.Closed)
                        con.Open();
                    STR_RESPUESTA = "";
                    SqlCommand cmd = new SqlCommand(VentasDeCobrador, con);
                    cmd.Parameters.AddWithValue("@COBRADOR", NUM_COBRADOR);
                    // Each @vN is bound in the order its placeholder was inserted, matching
                    // VentasExcluidas by index.
                    for (int v = 0; v < VentasExcluidas.Count; v++) cmd.Parameters.AddWithValue("@v" + v, VentasExcluidas[v]);
                    SqlDataReader lector = cmd.ExecuteReader();
                    while (lector.Read())
                    {
                        R[0] = lector["codventa"].ToString().Trim();
                        R[1] = lector["numventa"].ToString().Trim();
                        R[2] = lector["codcliente"].ToString().Trim();
                        R[3] = lector["total"].ToString().Trim();
                        R[4] = lector["codnumerocuota"].ToString().Trim();
                        R[5] = lector["importecuota"].ToString().Trim();
                        R[6] = lector["saldocuota"].ToString().Trim();
                        R[7] = lector["fechavcto"].ToString().Trim();

                        STR_RESPUESTA += R[0] + "*" + R[1] + "*" + R[2] + "*" + R[3] + "*" + R[4] + "*" + R[5] + "*" + R[6] + "*" + R[7] + "?";
                    }
                    lector.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, VentasDeCobrador, "SincronizarCuentas_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                // The remaining instalments are sent as inserts, even when the query failed and
                // was only logged.
                STR_TIPO_RESPUESTA = "INSERTAR_CUENTAS";
                ResponderDebidamente();
            }

        }

    }
}
