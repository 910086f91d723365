/*
 * Runs Main's whole cycle against the database that Banco prepares: generating, sending and
 * recording fiscal files, refusing to work without CREDENCIAMENTO_UF, queueing messages for the
 * PDV, and pruning the send log. Tests that start with Banco.Limpar get a fresh CNPJ, so files and
 * rows left by earlier runs never match their checks. Membership in the "Banco" collection makes
 * these tests run one after another on the shared database.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using Dapper;
using Xunit;

namespace Beltaro.BlocoX.Tests
{
    [Collection("Banco")]
    public class CicloTests
    {
        /// <summary>
        /// The PDV texts expected after each accepted RZ or stock file; the first test expects them
        /// in exactly this order.
        /// </summary>
        private const string SucessoRZ = "Arquivo com Informações da Redução Z do PAF-ECF transmitido com sucesso.";
        private const string SucessoEstoque = "Arquivo com Informações do Estoque Mensal do Estabelecimento transmitido com sucesso.";

        [Fact]
        public void StartBlocox_GeraEnviaRegistraEAvisaOPdv()
        {
            Banco.Limpar();
            DateTime hoje = DateTime.Today;
            // Two fiscal days, the day before yesterday with CRZ 10 and yesterday with CRZ 11, one
            // RZ file each.
            Banco.DiasFiscais(hoje.AddDays(-2), hoje.AddDays(-1));
            Main main = new Main();
            // Reads until empty, so only messages produced by this test are compared below.
            while (main.MessagePdv() != "")
            {
            }

            // Starting on the first day of last month covers both fiscal days even early in a
            // month (on March 1 they are Feb 27 and 28, start Feb 1), and makes last month's stock
            // file due.
            main.StartBlocox(false, "blocox", "blocox", Banco.Servidor, "blocox", Banco.Filial, Banco.Terminal, Banco.Equipamento, "1.0", "CRED123", new DateTime(hoje.Year, hoje.Month, 1).AddMonths(-1), 0);

            using (SqlConnection c = Banco.Abrir())
            {
                // TIPO_ARQUIVO joined to SITUACAO, so this asserts one EM row and two RZ rows, all
                // with SITUACAO 6.
                Assert.Equal(new[] { "EM6", "RZ6", "RZ6" }, c.Query<string>("SELECT TIPO_ARQUIVO || SITUACAO FROM BLOCOX_CONTROLE_GERA_XML ORDER BY TIPO_ARQUIVO"));
                Assert.Equal(0, c.ExecuteScalar<int>("SELECT COUNT(*) FROM BLOCOX_CONTROLE_GERA_XML WHERE RECIBO = '' OR COD_RET_SEFAZ <> 2"));
            }
            string pasta = Path.Combine(Directory.GetCurrentDirectory(), "BlocoX");
            // Files are named by type prefix plus CNPJ; the fresh CNPJ keeps files from older runs
            // out of the match.
            Assert.Equal(2, Directory.GetFiles(pasta, "RZ" + Banco.Cnpj + "*.xml").Length);
            // The single stock file carries last month as yyyyMM after the CNPJ.
            Assert.Equal(new[] { Path.Combine(pasta, "ES" + Banco.Cnpj + hoje.AddMonths(-1).ToString("yyyyMM") + ".xml") }, Directory.GetFiles(pasta, "ES" + Banco.Cnpj + "*.xml"));
            // Both RZ messages come before the stock one, and an empty string signals an empty
            // queue.
            Assert.Equal(new[] { SucessoRZ, SucessoRZ, SucessoEstoque, "" }, new[] { main.MessagePdv(), main.MessagePdv(), main.MessagePdv(), main.MessagePdv() });
        }

        [Fact]
        public void SemCredenciamento_NadaEGerado_ETimerRegistraOCampoQueFalta()
        {
            // With null, the printer row has no CREDENCIAMENTO_UF.
            Banco.Limpar(null);
            DateTime hoje = DateTime.Today;
            Banco.DiasFiscais(hoje.AddDays(-1));
            Main main = Banco.Conectar(hoje.AddDays(-1));

            // Calls the private timer handler by reflection with null sender and arguments, as one
            // tick would.
            typeof(Main).GetMethod("OnTimedEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, new object[] { null, null });
            // Restores the column; Valor is used only to run the UPDATE and its result is ignored.
            Banco.Valor<int>("UPDATE LOJA_IMPRESSORAS_FISCAIS SET CREDENCIAMENTO_UF = 'SC0123456789'");
            // This run has the column back but passes an empty credenciamento.
            new Main().StartBlocox(false, "blocox", "blocox", Banco.Servidor, "blocox", Banco.Filial, Banco.Terminal, Banco.Equipamento, "1.0", "", hoje.AddDays(-1));

            // Neither run created any control row, and exactly one log line names the missing
            // column.
            Assert.Equal(0, Banco.Valor<int>("SELECT COUNT(*) FROM BLOCOX_CONTROLE_GERA_XML"));
            Assert.Equal(1, Banco.Valor<int>("SELECT COUNT(*) FROM BLOCOX_LOG_ENVIO_RETORNO WHERE DESCRICAO LIKE 'Verifique se há informação cadastrada no campo CREDENCIAMENTO_UF%'"));
        }

        [Fact]
        public void MessagePdv_DevolveAsMensagensNaOrdem_DepoisVazio()
        {
            Main main = new Main();
            while (main.MessagePdv() != "")
            {
            }

            main.ListMessage("primeira");
            main.ListMessage("segunda");

            // Messages come out first in, first out, and an empty string follows once none remain.
            Assert.Equal(new[] { "primeira", "segunda", "" }, new[] { main.MessagePdv(), main.MessagePdv(), main.MessagePdv() });
        }

        [Fact]
        public void DeletaLog_ApagaSoOQueTemMaisDeUmAno()
        {
            Banco.Limpar();
            using (SqlConnection c = Banco.Abrir())
            {
                // One entry 370 days old and one 360 days old, on either side of the one-year cut.
                c.Execute("INSERT INTO BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO) VALUES (0, @Filial, 0, @antigo, 'antigo'), (0, @Filial, 0, @recente, 'recente')", new { Banco.Filial, antigo = DateTime.Now.AddDays(-370), recente = DateTime.Now.AddDays(-360) });
            }

            Banco.Conectar(DateTime.Today).DeletaLog();

            Assert.Equal("recente", Banco.Valor<string>("SELECT string_agg(DESCRICAO, ',') FROM BLOCOX_LOG_ENVIO_RETORNO"));
        }
    }
}
