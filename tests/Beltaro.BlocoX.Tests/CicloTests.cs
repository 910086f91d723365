using System;
using System.Data.SqlClient;
using System.IO;
using Dapper;
using Xunit;

namespace Beltaro.BlocoX.Tests
{
    [Collection("Banco")]
    public class CicloTests
    {
        private const string SucessoRZ = "Arquivo com Informações da Redução Z do PAF-ECF transmitido com sucesso.";
        private const string SucessoEstoque = "Arquivo com Informações do Estoque Mensal do Estabelecimento transmitido com sucesso.";

        [Fact]
        public void StartBlocox_GeraEnviaRegistraEAvisaOPdv()
        {
            Banco.Limpar();
            DateTime hoje = DateTime.Today;
            Banco.DiasFiscais(hoje.AddDays(-2), hoje.AddDays(-1));
            Main main = new Main();
            while (main.MessagePdv() != "")
            {
            }

            main.StartBlocox(false, "blocox", "blocox", Banco.Servidor, "blocox", Banco.Filial, Banco.Terminal, Banco.Equipamento, "1.0", "CRED123", new DateTime(hoje.Year, hoje.Month, 1).AddMonths(-1), 0);

            using (SqlConnection c = Banco.Abrir())
            {
                Assert.Equal(new[] { "EM6", "RZ6", "RZ6" }, c.Query<string>("SELECT TIPO_ARQUIVO || SITUACAO FROM BLOCOX_CONTROLE_GERA_XML ORDER BY TIPO_ARQUIVO"));
                Assert.Equal(0, c.ExecuteScalar<int>("SELECT COUNT(*) FROM BLOCOX_CONTROLE_GERA_XML WHERE RECIBO = '' OR COD_RET_SEFAZ <> 2"));
            }
            string pasta = Path.Combine(Directory.GetCurrentDirectory(), "BlocoX");
            Assert.Equal(2, Directory.GetFiles(pasta, "RZ" + Banco.Cnpj + "*.xml").Length);
            Assert.Single(Directory.GetFiles(pasta, "ES" + Banco.Cnpj + "*.xml"));
            Assert.Equal(new[] { SucessoRZ, SucessoRZ, SucessoEstoque, "" }, new[] { main.MessagePdv(), main.MessagePdv(), main.MessagePdv(), main.MessagePdv() });
        }
    }
}
