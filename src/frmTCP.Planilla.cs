/*
 * Answers a PLANILLA request from a mobile device with two replies on the open connection: first
 * the clients, then the open installments of their sales. The request string carries a role code,
 * a number bound to DE.CODCOBRADOR ending in "]", and '?'-separated lists of client and sale
 * codes, which become "!=" exclusions. A first query finds sales under that number that still have
 * a balance. Its client and sale codes then narrow the client query and build the installment
 * query. Each stage opens the shared connection, closes it when done, and logs its own failure
 * without stopping the later stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;

using System.Data.SqlClient;
using System.Data;

namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {

        private void SincronizarPlanilla_Proceso()
        {
            // A string shorter than three characters can't hold the two-character role plus its
            // separator, so the method returns without sending any reply.
            if (STR_CADENA_A_OPERAR == null || STR_CADENA_A_OPERAR.Length < 3)
            {
                return;
            }

            // Example: "CE?5]20*114*?!146*144?" gives role "CE"; skipping three characters leaves
            // "5]20*114*?!146*144?".
            string rolUsuario = STR_CADENA_A_OPERAR.Substring(0, 2);
            string numeroPlanilla = "";


            //-- agarrar el numero de planilla
            STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(3);
            // Scans for the first "]": everything before it becomes numeroPlanilla ("5" in the
            // example) and "20*114*?!146*144?" remains. Without any "]" the number stays empty and
            // the string is kept whole.
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "]")
                {
                    numeroPlanilla = STR_CADENA_A_OPERAR.Substring(0, i);
                    STR_CADENA_A_OPERAR = STR_CADENA_A_OPERAR.Substring(i + 1);
                    break;
                }
            }

            //-- query que trae los codclientes y codventa de los ya entregados
            string qry_traer_codigos_clientes_y_ventas =
                "SELECT C.CODCLIENTE, DE.CODVENTA, COUNT(DE.CODVENTA) AS CANTIDAD " +
                "FROM DOCUMENTOSENTREGADOS DE " +
                "JOIN FACTURACOBRAR FC ON FC.CODVENTA = DE.CODVENTA " +
                "JOIN VENTAS V ON V.CODVENTA = DE.CODVENTA " +
                "JOIN CLIENTES C ON C.CODCLIENTE = V.CODCLIENTE " +
                "WHERE FC.SALDOCUOTA > 0 " +
                " AND DE.CODCOBRADOR = @1" +
                " AND DE.CODCOMPROBANTE = 42 @2 " + //--supuestamente es la factura
                " GROUP BY DE.CODVENTA, C.CODCLIENTE " +
                "ORDER BY C.CODCLIENTE ";




            //-- Analisar cadena de verificacion
            //CE?20*114*89*93*12011*!146*144*145?
            string[] CADENA_A_ANALIZAR = STR_CADENA_A_OPERAR.Split('?');
            // In the example, splitting on '?' gives "20*114*", "!146*144" and "". The client
            // codes are then "20", "114", "", and with '!' removed the sale codes are "146",
            // "144". A missing second part yields a single empty sale code.
            string[] EXCEPCION_CODCLIENTE_STR = CADENA_A_ANALIZAR[0].Replace("?", "").Split('*');
            string[] EXCEPCION_CODVENTA_STR = (CADENA_A_ANALIZAR.Length > 1 ? CADENA_A_ANALIZAR[1] : "").Replace("?", "").Replace("!", "").Split('*');


            string excepciones_codventa = "";
            List<string> valores_codventa = new List<string>();



            // Stops at the first empty code, so a trailing '*' or an empty list adds nothing. Each
            // code gets its own indexed parameter; for the example the text is "AND DE.CODVENTA !=
            // @codventa0 AND DE.CODVENTA != @codventa1 ".
            for (int i = 0; i <= EXCEPCION_CODVENTA_STR.Length - 1; i++)
            {
                if (EXCEPCION_CODVENTA_STR[i] == "")
                {
                    break;
                }
                excepciones_codventa = excepciones_codventa + "AND DE.CODVENTA != @codventa" + i + " ";
                valores_codventa.Add(EXCEPCION_CODVENTA_STR[i]);
            }



            qry_traer_codigos_clientes_y_ventas = qry_traer_codigos_clientes_y_ventas.Replace("@2", excepciones_codventa);





            int cantidad = 0;
            string anterior = "";
            // Sized to the raw count, so slots left unfilled stay null; the loop that builds
            // client exclusions stops at the first null.
            string[] EXCEPCION_CODCLIENTE = new string[EXCEPCION_CODCLIENTE_STR.Count()];

            //-- filtrar los codclientes repetidos (eliminar los repetidos)
            foreach (string pos in EXCEPCION_CODCLIENTE_STR)
            {
                // A code is dropped only when it equals the one kept just before it, so only
                // adjacent repeats vanish. "20*20*114" keeps "20" and "114", while "20*114*20"
                // keeps all three; empty codes are skipped.
                if (pos != anterior && pos != "")
                {
                    EXCEPCION_CODCLIENTE[cantidad] = pos;
                    anterior = pos;
                    cantidad++;
                }
            }






            string qry_traer_datos_clientes =
                "SELECT CODCLIENTE, " +
                "CODCOBRADOR, " +
                "NUMCLIENTE, " +
                "NOMBRE, " +
                "APELLIDO, " +
                "NUMCEDULA, " +
                "RUC, " +
                "TELEFONO, " +
                "CELULAR, " +
                "DIRECCION, " +
                "FECGRA, " +
                "ISNULL(GPS_LATITUD,'') AS GPS_LATITUD, " +
                "ISNULL(GPS_LONGITUD,'') AS GPS_LONGITUD, " +
                "ISNULL(FECGRACENSO,'') AS FECGRACENSO " +

                "FROM CLIENTES @3 ";

            string excepcion = "";
            List<string> valores_codcliente = new List<string>();
            foreach (string pos in EXCEPCION_CODCLIENTE)
            {
                if (pos == "" || pos == null)
                {
                    break;
                }
                // Names are taken from the list count before adding, so they run @codcliente0,
                // @codcliente1 and onward in step with valores_codcliente.
                excepcion = excepcion + "AND CODCLIENTE != @codcliente" + valores_codcliente.Count + " ";
                valores_codcliente.Add(pos);
            }



            // The fixed "CODCLIENTE != 0" gives a WHERE clause onto which every later " AND …"
            // piece, here and after the first query, can be appended.
            qry_traer_datos_clientes = qry_traer_datos_clientes.Replace("@3", "WHERE CODCLIENTE != 0 " + excepcion);




            try
            {
                string codclientes_ya_existentes = "";

                string filtro_codcliente = "";
                string filtro_codventa = "";




                // con is a form-wide field; it is opened only when closed and is closed at the end
                // of each stage, so each of the three stages reopens it.
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }


                SqlCommand com = new SqlCommand(qry_traer_codigos_clientes_y_ventas, con);
                // The collector value and each excluded sale code are passed as the strings taken
                // from the request.
                com.Parameters.AddWithValue("@1", numeroPlanilla);
                for (int i = 0; i < valores_codventa.Count; i++)
                {
                    com.Parameters.AddWithValue("@codventa" + i, valores_codventa[i]);
                }
                Debug.WriteLine(">>>>> " + qry_traer_codigos_clientes_y_ventas);
                SqlDataReader sdr = com.ExecuteReader();
                while (sdr.Read())
                {
                    if (sdr["codcliente"].ToString().Trim() != codclientes_ya_existentes)
                    {
                        // Each row appends " CODCLIENTE = n OR" with the code inserted as literal
                        // text, so a client with several sales appears once per sale.
                        filtro_codcliente = filtro_codcliente + " CODCLIENTE = " + sdr["codcliente"].ToString().Trim() + " OR";
                    }
                    filtro_codventa = filtro_codventa + " V.CODVENTA = " + sdr["codventa"].ToString().Trim() + " OR";

                }
                sdr.Close();
                con.Close();


                //--*** RECORTAR LA CADENA FILTRO
                //---  X)   CODCLIENTE = 1 OR CODCLIENTE = 2 OR CODCLIENTE = 5 OR
                //---             |                                             |
                //---             |                                            NO QUIERO
                //---             |
                //---             |
                //---          input_1 = X - ( " OR" )
                //---

                if (filtro_codcliente != "")
                {
                    // Drops the final "OR" (two characters), leaving e.g. " CODCLIENTE = 20 OR
                    // CODCLIENTE = 31 " inside "AND (…)". When no sale matched, the else branch
                    // adds "CODCLIENTE = 0" instead, which together with "!= 0" returns no
                    // clients.
                    filtro_codcliente = filtro_codcliente.Substring(0, filtro_codcliente.Length - 2);
                    qry_traer_datos_clientes = qry_traer_datos_clientes + " AND (" + filtro_codcliente + ")";
                }
                else
                {
                    //-- no hay codclientes repetidos en base a las ventas de la planilla en el MovilTotal
                    qry_traer_datos_clientes = qry_traer_datos_clientes + " AND CODCLIENTE = 0";
                }

                if (filtro_codventa != "")
                {
                    filtro_codventa = filtro_codventa.Substring(0, filtro_codventa.Length - 2);
                    // Rebuilds the variable as the installment query, listing every installment
                    // with balance for the matched sales. TOTAL is exempt plus taxed plus VAT
                    // minus discount, and all amounts are rounded to whole units.
                    qry_traer_codigos_clientes_y_ventas = "SELECT V.CODCLIENTE, V.NUMVENTA, ROUND((V.TOTALEXENTA + V.TOTALGRAVADA + V.TOTALIVA) - V.TOTALDESCUENTO, 0) AS TOTAL, FC.CODNUMEROCUOTA, FC.CODVENTA, ROUND(FC.IMPORTECUOTA, 0) AS IMPORTECUOTA, ROUND(FC.SALDOCUOTA, 0) AS SALDOCUOTA, FC.FECHAVCTO " +
                                                            "FROM FACTURACOBRAR FC " +
                                                            "INNER JOIN VENTAS V ON V.CODVENTA = FC.CODVENTA " +
                                                            "INNER JOIN CLIENTES C ON C.CODCLIENTE = V.CODCLIENTE " +
                                                            "WHERE FC.SALDOCUOTA > 0 " +
                                                            "AND (" + filtro_codventa + ") ORDER BY V.CODCLIENTE ";
                }
                else
                {
                    // "SALDOCUOTA > 0" together with "SALDOCUOTA < 0" can never hold, so the last
                    // stage sends an empty installment list while keeping the same columns.
                    qry_traer_codigos_clientes_y_ventas = "SELECT V.CODCLIENTE, V.NUMVENTA, ROUND((V.TOTALEXENTA + V.TOTALGRAVADA + V.TOTALIVA) - V.TOTALDESCUENTO, 0) AS TOTAL, FC.CODNUMEROCUOTA, FC.CODVENTA, ROUND(FC.IMPORTECUOTA, 0) AS IMPORTECUOTA, ROUND(FC.SALDOCUOTA, 0) AS SALDOCUOTA, FC.FECHAVCTO " +
                                                            "FROM FACTURACOBRAR FC " +
                                                            "INNER JOIN VENTAS V ON V.CODVENTA = FC.CODVENTA " +
                                                            "INNER JOIN CLIENTES C ON C.CODCLIENTE = V.CODCLIENTE " +
                                                            "WHERE FC.SALDOCUOTA > 0 " +
                                                            "AND ( FC.SALDOCUOTA < 0) ORDER BY V.CODCLIENTE ";
                    //--no hay codventas repetidos en base a marca de entrega 42 
                }






            }
            catch (Exception ex)
            {
                //---escribir los query que no se ejecutaron correctamente
                EscribirTXT_titulado3("ERROR_", ex.Message, qry_traer_codigos_clientes_y_ventas + Environment.NewLine + qry_traer_datos_clientes, "SincronizarPlanilla_Proceso()");
                // After a failure the client query gets "CODCLIENTE = 0", so it returns no
                // clients; the request still goes on to send both replies.
                qry_traer_datos_clientes = qry_traer_datos_clientes + " AND CODCLIENTE = 0";

                Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                con.Close();
            }



            //--|| Se termina primero el de qry_traer_cliente  ||--
            try
            {
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }


                // Cleared before reading, so a failure before the loop sends an empty client list,
                // while rows appended before a failure stay in the reply.
                STR_RESPUESTA = "";

                SqlCommand com = new SqlCommand(qry_traer_datos_clientes, con);
                for (int i = 0; i < valores_codcliente.Count; i++)
                {
                    com.Parameters.AddWithValue("@codcliente" + i, valores_codcliente[i]);
                }
                Debug.WriteLine(">>>>> " + qry_traer_datos_clientes);
                SqlDataReader sdr = com.ExecuteReader();

                string[] cliente = new string[14] ;

                while (sdr.Read())
                {
                    //codcliente, codcobrador, numcliente, nombre, apellido, numcedula, ruc, direccion, telefono, celular, fecgra, gps_latitud, gps_longitud, fecgracenso
                    cliente[0] = sdr["CODCLIENTE"].ToString().Trim();
                    cliente[1] = sdr["CODCOBRADOR"].ToString().Trim();
                    cliente[2] = sdr["NUMCLIENTE"].ToString().Trim();
                    cliente[3] = sdr["NOMBRE"].ToString().Trim();
                    cliente[4] = sdr["APELLIDO"].ToString().Trim();
                    cliente[5] = sdr["NUMCEDULA"].ToString().Trim();
                    cliente[6] = sdr["RUC"].ToString().Trim();
                    cliente[7] = sdr["DIRECCION"].ToString().Trim();
                    cliente[8] = sdr["TELEFONO"].ToString().Trim();
                    cliente[9] = sdr["CELULAR"].ToString().Trim();
                    cliente[10] = sdr["FECGRA"].ToString().Trim();
                    cliente[11] = sdr["GPS_LATITUD"].ToString().Trim();
                    cliente[12] = sdr["GPS_LONGITUD"].ToString().Trim();
                    cliente[13] = sdr["FECGRACENSO"].ToString().Trim();



                    // Each client becomes one '*'-separated record ended by '?', with '*' and '?'
                    // inside values turned into '-' so they can't split it. Some separators carry
                    // extra blank fields, e.g. "* ****" puts a space field and three empty fields
                    // after CODCLIENTE, which moves the following values to later positions in the
                    // record.
                    STR_RESPUESTA = STR_RESPUESTA +
                                          cliente[0].Replace("*", "-").Replace("?", "-") + "* ****" +       // CODCLIENTE
                                          cliente[1].Replace("*", "-").Replace("?", "-") + "* **" +         // CODCOBRADOR
                                          cliente[2].Replace("*", "-").Replace("?", "-") + "*" +            // NUMCLIENTE                        
                                          cliente[3].Replace("*", "-").Replace("?", "-") + "*" +           // NOMBRE                                           
                                          cliente[4].Replace("*", "-").Replace("?", "-") + "*" +           // APELLIDO
                                          cliente[5].Replace("*", "-").Replace("?", "-") + "*" +           // NUMCEDULA                       
                                          cliente[6].Replace("*", "-").Replace("?", "-") + "*" +           // RUC            
                                          cliente[7].Replace("*", "-").Replace("?", "-") + "*" +           // DIRECCION                      
                                          cliente[8].Replace("*", "-").Replace("?", "-") + "*" +           // TELEFONO
                                          cliente[9].Replace("*", "-").Replace("?", "-") + "* *****" +     // CELULAR                    
                                          cliente[10].Replace("*", "-").Replace("?", "-") + "* **********************" +
                                          cliente[11].Replace("*", "-").Replace("?", "-") + "*" +
                                          cliente[12].Replace("*", "-").Replace("?", "-") + "*" +
                                          cliente[13].Replace("*", "-").Replace("?", "-") + "?";

                }
                sdr.Close();
                con.Close();

            }
            catch (Exception ex)
            {

                //---escribir los query que no se ejecutaron correctamente
                EscribirTXT_titulado3("ERROR_", ex.Message, qry_traer_datos_clientes, "SincronizarPlanilla_Proceso()");

                Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                con.Close();
            }



            // Sends "INSERTAR_CLIENTES|" plus the records as one line; the installments follow as
            // a second line after a half-second pause.
            STR_TIPO_RESPUESTA = "INSERTAR_CLIENTES";
            ResponderDebidamente();
            System.Threading.Thread.Sleep(500); //-- mejor evitar esto




            //--|| Termina el 2do y ultimo  ||--
            try
            {
                string[] cuenta = new string[10];

                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                STR_RESPUESTA = "";

                // Run without parameters, since the rebuilt query embeds its sale codes as text.
                SqlCommand com = new SqlCommand(qry_traer_codigos_clientes_y_ventas, con);
                Debug.WriteLine(">>>>> " + qry_traer_codigos_clientes_y_ventas);
                SqlDataReader sdr = com.ExecuteReader();
                while (sdr.Read())
                {
                    cuenta[0] = sdr["codventa"].ToString().Trim();
                    cuenta[1] = sdr["numventa"].ToString().Trim();
                    cuenta[2] = sdr["codcliente"].ToString().Trim();
                    cuenta[3] = sdr["total"].ToString().Trim();
                    cuenta[4] = sdr["codnumerocuota"].ToString().Trim();
                    cuenta[5] = sdr["importecuota"].ToString().Trim();
                    cuenta[6] = sdr["saldocuota"].ToString().Trim();
                    cuenta[7] = sdr["fechavcto"].ToString().Trim();

                    // Fields per installment: sale code, sale number, client, total, installment
                    // number, amount, balance, due date, each followed by '*' and the record ended
                    // by '?'. Unlike the client records, these values are sent without replacing
                    // '*' or '?'.
                    STR_RESPUESTA = STR_RESPUESTA +
                                    cuenta[0] + "*" +
                                    cuenta[1] + "*" +
                                    cuenta[2] + "*" +
                                    cuenta[3] + "*" +
                                    cuenta[4] + "*" +
                                    cuenta[5] + "*" +
                                    cuenta[6] + "*" +
                                    cuenta[7] + "?";


                }
                sdr.Close();
                con.Close();

            }
            catch (Exception ex)
            {

                //---escribir los query que no se ejecutaron correctamente
                EscribirTXT_titulado3("ERROR_", ex.Message, qry_traer_codigos_clientes_y_ventas, "SincronizarPlanilla_Proceso()");

                Debug.WriteLine("ERROR EN ALGUNA PARTE!!!    : " + ex.ToString());
                con.Close();
            }


            // Sent even after a failure, carrying whatever rows were read before it.
            STR_TIPO_RESPUESTA = "INSERTAR_CUENTAS";
            ResponderDebidamente();
        }
    }
}
