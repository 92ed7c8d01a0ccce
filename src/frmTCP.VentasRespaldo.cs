/*
 * Parses a marker-delimited text of sale headers and their product lines, held in
 * STR_CADENA_A_OPERAR, and writes them to SQL Server through the form's shared connection con. One
 * loop walks the text a character at a time: "¿" opens a record and picks the header or detail
 * layout, "*" closes a field into arr_campos, "?" closes a record and runs its database work, and
 * "!-" ends the run. Headers go into VENTAS only when no sale with the same seller, client and
 * timestamp exists, and detail lines are written only under a header inserted in this run; each
 * line adds its tax to the header and subtracts stock. At the end marker the last sale is
 * refreshed through ActualizarPrecioEnCabeceraVenta, and the accepted header numbers are sent back
 * via STR_RESPUESTA, STR_TIPO_RESPUESTA and ResponderDebidamente.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Data.SqlClient;

namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {
        /// <summary>
        /// Needs STR_CADENA_A_OPERAR to hold the full text before the call. Each field must end
        /// with "*" before its record's "?", because a "?" acts on whatever arr_campos holds at
        /// that moment. A reply is sent only from the "!-" branch, so text that runs out before
        /// that marker gets no reply.
        /// </summary>
        private void SincronizarVentas_ProcesoBAKCUP()
        {
            // True only while the latest header was inserted in this run. While it is false,
            // detail records are skipped, so lines of an already stored or failed sale are not
            // added.
            bool bln_esnuevo = false;
            // Characters of the field being read; emptied each time a "*" stores it.
            string str_campo = "";
            // Slot n holds field n of the current record. Detail records overwrite only slots 1 to
            // 4, so slots 5 to 9 keep the last header's values, and the continuation header below
            // relies on slot 7.
            string[] arr_campos = new string[10];
            // int_campo is the 1-based number of the next field to close; int_tiporegistro is 0
            // for a header and 1 for a detail line.
            int int_campo = 1, int_tiporegistro = 0;
            // Field 1 of every header found or inserted, each followed by "*", e.g. "101*102*";
            // this becomes the reply.
            string str_exitos = "";
            // int_lineanumero counts detail lines handled under the current header.
            // int_id_guardado is the CODVENTA of the last inserted header; it is 0 until one is
            // saved, and it is pasted into the detail SQL as text.
            int int_lineanumero = 0, int_id_guardado = 0;
            // Examines one character per pass; the "¿" branch also advances i past the type digit.
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                // The "¡" marker carries no data and is dropped so it never reaches a field.
                if(STR_CADENA_A_OPERAR.Substring(i, 1) == "¡")
                {
                    continue;
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "¿")
                {
                    // The character after "¿" gives the record type: "1" starts a header, anything
                    // else a detail line. A new header first refreshes the totals of the
                    // previously saved sale, so that sale is finished before int_id_guardado moves
                    // on.
                    if (STR_CADENA_A_OPERAR.Substring(i + 1, 1) == "1")
                    {
                        int_tiporegistro = 0;
                        // int_id_guardado is 0 before any header is saved in this run, so the
                        // first header has nothing to refresh.
                        if (int_id_guardado != 0)
                        {
                            ActualizarPrecioEnCabeceraVenta(int_id_guardado);
                        }
                    }
                    else
                    {
                        int_tiporegistro = 1;
                    }
                    // Skips the type digit so it is not appended to the first field.
                    i += 1;
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                {
                    // Header records have nine fields and detail records four. Each case stores
                    // the finished field in its slot, and the last case wraps int_campo back to 1
                    // for the next record.
                    if (int_tiporegistro == 0)
                    {
                        // Header layout: field 1 is the sale number, echoed in the reply and
                        // stored as NUMVENTA; 2 is the seller, 3 the client, 5 and 6 the latitude
                        // and longitude, 7 the timestamp, 8 the payment mode and 9 the branch
                        // number. Field 4 is stored but not used below.
                        switch (int_campo)
                        {
                            case 1:
                                int_campo = int_campo + 1;
                                arr_campos[1] = str_campo;
                                str_campo = "";
                                break;
                            case 2:
                                int_campo = int_campo + 1;
                                arr_campos[2] = str_campo;
                                str_campo = "";
                                break;
                            case 3:
                                int_campo = int_campo + 1;
                                arr_campos[3] = str_campo;
                                str_campo = "";
                                break;
                            case 4:
                                int_campo = int_campo + 1;
                                arr_campos[4] = str_campo;
                                str_campo = "";
                                break;
                            case 5:
                                int_campo = int_campo + 1;
                                arr_campos[5] = str_campo;
                                str_campo = "";
                                break;
                            // Fields 6 and 7 lose their "p.m." and "a.m." suffixes before being
                            // stored. A time such as "10:30:00 a.m." becomes "10:30:00 " with its
                            // trailing space kept.
                            case 6:
                                int_campo = int_campo + 1;
                                arr_campos[6] = str_campo.Replace("p.m.", "").Replace("a.m.", "");
                                str_campo = "";
                                break;
                            case 7:
                                int_campo = int_campo + 1;
                                arr_campos[7] = str_campo.Replace("p.m.", "").Replace("a.m.", "");
                                str_campo = "";
                                break;
                            case 8:
                                int_campo = int_campo + 1;
                                arr_campos[8] = str_campo;
                                str_campo = "";
                                break;
                            // Field 9 is the last header field, so the counter restarts at 1.
                            case 9:
                                int_campo = 1;
                                arr_campos[9] = str_campo;
                                str_campo = "";
                                break;
                        }
                    }
                    else
                    {
                        // Detail layout: field 2 is the product code, 3 the price saved as both
                        // gross and list price, and 4 the quantity. Field 1 is read but not used
                        // below.
                        switch (int_campo)
                        {
                            case 1:
                                int_campo = int_campo + 1;
                                arr_campos[1] = str_campo;
                                str_campo = "";
                                break;
                            case 2:
                                int_campo = int_campo + 1;
                                arr_campos[2] = str_campo;
                                str_campo = "";
                                break;
                            case 3:
                                int_campo = int_campo + 1;
                                arr_campos[3] = str_campo;
                                str_campo = "";
                                break;
                            // The fourth field completes a detail line and resets the counter.
                            case 4:
                                int_campo = 1;
                                arr_campos[4] = str_campo;
                                str_campo = "";
                                break;
                        }
                    }
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                {
                    // A "?" closes a record, and the database work runs here with whatever the
                    // fields hold.
                    if (int_tiporegistro == 0)
                    {
                        // Duplicate check: a sale with the same seller (field 2), client (field 3)
                        // and timestamp (field 7) counts as already received.
                        string str_sqlExiste = "select CODVENTA from VENTAS where CODVENDEDOR = @v2 and CODCLIENTE = @v3 and FECHAVENTA = @v7";
                        try
                        {
                            // Each record opens the shared connection if it is closed, and the
                            // finally block closes it again, so con is closed between records.
                            if (con.State == ConnectionState.Closed) { con.Open(); }
                            SqlCommand cmd = new SqlCommand(str_sqlExiste, con);
                            cmd.Parameters.AddWithValue("@v2", arr_campos[2]);
                            cmd.Parameters.AddWithValue("@v3", arr_campos[3]);
                            cmd.Parameters.AddWithValue("@v7", arr_campos[7]);
                            SqlDataReader sdr = cmd.ExecuteReader();
                            // An existing sale is still reported back as accepted via field 1, but
                            // it is not inserted again and its detail lines will be skipped.
                            if (sdr.HasRows)
                            {
                                str_exitos += arr_campos[1] + "*";
                                bln_esnuevo = false;
                                sdr.Close();
                            }
                            else
                            {
                                bln_esnuevo = true;
                                sdr.Close();
                                //'SE GUARDA UBICACION A LA TABLA CLIENTES
                                string str_sqlGps = "select count(CODCLIENTE) from CLIENTES where GPS_LATITUD is null and GPS_LONGITUD is null and codcliente = @v3";
                                SqlCommand cmdGps = new SqlCommand(str_sqlGps, con);
                                cmdGps.Parameters.AddWithValue("@v3", arr_campos[3]);
                                string strSinGPS = Convert.ToString(cmdGps.ExecuteScalar());
                                if (strSinGPS != "0" && strSinGPS != "")
                                {
                                    string str_sqlUbicacion = "update clientes set GPS_LATITUD = @v5, GPS_LONGITUD = @v6, FECGRACENSO = @v7 where codcliente = @v3";
                                    SqlCommand cmdUbicacion = new SqlCommand(str_sqlUbicacion, con);
                                    cmdUbicacion.Parameters.AddWithValue("@v3", arr_campos[3]);
                                    cmdUbicacion.Parameters.AddWithValue("@v5", arr_campos[5]);
                                    cmdUbicacion.Parameters.AddWithValue("@v6", arr_campos[6]);
                                    cmdUbicacion.Parameters.AddWithValue("@v7", arr_campos[7]);
                                    cmdUbicacion.ExecuteNonQuery();
                                }

                                // The batch computes CODVENTA as MAX+1 and takes the second
                                // exchange rate from the newest FACTORVENTA for currency 2. Route,
                                // price list and driver come from the client, and the branch is
                                // looked up by the NUMSUCURSAL in field 9. Totals and ESTADO start
                                // at 0, FECGRA takes the full field 7 timestamp and FECHAENVIO the
                                // server time.
                                string str_sqlCabecera = "declare @CODIGO as numeric, @COTIZ2 as numeric, @CODRUTA as numeric, @CODSUCURSAL as numeric, @CODLISTA as numeric, @CODCHOFER as numeric set @CODIGO = (select isnull(MAX(codventa),0)+1 from VENTAS) set @COTIZ2 = (SELECT TOP(1) FACTORVENTA FROM COTIZACION WHERE CODMONEDA = 2 ORDER BY FECGRA DESC) set @CODRUTA = (SELECT CODRUTA FROM CLIENTES WHERE CODCLIENTE = @v3 ) set @CODLISTA = (SELECT CODLISTA FROM CLIENTES WHERE CODCLIENTE = @v3 ) set @CODCHOFER = (SELECT CODCHOFER FROM CLIENTES WHERE CODCLIENTE = @v3 ) set @CODSUCURSAL = (SELECT CODSUCURSAL FROM SUCURSAL WHERE NUMSUCURSAL = @v9 ) insert into VENTAS(CODVENTA, CODMONEDA, CODVENDEDOR, CODCOMPROBANTE, CODCLIENTE, CODSUCURSAL, CODUSUARIO, CODEMPRESA, NUMVENTA, FECHAVENTA, PORCENTAJEDESCUENTO, TOTALEXENTA, TOTALGRAVADA, TOTALIVA, TOTALDESCUENTO, COTIZACION1, COTIZACION2, MODALIDADPAGO, FECGRA, FECHAENVIO, ESTADO, TIPOVENTA, TIPOPRECIO, COMISIONPROFESIONAL, CODRUTA, GPS_LATITUD, GPS_LONGITUD, codlista, codchofer, codcondicion) values (@CODIGO, 1, @v2, 2, @v3, @CODSUCURSAL, 1, 1, @v1, @vfv, 0, 0, 0, 0, 0, 1, @COTIZ2, @v8, @v7, GETDATE(), 0, 2, 0, 0, @CODRUTA, @v5, @v6, @CODLISTA, @CODCHOFER, @cond) ";
                                // @cond is not a parameter but a literal spliced into the SQL: a
                                // field 8 of "0" gives codcondicion 2, and any other value gives
                                // 1.
                                if (arr_campos[8] == "0") { str_sqlCabecera = str_sqlCabecera.Replace("@cond", "2"); } else { str_sqlCabecera = str_sqlCabecera.Replace("@cond", "1"); }
                                SqlCommand cmd2 = new SqlCommand(str_sqlCabecera, con);
                                cmd2.Parameters.AddWithValue("@v1", arr_campos[1]);
                                cmd2.Parameters.AddWithValue("@v2", arr_campos[2]);
                                cmd2.Parameters.AddWithValue("@v3", arr_campos[3]);
                                cmd2.Parameters.AddWithValue("@v5", arr_campos[5]);
                                cmd2.Parameters.AddWithValue("@v6", arr_campos[6]);
                                cmd2.Parameters.AddWithValue("@v7", arr_campos[7]);
                                // FECHAVENTA keeps only the first ten characters of field 7, the
                                // date part, with the time set to midnight.
                                cmd2.Parameters.AddWithValue("@vfv", arr_campos[7].Substring(0, 10) + " 00:00:00");
                                cmd2.Parameters.AddWithValue("@v8", arr_campos[8]);
                                cmd2.Parameters.AddWithValue("@v9", arr_campos[9]);
                                // On success the header number is reported, and the new CODVENTA
                                // is read back as the highest one whose FECGRA equals field 7,
                                // because the batch computes the id on the server and does not
                                // return it.
                                if (cmd2.ExecuteNonQuery() > 0)
                                {
                                    str_exitos += arr_campos[1] + "*";
                                    SqlCommand cmdCodventa = new SqlCommand("SELECT TOP(1) CODVENTA FROM VENTAS WHERE FECGRA = @vfecha ORDER BY CODVENTA DESC", con);
                                    cmdCodventa.Parameters.AddWithValue("@vfecha", arr_campos[7]);
                                    int_id_guardado = Convert.ToInt32(cmdCodventa.ExecuteScalar());
                                }
                                else
                                {
                                    System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arr_campos[0] + " " + arr_campos[1] + " " + arr_campos[2] + " " + arr_campos[3] + " " + arr_campos[4] + " " + arr_campos[5] + " ");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any database error marks the header as not new, so its detail lines
                            // are skipped, and is logged together with the duplicate-check SQL.
                            bln_esnuevo = false;
                            EscribirTXT_titulado3("ERROR_", ex.Message, str_sqlExiste, "SincronizarVentas_Proceso()");
                        }
                        finally { if (con.State == ConnectionState.Open) { con.Close(); } }
                        // Every header, new or not, restarts the line counter.
                        int_lineanumero = 0;
                    }
                    else
                    {
                        // Detail lines are written only under a header inserted in this run;
                        // otherwise the record is dropped and adds nothing to the reply.
                        if (bln_esnuevo == true)
                        {
                            string str_sqlExiste = "select CODVENTA from VENTASDETALLE where CODVENTA = @c and CODPRODUCTO = @v2 ";
                            // The sale id is spliced into the text rather than passed as a
                            // parameter. A product already present on that sale is skipped.
                            str_sqlExiste = str_sqlExiste.Replace("@c", int_id_guardado.ToString());
                            try
                            {
                                if (con.State == ConnectionState.Closed) { con.Open(); }
                                SqlCommand cmd = new SqlCommand(str_sqlExiste, con);
                                cmd.Parameters.AddWithValue("@v2", arr_campos[2]);
                                SqlDataReader sdr = cmd.ExecuteReader();
                                if (sdr.HasRows)
                                {
                                    sdr.Close();
                                }
                                else
                                {
                                    sdr.Close();
                                    // Once 9999 lines have been handled under one sale, a
                                    // continuation header is created. The current sale is
                                    // refreshed first; then a new VENTAS row copies seller,
                                    // client, GPS, dates, payment mode, exchange rate, price list,
                                    // driver and condition from it, takes a NUMVENTA one higher,
                                    // and gets ESTADO 1 and CODSUCURSAL 1.
                                    if (int_lineanumero >= 9999)
                                    {
                                        int_lineanumero = 0;
                                        if (int_id_guardado != 0)
                                        {
                                            // lanza el metodo que actualiza
                                            ActualizarPrecioEnCabeceraVenta(int_id_guardado);
                                        }
                                        // Dates are rebuilt as text with styles 103 and 108,
                                        // giving dd/mm/yyyy hh:mi:ss, and inserted back into the
                                        // date columns. If the previous NUMVENTA is null, the
                                        // number after the table's maximum NUMVENTA is used.
                                        string sqlCabecera = "declare @CODIGO as numeric, @COTIZ2 as numeric, @CODRUTA as numeric, @CODVENDEDOR as numeric, @CODCLIENTE as numeric, @GPS_LATITUD as varchar(20), @GPS_LONGITUD as varchar(20), @FECHAVENTA as varchar(20),@FECGRA as varchar(20),@FECHAENVIO as varchar(20), @MODALIDADPAGO as numeric, @CODLISTA as numeric, @CODCHOFER as numeric, @CODCONDICION as numeric, @NUMVENTA as varchar(20) " +
                                            " set @CODIGO = (select isnull(MAX(codventa),0)+1 from VENTAS) " +
                                            " set @NUMVENTA = (select isnull(NUMVENTA + 1, (select isnull(MAX(numventa),0)+1 from VENTAS)) from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @CODVENDEDOR = (select isnull(CODVENDEDOR, 1) from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @CODCLIENTE = (select isnull(CODCLIENTE, 1) from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @GPS_LATITUD = (select isnull(GPS_LATITUD, '') from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @GPS_LONGITUD = (select isnull(GPS_LONGITUD, '') from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @FECGRA = " +
                                                "    (select CONVERT(VARCHAR, FECGRA, 103) " +
                                                "    + ' ' + CONVERT(VARCHAR, FECGRA, 108) " +
                                                "    from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @FECHAVENTA = " +
                                                "(select CONVERT(VARCHAR, FECHAVENTA, 103) " +
                                                "+ ' ' + CONVERT(VARCHAR, FECHAVENTA, 108) " +
                                                "from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @FECHAENVIO = " +
                                                "(select CONVERT(VARCHAR, FECHAENVIO, 103) " +
                                                "+ ' ' + CONVERT(VARCHAR, FECHAENVIO, 108) " +
                                                "from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @MODALIDADPAGO = (select isnull(MODALIDADPAGO, 0) from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @COTIZ2 = (select isnull(COTIZACION2, 1) from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @CODRUTA = (SELECT CODRUTA FROM CLIENTES WHERE CODCLIENTE = @CODCLIENTE ) " +
                                            "set @CODLISTA = (select isnull(CODLISTA, 1) from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @CODCHOFER = (select isnull(CODCHOFER, 1) from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " set @CODCONDICION = (select isnull(CODCONDICION, 1) from VENTAS where CODVENTA = " + int_id_guardado + " ) " +
                                            " insert into VENTAS(CODVENTA, CODMONEDA, CODVENDEDOR, CODCOMPROBANTE, CODCLIENTE, CODSUCURSAL, CODUSUARIO, CODEMPRESA, NUMVENTA, FECHAVENTA, PORCENTAJEDESCUENTO, TOTALEXENTA, TOTALGRAVADA, TOTALIVA, TOTALDESCUENTO, COTIZACION1, COTIZACION2, MODALIDADPAGO, FECGRA, FECHAENVIO, ESTADO, TIPOVENTA, TIPOPRECIO, COMISIONPROFESIONAL, CODRUTA, GPS_LATITUD, GPS_LONGITUD, codlista, codchofer, codcondicion) " +
                                                "values (@CODIGO, 1, @CODVENDEDOR, 2, @CODCLIENTE, 1, 1, 1, @NUMVENTA, @FECHAVENTA, 0, 0, 0, 0, 0, 1, @COTIZ2, @MODALIDADPAGO, @FECGRA, @FECHAENVIO, 1, 2, 0, 0, @CODRUTA, @GPS_LATITUD, @GPS_LONGITUD, @CODLISTA, @CODCHOFER, @CODCONDICION) ";
                                            SqlCommand cmd2 = new SqlCommand(sqlCabecera, con);
                                            if (cmd2.ExecuteNonQuery() > 0)
                                            {
                                                // Field 7 still holds the header's timestamp here,
                                                // so this picks the newest sale whose FECGRA equals
                                                // that value.
                                                SqlCommand cmdCodventa = new SqlCommand("SELECT TOP(1) CODVENTA FROM VENTAS WHERE FECGRA = @vfecha ORDER BY CODVENTA DESC", con);
                                                cmdCodventa.Parameters.AddWithValue("@vfecha", arr_campos[7]);
                                                int_id_guardado = Convert.ToInt32(cmdCodventa.ExecuteScalar());
                                            }
                                            else
                                            {
                                                System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arr_campos[0] + " " + arr_campos[1] + " " + arr_campos[2] + " " + arr_campos[3] + " " + arr_campos[4] + " " + arr_campos[5] + " ");
                                            }
                                            // Per-line SQL: the VAT percentage, commission and
                                            // costs come from the product, the net price from the
                                            // PRECIO row for the product in the client's price
                                            // list, and the line is inserted with lineanumero 0.
                                            // The same batch adds this line's VAT to the header:
                                            // with net price 1000, VAT 10 and quantity 2.5,
                                            // totaliva grows by round(100 * 2.5, 0) = 250.
                                            string str_sqlDetalle = "declare @iva numeric, @precioventaneto numeric(18,2), @porcencomi numeric(18,2), @ultimo numeric, @promedio numeric(18,2) " +
                                                "set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @v2 ) ) " +
                                                "set @porcencomi = (select porcencomi from productos where codproducto = @v2 ) " +
                                                "set @ultimo = (select ultimocosto from productos where codproducto = @v2 ) " +
                                                "set @promedio = (select costopp from productos where codproducto = @v2 ) " +
                                                "set @precioventaneto = (select precioventa from precio where codproducto = @v2 and codlista = (select codlista from clientes where codcliente = (select codcliente from ventas where codventa = @c )) ) " +
                                                "insert into VENTASDETALLE(CODVENTA, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDADVENTA, codmoneda, iva, precioventaneto, porcencomi, costoultimo, costopromedio, lineanumero, [DESC], descripcionproducto) " +
                                                    "values (@c ,@v2 ,@v3 ,@v3 ,@v4, 1, @iva, @precioventaneto, @porcencomi, @ultimo, @promedio, 0, 0, (select rtrim(desproducto) from productos where codproducto = @v2)) " +
                                                "update ventas set totaliva = totaliva + round((((@precioventaneto * @iva)/100) * @v4),0) where codventa = @c  ";
                                            // Every "@c" in the text, including those inside
                                            // nested selects, is replaced by the sale id.
                                            str_sqlDetalle = str_sqlDetalle.Replace("@c", Convert.ToString(int_id_guardado));
                                            // Accepts a comma or a dot as the decimal separator:
                                            // "2,5" becomes "2.5" and parses to 2.5 whatever the
                                            // machine culture is.
                                            decimal dec_cantidad = decimal.Parse(arr_campos[4].Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture);
                                            SqlCommand cmd3 = new SqlCommand(str_sqlDetalle, con);
                                            cmd3.Parameters.AddWithValue("@v2", arr_campos[2]);
                                            cmd3.Parameters.AddWithValue("@v3", arr_campos[3]);
                                            cmd3.Parameters.AddWithValue("@v4", dec_cantidad);
                                            // The row count covers both the insert and the
                                            // totaliva update, and a positive result is taken as
                                            // the line being stored. Stock is then reduced by the
                                            // quantity in the sale's branch, or in branch 1 if the
                                            // sale has none.
                                            if (cmd3.ExecuteNonQuery() > 0)
                                            {
                                                // $$$$$ descuenta el stock de la sucursal
                                                string strStock = "update PRODUCTOSUCURSAL " +
                                                    "set FECGRA = getdate(), " +
                                                    "CANTIDAD = CANTIDAD - @v4" +
                                                    " where CODPRODUCTO = @v2 and CODSUCURSAL = " +
                                                    "(select isnull(codsucursal, 1) from ventas where codventa = " + Convert.ToString(int_id_guardado) + ") ";
                                                SqlCommand cmdStock = new SqlCommand(strStock, con);
                                                cmdStock.Parameters.AddWithValue("@v4", dec_cantidad);
                                                cmdStock.Parameters.AddWithValue("@v2", arr_campos[2]);
                                                cmdStock.ExecuteNonQuery();
                                            }
                                            else
                                            {
                                                System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arr_campos[0] + " " + arr_campos[1] + " " + arr_campos[2] + " " + arr_campos[3] + " " + arr_campos[4] + " " + arr_campos[5] + " ");
                                            }
                                            // Counts the line toward the 9999 limit whether or not
                                            // the insert affected rows.
                                            int_lineanumero += 1;
                                    }
                                    else
                                    {
                                        // Same line insert, tax update and stock decrease as the
                                        // continuation branch, used while the sale is below the
                                        // line limit.
                                        string str_sqlDetalle = "declare @iva numeric, @precioventaneto numeric(18,2), @porcencomi numeric(18,2), @ultimo numeric, @promedio numeric(18,2) " +
                                            "set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @v2 ) ) " +
                                            "set @porcencomi = (select porcencomi from productos where codproducto = @v2 ) " +
                                            "set @ultimo = (select ultimocosto from productos where codproducto = @v2 ) " +
                                            "set @promedio = (select costopp from productos where codproducto = @v2 ) " +
                                            "set @precioventaneto = (select precioventa from precio where codproducto = @v2 and codlista = (select codlista from clientes where codcliente = (select codcliente from ventas where codventa = @c )) ) " +
                                            "insert into VENTASDETALLE(CODVENTA, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDADVENTA, codmoneda, iva, precioventaneto, porcencomi, costoultimo, costopromedio, lineanumero, [DESC], descripcionproducto) " +
                                                "values (@c ,@v2 ,@v3 ,@v3 ,@v4, 1, @iva, @precioventaneto, @porcencomi, @ultimo, @promedio, 0, 0, (select rtrim(desproducto) from productos where codproducto = @v2)) " +
                                            "update ventas set totaliva = totaliva + round((((@precioventaneto * @iva)/100) * @v4),0) where codventa = @c  ";
                                        str_sqlDetalle = str_sqlDetalle.Replace("@c", Convert.ToString(int_id_guardado));
                                        decimal dec_cantidad = decimal.Parse(arr_campos[4].Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture);
                                        SqlCommand cmd3 = new SqlCommand(str_sqlDetalle, con);
                                        cmd3.Parameters.AddWithValue("@v2", arr_campos[2]);
                                        cmd3.Parameters.AddWithValue("@v3", arr_campos[3]);
                                        cmd3.Parameters.AddWithValue("@v4", dec_cantidad);
                                        if (cmd3.ExecuteNonQuery() > 0)
                                        {
                                            // $$$$$ descuenta el stock de la sucursal
                                            string strStock = "update PRODUCTOSUCURSAL " +
                                                "set FECGRA = getdate(), " +
                                                "CANTIDAD = CANTIDAD - @v4" +
                                                " where CODPRODUCTO = @v2 and CODSUCURSAL = " +
                                                "(select isnull(codsucursal, 1) from ventas where codventa = " + Convert.ToString(int_id_guardado) + ") ";
                                            SqlCommand cmdStock = new SqlCommand(strStock, con);
                                            cmdStock.Parameters.AddWithValue("@v4", dec_cantidad);
                                            cmdStock.Parameters.AddWithValue("@v2", arr_campos[2]);
                                            cmdStock.ExecuteNonQuery();
                                        }
                                        else
                                        {
                                            System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arr_campos[0] + " " + arr_campos[1] + " " + arr_campos[2] + " " + arr_campos[3] + " " + arr_campos[4] + " " + arr_campos[5] + " ");
                                        }
                                        int_lineanumero += 1;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                EscribirTXT_titulado3("ERROR_", ex.Message, str_sqlExiste, "SincronizarVentas_Proceso()");
                            }
                            finally { if (con.State == ConnectionState.Open) { con.Close(); } }
                        }
                    }
                }
                else
                {
                    // Any other character is either the start of the "!-" end marker or part of
                    // the current field.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "!-")
                    {
                        // Finishes the last saved sale before replying.
                        if (int_id_guardado != 0)
                        {
                            ActualizarPrecioEnCabeceraVenta(int_id_guardado);
                        }
                        STR_RESPUESTA = str_exitos;
                        if (STR_RESPUESTA != "")
                        {
                            // Drops the trailing "*", so "101*102*" is sent as "101*102"; with no
                            // accepted headers the reply stays empty.
                            STR_RESPUESTA = STR_RESPUESTA.Substring(0, STR_RESPUESTA.Length - 1);
                        }
                        STR_TIPO_RESPUESTA = "ENVIADOS_VENTAS";
                        // Returns right after replying, so nothing past the marker is parsed.
                        ResponderDebidamente();
                        return;
                    }
                    // Ordinary characters build up the field until the next "*".
                    str_campo = str_campo + STR_CADENA_A_OPERAR.Substring(i, 1);
                }
            }
        }
    }
}
