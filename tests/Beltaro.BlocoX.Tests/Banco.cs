using System;
using System.Data.SqlClient;
using Dapper;
using Xunit;

namespace Beltaro.BlocoX.Tests
{
    /// <summary>
    /// The database of the SQL Server stand-in (stubs/up.sh): a clean store with its ECF, its fiscal days, and a Main
    /// connected as the POS connects it. Tests that use it run one at a time.
    /// </summary>
    static class Banco
    {
        public const string Filial = "000001";
        public const string Terminal = "001";
        public const string Equipamento = "BE091210100011223344";
        private static int limpezas;
        /// <summary>
        /// A new CNPJ for each clean store, as the SEFAZ stand-in remembers every file it accepted.
        /// </summary>
        public static string Cnpj;
        public static readonly string Servidor = "127.0.0.1," + (Environment.GetEnvironmentVariable("TDS_PORT") ?? "1433");

        public static SqlConnection Abrir()
        {
            SqlConnection conexao = new SqlConnection("user id=blocox;password=blocox;data source=" + Servidor + ";initial catalog=blocox");
            conexao.Open();
            return conexao;
        }

        public static void Limpar(string credenciamentoUf = "SC0123456789")
        {
            Cnpj = "9" + DateTime.Now.ToString("MMddHHmmss") + (++limpezas).ToString("D3");
            using (SqlConnection c = Abrir())
            {
                c.Execute("TRUNCATE LOJA_IMPRESSORAS_FISCAIS, LOJA_CONTROLE_FISCAL, BLOCOX_CONTROLE_GERA_XML, BLOCOX_XML, BLOCOX_LOG_ENVIO_RETORNO, ESTOQUE_PRODUTOS RESTART IDENTITY");
                c.Execute("INSERT INTO LOJA_IMPRESSORAS_FISCAIS (CODIGO_FILIAL, TERMINAL, ID_EQUIPAMENTO, CNPJ_ESTABELECIMENTO, IE_ESTABELECIMENTO, CREDENCIAMENTO_UF) VALUES (@Filial, @Terminal, @Equipamento, @Cnpj, '123456789', @credenciamentoUf)", new { Filial, Terminal, Equipamento, Cnpj, credenciamentoUf });
                c.Execute("INSERT INTO ESTOQUE_PRODUTOS (CODIGO_FILIAL, PRODUTO, DESC_PRODUTO, UNIDADE, ESTOQUE) VALUES (@Filial, '1001', 'CAMISETA', 'UN', 12)", new { Filial });
            }
        }

        /// <summary>
        /// One LOJA_CONTROLE_FISCAL row a day, with CRZ 10, 11, ... and CRO 2.
        /// </summary>
        public static void DiasFiscais(params DateTime[] dias)
        {
            using (SqlConnection c = Abrir())
            {
                for (int i = 0; i < dias.Length; i++)
                {
                    c.Execute("INSERT INTO LOJA_CONTROLE_FISCAL (CODIGO_FILIAL, TERMINAL, DATA_FISCAL, ID_EQUIPAMENTO, QTDE_REDUCOES_Z, CONTADOR_REINICIO_OPERACAO, TOTAL_BRUTO, GT_FINAL) VALUES (@Filial, @Terminal, @dia, @Equipamento, @crz, 2, 150.5, 9000)", new { Filial, Terminal, dia = dias[i], Equipamento, crz = 10 + i });
                }
            }
        }

        public static Main Conectar(DateTime inicio, string credenciamento = "CRED123")
        {
            Main main = new Main();
            main.SetConnection(false, "blocox", "blocox", Servidor, "blocox", Filial, Terminal, Equipamento, "1.0", credenciamento, inicio);
            return main;
        }

        public static T Valor<T>(string sql)
        {
            using (SqlConnection c = Abrir())
            {
                return c.ExecuteScalar<T>(sql);
            }
        }
    }

    [CollectionDefinition("Banco", DisableParallelization = true)]
    public class ColecaoBanco
    {
    }
}
