/*
 * Copies one fiscal-printer record from a dynamic source object into a new
 * Md_LojaImpressorasFiscais, casting each member explicitly to its property type. If any step
 * fails, it writes an error row to the BLOCOX_LOG_ENVIO_RETORNO table through GetTable and returns
 * null. The DadosAcesso held by the instance supplies the Bloco X id and branch code for that log
 * row, and the new record receives the same DadosAcesso.
 */
using System;
using System.Data.SqlClient;

namespace Beltaro.BlocoX.Models
{
    class Md_LojaImpressorasFiscais
    {
        public string CODIGO_FILIAL { get; set; }
        public short ID_IMPRESSORA { get; set; }
        public string NUMERO_DE_SERIE { get; set; }
        public string IMPRESSORA { get; set; }
        public string TERMINAL { get; set; }
        public string MODELO { get; set; }
        public string FIRMWARE { get; set; }
        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }
        public string VENDA_BRUTA_ATUAL { get; set; }
        public byte[] LX_STATUS_IMPRESSORA { get; set; }
        public string ID_EQUIPAMENTO { get; set; }
        public byte[] LX_HASH { get; set; }
        public string MF_ADICIONAL { get; set; }
        public string TIPO_ECF { get; set; }
        public string MARCA { get; set; }
        public DateTime DATA_HORA_SB { get; set; }
        public short ECF { get; set; }
        public string CNPJ_ESTABELECIMENTO { get; set; }
        public string IE_ESTABELECIMENTO { get; set; }
        public DateTime DATA_PARA_TRANSFERÊNCIA { get; set; }
        public string CREDENCIAMENTO_UF { get; set; }

        /// <summary>
        /// Every instance needs DadosAcesso, because error logging and the objects it creates both
        /// depend on it.
        /// </summary>
        public Md_LojaImpressorasFiscais(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }
        private DadosAcesso DadosAcesso { get; set; }

        /// <summary>
        /// The receiving instance only lends its DadosAcesso, and the result is always a separate
        /// object. A missing member on lista or a value that can't be cast (for example, null cast
        /// to short for ECF) throws here, so the method logs the error and returns null instead of
        /// a partial record.
        /// </summary>
        public Md_LojaImpressorasFiscais dsLojaImpressorasFiscais(dynamic lista)
        {
            // It is created before the try block so that the catch block can still use it to log.
            GetTable dtCarregaTable = new GetTable(DadosAcesso);

            try
            {
                // The new record shares this instance's DadosAcesso, so it can call this method
                // again and log the same way.
                var Retorno = new Md_LojaImpressorasFiscais(DadosAcesso)
                {
                    CODIGO_FILIAL = (string)lista.CODIGO_FILIAL,
                    ID_IMPRESSORA = (short)lista.ID_IMPRESSORA,
                    NUMERO_DE_SERIE = (string)lista.NUMERO_DE_SERIE,
                    IMPRESSORA = (string)lista.IMPRESSORA,
                    TERMINAL = (string)lista.TERMINAL,
                    MODELO = (string)lista.MODELO,
                    FIRMWARE = (string)lista.FIRMWARE,
                    DATA_PARA_TRANSFERENCIA = (DateTime)lista.DATA_PARA_TRANSFERENCIA,
                    VENDA_BRUTA_ATUAL = (string)lista.VENDA_BRUTA_ATUAL,
                    LX_STATUS_IMPRESSORA = (byte[])lista.LX_STATUS_IMPRESSORA,
                    ID_EQUIPAMENTO = (string)lista.ID_EQUIPAMENTO,
                    LX_HASH = (byte[])lista.LX_HASH,
                    MF_ADICIONAL = (string)lista.MF_ADICIONAL,
                    TIPO_ECF = (string)lista.TIPO_ECF,
                    MARCA = (string)lista.MARCA,
                    DATA_HORA_SB = (DateTime)lista.DATA_HORA_SB,
                    ECF = (short)lista.ECF,
                    CNPJ_ESTABELECIMENTO = (string)lista.CNPJ_ESTABELECIMENTO,
                    IE_ESTABELECIMENTO = (string)lista.IE_ESTABELECIMENTO,
                    DATA_PARA_TRANSFERÊNCIA = (DateTime)lista.DATA_PARA_TRANSFERÊNCIA,
                    CREDENCIAMENTO_UF = (string)lista.CREDENCIAMENTO_UF
                };

                return Retorno;
            }
            catch (Exception ex)
            {
                // The inner exception's text is logged, or the exception's own when there is none,
                // and doubled single quotes keep the literal intact.
                var insert = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" +
                                DadosAcesso.intIdBlocox + ",'" +
                                DadosAcesso.strCodFilial + "', 0, GETDATE()," +
                                "'" + Convert.ToString(ex.InnerException ?? ex).Replace("'", "''") + "', GETDATE())";
                // Nothing here catches an exception that LoadInsert throws, so that exception
                // reaches the caller.
                dtCarregaTable.LoadInsert(insert);

                // Callers must check for null, because it is the only sign that the conversion
                // failed.
                return null;
            }
        }
    }
}
