/*
 * Copies a dynamically typed row into a typed log record for a send or return event, and keeps the
 * access data needed for database calls. If copying fails, it inserts a log row with occurrence
 * code 0, the current time and the exception text, then returns null, so callers must check for
 * null.
 */
using System;

namespace Beltaro.BlocoX.Models
{
    class Md_BlocoXLogEnvioRetorno
    {
        public int ID_LOG_BLOCOX { get; set; }
        public int ID_BLOCOX { get; set; }
        public string CODIGO_FILIAL { get; set; }
        public int COD_OCORRENCIA { get; set; }
        public DateTime DATA_HORA { get; set; }
        public string DESCRICAO { get; set; }
        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }

        /// <summary>
        /// Supplies the id and branch code used by the failure insert, and is passed on to each
        /// record built here.
        /// </summary>
        private DadosAcesso DadosAcesso { get; set; }
        public Md_BlocoXLogEnvioRetorno(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        /// <summary>
        /// Members of the dynamic row are bound at runtime, so a missing member or an incompatible
        /// value throws here and reaches the catch.
        /// </summary>
        public Md_BlocoXLogEnvioRetorno dsBlocoXLogEnvioRetorno(dynamic lista)
        {
            // Created before the try so the catch can write the failure row.
            GetTable GetTable = new GetTable(DadosAcesso);
            try
            {
                Md_BlocoXLogEnvioRetorno Retorno = new Md_BlocoXLogEnvioRetorno(DadosAcesso)
                {
                    ID_LOG_BLOCOX = lista.ID_LOG_BLOCOX,
                    ID_BLOCOX = lista.ID_BLOCOX,
                    CODIGO_FILIAL = lista.CODIGO_FILIAL,
                    COD_OCORRENCIA = lista.COD_OCORRENCIA,
                    DATA_HORA = lista.DATA_HORA,
                    DESCRICAO = lista.DESCRICAO,
                    DATA_PARA_TRANSFERENCIA = lista.DATA_PARA_TRANSFERENCIA,
                };
                return Retorno;
            }
            catch (Exception ex)
            {
                // The description stores the inner exception, or the exception itself when there is
                // none. Single quotes are doubled so values cannot close the SQL literal.
                string strSql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" +
                DadosAcesso.intIdBlocox + ",'" + EscaparSql(DadosAcesso.strCodFilial) + "', 0, GETDATE(),'" + EscaparSql(ex.InnerException ?? ex) + "', GETDATE())";
                GetTable.LoadInsert(strSql);
                return null;
            }
        }

        /// <summary>
        /// Convert.ToString turns a null object into an empty string, so a null value is stored as
        /// empty text.
        /// </summary>
        private static string EscaparSql(object valor)
        {
            return Convert.ToString(valor).Replace("'", "''");
        }
    }
}
