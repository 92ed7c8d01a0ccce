using System;
using System.Linq;
using Xunit;

namespace TCP___Dalnolix.Tests
{
    [Collection("Programa")]
    public class Descargas
    {
        static readonly DateTime FECHA = new DateTime(2026, 12, 1, 15, 15, 0);

        // COD... = codigo, NUM... = 10 + codigo, DES.../APELLIDO = texto, FEC... = fecha, el resto 5
        static void Cargar(string tabla, string columnas, int codigo, DateTime fecgra)
        {
            string valores = string.Join(", ", columnas.Split(',').Select(c =>
                c.StartsWith("COD") ? codigo.ToString() : c.StartsWith("NUM") ? (10 + codigo).ToString()
                : c.StartsWith("DES") || c == "APELLIDO" ? "'Nombre " + codigo + "'" : c.StartsWith("FEC") ? "'" + fecgra + "'" : "5"));
            Base.Ejecutar("INSERT INTO " + tabla + " (" + columnas + ") VALUES (" + valores + ")");
        }

        // la fila como la manda el programa: campo*campo*...?
        static string Fila(string tabla, string columnas, int codigo)
        {
            return string.Join("*", Base.Consultar("SELECT " + columnas + " FROM " + tabla + " WHERE " + columnas.Split(',')[0] + " = " + codigo)[0]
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

            string[] r = Dispositivo.Enviar(trabajo + "|CO[1]1*" + FECHA + "?2*" + FECHA + "?!", 2);

            Assert.Equal(new[] { "INSERTAR_" + respuesta + "|" + Fila(tabla, columnas, 3) + Fila(tabla, columnas, 4),
                                 "ACTUALIZAR_" + respuesta + "|" + Fila(tabla, columnas, 2) }, r);
        }
    }
}
