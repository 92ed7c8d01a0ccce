// SUSTITUTO DE SQL SERVER: ejecuta el T-SQL que manda el programa sobre una base SQLite en memoria.
// Traduce lo que SQLite no entiende (TOP, ISNULL, CONVERT, '+' entre textos, DECLARE/SET de variables,
// fechas dd/mm/aaaa de un login en español con DATEFORMAT dmy) y deja que SQLite haga el trabajo.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    class Columna
    {
        public string Nombre;
        public TipoColumna Tipo;
        public byte Escala;
    }

    class Resultado
    {
        public List<Columna> Columnas;   // null si la sentencia no devuelve filas
        public List<object[]> Datos = new List<object[]>();
        public long Filas;
        public int Comando;
        public string Error;
    }

    enum Clase { Palabra, Variable, Texto, Numero, Simbolo }

    class Token
    {
        public Clase Clase;
        public string Valor;
        public string Mayus { get { return Valor.ToUpperInvariant(); } }
        public bool Es(string s) { return Clase != Clase.Texto && string.Equals(Valor, s, StringComparison.OrdinalIgnoreCase); }
    }

    class Variable
    {
        public string Tipo;
        public object Valor;
    }

    class Motor
    {
        static readonly CultureInfo INV = CultureInfo.InvariantCulture;
        // las fechas se guardan como texto 'aaaa-mm-ddThh:mm:ss.fff', que ordena bien y no se confunde con una fecha del programa
        const string ISO = @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}$";
        static readonly string[] INICIOS = { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "CREATE" };
        readonly SqliteConnection sqlite = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, byte> escalas = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        public Motor()
        {
            sqlite.Open();
            sqlite.CreateFunction("GETDATE", () => Iso(DateTime.Now));
            sqlite.CreateFunction("YEAR", (object v) => Fecha(v)?.Year);
            sqlite.CreateFunction("MONTH", (object v) => Fecha(v)?.Month);
            sqlite.CreateFunction("DAY", (object v) => Fecha(v)?.Day);
            sqlite.CreateFunction("FECHA_SQL", (object v) => v is string s ? FechaCliente(s) ?? s : Nulo(v));
            sqlite.CreateFunction("CONVERTIR", (string tipo, object v, long estilo) => Convertir(tipo, Nulo(v), estilo));
        }

        public List<Resultado> EjecutarLote(string lote, Dictionary<string, object> parametros)
        {
            List<Resultado> resultados = new List<Resultado>();
            Dictionary<string, Variable> variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, object> p in parametros)
            {
                // Every parameter becomes an NVARCHAR variable, and a value that looks like an
                // integer is stored as a long. SQL Server keeps the parameter's value as nvarchar
                // text.
                variables[p.Key] = new Variable { Tipo = "NVARCHAR", Valor = p.Value == null ? null : ValorTexto((string)p.Value) };
            }
            lock (sqlite)
            {
                try
                {
                    foreach (List<Token> sentencia in Sentencias(Tokenizar(lote)))
                    {
                        Resultado r = Ejecutar(sentencia, variables);
                        if (r != null) { resultados.Add(r); }
                    }
                }
                catch (Exception ex)
                {
                    resultados.Add(new Resultado { Error = ex.Message });
                }
            }
            return resultados;
        }

        Resultado Ejecutar(List<Token> t, Dictionary<string, Variable> variables)
        {
            string inicio = t[0].Mayus;
            if (inicio == "DECLARE")
            {
                // DECLARE @a [AS] tipo[(n[,m])], @b ...
                for (int i = 1; i < t.Count; i++)
                {
                    if (t[i].Clase != Clase.Variable) { continue; }
                    int j = t[i + 1].Es("AS") ? i + 2 : i + 1;
                    string tipo = t[j].Mayus;
                    if (j + 1 < t.Count && t[j + 1].Es("("))
                    {
                        for (j++; !t[j].Es(")"); j++) { tipo += t[j].Valor; }
                        tipo += ")";
                    }
                    variables[t[i].Valor] = new Variable { Tipo = tipo };
                    i = j;
                }
                return null;
            }
            if (inicio == "SET")
            {
                // SET options such as NOCOUNT or DATEFORMAT are ignored here, so row counts are
                // still sent and dates are always read as day-month-year. SQL Server applies these
                // options.
                if (t.Count < 3 || t[1].Clase != Clase.Variable) { return null; } // SET de opciones: nada que hacer
                Variable v;
                if (!variables.TryGetValue(t[1].Valor, out v)) { throw new InvalidOperationException("Must declare the scalar variable \"" + t[1].Valor + "\"."); }
                using (SqliteCommand cmd = Comando("SELECT " + Traducir(t.Skip(3).ToList(), variables), variables))
                {
                    v.Valor = AlTipo(Nulo(cmd.ExecuteScalar()), v.Tipo);
                }
                return null;
            }

            Resultado r = new Resultado();
            using (SqliteCommand cmd = Comando(Traducir(t, variables), variables))
            {
                if (inicio == "SELECT")
                {
                    using (SqliteDataReader dr = cmd.ExecuteReader())
                    {
                        string[] declarados = Enumerable.Range(0, dr.FieldCount).Select(i => Declarado(dr, i)).ToArray();
                        while (dr.Read())
                        {
                            object[] fila = new object[dr.FieldCount];
                            dr.GetValues(fila);
                            r.Datos.Add(fila.Select(Nulo).ToArray());
                        }
                        r.Columnas = Enumerable.Range(0, dr.FieldCount).Select(i => Describir(dr.GetName(i), declarados[i], i, r.Datos)).ToList();
                    }
                    r.Comando = 0xC1;
                    r.Filas = r.Datos.Count;
                    return r;
                }
                r.Filas = cmd.ExecuteNonQuery();
                if (inicio == "CREATE") { RegistrarEscalas(t); }
                r.Comando = inicio == "INSERT" ? 0xC3 : inicio == "UPDATE" ? 0xC5 : 0xC4;
                return inicio == "INSERT" || inicio == "UPDATE" || inicio == "DELETE" ? r : null;
            }
        }

        SqliteCommand Comando(string sql, Dictionary<string, Variable> variables)
        {
            SqliteCommand cmd = sqlite.CreateCommand();
            cmd.CommandText = sql;
            foreach (Match m in Regex.Matches(sql, @"@V_([A-Z0-9_@#$]+)").Cast<Match>().GroupBy(m => m.Value).Select(g => g.First()))
            {
                Variable v;
                if (!variables.TryGetValue("@" + m.Groups[1].Value, out v)) { throw new InvalidOperationException("Must declare the scalar variable \"@" + m.Groups[1].Value + "\"."); }
                cmd.Parameters.AddWithValue(m.Value, (v.Valor is string s ? FechaCliente(s) ?? s : v.Valor) ?? DBNull.Value);
            }
            return cmd;
        }

        // escala de las columnas NUMERIC(p,s) del esquema, por nombre de columna
        void RegistrarEscalas(List<Token> t)
        {
            for (int i = 2; i + 5 < t.Count; i++)
            {
                if (t[i].Clase == Clase.Palabra && (t[i + 1].Es("NUMERIC") || t[i + 1].Es("DECIMAL")) && t[i + 2].Es("(") && t[i + 4].Es(","))
                {
                    escalas[t[i].Valor.Trim('[', ']')] = byte.Parse(t[i + 5].Valor);
                }
            }
        }

        // tipo declarado en el esquema, para una columna de tabla
        static string Declarado(SqliteDataReader dr, int i)
        {
            try { return dr.GetDataTypeName(i).Trim().ToUpperInvariant(); } catch (Exception) { return ""; }
        }

        Columna Describir(string nombre, string declarado, int i, List<object[]> datos)
        {
            Columna c = new Columna { Nombre = nombre, Tipo = TipoColumna.Texto };
            List<object> valores = datos.Select(f => f[i]).Where(v => v != null).ToList();
            if (declarado.Contains("DATE"))
            {
                c.Tipo = TipoColumna.Fecha;
            }
            else if (declarado == "NUMERIC" || declarado == "DECIMAL")
            {
                c.Tipo = TipoColumna.Decimal;
                escalas.TryGetValue(c.Nombre, out c.Escala);
            }
            else if (declarado.Contains("CHAR"))
            {
                c.Tipo = TipoColumna.Texto;
            }
            else if (valores.Count > 0 && valores.All(v => v is long))
            {
                c.Tipo = TipoColumna.Entero;
            }
            else if (valores.Count > 0 && valores.All(v => v is long || v is double))
            {
                c.Tipo = TipoColumna.Real;
            }
            else if (valores.Any(v => v is string s && Regex.IsMatch(s, ISO)) && valores.All(v => v is string s && (s == "" || Regex.IsMatch(s, ISO))))
            {
                c.Tipo = TipoColumna.Fecha;
            }
            foreach (object[] fila in datos)
            {
                if (fila[i] == null) { continue; }
                if (c.Tipo == TipoColumna.Fecha) { fila[i] = Fecha(fila[i]); }
                else if (c.Tipo == TipoColumna.Decimal) { fila[i] = Numero(fila[i]); }
            }
            return c;
        }

        // ---------------------------------------------------------------- T-SQL a SQLite

        static List<Token> Tokenizar(string sql)
        {
            List<Token> t = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') { i++; } continue; }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int fin = sql.IndexOf("*/", i + 2); i = fin < 0 ? sql.Length : fin + 2; continue; }
                int desde = i;
                if ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'')
                {
                    StringBuilder sb = new StringBuilder();
                    for (i++; i < sql.Length; i++)
                    {
                        if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i++; } else { break; } }
                        else { sb.Append(sql[i]); }
                    }
                    i++;
                    t.Add(new Token { Clase = Clase.Texto, Valor = sb.ToString() });
                }
                else if (c == '[')
                {
                    i = sql.IndexOf(']', i) + 1;
                    t.Add(new Token { Clase = Clase.Palabra, Valor = sql.Substring(desde, i - desde) });
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    for (i++; i < sql.Length && (char.IsLetterOrDigit(sql[i]) || "_@#$".IndexOf(sql[i]) >= 0); i++) { }
                    t.Add(new Token { Clase = c == '@' ? Clase.Variable : Clase.Palabra, Valor = sql.Substring(desde, i - desde) });
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
                {
                    for (i++; i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.'); i++) { }
                    t.Add(new Token { Clase = Clase.Numero, Valor = sql.Substring(desde, i - desde) });
                }
                else
                {
                    i++;
                    Token anterior = t.LastOrDefault();
                    // operadores de dos caracteres, tambien escritos con un espacio: "> ="
                    if (anterior != null && anterior.Clase == Clase.Simbolo && ((c == '=' && "<>!".Contains(anterior.Valor)) || (c == '>' && anterior.Valor == "<")))
                    {
                        anterior.Valor += c;
                        continue;
                    }
                    t.Add(new Token { Clase = Clase.Simbolo, Valor = c.ToString() });
                }
            }
            return t;
        }

        static IEnumerable<List<Token>> Sentencias(List<Token> t)
        {
            List<Token> actual = new List<Token>();
            int nivel = 0;
            bool valores = false;
            for (int i = 0; i < t.Count; i++)
            {
                Token k = t[i];
                if (k.Es("(")) { nivel++; }
                if (k.Es(")")) { nivel--; }
                if (k.Es(";") && nivel == 0) { if (actual.Count > 0) { yield return actual; } actual = new List<Token>(); valores = false; continue; }
                if (nivel == 0 && k.Clase == Clase.Palabra && INICIOS.Contains(k.Mayus) && actual.Count > 0)
                {
                    string primera = actual[0].Mayus;
                    Token previo = actual[actual.Count - 1];
                    bool nueva = k.Es("SET") ? primera != "UPDATE" || (i + 1 < t.Count && t[i + 1].Clase == Clase.Variable)
                               : k.Es("SELECT") ? !(primera == "INSERT" && !valores) && !previo.Es("UNION") && !previo.Es("ALL")
                               : true;
                    if (nueva) { yield return actual; actual = new List<Token>(); valores = false; }
                }
                if (k.Es("VALUES")) { valores = true; }
                actual.Add(k);
            }
            if (actual.Count > 0) { yield return actual; }
        }

        static string Traducir(List<Token> t, Dictionary<string, Variable> variables)
        {
            StringBuilder sb = new StringBuilder();
            int nivelActual = 0;
            Dictionary<int, string> limites = new Dictionary<int, string>();
            HashSet<int> fechas = new HashSet<int>();
            Func<Token, bool> esTexto = k => k != null && (k.Clase == Clase.Texto ||
                (k.Clase == Clase.Variable && variables.TryGetValue(k.Valor, out Variable v) && v.Tipo.Contains("CHAR")));
            for (int i = 0; i < t.Count; i++)
            {
                Token k = t[i];
                string salida;
                switch (k.Clase)
                {
                    case Clase.Texto:
                        salida = "'" + (FechaCliente(k.Valor) ?? k.Valor).Replace("'", "''") + "'";
                        break;
                    case Clase.Variable:
                        salida = "@V_" + k.Valor.Substring(1).ToUpperInvariant();
                        break;
                    case Clase.Palabra:
                        salida = k.Valor;
                        bool llamada = i + 1 < t.Count && t[i + 1].Es("(");
                        if (k.Es("ISNULL") && llamada) { salida = "IFNULL"; }
                        else if (k.Es("CONVERT") && llamada)
                        {
                            // CONVERT(tipo, valor[, estilo]) => CONVERTIR('tipo', valor[, estilo])
                            string tipo = "";
                            int j = i + 2;
                            for (int nivel = 0; nivel > 0 || !t[j].Es(","); j++) { tipo += t[j].Valor; nivel += t[j].Es("(") ? 1 : t[j].Es(")") ? -1 : 0; }
                            salida = "CONVERTIR('" + tipo.ToUpperInvariant() + "',";
                            nivelActual++;
                            i = j;
                        }
                        else if (k.Es("SELECT"))
                        {
                            int j = i + 1;
                            if (j < t.Count && t[j].Es("DISTINCT")) { salida += " DISTINCT"; j++; }
                            if (j < t.Count && t[j].Es("TOP"))
                            {
                                bool conParentesis = t[j + 1].Es("(");
                                limites[nivelActual] = " LIMIT " + t[conParentesis ? j + 2 : j + 1].Valor;
                                j += conParentesis ? 4 : 2;
                            }
                            i = j - 1;
                        }
                        break;
                    default:
                        salida = k.Valor;
                        if (k.Es("+") && (esTexto(t.ElementAtOrDefault(i - 1)) || esTexto(t.ElementAtOrDefault(i + 1)))) { salida = "||"; }
                        else if (k.Es("/")) { salida = "* 1.0 /"; }
                        else if (k.Es("(")) { nivelActual++; }
                        else if ("=<>!".Contains(k.Valor[0]) && t.ElementAtOrDefault(i + 1)?.Es("(") == true && t.ElementAtOrDefault(i + 2)?.Es("SELECT") == true)
                        {
                            // columna comparada con una subconsulta: un texto con fecha del programa pasa a fecha
                            salida += " FECHA_SQL(";
                            fechas.Add(nivelActual + 1);
                        }
                        else if (k.Es(")"))
                        {
                            int nivel = nivelActual;
                            if (limites.TryGetValue(nivel, out string limite)) { sb.Append(limite); limites.Remove(nivel); }
                            if (nivelActual > 0) { nivelActual--; }
                            if (fechas.Remove(nivel)) { salida += ")"; }
                        }
                        break;
                }
                if (sb.Length > 0 && !k.Es(".") && !(i > 0 && t[i - 1].Es("."))) { sb.Append(' '); }
                sb.Append(salida);
            }
            if (limites.TryGetValue(0, out string ultimo)) { sb.Append(ultimo); }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- valores

        static object Nulo(object v) { return v == null || v is DBNull ? null : v; }

        // un texto que llega del programa: entero o texto (las fechas pasan a fecha al usarlas, en Comando)
        static object ValorTexto(string s)
        {
            long n;
            if (Regex.IsMatch(s, @"^-?(0|[1-9]\d{0,17})$") && long.TryParse(s, NumberStyles.AllowLeadingSign, INV, out n)) { return n; }
            return s;
        }

        // DATEFORMAT dmy: 'dd/mm/aaaa [hh:mm[:ss][.fff]]' y 'aaaa-dd-mm [hh:mm[:ss][.fff]]'
        static string FechaCliente(string s)
        {
            Match m = Regex.Match(s.Trim(), @"^(?:(\d{1,2})/(\d{1,2})/(\d{4})|(\d{4})-(\d{1,2})-(\d{1,2}))(?: +(\d{1,2}):(\d{1,2})(?::(\d{1,2}))?(?:\.(\d{1,3}))?)?$");
            if (!m.Success) { return null; }
            bool barras = m.Groups[1].Success;
            int dia = int.Parse(barras ? m.Groups[1].Value : m.Groups[5].Value), mes = int.Parse(barras ? m.Groups[2].Value : m.Groups[6].Value);
            int anio = int.Parse(barras ? m.Groups[3].Value : m.Groups[4].Value);
            if (mes < 1 || mes > 12 || dia < 1 || dia > DateTime.DaysInMonth(anio, mes)) { return null; }
            Func<int, int> parte = g => m.Groups[g].Success ? int.Parse(m.Groups[g].Value) : 0;
            if (parte(7) > 23 || parte(8) > 59 || parte(9) > 59) { return null; }
            double milisegundos = m.Groups[10].Success ? int.Parse(m.Groups[10].Value.PadRight(3, '0')) : 0;
            return Iso(new DateTime(anio, mes, dia, parte(7), parte(8), parte(9)).AddMilliseconds(milisegundos));
        }

        // DATETIME redondea a 1/300 de segundo
        static string Iso(DateTime f)
        {
            double tics = Math.Round(f.TimeOfDay.TotalMilliseconds * 0.3);
            return f.Date.AddMilliseconds(Math.Round(tics / 0.3)).ToString("yyyy-MM-ddTHH:mm:ss.fff", INV);
        }

        static DateTime? Fecha(object v)
        {
            v = Nulo(v);
            if (v == null) { return null; }
            string s = v as string;
            DateTime f;
            if (s != null && DateTime.TryParseExact(s, "yyyy-MM-ddTHH:mm:ss.fff", INV, DateTimeStyles.None, out f)) { return f; }
            string cliente = s == null ? null : FechaCliente(s);
            if (cliente != null) { return DateTime.ParseExact(cliente, "yyyy-MM-ddTHH:mm:ss.fff", INV); }
            if (s == "") { return new DateTime(1900, 1, 1); }
            return null;
        }

        static decimal? Numero(object v)
        {
            v = Nulo(v);
            if (v == null) { return null; }
            if (v is long || v is double || v is decimal) { return Convert.ToDecimal(v); }
            decimal d;
            if (decimal.TryParse(Convert.ToString(v, INV).Trim(), NumberStyles.Float, INV, out d)) { return d; }
            throw new FormatException("Error converting data type varchar to numeric.");
        }

        static object AlTipo(object v, string tipo)
        {
            if (v == null) { return null; }
            Match largo = Regex.Match(tipo, @"\((\d+)(?:,(\d+))?\)");
            if (tipo.StartsWith("NUMERIC") || tipo.StartsWith("DECIMAL"))
            {
                int escala = largo.Groups[2].Success ? int.Parse(largo.Groups[2].Value) : 0;
                decimal d = Math.Round(Numero(v).Value, escala, MidpointRounding.AwayFromZero);
                // The value is kept as a long or a double rather than an exact decimal, so digits
                // beyond double precision are lost. A SQL Server NUMERIC variable keeps every
                // digit.
                return escala == 0 ? (object)(long)d : (double)d;
            }
            if (tipo.Contains("CHAR"))
            {
                string s = v is double || v is long ? Convert.ToString(v, INV) : v.ToString();
                // A CHAR type with no length is cut at 30 characters. That matches SQL Server's
                // CAST and CONVERT, but SQL Server gives a declared variable with no length a
                // length of 1.
                int maximo = largo.Success ? int.Parse(largo.Groups[1].Value) : 30;
                return s.Length > maximo ? s.Substring(0, maximo) : s;
            }
            if (tipo.Contains("DATE")) { DateTime? f = Fecha(v); return f == null ? v : Iso(f.Value); }
            return v;
        }

        static object Convertir(string tipo, object v, long estilo)
        {
            if (v == null) { return null; }
            if (tipo.Contains("CHAR"))
            {
                DateTime? f = v is string s && Regex.IsMatch(s, ISO) ? Fecha(v) : null;
                if (f != null)
                {
                    // Only style 103 gives dd/MM/yyyy, and every other style gives HH:mm:ss, as
                    // style 108 does. SQL Server formats each style in its own way.
                    v = f.Value.ToString(estilo == 103 ? "dd/MM/yyyy" : "HH:mm:ss", INV); // estilos 103 y 108
                }
            }
            return AlTipo(v, tipo);
        }
    }
}
