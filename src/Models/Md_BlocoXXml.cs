/*
 * Copies one dynamic record into a new Md_BlocoXXml that shares this instance's access data. If
 * reading or converting any field throws, the exception text is logged as a row in
 * BLOCOX_LOG_ENVIO_RETORNO and null is returned.
 */
using System;

namespace Beltaro.BlocoX.Models
{
    class Md_BlocoXXml
    {
        public int ID_XML { get; set; }

        public int ID_BLOCOX { get; set; }

        public string CODIGO_FILIAL { get; set; }

        public string XML_ARQUIVO { get; set; }

        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }

        /// <summary>
        /// The access data given here is passed on to the mapped copy and used to build the log
        /// insert.
        /// </summary>
        public Md_BlocoXXml(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        private DadosAcesso DadosAcesso { get; set; }

        /// <summary>
        /// Each member of lista is resolved at runtime, so a missing property or an incompatible
        /// type throws into the catch, and callers then get null.
        /// </summary>
        public Md_BlocoXXml dsBlocoXXML(dynamic lista)
        {
            GetTable dadosbancoblocox = new GetTable(DadosAcesso);
            try
            {
                Md_BlocoXXml md_blocox = new Md_BlocoXXml(DadosAcesso);
                md_blocox.ID_XML = lista.ID_XML;
                md_blocox.ID_BLOCOX = lista.ID_BLOCOX;
                md_blocox.CODIGO_FILIAL = lista.CODIGO_FILIAL;
                md_blocox.XML_ARQUIVO = lista.XML_ARQUIVO;
                md_blocox.DATA_PARA_TRANSFERENCIA = lista.DATA_PARA_TRANSFERENCIA;
                return md_blocox;
            }
            catch (Exception ex)
            {
                // Single quotes are doubled so the filial code and exception text fit inside SQL
                // string literals; the occurrence code is 0.
                string query = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA) " +
                               " VALUES (" + DadosAcesso.intIdBlocox + ",'" + ("" + DadosAcesso.strCodFilial).Replace("'", "''") + "', 0, GETDATE(),'" + ("" + (ex.InnerException ?? ex)).Replace("'", "''") + "', GETDATE())";
                dadosbancoblocox.LoadInsert(query);
                return null;
            }
        }
    }
}
