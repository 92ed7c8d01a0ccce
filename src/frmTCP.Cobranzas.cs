/*
 * Reads the receipt text in STR_CADENA_A_OPERAR one character at a time. It splits the text into
 * records of up to twelve '*'-terminated fields and writes each record to SQL Server tables
 * according to the payment type chosen by the latest '¿' marker. A type 1 record inserts or finds
 * a COBRANZAS header, and its CODCOBRANZA is kept in a cursor that the later types 2 to 6 write
 * into their own rows. Those dependent types run only while BOO_RECIBOS_NUEVOS says the header was
 * new. Header numbers are collected in STR_RESPUESTA, which the '!-' marker trims and hands to
 * ResponderDebidamente. Each record opens the shared connection con when it is closed and closes
 * it again in a finally block.
 */
using System.Data.SqlClient;
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data;

namespace TCP___Dalnolix
{
    public partial class frmTCP : Form
    {
        #region "Métodos Invocados"

        /// <summary>
        /// Adds a parameter whose value is the given string, or an empty string when it is null. An
        /// array slot that never received a field is therefore still sent with a value.
        /// AddWithValue types the parameter from the string, so any conversion to the column types
        /// happens on the SQL Server side.
        /// </summary>
        private static void AgregarParametro(SqlCommand COMANDO, string NOMBRE, string VALOR)
        {
            // The null-coalescing fallback is what lets callers pass array slots without checking
            // them first.
            COMANDO.Parameters.AddWithValue(NOMBRE, VALOR ?? "");
        }

        /// <summary>
        /// Walks STR_CADENA_A_OPERAR and acts on four markers. '¡' closes a group, '¿' plus a digit
        /// picks the record type, '*' ends a field and '?' ends a record and triggers its database
        /// work. Any other character is appended to the field being read, except the pair '!-',
        /// which ends processing. The method returns early on an unknown type digit, on a '?'
        /// reached with no type chosen, and on '!-'.
        /// </summary>
        private void SincronizarCobranzas_Proceso()
        {
            // Characters of the field currently being read; it is emptied whenever a marker stores
            // it in the array.
            string STR_PROCESO = "";
            // Slot 0 holds the text read before the last '¡', and slots 1 to 12 hold the fields of
            // the current record. The array is not cleared between records, so a record with fewer
            // fields leaves the later slots holding values from an earlier record.
            string[] ARR_CAMPOS_RECIBOS = new string[13];
            // True only while the latest type 1 header was inserted as new. Types 2 to 6 check it
            // and do nothing when it is false, so the details of an already synchronized receipt
            // are not written again.
            bool BOO_RECIBOS_NUEVOS = false;
            // Which field the next '*' closes, from 1 to 12; each '?' sets it back to 1.
            int INT_CONTADOR_CAMPOS = 1;
            // CODCOBRANZA of the receipt being built in the current '¡' group, or 0 before the
            // group's first header is inserted. Type 1 uses 0 to decide between taking a new code
            // and reusing this one. Types 2 to 6 write it into their rows as text.
            int INT_CURSOR_ULTIMO_CODIGO = 0;
            // Record type taken from the latest '¿' digit. It stays 0 until a digit is read, and a
            // '?' reached while it is 0 ends the method through the default case.
            int INT_TIPO_COBRO = 0;

            // The index is also advanced inside the '¿' branch to consume the type digit.
            for (int i = 0; i <= STR_CADENA_A_OPERAR.Length - 1; i++)
            {
                // '¡' starts a new receipt group. The pending text goes to slot 0 and the cursor
                // goes back to 0, so the next type 1 record takes a fresh CODCOBRANZA instead of
                // adding to the previous one. For input '7¡', slot 0 becomes "7".
                if (STR_CADENA_A_OPERAR.Substring(i, 1) == "¡") { ARR_CAMPOS_RECIBOS[0] = STR_PROCESO; STR_PROCESO = ""; INT_CURSOR_ULTIMO_CODIGO = 0; } //registro desde
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "¿")//tipo de cobro
                {
                    // Reads the character after '¿' as the type digit. Any character other than 1
                    // to 6 stops the whole method without sending a reply.
                    switch (STR_CADENA_A_OPERAR.Substring(i + 1, 1))
                    {
                        case "1": INT_TIPO_COBRO = 1; break;//Cobro's
                        case "2": INT_TIPO_COBRO = 2; break;//Factura's
                        case "3": INT_TIPO_COBRO = 3; break;//Cheques's
                        case "4": INT_TIPO_COBRO = 4; break;//Tarjetas's
                        case "5": INT_TIPO_COBRO = 5; break;//Definido's
                        case "6": INT_TIPO_COBRO = 6; break;//Nota Crédito's
                        default: return;//acabar   
                    }
                    // Skips the digit just consumed so it is not appended to the next field.
                    i++;
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "*")
                {
                    // Each case stores the pending text in the slot with the counter's number and
                    // advances the counter. For 'A*B*', slot 1 gets "A", slot 2 gets "B" and the
                    // counter ends at 3.
                    switch (INT_CONTADOR_CAMPOS)
                    {
                        case 1: INT_CONTADOR_CAMPOS += 1; ARR_CAMPOS_RECIBOS[1] = STR_PROCESO; STR_PROCESO = ""; break;
                        case 2: INT_CONTADOR_CAMPOS += 1; ARR_CAMPOS_RECIBOS[2] = STR_PROCESO; STR_PROCESO = ""; break;
                        case 3: INT_CONTADOR_CAMPOS += 1; ARR_CAMPOS_RECIBOS[3] = STR_PROCESO; STR_PROCESO = ""; break;
                        // Field 4, like fields 8 and 12, is treated as a time. A PM marker is
                        // passed to CorregirHora_PM first, while it is still in the text and can
                        // be detected. Only afterwards are the AM and PM suffixes removed.
                        case 4: INT_CONTADOR_CAMPOS += 1;
                            if (STR_PROCESO.Contains("pm") || STR_PROCESO.Contains("p.m.") || STR_PROCESO.Contains("PM") || STR_PROCESO.Contains("P.M."))
                            { CorregirHora_PM(ref STR_PROCESO); }
                            // The dotted forms are removed before the short ones. Every pattern
                            // starts with a space, so a marker written directly after the digits
                            // with no space stays in the text.
                            STR_PROCESO = STR_PROCESO
                                .Replace(" a.m.", "").Replace(" A.M.", "")
                                .Replace(" p.m.", "").Replace(" P.M.", "")
                                .Replace(" am", "").Replace(" AM", "")
                                .Replace(" pm", "").Replace(" PM", ""); ARR_CAMPOS_RECIBOS[4] = STR_PROCESO; STR_PROCESO = ""; break; //hora sincronizada
                        // Fields 5, 6 and 7 are stored as read, with no time handling.
                        case 5: INT_CONTADOR_CAMPOS += 1; ARR_CAMPOS_RECIBOS[5] = STR_PROCESO; STR_PROCESO = ""; break;
                        case 6: INT_CONTADOR_CAMPOS += 1; ARR_CAMPOS_RECIBOS[6] = STR_PROCESO; STR_PROCESO = ""; break;
                        case 7: INT_CONTADOR_CAMPOS += 1; ARR_CAMPOS_RECIBOS[7] = STR_PROCESO; STR_PROCESO = ""; break;
                        // Field 8 gets the same PM correction and suffix removal as field 4 before
                        // it is stored. Type 1 writes this slot to IMPORTECOBRO, SALDOCOBRO and
                        // the audit IMPORTE.
                        case 8: INT_CONTADOR_CAMPOS += 1;
                            if (STR_PROCESO.Contains("pm") || STR_PROCESO.Contains("p.m.") || STR_PROCESO.Contains("PM") || STR_PROCESO.Contains("P.M."))
                            { CorregirHora_PM(ref STR_PROCESO); }
                            STR_PROCESO = STR_PROCESO
                                .Replace(" a.m.", "").Replace(" A.M.", "")
                                .Replace(" p.m.", "").Replace(" P.M.", "")
                                .Replace(" am", "").Replace(" AM", "")
                                .Replace(" pm", "").Replace(" PM", ""); ARR_CAMPOS_RECIBOS[8] = STR_PROCESO; STR_PROCESO = ""; break;
                        // Fields 9 to 11 are stored unchanged; type 1 writes slots 10 and 11 to
                        // the GPS columns.
                        case 9: INT_CONTADOR_CAMPOS += 1; ARR_CAMPOS_RECIBOS[9] = STR_PROCESO; STR_PROCESO = ""; break;
                        case 10: INT_CONTADOR_CAMPOS += 1; ARR_CAMPOS_RECIBOS[10] = STR_PROCESO; STR_PROCESO = ""; break;
                        case 11: INT_CONTADOR_CAMPOS += 1; ARR_CAMPOS_RECIBOS[11] = STR_PROCESO; STR_PROCESO = ""; break;
                        // Field 12 does not advance the counter, so any further '*' before '?'
                        // overwrites slot 12. Type 1 uses this slot as a timestamp, which is why
                        // it gets the same PM handling as fields 4 and 8.
                        case 12:
                            if (STR_PROCESO.Contains("pm") || STR_PROCESO.Contains("p.m.") || STR_PROCESO.Contains("PM") || STR_PROCESO.Contains("P.M."))
                            { CorregirHora_PM(ref STR_PROCESO); }
                            STR_PROCESO = STR_PROCESO
                                .Replace(" a.m.", "").Replace(" A.M.", "")
                                .Replace(" p.m.", "").Replace(" P.M.", "")
                                .Replace(" am", "").Replace(" AM", "")
                                .Replace(" pm", "").Replace(" PM", ""); ARR_CAMPOS_RECIBOS[12] = STR_PROCESO; STR_PROCESO = ""; break;
                    }
                }
                else if (STR_CADENA_A_OPERAR.Substring(i, 1) == "?")
                {
                    // '?' ends the record. The counter is reset for the next record, and the
                    // stored fields are written according to the current type.
                    INT_CONTADOR_CAMPOS = 1;

                    // Each case uses the slots differently, so a slot's meaning depends on the
                    // type chosen by '¿', not on its number.
                    switch (INT_TIPO_COBRO)
                    {
                        #region "CASO 1"

                        // Type 1, the receipt header. Slot 1 is the receipt number, 3 the
                        // collector, 4 the client, 5 the payment form and 6 the currency, matching
                        // the columns they fill below.
                        case 1:
                            // Looks for a COBRANZAS row for document 19 with the same number,
                            // collector, client, payment form and currency. The same command runs
                            // again after a successful insert to read the new CODCOBRANZA.
                            string CONSULTA_COBRO_YA_SINCRONIZADO = "SELECT codcobranza FROM cobranzas WHERE numcomprobante = @1 AND codcomprobante = 19 AND codcobrador = @3 AND codcliente = @4 AND codforcobro = @5 AND codmoneda = @6";

                            // The SQL texts are declared outside the try so the catch can write
                            // whatever was built before a failure.
                            string STR_SQL_COBRANZAS_INSERT = "";
                            string SQL_COBRANZAS_UPDATE = "";
                            string STR_SQL_CAJAFACTURASCREDITO = "";
                            string STR_AUDITORIAMOVIMIENTOS = "";
                            try
                            {
                                // The connection is opened only when closed; the finally block
                                // closes it again after this record.
                                if (con.State == System.Data.ConnectionState.Closed) { con.Open(); }
                                SqlCommand COMANDO_COBRO_YA_SINCRONIZADO = new SqlCommand(CONSULTA_COBRO_YA_SINCRONIZADO, con);
                                AgregarParametro(COMANDO_COBRO_YA_SINCRONIZADO, "@1", ARR_CAMPOS_RECIBOS[1]);
                                AgregarParametro(COMANDO_COBRO_YA_SINCRONIZADO, "@3", ARR_CAMPOS_RECIBOS[3]);
                                AgregarParametro(COMANDO_COBRO_YA_SINCRONIZADO, "@4", ARR_CAMPOS_RECIBOS[4]);
                                AgregarParametro(COMANDO_COBRO_YA_SINCRONIZADO, "@5", ARR_CAMPOS_RECIBOS[5]);
                                AgregarParametro(COMANDO_COBRO_YA_SINCRONIZADO, "@6", ARR_CAMPOS_RECIBOS[6]);
                                // The reader is used only to test whether any row exists; its
                                // values are never read.
                                SqlDataReader LECTOR_COBRO_YA_SINCRONIZADO = COMANDO_COBRO_YA_SINCRONIZADO.ExecuteReader();

                                // A matching row means the receipt was synchronized before. Its
                                // number is still added to the reply, and clearing the flag makes
                                // the detail records of this receipt be skipped.
                                if (LECTOR_COBRO_YA_SINCRONIZADO.HasRows)
                                {
                                    // The reader is closed before another command runs on con. An
                                    // open reader would block further commands unless the
                                    // connection allows multiple result sets.
                                    LECTOR_COBRO_YA_SINCRONIZADO.Close();

                                    BOO_RECIBOS_NUEVOS = false;
                                    STR_RESPUESTA = STR_RESPUESTA + ARR_CAMPOS_RECIBOS[1] + "*";
                                }
                                else
                                {
                                    LECTOR_COBRO_YA_SINCRONIZADO.Close();

                                    BOO_RECIBOS_NUEVOS = true;

                                    // The batch takes the next code as MAX(CODCOBRANZA)+1 and the
                                    // latest FACTORCOBRO of currency 2. It then inserts the row
                                    // with fixed values for document 19, TIPCOBRO, user, company,
                                    // branch 11 and CODCOMPROBANTEPLA 42. Currency @6 fills
                                    // CODMONEDA, MONEDARECIBO and MON_CODMONEDA, and amount @8
                                    // fills both IMPORTECOBRO and SALDOCOBRO.
                                    STR_SQL_COBRANZAS_INSERT = STR_SQL_COBRANZAS_INSERT +
                                        "DECLARE @MC NUMERIC, @USD NUMERIC " +
                                        "SET @MC= (SELECT MAX(CODCOBRANZA)+1 FROM COBRANZAS) " +
                                        "SET @USD= (SELECT TOP 1 FACTORCOBRO FROM COTIZACION WHERE CODMONEDA = 2 ORDER BY FECGRA DESC) " +
                                        "INSERT INTO COBRANZAS(CODCOBRANZA, CODCOMPROBANTE, NUMCOMPROBANTE, CODCOBRADOR, CODCLIENTE, CODFORCOBRO, CODMONEDA, MONEDARECIBO, COTIZACION1MR, IMPORTECOBRO, " +
                                            "SALDOCOBRO, IMPORTERECIBO, SALDORECIBO, VUELTOMR, FECGRA, GPS_LATITUD, GPS_LONGITUD, MON_CODMONEDA, TIPCOBRO, CODUSUARIO, CODEMPRESA, CODSUCURSAL, FECHACOBRO, FECHAPROCESO, " +
                                            "TOTALDESCUENTO, COTIZACION1, COTIZACION2, COTIZACION2MR, CODCOMPROBANTEPLA) " +
                                        " VALUES(@?, 19, @2, @3, @4, @5, @6, @6, @7, @8, @8, 0, 0, @9, @13, @11, @12, @6, 1, 1, 1, 11, @10, @10 , 0, 1, @USD, @USD, 42)";

                                    // The first header of a '¡' group uses the freshly computed
                                    // @MC. Later type 1 records in the same group write the
                                    // cursor's code as a literal, so several COBRANZAS rows share
                                    // one CODCOBRANZA. With a cursor of 512, '@?' becomes 512.
                                    if (INT_CURSOR_ULTIMO_CODIGO == 0)
                                    { STR_SQL_COBRANZAS_INSERT = STR_SQL_COBRANZAS_INSERT.Replace("@?", "@MC"); }
                                    else { STR_SQL_COBRANZAS_INSERT = STR_SQL_COBRANZAS_INSERT.Replace("@?", INT_CURSOR_ULTIMO_CODIGO.ToString()); }

                                    // The insert numbers its parameters independently of the
                                    // lookup, so slot 1 is bound as @2 here although it was @1
                                    // above.
                                    SqlCommand INSERTAR_COBRANZA = new SqlCommand(STR_SQL_COBRANZAS_INSERT, con);
                                    AgregarParametro(INSERTAR_COBRANZA, "@2", ARR_CAMPOS_RECIBOS[1]);
                                    AgregarParametro(INSERTAR_COBRANZA, "@3", ARR_CAMPOS_RECIBOS[3]);
                                    AgregarParametro(INSERTAR_COBRANZA, "@4", ARR_CAMPOS_RECIBOS[4]);
                                    AgregarParametro(INSERTAR_COBRANZA, "@5", ARR_CAMPOS_RECIBOS[5]);
                                    AgregarParametro(INSERTAR_COBRANZA, "@6", ARR_CAMPOS_RECIBOS[6]);
                                    AgregarParametro(INSERTAR_COBRANZA, "@7", ARR_CAMPOS_RECIBOS[7]);
                                    AgregarParametro(INSERTAR_COBRANZA, "@8", ARR_CAMPOS_RECIBOS[8]);
                                    AgregarParametro(INSERTAR_COBRANZA, "@9", ARR_CAMPOS_RECIBOS[9]);
                                    // FECHACOBRO and FECHAPROCESO get the first ten characters of
                                    // slot 12 with a midnight time appended, keeping only the date
                                    // part. FECGRA (@13) gets the full value. A slot 12 shorter
                                    // than ten characters throws here and ends in the catch below.
                                    AgregarParametro(INSERTAR_COBRANZA, "@10", ARR_CAMPOS_RECIBOS[12].Substring(0, 10) + " 00:00:00.000");
                                    // @11 and @12 carry slots 10 and 11 into GPS_LATITUD and
                                    // GPS_LONGITUD.
                                    AgregarParametro(INSERTAR_COBRANZA, "@11", ARR_CAMPOS_RECIBOS[10]);
                                    AgregarParametro(INSERTAR_COBRANZA, "@12", ARR_CAMPOS_RECIBOS[11]);
                                    AgregarParametro(INSERTAR_COBRANZA, "@13", ARR_CAMPOS_RECIBOS[12]);
                                    // ExecuteNonQuery returns the affected row count. Zero means
                                    // nothing was inserted, and only a debug line is written.
                                    if (INSERTAR_COBRANZA.ExecuteNonQuery() > 0)
                                    {
                                        // Adds the receipt number to the '*'-separated reply
                                        // unless it is already there; wrapping both sides in '*'
                                        // matches whole entries only. With STR_RESPUESTA "12*" and
                                        // number "2", "*12*" does not contain "*2*", so "2*" is
                                        // appended.
                                        if (!("*" + STR_RESPUESTA).Contains("*" + ARR_CAMPOS_RECIBOS[1] + "*")) { STR_RESPUESTA = STR_RESPUESTA + ARR_CAMPOS_RECIBOS[1] + "*"; }
                                        // Only the first header of a group advances the
                                        // collector's ULTIMO in NUMERORECIBO for document 19, so
                                        // rows that share a code count as one receipt.
                                        if (INT_CURSOR_ULTIMO_CODIGO == 0)
                                        {
                                            SQL_COBRANZAS_UPDATE = SQL_COBRANZAS_UPDATE + "UPDATE NUMERORECIBO SET ULTIMO = ULTIMO + 1, FECGRA = GETDATE() WHERE CODCOBRADOR = @1 AND CODCOMPROBANTE = 19";

                                            // Slot 3 is the collector whose counter row is
                                            // incremented.
                                            SqlCommand ACTUALIZAR_CORRELATIVO = new SqlCommand(SQL_COBRANZAS_UPDATE, con);
                                            AgregarParametro(ACTUALIZAR_CORRELATIVO, "@1", ARR_CAMPOS_RECIBOS[3]);
                                            ACTUALIZAR_CORRELATIVO.ExecuteNonQuery();
                                        }
                                        // Re-runs the lookup, whose parameters still hold this
                                        // record's values, to fetch the CODCOBRANZA just inserted.
                                        // From here on, types 2 to 6 and further type 1 records of
                                        // the group use this code.
                                        if (INT_CURSOR_ULTIMO_CODIGO == 0)
                                        {
                                            INT_CURSOR_ULTIMO_CODIGO = Convert.ToInt32(COMANDO_COBRO_YA_SINCRONIZADO.ExecuteScalar());
                                        }
                                        // Registers the receipt in CAJAFACTURASCREDITO with its
                                        // currency and payment form; this runs for every header
                                        // row inserted, including rows that reuse the code.
                                        STR_SQL_CAJAFACTURASCREDITO = STR_SQL_CAJAFACTURASCREDITO +
                                        "INSERT INTO CAJAFACTURASCREDITO(CODCOBRANZA, MON_CODMONEDA, CODFORCOBRO) " +
                                            "VALUES(@1, @2, @3) ";
                                        // The code goes into the text as a literal, while currency
                                        // and payment form stay parameters.
                                        STR_SQL_CAJAFACTURASCREDITO = STR_SQL_CAJAFACTURASCREDITO.Replace("@1", INT_CURSOR_ULTIMO_CODIGO.ToString());

                                        SqlCommand INSERTAR_CAJAFACTURASCREDITO = new SqlCommand(STR_SQL_CAJAFACTURASCREDITO, con);
                                        AgregarParametro(INSERTAR_CAJAFACTURASCREDITO, "@2", ARR_CAMPOS_RECIBOS[6]);
                                        AgregarParametro(INSERTAR_CAJAFACTURASCREDITO, "@3", ARR_CAMPOS_RECIBOS[5]);
                                        INSERTAR_CAJAFACTURASCREDITO.ExecuteNonQuery();

                                        // For the audit row, CODIGO is ISNULL(MAX,0)+1, so an
                                        // empty table starts at 1. MONEDA is the trimmed currency
                                        // description wrapped in single quotes, since '''' is one
                                        // quote character in T-SQL.
                                        STR_AUDITORIAMOVIMIENTOS = STR_AUDITORIAMOVIMIENTOS +
                                            "DECLARE @CODIGO AS NUMERIC(25), @DESMONEDA AS VARCHAR(20), @FACTORCOBRO AS NUMERIC(7) " +
                                            "SET @CODIGO = (SELECT ISNULL(MAX(CODIGO), 0) + 1 FROM AUDITORIAMOVIMIENTOS) " +
                                            "SET @DESMONEDA = (SELECT RTRIM(DESMONEDA) FROM MONEDA WHERE CODMONEDA = @6 ) " +
                                            "SET @FACTORCOBRO = (SELECT TOP 1  FACTORCOBRO FROM COTIZACION WHERE CODMONEDA = 2 ORDER BY FECGRA DESC) " +
                                            "INSERT INTO AUDITORIAMOVIMIENTOS(CODIGO, EMPRESA, MOVIMIENTO, SUCURSAL, COMPROBANTE, NUMERO, MONEDA, COTIZACION1, COTIZACION2, FECHAMOVIMIENTO, " +
                                                "FECHAPROCESO, OBSERVACION, IMPORTE, DETALLE, USUARIO, NIVEL, INSERTAR, MODIFICAR, ELIMINAR) " +
                                            "VALUES ( @CODIGO, 1, 'Dispositivo - Cobro Factura Crédito', 'Dispositivo Movil','RECIBO', @5, '''' + @DESMONEDA + '''', '1', @FACTORCOBRO, " +
                                                        "@9, @10, @11, @12, '@13', 'USUARIO1', 'GENERICO', 1, 0, 0 ) ";
                                        // The quoted '@13' in the text becomes the literal '1' for
                                        // DETALLE.
                                        STR_AUDITORIAMOVIMIENTOS = STR_AUDITORIAMOVIMIENTOS
                                        .Replace("@7", "1")
                                        .Replace("@8", "(SELECT TOP(1) FACTORCOBRO FROM COTIZACION WHERE CODMONEDA = 2 ORDER BY FECGRA DESC)")
                                        .Replace("@13", "1");

                                        SqlCommand AUDITORIAMOVIMIENTOS = new SqlCommand(STR_AUDITORIAMOVIMIENTOS, con);
                                        // NUMERO gets the collector from slot 3, both date columns
                                        // get slot 12 unchanged, OBSERVACION names the receipt
                                        // number and IMPORTE takes slot 8.
                                        AgregarParametro(AUDITORIAMOVIMIENTOS, "@5", ARR_CAMPOS_RECIBOS[3]);
                                        AgregarParametro(AUDITORIAMOVIMIENTOS, "@6", ARR_CAMPOS_RECIBOS[6]);
                                        AgregarParametro(AUDITORIAMOVIMIENTOS, "@9", ARR_CAMPOS_RECIBOS[12]);
                                        AgregarParametro(AUDITORIAMOVIMIENTOS, "@10", ARR_CAMPOS_RECIBOS[12]);
                                        AgregarParametro(AUDITORIAMOVIMIENTOS, "@11", "Nº RECIBO: " + ARR_CAMPOS_RECIBOS[1]);
                                        AgregarParametro(AUDITORIAMOVIMIENTOS, "@12", ARR_CAMPOS_RECIBOS[8]);
                                        AUDITORIAMOVIMIENTOS.ExecuteNonQuery();
                                    }
                                    else
                                    {
                                        // Writes every slot to the debug output when the header
                                        // insert reported no rows; the flag stays true in this
                                        // path.
                                        Debug.WriteLine(
                                            ">>>>> Error al insertar registro! >>>>> " +
                                            ARR_CAMPOS_RECIBOS[0] + " " + ARR_CAMPOS_RECIBOS[1] + " " + ARR_CAMPOS_RECIBOS[2] + " " + ARR_CAMPOS_RECIBOS[3] + " " +
                                            ARR_CAMPOS_RECIBOS[4] + " " + ARR_CAMPOS_RECIBOS[5] + " " + ARR_CAMPOS_RECIBOS[6] + " " + ARR_CAMPOS_RECIBOS[7] + " " +
                                            ARR_CAMPOS_RECIBOS[8] + " " + ARR_CAMPOS_RECIBOS[9] + " " + ARR_CAMPOS_RECIBOS[10] + " " + ARR_CAMPOS_RECIBOS[11] + " " +
                                            ARR_CAMPOS_RECIBOS[12] + " "
                                            );
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // If the failure came before any code was obtained for this group,
                                // the flag is cleared so the detail records are skipped. Once a
                                // code exists, later details still attach to it.
                                if (INT_CURSOR_ULTIMO_CODIGO == 0) { BOO_RECIBOS_NUEVOS = false; }
                                // Passes the error message, the lookup, audit, cash and counter
                                // SQL texts, and the method name to EscribirTXT_titulado3.
                                EscribirTXT_titulado3(
                                    "ERROR_", exc.Message,
                                    CONSULTA_COBRO_YA_SINCRONIZADO + Environment.NewLine + STR_AUDITORIAMOVIMIENTOS + Environment.NewLine +
                                    STR_SQL_CAJAFACTURASCREDITO + Environment.NewLine + SQL_COBRANZAS_UPDATE
                                    , "SincronizarCobranzas_Proceso()");


                                // Also passes every SQL text built so far, including the header
                                // insert, and the whole input string after a separator line to
                                // EscribirTXT.
                                EscribirTXT(CONSULTA_COBRO_YA_SINCRONIZADO + Environment.NewLine + STR_SQL_COBRANZAS_INSERT + Environment.NewLine + SQL_COBRANZAS_UPDATE + Environment.NewLine +
                                    STR_SQL_CAJAFACTURASCREDITO + Environment.NewLine + STR_AUDITORIAMOVIMIENTOS + Environment.NewLine +
                                    "***** ***** ***** ***** *****" + Environment.NewLine + STR_CADENA_A_OPERAR);
                            }
                            finally { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }

                            break;
                        #endregion

                        #region "CASO 2"

                        // Type 2, an invoice instalment paid by the current receipt. Slot 1 is
                        // CODVENTA, 2 CODNUMEROCUOTA, 3 the amount and 4 FECGRA.
                        case 2:
                            // Runs only when this receipt's header was new; otherwise the whole
                            // record is ignored.
                            if (BOO_RECIBOS_NUEVOS == true)
                            {
                                try
                                {
                                    if (con.State == System.Data.ConnectionState.Closed) { con.Open(); }
                                    // CODAFECTADA is MAX+1 computed in the same batch. The '@*'
                                    // placeholder is swapped for the receipt's CODCOBRANZA as
                                    // text.
                                    string STR_SQL_FACTURAAFECTADA = "DECLARE @CODAFECTADA AS NUMERIC SET @CODAFECTADA = (SELECT MAX(CODAFECTADA)+1 FROM FACTURAAFECTADA) INSERT INTO " +
                                        "FACTURAAFECTADA(CODAFECTADA, CODCOBRANZA, CODVENTA, CODNUMEROCUOTA, IMPORTE, FECGRA) " +
                                        "VALUES(@CODAFECTADA, @*, @1, @2, @3, @4)";
                                    STR_SQL_FACTURAAFECTADA = STR_SQL_FACTURAAFECTADA.Replace("@*", INT_CURSOR_ULTIMO_CODIGO.ToString());
                                    SqlCommand FACTURA_AFECTADA = new SqlCommand(STR_SQL_FACTURAAFECTADA, con);
                                    AgregarParametro(FACTURA_AFECTADA, "@1", ARR_CAMPOS_RECIBOS[1]);
                                    AgregarParametro(FACTURA_AFECTADA, "@2", ARR_CAMPOS_RECIBOS[2]);
                                    AgregarParametro(FACTURA_AFECTADA, "@3", ARR_CAMPOS_RECIBOS[3]);
                                    AgregarParametro(FACTURA_AFECTADA, "@4", ARR_CAMPOS_RECIBOS[4]);
                                    if (FACTURA_AFECTADA.ExecuteNonQuery() > 0)
                                    {
                                        //---> Modificar el saldocuot de la venta afectada
                                        string STR_SQL_FACTURACOBRAR = "";
                                        // Lowers the instalment's SALDOCUOTA by the applied amount
                                        // in slot 3, matched by CODVENTA and instalment number.
                                        string SQL_MODIFICAR_SALDOCUOTA = "UPDATE FACTURACOBRAR SET FECGRA = GETDATE(), SALDOCUOTA = SALDOCUOTA - @1 WHERE CODVENTA = @2 AND CODNUMEROCUOTA = @3";
                                        SqlCommand MODIFICAR_QUERY = new SqlCommand(SQL_MODIFICAR_SALDOCUOTA, con);
                                        AgregarParametro(MODIFICAR_QUERY, "@1", ARR_CAMPOS_RECIBOS[3]);
                                        AgregarParametro(MODIFICAR_QUERY, "@2", ARR_CAMPOS_RECIBOS[1]);
                                        AgregarParametro(MODIFICAR_QUERY, "@3", ARR_CAMPOS_RECIBOS[2]);

                                        // If no FACTURACOBRAR row matched, the receipt totals are
                                        // not recalculated and only a debug line is written.
                                        if (MODIFICAR_QUERY.ExecuteNonQuery() > 0)
                                        {
                                            // Recomputes the receipt totals. IMPORTERECIBO is the
                                            // sum of IMPORTECOBRO over every COBRANZAS row sharing
                                            // the code minus the largest VUELTOMR; rows of 100 and
                                            // 50 with change 0 and 10 give 140. NUMEROPLANILLA
                                            // comes from the newest DOCUMENTOSENTREGADOS entry for
                                            // one applied invoice and the receipt's collector.
                                            // Each instalment record runs this again.
                                            STR_SQL_FACTURACOBRAR = "DECLARE @IMPORTERECIBO AS NUMERIC, @NUMEROPLANILLA AS NUMERIC, @CODVENTA AS NUMERIC, @CODCOBRADOR AS NUMERIC "
                                                + "SET @CODVENTA = (SELECT TOP 1 FA.CODVENTA FROM FACTURAAFECTADA FA  "
                                                + "WHERE FA.CODCOBRANZA = " + INT_CURSOR_ULTIMO_CODIGO.ToString() + " ) "
                                                + "SET @CODCOBRADOR = (SELECT TOP 1 CO.CODCOBRADOR FROM COBRANZAS CO  "
                                                + "WHERE CO.CODCOBRANZA = " + INT_CURSOR_ULTIMO_CODIGO.ToString() + " ) "
                                                + "SET @IMPORTERECIBO = (SELECT SUM(IMPORTECOBRO) - MAX(VUELTOMR) AS TOTAL FROM COBRANZAS "
                                                + "WHERE CODCOBRANZA = " + INT_CURSOR_ULTIMO_CODIGO.ToString() + ") "
                                                + "SET @NUMEROPLANILLA = (SELECT TOP 1 DE.NUMEROPLANILLA FROM DOCUMENTOSENTREGADOS DE "
                                                + "WHERE CODVENTA = @CODVENTA AND DE.CODCOBRADOR = @CODCOBRADOR ORDER BY FECGRA DESC) "
                                                + "UPDATE COBRANZAS SET IMPORTERECIBO = @IMPORTERECIBO, NUMEROPLANILLA = @NUMEROPLANILLA WHERE CODCOBRANZA = " + INT_CURSOR_ULTIMO_CODIGO.ToString() + " ";

                                            // The batch has no parameters because the code was
                                            // concatenated into it.
                                            SqlCommand MODIFICAR_IMPORTERECIBO = new SqlCommand(STR_SQL_FACTURACOBRAR, con);
                                            MODIFICAR_IMPORTERECIBO.ExecuteNonQuery();
                                        }
                                        else
                                        {
                                            Debug.WriteLine(">>>>> Error al MODIFICAR SALDO DEL registro! >>>>> " +
                                                ARR_CAMPOS_RECIBOS[0] + " " + ARR_CAMPOS_RECIBOS[1] + " " + ARR_CAMPOS_RECIBOS[2] + " " + ARR_CAMPOS_RECIBOS[3] + " " +
                                                ARR_CAMPOS_RECIBOS[4] + " "
                                                );
                                        }
                                    }
                                    else
                                    {
                                        Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " +
                                            ARR_CAMPOS_RECIBOS[0] + " " + ARR_CAMPOS_RECIBOS[1] + " " + ARR_CAMPOS_RECIBOS[2] + " " + ARR_CAMPOS_RECIBOS[3] + " " +
                                            ARR_CAMPOS_RECIBOS[4] + " "
                                            );
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // The catch does not touch the flag, so the following detail
                                    // records of the receipt still run.
                                    EscribirTXT_titulado3("ERROR_", exc.Message, "",
                                        "SincronizarCobranzas_Proceso()");
                                    // Only the case label and the input string are written here,
                                    // with no SQL text.
                                    EscribirTXT("Error en : case 2" +
                                        "***** ***** ***** ***** *****" + Environment.NewLine + STR_CADENA_A_OPERAR);
                                }
                                finally { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                            }
                            break;

                        #endregion

                        #region "CASO 3"

                        // Type 3, a cheque. Slot 1 is the bank, 2 the cheque number, 3 the drawer,
                        // 4 the due date, 5 the currency, 6 the rate, 7 the amount and 8 FECGRA.
                        case 3:
                            if (BOO_RECIBOS_NUEVOS == true)
                            {
                                //CONSULTAR SI YA SE DIO DE ALTA EL CHEQUE EN EL BACKEND ANTES DE COMENZAR A TRABAJAR EN SU INSERTAR
                                string CONSULTA_CHEQUE_YA_SINCRONIZADO = "SELECT CODBANCO FROM CHEQUERECIBIDO WHERE CODBANCO = @1 AND NUMCHEQUE = @2 ";

                                string STR_SQL_CHEQUERECIBIDO_INSERT = "";
                                try
                                {
                                    if (con.State == System.Data.ConnectionState.Closed) { con.Open(); }

                                    // The duplicate check uses bank and cheque number only, across
                                    // all receipts. A cheque already stored under any CODCOBRANZA
                                    // is not inserted again.
                                    SqlCommand COMANDO_CHEQUE_YA_SINCRONIZADO = new SqlCommand(CONSULTA_CHEQUE_YA_SINCRONIZADO, con);
                                    AgregarParametro(COMANDO_CHEQUE_YA_SINCRONIZADO, "@1", ARR_CAMPOS_RECIBOS[1]);
                                    AgregarParametro(COMANDO_CHEQUE_YA_SINCRONIZADO, "@2", ARR_CAMPOS_RECIBOS[2]);
                                    SqlDataReader LECTOR_CHEQUE_YA_SINCRONIZADO = COMANDO_CHEQUE_YA_SINCRONIZADO.ExecuteReader();

                                    if (LECTOR_CHEQUE_YA_SINCRONIZADO.HasRows)
                                    {
                                        LECTOR_CHEQUE_YA_SINCRONIZADO.Close();
                                    }
                                    else
                                    {
                                        LECTOR_CHEQUE_YA_SINCRONIZADO.Close();

                                        // Currency @5 fills both CODMONEDA and COB_CODMONEDA.
                                        // Fixed values set branch 11, CODFORCOBRO 2, and state,
                                        // user and company to 1.
                                        STR_SQL_CHEQUERECIBIDO_INSERT = STR_SQL_CHEQUERECIBIDO_INSERT +
                                        "INSERT INTO CHEQUERECIBIDO(CODBANCO, NUMCHEQUE, LIBRADOR, FECHAVCTO, CODMONEDA, COTIZACION1, IMPORTE, FECGRA, CODSUCURSAL, CODCOBRANZA, COB_CODMONEDA, CODFORCOBRO, CODESTADO, CODUSUARIO, CODEMPRESA) " +
                                        "VALUES (@1, @2, @3, @4, @5, @6, @7, @8, 11, @?, @5, 2, 1, 1, 1)";

                                        // The receipt's code replaces '@?' as text before the
                                        // command is created.
                                        STR_SQL_CHEQUERECIBIDO_INSERT = STR_SQL_CHEQUERECIBIDO_INSERT.Replace("@?", INT_CURSOR_ULTIMO_CODIGO.ToString());
                                        SqlCommand CHEQUERECIBIDO = new SqlCommand(STR_SQL_CHEQUERECIBIDO_INSERT, con);
                                        AgregarParametro(CHEQUERECIBIDO, "@1", ARR_CAMPOS_RECIBOS[1]);
                                        AgregarParametro(CHEQUERECIBIDO, "@2", ARR_CAMPOS_RECIBOS[2]);
                                        AgregarParametro(CHEQUERECIBIDO, "@3", ARR_CAMPOS_RECIBOS[3]);
                                        AgregarParametro(CHEQUERECIBIDO, "@4", ARR_CAMPOS_RECIBOS[4]);
                                        AgregarParametro(CHEQUERECIBIDO, "@5", ARR_CAMPOS_RECIBOS[5]);
                                        AgregarParametro(CHEQUERECIBIDO, "@6", ARR_CAMPOS_RECIBOS[6]);
                                        AgregarParametro(CHEQUERECIBIDO, "@7", ARR_CAMPOS_RECIBOS[7]);
                                        AgregarParametro(CHEQUERECIBIDO, "@8", ARR_CAMPOS_RECIBOS[8]);
                                        // Success needs no further work; a zero row count only
                                        // writes a debug line.
                                        if (CHEQUERECIBIDO.ExecuteNonQuery() > 0)
                                        {

                                        }
                                        else
                                        {
                                            Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " +
                                                ARR_CAMPOS_RECIBOS[0] + " " + ARR_CAMPOS_RECIBOS[1] + " " + ARR_CAMPOS_RECIBOS[2] + " " + ARR_CAMPOS_RECIBOS[3] + " " +
                                                ARR_CAMPOS_RECIBOS[4] + " " + ARR_CAMPOS_RECIBOS[5] + " " + ARR_CAMPOS_RECIBOS[6] + " " + ARR_CAMPOS_RECIBOS[7] + " " +
                                                ARR_CAMPOS_RECIBOS[8] + " "
                                                );
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // Passes the error message, the cheque lookup and insert
                                    // texts, and the method name to EscribirTXT_titulado3.
                                    EscribirTXT_titulado3("ERROR_", exc.Message,
                                        CONSULTA_CHEQUE_YA_SINCRONIZADO + Environment.NewLine + STR_SQL_CHEQUERECIBIDO_INSERT,
                                        "SincronizarCobranzas_Proceso()");
                                    EscribirTXT("Error en : case 3" + Environment.NewLine + STR_SQL_CHEQUERECIBIDO_INSERT + Environment.NewLine +
                                        "***** ***** ***** ***** *****" + Environment.NewLine + STR_CADENA_A_OPERAR);
                                }
                                finally { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                            }
                            break;

                        #endregion

                        #region "CASO 4"

                        // Type 4, a card. Slot 1 is CODTARJETA, 2 the card number, 3 the currency,
                        // 4 the rate and 5 the amount.
                        case 4:
                            if (BOO_RECIBOS_NUEVOS == true)
                            {
                                string CONSULTA_TARJETA_YA_SINCRONIZADO = "SELECT CODCOBRANZA FROM TARJETA WHERE CODCOBRANZA = @1 AND CODTARJETA = @2 AND NUMTARJETA = @3 ";
                                // Unlike the cheque check, this one is limited to the current
                                // receipt because its code is written into the text, so @1 never
                                // reaches the command as a parameter.
                                CONSULTA_TARJETA_YA_SINCRONIZADO = CONSULTA_TARJETA_YA_SINCRONIZADO.Replace("@1", INT_CURSOR_ULTIMO_CODIGO.ToString());
                                string STR_SQL_TARJETA_INSERT = "";
                                try
                                {
                                    if (con.State == System.Data.ConnectionState.Closed) { con.Open(); }

                                    SqlCommand COMANDO_TARJETA_YA_SINCRONIZADO = new SqlCommand(CONSULTA_TARJETA_YA_SINCRONIZADO, con);
                                    AgregarParametro(COMANDO_TARJETA_YA_SINCRONIZADO, "@2", ARR_CAMPOS_RECIBOS[1]);
                                    AgregarParametro(COMANDO_TARJETA_YA_SINCRONIZADO, "@3", ARR_CAMPOS_RECIBOS[2]);
                                    SqlDataReader LECTOR_TARJETA_YA_SINCRONIZADO = COMANDO_TARJETA_YA_SINCRONIZADO.ExecuteReader();

                                    if (LECTOR_TARJETA_YA_SINCRONIZADO.HasRows)
                                    {
                                        LECTOR_TARJETA_YA_SINCRONIZADO.Close();
                                    }
                                    else
                                    {
                                        LECTOR_TARJETA_YA_SINCRONIZADO.Close();

                                        STR_SQL_TARJETA_INSERT = STR_SQL_TARJETA_INSERT +
                                        "INSERT INTO TARJETA(CODCOBRANZA, CODTARJETA, NUMTARJETA, CODMONEDA, COTIZACION1, IMPORTE, CODFORCOBRO) " +
                                        "VALUES (@1, @2, @3, @4, @5, @6, 3)";
                                        // CODFORCOBRO is fixed at 3 for card rows, and the receipt
                                        // code again replaces @1 as text.
                                        STR_SQL_TARJETA_INSERT = STR_SQL_TARJETA_INSERT.Replace("@1", INT_CURSOR_ULTIMO_CODIGO.ToString());
                                        SqlCommand TARJETA = new SqlCommand(STR_SQL_TARJETA_INSERT, con);
                                        AgregarParametro(TARJETA, "@2", ARR_CAMPOS_RECIBOS[1]);
                                        AgregarParametro(TARJETA, "@3", ARR_CAMPOS_RECIBOS[2]);
                                        AgregarParametro(TARJETA, "@4", ARR_CAMPOS_RECIBOS[3]);
                                        AgregarParametro(TARJETA, "@5", ARR_CAMPOS_RECIBOS[4]);
                                        AgregarParametro(TARJETA, "@6", ARR_CAMPOS_RECIBOS[5]);
                                        // As with cheques, only a zero row count produces output.
                                        if (TARJETA.ExecuteNonQuery() > 0)
                                        {

                                        }
                                        else
                                        {
                                            Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " +
                                                ARR_CAMPOS_RECIBOS[0] + " " + ARR_CAMPOS_RECIBOS[1] + " " + ARR_CAMPOS_RECIBOS[2] + " " + ARR_CAMPOS_RECIBOS[3] + " " +
                                                ARR_CAMPOS_RECIBOS[4] + " " + ARR_CAMPOS_RECIBOS[5] + " " + ARR_CAMPOS_RECIBOS[6] + " "
                                                );
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    EscribirTXT_titulado3("ERROR_", exc.Message,
                                        CONSULTA_TARJETA_YA_SINCRONIZADO + Environment.NewLine + STR_SQL_TARJETA_INSERT,
                                        "SincronizarCobranzas_Proceso()");
                                    EscribirTXT("Error en : case 4" + Environment.NewLine + STR_SQL_TARJETA_INSERT + Environment.NewLine +
                                        "***** ***** ***** ***** *****" + Environment.NewLine + STR_CADENA_A_OPERAR);
                                }
                                finally { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                            }
                            break;

                        #endregion

                        #region "CASO 5"

                        // Type 5, another payment form. Slot 1 is CODFORCOBRO, 3 the currency, 4
                        // the amount and 6 text added to the description.
                        case 5:
                            if (BOO_RECIBOS_NUEVOS == true)
                            {
                                string CONSULTA_DEFINIDO_YA_SINCRONIZADO = "SELECT CODDEFINIDO FROM DEFINIDOS WHERE CODCOBRANZA = @1 AND CODFORCOBRO = @2 ";
                                // The duplicate check runs per receipt and payment form.
                                CONSULTA_DEFINIDO_YA_SINCRONIZADO = CONSULTA_DEFINIDO_YA_SINCRONIZADO.Replace("@1", INT_CURSOR_ULTIMO_CODIGO.ToString());
                                string STR_SQL_DEFINIDOS_INSERT = "";
                                try
                                {
                                    if (con.State == System.Data.ConnectionState.Closed) { con.Open(); }

                                    SqlCommand COMANDO_DEFINIDO_YA_SINCRONIZADO = new SqlCommand(CONSULTA_DEFINIDO_YA_SINCRONIZADO, con);
                                    AgregarParametro(COMANDO_DEFINIDO_YA_SINCRONIZADO, "@2", ARR_CAMPOS_RECIBOS[1]);
                                    SqlDataReader LECTOR_DEFINIDO_YA_SINCRONIZADO = COMANDO_DEFINIDO_YA_SINCRONIZADO.ExecuteReader();

                                    if (LECTOR_DEFINIDO_YA_SINCRONIZADO.HasRows)
                                    {
                                        LECTOR_DEFINIDO_YA_SINCRONIZADO.Close();
                                    }
                                    else
                                    {
                                        LECTOR_DEFINIDO_YA_SINCRONIZADO.Close();

                                        // DESDEFINIDO is built in SQL from the client's trimmed
                                        // surname and name. MAX reduces the join to one value
                                        // because several COBRANZAS rows can share the code, and
                                        // CODDEFINIDO starts at 1 on an empty table.
                                        STR_SQL_DEFINIDOS_INSERT = STR_SQL_DEFINIDOS_INSERT +
                                        "DECLARE @CODDEFINIDO AS NUMERIC, @NOMBRE AS VARCHAR(40) " +
                                        "SET @CODDEFINIDO = (SELECT isnull(MAX(CODDEFINIDO),0)+1 FROM DEFINIDOS) " +
                                        "SET @NOMBRE = (SELECT MAX(rtrim(ltrim(C.APELLIDO)) + ' ' + rtrim(ltrim(C.NOMBRE))) FROM CLIENTES C INNER JOIN COBRANZAS CB ON CB.CODCLIENTE = C.CODCLIENTE WHERE CB.CODCOBRANZA = " + INT_CURSOR_ULTIMO_CODIGO.ToString() + ") " +
                                        "INSERT INTO DEFINIDOS(CODDEFINIDO, CODCOBRANZA, CODFORCOBRO, DESDEFINIDO, CODMONEDA, IMPORTE) " +
                                        "VALUES (@CODDEFINIDO, @1, @2, @3, @4, @5) ";
                                        // Replaces @1 with the code and @3 with an expression, so
                                        // DESDEFINIDO becomes the client name, a space and slot 6,
                                        // bound below as @6.
                                        STR_SQL_DEFINIDOS_INSERT = STR_SQL_DEFINIDOS_INSERT.Replace("@1", INT_CURSOR_ULTIMO_CODIGO.ToString()).Replace("@3", "@NOMBRE + ' ' + @6 ");
                                        SqlCommand DEFINIDOS = new SqlCommand(STR_SQL_DEFINIDOS_INSERT, con);
                                        AgregarParametro(DEFINIDOS, "@2", ARR_CAMPOS_RECIBOS[1]);
                                        AgregarParametro(DEFINIDOS, "@4", ARR_CAMPOS_RECIBOS[3]);
                                        AgregarParametro(DEFINIDOS, "@5", ARR_CAMPOS_RECIBOS[4]);
                                        AgregarParametro(DEFINIDOS, "@6", ARR_CAMPOS_RECIBOS[6]);
                                        if (DEFINIDOS.ExecuteNonQuery() > 0)
                                        {

                                        }
                                        else
                                        {
                                            Debug.WriteLine(">>>>>> Error al insertar registro! >>>>> " +
                                                ARR_CAMPOS_RECIBOS[0] + " " + ARR_CAMPOS_RECIBOS[1] + " " + ARR_CAMPOS_RECIBOS[2] + " " + ARR_CAMPOS_RECIBOS[3] + " " +
                                                ARR_CAMPOS_RECIBOS[4] + " " + ARR_CAMPOS_RECIBOS[5] + " "
                                                );
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // Passes the error message, the lookup and insert texts, and
                                    // the method name to EscribirTXT_titulado3.
                                    EscribirTXT_titulado3("ERROR_", exc.Message,
                                        CONSULTA_DEFINIDO_YA_SINCRONIZADO + Environment.NewLine + STR_SQL_DEFINIDOS_INSERT,
                                        "SincronizarCobranzas_Proceso()");

                                    EscribirTXT("Error en : case 5" + Environment.NewLine + STR_SQL_DEFINIDOS_INSERT + Environment.NewLine +
                                        "***** ***** ***** ***** *****" + Environment.NewLine + STR_CADENA_A_OPERAR);
                                }
                                finally { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                            }
                            break;

                        #endregion

                        #region "CASO 6"

                        // Type 6, a credit note. Slot 2 is CODCOMPROBANTE, 3 the note number and 4
                        // the amount.
                        case 6:
                            if (BOO_RECIBOS_NUEVOS == true)
                            {
                                // The check uses document and note number only, across all
                                // receipts, like the cheque check.
                                string CONSULTA_NOTACREDITO_YA_SINCRONIZADO = "SELECT CODCOBRANZA FROM NOTACREDITO WHERE CODCOMPROBANTE = @2 AND NUMNOTACREDITO = @3 ";

                                string STR_SQL_NOTACREDITO_INSERT = "";
                                try
                                {
                                    if (con.State == System.Data.ConnectionState.Closed) { con.Open(); }

                                    SqlCommand COMANDO_NOTACREDITO_YA_SINCRONIZADO = new SqlCommand(CONSULTA_NOTACREDITO_YA_SINCRONIZADO, con);
                                    AgregarParametro(COMANDO_NOTACREDITO_YA_SINCRONIZADO, "@2", ARR_CAMPOS_RECIBOS[2]);
                                    AgregarParametro(COMANDO_NOTACREDITO_YA_SINCRONIZADO, "@3", ARR_CAMPOS_RECIBOS[3]);
                                    SqlDataReader LECTOR_NOTACREDITO_YA_SINCRONIZADO = COMANDO_NOTACREDITO_YA_SINCRONIZADO.ExecuteReader();

                                    if (LECTOR_NOTACREDITO_YA_SINCRONIZADO.HasRows)
                                    {
                                        LECTOR_NOTACREDITO_YA_SINCRONIZADO.Close();
                                    }
                                    else
                                    {
                                        LECTOR_NOTACREDITO_YA_SINCRONIZADO.Close();

                                        // Fixed values set currency 1 for both currency columns,
                                        // CODFORCOBRO 4, estado 0 and cotizacion1 1. cotizacion2
                                        // is the latest rate of currency 2.
                                        STR_SQL_NOTACREDITO_INSERT = STR_SQL_NOTACREDITO_INSERT +
                                            "DECLARE @USD NUMERIC " +
                                            "SET @USD= (SELECT TOP 1 FACTORCOBRO FROM COTIZACION WHERE CODMONEDA = 2 ORDER BY FECGRA DESC)  " +
                                        "INSERT INTO NOTACREDITO(CODCOBRANZA, CODCOMPROBANTE, NUMNOTACREDITO, IMPORTE, codmoneda, codmonedanc, codforcobro, estado, cotizacion1, cotizacion2) " +
                                        " VALUES (@1, @2, @3, @4, 1, 1, 4, 0, 1, @USD)";
                                        // Only @1, the receipt code, is replaced as text; the
                                        // other values are bound as parameters.
                                        STR_SQL_NOTACREDITO_INSERT = STR_SQL_NOTACREDITO_INSERT.Replace("@1", INT_CURSOR_ULTIMO_CODIGO.ToString());
                                        SqlCommand NOTACREDITO = new SqlCommand(STR_SQL_NOTACREDITO_INSERT, con);
                                        AgregarParametro(NOTACREDITO, "@2", ARR_CAMPOS_RECIBOS[2]);
                                        AgregarParametro(NOTACREDITO, "@3", ARR_CAMPOS_RECIBOS[3]);
                                        AgregarParametro(NOTACREDITO, "@4", ARR_CAMPOS_RECIBOS[4]);
                                        if (NOTACREDITO.ExecuteNonQuery() > 0)
                                        {

                                        }
                                        else
                                        {
                                            Debug.WriteLine(">>>>> Error al insertar registro! >>>>> " +
                                                ARR_CAMPOS_RECIBOS[0] + " " + ARR_CAMPOS_RECIBOS[1] + " " + ARR_CAMPOS_RECIBOS[2] + " " + ARR_CAMPOS_RECIBOS[3] + " " +
                                                ARR_CAMPOS_RECIBOS[4] + " " + ARR_CAMPOS_RECIBOS[5] + " " + ARR_CAMPOS_RECIBOS[6] + " "
                                                );
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // Passes the error message, the lookup and insert texts, and
                                    // the method name to EscribirTXT_titulado3.
                                    EscribirTXT_titulado3("ERROR_", exc.Message,
                                        CONSULTA_NOTACREDITO_YA_SINCRONIZADO + Environment.NewLine + STR_SQL_NOTACREDITO_INSERT,
                                        "SincronizarCobranzas_Proceso()");
                                    EscribirTXT("Error en : case 6" + Environment.NewLine + STR_SQL_NOTACREDITO_INSERT + Environment.NewLine +
                                        "***** ***** ***** ***** *****" + Environment.NewLine + STR_CADENA_A_OPERAR);
                                }
                                finally { if (con.State == System.Data.ConnectionState.Open) { con.Close(); } }
                            }
                            break;

                        #endregion
                        // Reached when '?' arrives with type 0, that is, before any '¿'.
                        // Processing stops without a reply.
                        default: return;//acabar
                    }
                }
                else
                {
                    // '!-' ends the input. The trailing '*' of the reply is removed, so "15*16*"
                    // becomes "15*16". The reply type is then set and ResponderDebidamente is
                    // called before returning. A '!' not followed by '-' is kept as field text.
                    if (STR_CADENA_A_OPERAR.Substring(i, 2) == "!-")
                    {
                        // An empty reply is left as is, since there is no separator to remove.
                        if (STR_RESPUESTA != "") { STR_RESPUESTA = STR_RESPUESTA.Substring(0, STR_RESPUESTA.Length - 1); }
                        STR_TIPO_RESPUESTA = "ENVIADOS_COBROS";
                        ResponderDebidamente();
                        return;
                    }
                    else { STR_PROCESO = STR_PROCESO + STR_CADENA_A_OPERAR.Substring(i, 1); }
                }
            }
        }

        #endregion
    }
}
