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
        private void SincronizarVentas_ProcesoBAKCUP()
        {
            bool bln_esnuevo = false;
            string tmp_aConverter = "";
            string[] arr_partePresup = new string[10];
            int i = 1, j_tipope = 0;
            string str_exitos = "";
            int int_lineanumero = 0, int_id_guardado = 0;
            for (int i_ = 0; i_ <= STR_CADENA_A_OPERAR.Length - 1; i_++)
            {
                if(STR_CADENA_A_OPERAR.Substring(i_, 1) == "¡")
                {
                    continue;
                }
                else if (STR_CADENA_A_OPERAR.Substring(i_, 1) == "¿")
                {
                    if (STR_CADENA_A_OPERAR.Substring(i_ + 1, 1) == "1")
                    {
                        j_tipope = 0;
                        if (int_id_guardado != 0)
                        {
                            ActualizarPrecioEnCabeceraVenta(int_id_guardado);
                        }
                    }
                    else
                    {
                        j_tipope = 1;
                    }
                    i_ += 1;
                }
                else if (STR_CADENA_A_OPERAR.Substring(i_, 1) == "*")
                {
                    if (j_tipope == 0)
                    {
                        switch (i)
                        {
                            case 1:
                                i = i + 1;
                                arr_partePresup[1] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                            case 2:
                                i = i + 1;
                                arr_partePresup[2] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                            case 3:
                                i = i + 1;
                                arr_partePresup[3] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                            case 4:
                                i = i + 1;
                                arr_partePresup[4] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                            case 5:
                                i = i + 1;
                                arr_partePresup[5] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                            case 6:
                                i = i + 1;
                                arr_partePresup[6] = tmp_aConverter.Replace("p.m.", "").Replace("a.m.", ""); ;
                                tmp_aConverter = "";
                                break;
                            case 7:
                                i = i + 1;
                                arr_partePresup[7] = tmp_aConverter.Replace("p.m.", "").Replace("a.m.", "");
                                tmp_aConverter = "";
                                break;
                            case 8:
                                i = i + 1;
                                arr_partePresup[8] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                            case 9:
                                i = 1;
                                arr_partePresup[9] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                        }
                    }
                    else
                    {
                        switch (i)
                        {
                            case 1:
                                i = i + 1;
                                arr_partePresup[1] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                            case 2:
                                i = i + 1;
                                arr_partePresup[2] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                            case 3:
                                i = i + 1;
                                arr_partePresup[3] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                            case 4:
                                i = 1;
                                arr_partePresup[4] = tmp_aConverter;
                                tmp_aConverter = "";
                                break;
                        }
                    }
                }
                else if (STR_CADENA_A_OPERAR.Substring(i_, 1) == "?")
                {
                    if (j_tipope == 0)
                    {
                        string str_sqlBiss = "select CODVENTA from VENTAS where CODVENDEDOR = @v2 and CODCLIENTE = @v3 and FECHAVENTA = @v7";
                        try
                        {
                            if (con.State == ConnectionState.Closed) { con.Open(); }
                            SqlCommand cmd = new SqlCommand(str_sqlBiss, con);
                            cmd.Parameters.AddWithValue("@v2", arr_partePresup[2]);
                            cmd.Parameters.AddWithValue("@v3", arr_partePresup[3]);
                            cmd.Parameters.AddWithValue("@v7", arr_partePresup[7]);
                            SqlDataReader sdrx = cmd.ExecuteReader();
                            if (sdrx.HasRows)
                            {
                                str_exitos += arr_partePresup[1] + "*";
                                bln_esnuevo = false;
                                sdrx.Close();
                            }
                            else
                            {
                                bln_esnuevo = true;
                                sdrx.Close();
                                //'SE GUARDA UBICACION A LA TABLA CLIENTES
                                string str1 = "select count(CODCLIENTE) from CLIENTES where GPS_LATITUD is null and GPS_LONGITUD is null and codcliente = @v3";
                                SqlCommand cmdGps = new SqlCommand(str1, con);
                                cmdGps.Parameters.AddWithValue("@v3", arr_partePresup[3]);
                                string strHaveGPS = Convert.ToString(cmdGps.ExecuteScalar());
                                if (strHaveGPS != "0" && strHaveGPS != "")
                                {
                                    string IStrx = "update clientes set GPS_LATITUD = @v5, GPS_LONGITUD = @v6, FECGRACENSO = @v7 where codcliente = @v3";
                                    SqlCommand cmdUbicacion = new SqlCommand(IStrx, con);
                                    cmdUbicacion.Parameters.AddWithValue("@v3", arr_partePresup[3]);
                                    cmdUbicacion.Parameters.AddWithValue("@v5", arr_partePresup[5].ToString());
                                    cmdUbicacion.Parameters.AddWithValue("@v6", arr_partePresup[6].ToString());
                                    cmdUbicacion.Parameters.AddWithValue("@v7", arr_partePresup[7].ToString());
                                    cmdUbicacion.ExecuteNonQuery();
                                }

                                string StrInert = "declare @CODIGO as numeric, @COTIZ2 as numeric, @CODRUTA as numeric, @CODSUCURSAL as numeric, @CODLISTA as numeric, @CODCHOFER as numeric set @CODIGO = (select isnull(MAX(codventa),0)+1 from VENTAS) set @COTIZ2 = (SELECT TOP(1) FACTORVENTA FROM COTIZACION WHERE CODMONEDA = 2 ORDER BY FECGRA DESC) set @CODRUTA = (SELECT CODRUTA FROM CLIENTES WHERE CODCLIENTE = @v3 ) set @CODLISTA = (SELECT CODLISTA FROM CLIENTES WHERE CODCLIENTE = @v3 ) set @CODCHOFER = (SELECT CODCHOFER FROM CLIENTES WHERE CODCLIENTE = @v3 ) set @CODSUCURSAL = (SELECT CODSUCURSAL FROM SUCURSAL WHERE NUMSUCURSAL = @v9 ) insert into VENTAS(CODVENTA, CODMONEDA, CODVENDEDOR, CODCOMPROBANTE, CODCLIENTE, CODSUCURSAL, CODUSUARIO, CODEMPRESA, NUMVENTA, FECHAVENTA, PORCENTAJEDESCUENTO, TOTALEXENTA, TOTALGRAVADA, TOTALIVA, TOTALDESCUENTO, COTIZACION1, COTIZACION2, MODALIDADPAGO, FECGRA, FECHAENVIO, ESTADO, TIPOVENTA, TIPOPRECIO, COMISIONPROFESIONAL, CODRUTA, GPS_LATITUD, GPS_LONGITUD, codlista, codchofer, codcondicion) values (@CODIGO, 1, @v2, 2, @v3, @CODSUCURSAL, 1, 1, @v1, @vfv, 0, 0, 0, 0, 0, 1, @COTIZ2, @v8, @v7, GETDATE(), 0, 2, 0, 0, @CODRUTA, @v5, @v6, @CODLISTA, @CODCHOFER, @cond) ";
                                if (arr_partePresup[8] == "0") { StrInert = StrInert.Replace("@cond", "2"); } else { StrInert = StrInert.Replace("@cond", "1"); }
                                SqlCommand cmd2 = new SqlCommand(StrInert, con);
                                cmd2.Parameters.AddWithValue("@v1", arr_partePresup[1]);
                                cmd2.Parameters.AddWithValue("@v2", arr_partePresup[2]);
                                cmd2.Parameters.AddWithValue("@v3", arr_partePresup[3]);
                                cmd2.Parameters.AddWithValue("@v5", arr_partePresup[5]);
                                cmd2.Parameters.AddWithValue("@v6", arr_partePresup[6]);
                                cmd2.Parameters.AddWithValue("@v7", arr_partePresup[7]);
                                cmd2.Parameters.AddWithValue("@vfv", arr_partePresup[7].Substring(0, 10) + " 00:00:00");
                                cmd2.Parameters.AddWithValue("@v8", arr_partePresup[8]);
                                cmd2.Parameters.AddWithValue("@v9", arr_partePresup[9]);
                                if (cmd2.ExecuteNonQuery() > 0)
                                {
                                    str_exitos += arr_partePresup[1] + "*";
                                    SqlCommand cmd9_1 = new SqlCommand("SELECT TOP(1) CODVENTA FROM VENTAS WHERE FECGRA = @vfecha ORDER BY CODVENTA DESC", con);
                                    cmd9_1.Parameters.AddWithValue("@vfecha", arr_partePresup[7]);
                                    int_id_guardado = Convert.ToInt32(cmd9_1.ExecuteScalar());
                                }
                                else
                                {
                                    System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arr_partePresup[0] + " " + arr_partePresup[1] + " " + arr_partePresup[2] + " " + arr_partePresup[3] + " " + arr_partePresup[4] + " " + arr_partePresup[5] + " ");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            bln_esnuevo = false;
                            EscribirTXT_titulado3("ERROR_", ex.Message, str_sqlBiss, "SincronizarVentas_Proceso()");
                        }
                        finally { if (con.State == ConnectionState.Open) { con.Close(); } }
                        int_lineanumero = 0;
                    }
                    else
                    {
                        if (bln_esnuevo == true)
                        {
                            string str_sqlBiss = "select CODVENTA from VENTASDETALLE where CODVENTA = @c and CODPRODUCTO = @v2 ";
                            str_sqlBiss = str_sqlBiss.Replace("@c", int_id_guardado.ToString());
                            try
                            {
                                if (con.State == ConnectionState.Closed) { con.Open(); }
                                SqlCommand cmd = new SqlCommand(str_sqlBiss, con);
                                cmd.Parameters.AddWithValue("@v2", arr_partePresup[2]);
                                SqlDataReader sdrx = cmd.ExecuteReader();
                                if (sdrx.HasRows)
                                {
                                    sdrx.Close();
                                }
                                else
                                {
                                    sdrx.Close();
                                    if (int_lineanumero >= 9999)
                                    {
                                        int_lineanumero = 0;
                                        if (int_id_guardado != 0)
                                        {
                                            // lanza el metodo que actualiza
                                            ActualizarPrecioEnCabeceraVenta(int_id_guardado);
                                        }
                                        string sqlCabecera = "";
                                        sqlCabecera = "declare @CODIGO as numeric, @COTIZ2 as numeric, @CODRUTA as numeric, @CODVENDEDOR as numeric, @CODCLIENTE as numeric, @GPS_LATITUD as varchar(20), @GPS_LONGITUD as varchar(20), @FECHAVENTA as varchar(20),@FECGRA as varchar(20),@FECHAENVIO as varchar(20), @MODALIDADPAGO as numeric, @CODLISTA as numeric, @CODCHOFER as numeric, @CODCONDICION as numeric, @NUMVENTA as varchar(20) " +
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
                                                SqlCommand cmd9_2 = new SqlCommand("SELECT TOP(1) CODVENTA FROM VENTAS WHERE FECGRA = @vfecha ORDER BY CODVENTA DESC", con);
                                                cmd9_2.Parameters.AddWithValue("@vfecha", arr_partePresup[7]);
                                                int_id_guardado = Convert.ToInt32(cmd9_2.ExecuteScalar());
                                            }
                                            else
                                            {
                                                System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arr_partePresup[0] + " " + arr_partePresup[1] + " " + arr_partePresup[2] + " " + arr_partePresup[3] + " " + arr_partePresup[4] + " " + arr_partePresup[5] + " ");
                                            }
                                            string strInert2 = "";
                                            strInert2 = "declare @iva numeric, @precioventaneto numeric(18,2), @porcencomi numeric(18,2), @ultimo numeric, @promedio numeric(18,2) " +
                                                "set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @v2 ) ) " +
                                                "set @porcencomi = (select porcencomi from productos where codproducto = @v2 ) " +
                                                "set @ultimo = (select ultimocosto from productos where codproducto = @v2 ) " +
                                                "set @promedio = (select costopp from productos where codproducto = @v2 ) " +
                                                "set @precioventaneto = (select precioventa from precio where codproducto = @v2 and codlista = (select codlista from clientes where codcliente = (select codcliente from ventas where codventa = @c )) ) " +
                                                "insert into VENTASDETALLE(CODVENTA, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDADVENTA, codmoneda, iva, precioventaneto, porcencomi, costoultimo, costopromedio, lineanumero, [DESC], descripcionproducto) " +
                                                    "values (@c ,@v2 ,@v3 ,@v3 ,@v4, 1, @iva, @precioventaneto, @porcencomi, @ultimo, @promedio, 0, 0, (select rtrim(desproducto) from productos where codproducto = @v2)) " +
                                                "update ventas set totaliva = totaliva + round((((@precioventaneto * @iva)/100) * @v4),0) where codventa = @c  ";
                                            strInert2 = strInert2.Replace("@c", Convert.ToString(int_id_guardado));
                                            decimal dec_cantidad = decimal.Parse(arr_partePresup[4].Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture);
                                            SqlCommand cmd3 = new SqlCommand(strInert2, con);
                                            cmd3.Parameters.AddWithValue("@v2", arr_partePresup[2]);
                                            cmd3.Parameters.AddWithValue("@v3", arr_partePresup[3]);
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
                                                cmdStock.Parameters.AddWithValue("@v2", arr_partePresup[2]);
                                                cmdStock.ExecuteNonQuery();
                                            }
                                            else
                                            {
                                                System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arr_partePresup[0] + " " + arr_partePresup[1] + " " + arr_partePresup[2] + " " + arr_partePresup[3] + " " + arr_partePresup[4] + " " + arr_partePresup[5] + " ");
                                            }
                                            int_lineanumero += 1;
                                    }
                                    else
                                    {
                                        string strInert2 = "";
                                        strInert2 = "declare @iva numeric, @precioventaneto numeric(18,2), @porcencomi numeric(18,2), @ultimo numeric, @promedio numeric(18,2) " +
                                            "set @iva = (select porcentajeiva from iva where codiva = (select codiva from productos where codproducto = @v2 ) ) " +
                                            "set @porcencomi = (select porcencomi from productos where codproducto = @v2 ) " +
                                            "set @ultimo = (select ultimocosto from productos where codproducto = @v2 ) " +
                                            "set @promedio = (select costopp from productos where codproducto = @v2 ) " +
                                            "set @precioventaneto = (select precioventa from precio where codproducto = @v2 and codlista = (select codlista from clientes where codcliente = (select codcliente from ventas where codventa = @c )) ) " +
                                            "insert into VENTASDETALLE(CODVENTA, CODPRODUCTO, PRECIOVENTABRUTO, PRECIOVENTALISTA, CANTIDADVENTA, codmoneda, iva, precioventaneto, porcencomi, costoultimo, costopromedio, lineanumero, [DESC], descripcionproducto) " +
                                                "values (@c ,@v2 ,@v3 ,@v3 ,@v4, 1, @iva, @precioventaneto, @porcencomi, @ultimo, @promedio, 0, 0, (select rtrim(desproducto) from productos where codproducto = @v2)) " +
                                            "update ventas set totaliva = totaliva + round((((@precioventaneto * @iva)/100) * @v4),0) where codventa = @c  ";
                                        strInert2 = strInert2.Replace("@c", Convert.ToString(int_id_guardado));
                                        decimal dec_cantidad = decimal.Parse(arr_partePresup[4].Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture);
                                        SqlCommand cmd3 = new SqlCommand(strInert2, con);
                                        cmd3.Parameters.AddWithValue("@v2", arr_partePresup[2]);
                                        cmd3.Parameters.AddWithValue("@v3", arr_partePresup[3]);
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
                                            cmdStock.Parameters.AddWithValue("@v2", arr_partePresup[2]);
                                            cmdStock.ExecuteNonQuery();
                                        }
                                        else
                                        {
                                            System.Diagnostics.Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " + arr_partePresup[0] + " " + arr_partePresup[1] + " " + arr_partePresup[2] + " " + arr_partePresup[3] + " " + arr_partePresup[4] + " " + arr_partePresup[5] + " ");
                                        }
                                        int_lineanumero += 1;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                EscribirTXT_titulado3("ERROR_", ex.Message, str_sqlBiss, "SincronizarVentas_Proceso()");
                            }
                            finally { if (con.State == ConnectionState.Open) { con.Close(); } }
                        }
                    }
                }
                else
                {
                    if (STR_CADENA_A_OPERAR.Substring(i_, 2) == "!-")
                    {
                        if (int_id_guardado != 0)
                        {
                            ActualizarPrecioEnCabeceraVenta(int_id_guardado);
                        }
                        STR_RESPUESTA = str_exitos;
                        if (STR_RESPUESTA != "")
                        {
                            STR_RESPUESTA = STR_RESPUESTA.Substring(0, STR_RESPUESTA.Length - 1);
                        }
                        STR_TIPO_RESPUESTA = "ENVIADOS_VENTAS";
                        ResponderDebidamente();
                        return;
                    }
                    tmp_aConverter = tmp_aConverter + STR_CADENA_A_OPERAR.Substring(i_, 1);
                }
            }
        }
    }
}
