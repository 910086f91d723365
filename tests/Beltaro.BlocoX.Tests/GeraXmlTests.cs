/*
 * Integration tests that drive Main.GeraXML and RegeraXML, SpGetAppLock and GetTable against a
 * real database, then check the resulting rows in BLOCOX_CONTROLE_GERA_XML, BLOCOX_XML and
 * BLOCOX_LOG_ENVIO_RETORNO with Dapper queries. Most tests first reset the data with Banco.Limpar
 * and seed fiscal days or a start date through Banco.Conectar. Because the class belongs to the
 * "Banco" collection, xUnit runs it one test at a time alongside other classes in that collection,
 * so they do not contend for the same tables or application lock.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Xunit;

namespace Beltaro.BlocoX.Tests
{
    [Collection("Banco")]
    public class GeraXmlTests
    {
        /// <summary>
        /// Read once for the whole class, so every date computed in these tests stays consistent
        /// even if a run crosses midnight.
        /// </summary>
        private static readonly DateTime Hoje = DateTime.Today;

        [Fact]
        public void GeraXML_ReducaoZ_UmArquivoPorDiaFiscalDesdeOInicio_UmaVezSo()
        {
            Banco.Limpar();
            Banco.DiasFiscais(Hoje.AddDays(-3), Hoje.AddDays(-2), Hoje.AddDays(-1));
            Main main = Banco.Conectar(Hoje.AddDays(-3));

            // Calling GeraXML twice checks that a second run adds no duplicate "RZ" rows: three
            // seeded days must still give three rows.
            main.GeraXML(1);
            main.GeraXML(1);

            using (SqlConnection c = Banco.Abrir())
            {
                var linhas = c.Query("SELECT C.DATA_MES, C.SITUACAO, X.XML_ARQUIVO FROM BLOCOX_CONTROLE_GERA_XML C JOIN BLOCOX_XML X ON X.ID_XML = C.ID_BLOCOX WHERE C.TIPO_ARQUIVO = 'RZ' ORDER BY C.DATA_MES").ToList();
                Assert.Equal(3, linhas.Count);
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(Hoje.AddDays(i - 3), linhas[i].DATA_MES);
                    Assert.Equal(2, linhas[i].SITUACAO);
                    string xml = linhas[i].XML_ARQUIVO;
                    // Each day's CRZ counter is expected to rise from 10, so the oldest day (today
                    // minus 3) carries 10 and yesterday carries 12.
                    Assert.Contains("<DataReferencia>" + Hoje.AddDays(i - 3).ToString("yyyy-MM-dd") + "</DataReferencia><CRZ>" + (10 + i) + "</CRZ><CRO>2</CRO>", xml);
                }
            }
        }

        [Fact]
        public void GeraXML_Estoque_UmArquivoPorMesAindaNaoGerado_OJaEnviadoFicaComoEsta()
        {
            Banco.Limpar();
            // If today is 20 May, inicio is 1 March, and only March and April are expected; the
            // current month is not generated.
            DateTime inicio = new DateTime(Hoje.Year, Hoje.Month, 1).AddMonths(-2);
            Main main = Banco.Conectar(inicio);

            main.GeraXML(2);

            using (SqlConnection c = Banco.Abrir())
            {
                var meses = c.Query<DateTime>("SELECT DATA_MES FROM BLOCOX_CONTROLE_GERA_XML WHERE TIPO_ARQUIVO = 'EM' AND SITUACAO = 2 ORDER BY DATA_MES").ToList();
                Assert.Equal(new[] { inicio, inicio.AddMonths(1) }, meses);
                string xml = c.ExecuteScalar<string>("SELECT XML_ARQUIVO FROM BLOCOX_XML ORDER BY ID_XML LIMIT 1");
                // The final date is the last day of inicio's month, so for inicio 1 March it is 1
                // April minus one day, 31 March.
                Assert.Contains("<DataReferenciaInicial>" + inicio.ToString("yyyy-MM-dd") + "</DataReferenciaInicial><DataReferenciaFinal>" + inicio.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd") + "</DataReferenciaFinal>", xml);

                // Rows already present are left alone on a rerun: after forcing SITUACAO to 6, a
                // second GeraXML must not reset them to 2.
                c.Execute("UPDATE BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 6");
                main.GeraXML(2);
                Assert.Equal(new[] { 6, 6 }, c.Query<int>("SELECT SITUACAO FROM BLOCOX_CONTROLE_GERA_XML ORDER BY DATA_MES"));
            }
        }

        [Fact]
        public void GeraXML_Estoque_NadaEnquantoOutraSessaoTemOBloqueio()
        {
            Banco.Limpar();
            Main main = Banco.Conectar(new DateTime(Hoje.Year, Hoje.Month, 1).AddMonths(-2));
            using (SqlConnection outra = Banco.Abrir())
            {
                // With LockTimeout 0 the call returns at once. It leaves this other session
                // holding the exclusive lock that GeraXML would need.
                outra.Execute("EXECUTE SP_GETAPPLOCK @Resource = 'BLOQUEIO BLOCOX', @LockOwner = 'Session', @LockMode = 'Exclusive', @LockTimeout = 0");

                main.GeraXML(2);

                outra.Execute("EXECUTE SP_RELEASEAPPLOCK @Resource = 'BLOQUEIO BLOCOX', @LockOwner = 'Session'");
            }
            // GeraXML running while the lock is held must create no control rows at all.
            Assert.Equal(0, Banco.Valor<int>("SELECT COUNT(*) FROM BLOCOX_CONTROLE_GERA_XML"));
        }

        [Fact]
        public void LockSession_DuasVezesNaMesmaSessao_RegistraOTerminalEApagaAoLiberar()
        {
            using (SqlConnection c = Banco.Abrir())
            {
                SpGetAppLock bloqueio = new SpGetAppLock(new DadosAcesso { strCodFilial = Banco.Filial, strTerminal = Banco.Terminal, cnx = c });
                // Running the loop twice shows the lock can be taken and released repeatedly on
                // the same connection.
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal(0, bloqueio.LockSession(1));
                    Assert.Equal(1, bloqueio.proximoTerminal());
                    bloqueio.LockSession(0);
                    Assert.Equal(0, bloqueio.proximoTerminal());
                }
            }
        }

        [Fact]
        public void RegeraXML_ReconstroiNaPropriaLinhaOsArquivosComSituacao1()
        {
            Banco.Limpar();
            Banco.DiasFiscais(Hoje.AddDays(-1));
            Main main = Banco.Conectar(new DateTime(Hoje.Year, Hoje.Month, 1).AddMonths(-1));
            main.GeraXML(0);
            // Marking every control row with SITUACAO 1 and blanking the stored XML forces
            // RegeraXML to rebuild both files from scratch.
            Banco.Valor<int>("UPDATE BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 1; UPDATE BLOCOX_XML SET XML_ARQUIVO = ''");

            main.RegeraXML();

            using (SqlConnection c = Banco.Abrir())
            {
                Assert.Equal(new[] { "EM2", "RZ2" }, c.Query<string>("SELECT TIPO_ARQUIVO || SITUACAO FROM BLOCOX_CONTROLE_GERA_XML ORDER BY TIPO_ARQUIVO"));
                // A count of 2 shows that both the "EM" and "RZ" files were rebuilt in place with
                // the branch's Cnpj.
                Assert.Equal(2, c.ExecuteScalar<int>("SELECT COUNT(*) FROM BLOCOX_XML WHERE XML_ARQUIVO LIKE @xml", new { xml = "%<Cnpj>" + Banco.Cnpj + "</Cnpj>%" }));
            }
        }

        [Fact]
        public void GetTable_ComandoQueFalha_FicaNoLogEDevolveNulo()
        {
            Banco.Limpar();
            DadosAcesso dados = new DadosAcesso { strCodFilial = Banco.Filial, cnx = Banco.Abrir() };
            GetTable go = new GetTable(dados);

            // A failing command yields null and writes its text into the log table instead of
            // throwing.
            Assert.Null(go.LoadInsert("INSERT INTO TABELA_INEXISTENTE VALUES (1)"));

            Assert.Equal("Falha ao gravar a informação 'INSERT INTO TABELA_INEXISTENTE VALUES (1)' no banco de dados.", Banco.Valor<string>("SELECT DESCRICAO FROM BLOCOX_LOG_ENVIO_RETORNO"));
            Assert.Null(go.LoadUpdate("UPDATE TABELA_INEXISTENTE SET COD = 1"));
            // A statement that succeeds yields a non-null result, so null can only mean the
            // command failed.
            Assert.NotNull(go.LoadInsert("INSERT INTO BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX) VALUES (0)"));
            Assert.NotNull(go.LoadUpdate("UPDATE BLOCOX_LOG_ENVIO_RETORNO SET COD_OCORRENCIA = 0"));
            dados.cnx.Dispose();
        }
    }
}
