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
            return Base.Consultar(sql).Select(f => f[0]).FirstOrDefault();
        }

        static void Cobranzas()
        {
            Base.Ejecutar("DELETE FROM COBRANZAS DELETE FROM COTIZACION DELETE FROM MONEDA DELETE FROM NUMERORECIBO DELETE FROM FACTURACOBRAR " +
                "DELETE FROM FACTURAAFECTADA DELETE FROM DOCUMENTOSENTREGADOS DELETE FROM CHEQUERECIBIDO DELETE FROM CAJAFACTURASCREDITO DELETE FROM AUDITORIAMOVIMIENTOS " +
                "DELETE FROM TARJETA DELETE FROM DEFINIDOS DELETE FROM NOTACREDITO DELETE FROM CLIENTES " +
                "INSERT INTO COBRANZAS (CODCOBRANZA, NUMCOMPROBANTE, CODCOBRADOR, IMPORTECOBRO) VALUES (500, 900, 7, 10) " +
                "INSERT INTO COTIZACION (CODMONEDA, FACTORCOBRO, FACTORVENTA, FECGRA) VALUES (2, 7000, 7100, '01/12/2026 08:00:00') " +
                "INSERT INTO MONEDA (CODMONEDA, DESMONEDA) VALUES (1, 'Guaranies') " +
                "INSERT INTO NUMERORECIBO (CODCOBRADOR, CODCOMPROBANTE, ULTIMO) VALUES (7, 19, 10) " +
                "INSERT INTO FACTURACOBRAR (CODVENTA, CODNUMEROCUOTA, IMPORTECUOTA, SALDOCUOTA) VALUES (10, 1, 400, 400) " +
                "INSERT INTO FACTURAAFECTADA (CODAFECTADA) VALUES (1) " +
                "INSERT INTO DOCUMENTOSENTREGADOS (CODVENTA, CODCOBRADOR, CODCOMPROBANTE, NUMEROPLANILLA, FECGRA) VALUES (10, 7, 42, 3, '01/12/2026 08:00:00') " +
                "INSERT INTO CLIENTES (CODCLIENTE, NOMBRE, APELLIDO) VALUES (1, 'Ana', 'Ruiz')");
        }

        const string RECIBO_1001 = "¿11001*1*7*1*1*1*1*300*0*-25.3*-57.6*05/12/2026 10:30:00*?¿210*1*300*05/12/2026 10:30:00*?";
        const string RECIBO_1002 = "¿11002*1*7*1*1*1*1*50*0*-25.3*-57.6*05/12/2026 11:00:00*?¿35*777*Juan*20/12/2026 00:00:00*1*1*50*05/12/2026 11:00:00*?";

        [Fact]
        public void Cobranzas_guarda_los_recibos_con_sus_pagos()
        {
            Cobranzas();

            Assert.Equal(new[] { "ENVIADOS_COBROS|1001*1002" }, Dispositivo.Enviar("COBRANZAS|" + RECIBO_1001 + "¡" + RECIBO_1002 + "!-", 1));

            Assert.Equal(new object[] { 501m, 300m, 300m, 3m, new DateTime(2026, 12, 5, 10, 30, 0) },
                Base.Consultar("SELECT CODCOBRANZA, IMPORTECOBRO, IMPORTERECIBO, NUMEROPLANILLA, FECGRA FROM COBRANZAS WHERE NUMCOMPROBANTE = 1001").Single());
            Assert.Equal(502m, Dato("SELECT CODCOBRANZA FROM COBRANZAS WHERE NUMCOMPROBANTE = 1002"));
            Assert.Equal(100m, Dato("SELECT SALDOCUOTA FROM FACTURACOBRAR WHERE CODVENTA = 10"));
            Assert.Equal(new object[] { 501m, 300m }, Base.Consultar("SELECT CODCOBRANZA, IMPORTE FROM FACTURAAFECTADA WHERE CODVENTA = 10").Single());
            Assert.Equal(new object[] { 502m, 50m, "Juan" }, Base.Consultar("SELECT CODCOBRANZA, IMPORTE, LIBRADOR FROM CHEQUERECIBIDO WHERE NUMCHEQUE = 777").Single());
            Assert.Equal(12m, Dato("SELECT ULTIMO FROM NUMERORECIBO WHERE CODCOBRADOR = 7"));
            Assert.Equal(2, Base.Consultar("SELECT CODCOBRANZA FROM CAJAFACTURASCREDITO").Count);
            Assert.Equal("'Guaranies'", Dato("SELECT MONEDA FROM AUDITORIAMOVIMIENTOS WHERE OBSERVACION = 'Nº RECIBO: 1001'"));
        }
    }
}
