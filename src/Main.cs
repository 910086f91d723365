/*
 * Generates, regenerates and transmits fiscal XML files of two kinds, Reduction Z ('RZ', per
 * equipment) and monthly stock ('EM', per branch), using SQL Server tables and stored procedures.
 * The class is exposed to COM. StartBlocox runs one pass right away, while SetConnection arms a
 * three-hour timer whose handler runs a similar pass. A pass checks the equipment's
 * CREDENCIAMENTO_UF, generates new XMLs (GeraXML), rebuilds SITUACAO 1 rows (RegeraXML), sends
 * SITUACAO 2 rows through EnviaArquivo, and deletes log rows older than a year. Every method reads
 * and overwrites the shared _dadosAcesso, so StartBlocox or SetConnection must run first, and
 * stock work is gated by SpGetAppLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Beltaro.BlocoX.Transmissao.BeltaroPOS.DTOs;
using Beltaro.BlocoX.Transmissao.BeltaroPOS.TiposDeArquivoBlocoX;
using Beltaro.BlocoX.Transmissao.BeltaroPOS;
using Beltaro.BlocoX.Models;

namespace Beltaro.BlocoX
{
    /// <summary>
    /// Esta dll tem como objetivo implementação dos métodos de comunicação com o BlocoX PAF-ECF. 
    /// Para seu bom funcionamento os dados no banco para cada terminal.
    /// 
    /// Sendo assim, os valores que devem estar cadastrados:
    /// 
    /// COD_CRED -> Código de credenciamento do PAF-ECF na SEFAZ (Tabela LX_CONFIG_VERSAO_EST_UF)
    /// CASE WHEN P.UTILIZA_ECF = 'S' AND ISNULL(F.CREDENCIAMENTO_UF, '') <> '' THEN F.CREDENCIAMENTO_UF ELSE '' END AS CREDENCIAMENTO_UF -> Caso seja uma ECF o código de autorizacão na SEFAZ deve estar nesta tabela (LOJA_IMPRESSORAS_FISCAIS)
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Main
    {
        /// <summary>
        /// Copied from the open connection in StartBlocox or SetConnection and passed to
        /// EnviaArquivo through Md_ParametrosEnvia.connectionString; while it is null or empty,
        /// EnviaArquivo returns without sending.
        /// </summary>
        public string StrConnectionString { get; set; }
        /// <summary>
        /// Shared mutable state for the whole class: it holds the access data given by the caller,
        /// the open connection, and the fields of the control row currently being processed.
        /// RegeraXML and the pending loops overwrite those row fields on every iteration, and
        /// EnviaArquivo then reads them (intIdBlocox, intCrz).
        /// </summary>
        private DadosAcesso _dadosAcesso { get; set; }

        /// <summary>
        /// Método para inicializar o aplicativo, inicializar a geração dos XMLs, regeração e verificação de pendências de envio.
        /// </summary>
        public void StartBlocox(bool bWindowsAutentication, string strUser, string strPassword, string strSource, string strCatalog, string strCodFilial, string strTerminal, string stIdEquipamento, string strVersaoApp, string strNumeroCredenciamento, DateTime dtINicioRz, int TipoArquivo = 0)
        {
            // Disposes the connection left by an earlier call before the access data is replaced,
            // so calling StartBlocox again does not leave the previous SqlConnection open.
            _dadosAcesso?.cnx?.Dispose();
            _dadosAcesso = new DadosAcesso
            {
                strUser = strUser.Trim(),
                strPassword = strPassword.Trim(),
                strSource = strSource.Trim(),
                strCatalog = strCatalog.Trim(),
                strCodFilial = strCodFilial.Trim(),
                strTerminal = strTerminal.Trim(),
                stIdEquipamento = stIdEquipamento.Trim(),
                strVersaoApp = strVersaoApp.Trim(),
                strNumeroCredenciamento = strNumeroCredenciamento.Trim(),
                dtInicioRz = dtINicioRz,
                bWindowsAutentication = bWindowsAutentication,
                dtDataParaTransferencia = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd")),
                intTipoArquivo = TipoArquivo
            };
            // ConexaoBeltaroPos builds the SqlConnection from the trimmed credentials; it is
            // stored in _dadosAcesso.cnx, where the GetTable helpers created from _dadosAcesso can
            // reach it.
            ConexaoBeltaroPos beltaroPos = new ConexaoBeltaroPos(_dadosAcesso);
            SqlConnection connectionBeltaroPos = beltaroPos.Connection();
            _dadosAcesso.cnx = connectionBeltaroPos;
            StrConnectionString = connectionBeltaroPos.ConnectionString;
            // Opened here, before any query runs; later GetTable calls in this pass get their
            // connection through _dadosAcesso.
            _dadosAcesso.cnx.Open();

            List<dynamic> retorno = new List<dynamic>();
            string strSelect = "";
            string uf = "";
            GetTable go = new GetTable(_dadosAcesso);
            // Reads the credential code stored for this ECF, filtered by equipment, branch and
            // terminal; ISNULL turns a NULL column into an empty string.
            strSelect = "SELECT ISNULL(CREDENCIAMENTO_UF, '') CREDENCIAMENTO_UF FROM LOJA_IMPRESSORAS_FISCAIS WHERE ID_EQUIPAMENTO = '" + _dadosAcesso.stIdEquipamento + "' AND CODIGO_FILIAL = '" + _dadosAcesso.strCodFilial + "' AND TERMINAL = '" + _dadosAcesso.strTerminal + "'";
            retorno = go.LoadSelect(strSelect);
            if (retorno.Count() > 0)
            {
                // Only the first matching row is used, and uf stays empty when no row matches.
                uf = retorno[0].CREDENCIAMENTO_UF;
            }

            // Generation and regeneration run only when all three identifiers are present: the
            // stored UF credential, the accreditation number and the equipment id. If any one is
            // empty, the pass skips straight to sending pending files.
            if (!String.IsNullOrEmpty(uf) && !String.IsNullOrEmpty(_dadosAcesso.strNumeroCredenciamento) && !String.IsNullOrEmpty(_dadosAcesso.stIdEquipamento))
            {
                GeraXML(_dadosAcesso.intTipoArquivo);
                RegeraXML();
            }

            // Sending of pending files and log cleanup run even when generation was skipped, so
            // rows already marked SITUACAO 2 can still be transmitted.
            VerificaPendencia(_dadosAcesso.intTipoArquivo);

            DeletaLog();
        }

        /// <summary>
        /// Builds the same access data and open connection as StartBlocox but runs no pass right
        /// away. Instead it starts the timer, and the first OnTimedEvent comes one interval after
        /// this call.
        /// </summary>
        public void SetConnection(bool bWindowsAutentication, string strUser, string strPassword, string strSource, string strCatalog, string strCodFilial, string strTerminal, string stIdEquipamento, string strVersaoApp, string strNumeroCredenciamento, DateTime dtINicioRz, int TipoArquivo = 0)
        {
            _dadosAcesso?.cnx?.Dispose();
            _dadosAcesso = new DadosAcesso
            {
                strUser = strUser.Trim(),
                strPassword = strPassword.Trim(),
                strSource = strSource.Trim(),
                strCatalog = strCatalog.Trim(),
                strCodFilial = strCodFilial.Trim(),
                strTerminal = strTerminal.Trim(),
                stIdEquipamento = stIdEquipamento.Trim(),
                strVersaoApp = strVersaoApp.Trim(),
                strNumeroCredenciamento = strNumeroCredenciamento.Trim(),
                dtInicioRz = dtINicioRz,
                bWindowsAutentication = bWindowsAutentication,
                dtDataParaTransferencia = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd")),
                intTipoArquivo = TipoArquivo
            };
            ConexaoBeltaroPos beltaroPos = new ConexaoBeltaroPos(_dadosAcesso);
            SqlConnection connectionBeltaroPos = beltaroPos.Connection();
            _dadosAcesso.cnx = connectionBeltaroPos;
            StrConnectionString = connectionBeltaroPos.ConnectionString;
            _dadosAcesso.cnx.Open();
            aTimer.Interval = 10800 * 1000; //10800 segundos, o timer executa a cada 3 horas
            // Removing the handler before adding it means repeated SetConnection calls on the same
            // instance leave a single subscription instead of running the pass several times per
            // tick.
            aTimer.Elapsed -= OnTimedEvent;
            aTimer.Elapsed += OnTimedEvent;
            // AutoReset makes the timer fire again after every interval, and setting Enabled to
            // true starts it.
            aTimer.AutoReset = true;
            aTimer.Enabled = true;
        }
        /// <summary>
        /// One timer per Main instance. With no SynchronizingObject set, System.Timers.Timer raises
        /// Elapsed on a thread-pool thread, so OnTimedEvent runs apart from the caller's thread. It
        /// uses the same _dadosAcesso and connection that the public methods use.
        /// </summary>
        System.Timers.Timer aTimer = new System.Timers.Timer();

        /// <summary>
        /// Runs the same pass as StartBlocox on every tick. When one of the three required
        /// identifiers is missing, it also writes an explanatory row to BLOCOX_LOG_ENVIO_RETORNO
        /// for each missing item.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            List<dynamic> retorno = new List<dynamic>();
            string strSelect = "";
            string uf = "";
            GetTable go = new GetTable(_dadosAcesso);
            strSelect = "SELECT ISNULL(CREDENCIAMENTO_UF, '') CREDENCIAMENTO_UF FROM LOJA_IMPRESSORAS_FISCAIS WHERE ID_EQUIPAMENTO = '" + _dadosAcesso.stIdEquipamento + "' AND CODIGO_FILIAL = '" + _dadosAcesso.strCodFilial + "' AND TERMINAL = '" + _dadosAcesso.strTerminal + "'";
            retorno = go.LoadSelect(strSelect);
            if (retorno.Count() > 0)
            {
                uf = retorno[0].CREDENCIAMENTO_UF;
            }

            // When several identifiers are empty, each of the checks below adds its own log row,
            // so one tick can write up to three rows.
            if (!String.IsNullOrEmpty(uf) && !String.IsNullOrEmpty(_dadosAcesso.strNumeroCredenciamento) && !String.IsNullOrEmpty(_dadosAcesso.stIdEquipamento))
            {
                GeraXML(_dadosAcesso.intTipoArquivo);
                RegeraXML();
            }
            else
            {
                if (String.IsNullOrEmpty(uf))
                {
                    // The log row carries intIdBlocox, which is assigned only inside RegeraXML and
                    // the pending-send loops. It therefore holds whatever row id one of those last
                    // processed, or the initial value of DadosAcesso.
                    var sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(),'Verifique se há informação cadastrada no campo CREDENCIAMENTO_UF para a ECF utilizada no terminal (Tabela LOJA_IMPRESSORAS_FISCAIS).', GETDATE())";
                    go.LoadInsert(sql);
                }
                if (String.IsNullOrEmpty(_dadosAcesso.strNumeroCredenciamento))
                {
                    var sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(),'Verifique se há informação cadastrada no campo COD_CRED na tabela LX_CONFIG_VERSAO_UF', GETDATE())";
                    go.LoadInsert(sql);
                }
                if (String.IsNullOrEmpty(_dadosAcesso.stIdEquipamento))
                {
                    var sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(),'Verifique se há um ECF conectada ao terminal', GETDATE())";
                    go.LoadInsert(sql);
                }
            }

            // As in StartBlocox, pending sends and log pruning happen on every tick, whatever the
            // configuration checks found.
            VerificaPendencia(_dadosAcesso.intTipoArquivo);

            DeletaLog();
        }

        /// <summary>
        /// Este método gera os XMLs de Redução Z e de Estoque Mensal a partir da tabela BLOCOX_CONTROLE_GERA_XML.
        /// TIPO DE ARQUIVO = 0 - AMBOS
        /// TIPO DE ARQUIVO = 1 - REDUCAO Z       BD.BLOCOX_CONTROLE_GERA_XML.TIPO_ARQUIVO = RZ
        /// TIPO DE ARQUIVO = 2 - ESTOQUE MENSAL  BD.BLOCOX_CONTROLE_GERA_XML.TIPO_ARQUIVO = EM
        /// </summary>
        public void GeraXML(int intTipoArquivo)
        {
            string strSelect = "";
            string strDtInicioRz = "";
            string strInsert = "";
            string strUpdate = "";

            List<dynamic> retorno = new List<dynamic>();
            GetTable go = new GetTable(_dadosAcesso);

            // intTipoArquivo 0 runs both blocks below, 1 runs only the Reduction Z part, and 2
            // runs only the stock part. Any other value does nothing.
            if (intTipoArquivo == 1 || intTipoArquivo == 0)
            {
                // Fetches the control rows for this equipment and branch that carry the latest RZ
                // DATA_MES, the most recent day for which a Reduction Z XML was generated.
                strSelect = "Select ID_BLOCOX,  CODIGO_FILIAL, TIPO_ARQUIVO, ISNULL(ID_EQUIPAMENTO, '')ID_EQUIPAMENTO, ISNULL(CRO, '')CRO,  ISNULL(CRZ, '')CRZ, ISNULL(DATA_MES, '')DATA_MES, ISNULL(SITUACAO, '')SITUACAO, COD_RET_SEFAZ, ISNULL(MSG_RET_SEFAZ, '')MSG_RET_SEFAZ, ISNULL(RECIBO, '') RECIBO, ISNULL(DATA_PARA_TRANSFERENCIA, '') DATA_PARA_TRANSFERENCIA from DBO.BLOCOX_CONTROLE_GERA_XML WHERE TIPO_ARQUIVO = 'RZ' AND ID_EQUIPAMENTO = '" + _dadosAcesso.stIdEquipamento + "' AND CODIGO_FILIAL = '" + _dadosAcesso.strCodFilial + "' AND DATA_MES = (Select MAX(DATA_MES) AS DATA_MES from DBO.BLOCOX_CONTROLE_GERA_XML WHERE TIPO_ARQUIVO = 'RZ' AND ID_EQUIPAMENTO = '" + _dadosAcesso.stIdEquipamento + "' AND CODIGO_FILIAL = '" + _dadosAcesso.strCodFilial + "')";
                retorno = go.LoadSelect(strSelect);
                if (retorno.Count() > 0)
                {
                    // Generation resumes on the day after the latest one already generated: if the
                    // latest DATA_MES is day D, strDtInicioRz becomes D plus one day in yyyy-MM-dd
                    // form.
                    strDtInicioRz = Convert.ToDateTime(retorno[0].DATA_MES.ToString("yyyy-MM-dd")).AddDays(+1).ToString("yyyy-MM-dd");
                }
                else
                {
                    //colocar a data para a qual esse equipamento não tem informação
                    strDtInicioRz = _dadosAcesso.dtInicioRz.AddDays(-1).ToString("yyyy-MM-dd");
                }

                // Every fiscal day from strDtInicioRz onward that has a LOJA_CONTROLE_FISCAL row
                // for this equipment and branch gets a Reduction Z XML. With no control rows yet,
                // the cutoff is the day before dtInicioRz, so that day is included.
                strSelect = "SELECT *FROM DBO.LOJA_CONTROLE_FISCAL WHERE ID_EQUIPAMENTO = '" + _dadosAcesso.stIdEquipamento + "' AND CODIGO_FILIAL = '" + _dadosAcesso.strCodFilial + "' AND  DATA_FISCAL >= '" + strDtInicioRz + "'";
                retorno = go.LoadSelect(strSelect);

                if (retorno.Count() > 0)
                {
                    int intCrz = 0;
                    int intCro = 0;
                    string strDataFiscal = "";
                    // Each fiscal row supplies the Reduction Z counter (QTDE_REDUCOES_Z), the
                    // restart counter (CONTADOR_REINICIO_OPERACAO) and the fiscal date, which go
                    // to the stored procedure in that order with CRO first.
                    for (int i = 0; i < retorno.Count(); i++)
                    {
                        intCrz = retorno[i].QTDE_REDUCOES_Z;
                        intCro = retorno[i].CONTADOR_REINICIO_OPERACAO;
                        strDataFiscal = retorno[i].DATA_FISCAL.ToString("yyyy-MM-dd");

                        // Generation itself happens in the stored procedure, which receives CRO,
                        // CRZ, the fiscal date, equipment, branch, terminal, app version and
                        // accreditation number. It is executed through LoadInsert.
                        strUpdate = "EXEC DBO.LX_BLOCOX_GERA_XML_REDUCAOZ " + intCro + ", " + intCrz + ", '" + strDataFiscal + "', '" + _dadosAcesso.stIdEquipamento + "', '" + _dadosAcesso.strCodFilial + "', '" + _dadosAcesso.strTerminal + "', '" + _dadosAcesso.strVersaoApp + "', '" + _dadosAcesso.strNumeroCredenciamento + "'";
                        go.LoadInsert(strUpdate);
                    }
                }
                else
                {
                    // When there is no fiscal data, the log row is written only if intIdBlocox is
                    // nonzero.
                    if (_dadosAcesso.intIdBlocox != 0)
                    {
                        strInsert = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(),'Não há informações na tabela LOJA_CONTROLE_FISCAL para que o XML de Redução Z seja gerado.', GETDATE())";
                        go.LoadInsert(strInsert);
                    }
                }
            }

            // Monthly stock is per branch, not per equipment, so the work is gated. It proceeds
            // only when LockSession(1) returns 0 and this terminal's number equals
            // proximoTerminal(). Convert.ToInt32 throws if strTerminal is not numeric.
            if (intTipoArquivo == 2 || intTipoArquivo == 0)
            {
                SpGetAppLock GS = new SpGetAppLock(_dadosAcesso);
                int intLock = GS.LockSession(1);
                int idTerminal = 0;
                idTerminal = GS.proximoTerminal();
                // First day of the current month. It marks the end of the catch-up range in the
                // branch that resumes from the last generated stock month.
                DateTime dataReferenciaInventario = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                if (intLock == 0 && Convert.ToInt32(_dadosAcesso.strTerminal) == idTerminal)
                {
                    // Finds the EM control rows for the branch with the latest DATA_MES, which is
                    // the most recent stock month already generated.
                    strSelect = "Select ID_BLOCOX,  CODIGO_FILIAL, TIPO_ARQUIVO, ISNULL(ID_EQUIPAMENTO, '')ID_EQUIPAMENTO, ISNULL(CRO, '')CRO,  ISNULL(CRZ, '')CRZ, ISNULL(DATA_MES, '')DATA_MES, ISNULL(SITUACAO, '')SITUACAO, COD_RET_SEFAZ, ISNULL(MSG_RET_SEFAZ, '')MSG_RET_SEFAZ, ISNULL(RECIBO, '') RECIBO, ISNULL(DATA_PARA_TRANSFERENCIA, '') DATA_PARA_TRANSFERENCIA from DBO.BLOCOX_CONTROLE_GERA_XML WHERE TIPO_ARQUIVO = 'EM' AND CODIGO_FILIAL = '" + _dadosAcesso.strCodFilial + "' AND DATA_MES = (Select MAX(DATA_MES) AS DATA_MES from DBO.BLOCOX_CONTROLE_GERA_XML WHERE TIPO_ARQUIVO = 'EM' AND CODIGO_FILIAL = '" + _dadosAcesso.strCodFilial + "')";
                    retorno = go.LoadSelect(strSelect);
                    if (retorno.Count() > 0)
                    {
                        Md_BlocoXControleGeraXML blocoxControleGeraXML = new Md_BlocoXControleGeraXML(_dadosAcesso);
                        retorno.ConvertAll(new Converter<dynamic, Md_BlocoXControleGeraXML>(blocoxControleGeraXML.dsBlocoXControleGeraXML));
                        strDtInicioRz = retorno[0].DATA_MES.ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        strDtInicioRz = "";
                    }

                    // An empty date means the branch has no stock row yet, so generation starts
                    // from the month after dtInicioRz.
                    if (strDtInicioRz == "")
                    {
                        DateTime dataInicioEstoque = DateTime.Now;
                        // Counts whole calendar months between dtInicioRz and now. For example,
                        // with dtInicioRz in month 3 and now in month 6 of the next year, meses =
                        // 1*12 + 6 - 3 = 15, and 15 stock XMLs are requested.
                        int meses = (dataInicioEstoque.Year - _dadosAcesso.dtInicioRz.Year) * 12 + dataInicioEstoque.Month - _dadosAcesso.dtInicioRz.Month;

                        string strDtEstoque = "";
                        // The first stock date is dtInicioRz plus one month with the same day of
                        // month, which AddMonths clamps for short months. Each loop step then adds
                        // one more month.
                        strDtEstoque = _dadosAcesso.dtInicioRz.AddMonths(+1).ToString("yyyy-MM-dd");

                        for (int i = 0; i < meses; i++)
                        {
                            strUpdate = "EXEC DBO.LX_BLOCOX_GERA_XML_ESTOQUE '" + _dadosAcesso.strCodFilial + "', '" + strDtEstoque + "', '" + _dadosAcesso.strVersaoApp + "', '" + _dadosAcesso.strNumeroCredenciamento + "'";
                            go.LoadInsert(strUpdate);
                            // The text date is parsed back to a DateTime on each step so the next
                            // month can be added and reformatted for the next EXEC.
                            DateTime data = Convert.ToDateTime(strDtEstoque);
                            strDtEstoque = data.AddMonths(+1).ToString("yyyy-MM-dd");
                        }
                    }
                    else
                    {
                        // Catch-up runs from the month after the last generated one up to the
                        // first of the current month. For example, last DATA_MES in month 3 and
                        // today in month 6 gives meses = 3, and months 4, 5 and 6 are generated.
                        DateTime dataInicioEstoque = dataReferenciaInventario;
                        DateTime dataUltimoEstoque = Convert.ToDateTime(strDtInicioRz);
                        int meses = (dataInicioEstoque.Year - dataUltimoEstoque.Year) * 12 + dataInicioEstoque.Month - dataUltimoEstoque.Month;

                        string strDtEstoque = "";
                        // The stock date keeps the day of month of the stored DATA_MES and moves
                        // one month at a time.
                        strDtEstoque = Convert.ToDateTime(strDtInicioRz).AddMonths(+1).ToString("yyyy-MM-dd");
                        for (int i = 0; i < meses; i++)
                        {
                            strUpdate = "EXEC DBO.LX_BLOCOX_GERA_XML_ESTOQUE '" + _dadosAcesso.strCodFilial + "', '" + strDtEstoque + "', '" + _dadosAcesso.strVersaoApp + "', '" + _dadosAcesso.strNumeroCredenciamento + "'";
                            go.LoadInsert(strUpdate);
                            DateTime data = Convert.ToDateTime(strDtEstoque);
                            strDtEstoque = data.AddMonths(+1).ToString("yyyy-MM-dd");
                        }
                    }
                    // LockSession(0) follows the stock work, and it runs only inside the gated
                    // branch above.
                    SpGetAppLock gs = new SpGetAppLock(_dadosAcesso);
                    gs.LockSession(0);
                }
            }
        }

        /// <summary>
        /// Este método regenra os XMLs que não foram enviados para a SEFAZ. Necessidade que estes estejam cadastrados no banco de dados
        /// </summary>
        public void RegeraXML()
        {
            string strSelect = "";
            string strUpdate = "";
            string strFilial = _dadosAcesso.strCodFilial;
            List<dynamic> retorno = new List<dynamic>();
            GetTable go = new GetTable(_dadosAcesso);

            // SITUACAO 1 rows of the branch, of both file types, are rebuilt here in ID_BLOCOX
            // order; the stored procedures are called again with the values saved in the control
            // row.
            strSelect = "Select ID_BLOCOX,  CODIGO_FILIAL, TIPO_ARQUIVO, ISNULL(ID_EQUIPAMENTO, '')ID_EQUIPAMENTO, ISNULL(CRO, '')CRO,  ISNULL(CRZ, '')CRZ, ISNULL(DATA_MES, '')DATA_MES, ISNULL(SITUACAO, '')SITUACAO, COD_RET_SEFAZ, ISNULL(MSG_RET_SEFAZ, '')MSG_RET_SEFAZ, ISNULL(RECIBO, '') RECIBO, ISNULL(DATA_PARA_TRANSFERENCIA, '') DATA_PARA_TRANSFERENCIA from DBO.BLOCOX_CONTROLE_GERA_XML WHERE SITUACAO = 1 AND CODIGO_FILIAL = '" + strFilial + "' ORDER BY ID_BLOCOX";
            retorno = go.LoadSelect(strSelect);
            if (retorno.Count() > 0)
            {
                Md_BlocoXControleGeraXML blocoxControleGeraXml = new Md_BlocoXControleGeraXML(_dadosAcesso);
                List<Md_BlocoXControleGeraXML> lista = retorno.ConvertAll(new Converter<dynamic, Md_BlocoXControleGeraXML>(blocoxControleGeraXml.dsBlocoXControleGeraXML));

                // Each row's columns are first copied into _dadosAcesso, so the EXEC below and any
                // later log rows refer to the row being rebuilt.
                for (int i = 0; i < lista.Count(); i++)
                {
                    _dadosAcesso.intIdBlocox = retorno[i].ID_BLOCOX;
                    _dadosAcesso.strCodigoFilial = retorno[i].CODIGO_FILIAL;
                    _dadosAcesso.strTipoArquivo = retorno[i].TIPO_ARQUIVO;
                    _dadosAcesso.strIdEquipamento = retorno[i].ID_EQUIPAMENTO;
                    _dadosAcesso.intCro = retorno[i].CRO;
                    _dadosAcesso.intCrz = retorno[i].CRZ;
                    _dadosAcesso.dtdataMes = retorno[i].DATA_MES;
                    _dadosAcesso.intSituacao = retorno[i].SITUACAO;
                    _dadosAcesso.intCodRetornoSefaz = retorno[i].COD_RET_SEFAZ;
                    _dadosAcesso.strMsgRetSefaz = retorno[i].MSG_RET_SEFAZ;
                    _dadosAcesso.strRecibo = retorno[i].RECIBO;

                    // Reduction Z rows are regenerated directly, with CRO, CRZ and DATA_MES from
                    // the control row and terminal, version and accreditation number from the
                    // caller's access data.
                    if (_dadosAcesso.strTipoArquivo == "RZ")
                    {
                        strUpdate = "EXEC DBO.LX_BLOCOX_GERA_XML_REDUCAOZ " + _dadosAcesso.intCro + ", " + _dadosAcesso.intCrz + ", '" + _dadosAcesso.dtdataMes.ToString("yyyy-MM-dd") + "', '" + _dadosAcesso.stIdEquipamento + "', '" + _dadosAcesso.strCodigoFilial + "', '" + _dadosAcesso.strTerminal + "', '" + _dadosAcesso.strVersaoApp + "', '" + _dadosAcesso.strNumeroCredenciamento + "'";
                        go.LoadInsert(strUpdate);
                    }
                    else
                    {
                        // Any row whose type is not 'RZ' takes the stock route, under the same
                        // lock and terminal-turn check as in GeraXML.
                        SpGetAppLock GS = new SpGetAppLock(_dadosAcesso);
                        int intLock = GS.LockSession(1);
                        int idTerminal = 0;
                        idTerminal = GS.proximoTerminal();
                        if (intLock == 0 && Convert.ToInt32(_dadosAcesso.strTerminal) == idTerminal)
                        {
                            // The stock procedure receives the stored DATA_MES moved forward one
                            // month. The month is added to _dadosAcesso.dtdataMes itself, so the
                            // shifted value stays in the shared state.
                            _dadosAcesso.dtdataMes = _dadosAcesso.dtdataMes.AddMonths(1);
                            strUpdate = "EXEC DBO.LX_BLOCOX_GERA_XML_ESTOQUE '" + _dadosAcesso.strCodFilial + "', '" + _dadosAcesso.dtdataMes.ToString("yyyy-MM-dd") + "', '" + _dadosAcesso.strVersaoApp + "', '" + _dadosAcesso.strNumeroCredenciamento + "'";
                            go.LoadInsert(strUpdate);
                            SpGetAppLock gs = new SpGetAppLock(_dadosAcesso);
                            gs.LockSession(0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the same codes as GeraXML: 0 sends both kinds, 1 only Reduction Z, 2 only
        /// stock.
        /// </summary>
        public void VerificaPendencia(int intTipoArquivo)
        {
            if (intTipoArquivo == 1 || intTipoArquivo == 0)
            {
                VerificaPendenciaRZ();
            }
            if (intTipoArquivo == 2 || intTipoArquivo == 0)
            {
                VerificaPendenciaEstoque();
            }
        }

        /// <summary>
        /// Sends every Reduction Z control row in SITUACAO 2 for this equipment and branch, oldest
        /// DATA_MES first, one at a time through EnviaArquivo.
        /// </summary>
        public void VerificaPendenciaRZ()
        {
            string strSelect = "";
            string strFilial = _dadosAcesso.strCodFilial;
            string strIdEquipamento = _dadosAcesso.stIdEquipamento;
            List<dynamic> retorno = new List<dynamic>();
            GetTable go = new GetTable(_dadosAcesso);

            strSelect = "Select ID_BLOCOX,  CODIGO_FILIAL, TIPO_ARQUIVO, ISNULL(ID_EQUIPAMENTO, '')ID_EQUIPAMENTO, ISNULL(CRO, '')CRO,  ISNULL(CRZ, '')CRZ, ISNULL(DATA_MES, '')DATA_MES, ISNULL(SITUACAO, '')SITUACAO, COD_RET_SEFAZ, ISNULL(MSG_RET_SEFAZ, '')MSG_RET_SEFAZ, ISNULL(RECIBO, '') RECIBO, ISNULL(DATA_PARA_TRANSFERENCIA, '') DATA_PARA_TRANSFERENCIA from DBO.BLOCOX_CONTROLE_GERA_XML WHERE SITUACAO = 2 AND TIPO_ARQUIVO = 'RZ' AND ID_EQUIPAMENTO = '" + strIdEquipamento + "' AND CODIGO_FILIAL = '" + strFilial + "' ORDER BY DATA_MES";
            retorno = go.LoadSelect(strSelect);
            if (retorno.Count() > 0)
            {
                Md_BlocoXControleGeraXML blocoxControleGeraXml = new Md_BlocoXControleGeraXML(_dadosAcesso);
                List<Md_BlocoXControleGeraXML> lista = retorno.ConvertAll(new Converter<dynamic, Md_BlocoXControleGeraXML>(blocoxControleGeraXml.dsBlocoXControleGeraXML));

                // A failure while loading one row is logged and the loop moves to the next row, so
                // one bad row does not stop the others.
                for (int i = 0; i < lista.Count(); i++)
                {
                    try
                    {
                        _dadosAcesso.intIdBlocox = lista[i].ID_BLOCOX;
                        _dadosAcesso.strCodigoFilial = lista[i].CODIGO_FILIAL;
                        _dadosAcesso.strTipoArquivo = lista[i].TIPO_ARQUIVO;
                        _dadosAcesso.strIdEquipamento = lista[i].ID_EQUIPAMENTO;
                        _dadosAcesso.intCro = lista[i].CRO;
                        _dadosAcesso.intCrz = lista[i].CRZ;
                        _dadosAcesso.dtdataMes = lista[i].DATA_MES;
                        _dadosAcesso.intSituacao = lista[i].SITUACAO;
                        _dadosAcesso.intCodRetornoSefaz = lista[i].COD_RET_SEFAZ;
                        _dadosAcesso.strMsgRetSefaz = lista[i].MSG_RET_SEFAZ;
                        _dadosAcesso.strRecibo = lista[i].RECIBO;
                        _dadosAcesso.dtDataParaTransferencia = lista[i].DATA_PARA_TRANSFERENCIA;
                        // The XML text is stored in BLOCOX_XML under ID_XML equal to the control
                        // row's ID_BLOCOX. retorno is reused for this result, and its count
                        // decides further down whether anything is sent.
                        strSelect = "select ID_XML, ID_BLOCOX, ISNULL(CODIGO_FILIAL, '') CODIGO_FILIAL, ISNULL(XML_ARQUIVO, '') XML_ARQUIVO, ISNULL(DATA_PARA_TRANSFERENCIA, '') DATA_PARA_TRANSFERENCIA from DBO.BLOCOX_XML WHERE ID_XML =" + _dadosAcesso.intIdBlocox + " ORDER BY ID_BLOCOX ASC";
                        retorno = go.LoadSelect(strSelect);
                        if (retorno.Count() > 0)
                        {
                            Md_BlocoXXml blocoxXml = new Md_BlocoXXml(_dadosAcesso);
                            List<Md_BlocoXXml> lista2 = retorno.ConvertAll(new Converter<dynamic, Md_BlocoXXml>(blocoxXml.dsBlocoXXML));
                            // If several XML rows match, the values of the last one stay in
                            // _dadosAcesso.
                            for (int j = 0; j < lista2.Count(); j++)
                            {
                                _dadosAcesso.idXmlBlocoX = lista2[j].ID_BLOCOX;
                                _dadosAcesso.codigoFilialBlocoX = lista2[j].CODIGO_FILIAL;
                                _dadosAcesso.xmlArquivoBlocoX = lista2[j].XML_ARQUIVO;
                                // This second assignment replaces the ID_BLOCOX set above, so
                                // idXmlBlocoX ends as ID_XML, which the query makes equal to the
                                // control row's intIdBlocox.
                                _dadosAcesso.idXmlBlocoX = lista2[j].ID_XML;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Uses the inner exception when one exists. Single quotes are removed so
                        // the message can sit inside the SQL string literal of the INSERT.
                        string msg = "Falha ao pesquisar a informação a informação '" + (e.InnerException ?? e) + "' no banco de dados.";
                        var sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(),'" + msg.Replace("'", "") + "', GETDATE())";
                        GetTable go2 = new GetTable(_dadosAcesso);
                        go2.LoadInsert(sql);
                        continue;
                    }

                    int intSituacao = _dadosAcesso.intSituacao;
                    // A control row with no matching BLOCOX_XML row is skipped without a send or a
                    // log entry.
                    if (retorno.Count() > 0)
                    {
                        Md_ParametrosEnvia parametros = new Md_ParametrosEnvia(_dadosAcesso);
                        parametros.tipoArquivo = "RZ";
                        parametros.xml = _dadosAcesso.xmlArquivoBlocoX;
                        parametros.idBlocoX = _dadosAcesso.idXmlBlocoX;
                        parametros.situacao = intSituacao;
                        parametros.dtDataInicio = _dadosAcesso.dtdataMes.ToString("yyyy-MM-dd");
                        parametros.codFilial = _dadosAcesso.strCodFilial;
                        parametros.connectionString = StrConnectionString;
                        // The XML must contain the DataReferencia element; without it the file is
                        // not sent, a log row is written, and the control row stays in SITUACAO 2.
                        if (parametros.xml.Contains("<DataReferencia>"))
                        {
                            // The search starts after the first '>' in the document, and adding
                            // 14, the length of 'DataReferencia', lands on the '>' of the opening
                            // tag. For example, a tag name starting at index 100 gives posIni 114.
                            int posIni = parametros.xml.IndexOf("DataReferencia", parametros.xml.IndexOf(">") + 1) + 14;
                            // The length is the closing tag's '>' index minus posIni minus 17, the
                            // length of '</DataReferencia>'. Continuing the example with a
                            // 10-character date, the closing '>' is at 141, so 141 - 114 - 17 = 10
                            // characters are read from index 115.
                            string dtVenda = parametros.xml.Substring(posIni + 1, parametros.xml.IndexOf(">", posIni + 1) - posIni - 17);
                            // A Reduction Z is sent only when its reference date is today or
                            // earlier; a later date is logged and the row is retried on a later
                            // pass.
                            if (Convert.ToDateTime(dtVenda) <= Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd")))
                            {
                                EnviaArquivo(parametros);
                            }
                            else
                            {
                                var sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(),'A <DataReferencia> do arquivo de Redução Z é maior que a data atual. O arquivo ficará com a situação 2 até que possa ser enviado.', GETDATE())";
                                go.LoadInsert(sql);
                            }
                        }
                        else
                        {
                            var sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(),'Arquivo de redução Z não enviado devido o XML estar com infomações incompletas.', GETDATE())";
                            go.LoadInsert(sql);
                        }

                    }
                }
            }
        }


        /// <summary>
        /// Sends every monthly stock control row in SITUACAO 2 for the branch, oldest DATA_MES
        /// first. The whole run happens inside the lock and terminal-turn gate used for stock
        /// generation.
        /// </summary>
        public void VerificaPendenciaEstoque()
        {
            string strSelect = "";
            string strFilial = _dadosAcesso.strCodFilial;
            List<dynamic> retorno = new List<dynamic>();
            GetTable go = new GetTable(_dadosAcesso);
            SpGetAppLock GS = new SpGetAppLock(_dadosAcesso);
            int intLock = GS.LockSession(1);
            int idTerminal = 0;
            idTerminal = GS.proximoTerminal();

            // Only the terminal whose number matches proximoTerminal() while LockSession(1)
            // returned 0 sends stock files; every other terminal skips this method entirely.
            if (intLock == 0 && Convert.ToInt32(_dadosAcesso.strTerminal) == idTerminal)
            {
                strSelect = "Select ID_BLOCOX,  CODIGO_FILIAL, TIPO_ARQUIVO, ISNULL(ID_EQUIPAMENTO, '')ID_EQUIPAMENTO, ISNULL(CRO, '')CRO,  ISNULL(CRZ, '')CRZ, ISNULL(DATA_MES, '')DATA_MES, ISNULL(SITUACAO, '')SITUACAO, COD_RET_SEFAZ, ISNULL(MSG_RET_SEFAZ, '')MSG_RET_SEFAZ, ISNULL(RECIBO, '') RECIBO, ISNULL(DATA_PARA_TRANSFERENCIA, '') DATA_PARA_TRANSFERENCIA from DBO.BLOCOX_CONTROLE_GERA_XML WHERE SITUACAO = 2 AND TIPO_ARQUIVO = 'EM' AND CODIGO_FILIAL = '" + strFilial + "' ORDER BY DATA_MES";
                retorno = go.LoadSelect(strSelect);
                if (retorno.Count() > 0)
                {
                    Md_BlocoXControleGeraXML blocoxControleGeraXml = new Md_BlocoXControleGeraXML(_dadosAcesso);
                    List<Md_BlocoXControleGeraXML> lista = retorno.ConvertAll(new Converter<dynamic, Md_BlocoXControleGeraXML>(blocoxControleGeraXml.dsBlocoXControleGeraXML));

                    for (int i = 0; i < lista.Count(); i++)
                    {
                        try
                        {
                            _dadosAcesso.intIdBlocox = lista[i].ID_BLOCOX;
                            _dadosAcesso.strCodigoFilial = lista[i].CODIGO_FILIAL;
                            _dadosAcesso.strTipoArquivo = lista[i].TIPO_ARQUIVO;
                            _dadosAcesso.strIdEquipamento = lista[i].ID_EQUIPAMENTO;
                            _dadosAcesso.intCro = lista[i].CRO;
                            _dadosAcesso.intCrz = lista[i].CRZ;
                            _dadosAcesso.dtdataMes = lista[i].DATA_MES;
                            _dadosAcesso.intSituacao = lista[i].SITUACAO;
                            _dadosAcesso.intCodRetornoSefaz = lista[i].COD_RET_SEFAZ;
                            _dadosAcesso.strMsgRetSefaz = lista[i].MSG_RET_SEFAZ;
                            _dadosAcesso.strRecibo = lista[i].RECIBO;
                            _dadosAcesso.dtDataParaTransferencia = lista[i].DATA_PARA_TRANSFERENCIA;
                            // As in the Reduction Z loop, the XML is looked up by ID_XML equal to
                            // the control row's ID_BLOCOX, and the result replaces retorno.
                            strSelect = "select ID_XML, ID_BLOCOX, ISNULL(CODIGO_FILIAL, '') CODIGO_FILIAL, ISNULL(XML_ARQUIVO, '') XML_ARQUIVO, ISNULL(DATA_PARA_TRANSFERENCIA, '') DATA_PARA_TRANSFERENCIA  from DBO.BLOCOX_XML WHERE ID_XML =" + _dadosAcesso.intIdBlocox + " ORDER BY ID_BLOCOX";
                            retorno = go.LoadSelect(strSelect);
                            if (retorno.Count() > 0)
                            {
                                Md_BlocoXXml blocoxXml = new Md_BlocoXXml(_dadosAcesso);
                                List<Md_BlocoXXml> lista2 = retorno.ConvertAll(new Converter<dynamic, Md_BlocoXXml>(blocoxXml.dsBlocoXXML));
                                for (int j = 0; j < lista2.Count(); j++)
                                {
                                    _dadosAcesso.idXmlBlocoX = lista2[j].ID_BLOCOX;
                                    _dadosAcesso.codigoFilialBlocoX = lista2[j].CODIGO_FILIAL;
                                    _dadosAcesso.xmlArquivoBlocoX = lista2[j].XML_ARQUIVO;
                                    _dadosAcesso.idXmlBlocoX = lista2[j].ID_XML;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            string msg = "Falha ao pesquisar a informação a informação '" + (e.InnerException ?? e) + "' no banco de dados.";
                            var sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(),'" + msg.Replace("'", "") + "', GETDATE())";
                            GetTable go2 = new GetTable(_dadosAcesso);
                            go2.LoadInsert(sql);
                            continue;
                        }

                        int intSituacao = _dadosAcesso.intSituacao;
                        // Rows without stored XML text are skipped without logging, as in
                        // VerificaPendenciaRZ.
                        if (retorno.Count() > 0)
                        {
                            Md_ParametrosEnvia parametros = new Md_ParametrosEnvia(_dadosAcesso);
                            parametros.tipoArquivo = "EM";
                            parametros.xml = _dadosAcesso.xmlArquivoBlocoX;
                            parametros.idBlocoX = _dadosAcesso.idXmlBlocoX;
                            parametros.situacao = intSituacao;
                            parametros.dtDataInicio = _dadosAcesso.dtdataMes.ToString("yyyy-MM-dd");
                            parametros.codFilial = _dadosAcesso.strCodFilial;
                            parametros.connectionString = StrConnectionString;
                            if (parametros.xml.Contains("<DataReferenciaFinal>"))
                            {
                                // Adding 19, the length of 'DataReferenciaFinal', puts posIni on
                                // the '>' of the opening tag.
                                int posIni = parametros.xml.IndexOf("DataReferenciaFinal", parametros.xml.IndexOf(">") + 1) + 19;

                                // The length is the closing '>' index minus posIni minus 22, the
                                // length of '</DataReferenciaFinal>'. For a tag name at index 100,
                                // posIni is 119 and the closing '>' is at 151, which gives 10
                                // characters from index 120.
                                string dtReferenciaFinal = parametros.xml.Substring(posIni + 1, parametros.xml.IndexOf(">", posIni + 1) - posIni - 22);
                                // Stock files are sent only when the final reference date is
                                // strictly before today, while Reduction Z files also accept
                                // today.
                                if (Convert.ToDateTime(dtReferenciaFinal) < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd")))
                                {
                                    EnviaArquivo(parametros);
                                }
                                else
                                {
                                    var sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(), 'A <DataReferenciaFinal> do arquivo de Estoque é maior que a data atual. O arquivo ficará com a situação 2 até que possa ser enviado.', GETDATE())";
                                    go.LoadInsert(sql);
                                }
                            }
                            else
                            {
                                var sql = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + _dadosAcesso.intIdBlocox + ",'" + _dadosAcesso.strCodFilial + "', 0, GETDATE(), 'Arquivo de Estoque Mensal não enviado devido o XML estar incompleto.', GETDATE())";
                                go.LoadInsert(sql);
                            }
                        }
                    }
                }
                // LockSession(0) is called at the end of the gated block, after every pending
                // stock row has been tried.
                SpGetAppLock gs = new SpGetAppLock(_dadosAcesso);
                gs.LockSession(0);
            }
        }


        /// <summary>
        /// Método que envia o XML para a SEFAZ via WebService
        /// </summary>
        public int EnviaArquivo(dynamic listaObjetos)
        {
            string recibo = "";
            int retornoFuncao = 0;
            string msgretorno = "";
            string mensagemRetorno = "";
            string strUpdate = "";
            string retornoMsg = "";
            // listaObjetos is dynamic, so these members are resolved at run time. A missing member
            // or a type that cannot be converted throws here, before the try block below.
            int idBlocoX = listaObjetos.idBlocoX;
            int situacao = listaObjetos.situacao;
            string xml = listaObjetos.xml;
            string tipoArquivo = listaObjetos.tipoArquivo;
            string dtDataInicio = listaObjetos.dtDataInicio;
            string codFilial = listaObjetos.codFilial;
            
            string connectionString = listaObjetos.connectionString;
            // Copies of the sent XML are kept in a 'BlocoX' folder under the process's current
            // directory, which is created here if it does not exist, even when the call then
            // returns early.
            string caminho = Directory.GetCurrentDirectory();
            string caminhoArquivo = Path.Combine(caminho, "BlocoX");

            if (!Directory.Exists(caminhoArquivo))
            {
                Directory.CreateDirectory(caminhoArquivo);
            }

            // With no XML text or no connection string, nothing is sent, logged or updated, and 0
            // is returned.
            if (String.IsNullOrEmpty(xml) || String.IsNullOrEmpty(connectionString))
            {
                return 0;
            }

            GetTable go = new GetTable(_dadosAcesso);
            try
            {
                if (tipoArquivo == "RZ")
                {
                    // The third argument and what TransmitirArquivo does with the connection
                    // string and branch code are defined in ReducaoZ and ServicoBlocoX. This
                    // method reads back only XmlEnvio, DataReferencia, Recibo, Mensagem and
                    // Status.
                    ReducaoZ reducaoZ = new ReducaoZ(xml, DateTime.Parse(dtDataInicio), true);
                    ParametrosConfigBlocoX paramReducaoZ = new ParametrosConfigBlocoX();
                    paramReducaoZ.BlocoX = reducaoZ;
                    paramReducaoZ.CodigoFilial = codFilial;
                    paramReducaoZ.ConnectionString = connectionString;
                    ServicoBlocoX servicoReducaoZ = new ServicoBlocoX(paramReducaoZ);
                    servicoReducaoZ.TransmitirArquivo();
                    string retorno = reducaoZ.XmlEnvio;

                    // pega o Cnpj no arquivo xml
                    int posIni = retorno.IndexOf("Cnpj", retorno.IndexOf(">") + 1) + 4;
                    // Same offset method as for the dates: after adding 4, the length of 'Cnpj',
                    // posIni is the '>' of the opening tag, and 7 is the length of '</Cnpj>'. A
                    // 14-digit value thus yields a length of 14.
                    string cnpj = retorno.Substring(posIni + 1, retorno.IndexOf(">", posIni + 1) - posIni - 7);

                    // pega o ano em que a Redução Z foi gerada
                    string ano = reducaoZ.DataReferencia.Year.ToString();
                    // Pega o mes em que a Redução Z foi gerada
                    string mes = reducaoZ.DataReferencia.Month.ToString().PadLeft(2, '0');

                    // Pega o contador de redução Z
                    string strCrz = _dadosAcesso.intCrz.ToString();
                    // The Reduction Z counter is padded to four digits, so 37 becomes '0037'; a
                    // counter with more than four digits keeps all of them.
                    strCrz = strCrz.PadLeft(4, '0');

                    // File name: 'RZ' + CNPJ + equipment + four-digit year + two-digit month +
                    // padded counter + '.xml'. File.Create replaces an existing file with the same
                    // name.
                    string arquivoRetorno = Path.Combine(caminhoArquivo, "RZ" + cnpj + _dadosAcesso.stIdEquipamento + ano + mes + strCrz + ".xml");
                    using (FileStream fs = File.Create(arquivoRetorno))
                    {
                        // GetBytes returns only the encoded text. The constructor's BOM flag
                        // affects GetPreamble, which is not written, so the file has no byte-order
                        // mark.
                        byte[] info = new UTF8Encoding(true).GetBytes(retorno);
                        // Add some information to the file.
                        fs.Write(info, 0, info.Length);
                    }

                    // retornoFuncao is still 0 at this point, so this first log row always carries
                    // code 0.
                    string mensagemConexao = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + idBlocoX + ",'" + _dadosAcesso.strCodFilial + "'," + retornoFuncao + ", GETDATE() , 'Realizada a conexão com a DLL de envio das informações para a SEFAZ', GETDATE())";

                    go.LoadInsert(mensagemConexao);
                    // A missing receipt marks the row SITUACAO 3 with an empty receipt. Recibo is
                    // set to an empty string here so the Contains check further down does not run
                    // on null.
                    if (reducaoZ.Recibo == "" || string.IsNullOrEmpty(reducaoZ.Recibo))
                    {
                        reducaoZ.Recibo = "";
                        strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 3, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                        situacao = 3;
                        recibo = "";
                    }
                    // A receipt without the text 'Não gerado' is kept and also leads to SITUACAO
                    // 3. This statement only prepares the update, and the status checks after the
                    // switch can still replace it.
                    if ((!string.IsNullOrEmpty(reducaoZ.Recibo)) && (!reducaoZ.Recibo.Contains("Não gerado")))
                    {
                        recibo = reducaoZ.Recibo;
                        strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 3, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                        situacao = 3;
                    }
                    // A receipt containing 'Não gerado' replaces the prepared update with SITUACAO
                    // 999 and clears the receipt that will be stored.
                    if (reducaoZ.Recibo.Contains("Não gerado"))
                    {
                        strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 999, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                        situacao = 999;
                        recibo = "";
                    }

                    // At most one of the three receipt statements is run here, the last one
                    // prepared.
                    if (!String.IsNullOrEmpty(strUpdate))
                    {
                        go.LoadUpdate(strUpdate);
                    }

                    // Single quotes are stripped because the message is later placed inside SQL
                    // string literals.
                    msgretorno = reducaoZ.Mensagem;
                    msgretorno = msgretorno.Replace("'", "");

                    // This duplicate-submission message forces code 999, which the switch below
                    // maps to the SEFAZ message itself and which later sets SITUACAO 999.
                    if (reducaoZ.Mensagem.Contains("Já existe Redução Z com estas informações com situação aguardando ou sucesso"))
                    {
                        retornoFuncao = 999;
                    }
                    else
                    {
                        // Otherwise the service's Status, cast to int, becomes the code, and the
                        // two checks below can change it based on words in the message.
                        retornoFuncao = (int)reducaoZ.Status;
                        
                        // A waiting status whose message mentions success, in either
                        // capitalisation, is treated as processed successfully.
                        if (retornoFuncao == (int)SituacaoProcessamento.Aguardando)
                        {
                            if (reducaoZ.Mensagem.Contains("sucesso") || reducaoZ.Mensagem.Contains("Sucesso"))
                            {
                                retornoFuncao = (int)SituacaoProcessamento.ProcessadoComSucesso;
                            }
                        }

                        if (retornoFuncao == (int)SituacaoProcessamento.Aguardando)
                        {
                            // Contains("Erro") also matches 'Erros', so the first test is covered
                            // by the second.
                            if (reducaoZ.Mensagem.Contains("Erros") || reducaoZ.Mensagem.Contains("Erro"))
                            {
                                // A 'greater than the final date' error keeps the waiting code and
                                // sets situacao 2, so the status checks after the switch mark the
                                // row SITUACAO 2 for another try. Any other error becomes
                                // processed-with-error and leads to SITUACAO 5.
                                if (reducaoZ.Mensagem.Contains("maior que a data final"))
                                {
                                    situacao = 2;
                                }
                                else
                                {
                                    retornoFuncao = (int)SituacaoProcessamento.ProcessadoComErro;
                                    situacao = 5;
                                }
                            }
                        }
                    }

                    // Logs the receipt when one was kept, otherwise the quote-free SEFAZ message,
                    // with the final code in COD_OCORRENCIA.
                    if (!String.IsNullOrEmpty(recibo))
                    {
                        mensagemRetorno = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + idBlocoX + ",'" + _dadosAcesso.strCodFilial + "'," + retornoFuncao + ", GETDATE() , 'O XML foi enviado e obtido o Recibo: " + recibo + "', GETDATE())";
                    }
                    else
                    {
                        mensagemRetorno = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + idBlocoX + ",'" + _dadosAcesso.strCodFilial + "'," + retornoFuncao + ", GETDATE() ,'" + msgretorno + "', GETDATE())";
                    }

                    go.LoadInsert(mensagemRetorno);
                }
                else
                {
                    // Same flow as the Reduction Z branch, using Estoque. Any tipoArquivo other
                    // than 'RZ' reaches this branch.
                    Estoque estoque = new Estoque(xml, DateTime.Parse(dtDataInicio), true);
                    ParametrosConfigBlocoX paramEstoque = new ParametrosConfigBlocoX();
                    paramEstoque.BlocoX = estoque;
                    paramEstoque.CodigoFilial = codFilial;
                    paramEstoque.ConnectionString = connectionString;
                    ServicoBlocoX servicoEstoque = new ServicoBlocoX(paramEstoque);
                    servicoEstoque.TransmitirArquivo();
                    string retorno = estoque.XmlEnvio;

                    // pega o Cnpj no arquivo xml
                    int posIni = retorno.IndexOf("Cnpj", retorno.IndexOf(">") + 1) + 4;
                    string cnpj = retorno.Substring(posIni + 1, retorno.IndexOf(">", posIni + 1) - posIni - 7);

                    // Pega o ano de referência do Estoque
                    string ano = estoque.DataReferencia.Year.ToString();
                    // Pega o mes de referência do Estoque
                    string mes = estoque.DataReferencia.Month.ToString().PadLeft(2, '0');

                    // Stock file name: 'ES' + CNPJ + year + month + '.xml', with no equipment or
                    // counter. A later send for the same month and CNPJ replaces the earlier file.
                    string arquivoRetorno = Path.Combine(caminhoArquivo, "ES" + cnpj + ano + mes + ".xml");
                    using (FileStream fs = File.Create(arquivoRetorno))
                    {
                        byte[] info = new UTF8Encoding(true).GetBytes(retorno);
                        // Add some information to the file.
                        fs.Write(info, 0, info.Length);
                    }

                    string mensagemConexao = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + idBlocoX + ",'" + _dadosAcesso.strCodFilial + "'," + retornoFuncao + ", GETDATE(), 'Realizada a conexão com a DLL de envio das informações para a SEFAZ', GETDATE())";
                    go.LoadInsert(mensagemConexao);
                    // Receipt handling mirrors the Reduction Z branch: empty or kept receipts give
                    // SITUACAO 3, and 'Não gerado' gives 999.
                    if (estoque.Recibo == "" || string.IsNullOrEmpty(estoque.Recibo))
                    {
                        estoque.Recibo = "";
                        strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 3, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                        situacao = 3;
                        recibo = "";
                    }
                    if ((!string.IsNullOrEmpty(estoque.Recibo)) && (!estoque.Recibo.Contains("Não gerado")))
                    {
                        recibo = estoque.Recibo;
                        strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 3, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                        situacao = 3;
                    }

                    if (estoque.Recibo.Contains("Não gerado"))
                    {
                        strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 999, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                        situacao = 999;
                        recibo = "";
                    }

                    if (!String.IsNullOrEmpty(strUpdate))
                    {
                        go.LoadUpdate(strUpdate);
                    }

                    msgretorno = estoque.Mensagem;
                    msgretorno = msgretorno.Replace("'", "");

                    // The stock form of the duplicate-submission message forces code 999, as in
                    // the Reduction Z branch.
                    if (estoque.Mensagem.Contains("Já existe Estoque com estas informações com situação aguardando ou sucesso"))
                    {
                        retornoFuncao = 999;
                    }
                    else
                    {
                        // Status mapping and the success and error keyword checks below match the
                        // Reduction Z branch word for word.
                        retornoFuncao = (int)estoque.Status;

                        if (retornoFuncao == (int)SituacaoProcessamento.Aguardando)
                        {
                            if (estoque.Mensagem.Contains("sucesso") || estoque.Mensagem.Contains("Sucesso"))
                            {
                                retornoFuncao = (int)SituacaoProcessamento.ProcessadoComSucesso;
                            }
                        }

                        if (retornoFuncao == (int)SituacaoProcessamento.Aguardando)
                        {
                            if (estoque.Mensagem.Contains("Erros") || estoque.Mensagem.Contains("Erro"))
                            {
                                if (estoque.Mensagem.Contains("maior que a data final"))
                                {
                                    situacao = 2;
                                }
                                else
                                {
                                    retornoFuncao = (int)SituacaoProcessamento.ProcessadoComErro;
                                    situacao = 5;
                                }
                            }
                        }
                    }

                    if (!String.IsNullOrEmpty(recibo))
                    {
                        mensagemRetorno = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + idBlocoX + ",'" + _dadosAcesso.strCodFilial + "'," + retornoFuncao + ", GETDATE() , 'O XML foi enviado e obtido o Recibo: " + recibo + "', GETDATE())";

                    }
                    else
                    {
                        mensagemRetorno = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + idBlocoX + ",'" + _dadosAcesso.strCodFilial + "'," + retornoFuncao + ", GETDATE(),'" + msgretorno + "', GETDATE())";
                    }

                    go.LoadInsert(mensagemRetorno);
                }
            }
            catch (Exception ex)
            {
                // Any exception from building, transmitting, writing the file or logging ends up
                // here and is logged with code 999. retornoFuncao keeps its value from before the
                // failure, which is 0 if the failure came before the status step, and the code
                // after the catch still runs.
                mensagemRetorno = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + idBlocoX + ",'" + _dadosAcesso.strCodFilial + "', 999,  GETDATE() , 'Erro ao enviar arquivo: " + Convert.ToString(ex.InnerException ?? ex).Replace("'", "") + "', GETDATE())";
                go.LoadInsert(mensagemRetorno);
            }

            // Picks the user-facing log text for the final code. Code 999 reuses the SEFAZ
            // message, and any other value that matches no case leaves retornoMsg empty.
            if (tipoArquivo == "RZ")
            {
                switch (retornoFuncao)
                {
                    case (int)SituacaoProcessamento.Aguardando:
                        retornoMsg = "O XML da Reduçaõ Z está aguardando para ser enviado, será necessário consultar novamente";
                        break;
                    case (int)SituacaoProcessamento.EmProcessamento:
                        retornoMsg = "O XML da Reduçaõ Z está em processamento, será necessário consultar novamente.";
                        break;
                    case (int)SituacaoProcessamento.ProcessadoComSucesso:
                        retornoMsg = "O XML Reduçaõ Z foi enviado e aceito com sucesso pela SEFAZ";
                        break;
                    case (int)SituacaoProcessamento.ProcessadoComErro:
                        retornoMsg = "Erro. Arquivo XML da Redução Z foi rejeitado pela SEFAZ. O usuário terá que gerá-lo novamente";
                        break;
                    case 999:
                        retornoMsg = msgretorno;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (retornoFuncao)
                {
                    case (int)SituacaoProcessamento.Aguardando:
                        retornoMsg = "O XML do Estoque Mensal está aguardando para ser enviado, será necessário consultar novamente";
                        break;
                    case (int)SituacaoProcessamento.EmProcessamento:
                        retornoMsg = "O XML do Estoque Mensal está em processamento, será necessário consultar novamente.";
                        break;
                    case (int)SituacaoProcessamento.ProcessadoComSucesso:
                        retornoMsg = "O XML do Estoque Mensal foi enviado e aceito com sucesso pela SEFAZ";
                        break;
                    case (int)SituacaoProcessamento.ProcessadoComErro:
                        retornoMsg = "Erro. Arquivo XML do Estoque Mensal foi rejeitado pela SEFAZ. O usuário terá que gerá-lo novamente";
                        break;
                    case 999:
                        retornoMsg = msgretorno;
                        break;
                    default:
                        break;
                }
            }

            // Waiting or in-processing leads to SITUACAO 2, so the row is picked up again by the
            // next pending-send pass.
            if (retornoFuncao == (int)SituacaoProcessamento.Aguardando || retornoFuncao == (int)SituacaoProcessamento.EmProcessamento)
            {
                strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 2, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                situacao = 2;
            }
            if (retornoFuncao == (int)SituacaoProcessamento.ProcessadoComErro)
            {
                strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 5, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                situacao = 5;
            }
            // Success leads to SITUACAO 6, which moves the row out of the SITUACAO 2 selection
            // used by the pending-send loops.
            if (retornoFuncao == (int)SituacaoProcessamento.ProcessadoComSucesso)
            {
                strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 6, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                situacao = 6;
            }
            // If none of these four codes applies, strUpdate still holds the statement prepared at
            // the receipt step, or an empty string when an exception came before it.
            if (retornoFuncao == 999)
            {
                strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET SITUACAO = 999, DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + _dadosAcesso.intIdBlocox;
                situacao = 999;
            }

            // Runs whatever update was chosen last. The status mapping above takes precedence over
            // the receipt step because it is assigned later.
            go.LoadUpdate(strUpdate);

            // Writes the third log row for this send, carrying the switch's message text.
            mensagemRetorno = "INSERT INTO DBO.BLOCOX_LOG_ENVIO_RETORNO (ID_BLOCOX, CODIGO_FILIAL, COD_OCORRENCIA, DATA_HORA, DESCRICAO, DATA_PARA_TRANSFERENCIA)  VALUES (" + idBlocoX + ",'" + _dadosAcesso.strCodFilial + "'," + retornoFuncao + ", GETDATE(), '" + retornoMsg + "', GETDATE())";
            go.LoadInsert(mensagemRetorno);
            // The SEFAZ code, message and receipt are stored only when situacao ended different
            // from 3. For example, a receipt followed by a success status moves situacao from 3 to
            // 6, and they are stored. A receipt with a status that matches none of the four codes
            // keeps 3, and they are not.
            if (situacao != 3)
            {
                msgretorno = msgretorno.Replace("'", "");
                // This update targets idBlocoX from the parameters, whereas the SITUACAO updates
                // use _dadosAcesso.intIdBlocox. The pending loops make the two equal.
                strUpdate = "UPDATE DBO.BLOCOX_CONTROLE_GERA_XML SET COD_RET_SEFAZ = " + retornoFuncao + ", MSG_RET_SEFAZ = '" + msgretorno + "' , RECIBO = '" + recibo + "', DATA_PARA_TRANSFERENCIA = GETDATE() WHERE ID_BLOCOX = " + idBlocoX;
                go.LoadUpdate(strUpdate);
            }

            // On success a short message is queued for MessagePdv, one per transmitted file.
            if (retornoFuncao == (int)SituacaoProcessamento.ProcessadoComSucesso)
            {
                string msg2 = "";
                if (tipoArquivo == "RZ")
                {
                    msg2 = "Arquivo com Informações da Redução Z do PAF-ECF transmitido com sucesso.";
                }
                else
                {
                    msg2 = "Arquivo com Informações do Estoque Mensal do Estabelecimento transmitido com sucesso.";
                }
                ListMessage(msg2);
            }

            // Returns 0 on every path, so the outcome is visible only through the control row, the
            // log table and the message queue.
            return 0;
        }

        /// <summary>
        /// Static, so the queue is shared by every Main instance in the process; msgLock guards
        /// both the add and the take.
        /// </summary>
        private static List<string> msgList = new List<string>();
        private static readonly object msgLock = new object();
        /// <summary>
        /// Appends a message under the lock. When the list is empty it is replaced by a new list
        /// holding just this message, so in both cases msg ends up last.
        /// </summary>
        public void ListMessage(string msg)
        {
            lock (msgLock)
            {
                int count = msgList.Count();

                if (count == 0)
                {
                    List<string> msgP = new List<string>();
                    msgP.Add(msg);
                    msgList = msgP;
                }
                else
                {
                    msgList.Add(msg);
                }
            }
        }

        /// <summary>
        /// Takes the oldest queued message in first-in, first-out order and returns an empty string
        /// when nothing is queued.
        /// </summary>
        public string MessagePdv()
        {
            lock (msgLock)
            {
                string retorno = "";
                int count = msgList.Count();
                if (count > 0)
                {
                    // Remove drops the first element equal to retorno, which is the item at index
                    // 0, so a repeated message text is taken one copy per call.
                    retorno = msgList[0];
                    msgList.Remove(retorno);
                }

                return retorno;
            }
        }

        /// <summary>
        /// Deletes log rows older than one year. It runs at the end of every StartBlocox call and
        /// every timer tick.
        /// </summary>
        public void DeletaLog()
        {
            string strDelete = "";
            GetTable go = new GetTable(_dadosAcesso);

            // The cutoff is today minus one year as a date-only string compared with DATA_HORA,
            // and the statement is executed through LoadInsert like the other non-query commands.
            strDelete = "DELETE FROM BLOCOX_LOG_ENVIO_RETORNO WHERE DATA_HORA < '" + DateTime.Now.AddYears(-1).ToString("yyyy-MM-dd") + "'";
            go.LoadInsert(strDelete);
        }
    }
}
