/*
 * Reads a delimited text of orders sent by a device, held in STR_CADENA_A_OPERAR, and writes it as
 * PRESUPUESTOVENTAS headers with PRESUPUESTOVENTASDETALLE lines. It then replies with the device
 * codes of the headers it accounted for. SincronizarPedidos_Proceso walks the text one character
 * at a time and gathers fields into a shared array. When a record ends, it runs SQL built by
 * placeholder replacement, using LiteralNumerico and LiteralTexto to prepare each value.
 * ActualizarPrecioEnCabecera recomputes an order's taxed total each time that order's lines are
 * finished. The sale helpers work the same way on VENTAS, writing the totals first and then the
 * cash or credit amounts and an audit row that read those totals; these helpers share the form's
 * connection field con.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Windows.Forms;

namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {
        /// <summary>
        /// Grammar of the text: "¿" plus one more character opens a section, where "1" means header
        /// records and any other character means detail records. "*" ends a field, "?" ends a
        /// record and writes it, "!-" ends the text and sends the reply, and "¡" is skipped. Every
        /// other character is appended to the field buffer. Header records carry eight fields and
        /// detail records five.
        /// </summary>
        private void SincronizarPedidos_Proceso()
        {

            // Logs the raw text before any parsing, so the audit holds it even when a record later
            // fails.
            MisFunciones.EscribirTXT_AUDITORIA("Envio", STR_CADENA_A_OPERAR, @"ENVIOS\PEDIDOS");

            string B = ""; //BUFFER
            string strNCCS = ""; //NUMERO DE CODIGODELCELULAR RECIBIDOS

            // True only when the most recent header record was inserted by this loop; detail
            // records after a header that already existed or failed to insert are skipped.
            bool boo_conectarcabecera = false;
            // One-based position of the next field in the current record; it wraps to 1 after
            // field 8 of a header or field 5 of a detail, so each record must carry exactly that
            // many fields.
            int LINEA = 1;
            // Detail lines inserted into the current order; once it reaches 17, the next line
            // starts a continuation order.
            int maxLinea = 0;
            Boolean bool_esdetalle = false;
            // Slots 1 to 8 hold fields and slot 0 is never set. Detail records overwrite only
            // slots 1 to 5, so slots 7 and 8 still hold the date and payment field of the last
            // header when continuation orders are built.
            string[] arrCADENA = new string[9];
            // Order that detail lines attach to; zero until the first header is inserted, which is
            // why every total update checks for zero first.
            int _ultimo_CODPRESUPUESTO = 0;

            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "¡")
                {
                    //ignorar
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "¿")
                {
                    // The character after "¿" picks the section. Opening a new header section
                    // closes the previous order by recomputing its total before any new header is
                    // written.
                    if (STR_CADENA_A_OPERAR.Substring(i + 1, 1) == "1")
                    {
                        bool_esdetalle = false;
                        if (_ultimo_CODPRESUPUESTO != 0)
                        {
                            ActualizarPrecioEnCabecera(_ultimo_CODPRESUPUESTO);
                        }
                    }
                    else
                    {
                        bool_esdetalle = true;
                    }
                    // Skips the section character so it is not added to the buffer.
                    i++;
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*") //fin de campo
                {
                    if (bool_esdetalle == false)
                    {
                        // Header fields: 1 is the device code echoed in the reply, 2 the seller, 3
                        // the client, 5 and 6 go to GPS_LATITUD and GPS_LONGITUD, 7 to FECGRA and
                        // 8 to modalidadpago; field 4 is stored but the header query has no @4.
                        switch (LINEA)
                        {
                            case 1:
                                LINEA++;
                                arrCADENA[1] = B;
                                B = "";
                                break;
                            case 2:
                                LINEA++;
                                arrCADENA[2] = B;
                                B = "";
                                break;
                            case 3:
                                LINEA++;
                                arrCADENA[3] = B;
                                B = "";
                                break;
                            case 4:
                                LINEA++;
                                arrCADENA[4] = B;
                                B = "";
                                break;
                            case 5:
                                LINEA++;
                                arrCADENA[5] = B;
                                B = "";
                                break;
                            case 6:
                                LINEA++;
                                // Removes any "a.m." or "p.m." text from fields 6 and 7 before
                                // they reach the queries.
                                arrCADENA[6] = B.Replace("p.m.", "").Replace("a.m.", "");
                                B = "";
                                break;
                            case 7:
                                LINEA++;
                                arrCADENA[7] = B.Replace("p.m.", "").Replace("a.m.", "");
                                B = "";
                                break;
                            case 8:
                                LINEA = 1;
                                arrCADENA[8] = B;
                                B = "";
                                break;
                        }
                    }
                    else
                    {
                        // Detail fields: 2 is the product code, 3 the price stored as both gross
                        // and list price, 4 the quantity and 5 the discount; no query reads field
                        // 1 of a detail.
                        switch (LINEA)
                        {
                            case 1:
                                LINEA++;
                                arrCADENA[1] = B;
                                B = "";
                                break;
                            case 2:
                                LINEA++;
                                arrCADENA[2] = B;
                                B = "";
                                break;
                            case 3:
                                LINEA++;
                                arrCADENA[3] = B;
                                B = "";
                                break;
                            case 4:
                                LINEA++;
                                arrCADENA[4] = B;
                                B = "";
                                break;
                            case 5:
                                LINEA = 1;
                                arrCADENA[5] = B;
                                B = "";
                                break;
                        }
                    }
                    
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?") //fin de registro
                {
                    // Cleared before the try, so a header that throws leaves its detail lines
                    // skipped.
                    if (bool_esdetalle == false)
                    {
                        boo_conectarcabecera = false;
                        // An order counts as existing when one has the same client, seller and
                        // FECGRA text; isnull turns no match into 0.
                        string qry = "select isnull(max(codpresupuesto), 0) from presupuestoventas where CODCLIENTE = @3 and CODVENDEDOR = @2 and FECGRA = '@7' ";
                        string qryHeader = "";

                        try
                        {
                            // LiteralNumerico throws FormatException on a non-numeric seller or
                            // client; the catch below logs it and this header is not written.
                            qry = qry.Replace("@2", LiteralNumerico(arrCADENA[2])).Replace("@3", LiteralNumerico(arrCADENA[3])).Replace("@7", LiteralTexto(arrCADENA[7]));
                            int intTieneRegistros = System.Convert.ToInt32(MisFunciones.ConsultarDatoRapido(qry));
                            MisFunciones.EscribirTXT_AUDITORIA("Query", qry + Environment.NewLine + Environment.NewLine + "Resultado: " + intTieneRegistros, @"VERIFICAR_EXISTENCIA\PEDIDO");
                            // For an order that is already loaded, the device code still goes into
                            // the reply so the device treats it as received, and its lines are
                            // skipped because boo_conectarcabecera stays false.
                            if (intTieneRegistros > 0)
                            {
                                strNCCS = strNCCS + arrCADENA[1] + "*";
                                boo_conectarcabecera = false;
                                MisFunciones.EscribirTXT_AUDITORIA("Cabecera", qry, @"YA_EXISTE\PEDIDO");
                            }
                            else
                            {
                                // Inside one batch, the new code and number are each the table
                                // maximum plus one, and COTIZACION2 takes the most recent selling
                                // factor of currency 2. The other columns are fixed: currency 1,
                                // comprobante 17, branch, user and company 1, and state 1.
                                qryHeader = "declare @CODIGO as numeric, @NUMPEDIDO as numeric, @COTIZ2 as numeric/*, @CODRUTA as numeric*/ set @CODIGO = (select isnull(MAX(codpresupuesto),0)+1 from PRESUPUESTOVENTAS)  set @NUMPEDIDO = (select isnull(MAX(numpresupuesto),0)+1 from PRESUPUESTOVENTAS)  set @COTIZ2 = (SELECT TOP(1) FACTORVENTA FROM COTIZACION WHERE CODMONEDA = 2 ORDER BY FECGRA DESC) insert into PRESUPUESTOVENTAS(CODPRESUPUESTO, NUMPRESUPUESTO, CODVENDEDOR, CODCLIENTE, TOTALEXENTA, TOTALGRAVADA, TOTALIVA, TOTALDESCUENTO, GPS_LATITUD, GPS_LONGITUD, FECHAPRESUPUESTO, FECHAENVIO, modalidadpago, codmoneda, codcomprobante, codsucursal, codusuario, codempresa, PORCENTAJEDESCUENTO, COTIZACION1, COTIZACION2, TIPOVENTA, TIPOPRECIO, ESTADO, /*DIASVENCIMIENTO, CODRUTA,*/ fecgra ) values (@CODIGO, @NUMPEDIDO, @2, @3, 0, 0, 0, 0, '@5', '@6', '@9', GETDATE(), @8, 1, 17, 1, 1, 1, 0, 1, @COTIZ2, 1, 0, 1, /*@D, @CODRUTA,*/ '@7' ) ";
                                // @9 becomes the first ten characters of field 7 followed by "
                                // 00:00.000", which is the date with a zero time, for
                                // FECHAPRESUPUESTO; @7 keeps the whole field for FECGRA. Substring
                                // throws when field 7 has fewer than ten characters, and the catch
                                // logs that.
                                qryHeader = qryHeader.Replace("@1", LiteralTexto(arrCADENA[1])).Replace("@2", LiteralNumerico(arrCADENA[2])).Replace("@3", LiteralNumerico(arrCADENA[3])).Replace("@4", LiteralTexto(arrCADENA[4])).Replace("@5", LiteralTexto(arrCADENA[5])).Replace("@6", LiteralTexto(arrCADENA[6])).Replace("@7", LiteralTexto(arrCADENA[7])).Replace("@8", LiteralNumerico(arrCADENA[8])).Replace("@9", LiteralTexto(arrCADENA[7].Substring(0, 10)) + " 00:00.000");

                                int rowsAffected = MisFunciones.EjecutarConsulta(qryHeader);
                                if (rowsAffected > 0)
                                {
                                    strNCCS = strNCCS + arrCADENA[1] + "*";
                                    // Reads the new order back as the highest CODPRESUPUESTO with
                                    // the same FECGRA text; the detail lines that follow attach to
                                    // that code.
                                    _ultimo_CODPRESUPUESTO = System.Convert.ToInt32(MisFunciones.ConsultarDatoRapido("SELECT max(CODPRESUPUESTO) as CODPRESUPUESTO FROM PRESUPUESTOVENTAS WHERE /*FECHAPRESUPUESTO*/FECGRA = '" + LiteralTexto(arrCADENA[7]) + "' /*ORDER BY FECGRA DESC*/ "));
                                    boo_conectarcabecera = true;
                                }
                                else
                                {
                                    MisFunciones.EscribirTXT_AUDITORIA("Cabecera", qryHeader, @"NO_INSERTO\PEDIDO");
                                    System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arrCADENA[0] + " " + arrCADENA[1] + " " + arrCADENA[2] + " " + arrCADENA[3] + " " + arrCADENA[4] + " " + arrCADENA[5] + " ");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            EscribirTXT_titulado3("ERROR_", ex.Message);
                            MisFunciones.EscribirTXT_AUDITORIA("ERROR", ex.Message + Environment.NewLine + Environment.NewLine + qryHeader, @"ERRORES");
                        }

                        // Every header record resets the line count, whether it was inserted,
                        // already present or failed.
                        maxLinea = 0;
                    }
                    else
                    {
                        if (boo_conectarcabecera == true)
                        {
                            // A line is treated as already loaded when the current order has a row
                            // for the same product; it is then logged and not inserted again.
                            string qry = "select isnull(max(codpresupuesto), 0) from PRESUPUESTOVENTASDETALLE where CODPRESUPUESTO = @c and CODPRODUCTO = @2 ";

                            string qryHeaderAux = "";
                            string qryDetalle = "";

                            try
                            {
                                qry = qry.Replace("@c", _ultimo_CODPRESUPUESTO.ToString()).Replace("@2", LiteralNumerico(arrCADENA[2]));
                                int intTieneRegistros = System.Convert.ToInt32(MisFunciones.ConsultarDatoRapido(qry));
                                if (intTieneRegistros > 0)
                                {
                                    MisFunciones.EscribirTXT_AUDITORIA("Detalle", qry, @"NO_INSERTO\PEDIDO");
                                }
                                else
                                {
                                    if (maxLinea >= 17)
                                    {
                                        maxLinea = 0;
                                        if (_ultimo_CODPRESUPUESTO != 0)
                                        {
                                            ActualizarPrecioEnCabecera(_ultimo_CODPRESUPUESTO);
                                        }

                                        // The continuation order copies the seller, client, GPS,
                                        // presupuesto date, payment mode and COTIZACION2 of the
                                        // current order. Its NUMPRESUPUESTO is the current one
                                        // plus one, with a fallback to the table maximum plus one,
                                        // and CODRUTA comes from the client.
                                        qryHeaderAux = "declare @CODIGO as numeric, @NUMPEDIDO as numeric, @COTIZ2 as numeric, @CODRUTA as numeric, @CODVENDEDOR as numeric, @CODCLIENTE as numeric, @GPS_LATITUD as varchar(20), @GPS_LONGITUD as varchar(20), @FECHAPRESUPUESTO as varchar(20), @MODALIDADPAGO as numeric  set @CODIGO = (select isnull(MAX(codpresupuesto),0)+1 from PRESUPUESTOVENTAS)  set @NUMPEDIDO = (select isnull(NUMPRESUPUESTO + 1, (select isnull(MAX(numpresupuesto),0)+1 from PRESUPUESTOVENTAS)) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + _ultimo_CODPRESUPUESTO + " )  set @CODVENDEDOR = (select isnull(CODVENDEDOR, 1) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + _ultimo_CODPRESUPUESTO + " )  set @CODCLIENTE = (select isnull(CODCLIENTE, 1) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + _ultimo_CODPRESUPUESTO + " )  set @GPS_LATITUD = (select isnull(GPS_LATITUD, '') from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + _ultimo_CODPRESUPUESTO + " )  set @GPS_LONGITUD = (select isnull(GPS_LONGITUD, '') from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + _ultimo_CODPRESUPUESTO + " )  set @FECHAPRESUPUESTO = (select CONVERT(VARCHAR, FECHAPRESUPUESTO, 103) + ' ' + CONVERT(VARCHAR, FECHAPRESUPUESTO, 108) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + _ultimo_CODPRESUPUESTO + " )  set @MODALIDADPAGO = (select isnull(MODALIDADPAGO, 0) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + _ultimo_CODPRESUPUESTO + " )  set @COTIZ2 = (select isnull(COTIZACION2, 1) from PRESUPUESTOVENTAS where CODPRESUPUESTO = " + _ultimo_CODPRESUPUESTO + " )  set @CODRUTA = (SELECT CODRUTA FROM CLIENTES WHERE CODCLIENTE = @CODCLIENTE ) insert into PRESUPUESTOVENTAS(CODPRESUPUESTO, NUMPRESUPUESTO, CODVENDEDOR, CODCLIENTE, TOTALEXENTA, TOTALGRAVADA, TOTALIVA, TOTALDESCUENTO, GPS_LATITUD, GPS_LONGITUD, FECHAPRESUPUESTO, FECHAENVIO, modalidadpago, codmoneda, codcomprobante, codsucursal, codusuario, codempresa, PORCENTAJEDESCUENTO, COTIZACION1, COTIZACION2, TIPOVENTA, TIPOPRECIO, ESTADO, DIASVENCIMIENTO, CODRUTA, FECGRA ) values (@CODIGO, @NUMPEDIDO, @CODVENDEDOR, @CODCLIENTE, 0, 0, 0, 0, @GPS_LATITUD, @GPS_LONGITUD, @FECHAPRESUPUESTO, GETDATE(), @MODALIDADPAGO, 1, 17, 1, 1, 1, 0, 1, @COTIZ2, 1, 0, 1, @D, @CODRUTA, '@7' ) ";
                                        qryHeaderAux = qryHeaderAux.Replace("@7", LiteralTexto(arrCADENA[7]));

                                        // Slot 8 still holds the payment field of the last header;
                                        // "1" sets DIASVENCIMIENTO to 30, and any other value sets
                                        // it to 0.
                                        if (arrCADENA[8] == "1")
                                        {
                                            qryHeaderAux = qryHeaderAux.Replace("@D", "30");
                                        }
                                        else
                                        {
                                            qryHeaderAux = qryHeaderAux.Replace("@D", "0");
                                        }

                                        int rowsAffected = MisFunciones.EjecutarConsulta(qryHeaderAux);
                                        if (rowsAffected > 0)
                                        {
                                            // The current order moves to the continuation only
                                            // when its insert reported rows; otherwise later lines
                                            // keep going to the previous order.
                                            _ultimo_CODPRESUPUESTO = System.Convert.ToInt32(MisFunciones.ConsultarDatoRapido("SELECT max(CODPRESUPUESTO) as CODPRESUPUESTO FROM PRESUPUESTOVENTAS WHERE /*FECHAPRESUPUESTO*/FECGRA = '" + LiteralTexto(arrCADENA[7]) + "' /*ORDER BY FECGRA DESC*/ "));
                                        }
                                        else
                                        {
                                            MisFunciones.EscribirTXT_AUDITORIA("Detalle2", qryHeaderAux, @"NO_INSERTO\PEDIDO");
                                            System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arrCADENA[0] + " " + arrCADENA[1] + " " + arrCADENA[2] + " " + arrCADENA[3] + " " + arrCADENA[4] + " " + arrCADENA[5] + " ");
                                        }
                                        //--------------------------------
                                        qryDetalle = "declare @iva numeric, @precioventaneto numeric, @porcencomi numeric, @ultimo numeric, @promedio numeric  set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @2 ) )  set @porcencomi = (select porcencomi from productos where codproducto = @2 )  set @ultimo = (select ultimocosto from productos where codproducto = @2 )  set @promedio = (select costopp from productos where codproducto = @2 )  set @precioventaneto = (select precioventa from precio where codproducto = @2 and codlista = (select codlista from clientes where codcliente = (select codcliente from presupuestoventas where codpresupuesto = @c )) )  insert into PRESUPUESTOVENTASDETALLE(CODPRESUPUESTO, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDAD, codmoneda, iva, precioventaneto, porcencomi, descuento, costoultimo, costopromedio)  values (@c ,@2 ,@3 ,@3 ,@4, 1, @iva , @precioventaneto, @porcencomi, @5, @ultimo, @promedio)       update presupuestoventas set totaliva = totaliva + round((((@precioventaneto * @iva)/100) * @4),0) where codpresupuesto = @c  ";
                                        // Commas in the quantity become dots because
                                        // LiteralNumerico parses with the invariant culture, so
                                        // "2,5" is sent as "2.5".
                                        qryDetalle = qryDetalle.Replace("@c", _ultimo_CODPRESUPUESTO.ToString()).Replace("@2", LiteralNumerico(arrCADENA[2])).Replace("@3", LiteralNumerico(arrCADENA[3])).Replace("@4", LiteralNumerico(arrCADENA[4].Replace(",", "."))).Replace("@5", LiteralNumerico(arrCADENA[5]));

                                        rowsAffected = MisFunciones.EjecutarConsulta(qryDetalle);
                                        if (rowsAffected > 0)
                                        {
                                            //nada
                                        }
                                        else
                                        {
                                            MisFunciones.EscribirTXT_AUDITORIA("Detalle3", qryDetalle, @"NO_INSERTO\PEDIDO");
                                            System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arrCADENA[0] + " " + arrCADENA[1] + " " + arrCADENA[2] + " " + arrCADENA[3] + " " + arrCADENA[4] + " " + arrCADENA[5] + " ");
                                        }
                                        //--------------------------------
                                        maxLinea++;
                                    }
                                    else
                                    {
                                        // Same insert and totaliva update as the continuation
                                        // branch, except that the average cost is not stored and
                                        // lineanumero is set to 0.
                                        qryDetalle = "declare @iva numeric, @precioventaneto numeric, @porcencomi numeric, @ultimo numeric/*, @promedio numeric*/  set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @2 ) )  set @porcencomi = (select porcencomi from productos where codproducto = @2 )  set @ultimo = (select ultimocosto from productos where codproducto = @2 )  set @precioventaneto = (select precioventa from precio where codproducto = @2 and codlista = (select codlista from clientes where codcliente = (select codcliente from presupuestoventas where codpresupuesto = @c )) )  insert into PRESUPUESTOVENTASDETALLE(CODPRESUPUESTO, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDAD, codmoneda, iva, precioventaneto, porcencomi, descuento, costoultimo/*, costopromedio*/, lineanumero)  values (@c ,@2 ,@3 ,@3 ,@4, 1, @iva , @precioventaneto, @porcencomi, @5, @ultimo/*, @promedio*/, 0)       update presupuestoventas set totaliva = totaliva + round((((@precioventaneto * @iva)/100) * @4),0) where codpresupuesto = @c  ";
                                        qryDetalle = qryDetalle.Replace("@c", _ultimo_CODPRESUPUESTO.ToString()).Replace("@2", LiteralNumerico(arrCADENA[2])).Replace("@3", LiteralNumerico(arrCADENA[3])).Replace("@4", LiteralNumerico(arrCADENA[4].Replace(",", "."))).Replace("@5", LiteralNumerico(arrCADENA[5]));

                                        // The line count grows whether or not the insert reported
                                        // rows.
                                        int rowsAffected = MisFunciones.EjecutarConsulta(qryDetalle);
                                        if (rowsAffected > 0)
                                        {
                                            //nada
                                        }
                                        else
                                        {
                                            MisFunciones.EscribirTXT_AUDITORIA("Detalle4", qryDetalle, @"NO_INSERTO\PEDIDO");
                                            System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arrCADENA[0] + " " + arrCADENA[1] + " " + arrCADENA[2] + " " + arrCADENA[3] + " " + arrCADENA[4] + " " + arrCADENA[5] + " ");
                                        }
                                        //--------------------------------
                                        maxLinea++;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception ends only this record, and the loop continues with
                                // the next character. The log holds all three queries, with empty
                                // text for any not yet built.
                                EscribirTXT_titulado3("ERROR_", ex.Message);
                                MisFunciones.EscribirTXT_AUDITORIA("ERROR", ex.Message + Environment.NewLine + Environment.NewLine + qry + Environment.NewLine + Environment.NewLine + qryHeaderAux + Environment.NewLine + Environment.NewLine + qryDetalle, @"ERRORES");
                            }

                            
                        }
                    }
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 2) == "!-") //ultimo registro = fin de cadena
                {

                    //si el ultimo es pedido na mas entonces no ejecuta estructura repetitiva
                    if (_ultimo_CODPRESUPUESTO != 0)
                    {
                        // No further "¿1" marker will close the last order, so its total is
                        // computed here.
                        ActualizarPrecioEnCabecera(_ultimo_CODPRESUPUESTO);
                    }
                    //-----------------------------------------------------------------------

                    STR_RESPUESTA = strNCCS;
                    if (STR_RESPUESTA != "")
                    {
                        // Drops the trailing "*", so codes "A*B*" become "A*B"; an empty reply
                        // stays empty.
                        STR_RESPUESTA = STR_RESPUESTA.Substring(0, STR_RESPUESTA.Length - 1);
                    }

                    STR_TIPO_RESPUESTA = @"ENVIADOS_PEDIDOS";
                    // Sends the reply after its type is set; the return below stops the loop, so
                    // characters after "!-" are never read.
                    ResponderDebidamente();

                    return;
                }
                else
                {
                    // Any other character, spaces included, belongs to the current field.
                    B = B + STR_CADENA_A_OPERAR.Substring(i, 1);
                }
            }
        }

        /// <summary>
        /// Para que consulte el total y se lo asigne en la cabecera
        /// </summary>
        /// <param name="_ultimo_codpresupuesto">codigo de la cabecera del pedido se le debe indicar por parametro</param>
        private void ActualizarPrecioEnCabecera(int _ultimo_codpresupuesto)
        {
            // se guarda el total 
            string qryAuxSql = "update presupuestoventas set totalgravada = (select round(sum(CANTIDAD * PRECIOVENTANETO),0) from PRESUPUESTOVENTASDETALLE where CODPRESUPUESTO = @c ) where codpresupuesto = @c ";

            // The code goes into the SQL as a plain number. Example: lines of 2 × 1500 and 1 ×
            // 3000 give totalgravada 6000; an order with no lines gets NULL, because SUM over no
            // rows is NULL.
            qryAuxSql = qryAuxSql.Replace("@c", _ultimo_codpresupuesto.ToString());

            try
            {
                // Opens the shared connection only when it is closed and leaves it open for the
                // next call.
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                SqlCommand oComImp = new SqlCommand(qryAuxSql, con);
                oComImp.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Errors are logged with the query and not rethrown, so the caller carries on with
                // the next record.
                EscribirTXT_titulado3("ERROR_", ex.Message, qryAuxSql, @"ActualizarPrecioEnCabecera()");
            }
            finally
            {
            }
        }

        /// <summary>
        /// Recomputes a sale's totals. totalgravada sums quantity times net price over lines with
        /// IVA other than 0, and totalexenta sums quantity times list price over lines with IVA 0;
        /// ISNULL turns an empty set into 0. totaliva is rounded to whole units.
        /// </summary>
        private void ActualizarPrecioEnCabeceraVenta(int _ultimo_codventa)
        {
            string qryAuxSql = "update ventas set totalgravada = (select ISNULL(round(sum(CANTIDADVENTA * PRECIOVENTANETO),0),0) from VENTASDETALLE where CODVENTA = @c and IVA <> 0) where codventa = @c " + Environment.NewLine +
                                   "update ventas set totaliva = round(totaliva, 0) where codventa = @c " + Environment.NewLine +
                                   "update ventas set totalexenta = (select ISNULL(round(sum(CANTIDADVENTA * PRECIOVENTALISTA),0),0) from VENTASDETALLE where CODVENTA = @c and IVA = 0) where codventa = @c ";

            qryAuxSql = qryAuxSql.Replace("@c", _ultimo_codventa.ToString());

            try
            {
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                SqlCommand oComImp = new SqlCommand(qryAuxSql, con);
                oComImp.ExecuteNonQuery();

                // These run only when the update batch did not throw, since an exception jumps to
                // the catch; both read the totals just written.
                ActualizarCajaFormaCobroYFacturaCobrar(_ultimo_codventa);
                InsertarRegistroEnAuditoria(_ultimo_codventa);
            }
            catch (Exception ex)
            {
                EscribirTXT_titulado3("ERROR_", ex.Message, qryAuxSql, @"ActualizarPrecioEnCabeceraVenta()");
            }
            finally
            {

            }
        }

        /// <summary>
        /// Actualiza los datos de forma de cobro (tabla: CAJAFORMACOBRO), o factura por pagar (tabla: FACTURACOBRAR) dependiendo de la modalidad de pago de la venta.
        /// Se le deberá pasar el código de la factura (venta) por parámetro.
        /// </summary>
        /// <param name="_codventa">Código de la factura (venta)</param>
        private void ActualizarCajaFormaCobroYFacturaCobrar(int _codventa)
        {
            // modalidadpago is compared as text: "0" takes the cash path, and any other value,
            // empty included, takes the credit path.
            string BCodModalPago = MisFunciones.ConsultarDatoRapido("select modalidadpago from ventas where codventa = " + _codventa);

            if (BCodModalPago == "0") //Si el pago es contado, entonces actualizar CAJAFORMACOBRO
            {
                // Highest receipt code tied to this sale, as text; "0" means no receipt row
                // exists.
                string BCodIngreso = MisFunciones.ConsultarDatoRapido("select isnull(cast(max(codingreso) as varchar), 0) from cajafacturascobradas where codventa = " + _codventa);

                if (BCodIngreso != "0")
                {
                    // Amount = exenta + gravada + iva − descuento, where max() over the single
                    // sale row yields its own values. Example: 0 + 6000 + 600 − 100 = 6500.
                    string qryAuxSql = "update CAJAFORMACOBRO set IMPORTE = (select (max(TOTALEXENTA)+max(TOTALGRAVADA)+max(TOTALIVA))-max(TOTALDESCUENTO) from VENTAS where CODVENTA = " + _codventa + " ) where codingreso = " + BCodIngreso + " ";

                    try
                    {
                        if (con.State == ConnectionState.Closed)
                        {
                            con.Open();
                        }
                        SqlCommand oComImp = new SqlCommand(qryAuxSql, con);
                        oComImp.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        EscribirTXT_titulado3("ERROR_", ex.Message, qryAuxSql, @"ActualizarCajaFormaCobro()");
                    }
                    finally
                    {
                    }
                }
                else
                {
                    // Without a receipt there is no row to update, so only the lookup query is
                    // logged.
                    EscribirTXT_titulado3("ERROR_", "VALOR DEVUELTO = " + BCodIngreso, "select isnull(max(codingreso), 0) from cajafacturascobradas where codventa = " + _codventa, @"getCodingreso()");
                }
            }
            else //Si es a crédito, entonces actualizar FACTURASCOBRAR
            {
                // Every FACTURACOBRAR row of this sale gets the full sale total as both balance
                // and installment amount.
                string qryAuxSql = " update FACTURACOBRAR " +
                                   " set SALDOCUOTA   = (select (max(TOTALEXENTA)+max(TOTALGRAVADA)+max(TOTALIVA))-max(TOTALDESCUENTO) from VENTAS where CODVENTA = " + _codventa + " ) " +
                                   " ,IMPORTECUOTA = (select (max(TOTALEXENTA)+max(TOTALGRAVADA)+max(TOTALIVA))-max(TOTALDESCUENTO) from VENTAS where CODVENTA = " + _codventa + " ) " +
                                   " where codventa = " + _codventa + " ";

                try
                {
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }
                    SqlCommand oComImp = new SqlCommand(qryAuxSql, con);
                    oComImp.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, qryAuxSql, @"ActualizarFacturaCobrar()");
                }
                finally
                {
                }
            }
        }

        private void InsertarRegistroEnAuditoria(int _CODVENTA)
        {
            // The audit code is the table maximum plus one. FECHAVENTA is formatted with style 103
            // (dd/mm/yyyy) and used for both the movement and process dates. DETALLE counts the
            // sale's lines, and OBSERVACION prefixes the client's surname and name with "CLIENTE:
            // ".
            string qryAuxSql = " declare @CODIGO as numeric, @COTIZ2 as numeric, @SUCURSAL as VARCHAR(40), @FECHA AS VARCHAR(20), @NUMERO AS VARCHAR(20), @OBSERVACION AS VARCHAR(100), @IMPORTE AS NUMERIC, @DETALLE AS NUMERIC " + Environment.NewLine +
                               " set @CODIGO = (select isnull(MAX(CODIGO),0)+1 from AUDITORIAMOVIMIENTOS)  " + Environment.NewLine +
                               " set @COTIZ2 = (SELECT COTIZACION2 FROM VENTAS WHERE CODVENTA = " + _CODVENTA + ") " + Environment.NewLine +
                               " set @SUCURSAL = (SELECT DESSUCURSAL FROM SUCURSAL WHERE CODSUCURSAL = (SELECT CODSUCURSAL FROM VENTAS WHERE CODVENTA = " + _CODVENTA + ") ) " + Environment.NewLine +
                               " set @FECHA = (SELECT CONVERT(VARCHAR(10), FECHAVENTA, 103) FROM VENTAS WHERE CODVENTA = " + _CODVENTA + ") " + Environment.NewLine +
                               " set @NUMERO = (SELECT RTRIM(NUMVENTA) FROM VENTAS WHERE CODVENTA = " + _CODVENTA + ") " + Environment.NewLine +
                               " set @OBSERVACION = 'CLIENTE: ' + (SELECT RTRIM(APELLIDO) + ' ' + RTRIM(NOMBRE) FROM CLIENTES WHERE CODCLIENTE IN (SELECT CODCLIENTE FROM VENTAS WHERE CODVENTA = " + _CODVENTA + ") ) " + Environment.NewLine +
                               " set @IMPORTE = (SELECT TOTALGRAVADA + TOTALIVA + TOTALEXENTA - TOTALDESCUENTO FROM VENTAS WHERE CODVENTA = " + _CODVENTA + ") " + Environment.NewLine +
                               " set @DETALLE = (SELECT COUNT(CODPRODUCTO) FROM VENTASDETALLE WHERE CODVENTA = " + _CODVENTA + ") " + Environment.NewLine +
                               " insert into AUDITORIAMOVIMIENTOS(CODIGO, EMPRESA, MOVIMIENTO, COMPROBANTE, SUCURSAL, NUMERO, MONEDA, COTIZACION1, COTIZACION2, FECHAMOVIMIENTO, FECHAPROCESO, OBSERVACION, IMPORTE, DETALLE, FECHA, USUARIO, NIVEL, INSERTAR, MODIFICAR, ELIMINAR) " + Environment.NewLine +
                               " values (@CODIGO, 1, 'VENTAS POR DISPOSITIVO', 'FACTURA', @SUCURSAL, @NUMERO, 'GUARANIES', 1, @COTIZ2, @FECHA, @FECHA, @OBSERVACION, @IMPORTE, @DETALLE, GETDATE(), 'TCP', 'TCP', 1, 0, 0) ";

            try
            {
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                SqlCommand oComImp = new SqlCommand(qryAuxSql, con);
                oComImp.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                EscribirTXT_titulado3("ERROR_", ex.Message, qryAuxSql, @"InsertarRegistroEnAuditoria()");
            }
            finally
            {
            }
        }

        /// <summary>
        /// Checks that the text parses as a decimal under the invariant culture, where only
        /// surrounding spaces, a leading sign and a "." point are allowed. It returns the original
        /// text, not the parsed number. Null, empty, "1,5" or "1e3" throw FormatException; " 12 "
        /// passes and keeps its spaces.
        /// </summary>
        private static string LiteralNumerico(string valor)
        {
            decimal numero;
            if (!decimal.TryParse(valor, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out numero))
            {
                throw new FormatException("Valor numerico no valido: " + valor);
            }
            return valor;
        }

        private static string LiteralTexto(string valor)
        {
            // Doubles each single quote so the text can sit between quotes in SQL, for example a'b
            // becomes a''b; null is returned as null.
            return valor == null ? null : valor.Replace("'", "''");
        }
    }
}
