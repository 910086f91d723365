using System;

namespace Beltaro.BlocoX.Transmissao.BeltaroPOS.TiposDeArquivoBlocoX
{
    /// <summary>
    /// Arquivo do Estoque Mensal do estabelecimento.
    /// </summary>
    public class Estoque : ArquivoBlocoX
    {
        public Estoque(string xml, DateTime dataReferencia, bool validarXml) : base(xml, dataReferencia, validarXml)
        {
        }
    }
}
