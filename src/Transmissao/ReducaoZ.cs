using System;

namespace Beltaro.BlocoX.Transmissao.BeltaroPOS.TiposDeArquivoBlocoX
{
    /// <summary>
    /// Arquivo da Redução Z de uma ECF.
    /// </summary>
    public class ReducaoZ : ArquivoBlocoX
    {
        public ReducaoZ(string xml, DateTime dataReferencia, bool validarXml) : base(xml, dataReferencia, validarXml)
        {
        }
    }
}
