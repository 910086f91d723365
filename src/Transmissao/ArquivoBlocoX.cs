using System;
using Beltaro.BlocoX.Transmissao.BeltaroPOS.DTOs;
using Beltaro.BlocoX.Transmissao.BeltaroPOS.Interfaces;

namespace Beltaro.BlocoX.Transmissao.BeltaroPOS.TiposDeArquivoBlocoX
{
    /// <summary>
    /// O que a Redução Z e o Estoque têm em comum: o XML, a data de referência e o retorno da transmissão.
    /// </summary>
    public abstract class ArquivoBlocoX : IBlocoX
    {
        /// <param name="xml">XML do arquivo, como gerado no banco de dados.</param>
        /// <param name="dataReferencia">Data de referência do arquivo.</param>
        /// <param name="validarXml">Confere se o XML é bem formado antes de transmiti-lo.</param>
        protected ArquivoBlocoX(string xml, DateTime dataReferencia, bool validarXml)
        {
            Xml = xml;
            DataReferencia = dataReferencia;
            ValidarXml = validarXml;
        }

        public string Xml { get; private set; }
        public bool ValidarXml { get; private set; }
        public DateTime DataReferencia { get; private set; }
        public string XmlEnvio { get; set; }
        public string Recibo { get; set; }
        public string Mensagem { get; set; }
        public SituacaoProcessamento Status { get; set; }
    }
}
