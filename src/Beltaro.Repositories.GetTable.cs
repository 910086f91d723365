using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Beltaro.Inventory.Core.Domain;

namespace Beltaro.BlocoX
{
    /// <summary>
    /// Classe responsável pelos Comandos em Banco de dados.
    /// </summary>
    class GetTable
    {
        /// <summary>
        /// Construtor, recebe os dados de acesso ao Banco de Dados.
        /// </summary>
        /// <param name="dadosAcesso">Dados de Acesso</param>
        public GetTable(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        /// <summary>
        /// Dados de Acesso ao banco de dados.
        /// </summary>
        private DadosAcesso DadosAcesso { get; set; }

        /// <summary>
        /// Comando de Select no Banco de Dados.
        /// </summary>
        /// <param name="strInstrucaoSql">Strin com o Comando.</param>
        /// <returns>Uma Lista que contem o Resultado do Select.</returns>
        public List<object> LoadSelect(string strInstrucaoSql)
        {
            List<object> lstResultSelect = new List<object>();

            try
            {
                // This calls the non-generic Dapper Query, which returns dynamic rows, so the
                // trimming extension is not applied here. Dapper opens a closed connection for the
                // call and closes it afterwards.
                lstResultSelect = DadosAcesso.cnx.Query(strInstrucaoSql).ToList();
                return lstResultSelect;
            }
            catch (Exception)
            {
                // The whole SQL text is embedded in the log description, so long commands give
                // long log rows.
                string sqlInsert = "Falha ao gravar a informação '" + strInstrucaoSql + "' no banco de dados.";

                GravarLogFalha(sqlInsert);

                // Null, unlike an empty list, tells the caller that the command failed rather than
                // that it returned no rows.
                return null;
            }
        }

        /// <summary>
        /// Comando de Update no Banco de Dados.
        /// </summary>
        /// <param name="strInstucaoSql">String com o Comando.</param>
        /// <returns>Uma Lista vazia quando o comando é executado; Nulo quando falha.</returns>
        public List<object> LoadUpdate(string strInstucaoSql)
        {
            try
            {
                // SqlCommand needs an open connection, and nothing in this method opens cnx.
                using (SqlCommand cmd = new SqlCommand(strInstucaoSql, DadosAcesso.cnx))
                {
                    cmd.CommandType = CommandType.Text;
                    // ExecuteScalar runs the statement and discards the first cell; an empty list, unlike
                    // null, tells the caller that the command ran.
                    cmd.ExecuteScalar();
                    return new List<object>();
                }
            }
            catch (Exception)
            {
                string sqlInsert = "Falha ao gravar a informação '" + strInstucaoSql + "' no banco de dados.";

                GravarLogFalha(sqlInsert);
            }


            return null;
        }

        /// <summary>
        /// Comando de Insert no Banco de Dados.
        /// </summary>
        /// <param name="strInstucaoSql">String com o Comando.</param>
        /// <returns>Uma Lista vazia quando o comando é executado; Nulo quando falha.</returns>
        public List<object> LoadInsert(string strInstucaoSql)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(strInstucaoSql, DadosAcesso.cnx))
                {
                    cmd.CommandType = CommandType.Text;
                    // Failures are logged and return null, so callers can tell a failed insert from
                    // a successful one.
                    cmd.ExecuteNonQuery();
                }
                return new List<object>();
            }
            catch (Exception)
            {
                string sqlInsert = "Falha ao gravar a informação '" + strInstucaoSql + "' no banco de dados.";

                GravarLogFalha(sqlInsert);
            }
            return null;
        }

        /// <summary>
        /// Grava no log de envio e retorno a falha de um comando no Banco de Dados.
        /// </summary>
        /// <param name="strDescricao">Descrição da falha.</param>
        private void GravarLogFalha(string strDescricao)
        {
            // COD_OCORRENCIA is fixed at 0 for these command failures. Both dates use the server
            // clock.
            string sqlInsert = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (@idBlocox, @codigoFilial, 0, GETDATE(), @descricao, GETDATE())";

            try
            {
                // The log uses the same connection as the command that failed, so a broken
                // connection also loses the log row.
                using (SqlCommand cmd = new SqlCommand(sqlInsert, DadosAcesso.cnx))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.Parameters.AddWithValue("@idBlocox", DadosAcesso.intIdBlocox);
                    // Null branch codes are sent as empty strings, because AddWithValue with null
                    // adds no value and the command fails.
                    cmd.Parameters.AddWithValue("@codigoFilial", DadosAcesso.strCodFilial ?? "");
                    cmd.Parameters.AddWithValue("@descricao", strDescricao);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
