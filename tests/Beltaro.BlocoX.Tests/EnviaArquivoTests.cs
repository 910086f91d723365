/*
 * Drives Main.VerificaPendencia over generated files, editing the stored XML to force each SEFAZ
 * outcome, then checks the SITUACAO and COD_RET_SEFAZ of each control row and the log lines
 * written for files that are not sent.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Xunit;

namespace Beltaro.BlocoX.Tests
{
    [Collection("Banco")]
    public class EnviaArquivoTests
    {
        private static readonly DateTime Hoje = DateTime.Today;

        /// <summary>
        /// Finds the XML through the control row of that DATA_MES (ID_XML equals ID_BLOCOX) and
        /// replaces text inside it.
        /// </summary>
        private static void TrocarNoXml(DateTime dia, string de, string para)
        {
            using (SqlConnection c = Banco.Abrir())
            {
                c.Execute("UPDATE BLOCOX_XML SET XML_ARQUIVO = replace(XML_ARQUIVO, @de, @para) WHERE ID_XML = (SELECT ID_BLOCOX FROM BLOCOX_CONTROLE_GERA_XML WHERE DATA_MES = @dia)", new { dia, de, para });
            }
        }

        private static string Situacoes()
        {
            // One "SITUACAO/COD_RET_SEFAZ" pair per control row, ordered by DATA_MES and separated
            // by spaces.
            return Banco.Valor<string>("SELECT string_agg(SITUACAO || '/' || COD_RET_SEFAZ, ' ' ORDER BY DATA_MES) FROM BLOCOX_CONTROLE_GERA_XML");
        }

        [Fact]
        public void VerificaPendenciaRZ_CadaRetornoDaSefaz_EOsArquivosQueNaoPodemIr()
        {
            Banco.Limpar();
            // Four days, the last one tomorrow, so one file has a reference date after today.
            Banco.DiasFiscais(Hoje.AddDays(-3), Hoje.AddDays(-2), Hoje.AddDays(-1), Hoje.AddDays(1));
            Main main = Banco.Conectar(Hoje.AddDays(-3));
            main.GeraXML(1);
            TrocarNoXml(Hoje.AddDays(-2), "<Ie>123456789</Ie>", "");
            // Removing the IE breaks the day -2 file; renaming the DataReferencia tag breaks the
            // day -1 file.
            TrocarNoXml(Hoje.AddDays(-1), "DataReferencia", "Data");

            main.VerificaPendencia(1);
            // By date: day -3 is untouched and gets 6/2, day -2 without its IE gets 5/9, and day
            // -1 (broken tag) and tomorrow stay at 2/0, unsent.
            Assert.Equal("6/2 5/9 2/0 2/0", Situacoes());

            Banco.Valor<int>("UPDATE BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 2 WHERE SITUACAO = 6");
            // Sending the already accepted day -3 file again leaves it at 999/999, while the other
            // rows keep their values.
            main.VerificaPendencia(1);
            Assert.Equal("999/999 5/9 2/0 2/0", Situacoes());

            using (SqlConnection c = Banco.Abrir())
            {
                // Each call to VerificaPendencia logs every unsent file once, so two calls give
                // two lines for day -1 and two for tomorrow.
                Assert.Equal(2, c.ExecuteScalar<int>("SELECT COUNT(*) FROM BLOCOX_LOG_ENVIO_RETORNO L JOIN BLOCOX_CONTROLE_GERA_XML C ON C.ID_BLOCOX = L.ID_BLOCOX WHERE C.DATA_MES = @dia AND L.DESCRICAO LIKE 'Arquivo de redução Z não enviado devido o XML estar com infomações incompletas%'", new { dia = Hoje.AddDays(-1) }));
                Assert.Equal(2, c.ExecuteScalar<int>("SELECT COUNT(*) FROM BLOCOX_LOG_ENVIO_RETORNO L JOIN BLOCOX_CONTROLE_GERA_XML C ON C.ID_BLOCOX = L.ID_BLOCOX WHERE C.DATA_MES = @dia AND L.DESCRICAO LIKE 'A <DataReferencia> do arquivo de Redução Z é maior que a data atual%'", new { dia = Hoje.AddDays(1) }));
            }
        }

        [Fact]
        public void VerificaPendenciaEstoque_MesQueNaoTerminouFicaComSituacao2()
        {
            Banco.Limpar();
            Main main = Banco.Conectar(Hoje);
            // Calls the stock procedure directly for the first day of next month, so the file's
            // final reference date is in the future.
            Banco.Valor<int>("EXEC DBO.LX_BLOCOX_GERA_XML_ESTOQUE '" + Banco.Filial + "', '" + new DateTime(Hoje.Year, Hoje.Month, 1).AddMonths(1).ToString("yyyy-MM-dd") + "', '1.0', 'CRED123'");

            main.VerificaPendencia(2);

            Assert.Equal("2/0", Situacoes());
            Assert.Equal(1, Banco.Valor<int>("SELECT COUNT(*) FROM BLOCOX_LOG_ENVIO_RETORNO WHERE DESCRICAO LIKE 'A <DataReferenciaFinal> do arquivo de Estoque é maior que a data atual%'"));
        }
    }
}
