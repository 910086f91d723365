using System.Data.SqlClient;

namespace Beltaro.BlocoX
{
    /// <summary>
    /// Classe responsável por Gerenciar a Conexão do Banco de Dados da Beltaro
    /// </summary>
    class ConexaoBeltaroPos
    {
        /// <summary>
        /// Construtor, guarda os dados para acesso ao Banco de Dados
        /// </summary>
        /// <param name="dadosAcesso">Dados de Acesso do BlocoX</param>
        public ConexaoBeltaroPos(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        /// <summary>
        /// Dados de Acesso ao Banco de Dados
        /// </summary>
        private DadosAcesso DadosAcesso { get; set; }

        /// <summary>
        /// Tratamento da Conexão, cria a conexão do Banco de Dados
        /// </summary>
        /// <returns>A Conexão com o Banco de Dados.</returns>
        public SqlConnection Connection()
        {
            // The connection is returned unopened; the caller opens it and disposes it.
            var connection = new SqlConnection();

            // The string is rebuilt from the current settings on every call, so changes to
            // DadosAcesso take effect on the next connection.
            var dataConnectionString = ConnectionString(DadosAcesso.bWindowsAutentication,
                DadosAcesso.strUser,
                DadosAcesso.strPassword,
                DadosAcesso.strSource,
                DadosAcesso.strCatalog);

            connection.ConnectionString = dataConnectionString;
            return connection;
        }

        /// <summary>
        /// Converte os dados de Login/Senha em uma string para Conexão
        /// </summary>
        /// <param name="bWindowsAutentication">Indica se usa a autenticação do Windows</param>
        /// <param name="strUser">Login do Usuario</param>
        /// <param name="strPassword">Senha</param>
        /// <param name="strSource">Fonte da Conexão</param>
        /// <param name="strCatalog">Catalog da Conexão</param>
        /// <returns>String de Conexão</returns>
        public string ConnectionString(bool bWindowsAutentication, string strUser, string strPassword, string strSource, string strCatalog)
        {
            // SqlConnectionStringBuilder quotes each value, so a semicolon or an equals sign inside
            // a value stays part of that value.
            SqlConnectionStringBuilder connectString = new SqlConnectionStringBuilder();
            connectString.PacketSize = 4096;

            // With Windows authentication, the user and password are ignored and the process
            // account is used.
            if (bWindowsAutentication)
            {
                connectString.IntegratedSecurity = true;
            }
            else
            {
                // Null arguments become empty text, so the server sees an empty login.
                connectString.UserID = strUser ?? "";
                connectString.Password = strPassword ?? "";
            }
            connectString.DataSource = strSource ?? "";
            connectString.PersistSecurityInfo = false;
            connectString.InitialCatalog = strCatalog ?? "";
            return connectString.ConnectionString;
        }
    }
}
