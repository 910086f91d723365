// Stand-in for SQL Server: runs on PostgreSQL the T-SQL that this library sends. EXEC becomes CALL; batches that
// begin with DECLARE are interpreted here (variables, SET, EXECUTE @v = ..., IF ... BEGIN ... END, SELECT @v = ...);
// SP_GETAPPLOCK and SP_RELEASEAPPLOCK use session advisory locks; #temp tables are the session's temporary tables;
// @variables and parameters go to PostgreSQL as parameters.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace Beltaro.BlocoX.Stubs
{
    /// <summary>
    /// One result of a batch: a result set, or the count of rows a statement changed.
    /// </summary>
    class Resultado
    {
        public List<(string Nome, Type Tipo)> Colunas;
        public List<object[]> Linhas = new List<object[]>();
        public long Afetadas;

        private readonly Dictionary<int, int> escalas = new Dictionary<int, int>();

        /// <summary>
        /// The scale of a DECIMAL column: the largest of its values'.
        /// </summary>
        public int Escala(int coluna)
        {
            if (!escalas.TryGetValue(coluna, out int escala))
            {
                // The scale sent for a DECIMAL column is the largest among its returned values,
                // and 0 when there are no rows: values 5 and 1.5 give 1. SQL Server reports the
                // column's declared scale, whatever its values look like.
                escala = Linhas.Select(l => l[coluna] == null ? 0 : (decimal.GetBits((decimal)l[coluna])[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
                escalas[coluna] = escala;
            }
            return escala;
        }
    }

    class ExecutorTsql
    {
        private static readonly Regex Lexico = new Regex(@"\s+|--[^\n]*|/\*.*?\*/|'(?:[^']|'')*'|[\w@#$.]+|.", RegexOptions.Singleline);
        private static readonly HashSet<string> Inicios = new HashSet<string> { "DECLARE", "SET", "EXEC", "EXECUTE", "IF", "ELSE", "BEGIN", "END", "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", ";" };
        private static readonly Type[] Tipos = { typeof(int), typeof(short), typeof(long), typeof(bool), typeof(decimal), typeof(double), typeof(DateTime), typeof(byte[]) };

        private readonly NpgsqlConnection pg;
        private readonly Dictionary<string, NpgsqlParameter> variaveis;
        private readonly List<Resultado> resultados = new List<Resultado>();
        private string sql;
        private List<string> tokens;
        /// <summary>
        /// Where each word stands in tokens: every token but whitespace and comments.
        /// </summary>
        private List<int> palavras;

        public ExecutorTsql(NpgsqlConnection pg, Dictionary<string, NpgsqlParameter> variaveis)
        {
            this.pg = pg;
            this.variaveis = variaveis;
        }

        public List<Resultado> Executar(string sql)
        {
            this.sql = sql;
            tokens = Lexico.Matches(sql).Select(m => m.Value).ToList();
            palavras = Enumerable.Range(0, tokens.Count).Where(i => !(char.IsWhiteSpace(tokens[i][0]) || tokens[i].StartsWith("--") || tokens[i].StartsWith("/*"))).ToList();
            if (palavras.Count > 0 && Palavra(0) == "DECLARE")
            {
                int i = 0;
                while (i < palavras.Count)
                {
                    Instrucao(ref i, true);
                }
            }
            else if (palavras.Count > 0)
            {
                Comando(0, palavras.Count);
            }
            return resultados;
        }

        private string Palavra(int i)
        {
            return tokens[palavras[i]].ToUpperInvariant();
        }

        private void Instrucao(ref int i, bool executar)
        {
            string k = Palavra(i);
            int a = i;
            switch (k)
            {
                case ";":
                    i++;
                    return;
                case "DECLARE":
                    i++;
                    while (true)
                    {
                        string nome = tokens[palavras[i]];
                        string tipo = Palavra(i + 1);
                        i += 2;
                        if (i < palavras.Count && tokens[palavras[i]] == "(")
                        {
                            // A length or precision in parentheses is skipped. DECLARE @s
                            // VARCHAR(3) holds text of any length here, and DECIMAL(10,2) keeps
                            // any number of decimals, where SQL Server cuts or rounds what is
                            // assigned to the declared size.
                            i = palavras.FindIndex(i, p => tokens[p] == ")") + 1;
                        }
                        if (executar)
                        {
                            variaveis[nome] = new NpgsqlParameter { NpgsqlDbType = TipoDeclarado(tipo), Value = DBNull.Value };
                        }
                        if (i < palavras.Count && tokens[palavras[i]] == ",")
                        {
                            i++;
                            continue;
                        }
                        return;
                    }
                case "IF":
                    {
                        i = Fim(a + 1, k);
                        bool condicao = executar && Convert.ToInt32(Escalar("SELECT CASE WHEN " + Traduzir(a + 1, i, out List<NpgsqlParameter> ps) + " THEN 1 ELSE 0 END", ps)) == 1;
                        Instrucao(ref i, condicao);
                        if (i < palavras.Count && Palavra(i) == "ELSE")
                        {
                            i++;
                            Instrucao(ref i, executar && !condicao);
                        }
                        return;
                    }
                case "BEGIN":
                    i++;
                    while (Palavra(i) != "END")
                    {
                        Instrucao(ref i, executar);
                    }
                    i++;
                    return;
                case "SET":
                    i = Fim(a + 1, k);
                    // A SET whose target is not an @variable, such as SET NOCOUNT ON, does nothing
                    // in this stub, while SQL Server applies the session option.
                    if (executar && tokens[palavras[a + 1]].StartsWith("@"))
                    {
                        Atribuir(tokens[palavras[a + 1]], Escalar("SELECT " + Traduzir(a + 3, i, out List<NpgsqlParameter> ps), ps));
                    }
                    return;
                default:
                    i = Fim(a + 1, k);
                    if (executar)
                    {
                        Comando(a, i);
                    }
                    return;
            }
        }

        /// <summary>
        /// Where the statement that starts with k ends: at the next statement's first word outside parentheses and CASE.
        /// </summary>
        private int Fim(int i, string k)
        {
            int nivel = 0;
            for (; i < palavras.Count; i++)
            {
                string p = Palavra(i);
                if (p == "(" || p == "CASE")
                {
                    nivel++;
                }
                else if (p == ")" || (p == "END" && nivel > 0))
                {
                    nivel--;
                }
                else if (nivel == 0 && Inicios.Contains(p) && !(p == "SET" && k == "UPDATE") && !(p == "SELECT" && k == "INSERT"))
                {
                    break;
                }
            }
            return i;
        }

        private void Comando(int a, int b)
        {
            string k = Palavra(a);
            List<NpgsqlParameter> ps;
            if (k == "EXEC" || k == "EXECUTE")
            {
                Exec(a + 1, b);
            }
            else if (k == "SELECT" && b > a + 2 && tokens[palavras[a + 1]].StartsWith("@") && tokens[palavras[a + 2]] == "=")
            {
                // SELECT @v = expressão [, @w = expressão] ...: the last row's values go to the variables.
                List<string> destinos = new List<string>();
                HashSet<int> pulados = new HashSet<int>();
                int nivel = 0;
                for (int i = a + 1; i < b; i++)
                {
                    string p = tokens[palavras[i]];
                    nivel += p == "(" ? 1 : p == ")" ? -1 : 0;
                    if (nivel == 0 && (i == a + 1 || tokens[palavras[i - 1]] == ",") && p.StartsWith("@") && tokens[palavras[i + 1]] == "=")
                    {
                        destinos.Add(p);
                        pulados.UnionWith(Enumerable.Range(palavras[i], palavras[i + 1] - palavras[i] + 1));
                    }
                }
                Resultado r = Rodar(Traduzir(a, b, out ps, pulados), ps, false);
                if (r.Linhas.Count > 0)
                {
                    for (int c = 0; c < destinos.Count; c++)
                    {
                        Atribuir(destinos[c], r.Linhas[^1][c]);
                    }
                }
            }
            else
            {
                Rodar(Traduzir(a, b, out ps), ps, true);
            }
        }

        private void Exec(int a, int b)
        {
            string retorno = null;
            if (b > a + 1 && tokens[palavras[a]].StartsWith("@") && tokens[palavras[a + 1]] == "=")
            {
                retorno = tokens[palavras[a]];
                a += 2;
            }
            while (b > a + 1 && tokens[palavras[b - 1]] == ";")
            {
                b--;
            }
            string nome = tokens[palavras[a]];
            string procedimento = nome.ToUpperInvariant().Substring(nome.LastIndexOf('.') + 1);
            int codigo = 0;
            if (procedimento == "SP_GETAPPLOCK" || procedimento == "SP_RELEASEAPPLOCK")
            {
                Dictionary<string, object> argumentos = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = a + 1; i + 2 < b; i++)
                {
                    if (tokens[palavras[i]].StartsWith("@") && tokens[palavras[i + 1]] == "=")
                    {
                        string v = tokens[palavras[i + 2]];
                        argumentos[tokens[palavras[i]]] = v.StartsWith("'") ? v.Substring(1, v.Length - 2).Replace("''", "'")
                            : v.StartsWith("@") ? variaveis[v].Value
                            : v == "-" ? -int.Parse(tokens[palavras[i + 3]]) : (object)int.Parse(v);
                    }
                }
                List<NpgsqlParameter> recurso = new List<NpgsqlParameter> { new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Text, Value = argumentos["@Resource"] } };
                if (procedimento == "SP_GETAPPLOCK")
                {
                    // Only @LockTimeout = 0 is honoured. Any other value waits without limit,
                    // where SQL Server gives up with -1 after that many milliseconds, and a lock
                    // granted after waiting returns 0 instead of SQL Server's 1. @LockOwner is not
                    // read, so the lock always belongs to the session and survives COMMIT, while
                    // SQL Server's default owner is the transaction.
                    bool semEspera = argumentos.TryGetValue("@LockTimeout", out object espera) && Convert.ToInt32(espera) == 0;
                    codigo = semEspera && !(bool)Escalar("SELECT pg_try_advisory_lock(hashtext($1))", recurso) ? -1 : 0;
                    if (!semEspera)
                    {
                        Escalar("SELECT 1 FROM pg_advisory_lock(hashtext($1))", recurso);
                    }
                }
                else if (!(bool)Escalar("SELECT pg_advisory_unlock(hashtext($1))", recurso))
                {
                    throw new InvalidOperationException("Cannot release the application lock (Resource: '" + argumentos["@Resource"] + "') because it is not currently held.");
                }
            }
            else
            {
                List<NpgsqlParameter> ps = new List<NpgsqlParameter>();
                string argumentos = b > a + 1 ? Traduzir(a + 1, b, out ps) : "";
                Rodar("CALL " + nome + "(" + argumentos + ")", ps, true);
            }
            // For any procedure other than the two lock ones, the @v of EXEC @v = ... is set to 0,
            // not to the value the procedure returns as it would be in SQL Server.
            if (retorno != null)
            {
                Atribuir(retorno, codigo);
            }
        }

        /// <summary>
        /// The PostgreSQL text of the statement between two words: @variables become $n parameters, #name the
        /// session's temporary table.
        /// </summary>
        private string Traduzir(int a, int b, out List<NpgsqlParameter> ps, HashSet<int> pulados = null)
        {
            ps = new List<NpgsqlParameter>();
            Dictionary<string, int> posicoes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            StringBuilder texto = new StringBuilder();
            for (int r = palavras[a]; r <= palavras[b - 1]; r++)
            {
                string x = tokens[r];
                if (pulados != null && pulados.Contains(r))
                {
                    continue;
                }
                if (x.StartsWith("@") && !x.StartsWith("@@"))
                {
                    if (!posicoes.ContainsKey(x))
                    {
                        if (!variaveis.TryGetValue(x, out NpgsqlParameter valor))
                        {
                            throw new InvalidOperationException("Must declare the scalar variable \"" + x + "\".");
                        }
                        ps.Add(valor.Clone());
                        posicoes[x] = ps.Count;
                    }
                    texto.Append("$" + posicoes[x]);
                }
                else if (x.StartsWith("#"))
                {
                    texto.Append("pg_temp." + x.Substring(1));
                }
                else
                {
                    // With GENERATED BY DEFAULT, an INSERT may give the identity column a value of
                    // its own, which SQL Server refuses unless IDENTITY_INSERT is on.
                    texto.Append(x.ToUpperInvariant() switch
                    {
                        "IDENTITY" when Palavra(a) == "CREATE" => "GENERATED BY DEFAULT AS IDENTITY",
                        _ => x
                    });
                }
            }
            return texto.ToString();
        }

        private object Escalar(string comando, List<NpgsqlParameter> ps)
        {
            using NpgsqlCommand cmd = new NpgsqlCommand(comando, pg);
            cmd.Parameters.AddRange(ps.ToArray());
            object valor = cmd.ExecuteScalar();
            return valor is DBNull ? null : valor;
        }

        private void Atribuir(string nome, object valor)
        {
            if (!variaveis.TryGetValue(nome, out NpgsqlParameter variavel))
            {
                throw new InvalidOperationException("Must declare the scalar variable \"" + nome + "\".");
            }
            variavel.Value = valor == null ? DBNull.Value : variavel.NpgsqlDbType switch
            {
                NpgsqlDbType.Integer => Convert.ToInt32(valor),
                NpgsqlDbType.Bigint => Convert.ToInt64(valor),
                NpgsqlDbType.Smallint => Convert.ToInt16(valor),
                NpgsqlDbType.Numeric => Convert.ToDecimal(valor),
                NpgsqlDbType.Double => Convert.ToDouble(valor),
                NpgsqlDbType.Boolean => Convert.ToBoolean(valor),
                NpgsqlDbType.Timestamp => Convert.ToDateTime(valor),
                _ => Convert.ToString(valor, CultureInfo.InvariantCulture)
            };
        }

        private static NpgsqlDbType TipoDeclarado(string tipo)
        {
            // A DATE variable keeps the time of day here, and a TINYINT takes negative values and
            // values over 255, where SQL Server drops the time and raises an overflow.
            return tipo switch
            {
                "INT" or "INTEGER" => NpgsqlDbType.Integer,
                "BIGINT" => NpgsqlDbType.Bigint,
                "SMALLINT" or "TINYINT" => NpgsqlDbType.Smallint,
                "BIT" => NpgsqlDbType.Boolean,
                "DECIMAL" or "NUMERIC" or "MONEY" => NpgsqlDbType.Numeric,
                "FLOAT" or "REAL" => NpgsqlDbType.Double,
                "DATETIME" or "DATE" or "DATETIME2" or "SMALLDATETIME" => NpgsqlDbType.Timestamp,
                _ => NpgsqlDbType.Text
            };
        }

        /// <summary>
        /// Runs one command; its result sets (or the rows it changed) are kept for the client when devolver is set.
        /// Column names take their spelling from the batch, else upper case, as the POS's tables name them.
        /// </summary>
        private Resultado Rodar(string comando, List<NpgsqlParameter> ps, bool devolver)
        {
            using NpgsqlCommand cmd = new NpgsqlCommand(comando, pg);
            cmd.Parameters.AddRange(ps.ToArray());
            Resultado ultimo = null;
            List<(Resultado, int, uint, short)> curtos = new List<(Resultado, int, uint, short)>();
            using (NpgsqlDataReader leitor = cmd.ExecuteReader())
            {
                do
                {
                    if (leitor.FieldCount == 0)
                    {
                        continue;
                    }
                    ultimo = new Resultado { Colunas = new List<(string, Type)>() };
                    IReadOnlyList<Npgsql.Schema.NpgsqlDbColumn> esquema = null;
                    for (int c = 0; c < leitor.FieldCount; c++)
                    {
                        Type tipo = leitor.GetFieldType(c);
                        if (tipo == typeof(short) && (esquema ??= leitor.GetColumnSchema())[c].TableOID != 0)
                        {
                            curtos.Add((ultimo, c, esquema[c].TableOID, (short)esquema[c].ColumnAttributeNumber));
                        }
                        else if (tipo == typeof(float))
                        {
                            tipo = typeof(double);
                        }
                        else if (!Tipos.Contains(tipo))
                        {
                            // Any other type, such as uuid or text, reaches the client as
                            // NVARCHAR(MAX), not as the SQL Server type the column would have.
                            tipo = typeof(string);
                        }
                        string nome = leitor.GetName(c);
                        Match m = Regex.Match(sql, @"(?<![\w@#])" + Regex.Escape(nome) + @"(?!\w)", RegexOptions.IgnoreCase);
                        ultimo.Colunas.Add((nome == "?column?" ? "" : m.Success ? m.Value : nome.ToUpperInvariant(), tipo));
                    }
                    while (leitor.Read())
                    {
                        object[] linha = new object[leitor.FieldCount];
                        for (int c = 0; c < linha.Length; c++)
                        {
                            object v = leitor.GetValue(c);
                            Type tipo = ultimo.Colunas[c].Tipo;
                            linha[c] = v is DBNull ? null : tipo == typeof(string) ? Convert.ToString(v, CultureInfo.InvariantCulture) : tipo == typeof(double) ? Convert.ToDouble(v) : v;
                        }
                        ultimo.Linhas.Add(linha);
                    }
                    if (devolver)
                    {
                        resultados.Add(ultimo);
                    }
                }
                while (leitor.NextResult());
                if (ultimo == null)
                {
                    ultimo = new Resultado { Afetadas = Math.Max(leitor.RecordsAffected, 0) };
                    if (devolver)
                    {
                        resultados.Add(ultimo);
                    }
                }
            }
            // A smallint column of the domain tinyint goes back as TINYINT.
            foreach ((Resultado r, int c, uint tabela, short coluna) in curtos)
            {
                List<NpgsqlParameter> chave = new List<NpgsqlParameter> { new NpgsqlParameter { Value = (long)tabela }, new NpgsqlParameter { Value = coluna } };
                if ((string)Escalar("SELECT t.typname::text FROM pg_attribute a JOIN pg_type t ON t.oid = a.atttypid WHERE a.attrelid = $1::bigint::oid AND a.attnum = $2", chave) == "tinyint")
                {
                    r.Colunas[c] = (r.Colunas[c].Nome, typeof(byte));
                }
            }
            return ultimo;
        }
    }
}
