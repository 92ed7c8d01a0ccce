/*
 * Upload jobs COBRANZAS, VENTAS and PEDIDOS: each test reseeds its tables through Base, sends
 * groups of the form ¿field*field*...? ending in !-, and checks the reply and the rows written.
 * The ENVIADOS_ reply lists the accepted document numbers joined by *. The first digit after ¿
 * marks the kind of group, with 1 for a header, so ¿11001 is receipt 1001 and ¿13001 is sale 3001.
 * Expected codes follow from the seeded highest values; for example, CODCOBRANZA 500 leads to 501
 * and 502.
 */
using System;
using System.Linq;
using Xunit;

namespace TCP___Dalnolix.Tests
{
    [Collection("Programa")]
    public class Envios
    {
        static object Dato(string sql)
        {
            // Returns the first column of the first row, or null when the query returns nothing.
            return Base.Consultar(sql).Select(f => f[0]).FirstOrDefault();
        }

        static void Cobranzas()
        {
            // Seeds the highest CODCOBRANZA at 500, ULTIMO at 10 for collector 7, sale 10 owing
            // 400 on installment 1, and planilla 3 for that sale.
            Base.Ejecutar("DELETE FROM COBRANZAS DELETE FROM COTIZACION DELETE FROM MONEDA DELETE FROM NUMERORECIBO DELETE FROM FACTURACOBRAR " +
                "DELETE FROM FACTURAAFECTADA DELETE FROM DOCUMENTOSENTREGADOS DELETE FROM CHEQUERECIBIDO DELETE FROM CAJAFACTURASCREDITO DELETE FROM AUDITORIAMOVIMIENTOS " +
                "DELETE FROM TARJETA DELETE FROM DEFINIDOS DELETE FROM NOTACREDITO " +
                "INSERT INTO COBRANZAS (CODCOBRANZA, NUMCOMPROBANTE, CODCOBRADOR, IMPORTECOBRO) VALUES (500, 900, 7, 10) " +
                "INSERT INTO COTIZACION (CODMONEDA, FACTORCOBRO, FACTORVENTA, FECGRA) VALUES (2, 7000, 7100, '01/12/2026 08:00:00') " +
                "INSERT INTO MONEDA (CODMONEDA, DESMONEDA) VALUES (1, 'Guaranies') " +
                "INSERT INTO NUMERORECIBO (CODCOBRADOR, CODCOMPROBANTE, ULTIMO) VALUES (7, 19, 10) " +
                "INSERT INTO FACTURACOBRAR (CODVENTA, CODNUMEROCUOTA, IMPORTECUOTA, SALDOCUOTA) VALUES (10, 1, 400, 400) " +
                "INSERT INTO FACTURAAFECTADA (CODAFECTADA) VALUES (1) " +
                "INSERT INTO DOCUMENTOSENTREGADOS (CODVENTA, CODCOBRADOR, CODCOMPROBANTE, NUMEROPLANILLA, FECGRA) VALUES (10, 7, 42, 3, '01/12/2026 08:00:00')");
        }

        /// <summary>
        /// Receipt 1001 has one group paying 300 on installment 1 of sale 10, which leaves 400 -
        /// 300 = 100 owed.
        /// </summary>
        const string RECIBO_1001 = "¿11001*1*7*1*1*1*1*300*0*-25.3*-57.6*05/12/2026 10:30:00*?¿210*1*300*05/12/2026 10:30:00*?";
        /// <summary>
        /// Receipt 1002 pays 50 through a group carrying cheque 777 drawn by Juan.
        /// </summary>
        const string RECIBO_1002 = "¿11002*1*7*1*1*1*1*50*0*-25.3*-57.6*05/12/2026 11:00:00*?¿35*777*Juan*20/12/2026 00:00:00*1*1*50*05/12/2026 11:00:00*?";

        [Fact]
        public void Cobranzas_guarda_los_recibos_con_sus_pagos()
        {
            Cobranzas();

            // ¡ separates the two receipts inside one job.
            Assert.Equal(new[] { "ENVIADOS_COBROS|1001*1002" }, Dispositivo.Enviar("COBRANZAS|" + RECIBO_1001 + "¡" + RECIBO_1002 + "!-", 1));

            // 501 is one past the seeded 500, NUMEROPLANILLA 3 matches the seeded delivery of sale
            // 10, and FECGRA is the receipt's own time.
            Assert.Equal(new object[] { 501m, 300m, 300m, 3m, new DateTime(2026, 12, 5, 10, 30, 0) },
                Base.Consultar("SELECT CODCOBRANZA, IMPORTECOBRO, IMPORTERECIBO, NUMEROPLANILLA, FECGRA FROM COBRANZAS WHERE NUMCOMPROBANTE = 1001").Single());
            Assert.Equal(502m, Dato("SELECT CODCOBRANZA FROM COBRANZAS WHERE NUMCOMPROBANTE = 1002"));
            Assert.Equal(100m, Dato("SELECT SALDOCUOTA FROM FACTURACOBRAR WHERE CODVENTA = 10"));
            Assert.Equal(new object[] { 501m, 300m }, Base.Consultar("SELECT CODCOBRANZA, IMPORTE FROM FACTURAAFECTADA WHERE CODVENTA = 10").Single());
            Assert.Equal(new object[] { 502m, 50m, "Juan" }, Base.Consultar("SELECT CODCOBRANZA, IMPORTE, LIBRADOR FROM CHEQUERECIBIDO WHERE NUMCHEQUE = 777").Single());
            // Two receipts move the counter from 10 to 12.
            Assert.Equal(12m, Dato("SELECT ULTIMO FROM NUMERORECIBO WHERE CODCOBRADOR = 7"));
            Assert.Equal(2, Base.Consultar("SELECT CODCOBRANZA FROM CAJAFACTURASCREDITO").Count);
            // The currency name is stored with its quotes, taken from MONEDA code 1.
            Assert.Equal("'Guaranies'", Dato("SELECT MONEDA FROM AUDITORIAMOVIMIENTOS WHERE OBSERVACION = 'Nº RECIBO: 1001'"));
        }
    
        // cliente 1 (lista 1), producto 5 con IVA 10 % (coheficiente 1,1) y producto 6 exento
        static void Catalogos()
        {
            // Also seeds SUCURSAL 11 with NUMSUCURSAL 1 and list 1 prices of 10000 for product 5
            // and 3000 for product 6.
            Base.Ejecutar("DELETE FROM CLIENTES DELETE FROM COTIZACION DELETE FROM SUCURSAL DELETE FROM PRODUCTOS DELETE FROM IVA DELETE FROM PRECIO DELETE FROM AUDITORIAMOVIMIENTOS " +
                "INSERT INTO CLIENTES (CODCLIENTE, NOMBRE, APELLIDO, CODRUTA, CODLISTA, CODCHOFER) VALUES (1, 'Ana', 'Ruiz', 4, 1, 2) " +
                "INSERT INTO COTIZACION (CODMONEDA, FACTORCOBRO, FACTORVENTA, FECGRA) VALUES (2, 7000, 7100, '01/12/2026 08:00:00') " +
                "INSERT INTO SUCURSAL (CODSUCURSAL, NUMSUCURSAL, DESSUCURSAL) VALUES (11, 1, 'Central') " +
                "INSERT INTO PRODUCTOS (CODPRODUCTO, DESPRODUCTO, CODIVA, PORCENCOMI, ULTIMOCOSTO, COSTOPP) VALUES (5, 'Yerba', 1, 2, 5000, 5200) " +
                "INSERT INTO PRODUCTOS (CODPRODUCTO, DESPRODUCTO, CODIVA, PORCENCOMI, ULTIMOCOSTO, COSTOPP) VALUES (6, 'Sal', 2, 2, 1000, 1100) " +
                "INSERT INTO IVA (CODIVA, PORCENTAJEIVA, COHEFICIENTE) VALUES (1, 10, 1.1) " +
                "INSERT INTO IVA (CODIVA, PORCENTAJEIVA, COHEFICIENTE) VALUES (2, 0, 0) " +
                "INSERT INTO PRECIO (CODPRODUCTO, CODLISTA, PRECIOVENTA) VALUES (5, 1, 10000) " +
                "INSERT INTO PRECIO (CODPRODUCTO, CODLISTA, PRECIOVENTA) VALUES (6, 1, 3000)");
        }

        static void Ventas()
        {
            Catalogos();
            // Highest CODVENTA is 20 and NUMVENTA is 2999. CAJAFORMACOBRO for ingreso 70 of sale
            // 21 and the installment of sale 22 start at zero, and the test expects them to hold
            // the totals of the new sales 21 and 22.
            Base.Ejecutar("DELETE FROM VENTAS DELETE FROM VENTASDETALLE DELETE FROM FACTURACOBRAR DELETE FROM CAJAFACTURASCOBRADAS DELETE FROM CAJAFORMACOBRO " +
                "INSERT INTO VENTAS (CODVENTA, NUMVENTA) VALUES (20, '2999') " +
                "INSERT INTO CAJAFACTURASCOBRADAS (CODINGRESO, CODVENTA) VALUES (70, 21) " +
                "INSERT INTO CAJAFORMACOBRO (CODINGRESO, IMPORTE) VALUES (70, 0) " +
                "INSERT INTO FACTURACOBRAR (CODVENTA, CODNUMEROCUOTA, IMPORTECUOTA, SALDOCUOTA) VALUES (22, 1, 0, 0)");
        }

        // venta 3001 al contado con timbrado, con una linea gravada y una exenta; venta 3002 a credito
        const string VENTA_3001 = "¿13001*9*1*x*-25.3*-57.6*05/12/2026 10:30:00*0*1*T123*?¿21*5*11000*2*?¿22*6*3000*1*?";
        const string VENTA_3002 = "¿13002*9*1*x*-25.3*-57.6*05/12/2026 11:00:00*1*1*?¿21*5*22000*1*?";

        [Fact]
        public void Ventas_guarda_cabeceras_lineas_totales_y_cobro()
        {
            Ventas();

            // 3001 sells 2 × 11000 of product 5 at coefficient 1.1: 10000 net each, gravada 20000
            // and IVA 2000. Product 6 adds 3000 exempt, so 25000 in all, the expected cash amount.
            // 3002 sells 22000, stored as both the installment amount and its balance.
            Assert.Equal(new[] { "ENVIADOS_VENTAS|3001*3002" }, Dispositivo.Enviar("VENTAS|" + VENTA_3001 + VENTA_3002 + "!-", 1));

            // FECHAVENTA keeps only the day of the header's 05/12/2026 10:30:00.
            Assert.Equal(new object[] { 21m, 9m, 11m, 3000m, 20000m, 2000m, "T123", new DateTime(2026, 12, 5) },
                Base.Consultar("SELECT CODVENTA, CODVENDEDOR, CODSUCURSAL, TOTALEXENTA, TOTALGRAVADA, TOTALIVA, NROTIMBRADO, FECHAVENTA FROM VENTAS WHERE NUMVENTA = '3001'").Single());
            Assert.Equal(new object[] { 10000m, 10m, "Yerba" }, Base.Consultar("SELECT PRECIOVENTANETO, IVA, DESCRIPCIONPRODUCTO FROM VENTASDETALLE WHERE CODVENTA = 21 AND CODPRODUCTO = 5").Single());
            Assert.Equal(25000m, Dato("SELECT IMPORTE FROM CAJAFORMACOBRO WHERE CODINGRESO = 70"));
            Assert.Equal(new object[] { 22000m, 22000m }, Base.Consultar("SELECT IMPORTECUOTA, SALDOCUOTA FROM FACTURACOBRAR WHERE CODVENTA = 22").Single());
            Assert.Equal(new object[] { "CLIENTE: Ruiz Ana", 25000m, 2m }, Base.Consultar("SELECT OBSERVACION, IMPORTE, DETALLE FROM AUDITORIAMOVIMIENTOS WHERE NUMERO = '3001'").Single());
            // The latitude sent in the sale header is written to client 1.
            Assert.Equal("-25.3", Dato("SELECT GPS_LATITUD FROM CLIENTES WHERE CODCLIENTE = 1"));
        }

        [Fact]
        public void Ventas_de_mas_de_9999_lineas_siguen_en_una_cabecera_nueva()
        {
            Ventas();
            string lineas = string.Concat(Enumerable.Range(0, 10001).Select(i => "¿2" + i + "*" + (100000 + i) + "*1000*1*?"));

            // Keeps the header of 3001 and replaces its lines with the 10001 built above, for
            // products 100000 to 110000.
            Assert.Equal(new[] { "ENVIADOS_VENTAS|3001" }, Dispositivo.Enviar("VENTAS|" + VENTA_3001.Substring(0, VENTA_3001.IndexOf("¿2")) + lineas + "!-", 1));

            // The lines beyond 9999 go to sale 22, numbered 3002, with the same seller and
            // timbrado and CODCONDICION 2. Sale 21 keeps 9999 lines and the last two, products
            // 109999 and 110000, move on: 9999 + 2 = 10001.
            Assert.Equal(new object[] { "3002", 9m, 2m, "T123" }, Base.Consultar("SELECT NUMVENTA, CODVENDEDOR, CODCONDICION, NROTIMBRADO FROM VENTAS WHERE CODVENTA = 22").Single());
            Assert.Equal(9999, Base.Consultar("SELECT CODPRODUCTO FROM VENTASDETALLE WHERE CODVENTA = 21").Count);
            Assert.Equal(new object[] { 109999m, 110000m }, Base.Consultar("SELECT CODPRODUCTO FROM VENTASDETALLE WHERE CODVENTA = 22").Select(f => f[0]));
        }

        static void Pedidos()
        {
            // The highest CODPRESUPUESTO is 40 with NUMPRESUPUESTO 8, so the new orders get 41/9
            // and 42/10.
            Catalogos();
            Base.Ejecutar("DELETE FROM PRESUPUESTOVENTAS DELETE FROM PRESUPUESTOVENTASDETALLE " +
                "INSERT INTO PRESUPUESTOVENTAS (CODPRESUPUESTO, NUMPRESUPUESTO) VALUES (40, 8)");
        }

        const string PEDIDO_4001 = "¿14001*9*1*x*-25.3*-57.6*05/12/2026 10:30:00*1*?¿21*5*11000*2*0*?";
        /// <summary>
        /// Order 4002 is three units of product 6 at 3000.
        /// </summary>
        const string PEDIDO_4002 = "¿14002*9*1*x*-25.3*-57.6*05/12/2026 11:00:00*0*?¿21*6*3000*3*0*?";

        [Fact]
        public void Pedidos_guarda_cabeceras_lineas_y_totales()
        {
            Pedidos();

            // 4001 gives 2 × 11000 gross and 10000 net each, so gravada 20000 and IVA 2000. 4002
            // is expected with gravada 9000 and IVA 0.
            Assert.Equal(new[] { "ENVIADOS_PEDIDOS|4001*4002" }, Dispositivo.Enviar("PEDIDOS|" + PEDIDO_4001 + PEDIDO_4002 + "!-", 1));

            Assert.Equal(new object[] { 9m, 9m, 1m, 20000m, 2000m, new DateTime(2026, 12, 5) },
                Base.Consultar("SELECT NUMPRESUPUESTO, CODVENDEDOR, CODCLIENTE, TOTALGRAVADA, TOTALIVA, FECHAPRESUPUESTO FROM PRESUPUESTOVENTAS WHERE CODPRESUPUESTO = 41").Single());
            Assert.Equal(new object[] { 11000m, 10000m, 2m }, Base.Consultar("SELECT PRECIOVENTABRUTO, PRECIOVENTANETO, CANTIDAD FROM PRESUPUESTOVENTASDETALLE WHERE CODPRESUPUESTO = 41").Single());
            Assert.Equal(new object[] { 10m, 9000m, 0m }, Base.Consultar("SELECT NUMPRESUPUESTO, TOTALGRAVADA, TOTALIVA FROM PRESUPUESTOVENTAS WHERE CODPRESUPUESTO = 42").Single());
        }
    
        [Fact]
        public void Un_registro_enviado_otra_vez_se_responde_sin_guardarlo_dos_veces_ni_sus_detalles()
        {
            Ventas();
            Pedidos();
            Cobranzas();
            string envio = "COBRANZAS|" + RECIBO_1001 + "!-\nVENTAS|" + VENTA_3001 + "!-\nPEDIDOS|" + PEDIDO_4001 + "!-";
            // The same documents again, each with one more detail group: a card group for the
            // receipt, product 7 for the sale and product 6 for the order.
            string otraVez = "COBRANZAS|" + RECIBO_1001 + "¿44*4111*1*1*80*?!-\nVENTAS|" + VENTA_3001 + "¿23*7*500*1*?!-\nPEDIDOS|" + PEDIDO_4001 + "¿22*6*3000*3*0*?!-";
            string[] respuestas = { "ENVIADOS_COBROS|1001", "ENVIADOS_VENTAS|3001", "ENVIADOS_PEDIDOS|4001" };

            Assert.Equal(respuestas, Dispositivo.Enviar(envio, 3));
            Assert.Equal(respuestas, Dispositivo.Enviar(otraVez, 3));

            // Nothing from the second send is stored: the balance stays 100, TARJETA is empty and
            // sale 21 keeps 2 lines. The orders are only seed 40 plus 41, with one detail line.
            Assert.Equal(1, Base.Consultar("SELECT CODCOBRANZA FROM COBRANZAS WHERE NUMCOMPROBANTE = 1001").Count);
            Assert.Equal(100m, Dato("SELECT SALDOCUOTA FROM FACTURACOBRAR WHERE CODVENTA = 10"));
            Assert.Empty(Base.Consultar("SELECT CODCOBRANZA FROM TARJETA"));
            Assert.Equal(1, Base.Consultar("SELECT CODVENTA FROM VENTAS WHERE NUMVENTA = '3001'").Count);
            Assert.Equal(2, Base.Consultar("SELECT CODPRODUCTO FROM VENTASDETALLE WHERE CODVENTA = 21").Count);
            Assert.Equal(2, Base.Consultar("SELECT CODPRESUPUESTO FROM PRESUPUESTOVENTAS").Count);
            Assert.Equal(1, Base.Consultar("SELECT CODPRODUCTO FROM PRESUPUESTOVENTASDETALLE").Count);
        }

        [Fact]
        public void Cobranzas_no_aplica_los_pagos_de_un_recibo_que_no_se_guardo()
        {
            Cobranzas();
            // Receipt 1002 has its date cut to 5/12/2026 and an extra group paying 50 on sale 10.
            // Only 1001 is answered, and sale 10 keeps just the 300 from 1001.
            string noGuardado = RECIBO_1002.Replace("05/12/2026 11:00:00*?", "5/12/2026*?") + "¿210*1*50*05/12/2026 11:00:00*?";

            Assert.Equal(new[] { "ENVIADOS_COBROS|1001" }, Dispositivo.Enviar("COBRANZAS|" + RECIBO_1001 + "¡" + noGuardado + "!-", 1));

            Assert.Equal(new object[] { 501m, 300m }, Base.Consultar("SELECT CODCOBRANZA, IMPORTE FROM FACTURAAFECTADA WHERE CODVENTA = 10").Single());
            Assert.Equal(100m, Dato("SELECT SALDOCUOTA FROM FACTURACOBRAR WHERE CODVENTA = 10"));
        }

        [Fact]
        public void Cobranzas_termina_sin_responder_ante_un_tipo_desconocido()
        {
            Cobranzas();

            // ¿9x*? is an unknown group kind. The first job gives no line, so the single line read
            // is the empty reply to the second COBRANZAS job, and receipt 1001, sent before the
            // bad group, is still stored as 501.
            string[] r = Dispositivo.Enviar("COBRANZAS|" + RECIBO_1001 + "¿9x*?!-\nCOBRANZAS|!-", 1);

            Assert.Equal(new[] { "ENVIADOS_COBROS|" }, r);
            Assert.Equal(501m, Dato("SELECT CODCOBRANZA FROM COBRANZAS WHERE NUMCOMPROBANTE = 1001"));
        }

        /// <summary>
        /// Only order 4002 is altered: either its seller field 9 becomes 9x, or its date loses its
        /// time.
        /// </summary>
        [Theory]
        [InlineData("*9*1*", "*9x*1*")]
        [InlineData("05/12/2026 11:00:00", "5/12/2026")]
        public void Pedidos_no_guarda_nada_de_un_pedido_con_un_campo_no_valido(string campo, string noValido)
        {
            Pedidos();

            string[] r = Dispositivo.Enviar("PEDIDOS|" + PEDIDO_4001 + PEDIDO_4002.Replace(campo, noValido) + "!-", 1);

            // Only 4001 is answered. The base holds seed 40 plus 41 and one detail line for
            // product 5, so nothing of 4002 is kept.
            Assert.Equal(new[] { "ENVIADOS_PEDIDOS|4001" }, r);
            Assert.Equal(2, Base.Consultar("SELECT CODPRESUPUESTO FROM PRESUPUESTOVENTAS").Count);
            Assert.Equal(new object[] { 41m, 5m }, Base.Consultar("SELECT CODPRESUPUESTO, CODPRODUCTO FROM PRESUPUESTOVENTASDETALLE").Single());
        }
    }
}
