/*
 * Maps one dynamically typed record of identifiers, counters, status and return fields into a new
 * typed instance. The instance that runs the mapping only supplies the access data that the new
 * row also receives. If any field fails to bind or convert, the error is written to a log table
 * through GetTable, and the caller gets null instead of a row.
 */
using System;

namespace Beltaro.BlocoX.Models
{

    class Md_BlocoXControleGeraXML
    {
        public int ID_BLOCOX { get; set; }
        public string CODIGO_FILIAL { get; set; }
        public string TIPO_ARQUIVO { get; set; }
        public string ID_EQUIPAMENTO { get; set; }
        public int CRO { get; set; }
        public int CRZ { get; set; }
        public DateTime DATA_MES { get; set; }
        public int SITUACAO { get; set; }
        public int COD_RET_SEFAZ { get; set; }
        public string MSG_RET_SEFAZ { get; set; }
        public string RECIBO { get; set; }
        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }

        /// <summary>
        /// Passed to every row the mapper creates, and read in the catch block for the log row's
        /// ID_BLOCOX and CODIGO_FILIAL.
        /// </summary>
        private DadosAcesso DadosAcesso { get; set; }

        public Md_BlocoXControleGeraXML(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        public Md_BlocoXControleGeraXML dsBlocoXControleGeraXML(dynamic lista)
        {
            GetTable getTable = new GetTable(DadosAcesso);
            try
            {
                Md_BlocoXControleGeraXML linha = new Md_BlocoXControleGeraXML(DadosAcesso);

                // Each assignment binds at run time, so a missing member or an unconvertible
                // value, such as null into an int, jumps to the catch.
                linha.ID_BLOCOX = lista.ID_BLOCOX;
                linha.CODIGO_FILIAL = lista.CODIGO_FILIAL;
                linha.TIPO_ARQUIVO = lista.TIPO_ARQUIVO;
                linha.ID_EQUIPAMENTO = lista.ID_EQUIPAMENTO;
                linha.CRO = lista.CRO;
                linha.CRZ = lista.CRZ;
                linha.DATA_MES = lista.DATA_MES;
                linha.SITUACAO = lista.SITUACAO;
                linha.COD_RET_SEFAZ = lista.COD_RET_SEFAZ;
                linha.MSG_RET_SEFAZ = lista.MSG_RET_SEFAZ;
                linha.RECIBO = lista.RECIBO;
                linha.DATA_PARA_TRANSFERENCIA = lista.DATA_PARA_TRANSFERENCIA;

                return linha;
            }
            catch (Exception ex)
            {
                // Doubling single quotes keeps the text inside the SQL literal, so a'b becomes
                // a''b, and a null code becomes empty.
                string codFilial = (DadosAcesso.strCodFilial ?? string.Empty).Replace("'", "''");
                // Logs the inner exception text, or the exception's own when there is none.
                string descricao = Convert.ToString(ex.InnerException ?? ex).Replace("'", "''");
                string SQL = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA) " +
                                                         " VALUES (" + DadosAcesso.intIdBlocox + ",'" + codFilial + "', 0, GETDATE(),'" + descricao + "', GETDATE())";
                // This insert is outside any try, so a failure here propagates to the caller.
                getTable.LoadInsert(SQL);
            }

            // Reached only after the failure has been logged.
            return null;
        }
    }
}
