/*
 * Lets only one session at a time run the send, using a SQL Server application lock on the
 * resource 'BLOQUEIO BLOCOX' owned by the session. It also tracks, in the session's #temp_blocox
 * table, which branch and terminal are sending. LockSession(1) takes the lock and, when granted,
 * calls creatTemp; any other argument releases the lock and calls deleteTemp. Both the lock and
 * the # table belong to the connection DadosAcesso.cnx, so every call must go through that same
 * open connection. Each query selects one integer named RESULT, and dsSpGetAppLock maps those
 * rows. Errors are caught and logged, never rethrown.
 */
using Dapper;
using Beltaro.BlocoX.Transmissao.BeltaroPOS;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Beltaro.BlocoX.Models;



namespace Beltaro.BlocoX
{
    class SpGetAppLock
    {
        public SpGetAppLock(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        private DadosAcesso DadosAcesso { get; set; }

        /// <summary>
        /// Holds the single integer that each query here selects under the name RESULT.
        /// </summary>
        public int RESULT { get; set; }

        /// <summary>
        /// The (int) cast throws when the row has no RESULT column or holds NULL there, and this
        /// returns null. The caller's [0].RESULT then throws inside its own try and ends in its
        /// catch.
        /// </summary>
        public SpGetAppLock dsSpGetAppLock(dynamic lista)
        {
            try
            {

                var response = new SpGetAppLock(DadosAcesso) { RESULT = (int)lista.RESULT };

                return response;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Realiza o lock da sessão através da SP_GETAPPLOCK
        /// </summary>
        /// <param name="intlock">1 = LOCK  | demais valores = UNLOCK </param>
        public int LockSession(int intlock)
        {
            GetTable getTable = new GetTable(DadosAcesso);

            // Stays 1 on the unlock path and when the lock query throws before assigning, so only
            // a real grant yields 0.
            int valorRetorno = 1;

            if (intlock == 1)
            {
                // With LOCKTIMEOUT 0 the call does not wait: it returns 0 when granted at once and
                // a negative value when another session holds the lock. A SESSION-owned lock lasts
                // until it is released or the connection closes.
                string sql = " DECLARE @LOCKRESULT INT " +
                              " EXECUTE @LOCKRESULT   = SP_GETAPPLOCK " +
                                                    "       @RESOURCE     = 'BLOQUEIO BLOCOX', " +
                                                    "       @LOCKOWNER    = 'SESSION', " +
                                                    "       @LOCKMODE     = 'EXCLUSIVE', " +
                                                    "       @LOCKTIMEOUT  = 0;  " +
                                                    "SELECT @LOCKRESULT AS RESULT";

                try
                {
                    var lista = DadosAcesso.cnx.Query(sql).ToList();
                    var dsTransitoRetorno = lista.ConvertAll(dsSpGetAppLock);
                    // The batch selects exactly one row, so index 0 is its only result.
                    valorRetorno = dsTransitoRetorno[0].RESULT;

                    // Only a result of 0 creates the table and its row; a negative result returns
                    // as is with nothing inserted.
                    if (valorRetorno == 0)
                    {
                        //SE RETORNO FOR 0 CRIA TEMPORARIA
                        creatTemp();
                    }
                }
                catch (Exception)
                {
                    // A log row is written only when intIdBlocox is nonzero; with 0 the failure is
                    // silent. Every catch below uses the same rule.
                    if (DadosAcesso.intIdBlocox != 0)
                    {
                        string mensagem_erro = "Falha ao executar a procedure LOCK_ESTOQUE_MENSAL_BLOCOX no banco de dados.";

                        string sqlLog = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + DadosAcesso.intIdBlocox + ",'" + (DadosAcesso.strCodFilial ?? "").Replace("'", "''") + "', 0, GETDATE(),'" + mensagem_erro + "', GETDATE())";
                        getTable.LoadInsert(sqlLog);
                    }
                }
            }
            else
            {
                //************************************
                //* ROTINA PARA DESTRAVAR A EXECUÇÃO *
                //************************************

                string sql_Texto = "EXECUTE SP_RELEASEAPPLOCK " +
                                                    " @RESOURCE = 'BLOQUEIO BLOCOX', " +
                                                    " @LOCKOWNER = 'SESSION'";

                try
                {
                    // deleteTemp runs only after the release succeeds; if the release throws, the
                    // branch row stays in #temp_blocox.
                    using (SqlCommand SQLCmd = new SqlCommand(sql_Texto, DadosAcesso.cnx))
                    {
                        SQLCmd.CommandType = CommandType.Text;
                        SQLCmd.ExecuteNonQuery();

                        deleteTemp();
                    }
                }
                catch (Exception)
                {
                    if (DadosAcesso.intIdBlocox != 0)
                    {
                        string mensagem_erro = "Falha ao executar a procedure SP_GETAPPLOCK no banco de dados.";

                        string sqlLog = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + DadosAcesso.intIdBlocox + ",'" + (DadosAcesso.strCodFilial ?? "").Replace("'", "''") + "', 0, GETDATE() ,'" + mensagem_erro + "', GETDATE())";
                        getTable.LoadInsert(sqlLog);
                    }
                };
            }

            return valorRetorno;
        }

        public void creatTemp()
        {
            GetTable getTable = new GetTable(DadosAcesso);

            var sql = "";

            // Object_Id on tempdb..#temp_blocox finds this session's own # table, so RESULT is 1
            // when it exists here and 0 when it does not.
            sql = "DECLARE @RETURN INT " +
                      " SET @RETURN = 0 " +
                      " If Object_Id('tempdb..#temp_blocox') Is Not Null " +
                        "  BEGIN " +
                          "    SET @RETURN = 1 " +
                          "    END " +
                      "SELECT @RETURN AS RESULT ";

            try
            {
                var lista = DadosAcesso.cnx.Query(sql).ToList();
                var dsTransitoRetorno = lista.ConvertAll(dsSpGetAppLock);

                int retorno = dsTransitoRetorno[0].RESULT;

                // The table is created only when absent, so repeated grants on one connection
                // reuse it. Each call still inserts a row, so two calls for branch 000001 and
                // terminal 001 leave two rows, and deleteTemp removes both.
                if (retorno == 0)
                {
                    // A # table lives only for this connection, so cnx must stay open between
                    // creating, reading and deleting it.
                    sql = "CREATE TABLE #temp_blocox(COD INT IDENTITY,COD_FILIAL CHAR(6), TERMINAL CHAR(3), ENVIANDO CHAR(1)) ";

                    using (SqlCommand SQLCmd = new SqlCommand(sql, DadosAcesso.cnx))
                    {
                        SQLCmd.CommandType = CommandType.Text;
                        SQLCmd.ExecuteNonQuery();
                    }
                }

                // COD is an identity column and numbers the rows itself; ENVIANDO is always set to
                // 'S'.
                sql = "INSERT INTO #temp_blocox (COD_FILIAL, TERMINAL, ENVIANDO) VALUES (@codFilial, @terminal, 'S')";

                using (SqlCommand SQLinsert = new SqlCommand(sql, DadosAcesso.cnx))
                {
                    SQLinsert.CommandType = CommandType.Text;
                    // Null branch or terminal values are stored as empty strings, which matches
                    // how deleteTemp and proximoTerminal look them up.
                    SQLinsert.Parameters.AddWithValue("@codFilial", DadosAcesso.strCodFilial ?? "");
                    SQLinsert.Parameters.AddWithValue("@terminal", DadosAcesso.strTerminal ?? "");
                    SQLinsert.ExecuteNonQuery();
                }

            }
            catch (Exception )
            {
                if (DadosAcesso.intIdBlocox != 0)
                {
                    string mensagem_erro = "Falha ao criar a tabela temporária #temp_blocox";

                    string sqlLog = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + DadosAcesso.intIdBlocox + ",'" + (DadosAcesso.strCodFilial ?? "").Replace("'", "''") + "', 0, GETDATE() ,'" + mensagem_erro + "', GETDATE())";
                    getTable.LoadInsert(sqlLog);
                }
            }
        }

        public void deleteTemp()
        {
            GetTable getTable = new GetTable(DadosAcesso);

            var sql = "";

            sql = "DECLARE @RETURN INT " +
                      " SET @RETURN = 0 " +
                      " If Object_Id('tempdb..#temp_blocox') Is Not Null " +
                        "  BEGIN " +
                          "    SET @RETURN = 1 " +
                          "    END " +
                      "SELECT @RETURN AS RESULT ";

            //Verifica Se Temporaria Existe
            try
            {
                var lista = DadosAcesso.cnx.Query(sql).ToList();
                var dsTransitoRetorno = lista.ConvertAll(dsSpGetAppLock);

                int retorno = dsTransitoRetorno[0].RESULT;

                // Only the rows for this branch and terminal are removed; the table itself stays
                // until the session ends.
                if (retorno == 1)
                {
                    sql = " DELETE FROM #temp_blocox WHERE COD_FILIAL = @codFilial AND TERMINAL = @terminal";

                    using (SqlCommand SQLdelete = new SqlCommand(sql, DadosAcesso.cnx))
                    {
                        SQLdelete.CommandType = CommandType.Text;
                        SQLdelete.Parameters.AddWithValue("@codFilial", DadosAcesso.strCodFilial ?? "");
                        SQLdelete.Parameters.AddWithValue("@terminal", DadosAcesso.strTerminal ?? "");
                        SQLdelete.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception)
            {
                if (DadosAcesso.intIdBlocox != 0)
                {
                    string mensagem_erro = "Falha ao deletar o registor da tabela temporária #temp_blocox";

                    string sqlLog = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + DadosAcesso.intIdBlocox + ",'" + (DadosAcesso.strCodFilial ?? "").Replace("'", "''") + "', 0, GETDATE() ,'" + mensagem_erro + "', GETDATE())";
                    getTable.LoadInsert(sqlLog);
                }
            }
        }

        public int proximoTerminal()
        {
            GetTable getTable = new GetTable(DadosAcesso);

            var sql = "";

            // Returns the lowest terminal number sending for the branch: rows '003' and '012' give
            // 3. With no temp table @RETURN stays 0. With a table but no row for the branch, MIN
            // yields NULL, and the mapping fails and ends in the catch, which returns 0.
            sql = "DECLARE @RETURN INT " +
                      " SET @RETURN = 0 " +
                      " If Object_Id('tempdb..#temp_blocox') Is Not Null " +
                        "  BEGIN " +
                        "     SELECT @RETURN = MIN(CAST(TERMINAL AS INT)) FROM #temp_blocox WHERE COD_FILIAL = @codFilial END " +
                      "SELECT @RETURN AS RESULT ";

            try
            {
                // Dapper binds the anonymous object's codFilial to @codFilial; the other queries
                // here send no parameters.
                var lista = DadosAcesso.cnx.Query(sql, new { codFilial = DadosAcesso.strCodFilial ?? "" }).ToList();
                var dsTransitoRetorno = lista.ConvertAll(dsSpGetAppLock);

                int retorno = dsTransitoRetorno[0].RESULT;

                return retorno;

            }
            catch (Exception)
            {
                if (DadosAcesso.intIdBlocox != 0)
                {
                    string mensagem_erro = "Falha ao deletar o registor da tabela temporária #temp_blocox";

                    string sqlLog = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + DadosAcesso.intIdBlocox + ",'" + (DadosAcesso.strCodFilial ?? "").Replace("'", "''") + "', 0, GETDATE(),'" + mensagem_erro + "', GETDATE())";
                    getTable.LoadInsert(sqlLog);
                }

                // A failure, such as a TERMINAL value that cannot be cast to INT, gives the same 0
                // as 'no terminal found'.
                return 0;
            }
        }


    }
}
