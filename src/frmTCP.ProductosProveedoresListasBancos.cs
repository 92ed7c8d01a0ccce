/*
 * Answers client sync requests for four SQL Server tables: products with stock in branch 1,
 * PROVEEDOR, TIPOLISTA and BANCO. Each method strips a role and user-number prefix from the shared
 * STR_CADENA_A_OPERAR field. A lone "!" body asks for every row; any other body is read as a list
 * of code/timestamp pairs. Rows are written into the shared STR_RESPUESTA field as '*'-separated
 * fields, each row ending in '?', using the form's shared connection con. Every request produces
 * two replies through ResponderDebidamente, first an INSERTAR_ type and then an ACTUALIZAR_ type,
 * half a second apart.
 */
using System;
using System.Collections.Generic;

using System.Linq;

using System.Windows.Forms;

using System.Threading;
using System.Data;
using System.Net.Sockets;  //NECESITAMOS ESTO PARA EL PROTOCOLO TCP
using System.Net;  //NECESITAMOS ESTO PARA IDENTIFICAR LA IP del PC
using System.Diagnostics;
using System.Data.SqlClient;

namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {
        //PROCEDIMIENTO PARA SINCRONIZAR PRODUCTOS DEL SERVER
        private void SincronizarProductos_Proceso()
        {
            // The message starts with a two-character role. Substring(3) then skips the role plus
            // one more character unread, so the message needs at least three characters before any
            // of this works.
            string str_rolUsuario = STR_CADENA_A_OPERAR.Substring(0, 2);
            string str_numeroUsuarioEntrada = "";

            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            // Everything before the first ']' is the user number, and the rest becomes the request
            // body. For example, "01:37]!" leaves role "01", user number "37" and body "!".
            // Without a ']' the user number stays empty and the body is left unchanged.
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    str_numeroUsuarioEntrada = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            }

            // Starts from the same base text as sSQL but becomes the "codes the client lacks"
            // query for the INSERTAR reply. sSQL becomes the "changed since the client's copy"
            // query for the ACTUALIZAR reply.
            String sSQL_params = ""; //CODIGO PARA VER QUE PRODUCTOS SE ENVIAN

            // The base filter keeps active products joined to their PRODUCTOSUCURSAL row for
            // branch 1 with positive CANTIDAD. A product without such a row never appears in
            // either reply. The twelve selected columns are the twelve fields of each reply row,
            // in this order.
            String sSQL = " SELECT P.codPRODUCTO, P.codigobarra, P.desPRODUCTO, P.fecgra, P.CODRUBRO, P.CODFAMILIA, P.CODLINEA, P.CODIVA, P.CODESTADOPRODUCTO, P.CODPROVEEDOR, P.CODMEDIDA, P.PRODUCTOACTIVO "
                          + " FROM PRODUCTOS P "
                          + " JOIN PRODUCTOSUCURSAL PS ON PS.CODPRODUCTO = P.CODPRODUCTO "
                          + " AND PS.CODSUCURSAL = 1 "
                          + " WHERE PS.CANTIDAD > 0 AND P.PRODUCTOACTIVO = 1 ";

            // A body of exactly "!" is the full-sync request: the base query runs with no code
            // filter and every matching product is sent as an insert. Any other body goes to the
            // pair-list parsing in the else branch.
            if (STR_CADENA_A_OPERAR == "!")
            {
                EscribirTXT_titulado2("SQL_productos 0 ", sSQL);
                EscribirTXT_titulado3("SQL_productos 0 ", sSQL);

                try
                {
                    string[] temp = new string[12];

                    // con is shared by the whole form, so it is opened only when it is closed. It
                    // is closed again after reading, both in the try and in the catch.
                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    SqlCommand cmd = new SqlCommand(sSQL, con);
                    SqlDataReader dr = cmd.ExecuteReader();

                    // Each row is appended as twelve fields joined by '*' and closed with '?'.
                    // Because those two characters are the delimiters, any '*' or '?' inside a
                    // value becomes '-'; a description "A*B?" travels as "A-B-". A query with no
                    // rows leaves STR_RESPUESTA empty.
                    while (dr.Read())
                    {
                        // A DBNull column gives an empty string through ToString, so a null column
                        // becomes an empty field instead of an error. Trim drops surrounding
                        // spaces before the value is sent.
                        temp[0] = dr["codPRODUCTO"].ToString().Trim();
                        temp[1] = dr["codigobarra"].ToString().Trim();
                        temp[2] = dr["desPRODUCTO"].ToString().Trim();
                        temp[3] = dr["fecgra"].ToString().Trim();
                        temp[4] = dr["CODRUBRO"].ToString().Trim();
                        temp[5] = dr["CODFAMILIA"].ToString().Trim();
                        temp[6] = dr["CODLINEA"].ToString().Trim();
                        temp[7] = dr["CODIVA"].ToString().Trim();
                        temp[8] = dr["CODESTADOPRODUCTO"].ToString().Trim();
                        temp[9] = dr["CODPROVEEDOR"].ToString().Trim();
                        temp[10] = dr["CODMEDIDA"].ToString().Trim();
                        temp[11] = dr["PRODUCTOACTIVO"].ToString().Trim();

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[4].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[5].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[6].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[7].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[8].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[9].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[10].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[11].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // On failure the error is logged with the SQL text and the method name. The
                    // reply below still goes out carrying whatever rows were appended before the
                    // exception.
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL, "SincronizarProductos_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // STR_TIPO_RESPUESTA and STR_RESPUESTA are both set before each
                // ResponderDebidamente call, which takes no arguments. In full sync every row goes
                // out as INSERTAR_PRODUCTOS.
                STR_TIPO_RESPUESTA = "INSERTAR_PRODUCTOS";
                ResponderDebidamente();
                Thread.Sleep(500);
                
                // STR_RESPUESTA is cleared so the ACTUALIZAR_PRODUCTOS reply goes out empty.
                // Without this line, the insert rows would be sent a second time as updates.
                STR_TIPO_RESPUESTA = "ACTUALIZAR_PRODUCTOS";
                STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                // The body here is a series of code '*' timestamp '?' pairs ended by "?!", such as
                // "15*t1?22*t2?!". sSQL_params is copied from sSQL before the '(' is added, so
                // only sSQL gets the parenthesised OR group. The parentheses keep every OR term
                // under the stock and active filters; since AND binds tighter than OR, the later
                // terms would otherwise escape them.
                sSQL += " AND ";
                sSQL_params = sSQL;
                sSQL += "(";

                // str_recibido collects the characters of the current token. parametros holds
                // every token as @p0, @p1 and so on, numbered by position. In a well-formed body,
                // codes take the even numbers and timestamps the odd ones.
                String str_recibido = "";
                List<KeyValuePair<string, string>> parametros = new List<KeyValuePair<string, string>>();
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {
                    // A '*' ends a code. The code becomes a parameter tested for equality in sSQL
                    // and for inequality in sSQL_params. For "15*" with no parameters yet, sSQL
                    // gains "(P.CODPRODUCTO = @p0 " and sSQL_params gains "P.CODPRODUCTO != @p0
                    // AND ".
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        string str_nombreParametro = "@p" + parametros.Count;
                        parametros.Add(new KeyValuePair<string, string>(str_nombreParametro, str_recibido));
                        sSQL = sSQL + "(P.CODPRODUCTO = " + str_nombreParametro + " ";
                        sSQL_params = sSQL_params + "P.CODPRODUCTO != " + str_nombreParametro + " AND ";
                        str_recibido = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        // CorregirHora_PM receives the value by reference while the afternoon
                        // marker is still present, so it must run before the markers are stripped
                        // on the next line. These Contains tests look for the markers without a
                        // leading space, while the removals below need one.
                        if (str_recibido.Contains("pm") || str_recibido.Contains("p.m.") || str_recibido.Contains("PM") || str_recibido.Contains("P.M."))
                        {
                            CorregirHora_PM(ref str_recibido);
                        }

                        // Removes each of the eight marker spellings together with its leading
                        // space, leaving the bare date and time text.
                        str_recibido = str_recibido.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        string str_nombreParametro = "@p" + parametros.Count;
                        // '.999' is appended so that, when the timestamp ends in whole seconds,
                        // FECGRA > value only matches rows written after the end of that second.
                        // For "10:15:30" the parameter becomes "10:15:30.999". AddWithValue later
                        // binds it as a string, leaving the conversion for the comparison to SQL
                        // Server.
                        parametros.Add(new KeyValuePair<string, string>(str_nombreParametro, str_recibido + ".999"));
                        sSQL = sSQL + "AND P.FECGRA > " + str_nombreParametro + ") OR ";
                        str_recibido = "";
                    }
                    else
                    {
                        // Any character other than '*' or '?' is added to the current token.
                        str_recibido = str_recibido + STR_CADENA_A_OPERAR.Substring(i, 1);
                    }

                    // This check runs after each character: when the '?' just handled is followed
                    // by '!', the list ends. Cutting three characters drops the trailing "OR ",
                    // and the ')' closes the group opened before the loop. Cutting four drops "AND
                    // " from sSQL_params. With pairs 15 and 22 the texts become base AND
                    // ((P.CODPRODUCTO = @p0 AND P.FECGRA > @p1) OR (P.CODPRODUCTO = @p2 AND
                    // P.FECGRA > @p3) ) and base AND P.CODPRODUCTO != @p0 AND P.CODPRODUCTO !=
                    // @p2.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        sSQL = sSQL.Substring(0, sSQL.Length - 3) + ")";
                        sSQL_params = sSQL_params.Substring(0, sSQL_params.Length - 4);
                        break;
                    }
                }

                // The insert query runs first. It returns stocked, active products whose codes are
                // not in the client's list.
                EscribirTXT_titulado2("SQL_productos N ", sSQL_params);
                EscribirTXT_titulado3("SQL_productos N ", sSQL_params);

                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    SqlCommand cmd = new SqlCommand(sSQL_params, con);
                    // Every parameter, timestamps included, is attached even though this text
                    // names only the code parameters. SQL Server accepts supplied parameters that
                    // the statement does not use.
                    foreach (KeyValuePair<string, string> parametro in parametros) { cmd.Parameters.AddWithValue(parametro.Key, parametro.Value); }
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codPRODUCTO"].ToString().Trim();
                        temp[1] = dr["codigobarra"].ToString().Trim();
                        temp[2] = dr["desPRODUCTO"].ToString().Trim();
                        temp[3] = dr["fecgra"].ToString().Trim();
                        temp[4] = dr["CODRUBRO"].ToString().Trim();
                        temp[5] = dr["CODFAMILIA"].ToString().Trim();
                        temp[6] = dr["CODLINEA"].ToString().Trim();
                        temp[7] = dr["CODIVA"].ToString().Trim();
                        temp[8] = dr["CODESTADOPRODUCTO"].ToString().Trim();
                        temp[9] = dr["CODPROVEEDOR"].ToString().Trim();
                        temp[10] = dr["CODMEDIDA"].ToString().Trim();
                        temp[11] = dr["PRODUCTOACTIVO"].ToString().Trim();

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[4].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[5].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[6].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[7].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[8].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[9].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[10].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[11].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL_params, "SincronizarProductos_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // INSERTAR_PRODUCTOS carries the products the client did not list. The pause keeps
                // it half a second ahead of the update reply built next.
                STR_TIPO_RESPUESTA = "INSERTAR_PRODUCTOS";
                ResponderDebidamente();
                Thread.Sleep(500);

                // The update query binds the same parametros list to a new command. Each pair
                // matches its product only when FECGRA is later than the client's timestamp, so
                // unchanged products produce no row.
                EscribirTXT_titulado2("SQL_productos A ", sSQL);
                EscribirTXT_titulado3("SQL_productos A ", sSQL);

                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    SqlCommand cmd = new SqlCommand(sSQL, con);
                    foreach (KeyValuePair<string, string> parametro in parametros) { cmd.Parameters.AddWithValue(parametro.Key, parametro.Value); }
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codPRODUCTO"].ToString().Trim();
                        temp[1] = dr["codigobarra"].ToString().Trim();
                        temp[2] = dr["desPRODUCTO"].ToString().Trim();
                        temp[3] = dr["fecgra"].ToString().Trim();
                        temp[4] = dr["CODRUBRO"].ToString().Trim();
                        temp[5] = dr["CODFAMILIA"].ToString().Trim();
                        temp[6] = dr["CODLINEA"].ToString().Trim();
                        temp[7] = dr["CODIVA"].ToString().Trim();
                        temp[8] = dr["CODESTADOPRODUCTO"].ToString().Trim();
                        temp[9] = dr["CODPROVEEDOR"].ToString().Trim();
                        temp[10] = dr["CODMEDIDA"].ToString().Trim();
                        temp[11] = dr["PRODUCTOACTIVO"].ToString().Trim();

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[4].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[5].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[6].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[7].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[8].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[9].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[10].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[11].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL, "SincronizarProductos_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                // Unlike the full-sync branch, this update reply carries rows. If the query threw,
                // it carries only what was appended before the error.
                STR_TIPO_RESPUESTA = "ACTUALIZAR_PRODUCTOS";
                ResponderDebidamente();
            }
        }

        //PROCEDIMIENTO PARA SINCRONIZAR PROVEEDORES DEL SERVER
        private void SincronizarProveedores_Proceso()
        {
            // The prefix is parsed exactly as in the product method: a two-character role, one
            // skipped character, then the user number up to the first ']'.
            string str_rolUsuario = STR_CADENA_A_OPERAR.Substring(0, 2);
            string str_numeroUsuarioEntrada = "";

            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    str_numeroUsuarioEntrada = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            }

            String sSQL_params = ""; //CODIGO PARA VER QUE PROVEEDORES SE ENVIAN

            // SELECT * with no filter returns every supplier. Only codPROVEEDOR, numPROVEEDOR,
            // apellido and fecgra are read, giving four fields per row.
            String sSQL = "SELECT * FROM PROVEEDOR ";

            // Full sync sends all suppliers as INSERTAR_PROVEEDORES, followed by an
            // ACTUALIZAR_PROVEEDORES reply whose body is cleared to empty.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    SqlCommand cmd = new SqlCommand(sSQL, con);
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codPROVEEDOR"].ToString().Trim();
                        temp[1] = dr["numPROVEEDOR"].ToString().Trim();
                        temp[2] = dr["apellido"].ToString().Trim();
                        temp[3] = dr["fecgra"].ToString().Trim();

                        // Rows use the product layout with four fields: '*' between fields, '?'
                        // after each row, and '*' or '?' inside values turned into '-'.
                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // STR_RESPUESTA is not cleared here, so a failed read still sends the rows
                    // collected so far as inserts.
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL, "SincronizarProveedores_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_PROVEEDORES";
                ResponderDebidamente();
                Thread.Sleep(500);
                
                STR_TIPO_RESPUESTA = "ACTUALIZAR_PROVEEDORES";
                STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                // There are no other conditions, so the OR groups need no outer parentheses.
                // sSQL_params starts straight after WHERE with the inequality tests.
                sSQL += "WHERE ";
                sSQL_params = sSQL;

                String str_recibido = "";
                List<KeyValuePair<string, string>> parametros = new List<KeyValuePair<string, string>>();
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {
                    // For "7*" as the first token, sSQL gains "(CODPROVEEDOR = @p0 " and
                    // sSQL_params gains "CODPROVEEDOR != @p0 AND ".
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        string str_nombreParametro = "@p" + parametros.Count;
                        parametros.Add(new KeyValuePair<string, string>(str_nombreParametro, str_recibido));
                        sSQL = sSQL + "(CODPROVEEDOR = " + str_nombreParametro + " ";
                        sSQL_params = sSQL_params + "CODPROVEEDOR != " + str_nombreParametro + " AND ";
                        str_recibido = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        // The p.m. value is handed to CorregirHora_PM before the markers are
                        // removed, just as for products.
                        if (str_recibido.Contains("pm") || str_recibido.Contains("p.m.") || str_recibido.Contains("PM") || str_recibido.Contains("P.M."))
                        {
                            CorregirHora_PM(ref str_recibido);
                        }

                        str_recibido = str_recibido.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        string str_nombreParametro = "@p" + parametros.Count;
                        // The '.999' suffix makes FECGRA > value skip rows within the same second
                        // as a whole-second client timestamp.
                        parametros.Add(new KeyValuePair<string, string>(str_nombreParametro, str_recibido + ".999"));
                        sSQL = sSQL + "AND FECGRA > " + str_nombreParametro + ") OR ";
                        str_recibido = "";
                    }
                    else
                    {
                        str_recibido = str_recibido + STR_CADENA_A_OPERAR.Substring(i, 1);
                    }

                    // After trimming, sSQL ends in "...@pN) "; no extra ')' is added because no
                    // group was opened before the loop. With one pair the texts become SELECT *
                    // FROM PROVEEDOR WHERE (CODPROVEEDOR = @p0 AND FECGRA > @p1) and SELECT * FROM
                    // PROVEEDOR WHERE CODPROVEEDOR != @p0.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        sSQL = sSQL.Substring(0, sSQL.Length - 3);
                        sSQL_params = sSQL_params.Substring(0, sSQL_params.Length - 4);
                        break;
                    }
                }

                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    // The insert query returns suppliers whose codes the client did not send.
                    SqlCommand cmd = new SqlCommand(sSQL_params, con);
                    foreach (KeyValuePair<string, string> parametro in parametros) { cmd.Parameters.AddWithValue(parametro.Key, parametro.Value); }
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codPROVEEDOR"].ToString().Trim();
                        temp[1] = dr["numPROVEEDOR"].ToString().Trim();
                        temp[2] = dr["apellido"].ToString().Trim();
                        temp[3] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // If this query fails, INSERTAR_PROVEEDORES still goes out with whatever rows
                    // were collected before the error.
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL_params, "SincronizarProveedores_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_PROVEEDORES";
                ResponderDebidamente();
                Thread.Sleep(500);
                
                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    // The update query returns listed suppliers whose FECGRA is later than the
                    // client's timestamp. It binds the same parameter list again on a fresh
                    // command.
                    SqlCommand cmd = new SqlCommand(sSQL, con);
                    foreach (KeyValuePair<string, string> parametro in parametros) { cmd.Parameters.AddWithValue(parametro.Key, parametro.Value); }
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codPROVEEDOR"].ToString().Trim();
                        temp[1] = dr["numPROVEEDOR"].ToString().Trim();
                        temp[2] = dr["apellido"].ToString().Trim();
                        temp[3] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL, "SincronizarProveedores_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                
                // The update reply is sent without a pause after it; STR_RESPUESTA keeps these
                // rows after the method returns.
                STR_TIPO_RESPUESTA = "ACTUALIZAR_PROVEEDORES";
                ResponderDebidamente();
            }
        }

        //PROCEDIMIENTO PARA SINCRONIZAR (PRECIOS) DEL SERVER
        private void SincronizarTipoLista_Proceso()
        {
            // Same prefix parsing as the other methods: role, one skipped character, then user
            // number up to ']'.
            string str_rolUsuario = STR_CADENA_A_OPERAR.Substring(0, 2);
            string str_numeroUsuarioEntrada = "";

            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    str_numeroUsuarioEntrada = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            }

            String sSQL_params = ""; //CODIGO PARA VER QUE LISTAS DE PRECIOS SE ENVIAN

            // Price lists use the four-field row layout: codLISTA, numLISTA, desLISTA and fecgra.
            String sSQL = "SELECT * FROM TIPOLISTA ";

            // A body of "!" sends every price list as INSERTAR_LISTAS, then an empty
            // ACTUALIZAR_LISTAS.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    SqlCommand cmd = new SqlCommand(sSQL, con);
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codLISTA"].ToString().Trim();
                        temp[1] = dr["numLISTA"].ToString().Trim();
                        temp[2] = dr["desLISTA"].ToString().Trim();
                        // fecgra is read in its own try. If the result set has no such column, the
                        // reader's indexer throws IndexOutOfRangeException and the field is sent
                        // empty, while the other three fields and the row are kept.
                        try
                        {
                           temp[3] = dr["fecgra"].ToString().Trim();
                        }
                        catch (Exception)
                        {  
                            temp[3] = ""; }

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // This full-sync catch keeps any partial rows in STR_RESPUESTA, unlike the
                    // catches in the pair-list branch below.
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL, "SincronizarTipoLista_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_LISTAS";
                ResponderDebidamente();
                Thread.Sleep(500);
                
                STR_TIPO_RESPUESTA = "ACTUALIZAR_LISTAS";
                STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                // The WHERE clause is built from the pair list exactly as for suppliers, with
                // CODLISTA as the code column.
                sSQL += "WHERE ";
                sSQL_params = sSQL;

                String str_recibido = "";
                List<KeyValuePair<string, string>> parametros = new List<KeyValuePair<string, string>>();
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        string str_nombreParametro = "@p" + parametros.Count;
                        parametros.Add(new KeyValuePair<string, string>(str_nombreParametro, str_recibido));
                        // For "3*" as the first token, sSQL gains "(CODLISTA = @p0 " and
                        // sSQL_params gains "CODLISTA != @p0 AND ".
                        sSQL = sSQL + "(CODLISTA = " + str_nombreParametro + " ";
                        sSQL_params = sSQL_params + "CODLISTA != " + str_nombreParametro + " AND ";
                        str_recibido = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        // Afternoon timestamps are passed to CorregirHora_PM before the marker
                        // text is stripped.
                        if (str_recibido.Contains("pm") || str_recibido.Contains("p.m.") || str_recibido.Contains("PM") || str_recibido.Contains("P.M."))
                        {
                            CorregirHora_PM(ref str_recibido);
                        }

                        str_recibido = str_recibido.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        string str_nombreParametro = "@p" + parametros.Count;
                        // The '.999' suffix keeps lists saved in the same second as the client's
                        // copy out of the update result.
                        parametros.Add(new KeyValuePair<string, string>(str_nombreParametro, str_recibido + ".999"));
                        sSQL = sSQL + "AND FECGRA > " + str_nombreParametro + ") OR ";
                        str_recibido = "";
                    }
                    else
                    {
                        str_recibido = str_recibido + STR_CADENA_A_OPERAR.Substring(i, 1);
                    } 

                    // "?!" ends the list: "OR " is cut from sSQL and "AND " from sSQL_params,
                    // leaving a trailing space on each.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        sSQL = sSQL.Substring(0, sSQL.Length - 3);
                        sSQL_params = sSQL_params.Substring(0, sSQL_params.Length - 4);
                        break;
                    }
                }

                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    // The insert query returns price lists whose CODLISTA the client did not send.
                    SqlCommand cmd = new SqlCommand(sSQL_params, con);
                    foreach (KeyValuePair<string, string> parametro in parametros) { cmd.Parameters.AddWithValue(parametro.Key, parametro.Value); }
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codLISTA"].ToString().Trim();
                        temp[1] = dr["numLISTA"].ToString().Trim();
                        temp[2] = dr["desLISTA"].ToString().Trim();
                        try
                        {
                            // The same per-field guard as in full sync applies: a missing fecgra
                            // column becomes an empty field instead of aborting the row loop.
                            temp[3] = dr["fecgra"].ToString().Trim();
                        }
                        catch (Exception)
                        {
                            temp[3] = ""; }

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL_params, "SincronizarTipoLista_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                    // On failure the reply is cleared, so INSERTAR_LISTAS is sent empty rather
                    // than with partial rows.
                    STR_RESPUESTA = "";
                }

                STR_TIPO_RESPUESTA = "INSERTAR_LISTAS";
                ResponderDebidamente();
                Thread.Sleep(500);
                
                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    // The update query returns the listed price lists changed after the client's
                    // timestamps, using the same parameters.
                    SqlCommand cmd = new SqlCommand(sSQL, con);
                    foreach (KeyValuePair<string, string> parametro in parametros) { cmd.Parameters.AddWithValue(parametro.Key, parametro.Value); }
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codLISTA"].ToString().Trim();
                        temp[1] = dr["numLISTA"].ToString().Trim();
                        temp[2] = dr["desLISTA"].ToString().Trim();
                        try
                        {
                            temp[3] = dr["fecgra"].ToString().Trim();
                        }
                        catch (Exception)
                        {
                            temp[3] = ""; }

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL, "SincronizarTipoLista_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                    // The update reply is also cleared on failure, so ACTUALIZAR_LISTAS goes out
                    // empty.
                    STR_RESPUESTA = "";
                }
                
                STR_TIPO_RESPUESTA = "ACTUALIZAR_LISTAS";
                ResponderDebidamente();
            }
        }

        //PROCEDIMIENTO PARA SINCRONIZAR BANCOS DEL SERVER
        private void SincronizarBancos_Proceso()
        {
            // Same prefix parsing: role, one skipped character, then user number up to ']'.
            string str_rolUsuario = STR_CADENA_A_OPERAR.Substring(0, 2);
            string str_numeroUsuarioEntrada = "";

            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);

            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    str_numeroUsuarioEntrada = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            }

            String sSQL_params = "";

            // BANCO rows are sent as codBANCO, numBANCO, desBANCO and fecgra. Here a failed read
            // of any column, fecgra included, goes to the outer catch and ends the row loop.
            String sSQL = "SELECT * FROM BANCO ";

            // Full sync sends every bank as INSERTAR_BANCO and then an empty ACTUALIZAR_BANCO.
            // These reply types are singular, unlike those of the other three methods.
            if (STR_CADENA_A_OPERAR == "!")
            {
                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    SqlCommand cmd = new SqlCommand(sSQL, con);
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codBANCO"].ToString().Trim();
                        temp[1] = dr["numBANCO"].ToString().Trim();
                        temp[2] = dr["desBANCO"].ToString().Trim();
                        temp[3] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // Rows appended before an error stay in STR_RESPUESTA and are sent as inserts.
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL, "SincronizarBancos_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_BANCO";
                ResponderDebidamente();
                Thread.Sleep(500);
                
                STR_TIPO_RESPUESTA = "ACTUALIZAR_BANCO";
                STR_RESPUESTA = "";
                ResponderDebidamente();
            }
            else
            {
                // The pair list builds a CODBANCO equality-and-FECGRA group per pair in sSQL and a
                // CODBANCO inequality per code in sSQL_params.
                sSQL += "WHERE ";
                sSQL_params = sSQL;

                String str_recibido = "";
                List<KeyValuePair<string, string>> parametros = new List<KeyValuePair<string, string>>();
                for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
                {
                    if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                    {
                        string str_nombreParametro = "@p" + parametros.Count;
                        parametros.Add(new KeyValuePair<string, string>(str_nombreParametro, str_recibido));
                        // For "4*" as the first token, sSQL gains "(CODBANCO = @p0 " and
                        // sSQL_params gains "CODBANCO != @p0 AND ".
                        sSQL = sSQL + "(CODBANCO = " + str_nombreParametro + " ";
                        sSQL_params = sSQL_params + "CODBANCO != " + str_nombreParametro + " AND ";
                        str_recibido = "";
                    }
                    else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                    {
                        if (str_recibido.Contains("pm") || str_recibido.Contains("p.m.") || str_recibido.Contains("PM") || str_recibido.Contains("P.M."))
                        {
                            // CorregirHora_PM must see the p.m. marker, so it runs before the
                            // removals on the next line.
                            CorregirHora_PM(ref str_recibido);
                        }

                        str_recibido = str_recibido.Replace(" a.m.", "").Replace(" A.M.", "").Replace(" p.m.", "").Replace(" P.M.", "").Replace(" am", "").Replace(" AM", "").Replace(" pm", "").Replace(" PM", "");
                        string str_nombreParametro = "@p" + parametros.Count;
                        // The '.999' suffix means FECGRA > value skips banks saved within the same
                        // second as a whole-second client timestamp.
                        parametros.Add(new KeyValuePair<string, string>(str_nombreParametro, str_recibido + ".999"));
                        sSQL = sSQL + "AND FECGRA > " + str_nombreParametro + ") OR ";
                        str_recibido = "";
                    }
                    else
                    {
                        str_recibido = str_recibido + STR_CADENA_A_OPERAR.Substring(i, 1);
                    } 

                    // At "?!" the trailing "OR " and "AND " are cut; with one pair sSQL reads
                    // SELECT * FROM BANCO WHERE (CODBANCO = @p0 AND FECGRA > @p1).
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "?!")
                    {
                        sSQL = sSQL.Substring(0, sSQL.Length - 3);
                        sSQL_params = sSQL_params.Substring(0, sSQL_params.Length - 4);
                        break;
                    }
                }

                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    // The insert query returns banks whose codes are absent from the client's
                    // list.
                    SqlCommand cmd = new SqlCommand(sSQL_params, con);
                    foreach (KeyValuePair<string, string> parametro in parametros) { cmd.Parameters.AddWithValue(parametro.Key, parametro.Value); }
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codBANCO"].ToString().Trim();
                        temp[1] = dr["numBANCO"].ToString().Trim();
                        temp[2] = dr["desBANCO"].ToString().Trim();
                        temp[3] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    // A failure here still lets INSERTAR_BANCO go out, carrying any rows read
                    // before the error.
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL_params, "SincronizarBancos_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }

                STR_TIPO_RESPUESTA = "INSERTAR_BANCO";
                ResponderDebidamente();
                Thread.Sleep(500);
                
                try
                {
                    string[] temp = new string[12];

                    if (con.State == ConnectionState.Closed) { con.Open(); }
                    STR_RESPUESTA = ""; //inicializar respuesta.
                    // The update query reuses the parameter list on a new command and returns
                    // listed banks whose FECGRA is newer than the client's timestamp.
                    SqlCommand cmd = new SqlCommand(sSQL, con);
                    foreach (KeyValuePair<string, string> parametro in parametros) { cmd.Parameters.AddWithValue(parametro.Key, parametro.Value); }
                    SqlDataReader dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        temp[0] = dr["codBANCO"].ToString().Trim();
                        temp[1] = dr["numBANCO"].ToString().Trim();
                        temp[2] = dr["desBANCO"].ToString().Trim();
                        temp[3] = dr["fecgra"].ToString().Trim();

                        STR_RESPUESTA = STR_RESPUESTA
                                                + temp[0].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[1].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[2].Replace("*", "-").Replace("?", "-") + "*"
                                                + temp[3].Replace("*", "-").Replace("?", "-")
                                                + "?";
                    }
                    dr.Close();
                    con.Close();
                }
                catch (Exception ex)
                {
                    EscribirTXT_titulado3("ERROR_", ex.Message, sSQL, "SincronizarBancos_Proceso()");
                    System.Diagnostics.Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                    con.Close();
                }
                
                // ACTUALIZAR_BANCO ends the exchange; STR_RESPUESTA keeps these rows after the
                // method returns.
                STR_TIPO_RESPUESTA = "ACTUALIZAR_BANCO";
                ResponderDebidamente();
            }
        }
    }
}
