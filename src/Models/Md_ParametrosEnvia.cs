/*
 * Holds the parameters for one send and copies them from a dynamic row. When that copy throws, it
 * records the error in BLOCOX_LOG_ENVIO_RETORNO through GetTable and returns null.
 */
using System;

namespace Beltaro.BlocoX.Models
{    
    class Md_ParametrosEnvia
    {
        public string tipoArquivo { get; set; }
        public string xml { get; set; }
        public int idBlocoX { get; set; }
        public int situacao { get; set; }
        public string dtDataInicio { get; set; }
        public string codFilial { get; set; }
        public string connectionString { get; set; }

        public Md_ParametrosEnvia(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        private DadosAcesso DadosAcesso { get; set; }

        public Md_ParametrosEnvia dsMdParametrosEnvia(dynamic lista)
        {
            // getTable is created before the try so the catch can write the log row with it.
            GetTable getTable = new GetTable(DadosAcesso);

            try
            {

                // connectionString is not copied from the row, so it stays null on the result.
                var response = new Md_ParametrosEnvia(DadosAcesso)
                {
                    tipoArquivo = lista.tipoArquivo,
                    xml = lista.xml,
                    idBlocoX = lista.idBlocoX,
                    situacao = lista.situacao,
                    dtDataInicio = lista.dtDataInicio,
                    codFilial = lista.codFilial
                };

                return response;
            }
            catch (Exception ex)
            {
                // The inner exception is logged, or the exception itself when there is none.
                string sqlLog = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + DadosAcesso.intIdBlocox + ",'" + (DadosAcesso.strCodFilial ?? "").Replace("'", "''") + "', 0, GETDATE(),'" + Convert.ToString(ex.InnerException ?? ex).Replace("'", "''") + "', GETDATE())";
                getTable.LoadInsert(sqlLog);
                // Null is the only failure signal, so each caller must check for it.
                return null;
            }
        }
    }
}
