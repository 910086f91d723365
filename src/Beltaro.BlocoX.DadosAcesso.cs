/*
 * Holds one BlocoX session's settings and working values in a single mutable object. The settings
 * are the database login, branch, terminal and equipment identifiers, and the shared
 * SqlConnection. The working values are file type, receipt, CRO/CRZ counters, the SEFAZ reply and
 * the XML text. ConexaoBeltaroPos reads the login fields to build a connection. GetTable runs its
 * commands on cnx and writes its failure log with intIdBlocox and strCodFilial. Every property is
 * a plain get/set with no checks, so any value, null included, is stored as given.
 */
using System;
using System.Data.SqlClient;

namespace Beltaro.BlocoX
{
    public class DadosAcesso
    {
        /// <summary>
        /// m_strRecibo and m_intRecibo are separate fields, so setting strRecibo never changes
        /// intRecibo, nor the reverse.
        /// </summary>
        private string m_strRecibo = "";
        /// <summary>
        /// intTipoArquivo and strTipoArquivo are also independent. Code that sets one type must
        /// keep the other in step itself if both are read.
        /// </summary>
        private int m_intTipoArquivo = 0;
        /// <summary>
        /// DateTime fields left unset hold DateTime.MinValue (year 1). The failure log stamps its
        /// dates with GETDATE() and does not read this field.
        /// </summary>
        private DateTime m_dtDataParaTransferencia;

        /// <summary>
        /// These four strings feed ConexaoBeltaroPos.ConnectionString. There a null user, password,
        /// source or catalog becomes empty text rather than an error.
        /// </summary>
        private string m_strUser = "";
        private string m_strPassword = "";
        private string m_strSource = "";
        private string m_strCatalog = "";
        /// <summary>
        /// Defaults to false, so a new instance uses SQL login with strUser and strPassword. When
        /// true, the user and password are ignored and integrated security is used.
        /// </summary>
        private bool m_bWindowsAutentication;

        /// <summary>
        /// GravarLogFalha writes this value, not m_strCodigoFilial, as CODIGO_FILIAL. If it is
        /// null, an empty string is written.
        /// </summary>
        private string m_strCodFilial = "";
        private string m_strTerminal = "";

        /// <summary>
        /// Backs stIdEquipamento, which is a different field from m_strIdEquipamento behind
        /// strIdEquipamento. Writing one leaves the other unchanged.
        /// </summary>
        private string m_idEquipamento = "";
        private string m_versaoApp = "";
        private string m_NumeroCredenciamento = "";

        private DateTime m_dtInicioRz;

        /// <summary>
        /// Written as ID_BLOCOX in every failure log row. It stays 0 until set, so failures logged
        /// before then carry ID 0.
        /// </summary>
        private int m_intIdBlocox = 0;
        private string m_strIdEquipamento = "";
        /// <summary>
        /// Separate from m_strCodFilial and m_codigoFilialBlocoX. Nothing in GetTable reads it.
        /// </summary>
        private string m_strCodigoFilial = "";
        private string m_strTipoArquivo ="";

        /// <summary>
        /// intCro and intCrz hold the row's CRO and CRZ and start at 0.
        /// </summary>
        private int m_intCro = 0;
        private int m_intCrz = 0;
        private DateTime m_dtdataMes;

        /// <summary>
        /// The SEFAZ reply fields start at 0 and "" and are not reset by this class. One instance
        /// reused across sends keeps the last reply until it is overwritten.
        /// </summary>
        private int m_intCodRetornoSefaz = 0;
        private string m_strMsgRetSefaz = "";
        private int m_intRecibo = 0;
        private int m_intSituacao = 0;

        /// <summary>
        /// This XML group has its own branch code, independent of the other two branch fields.
        /// </summary>
        private int m_idXmlBlocoX = 0;
        private string m_codigoFilialBlocoX = "";
        private string m_xmlArquivoBlocoX = "";

        public int intTipoArquivo
        {
            get
            {
                return m_intTipoArquivo;
            }
            set
            {
                m_intTipoArquivo = value;
            }
        }

        public DateTime dtDataParaTransferencia
        {
            get
            {
                return m_dtDataParaTransferencia;
            }
            set
            {
                m_dtDataParaTransferencia = value;
            }
        }

        public string strRecibo
        {
            get
            {
                return m_strRecibo;
            }
            set
            {
                m_strRecibo = value;
            }
        }

        public bool bWindowsAutentication
        {
            get
            {
                return m_bWindowsAutentication;
            }
            set
            {
                m_bWindowsAutentication = value;
            }
        }

        public DateTime dtInicioRz
        {
            get
            {
                return m_dtInicioRz;
            }
            set
            {
                m_dtInicioRz = value;
            }
        }

        public string strUser
        {
            get
            {
                return m_strUser;
            }
            set
            {
                m_strUser = value;
            }
        }

        public string strPassword
        {
            get
            {
                return m_strPassword;
            }
            set
            {
                m_strPassword = value;
            }
        }

        public string strSource
        {
            get
            {
                return m_strSource;
            }
            set
            {
                m_strSource = value;
            }
        }

        public string strCatalog
        {
            get
            {
                return m_strCatalog;
            }
            set
            {
                m_strCatalog = value;
            }
        }

        public string strCodFilial
        {
            get
            {
                return m_strCodFilial;
            }
            set
            {
                m_strCodFilial = value;
            }
        }

        public string strTerminal
        {
            get
            {
                return m_strTerminal;
            }
            set
            {
                m_strTerminal = value;
            }
        }

        public string stIdEquipamento
        {
            get
            {
                return m_idEquipamento;
            }
            set
            {
                m_idEquipamento = value;
            }
        }

        public string strVersaoApp
        {
            get
            {
                return m_versaoApp;
            }
            set
            {
                m_versaoApp = value;
            }
        }
        public string strNumeroCredenciamento
        {
            get
            {
                return m_NumeroCredenciamento;
            }
            set
            {
                m_NumeroCredenciamento = value;
            }
        }

        public int intIdBlocox
        {
            get
            {
                return m_intIdBlocox;
            }
            set
            {
                m_intIdBlocox = value;
            }
        }

        public string strIdEquipamento
        {
            get
            {
                return m_strIdEquipamento;
            }
            set
            {
                m_strIdEquipamento = value;
            }
        }
        public string strCodigoFilial
        {
            get
            {
                return m_strCodigoFilial;
            }
            set
            {
                m_strCodigoFilial = value;
            }
        }

        /// <summary>
        /// Armazena o tipo de arquivo obtido na operação
        /// </summary>
        public string strTipoArquivo
        {
            get
            {
                return m_strTipoArquivo;
            }
            set
            {
                m_strTipoArquivo = value;
            }
        }

        public int intCro
        {
            get
            {
                return m_intCro;
            }
            set
            {
                m_intCro = value;
            }
        }

        public int intCrz
        {
            get
            {
                return m_intCrz;
            }
            set
            {
                m_intCrz = value;
            }
        }

        public DateTime dtdataMes
        {
            get
            {
                return m_dtdataMes;
            }
            set
            {
                m_dtdataMes = value;
            }
        }

        public int intCodRetornoSefaz
        {
            get
            {
                return m_intCodRetornoSefaz;
            }
            set
            {
                m_intCodRetornoSefaz = value;
            }
        }

        public string strMsgRetSefaz
        {
            get
            {
                return m_strMsgRetSefaz;
            }
            set
            {
                m_strMsgRetSefaz = value;
            }
        }

        public int intRecibo
        {
            get
            {
                return m_intRecibo;
            }
            set
            {
                m_intRecibo = value;
            }
        }

        public int intSituacao
        {
            get
            {
                return m_intSituacao;
            }
            set
            {
                m_intSituacao = value;
            }
        }

        public int idXmlBlocoX
        {
            get
            {
                return m_idXmlBlocoX;
            }
            set
            {
                m_idXmlBlocoX = value;
            }
        }

        public string codigoFilialBlocoX
        {
            get
            {
                return m_codigoFilialBlocoX;
            }
            set
            {
                m_codigoFilialBlocoX = value;
            }
        }

        public string xmlArquivoBlocoX
        {
            get
            {
                return m_xmlArquivoBlocoX;
            }
            set
            {
                m_xmlArquivoBlocoX = value;
            }
        }

        /// <summary>
        /// The session's SqlConnection, used by GetTable and SpGetAppLock.
        /// </summary>
        public SqlConnection cnx
        {
            get
            {
                return m_cnx;
            }
            // Assigning a new connection neither closes nor disposes the previous one, so the
            // caller owns the old connection's cleanup.
            set
            {
                m_cnx = value;
            }
        }

        /// <summary>
        /// Starts as a SqlConnection with no connection string and in the closed state. GetTable
        /// builds its SqlCommands on cnx without opening it. A connection, for example one from
        /// ConexaoBeltaroPos.Connection, has to be assigned and opened first, or the commands throw
        /// and are only logged.
        /// </summary>
        private SqlConnection m_cnx = new SqlConnection();
    }
}
