/*
 * Answers a client sync request held in the shared field STR_CADENA_A_OPERAR. It queries CLIENTES
 * over the shared connection con and sends the rows back through ResponderDebidamente. A
 * two-letter header picks the collector or seller column, and the text up to "]" gives that code.
 * A remaining "!" sends all matching clients as an insert batch and then an empty update batch.
 * Otherwise a list of client code and timestamp pairs sends unlisted clients as inserts and listed
 * clients changed after their timestamp as updates. AgregarParametros binds the collected
 * parameters to each command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net.Sockets;

namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {
    /// <summary>
    /// The method overwrites STR_CADENA_A_OPERAR while it parses, so the field no longer holds the
    /// full request afterwards. Example: "CO[12]!" gives header "CO", code "12" and remainder "!".
    /// That takes the branch that sends the clients whose CODCOBRADOR equals "12".
    /// </summary>
    private void SincronizarClientes_Proceso()
        {
            //TENEMOS LA CABECERA (PARA SABER SI ESTA EL CODIGO), SE UTILIZARA EN LOS RELOCALIZADOS
            string STR_CABECERA = STR_CADENA_A_OPERAR.Substring(0, 2);
            //MIRAMOS SI ES COBRADOR O VENDEDOR Y ENCERRAR EN ESA PARTE LA CADENA
            string STR_CODTRANSPORTE = "";
            // The request must be at least three characters long. The header takes the first two,
            // and this step drops the first three so the code starts at index 0.
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);
            // Scans for the first "]". The text before it becomes the code and the text after it
            // becomes the remainder. With no "]" the code stays empty and the remainder is left
            // unchanged.
            for (int p = 0; p <= (STR_CADENA_A_OPERAR.Length) - 1; p++)
            {
                if (STR_CADENA_A_OPERAR.Substring(p, 1) == "]")
                {
                    // In the example "12]!", "]" is found at p = 2, so the code is "12".
                    STR_CODTRANSPORTE = STR_CADENA_A_OPERAR.Substring(0, p);
                    // The remainder in the example becomes "!".
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(p + 1);
                    break;
                }
            }

            // Collects every SQL parameter for this request. The code is added first, so the
            // client and timestamp names built later start numbering at 1.
            List<KeyValuePair<string, string>> LST_PARAMETROS = new List<KeyValuePair<string, string>>();
            LST_PARAMETROS.Add(new KeyValuePair<string, string>("@codtransporte", STR_CODTRANSPORTE));

            // The query text holds only parameter placeholders, so the code and client values
            // never enter the SQL string itself.
            string STR_CONSULTA = "SELECT * FROM CLIENTES WHERE ";
            // Only "CO" and "VE" add a condition, on CODCOBRADOR or CODVENDEDOR respectively. Both
            // compare against the same @codtransporte parameter.
            switch (STR_CABECERA)
            {
                case "CO":
                    STR_CONSULTA += " CODCOBRADOR = @codtransporte ";
                    break;
                case "VE":
                    STR_CONSULTA += " CODVENDEDOR = @codtransporte ";
                    break;
            }
            // The remainder is exactly "!" when no client list follows the code. Any other
            // remainder is parsed below as a list of pairs.
            if (STR_CADENA_A_OPERAR == "!") //CLIENTES SIN MOVIMIENTOS
            {
                //QUIERE DECIR QUE SOLO QUIEREN LOS CLIENTES DEL COBRADOR SIN DISTINGO DE MOVIMIENTOS
                EscribirTXT_titulado("SQL_clientes 0 ", STR_CONSULTA);

                // Opening the connection, reading and building the reply all sit in one try block.
                // A failure part way leaves STR_RESPUESTA with the rows gathered so far, and that
                // text is still sent below.
                try
                {
                    // One buffer of 47 slots is reused for every row. Each row overwrites all 47
                    // slots before they are joined, so no value carries over from the previous
                    // row.
                    string[] vector = new string[47];
                    // Opens the shared connection only when it is closed. It is closed again after
                    // reading and in the catch block, so on these paths it does not stay open
                    // after the read.
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    // Cleared before reading so the reply holds only this query's rows.
                    STR_RESPUESTA = "";
                    // In this branch the command text holds only the code filter, so
                    // @codtransporte is the only parameter it references.
                    SqlCommand cmd = new SqlCommand(STR_CONSULTA, con);
                    AgregarParametros(cmd, LST_PARAMETROS);
                    //dataReader encargaremos de guardar los valores que nos devuelve la consulta
                    SqlDataReader dataReader = cmd.ExecuteReader();
                    // Each row adds one record to the reply. An empty result leaves STR_RESPUESTA
                    // empty, and an empty insert batch is still sent.
                    while (dataReader.Read())
                    {
                        //recojemos los datos que hemos logrado capturar
                        vector[0] = dataReader["codcliente"].ToString().Trim();
                        // The first 28 columns are read without a guard. If one is missing, the
                        // indexer throws and control jumps to the catch block, so the reply ends
                        // at the previous row. DBNull values become empty strings through
                        // ToString.
                        vector[1] = dataReader["codusuario"].ToString().Trim();
                        vector[2] = dataReader["codempresa"].ToString().Trim(); ;
                        vector[3] = dataReader["codplancuenta"].ToString().Trim(); ;
                        vector[4] = dataReader["codzona"].ToString().Trim(); ;
                        vector[5] = dataReader["codcobrador"].ToString().Trim(); ;
                        vector[6] = dataReader["codvendedor"].ToString().Trim(); ;
                        vector[7] = dataReader["codtipocliente"].ToString().Trim(); ;
                        vector[8] = dataReader["numcliente"].ToString().Trim(); ;
                        vector[9] = dataReader["nombre"].ToString().Trim(); ;
                        vector[10] = dataReader["apellido"].ToString().Trim(); ;
                        vector[11] = dataReader["numcedula"].ToString().Trim(); ;
                        vector[12] = dataReader["ruc"].ToString().Trim(); ;
                        vector[13] = dataReader["direccion"].ToString().Trim(); ;
                        vector[14] = dataReader["telefono"].ToString().Trim(); ;
                        vector[15] = dataReader["celular"].ToString().Trim(); ;
                        vector[16] = dataReader["fax"].ToString().Trim(); ;
                        vector[17] = dataReader["email"].ToString().Trim(); ;
                        vector[18] = dataReader["web"].ToString().Trim(); ;
                        // Drops a ",00000" suffix from the credit limit text, so "1500,00000" is
                        // sent as "1500". Other formats pass through unchanged.
                        vector[19] = dataReader["limcredito"].ToString().Trim().Replace(",00000", ""); ;
                        vector[20] = dataReader["fechaingreso"].ToString().Trim(); ;
                        vector[21] = dataReader["fecgra"].ToString().Trim(); ;
                        vector[22] = dataReader["porcentaje"].ToString().Trim(); ;
                        vector[23] = dataReader["observacion"].ToString().Trim(); ;
                        vector[24] = dataReader["diasvencimiento"].ToString().Trim(); ;
                        vector[25] = dataReader["condicionventa"].ToString().Trim(); ;
                        vector[26] = dataReader["direnvio"].ToString().Trim(); ;
                        vector[27] = dataReader["clienteexento"].ToString().Trim(); ;
                        // From here through index 43, each column is read in its own try block. A
                        // column absent from the result yields an empty field instead of aborting
                        // the row, so the row keeps 47 fields either way.
                        try { vector[28] = dataReader["codigocomision"].ToString().Trim(); }
                        catch (Exception) { vector[28] = ""; }
                        try { vector[29] = dataReader["numerotol"].ToString().Trim(); }
                        catch (Exception) { vector[29] = ""; }
                        try { vector[30] = dataReader["codsucursal"].ToString().Trim(); }
                        catch (Exception) { vector[30] = ""; }
                        try { vector[31] = dataReader["fechanacimiento"].ToString().Trim(); }
                        catch (Exception) { vector[31] = ""; }
                        try { vector[32] = dataReader["codejecutivocta"].ToString().Trim(); }
                        catch (Exception) { vector[32] = ""; }
                        try { vector[33] = dataReader["codcircuito"].ToString().Trim(); }
                        catch (Exception) { vector[33] = ""; }
                        try { vector[34] = dataReader["codlista"].ToString().Trim(); }
                        catch (Exception) { vector[34] = ""; }
                        try { vector[35] = dataReader["clienteactivo"].ToString().Trim(); }
                        catch (Exception) { vector[35] = ""; }
                        try { vector[36] = dataReader["codciudad"].ToString().Trim(); }
                        catch (Exception) { vector[36] = ""; }
                        try { vector[37] = dataReader["barrio"].ToString().Trim(); }
                        catch (Exception) { vector[37] = ""; }
                        //NUEVO 21/07/2017, CHOFER, RUTA Y RUBRO
                        try { vector[38] = dataReader["codchofer"].ToString().Trim(); }
                        catch (Exception) { vector[38] = ""; }
                        try { vector[39] = dataReader["codruta"].ToString().Trim(); }
                        catch (Exception) { vector[39] = ""; }
                        try { vector[40] = dataReader["codrubrocliente"].ToString().Trim(); }
                        catch (Exception) { vector[40] = ""; }
                        //29-09-2017 NUEVOS DATOS
                        try { vector[41] = dataReader["tipocliente"].ToString().Trim(); }
                        catch (Exception) { vector[41] = ""; }
                        try { vector[42] = dataReader["mayorista"].ToString().Trim(); }
                        catch (Exception) { vector[42] = ""; }
                        try { vector[43] = dataReader["puntocobranza"].ToString().Trim(); }
                        catch (Exception) { vector[43] = ""; }
                        // The last three columns are read unguarded again, so they must exist for
                        // any row to be sent.
                        vector[44] = dataReader["gps_latitud"].ToString().Trim();
                        vector[45] = dataReader["gps_longitud"].ToString().Trim();
                        vector[46] = dataReader["fecgracenso"].ToString().Trim();

                        // Joins the 47 fields with "*" and ends the row with "?". Any "*" or "?"
                        // inside a value becomes "-" first, so "A*B" arrives as "A-B" and cannot
                        // be read as a separator. For a row whose last three fields were "5",
                        // "Ana" and "", the tail would read "5*Ana*?".
                        STR_RESPUESTA += vector[0].Replace("*", "-").Replace("?", "-") + "*" + vector[1].Replace("*", "-").Replace("?", "-") + "*" + vector[2].Replace("*", "-").Replace("?", "-") + "*" + vector[3].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[4].Replace("*", "-").Replace("?", "-") + "*" + vector[5].Replace("*", "-").Replace("?", "-") + "*" + vector[6].Replace("*", "-").Replace("?", "-") + "*" + vector[7].Replace("*", "-").Replace("?", "-") + "*" + vector[8].Replace("*", "-").Replace("?", "-") + "*" + vector[9].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[10].Replace("*", "-").Replace("?", "-") + "*" + vector[11].Replace("*", "-").Replace("?", "-") + "*" + vector[12].Replace("*", "-").Replace("?", "-") + "*" + vector[13].Replace("*", "-").Replace("?", "-") + "*" + vector[14].Replace("*", "-").Replace("?", "-") + "*" + vector[15].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[16].Replace("*", "-").Replace("?", "-") + "*" + vector[17].Replace("*", "-").Replace("?", "-") + "*" + vector[18].Replace("*", "-").Replace("?", "-") + "*" + vector[19].Replace("*", "-").Replace("?", "-") + "*" + vector[20].Replace("*", "-").Replace("?", "-") + "*" + vector[21].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[22].Replace("*", "-").Replace("?", "-") + "*" + vector[23].Replace("*", "-").Replace("?", "-") + "*" + vector[24].Replace("*", "-").Replace("?", "-") + "*" + vector[25].Replace("*", "-").Replace("?", "-") + "*" + vector[26].Replace("*", "-").Replace("?", "-") + "*" + vector[27].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[28].Replace("*", "-").Replace("?", "-") + "*" + vector[29].Replace("*", "-").Replace("?", "-") + "*" + vector[30].Replace("*", "-").Replace("?", "-") + "*" + vector[31].Replace("*", "-").Replace("?", "-") + "*" + vector[32].Replace("*", "-").Replace("?", "-") + "*" + vector[33].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[34].Replace("*", "-").Replace("?", "-") + "*" + vector[35].Replace("*", "-").Replace("?", "-") + "*" + vector[36].Replace("*", "-").Replace("?", "-") + "*" + vector[37].Replace("*", "-").Replace("?", "-") + "*" + vector[38].Replace("*", "-").Replace("?", "-") + "*" + vector[39].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[40].Replace("*", "-").Replace("?", "-") + "*" + vector[41].Replace("*", "-").Replace("?", "-") + "*" + vector[42].Replace("*", "-").Replace("?", "-") + "*" + vector[43].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[44].Replace("*", "-").Replace("?", "-") + "*" + vector[45].Replace("*", "-").Replace("?", "-") + "*" + vector[46].Replace("*", "-").Replace("?", "-") + "?";
                    }
                    // On success the reader is closed before the connection. The catch block
                    // closes only the connection.
                    dataReader.Close();
                    con.Close();

                }
                catch (Exception ex)
                {
                    // Logs the message, the failing query and the method name. The method then
                    // carries on and sends whatever the reply already holds.
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarClientes_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // In this branch every matching client goes out in the insert batch, whatever its
                // FECGRA value.
                STR_TIPO_RESPUESTA = "INSERTAR_CLIENTES";
                ResponderDebidamente();
                // Blocks the calling thread for 500 milliseconds between the insert send and the
                // update send.
                System.Threading.Thread.Sleep(500);
                // The update batch that follows is sent with an emptied reply, so in this branch
                // it carries no rows.
                STR_TIPO_RESPUESTA = "ACTUALIZAR_CLIENTES";
                STR_RESPUESTA = "";
                ResponderDebidamente();

            }
            else
            {
                //CLIENTES QUE TIENEN MOVIMIENTOS
                //COMPLETAMENTE DIFERENTE AL OTRO CASO
                STR_CONSULTA += " AND ( ";
                // Both queries start from the same code filter and the opened " AND ( ".
                // STR_CONSULTA gathers the listed clients for the update batch. STR_CONSULTA_2
                // gathers the clients missing from the list for the insert batch.
                string STR_CONSULTA_2 = STR_CONSULTA;
                string STR_VECTOR = "";
                // The expected remainder is a client code, "*", a timestamp, "?", repeated, with
                // "!" after the last "?". For example, "5*T1?7*T2?!" holds two pairs: client 5
                // with timestamp T1 and client 7 with timestamp T2.
                for (int p = 0; p <= (STR_CADENA_A_OPERAR.Length) - 1; p++)
                {
                    // A "*" ends a client code. The code is stored under "@cliente" plus the
                    // current list count, and the count grows by one with every added parameter,
                    // so names never repeat. The first pair gets @cliente1 and @fecha2; the second
                    // gets @cliente3 and @fecha4.
                    if (STR_CADENA_A_OPERAR.Substring(p, 1) == "*")
                    {
                        string STR_PARAM_CLIENTE = "@cliente" + LST_PARAMETROS.Count;
                        LST_PARAMETROS.Add(new KeyValuePair<string, string>(STR_PARAM_CLIENTE, STR_VECTOR));
                        // Opens a clause that the matching "?" completes, giving "(CODCLIENTE =
                        // @cliente1  AND FECGRA > @fecha2) OR ".
                        STR_CONSULTA += " (CODCLIENTE = " + STR_PARAM_CLIENTE + " ";
                        // The insert query excludes each listed code instead, chaining the tests
                        // with AND.
                        STR_CONSULTA_2 += " CODCLIENTE != " + STR_PARAM_CLIENTE + " AND ";
                        STR_VECTOR = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(p, 1) == "?")
                    {
                        //07/07/2016 AGREGAMOS QUE SI LLEGA EN FORMATO 12 HS ACTUAL, CORRIJA
                        if (STR_VECTOR.Contains("pm") || STR_VECTOR.Contains("p.m.") || STR_VECTOR.Contains("PM") || STR_VECTOR.Contains("P.M."))
                        {
                            // An afternoon marker in 12-hour form triggers CorregirHora_PM, which
                            // receives STR_VECTOR by reference and may rewrite it. This must run
                            // before the next step strips the markers, because the check depends
                            // on them.
                            CorregirHora_PM(ref STR_VECTOR);
                        }
                        // Removes the am/pm markers that follow a space, in dotted and plain forms
                        // and in both letter cases.
                        STR_VECTOR = STR_VECTOR.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        string STR_PARAM_FECHA = "@fecha" + LST_PARAMETROS.Count;
                        // The timestamp is bound as the cleaned text with ".999" appended.
                        LST_PARAMETROS.Add(new KeyValuePair<string, string>(STR_PARAM_FECHA, STR_VECTOR + ".999"));
                        // Completes the clause opened at the client code. A listed client is
                        // selected only when its FECGRA is later than the timestamp that came with
                        // it.
                        STR_CONSULTA += " AND FECGRA > " + STR_PARAM_FECHA + ") OR ";
                        STR_VECTOR = "";
                    }
                    else
                    {
                        // Any other character belongs to the current code or timestamp being
                        // built.
                        STR_VECTOR += STR_CADENA_A_OPERAR.Substring(p, 1);
                    }

                    // Checked after each character, so it fires at the last pair's "?" once that
                    // pair is stored. The list must end with "?!" for the clauses to be closed.
                    // With one pair, STR_CONSULTA ends in "(CODCLIENTE = @cliente1  AND FECGRA >
                    // @fecha2) )" and STR_CONSULTA_2 ends in "CODCLIENTE != @cliente1 )".
                    if (STR_CADENA_A_OPERAR.Substring(p, 2) == "?!") //NO EXISTE UNO SIGUIENTE
                    {
                        // Three characters remove the "OR " left after the last pair, and ")"
                        // closes the group opened by " AND ( ".
                        STR_CONSULTA = STR_CONSULTA.Substring(0, (STR_CONSULTA.Length) - 3);
                        STR_CONSULTA += ")";
                        // Four characters remove the "AND " left after the last excluded code, and
                        // ")" closes the group.
                        STR_CONSULTA_2 = STR_CONSULTA_2.Substring(0, (STR_CONSULTA_2.Length) - 4);
                        STR_CONSULTA_2 += ")";
                        break;
                    }
                }
                // The insert query runs first. It gets the full parameter list, including the
                // timestamp parameters it does not reference.
                EscribirTXT_titulado("SQL_clientes N ", STR_CONSULTA_2);
                try
                {
                    // Rows are read here just as in the "!" branch, but only for clients matching
                    // the code and missing from the request's list.
                    string[] vector = new string[47];
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    STR_RESPUESTA = "";
                    SqlCommand cmd = new SqlCommand(STR_CONSULTA_2, con);
                    // Binds every collected parameter, in the order the parsing loop added them.
                    AgregarParametros(cmd, LST_PARAMETROS);
                    //dataReader encargaremos de guardar los valores que nos devuelve la consulta
                    SqlDataReader dataReader = cmd.ExecuteReader();
                    // Each matching row adds one "*"-separated, "?"-terminated record to the
                    // insert reply.
                    while (dataReader.Read())
                    {
                        //recojemos los datos que hemos logrado capturar
                        vector[0] = dataReader["codcliente"].ToString().Trim();
                        vector[1] = dataReader["codusuario"].ToString().Trim();
                        vector[2] = dataReader["codempresa"].ToString().Trim(); ;
                        vector[3] = dataReader["codplancuenta"].ToString().Trim(); ;
                        vector[4] = dataReader["codzona"].ToString().Trim(); ;
                        vector[5] = dataReader["codcobrador"].ToString().Trim(); ;
                        vector[6] = dataReader["codvendedor"].ToString().Trim(); ;
                        vector[7] = dataReader["codtipocliente"].ToString().Trim(); ;
                        vector[8] = dataReader["numcliente"].ToString().Trim(); ;
                        vector[9] = dataReader["nombre"].ToString().Trim(); ;
                        vector[10] = dataReader["apellido"].ToString().Trim(); ;
                        vector[11] = dataReader["numcedula"].ToString().Trim(); ;
                        vector[12] = dataReader["ruc"].ToString().Trim(); ;
                        vector[13] = dataReader["direccion"].ToString().Trim(); ;
                        vector[14] = dataReader["telefono"].ToString().Trim(); ;
                        vector[15] = dataReader["celular"].ToString().Trim(); ;
                        vector[16] = dataReader["fax"].ToString().Trim(); ;
                        vector[17] = dataReader["email"].ToString().Trim(); ;
                        vector[18] = dataReader["web"].ToString().Trim(); ;
                        // Credit limits get the same ",00000" trimming as in the "!" branch.
                        vector[19] = dataReader["limcredito"].ToString().Trim().Replace(",00000", ""); ;
                        vector[20] = dataReader["fechaingreso"].ToString().Trim(); ;
                        vector[21] = dataReader["fecgra"].ToString().Trim(); ;
                        vector[22] = dataReader["porcentaje"].ToString().Trim(); ;
                        vector[23] = dataReader["observacion"].ToString().Trim(); ;
                        vector[24] = dataReader["diasvencimiento"].ToString().Trim(); ;
                        vector[25] = dataReader["condicionventa"].ToString().Trim(); ;
                        vector[26] = dataReader["direnvio"].ToString().Trim(); ;
                        vector[27] = dataReader["clienteexento"].ToString().Trim(); ;
                        // As before, the columns through index 43 fall back to an empty field when
                        // they cannot be read.
                        try { vector[28] = dataReader["codigocomision"].ToString().Trim(); }
                        catch (Exception) { vector[28] = ""; }
                        try { vector[29] = dataReader["numerotol"].ToString().Trim(); }
                        catch (Exception) { vector[29] = ""; }
                        try { vector[30] = dataReader["codsucursal"].ToString().Trim(); }
                        catch (Exception) { vector[30] = ""; }
                        try { vector[31] = dataReader["fechanacimiento"].ToString().Trim(); }
                        catch (Exception) { vector[31] = ""; }
                        try { vector[32] = dataReader["codejecutivocta"].ToString().Trim(); }
                        catch (Exception) { vector[32] = ""; }
                        try { vector[33] = dataReader["codcircuito"].ToString().Trim(); }
                        catch (Exception) { vector[33] = ""; }
                        try { vector[34] = dataReader["codlista"].ToString().Trim(); }
                        catch (Exception) { vector[34] = ""; }
                        try { vector[35] = dataReader["clienteactivo"].ToString().Trim(); }
                        catch (Exception) { vector[35] = ""; }
                        try { vector[36] = dataReader["codciudad"].ToString().Trim(); }
                        catch (Exception) { vector[36] = ""; }
                        try { vector[37] = dataReader["barrio"].ToString().Trim(); }
                        catch (Exception) { vector[37] = ""; }
                        //NUEVO 21/07/2017, CHOFER, RUTA Y RUBRO
                        try { vector[38] = dataReader["codchofer"].ToString().Trim(); }
                        catch (Exception) { vector[38] = ""; }
                        try { vector[39] = dataReader["codruta"].ToString().Trim(); }
                        catch (Exception) { vector[39] = ""; }
                        try { vector[40] = dataReader["codrubrocliente"].ToString().Trim(); }
                        catch (Exception) { vector[40] = ""; }
                        //29-09-2017 NUEVOS DATOS
                        try { vector[41] = dataReader["tipocliente"].ToString().Trim(); }
                        catch (Exception) { vector[41] = ""; }
                        try { vector[42] = dataReader["mayorista"].ToString().Trim(); }
                        catch (Exception) { vector[42] = ""; }
                        try { vector[43] = dataReader["puntocobranza"].ToString().Trim(); }
                        catch (Exception) { vector[43] = ""; }
                        vector[44] = dataReader["gps_latitud"].ToString().Trim();
                        vector[45] = dataReader["gps_longitud"].ToString().Trim();
                        vector[46] = dataReader["fecgracenso"].ToString().Trim();

                        // Uses the same 47-field layout and character replacement as the "!"
                        // branch, so both branches produce identical records for the same client.
                        STR_RESPUESTA += vector[0].Replace("*", "-").Replace("?", "-") + "*" + vector[1].Replace("*", "-").Replace("?", "-") + "*" + vector[2].Replace("*", "-").Replace("?", "-") + "*" + vector[3].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[4].Replace("*", "-").Replace("?", "-") + "*" + vector[5].Replace("*", "-").Replace("?", "-") + "*" + vector[6].Replace("*", "-").Replace("?", "-") + "*" + vector[7].Replace("*", "-").Replace("?", "-") + "*" + vector[8].Replace("*", "-").Replace("?", "-") + "*" + vector[9].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[10].Replace("*", "-").Replace("?", "-") + "*" + vector[11].Replace("*", "-").Replace("?", "-") + "*" + vector[12].Replace("*", "-").Replace("?", "-") + "*" + vector[13].Replace("*", "-").Replace("?", "-") + "*" + vector[14].Replace("*", "-").Replace("?", "-") + "*" + vector[15].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[16].Replace("*", "-").Replace("?", "-") + "*" + vector[17].Replace("*", "-").Replace("?", "-") + "*" + vector[18].Replace("*", "-").Replace("?", "-") + "*" + vector[19].Replace("*", "-").Replace("?", "-") + "*" + vector[20].Replace("*", "-").Replace("?", "-") + "*" + vector[21].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[22].Replace("*", "-").Replace("?", "-") + "*" + vector[23].Replace("*", "-").Replace("?", "-") + "*" + vector[24].Replace("*", "-").Replace("?", "-") + "*" + vector[25].Replace("*", "-").Replace("?", "-") + "*" + vector[26].Replace("*", "-").Replace("?", "-") + "*" + vector[27].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[28].Replace("*", "-").Replace("?", "-") + "*" + vector[29].Replace("*", "-").Replace("?", "-") + "*" + vector[30].Replace("*", "-").Replace("?", "-") + "*" + vector[31].Replace("*", "-").Replace("?", "-") + "*" + vector[32].Replace("*", "-").Replace("?", "-") + "*" + vector[33].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[34].Replace("*", "-").Replace("?", "-") + "*" + vector[35].Replace("*", "-").Replace("?", "-") + "*" + vector[36].Replace("*", "-").Replace("?", "-") + "*" + vector[37].Replace("*", "-").Replace("?", "-") + "*" + vector[38].Replace("*", "-").Replace("?", "-") + "*" + vector[39].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[40].Replace("*", "-").Replace("?", "-") + "*" + vector[41].Replace("*", "-").Replace("?", "-") + "*" + vector[42].Replace("*", "-").Replace("?", "-") + "*" + vector[43].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[44].Replace("*", "-").Replace("?", "-") + "*" + vector[45].Replace("*", "-").Replace("?", "-") + "*" + vector[46].Replace("*", "-").Replace("?", "-") + "?";
                    }

                    // Closed only when the read completes. A failure reaches the catch block,
                    // which closes the connection alone.
                    dataReader.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // Logs against the insert query. The insert batch below is still sent with any
                    // rows read before the failure.
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA_2, "SincronizarClientes_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                // Sends the clients missing from the request as the insert batch.
                STR_TIPO_RESPUESTA = "INSERTAR_CLIENTES";
                ResponderDebidamente();
                // Blocks the thread for 500 milliseconds before the update query is run and sent.
                System.Threading.Thread.Sleep(500);

                // The update query runs second. The connection was closed after the insert read
                // and is reopened below.
                EscribirTXT_titulado("SQL_clientes A ", STR_CONSULTA);
                try
                {
                    // Rows are read again in the 47-field layout, now for listed clients whose
                    // FECGRA is later than the timestamp sent with them.
                    string[] vector = new string[47];
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    // Cleared so the update batch does not repeat the insert rows already sent.
                    STR_RESPUESTA = "";
                    // STR_CONSULTA references the code, client and timestamp parameters, all found
                    // in the shared list.
                    SqlCommand cmd = new SqlCommand(STR_CONSULTA, con);
                    AgregarParametros(cmd, LST_PARAMETROS);
                    //dataReader encargaremos de guardar los valores que nos devuelve la consulta
                    SqlDataReader dataReader = cmd.ExecuteReader();
                    // An empty result here means no listed client changed after its timestamp, and
                    // an empty update batch is sent.
                    while (dataReader.Read())
                    {
                        //recojemos los datos que hemos logrado capturar
                        vector[0] = dataReader["codcliente"].ToString().Trim();
                        vector[1] = dataReader["codusuario"].ToString().Trim();
                        vector[2] = dataReader["codempresa"].ToString().Trim(); ;
                        vector[3] = dataReader["codplancuenta"].ToString().Trim(); ;
                        vector[4] = dataReader["codzona"].ToString().Trim(); ;
                        vector[5] = dataReader["codcobrador"].ToString().Trim(); ;
                        vector[6] = dataReader["codvendedor"].ToString().Trim(); ;
                        vector[7] = dataReader["codtipocliente"].ToString().Trim(); ;
                        vector[8] = dataReader["numcliente"].ToString().Trim(); ;
                        vector[9] = dataReader["nombre"].ToString().Trim(); ;
                        vector[10] = dataReader["apellido"].ToString().Trim(); ;
                        vector[11] = dataReader["numcedula"].ToString().Trim(); ;
                        vector[12] = dataReader["ruc"].ToString().Trim(); ;
                        vector[13] = dataReader["direccion"].ToString().Trim(); ;
                        vector[14] = dataReader["telefono"].ToString().Trim(); ;
                        vector[15] = dataReader["celular"].ToString().Trim(); ;
                        vector[16] = dataReader["fax"].ToString().Trim(); ;
                        vector[17] = dataReader["email"].ToString().Trim(); ;
                        vector[18] = dataReader["web"].ToString().Trim(); ;
                        // Credit limit trimming matches the other two reads.
                        vector[19] = dataReader["limcredito"].ToString().Trim().Replace(",00000", ""); ;
                        vector[20] = dataReader["fechaingreso"].ToString().Trim(); ;
                        vector[21] = dataReader["fecgra"].ToString().Trim(); ;
                        vector[22] = dataReader["porcentaje"].ToString().Trim(); ;
                        vector[23] = dataReader["observacion"].ToString().Trim(); ;
                        vector[24] = dataReader["diasvencimiento"].ToString().Trim(); ;
                        vector[25] = dataReader["condicionventa"].ToString().Trim(); ;
                        vector[26] = dataReader["direnvio"].ToString().Trim(); ;
                        vector[27] = dataReader["clienteexento"].ToString().Trim(); ;
                        // Missing optional columns again become empty fields, keeping the record
                        // length fixed at 47.
                        try { vector[28] = dataReader["codigocomision"].ToString().Trim(); }
                        catch (Exception) { vector[28] = ""; }
                        try { vector[29] = dataReader["numerotol"].ToString().Trim(); }
                        catch (Exception) { vector[29] = ""; }
                        try { vector[30] = dataReader["codsucursal"].ToString().Trim(); }
                        catch (Exception) { vector[30] = ""; }
                        try { vector[31] = dataReader["fechanacimiento"].ToString().Trim(); }
                        catch (Exception) { vector[31] = ""; }
                        try { vector[32] = dataReader["codejecutivocta"].ToString().Trim(); }
                        catch (Exception) { vector[32] = ""; }
                        try { vector[33] = dataReader["codcircuito"].ToString().Trim(); }
                        catch (Exception) { vector[33] = ""; }
                        try { vector[34] = dataReader["codlista"].ToString().Trim(); }
                        catch (Exception) { vector[34] = ""; }
                        try { vector[35] = dataReader["clienteactivo"].ToString().Trim(); }
                        catch (Exception) { vector[35] = ""; }
                        try { vector[36] = dataReader["codciudad"].ToString().Trim(); }
                        catch (Exception) { vector[36] = ""; }
                        try { vector[37] = dataReader["barrio"].ToString().Trim(); }
                        catch (Exception) { vector[37] = ""; }
                        //NUEVO 21/07/2017, CHOFER, RUTA Y RUBRO
                        try { vector[38] = dataReader["codchofer"].ToString().Trim(); }
                        catch (Exception) { vector[38] = ""; }
                        try { vector[39] = dataReader["codruta"].ToString().Trim(); }
                        catch (Exception) { vector[39] = ""; }
                        try { vector[40] = dataReader["codrubrocliente"].ToString().Trim(); }
                        catch (Exception) { vector[40] = ""; }
                        //29-09-2017 NUEVOS DATOS
                        try { vector[41] = dataReader["tipocliente"].ToString().Trim(); }
                        catch (Exception) { vector[41] = ""; }
                        try { vector[42] = dataReader["mayorista"].ToString().Trim(); }
                        catch (Exception) { vector[42] = ""; }
                        try { vector[43] = dataReader["puntocobranza"].ToString().Trim(); }
                        catch (Exception) { vector[43] = ""; }
                        vector[44] = dataReader["gps_latitud"].ToString().Trim();
                        vector[45] = dataReader["gps_longitud"].ToString().Trim();
                        vector[46] = dataReader["fecgracenso"].ToString().Trim();

                        // Records for the update batch use the same separators, so the receiver
                        // can split both batches the same way.
                        STR_RESPUESTA += vector[0].Replace("*", "-").Replace("?", "-") + "*" + vector[1].Replace("*", "-").Replace("?", "-") + "*" + vector[2].Replace("*", "-").Replace("?", "-") + "*" + vector[3].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[4].Replace("*", "-").Replace("?", "-") + "*" + vector[5].Replace("*", "-").Replace("?", "-") + "*" + vector[6].Replace("*", "-").Replace("?", "-") + "*" + vector[7].Replace("*", "-").Replace("?", "-") + "*" + vector[8].Replace("*", "-").Replace("?", "-") + "*" + vector[9].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[10].Replace("*", "-").Replace("?", "-") + "*" + vector[11].Replace("*", "-").Replace("?", "-") + "*" + vector[12].Replace("*", "-").Replace("?", "-") + "*" + vector[13].Replace("*", "-").Replace("?", "-") + "*" + vector[14].Replace("*", "-").Replace("?", "-") + "*" + vector[15].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[16].Replace("*", "-").Replace("?", "-") + "*" + vector[17].Replace("*", "-").Replace("?", "-") + "*" + vector[18].Replace("*", "-").Replace("?", "-") + "*" + vector[19].Replace("*", "-").Replace("?", "-") + "*" + vector[20].Replace("*", "-").Replace("?", "-") + "*" + vector[21].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[22].Replace("*", "-").Replace("?", "-") + "*" + vector[23].Replace("*", "-").Replace("?", "-") + "*" + vector[24].Replace("*", "-").Replace("?", "-") + "*" + vector[25].Replace("*", "-").Replace("?", "-") + "*" + vector[26].Replace("*", "-").Replace("?", "-") + "*" + vector[27].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[28].Replace("*", "-").Replace("?", "-") + "*" + vector[29].Replace("*", "-").Replace("?", "-") + "*" + vector[30].Replace("*", "-").Replace("?", "-") + "*" + vector[31].Replace("*", "-").Replace("?", "-") + "*" + vector[32].Replace("*", "-").Replace("?", "-") + "*" + vector[33].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[34].Replace("*", "-").Replace("?", "-") + "*" + vector[35].Replace("*", "-").Replace("?", "-") + "*" + vector[36].Replace("*", "-").Replace("?", "-") + "*" + vector[37].Replace("*", "-").Replace("?", "-") + "*" + vector[38].Replace("*", "-").Replace("?", "-") + "*" + vector[39].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[40].Replace("*", "-").Replace("?", "-") + "*" + vector[41].Replace("*", "-").Replace("?", "-") + "*" + vector[42].Replace("*", "-").Replace("?", "-") + "*" + vector[43].Replace("*", "-").Replace("?", "-") + "*"
                                        + vector[44].Replace("*", "-").Replace("?", "-") + "*" + vector[45].Replace("*", "-").Replace("?", "-") + "*" + vector[46].Replace("*", "-").Replace("?", "-") + "?";
                    }

                    // Closed on success. The catch block closes the connection if the read fails.
                    dataReader.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // Logs against the update query. The update batch is still sent afterwards
                    // with any rows read before the failure.
                    EscribirTXT_titulado3("ERROR_", ex.Message, STR_CONSULTA, "SincronizarClientes_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // Unlike the "!" branch, STR_RESPUESTA is not cleared here, so the update batch
                // carries the rows read just above.
                STR_TIPO_RESPUESTA = "ACTUALIZAR_CLIENTES";
                ResponderDebidamente();
            }

        }

        /// <summary>
        /// Adds each name and value from the list to the command's parameter collection, in list
        /// order. With AddWithValue and string values, every value, timestamps included, is bound
        /// as text. Any conversion to the column types happens on the server when the query
        /// compares them.
        /// </summary>
        private void AgregarParametros(SqlCommand cmd, List<KeyValuePair<string, string>> LST_PARAMETROS)
        {
            // An empty list adds nothing. Names must stay unique within the list, and the
            // count-based naming in the parsing loop ensures that.
            foreach (KeyValuePair<string, string> PARAMETRO in LST_PARAMETROS)
            {
                cmd.Parameters.AddWithValue(PARAMETRO.Key, PARAMETRO.Value);
            }
        }
    }
}
