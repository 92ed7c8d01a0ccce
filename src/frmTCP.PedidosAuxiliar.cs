/*
 * Parses the sync text in STR_CADENA_A_OPERAR one character at a time into quotation headers
 * (PRESUPUESTOVENTAS) and their lines (PRESUPUESTOVENTASDETALLE), using the shared connection con.
 * Ordinary characters build a field, '*' closes a field into strArmadoDeRegistros, '¿' plus one
 * character switches between header and line mode, and '?' ends a record and writes it to the
 * database. Lines are attached to the header most recently inserted, and once 17 lines have been
 * counted for it, a copy of that header is inserted to take the rest. Finished headers are passed
 * to ActualizarPrecioEnCabecera when the next header block starts and at the closing '!-', where
 * the collected header record ids are sent back through ResponderDebidamente.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {
        #region "PROCEDIMIENTOS"
        #region "SincronizarPedidos_ProcesoAUXILIAR"
        /// <summary>
        /// Reads the field STR_CADENA_A_OPERAR and writes STR_RESPUESTA and STR_TIPO_RESPUESTA; it
        /// stops at the first '!-', so any text after that marker is never parsed. Each record
        /// written to the database opens con if it is closed and closes it again when done.
        /// </summary>
        private void SincronizarPedidos_ProcesoAUXILIAR()
        {
            // Holds the characters of the field being read; each '*' copies it into a slot of
            // strArmadoDeRegistros and empties it.
            string STR_AUX = "";
            // Receives the record id (slot 1) of each stored header record followed by '*'. For
            // example, ids 15 and 16 give "15*16*". It becomes the reply at '!-'.
            string STR_RETORNO = "";
            //verificamos si el cliente existe en la base de datos.
            Boolean BoolCabeceraNueva = false;

            // 1-based position of the field that the next '*' closes: 1 to 8 in header mode and 1
            // to 5 in line mode, going back to 1 after the last field. One counter serves both
            // modes, so a record must be complete before a '¿' switches the mode.
            int IntContadorDetalleRegistroActual = 1;
            // Number of lines counted for the current header. It is reset to 0 when a header
            // record is processed and when a header is split, and it is tested against 17 before
            // each new line.
            int IntContadorDetalleRegistroActual2 = 0;

            // Decides how fields are filed and what '?' does: 0 reads eight-field header records
            // and inserts PRESUPUESTOVENTAS rows, and 1 reads five-field line records and inserts
            // PRESUPUESTOVENTASDETALLE rows.
            int IntTipoRegistro = 0; //0: pedido, 1: presupuesto
            // Code of the PRESUPUESTOVENTAS row that new lines are attached to. 0 means no header
            // code has been read back yet, and a non-zero value is passed to
            // ActualizarPrecioEnCabecera before the next header block and at '!-'.
            int IntCODIGOPRESUPUESTO = 0;
            // Slot 0 is never written. A header fills slots 1 to 8, and a line overwrites only
            // slots 1 to 5, so slots 7 (date) and 8 (payment modality) keep the last header's
            // values, which the line branch relies on.
            string[] strArmadoDeRegistros = new string[9];
            // Only the '¿' branch moves the index an extra step, to consume its mode character.
            for (int IntContadorCaracteres = 0; IntContadorCaracteres <= STR_CADENA_A_OPERAR.Length - 1; IntContadorCaracteres++)
            {
                // '¡' characters are dropped and never become part of a field.
                if (STR_CADENA_A_OPERAR.Substring(IntContadorCaracteres, 1) == "¡")
                    continue; //ignoramos por completo el caracter.
                // '¿' followed by one character selects the mode: '1' switches to header mode (0),
                // and any other character switches to line mode (1).
                if (STR_CADENA_A_OPERAR.Substring(IntContadorCaracteres, 1) == "¿")
                {
                    if (STR_CADENA_A_OPERAR.Substring(IntContadorCaracteres + 1, 1) == "1") //verificamos si es un pedido (0) o si es un presupuesto (1).
                    {
                        IntTipoRegistro = 0;
                        // A new header block is starting, so the header built from the previous
                        // block is handed to ActualizarPrecioEnCabecera before the next header
                        // record replaces IntCODIGOPRESUPUESTO.
                        if (IntCODIGOPRESUPUESTO != 0) ActualizarPrecioEnCabecera(IntCODIGOPRESUPUESTO);
                    }
                    else IntTipoRegistro = 1;
                    // The loop's own increment then moves past the mode character, so it never
                    // reaches STR_AUX.
                    IntContadorCaracteres++; //para skipear el 1 o el 0
                }
                else if (STR_CADENA_A_OPERAR.Substring(IntContadorCaracteres, 1) == "*")
                {
                    if (IntTipoRegistro == 0)
                    {
                        //procesamos la ducumentacion
                        switch (IntContadorDetalleRegistroActual)
                        {
                            case 1:
                                IntContadorDetalleRegistroActual++;
                                //identificador del registro
                                strArmadoDeRegistros[1] = STR_AUX; //Atributo 1
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 2:
                                IntContadorDetalleRegistroActual++;
                                //codigo del vendedor
                                strArmadoDeRegistros[2] = STR_AUX; //Atributo 2
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 3:
                                IntContadorDetalleRegistroActual++;
                                //codigo del cliente
                                strArmadoDeRegistros[3] = STR_AUX; //Atributo 3
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 4:
                                IntContadorDetalleRegistroActual++;
                                strArmadoDeRegistros[4] = STR_AUX; //Atributo 4
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 5:
                                IntContadorDetalleRegistroActual++;
                                //GPS Latitud
                                strArmadoDeRegistros[5] = STR_AUX; //Atributo 5
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 6:
                                IntContadorDetalleRegistroActual++;
                                //GPS Longitud
                                strArmadoDeRegistros[6] = STR_AUX.Replace("p.m.", "").Replace("a.m.", ""); ; //Atributo 6
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 7:
                                IntContadorDetalleRegistroActual++;
                                //Fecha
                                strArmadoDeRegistros[7] = STR_AUX.Replace("p.m.", "").Replace("a.m.", ""); ; //Atributo 7
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 8:
                                IntContadorDetalleRegistroActual = 1; //volvemos a 1 para comenzar un nuevo registro
                                //Modalidad pago
                                strArmadoDeRegistros[8] = STR_AUX; //Atributo 8
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                        }
                    }
                    else
                    {
                        //procesamos la ducumentacion
                        switch (IntContadorDetalleRegistroActual)
                        {
                            // Line mode: the five fields overwrite slots 1 to 5 only, leaving the
                            // header's slots 7 and 8 in place.
                            case 1:
                                IntContadorDetalleRegistroActual++;
                                strArmadoDeRegistros[1] = STR_AUX; //Atributo 1
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 2:
                                IntContadorDetalleRegistroActual++;
                                //codigo del producto
                                strArmadoDeRegistros[2] = STR_AUX; //Atributo 2
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 3:
                                IntContadorDetalleRegistroActual++;
                                //precio del producto
                                strArmadoDeRegistros[3] = STR_AUX; //Atributo 3
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 4:
                                IntContadorDetalleRegistroActual++;
                                //cantidad del producto
                                strArmadoDeRegistros[4] = STR_AUX; //Atributo 4
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                            case 5: //En el caso de los presupuestos es distinto, ya que no tenemos que verificar si ya existe. Simplemente lo cargamos a la base de datos
                                IntContadorDetalleRegistroActual = 1; //volvemos a 1 para comenzar un nuevo registro
                                //descuento
                                strArmadoDeRegistros[5] = STR_AUX.Replace(",", "."); //Atributo 5
                                STR_AUX = ""; //Limpiamos el texto.
                                break;
                        }
                    }

                    continue; //ignoramos el caracter.
                }
                else if (STR_CADENA_A_OPERAR.Substring(IntContadorCaracteres, 1) == "?") //este es el caracter (inverso de los registros)
                {
                    // '?' closes a record, and the current mode decides whether it is written as a
                    // header or as a line.
                    if (IntTipoRegistro == 0)
                    {

                        #region "pedidos"
                        //Este es un pedido!.
                        //Ingresamos los datos a la base de datos.
                        string CadenaConsultaClienteExiste = "select codcliente from clientes where CODCLIENTE = 0 and CODCLIENTE <> 0 ";

                        // Declared outside the try so the catch can log the SQL text that was
                        // being run.
                        string STR_Consulta_SQL = "";

                        try
                        {
                            //consulta cliente
                            if (con.State == ConnectionState.Closed) con.Open();
                            SqlCommand CMDConsultaClienteExiste = new SqlCommand(CadenaConsultaClienteExiste, con);
                            SqlDataReader DATAConsultaClienteExiste = CMDConsultaClienteExiste.ExecuteReader();
                            if (DATAConsultaClienteExiste.HasRows)
                            {
                                //SI EXISTE CONTINUAMOS SIN FLAGEO (no insertar cabecera nueva)
                                STR_RETORNO += strArmadoDeRegistros[1] + "*";
                                BoolCabeceraNueva = false;
                                DATAConsultaClienteExiste.Close();
                            }
                            else
                            {
                                // Set before the insert is attempted. Lines that follow are
                                // written only while this stays true, and the failure paths below
                                // clear it so that lines of a header that was not created are
                                // skipped.
                                BoolCabeceraNueva = true;
                                DATAConsultaClienteExiste.Close();
                                //SI NO EXISTE INSERTAMOS UN REGISTRO ARMADO A PARTIR DEL DOCUMENTO <strArmadoDeRegistros> y FLAGEAMOS BoolCabeceraNueva = true.

                                //Creamos la cabecera a partir de la información proveida por el dispositivo móvil
                                STR_Consulta_SQL = "declare @CODIGO as numeric, @NUMPEDIDO as numeric, @COTIZ2 as numeric, @CODRUTA as numeric " +
                                "set @CODIGO = (select isnull(MAX(codpresupuesto),0)+1 from PRESUPUESTOVENTAS) " +
                                " " +
                                "set @NUMPEDIDO = (select isnull(MAX(numpresupuesto),0)+1 from PRESUPUESTOVENTAS) " +
                                " " +
                                "set @COTIZ2 = (SELECT TOP(1) FACTORVENTA FROM COTIZACION WHERE CODMONEDA = 2 ORDER BY FECGRA DESC) " +
                                " " +
                                "set @CODRUTA = (SELECT CODRUTA FROM CLIENTES WHERE CODCLIENTE = @3 ) " +
                                " " +
                                "insert into PRESUPUESTOVENTAS(CODPRESUPUESTO, NUMPRESUPUESTO, CODVENDEDOR, CODCLIENTE, TOTALEXENTA, TOTALGRAVADA, TOTALIVA, TOTALDESCUENTO, GPS_LATITUD, GPS_LONGITUD, FECHAPRESUPUESTO, FECGRA, modalidadpago, codmoneda, codcomprobante, codsucursal, codusuario, codempresa, PORCENTAJEDESCUENTO, COTIZACION1, COTIZACION2, TIPOVENTA, TIPOPRECIO, ESTADO, DIASVENCIMIENTO, CODRUTA ) " +
                                "values (@CODIGO, @NUMPEDIDO, @2, @3, 0, 0, 0, 0, @5, @6, @7, GETDATE(), @8, 1, 17, 1, 1, 1, 0, 1, @COTIZ2, 1, 0, 1, @D, @CODRUTA ) ";

                                //@2: Codigo del Vendedor
                                //@3: Codigo Cliente
                                //@5: GPS Latitud
                                //@6: GPS Longitud
                                //@7: Fecha
                                //@8: Modalidad de pago

                                //Observación:
                                if (strArmadoDeRegistros[8] == "1")
                                {
                                    // @D is replaced as text, not bound: payment modality "1"
                                    // gives DIASVENCIMIENTO 30, and anything else gives 0. No
                                    // other name in the batch may begin with @D, or it would be
                                    // replaced as well.
                                    STR_Consulta_SQL = STR_Consulta_SQL.Replace("@D", "30");
                                }
                                else
                                {
                                    STR_Consulta_SQL = STR_Consulta_SQL.Replace("@D", "0");
                                }


                                //probamos que todo este bien.
                                SqlCommand CMDNuevaCabecera = new SqlCommand(STR_Consulta_SQL, con);
                                // Values are bound as the strings taken from the text, and SQL
                                // Server converts them to the column types during the insert.
                                CMDNuevaCabecera.Parameters.AddWithValue("@2", strArmadoDeRegistros[2]);
                                CMDNuevaCabecera.Parameters.AddWithValue("@3", strArmadoDeRegistros[3]);
                                CMDNuevaCabecera.Parameters.AddWithValue("@5", strArmadoDeRegistros[5]);
                                CMDNuevaCabecera.Parameters.AddWithValue("@6", strArmadoDeRegistros[6]);
                                CMDNuevaCabecera.Parameters.AddWithValue("@7", strArmadoDeRegistros[7]);
                                CMDNuevaCabecera.Parameters.AddWithValue("@8", strArmadoDeRegistros[8]);
                                // A successful insert adds the record id to STR_RETORNO, so the
                                // reply names the header records that were stored.
                                if (CMDNuevaCabecera.ExecuteNonQuery() > 0)
                                {
                                    //Correcto al insertar la cabecera nueva.
                                    STR_RETORNO += strArmadoDeRegistros[1] + "*"; //AÑADIMOS A LA LISTA DE REGISTROS ENVIADOS

                                    // Reads back the new code as the newest row by FECGRA that has
                                    // this FECHAPRESUPUESTO. If two headers share the same date
                                    // text, the one written last is returned.
                                    SqlCommand CMDObtenerCOD = new SqlCommand("SELECT TOP(1) CODPRESUPUESTO FROM PRESUPUESTOVENTAS WHERE FECHAPRESUPUESTO = @7 ORDER BY FECGRA DESC", con);
                                    CMDObtenerCOD.Parameters.AddWithValue("@7", strArmadoDeRegistros[7]);

                                    // Lines read after this header are attached to this code until
                                    // the next header or a split replaces it.
                                    IntCODIGOPRESUPUESTO = Convert.ToInt32(CMDObtenerCOD.ExecuteScalar());

                                }
                                else
                                {
                                    // IntCODIGOPRESUPUESTO still points at the previous header,
                                    // and clearing the flag keeps the coming lines from being
                                    // written into it.
                                    BoolCabeceraNueva = false;
                                    //Error al insertar registro
                                    System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + strArmadoDeRegistros[0] + " " + strArmadoDeRegistros[1] + " " + strArmadoDeRegistros[2] + " " + strArmadoDeRegistros[3] + " " + strArmadoDeRegistros[4] + " " + strArmadoDeRegistros[5] + " ");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception has the same effect: following lines are skipped until
                            // a later header is inserted.
                            BoolCabeceraNueva = false;
                            EscribirTXT_titulado3("ERROR_", ex.Message, STR_Consulta_SQL, "SincronizarPedidos_Proceso()");
                        }
                        finally
                        {
                            // The connection is closed after every header record, whether or not
                            // it succeeded, and the next record reopens it.
                            if (con.State == ConnectionState.Open) con.Close();
                        }

                        // A new header starts with an empty line count, so it can take 17 lines
                        // before a split.
                        IntContadorDetalleRegistroActual2 = 0; //limpiamos el contador de registros

                        #endregion
                    }
                    else
                    {
                        #region "presupuestos"

                        //Este es un presupuesto!.
                        //Ingresamos los datos a la base de datos.

                        if (BoolCabeceraNueva)
                        {
                            // A line whose product is already on the current header is skipped and
                            // not counted, so a repeated product code yields one detail row per
                            // header.
                            string CadenaConsultaPresupuestoExiste = "select CODPRESUPUESTO from PRESUPUESTOVENTASDETALLE where CODPRESUPUESTO = @c and CODPRODUCTO = @2 ";

                            string STR_Consulta_SQL = "";
                            string STRNuevaCabecera = "";

                            try
                            {
                                //consulta detalle
                                if (con.State == ConnectionState.Closed) con.Open();
                                SqlCommand CMDConsultaPresupuestoExiste = new SqlCommand(CadenaConsultaPresupuestoExiste, con);
                                CMDConsultaPresupuestoExiste.Parameters.AddWithValue("@c", IntCODIGOPRESUPUESTO);
                                CMDConsultaPresupuestoExiste.Parameters.AddWithValue("@2", strArmadoDeRegistros[2]);
                                SqlDataReader DATAConsultaPresupuestoExiste = CMDConsultaPresupuestoExiste.ExecuteReader();
                                if (DATAConsultaPresupuestoExiste.HasRows)
                                {
                                    //SI EXISTE CONTINUAMOS SIN RASTI
                                    DATAConsultaPresupuestoExiste.Close();
                                }
                                else
                                {
                                    DATAConsultaPresupuestoExiste.Close();

                                    //SI NO EXISTE, INSERTAR EN CABEZERA SI EL REGISTROACTUAL LLEGA A 17.
                                    if (IntContadorDetalleRegistroActual2 >= 17)
                                    {
                                        IntContadorDetalleRegistroActual2 = 0;

                                        // The full header is handed to ActualizarPrecioEnCabecera
                                        // before IntCODIGOPRESUPUESTO moves to the copy.
                                        if (IntCODIGOPRESUPUESTO != 0)
                                        {
                                            //ACTUALIZAR PRECIO EN CABECERA
                                            ActualizarPrecioEnCabecera(IntCODIGOPRESUPUESTO);
                                        }

                                        #region "INSERTAR CABECERA SI O SI"
                                        // Copies the seller, client, GPS, date, payment modality
                                        // and second rate from the current header, takes the next
                                        // free CODPRESUPUESTO and the current NUMPRESUPUESTO plus
                                        // one, and looks up the client's route again. The current
                                        // code is an int concatenated into the text, and the date
                                        // is rebuilt as dd/mm/yyyy hh:mi:ss text through styles
                                        // 103 and 108.
                                        STRNuevaCabecera = "declare @CODIGO as numeric, @NUMPEDIDO as numeric, @COTIZ2 as numeric, @CODRUTA as numeric, @CODVENDEDOR as numeric, @CODCLIENTE as numeric, @GPS_LATITUD as varchar(20), @GPS_LONGITUD as varchar(20), @FECHAPRESUPUESTO as varchar(20), @MODALIDADPAGO as numeric " +
                                        "set @CODIGO = (select isnull(MAX(codpresupuesto),0)+1 from PRESUPUESTOVENTAS) " +
                                        " " +
                                        "set @NUMPEDIDO = (select isnull(NUMPRESUPUESTO + 1, (select isnull(MAX(numpresupuesto),0)+1 from PRESUPUESTOVENTAS)) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + IntCODIGOPRESUPUESTO + " ) " +
                                        " " +
                                        "set @CODVENDEDOR = (select isnull(CODVENDEDOR, 1) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + IntCODIGOPRESUPUESTO + " ) " +
                                        " " +
                                        "set @CODCLIENTE = (select isnull(CODCLIENTE, 1) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + IntCODIGOPRESUPUESTO + " ) " +
                                        " " +
                                            "set @GPS_LATITUD = (select isnull(GPS_LATITUD, '') from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + IntCODIGOPRESUPUESTO + " ) " +
                                            " " +
                                            "set @GPS_LONGITUD = (select isnull(GPS_LONGITUD, '') from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + IntCODIGOPRESUPUESTO + " ) " +
                                            " " +
                                        "set @FECHAPRESUPUESTO = (select CONVERT(VARCHAR, FECHAPRESUPUESTO, 103) + ' ' + CONVERT(VARCHAR, FECHAPRESUPUESTO, 108) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + IntCODIGOPRESUPUESTO + " ) " +
                                        " " +
                                        "set @MODALIDADPAGO = (select isnull(MODALIDADPAGO, 0) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + IntCODIGOPRESUPUESTO + " ) " +
                                        " " +
                                        "set @COTIZ2 = (select isnull(COTIZACION2, 1) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + IntCODIGOPRESUPUESTO + " ) " +
                                        " " +
                                        "set @CODRUTA = (SELECT CODRUTA FROM CLIENTES WHERE CODCLIENTE = @CODCLIENTE ) " +
                                        " " +
                                        "insert into PRESUPUESTOVENTAS(CODPRESUPUESTO, NUMPRESUPUESTO, CODVENDEDOR, CODCLIENTE, TOTALEXENTA, TOTALGRAVADA, TOTALIVA, TOTALDESCUENTO, GPS_LATITUD, GPS_LONGITUD, FECHAPRESUPUESTO, FECGRA, modalidadpago, codmoneda, codcomprobante, codsucursal, codusuario, codempresa, PORCENTAJEDESCUENTO, COTIZACION1, COTIZACION2, TIPOVENTA, TIPOPRECIO, ESTADO, DIASVENCIMIENTO, CODRUTA ) " +
                                        "values (@CODIGO, @NUMPEDIDO, @CODVENDEDOR, @CODCLIENTE, 0, 0, 0, 0, @GPS_LATITUD, @GPS_LONGITUD, @FECHAPRESUPUESTO, GETDATE(), @MODALIDADPAGO, 1, 17, 1, 1, 1, 0, 1, @COTIZ2, 1, 0, 1, @D, @CODRUTA ) ";

                                        //Observación:
                                        if (strArmadoDeRegistros[8] == "1")
                                        {
                                            // Uses slot 8 from the last header record, because
                                            // line records never overwrite it.
                                            STRNuevaCabecera = STRNuevaCabecera.Replace("@D", "30");
                                        }
                                        else
                                        {
                                            STRNuevaCabecera = STRNuevaCabecera.Replace("@D", "0");
                                        }

                                        // This batch binds no parameters; everything it reads
                                        // comes through the concatenated code.
                                        SqlCommand CMDNuevaCabecera = new SqlCommand(STRNuevaCabecera, con);
                                        if (CMDNuevaCabecera.ExecuteNonQuery() > 0)
                                        {
                                            //Correcto al insertar la cabecera nueva.
                                            SqlCommand CMDObtenerCOD = new SqlCommand("SELECT TOP(1) CODPRESUPUESTO FROM PRESUPUESTOVENTAS WHERE FECHAPRESUPUESTO = @7 ORDER BY FECGRA DESC", con);
                                            // The copy carries the original header's date, and
                                            // slot 7 still holds that header record's date, so the
                                            // newest row with that date by FECGRA is the copy just
                                            // inserted.
                                            CMDObtenerCOD.Parameters.AddWithValue("@7", strArmadoDeRegistros[7]);
                                            IntCODIGOPRESUPUESTO = Convert.ToInt32(CMDObtenerCOD.ExecuteScalar());
                                        }
                                        else
                                        {
                                            //Error al insertar registro
                                            System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + strArmadoDeRegistros[0] + " " + strArmadoDeRegistros[1] + " " + strArmadoDeRegistros[2] + " " + strArmadoDeRegistros[3] + " " + strArmadoDeRegistros[4] + " " + strArmadoDeRegistros[5] + " ");
                                        }

                                        #endregion

                                        #region "INSERTAR DETALLE"

                                        // Looks up the product's VAT percent, commission, last
                                        // cost and average cost, plus the net price from the price
                                        // list of the header's client. It inserts the line with
                                        // the device price @3 as both gross and list price, then
                                        // adds the line's VAT to the header. For example, a net
                                        // price of 1000, VAT of 10 and quantity of 3 add
                                        // round((1000*10/100)*3) = 300. The variables are numeric
                                        // with no scale, so they hold whole numbers.
                                        STR_Consulta_SQL = "declare @iva numeric, @precioventaneto numeric, @porcencomi numeric, @ultimo numeric, @promedio numeric " +
                                        " " +
                                        "set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @2 ) ) " +
                                        " " +
                                        "set @porcencomi = (select porcencomi from productos where codproducto = @2 ) " +
                                        " " +
                                        "set @ultimo = (select ultimocosto from productos where codproducto = @2 ) " +
                                        " " +
                                        "set @promedio = (select costopp from productos where codproducto = @2 ) " +
                                        " " +
                                        "set @precioventaneto = (select precioventa from precio where codproducto = @2 " +
                                        "and codlista = (select codlista from clientes where codcliente = (select codcliente from presupuestoventas where codpresupuesto = @c ))) " +
                                        " " +
                                        "insert into PRESUPUESTOVENTASDETALLE(CODPRESUPUESTO, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDAD, codmoneda, iva, precioventaneto, porcencomi, descuento, costoultimo, costopromedio) " +
                                        " values (@c ,@2 ,@3 ,@3 ,@4, 1, @iva , @precioventaneto, @porcencomi, @5, @ultimo, @promedio) " + //descuento
                                        "     "+
                                        "update presupuestoventas set totaliva = totaliva + round((((@precioventaneto * @iva)/100) * @4),0) where codpresupuesto = @c " +
                                        " ";

                                        SqlCommand CMDNuevoDetalle = new SqlCommand(STR_Consulta_SQL, con);
                                        CMDNuevoDetalle.Parameters.AddWithValue("@c", IntCODIGOPRESUPUESTO);
                                        CMDNuevoDetalle.Parameters.AddWithValue("@2", strArmadoDeRegistros[2]);
                                        CMDNuevoDetalle.Parameters.AddWithValue("@3", strArmadoDeRegistros[3]);
                                        // Quantity is parsed with a period separator whatever the
                                        // machine culture: "2,5" becomes "2.5" and then 2.5. Text
                                        // that is not a number throws, and the catch logs it.
                                        CMDNuevoDetalle.Parameters.AddWithValue("@4", decimal.Parse(strArmadoDeRegistros[4].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture));
                                        CMDNuevoDetalle.Parameters.AddWithValue("@5", strArmadoDeRegistros[5]);
                                        if (CMDNuevoDetalle.ExecuteNonQuery() > 0)
                                        {
                                            //Correcto
                                        }
                                        else
                                        {
                                            //Error al insertar registro
                                            System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + strArmadoDeRegistros[0] + " " + strArmadoDeRegistros[1] + " " + strArmadoDeRegistros[2] + " " + strArmadoDeRegistros[3] + " " + strArmadoDeRegistros[4] + " " + strArmadoDeRegistros[5] + " ");
                                        }

                                        // Counted whether or not the insert reported rows; a count
                                        // of 17 triggers the next split.
                                        IntContadorDetalleRegistroActual2++; //para el próximo registro
                                        #endregion
                                    }
                                    else
                                    {
                                        #region "Insertar DETALLE"
                                        // Same line insert as in the split path, but into the
                                        // current header without making a copy.
                                        STR_Consulta_SQL = "declare @iva numeric, @precioventaneto numeric, @porcencomi numeric, @ultimo numeric, @promedio numeric " +
                                        " " +
                                        "set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @2 ) ) " +
                                        " " +
                                        "set @porcencomi = (select porcencomi from productos where codproducto = @2 ) " +
                                        " " +
                                        "set @ultimo = (select ultimocosto from productos where codproducto = @2 ) " +
                                        " " +
                                        "set @promedio = (select costopp from productos where codproducto = @2 ) " +
                                        " " +
                                        "set @precioventaneto = (select precioventa from precio where codproducto = @2 " +
                                        "and codlista = (select codlista from clientes where codcliente = (select codcliente from presupuestoventas where codpresupuesto = @c ))) " +
                                        " " +
                                        "insert into PRESUPUESTOVENTASDETALLE(CODPRESUPUESTO, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDAD, codmoneda, iva, precioventaneto, porcencomi, descuento, costoultimo, costopromedio) " +
                                        " values (@c ,@2 ,@3 ,@3 ,@4, 1, @iva , @precioventaneto, @porcencomi, @5, @ultimo, @promedio) " + //descuento
                                        "     " +
                                        "update presupuestoventas set totaliva = totaliva + round((((@precioventaneto * @iva)/100) * @4),0) where codpresupuesto = @c " +
                                        " ";

                                        SqlCommand CMDNuevoDetalle = new SqlCommand(STR_Consulta_SQL, con);
                                        CMDNuevoDetalle.Parameters.AddWithValue("@c", IntCODIGOPRESUPUESTO);
                                        CMDNuevoDetalle.Parameters.AddWithValue("@2", strArmadoDeRegistros[2]);
                                        CMDNuevoDetalle.Parameters.AddWithValue("@3", strArmadoDeRegistros[3]);
                                        CMDNuevoDetalle.Parameters.AddWithValue("@4", decimal.Parse(strArmadoDeRegistros[4].Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture));
                                        CMDNuevoDetalle.Parameters.AddWithValue("@5", strArmadoDeRegistros[5]);
                                        if (CMDNuevoDetalle.ExecuteNonQuery() > 0)
                                        {
                                            //Correcto
                                        }
                                        else
                                        {
                                            //Error al insertar registro
                                            System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + strArmadoDeRegistros[0] + " " + strArmadoDeRegistros[1] + " " + strArmadoDeRegistros[2] + " " + strArmadoDeRegistros[3] + " " + strArmadoDeRegistros[4] + " " + strArmadoDeRegistros[5] + " ");
                                        }

                                        // Counts the line toward the 17 that trigger a split.
                                        IntContadorDetalleRegistroActual2++; //para el próximo registro
                                        #endregion
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logs the line SQL and, when a split was under way, the header
                                // copy SQL. BoolCabeceraNueva stays true, so later lines are still
                                // attempted.
                                EscribirTXT_titulado3("ERROR_", ex.Message, (STR_Consulta_SQL + Environment.NewLine + Environment.NewLine + STRNuevaCabecera), "SincronizarPedidos_Proceso()");
                            }
                            finally
                            {
                                // Closed after every line handled here, as in the header path.
                                if (con.State == ConnectionState.Open) con.Close();
                            }
                        }
                        #endregion
                    }

                    //ignoramos el caracter.
                }
                else if (STR_CADENA_A_OPERAR.Substring(IntContadorCaracteres, 2) == "!-") //este es el caracter de envio que me manda la otra aplicacion (inverso de los registros: documentos digitales enviados.)
                {
                    // '!-' ends the transfer. The last header read is handed to
                    // ActualizarPrecioEnCabecera here, because no later '¿1' will do it.
                    if (IntCODIGOPRESUPUESTO != 0)
                    {
                        ActualizarPrecioEnCabecera(IntCODIGOPRESUPUESTO);
                    }


                    //TERMINAMOS de procesar la documentación y enviamos la respuesta.
                    //Primero verificamos si se recibieron los datos.

                    STR_RESPUESTA = STR_RETORNO;
                    
                    // Drops the trailing '*', so "15*16*" becomes "15*16". An empty list stays
                    // empty.
                    if (STR_RESPUESTA != "")
                    {
                        STR_RESPUESTA = STR_RESPUESTA.Substring(0, STR_RESPUESTA.Length - 1); //borramos el ultimo asterisco.
                    }

                    // Sets the reply type before ResponderDebidamente sends STR_RESPUESTA. The
                    // return ends the loop, so nothing after the marker is parsed.
                    STR_TIPO_RESPUESTA = "ENVIADOS_PEDIDOS";
                    ResponderDebidamente();
                    return;
                }
                else
                {
                    //Escribimos al documento actual.
                    STR_AUX += STR_CADENA_A_OPERAR.Substring(IntContadorCaracteres, 1);
                }
            }
        }

        #endregion
        #endregion
    }
}
