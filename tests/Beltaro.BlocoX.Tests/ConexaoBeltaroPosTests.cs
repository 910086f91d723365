/*
 * Parses the strings built by ConexaoBeltaroPos.ConnectionString back with
 * SqlConnectionStringBuilder and compares the fields rather than the raw text.
 */
using System.Data.SqlClient;
using Xunit;

namespace Beltaro.BlocoX.Tests
{
    public class ConexaoBeltaroPosTests
    {
        [Fact]
        public void ConnectionString_LoginSqlOuAutenticacaoDoWindows()
        {
            ConexaoBeltaroPos conexao = new ConexaoBeltaroPos(new DadosAcesso());

            SqlConnectionStringBuilder login = new SqlConnectionStringBuilder(conexao.ConnectionString(false, "pos", "segredo", "servidor", "LOJA"));
            // A SQL login keeps user and password, uses packet size 4096 and leaves integrated
            // security off.
            Assert.Equal(("pos", "segredo", "servidor", "LOJA", 4096, false), (login.UserID, login.Password, login.DataSource, login.InitialCatalog, login.PacketSize, login.IntegratedSecurity));

            SqlConnectionStringBuilder sinais = new SqlConnectionStringBuilder(conexao.ConnectionString(false, "pos;x=1", "se;gr=edo", "servidor", "LOJA"));
            // Values containing ';' and '=' come back whole, so they are escaped and cannot add
            // keys of their own.
            Assert.Equal(("pos;x=1", "se;gr=edo", "servidor", "LOJA"), (sinais.UserID, sinais.Password, sinais.DataSource, sinais.InitialCatalog));

            SqlConnectionStringBuilder windows = new SqlConnectionStringBuilder(conexao.ConnectionString(true, "pos", "segredo", "servidor", "LOJA"));
            // With Windows authentication, the given user and password are dropped.
            Assert.Equal(("", "", "servidor", "LOJA", 4096, true), (windows.UserID, windows.Password, windows.DataSource, windows.InitialCatalog, windows.PacketSize, windows.IntegratedSecurity));
        }
    }
}
