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
            var dataConnectinoString = ConnectionString(DadosAcesso.bWindowsAutentication,
                DadosAcesso.strUser,
                DadosAcesso.strPassword,
                DadosAcesso.strSource,
                DadosAcesso.strCatalog);

            connection.ConnectionString = dataConnectinoString;
            return connection;
        }

        /// <summary>
        /// Converte os dados de Login/Senha em uma string para Conexão
        /// </summary>
        /// <param name="bWindowsAutentication">Indica se usa a autenticação do Windows</param>
        /// <param name="strUser">Login do Usuario</param>
        /// <param name="strPassword">Senha</param>
        /// <param name="strSource">Fonte da Conexão</param>
        /// <param name="strCalalog">Catalog da Conexão</param>
        /// <returns>String de Conexão</returns>
        public string ConnectionString(bool bWindowsAutentication, string strUser, string strPassword, string strSource, string strCalalog)
        {
            // Values are joined as they are, with no escaping, so a semicolon inside a value
            // starts a new connection string keyword.
            string connectString = "";

            // With Windows authentication, the user and password are ignored and the process
            // account is used.
            if (bWindowsAutentication)
            {
                connectString = "packet size=4096; " +
                       "Integrated Security=SSPI ;" +
                       "data source=" + strSource + ";" +
                       "persist security info=false; " +
                       "initial catalog=" + strCalalog + ";";
            }
            else
            {
                // Null arguments join as empty text, for example "user id=;", so the server sees
                // an empty login.
                connectString = "packet size=4096;" +
                   "user id=" + strUser + ";" +
                   "password=" + strPassword + ";" +
                   "data source=" + strSource + ";" +
                   "persist security info=false; " +
                   "initial catalog=" + strCalalog + ";";
            }
            return connectString;
        }
    }
}
