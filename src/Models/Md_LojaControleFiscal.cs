/*
 * Holds one fiscal-control record for a store terminal and builds it from a dynamic source row.
 * dsLojaControleFiscal copies each named member of the dynamic object into a new instance that
 * gets the caller's DadosAcesso. If a member is missing or its value cannot convert to the
 * property type, the runtime binder throws. The error is then written as a row in
 * DBO.BLOCOX_LOG_ENVIO_RETORNO through GetTable.LoadInsert, and null is returned.
 */
using Dapper;
using System;
using System.Data.SqlClient;

namespace Beltaro.BlocoX.Models
{
    class Md_LojaControleFiscal
    {
        public string CODIGO_FILIAL { get; set; }
        public string TERMINAL { get; set; }
        public DateTime DATA_FISCAL { get; set; }
        public string FILIAL { get; set; }
        public string ID_EQUIPAMENTO { get; set; }
        public int ECF { get; set; }
        public decimal GT_INICIAL { get; set; }
        public DateTime DATA_SISTEMA { get; set; }
        public decimal GT_FINAL { get; set; }
        public int CF_INICIAL { get; set; }
        public int CF_FINAL { get; set; }
        public int QTDE_REDUCOES_Z { get; set; }
        public decimal TOTAL_BRUTO { get; set; }
        public decimal TOTAL_CANCELADO { get; set; }
        public decimal TOTAL_DESCONTO { get; set; }
        public decimal TOTAL_ISENTO { get; set; }
        public decimal TOTAL_NAO_TRIBUTAVEL { get; set; }
        public decimal TOTAL_SUBSTITUICAO { get; set; }
        public decimal TOTAL_ACRESCIMO { get; set; }
        public byte ORIGEM_MOVIMENTO { get; set; }
        public DateTime DATA_PARA_TRANSFERENCIA { get; set; }
        public int CONTADOR_REINICIO_OPERACAO { get; set; }
        public string SERIE_NF { get; set; }
        public DateTime DATA_HORA_REDUCAO_Z { get; set; }
        public decimal TOTAL_OPNF { get; set; }
        public byte LX_HASH { get; set; }
        public byte LX_STATUS_CFISCAL { get; set; }
        public string MODELO { get; set; }
        public decimal TOTAL_CANCELADO_ISSQN { get; set; }
        public decimal TOTAL_DESCONTO_ISSQN { get; set; }
        public decimal TOTAL_ACRESCIMO_ISSQN { get; set; }
        public string MF_ADICIONAL { get; set; }
        public byte NUMERO_USUARIO { get; set; }
        public string RATEIA_DESCONTO_ISSQN { get; set; }

        /// <summary>
        /// Only stores the access data; dsLojaControleFiscal reads it to build its result and to
        /// write the log row.
        /// </summary>
        public Md_LojaControleFiscal(DadosAcesso dadosAcesso)
        {
            DadosAcesso = dadosAcesso;
        }

        /// <summary>
        /// Its intIdBlocox and strCodFilial identify the log row written on failure.
        /// </summary>
        private DadosAcesso DadosAcesso { get; set; }

        /// <summary>
        /// Returns a new instance and leaves this one unchanged, so callers must check the result
        /// for null.
        /// </summary>
        public Md_LojaControleFiscal dsLojaControleFiscal(dynamic lista)
        {
            // Created before the try block so the catch block can reach it for logging.
            var ds = new GetTable(DadosAcesso);
            try
            {
                // The copy gets the same DadosAcesso, so it can convert further rows in turn.
                Md_LojaControleFiscal x = new Md_LojaControleFiscal(DadosAcesso);
                // Each assignment is a dynamic conversion checked at run time. For example, if
                // lista.ECF holds a boxed long, there is no implicit long-to-int conversion, so
                // the binder throws and the catch path runs. The same happens when an int value
                // meets a byte property such as ORIGEM_MOVIMENTO.
                x.CODIGO_FILIAL = lista.CODIGO_FILIAL;
                x.TERMINAL = lista.TERMINAL;
                x.DATA_FISCAL = lista.DATA_FISCAL;
                x.FILIAL = lista.FILIAL;
                x.ID_EQUIPAMENTO = lista.ID_EQUIPAMENTO;
                x.ECF = lista.ECF;
                x.GT_INICIAL = lista.GT_INICIAL;
                x.DATA_SISTEMA = lista.DATA_SISTEMA;
                x.GT_FINAL = lista.GT_FINAL;
                x.CF_INICIAL = lista.CF_INICIAL;
                x.CF_FINAL = lista.CF_FINAL;
                x.QTDE_REDUCOES_Z = lista.QTDE_REDUCOES_Z;
                x.TOTAL_BRUTO = lista.TOTAL_BRUTO;
                x.TOTAL_CANCELADO = lista.TOTAL_CANCELADO;
                x.TOTAL_DESCONTO = lista.TOTAL_DESCONTO;
                x.TOTAL_ISENTO = lista.TOTAL_ISENTO;
                x.TOTAL_NAO_TRIBUTAVEL = lista.TOTAL_NAO_TRIBUTAVEL;
                x.TOTAL_SUBSTITUICAO = lista.TOTAL_SUBSTITUICAO;
                x.TOTAL_ACRESCIMO = lista.TOTAL_ACRESCIMO;
                x.ORIGEM_MOVIMENTO = lista.ORIGEM_MOVIMENTO;
                x.DATA_PARA_TRANSFERENCIA = lista.DATA_PARA_TRANSFERENCIA;
                x.CONTADOR_REINICIO_OPERACAO = lista.CONTADOR_REINICIO_OPERACAO;
                x.SERIE_NF = lista.SERIE_NF;
                x.DATA_HORA_REDUCAO_Z = lista.DATA_HORA_REDUCAO_Z;
                x.TOTAL_OPNF = lista.TOTAL_OPNF;
                x.LX_HASH = lista.LX_HASH;
                x.LX_STATUS_CFISCAL = lista.LX_STATUS_CFISCAL;
                x.MODELO = lista.MODELO;
                x.TOTAL_CANCELADO_ISSQN = lista.TOTAL_CANCELADO_ISSQN;
                x.TOTAL_DESCONTO_ISSQN = lista.TOTAL_DESCONTO_ISSQN;
                x.TOTAL_ACRESCIMO_ISSQN = lista.TOTAL_ACRESCIMO_ISSQN;
                x.MF_ADICIONAL = lista.MF_ADICIONAL;
                x.NUMERO_USUARIO = lista.NUMERO_USUARIO;
                x.RATEIA_DESCONTO_ISSQN = lista.RATEIA_DESCONTO_ISSQN;

                return x;
            }
            catch (Exception ex)
            {
                // Writes occurrence code 0 and takes both dates from the server clock. The
                // description uses the inner exception's text when there is one, otherwise the
                // outer one.
                string sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA) " +
                " VALUES (" + DadosAcesso.intIdBlocox + ",'" + EscapeSql(DadosAcesso.strCodFilial) + "', 0, GETDATE(),'" + EscapeSql(ex.InnerException ?? ex) + "', GETDATE())";

                // An exception thrown here is not caught and leaves the method.
                ds.LoadInsert(sql);

                // Null is the only failure signal; the exception itself is not rethrown.
                return null;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its quoted SQL literal; "a'b"
        /// becomes "a''b". A null value becomes an empty string, and an exception becomes its full
        /// ToString text.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
