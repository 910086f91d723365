using Beltaro.BlocoX.Transmissao.BeltaroPOS.DTOs;

namespace Beltaro.BlocoX.Transmissao.BeltaroPOS.Interfaces
{
    /// <summary>
    /// Arquivo do Bloco X que o ServicoBlocoX transmite: o XML a enviar e o retorno da SEFAZ.
    /// </summary>
    public interface IBlocoX
    {
        string Xml { get; }
        bool ValidarXml { get; }
        string XmlEnvio { get; set; }
        string Recibo { get; set; }
        string Mensagem { get; set; }
        SituacaoProcessamento Status { get; set; }
    }
}
