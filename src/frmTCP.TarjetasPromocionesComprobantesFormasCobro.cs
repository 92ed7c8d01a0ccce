/*
 * Answers four catalog synchronization requests (card types, promotions, voucher types and
 * payment-method types) by reading a request string from the shared field STR_CADENA_A_OPERAR and
 * replying through ResponderDebidamente. Each method strips a short header, then either dumps the
 * whole table when the rest is exactly "!", or parses a list of code/timestamp pairs. In the
 * second case it runs two queries that share one set of parameters: one returns rows whose codes
 * were not sent, and the other returns sent codes whose FECGRA is later than the sent timestamp.
 * Every reply is a flat string of '*'-separated fields with each row ended by '?'. The methods
 * share the connection con and the fields STR_RESPUESTA and STR_TIPO_RESPUESTA, which are set just
 * before each ResponderDebidamente call, with a 500 ms pause between the two replies.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;


namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {
        /// <summary>
        /// La cadena proviene como se muestra... ZZ[codFORCOBRO]***?&********?! Y solo devuelve [AAA]
        /// </summary>
        private void SincronizarTipoTarjeta_Proceso()
        {
            // Str_Tipo_Trabajo takes the first two characters, and Substring(3) then drops those
            // two plus the one after them, so the request must be at least three characters long
            // or Substring throws.
            string Str_Tipo_Trabajo = STR_CADENA_A_OPERAR.Substring(0, 2), Str_Item = "";
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            // Finds the first ']'. The text before it goes to Str_Item and the text after it
            // becomes the new STR_CADENA_A_OPERAR. If there is no ']', Str_Item stays empty and
            // the string is not changed.
            for (int I = 0; I <= STR_CADENA_A_OPERAR.Length - 1; I++)
                if (STR_CADENA_A_OPERAR.Substring(I, 1) == "]") { Str_Item = STR_CADENA_A_OPERAR.Substring(0, I); STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(I + 1); break; }

            string STR_CONSULTA = "SELECT * FROM TIPOTARJETA ";
            // Only a remainder of exactly "!" takes the full-table path. Any other remainder,
            // including a longer one that ends in "!", is parsed below as code/timestamp pairs.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    // The connection is opened only when it is closed. STR_RESPUESTA is cleared
                    // only after Open succeeds, so if Open throws, the earlier content of
                    // STR_RESPUESTA is still there when the reply below is sent.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA, con); SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codTARJETA"].ToString().Trim();
                        COD_OBJ[1] = dr["numTIPOTARJE"].ToString().Trim();
                        COD_OBJ[2] = dr["desTARJETA"].ToString().Trim();
                        COD_OBJ[3] = dr["fecgra"].ToString().Trim();

                        // Each row becomes four fields joined by '*' and ended by '?'. Any '*' or
                        // '?' inside a value becomes '-' so the receiver can split on the
                        // delimiters. For example, a description "Visa*Oro" is sent as "Visa-Oro".
                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    // The connection is closed here on success and in the catch on failure, so
                    // each later try block finds it closed and reopens it.
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    // The exception is logged with the query text and then swallowed, so execution
                    // still reaches the replies with whatever STR_RESPUESTA holds.
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarTipoTarjeta_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO

                STR_TIPO_RESPUESTA = "INSERTAR_TARJETA";
                // ResponderDebidamente takes no arguments, so STR_TIPO_RESPUESTA and STR_RESPUESTA
                // must both be assigned before each call. Here the reply carries every row of the
                // table.
                this.ResponderDebidamente();
                // Blocks the current thread for 500 ms between the first reply and the second one.
                System.Threading.Thread.Sleep(500);

                //EXCLUSIVO PARA MANTENER RESPONDIDO A STATUS SERVIDOR
                STR_TIPO_RESPUESTA = "ACTUALIZAR_TARJETA"; STR_RESPUESTA = ""; this.ResponderDebidamente();
            }
            else
            {
                // Two WHERE clauses are built side by side from the same parameters: STR_CONSULTA
                // selects sent codes with a newer FECGRA, and STR_CONSULTA_NEGADA selects codes
                // that were not sent. STR_ID_LOCAL collects the characters of the current token.
                STR_CONSULTA += "WHERE "; string STR_CONSULTA_NEGADA = STR_CONSULTA, STR_ID_LOCAL = "";
                // Parameter names get the current Count as a suffix, so codes and timestamps share
                // one increasing counter and no name repeats.
                Dictionary<string, string> PARAMETROS = new Dictionary<string, string>();

                // The remainder must end with "?!". The terminator check below breaks out on it,
                // and without it Substring(I, 2) on the last character throws.
                for (int I = 0; I <= STR_CADENA_A_OPERAR.Length - 1; I++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(I, 1) == "*")
                    {
                        // A '*' closes a code token. For the input "T1*S1?T2*S2?!", this adds
                        // @id0=T1, and then @id2=T2 once @fec1 has been taken.
                        string NOMBRE_ID = "@id" + PARAMETROS.Count; PARAMETROS.Add(NOMBRE_ID, STR_ID_LOCAL);
                        STR_CONSULTA += "(CODTARJETA = " + NOMBRE_ID + " "; STR_CONSULTA_NEGADA += "CODTARJETA != " + NOMBRE_ID + " AND "; STR_ID_LOCAL = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(I, 1) == "?")
                    {
                        // A '?' closes a timestamp token. The PM test runs before the suffixes are
                        // stripped, because stripping removes the markers it looks for.
                        // CorregirHora_PM gets the value by ref and may rewrite it.
                        if (STR_ID_LOCAL.Contains("pm") || STR_ID_LOCAL.Contains("p.m.") || STR_ID_LOCAL.Contains("PM") || STR_ID_LOCAL.Contains("P.M.")) { CorregirHora_PM(ref STR_ID_LOCAL); }
                        // " a.m." and " p.m." are removed before " am" and " pm", and each marker
                        // must be preceded by a space. A marker without a leading space stays in
                        // the value.
                        STR_ID_LOCAL = STR_ID_LOCAL.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        // Appending ".999" moves the bound to the end of the given second when the
                        // sent value has no fraction. A row recorded in that same second is then
                        // not counted as newer.
                        string NOMBRE_FEC = "@fec" + PARAMETROS.Count; PARAMETROS.Add(NOMBRE_FEC, STR_ID_LOCAL + ".999");
                        STR_CONSULTA += "AND FECGRA > " + NOMBRE_FEC + ") OR "; STR_ID_LOCAL = "";
                    }
                    else { STR_ID_LOCAL += STR_CADENA_A_OPERAR.Substring(I, 1); }

                    //NO HAY NECESIDAD DE ACTUALIZAR LA FECHA GRA

                    if (STR_CADENA_A_OPERAR.Substring(I, 2) == "?!")
                    {
                        // On "?!", Length-3 removes "OR " from the trailing ") OR ", and Length-4
                        // removes the trailing "AND ". For the example above this gives "WHERE
                        // (CODTARJETA = @id0 AND FECGRA > @fec1) OR (CODTARJETA = @id2 AND FECGRA
                        // > @fec3) " and "WHERE CODTARJETA != @id0 AND CODTARJETA != @id2 ".
                        STR_CONSULTA = STR_CONSULTA.Substring(0, STR_CONSULTA.Length - 3);
                        STR_CONSULTA_NEGADA = STR_CONSULTA_NEGADA.Substring(0, STR_CONSULTA_NEGADA.Length - 4);
                        // The loop stops at the '?' of "?!", so the '!' itself is never added to
                        // STR_ID_LOCAL.
                        break;
                    }
                }
                try
                {
                    // The first query uses the negated clause and returns rows whose code matches
                    // none of the sent codes.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA_NEGADA, con);
                    // All parameters are attached, including the @fec ones that the negated text
                    // never references. Values are passed as strings, so the FECGRA comparison
                    // depends on the server converting that text to a date.
                    foreach (KeyValuePair<string, string> PARAM in PARAMETROS) cmd.Parameters.AddWithValue(PARAM.Key, PARAM.Value);
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codTARJETA"].ToString().Trim();
                        COD_OBJ[1] = dr["numTIPOTARJE"].ToString().Trim();
                        COD_OBJ[2] = dr["desTARJETA"].ToString().Trim();
                        COD_OBJ[3] = dr["fecgra"].ToString().Trim();

                        // Uses the same four-field '*' and '?' layout as the full-table path, so
                        // the receiver parses both replies alike.
                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    // The log entry records the negated query, which is the one that failed here.
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA_NEGADA, "SincronizarTipoTarjeta_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO
                STR_TIPO_RESPUESTA = "INSERTAR_TARJETA";
                // The first reply, INSERTAR_TARJETA, carries the rows the caller did not list.
                this.ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                try
                {
                    // The second query needs a new SqlCommand, so the same parameters are attached
                    // again. It returns listed codes whose FECGRA is later than the sent
                    // timestamp.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA, con);
                    foreach (KeyValuePair<string, string> PARAM in PARAMETROS) cmd.Parameters.AddWithValue(PARAM.Key, PARAM.Value);
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codTARJETA"].ToString().Trim();
                        COD_OBJ[1] = dr["numTIPOTARJE"].ToString().Trim();
                        COD_OBJ[2] = dr["desTARJETA"].ToString().Trim();
                        COD_OBJ[3] = dr["fecgra"].ToString().Trim();

                        // STR_RESPUESTA was cleared above, so this reply holds only the changed
                        // rows and none of the rows sent in the first reply.
                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarTipoTarjeta_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO
                STR_TIPO_RESPUESTA = "ACTUALIZAR_TARJETA"; //EXCLUSIVO PARA PASAR A STATUS SERVIDOR
                // In this branch the ACTUALIZAR_TARJETA reply carries the changed rows. In the "!"
                // branch the same reply type is sent with an empty STR_RESPUESTA.
                this.ResponderDebidamente();
            }
        }

        /// <summary>
        /// La cadena proviene como se muestra... ZZ[codFORCOBRO]***?&********?! Y solo devuelve [AAA]
        /// </summary>
        private void SincronizarPromociones_Proceso()
        {
            // The header is handled as in the card method: two characters go to Str_Tipo_Trabajo,
            // three are skipped, and the text up to the first ']' goes to Str_Item.
            string Str_Tipo_Trabajo = STR_CADENA_A_OPERAR.Substring(0, 2), Str_Item = "";
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            for (int I = 0; I <= STR_CADENA_A_OPERAR.Length - 1; I++)
                if (STR_CADENA_A_OPERAR.Substring(I, 1) == "]") { Str_Item = STR_CADENA_A_OPERAR.Substring(0, I); STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(I + 1); break; }

            // The flow is the same as for card types, but it reads PROMOCIONES and sends nine
            // fields per row.
            string STR_CONSULTA = "SELECT * FROM PROMOCIONES ";
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    // As before, STR_RESPUESTA is cleared only after the connection opens without
                    // error.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA, con); SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // Columns are read by name, so the SELECT * column order does not matter.
                        // The index order set here is the field order in the reply.
                        COD_OBJ[0] = dr["codPROMOCION"].ToString().Trim();
                        COD_OBJ[1] = dr["codPRODUCTO"].ToString().Trim();
                        COD_OBJ[2] = dr["codPRODUCTOREF"].ToString().Trim();
                        COD_OBJ[3] = dr["cantidadPRO"].ToString().Trim();
                        COD_OBJ[4] = dr["cantidadBON"].ToString().Trim();
                        COD_OBJ[5] = dr["porcentajeDESCUENTO"].ToString().Trim();
                        COD_OBJ[6] = dr["fechaDESDE"].ToString().Trim();
                        COD_OBJ[7] = dr["fechaHASTA"].ToString().Trim();
                        COD_OBJ[8] = dr["fecgra"].ToString().Trim();

                        // A row is sent as nine '*'-separated fields and ends with '?'. For
                        // example, a code P1 with three empty values and a blank description would
                        // start "P1****".
                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[4].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[5].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[6].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[7].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[8].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarPromociones_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO

                STR_TIPO_RESPUESTA = "INSERTAR_PROMOCION";
                // Sends the whole promotions table as INSERTAR_PROMOCION. The ACTUALIZAR_PROMOCION
                // reply after the pause is then sent with an empty STR_RESPUESTA.
                this.ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                //EXCLUSIVO PARA MANTENER RESPONDIDO A STATUS SERVIDOR
                STR_TIPO_RESPUESTA = "ACTUALIZAR_PROMOCION"; STR_RESPUESTA = ""; this.ResponderDebidamente();
            }
            else
            {
                // Builds the same pair of clauses, keyed on CODPROMOCION, with the code/timestamp
                // token parsing used for card types.
                STR_CONSULTA += "WHERE "; string STR_CONSULTA_NEGADA = STR_CONSULTA, STR_ID_LOCAL = "";
                Dictionary<string, string> PARAMETROS = new Dictionary<string, string>();

                for (int I = 0; I <= STR_CADENA_A_OPERAR.Length - 1; I++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(I, 1) == "*")
                    {
                        // Because both token kinds share the Count-based suffix, a code always has
                        // an even index and its timestamp the following odd index.
                        string NOMBRE_ID = "@id" + PARAMETROS.Count; PARAMETROS.Add(NOMBRE_ID, STR_ID_LOCAL);
                        STR_CONSULTA += "(CODPROMOCION = " + NOMBRE_ID + " "; STR_CONSULTA_NEGADA += "CODPROMOCION != " + NOMBRE_ID + " AND "; STR_ID_LOCAL = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(I, 1) == "?")
                    {
                        // CorregirHora_PM runs on the timestamp token before the am/pm suffixes
                        // are removed.
                        if (STR_ID_LOCAL.Contains("pm") || STR_ID_LOCAL.Contains("p.m.") || STR_ID_LOCAL.Contains("PM") || STR_ID_LOCAL.Contains("P.M.")) { CorregirHora_PM(ref STR_ID_LOCAL); }
                        STR_ID_LOCAL = STR_ID_LOCAL.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        // The ".999" bound is the same as for card types, so a promotion saved
                        // within the sent second is not reported as changed.
                        string NOMBRE_FEC = "@fec" + PARAMETROS.Count; PARAMETROS.Add(NOMBRE_FEC, STR_ID_LOCAL + ".999");
                        STR_CONSULTA += "AND FECGRA > " + NOMBRE_FEC + ") OR "; STR_ID_LOCAL = "";
                    }
                    else { STR_ID_LOCAL += STR_CADENA_A_OPERAR.Substring(I, 1); }

                    //NO HAY NECESIDAD DE ACTUALIZAR LA FECHA GRA

                    if (STR_CADENA_A_OPERAR.Substring(I, 2) == "?!")
                    {
                        // The trims remove the last " OR" join and the last " AND" join, assuming
                        // the string ended in "?!".
                        STR_CONSULTA = STR_CONSULTA.Substring(0, STR_CONSULTA.Length - 3);
                        STR_CONSULTA_NEGADA = STR_CONSULTA_NEGADA.Substring(0, STR_CONSULTA_NEGADA.Length - 4);
                        break;
                    }
                }
                try
                {
                    // Missing promotions come first: rows whose CODPROMOCION differs from every
                    // sent code.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA_NEGADA, con);
                    foreach (KeyValuePair<string, string> PARAM in PARAMETROS) cmd.Parameters.AddWithValue(PARAM.Key, PARAM.Value);
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codPROMOCION"].ToString().Trim();
                        COD_OBJ[1] = dr["codPRODUCTO"].ToString().Trim();
                        COD_OBJ[2] = dr["codPRODUCTOREF"].ToString().Trim();
                        COD_OBJ[3] = dr["cantidadPRO"].ToString().Trim();
                        COD_OBJ[4] = dr["cantidadBON"].ToString().Trim();
                        COD_OBJ[5] = dr["porcentajeDESCUENTO"].ToString().Trim();
                        COD_OBJ[6] = dr["fechaDESDE"].ToString().Trim();
                        COD_OBJ[7] = dr["fechaHASTA"].ToString().Trim();
                        COD_OBJ[8] = dr["fecgra"].ToString().Trim();

                        // Uses the same nine-field layout as the full-table reply.
                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[4].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[5].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[6].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[7].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[8].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA_NEGADA, "SincronizarPromociones_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO
                STR_TIPO_RESPUESTA = "INSERTAR_PROMOCION";
                // The INSERTAR_PROMOCION reply with the missing rows is sent before the update
                // query runs.
                this.ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                try
                {
                    // A new command runs the positive clause for promotions whose FECGRA is later
                    // than the sent timestamp.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA, con);
                    foreach (KeyValuePair<string, string> PARAM in PARAMETROS) cmd.Parameters.AddWithValue(PARAM.Key, PARAM.Value);
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codPROMOCION"].ToString().Trim();
                        COD_OBJ[1] = dr["codPRODUCTO"].ToString().Trim();
                        COD_OBJ[2] = dr["codPRODUCTOREF"].ToString().Trim();
                        COD_OBJ[3] = dr["cantidadPRO"].ToString().Trim();
                        COD_OBJ[4] = dr["cantidadBON"].ToString().Trim();
                        COD_OBJ[5] = dr["porcentajeDESCUENTO"].ToString().Trim();
                        COD_OBJ[6] = dr["fechaDESDE"].ToString().Trim();
                        COD_OBJ[7] = dr["fechaHASTA"].ToString().Trim();
                        COD_OBJ[8] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[4].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[5].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[6].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[7].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[8].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarPromociones_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO
                STR_TIPO_RESPUESTA = "ACTUALIZAR_PROMOCION"; //EXCLUSIVO PARA PASAR A STATUS SERVIDOR
                // ACTUALIZAR_PROMOCION carries the changed promotions collected just above.
                this.ResponderDebidamente();
            }
        }

        /// <summary>
        /// La cadena proviene como se muestra... ZZ[codFORCOBRO]***?&********?! Y solo devuelve [AAA]
        /// </summary>
        private void SincronizarTipoComprobante_Proceso()
        {
            // Handles the request header as the other methods do, and the same minimum length
            // applies.
            string Str_Tipo_Trabajo = STR_CADENA_A_OPERAR.Substring(0, 2), Str_Item = "";
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            for (int I = 0; I <= STR_CADENA_A_OPERAR.Length - 1; I++)
                if (STR_CADENA_A_OPERAR.Substring(I, 1) == "]") { Str_Item = STR_CADENA_A_OPERAR.Substring(0, I); STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(I + 1); break; }

            // Works on TIPOCOMPROBANTE and sends four fields per row: code, number, description
            // and FECGRA.
            string STR_CONSULTA = "SELECT * FROM TIPOCOMPROBANTE ";
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    // Opens the connection only if it is closed, then runs the unfiltered select.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA, con); SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codCOMPROBANTE"].ToString().Trim();
                        COD_OBJ[1] = dr["numTIPOCOMPRO"].ToString().Trim();
                        COD_OBJ[2] = dr["desCOMPROBANTE"].ToString().Trim();
                        COD_OBJ[3] = dr["fecgra"].ToString().Trim();

                        // The same '-' substitution keeps the '*' and '?' delimiters unambiguous
                        // in voucher descriptions.
                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarTipoComprobante_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO

                STR_TIPO_RESPUESTA = "INSERTAR_TIPOCOMPROBANTES";
                // INSERTAR_TIPOCOMPROBANTES sends the full table, and after 500 ms an empty
                // ACTUALIZAR_TIPOCOMPROBANTES reply follows.
                this.ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                //EXCLUSIVO PARA MANTENER RESPONDIDO A STATUS SERVIDOR
                STR_TIPO_RESPUESTA = "ACTUALIZAR_TIPOCOMPROBANTES"; STR_RESPUESTA = ""; this.ResponderDebidamente();
            }
            else
            {
                STR_CONSULTA += "WHERE "; string STR_CONSULTA_NEGADA = STR_CONSULTA, STR_ID_LOCAL = "";
                Dictionary<string, string> PARAMETROS = new Dictionary<string, string>();

                for (int I = 0; I <= STR_CADENA_A_OPERAR.Length - 1; I++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(I, 1) == "*")
                    {
                        string NOMBRE_ID = "@id" + PARAMETROS.Count; PARAMETROS.Add(NOMBRE_ID, STR_ID_LOCAL);
                        // This method writes the column name as codCOMPROBANTE, in the same form
                        // used when reading the row.
                        STR_CONSULTA += "(codCOMPROBANTE = " + NOMBRE_ID + " "; STR_CONSULTA_NEGADA += "codCOMPROBANTE != " + NOMBRE_ID + " AND "; STR_ID_LOCAL = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(I, 1) == "?")
                    {
                        // Timestamp tokens with a PM marker go through CorregirHora_PM before the
                        // suffixes are stripped.
                        if (STR_ID_LOCAL.Contains("pm") || STR_ID_LOCAL.Contains("p.m.") || STR_ID_LOCAL.Contains("PM") || STR_ID_LOCAL.Contains("P.M.")) { CorregirHora_PM(ref STR_ID_LOCAL); }
                        STR_ID_LOCAL = STR_ID_LOCAL.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        // The parameter value is the cleaned timestamp plus ".999". For example,
                        // the token at Count 1 becomes @fec1.
                        string NOMBRE_FEC = "@fec" + PARAMETROS.Count; PARAMETROS.Add(NOMBRE_FEC, STR_ID_LOCAL + ".999");
                        STR_CONSULTA += "AND FECGRA > " + NOMBRE_FEC + ") OR "; STR_ID_LOCAL = "";
                    }
                    else { STR_ID_LOCAL += STR_CADENA_A_OPERAR.Substring(I, 1); }

                    //NO HAY NECESIDAD DE ACTUALIZAR LA FECHA GRA

                    if (STR_CADENA_A_OPERAR.Substring(I, 2) == "?!")
                    {
                        // The closing "?!" removes the trailing "OR " and "AND " so both WHERE
                        // clauses end in a complete condition.
                        STR_CONSULTA = STR_CONSULTA.Substring(0, STR_CONSULTA.Length - 3);
                        STR_CONSULTA_NEGADA = STR_CONSULTA_NEGADA.Substring(0, STR_CONSULTA_NEGADA.Length - 4);
                        break;
                    }
                }
                try
                {
                    // The negated query finds voucher types the caller did not list.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA_NEGADA, con);
                    foreach (KeyValuePair<string, string> PARAM in PARAMETROS) cmd.Parameters.AddWithValue(PARAM.Key, PARAM.Value);
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codCOMPROBANTE"].ToString().Trim();
                        COD_OBJ[1] = dr["numTIPOCOMPRO"].ToString().Trim();
                        COD_OBJ[2] = dr["desCOMPROBANTE"].ToString().Trim();
                        COD_OBJ[3] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    // Failures are logged under this method's name and then swallowed, so the
                    // reply is still sent.
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA_NEGADA, "SincronizarTipoComprobante_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO
                STR_TIPO_RESPUESTA = "INSERTAR_TIPOCOMPROBANTES";
                // The first reply carries the missing voucher types, followed by the 500 ms pause.
                this.ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                try
                {
                    // The second query uses the positive clause with the parameters attached
                    // again, and returns voucher types whose FECGRA is later than the sent value.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA, con);
                    foreach (KeyValuePair<string, string> PARAM in PARAMETROS) cmd.Parameters.AddWithValue(PARAM.Key, PARAM.Value);
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codCOMPROBANTE"].ToString().Trim();
                        COD_OBJ[1] = dr["numTIPOCOMPRO"].ToString().Trim();
                        COD_OBJ[2] = dr["desCOMPROBANTE"].ToString().Trim();
                        COD_OBJ[3] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarTipoComprobante_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO
                STR_TIPO_RESPUESTA = "ACTUALIZAR_TIPOCOMPROBANTES"; //EXCLUSIVO PARA PASAR A STATUS SERVIDOR
                // The final reply sends the changed voucher types as ACTUALIZAR_TIPOCOMPROBANTES.
                this.ResponderDebidamente();
            }
        }

        /// <summary>
        /// La cadena proviene como se muestra... ZZ[codFORCOBRO]***?&********?! Y solo devuelve [AAA]
        /// </summary>
        private void SincronizarTipoFormaCobro_Proceso()
        {
            // The same header handling is used here. If the request has no ']', the string after
            // the first three characters is used as is.
            string Str_Tipo_Trabajo = STR_CADENA_A_OPERAR.Substring(0, 2), Str_Item = "";
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            for (int I = 0; I <= STR_CADENA_A_OPERAR.Length - 1; I++)
                if (STR_CADENA_A_OPERAR.Substring(I, 1) == "]") { Str_Item = STR_CADENA_A_OPERAR.Substring(0, I); STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(I + 1); break; }

            // Works on TIPOFORMACOBRO, where the row fields are codFORCOBRO, numFORCOBRO,
            // desFORCOBRO and FECGRA.
            string STR_CONSULTA = "SELECT * FROM TIPOFORMACOBRO ";
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA, con); SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // Each field is trimmed, and DBNull becomes an empty string through
                        // ToString.
                        COD_OBJ[0] = dr["codFORCOBRO"].ToString().Trim();
                        COD_OBJ[1] = dr["numFORCOBRO"].ToString().Trim();
                        COD_OBJ[2] = dr["desFORCOBRO"].ToString().Trim();
                        COD_OBJ[3] = dr["fecgra"].ToString().Trim();

                        // The four-field layout is the same as for card and voucher types.
                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarTipoFormaCobro_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO

                STR_TIPO_RESPUESTA = "INSERTAR_TIPOFORMACOBROS";
                // INSERTAR_TIPOFORMACOBROS sends every payment-method type, then after 500 ms an
                // empty ACTUALIZAR_TIPOFORMACOBROS reply is sent.
                this.ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                //EXCLUSIVO PARA MANTENER RESPONDIDO A STATUS SERVIDOR
                STR_TIPO_RESPUESTA = "ACTUALIZAR_TIPOFORMACOBROS"; STR_RESPUESTA = ""; this.ResponderDebidamente();
            }
            else
            {
                STR_CONSULTA += "WHERE "; string STR_CONSULTA_NEGADA = STR_CONSULTA, STR_ID_LOCAL = "";
                Dictionary<string, string> PARAMETROS = new Dictionary<string, string>();

                for (int I = 0; I <= STR_CADENA_A_OPERAR.Length - 1; I++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(I, 1) == "*")
                    {
                        string NOMBRE_ID = "@id" + PARAMETROS.Count; PARAMETROS.Add(NOMBRE_ID, STR_ID_LOCAL);
                        // Each code token becomes an @id parameter that is used in both clauses:
                        // an equality with a timestamp in one, and an inequality in the other.
                        STR_CONSULTA += "(CODFORCOBRO = " + NOMBRE_ID + " "; STR_CONSULTA_NEGADA += "CODFORCOBRO != " + NOMBRE_ID + " AND "; STR_ID_LOCAL = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(I, 1) == "?")
                    {
                        // The PM handling and suffix removal are the same as in the other three
                        // methods.
                        if (STR_ID_LOCAL.Contains("pm") || STR_ID_LOCAL.Contains("p.m.") || STR_ID_LOCAL.Contains("PM") || STR_ID_LOCAL.Contains("P.M.")) { CorregirHora_PM(ref STR_ID_LOCAL); }
                        STR_ID_LOCAL = STR_ID_LOCAL.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        // The timestamp parameter takes the next Count suffix and has ".999"
                        // appended.
                        string NOMBRE_FEC = "@fec" + PARAMETROS.Count; PARAMETROS.Add(NOMBRE_FEC, STR_ID_LOCAL + ".999");
                        STR_CONSULTA += "AND FECGRA > " + NOMBRE_FEC + ") OR "; STR_ID_LOCAL = "";
                    }
                    else { STR_ID_LOCAL += STR_CADENA_A_OPERAR.Substring(I, 1); }

                    //NO HAY NECESIDAD DE ACTUALIZAR LA FECHA GRA

                    if (STR_CADENA_A_OPERAR.Substring(I, 2) == "?!")
                    {
                        // Trims the trailing joins once the "?!" terminator is reached.
                        STR_CONSULTA = STR_CONSULTA.Substring(0, STR_CONSULTA.Length - 3);
                        STR_CONSULTA_NEGADA = STR_CONSULTA_NEGADA.Substring(0, STR_CONSULTA_NEGADA.Length - 4);
                        break;
                    }
                }
                try
                {
                    // The negated query returns payment-method types whose code matches none of
                    // those sent.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA_NEGADA, con);
                    foreach (KeyValuePair<string, string> PARAM in PARAMETROS) cmd.Parameters.AddWithValue(PARAM.Key, PARAM.Value);
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codFORCOBRO"].ToString().Trim();
                        COD_OBJ[1] = dr["numFORCOBRO"].ToString().Trim();
                        COD_OBJ[2] = dr["desFORCOBRO"].ToString().Trim();
                        COD_OBJ[3] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    // The log entry records the negated query text.
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA_NEGADA, "SincronizarTipoFormaCobro_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO
                STR_TIPO_RESPUESTA = "INSERTAR_TIPOFORMACOBROS";
                // Missing payment-method types are sent first, then the thread pauses for 500 ms.
                this.ResponderDebidamente();
                System.Threading.Thread.Sleep(500);

                try
                {
                    // The positive query needs its own parameter set on a new command. It returns
                    // sent codes whose FECGRA is later than the given timestamp.
                    String[] COD_OBJ = new string[12]; if (con.State == System.Data.ConnectionState.Closed) con.Open(); STR_RESPUESTA = ""; SqlCommand cmd = new SqlCommand(STR_CONSULTA, con);
                    foreach (KeyValuePair<string, string> PARAM in PARAMETROS) cmd.Parameters.AddWithValue(PARAM.Key, PARAM.Value);
                    SqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        COD_OBJ[0] = dr["codFORCOBRO"].ToString().Trim();
                        COD_OBJ[1] = dr["numFORCOBRO"].ToString().Trim();
                        COD_OBJ[2] = dr["desFORCOBRO"].ToString().Trim();
                        COD_OBJ[3] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA += COD_OBJ[0].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[1].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[2].Replace("*", "-").Replace("?", "-") + "*" + COD_OBJ[3].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    dr.Close(); con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarTipoFormaCobro_Proceso()");
                    Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                //ENVIA A LA TAREA QUE RESPONDA EL MASIVO ENTENDIDO
                STR_TIPO_RESPUESTA = "ACTUALIZAR_TIPOFORMACOBROS"; //EXCLUSIVO PARA PASAR A STATUS SERVIDOR
                // ACTUALIZAR_TIPOFORMACOBROS sends the changed rows, and with it the request is
                // finished.
                this.ResponderDebidamente();
            }
        }
    }
}
