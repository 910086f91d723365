// Stand-in for SQL Server: one TDS 7.4 session of a client (SqlClient), served by a PostgreSQL connection opened
// with the login's user, password and database. Statements go through ExecutorTsql; results come back as
// COLMETADATA, ROW and DONE tokens, failures as ERROR tokens.
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace Beltaro.BlocoX.Stubs
{
    class SessaoTds
    {
        private readonly TcpClient cliente;
        private readonly NetworkStream rede;
        private readonly string pgBase;
        private NpgsqlConnection pg;
        private int tamanhoPacote = 4096;
        private MemoryStream resposta = new MemoryStream();

        public SessaoTds(TcpClient cliente, string pgBase)
        {
            this.cliente = cliente;
            this.cliente.NoDelay = true;
            this.rede = cliente.GetStream();
            this.pgBase = pgBase;
        }

        public void Atender()
        {
            try
            {
                while (LerMensagem(out byte tipo, out bool reiniciar, out byte[] dados))
                {
                    if (reiniciar && pg != null)
                    {
                        new NpgsqlCommand("DISCARD ALL", pg).ExecuteNonQuery();
                    }
                    switch (tipo)
                    {
                        case 0x12:
                            PreLogin();
                            break;
                        case 0x10:
                            if (!Login(dados))
                            {
                                Enviar();
                                return;
                            }
                            break;
                        case 0x01:
                            Executar(Encoding.Unicode.GetString(dados, Cabecalhos(dados), dados.Length - Cabecalhos(dados)), new Dictionary<string, NpgsqlParameter>(StringComparer.OrdinalIgnoreCase), false);
                            break;
                        case 0x03:
                            Rpc(dados);
                            break;
                        case 0x06:
                            // The attention is only read once the previous batch has finished and
                            // been answered, so nothing is cancelled as SQL Server would do; the
                            // stub only acknowledges it.
                            Done(0xFD, 0x20, 0);
                            break;
                        default:
                            Erro(50000, 16, "TDS message type " + tipo + " is not supported by this stand-in.");
                            Done(0xFD, 0x02, 0);
                            break;
                    }
                    Enviar();
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                pg?.Dispose();
                cliente.Dispose();
            }
        }

        /// <summary>
        /// Reads one message, joining its packets; reiniciar is the RESETCONNECTION bit of its first packet.
        /// </summary>
        private bool LerMensagem(out byte tipo, out bool reiniciar, out byte[] dados)
        {
            MemoryStream mensagem = new MemoryStream();
            byte[] cabecalho = new byte[8];
            tipo = 0;
            reiniciar = false;
            bool primeiro = true;
            while (true)
            {
                if (!LerTudo(cabecalho))
                {
                    dados = null;
                    return false;
                }
                byte[] parte = new byte[(cabecalho[2] << 8 | cabecalho[3]) - 8];
                if (!LerTudo(parte))
                {
                    dados = null;
                    return false;
                }
                if (primeiro)
                {
                    tipo = cabecalho[0];
                    reiniciar = (cabecalho[1] & 0x18) != 0;
                    primeiro = false;
                }
                mensagem.Write(parte);
                if ((cabecalho[1] & 0x01) != 0)
                {
                    dados = mensagem.ToArray();
                    return true;
                }
            }
        }

        private bool LerTudo(byte[] buffer)
        {
            int lidos = 0;
            while (lidos < buffer.Length)
            {
                int n = rede.Read(buffer, lidos, buffer.Length - lidos);
                if (n == 0)
                {
                    return false;
                }
                lidos += n;
            }
            return true;
        }

        /// <summary>
        /// Sends the buffered tokens as tabular result packets no larger than the negotiated packet size.
        /// </summary>
        private void Enviar()
        {
            byte[] tudo = resposta.ToArray();
            resposta = new MemoryStream();
            int inicio = 0;
            byte pacote = 1;
            do
            {
                int n = Math.Min(tamanhoPacote - 8, tudo.Length - inicio);
                int total = n + 8;
                bool ultimo = inicio + n >= tudo.Length;
                rede.Write(new byte[] { 0x04, (byte)(ultimo ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, pacote++, 0 });
                rede.Write(tudo, inicio, n);
                inicio += n;
            }
            while (inicio < tudo.Length);
        }

        private static int Cabecalhos(byte[] dados)
        {
            return BitConverter.ToInt32(dados, 0);
        }

        private void PreLogin()
        {
            // VERSION, ENCRYPTION (2 = not supported, so the client sends the login in clear), INSTOPT, MARS.
            byte[] opcoes = { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF };
            resposta.Write(opcoes);
            resposta.Write(new byte[] { 16, 0, 0x03, 0xE8, 0, 0, 2, 0, 0 });
        }

        private bool Login(byte[] d)
        {
            tamanhoPacote = BitConverter.ToInt32(d, 8);
            // SSPI data for Windows authentication is not read; PostgreSQL checks the user name
            // and password fields alone.
            string usuario = Campo(d, 40, false);
            string senha = Campo(d, 44, true);
            string banco = Campo(d, 68, false);
            // When the login names no database, the PostgreSQL database named after the user is
            // opened, where SQL Server would use the login's default database.
            if (banco == "")
            {
                banco = usuario;
            }
            try
            {
                pg = new NpgsqlConnection(pgBase + ";Username=" + usuario + ";Password=" + senha + ";Database=" + banco);
                pg.Open();
            }
            catch (Exception)
            {
                pg = null;
                Erro(18456, 14, "Login failed for user '" + usuario + "'.");
                Done(0xFD, 0x02, 0);
                return false;
            }

            EnvChange(1, banco, "master");
            MemoryStream colacao = new MemoryStream();
            colacao.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            Token(0xE3, colacao.ToArray());
            EnvChange(4, tamanhoPacote.ToString(), tamanhoPacote.ToString());
            MemoryStream ack = new MemoryStream();
            ack.Write(new byte[] { 1, 0x74, 0, 0, 0x04 });
            BVarchar(ack, "Microsoft SQL Server");
            ack.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            Token(0xAD, ack.ToArray());
            Done(0xFD, 0, 0);
            return true;
        }

        /// <summary>
        /// A string of LOGIN7 by its offset and length; the password is stored with the protocol's byte scrambling.
        /// </summary>
        private static string Campo(byte[] d, int posicao, bool senha)
        {
            int inicio = BitConverter.ToUInt16(d, posicao);
            byte[] bytes = new byte[BitConverter.ToUInt16(d, posicao + 2) * 2];
            Array.Copy(d, inicio, bytes, 0, bytes.Length);
            if (senha)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
                }
            }
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// sp_executesql: the statement, the parameters' declaration (not needed here), then the parameters by name.
        /// </summary>
        private void Rpc(byte[] d)
        {
            int p = Cabecalhos(d);
            int nome = BitConverter.ToUInt16(d, p);
            p += 2;
            // The procedure's name or id is skipped, so every RPC runs as if it were sp_executesql
            // and takes its first parameter as the statement, where SQL Server would run the
            // procedure named.
            if (nome == 0xFFFF)
            {
                p += 2;
            }
            else
            {
                p += nome * 2;
            }
            p += 2;
            string comando = null;
            Dictionary<string, NpgsqlParameter> variaveis = new Dictionary<string, NpgsqlParameter>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; p < d.Length; i++)
            {
                int n = d[p++];
                string nomeParametro = Encoding.Unicode.GetString(d, p, n * 2);
                p += n * 2 + 1;
                NpgsqlParameter valor = LerValor(d, ref p);
                if (i == 0)
                {
                    comando = (string)valor.Value;
                }
                else if (i > 1)
                {
                    variaveis[nomeParametro] = valor;
                }
            }
            // No RETURNSTATUS or RETURNVALUE token is written, unlike SQL Server, so output
            // parameters get no value back.
            Executar(comando, variaveis, true);
        }

        private static NpgsqlParameter Parametro(NpgsqlDbType tipo, object valor)
        {
            return new NpgsqlParameter { NpgsqlDbType = tipo, Value = valor ?? DBNull.Value };
        }

        /// <summary>
        /// Reads a TYPE_INFO and its value, for the types SqlClient sends for parameters.
        /// </summary>
        private static NpgsqlParameter LerValor(byte[] d, ref int p)
        {
            byte tipo = d[p++];
            switch (tipo)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                case 0x6A:
                case 0x6C:
                case 0x2A:
                case 0x28:
                    {
                        int escala = 0;
                        if (tipo == 0x6A || tipo == 0x6C)
                        {
                            escala = d[p + 2];
                            p += 3;
                        }
                        else if (tipo != 0x28)
                        {
                            escala = d[p++];
                        }
                        int n = d[p++];
                        byte[] v = d.AsSpan(p, n).ToArray();
                        p += n;
                        return tipo switch
                        {
                            0x26 => n == 8 ? Parametro(NpgsqlDbType.Bigint, n == 0 ? null : BitConverter.ToInt64(v)) : Parametro(NpgsqlDbType.Integer, n == 0 ? null : n == 1 ? (int)v[0] : n == 2 ? (int)BitConverter.ToInt16(v) : BitConverter.ToInt32(v)),
                            0x68 => Parametro(NpgsqlDbType.Boolean, n == 0 ? null : v[0] != 0),
                            0x6D => Parametro(NpgsqlDbType.Double, n == 0 ? null : n == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v)),
                            0x6F => Parametro(NpgsqlDbType.Timestamp, n == 0 ? null : n == 4
                                ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2))
                                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddTicks((long)BitConverter.ToUInt32(v, 4) * TimeSpan.TicksPerSecond / 300)),
                            0x2A => Parametro(NpgsqlDbType.Timestamp, n == 0 ? null : new DateTime(1, 1, 1).AddDays(Inteiro(v, n - 3, 3)).AddTicks((long)(Inteiro(v, 0, n - 3) * Math.Pow(10, 7 - escala)))),
                            0x28 => Parametro(NpgsqlDbType.Date, n == 0 ? null : new DateTime(1, 1, 1).AddDays(Inteiro(v, 0, 3))),
                            _ => Parametro(NpgsqlDbType.Numeric, n == 0 ? null : (decimal)new BigInteger(v.AsSpan(1), true) / (decimal)Math.Pow(10, escala) * (v[0] == 1 ? 1 : -1)),
                        };
                    }
                case 0xE7:
                case 0xEF:
                case 0xA7:
                case 0xAF:
                case 0xA5:
                case 0xAD:
                    {
                        int maximo = BitConverter.ToUInt16(d, p);
                        p += tipo == 0xA5 || tipo == 0xAD ? 2 : 7;
                        byte[] v = null;
                        if (maximo == 0xFFFF)
                        {
                            ulong total = BitConverter.ToUInt64(d, p);
                            p += 8;
                            if (total != ulong.MaxValue)
                            {
                                MemoryStream partes = new MemoryStream();
                                for (int n = BitConverter.ToInt32(d, p); n != 0; n = BitConverter.ToInt32(d, p))
                                {
                                    partes.Write(d, p + 4, n);
                                    p += 4 + n;
                                }
                                p += 4;
                                v = partes.ToArray();
                            }
                        }
                        else
                        {
                            int n = BitConverter.ToUInt16(d, p);
                            p += 2;
                            if (n != 0xFFFF)
                            {
                                v = d.AsSpan(p, n).ToArray();
                                p += n;
                            }
                        }
                        if (tipo == 0xA5 || tipo == 0xAD)
                        {
                            return Parametro(NpgsqlDbType.Bytea, v);
                        }
                        // Non-Unicode text is read as ISO-8859-1 whatever collation the parameter
                        // carries. SQL Server uses the collation's code page, 1252 for
                        // Latin1_General, so bytes 0x80 to 0x9F, such as the euro sign, decode
                        // differently.
                        return Parametro(NpgsqlDbType.Unknown, v == null ? null : (tipo == 0xE7 || tipo == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(v));
                    }
                default:
                    throw new NotSupportedException("Parameter type 0x" + tipo.ToString("X2") + " is not supported by this stand-in.");
            }
        }

        private static long Inteiro(byte[] v, int inicio, int n)
        {
            long valor = 0;
            for (int i = n - 1; i >= 0; i--)
            {
                valor = valor << 8 | v[inicio + i];
            }
            return valor;
        }

        private void Executar(string sql, Dictionary<string, NpgsqlParameter> variaveis, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                foreach (Resultado r in new ExecutorTsql(pg, variaveis).Executar(sql))
                {
                    if (r.Colunas == null)
                    {
                        Done(done, 0x11, r.Afetadas);
                        continue;
                    }
                    ColMetadata(r);
                    foreach (object[] linha in r.Linhas)
                    {
                        Row(r, linha);
                    }
                    Done(done, 0x11, r.Linhas.Count);
                }
                Done(rpc ? (byte)0xFE : (byte)0xFD, 0, 0);
            }
            catch (Exception ex)
            {
                PostgresException pe = ex as PostgresException;
                // Only a unique-key violation and a missing table get SQL Server's numbers, 2627
                // and 208. Any other failure, such as a NOT NULL or foreign key violation (515 and
                // 547 in SQL Server), comes back as 50000.
                int numero = pe?.SqlState switch
                {
                    "23505" => 2627,
                    "42P01" => 208,
                    _ => 50000
                };
                // Inside a transaction, PostgreSQL refuses every later statement after such a
                // failure until a rollback, where SQL Server usually goes on with the next
                // statement.
                Erro(numero, 16, pe?.MessageText ?? ex.Message);
                Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            }
        }

        private void ColMetadata(Resultado r)
        {
            MemoryStream m = new MemoryStream();
            m.Write(BitConverter.GetBytes((ushort)r.Colunas.Count));
            for (int i = 0; i < r.Colunas.Count; i++)
            {
                Type tipo = r.Colunas[i].Tipo;
                m.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00 });
                if (tipo == typeof(string))
                {
                    m.Write(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                else if (tipo == typeof(byte[]))
                {
                    m.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                }
                else if (tipo == typeof(decimal))
                {
                    // Precision is always sent as 38, not as the column's declared precision.
                    m.Write(new byte[] { 0x6A, 17, 38, (byte)r.Escala(i) });
                }
                else if (tipo == typeof(DateTime))
                {
                    // A date or timestamp column reaches the client as DATETIME, so a date gains a
                    // zero time and fractions of a second fall to 1/300-second steps, where SQL
                    // Server keeps DATE and DATETIME2 columns as those types.
                    m.Write(new byte[] { 0x6F, 8 });
                }
                else if (tipo == typeof(double))
                {
                    m.Write(new byte[] { 0x6D, 8 });
                }
                else if (tipo == typeof(bool))
                {
                    m.Write(new byte[] { 0x68, 1 });
                }
                else
                {
                    m.Write(new byte[] { 0x26, (byte)Tamanho(tipo) });
                }
                BVarchar(m, r.Colunas[i].Nome);
            }
            resposta.WriteByte(0x81);
            resposta.Write(m.ToArray());
        }

        private static int Tamanho(Type tipo)
        {
            return tipo == typeof(byte) ? 1 : tipo == typeof(short) ? 2 : tipo == typeof(long) ? 8 : 4;
        }

        private void Row(Resultado r, object[] linha)
        {
            resposta.WriteByte(0xD1);
            for (int i = 0; i < linha.Length; i++)
            {
                object v = linha[i];
                Type tipo = r.Colunas[i].Tipo;
                if (tipo == typeof(string) || tipo == typeof(byte[]))
                {
                    if (v == null)
                    {
                        resposta.Write(BitConverter.GetBytes(ulong.MaxValue));
                        continue;
                    }
                    byte[] bytes = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                    resposta.Write(BitConverter.GetBytes((ulong)bytes.Length));
                    if (bytes.Length > 0)
                    {
                        resposta.Write(BitConverter.GetBytes(bytes.Length));
                        resposta.Write(bytes);
                    }
                    resposta.Write(BitConverter.GetBytes(0));
                }
                else if (v == null)
                {
                    resposta.WriteByte(0);
                }
                else if (tipo == typeof(decimal))
                {
                    decimal valor = (decimal)v;
                    BigInteger inteiro = BigInteger.Abs(new BigInteger(valor * (decimal)Math.Pow(10, r.Escala(i))));
                    byte[] bytes = new byte[16];
                    inteiro.TryWriteBytes(bytes, out _, true);
                    resposta.Write(new byte[] { 17, (byte)(valor < 0 ? 0 : 1) });
                    resposta.Write(bytes);
                }
                else if (tipo == typeof(DateTime))
                {
                    DateTime data = (DateTime)v;
                    resposta.WriteByte(8);
                    resposta.Write(BitConverter.GetBytes((int)(data.Date - new DateTime(1900, 1, 1)).TotalDays));
                    resposta.Write(BitConverter.GetBytes((uint)(data.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond)));
                }
                else if (tipo == typeof(double))
                {
                    resposta.WriteByte(8);
                    resposta.Write(BitConverter.GetBytes((double)v));
                }
                else if (tipo == typeof(bool))
                {
                    resposta.Write(new byte[] { 1, (byte)((bool)v ? 1 : 0) });
                }
                else
                {
                    int n = Tamanho(tipo);
                    resposta.WriteByte((byte)n);
                    resposta.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, n);
                }
            }
        }

        private void Done(byte token, ushort estado, long linhas)
        {
            resposta.WriteByte(token);
            resposta.Write(BitConverter.GetBytes(estado));
            resposta.Write(BitConverter.GetBytes((ushort)0xC1));
            resposta.Write(BitConverter.GetBytes(linhas));
        }

        private void Erro(int numero, byte classe, string mensagem)
        {
            MemoryStream m = new MemoryStream();
            m.Write(BitConverter.GetBytes(numero));
            m.Write(new byte[] { 1, classe });
            m.Write(BitConverter.GetBytes((ushort)mensagem.Length));
            m.Write(Encoding.Unicode.GetBytes(mensagem));
            // The server name is fixed, the procedure name is empty and the line number is always
            // 1, where SQL Server reports the ones where the error arose.
            BVarchar(m, "blocox-stubs");
            BVarchar(m, "");
            m.Write(BitConverter.GetBytes(1));
            Token(0xAA, m.ToArray());
        }

        private void EnvChange(byte tipo, string novo, string antigo)
        {
            MemoryStream m = new MemoryStream();
            m.WriteByte(tipo);
            BVarchar(m, novo);
            BVarchar(m, antigo);
            Token(0xE3, m.ToArray());
        }

        /// <summary>
        /// A token whose data follows a USHORT length.
        /// </summary>
        private void Token(byte token, byte[] dados)
        {
            resposta.WriteByte(token);
            resposta.Write(BitConverter.GetBytes((ushort)dados.Length));
            resposta.Write(dados);
        }

        private static void BVarchar(MemoryStream m, string texto)
        {
            m.WriteByte((byte)texto.Length);
            m.Write(Encoding.Unicode.GetBytes(texto));
        }
    }
}
