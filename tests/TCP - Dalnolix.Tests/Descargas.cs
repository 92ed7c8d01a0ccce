/*
 * Download jobs: each test writes rows straight into the database through Base, sends a request
 * through Dispositivo, and compares the reply lines with rows read back by Fila. A request is
 * JOB|XX[n], then code*date? pairs for what the device already holds, then a closing !. Replies
 * are INSERTAR_x| with the rows the device lacks and ACTUALIZAR_x| with the rows whose FECGRA
 * differs from the date sent. All tests share one database, so each test deletes its tables first.
 */
using System;
using System.Linq;
using Xunit;

namespace TCP___Dalnolix.Tests
{
    [Collection("Programa")]
    public class Descargas
    {
        /// <summary>
        /// A 15:15 time, so the 12-hour test below has a p.m. hour to match.
        /// </summary>
        static readonly DateTime FECHA = new DateTime(2026, 12, 1, 15, 15, 0);

        // COD... = codigo, NUM... = 10 + codigo, DES.../APELLIDO = texto, FEC... = fecha, el resto 5
        static void Cargar(string tabla, string columnas, int codigo, DateTime fecgra)
        {
            // The checks run in order, so CODPRODUCTOREF gets the code, FECHADESDE gets a date,
            // and CANTIDADPRO or COHEFICIENTE get 5. For CODBANCO,NUMBANCO,DESBANCO,FECGRA and
            // codigo 3, the values are 3, 13, 'Nombre 3', '<fecgra>'.
            string valores = string.Join(", ", columnas.Split(',').Select(c =>
                c.StartsWith("COD") ? codigo.ToString() : c.StartsWith("NUM") ? (10 + codigo).ToString()
                : c.StartsWith("DES") || c == "APELLIDO" ? "'Nombre " + codigo + "'" : c.StartsWith("FEC") ? "'" + fecgra + "'" : "5"));
            Base.Ejecutar("INSERT INTO " + tabla + " (" + columnas + ") VALUES (" + valores + ")");
        }

        // la fila como la manda el programa: campo*campo*...?
        static string Fila(string tabla, string columnas, int codigo)
        {
            string clave = columnas == "*" ? "CODCLIENTE" : columnas.Split(',')[0];
            // [0] throws when no row has that code; each value is trimmed, and each row ends with
            // ?.
            return string.Join("*", Base.Consultar("SELECT " + columnas + " FROM " + tabla + " WHERE " + clave + " = " + codigo)[0]
                .Select(v => v.ToString().Trim())) + "?";
        }

        [Theory]
        [InlineData("PROVEEDORES", "PROVEEDOR", "PROVEEDORES", "CODPROVEEDOR,NUMPROVEEDOR,APELLIDO,FECGRA")]
        [InlineData("TIPOLISTA", "TIPOLISTA", "LISTAS", "CODLISTA,NUMLISTA,DESLISTA,FECGRA")]
        [InlineData("BANCOS", "BANCO", "BANCO", "CODBANCO,NUMBANCO,DESBANCO,FECGRA")]
        [InlineData("TIPOTARJETA", "TIPOTARJETA", "TARJETA", "CODTARJETA,NUMTIPOTARJE,DESTARJETA,FECGRA")]
        [InlineData("PROMOCIONES", "PROMOCIONES", "PROMOCION", "CODPROMOCION,CODPRODUCTO,CODPRODUCTOREF,CANTIDADPRO,CANTIDADBON,PORCENTAJEDESCUENTO,FECHADESDE,FECHAHASTA,FECGRA")]
        [InlineData("TIPOCOMPROBANTE", "TIPOCOMPROBANTE", "TIPOCOMPROBANTES", "CODCOMPROBANTE,NUMTIPOCOMPRO,DESCOMPROBANTE,FECGRA")]
        [InlineData("TIPOFORMACOBRO", "TIPOFORMACOBRO", "TIPOFORMACOBROS", "CODFORCOBRO,NUMFORCOBRO,DESFORCOBRO,FECGRA")]
        [InlineData("TIPORUBRO", "RUBRO", "RUBROS", "CODRUBRO,NUMRUBRO,DESRUBRO,FECGRA")]
        [InlineData("TIPOLINEA", "LINEA", "LINEAS", "CODLINEA,NUMLINEA,DESLINEA,FECGRA")]
        [InlineData("TIPOFAMILIA", "FAMILIA", "FAMILIA", "CODFAMILIA,NUMFAMILIA,DESFAMILIA,FECGRA")]
        [InlineData("TIPOIVA", "IVA", "IVA", "CODIVA,NUMIVA,DESIVA,COHEFICIENTE,FECGRA")]
        [InlineData("UNIDADMEDIDAS", "UNIDADMEDIDA", "UNIDADMEDIDA", "CODMEDIDA,NUMMEDIDA,DESMEDIDA,FECGRA")]
        [InlineData("ESTADOPRODUCTOS", "ESTADOPRODUCTO", "ESTADOPRODUCTOS", "CODESTADOPRODUCTO,NUMESTADOPRODUCTO,DESESTADOPRODUCTO,FECGRA")]
        [InlineData("TIPONOTIFICACIONES", "TIPONOTIFICACION", "TIPONOTIFICACIONES", "CODTIPONOTIFICACION,NUMTIPONOTIFICACION,DESTIPONOTIFICACION,FECGRA")]
        public void Catalogo_manda_lo_que_falta_y_lo_que_cambio(string trabajo, string tabla, string respuesta, string columnas)
        {
            Base.Ejecutar("DELETE FROM " + tabla);
            Cargar(tabla, columnas, 1, FECHA);
            Cargar(tabla, columnas, 2, FECHA.AddDays(1));
            Cargar(tabla, columnas, 3, FECHA);
            Cargar(tabla, columnas, 4, FECHA);

            // The device holds 1 and 2 at FECHA. Rows 3 and 4 are missing and go in INSERTAR; row
            // 2 has FECHA plus a day in the base and goes in ACTUALIZAR; row 1 matches and is not
            // sent.
            string[] r = Dispositivo.Enviar(trabajo + "|CO[1]1*" + FECHA + "?2*" + FECHA + "?!", 2);

            Assert.Equal(new[] { "INSERTAR_" + respuesta + "|" + Fila(tabla, columnas, 3) + Fila(tabla, columnas, 4),
                                 "ACTUALIZAR_" + respuesta + "|" + Fila(tabla, columnas, 2) }, r);
        }
    
        const string COLUMNAS_PRODUCTO = "CODPRODUCTO,CODIGOBARRA,DESPRODUCTO,FECGRA,CODRUBRO,CODFAMILIA,CODLINEA,CODIVA,CODESTADOPRODUCTO,CODPROVEEDOR,CODMEDIDA,PRODUCTOACTIVO";

        [Fact]
        public void Productos_activos_con_existencia_en_la_sucursal()
        {
            Base.Ejecutar("DELETE FROM PRODUCTOS DELETE FROM PRODUCTOSUCURSAL");
            for (int p = 1; p <= 4; p++)
            {
                // Product 3 has PRODUCTOACTIVO 0 and product 4 has CANTIDAD 0 in CODSUCURSAL 1, so
                // only products 1 and 2 are expected in the first reply.
                Base.Ejecutar("INSERT INTO PRODUCTOS (" + COLUMNAS_PRODUCTO + ") VALUES (" + p + ", '77" + p + "', 'Producto " + p + "', '" + FECHA + "', 1, 2, 3, 4, 5, 6, 7, " + (p == 3 ? 0 : 1) + ")");
                Base.Ejecutar("INSERT INTO PRODUCTOSUCURSAL (CODPRODUCTO, CODSUCURSAL, CANTIDAD) VALUES (" + p + ", 1, " + (p == 4 ? 0 : 8) + ")");
            }

            string[] r = Dispositivo.Enviar("PRODUCTOS|VE[2]!", 2);

            Assert.Equal(new[] { "INSERTAR_PRODUCTOS|" + Fila("PRODUCTOS", COLUMNAS_PRODUCTO, 1) + Fila("PRODUCTOS", COLUMNAS_PRODUCTO, 2), "ACTUALIZAR_PRODUCTOS|" }, r);

            // lo que el dispositivo ya tiene, de antes: se actualiza solo lo activo y con existencia
            string antes = FECHA.AddDays(-1) + "?";
            // Products 1, 3 and 4 are sent dated a day earlier. Product 1 is updated, 3 and 4 are
            // left out of both lines, and 2 is still inserted.
            r = Dispositivo.Enviar("PRODUCTOS|VE[2]1*" + antes + "3*" + antes + "4*" + antes + "!", 2);

            Assert.Equal(new[] { "INSERTAR_PRODUCTOS|" + Fila("PRODUCTOS", COLUMNAS_PRODUCTO, 2), "ACTUALIZAR_PRODUCTOS|" + Fila("PRODUCTOS", COLUMNAS_PRODUCTO, 1) }, r);
        }

        [Fact]
        public void Clientes_del_cobrador_o_del_vendedor()
        {
            // Client 1 has CODCOBRADOR 1 and CODVENDEDOR 2, client 2 CODCOBRADOR 1, and client 3
            // CODVENDEDOR 2. So CO[1] expects clients 1 and 2, and VE[2] expects clients 1 and 3.
            Base.Ejecutar("DELETE FROM CLIENTES " +
                "INSERT INTO CLIENTES (CODCLIENTE, CODCOBRADOR, CODVENDEDOR, NOMBRE, APELLIDO, FECGRA, OBSERVACION) VALUES (1, 1, 2, 'Ana', 'Ruiz', '" + FECHA + "', '¿Paga?') " +
                "INSERT INTO CLIENTES (CODCLIENTE, CODCOBRADOR, CODVENDEDOR, NOMBRE, APELLIDO, FECGRA, GPS_LATITUD) VALUES (2, 1, 3, 'Luis', 'Paz', '" + FECHA + "', '-25.3') " +
                "INSERT INTO CLIENTES (CODCLIENTE, CODCOBRADOR, CODVENDEDOR, NOMBRE, APELLIDO, FECGRA) VALUES (3, 4, 2, 'Eva', 'Sosa', '" + FECHA + "')");

            // un ? guardado en un texto no corta el registro
            string ana = Fila("CLIENTES", "*", 1).Replace("¿Paga?", "¿Paga-");
            // For VE[2] only the INSERTAR line is read and checked.
            Assert.Equal(new[] { "INSERTAR_CLIENTES|" + ana + Fila("CLIENTES", "*", 2), "ACTUALIZAR_CLIENTES|" }, Dispositivo.Enviar("CLIENTES|CO[1]!", 2));
            Assert.Equal("INSERTAR_CLIENTES|" + ana + Fila("CLIENTES", "*", 3), Dispositivo.Enviar("CLIENTES|VE[2]!", 2)[0]);
        }

        // clientes 1 y 2 del cobrador 7, 3 del cobrador 8; ventas 10 y 11 del cliente 1, 12 del 2, 13 del 3
        static void CargarCuentas(DateTime vencimiento)
        {
            Base.Ejecutar("DELETE FROM CLIENTES DELETE FROM VENTAS DELETE FROM FACTURACOBRAR DELETE FROM DOCUMENTOSENTREGADOS");
            for (int c = 1; c <= 3; c++)
            {
                Base.Ejecutar("INSERT INTO CLIENTES (CODCLIENTE, CODCOBRADOR, NUMCLIENTE, NOMBRE, APELLIDO, FECGRA, FECGRACENSO) VALUES (" + c + ", " + (c == 3 ? 8 : 7) + ", " + (100 + c) + ", 'Nombre " + c + "', 'Apellido', '" + FECHA + "', '" + FECHA + "')");
            }
            foreach (int v in new[] { 10, 11, 12, 13 })
            {
                // Each sale totals 100 + 1000 + 100 - 50 = 1150, the figure Cuenta puts in the
                // expected reply.
                Base.Ejecutar("INSERT INTO VENTAS (CODVENTA, NUMVENTA, CODCLIENTE, TOTALEXENTA, TOTALGRAVADA, TOTALIVA, TOTALDESCUENTO) VALUES (" + v + ", 'F-" + v + "', " + (v < 12 ? 1 : v - 10) + ", 100, 1000, 100, 50)");
                Base.Ejecutar("INSERT INTO FACTURACOBRAR (CODVENTA, CODNUMEROCUOTA, IMPORTECUOTA, SALDOCUOTA, FECHAVCTO) VALUES (" + v + ", 1, 600, 400, '" + vencimiento + "')");
                // Sale 13 is delivered to collector 8 and every other sale to 7, matching the
                // CLIENTES rows.
                Base.Ejecutar("INSERT INTO DOCUMENTOSENTREGADOS (CODVENTA, CODCOBRADOR, CODCOMPROBANTE, NUMEROPLANILLA) VALUES (" + v + ", " + (v == 13 ? 8 : 7) + ", 42, 1)");
            }
        }

        static string Cuenta(int venta, int cliente, DateTime vencimiento)
        {
            // Expected row: sale, NUMVENTA, client, 1150, installment 1, 600 amount, 400 owed, due
            // date. For example, Cuenta(12, 2, d) gives 12*F-12*2*1150*1*600*400*d?.
            return venta + "*F-" + venta + "*" + cliente + "*1150*1*600*400*" + vencimiento + "?";
        }

        [Fact]
        public void Cuentas_del_cobrador_que_vencen_desde_hoy()
        {
            DateTime vencimiento = DateTime.Today.AddDays(10);
            CargarCuentas(vencimiento);
            // This second installment of sale 10 has a zero balance and gets no row in the
            // expected reply; sale 13 is left out because it belongs to collector 8.
            Base.Ejecutar("INSERT INTO FACTURACOBRAR (CODVENTA, CODNUMEROCUOTA, IMPORTECUOTA, SALDOCUOTA, FECHAVCTO) VALUES (10, 2, 600, 0, '" + vencimiento + "')");

            Assert.Equal(new[] { "INSERTAR_CUENTAS|" + Cuenta(10, 1, vencimiento) + Cuenta(11, 1, vencimiento) + Cuenta(12, 2, vencimiento) }, Dispositivo.Enviar("CUENTAS|CO[7]!", 1));
        }

        [Fact]
        public void Planilla_clientes_y_cuentas_de_los_documentos_entregados_al_cobrador()
        {
            DateTime vencimiento = DateTime.Today.AddDays(-3);
            CargarCuentas(vencimiento);

            // Codes 2 and 11 in the request are left out: client 2 has no row in the client line
            // and sale 11 none in the accounts line, while sale 12 of client 2 is still sent.
            // Installments due three days ago are still sent here, and the request has no closing
            // !.
            string[] r = Dispositivo.Enviar("PLANILLA|CO[7]2*?11*?", 2);

            Assert.Equal("INSERTAR_CLIENTES|1* ****7* **101*Nombre 1*Apellido****** *****" + FECHA + "* ************************" + FECHA + "?", r[0]);
            Assert.Equal("INSERTAR_CUENTAS|" + Cuenta(10, 1, vencimiento) + Cuenta(12, 2, vencimiento), r[1]);
        }
    
        [Fact]
        public void Dispositivo_sin_datos_recibe_todas_las_filas()
        {
            Base.Ejecutar("DELETE FROM BANCO");
            Cargar("BANCO", "CODBANCO,NUMBANCO,DESBANCO,FECGRA", 1, FECHA);
            Cargar("BANCO", "CODBANCO,NUMBANCO,DESBANCO,FECGRA", 2, FECHA);

            // Nothing after CO[1] means the device holds no rows, so both banks are inserted and
            // ACTUALIZAR is empty.
            Assert.Equal(new[] { "INSERTAR_BANCO|" + Fila("BANCO", "CODBANCO,NUMBANCO,DESBANCO,FECGRA", 1) + Fila("BANCO", "CODBANCO,NUMBANCO,DESBANCO,FECGRA", 2), "ACTUALIZAR_BANCO|" },
                Dispositivo.Enviar("BANCOS|CO[1]!", 2));
        }

        [Fact]
        public void La_hora_pm_del_dispositivo_se_lee_en_24_horas()
        {
            Base.Ejecutar("DELETE FROM BANCO");
            Cargar("BANCO", "CODBANCO,NUMBANCO,DESBANCO,FECGRA", 1, FECHA);
            Cargar("BANCO", "CODBANCO,NUMBANCO,DESBANCO,FECGRA", 2, FECHA.Date.AddHours(12.5));
            Cargar("BANCO", "CODBANCO,NUMBANCO,DESBANCO,FECGRA", 3, FECHA);

            // 03:15 p.m. equals 15:15 and 12:30 p.m. equals 12:30, so rows 1 and 2 are unchanged.
            // 03:15 a.m. differs from 15:15, so only row 3 is updated.
            string[] r = Dispositivo.Enviar("BANCOS|CO[1]1*01/12/2026 03:15:00 p.m.?2*01/12/2026 12:30:00 p.m.?3*01/12/2026 03:15:00 a.m.?!", 2);

            Assert.Equal(new[] { "INSERTAR_BANCO|", "ACTUALIZAR_BANCO|" + Fila("BANCO", "CODBANCO,NUMBANCO,DESBANCO,FECGRA", 3) }, r);
        }

        [Fact]
        public void Cuentas_deja_fuera_las_cuotas_vencidas_y_las_ventas_del_dispositivo()
        {
            DateTime vencimiento = DateTime.Today;
            CargarCuentas(vencimiento);
            // Sale 11 now falls due yesterday, while the others fall due today.
            Base.Ejecutar("UPDATE FACTURACOBRAR SET FECHAVCTO = '" + DateTime.Today.AddDays(-1) + "' WHERE CODVENTA = 11");

            // 12? lists sale 12, so it is left out; sale 13 belongs to collector 8 and sale 11 is
            // overdue, which leaves sale 10. The NADA job yields the second line, which shows that
            // CUENTAS replies with one line.
            string[] r = Dispositivo.Enviar("CUENTAS|CO[7]12?!\nNADA|", 2);

            Assert.Equal(new[] { "INSERTAR_CUENTAS|" + Cuenta(10, 1, vencimiento), "ERROR|Trabajo desconocido: NADA" }, r);
        }
    }
}
