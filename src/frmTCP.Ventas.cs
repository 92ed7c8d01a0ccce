/*
 * Reads the sales text sent over the socket by the mobile app, writes it into the VENTAS and
 * VENTASDETALLE tables, and replies with the sale numbers it accepted. SincronizarVentas_Proceso
 * walks STR_CADENA_A_OPERAR one character at a time: '¿' picks header or detail mode, '*' closes a
 * field into the leerlinea array, '?' closes a record and runs its SQL, and '!-' ends the packet.
 * A header must come before its details, because details are written only when primeraVentaExitosa
 * is set and are attached to CODVENTA_AVENDER, the code of the last header inserted. The shared
 * connection con is opened and closed around each record. ActualizarPrecioEnCabeceraVenta runs for
 * the current sale when the next header starts, when a sale is split, and when the packet ends,
 * and the reply goes out through STR_RESPUESTA, STR_TIPO_RESPUESTA and ResponderDebidamente.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;
using TCP___Dalnolix.Properties;
using System.Data;
using System.Data.SqlClient;

namespace TCP___Dalnolix
{
    partial class frmTCP
    {
        #region "PROCESAR DATOS RECIBIDOS Y RESPONDER PARA VENTAS"


        /// <summary>
        /// Single pass over the received text. It replies only when it meets '!-', so a packet
        /// without that marker is stored but never answered.
        /// </summary>
        void SincronizarVentas_Proceso()
        {
            // val collects the characters of the field being read. It is emptied each time a '*'
            // moves it into leerlinea.
            string val = "";
            // respuesta collects each accepted sale number followed by '*', for example "F1*F2*",
            // and becomes the reply text.
            string respuesta = "";
            // Set only after a header is newly inserted. A duplicate, failed or thrown header
            // clears it, so the detail records that follow that header are skipped.
            bool primeraVentaExitosa = false;
            // linea is the 1-based slot in leerlinea that the next field goes into. Header records
            // use slots 1 to 10 and detail records use slots 1 to 4.
            int linea = 1;
            // Counts the detail rows inserted under the current sale. It is reset on each header
            // and when it reaches 9999.
            int cntRegistros = 0;
            // Slot 0 is never written. A detail record overwrites only slots 1 to 4, so slots 5 to
            // 10 keep the last header's values, which the sale-split code reads.
            string[] leerlinea = new string[11];

            // Code of the VENTAS row that details are attached to. It is 0 until the first header
            // is inserted, which is why each ActualizarPrecioEnCabeceraVenta call checks it first.
            int CODVENTA_AVENDER = 0;
            // 0 while reading a header record and 1 while reading a detail record, chosen by the
            // character after '¿'.
            int tipoRegistro = 0;



            // Each branch tests the current character, and any character that is not a marker is
            // appended to val, so the marker characters cannot appear inside a field value.
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                // '¡' is skipped with no effect.
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "¡")
                {
                    //fin del paquete, porque en lo programado todos 
                    //los paquetes terminan con este caracter ":*:¡:"

                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "¿")
                {
                    //indica si lo que sigue es la cabecera de una venta ("¿1")
                    //o el detalle de la misma.

                    if (STR_CADENA_A_OPERAR.Substring(i + 1, 1) == "1")
                    { tipoRegistro = 0; if (CODVENTA_AVENDER != 0) { ActualizarPrecioEnCabeceraVenta(CODVENTA_AVENDER); } }
                    else
                    { tipoRegistro = 1; }

                    // Skips the character after '¿', which only selects the record type. When a
                    // new header starts, the previous sale is first passed to
                    // ActualizarPrecioEnCabeceraVenta.
                    i++;
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                {
                    //busco campo por campo, para ello tengo como finalizador de 
                    //cada campo en la estructura socket el caracter "*"  
                    if (tipoRegistro == 0)
                    {
                        // Header fields go into consecutive slots: for "¿1A*B*C*D*E*F*G*H*I*J*?"
                        // the cases store A in slot 1 through J in slot 10, and then linea returns
                        // to 1.
                        switch (linea)
                        {
                            case 1:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[1] = val;
                                //limpio la variable
                                val = "";
                                break;
                            case 2:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[2] = val;
                                //limpio la variable
                                val = "";
                                break;
                            case 3:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[3] = val;
                                //limpio la variable
                                val = "";
                                break;
                            case 4:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[4] = val;
                                //limpio la variable
                                val = "";
                                break;

                            case 5:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[5] = val;
                                //limpio la variable
                                val = "";
                                break;
                            // Slots 6 and 7 drop any "a.m." or "p.m." text. Slot 6 is later
                            // written as GPS_LONGITUD and slot 7 as the timestamp and date source.
                            case 6:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[6] = val.Replace("p.m.", "").Replace("a.m.", "");
                                //limpio la variable
                                val = "";
                                break;
                            case 7:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[7] = val.Replace("p.m.", "").Replace("a.m.", "");
                                //limpio la variable
                                val = "";
                                break;
                            case 8:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[8] = val;
                                //limpio la variable
                                val = "";
                                break;
                            case 9:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[9] = val;
                                //limpio la variable
                                val = "";

                                // A header may end after nine fields. When this '*' is directly
                                // followed by '?', slot 10 is set to empty and linea is reset, so
                                // NROTIMBRADO is bound as an empty string.
                                if (STR_CADENA_A_OPERAR.Substring(i, 2) == "*?")
                                {
                                    linea = 1;
                                    leerlinea[10] = "";
                                }
                                break;
                            // Tenth header field. linea goes back to 1 so the next record starts
                            // at slot 1.
                            case 10:
                                linea = 1;
                                //paso los datos a la posicion de mi array
                                leerlinea[10] = val;
                                //limpio la variable
                                val = "";


                                break;


                        }
                    }
                    else
                    {
                        // Detail fields: as the detail SQL uses them, slot 2 is the product code,
                        // slot 3 the price and slot 4 the quantity. After the fourth field linea
                        // returns to 1.
                        switch (linea)
                        {
                            case 1:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[1] = val;
                                //limpio la variable
                                val = "";
                                break;
                            case 2:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[2] = val;
                                //limpio la variable
                                val = "";
                                break;
                            case 3:
                                linea++;
                                //paso los datos a la posicion de mi array
                                leerlinea[3] = val;
                                //limpio la variable
                                val = "";
                                break;
                            case 4:
                                linea = 1;
                                //paso los datos a la posicion de mi array
                                leerlinea[4] = val;
                                //limpio la variable
                                val = "";
                                break;

                        }
                    }
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                {
                    //significa que la recepcion paquete es un registro 
                    //que finaliza. Por ende se procesa la operacion en la
                    //BD local
                    if (tipoRegistro == 0)
                    {
                        //busco en la tabla ventas si existe este registro  "registro: CODVENDEDOR, CODCLIENTE, NUMFACTURA, FECHA"
                        string sql_INSERTCABECERA = "";
                        // Duplicate check: a sale counts as already present when seller, client,
                        // sale number and the first 10 characters of slot 7 all match.
                        string sql_SELECTCABECERA = "";
                        sql_SELECTCABECERA = "select CODVENTA from VENTAS where CODVENDEDOR = @2 and CODCLIENTE = @3 and NUMVENTA = @1 and FECHAVENTA = @7 ";
                        // This runs before the try block, so a slot 7 that is null or shorter than
                        // 10 characters throws out of the method instead of being logged.
                        string fechaCabecera = leerlinea[7].Substring(0, 10);

                        try
                        {

                            // con is shared by every record. It is opened here only when closed,
                            // and the finally block closes it again after the record.
                            if (con.State == ConnectionState.Closed)
                            {
                                con.Open();
                            }

                            SqlCommand cmdS_CABECERA = new SqlCommand(sql_SELECTCABECERA, con);
                            // Seller, client and sale number come from slots 2, 3 and 1. A null
                            // slot is bound as an empty string.
                            cmdS_CABECERA.Parameters.AddWithValue("@2", leerlinea[2] ?? "");
                            cmdS_CABECERA.Parameters.AddWithValue("@3", leerlinea[3] ?? "");
                            cmdS_CABECERA.Parameters.AddWithValue("@1", leerlinea[1] ?? "");
                            cmdS_CABECERA.Parameters.AddWithValue("@7", fechaCabecera);
                            SqlDataReader registroA_S_CABECERA = cmdS_CABECERA.ExecuteReader();

                            // A sale already in the table is still echoed in respuesta, like a new
                            // one. primeraVentaExitosa is cleared so that its details are not
                            // inserted again.
                            if (registroA_S_CABECERA.HasRows)
                            {
                                //si existe ya no hago nada, porque ese registro ya esta en la BD
                                //por lo que no podria ingresar el mismo y se procederia a dar error.
                                //SE COPIA el H0+ la facura para devolver la respuesta al celu
                                respuesta = respuesta + leerlinea[1] + "*";
                                primeraVentaExitosa = false;
                                registroA_S_CABECERA.Close();
                            }
                            else
                            {
                                // The reader is closed before the next commands run on the same
                                // connection, because a SqlConnection without multiple active
                                // result sets allows only one open reader.
                                registroA_S_CABECERA.Close();



                                //Parche Actualizacion de LAT y LAT en CLIENTE
                                string sql_consulta = "select count(CODCLIENTE) from CLIENTES where GPS_LATITUD is null and GPS_LONGITUD is null and codcliente = @3";
                                // Counts the client only when both GPS columns are null. The
                                // sale's coordinates therefore fill them once and never replace
                                // existing values.
                                SqlCommand cmdConsultaGPS = new SqlCommand(sql_consulta, con);
                                cmdConsultaGPS.Parameters.AddWithValue("@3", leerlinea[3] ?? "");
                                // The count is compared as text. Any value other than "0" or empty
                                // means the client still has no coordinates.
                                string numero = Convert.ToString(cmdConsultaGPS.ExecuteScalar());
                                if (numero != "0" && numero != "")
                                {
                                    // Slots 5 and 6 become the client's coordinates, and slot 7
                                    // becomes FECGRACENSO.
                                    string sql_act = "update clientes set GPS_LATITUD = @5, GPS_LONGITUD = @6, FECGRACENSO = @7 where codcliente = @3";
                                    SqlCommand cmdActGPS = new SqlCommand(sql_act, con);
                                    cmdActGPS.Parameters.AddWithValue("@3", leerlinea[3] ?? "");
                                    cmdActGPS.Parameters.AddWithValue("@5", leerlinea[5]);
                                    cmdActGPS.Parameters.AddWithValue("@6", leerlinea[6]);
                                    cmdActGPS.Parameters.AddWithValue("@7", leerlinea[7]);

                                    cmdActGPS.ExecuteNonQuery();
                                }


                                //si no existe el registro se dispone a grabar el mismo 
                                string CODVENTA = "";
                                // One batch does the whole insert. It takes MAX(codventa)+1 as the
                                // new code, reads the latest sale factor for currency 2, and
                                // copies route, price list and driver from the client. It takes
                                // the branch code from SUCURSAL using the number in slot 9,
                                // inserts the header with zero totals, and returns the new code
                                // through the trailing select. A client or branch that is not
                                // found leaves those columns NULL.
                                sql_INSERTCABECERA = "declare " +
                                 " @CODIGO as numeric, " +
                                 "@COTIZ2 as numeric, " +
                                 "@CODRUTA as numeric, " +
                                 "@CODSUCURSAL as numeric, " +
                                 "@CODLISTA as numeric, " +
                                 "@CODCHOFER as numeric " +
                                 "set @CODIGO = (select isnull(MAX(codventa),0)+1 from VENTAS) " +

                            " set @COTIZ2 = (SELECT TOP(1) FACTORVENTA FROM COTIZACION WHERE CODMONEDA = 2 ORDER BY FECGRA DESC) " +
                            "set @CODRUTA = (SELECT CODRUTA FROM CLIENTES WHERE CODCLIENTE = @3 ) " +
                            "set @CODLISTA = (SELECT CODLISTA FROM CLIENTES WHERE CODCLIENTE = @3 ) " +
                            "set @CODCHOFER = (SELECT CODCHOFER FROM CLIENTES WHERE CODCLIENTE = @3 ) " +
                            "set @CODSUCURSAL = (SELECT CODSUCURSAL FROM SUCURSAL WHERE NUMSUCURSAL = @S ) " +
                             "insert into VENTAS(" +
                                                "CODVENTA, " +
                                                "CODMONEDA, " +
                                                "CODVENDEDOR, " +
                                                "CODCOMPROBANTE, " +
                                                "CODCLIENTE, " +
                                                "CODSUCURSAL, " +
                                                "CODUSUARIO, " +
                                                "CODEMPRESA, " +
                                                "NUMVENTA, " +
                                                "FECHAVENTA, " +
                                                "PORCENTAJEDESCUENTO, " +
                                                "TOTALEXENTA, " +
                                                "TOTALGRAVADA, " +
                                                "TOTALIVA, " +
                                                "TOTALDESCUENTO, " +
                                                "COTIZACION1, " +
                                                "COTIZACION2, " +
                                                "MODALIDADPAGO, " +
                                                "FECGRA, " +
                                                "FECHAENVIO, " +
                                                "ESTADO, " +
                                                "TIPOVENTA, " +
                                                "TIPOPRECIO, " +
                                                "COMISIONPROFESIONAL, " +
                                                "CODRUTA, " +
                                                "GPS_LATITUD, " +
                                                "GPS_LONGITUD, " +
                                                "codlista, " +
                                                "codchofer, " +
                                                "codcondicion, " +
                                                "NROTIMBRADO) " +
                                                "values (" +
                                                "@CODIGO, " +
                                                "1, " +
                                                "@2, " +
                                                "2, " +
                                                "@3, " +
                                                "@CODSUCURSAL, "+
                                                "1, " +
                                                "1, " +
                                                "@8, " +
                                                "@fv, " +
                                                "0, " +
                                                "0, " +
                                                "0, " +
                                                "0, " +
                                                "0, " +
                                                "1, " +
                                                "@COTIZ2, " +
                                                "@9, " +
                                                "@7, " +
                                                "GETDATE(), " +
                                                "0, " +
                                                "2, " +
                                                "0, " +
                                                "0, " +
                                                "@CODRUTA, " +
                                                "@5, " +
                                                "@6, " +
                                                "@CODLISTA, " +
                                                "@CODCHOFER, " +
                                                "@cond, " +
                                                "@t) " +
                                                " select @CODIGO as CODVENTA ";

                                // @cond is replaced as text, not bound. A slot 8 equal to "0"
                                // gives codcondicion 2 and any other value gives 1. Slot 8 is also
                                // bound through @9 to MODALIDADPAGO.
                                if (leerlinea[8] == "0")
                                    sql_INSERTCABECERA = sql_INSERTCABECERA.Replace("@cond", "2");
                                else
                                    sql_INSERTCABECERA = sql_INSERTCABECERA.Replace("@cond", "1");




                                SqlCommand cmdiS_CABECERA = new SqlCommand(sql_INSERTCABECERA, con);
                                // Slot 1 goes to NUMVENTA through @8, the same value that the
                                // duplicate check compares.
                                cmdiS_CABECERA.Parameters.AddWithValue("@8", leerlinea[1] ?? "");
                                cmdiS_CABECERA.Parameters.AddWithValue("@2", leerlinea[2] ?? "");
                                cmdiS_CABECERA.Parameters.AddWithValue("@3", leerlinea[3] ?? "");
                                cmdiS_CABECERA.Parameters.AddWithValue("@4", leerlinea[4].Replace(",", "."));
                                cmdiS_CABECERA.Parameters.AddWithValue("@5", leerlinea[5] ?? "");
                                cmdiS_CABECERA.Parameters.AddWithValue("@6", leerlinea[6] ?? "");
                                cmdiS_CABECERA.Parameters.AddWithValue("@7", leerlinea[7]);
                                // FECHAVENTA gets the first 10 characters of slot 7 plus "
                                // 00:00:00", while FECGRA gets the full slot 7 through @7.
                                cmdiS_CABECERA.Parameters.AddWithValue("@fv", leerlinea[7].Substring(0, 10) + " 00:00:00");
                                cmdiS_CABECERA.Parameters.AddWithValue("@9", leerlinea[8] ?? "");
                                cmdiS_CABECERA.Parameters.AddWithValue("@S", leerlinea[9] ?? "");
                                cmdiS_CABECERA.Parameters.AddWithValue("@t", leerlinea[10] ?? "");
                                // The SET and INSERT statements return no result set, so this
                                // reader's rows come only from the trailing select of @CODIGO.
                                SqlDataReader registroA_iS_CABECERA = cmdiS_CABECERA.ExecuteReader();
                                if (registroA_iS_CABECERA.HasRows)
                                {
                                    // Keeps the new code for the detail records that follow and
                                    // marks the header as inserted. The sale number is added to
                                    // respuesta for the reply.
                                    while (registroA_iS_CABECERA.Read())
                                    {
                                        CODVENTA = registroA_iS_CABECERA["CODVENTA"].ToString();
                                        //SE COPIA el H0+ la facura para devolver la respuesta al celu
                                        respuesta = respuesta  + leerlinea[1] + "*";
                                        CODVENTA_AVENDER = Convert.ToInt32(CODVENTA);
                                        primeraVentaExitosa = true;
                                    }
                                    registroA_iS_CABECERA.Close();


                                }
                                else
                                {
                                    // Logs the batch text through EscribirTXT_titulado3. CODVENTA
                                    // is still empty at this point.
                                    EscribirTXT_titulado3("ERROR_", "no se pudo insertar la cabecera.. (1)" + Environment.NewLine +
                                        "codventa: " + CODVENTA,
                                        sql_INSERTCABECERA, 
                                        "SincronizarVentas_Proceso() ... INSERTAR CABECERA 1");
                                    System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + leerlinea[0] + " " +
                                        leerlinea[1] + " " +
                                        leerlinea[2] + " " +
                                        leerlinea[3] + " " +
                                        leerlinea[4] + " " +
                                        leerlinea[5] + " ");
                                    primeraVentaExitosa = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the lookup, the GPS update or the insert adds nothing
                            // to respuesta for this sale. Its number is left out of the reply, and
                            // its details are skipped.
                            primeraVentaExitosa = false;
                            EscribirTXT_titulado3("ERROR_", ex.Message, sql_SELECTCABECERA + Environment.NewLine +
                                Environment.NewLine + 
                                sql_INSERTCABECERA, 
                                "SincronizarVentas_Proceso()");
                        }
                        finally
                        {
                            // The finally block runs even after an exception, so the next record
                            // reopens the connection.
                            if (con.State == ConnectionState.Open)
                            {
                                con.Close();
                            }
                        }
                        // Each header starts a new count of detail rows toward the 9999 split.
                        cntRegistros = 0;
                    }
                    else
                    {
                        // Details of a header that already existed or failed are dropped with no
                        // log entry.
                        if (primeraVentaExitosa)
                        {
                            // Skips a detail whose product is already on this sale. A product sent
                            // twice for one sale, or a packet sent again, is stored only once.
                            string sql_SELECTDETALLE = "select top 1 CODVENTA from VENTASDETALLE where CODVENTA = @c and CODPRODUCTO = @2 ";
                            // The sale code is pasted into the SQL text as digits rather than
                            // bound; @2 stays a parameter.
                            sql_SELECTDETALLE = sql_SELECTDETALLE.Replace("@c", CODVENTA_AVENDER.ToString());

                            try
                            {

                                if (con.State == ConnectionState.Closed)
                                {
                                    con.Open();
                                }

                                SqlCommand cmdS_DETALLE = new SqlCommand(sql_SELECTDETALLE, con);
                                cmdS_DETALLE.Parameters.AddWithValue("@2", leerlinea[2] ?? "");
                                SqlDataReader registroA_S_DETALLE = cmdS_DETALLE.ExecuteReader();

                                if (registroA_S_DETALLE.HasRows)
                                {
                                    //si existe ya no hago nada, porque ese registro ya esta en la BD
                                    //por lo que no podria ingresar el mismo y se procederia a dar error.
                                    registroA_S_DETALLE.Close();
                                }
                                else
                                {
                                    registroA_S_DETALLE.Close();
                                    //si no existe el registro se dispone a grabar el mismo 
                                    string sql_INSERTDETALLE = "";
                                    // After 9999 detail rows on one sale, the current sale is
                                    // closed out with ActualizarPrecioEnCabeceraVenta and a
                                    // continuation sale is created. The 10000th row and later rows
                                    // go to the new sale. Example: a sale with 10050 lines becomes
                                    // two VENTAS rows with 9999 and 51 details.
                                    if (cntRegistros >= 9999)
                                    {
                                        //SE INCREMENTA AL pagos cuando supera el maximo de la tabla

                                        cntRegistros = 0;
                                        if (CODVENTA_AVENDER != 0) { ActualizarPrecioEnCabeceraVenta(CODVENTA_AVENDER); }
                                        // The new header copies seller, client, coordinates,
                                        // dates, payment mode, exchange rate, price list, driver
                                        // and condition from the sale in CODVENTA_AVENDER, whose
                                        // code is spliced in as text. NUMVENTA is that sale's
                                        // number plus one, or MAX(NUMVENTA)+1 when the number is
                                        // null. Dates are read back as text in styles 103 and 108.
                                        // Unlike a normal header, ESTADO is 1 and CODSUCURSAL is
                                        // the literal 1, and NROTIMBRADO comes from slot 10, which
                                        // still holds the header's value.
                                        string sql_NUEVACABECERA = "declare "+
                                        "@CODIGO as numeric, "+
                                        "@COTIZ2 as numeric, "+
                                        "@CODRUTA as numeric, " +
                                        "@CODVENDEDOR as numeric, @CODCLIENTE as numeric, @GPS_LATITUD as varchar(20), @GPS_LONGITUD as varchar(20), " +
                                        "@FECHAVENTA as varchar(20),@FECGRA as varchar(20),@FECHAENVIO as varchar(20), @MODALIDADPAGO as numeric, " +
                                        "@CODLISTA as numeric, @CODCHOFER as numeric, @CODCONDICION as numeric, @NUMVENTA as varchar(20) " +
                                        " set @CODIGO = (select isnull(MAX(codventa),0)+1 from VENTAS) " +
                                        " set @NUMVENTA = (select isnull(NUMVENTA + 1, " +
                                        "(select isnull(MAX(numventa),0)+1 from VENTAS)" +
                                        ") from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @CODVENDEDOR = (select isnull(CODVENDEDOR, 1) from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @CODCLIENTE = (select isnull(CODCLIENTE, 1) from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @GPS_LATITUD = (select isnull(GPS_LATITUD, '') from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @GPS_LONGITUD = (select isnull(GPS_LONGITUD, '') from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @FECGRA =     (select CONVERT(VARCHAR, FECGRA, 103)     + ' ' + CONVERT(VARCHAR, FECGRA, 108)     from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @FECHAVENTA = (select CONVERT(VARCHAR, FECHAVENTA, 103) + ' ' + CONVERT(VARCHAR, FECHAVENTA, 108) from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @FECHAENVIO = (select CONVERT(VARCHAR, FECHAENVIO, 103) + ' ' + CONVERT(VARCHAR, FECHAENVIO, 108) from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @MODALIDADPAGO = (select isnull(MODALIDADPAGO, 0) from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @COTIZ2 = (select isnull(COTIZACION2, 1) from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) "+
                                        " set @CODRUTA = (SELECT CODRUTA FROM CLIENTES WHERE CODCLIENTE = @CODCLIENTE ) " +
                                        "set @CODLISTA = (select isnull(CODLISTA, 1) from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) "+
                                        " set @CODCHOFER = (select isnull(CODCHOFER, 1) from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +
                                        " set @CODCONDICION = (select isnull(CODCONDICION, 1) from VENTAS where CODVENTA = " + CODVENTA_AVENDER + " ) " +

                                        " insert into VENTAS(" +
                                                            "CODVENTA, " +
                                                            "CODMONEDA, " +
                                                            "CODVENDEDOR, " +
                                                            "CODCOMPROBANTE, " +
                                                            "CODCLIENTE, " +
                                                            "CODSUCURSAL, " +
                                                            "CODUSUARIO, " +
                                                            "CODEMPRESA, " +
                                                            "NUMVENTA, " +
                                                            "FECHAVENTA, " +
                                                            "PORCENTAJEDESCUENTO, " +
                                                            "TOTALEXENTA, " +
                                                            "TOTALGRAVADA, " +
                                                            "TOTALIVA, " +
                                                            "TOTALDESCUENTO, " +
                                                            "COTIZACION1, " +
                                                            "COTIZACION2, " +
                                                            "MODALIDADPAGO, " +
                                                            "FECGRA, " +
                                                            "FECHAENVIO, " +
                                                            "ESTADO, " +
                                                            "TIPOVENTA, " +
                                                            "TIPOPRECIO, " +
                                                            "COMISIONPROFESIONAL, " +
                                                            "CODRUTA, " +
                                                            "GPS_LATITUD, " +
                                                            "GPS_LONGITUD, " +
                                                            "codlista, " +
                                                            "codchofer, " +
                                                            "codcondicion, " +
                                                            "nrotimbrado) " +
                                                            "values (" +
                                                            "@CODIGO, " +
                                                            "1, " +
                                                            "@CODVENDEDOR, " +
                                                            "2, " +
                                                            "@CODCLIENTE, " +
                                                            "1, " +
                                                            "1, " +
                                                            "1, " +
                                                            "@NUMVENTA, " +
                                                            "@FECHAVENTA, " +
                                                            "0, " +
                                                            "0, " +
                                                            "0, " +
                                                            "0, " +
                                                            "0, " +
                                                            "1, " +
                                                            "@COTIZ2, " +
                                                            "@MODALIDADPAGO, " +
                                                            "@FECGRA, " +
                                                            "@FECHAENVIO, " +
                                                            "1, " +
                                                            "2, " +
                                                            "0, " +
                                                            "0, " +
                                                            "@CODRUTA, " +
                                                            "@GPS_LATITUD, " +
                                                            "@GPS_LONGITUD, " +
                                                            "@CODLISTA, " +
                                                            "@CODCHOFER, " +
                                                            "@CODCONDICION, " +
                                                            "@t) ";
                                        SqlCommand cmdiS_NUEVACABECERA = new SqlCommand(sql_NUEVACABECERA, con);
                                        cmdiS_NUEVACABECERA.Parameters.AddWithValue("@t", leerlinea[10] ?? "");
                                        // If the insert reports no rows, CODVENTA_AVENDER keeps
                                        // the old sale and the detail is attached to it.
                                        if (cmdiS_NUEVACABECERA.ExecuteNonQuery() > 0)
                                        {
                                            //buscamos el CODIGO (CODVENTA)
                                            SqlCommand cmdS_NUEVACABECERA = new SqlCommand("SELECT TOP(1) CODVENTA FROM VENTAS WHERE FECGRA = @7 ORDER BY CODVENTA DESC", con);
                                            cmdS_NUEVACABECERA.Parameters.AddWithValue("@7", leerlinea[7] ?? "");
                                            // Finds the new sale as the highest CODVENTA whose
                                            // FECGRA equals slot 7, the original header's
                                            // timestamp. If no row matches, ExecuteScalar returns
                                            // null and Convert.ToInt32 turns it into 0.
                                            CODVENTA_AVENDER =  Convert.ToInt32(cmdS_NUEVACABECERA.ExecuteScalar());
                                        }
                                        else
                                        {
                                            System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + leerlinea[0] + " " +
                                                leerlinea[1] + " " +
                                                leerlinea[2] + " " +
                                                leerlinea[3] + " " +
                                                leerlinea[4] + " " +
                                                leerlinea[5] + " ");
                                        }

                                        // Detail SQL for the first row of a continuation sale. The
                                        // net price is read from the price list of the sale's
                                        // client, not derived from the sent price. totaliva grows
                                        // by round(net × iva / 100 × quantity, 0): net 100, iva 10
                                        // and quantity 3 add 30.
                                        sql_INSERTDETALLE = "declare " +
                                            "@iva numeric, @precioventaneto numeric(18,2), @porcencomi numeric(18,2), @ultimo numeric, @promedio numeric(18,2) " +

                                            "set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @2 ) ) " +
                                            "set @porcencomi = (select porcencomi from productos where codproducto = @2 ) " +
                                            "set @ultimo = (select ultimocosto from productos where codproducto = @2 ) " +
                                            "set @promedio = (select costopp from productos where codproducto = @2 ) " +
                                            "set @precioventaneto = (select precioventa from precio where codproducto = @2 and codlista = (select codlista from clientes where codcliente = (select codcliente from ventas where codventa = @c )) ) " +

                                            "insert into VENTASDETALLE(CODVENTA, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDADVENTA, " +
                                            "codmoneda, iva, precioventaneto, porcencomi, costoultimo, costopromedio, lineanumero, [DESC], " +
                                            "descripcionproducto) " +
                                            "values (@c ,@2 ,@3 ," +
                                            "@3 ,@4, 1, @iva, @precioventaneto, @porcencomi, @ultimo, @promedio, 0, 0, " +
                                            "(select rtrim(desproducto) from productos where codproducto = @2)) " +
                                            "update ventas set totaliva = totaliva + round((((@precioventaneto * @iva)/100) * @4),0) where codventa = @c  ";
                                    }
                                    else
                                    {
                                        // Normal detail SQL, which splits the sent price @3. With
                                        // a non-zero iva, subIVA = price − price / coheficiente
                                        // and the net price is price − subIVA; with iva 0 the net
                                        // price is the sent price. Example: price 110 and
                                        // coheficiente 1.1 give subIVA 10 and net 100, and
                                        // quantity 3 adds 30 to totaliva. The sent price is stored
                                        // as both gross and list price.
                                        sql_INSERTDETALLE = "declare @iva numeric, @subIVA numeric(18,2), @precioventaneto numeric(18,2), @porcencomi numeric(18,2), @ultimo numeric, @promedio numeric(18,2),  @heficiente numeric(18,2) " + Environment.NewLine +
                                            "set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @2 ) ) " + Environment.NewLine +
                                            "set @heficiente = (select coheficiente from iva where codiva = (select codiva from productos where codproducto = @2 ) ) " + Environment.NewLine +
                                            "set @porcencomi = (select porcencomi from productos where codproducto = @2 ) " + Environment.NewLine +
                                            "set @ultimo = (select ultimocosto from productos where codproducto = @2 ) " + Environment.NewLine +
                                            "set @promedio = (select costopp from productos where codproducto = @2 ) " + Environment.NewLine +
                                            "set @subIVA = (select case when @iva =0 then 0 else (@3 - (@3/@heficiente)) end) " + Environment.NewLine +
                                            "set @precioventaneto = (select case when @iva =0 then @3 " + Environment.NewLine +
                                            " else @3 - @subIVA end) " + Environment.NewLine +
                                            "insert into VENTASDETALLE(CODVENTA, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDADVENTA, codmoneda, iva, precioventaneto, porcencomi, costoultimo, costopromedio, lineanumero, [DESC], descripcionproducto) " + Environment.NewLine +
                                            "values (@c ,@2 ,@3 ,@3 ,@4, 1, @iva, @precioventaneto, @porcencomi, @ultimo, @promedio, 0, 0, (select rtrim(desproducto) from productos where codproducto = @2)) " + Environment.NewLine +
                                            "update ventas set totaliva = totaliva + (@subIVA * @4) where codventa = @c  ";
                                    }

                                    // A plain text replace of every "@c" with the sale code, so no
                                    // other name in either detail SQL may begin with "@c". @2, @3
                                    // and @4 stay bound parameters.
                                    sql_INSERTDETALLE = sql_INSERTDETALLE
                                            .Replace("@c", CODVENTA_AVENDER.ToString());

                                    SqlCommand cmdiS_DETALLE = new SqlCommand(sql_INSERTDETALLE, con);
                                    cmdiS_DETALLE.Parameters.AddWithValue("@2", leerlinea[2] ?? "");
                                    cmdiS_DETALLE.Parameters.AddWithValue("@3", leerlinea[3] ?? "");
                                    // The quantity's decimal comma becomes a point before binding,
                                    // so "1,5" is sent as "1.5".
                                    cmdiS_DETALLE.Parameters.AddWithValue("@4", leerlinea[4].Replace(",", "."));

                                    // A zero row count is only written to the debug output. The
                                    // row still counts toward cntRegistros below.
                                    if (cmdiS_DETALLE.ExecuteNonQuery() <= 0)
                                    {
                                        System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + leerlinea[0] + " " +
                                            leerlinea[1] + " " +
                                            leerlinea[2] + " " +
                                            leerlinea[3] + " " +
                                            leerlinea[4] + " " +
                                            leerlinea[5] + " ");
                                    }
                                    // Only inserted rows are counted; skipped duplicates are not.
                                    cntRegistros++;
                                }


                            }
                            catch (Exception ex1)
                            {
                                // Detail errors are logged with the duplicate-check SQL, and the
                                // loop goes on with the next record.
                                EscribirTXT_titulado3("ERROR_", ex1.Message, sql_SELECTDETALLE, "SincronizarVentas_Proceso()");
                            }
                            finally
                            {
                                if (con.State == ConnectionState.Open)
                                {
                                    con.Close();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Substring(i, 2) reads one character ahead. That character exists as long as
                    // the text does not end on a plain field character.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "!-")
                    {
                        // The last sale goes through ActualizarPrecioEnCabeceraVenta before the
                        // reply is built.
                        if (CODVENTA_AVENDER != 0) { ActualizarPrecioEnCabeceraVenta(CODVENTA_AVENDER); }

                        //conclusion: si llego a la es porque termino el bucle o se utilizo "g0"
                        STR_RESPUESTA = respuesta;
                        // Drops the final '*', so "F1*F2*" is sent as "F1*F2". An empty respuesta
                        // is sent as empty.
                        if (STR_RESPUESTA != "")
                        {
                            STR_RESPUESTA = STR_RESPUESTA.Substring(0, STR_RESPUESTA.Length - 1);
                        }
                        // Sets the reply type in the shared field next to STR_RESPUESTA, then
                        // sends the reply through ResponderDebidamente.
                        STR_TIPO_RESPUESTA = "ENVIADOS_VENTAS";
                        ResponderDebidamente();

                        //SE COPIA EL GO FACTURA.1052+*00013741*¡   PORQUE DEVUELVO EL ID PARA QUE LA APP CELU LO BORRE
                        return;
                    }
                    else
                    {
                        // Any other character, including a '!' not followed by '-', belongs to the
                        // current field.
                        val += STR_CADENA_A_OPERAR.Substring(i, 1);
                    }
                }
            }
        }

        #endregion
    }
}
